/*
 * Exercises the SQLite data layer through its repositories and the services built on them. Each
 * fact opens its own TestDatabase and disposes it at the end of the test, so no rows carry over
 * between tests. The tests cover several areas: the rows a first run seeds, the sign-in rules,
 * column round trips for jobs and the smaller repositories, and key/value settings. They also
 * cover the hash chain linking event-log rows, which a direct SQL edit must break, and the order
 * in which LocalizationService falls back from the chosen language to English and then to the
 * caller's own text.
 */
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using Microsoft.Data.Sqlite;
using Xunit;

namespace DraneRia.Tests;

public class DataLayerTests
{
    [Fact]
    public void FirstRunCreatesTheDatabaseAndTheBuiltInAdminSignsInWithAnEmptyPassword()
    {
        using var db = new TestDatabase();
        // The database is already seeded before this call:
        // TheOtherRepositoriesRoundTripTheirColumns finds the admin without calling Initialize.
        // The Assert.Single checks on users and jobs below are what would catch a repeated seed.
        AppDatabaseInitializer.Initialize(db.Factory); // a second start adds nothing

        var users = new UserRepository(db.Factory);
        var auth = new AuthService(users);
        // A wrong password must give null rather than throw, so callers can treat null as a
        // refused sign-in.
        Assert.Null(auth.Authenticate("admin", "wrong"));
        User? admin = auth.Authenticate("admin", "");
        Assert.NotNull(admin);
        // The user is read back through a fresh GetById, so this checks that a successful sign-in
        // wrote LastLoginDate to the row, not just to the returned object.
        Assert.NotNull(users.GetById(admin!.UserId)!.LastLoginDate);
        // The seeded admin still counts as unconfigured after signing in, so signing in alone does
        // not clear that state.
        Assert.True(DefaultAdminAccount.IsUnconfigured(users.GetAll()));

        Assert.Single(users.GetAll());
        // Exactly one sample job is seeded, and it starts as "Inactive", so a first run schedules
        // nothing.
        Job sample = Assert.Single(new JobRepository(db.Factory).GetAll());
        Assert.Equal("Inactive", sample.Status);
        Assert.Contains(new LanguageRepository(db.Factory).GetAll(), l => l.LanguageCode == "en");
        // Get returns null for a missing key (see SettingsKeepTextValues), so an empty string here
        // shows that the chain-head key is seeded with no value rather than left absent.
        Assert.Equal(string.Empty, new AppSettingsRepository(db.Factory).Get("EventLogHashChainHead"));
    }

    [Fact]
    public void InactiveUsersAndCaseVariantsOfTheAdminAreRefused()
    {
        using var db = new TestDatabase();
        var users = new UserRepository(db.Factory);
        (string hash, string salt) = PasswordHasher.HashPassword("s3cret-pass");
        users.Add(new User { Username = "clerk", PasswordHash = hash, PasswordSalt = salt, FullName = "Clerk", IsActive = false });

        // The password is correct, so the refusal can only come from IsActive being false.
        Assert.Null(new AuthService(users).Authenticate("clerk", "s3cret-pass"));
        // The insert fails inside SQLite itself, not in the repository. Usernames therefore clash
        // regardless of case, and "ADMIN" collides with the seeded "admin".
        Assert.Throws<SqliteException>(() =>
            users.Add(new User { Username = "ADMIN", PasswordHash = hash, PasswordSalt = salt, FullName = "Second admin", IsActive = true }));
    }

