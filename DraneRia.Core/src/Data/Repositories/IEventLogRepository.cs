using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IEventLogRepository
{
    /// <summary>Inserts the row (chained into the log's hash chain) and returns its EventId.</summary>
    int Add(EventLogEntry entry);
    IReadOnlyList<EventLogEntry> Search(int? jobId, string eventType, DateTime? startDate, DateTime? endDate, string operationType = null);
    IReadOnlyList<EventLogEntry> GetAll();
}
