using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using Xunit;

namespace DraneRia.Tests;

public class DashboardAndEventLogTests
{
    private static int AddJob(TestDatabase db, string title, string? lastRunResult, long size)
    {
        var job = new Job
        {
            JobTitle = title, JobType = JobTypes.Folder, SourceFolder = "/data/" + title, DestinationFolder = "/backups/" + title,
            StorageFormat = "CompressedZip", StartDateTime = DateTime.Today, LastRunResult = lastRunResult, LastRunSizeBytes = size,
            LastRun = lastRunResult == null ? null : DateTime.Now
        };
        return new JobRepository(db.Factory).Add(job);
    }

    [Fact]
    public void TheDashboardCountsJobsFailuresAndProtectedDataAndPagesItsSearch()
    {
        using var db = new TestDatabase();
        AddJob(db, "Docs", "Success", 1000);
        AddJob(db, "Photos", "Failed", 0);
        AddJob(db, "Music", "Success", 500);
        var log = new EventLogRepository(db.Factory);
        log.Add(new EventLogEntry { JobName = "Docs", EventType = "Successful", EventDateTime = DateTime.Now });
        log.Add(new EventLogEntry { JobName = "Photos", EventType = "Error", EventDateTime = DateTime.Now });

        var dashboard = new DashboardService(db.Factory);
        DashboardSummary summary = dashboard.GetSummary();
        // The fourth job is the sample a new database already holds, alongside the three added
        // here.
        Assert.Equal((4, 1, 50.0), (summary.TotalJobs, summary.FailedJobsCount, summary.SuccessRatePercent));
        ProtectedDataSummary protectedData = dashboard.GetProtectedDataSummary();
        // 1000 from Docs plus 500 from Music; Photos stored 0 bytes and counts as no target.
        Assert.Equal((1500L, 2), (protectedData.TotalBytes, protectedData.DistinctTargets));

        // Page 5 lies past the single page of three matches, so it comes back as page 1.
        DashboardJobListPage page = dashboard.GetJobListPage(new DashboardJobListQuery { Search = "/data/", PageSize = 10, Page = 5 });
        Assert.Equal((3, 1), (page.TotalCount, page.Page));
        Assert.Equal("Photos", Assert.Single(dashboard.GetJobListPage(new DashboardJobListQuery { Search = "Photo" }).Rows).JobTitle);
    }

    [Fact]
    public void TheEventLogFiltersCountsEachTabAndExportsWhatMatches()
    {
        using var db = new TestDatabase();
        var log = new EventLogRepository(db.Factory);
        DateTime now = DateTime.Now;
        log.Add(new EventLogEntry { JobId = 1, JobName = "Docs", EventType = "Successful", EventDateTime = now, EventDetails = "ok, \"quoted\"" });
        log.Add(new EventLogEntry { JobId = 1, JobName = "Docs", EventType = "Warning", EventDateTime = now, OperationType = "Restore" });
        log.Add(new EventLogEntry { JobId = 2, JobName = "Photos", EventType = "Error", EventDateTime = now.AddDays(-3) });
        log.Add(new EventLogEntry { JobName = "Guardian", EventType = "Other", EventDateTime = now });

        var list = new EventLogListService(db.Factory);
        var query = new EventLogListQuery { StartDate = now.AddDays(-1), EndDate = now, PageSize = 10 };
        EventLogTypeCounts counts = list.GetTypeCounts(query);
        // The window covers only the last day, so the Photos error three days back is left out: 3
        // rows, none of them errors.
        Assert.Equal((3, 1, 1, 0, 1), (counts.Total, counts.Successful, counts.Warning, counts.Error, counts.Other));
        // The same query object is reused, so this narrows the dated window further to Restore
        // rows.
        query.OperationType = "Restore";
        Assert.Equal("Warning", Assert.Single(list.GetPage(query).Rows).EventType);

        string csv = EventLogCsvExport.ToCsv(log.Search(1, "", null, null));
        // The split on CRLF gives a header line plus the two rows for job 1.
        Assert.Equal(3, csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length);
        // A field holding a comma and quotes is wrapped in quotes, and each inner quote is
        // doubled.
        Assert.Contains("\"ok, \"\"quoted\"\"\"", csv);
    }
}
