/*
 * Builds a fresh Job with only its two retention fields set from app settings, falling back to
 * defaults when a stored value is missing or invalid.
 */
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// New jobs start from the configured retention settings: RemoveFilesAfterDays
    /// (1..3650, otherwise 30) and DeletedItemVersioning ("Permanent", otherwise "RecycleBin").
    /// </summary>
    public static class JobRetentionPolicyDefaults
    {
        private const int DefaultRetentionDays = 30;

        public static Job CreateNewJob(IAppSettingsRepository appSettingsRepository)
        {
            int parsed;
            // A missing, non-numeric or out-of-range setting yields 30, e.g. "abc" or an empty
            // value gives 30.
            int retentionDays = int.TryParse(appSettingsRepository.Get("RemoveFilesAfterDays"), out parsed) && parsed >= JobValidator.MinRetentionDays && parsed <= JobValidator.MaxRetentionDays ? parsed : DefaultRetentionDays;
            string stored = appSettingsRepository.Get("DeletedItemVersioning");
            // The deletion mode match is exact and case-sensitive, so "permanent" falls back to
            // RecycleBin.
            return new Job
            {
                RetentionDays = retentionDays,
                RetentionDeletionMode = stored == "Permanent" ? "Permanent" : "RecycleBin"
            };
        }
    }
}
