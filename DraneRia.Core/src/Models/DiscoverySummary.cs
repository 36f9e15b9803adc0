namespace DraneRia.Core.Models;

/// <summary>At-a-glance totals for the Discovery page's summary strip.</summary>
public sealed class DiscoverySummary
{
    /// <summary>
    /// Folder size is summed in bytes, so it uses long rather than int.
    /// </summary>
    public int FolderCount { get; set; }
    public long FolderTotalSizeBytes { get; set; }
    public int DatabaseCount { get; set; }
    /// <summary>
    /// Separate from DatabaseCount, since one instance can host several databases.
    /// </summary>
    public int DatabaseInstanceCount { get; set; }

    /// <summary>Folders + database rows — the summary strip's "N" box.</summary>
    public int TotalCount => FolderCount + DatabaseCount;
}
