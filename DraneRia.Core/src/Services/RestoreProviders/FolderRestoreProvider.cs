/*
 * Restores a folder job's source into a destination folder by one of three paths. A directory is
 * copied recursively, a .zip is unpacked entry by entry when ExtractZipContents is set, and any
 * other file is copied as a single file. RunAsync checks the request, creates the destination,
 * picks the path and turns any exception into a failed RestoreResult. Each path runs its blocking
 * file work through Task.Run, reports progress as a 0-100 percentage of bytes, stops the shared
 * stopwatch and builds its own message. Zip entry paths go through ResolveEntryPath, which throws
 * for any entry that would land outside the destination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.RestoreProviders
{
    /// <summary>
    /// Restore provider for a FOLDER job — copies (a.k.a.
    /// retrieves) a previously-archived local file or folder back to
    /// <see cref="FolderRestoreRequest.DestinationFolder"/>, creating
    /// any missing directories as needed.
    /// </summary>
    public sealed class FolderRestoreProvider
    {
        /// <summary>
        /// Used both as the FileStream buffer size and as the read buffer length during zip
        /// extraction, so each read or write moves at most 1 MiB.
        /// </summary>
        private const int StreamBufferSizeBytes = 1024 * 1024;

        /// <summary>
        /// See <see cref="MySqlRestoreProvider.RunAsync"/> for what
        /// <paramref name="progress"/> (0-100) is reported against —
        /// here, the bytes actually restored this run. Folder restores
        /// have no compression stage to split the scale across, so
        /// <paramref name="progress"/> covers the whole 0-100 range.
        /// </summary>
        public async Task<RestoreResult> RunAsync(
            FolderRestoreRequest request,
            IProgress<int> progress = null)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // The source has to exist as either a file or a directory, and a blank path fails
                // before the file system is touched.
                if (string.IsNullOrWhiteSpace(request.SourcePath)
                    || (!File.Exists(request.SourcePath) && !Directory.Exists(request.SourcePath)))
                    return RestoreResult.Fail(
                        $"Source '{request.SourcePath}' does not exist.", stopwatch.Elapsed);

                if (string.IsNullOrWhiteSpace(request.DestinationFolder))
                    return RestoreResult.Fail("Destination Folder is not configured.", stopwatch.Elapsed);

                // CreateDirectory does nothing when the folder already exists, so restoring into
                // an existing folder is allowed.
                Directory.CreateDirectory(request.DestinationFolder);

                // The directory check comes first, so a folder whose name ends in .zip is copied
                // rather than opened as an archive.
                if (Directory.Exists(request.SourcePath))
                    return await RestoreFolderAsync(request, stopwatch, progress);

                // A .zip file is copied as-is unless ExtractZipContents is set.
                if (request.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    && request.ExtractZipContents)
                    return await ExtractZipAsync(request, stopwatch, progress);

                return await CopySingleFileAsync(request, stopwatch, progress);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                // Any exception from any branch ends up here as a failed result, including the
                // outside-destination IOException thrown by ResolveEntryPath.
                return RestoreResult.Fail($"Restore failed: {ex.Message}", stopwatch.Elapsed);
            }
        }

        private static async Task<RestoreResult> RestoreFolderAsync(
            FolderRestoreRequest request,
            Stopwatch stopwatch,
            IProgress<int> progress)
        {
            var skippedFiles = new List<string>();
            // The size estimate is taken before copying so the helper can scale progress against
            // it, and the helper's return value is used as the restored byte count.
            long totalBytes = await Task.Run(() =>
            {
                long estimated = DirectoryCopyHelper.GetDirectorySizeBytes(request.SourcePath);
                long copied = 0;
                return DirectoryCopyHelper.CopyDirectoryRecursive(
                    request.SourcePath, request.DestinationFolder,
                    estimated, progress, ref copied, skippedFiles);
            });

            stopwatch.Stop();
            // This fails only when nothing was copied and something was skipped, so an empty
            // source folder with no skips still counts as success.
            if (totalBytes == 0 && skippedFiles.Count > 0)
                return RestoreResult.Fail(
                    $"All source file(s) were skipped: {string.Join("; ", skippedFiles)}",
                    stopwatch.Elapsed);

            string message = $"Restore completed successfully, {DisplayFormatting.FormatSize(totalBytes)} restored to {request.DestinationFolder}";
            if (skippedFiles.Count > 0)
                message += $". {skippedFiles.Count} file(s) skipped: {string.Join("; ", skippedFiles)}";
            return RestoreResult.Ok(message, stopwatch.Elapsed);
        }

        private static async Task<RestoreResult> CopySingleFileAsync(
            FolderRestoreRequest request,
            Stopwatch stopwatch,
            IProgress<int> progress)
        {
            string destPath = Path.Combine(request.DestinationFolder, Path.GetFileName(request.SourcePath));
            long totalBytes = new FileInfo(request.SourcePath).Length;
            long copiedBytes = 0;

            await Task.Run(() => FileCopyHelper.CopyFileWithProgress(
                request.SourcePath, destPath,
                chunkSize =>
                {
                    copiedBytes += chunkSize;
                    // If 300 of 1200 bytes have been copied, this reports 25. A zero-length file
                    // skips the per-chunk reports to avoid dividing by zero, and the final
                    // Report(100) covers that case.
                    if (progress is not null && totalBytes > 0)
                        progress.Report((int)Math.Min(Math.Max(copiedBytes * 100 / totalBytes, 0), 100));
                }));

            stopwatch.Stop();
            progress?.Report(100);
            // The size shown in the message is read from the destination file after the copy
            // finishes.
            long restoredBytes = new FileInfo(destPath).Length;
            return RestoreResult.Ok(
                $"Restore completed successfully, {DisplayFormatting.FormatSize(restoredBytes)} restored to {destPath}",
                stopwatch.Elapsed);
        }

        private static async Task<RestoreResult> ExtractZipAsync(
            FolderRestoreRequest request,
            Stopwatch stopwatch,
            IProgress<int> progress)
        {
            long totalExtractedBytes = await Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(request.SourcePath);
                // The total is the sum of uncompressed entry lengths, so the percentage tracks
                // bytes written rather than bytes read from the archive.
                long totalBytes = archive.Entries.Sum(entry => entry.Length);
                long extractedBytes = 0;

                foreach (var entry in archive.Entries)
                {
                    // An entry with an empty Name is a directory entry, and creating it keeps
                    // empty folders from the archive.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(ResolveEntryPath(request.DestinationFolder, entry.FullName));
                        continue;
                    }

                    string destPath = ResolveEntryPath(request.DestinationFolder, entry.FullName);
                    // Parent folders are created here because a file entry can come before its
                    // directory entry, or without one.
                    Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);

                    using var entryStream = entry.Open();
                    using var destStream = new FileStream(
                        destPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        StreamBufferSizeBytes,
                        FileOptions.SequentialScan);

                    byte[] buffer = new byte[StreamBufferSizeBytes];
                    int read;
                    while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destStream.Write(buffer, 0, read);
                        extractedBytes += read;
                        if (progress is not null && totalBytes > 0)
                            progress.Report((int)Math.Min(Math.Max(extractedBytes * 100 / totalBytes, 0), 100));
                    }
                }

                return extractedBytes;
            });

            stopwatch.Stop();
            // An archive that holds only directory entries or empty files extracts zero bytes and
            // is reported as a failure, even though its folders were already created.
            if (totalExtractedBytes == 0)
                return RestoreResult.Fail($"Zip file '{request.SourcePath}' contained no files to extract.", stopwatch.Elapsed);

            progress?.Report(100);
            return RestoreResult.Ok(
                $"Restore completed successfully, {DisplayFormatting.FormatSize(totalExtractedBytes)} extracted to {request.DestinationFolder}",
                stopwatch.Elapsed);
        }

        private static string ResolveEntryPath(string destinationFolder, string entryFullName)
        {
            // The root is made into a full path ending in a separator, so a sibling folder such as
            // C:\dest2 cannot pass the prefix check for C:\dest.
            string root = Path.GetFullPath(destinationFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                root += Path.DirectorySeparatorChar;

            // GetFullPath collapses ".." segments. For example, the entry "../x.txt" under
            // C:\dest\ resolves to C:\x.txt, fails the prefix test below and throws.
            string fullPath = Path.GetFullPath(
                Path.Combine(root, entryFullName.Replace('/', Path.DirectorySeparatorChar)));
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Zip entry '{entryFullName}' resolves outside the destination folder.");

            return fullPath;
        }
    }
}
