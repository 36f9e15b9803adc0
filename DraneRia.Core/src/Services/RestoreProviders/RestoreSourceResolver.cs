/*
 * Finds the backup file or folder a job wrote for a given run, as the starting point of a restore.
 * A SameStructure folder job restores from its destination folder itself. Otherwise files are
 * searched first with the job's own retention pattern, keeping those whose name carries this job's
 * id, then with the remaining restore patterns, keeping only files with no owner id. In both
 * searches the pick is the file with the pattern's extension whose last write time is nearest the
 * run time, within 15 minutes.
 */
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;

namespace DraneRia.Core.Services.RestoreProviders;

public static class RestoreSourceResolver
{
    private static readonly TimeSpan MaxFileAgeTolerance = TimeSpan.FromMinutes(15);

    public static string? ResolveSourcePath(Job job, DateTime runEventDateTime)
    {
        if (string.IsNullOrWhiteSpace(job.DestinationFolder) || !Directory.Exists(job.DestinationFolder))
            return null;

        if (job.JobType == "Folder" && job.StorageFormat == "SameStructure")
            return job.DestinationFolder;

        var ownedPattern = RetentionCleanupService.GetRetentionGlobPatterns(job).FirstOrDefault();
        if (ownedPattern is not null)
        {
            var ownedCandidates = SafeGetFiles(job.DestinationFolder, ownedPattern)
                .Where(path => BackupArtifactNaming.TryGetOwnerJobId(path, out var ownerJobId) && ownerJobId == job.JobId);
            var ownedMatch = FindClosestCandidate(ownedCandidates, ownedPattern, runEventDateTime);
            if (ownedMatch is not null)
                return ownedMatch;
        }

        var restorePatterns = RetentionCleanupService.GetRestorePrimaryGlobPatterns(job)
            .Where(pattern => !string.Equals(pattern, ownedPattern, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (restorePatterns.Count == 0)
            return null;

        var restoreCandidates = restorePatterns
            .SelectMany(pattern => SafeGetFiles(job.DestinationFolder, pattern))
            .Where(path => !BackupArtifactNaming.TryGetOwnerJobId(path, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The unowned search applies only when exactly one restore pattern remains, since the
        // closest-match step checks one extension; with several patterns no path is returned.
        if (restorePatterns.Count != 1)
            return null;

        return FindClosestCandidate(restoreCandidates, restorePatterns[0], runEventDateTime);
    }

    private static string? FindClosestCandidate(IEnumerable<string> candidates, string pattern, DateTime runEventDateTime)
    {
        var expectedExtension = Path.GetExtension(pattern);
        var best = candidates
            .Where(path => string.Equals(Path.GetExtension(path), expectedExtension, StringComparison.OrdinalIgnoreCase))
            .Select(path => (path, age: (File.GetLastWriteTime(path) - runEventDateTime).Duration()))
            .OrderBy(candidate => candidate.age)
            .FirstOrDefault();

        // An empty search yields a default tuple with a null path. Example: for a run at 10:00,
        // files written at 10:12 and 09:40 have ages of 12 and 20 minutes, so the 10:12 file wins;
        // with only the 09:40 file the result is null.
        return best.path is not null && best.age <= MaxFileAgeTolerance
            ? best.path
            : null;
    }

    private static List<string> SafeGetFiles(string directory, string searchPattern)
    {
        try { return [.. Directory.GetFiles(directory, searchPattern)]; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
        { return []; }
    }
}
