/*
 * Every call reads all jobs from the repository and does the filtering, counting, sorting and
 * paging in memory. GetCounts and GetPage share Filter, which applies the search term and the job
 * type, so the tab counts always match what the list shows under the same search. GetPage then
 * applies the status filter, builds display rows, sorts them with a JobId tie-break, clamps the
 * page and numbers the rows across pages. The other methods are one-line queries over the same job
 * list.
 */
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

/// <summary>
/// The Jobs screen's list: search, status and type filters, sorting and paging over the jobs,
/// with the same paging rules as the other lists (unlisted page size falls back to 10, the page
/// is clamped to the last one).
/// </summary>
public sealed class JobsListService : IJobsListService
{
    private readonly IJobRepository _jobRepository;

    public JobsListService(IJobRepository jobRepository)
    {
        _jobRepository = jobRepository;
    }

    public JobsListCounts GetCounts(string? search, string? jobType)
    {
        // Status counts are taken over the search- and type-filtered set. Attention overlaps
        // Active and Inactive, so the counts need not add up to All.
        List<Job> jobs = Filter(_jobRepository.GetAll(), search, jobType).ToList();
        return new JobsListCounts
        {
            All = jobs.Count,
            Active = jobs.Count(j => MatchesStatus(j, JobsListStatusFilter.Active)),
            Inactive = jobs.Count(j => MatchesStatus(j, JobsListStatusFilter.Inactive)),
            Attention = jobs.Count(j => MatchesStatus(j, JobsListStatusFilter.Attention))
        };
    }

    public JobsListPage GetPage(JobsListQuery query)
    {
        int pageSize = JobListPaging.PageSizeOptions.Contains(query.PageSize) ? query.PageSize : JobListPaging.DefaultPageSize;
        List<JobsListRow> rows = Filter(_jobRepository.GetAll(), query.Search, query.JobType)
            .Where(j => MatchesStatus(j, query.Status))
            .Select(ToRow)
            .ToList();
        rows = Sort(rows, query.Sort, query.SortDescending);

        int totalCount = rows.Count;
        // Ceiling division: 23 rows at 10 per page give (23 + 9) / 10 = 3 pages. Zero rows still
        // give one page, so the clamp below lands on page 1.
        int totalPages = totalCount <= 0 ? 1 : (totalCount + pageSize - 1) / pageSize;
        // Clamped into 1..totalPages: asking for page 0 gives 1, and asking for page 7 of 3 gives
        // 3.
        int page = Math.Min(Math.Max(1, query.Page), totalPages);
        List<JobsListRow> pageRows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        // Row numbers run on across pages: page 2 with 10 per page is numbered 11 to 20.
        for (int i = 0; i < pageRows.Count; i++)
            pageRows[i].RowNumber = (page - 1) * pageSize + i + 1;

        return new JobsListPage { Rows = pageRows, TotalCount = totalCount, Page = page, PageSize = pageSize };
    }

    public DateTime? GetNextScheduledRun() =>
        _jobRepository.GetAll().Where(j => j.Status == "Active" && j.NextRunOn != null).Min(j => j.NextRunOn);

    public IEnumerable<string> GetDistinctJobTypes() =>
        _jobRepository.GetAll().Select(j => j.JobType).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();

    public int GetEncryptionReminderCount() =>
        _jobRepository.GetAll().Count(j => j.EncryptionEnabled && j.RecoveryKeyLastExportedDate == null);

    private static IEnumerable<Job> Filter(IEnumerable<Job> jobs, string? search, string? jobType)
    {
        // A blank or whitespace-only search means no text filter; otherwise the term is trimmed
        // before matching.
        string? term = string.IsNullOrWhiteSpace(search) ? null : search!.Trim();
        return jobs.Where(j =>
            (jobType == null || j.JobType == jobType) &&
            (term == null || Contains(j.JobTitle, term) || Contains(DisplayFormatting.ResolveSource(j), term) || Contains(ResolveDestination(j), term)));
    }

    /// <summary>
    /// A null field never matches, so a job with no destination is still found by its title or
    /// source.
    /// </summary>
    private static bool Contains(string? text, string term) =>
        text != null && text.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>Attention means the last run failed or ended with a warning.</summary>
    private static bool MatchesStatus(Job job, JobsListStatusFilter status) => status switch
    {
        JobsListStatusFilter.Active => job.Status == "Active",
        JobsListStatusFilter.Inactive => job.Status != "Active",
        JobsListStatusFilter.Attention => job.LastRunResult == "Failed" || job.LastRunResult == "Warning",
        _ => true
    };

    private static string ResolveDestination(Job job) =>
        job.DestinationLocationType == "FTP"
            ? $"{job.FtpProtocol}://{job.FtpHost}{(string.IsNullOrWhiteSpace(job.FtpRemotePath) ? string.Empty : "/" + job.FtpRemotePath.Trim('/'))}"
            : job.DestinationFolder;

    private static JobsListRow ToRow(Job job) => new JobsListRow
    {
        JobId = job.JobId,
        JobTitle = job.JobTitle,
        JobDetails = job.JobDetails ?? string.Empty,
        JobType = job.JobType,
        Source = DisplayFormatting.ResolveSource(job),
        Destination = ResolveDestination(job) ?? string.Empty,
        ScheduleDisplay = DisplayFormatting.FormatSchedule(job),
        IsInactive = job.Status != "Active",
        LastRun = job.LastRun,
        LastRunResult = job.LastRunResult,
        NextRunOn = job.NextRunOn
    };

    /// <summary>Rows without a date sort last in either direction; JobId keeps ties stable.</summary>
    private static List<JobsListRow> Sort(List<JobsListRow> rows, JobsListSortColumn column, bool descending)
    {
        // Text columns sort ignoring case; any column not listed sorts by title.
        IOrderedEnumerable<JobsListRow> ordered = column switch
        {
            JobsListSortColumn.LastRun => OrderByDate(rows, r => r.LastRun, descending),
            JobsListSortColumn.NextRun => OrderByDate(rows, r => r.NextRunOn, descending),
            _ => descending
                ? rows.OrderByDescending(r => TextKey(r, column), StringComparer.OrdinalIgnoreCase)
                : rows.OrderBy(r => TextKey(r, column), StringComparer.OrdinalIgnoreCase)
        };
        // Ties are always broken by ascending JobId, even in a descending sort.
        return ordered.ThenBy(r => r.JobId).ToList();
    }

    private static IOrderedEnumerable<JobsListRow> OrderByDate(IEnumerable<JobsListRow> rows, Func<JobsListRow, DateTime?> key, bool descending)
    {
        // false sorts before true, so rows that have a date come first, and rows without one come
        // last in both directions.
        IOrderedEnumerable<JobsListRow> withDateFirst = rows.OrderBy(r => key(r) == null);
        return descending ? withDateFirst.ThenByDescending(key) : withDateFirst.ThenBy(key);
    }

    private static string TextKey(JobsListRow row, JobsListSortColumn column) => column switch
    {
        JobsListSortColumn.JobType => row.JobType,
        JobsListSortColumn.Source => row.Source,
        JobsListSortColumn.Schedule => row.ScheduleDisplay,
        _ => row.JobTitle
    };
}
