/*
 * Tests Folder jobs and the job-list, legacy-cleanup and validation services against a fresh
 * database and a two-file source tree. AddFolderJob stores a Daily SameStructure job with 30-day
 * permanent retention and lets each test override fields first. Some tests call ExecuteJobAsync
 * directly. Others start the scheduler's timer with a short tick and poll the repository through
 * WaitUntil until the run has finished. The allowed predicate given to NewScheduler gates every
 * run, whether the timer starts it or a manual call does.
 */
using System.IO.Compression;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders;
using Xunit;

namespace DraneRia.Tests;

/// <summary>Folder jobs run through JobSchedulerService with the real repositories, as the start builds them.</summary>
public sealed class SchedulerTests : IDisposable
{
    /// <summary>
    /// A new instance per test gives each one its own database and folders, which Dispose removes.
    /// </summary>
    private readonly TestDatabase _db = new TestDatabase();
    private readonly ObservableJobRepository _jobs;
    private readonly EventLogRepository _eventLog;
    private readonly FileLogger _logger;
    private readonly string _source;
    private readonly string _destination;

    public SchedulerTests()
    {
        _jobs = new ObservableJobRepository(new JobRepository(_db.Factory));
        _eventLog = new EventLogRepository(_db.Factory);
        _logger = new FileLogger(Path.Combine(_db.Directory, "logs"));
        _source = Path.Combine(_db.Directory, "source");
        _destination = Path.Combine(_db.Directory, "destination");
        Directory.CreateDirectory(Path.Combine(_source, "sub"));
        File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_source, "sub", "b.txt"), "beta");
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// With no predicate, execution is allowed; a null tick leaves the scheduler's own interval in
    /// place.
    /// </summary>
    private JobSchedulerService NewScheduler(Func<bool>? allowed = null, TimeSpan? tick = null) =>
        new JobSchedulerService(_jobs, _eventLog, _logger, allowed ?? (() => true), tickInterval: tick);

    private Job AddFolderJob(Action<Job>? configure = null)
    {
        // The random six-character suffix keeps titles distinct when a test adds several jobs,
        // since the validator refuses duplicate titles.
        var job = new Job
        {
            JobTitle = "Docs " + Guid.NewGuid().ToString("N").Substring(0, 6),
            JobType = JobTypes.Folder,
            SourceFolder = _source,
            DestinationFolder = _destination,
            StorageFormat = "SameStructure",
            StartDateTime = DateTime.Today.AddHours(-1),
            TriggerType = TriggerTypes.Daily,
            RunTimesCsv = "23:59",
            RetentionDays = 30,
            RetentionDeletionMode = "Permanent",
        };
        configure?.Invoke(job);
        // Add returns the new id, which later GetById calls and the event log searches rely on.
        job.JobId = _jobs.Add(job);
        return job;
    }

    /// <summary>
    /// Polls every 100 ms until the condition holds or the deadline passes, then checks once more,
    /// so a condition met at the last moment still passes and a miss fails with "timed out".
    /// </summary>
    private static void WaitUntil(Func<bool> condition, int seconds = 20)
    {
        DateTime deadline = DateTime.Now.AddSeconds(seconds);
        while (!condition() && DateTime.Now < deadline)
            Thread.Sleep(100);
        Assert.True(condition(), "timed out");
    }

    [Fact]
    public async Task ZipRunIsRecordedAndRetentionRemovesOnlyThisJobsOlderZips()
    {
        Job job = AddFolderJob(j => j.StorageFormat = "CompressedZip");
        Directory.CreateDirectory(_destination);
        // Two files carry this job's prefix and one carries the prefix of job id+50, so retention
        // must tell jobs apart by prefix and by age.
        string ownOld = Path.Combine(_destination, BackupArtifactNaming.PrefixFileName(job, "old.zip"));
        string ownRecent = Path.Combine(_destination, BackupArtifactNaming.PrefixFileName(job, "recent.zip"));
        string othersOld = Path.Combine(_destination, BackupArtifactNaming.PrefixFileName(new Job { JobId = job.JobId + 50 }, "old.zip"));
        foreach (string path in new[] { ownOld, ownRecent, othersOld })
            File.WriteAllText(path, "zip");
        // Sixty days old is past the 30-day retention: ownOld goes, ownRecent (just written)
        // stays, and othersOld stays because it belongs to another job.
        File.SetLastWriteTime(ownOld, DateTime.Now.AddDays(-60));
        File.SetLastWriteTime(othersOld, DateTime.Now.AddDays(-60));

        JobSchedulerService scheduler = NewScheduler();
        BackupRunCompletedEventArgs? completed = null;
        // Captures the completion args to check the output path and the event id they report.
        scheduler.BackupRunCompleted += (_, e) => completed = e;
        JobExecutionOutcome outcome = await scheduler.ExecuteJobAsync(job, isManualRun: true);

        Assert.True(outcome.Success, outcome.Message);
        // Progress entries are cleared once the run completes.
        Assert.Empty(scheduler.JobProgress);
        // The zip's separators are normalised to '/' so the sub/b.txt check holds whichever
        // separator the archive uses.
        string zip = Assert.Single(completed!.Result.OutputFilePaths!);
        using (ZipArchive archive = ZipFile.OpenRead(zip))
            Assert.Contains(archive.Entries, e => e.FullName.Replace('\\', '/').EndsWith("sub/b.txt"));
        Assert.False(File.Exists(ownOld));
        Assert.True(File.Exists(ownRecent));
        Assert.True(File.Exists(othersOld));

        Job saved = _jobs.GetById(job.JobId)!;
        Assert.Equal("Success", saved.LastRunResult);
        Assert.NotNull(saved.LastRun);
        // Daily at 23:59 moves NextRunOn past the current time after the run.
        Assert.True(saved.NextRunOn > DateTime.Now);
        EventLogEntry row = Assert.Single(_eventLog.Search(job.JobId, "Successful", null, null, "Backup"));
        // The completion event reports the id of the Successful Backup row it logged.
        Assert.Equal(row.EventId, completed.EventId);
    }

    [Fact]
    public async Task AZipOfAnEmptySourceFails()
    {
        // An empty existing folder zips to nothing, which the run reports as a failure rather than
        // writing an empty archive.
        Job job = AddFolderJob(j => { j.StorageFormat = "CompressedZip"; j.SourceFolder = Path.Combine(_source, "empty"); });
        Directory.CreateDirectory(job.SourceFolder!);

        JobExecutionOutcome outcome = await NewScheduler().ExecuteJobAsync(job, true);

        Assert.False(outcome.Success);
        Assert.Contains("was not created or is empty", outcome.Message);
    }

    [Fact]
    public async Task SameStructureCopyKeepsTheTree()
    {
        Job job = AddFolderJob();
        Assert.True((await NewScheduler().ExecuteJobAsync(job, true)).Success);
        Assert.Equal("beta", File.ReadAllText(Path.Combine(_destination, "sub", "b.txt")));
    }

    [Theory]
    [InlineData("Mirror", false)]
    [InlineData("Archive", true)]
    public async Task SyncDeletionPolicyDecidesWhetherARemovedSourceFileStays(string policy, bool kept)
    {
        // Checksum verification is on, so the changed b.txt is detected by content; Mirror removes
        // a destination file whose source is gone, while Archive keeps it (kept=false and true in
        // the data rows).
        Job job = AddFolderJob(j => { j.SyncModeEnabled = true; j.SyncDeletionPolicy = policy; j.SyncVerifyChecksum = true; });
        JobSchedulerService scheduler = NewScheduler();
        Assert.True((await scheduler.ExecuteJobAsync(job, true)).Success);
        Assert.True(File.Exists(Path.Combine(_destination, "a.txt")));

        File.Delete(Path.Combine(_source, "a.txt"));
        File.WriteAllText(Path.Combine(_source, "sub", "b.txt"), "beta changed");
        // Re-reads the job so the second run starts from what the first run saved.
        JobExecutionOutcome second = await scheduler.ExecuteJobAsync(_jobs.GetById(job.JobId)!, true);

        Assert.True(second.Success, second.Message);
        Assert.Equal("beta changed", File.ReadAllText(Path.Combine(_destination, "sub", "b.txt")));
        Assert.Equal(kept, File.Exists(Path.Combine(_destination, "a.txt")));
    }

    [Fact]
    public async Task AMissingSourceFailsAndIsRetriedAfterItsInterval()
    {
        // Worked example: a run failing at T with a 5-minute retry sets NextRunOn to about T+5min,
        // and since the assertion runs just after T, that lies between now+4min and now+5min.
        Job job = AddFolderJob(j => { j.SourceFolder = Path.Combine(_source, "gone"); j.RetryOnFailure = true; j.RetryIntervalMinutes = 5; });

        JobExecutionOutcome outcome = await NewScheduler().ExecuteJobAsync(job, true);

        Assert.False(outcome.Success);
        Assert.Contains("does not exist", outcome.Message);
        Job saved = _jobs.GetById(job.JobId)!;
        Assert.Equal("Failed", saved.LastRunResult);
        Assert.InRange(saved.NextRunOn!.Value, DateTime.Now.AddMinutes(4), DateTime.Now.AddMinutes(5));
        // Exactly one Error row is logged for the failed run.
        Assert.Single(_eventLog.Search(job.JobId, "Error", null, null));
    }

    [Fact]
    public async Task BlockedExecutionRunsNothing()
    {
        // Due a minute ago, but with the gate false about five 100 ms ticks pass without a run; a
        // manual call fails too, so LastRun stays null and the destination is never created.
        Job job = AddFolderJob(j => j.NextRunOn = DateTime.Now.AddMinutes(-1));
        JobSchedulerService scheduler = NewScheduler(allowed: () => false, tick: TimeSpan.FromMilliseconds(100));
        scheduler.Start();
        Thread.Sleep(500);
        scheduler.Stop();

        Assert.False((await scheduler.ExecuteJobAsync(job, true)).Success);
        Assert.Null(_jobs.GetById(job.JobId)!.LastRun);
        Assert.False(Directory.Exists(_destination));
    }

    [Fact]
    public void TheTimerRunsADueActiveJobAndSchedulesItsNextRun()
    {
        Job job = AddFolderJob(j => j.NextRunOn = DateTime.Now.AddMinutes(-1));
        // An Inactive job that is also due writes to its own folder, so its absence shows the
        // timer skipped it.
        AddFolderJob(j => { j.NextRunOn = DateTime.Now.AddMinutes(-1); j.Status = "Inactive"; j.DestinationFolder = _destination + "-inactive"; });
        JobSchedulerService scheduler = NewScheduler(tick: TimeSpan.FromMilliseconds(200));

        scheduler.Start();
        // Waits for both LastRun and empty progress so the run is fully done before Stop.
        WaitUntil(() => _jobs.GetById(job.JobId)!.LastRun != null && scheduler.JobProgress.IsEmpty);
        scheduler.Stop();

        Assert.True(_jobs.GetById(job.JobId)!.NextRunOn > DateTime.Now);
        Assert.False(Directory.Exists(_destination + "-inactive"));
    }

    [Fact]
    public void AnActiveJobWithoutANextRunGetsOneAndRunsWhenItComes()
    {
        // An IntervalMinutes job starting two seconds ahead has no NextRunOn; the timer first
        // assigns one (LastRun still null), then runs the job once that time arrives.
        DateTime start = DateTime.Now.AddSeconds(2);
        Job job = AddFolderJob(j => { j.TriggerType = TriggerTypes.IntervalMinutes; j.IntervalValue = 60; j.StartDateTime = start; });
        JobSchedulerService scheduler = NewScheduler(tick: TimeSpan.FromMilliseconds(200));

        scheduler.Start();
        WaitUntil(() => _jobs.GetById(job.JobId)!.NextRunOn != null);
        Assert.Null(_jobs.GetById(job.JobId)!.LastRun);
        WaitUntil(() => _jobs.GetById(job.JobId)!.LastRun != null && scheduler.JobProgress.IsEmpty);
        scheduler.Stop();

        // One second of slack allows for the clock resolution between the start time and the
        // recorded run time.
        Assert.True(_jobs.GetById(job.JobId)!.LastRun >= start.AddSeconds(-1));
        Assert.True(File.Exists(Path.Combine(_destination, "a.txt")));
    }

    [Fact]
    public void AFileChangeStartsARunAfterTheQuietPeriod()
    {
        Job job = AddFolderJob(j => j.TriggerType = TriggerTypes.OnFileChange);
        JobSchedulerService scheduler = NewScheduler();
        // A 300 ms quiet period keeps the test short; using disposes the trigger service when the
        // test ends.
        using var trigger = new FileChangeTriggerService(_jobs, scheduler, () => true, _logger, quietPeriodFor: _ => TimeSpan.FromMilliseconds(300));
        trigger.Start();

        // Writing a new file is the change that, after the quiet period, starts a run which copies
        // new.txt to the destination.
        File.WriteAllText(Path.Combine(_source, "new.txt"), "new");

        WaitUntil(() => File.Exists(Path.Combine(_destination, "new.txt")) && scheduler.JobProgress.IsEmpty);
        Assert.NotNull(_jobs.GetById(job.JobId)!.EventTriggerLastFiredUtc);
    }

    [Fact]
    public void JobsListFiltersSortsAndPages()
    {
        var service = new JobsListService(_jobs);
        AddFolderJob(j => { j.JobTitle = "Bravo"; j.LastRunResult = "Failed"; });
        AddFolderJob(j => { j.JobTitle = "alpha"; j.Status = "Inactive"; });
        AddFolderJob(j => { j.JobTitle = "Charlie"; j.LastRunResult = "Warning"; j.NextRunOn = DateTime.Now.AddHours(1); });

        JobsListCounts counts = service.GetCounts(null, JobTypes.Folder);
        // The four include the sample job the database is created with; Attention counts the
        // Failed and Warning rows.
        Assert.Equal((4, 2, 2, 2), (counts.All, counts.Active, counts.Inactive, counts.Attention)); // with the sample job

        JobsListPage page = service.GetPage(new JobsListQuery { Status = JobsListStatusFilter.Active, Sort = JobsListSortColumn.JobTitle, SortDescending = true, PageSize = 10 });
        // Active sorted by title descending puts Charlie ahead of Bravo.
        Assert.Equal("Charlie", page.Rows[0].JobTitle);
        // Sorting by next run puts Charlie (due in an hour) before Bravo, which has no NextRunOn.
        Assert.Equal(new[] { "Charlie", "Bravo" }, service.GetPage(new JobsListQuery { Status = JobsListStatusFilter.Attention, Sort = JobsListSortColumn.NextRun }).Rows.Select(r => r.JobTitle));
        JobsListPage clamped = service.GetPage(new JobsListQuery { Search = "ALPHA", PageSize = 30, Page = 9 });
        // The search matches "alpha" regardless of case; page size 30 is clamped to 10 and page 9
        // to 1, since only one row matches.
        Assert.Equal((1, 10, 1), (clamped.Page, clamped.PageSize, clamped.TotalCount));
    }

    [Fact]
    public void LegacyFileCleanupListsAndDeletesOnlyOldFormatFiles()
    {
        Job job = AddFolderJob(j => { j.JobTitle = "Legacy"; j.StorageFormat = "CompressedZip"; });
        Directory.CreateDirectory(_destination);
        // The legacy file has no job prefix; the owned one is the same name with this job's
        // prefix.
        string legacy = Path.Combine(_destination, "Legacy-20240101_120000.zip");
        string owned = Path.Combine(_destination, BackupArtifactNaming.PrefixFileName(job, "Legacy-20240101_120000.zip"));
        File.WriteAllText(legacy, "old");
        File.WriteAllText(owned, "new");

        var cleanup = new LegacyBackupFileCleanupService();
        LegacyBackupFileInfo listed = Assert.Single(cleanup.GetLegacyFiles(job));
        Assert.Equal(legacy, listed.FullPath);

        // Both paths are passed, but only the unprefixed one is deleted; the prefixed one is
        // reported as the single failure and left in place.
        LegacyCleanupResult result = cleanup.DeleteSelected(job, new List<string> { legacy, owned });
        Assert.Equal(new[] { Path.GetFileName(legacy) }, result.DeletedFileNames);
        Assert.Single(result.Failures);
        Assert.False(File.Exists(legacy));
        Assert.True(File.Exists(owned));
    }

    [Fact]
    public void TheWizardsValidationRefusesAnEmptyTitleAndADuplicateOne()
    {
        Job taken = AddFolderJob();
        // No title is set, so the first validation reports it as required.
        var fresh = new Job { JobType = JobTypes.Folder, SourceFolder = _source, DestinationFolder = _destination, StorageFormat = "SameStructure", StartDateTime = DateTime.Today, RunTimesCsv = "17:00" };

        Assert.Contains("Job Title is required.", JobValidator.Validate(fresh, _jobs));
        fresh.JobTitle = taken.JobTitle;
        Assert.Contains($"A job named '{taken.JobTitle}' already exists — job titles must be unique.", JobValidator.Validate(fresh, _jobs));
        fresh.JobTitle = "Unique";
        // With the destination folder created and a unique title, validation returns no messages.
        Directory.CreateDirectory(_destination);
        Assert.Empty(JobValidator.Validate(fresh, _jobs));
    }

    [Fact]
    public async Task AFullSystemImageJobRunsOnlyManuallyAndEndsInTheErrorWbadminsAbsenceGives()
    {
        Job job = AddFolderJob(j => { j.JobType = JobTypes.FullSystemImage; j.SystemImageMode = "FullImage"; });
        JobSchedulerService scheduler = NewScheduler();

        // A scheduled, non-manual run of a full system image job fails without logging a Backup
        // Error row, since after the manual run only one such row exists.
        Assert.False((await scheduler.ExecuteJobAsync(job, isManualRun: false)).Success);
        JobExecutionOutcome manual = await scheduler.ExecuteJobAsync(job, isManualRun: true);

        Assert.False(manual.Success);
        Assert.Equal("Failed", _jobs.GetById(job.JobId)!.LastRunResult);
        Assert.Single(_eventLog.Search(job.JobId, "Error", null, null, "Backup"));
    }
}
