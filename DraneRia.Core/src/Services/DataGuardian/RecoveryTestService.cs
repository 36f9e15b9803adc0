using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services.Encryption;
using DraneRia.Core.Services.RestoreProviders;

namespace DraneRia.Core.Services.DataGuardian;

/// <summary>
/// Data Guardian — automated recovery testing. Periodically proves that the latest backup of an opted-in job can actually
/// still be restored: the backup is restored into an ISOLATED throwaway target (a brand-new folder next to or inside the
/// job's destination, or a uniquely-named separate database / schema on the job's own server), then checked to prove it
/// holds what was backed up. Every target carries a unique timestamped name that must not exist before the test begins,
/// and its removal is then verified rather than assumed.
/// Safety model:
///   1. Per-job opt-in — nothing is ever restored unless the job's own RecoveryTestEnabled flag was ticked.
///   2. A master schedule — when Data Guardian is enabled, opted-in jobs are tested once their last test is older than the
///      configured frequency. Manual runs skip the schedule, never the per-job opt-in.
/// A run that can't set up a test target safely (an unreachable server, an already existing test name, an encrypted backup
/// that can't be unlocked) is recorded Skipped, not Failed.
/// </summary>
public sealed class RecoveryTestService : IDisposable
{
    /// <summary>
    /// This only sets how often due jobs are looked for. How often each job is actually tested
    /// comes from the configured frequency.
    /// </summary>
    public static readonly TimeSpan DefaultTickInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A scheduled test is deferred when the job's own next backup is due within this window.
    /// </summary>
    public static readonly TimeSpan BackupProximityWindow = TimeSpan.FromHours(1);

    /// <summary>Name of the throwaway folder a folder recovery test restores into. Exposed so isolation can be tested directly.</summary>
    public const string FolderTestFolderName = "_DataGuardianTest";

    /// <summary>How much of a folder restore's expected file count must come back for the test to pass.</summary>
    public const double FolderCountTolerance = 0.99;

    /// <summary>How close the restored file total must be to the backup's size for the test to pass (1 % slack).</summary>
    public const double FolderSizeTolerance = 0.01;

    private readonly IJobRepository _jobRepository;
    private readonly IRecoveryTestRepository _testRepository;
    private readonly IAppSettingsRepository _appSettingsRepository;
    private readonly RestoreExecutionService _restoreExecutionService;
    private readonly JobSchedulerService _jobSchedulerService;
    private readonly IEventLogRepository _eventLogRepository;
    private readonly BackupRunHistory _runHistory;
    private readonly DataGuardianService _dataGuardianService;
    private readonly Dictionary<string, IRecoveryTestDatabaseTarget> _databaseTargets;
    private readonly FileLogger? _fileLogger;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _tickInterval;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Timer? _timer;
    private volatile bool _disposed;

    public RecoveryTestService(
        IJobRepository jobRepository,
        IRecoveryTestRepository testRepository,
        IAppSettingsRepository appSettingsRepository,
        RestoreExecutionService restoreExecutionService,
        JobSchedulerService jobSchedulerService,
        IEventLogRepository eventLogRepository,
        BackupRunHistory runHistory,
        DataGuardianService dataGuardianService,
        IEnumerable<IRecoveryTestDatabaseTarget> databaseTargets,
        FileLogger? fileLogger = null,
        Func<DateTime>? utcNow = null,
        TimeSpan? tickInterval = null)
    {
        _jobRepository = jobRepository;
        _testRepository = testRepository;
        _appSettingsRepository = appSettingsRepository;
        _restoreExecutionService = restoreExecutionService;
        _jobSchedulerService = jobSchedulerService;
        _eventLogRepository = eventLogRepository;
        _runHistory = runHistory;
        _dataGuardianService = dataGuardianService;
        // Throws if two database targets claim the same JobType, so each job type maps to exactly
        // one target.
        _databaseTargets = databaseTargets.ToDictionary(t => t.JobType);
        _fileLogger = fileLogger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _tickInterval = tickInterval ?? DefaultTickInterval;
    }

    public event EventHandler? TestsChanged;

    /// <summary>
    /// True while any test holds the single-slot gate, whether the test was scheduled or manual.
    /// </summary>
    public bool IsTestRunning => _gate.CurrentCount == 0;

