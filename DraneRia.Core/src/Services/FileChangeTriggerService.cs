using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services {
    /// <summary>
    /// Runs a job when its <see cref="Job.TriggerType"/> is a file-watch trigger and a
    /// quiet period has elapsed on its source folder.
    ///
    /// This class owns no filesystem API of its own: each watched job gets a
    /// <see cref="FolderWatchEntry"/>, which leases the folder's
    /// <see cref="System.IO.FileSystemWatcher"/> from
    /// <see cref="SharedFolderWatcherRegistry"/>. The end of a quiet period is what
    /// triggers the run, not a raw filesystem event: rapid saves, a large file being
    /// written in several passes, and a compression tool building an archive all raise
    /// many events back-to-back, and the job should run once per active burst.
    /// A job that is currently executing is not queued: signalling its folder again
    /// simply restarts the quiet period, so a follow-up run happens only once the job
    /// is idle, bounding any backlog to one pending run per folder.
    /// Execution goes through <see cref="JobSchedulerService"/>, the same path the
    /// timer and the event triggers use.
    /// </summary>
    public sealed class FileChangeTriggerService : IDisposable {
        /// <summary>
        /// How often the watched-job set is re-diffed against the repository, even
        /// though <see cref="ObservableJobRepository"/> already notifies on every
        /// mutation — defense against a mutation path that bypasses the wrapper, so
        /// the watching set can never silently drift.
        /// </summary>
        public static readonly TimeSpan DefaultReconcileInterval = TimeSpan.FromSeconds(60);

        private readonly IJobRepository _jobRepository;
        private readonly JobSchedulerService _jobSchedulerService;
        private readonly Func<bool> _isExecutionAllowed;
        private readonly FileLogger _fileLogger;
        private readonly Func<Job, TimeSpan> _quietPeriodFor;
        private readonly TimeSpan _reconcileInterval;
        private readonly SharedFolderWatcherRegistry _watcherRegistry;
        private readonly bool _ownsWatcherRegistry;
        private readonly object _gate = new object();
        private readonly Dictionary<int, FolderWatchEntry> _entries = new Dictionary<int, FolderWatchEntry>();
        private System.Threading.Timer _reconcileTimer;
        private bool _disposed;

        // One message per (job, distinct failure) — not one per reconcile sweep. A sweep
        // runs on a timer as well as on every job mutation, so an unconditional log line
        // there would grow the log without bound while a configuration problem persisted.
        private readonly Dictionary<int, string> _lastStartFailure = new Dictionary<int, string>();

        public FileChangeTriggerService(
            IJobRepository jobRepository,
            JobSchedulerService jobSchedulerService,
            Func<bool> isExecutionAllowed,
            FileLogger fileLogger = null,
            Func<Job, TimeSpan> quietPeriodFor = null,
            TimeSpan? reconcileInterval = null,
            SharedFolderWatcherRegistry watcherRegistry = null) {
            // Only a registry created here is disposed by this service; a passed-in one belongs to
            // the caller.
            _ownsWatcherRegistry = watcherRegistry == null;
            _watcherRegistry = watcherRegistry ?? new SharedFolderWatcherRegistry();
            _jobRepository = jobRepository;
            _jobSchedulerService = jobSchedulerService;
            _isExecutionAllowed = isExecutionAllowed;
            _fileLogger = fileLogger;
            _quietPeriodFor = quietPeriodFor ?? DefaultQuietPeriodFor;
            _reconcileInterval = reconcileInterval ?? DefaultReconcileInterval;
            if (_jobRepository is ObservableJobRepository observable) {
                // Subscribed in the constructor, before Start; a mutation before Start reconciles
                // early, which is harmless.
                observable.JobsMutated += OnJobsMutated;
            }
        }

        /// <summary>
        /// Raised after a file-change-triggered run completes, carrying the job's
        /// <c>JobId</c>.
        /// </summary>
        public event EventHandler<int> JobRunCompleted;

        /// <summary>
        /// The quiet period a job gets: its own <see cref="Job.FileChangeDebounceSeconds"/>,
        /// or, when that is blank, the default its <see cref="Job.TriggerType"/> declares.
        /// See <see cref="TriggerTypes.DefaultDebounceSecondsFor"/>.
        /// </summary>
        public static TimeSpan DefaultQuietPeriodFor(Job job) {
            // Example: FileChangeDebounceSeconds 30 gives 30 s regardless of trigger type; null
            // falls back to the type's default.
            return TimeSpan.FromSeconds(job.FileChangeDebounceSeconds ?? TriggerTypes.DefaultDebounceSecondsFor(job.TriggerType));
        }

        /// <summary>
        /// True when <paramref name="job"/> should have a live watcher right now —
        /// the single definition of "included in the watched-job set" used by both
        /// startup and reconcile, so the two can never disagree.
        /// </summary>
        public static bool IsWatchable(Job job) {
            return job.Status == "Active"
                && job.JobType == "Folder"
                && TriggerTypes.IsFileWatch(job.TriggerType)
                && !String.IsNullOrWhiteSpace(job.SourceFolder);
        }

        public void Start() {
            // Runs once up front on the calling thread, so watchers exist before the first timer
            // tick.
            Reconcile();
            lock (_gate) {
                // Skips the timer when disposed meanwhile or when Start runs twice.
                if (!_disposed && _reconcileTimer == null) {
                    // The set is read back from the repository rather than carried on the
                    // timer state: reconcile also has to stop watchers for jobs that
                    // disappeared, and those are not in any list the timer could hold.
                    _reconcileTimer = new System.Threading.Timer(
                        _ => SafeReconcile(), null, _reconcileInterval, _reconcileInterval);
                }
            }
        }

        /// <summary>
        /// The job ids that currently have a live folder watcher. A snapshot, not a live
        /// view.
        /// </summary>
        public IReadOnlyCollection<int> WatchedJobIds {
            get {
                lock (_gate) {
                    // Copied under the lock so callers can iterate while reconcile changes the
                    // dictionary.
                    return _entries.Keys.ToList();
                }
            }
        }

        public FolderWatchEntry GetEntry(int jobId) {
            lock (_gate) {
                return _entries.TryGetValue(jobId, out FolderWatchEntry entry) ? entry : null;
            }
        }

        /// <summary>
        /// Brings the live watcher set into line with the current job list: stops a
        /// watcher whose job no longer exists or is no longer watchable, whose source
        /// folder, trigger type or effective quiet period changed since it was started,
        /// or whose entry is faulted; and starts a watcher for any watchable job that
        /// has none. Safe to call at any time — <see cref="Start"/> does, once, up
        /// front; <see cref="OnJobsMutated"/> after every mutation; a periodic timer in
        /// between.
        /// </summary>
        public void Reconcile() {
            Dictionary<int, Job> watchableById;
            // Read outside the lock so a slow repository never blocks quiet-period callbacks
            // waiting on GetEntry.
            watchableById = _jobRepository.GetAll()
                .Where(IsWatchable)
                .ToDictionary(j => j.JobId);

            lock (_gate) {
                if (_disposed) {
                    return;
                }

                // Keys copied first because entries are removed inside the loop.
                foreach (int jobId in _entries.Keys.ToList()) {
                    FolderWatchEntry entry = _entries[jobId];
                    // Any change in folder, trigger type or quiet period tears the entry down; the
                    // second loop then rebuilds it with the new settings in the same sweep.
                    if (!watchableById.TryGetValue(jobId, out Job job)
                        || !SamePath(entry.SourcePath, job.SourceFolder)
                        || entry.TriggerType != job.TriggerType
                        || entry.QuietPeriod != _quietPeriodFor(job)
                        || entry.Faulted) {
                        _entries.Remove(jobId);
                        // Removed before disposing, so GetEntry never returns an entry being torn
                        // down.
                        entry.Dispose();
                        _fileLogger?.Log($"File-change watcher stopped for JobId {jobId}.");
                    }
                }

                foreach (Job job in watchableById.Values) {
                    if (!_entries.ContainsKey(job.JobId)) {
                        try {
                            FolderWatchEntry entry = new FolderWatchEntry(
                                job,
                                _quietPeriodFor(job),
                                OnQuietPeriodElapsed,
                                _watcherRegistry);
                            _entries[job.JobId] = entry;
                            // A success clears the remembered failure, so the same failure after a
                            // later break is logged again.
                            _lastStartFailure.Remove(job.JobId);
                            _fileLogger?.Log(
                                $"File-change watcher ({job.TriggerType}, {DisplayFormatting.FormatQuietPeriod((int)entry.QuietPeriod.TotalSeconds)} quiet) " +
                                $"started for '{job.JobTitle}' on {job.SourceFolder}.");
                        } catch (Exception ex) when (ex is ArgumentException || ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is PlatformNotSupportedException || ex is ObjectDisposedException) {
                            // Construction can fail for a persisted path that is no longer usable
                            // (deleted folder, malformed string). That must never escape a
                            // reconcile. Log once per distinct failure, and let the next
                            // reconcile retry once the folder is back or the config is fixed.
                            string failure = ex.GetType().Name + ": " + ex.Message;
                            // Example: the same missing folder every sweep logs once; a different
                            // message for that job logs again.
                            if (!_lastStartFailure.TryGetValue(job.JobId, out string previous) || previous != failure) {
                                _lastStartFailure[job.JobId] = failure;
                                _fileLogger?.Log(
                                    $"File-change watcher could not start for '{job.JobTitle}' on {job.SourceFolder} — will retry. {failure}");
                            }
                        }
                    }
                }
            }
        }

        private void OnJobsMutated(object sender, EventArgs e) {
            SafeReconcile();
        }

        private void SafeReconcile() {
            try {
                Reconcile();
            } catch (Exception ex) {
                // Runs on a ThreadPool timer and (via OnJobsMutated) synchronously inside
                // the job save path — an exception here must never become a fatal
                // unhandled exception or fail a save. Log and keep the existing watcher
                // set; the next reconcile tick or mutation retries.
                _fileLogger?.Log("File-change watcher reconcile failed — " + ex.Message);
            }
        }

        private void OnQuietPeriodElapsed(int jobId) {
            // A plain ThreadPool task, so the debounce timer's callback is never blocked
            // by a run.
            _ = Task.Run(() => FireAsync(jobId));
        }

        private async Task FireAsync(int jobId) {
            try {
                // Read without the lock; a run already past this check may still start during
                // Dispose.
                if (_disposed) {
                    return;
                }
                if (!_isExecutionAllowed()) {
                    _fileLogger?.Log($"File-change trigger for JobId {jobId} ignored — execution is blocked (license state).");
                    return;
                }

                Job job = _jobRepository.GetById(jobId);
                // Re-read at fire time because the job may have been deleted or changed during the
                // quiet period.
                if (job == null || !IsWatchable(job)) {
                    return;
                }

                // Never queue a run while the job is already executing. Skip cleanly (not
                // an error) and restart the quiet period so activity that persists past the
                // run still triggers a follow-up once the job becomes idle again.
                if (_jobSchedulerService.JobProgress.ContainsKey(jobId)) {
                    FolderWatchEntry busyEntry = GetEntry(jobId);
                    // Null when the entry was removed meanwhile; then no follow-up is scheduled.
                    busyEntry?.Signal();
                    return;
                }

                _fileLogger?.Log($"File-change trigger ({job.TriggerType}): running job '{job.JobTitle}' (JobId {jobId}) after {DisplayFormatting.FormatQuietPeriod((int)_quietPeriodFor(job).TotalSeconds)} of quiet.");
                // The same last-fired marker the event triggers gate on, stamped before
                // the run.
                job.EventTriggerLastFiredUtc = DateTime.UtcNow;
                await _jobSchedulerService.ExecuteJobAsync(job, false).ConfigureAwait(false);
                // Raised only after a run that did not throw; a failure goes to the log instead.
                JobRunCompleted?.Invoke(this, jobId);
            } catch (Exception ex) {
                // Logged rather than swallowed, so a failing file-change trigger never
                // looks like silence.
                _fileLogger?.Log($"File-change trigger for JobId {jobId} failed — {ex}");
            }
        }

        private static bool SamePath(string a, string b) {
            // Trailing separators and case are ignored, so "C:\Data\" and "c:\data" count as the
            // same folder; only the job's side is trimmed of spaces.
            return String.Equals(
                a.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                b.Trim().TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose() {
            List<FolderWatchEntry> toDispose;
            lock (_gate) {
                if (_disposed) {
                    return;
                }
                // Set under the lock so a concurrent reconcile that takes the lock next returns
                // without adding entries.
                _disposed = true;
                _reconcileTimer?.Dispose();
                _reconcileTimer = null;
                toDispose = _entries.Values.ToList();
                _entries.Clear();
            }

            // Detached only after shutdown can no longer restart watchers or request
            // reconciliation.
            if (_jobRepository is ObservableJobRepository observable) {
                observable.JobsMutated -= OnJobsMutated;
            }

            // Entries are disposed outside the lock so their cleanup never blocks a thread waiting
            // on the gate.
            foreach (FolderWatchEntry entry in toDispose) {
                entry.Dispose();
            }
            // Disposed last, after every lease on it has been released.
            if (_ownsWatcherRegistry) {
                _watcherRegistry.Dispose();
            }
        }
    }
}
