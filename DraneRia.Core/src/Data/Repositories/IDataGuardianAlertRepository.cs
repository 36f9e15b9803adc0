/*
 * Stores Data Guardian alerts through their lifecycle: listed by a set of statuses, counted by
 * status with an optional severity, acknowledged at a UTC time, or dismissed.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IDataGuardianAlertRepository
{
    int Add(DataGuardianAlert alert);
    DataGuardianAlert? GetById(int alertId);
    IReadOnlyList<DataGuardianAlertListRow> GetList(IReadOnlyCollection<string> statuses, int maxRows);
    int CountByStatus(string status, string severity = null);
    IReadOnlyList<DataGuardianAlert> GetNewSince(int? jobId, DateTime sinceUtc);
    void Merge(int alertId, string severity, string detailsNote, IEnumerable<string> additionalPaths);
    /// <summary>
    /// Asks whether an alert of this type exists since sinceUtc; jobId may be null.
    /// </summary>
    bool ExistsSince(int? jobId, string alertType, DateTime sinceUtc);
    void Acknowledge(int alertId, DateTime acknowledgedUtc);
    void Dismiss(int alertId);
}
