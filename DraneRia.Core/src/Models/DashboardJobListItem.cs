using System;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// A display row for the dashboard job list. Duration and size arrive pre-formatted, so this
    /// row does no unit conversion.
    /// </summary>
    public class DashboardJobListItem
    {
        public int JobId { get; set; }
        public string JobTitle { get; set; } = string.Empty;

        /// <summary>"Folder", or a database-type label such as "SQL" or "Oracle".</summary>
        public string JobTypeBadge { get; set; } = string.Empty;

        /// <summary>Source folder path, or a database engine label.</summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>Schedule, e.g. "Daily at 02:00", "Weekly on Mon, Wed", "Every 6 hours".</summary>
        public string ScheduleDisplay { get; set; } = string.Empty;

        /// <summary>
        /// Null when the job has never run. LastRunResult is then null too.
        /// </summary>
        public DateTime? LastRun { get; set; }

        /// <summary>Completed, Running, Failed, Skipped. Null if never run.</summary>
        public string? LastRunResult { get; set; }

        /// <summary>Total elapsed time for the most recent run, formatted for display (e.g. "45s", "2:35", "1:02:05"). Empty if the last run's duration is unknown.</summary>
        public string DurationDisplay { get; set; } = string.Empty;

        /// <summary>Size copied/backed up by the most recent run, formatted for display (e.g. "12.3 MB"). Empty if the last run's size is unknown.</summary>
        public string SizeDisplay { get; set; } = string.Empty;

        /// <summary>
        /// Null when no next run is scheduled.
        /// </summary>
        public DateTime? NextRunOn { get; set; }
    }
}
