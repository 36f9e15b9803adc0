/*
 * Every job run, whether a manual call or a timer tick, goes through ExecuteJobAsync. It checks
 * the execution gate and the Full System Image rule, then claims the job in JobProgress so the
 * same job can't run twice at once. It runs the provider on the thread pool and records the
 * result. The job row is written first, then the EventLog row, then retention runs for successful
 * runs only, and BackupRunCompleted is raised last. JobProgress is shared by the timer and the
 * manual callers, so it is both the running-jobs set and the progress source. Failures while
 * recording, retention or logging go to the file log and don't stop the run from finishing.
 */
using System.Collections.Concurrent;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;

namespace DraneRia.Core.Services;

/// <summary>
/// Runs backup jobs: on demand (Run now, Execute All, the tray, triggers) and from its own timer,
/// which starts every Active job whose NextRunOn is due. Each run is recorded on the job (last run,
/// result, duration, size, next run), in one EventLog row, and followed by the job's retention.
/// </summary>
public sealed class JobSchedulerService
{
    /// <summary>
    /// ActionRequired of the Warning row a retention run writes; BackupRunHistory leaves rows with
    /// exactly this text out of the run history.
    /// </summary>
    public const string RetentionReviewActionRequired =
        "Review this job's Retention policy and destination — see the details above for what happened and why. " +
        "A skipped file is left untouched (ownership, policy, or the requested deletion mechanism could not be " +
        "verified safely); a permanent-deletion fallback means the file WAS removed, just not to the Recycle Bin, " +
        "because that destination can never have one.";

    /// <summary>
    /// The timer's period when the constructor gets no tickInterval.
    /// </summary>
    private static readonly TimeSpan DefaultTickInterval = TimeSpan.FromSeconds(30);

    private readonly IJobRepository _jobRepository;
    private readonly IEventLogRepository _eventLogRepository;
    private readonly FileLogger _fileLogger;
    /// <summary>
    /// Checked at the start of every ExecuteJobAsync and every timer tick, so a blocked state stops
    /// both scheduled and manual runs.
    /// </summary>
    private readonly Func<bool> _isExecutionAllowed;
    /// <summary>
    /// Chooses the provider for a job; when none is injected, it falls back to CreateProvider,
    /// which makes a new provider for each run.
    /// </summary>
    private readonly Func<Job, IBackupProvider> _providerFor;
    private readonly TimeSpan _tickInterval;
    /// <summary>
    /// Serializes Start and Stop so that _timer is created or disposed by only one caller at a
    /// time.
    /// </summary>
    private readonly object _timerGate = new object();
    private Timer? _timer;

    public JobSchedulerService(
        IJobRepository jobRepository,
        IEventLogRepository eventLogRepository,
        FileLogger fileLogger,
        Func<bool> isExecutionAllowed,
        Func<Job, IBackupProvider>? providerFor = null,
        TimeSpan? tickInterval = null)
    {
        _jobRepository = jobRepository;
        _eventLogRepository = eventLogRepository;
        _fileLogger = fileLogger;
        _isExecutionAllowed = isExecutionAllowed;
        _providerFor = providerFor ?? CreateProvider;
        _tickInterval = tickInterval ?? DefaultTickInterval;
    }

    /// <summary>
    /// JobId to percent (0..100, -1 when the provider cannot tell) of every job running now: an
    /// entry exists exactly while its job runs.
    /// </summary>
    public ConcurrentDictionary<int, int> JobProgress { get; } = new ConcurrentDictionary<int, int>();

    /// <summary>Raised after every run, with the EventLog row that records it.</summary>
    public event EventHandler<BackupRunCompletedEventArgs>? BackupRunCompleted;

    /// <summary>Starts the timer that runs due jobs.</summary>
    public void Start()
    {
        lock (_timerGate)
        {
            // ??= makes a second Start do nothing while a timer exists. A due time of zero makes
            // the first tick run right away on a thread-pool thread, then once every
            // _tickInterval.
            _timer ??= new Timer(_ => RunDueJobs(), null, TimeSpan.Zero, _tickInterval);
        }
        _fileLogger.Log("Job scheduler started.");
    }

    /// <summary>Stops the timer; runs already under way finish.</summary>
    public void Stop()
    {
        lock (_timerGate)
        {
            // Disposing the timer stops future ticks only; runs started by earlier ticks are
            // separate tasks and carry on.
            _timer?.Dispose();
            _timer = null;
        }
        _fileLogger.Log("Job scheduler stopped.");
    }

