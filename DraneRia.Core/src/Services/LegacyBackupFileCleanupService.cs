using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;

namespace DraneRia.Core.Services;

/// <summary>
/// Lists and deletes a job's backup files that are in an older naming format, which retention
/// does not expire by itself (Clean Up Legacy Backup Files in the job's Retention step).
/// </summary>
public sealed class LegacyBackupFileCleanupService
{
    public IEnumerable<LegacyBackupFileInfo> GetLegacyFiles(Job job) => RetentionCleanupService.GetLegacyFormatFiles(job);

    /// <summary>Deletes exactly the given paths, which come from the last GetLegacyFiles listing, with the job's deletion mode.</summary>
    public LegacyCleanupResult DeleteSelected(Job job, List<string> fullPaths) => RetentionCleanupService.DeleteLegacyFormatFiles(job, fullPaths);
}
