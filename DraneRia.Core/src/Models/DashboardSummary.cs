using System;

namespace DraneRia.Core.Models
{
    /// <summary>
    /// Dashboard totals for the selected period. Both percentages are on a 0-100 scale, not 0-1.
    /// </summary>
    public class DashboardSummary
    {
        /// <summary>
        /// Also the denominator of FailedJobsPercentOfTotal; for example, 2 failing jobs out of 8
        /// gives 25.
        /// </summary>
        public int TotalJobs { get; set; }

        /// <summary>0-100; percentage of backups (over the selected period) that ended as "Completed". 0 if there have been no runs in the period.</summary>
        public double SuccessRatePercent { get; set; }

        /// <summary>Failed runs within the selected period.</summary>
        public int FailedJobsCount { get; set; }

        /// <summary>0-100; percentage of <see cref="TotalJobs"/> with a Failed last run within the selected period.</summary>
        public double FailedJobsPercentOfTotal { get; set; }

        /// <summary>
        /// Null when no job has an upcoming run.
        /// </summary>
        public DateTime? NextScheduledRun { get; set; }
    }
}