    [Fact]
    public void JobsRoundTripEveryColumn()
    {
        using var db = new TestDatabase();
        var jobs = new JobRepository(db.Factory);
        var job = new Job
        {
            JobTitle = "Nightly", JobType = "MySQL", SourceFolder = "/src", ServerName = "db", DbPort = 3307,
            DatabaseNamesCsv = "a,b", DestinationFolder = "/dst", StorageFormat = "Zip", ZipFileNameFormat = "%Job Title%",
            RetentionDays = 14, RetentionDeletionMode = "Permanent", SyncDeletionPolicy = "Mirror", SystemImageMode = "",
            StartDateTime = new DateTime(2026, 1, 2, 3, 4, 5), TriggerType = "Weekly", WeekdaysCsv = "Mon,Fri",
            RunTimesCsv = "08:00", EncryptionEnabled = true, WrappedDekDpapi = "w", Status = "Active",
            LastRunSizeBytes = 5_000_000_000L, NextRunOn = new DateTime(2026, 2, 3, 4, 5, 6), RpoThresholdHours = 48
        };
        // Add returns the new row's key, which the rest of the test uses to read, update and
        // delete the job.
        int id = jobs.Add(job);

        Job back = jobs.GetById(id)!;
        // The values are compared as one tuple, so a failure prints every field at once.
        // LastRunSizeBytes of 5,000,000,000 is above int.MaxValue (2,147,483,647), which proves
        // the column is read back as 64-bit.
        Assert.Equal(("Nightly", 3307, 14, "Permanent", "Mirror", "Mon,Fri", 5_000_000_000L, 48),
            (back.JobTitle, back.DbPort, back.RetentionDays, back.RetentionDeletionMode, back.SyncDeletionPolicy, back.WeekdaysCsv, back.LastRunSizeBytes, back.RpoThresholdHours));
        // The DateTimes must match down to the second, so storing them as dates only, or in a
        // format that drops the time, would fail here.
        Assert.Equal(job.StartDateTime, back.StartDateTime);
        Assert.Equal(job.NextRunOn, back.NextRunOn);
        Assert.True(back.EncryptionEnabled);

        back.JobTitle = "Nightly 2";
        jobs.Update(back);
        // The row is found by its new title but keeps the same JobId, showing that Update changes
        // the row in place rather than inserting a copy.
        Assert.Equal(id, jobs.GetByTitle("Nightly 2")!.JobId);
        jobs.Delete(id);
        Assert.Null(jobs.GetById(id));
    }

    [Fact]
    public void SettingsKeepTextValues()
    {
        using var db = new TestDatabase();
        var settings = new AppSettingsRepository(db.Factory);
        settings.Set("RemoveFilesAfterDays", "30");
        // Setting an existing key again replaces its value instead of adding a second row; Get
        // then returns "45", not "30".
        settings.Set("RemoveFilesAfterDays", "45");
        Assert.Equal("45", settings.Get("RemoveFilesAfterDays"));
        // A key that was never set reads as null, not as an empty string.
        Assert.Null(settings.Get("Missing"));
    }

