/*
 * Each test gets its own temp database and a two-file source tree. BackedUpJob stores a Folder job
 * and runs it once through JobSchedulerService. RunSource then locates that run's backup from the
 * run's single Successful Backup event row, so it can only be called after BackedUpJob.
 * RestoreFolder hands the backup to RestoreExecutionService, and the tests check the restored
 * files and the newest Restore row that the service logged.
 */
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Encryption;
using DraneRia.Core.Services.RestoreProviders;
using Xunit;

namespace DraneRia.Tests;

/// <summary>
/// Folder restores as the Restore screen runs them: a Folder job backed up through the scheduler,
/// its run's backup found by RestoreSourceResolver, unlocked when encrypted, and restored through
/// RestoreExecutionService, which logs every attempt. (Database restores: DatabaseJobsTests.)
/// No RestoreView is built here: under Mono every WinForms continuation goes to the thread that
/// made the first control, so a view made first on this class's xunit thread stalls the dialog
/// tests that run later on another one.
/// </summary>
public sealed class RestoreTests : IDisposable
{
    /// <summary>
    /// Used both to wrap the key and to build the verification hash in the encrypted test, and
    /// again later to unlock the backup once the machine-key copy is cleared.
    /// </summary>
    private const string Password = "Restore-Pass-1";
    /// <summary>
    /// xunit makes a new instance per test, so each fact starts with a fresh database and source
    /// tree, and Dispose deletes the whole folder.
    /// </summary>
    private readonly TestDatabase _db = new TestDatabase();
    private readonly ObservableJobRepository _jobs;
    private readonly EventLogRepository _eventLog;
    private readonly FileLogger _logger;
    private readonly RestoreExecutionService _restore;
    private readonly string _source;

    public RestoreTests()
    {
        _jobs = new ObservableJobRepository(new JobRepository(_db.Factory));
        _eventLog = new EventLogRepository(_db.Factory);
        _logger = new FileLogger(Path.Combine(_db.Directory, "logs"));
        // All five providers are passed as the constructor takes them, though these tests only
        // call RestoreFolderAsync; the event log repository is the same one LastRestoreRow
        // searches.
        _restore = new RestoreExecutionService(_eventLog, new FolderRestoreProvider(), new SqlServerRestoreProvider(), new OracleRestoreProvider(),
            new MySqlRestoreProvider(), new PostgreSqlRestoreProvider(), _logger);
        _source = Path.Combine(_db.Directory, "source");
        // Creating "sub" also creates the source folder; the tree holds a.txt="alpha" and
        // sub/b.txt="beta", which AssertRestoredTree expects back.
        Directory.CreateDirectory(Path.Combine(_source, "sub"));
        File.WriteAllText(Path.Combine(_source, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_source, "sub", "b.txt"), "beta");
    }

    public void Dispose() => _db.Dispose();

    /// <summary>Synchronous, so the tests after these stay on their xunit thread (see DatabaseJobsTests.Wait).</summary>
    private static T Wait<T>(Func<Task<T>> run) => Task.Run(run).GetAwaiter().GetResult();

    /// <summary>Adds a Folder job and runs it once as Run now does.</summary>
    private Job BackedUpJob(string storageFormat, Action<Job>? configure = null)
    {
        var job = new Job
        {
            JobTitle = "Docs " + storageFormat, JobType = JobTypes.Folder, SourceFolder = _source,
            DestinationFolder = Path.Combine(_db.Directory, "backup-" + storageFormat), StorageFormat = storageFormat, StartDateTime = DateTime.Today
        };
        // Runs before Add, so settings such as the encryption fields are stored with the job and
        // are on the object handed to the scheduler.
        configure?.Invoke(job);
        job.JobId = _jobs.Add(job);
        // The trailing predicate is the execution gate; returning true lets the run proceed
        // (SchedulerTests shows a false gate failing the run).
        var scheduler = new JobSchedulerService(_jobs, _eventLog, _logger, () => true);
        JobExecutionOutcome outcome = Wait(() => scheduler.ExecuteJobAsync(job, isManualRun: true));
        Assert.True(outcome.Success, outcome.Message);
        // Returns the job as read back after the run, not the local object.
        return _jobs.GetById(job.JobId)!;
    }

    /// <summary>The backup of the job's run, as the screen finds it from the run's Backup row.</summary>
    private string RunSource(Job job)
    {
        // Assert.Single fails unless the run logged exactly one Successful Backup row; that row's
        // EventDateTime is what the resolver uses to pick the run's artifact.
        EventLogEntry run = Assert.Single(_eventLog.Search(job.JobId, "Successful", null, null, "Backup"));
        return RestoreSourceResolver.ResolveSourcePath(job, run.EventDateTime)!;
    }

    /// <summary>
    /// A null job sends a null id and title, which the manual-file test expects to be logged with
    /// no JobId.
    /// </summary>
    private RestoreResult RestoreFolder(string sourcePath, string destination, Job? job) =>
        Wait(() => _restore.RestoreFolderAsync(new FolderRestoreRequest { SourcePath = sourcePath, DestinationFolder = destination }, job?.JobId, job?.JobTitle));

