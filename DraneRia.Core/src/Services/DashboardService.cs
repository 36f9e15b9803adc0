/*
 * Reads dashboard figures straight from the SQLite Jobs and EventLog tables. Each public method
 * opens its own connection from the factory, runs its queries one after another on it, and
 * disposes it before returning. GetSummary combines job counts, a last-24-hours event success rate
 * and the earliest next run of an active job. GetProtectedDataSummary totals the last-run sizes of
 * jobs whose last result is "Success". GetJobListPage normalises the paging request, counts the
 * matching jobs, clamps the page and builds display rows through DisplayFormatting.
 */
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Services;

public sealed class DashboardService : IDashboardService
{
    private readonly SqliteConnectionFactory _connectionFactory;

    public DashboardService(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public DashboardSummary GetSummary()
    {
        using SqliteConnection connection = _connectionFactory.CreateOpenConnection();

        int totalJobs;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT COUNT(*) FROM Jobs;";
            // ExecuteScalar returns a boxed object, so Convert.ToInt32 is used instead of a direct
            // cast.
            totalJobs = Convert.ToInt32(command.ExecuteScalar());
        }

        int failedJobsCount;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Only jobs whose LastRunResult is exactly the string "Failed" are counted.
            command.CommandText = "SELECT COUNT(*) FROM Jobs WHERE LastRunResult = $Failed;";
            command.Parameters.AddWithValue("$Failed", "Failed");
            failedJobsCount = Convert.ToInt32(command.ExecuteScalar());
        }

