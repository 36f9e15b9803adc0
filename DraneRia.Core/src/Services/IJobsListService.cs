using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IJobsListService
{
    /// <summary>Totals per status filter for the search and job type given (null for none).</summary>
    JobsListCounts GetCounts(string? search, string? jobType);
    JobsListPage GetPage(JobsListQuery query);
    /// <summary>The earliest NextRunOn of the Active jobs, or null when none is scheduled.</summary>
    DateTime? GetNextScheduledRun();
    IEnumerable<string> GetDistinctJobTypes();
    /// <summary>Encrypted jobs whose recovery key has never been exported.</summary>
    int GetEncryptionReminderCount();
}
