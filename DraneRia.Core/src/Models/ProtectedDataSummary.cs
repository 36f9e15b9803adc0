namespace DraneRia.Core.Models;

/// <summary>
/// Total bytes and distinct targets across the latest successful backup of
/// every active job — the "your data is protected" card on the dashboard.
/// </summary>
public class ProtectedDataSummary
{
    /// <summary>Sum of the last successful run's copied size, across jobs.</summary>
    public long TotalBytes { get; set; }

    /// <summary>Number of active jobs contributing at least one successful run.</summary>
    public int DistinctTargets { get; set; }
}
