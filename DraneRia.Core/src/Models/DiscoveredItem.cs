using System;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// A backup candidate found by discovery. Database fields stay null for Folder items.
    /// </summary>
    public class DiscoveredItem
    {
        public int ItemId { get; set; }

        /// <summary><see cref="DiscoveredItemTypes"/>.</summary>
        public string ItemType { get; set; } = "Folder";

        /// <summary><see cref="DiscoveredItemStatuses"/>.</summary>
        public string Status { get; set; } = "New";

        /// <summary>Backup source path for Folder items; "server/instance" for database items.</summary>
        public string PathOrServerInstance { get; set; } = string.Empty;

        /// <summary>Database name for database items, null for Folder items.</summary>
        public string? DatabaseName { get; set; }

        /// <summary>
        /// Nullable, so "not measured" stays separate from zero.
        /// </summary>
        public int? FileCount { get; set; }
        public long? TotalSizeBytes { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public string? FrequencyEstimate { get; set; }

        public DateTime FirstDetectedDate { get; set; }
        public DateTime LastSeenDate { get; set; }
        /// <summary>
        /// Set only when the item has been dismissed.
        /// </summary>
        public DateTime? DismissedDate { get; set; }
        /// <summary>
        /// Set once a job has been created from this item.
        /// </summary>
        public int? LinkedJobId { get; set; }
        public string ConfidenceLevel { get; set; } = "High";
    }
}
