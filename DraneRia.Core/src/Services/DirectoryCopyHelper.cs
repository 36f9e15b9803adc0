using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DraneRia.Core.Services
{
    /// <summary>
    ///     Recursive folder copy with a running byte total needed for percentage progress reporting,
    ///     with a plain and a retrying variant.
    /// </summary>
    public static class DirectoryCopyHelper
    {
        /// <summary>
        ///     A single inaccessible file (a lock, a permission-denied path) must not abort the whole
        ///     recursive copy — the caller surfaces a summary of skipped files afterward instead.
        ///     <paramref name="skippedFiles" /> carries each one's full attempted path plus the exception's
        ///     own message (see <see cref="DescribeSkippedFile" />).
        /// </summary>
        public static long CopyDirectoryRecursive(string sourceDir, string destDir, long totalBytes, IProgress<int> progress, ref long copiedBytes, List<string> skippedFiles)
        {
            try
            {
                Directory.CreateDirectory(destDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skippedFiles.Add(DescribeSkippedFile(destDir, ex));
                // When the destination folder cannot be created, its whole subtree is skipped and
                // recorded as a single entry.
                return 0;
            }

            long totalCopiedHere = 0;

            // A ref parameter cannot be captured by the progress callback, so this folder's files are
            // tallied in a local copy that is written back before recursing.
            var localCopiedBytes = copiedBytes;
            foreach (var file in Directory.EnumerateFiles(sourceDir))
            {
                var destFile = Path.Combine(destDir, Path.GetFileName(file));
                long bytesWrittenThisAttempt = 0;
                try
                {
                    FileCopyHelper.CopyFileWithProgress(file, destFile, chunkSize =>
                    {
                        bytesWrittenThisAttempt += chunkSize;
                        localCopiedBytes += chunkSize;
                        ReportProgress(progress, localCopiedBytes, totalBytes);
                    });
                    totalCopiedHere += bytesWrittenThisAttempt;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // KEY NOTE : a failed file must not count as "file copied" — roll this file's
                    // partial trace back out of the running total before carrying on with the next file.
                    localCopiedBytes -= bytesWrittenThisAttempt;
                    ReportProgress(progress, localCopiedBytes, totalBytes);
                    TryDeletePartialFile(destFile);
                    skippedFiles.Add(DescribeSkippedFile(destFile, ex));
                }
            }

            // Written back before the subfolders so each child starts from this folder's total,
            // not from the value on entry.
            copiedBytes = localCopiedBytes;
            foreach (var dir in Directory.EnumerateDirectories(sourceDir))
            {
                totalCopiedHere += CopyDirectoryRecursive(dir, Path.Combine(destDir, Path.GetFileName(dir)), totalBytes, progress, ref copiedBytes, skippedFiles);
            }

            return totalCopiedHere;
        }

        /// <summary>
        /// Throws if the top folder cannot be enumerated; only per-file length reads are tolerated.
        /// </summary>
        public static long GetDirectorySizeBytes(string directory)
        {
            long total = 0;
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // KEY NOTE : this feeds the progress bar's denominator only, so skipping an
                    // unreadable file here is a pure accounting-accuracy matter.
                }
            }

            foreach (var dir in Directory.EnumerateDirectories(directory))
                total += GetDirectorySizeBytes(dir);

            return total;
        }

        /// <summary>
        ///     Full attempted path with its length, plus the exception's type name and message.
        /// </summary>
        public static string DescribeSkippedFile(string attemptedPath, Exception ex)
        {
            // The length is included because path-length limits are a common cause of copy
            // failures, e.g. "C:\d\f.txt (10 chars) — IOException: ...".
            return $"{attemptedPath} ({attemptedPath.Length} chars) — {ex.GetType().Name}: {ex.Message}";
        }

        /// <summary>
        ///     Same logic as <see cref="CopyDirectoryRecursive" /> but each file copy is retried through
        ///     <c>RetryHelper</c> rather than failing immediately.
        /// </summary>
        public static async Task<long> CopyDirectoryRecursiveWithRetryAsync(string sourceDir, string destDir, long totalBytes, IProgress<int> progress, CopyProgressState state, List<string> skippedFiles, Func<TimeSpan, Task> delayAsync = null)
        {
            try
            {
                Directory.CreateDirectory(destDir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skippedFiles.Add(DescribeSkippedFile(destDir, ex));
                return 0;
            }

            long totalCopiedHere = 0;

            foreach (var file in Directory.EnumerateFiles(sourceDir))
            {
                var destFile = Path.Combine(destDir, Path.GetFileName(file));
                long bytesWrittenLastAttempt = 0;
                var (success, error) = await RetryHelper.RunAsync(() =>
                {
                    // Each retry first removes the previous attempt's bytes from the shared total,
                    // so a file that succeeds on its third try is counted once.
                    state.CopiedBytes -= bytesWrittenLastAttempt;
                    bytesWrittenLastAttempt = 0;
                    FileCopyHelper.CopyFileWithProgress(file, destFile, chunkSize =>
                    {
                        bytesWrittenLastAttempt += chunkSize;
                        state.CopiedBytes += chunkSize;
                        ReportProgress(progress, state.CopiedBytes, totalBytes);
                    });
                }, delayAsync);

                if (success)
                {
                    totalCopiedHere += bytesWrittenLastAttempt;
                }
                else
                {
                    // Roll back the failed attempt's contribution to keep the running total accurate,
                    // and re-report progress from the restored total so the percentage the caller sees
                    // doesn't keep a stale high value left behind by the discarded attempt before moving on.
                    state.CopiedBytes -= bytesWrittenLastAttempt;
                    ReportProgress(progress, state.CopiedBytes, totalBytes);
                    TryDeletePartialFile(destFile);
                    // The error string from RetryHelper is used as is, so this entry has no
                    // exception type name, unlike DescribeSkippedFile.
                    skippedFiles.Add($"{destFile} ({destFile.Length} chars) — {error}");
                }
            }

            foreach (var dir in Directory.EnumerateDirectories(sourceDir))
            {
                totalCopiedHere += await CopyDirectoryRecursiveWithRetryAsync(dir, Path.Combine(destDir, Path.GetFileName(dir)), totalBytes, progress, state, skippedFiles, delayAsync);
            }

            return totalCopiedHere;
        }

        private static void ReportProgress(IProgress<int> progress, long completed, long total)
        {
            if (progress == null) return;
            // The result is clamped to 0..100 because rollbacks and a size estimate that differs
            // from the bytes actually copied can push the ratio outside that range. A zero total
            // reports 100, which avoids division by zero for an empty tree.
            progress.Report(total > 0 ? (int)Math.Min(Math.Max(completed * 100 / total, 0), 100) : 100);
        }

        // Best-effort — orphan files on an unreachable destination are still tolerated by the caller.
        private static void TryDeletePartialFile(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// A reference holder, so nested async calls share one running total; async methods cannot
        /// take ref parameters.
        /// </summary>
        public sealed class CopyProgressState
        {
            public long CopiedBytes;
        }
    }
}