    /// <summary>
    /// Runs the job once, unless it is running already or execution is blocked. Never throws for
    /// the run itself: a provider failure comes back as an unsuccessful outcome and is recorded.
    /// </summary>
    public async Task<JobExecutionOutcome> ExecuteJobAsync(Job job, bool isManualRun)
    {
        // The order of the checks matters: the licence gate and the manual-only rule are checked
        // before the job is claimed, so a refused call leaves no JobProgress entry behind.
        if (!_isExecutionAllowed())
        {
            _fileLogger.Log($"Run of '{job.JobTitle}' refused — execution is blocked (license state).");
            return new JobExecutionOutcome { Success = false, Message = "Backups are stopped until the license issue is resolved." };
        }
        if (!isManualRun && job.JobType == JobTypes.FullSystemImage)
        {
            return new JobExecutionOutcome { Success = false, Message = "Full System Image jobs can only be run manually." };
        }
        // TryAdd is atomic, so when two callers race for the same JobId only one gets true; the
        // other gets "already running" back.
        if (!JobProgress.TryAdd(job.JobId, 0))
        {
            return new JobExecutionOutcome { Success = false, Message = $"'{job.JobTitle}' is already running." };
        }

        // Local time, the clock that LastRun and the retry time also use.
        DateTime startedAt = DateTime.Now;
        BackupResult result;
        try
        {
            _fileLogger.Log($"{(isManualRun ? "Manual" : "Scheduled")} run of '{job.JobTitle}' (JobId {job.JobId}) started.");
            // Each progress report overwrites the job's entry, so JobProgress always holds the
            // latest percent.
            var progress = new Progress<int>(percent => JobProgress[job.JobId] = percent);
            try
            {
                // Task.Run keeps the provider's synchronous work off the caller's thread. A
                // NotSupportedException from CreateProvider for an unknown job type is raised
                // inside the task, so the catch below turns it into a failed result.
                result = await Task.Run(() => _providerFor(job).RunAsync(job, progress)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The duration of a failed run is measured from startedAt, because a provider that
                // throws returns no result to take it from.
                result = BackupResult.Fail($"The backup failed: {ex.Message}", DateTime.Now - startedAt);
                _fileLogger.Log($"Run of '{job.JobTitle}' threw — {ex}");
            }

            // The run is recorded before retention. Retention runs only when Success is true,
            // which includes runs that ended with a warning.
            int? eventId = RecordRun(job, result, startedAt);
            if (result.Success)
                RunRetention(job, result);

            // eventId is null when the EventLog row could not be written.
            BackupRunCompleted?.Invoke(this, new BackupRunCompletedEventArgs(job, result, DateTime.Now, eventId));
        }
        finally
        {
            // Removing the entry in finally means the job can run again even if recording throws.
            JobProgress.TryRemove(job.JobId, out _);
        }

        return new JobExecutionOutcome { Success = result.Success, Message = result.Message };
    }

    /// <summary>
    /// The whole tick is wrapped in try/catch, so an exception from the repository or from
    /// scheduling never leaves the timer callback; it is logged instead.
    /// </summary>
    private void RunDueJobs()
    {
        try
        {
            if (!_isExecutionAllowed())
                return;
            DateTime now = DateTime.Now;
            // The jobs are read fresh on each tick, so edits made between ticks take effect at the
            // next tick.
            foreach (Job job in _jobRepository.GetAll())
            {
                // An Active job without a next run (enabled or duplicated in the Jobs list) gets
                // one, as the wizard's save gives it; a Full System Image job keeps none.
                if (job.Status == "Active" && job.NextRunOn == null && job.JobType != JobTypes.FullSystemImage
                    && JobScheduleCalculator.ComputeNextRunOn(job) is DateTime next)
                {
                    // Saved right away, so the value persists even when this job is not due in the
                    // same tick.
                    job.NextRunOn = next;
                    _jobRepository.Update(job);
                }
                // The ExecuteJobAsync task is not awaited, so due jobs start side by side.
                // Skipping jobs already in JobProgress avoids a refused call and its outcome;
                // ExecuteJobAsync's TryAdd still guards the race if ticks overlap.
                if (job.Status == "Active" && job.NextRunOn is DateTime due && due <= now && !JobProgress.ContainsKey(job.JobId))
                    _ = ExecuteJobAsync(job, isManualRun: false);
            }
        }
        catch (Exception ex)
        {
            _fileLogger.Log($"Scheduler tick failed — {ex}");
        }
    }

    private int? RecordRun(Job job, BackupResult result, DateTime startedAt)
    {
        job.LastRun = startedAt;
        // A failure outranks a warning: Success false gives "Failed" whatever IsWarning says.
        job.LastRunResult = !result.Success ? "Failed" : result.IsWarning ? "Warning" : "Success";
        // Math.Round rounds halves to even by default: 2.5 s is stored as 2, 3.5 s as 4.
        job.LastRunDurationSeconds = (int)Math.Round(result.Duration.TotalSeconds);
        job.LastRunSizeBytes = result.SizeBytes;
        // A null hint from the provider keeps the hint stored earlier instead of clearing it.
        job.SourceNetworkCredentialFormatHint = result.SourceNetworkCredentialFormatHint ?? job.SourceNetworkCredentialFormatHint;
        job.DestinationNetworkCredentialFormatHint = result.DestinationNetworkCredentialFormatHint ?? job.DestinationNetworkCredentialFormatHint;
        job.NextRunOn = JobScheduleCalculator.ComputeNextRunOn(job);
        if (!result.Success && job.RetryOnFailure && job.RetryIntervalMinutes > 0)
        {
            // Example: with a 15-minute retry interval, a failure at 10:00 and a scheduled next
            // run at 02:00 the next day, NextRunOn becomes 10:15. If the scheduled run came before
            // 10:15, the schedule would be kept.
            DateTime retryAt = DateTime.Now.AddMinutes(job.RetryIntervalMinutes);
            if (job.NextRunOn == null || retryAt < job.NextRunOn)
                job.NextRunOn = retryAt;
        }

        try
        {
            // A failed job update is logged and does not stop the EventLog row from being written.
            _jobRepository.Update(job);
        }
        catch (Exception ex)
        {
            _fileLogger.Log($"Could not record the run of '{job.JobTitle}' on the job — {ex.Message}");
        }

        // The file-log key "backup-<JobId>" tells this job's run details apart from its retention
        // details, which use "retention-<JobId>".
        var (details, detailLogFilePath) = EventLogFieldCapper.CapEventDetails(result.Message, _fileLogger, "backup-" + job.JobId, result.DetailLogFilePath);
        // The event type comes from LastRunResult: Success becomes Successful, Warning stays
        // Warning, and Failed becomes Error.
        return AddEvent(job, job.LastRunResult == "Success" ? "Successful" : job.LastRunResult == "Warning" ? "Warning" : "Error",
            details, EventLogFieldCapper.CapActionRequired(result.ActionRequiredHint), detailLogFilePath);
    }

    private void RunRetention(Job job, BackupResult result)
    {
        try
        {
            // This run's output paths are passed in, or an empty array when the provider gave
            // none, together with every job from the repository.
            RetentionCleanupResult retention = RetentionCleanupService.Run(
                job, result.OutputFilePaths ?? Array.Empty<string>(), job.RetentionDays, job.RetentionDeletionMode, _jobRepository.GetAll());
            if (retention.RemovedCount > 0)
                _fileLogger.Log($"Retention for '{job.JobTitle}' removed {retention.RemovedCount} file(s): {string.Join(", ", retention.RemovedFileNames)}");

            int legacyCount = RetentionCleanupService.CountLegacyFormatFiles(job);
            // Removals alone only go to the file log; an EventLog row is written only when there
            // are warnings or legacy-format files to report.
            if (retention.Warnings.Count == 0 && legacyCount == 0)
                return;

            var lines = new List<string> { $"Retention for '{job.JobTitle}' removed {retention.RemovedCount} file(s) and skipped {retention.SkippedCount}." };
            lines.AddRange(retention.Warnings);
            if (legacyCount > 0)
                lines.Add($"{legacyCount} backup file(s) in an older naming format are not expired automatically; remove them with Clean Up Legacy Backup Files in the job's Retention step.");
            var (details, detailLogFilePath) = EventLogFieldCapper.CapEventDetails(string.Join(Environment.NewLine, lines), _fileLogger, "retention-" + job.JobId, null);
            // The ActionRequired is the constant, so BackupRunHistory can recognise this row and
            // leave it out of the run history.
            AddEvent(job, "Warning", details, RetentionReviewActionRequired, detailLogFilePath);
        }
        catch (Exception ex)
        {
            // A retention failure is only logged; the run's outcome and its EventLog row are
            // already settled.
            _fileLogger.Log($"Retention for '{job.JobTitle}' failed — {ex.Message}");
        }
    }

    private int? AddEvent(Job job, string eventType, string? details, string? actionRequired, string? detailLogFilePath)
    {
        try
        {
            // Both run rows and retention rows carry OperationType "Backup". The return value is
            // the new row's id, which goes to BackupRunCompleted.
            return _eventLogRepository.Add(new EventLogEntry
            {
                JobId = job.JobId,
                JobName = job.JobTitle,
                EventDateTime = DateTime.Now,
                EventType = eventType,
                EventDetails = details,
                ActionRequired = actionRequired,
                OperationType = "Backup",
                DetailLogFilePath = detailLogFilePath
            });
        }
        catch (Exception ex)
        {
            _fileLogger.Log($"Could not write the EventLog row for '{job.JobTitle}' — {ex.Message}");
            // Null tells the caller that no row was written; no exception leaves this method.
            return null;
        }
    }

    /// <summary>
    /// Each call builds a new provider. A job type not listed here throws NotSupportedException.
    /// </summary>
    private IBackupProvider CreateProvider(Job job) => job.JobType switch
    {
        JobTypes.Folder => new FolderBackupProvider(_fileLogger),
        JobTypes.MsSqlServer => new SqlServerBackupProvider(),
        JobTypes.Oracle => new OracleBackupProvider(),
        JobTypes.MySql => new MySqlBackupProvider(),
        JobTypes.PostgreSql => new PostgreSqlBackupProvider(),
        JobTypes.FullSystemImage => new SystemImageBackupProvider(),
        _ => throw new NotSupportedException($"Job type '{job.JobType}' has no backup provider.")
    };
}
