/*
 * Packs a job's dump or export files into one zip in the job's destination folder, verifies it,
 * optionally encrypts it, then deletes the source files. The zip name comes from the job's format
 * pattern, is checked to be a bare file name, and gets the ownership prefix. Progress is mapped
 * onto a two-phase scale in which dump or export weighs 40 percent. When encryption is on, the zip
 * phase is split again between compressing and encrypting. A failed source deletion is reported as
 * a cleanup warning instead of an exception, because the backup itself already exists.
 */
using System.IO.Compression;
using DraneRia.Core.Models;
using DraneRia.Core.Services.Encryption;

namespace DraneRia.Core.Services.BackupProviders;

/// <summary>
/// With encryption on, ZipPath holds the encryptor's output path, which need not be the .zip file.
/// </summary>
public sealed class ZipAndCleanupResult
{
    public required string ZipPath { get; init; }

    public required long SizeBytes { get; init; }

    public required bool CleanupSucceeded { get; init; }

    public string? CleanupWarning { get; init; }
}

public static class BackupZipHelper
{
    private const int StreamBufferSizeBytes = 1024 * 1024;

    public const int DumpOrExportPhaseWeightPercent = 40;

    /// <summary>
    /// When encrypting, zip progress is scaled with ScalePhase1 and encryption progress with
    /// ScalePhase2, both using this weight, so the two share the zip phase.
    /// </summary>
    private const int ZipSubPhaseWeightPercentWhenEncrypted = 75;

    public static int ScaleDumpOrExportPhaseProgress(int rawPercent) =>
        PhaseWeightedProgress.ScalePhase1(rawPercent, DumpOrExportPhaseWeightPercent);

    public static int ScaleZipPhaseProgress(int rawZipPercent) =>
        PhaseWeightedProgress.ScalePhase2(rawZipPercent, DumpOrExportPhaseWeightPercent);

