using System;

namespace DraneRia.Core.Models
{
    /// <summary>Lightweight list-row projection for the discovery grid: the fields of <see cref="DiscoveredItem"/> the grid shows, without its per-row detail fields.</summary>
    public sealed class DiscoveryListRow
    {
        /// <summary>
        /// ItemId ties the row back to its DiscoveredItem.
        /// </summary>
        public int ItemId { get; set; }
        public string ItemType { get; set; } = "Folder";
        public string PathOrServerInstance { get; set; } = string.Empty;
        public string? DatabaseName { get; set; }
        public int? FileCount { get; set; }
        public long? TotalSizeBytes { get; set; }
        public DateTime? LastModifiedDate { get; set; }
        public string? FrequencyEstimate { get; set; }
        public DateTime FirstDetectedDate { get; set; }
        public string ConfidenceLevel { get; set; } = "High";
    }

    /// <summary>
    /// Item counts for the Folders and Databases tabs of the discovery grid.
    /// </summary>
    public sealed class DiscoveryListTabCounts
    {
        public int Folders { get; set; }
        public int Databases { get; set; }
    }
}
