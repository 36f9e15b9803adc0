using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows.Forms;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.DataGuardian;
using DraneRia.UI;
using DraneRia.UI.Forms;
using Xunit;

namespace DraneRia.Tests;

/// <summary>
/// Data Guardian through the services as the start (AppServices) builds and starts them, with
/// Data Guardian turned on as Settings turns it on.
/// </summary>
public sealed class DataGuardianTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, database and decoys, since xUnit builds a new instance per
    /// test.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "dorrarel-dg-" + Guid.NewGuid().ToString("N"));
    private readonly string _source;
    private readonly AppServices _services;
    private readonly List<DataGuardianAlert> _raised = new();

    public DataGuardianTests()
    {
        _source = Path.Combine(_dir, "source");
        Directory.CreateDirectory(_source);
        _services = new AppServices(_dir, Path.Combine(_dir, "appdata.db"));
        _services.AppSettingsRepository.Set("DataGuardianEnabled", "1");
        // Alerts are raised from the monitor's threads while WaitForAlert reads the list on the
        // test thread, so both sides lock it.
        _services.DataGuardianService.AlertRaised += (_, alert) => { lock (_raised) _raised.Add(alert); };
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled SQLite connections keep the database file open, and clearing them lets the folder
        // be deleted. A folder still in use is left behind rather than failing the test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private Job AddFolderJob(Action<Job>? configure = null)
    {
        var job = new Job
        {
            JobTitle = "Docs", JobType = JobTypes.Folder, SourceFolder = _source, DestinationFolder = Path.Combine(_dir, "backups"),
            StorageFormat = "CompressedZip", StartDateTime = DateTime.Today, RetentionDeletionMode = "Permanent", RecoveryTestEnabled = true
        };
        configure?.Invoke(job);
        job.JobId = _services.JobRepository.Add(job);
        // The job is read back so the test works with it as stored, carrying its new id.
        return _services.JobRepository.GetById(job.JobId)!;
    }

    /// <summary>
    /// Alerts arrive asynchronously, so this polls every 100 ms until the deadline; the timeout
    /// message lists what did arrive.
    /// </summary>
    private DataGuardianAlert WaitForAlert(string alertType, int seconds = 20)
    {
        DateTime deadline = DateTime.Now.AddSeconds(seconds);
        while (DateTime.Now < deadline)
        {
            lock (_raised)
                if (_raised.FirstOrDefault(a => a.AlertType == alertType) is { } alert)
                    return alert;
            Thread.Sleep(100);
        }
        throw new TimeoutException("No " + alertType + " alert; raised: " + string.Join(", ", _raised.Select(a => a.AlertType)));
    }

    private static T Wait<T>(Func<Task<T>> run) => Task.Run(run).GetAwaiter().GetResult();

    [Fact]
    public void EnablingDataGuardianInSettingsPlacesTheDecoysAndSettingsShowItAgainWhenReopened()
    {
        // Turned off here so that Settings, not the constructor, switches it on; the check below
        // shows no decoy exists yet.
        _services.AppSettingsRepository.Set("DataGuardianEnabled", "0");
        AddFolderJob();
        _services.StartBackgroundServices(isStartupLaunch: false);
        Assert.False(File.Exists(DataGuardianHoneypots.PathsFor(_source, 1)[0]));
        User admin = _services.AuthService.Authenticate("admin", "")!;

        UiThread.Run(() =>
        {
            using (MainShell shell = _services.CreateMainShell(new CurrentUserSession(admin, _services.UserRightsRepository)))
            {
                CheckBox enable = Find<CheckBox>(shell, c => c.Text == "Enable Data Guardian");
                Assert.False(enable.Checked);
                enable.Checked = true;
                // The entropy threshold control is told apart as the only NumericUpDown whose
                // maximum is 7.99.
                Find<NumericUpDown>(shell, n => n.Maximum == 7.99M).Value = 7.2M;
                shell.PrepareForApplicationExit();
            }
            // A fresh shell can only show these values if they were stored, not kept in the first
            // shell.
            using (MainShell reopened = _services.CreateMainShell(new CurrentUserSession(admin, _services.UserRightsRepository)))
            {
                Assert.True(Find<CheckBox>(reopened, c => c.Text == "Enable Data Guardian").Checked);
                Assert.Equal(7.2M, Find<NumericUpDown>(reopened, n => n.Maximum == 7.99M).Value);
                reopened.PrepareForApplicationExit();
            }
        });

        Assert.True(_services.DataGuardianService.IsEnabled);
        Assert.Equal(7.2, _services.DataGuardianService.CurrentSettings.EntropyThreshold);
        // The count of 2 asks only for the first two decoy paths.
        Assert.All(DataGuardianHoneypots.PathsFor(_source, 2), path => Assert.True(DataGuardianHoneypots.IsIntact(path), path));
    }

    [Fact]
    public void AUserWhoMayOnlyViewSettingsSeesTheDataGuardianSettingsReadOnly()
    {
        var viewer = new User { Username = "viewer", FullName = "Viewer", IsActive = true };
        (viewer.PasswordHash, viewer.PasswordSalt) = PasswordHasher.HashPassword("password1");
        _services.UserRepository.Add(viewer);
        // Only Settings/View is granted, so the checkbox shows but stays disabled.
        _services.UserRightsRepository.SaveForUser(viewer.UserId, new[] { new UserRight { ScreenName = "Settings", OptionName = "View", IsGranted = true } });

        UiThread.Run(() =>
        {
            using MainShell shell = _services.CreateMainShell(new CurrentUserSession(_services.AuthService.Authenticate("viewer", "password1")!, _services.UserRightsRepository));
            Assert.False(Find<CheckBox>(shell, c => c.Text == "Enable Data Guardian").Enabled);
            shell.PrepareForApplicationExit();
        });
    }

    [Fact]
    public void TheStartPlacesHoneypotsAndRenamingOneRaisesACriticalAlertAndTheBadgeCount()
    {
        Job job = AddFolderJob();
        int? badge = null;
        _services.DataGuardianService.ActiveAlertCountChanged += (_, count) => badge = count;
        _services.StartBackgroundServices(isStartupLaunch: false);

        IReadOnlyList<string> decoys = DataGuardianHoneypots.PathsFor(_source, DataGuardianSettings.DefaultHoneypotFileCount);
        Assert.All(decoys, path => Assert.True(DataGuardianHoneypots.IsIntact(path), path));
        Assert.Contains(job.JobId, _services.DataGuardianService.MonitoredJobIds);

        // Uses mv so the change arrives as one rename event; see Rename.
        Rename(decoys[0], decoys[0] + ".renamed");

        DataGuardianAlert alert = WaitForAlert(DataGuardianAlertTypes.HoneypotTriggered);
        Assert.Equal((job.JobId, "Critical", "New"), (alert.JobId, alert.Severity, alert.Status));
        Assert.StartsWith("A decoy (honeypot) file was renamed (_Archive_Index.txt → _Archive_Index.txt.renamed)", alert.Details);
        // The handler keeps only the last count, which must be 1 after the one new alert.
        Assert.Equal(1, badge);
        Assert.Single(_services.DataGuardianAlertRepository.GetList(new[] { "New" }, 10));
    }

    [Fact]
    public void FilesRewrittenWithHighEntropyThenABurstOfAppendedExtensionsRaiseWarningThenCritical()
    {
        // The files hold repeated plain text before monitoring starts, so each is seen below the
        // threshold first and the later random rewrite counts as a jump.
        string[] files = Enumerable.Range(1, 5).Select(i => Path.Combine(_source, $"notes{i}.txt")).ToArray();
        foreach (string file in files)
            File.WriteAllText(file, string.Concat(Enumerable.Repeat("quarterly notes, nothing random here. ", 100)));
        Job job = AddFolderJob();
        _services.DataGuardianService.Start();

        foreach (string file in files)
            File.WriteAllBytes(file, RandomBytes(8192));
        DataGuardianAlert entropy = WaitForAlert(DataGuardianAlertTypes.EntropySpike);
        Assert.Equal((job.JobId, "Warning"), (entropy.JobId, entropy.Severity));

        foreach (string file in files)
            Rename(file, file + ".locked");
        DataGuardianAlert burst = WaitForAlert(DataGuardianAlertTypes.ExtensionBurst);
        Assert.Equal("Critical", burst.Severity);
        Assert.Contains("combined with Entropy spike", burst.Details);
        // The burst arriving after the spike also raises the stored spike alert from Warning to
        // Critical.
        Assert.Equal("Critical", _services.DataGuardianAlertRepository.GetById(entropy.AlertId)!.Severity);
    }

    [Fact]
    public void ActiveAlertsListsTheAlertAndAcknowledgeAndDismissChangeItAndTheBadge()
    {
        Job job = AddFolderJob();
        var badges = new List<int>();
        _services.DataGuardianService.ActiveAlertCountChanged += (_, count) => badges.Add(count);
        // Signals are recorded directly, without a watcher; the second has no job, as log alerts
        // carry none.
        DataGuardianAlert first = _services.DataGuardianService.RecordSignal(job.JobId, new DataGuardianSignal("MassModification", "many files", new[] { _source }))!;
        DataGuardianAlert second = _services.DataGuardianService.RecordSignal(null, new DataGuardianSignal("LogChainBroken", "log edited", new[] { "EventLog #1" }))!;
        User admin = _services.AuthService.Authenticate("admin", "")!;

        UiThread.Run(() =>
        {
            using MainShell shell = _services.CreateMainShell(new CurrentUserSession(admin, _services.UserRightsRepository));
            // The grid must be shown and laid out, or GetCellDisplayRectangle returns an empty
            // rectangle for a cell that isn't displayed.
            shell.Size = new Size(1280, 800);
            shell.Show();
            shell.NavigateToDataGuardian();
            Application.DoEvents();
            DataGridView alerts = Find<DataGridView>(shell, g => g.Visible && g.Columns.Contains("Actions"));
            Assert.Equal(2, alerts.Rows.Count);

            // A click on the last row's Acknowledge button, as the mouse delivers it.
            Rectangle cell = alerts.GetCellDisplayRectangle(alerts.Columns["Actions"]!.Index, 1, false);
            // The point lies 134 px (8 + 70 + 6 + 50) left of the Actions cell's right edge and
            // must follow the grid's button layout. Row 1 holds the first alert recorded, as the
            // acknowledged status below shows, so the list puts the newest first.
            var click = new MouseEventArgs(MouseButtons.Left, 1, cell.Right - 8 - 70 - 6 - 50, cell.Top + cell.Height / 2, 0);
            // OnMouseClick is protected, so reflection calls it to reach the grid's own click
            // handling.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(alerts, new object[] { click });
            // Pumps messages for up to 2 s (100 × 20 ms) while the acknowledged row leaves the
            // list.
            for (int i = 0; i < 100 && alerts.Rows.Count == 2; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.Equal(1, alerts.Rows.Count);
            shell.PrepareForApplicationExit();
        });

        DataGuardianAlert acknowledged = _services.DataGuardianAlertRepository.GetById(first.AlertId)!;
        Assert.Equal("Acknowledged", acknowledged.Status);
        Assert.NotNull(acknowledged.AcknowledgedUtc);
        _services.DataGuardianService.Dismiss(second.AlertId);
        Assert.Equal("Dismissed", _services.DataGuardianAlertRepository.GetById(second.AlertId)!.Status);
        // The count goes to 1 and then 2 as the alerts are recorded, to 1 after the
        // acknowledgement and to 0 after the dismissal.
        Assert.Equal(new[] { 1, 2, 1, 0 }, badges);
    }

    [Fact]
    public void AFinishedBackupGetsItsIntegrityRecordWhichVerifiesUntilTheFileIsAltered()
    {
        File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
        Job job = AddFolderJob();
        _services.StartBackgroundServices(isStartupLaunch: false);
        Assert.True(Wait(() => _services.JobSchedulerService.ExecuteJobAsync(job, isManualRun: true)).Success);
        // The integrity record may be written after the run returns, so this waits up to 20 s; if
        // it times out, the Single assertion below fails.
        SpinWait.SpinUntil(() => _services.BackupIntegrityRepository.Count() == 1, TimeSpan.FromSeconds(20));

        BackupIntegrityRecord record = Assert.Single(_services.BackupIntegrityRepository.GetList(10));
        Assert.EndsWith(".zip", record.FilePath);
        Assert.NotNull(record.Signature);
        Assert.Equal("Verified", Wait(() => _services.BackupIntegrityService.VerifyAsync(record.RecordId)).Status);

        // Any appended byte changes the file's SHA-256, which must show as Mismatch, be stored,
        // and raise a Critical alert.
        File.AppendAllText(record.FilePath, "tampered");
        Assert.Equal("Mismatch", Wait(() => _services.BackupIntegrityService.VerifyAsync(record.RecordId)).Status);
        Assert.Equal("Mismatch", _services.BackupIntegrityRepository.GetById(record.RecordId)!.VerificationStatus);
        Assert.Equal("Critical", WaitForAlert(DataGuardianAlertTypes.IntegrityMismatch).Severity);
    }

    [Fact]
    public void VerifyLogIntegrityPassesOnTheProgramsOwnLogAndReportsARowChangedBehindItsBack()
    {
        Job job = AddFolderJob();
        Assert.True(Wait(() => _services.JobSchedulerService.ExecuteJobAsync(job, isManualRun: true)).Success);
        Assert.True(Wait(() => _services.BackupIntegrityService.VerifyEventLogAsync()).IsIntact);

        int eventId = _services.EventLogRepository.Search(job.JobId, "Successful", null, null, "Backup").Single().EventId;
        // The change goes through plain SQL, not the repository, so the row no longer fits the
        // chain.
        Sql("UPDATE EventLog SET EventType = 'Error' WHERE EventId = $id;", eventId);
        EventLogChainVerificationResult result = Wait(() => _services.BackupIntegrityService.VerifyEventLogAsync());

        Assert.False(result.IsIntact);
        DataGuardianAlert alert = WaitForAlert(DataGuardianAlertTypes.LogChainBroken);
        // A broken log concerns no single job, so the alert has none.
        Assert.Equal(("Critical", null), (alert.Severity, alert.JobId));
        Assert.Contains("EventLog #" + eventId, alert.AffectedPathsCsv);
    }

    [Fact]
    public void RunTestNowOnAFolderJobRestoresItsLatestBackupIntoATestFolderAndListsThePass()
    {
        File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
        Job job = AddFolderJob();
        Assert.True(Wait(() => _services.JobSchedulerService.ExecuteJobAsync(job, isManualRun: true)).Success);

        RecoveryTestRun run = Wait(() => _services.RecoveryTestService.RunTestNowAsync(job.JobId));

        Assert.True(run.Result == "Passed", run.Details);
        Assert.Equal("Removed", run.CleanupStatus);
        Assert.Equal(run.TestId, Assert.Single(_services.RecoveryTestRepository.GetList(job.JobId, 10)).TestId);
        Assert.False(Directory.Exists(Path.Combine(_dir, "backups", RecoveryTestService.FolderTestFolderName)));
    }

    [Fact]
    public void RunTestNowOnAPostgreSqlJobRestoresIntoAThrowAwayDatabaseAndDropsIt()
    {
        // Eight hex digits from a GUID keep the database name unique and let it go into SQL
        // unquoted.
        string database = "dorrarel_dg_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        PgExec("postgres", $"CREATE DATABASE {database};");
        PgExec(database, "CREATE TABLE items (id INT PRIMARY KEY); INSERT INTO items VALUES (1), (2), (3);");
        try
        {
            Job job = AddFolderJob(j =>
            {
                j.JobType = JobTypes.PostgreSql; j.SourceFolder = null; j.ServerName = Pg.Host; j.DbPort = Pg.Port; j.DbUsername = Pg.User;
                // A PostgreSQL job has no source folder, and the password is stored protected, as
                // the job would hold it.
                j.DbPasswordEncrypted = CredentialProtector.Protect(Pg.Password); j.DatabaseNamesCsv = database; j.StorageFormat = "SameStructure";
            });
            Assert.True(Wait(() => _services.JobSchedulerService.ExecuteJobAsync(job, isManualRun: true)).Success);

            RecoveryTestRun run = Wait(() => _services.RecoveryTestService.RunTestNowAsync(job.JobId));

            Assert.True(run.Result == "Passed", run.Details);
            Assert.Contains("1 table(s) in the restored copy; largest: public.items: 3 rows", run.Details);
            Assert.Equal("Removed", run.CleanupStatus);
            // The throw-away database named in the run must be gone from the server.
            Assert.Equal("0", PgExec("postgres", $"SELECT COUNT(*) FROM pg_database WHERE datname = '{run.TargetName}';"));
            Assert.Single(_services.RecoveryTestRepository.GetList(job.JobId, 10));
        }
        finally
        {
            // PostgreSQL refuses to drop a database that still has open connections, so pooled
            // ones are cleared first.
            Npgsql.NpgsqlConnection.ClearAllPools();
            PgExec("postgres", $"DROP DATABASE IF EXISTS {database};");
        }
    }

    [Fact]
    public void TheHealthTabScoresEachActiveJob()
    {
        File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
        Job backedUp = AddFolderJob(j => { j.JobTitle = "Backed up"; j.RecoveryTestEnabled = false; });
        AddFolderJob(j => { j.JobTitle = "Never run"; j.RecoveryTestEnabled = false; });
        Assert.True(Wait(() => _services.JobSchedulerService.ExecuteJobAsync(backedUp, isManualRun: true)).Success);

        IReadOnlyList<JobHealthReport> reports = _services.DataGuardianHealthService.GetHealthReports();

        // Reliability 40 + RPO 25 + encryption 0 of 75; the job that never ran earns only its RPO.
        Assert.Equal(new[] { ("Never run", 33, "High risk"), ("Backed up", 87, "Healthy") },
            reports.Select(r => (r.Job.JobTitle, r.Health.Score, r.Health.Band)));
        Assert.Equal("Within 2 day(s)", reports[1].RpoStatus);
        Assert.NotNull(reports[1].LastSuccessfulBackupLocal);
    }

    [Fact]
    public void AJobPastItsRpoRaisesOneWarningPerBreach()
    {
        Job late = AddFolderJob(j => { j.JobTitle = "Late"; j.RpoThresholdHours = 2; });
        // Both jobs last succeeded 3 h ago, which is past Late's 2 h; an RPO of 0 exempts the
        // other job.
        Job exempt = AddFolderJob(j => { j.JobTitle = "Exempt"; j.RpoThresholdHours = 0; });
        foreach (Job job in new[] { late, exempt })
            _services.EventLogRepository.Add(new EventLogEntry
            {
                JobId = job.JobId, JobName = job.JobTitle, EventDateTime = DateTime.Now.AddHours(-3), EventType = "Successful",
                EventDetails = "Backup completed.", OperationType = "Backup"
            });

        Assert.Equal(new[] { late.JobId }, _services.DataGuardianHealthService.CheckRpo());
        // A second check finds nothing new: one warning per breach, not per check.
        Assert.Empty(_services.DataGuardianHealthService.CheckRpo());

        DataGuardianAlert alert = WaitForAlert(DataGuardianAlertTypes.RpoExceeded);
        Assert.Equal((late.JobId, "Warning"), (alert.JobId, alert.Severity));
        Assert.Contains("beyond its 2-hour RPO threshold", alert.Details);
        Assert.Equal("EXCEEDED (2 h)", _services.DataGuardianHealthService.GetHealthReports().Single(r => r.Job.JobId == late.JobId).RpoStatus);
    }

    // ---- The rules under them -------------------------------------------------------------

    private sealed class Clock
    {
        /// <summary>
        /// A fixed clock that tests move by hand, so time windows don't depend on the wall clock.
        /// </summary>
        public DateTime Now = new DateTime(2025, 1, 6, 9, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Job 1 watches /data, where only a file named decoy.txt counts as a decoy.
    /// </summary>
    private static DataGuardianFolderMonitor NewMonitor(Clock clock, DataGuardianSettings settings) =>
        new DataGuardianFolderMonitor(1, "/data", () => settings, path => Path.GetFileName(path) == "decoy.txt", _ => true, () => clock.Now);

    private static IReadOnlyList<DataGuardianSignal> Touch(DataGuardianFolderMonitor monitor, GuardFileEventKind kind, string path, string? oldPath = null) =>
        monitor.OnFileEvent(kind, path, oldPath, false, out _);

    [Fact]
    public void BurstsFireAtTheirThresholdAndMassModificationMustAlsoBeatTheFoldersBaseline()
    {
        var clock = new Clock();
        DataGuardianFolderMonitor monitor = NewMonitor(clock, new DataGuardianSettings { ExtensionBurstThreshold = 3, MassModificationThreshold = 10 });

        Assert.Empty(Touch(monitor, GuardFileEventKind.Created, "/data/a.docx.locked"));
        // b.pdf swaps one familiar extension for another and does not count, so the third
        // unfamiliar one fires.
        Assert.Empty(Touch(monitor, GuardFileEventKind.Renamed, "/data/b.pdf", "/data/b.docx"));     // familiar extension
        Assert.Empty(Touch(monitor, GuardFileEventKind.Renamed, "/data/c.crypt", "/data/c.docx"));
        Assert.Equal("ExtensionBurst", Assert.Single(Touch(monitor, GuardFileEventKind.Created, "/data/d.xlsx.crypt")).AlertType);
        // A burst fires once per window.
        Assert.Empty(Touch(monitor, GuardFileEventKind.Created, "/data/e.xlsx.crypt"));            // once per window

        // 20 changes in the first minute fire (no baseline yet) and teach a baseline of 4 a minute.
        monitor = NewMonitor(clock, new DataGuardianSettings { MassModificationThreshold = 10 });
        // SelectMany is lazy, so the touches happen only when Assert.Single enumerates; a second
        // enumeration would repeat them.
        IEnumerable<DataGuardianSignal> first = Enumerable.Range(0, 20).SelectMany(i => Touch(monitor, GuardFileEventKind.Changed, $"/data/f{i}.txt"));
        Assert.Equal("MassModification", Assert.Single(first).AlertType);
        // 61 s moves past the first minute, so the next changes are judged against the learned
        // baseline.
        clock.Now = clock.Now.AddSeconds(61);
        Assert.Empty(Enumerable.Range(0, 11).SelectMany(i => Touch(monitor, GuardFileEventKind.Deleted, $"/data/g{i}.txt")));
        Assert.Equal("MassModification", Assert.Single(Touch(monitor, GuardFileEventKind.Deleted, "/data/g11.txt")).AlertType);
        Assert.Equal(4, monitor.BaselinePerMinute, 3);
    }

    [Fact]
    public void EntropySpikesNeedAJumpFromBelowTheThresholdOrALowEntropyKindOfFile()
    {
        var clock = new Clock();
        DataGuardianFolderMonitor monitor = NewMonitor(clock, new DataGuardianSettings { EntropyThreshold = 7.5 });

        Assert.NotNull(monitor.OnEntropySample("/data/notes.txt", 7.9));
        Assert.Null(monitor.OnEntropySample("/data/photo.jpg", 7.9));    // compressed formats are random already
        Assert.Null(monitor.OnEntropySample("/data/photo.jpg", 7.95));   // ...and stay so
        Assert.Null(monitor.OnEntropySample("/data/report.docx", 4.2));
        Assert.Null(monitor.OnEntropySample("/data/report.docx", 7.4));  // below the threshold
        Assert.Equal("EntropySpike", monitor.OnEntropySample("/data/report.docx", 7.6)!.AlertType);
        Assert.Null(monitor.OnEntropySample("/data/decoy.txt", 7.9));    // decoys are the tripwire's
        Assert.Empty(Touch(monitor, GuardFileEventKind.Changed, "/data/decoy.txt"));   // rewritten with its own content
        Assert.Equal("HoneypotTriggered", Assert.Single(Touch(monitor, GuardFileEventKind.Deleted, "/data/decoy.txt")).AlertType);

        // All-zero bytes give 0 bits; 1024 bytes holding each value 4 times give the maximum, 8
        // bits per byte.
        Assert.Equal(0, ShannonEntropy.Compute(new byte[4096], 4096));
        Assert.Equal(8, ShannonEntropy.Compute(Enumerable.Range(0, 1024).Select(i => (byte)i).ToArray(), 1024), 6);
        string small = Path.Combine(_dir, "small.bin");
        File.WriteAllBytes(small, RandomBytes(1000));
        Assert.Null(ShannonEntropy.SampleFile(small));                    // too small to judge
        Assert.True(FileExtensionCatalog.HasAppendedUnfamiliarExtension("report.docx.locked"));
        // A single unfamiliar extension is not an appended one, and archive.tar.gz pairs familiar
        // ones.
        Assert.False(FileExtensionCatalog.HasAppendedUnfamiliarExtension("report.locked"));
        Assert.False(FileExtensionCatalog.HasAppendedUnfamiliarExtension("archive.tar.gz"));
    }

    [Fact]
    public void SettingsOutsideTheirRangeFallBackAndAJobsOwnRpoOfZeroExemptsIt()
    {
        var stored = new Dictionary<string, string>
        {
            ["DataGuardianEnabled"] = "1", ["DataGuardianEntropyThreshold"] = "8.5", ["DataGuardianExtensionBurstThreshold"] = "1",
            ["DataGuardianMassModificationThreshold"] = "10", ["DataGuardianRpoThresholdHours"] = "12", ["DataGuardianRecoveryTestFrequency"] = "Daily"
        };
        DataGuardianSettings settings = DataGuardianSettings.Load(key => stored.TryGetValue(key, out string? value) ? value : null);

        // 8.5, 1 and Daily are out of range and fall back to 7.5, 5 and Weekly; 10 is kept.
        Assert.Equal((true, 7.5, 5, 10, "Weekly"), (settings.Enabled, settings.EntropyThreshold, settings.ExtensionBurstThreshold, settings.MassModificationThreshold, settings.RecoveryTestFrequency));
        // A job with no RPO of its own takes the 12 h setting; 3 overrides it and 0 exempts the
        // job.
        Assert.Equal(TimeSpan.FromHours(12), settings.EffectiveRpoFor(new Job()));
        Assert.Equal(TimeSpan.FromHours(3), settings.EffectiveRpoFor(new Job { RpoThresholdHours = 3 }));
        Assert.Null(settings.EffectiveRpoFor(new Job { RpoThresholdHours = 0 }));
    }

    [Fact]
    public void TheLogChainReportsARowInsertedOutsideTheProgramAndADeletedNewestRow()
    {
        _services.EventLogRepository.Add(new EventLogEntry { JobName = "A", EventType = "Successful", EventDateTime = DateTime.Now, EventDetails = "one" });
        int newest = _services.EventLogRepository.Add(new EventLogEntry { JobName = "A", EventType = "Successful", EventDateTime = DateTime.Now, EventDetails = "two" });
        // A row written by plain SQL carries no chain link.
        Sql("INSERT INTO EventLog (JobName, EventDateTime, EventType, EventDetails) VALUES ('A', '2025-01-01 00:00:00', 'Successful', 'forged') ;", 0);

        EventLogChainVerificationResult inserted = _services.BackupIntegrityService.VerifyEventLog();
        Assert.False(inserted.IsIntact);
        Assert.Contains(inserted.Problems, p => p.Contains("inserted outside Dorrarel"));

        // Removes the newest row and the forged one, leaving only chained rows, so only the stored
        // head no longer matches.
        Sql("DELETE FROM EventLog WHERE EventId > $id;", newest - 1);
        EventLogChainVerificationResult deleted = _services.BackupIntegrityService.VerifyEventLog();
        Assert.True(deleted.HeadMismatch);
        Assert.Empty(deleted.BrokenEventIds);
    }

    /// <summary>A rename as other programs make it (rename(2)); Mono's File.Move links the new name and unlinks the old.</summary>
    private static void Rename(string from, string to)
    {
        using var mv = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mv", $"\"{from}\" \"{to}\"") { UseShellExecute = false });
        mv!.WaitForExit();
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// An empty variable also falls back.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

    private static readonly (string Host, int Port, string User, string Password) Pg =
        (Env("DORRAREL_PG_HOST", "127.0.0.1"), int.Parse(Env("DORRAREL_PG_PORT", "15432")), Env("DORRAREL_PG_USER", "postgres"), Env("DORRAREL_PG_PASSWORD", "Dorrarel-Test-1"));

    private static string? PgExec(string database, string sql)
    {
        // No pooling, so these connections close at once and don't hold databases open.
        using var connection = new Npgsql.NpgsqlConnection($"Host={Pg.Host};Port={Pg.Port};Username={Pg.User};Password={Pg.Password};Database={database};Pooling=false;Command Timeout=120");
        connection.Open();
        using var command = new Npgsql.NpgsqlCommand(sql, connection);
        return command.ExecuteScalar()?.ToString();
    }

    private static T Find<T>(Control parent, Func<T, bool> match) where T : Control =>
        TryFind(parent, match) ?? throw new InvalidOperationException("No such " + typeof(T).Name);

    /// <summary>
    /// Direct children are searched before any nested control.
    /// </summary>
    private static T? TryFind<T>(Control parent, Func<T, bool> match) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault(match) ?? parent.Controls.Cast<Control>().Select(c => TryFind(c, match)).FirstOrDefault(c => c is not null);

    private void Sql(string sql, int id)
    {
        // Goes through the program's connection but bypasses the repositories, so rows changed
        // here skip the chain.
        using var connection = _services.ConnectionFactory.CreateOpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}