    /// <summary>
    /// Returns a plain-English reason why a job can't be recovery-tested, or null when it can: folder jobs and database jobs
    /// whose restore can be redirected into a separate, non-overwriting target.
    /// </summary>
    public static string? ExclusionReason(Job job)
    {
        if (job.JobType == "FullSystemImage")
        {
            return "Full System Image jobs are excluded from recovery testing — this job type has no restore path.";
        }

        if (job.JobType == "MySQL")
        {
            return "MySQL jobs can't be recovery-tested safely: a mysqldump backup recreates its ORIGINAL database name and cannot be redirected into a separate test database, so a test restore would overwrite the real one.";
        }

        if (job.DestinationLocationType == "FTP")
        {
            return "Backups on an FTP/SFTP destination aren't available as a local file to test-restore.";
        }

        if (job.DestinationLocationType == "NetworkFolder" && !job.DestinationNetworkUseCurrentCredentials)
        {
            return "The destination share needs separate credentials, which an unattended test restore can't use.";
        }

        if (job.JobType is "MS SQL Server" or "PostgreSQL" && SplitDatabaseNames(job.DatabaseNamesCsv).Count != 1)
        {
            return "Recovery testing needs a job that backs up exactly one database (this job backs up several, or \"All\").";
        }

        return null;
    }

    private static List<string> SplitDatabaseNames(string csv)
    {
        if (string.IsNullOrWhiteSpace(csv) || csv.Trim().Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>();
        }

        return csv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(n => n.Trim())
            .Where(n => n.Length > 0)
            .ToList();
    }

    public void Start()
    {
        if (_timer is null && !_disposed)
        {
            // The first pass runs five minutes after Start and then once every tick interval. The
            // callback discards the task, so SafeRunDueTestsAsync has to catch everything itself.
            _timer = new Timer(_ => _ = SafeRunDueTestsAsync(), null, TimeSpan.FromMinutes(5), _tickInterval);
        }
    }

    /// <summary>
    /// One scheduler pass: tests every active, opted-in job whose last attempt is older than the configured frequency.
    /// Nothing runs when Data Guardian is off or no frequency is configured.
    /// </summary>
    public async Task<IReadOnlyList<RecoveryTestRun>> RunDueTestsAsync()
    {
        var results = new List<RecoveryTestRun>();
        var settings = DataGuardianSettings.Load(_appSettingsRepository.Get);
        var interval = RecoveryTestFrequencies.ToInterval(settings.RecoveryTestFrequency);
        // A frequency that maps to no interval means scheduled testing is off, even when Data
        // Guardian is enabled.
        if (!settings.Enabled || interval is null)
        {
            return results;
        }

        // Only active, opted-in jobs are considered. Exclusions and overlaps are checked later,
        // per job, inside RunTestAsync.
        var jobs = _jobRepository.GetAll().Where(j => j.RecoveryTestEnabled && j.Status == "Active");
        foreach (var job in jobs)
        {
            // Disposal stops the loop before the next job starts. It does not interrupt a test
            // that is already running.
            if (_disposed)
            {
                break;
            }

            var last = _testRepository.GetLatestAttempt(job.JobId);
            // The latest attempt counts whatever its result, so a Skipped run also restarts the
            // wait. With a daily frequency, a job last tried 23 hours ago is passed over.
            if (last is not null && (_utcNow() - last.StartedUtc) < interval)
            {
                continue;
            }

            // A null result is a deferred or gate-blocked scheduled run that recorded nothing, so
            // it is left out of the results.
            var run = await RunTestAsync(job.JobId, "Scheduled");
            if (run is not null)
            {
                results.Add(run);
            }
        }

        return results;
    }

    private async Task SafeRunDueTestsAsync()
    {
        try
        {
            await RunDueTestsAsync();
        }
        catch (Exception ex)
        {
            // Swallowed so that one failed pass never brings down the timer callback. The next
            // tick tries again.
            _fileLogger?.Log($"Data Guardian scheduled recovery tests failed and were skipped this pass: {ex.Message}");
        }
    }

    /// <summary>
    /// Runs one recovery test on demand. Manual runs bypass the time-based schedule but NOT the per-job opt-in gate; every
    /// refusal is recorded, so "why didn't it run?" always has an answer.
    /// </summary>
    public async Task<RecoveryTestRun> RunTestNowAsync(int jobId) =>
        await RunTestAsync(jobId, "Manual");

