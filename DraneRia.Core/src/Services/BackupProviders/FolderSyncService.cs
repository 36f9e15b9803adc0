using DraneRia.Core.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.BackupProviders
{
    /// <summary>
    /// Synchronises files and folders from a source folder to a destination
    /// with no intermediate zip step. Files that <see cref="SyncFileComparer"/>
    /// reports as added or changed are copied over (atomic rename per file,
    /// with retry); orphaned destination files are kept or deleted according
    /// to the job's sync deletion policy.
    /// </summary>
    public sealed class FolderSyncService
    {
        // Relative segment claimed by scan/compare work and the remainder by
        // per-file copy; keeps overall percentages from falling backwards.
        private const int ScanPhaseWeightPercent = 15;
        private const string TempFileInfix = ".teltalixsync-";

        private readonly FileLogger _fileLogger;

        public FolderSyncService(FileLogger fileLogger)
        {
            _fileLogger = fileLogger;
        }

        public async Task<BackupResult> RunAsync(Job job, IProgress<int> progress, int removeFilesAfterDays, string deletedItemVersioning, Func<TimeSpan, Task> delayAsync = null)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            List<string> skippedFiles = new List<string>();
            List<string> fallbackNotices = new List<string>();
            List<string> detailLines = new List<string>();
            int added = 0;
            int updated = 0;
            int unchanged = 0;
            int orphanedKept = 0;
            int orphanedDeleted = 0;

            // Leftover temp files are removed before the scan so a crashed run's partial copy is
            // never counted, compared or reported as an orphan.
            await Task.Run(() => CleanupLeftoverTempFiles(job.DestinationFolder));

            IProgress<int> scanProgress = new Progress<int>(
                p => progress?.Report(PhaseWeightedProgress.ScalePhase1(p, ScanPhaseWeightPercent)));

            (List<string> sourceRelativePaths, List<string> destinationRelativePaths) = await Task.Run(
                () => ScanFiles(job.SourceFolder, job.DestinationFolder));

            // The scan segment is pinned to its full weight before any copy progress is reported,
            // so the bar moves from the scan slice straight into the copy slice.
            scanProgress.Report(100);

            // Resolve FileInfo once per discovered file; the per-file loop
            // below reuses these instead of constructing a fresh FileInfo for
            // every comparison and copy.
            Dictionary<string, FileInfo> sourceFileInfos = sourceRelativePaths.ToDictionary(
                rp => rp,
                rp => new FileInfo(Path.Combine(job.SourceFolder, rp)),
                StringComparer.OrdinalIgnoreCase);

            Dictionary<string, FileInfo> destinationFileInfos = destinationRelativePaths.ToDictionary(
                rp => rp,
                rp => new FileInfo(Path.Combine(job.DestinationFolder, rp)),
                StringComparer.OrdinalIgnoreCase);

            // The byte total counts every source file, unchanged ones included, but those add
            // nothing to processedBytes, so the copy percentage can finish below 100 until the
            // final Report(100).
            long totalBytes = sourceFileInfos.Values.Sum(fi => SafeSizeAndTime(fi).Length);

            long processedBytes = 0;

            foreach (string relativePath in sourceRelativePaths)
            {
                FileInfo sourceInfo = sourceFileInfos[relativePath];

                (long sourceSize, DateTime sourceTimeUtc) = SafeSizeAndTime(sourceInfo);

                // Lookups use the case-insensitive dictionary, so "A.txt" in the source matches
                // "a.txt" in the destination and the file is compared, not copied as new.
                bool destExists = destinationFileInfos.TryGetValue(relativePath, out FileInfo destInfoForExistenceCheck);
                long destSize = 0;
                DateTime destTimeUtc = default;

                if (destExists)
                {
                    (destSize, destTimeUtc) = SafeSizeAndTime(destInfoForExistenceCheck);
                }

                // The hash check stays null unless checksum verification is on and a destination
                // file exists, and it is built lazily so files are only hashed when the comparer
                // asks.
                Func<bool> hashMismatch = null;

                if (job.SyncVerifyChecksum && destExists)
                {
                    string destPathForHash = destInfoForExistenceCheck.FullName;
                    hashMismatch = () =>
                    {
                        try
                        {
                            byte[] sourceHash = SyncFileComparer.ComputeFileHash(sourceInfo.FullName);
                            byte[] destHash = SyncFileComparer.ComputeFileHash(destPathForHash);
                            return !sourceHash.SequenceEqual(destHash);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // An unreadable file counts as a mismatch, which forces a copy attempt
                            // instead of assuming the two files are equal.
                            return true;
                        }
                    };
                }

                SyncFileAction action = SyncFileComparer.Compare(
                    destExists,
                    sourceSize,
                    sourceTimeUtc,
                    destSize,
                    destTimeUtc,
                    job.SyncVerifyChecksum,
                    hashMismatch);

                if (action == SyncFileAction.Unchanged)
                {
                    unchanged++;
                    ReportCopyProgress(progress, processedBytes, totalBytes);
                    continue;
                }

                // The destination path is built from the source's relative path, so for a
                // case-only difference the copy overwrites the existing file under the source's
                // casing.
                string destPath = Path.Combine(job.DestinationFolder, relativePath);

                // This holds the bytes reported by the current attempt only, so a retry or a final
                // failure can take back exactly what that attempt added.
                long bytesWrittenLastAttempt = 0;

                (bool succeeded, string error) = await RetryHelper.RunAsync(() =>
                {
                    // An earlier attempt may have failed partway through, after
                    // already reporting chunk progress; remove that so a retry
                    // doesn't push processedBytes past totalBytes.
                    processedBytes -= bytesWrittenLastAttempt;
                    bytesWrittenLastAttempt = 0;

                    AtomicCopy(
                        sourceInfo.FullName,
                        destPath,
                        chunkSize =>
                        {
                            bytesWrittenLastAttempt += chunkSize;
                            processedBytes += chunkSize;
                            ReportCopyProgress(progress, processedBytes, totalBytes);
                        });
                }, delayAsync);

                if (succeeded)
                {
                    if (action == SyncFileAction.Added)
                    {
                        added++;
                    }
                    else
                    {
                        updated++;
                    }

                    detailLines.Add($"{(action == SyncFileAction.Added ? "Added" : "Updated")}\t{relativePath}\t{sourceSize}\t{sourceTimeUtc:o}");
                }
                else
                {
                    // After a final failure, the partial progress from the last attempt is
                    // removed, so the returned byte count covers only files that were copied in
                    // full.
                    processedBytes -= bytesWrittenLastAttempt;
                    skippedFiles.Add($"{destPath} — {error}");
                }

                ReportCopyProgress(progress, processedBytes, totalBytes);
            }

            // Orphans are destination files with no source entry under the same case-insensitive
            // name, so a case-only rename in the source is never deleted as an orphan.
            foreach (string relativePath in destinationRelativePaths.Where(rp => !sourceFileInfos.ContainsKey(rp)))
            {
                FileInfo destInfo = destinationFileInfos[relativePath];

                (long orphanSize, DateTime orphanTimeUtc) = SafeSizeAndTime(destInfo);

                // The grace period uses local LastWriteTime against local now. A
                // removeFilesAfterDays of 0 or less never ages a file out, so under
                // ArchiveWithRetention every orphan is kept.
                bool isOutsideRetentionGracePeriod = job.SyncDeletionPolicy == "ArchiveWithRetention"
                    && removeFilesAfterDays > 0
                    && destInfo.LastWriteTime < DateTime.Now.AddDays(-removeFilesAfterDays);

                // Mirror deletes every orphan without checking its age. Any other policy value
                // deletes nothing except aged-out files under ArchiveWithRetention.
                if (job.SyncDeletionPolicy == "Mirror" || isOutsideRetentionGracePeriod)
                {
                    (bool succeeded, RetentionFileDeletionResult deletionResult, string errorMessage) = await RetryHelper.RunAsync(() =>
                        RetentionCleanupService.DeleteOneFile(destInfo.FullName, deletedItemVersioning), delayAsync);

                    // A deletion is counted only when the call succeeded and reports Deleted, and
                    // continue then skips the kept counter. Every other result falls through and
                    // is counted as kept.
                    if (succeeded && deletionResult != null && deletionResult.Deleted)
                    {
                        orphanedDeleted++;

                        if (deletionResult.FellBackToPermanentReason != null)
                        {
                            fallbackNotices.Add($"{destInfo.FullName} — deleted permanently instead of moved to the Recycle Bin: {deletionResult.FellBackToPermanentReason}.");
                            detailLines.Add($"Orphaned-deleted-permanent-fallback\t{relativePath}\t{orphanSize}\t{orphanTimeUtc:o}\t{deletionResult.FellBackToPermanentReason}");
                        }
                        else
                        {
                            detailLines.Add($"Orphaned-deleted\t{relativePath}\t{orphanSize}\t{orphanTimeUtc:o}");
                        }

                        continue;
                    }
                    else if (succeeded)
                    {
                        // Succeeding without deleting means the deleter chose to skip the file,
                        // for example because the requested mechanism was unavailable, and that is
                        // different from an exception.
                        string skipReason = deletionResult?.SkipReason ?? "the requested retention deletion was not available";
                        skippedFiles.Add($"{destInfo.FullName} — retention deletion skipped: {skipReason}");
                        detailLines.Add($"Orphaned-retention-skipped\t{relativePath}\t{orphanSize}\t{orphanTimeUtc:o}\t{skipReason}");
                    }
                    else
                    {
                        skippedFiles.Add($"{destInfo.FullName} — retention deletion failed: {errorMessage}");
                        detailLines.Add($"Orphaned-retention-failed\t{relativePath}\t{orphanSize}\t{orphanTimeUtc:o}\t{errorMessage}");
                    }
                }

                // The file was not deleted: either the deletion policy leaves
                // it alone, it is still within the retention grace period, or
                // its deletion was skipped or failed. It stays untouched.
                orphanedKept++;
                detailLines.Add($"Orphaned-kept\t{relativePath}\t{orphanSize}\t{orphanTimeUtc:o}");
            }

            stopwatch.Stop();

            // 100 is reported here because the byte-based percentage may stop short when files are
            // unchanged or skipped.
            progress?.Report(100);

            string summary = $"Sync completed: {added} added, {updated} updated, {unchanged} unchanged, {orphanedKept} orphaned (kept), {orphanedDeleted} orphaned (deleted).";

            string detailLogPath = WriteDetailLog(job, summary, unchanged, detailLines);

            // Skipped operations and permanent-delete fallbacks both turn the result into a
            // warning. Each gets its own clause, which lists every affected path.
            if (skippedFiles.Count > 0 || fallbackNotices.Count > 0)
            {
                List<string> clauses = new List<string>();

                if (skippedFiles.Count > 0)
                {
                    clauses.Add($"{skippedFiles.Count} file operation(s) could not be completed: {string.Join("; ", skippedFiles)}");
                }

                if (fallbackNotices.Count > 0)
                {
                    clauses.Add($"{fallbackNotices.Count} orphan(s) fell back to permanent deletion: {string.Join("; ", fallbackNotices)}");
                }

                return BackupResult.Warn(
                    $"{summary} {string.Join(" ", clauses)}",
                    processedBytes,
                    stopwatch.Elapsed,
                    "Review the sync log and this job's Retention policy. Files are kept when copying fails, the policy is invalid, or the requested deletion mechanism is unavailable; a permanent-deletion fallback means Recycle Bin isn't available for that destination.",
                    null,
                    detailLogPath);
            }

            return BackupResult.Ok(summary, processedBytes, stopwatch.Elapsed, null, detailLogPath);
        }

        /// <summary>
        /// Copies <paramref name="sourcePath"/> to a unique temp file in the
        /// destination's own folder, then atomically renames it over
        /// <paramref name="destPath"/>. A partially-written temp file left
        /// behind by a crash is cleaned up by
        /// <see cref="CleanupLeftoverTempFiles(string)"/> on the next run.
        /// </summary>
        private static void AtomicCopy(string sourcePath, string destPath, Action<int> onChunkWritten)
        {
            string destDirectory = Path.GetDirectoryName(destPath);

            if (!string.IsNullOrEmpty(destDirectory))
            {
                Directory.CreateDirectory(destDirectory);
            }

            // Eight hex characters from a new GUID keep temp names unique across retries and
            // overlapping attempts on the same destination path.
            string uniqueSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            // The temp file sits beside its target so the final move stays on the same volume. The
            // name matches the cleanup pattern "*.teltalixsync-*.tmp".
            string tempPath = destPath + TempFileInfix + uniqueSuffix + ".tmp";

            try
            {
                FileCopyHelper.CopyFileWithProgress(sourcePath, tempPath, onChunkWritten);

                // File.Move on .NET Framework fails if the target exists, so the old copy is
                // deleted first. Between the delete and the move, the destination file is briefly
                // missing.
                if (File.Exists(destPath))
                {
                    File.Delete(destPath);
                }

                File.Move(tempPath, destPath);
            }
            catch
            {
                // Best-effort cleanup so a mid-write failure doesn't leave the
                // temp file (the source itself is never touched).
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Ignore; next run's leftover-temp cleanup will retry.
                }

                // The original exception is rethrown so the retry helper sees the failure and can
                // try again.
                throw;
            }
        }

        /// <summary>
        /// Deletes any <c>.teltalixsync-&lt;guid&gt;.tmp</c> file left behind
        /// by a previous crashed/interrupted run so it isn't mistaken for a
        /// real destination file on this or any future run. A failed cleanup
        /// of one temp file doesn't prevent cleaning up the others.
        /// </summary>
        private static void CleanupLeftoverTempFiles(string destinationFolder)
        {
            if (!Directory.Exists(destinationFolder))
            {
                return;
            }

            List<string> leftoverTempFiles;

            try
            {
                // The cleanup search recurses into subfolders because temp files are created next
                // to each nested destination file.
                leftoverTempFiles = Directory
                    .EnumerateFiles(destinationFolder, $"*{TempFileInfix}*.tmp", SearchOption.AllDirectories)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // If the folder can't be enumerated, cleanup is skipped entirely. Any remaining
                // temp files are still left out of the scan by the infix filter.
                return;
            }

            foreach (string tempFilePath in leftoverTempFiles)
            {
                try
                {
                    File.Delete(tempFilePath);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Skip this one and continue cleaning up the rest.
                }
            }
        }

        /// <summary>
        /// Walks both folders once and returns relative paths for each,
        /// deliberately leaving out this service's own temp files
        /// (<see cref="TempFileInfix"/>) from the destination so a leftover
        /// temp file can never show up as an "orphan".
        /// </summary>
        private static (List<string> SourceRelativePaths, List<string> DestinationRelativePaths) ScanFiles(string sourceDir, string destinationDir)
        {
            List<string> sourceRelativePaths = new List<string>();
            List<string> unreadableSourceFolders = new List<string>();
            EnumerateRelativePaths(sourceDir, sourceDir, sourceRelativePaths, excludeTempFiles: false, unreadableSourceFolders);

            List<string> destinationRelativePaths = new List<string>();

            if (Directory.Exists(destinationDir))
            {
                EnumerateRelativePaths(destinationDir, destinationDir, destinationRelativePaths, excludeTempFiles: true, new List<string>());
                // Destination files under a source folder that could not be read are left out too,
                // so they are neither compared nor taken for orphans.
                destinationRelativePaths.RemoveAll(relativePath => unreadableSourceFolders.Any(folder =>
                    folder.Length == 0 || relativePath.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
            }

            return (sourceRelativePaths, destinationRelativePaths);
        }

        private static void EnumerateRelativePaths(string rootDir, string currentDir, List<string> results, bool excludeTempFiles, List<string> unreadableFolders)
        {
            IEnumerable<string> files;

            try
            {
                files = Directory.EnumerateFiles(currentDir);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An unreadable folder is left out and noted. For the destination, its files then
                // never appear as orphans, and for the source they are never copied.
                unreadableFolders.Add(GetRelativePath(rootDir, currentDir));
                return;
            }

            foreach (string fullFilePath in files)
            {
                // The filter matches the infix anywhere in the full path, so a folder whose name
                // contains it would also have all its files skipped.
                if (excludeTempFiles && fullFilePath.Contains(TempFileInfix))
                {
                    continue;
                }

                results.Add(GetRelativePath(rootDir, fullFilePath));
            }

            IEnumerable<string> subDirectories;

            try
            {
                subDirectories = Directory.EnumerateDirectories(currentDir);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                unreadableFolders.Add(GetRelativePath(rootDir, currentDir));
                return;
            }

            foreach (string subDirectory in subDirectories)
            {
                EnumerateRelativePaths(rootDir, subDirectory, results, excludeTempFiles, unreadableFolders);
            }
        }

        private static string GetRelativePath(string baseDirectory, string fullPath)
        {
            string base_ = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string full = Path.GetFullPath(fullPath);

            // A path outside the base is returned as an absolute path. Path.Combine then hands
            // back that absolute path unchanged.
            if (!full.StartsWith(base_, StringComparison.OrdinalIgnoreCase))
            {
                return full;
            }

            // Example: base "D:\dst\" and path "D:\dst\a\b.txt" give "a\b.txt", because separators
            // are trimmed on both sides of the cut.
            return full.Substring(base_.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static (long Length, DateTime LastWriteTimeUtc) SafeSizeAndTime(FileInfo fileInfo)
        {
            try
            {
                return (fileInfo.Length, fileInfo.LastWriteTimeUtc);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // An unreadable file reads as size 0 with a default time, so it adds nothing to
                // totalBytes and the comparer decides from those values.
                return (0, default);
            }
        }

        private static void ReportCopyProgress(IProgress<int> progress, long completedBytes, long totalBytes)
        {
            if (progress == null)
            {
                return;
            }

            // Example: 50 of 200 bytes gives 25. The value is clamped to 0–100, and an empty total
            // gives 100 so the division never fails.
            int percent = totalBytes > 0
                ? (int)Math.Min(Math.Max(completedBytes * 100 / totalBytes, 0), 100)
                : 100;

            progress.Report(PhaseWeightedProgress.ScalePhase2(percent, ScanPhaseWeightPercent));
        }

        /// <summary>
        /// Writes a small detail log under the same log directory as the main
        /// activity log. The overview log only shows counts, so the per-file
        /// actions (which files were added/updated, which orphans were
        /// kept/deleted) are listed in this companion file.
        /// </summary>
        private string WriteDetailLog(Job job, string summary, int unchangedCount, List<string> detailLines)
        {
            // The timestamp has second resolution, so two runs of the same job in the same second
            // write to the same log file.
            string fileName = $"sync-{BackupZipHelper.SanitizeForFileName(job.JobTitle)}-{DateTime.Now:yyyyMMdd-HHmmss}.log";
            string detailLogPath = Path.Combine(_fileLogger.LogDirectory, fileName);

            List<string> lines = new List<string>()
            {
                $"Sync log for job '{job.JobTitle}' — {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                summary,
                $"({unchangedCount} unchanged file(s) omitted from the listing below to keep this file readable)",
                string.Empty,
                "Action\tRelativePath\tSizeBytes\tLastWriteTimeUtc",
            };

            lines.AddRange(detailLines);

            try
            {
                File.WriteAllLines(detailLogPath, lines);
                return detailLogPath;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _fileLogger.Log($"Could not write detailed sync log for job '{job.JobTitle}': {ex.Message}");
                // A null path means no detail log exists, and the result is still returned without
                // failing the sync.
                return null;
            }
        }
    }
}