    private void AssertRestoredTree(string folder)
    {
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(folder, "a.txt")));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(folder, "sub", "b.txt")));
    }

    /// <summary>
    /// The tests treat the first row as the latest restore: after a successful restore and then a
    /// failing one, this returns the Error row.
    /// </summary>
    private EventLogEntry LastRestoreRow() => _eventLog.Search(null, null, null, null, "Restore").First();

    [Fact]
    public void AZipRunIsExtractedIntoAnotherFolderAndLogged()
    {
        Job job = BackedUpJob("CompressedZip");
        string zip = RunSource(job);
        // For CompressedZip the resolved backup is a single .zip file rather than a folder.
        Assert.EndsWith(".zip", zip);
        string target = Path.Combine(_db.Directory, "restored");

        RestoreResult result = RestoreFolder(zip, target, job);

        Assert.True(result.Success, result.Message);
        AssertRestoredTree(target);
        EventLogEntry row = LastRestoreRow();
        Assert.Equal("Successful", row.EventType);
        Assert.Equal(job.JobId, row.JobId);
        // The details begin with the job title and the success text; only the start is matched.
        Assert.StartsWith($"Restore (Folder) from job '{job.JobTitle}': Restore completed successfully", row.EventDetails);
    }

    [Fact]
    public void ASameStructureRunIsCopiedBackOverTheOriginalFolder()
    {
        Job job = BackedUpJob("SameStructure");
        // For SameStructure the resolver returns the destination folder itself, since the copy
        // keeps the tree.
        Assert.Equal(job.DestinationFolder, RunSource(job));
        // Changing a.txt and deleting b.txt after the backup shows that the restore overwrites the
        // one and recreates the other.
        File.WriteAllText(Path.Combine(_source, "a.txt"), "edited after the backup");
        File.Delete(Path.Combine(_source, "sub", "b.txt"));

        RestoreResult result = RestoreFolder(RunSource(job), job.SourceFolder!, job);

        Assert.True(result.Success, result.Message);
        AssertRestoredTree(_source);
    }

    [Fact]
    public void ABrowsedToFileIsCopiedAndLoggedWithoutAJobAndAMissingOneIsLoggedAsAnError()
    {
        string target = Path.Combine(_db.Directory, "single");

        // A plain file outside any backup and with no job is restored as a one-file copy.
        RestoreResult result = RestoreFolder(Path.Combine(_source, "a.txt"), target, null);

        Assert.True(result.Success, result.Message);
        // Only a.txt lands in the target, with no sub folder.
        Assert.Equal(["a.txt"], Directory.GetFiles(target).Select(Path.GetFileName));
        EventLogEntry row = LastRestoreRow();
        Assert.Null(row.JobId);
        Assert.StartsWith("Restore (Folder) from a manually browsed-to file", row.EventDetails);

        // Restoring a file that does not exist fails and still writes an Error row with its action
        // hint.
        Assert.False(RestoreFolder(Path.Combine(_source, "gone.txt"), target, null).Success);
        row = LastRestoreRow();
        Assert.Equal("Error", row.EventType);
        Assert.Equal("Review the restore configuration and try again.", row.ActionRequired);
    }

    [Fact]
    public void AnEncryptedRunIsUnlockedWithThisMachinesKeyOrThePasswordThenRestored()
    {
        // One data key is wrapped twice, once by password (salt plus wrapped key) and once by
        // DPAPI (entropy plus wrapped key), so either route can unwrap it.
        byte[] dek = BackupEncryptionService.GenerateDek();
        Job job = BackedUpJob("CompressedZip", j =>
        {
            j.EncryptionEnabled = true;
            j.EncryptionAlgorithm = "AES256-CBC-HMACSHA256";
            (j.EncryptionKeySalt, j.WrappedDekPassword) = BackupEncryptionService.WrapDekWithPassword(dek, Password);
            (j.DpapiEntropy, j.WrappedDekDpapi) = BackupEncryptionService.WrapDekWithDpapi(dek);
            j.EncryptionPasswordHashForVerification = BackupEncryptionService.ComputePasswordVerificationHash(Password);
        });
        string encrypted = RunSource(job);
        // The encrypted backup is the zip name plus the coordinator's encrypted extension.
        Assert.EndsWith(".zip" + EncryptedRestoreCoordinator.EncryptedExtension, encrypted);

        // The DPAPI route returns the path of a decrypted temp file, which is then restored like a
        // plain zip.
        string? unlocked = Wait(() => EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(job, encrypted));
        Assert.True(RestoreFolder(unlocked!, Path.Combine(_db.Directory, "by-machine-key"), job).Success);
        EncryptedRestoreCoordinator.CleanupDecryptedTempFile(unlocked!);
        // Cleanup removes the temp file's whole folder, not only the file.
        Assert.False(Directory.Exists(Path.GetDirectoryName(unlocked)));
        AssertRestoredTree(Path.Combine(_db.Directory, "by-machine-key"));

        // Backed up on another machine: no DPAPI copy of the key here, so DecryptBackupDialog asks for the password.
        job.WrappedDekDpapi = null;
        // With no DPAPI-wrapped key the machine-key route returns null instead of throwing.
        Assert.Null(Wait(() => EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(job, encrypted)));
        // The password route unwraps through the stored salt and returns the decrypted path in its
        // result.
        PasswordRestoreResult byPassword = Wait(() => EncryptedRestoreCoordinator.TryDecryptWithPasswordAsync(job, encrypted, Password));
        Assert.True(RestoreFolder(byPassword.DecryptedFilePath!, Path.Combine(_db.Directory, "by-password"), job).Success);
        AssertRestoredTree(Path.Combine(_db.Directory, "by-password"));
        EncryptedRestoreCoordinator.CleanupDecryptedTempFile(byPassword.DecryptedFilePath!);
    }
}
