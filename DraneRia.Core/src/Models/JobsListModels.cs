/*
 * Plain data holders for a jobs list: a query carrying search, status and type filters, sort
 * choice and paging, the row shape for one listed job, and a set of totals. None of them holds
 * logic of its own.
 */
namespace DraneRia.Core.Models
{
    public sealed class JobsListQuery
    {
        public string? Search { get; set; }
        public JobsListStatusFilter Status { get; set; }
        public string? JobType { get; set; }
        /// <summary>
        /// Unless changed, results sort by NextRun ascending, since SortDescending defaults to
        /// false.
        /// </summary>
        public JobsListSortColumn Sort { get; set; } = JobsListSortColumn.NextRun;
        public bool SortDescending { get; set; }
        /// <summary>
        /// Page defaults to 1 and PageSize to JobListPaging.DefaultPageSize; nothing here rejects
        /// zero or negative values.
        /// </summary>
        public int Page { get; set; } = 1;
        public int PageSize { get; set; } = JobListPaging.DefaultPageSize;
    }

    public sealed class JobsListRow
    {
        public int JobId { get; set; }
        public int RowNumber { get; set; }
        public string JobTitle { get; set; } = string.Empty;
        public string JobDetails { get; set; } = string.Empty;
        public string JobType { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Destination { get; set; } = string.Empty;
        public string ScheduleDisplay { get; set; } = string.Empty;
        public bool IsInactive { get; set; }
        /// <summary>
        /// LastRun, LastRunResult and NextRunOn may be null, unlike the string columns, which
        /// default to empty.
        /// </summary>
        public System.DateTime? LastRun { get; set; }
        public string? LastRunResult { get; set; }
        public System.DateTime? NextRunOn { get; set; }
    }

    public sealed class JobsListCounts
    {
        public int All { get; set; }
        public int Active { get; set; }
        public int Inactive { get; set; }
        public int Attention { get; set; }
    }
}