        int totalEvents, successfulEvents;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // datetime('now', '-1 day') is computed by SQLite in UTC and compared against
            // EventDateTime as stored.
            command.CommandText = """
                SELECT
                    COUNT(*) AS TotalEvents,
                    SUM(CASE WHEN EventType = $Successful THEN 1 ELSE 0 END) AS SuccessfulEvents
                FROM EventLog
                WHERE EventDateTime >= datetime('now', '-1 day');
                """;
            command.Parameters.AddWithValue("$Successful", "Successful");
            using SqliteDataReader reader = command.ExecuteReader();
            // An aggregate query without GROUP BY always returns exactly one row, so this Read is
            // not checked.
            reader.Read();
            totalEvents = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
            // SUM over zero matching rows yields NULL rather than 0, which the IsDBNull check
            // turns into 0.
            successfulEvents = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
        }

        DateTime? nextScheduledRun;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "SELECT MIN(NextRunOn) FROM Jobs WHERE Status = $Active AND NextRunOn IS NOT NULL;";
            command.Parameters.AddWithValue("$Active", "Active");
            using SqliteDataReader reader = command.ExecuteReader();
            // MIN over no matching rows still returns one row holding NULL, which becomes a null
            // next run.
            nextScheduledRun = reader.Read() && !reader.IsDBNull(0) ? reader.GetDateTime(0) : null;
        }

        // Both percentages guard against division by zero. For example, 3 successful events out of
        // 4 gives 75.0, and 2 failed jobs out of 8 gives 25.0.
        return new DashboardSummary
        {
            TotalJobs = totalJobs,
            SuccessRatePercent = totalEvents == 0 ? 0 : successfulEvents * 100.0 / totalEvents,
            FailedJobsCount = failedJobsCount,
            FailedJobsPercentOfTotal = totalJobs == 0 ? 0 : failedJobsCount * 100.0 / totalJobs,
            NextScheduledRun = nextScheduledRun
        };
    }

    public ProtectedDataSummary GetProtectedDataSummary()
    {
        using SqliteConnection connection = _connectionFactory.CreateOpenConnection();
        using SqliteCommand command = connection.CreateCommand();
        // The inner IFNULL counts jobs without a recorded size as 0. The outer one covers the case
        // where no job matches. COUNT(DISTINCT) does not count a NULL DestinationFolder.
        command.CommandText = """
            SELECT
                IFNULL(SUM(IFNULL(LastRunSizeBytes, 0)), 0) AS TotalBytes,
                COUNT(DISTINCT DestinationFolder) AS DistinctTargets
            FROM Jobs
            WHERE LastRunResult = $Success;
            """;
        command.Parameters.AddWithValue("$Success", "Success");
        using SqliteDataReader reader = command.ExecuteReader();
        reader.Read();
        return new ProtectedDataSummary
        {
            TotalBytes = reader.IsDBNull(0) ? 0 : reader.GetInt64(0),
            DistinctTargets = reader.IsDBNull(1) ? 0 : reader.GetInt32(1)
        };
    }

    public DashboardJobListPage GetJobListPage(DashboardJobListQuery query)
    {
        // A page below 1 becomes 1. A page size that is not one of JobListPaging.PageSizeOptions
        // falls back to the default size.
        int page = Math.Max(1, query.Page);
        int pageSize = JobListPaging.PageSizeOptions.Contains(query.PageSize) ? query.PageSize : JobListPaging.DefaultPageSize;
        // Blank or whitespace-only search text becomes null, so the SQL clause "$search IS NULL"
        // matches every job.
        string? search = string.IsNullOrWhiteSpace(query.Search) ? null : query.Search.Trim();

        using SqliteConnection connection = _connectionFactory.CreateOpenConnection();

        int totalCount;
        using (SqliteCommand command = connection.CreateCommand())
        {
            // The count query must use the same WHERE clause as the row query below, or the page
            // count and the rows will disagree. IFNULL turns a missing source or server into an
            // empty string for the LIKE match.
            command.CommandText = """
                SELECT COUNT(*)
                FROM Jobs
                WHERE ($search IS NULL OR JobTitle LIKE '%' || $search || '%'
                    OR IFNULL(SourceFolder, '') LIKE '%' || $search || '%'
                    OR IFNULL(ServerName, '') LIKE '%' || $search || '%');
                """;
            // A null search is bound as DBNull.Value so the parameter reaches SQLite as SQL NULL.
            command.Parameters.AddWithValue("$search", (object?)search ?? DBNull.Value);
            totalCount = Convert.ToInt32(command.ExecuteScalar());
        }

        // Ceiling division. For example, 45 jobs with a page size of 20 gives (45 + 19) / 20 = 3
        // pages. No matching jobs still gives 1 page.
        int pageCount = totalCount <= 0 ? 1 : (totalCount + pageSize - 1) / pageSize;
        // A request past the last page is clamped to the last page instead of returning an empty
        // list.
        page = Math.Min(page, pageCount);

        var rows = new List<DashboardJobListItem>();
        using (SqliteCommand command = connection.CreateCommand())
        {
            // Jobs that have never run sort last, the rest sort newest run first, and JobId DESC
            // breaks ties so paging stays stable. The reader indexes below follow this column
            // order.
            command.CommandText = """
                SELECT JobId, JobTitle, JobType, SourceFolder, ServerName, SystemImageMode, EveryDays, StartDateTime, LastRun, LastRunDurationSeconds, LastRunSizeBytes, LastRunResult, NextRunOn, TriggerType, IntervalValue, WeekdaysCsv, RunTimesCsv, FileChangeDebounceSeconds
                FROM Jobs
                WHERE ($search IS NULL OR JobTitle LIKE '%' || $search || '%'
                    OR IFNULL(SourceFolder, '') LIKE '%' || $search || '%'
                    OR IFNULL(ServerName, '') LIKE '%' || $search || '%')
                ORDER BY (LastRun IS NULL), LastRun DESC, JobId DESC
                LIMIT $take OFFSET $skip;
                """;
            command.Parameters.AddWithValue("$search", (object?)search ?? DBNull.Value);
            command.Parameters.AddWithValue("$take", pageSize);
            // The offset is taken after clamping. For example, page 3 with 20 rows per page skips
            // 40 rows.
            command.Parameters.AddWithValue("$skip", (page - 1) * pageSize);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A partial Job holding only the columns the formatting helpers read. A NULL mode
                // defaults to "FullImage" and a NULL trigger defaults to "Daily".
                var job = new Job
                {
                    JobType = reader.GetString(2),
                    SourceFolder = reader.IsDBNull(3) ? null : reader.GetString(3),
                    ServerName = reader.IsDBNull(4) ? null : reader.GetString(4),
                    SystemImageMode = reader.IsDBNull(5) ? "FullImage" : reader.GetString(5),
                    EveryDays = reader.GetInt32(6),
                    StartDateTime = reader.GetDateTime(7),
                    TriggerType = reader.IsDBNull(13) ? "Daily" : reader.GetString(13),
                    IntervalValue = reader.IsDBNull(14) ? null : reader.GetInt32(14),
                    WeekdaysCsv = reader.IsDBNull(15) ? null : reader.GetString(15),
                    RunTimesCsv = reader.IsDBNull(16) ? null : reader.GetString(16),
                    FileChangeDebounceSeconds = reader.IsDBNull(17) ? null : reader.GetInt32(17)
                };

                rows.Add(new DashboardJobListItem
                {
                    JobId = reader.GetInt32(0),
                    JobTitle = reader.GetString(1),
                    JobTypeBadge = DisplayFormatting.FormatJobTypeBadge(job.JobType),
                    Source = DisplayFormatting.ResolveSource(job),
                    ScheduleDisplay = DisplayFormatting.FormatSchedule(job),
                    LastRun = reader.IsDBNull(8) ? null : reader.GetDateTime(8),
                    DurationDisplay = DisplayFormatting.FormatDuration(reader.IsDBNull(9) ? null : reader.GetInt32(9)),
                    SizeDisplay = DisplayFormatting.FormatSizeHuman(reader.IsDBNull(10) ? null : reader.GetInt64(10)),
                    LastRunResult = reader.IsDBNull(11) ? null : reader.GetString(11),
                    NextRunOn = reader.IsDBNull(12) ? null : reader.GetDateTime(12)
                });
            }
        }

        // Returns the clamped page and the effective page size, which may differ from the values
        // requested.
        return new DashboardJobListPage { Rows = rows, TotalCount = totalCount, Page = page, PageSize = pageSize };
    }
}