    public async Task<RecoveryTestRun?> RunTestAsync(int jobId, string triggeredBy)
    {
        var job = _jobRepository.GetById(jobId);
        // Any value other than "Manual" is handled with the scheduled rules: it gets the proximity
        // check and silent deferral.
        var isManual = triggeredBy == "Manual";
        var run = new RecoveryTestRun
        {
            JobId = job?.JobId,
            JobTitle = job?.JobTitle ?? $"Job {jobId}",
            JobType = job?.JobType ?? string.Empty,
            TriggeredBy = triggeredBy,
            StartedUtc = _utcNow()
        };

        // The run is still recorded, with JobId null and a fallback title, so a refusal for a
        // deleted job stays visible.
        if (job is null)
        {
            return Finish(Skip(run, "The job no longer exists."));
        }

        if (!DataGuardianSettings.Load(_appSettingsRepository.Get).Enabled)
        {
            return Finish(Skip(run, "Data Guardian is turned off."));
        }

        if (!job.RecoveryTestEnabled)
        {
            return Finish(Skip(run, "Automated recovery testing is not enabled for this job (Job settings → Retention step)."));
        }

        if (ExclusionReason(job) is { } exclusion)
        {
            return Finish(Skip(run, exclusion));
        }

        // A zero timeout means there is no waiting. Only one test runs at a time across scheduled
        // and manual callers.
        if (!await _gate.WaitAsync(0))
        {
            // A scheduled run blocked by the gate returns null, and Finish is never called, so
            // nothing is saved or logged.
            return isManual ? Finish(Skip(run, "Another recovery test is already running — try again when it finishes.")) : null;
        }

        try
        {
            // No overlap with anything that could be using the same backup or destination. A SCHEDULED run that finds
            // a conflict is deferred silently (retried next pass) without recording anything; a MANUAL run records why.
            if (OverlapReason(job, isManual) is { } overlap)
            {
                if (!isManual)
                {
                    _fileLogger?.Log($"Data Guardian recovery test for '{job.JobTitle}' deferred: {overlap}");
                    return null;
                }

                return Finish(Skip(run, overlap));
            }

            try
            {
                if (job.JobType == "Folder")
                {
                    await RunFolderTestAsync(job, run);
                }
                else if (_databaseTargets.TryGetValue(job.JobType, out var target))
                {
                    await RunDatabaseTestAsync(job, target, run);
                }
                else
                {
                    Skip(run, $"Recovery testing isn't available for '{job.JobType}' jobs.");
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception is recorded as Failed, not Skipped. Any cleanup in the
                // inner finally blocks has already run by this point.
                run.Result = "Failed";
                run.Details = $"The recovery test stopped unexpectedly: {ex.Message}";
            }

            return Finish(run);
        }
        finally
        {
            // Released on every path after a successful WaitAsync, including early returns for
            // overlap.
            _gate.Release();
        }
    }

    /// <summary>
    /// The overlap gate, checked before anything is written or restored: the job's own backup run in progress, any restore
    /// already in progress, and (for SCHEDULED runs only) the job's own backup being due within an hour.
    /// </summary>
    private string? OverlapReason(Job job, bool isManual)
    {
        if (_jobSchedulerService.JobProgress.ContainsKey(job.JobId))
        {
            return "The job's own backup is running right now.";
        }

        if (_restoreExecutionService.ActiveRestoreCount > 0)
        {
            return "A restore is already in progress.";
        }

        // NextRunOn is compared with local time. A next run that is already in the past, or more
        // than an hour away, does not defer the test.
        if (!isManual && job.NextRunOn is { } nextRun && nextRun > DateTime.Now && nextRun - DateTime.Now < BackupProximityWindow)
        {
            return $"The job's next scheduled backup is due at {nextRun:HH:mm}.";
        }

        return null;
    }

    private async Task RunFolderTestAsync(Job job, RecoveryTestRun run)
    {
        var backupSource = ResolveLatestBackup(job, run);
        if (backupSource is null)
        {
            return;
        }

        // A folder backup is a mirror folder. Anything else is treated as a file, such as a .zip
        // or an encrypted archive.
        var isMirror = Directory.Exists(backupSource);
        // The test restore goes into a dedicated, underscore-prefixed folder, named with a timestamp and the job ID so it
        // can't collide with a real backup or an earlier test.
        var target = BuildFolderTestTarget(job, isMirror, _utcNow());
        run.TargetKind = "Folder";
        run.TargetName = target;

        // Isolation guard, checked BEFORE the target is created.
        if (FolderTargetIsolationProblem(job, backupSource, target) is { } guard)
        {
            Skip(run, guard);
            return;
        }

        string? decryptedTemp = null;
        var created = false;
        try
        {
            var restoreSource = backupSource;
            // Only file backups are checked for encryption. A mirror folder is restored as it is.
            if (!isMirror && BackupEncryptionService.IsEncryptedFile(backupSource))
            {
                decryptedTemp = await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(job, backupSource);
                if (decryptedTemp is null)
                {
                    Skip(run, "The backup is encrypted and this machine couldn't unlock it automatically (DPAPI); an unattended test can't prompt for the password. A manual restore with the password may still work.");
                    return;
                }

                restoreSource = decryptedTemp;
            }

            // The expected totals come from the backup itself: the files of a mirror folder, or the file entries of a .zip.
            var (expectedFiles, expectedBytes) = isMirror ? CountFolder(restoreSource) : CountZip(restoreSource);
            // The target is created only after the isolation guard has shown it did not exist.
            // That is why cleanup may delete it outright.
            Directory.CreateDirectory(target);
            // Set only once this run has created the folder. Cleanup must never remove a folder
            // that the test did not create.
            created = true;

            var result = await _restoreExecutionService.RestoreFolderAsync(
                new FolderRestoreRequest { SourcePath = restoreSource, DestinationFolder = target, ExtractZipContents = true },
                job.JobId,
                job.JobTitle);

            if (!result.Success)
            {
                Fail(run, $"The restore engine reported a failure: {Short(result.Message)}");
                return;
            }

            var (restoredFiles, restoredBytes) = CountFolder(target);
            // With 1,000 expected files at 0.99, at least Floor(990) = 990 must come back. Extra
            // files never fail the count.
            var countOk = expectedFiles == 0
                ? restoredFiles == 0
                : restoredFiles >= Math.Floor(expectedFiles * FolderCountTolerance);
            // With 10,000,000 expected bytes, the restored total must be within ±100,000 bytes. An
            // empty backup must restore to exactly zero files and zero bytes.
            var sizeOk = expectedBytes == 0
                ? restoredBytes == 0
                : Math.Abs(restoredBytes - expectedBytes) <= expectedBytes * FolderSizeTolerance;

            var comparison = $"restored {restoredFiles:N0} of {expectedFiles:N0} file(s), {DisplayFormatting.FormatSize(restoredBytes)} of {DisplayFormatting.FormatSize(expectedBytes)} (job's last recorded backup size: {(job.LastRunSizeBytes is { } lastSize ? DisplayFormatting.FormatSize(lastSize) : "unknown")})";
            if (countOk && sizeOk)
            {
                // The trailing backslash is trimmed so that GetFileName returns the mirror
                // folder's name, not an empty string.
                Pass(run, $"Backup '{Path.GetFileName(backupSource.TrimEnd('\\'))}' restored into the isolated test folder and matched what was backed up: {comparison}." + (result.IsWarning ? $" (Restore reported warnings: {Short(result.Message)})" : string.Empty));
            }
            else
            {
                Fail(run, $"The restored files don't match what was backed up: {comparison}.");
            }
        }
        finally
        {
            // Runs on every exit, including Skip and Fail. The decrypted copy is cleaned up before
            // the test folder is.
            EncryptedRestoreCoordinator.CleanupDecryptedTempFile(decryptedTemp);
            if (created)
            {
                await CleanUpFolderAsync(target, run);
            }
        }
    }

    /// <summary>
    /// The throwaway folder a recovery test restores a folder job into: for a mirror destination a sibling folder named after
    /// the destination with the test suffix, for a .zip destination a test subfolder of the destination — with a timestamp +
    /// job-ID name unique to this run.
    /// </summary>
    public static string BuildFolderTestTarget(Job job, bool isMirror, DateTime utcNow)
    {
        var destPath = job.DestinationFolder.Trim().TrimEnd('\\', '/');
        // A mirror at D:\Backups\Job gives D:\Backups\Job_DataGuardianTest. A .zip destination
        // gives D:\Backups\Job\_DataGuardianTest.
        var parent = isMirror ? destPath + FolderTestFolderName : Path.Combine(destPath, FolderTestFolderName);
        // The leaf name is yyyyMMdd_HHmmss in UTC, followed by _ and the job ID. Two tests of the
        // same job within one second would produce the same name, and the existence check below
        // would refuse the second.
        return Path.Combine(parent, $"{utcNow:yyyyMMdd_HHmmss}_{job.JobId}");
    }

    /// <summary>
    /// Refuses (returns the reason) unless the test target is a brand-new, nonexistent folder that does not overlap the job's
    /// source folder or a mirror backup folder, in either direction (the test folder inside real data, or real data inside
    /// the test folder). Exposed separately so the isolation rule itself is testable without driving a whole restore.
    /// </summary>
    public static string? FolderTargetIsolationProblem(Job job, string backupSource, string target)
    {
        if (Directory.Exists(target) || File.Exists(target))
        {
            return $"The test folder '{target}' already exists — a recovery test only ever restores into a brand-new folder.";
        }

        // The backup is protected only when it is a folder (a mirror). A backup file cannot
        // contain the target.
        string?[] protectedPaths = [job.SourceFolder, Directory.Exists(backupSource) ? backupSource : null];
        foreach (var protectedPath in protectedPaths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            // Checked in both directions, so the target may not sit inside the source or mirror,
            // and neither may sit inside the target.
            if (IsSameOrInside(target, protectedPath!) || IsSameOrInside(protectedPath!, target))
            {
                return $"Refusing to test-restore into '{target}': it overlaps real data at '{protectedPath}'.";
            }
        }

        return null;
    }

    private static bool IsSameOrInside(string path, string folder)
    {
        // A separator is appended before comparing, so C:\Data2 is not counted as inside C:\Data.
        // The comparison ignores case, as Windows paths do.
        var a = Path.GetFullPath(path).TrimEnd('\\') + '\\';
        var b = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    private static (long Files, long Bytes) CountZip(string zipPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        // Entries with an empty Name are directory entries. Leaving them out keeps the count
        // comparable with CountFolder, which counts only files.
        var entries = archive.Entries.Where(e => !string.IsNullOrEmpty(e.Name)).ToList();
        return (entries.Count, entries.Sum(e => e.Length));
    }

    private static (long Files, long Bytes) CountFolder(string folder)
    {
        var allFiles = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(f => new FileInfo(f)).ToList();
        return (allFiles.Count, allFiles.Sum(f => f.Length));
    }

    private static async Task CleanUpFolderAsync(string target, RecoveryTestRun run)
    {
        try
        {
            if (Directory.Exists(target))
            {
                // Clear read-only attributes first so restored read-only files don't block the delete.
                foreach (var file in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
                {
                    // Deleting fails on read-only files, so their attributes are reset first.
                    File.SetAttributes(file, FileAttributes.Normal);
                }

                await RetryHelper.RunAsync(() => Directory.Delete(target, recursive: true));
            }

            // Remove the test container folder only if this test was the last thing in it.
            var parent = Path.GetDirectoryName(target);
            // A non-recursive delete of the shared test container, only when it is empty. Another
            // test's leftovers are never removed.
            if (parent is not null && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
            {
                Directory.Delete(parent);
            }

            if (Directory.Exists(target))
            {
                // Verified rather than assumed: a leftover is recorded loudly below.
                throw new IOException($"the folder still exists after deletion");
            }

            run.CleanupStatus = "Removed";
            run.CleanupDetails = $"Test folder '{target}' deleted and confirmed gone.";
        }
        catch (Exception ex)
        {
            run.CleanupStatus = "Failed";
            run.CleanupDetails = $"The test folder '{target}' could not be removed: {ex.Message}. Delete it manually.";
        }
    }

    private async Task RunDatabaseTestAsync(Job job, IRecoveryTestDatabaseTarget target, RecoveryTestRun run)
    {
        string? password = null;
        // Windows authentication needs no stored password, so the password stays null.
        if (!job.UseWindowsAuth && !string.IsNullOrEmpty(job.DbPasswordEncrypted))
        {
            try
            {
                password = CredentialProtector.Unprotect(job.DbPasswordEncrypted);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException)
            {
                Skip(run, "The job's stored database password can't be decrypted by this Windows account.");
                return;
            }
        }

        // A server that's unreachable, or a login that lacks the rights, is a SKIPPED test (nothing was restored) — loudly
        // different from a test that ran and found a real problem.
        try
        {
            // Connectivity and permissions are checked before the backup is even located. An
            // unreachable server is therefore reported as Skipped rather than Failed.
            var precheck = await target.CheckCanCreateAndDropAsync(job, password);
            if (precheck is not null)
            {
                Skip(run, $"Skipped — {precheck}. Nothing was restored.");
                return;
            }
        }
        catch (Exception ex)
        {
            Skip(run, $"Skipped — couldn't connect to verify that a separate test {target.TargetKind.ToLowerInvariant()} can be created and dropped safely: {Short(ex.Message)}");
            return;
        }

        var source = ResolveLatestBackup(job, run);
        if (source is null)
        {
            return;
        }

        // The name is generated before any restore is attempted. PostgreSQL gets it converted by
        // its own target's naming rule.
        var databaseName = RecoveryTestNaming.NewName(_utcNow());
        if (job.JobType == "PostgreSQL")
        {
            databaseName = PostgreSqlRecoveryTestTarget.ToPostgresName(databaseName);
        }

        run.TargetKind = target.TargetKind;
        run.TargetName = databaseName;
        // Checked before created is set, so an existing database with this name is never dropped
        // by cleanup.
        if (await target.ExistsAsync(job, password, databaseName))
        {
            Skip(run, $"The generated test name '{databaseName}' already exists on the server — never restoring over an existing {target.TargetKind.ToLowerInvariant()}.");
            return;
        }

        string? decryptedTemp = null;
        var created = false;
        try
        {
            var restoreSource = source;
            if (BackupEncryptionService.IsEncryptedFile(source))
            {
                decryptedTemp = await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(job, source);
                if (decryptedTemp is null)
                {
                    Skip(run, "The backup is encrypted and this machine couldn't unlock it automatically (DPAPI); an unattended test can't prompt for the password.");
                    return;
                }

                restoreSource = decryptedTemp;
            }

            RestoreResult? restore = null;
            switch (job.JobType)
            {
                case "MS SQL Server":
                    // Set before the restore call, so a restore that throws or half-creates the
                    // database still gets a drop attempt.
                    created = true;
                    restore = await _restoreExecutionService.RestoreSqlServerAsync(new SqlServerRestoreRequest
                    {
                        SourcePath = restoreSource,
                        ServerName = job.ServerName,
                        UseWindowsAuth = job.UseWindowsAuth,
                        Username = job.UseWindowsAuth ? null : job.DbUsername,
                        PlainTextPassword = password,
                        TargetDatabaseName = databaseName,
                        IsNewDatabase = true,
                        JobDestinationFolder = job.DestinationFolder
                    }, job.JobId, job.JobTitle);
                    break;
                case "PostgreSQL":
                    // The test-owned database gets its cleanup attempt regardless of what the restore returns or throws.
                    created = true;
                    restore = await _restoreExecutionService.RestorePostgreSqlAsync(new PostgreSqlRestoreRequest
                    {
                        SourcePath = restoreSource,
                        ServerName = job.ServerName,
                        Port = job.DbPort,
                        Username = job.DbUsername,
                        PlainTextPassword = password,
                        TargetDatabaseName = databaseName,
                        IsNewDatabase = true,
                        JobDestinationFolder = job.DestinationFolder
                    }, job.JobId, job.JobTitle);
                    break;
                case "Oracle":
                    // SOURCE schema detected from the dump itself and handed straight back to the restore — never assumed
                    // to match the job's configured schema.
                    var detection = await _restoreExecutionService.DetectOracleSchemasAsync(new OracleSchemaDetectionRequest
                    {
                        SourcePath = restoreSource,
                        ServerName = job.ServerName,
                        UseWindowsAuth = job.UseWindowsAuth,
                        Username = job.UseWindowsAuth ? null : job.DbUsername,
                        PlainTextPassword = password,
                        JobDestinationFolder = job.DestinationFolder
                    });
                    // Only a dump with exactly one schema can be mapped onto one test schema.
                    // Otherwise the test is skipped before anything is created.
                    if (!detection.Success || detection.DetectedSchemas.Count != 1)
                    {
                        Skip(run, detection.Success
                            ? $"The dump contains {detection.DetectedSchemas.Count} schemas; an automated test needs exactly one."
                            : $"The source schema couldn't be read from the dump: {Short(detection.ErrorMessage ?? string.Empty)}");
                        return;
                    }

                    // The restore creates the new test schema itself, so nothing here creates the target first.
                    created = true;
                    restore = await _restoreExecutionService.RestoreOracleAsync(new OracleRestoreRequest
                    {
                        SourcePath = restoreSource,
                        ServerName = job.ServerName,
                        UseWindowsAuth = job.UseWindowsAuth,
                        Username = job.UseWindowsAuth ? null : job.DbUsername,
                        PlainTextPassword = password,
                        SourceSchemaInDump = detection.DetectedSchemas[0],
                        TargetSchemaName = databaseName,
                        IsNewSchema = true,
                        NewSchemaPassword = RecoveryTestNaming.NewOraclePassword(),
                        JobDestinationFolder = job.DestinationFolder
                    }, job.JobId, job.JobTitle);
                    break;
                default:
                    Skip(run, $"Recovery testing isn't available for '{job.JobType}' jobs.");
                    return;
            }

            // Every path that leaves restore null returns before reaching this line.
            if (!restore.Success)
            {
                Fail(run, $"The restore engine reported a failure: {Short(restore.Message)}");
                return;
            }

            // Restored — prove it actually holds data, at the SAME target created above, before cleanup runs.
            try
            {
                // The sanity check runs before the finally block drops the target, so the query
                // sees the restored copy.
                var sanity = await target.SanityCheckAsync(job, password, databaseName);
                Pass(run, $"Backup '{Path.GetFileName(source)}' restored into the isolated test {target.TargetKind.ToLowerInvariant()} '{databaseName}' — {sanity}." + (restore.IsWarning ? $" (Restore reported warnings: {Short(restore.Message)})" : string.Empty));
            }
            catch (Exception ex)
            {
                Fail(run, $"The restore reported success, but the restored copy couldn't be queried: {Short(ex.Message)}");
            }
        }
        finally
        {
            EncryptedRestoreCoordinator.CleanupDecryptedTempFile(decryptedTemp);
            if (created)
            {
                await CleanUpDatabaseAsync(job, target, password, databaseName, run);
            }
        }
    }

    private async Task CleanUpDatabaseAsync(Job job, IRecoveryTestDatabaseTarget target, string? password, string databaseName, RecoveryTestRun run)
    {
        var kind = target.TargetKind.ToLowerInvariant();
        try
        {
            await target.DropAsync(job, password, databaseName);
            // The drop is confirmed by checking again, not assumed. A target that survives is
            // reported as a cleanup failure.
            if (await target.ExistsAsync(job, password, databaseName))
            {
                throw new InvalidOperationException($"the {kind} still exists after the drop");
            }

            run.CleanupStatus = "Removed";
            run.CleanupDetails = $"Test {kind} '{databaseName}' dropped and confirmed gone.";
        }
        catch (Exception ex)
        {
            run.CleanupStatus = "Failed";
            // This is shown in the event log, so it names the server as well as the database for
            // manual removal.
            run.CleanupDetails = $"The test {kind} '{databaseName}' on '{job.ServerName}' could not be dropped: {Short(ex.Message)}. Drop it manually (it only ever contains a copy of the backup).";
        }
    }

    /// <summary>
    /// Locates the backup file/folder written by the latest successful run of the job.
    /// </summary>
    private string? ResolveLatestBackup(Job job, RecoveryTestRun run)
    {
        var lastRun = _runHistory.GetLastSuccessfulRun(job.JobId);
        if (lastRun is null)
        {
            Skip(run, "The job has no successful backup to test yet.");
            return null;
        }

        var backupPath = RestoreSourceResolver.ResolveSourcePath(job, lastRun.Value);
        if (backupPath is null || (!File.Exists(backupPath) && !Directory.Exists(backupPath)))
        {
            // Failed, not Skipped: a successful run whose backup cannot be found means that backup
            // cannot be recovered.
            Fail(run, $"The backup from the most recent successful run ({lastRun:yyyy-MM-dd HH:mm}) could not be found in '{job.DestinationFolder}' — it can't be recovered.");
            return null;
        }

        // Stored so that a failure signal can point at the exact backup file.
        run.BackupFilePath = backupPath;
        return backupPath;
    }

    private static RecoveryTestRun Skip(RecoveryTestRun run, string reason)
    {
        run.Result = "Skipped";
        run.Details = reason;
        return run;
    }

    private static void Pass(RecoveryTestRun run, string details)
    {
        run.Result = "Passed";
        run.Details = details;
    }

    private static void Fail(RecoveryTestRun run, string details)
    {
        run.Result = "Failed";
        run.Details = details;
    }

    /// <summary>
    /// Engine and exception messages are capped at 600 characters before they go into details.
    /// </summary>
    private static string Short(string text) => EventLogFieldLimits.CapForDisplay(text, 600);

    private RecoveryTestRun Finish(RecoveryTestRun run)
    {
        // Finish is the single place where a run is saved, logged and announced. Every path that
        // records a run goes through here.
        run.CompletedUtc = _utcNow();

        // Don't swallow a save failure silently — the run still gets its Event Log row and its file log below, but the
        // failure to record THIS run's own outcome is logged rather than hidden.
        try
        {
            _testRepository.Add(run);
        }
        catch (Exception ex)
        {
            _fileLogger?.Log($"Data Guardian recovery test record for '{run.JobTitle}' could not be saved: {ex.Message}");
        }

        var targetNote = run.TargetName is null ? string.Empty : $" Target: {run.TargetKind?.ToLowerInvariant()} '{run.TargetName}'.";
        var cleanupNote = run.CleanupStatus == "NotNeeded" ? string.Empty : $" Cleanup: {run.CleanupDetails}";
        // Passed maps to Successful and Failed to Error. Skipped and anything else map to Other.
        var eventType = run.Result == "Passed" ? "Successful"
            : run.Result == "Failed" ? "Error"
            : "Other";
        TryAddEventLog(
            run,
            eventType,
            $"Data Guardian recovery test ({run.TriggeredBy.ToLowerInvariant()}) {run.Result.ToUpperInvariant()}: {run.Details}{targetNote}{cleanupNote}",
            run.Result == "Failed" ? "Review the recovery test on the Data Guardian screen — this backup could not be shown to be restorable." : null);

        // A leftover target gets its own Warning row, even when the test itself passed.
        if (run.CleanupStatus == "Failed")
        {
            TryAddEventLog(
                run,
                "Warning",
                $"Data Guardian recovery test cleanup FAILED — {run.CleanupDetails}",
                "Remove the leftover test folder / test database named above. It contains only a copy of the backup.");
        }

        // A run for a deleted job has no JobId, so no signal is raised for it.
        if (run.Result == "Failed" && run.JobId is { } failedJobId)
        {
            _dataGuardianService.RecordSignal(failedJobId, new DataGuardianSignal(
                "RecoveryTestFailed",
                $"Recovery test failed for '{run.JobTitle}': {run.Details}",
                run.BackupFilePath is null ? [] : [run.BackupFilePath]));
        }

        _fileLogger?.Log($"Data Guardian recovery test ({run.TriggeredBy}) for '{run.JobTitle}': {run.Result} — {run.Details}{targetNote}{cleanupNote}");
        // Raised after the save attempt, whether or not the save succeeded.
        TestsChanged?.Invoke(this, EventArgs.Empty);
        return run;
    }

    private void TryAddEventLog(RecoveryTestRun run, string eventType, string details, string? actionRequired)
    {
        try
        {
            _eventLogRepository.Add(new EventLogEntry
            {
                JobId = run.JobId,
                JobName = run.JobTitle,
                EventDateTime = DateTime.Now,
                EventType = eventType,
                EventDetails = details,
                ActionRequired = actionRequired,
                OperationType = "Restore"
            });
        }
        catch (Exception ex)
        {
            // The file log is the last-resort record — never let the Event Log row itself fail a recovery test.
            _fileLogger?.Log($"Data Guardian recovery test Event Log row for '{run.JobTitle}' failed: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // The flag stops further scheduled work. A test already in progress runs on to its own
        // cleanup.
        _disposed = true;
        _timer?.Dispose();
        _timer = null;
    }
}
