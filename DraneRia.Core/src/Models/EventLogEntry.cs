/*
 * Holds one event-log row and the per-type totals shown in the summary strip above the log. The
 * totals class only stores counts and computes nothing itself.
 */
using System;

namespace DraneRia.Core.Models
{
    public class EventLogEntry
    {
        public int EventId { get; set; }
        /// <summary>
        /// Nullable, so an entry need not refer to any job.
        /// </summary>
        public int? JobId { get; set; }
        public string? JobName { get; set; }
        public string OperationType { get; set; } = "Backup";

        /// <summary><see cref="EventTypes"/>.</summary>
        public string EventType { get; set; } = "Other";

        public DateTime EventDateTime { get; set; }
        public string? EventDetails { get; set; }
        public string? ActionRequired { get; set; }
        public string? DetailLogFilePath { get; set; }
    }

    /// <summary>Per-EventType totals for the UI's summary strip.</summary>
    public sealed class EventLogTypeCounts
    {
        /// <summary>
        /// Set by the code that builds the strip; nothing here forces Total to equal the sum of the
        /// four other counts.
        /// </summary>
        public int Total { get; set; }
        public int Successful { get; set; }
        public int Warning { get; set; }
        public int Error { get; set; }
        public int Other { get; set; }
    }
}