    [Fact]
    public void EventLogRowsAreChainedAndAnEditedRowBreaksTheChain()
    {
        using var db = new TestDatabase();
        var log = new EventLogRepository(db.Factory);
        log.Add(new EventLogEntry { JobName = "A", EventType = "Successful", EventDateTime = DateTime.Now, EventDetails = "one" });
        int second = log.Add(new EventLogEntry { JobName = "A", EventType = "Error", EventDateTime = DateTime.Now, EventDetails = "two" });
        // Verify recomputes the chain over every stored row; two freshly added rows must be
        // intact.
        Assert.True(EventLogHashChain.Verify(db.Factory).IsIntact);
        // Null and empty arguments act as "no filter", so both rows come back.
        Assert.Equal(2, log.Search(null, "", null, null).Count);

        // The row is changed with raw SQL that bypasses EventLogRepository, so its stored hash is
        // not recomputed and no longer matches its contents.
        using (var connection = db.Factory.CreateOpenConnection())
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "UPDATE EventLog SET EventDetails = 'forged' WHERE EventId = $id;";
            command.Parameters.AddWithValue("$id", second);
            command.ExecuteNonQuery();
        }
        var result = EventLogHashChain.Verify(db.Factory);
        Assert.False(result.IsIntact);
        // BrokenEventIds holds long values, so the int returned by Add is cast before the lookup.
        Assert.Contains((long)second, result.BrokenEventIds);
    }

    [Fact]
    public void TheOtherRepositoriesRoundTripTheirColumns()
    {
        using var db = new TestDatabase();
        int userId = new UserRepository(db.Factory).GetByUsername("admin")!.UserId;
        var rights = new UserRightsRepository(db.Factory);
        // Rights are saved as a whole set per user and then checked one screen/option pair at a
        // time.
        rights.SaveForUser(userId, new[] { new UserRight { ScreenName = "Jobs", OptionName = "Add", IsGranted = true } });
        Assert.True(rights.IsGranted(userId, "Jobs", "Add"));

        var items = new DiscoveredItemRepository(db.Factory);
        int itemId = items.Add(new DiscoveredItem { PathOrServerInstance = "/data", FirstDetectedDate = DateTime.Now, LastSeenDate = DateTime.Now, TotalSizeBytes = 10 });
        items.MarkDismissed(itemId);
        // ClearDismissed returns a count; 1 here is the single item that was just dismissed.
        Assert.Equal(1, items.ClearDismissed());
        Assert.Null(items.GetByTypeAndPath("Folder", "/DATA"));

        var alerts = new DataGuardianAlertRepository(db.Factory);
        int alertId = alerts.Add(new DataGuardianAlert { AlertType = DataGuardianAlertTypes.HoneypotTriggered, Severity = "Critical", DetectedUtc = DateTime.UtcNow, Details = "x" });
        // A new alert starts in status "New", which CountByStatus counts before acknowledgement.
        Assert.Equal(1, alerts.CountByStatus("New"));
        alerts.Acknowledge(alertId, DateTime.UtcNow);
        Assert.Equal("Acknowledged", alerts.GetById(alertId)!.Status);
        // GetList filters by a set of statuses and takes a row limit, here 10.
        Assert.Single(alerts.GetList(new[] { "Acknowledged" }, 10));

        var integrity = new BackupIntegrityRepository(db.Factory);
        // RunCompletedAt is stored as text in a fixed format with seven fractional digits, not as
        // a DateTime.
        int recordId = integrity.Add(new BackupIntegrityRecord { JobTitle = "J", RunCompletedAt = "2026-01-01 00:00:00.0000000", FilePath = "/f", Sha256 = "ab", RecordedUtc = DateTime.UtcNow });
        integrity.UpdateVerification(recordId, "Verified", DateTime.UtcNow, null);
        Assert.Equal("Verified", integrity.GetById(recordId)!.VerificationStatus);

        var tests = new RecoveryTestRepository(db.Factory);
        tests.Add(new RecoveryTestRun { JobId = 7, JobTitle = "J", JobType = "Folder", StartedUtc = DateTime.UtcNow, CompletedUtc = DateTime.UtcNow, Result = "Passed" });
        // Attempts are looked up by JobId alone; the latest one for job 7 is the one just added.
        Assert.Equal("Passed", tests.GetLatestAttempt(7)!.Result);
        // GetLastSuccessUtc finds a time only because the run's Result is "Passed".
        Assert.NotNull(tests.GetLastSuccessUtc(7));
    }

    [Fact]
    public void LocalizationFallsBackToEnglishThenToTheCallersText()
    {
        using var db = new TestDatabase();
        var settings = new AppSettingsRepository(db.Factory);
        var translations = new TranslationRepository(db.Factory);
        translations.Upsert(new Translation { LanguageCode = "en", ResourceKey = "Btn.Save", ResourceValue = "Save" });
        translations.Upsert(new Translation { LanguageCode = "de", ResourceKey = "Btn.Cancel", ResourceValue = "Abbrechen" });
        settings.Set("Language", "de");

        var localization = new LocalizationService(settings, translations);
        // The service takes its language from the "Language" setting saved just before it was
        // built.
        Assert.Equal("de", localization.LanguageCode);
        // "de" has its own row for Btn.Cancel, so the German text wins over the fallback "Cancel".
        Assert.Equal("Abbrechen", localization.Get("Btn.Cancel", "Cancel"));
        // "de" has no Btn.Save, so the English row "Save" is used, not the caller's text "Store".
        Assert.Equal("Save", localization.Get("Btn.Save", "Store"));
        // Neither language has Btn.LogIn, so the caller's own text comes back unchanged.
        Assert.Equal("Log In", localization.Get("Btn.LogIn", "Log In"));
    }
}