    public static string BuildZipFileName(Job job)
    {
        var format = string.IsNullOrWhiteSpace(job.ZipFileNameFormat)
            ? "%Job Title%-%date-time%"
            : job.ZipFileNameFormat;

        // The title has invalid file name characters replaced, and the timestamp uses local time
        // in yyyyMMdd_HHmmss form.
        var stem = format
            .Replace("%Job Title%", SanitizeForFileName(job.JobTitle))
            .Replace("%date-time%", DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        var displayFileName = stem.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? stem : stem + ".zip";

        // The title is already sanitized, but literal text in the format can still hold a
        // separator, a drive or "..", so the whole name is checked before the prefix is added.
        if (!IsSafeZipFileName(displayFileName))
            throw new InvalidOperationException(
                "Zipped File Name Format must produce one valid file name without a drive, directory separator, or path traversal.");

        return BackupArtifactNaming.PrefixFileName(job, displayFileName);
    }

    public static bool IsSafeZipFileNameFormat(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return false;

        // Fixed sample values stand in for the placeholders, so a pattern can be checked without a
        // job, the same way BuildZipFileName checks real names.
        var candidate = pattern
            .Replace("%Job Title%", "Job")
            .Replace("%date-time%", "20000101_000000");

        if (!candidate.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            candidate += ".zip";

        return IsSafeZipFileName(candidate);
    }

    /// <summary>
    /// The name is rejected if Path.GetFileName would strip any part of it, which catches anything
    /// read as a directory component.
    /// </summary>
    private static bool IsSafeZipFileName(string fileName) =>
        fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !Path.IsPathRooted(fileName)
        && string.Equals(Path.GetFileName(fileName), fileName, StringComparison.Ordinal)
        && fileName.IndexOfAny([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) < 0;

    public static string BuildZipFileGlobPattern(Job job)
    {
        var format = string.IsNullOrWhiteSpace(job.ZipFileNameFormat)
            ? "%Job Title%-%date-time%"
            : job.ZipFileNameFormat;

        // The timestamp becomes "*", so the pattern matches this title with any date-time.
        var pattern = format
            .Replace("%Job Title%", SanitizeForFileName(job.JobTitle))
            .Replace("%date-time%", "*");

        return pattern.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? pattern : pattern + ".zip";
    }

    public static async Task<ZipAndCleanupResult> ZipAndRemoveOriginalsAsync(
        Job job,
        IReadOnlyList<string> filePaths,
        IProgress<int>? zipPhaseProgress = null,
        Func<TimeSpan, Task>? deleteRetryDelayOverride = null)
    {
        var zipPath = Path.Combine(job.DestinationFolder, BuildZipFileName(job));

        // ZipArchiveMode.Create opens the file as a new file and fails if one exists, so a
        // leftover with the same name is removed first.
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        // The total is measured before zipping so that percentages can be computed. A missing
        // source file throws here, before any archive is created.
        var totalBytes = filePaths.Sum(path => new FileInfo(path).Length);

        // Without encryption, the caller's progress receives raw zip percentages unchanged.
        var innerZipProgress = job.EncryptionEnabled && zipPhaseProgress is not null
            ? new Progress<int>(p => zipPhaseProgress.Report(
                PhaseWeightedProgress.ScalePhase1(p, ZipSubPhaseWeightPercentWhenEncrypted)))
            : zipPhaseProgress;

        // The zip runs its synchronous stream I/O on a worker thread. The byte counter is passed
        // by ref so that the count keeps growing across files.
        await Task.Run(() =>
        {
            long bytesWrittenSoFar = 0;

            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);

            foreach (var sourceFilePath in filePaths)
                AddFileToArchive(
                    archive,
                    sourceFilePath,
                    Path.GetFileName(sourceFilePath),
                    ref bytesWrittenSoFar,
                    totalBytes,
                    innerZipProgress);
        });

        if (!File.Exists(zipPath) || new FileInfo(zipPath).Length == 0)
            throw new InvalidOperationException($"Zip file '{zipPath}' was not created or is empty.");

        using (var verifyArchive = ZipFile.OpenRead(zipPath))
        {
            // An entry-count mismatch throws before any source is deleted, so the originals
            // survive a bad archive.
            if (verifyArchive.Entries.Count != filePaths.Count)
                throw new InvalidOperationException(
                    $"Zip file '{zipPath}' has {verifyArchive.Entries.Count} entries but {filePaths.Count} source file(s) were expected — treating as a failed backup rather than risking a silently incomplete archive.");
        }

        var outputPath = zipPath;

        if (job.EncryptionEnabled)
        {
            var outerEncryptProgress = zipPhaseProgress is null
                ? null
                : new Progress<int>(p => zipPhaseProgress.Report(PhaseWeightedProgress.ScalePhase2(p, ZipSubPhaseWeightPercentWhenEncrypted)));

            outputPath = await BackupOutputEncryptor.EncryptOutputAsync(job, zipPath, outerEncryptProgress);
        }

        // The size is measured after encryption, so it describes the artifact that is actually
        // kept.
        var sizeBytes = new FileInfo(outputPath).Length;

        var failedDeletes = new List<string>();

        // The deletions run only after the archive has been verified and encrypted. Each failure
        // is collected with its reason instead of stopping the loop.
        foreach (var filePath in filePaths)
        {
            var (succeeded, reason) = await DeleteWithRetryAsync(filePath, deleteRetryDelayOverride);

            if (!succeeded)
                failedDeletes.Add(Path.GetFileName(filePath) + " (" + reason + ")");
        }

        return new ZipAndCleanupResult
        {
            ZipPath = outputPath,
            SizeBytes = sizeBytes,
            CleanupSucceeded = failedDeletes.Count == 0,
            CleanupWarning = failedDeletes.Count == 0
                ? null
                : "Backup completed successfully; could not remove temporary source file — may be locked by another process; manual cleanup may be needed. Affected file(s): " + string.Join(", ", failedDeletes)
        };
    }

    /// <summary>
    /// This passes delayAsync through to RetryHelper.RunAsync and returns whether the delete
    /// succeeded, with a reason when it did not.
    /// </summary>
    public static Task<(bool Succeeded, string? FailureReason)> DeleteWithRetryAsync(
        string filePath, Func<TimeSpan, Task>? delayAsync = null) =>
        RetryHelper.RunAsync(() => File.Delete(filePath), delayAsync);

    public static void AddFileToArchive(
        ZipArchive archive,
        string sourceFilePath,
        string entryName,
        ref long bytesWrittenSoFar,
        long totalBytesAcrossAllFiles,
        IProgress<int>? progress
    )
    {
        // The fastest compression level is used, not the smallest output.
        var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);

        using var sourceStream = new FileStream(
            sourceFilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            StreamBufferSizeBytes,
            FileOptions.SequentialScan
        );

        using var entryStream = entry.Open();

        var buffer = new byte[StreamBufferSizeBytes];

        int bytesRead;

        while ((bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) > 0)
        {
            entryStream.Write(buffer, 0, bytesRead);

            bytesWrittenSoFar += bytesRead;

            if (progress is not null && totalBytesAcrossAllFiles > 0)
            {
                // For a 3 MiB total, the first 1 MiB chunk reports 33. The clamp keeps the value
                // within 0 to 100 if a file grows after the total was measured.
                var percent = (int)(bytesWrittenSoFar * 100 / totalBytesAcrossAllFiles);

                progress.Report(Math.Min(Math.Max(percent, 0), 100));
            }
        }
    }

    /// <summary>
    /// Each invalid file name character becomes '_', so "a/b" becomes "a_b".
    /// </summary>
    public static string SanitizeForFileName(string value)
    {
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
            value = value.Replace(invalidChar, '_');

        return value;
    }
}
