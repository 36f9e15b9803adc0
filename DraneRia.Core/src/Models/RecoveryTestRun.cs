/*
 * Holds one recovery-test record as settable properties; TriggeredBy starts as "Scheduled", and
 * required text fields start empty rather than null.
 */
using System;

namespace DraneRia.Core.Models
{
    /// <summary>One logged recovery-test outcome. Result starts as Skipped and CleanupStatus as NotNeeded.</summary>
    public sealed class RecoveryTestRun
    {
        public int TestId { get; set; }
        /// <summary>
        /// JobId is nullable while JobTitle and JobType are not, so a record can carry job text
        /// without a job id.
        /// </summary>
        public int? JobId { get; set; }
        public string JobTitle { get; set; } = string.Empty;
        public string JobType { get; set; } = string.Empty;
        public string TriggeredBy { get; set; } = "Scheduled";
        public DateTime StartedUtc { get; set; }
        /// <summary>
        /// CompletedUtc stays null until set, whereas StartedUtc defaults to DateTime.MinValue.
        /// </summary>
        public DateTime? CompletedUtc { get; set; }
        public string Result { get; set; } = "Skipped";
        public string Details { get; set; } = string.Empty;
        public string? BackupFilePath { get; set; }
        public string? TargetKind { get; set; }
        public string? TargetName { get; set; }
        public string CleanupStatus { get; set; } = "NotNeeded";
        public string? CleanupDetails { get; set; }
    }
}
