using System;
using System.Collections.Generic;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// A backup job row. Password-bearing fields hold encrypted text, as their names show.
    /// </summary>
    public class Job
    {
        public int JobId { get; set; }
        public string JobTitle { get; set; } = string.Empty;
        public string JobType { get; set; } = JobTypes.Folder;
        public string? JobDetails { get; set; }
        /// <summary>
        /// Kept when a job is duplicated, so a copy of an inactive job is also inactive.
        /// </summary>
        public bool IsInactive { get; set; }

        public string SourceLocationType { get; set; } = "LocalFolder";
        public string? SourceFolder { get; set; }
        public string? SourceNetworkUsername { get; set; }
        public string? SourceNetworkPasswordEncrypted { get; set; }
        public bool SourceNetworkUseCurrentCredentials { get; set; } = true;
        public string? SourceNetworkCredentialFormatHint { get; set; }

        public string? ServerName { get; set; }
        public bool UseWindowsAuth { get; set; }
        public string? DbUsername { get; set; }
        public string? DbPasswordEncrypted { get; set; }
        public string? DatabaseNamesCsv { get; set; }
        public int? DbPort { get; set; }

        public string DestinationLocationType { get; set; } = "LocalFolder";
        public string DestinationFolder { get; set; } = string.Empty;
        public string? DestinationNetworkUsername { get; set; }
        public string? DestinationNetworkPasswordEncrypted { get; set; }
        public bool DestinationNetworkUseCurrentCredentials { get; set; } = true;
        public string? DestinationNetworkCredentialFormatHint { get; set; }

        public string? FtpProtocol { get; set; }
        public string? FtpHost { get; set; }
        public int? FtpPort { get; set; }
        public string? FtpUsername { get; set; }
        public string? FtpPasswordEncrypted { get; set; }
        public bool FtpPassiveMode { get; set; } = true;
        public string? FtpRemotePath { get; set; }

        /// <summary>
        /// Default "SameStructure"; ZipFileNameFormat uses placeholders such as %Job Title%.
        /// </summary>
        public string StorageFormat { get; set; } = "SameStructure";
        public string ZipFileNameFormat { get; set; } = "%Job Title%-%date-time%";
        public bool EncryptionEnabled { get; set; }
        public string? EncryptionAlgorithm { get; set; }
        public string? EncryptionPasswordHashForVerification { get; set; }
        public string? EncryptionKeySalt { get; set; }

        /// <summary>
        /// Password-wrapped data-encryption key; null for jobs not yet on the
        /// wrapped-key format.
        /// </summary>
        public string? WrappedDekPassword { get; set; }

        /// <summary>
        /// Random DPAPI entropy used for <see cref="WrappedDekDpapi"/>; null
        /// until the job is migrated to the wrapped-key format.
        /// </summary>
        public string? DpapiEntropy { get; set; }

        /// <summary>
        /// Data-encryption key wrapped under Windows DPAPI; null for jobs not
        /// yet on the wrapped-key format.
        /// </summary>
        public string? WrappedDekDpapi { get; set; }

        public DateTime? RecoveryKeyLastExportedDate { get; set; }

        /// <summary>
        /// True once the one-time notice about this job's legacy key format
        /// has been logged.
        /// </summary>
        public bool LegacyFormatNoticeLogged { get; set; }

        public string SystemImageMode { get; set; } = "FullImage";
        public string? SystemImageAdditionalVolumesCsv { get; set; }

        public bool SyncModeEnabled { get; set; }
        public bool SyncVerifyChecksum { get; set; }
        public string SyncDeletionPolicy { get; set; } = "Archive";

        public DateTime StartDateTime { get; set; }
        /// <summary>
        /// Defaults to a run every day.
        /// </summary>
        public int EveryDays { get; set; } = 1;
        public int? IntervalValue { get; set; }
        public string TriggerType { get; set; } = "Daily";
        public string? WeekdaysCsv { get; set; }
        public string? RunTimesCsv { get; set; }
        public DateTime? EventTriggerLastFiredUtc { get; set; }
        public int? FileChangeDebounceSeconds { get; set; }

        public bool RetryOnFailure { get; set; }
        public int RetryIntervalMinutes { get; set; } = 60;
        public int RetentionDays { get; set; } = 30;

        /// <summary>
        /// Whether items removed by retention are moved into a recycle bin
        /// rather than permanently deleted.
        /// </summary>
        public string RetentionDeletionMode { get; set; } = "RecycleBin";

        /// <summary>Recovery-point threshold for this job, in hours; null means "use
        /// the global default" (<c>DataGuardianSettings.RpoThresholdHours</c>).
        /// 0 means "exempt" — no RPO alerting for this job.</summary>
        public int? RpoThresholdHours { get; set; }

        public bool RecoveryTestEnabled { get; set; }

        /// <summary>
        /// These last-run fields feed the dashboard's duration and size displays. Duplication
        /// clears them.
        /// </summary>
        public DateTime? LastRun { get; set; }
        public string? LastRunResult { get; set; }
        public int? LastRunDurationSeconds { get; set; }
        public long? LastRunSizeBytes { get; set; }

        /// <summary>Single source of truth for scheduling, written by SchedulerService.</summary>
        public DateTime? NextRunOn { get; set; }

        /// <summary>
        /// Not reset by CloneForDuplicate, so the copy keeps the source job's Status.
        /// </summary>
        public string Status { get; set; } = "Active";
        public DateTime CreatedDate { get; set; }
        public DateTime? ModifiedDate { get; set; }

        /// <summary>
        /// Returns a copy of this job suitable for inserting as a brand-new
        /// row: JobId zeroed, CreatedDate cleared and every run-state field
        /// reset, so the copy behaves like a job that has never run.
        /// </summary>
        public Job CloneForDuplicate()
        {
            // MemberwiseClone copies every field. Credentials, encrypted passwords, wrapped keys,
            // schedule and RpoThresholdHours all carry over to the copy unchanged.
            var copy = (Job)MemberwiseClone();
            // Zero marks the copy as a new row to insert rather than an update.
            copy.JobId = 0;
            copy.LastRun = null;
            copy.LastRunResult = null;
            copy.LastRunDurationSeconds = null;
            copy.LastRunSizeBytes = null;
            copy.NextRunOn = null;
            copy.EventTriggerLastFiredUtc = null;
            // Recovery testing is turned off on the copy and must be enabled again on purpose.
            copy.RecoveryTestEnabled = false;
            // Reset, so the legacy-format notice can be logged once for the new job too.
            copy.LegacyFormatNoticeLogged = false;
            copy.RecoveryKeyLastExportedDate = null;
            // default(DateTime) means "not yet set"; the insert path has to fill it in.
            copy.CreatedDate = default;
            copy.ModifiedDate = null;
            return copy;
        }
    }

    /// <summary>
    /// Allowed vocabulary for <c>Job.JobType</c>.
    /// <see cref="FullSystemImage"/> backs up a machine, not a database, so
    /// it is excluded from <see cref="DatabaseTypes"/>.
    /// </summary>
    public static class JobTypes
    {
        /// <summary>File/folder backup.</summary>
        public const string Folder = "Folder";

        /// <summary>Backs up the machine itself, not a single file/folder.
        /// Excluded from <see cref="DatabaseTypes"/>.</summary>
        public const string FullSystemImage = "FullSystemImage";

        public const string MsSqlServer = "MS SQL Server";
        public const string Oracle = "Oracle";
        public const string MySql = "MySQL";
        public const string PostgreSql = "PostgreSQL";

        /// <summary>
        /// Excludes Folder and FullSystemImage. Membership is an exact, case-sensitive string
        /// match.
        /// </summary>
        public static readonly IReadOnlyList<string> DatabaseTypes = new[]
        {
            MsSqlServer, Oracle, MySql, PostgreSql
        };

        /// <summary>Database engines that connect through a port (MySQL and
        /// PostgreSQL).</summary>
        public static readonly IReadOnlyList<string> PortBasedDatabaseTypes = new[] { MySql, PostgreSql };
    }
}
