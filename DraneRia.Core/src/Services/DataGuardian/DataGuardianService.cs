/*
 * Watches the source folders of eligible Job Workflows and turns their file events into persisted,
 * deduplicated alerts, keeping decoy files in each watched folder. Reconcile is the central path:
 * it reads settings and Jobs, compares them with the monitored map under _gate, acquires a watch
 * lease for each new folder and wires its events to HandleEvent, then, outside the lock, disposes
 * dropped leases and removes or tops up decoys. HandleEvent filters suppressed paths and directory
 * change notices, hands the event to the folder monitor, and records the signals it returns
 * through RecordSignal. It also asks for entropy sampling, which runs inline or on a background
 * worker that reports back through RecordSignal. RecordSignal serialises on its own _alertGate and
 * raises AlertRaised and the count event after leaving it. Start brings up the worker, the first
 * reconcile and the periodic timer; Dispose tears them down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.DataGuardian
{
    /// <summary>
    /// The one owner of every Data Guardian monitor for the process.
    ///
    /// It watches the eligible Job Workflows and reconciles that set as Jobs are
    /// added, edited or deleted. It aggregates signals into deduplicated persisted
    /// alerts, places and removes honeypot decoys, and raises the live
    /// notification.
    ///
    /// Threading: file-system events arrive on thread-pool threads. A single
    /// background worker per service instance takes entropy samples off the
    /// event-dispatch path. The <c>sampleEntropySynchronously</c> flag samples
    /// inline instead.
    /// </summary>
    public sealed class DataGuardianService : IDisposable
    {
        /// <summary>Periodic reconcile cadence.</summary>
        public static readonly TimeSpan DefaultReconcileInterval = TimeSpan.FromSeconds(60);
        /// <summary>Open alerts of other types inside this span make a new signal Critical.</summary>
        public static readonly TimeSpan CombineWindow = TimeSpan.FromMinutes(5);
        /// <summary>Duplicate alerts for the same job+type inside this span merge an update into the existing row.</summary>
        public static readonly TimeSpan DedupeWindow = TimeSpan.FromMinutes(10);

        /// <summary>Our own untouched-decoy maintenance must not self-trigger.</summary>
        private static readonly TimeSpan OwnWriteSuppression = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Upper bound on queued entropy requests; once it is reached, new requests are dropped
        /// instead of blocking the watcher thread.
        /// </summary>
        private const int EntropyQueueCapacity = 2000;

        private readonly IJobRepository _jobRepository;
        private readonly IDataGuardianAlertRepository _alertRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly SharedFolderWatcherRegistry _watcherRegistry;
        private readonly FileLogger? _fileLogger;
        /// <summary>
        /// Clock used for alert timestamps, the dedupe and combine windows and own-write
        /// suppression, so all of them follow the same injected time source.
        /// </summary>
        private readonly Func<DateTime> _utcNow;
        private readonly TimeSpan _reconcileInterval;
        private readonly bool _sampleEntropySynchronously;

        /// <summary>
        /// Guards _monitored, _lastStartFailure, _honeypotFolders, _settings, _lastEnabled, the
        /// timer, the worker and _disposed.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Separate lock for alert read-modify-write, so recording a signal does not wait on a
        /// reconcile holding _gate.
        /// </summary>
        private readonly object _alertGate = new object();
        private readonly Dictionary<int, MonitoredJob> _monitored = new Dictionary<int, MonitoredJob>();
        /// <summary>
        /// Last logged start-failure signature per Job, so identical failures on every retry are
        /// logged once; the entry is cleared when a start succeeds.
        /// </summary>
        private readonly Dictionary<int, string> _lastStartFailure = new Dictionary<int, string>();
        /// <summary>
        /// Normalised folder keys where decoys are maintained; matching ignores case.
        /// </summary>
        private readonly HashSet<string> _honeypotFolders = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Path to the UTC instant until which events on that path are ignored; written when the
        /// service's own decoy maintenance touches a file.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _suppressedUntil = new ConcurrentDictionary<string, DateTime>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used as a set (the byte value is unused) of paths already waiting in the entropy queue,
        /// so a burst of changes to one file enqueues a single sample.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _pendingEntropy = new ConcurrentDictionary<string, byte>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Work items for the entropy worker thread: the owning Job id and the file to sample.
        /// </summary>
        private readonly BlockingCollection<(int JobId, string Path)> _entropyQueue = new BlockingCollection<(int JobId, string Path)>(EntropyQueueCapacity);
        private DataGuardianSettings _settings = new DataGuardianSettings();
        /// <summary>
        /// Null until the first reconcile. Reconcile compares it with the new value to spot a
        /// switch to disabled, and null counts as "not false", so a first reconcile that finds the
        /// feature off also clears decoys.
        /// </summary>
        private bool? _lastEnabled;
        private Timer? _reconcileTimer;
        private Thread? _entropyWorker;
        private bool _disposed;

        public DataGuardianService(
            IJobRepository jobRepository,
            IDataGuardianAlertRepository alertRepository,
            IAppSettingsRepository appSettingsRepository,
            SharedFolderWatcherRegistry watcherRegistry,
            FileLogger? fileLogger = null,
            Func<DateTime>? utcNow = null,
            TimeSpan? reconcileInterval = null,
            bool sampleEntropySynchronously = false)
        {
            _jobRepository = jobRepository;
            _alertRepository = alertRepository;
            _appSettingsRepository = appSettingsRepository;
            _watcherRegistry = watcherRegistry;
            _fileLogger = fileLogger;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _reconcileInterval = reconcileInterval ?? DefaultReconcileInterval;
            _sampleEntropySynchronously = sampleEntropySynchronously;
            // Loaded eagerly so CurrentSettings and IsEnabled have values before Start; each
            // reconcile replaces this value.
            _settings = DataGuardianSettings.Load(_appSettingsRepository.Get);

            // Only an observable repository gives live Job change notifications; otherwise Job
            // edits are picked up by the periodic timer or by ApplySettings.
            if (_jobRepository is ObservableJobRepository observableJobs)
            {
                observableJobs.JobsMutated += OnJobsMutated;
            }
        }

        /// <summary>Raised for each new alert row and for a merged repeat whose severity rose.</summary>
        public event EventHandler<DataGuardianAlert>? AlertRaised;

        /// <summary>Raised after the New-alert badge count changes (new alert, acknowledge, dismiss).</summary>
        public event EventHandler<int>? ActiveAlertCountChanged;

        /// <summary>A consistent snapshot regardless of the calling thread; reconcile swaps this under the same lock.</summary>
        public DataGuardianSettings CurrentSettings
        {
            get { lock (_gate) { return _settings; } }
        }

        public bool IsEnabled
        {
            get { return CurrentSettings.Enabled; }
        }

        /// <summary>Ids of Job Workflows currently under monitoring (best-effort diagnostics).</summary>
        public IReadOnlyCollection<int> MonitoredJobIds
        {
            // Keys are copied under the lock, so callers can enumerate without holding _gate.
            get { lock (_gate) { return _monitored.Keys.ToList(); } }
        }

        /// <summary>
        /// How many Job Workflows this process is currently watching.
        /// </summary>
        public int ProtectedJobCount
        {
            get { lock (_gate) { return _monitored.Count; } }
        }

        /// <summary>Test/diagnostics access to a running monitor; null when the Job is not watched.</summary>
        public DataGuardianFolderMonitor? GetMonitor(int jobId)
        {
            lock (_gate)
            {
                // The monitor is returned after the lock is released, so a concurrent reconcile
                // may stop it while the caller still holds it.
                return _monitored.TryGetValue(jobId, out var entry) ? entry.Monitor : null;
            }
        }

        /// <summary>
        /// Eligibility policy: an active folder Job whose source is a local
        /// folder and not a UNC path.
        /// </summary>
        public static bool IsEligible(Job job)
        {
            // Comparisons are exact and case-sensitive, so a Status of "active" is not eligible.
            // The UNC test trims first, so "  \\host\share" is rejected, and a whitespace-only
            // folder is rejected before Trim is reached.
            return job.Status == "Active"
                   && job.JobType == "Folder"
                   && job.SourceLocationType == "LocalFolder"
                   && !string.IsNullOrWhiteSpace(job.SourceFolder)
                   && !job.SourceFolder.Trim().StartsWith(@"\\", System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Each part is created once, guarded by null checks. The worker is started before the
        /// first reconcile so that events from newly created watchers can already be sampled. The
        /// timer is started after it, so its first tick comes one interval later.
        /// </summary>
        public void Start()
        {
            lock (_gate)
            {
                // The synchronous mode samples inline; no worker is wanted there.
                if (!_disposed && !_sampleEntropySynchronously && _entropyWorker is null)
                {
                    _entropyWorker = new Thread(EntropyWorkerLoop) { IsBackground = true, Name = "Data Guardian entropy sampler" };
                    _entropyWorker.Start();
                }
            }

            Reconcile();

            lock (_gate)
            {
                if (!_disposed && _reconcileTimer is null)
                {
                    // The callback goes through SafeReconcile, so a failing reconcile is logged
                    // rather than thrown on a timer thread; the due time and period are both the
                    // configured interval.
                    _reconcileTimer = new Timer(_ => SafeReconcile(), null, _reconcileInterval, _reconcileInterval);
                }
            }
        }

        /// <summary>
        /// Settings are reread only as part of a full reconcile; failures are logged, not thrown to
        /// the caller.
        /// </summary>
        public void ApplySettings()
        {
            SafeReconcile();
        }

        public int GetActiveAlertCount()
        {
            // Counts rows in the New status, which is the status RecordSignal gives every new row.
            return _alertRepository.CountByStatus("New", null);
        }

        public void Acknowledge(int alertId)
        {
            // Uses the injected clock for the acknowledgement time, then republishes the badge
            // count because the row leaves the New status.
            _alertRepository.Acknowledge(alertId, _utcNow());
            PublishActiveCount();
        }

        public void Dismiss(int alertId)
        {
            _alertRepository.Dismiss(alertId);
            PublishActiveCount();
        }

        /// <summary>
        /// Converges the monitored set with the Job store + settings: (re)starts
        /// monitors for newly eligible Jobs, stops monitors for deleted/ineligible/
        /// re-pointed ones, and maintains decoy placement (removing every
        /// still-untouched decoy from folders that left monitoring).
        /// </summary>
        public void Reconcile()
        {
            // Settings and Jobs are read before taking _gate, so repository I/O does not hold up
            // event threads that need the lock.
            var freshSettings = DataGuardianSettings.Load(_appSettingsRepository.Get);
            var eligible = _jobRepository.GetAll()
                .Where(IsEligible)
                .ToDictionary(job => job.JobId, job => job);

            var toDispose = new List<MonitoredJob>();
            List<string> decoyFoldersToRemove;
            List<string> folderSet;
            int honeypotCount;

            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                // Captured before the overwrite below so the on-to-off transition can be detected
                // later in this pass.
                var wasEnabled = _lastEnabled;
                _settings = freshSettings;
                _lastEnabled = freshSettings.Enabled;
                // When disabled, the desired set is empty, so the loop below drops every monitor.
                var desired = freshSettings.Enabled ? eligible : new Dictionary<int, Job>();

                // Iterates over a copied key list because entries are removed inside the loop.
                foreach (var jobId in _monitored.Keys.ToList())
                {
                    var current = _monitored[jobId];
                    // A monitor is dropped if its Job is no longer desired, its source folder now
                    // normalises to a different path, or its lease has faulted. Removal happens
                    // before the start loop, so a re-pointed or faulted Job is restarted in the
                    // same pass.
                    if (!desired.TryGetValue(jobId, out var job)
                        || !SamePath(current.FolderPath, job.SourceFolder)
                        || current.Lease.Faulted)
                    {
                        _monitored.Remove(jobId);
                        toDispose.Add(current);
                    }
                }

                // Only Jobs without a running monitor are started; existing monitors keep their
                // internal state.
                foreach (var job in desired.Values)
                {
                    if (_monitored.ContainsKey(job.JobId))
                    {
                        continue;
                    }

                    try
                    {
                        // The trimmed path is used for the lease, the monitor and the decoy key,
                        // matching the trim in IsEligible.
                        var folderPath = job.SourceFolder.Trim();
                        var lease = _watcherRegistry.Acquire(folderPath);
                        // The monitor receives a settings getter rather than a value, so later
                        // reconciles reach it without a restart.
                        var monitor = new DataGuardianFolderMonitor(
                            job.JobId,
                            folderPath,
                            () => CurrentSettings,
                            IsHoneypotPath,
                            DataGuardianHoneypots.IsIntact,
                            _utcNow);

                        var entry = new MonitoredJob(job.JobId, folderPath, lease, monitor);
                        // Each handler closes over entry, so events are routed with this Job's id
                        // and monitor, and IsReleased on its lease stops them after removal.
                        lease.Created += (_, e) => HandleEvent(entry, GuardFileEventKind.Created, e.FullPath, null);
                        lease.Changed += (_, e) => HandleEvent(entry, GuardFileEventKind.Changed, e.FullPath, null);
                        lease.Deleted += (_, e) => HandleEvent(entry, GuardFileEventKind.Deleted, e.FullPath, null);
                        lease.Renamed += (_, e) => HandleEvent(entry, GuardFileEventKind.Renamed, e.FullPath, e.OldFullPath);
                        // Watcher errors are only logged here; it is the Faulted check in the
                        // removal loop that makes a later reconcile replace the lease.
                        lease.Error += (_, e) => _fileLogger?.Log("Data Guardian watcher error on " + folderPath + ": " + e.GetException()?.Message);

                        // The entry is stored only after every handler is attached; if anything
                        // above throws, the Job stays unmonitored and the next reconcile tries
                        // again.
                        _monitored[job.JobId] = entry;
                        _lastStartFailure.Remove(job.JobId);
                        _fileLogger?.Log("Data Guardian monitoring started for '" + job.JobTitle + "' on " + folderPath + ".");
                    }
                    catch (System.Exception ex) when (ex is ArgumentException
                                                      || ex is IOException
                                                      || ex is UnauthorizedAccessException
                                                      || ex is PlatformNotSupportedException
                                                      || ex is ObjectDisposedException)
                    {
                        // Folder not ready yet; the next reconcile retries.
                        // Logged once per distinct failure signature.
                        var signature = ex.GetType().Name + ": " + ex.Message;
                        // For example, an IOException with the same message on every 60-second
                        // retry is logged once; a different type or message is logged again and
                        // becomes the new signature.
                        if (!_lastStartFailure.TryGetValue(job.JobId, out var lastSignature) || lastSignature != signature)
                        {
                            _lastStartFailure[job.JobId] = signature;
                            _fileLogger?.Log("Data Guardian could not monitor '" + job.JobTitle + "' on " + job.SourceFolder + " — will retry. " + signature);
                        }
                    }
                }

                // Built from the Jobs actually monitored after this pass, so folders whose start
                // failed get no decoys.
                var desiredFolders = new HashSet<string>(_monitored.Values.Select(m => SharedFolderWatcherRegistry.NormalizeKey(m.FolderPath)), System.StringComparer.OrdinalIgnoreCase);
                // Decoy folders that are no longer watched leave the set and are queued for
                // cleanup outside the lock.
                decoyFoldersToRemove = _honeypotFolders.Where(folder => !desiredFolders.Contains(folder)).ToList();
                foreach (var folder in decoyFoldersToRemove)
                {
                    _honeypotFolders.Remove(folder);
                }

                // On a switch to disabled, every eligible folder is added for cleanup, even one
                // this instance never recorded, so its untouched decoys are removed too.
                if (!freshSettings.Enabled && wasEnabled != false)
                {
                    // Toggled off: decoys left every watched folder too.
                    decoyFoldersToRemove.AddRange(eligible.Values.Select(j => SharedFolderWatcherRegistry.NormalizeKey(j.SourceFolder)));
                }

                foreach (var folder in desiredFolders)
                {
                    _honeypotFolders.Add(folder);
                }
            }

            // Lease disposal and all disk work happen after _gate is released, so slow file-system
            // calls do not block event handling.
            foreach (var monitored in toDispose)
            {
                monitored.Lease.Dispose();
                _fileLogger?.Log("Data Guardian monitoring stopped for JobId " + monitored.JobId + ".");
            }

            // Folders leaving monitoring: remove every still-untouched decoy.
            foreach (var folder in decoyFoldersToRemove.Distinct(System.StringComparer.OrdinalIgnoreCase))
            {
                // A folder that has vanished is skipped instead of failing the rest of the
                // cleanup.
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // A target count of 0 removes every untouched decoy, and SuppressOwnWrite is
                // passed so the watcher events caused by these deletions are ignored.
                var removed = DataGuardianHoneypots.RemoveUntouched(folder, 0, SuppressOwnWrite);
                if (removed.Count > 0)
                {
                    _fileLogger?.Log("Data Guardian removed " + removed.Count + " of its own untouched decoy file(s) from " + folder + ".");
                }
            }

            // Keep every watched folder padded with untouched decoys.
            lock (_gate)
            {
                // The folder list and decoy count are copied under the lock, and the file work
                // runs without it.
                folderSet = _honeypotFolders.ToList();
                honeypotCount = _settings.HoneypotFileCount;
            }

            foreach (var folder in folderSet)
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // Surplus untouched decoys are removed before topping up, so both directions
                // converge on the configured count: a change from 5 to 3 removes extras, and a
                // change from 3 to 5 places new ones.
                DataGuardianHoneypots.RemoveUntouched(folder, honeypotCount, SuppressOwnWrite);
                var placed = DataGuardianHoneypots.EnsurePlaced(folder, honeypotCount, null);
                if (placed.Count > 0)
                {
                    _fileLogger?.Log("Data Guardian placed " + placed.Count + " decoy file(s) in " + folder + ".");
                }
            }
        }

        /// <summary>
        /// Records a detection signal: a repeat of the same type inside
        /// DedupeWindow merges an update into the open row; a signal that meets
        /// open alerts of other types within CombineWindow is Critical and
        /// escalates those open alerts to Critical as well.
        /// </summary>
        public DataGuardianAlert? RecordSignal(int? jobId, DataGuardianSignal signal)
        {
            // Set only when a new row is added or a merged repeat rose in severity; logging and
            // events for it happen after the lock is released.
            DataGuardianAlert? notify = null;

            // Serialises the read-then-write, so two concurrent signals of one type cannot both
            // miss the open row and insert duplicates.
            lock (_alertGate)
            {
                var now = _utcNow();
                // Both dedupe and correlation start from the New alerts of the last ten minutes;
                // correlation then narrows the list to the five-minute CombineWindow.
                var openForThisJob = _alertRepository.GetNewSince(jobId, now - DedupeWindow);
                // A non-null fixed severity skips correlation in both directions: the signal
                // neither escalates others nor is escalated.
                var fixedSeverity = DataGuardianAlertTypes.FixedSeverity(signal.AlertType);
                // Correlation only considers open alerts of other types without a
                // fixed severity inside CombineWindow.
                var correlatedOpenAlerts = fixedSeverity != null
                    ? new List<DataGuardianAlert>()
                    : openForThisJob.Where(a =>
                            a.AlertType != signal.AlertType
                            && DataGuardianAlertTypes.FixedSeverity(a.AlertType) == null
                            && a.DetectedUtc >= now - CombineWindow)
                        .ToList();

                string severity;
                // Worked case: a signal of type A arrives with an open non-fixed alert of type B
                // from 3 minutes earlier, so it is Critical. If B were 7 minutes old, it would be
                // inside DedupeWindow but outside CombineWindow, and A would be a Warning unless
                // its type is always Critical.
                if (fixedSeverity != null)
                {
                    severity = fixedSeverity; // fixed by alert type
                }
                else
                {
                    severity = DataGuardianAlertTypes.IsAlwaysCritical(signal.AlertType) || correlatedOpenAlerts.Count > 0
                        ? "Critical"
                        : "Warning";
                }

                // Takes the last matching row in the order the repository returns; only alerts
                // still in the New status can absorb a repeat.
                var existing = openForThisJob.LastOrDefault(a => a.AlertType == signal.AlertType);
                if (existing != null)
                {
                    // Dedupe: merge an update into the open row; re-notification only
                    // on a severity change.
                    var severityChanged = DataGuardianSeverities.Rank(severity) > DataGuardianSeverities.Rank(existing.Severity);
                    // Only a strictly higher rank counts as a change. An equal or lower severity
                    // still merges the paths but adds no note and raises no notification.
                    _alertRepository.Merge(
                        existing.AlertId,
                        severity,
                        severityChanged ? "Escalated to Critical at " + now.ToString("yyyy-MM-dd HH:mm:ss") + " UTC: combined with " + DescribeTypes(correlatedOpenAlerts) + "." : null,
                        signal.Paths);
                    // The row is reread so the notification carries the merged severity and
                    // details.
                    notify = severityChanged ? _alertRepository.GetById(existing.AlertId) : null;
                }
                else
                {
                    // For example, with open Mass Rename and Extension Change alerts, the details
                    // gain a line naming both and "within 5 minutes".
                    var details = correlatedOpenAlerts.Count > 0
                        ? signal.Details + Environment.NewLine + "Critical: combined with " + DescribeTypes(correlatedOpenAlerts) + " detected for the same job within " + CombineWindow.TotalMinutes.ToString("0") + " minutes."
                        : signal.Details;

                    var alert = new DataGuardianAlert
                    {
                        JobId = jobId,
                        DetectedUtc = now,
                        AlertType = signal.AlertType,
                        Severity = severity,
                        Details = details,
                        AffectedPathsCsv = DataGuardianAffectedPaths.Join(signal.Paths),
                        Status = "New"
                    };
                    _alertRepository.Add(alert);
                    notify = alert;
                }

                // The correlated alerts are raised to Critical in place with an explanatory note
                // and no new paths; these escalations raise no AlertRaised of their own.
                if (severity == "Critical")
                {
                    foreach (var open in correlatedOpenAlerts.Where(a => a.Severity != "Critical"))
                    {
                        _alertRepository.Merge(
                            open.AlertId,
                            "Critical",
                            "Escalated to Critical at " + now.ToString("yyyy-MM-dd HH:mm:ss") + " UTC: " + DataGuardianAlertTypes.DisplayName(signal.AlertType) + " also detected for the same job.",
                            Array.Empty<string>());
                    }
                }
            }

            if (notify != null)
            {
                // A null Job id is logged as "-".
                _fileLogger?.Log("Data Guardian " + notify.Severity + " alert (" + notify.AlertType + ") for JobId " + (jobId?.ToString() ?? "-") + ": " + signal.Details);
                // Raised outside the alert gate.
                AlertRaised?.Invoke(this, notify);
                PublishActiveCount();
            }

            return notify;
        }

        private static string DescribeTypes(IEnumerable<DataGuardianAlert> alerts)
        {
            // Distinct keeps each type name once, so two open alerts of one type show up as a
            // single name.
            return string.Join(", ", alerts.Select(a => DataGuardianAlertTypes.DisplayName(a.AlertType)).Distinct());
        }

        /// <summary>
        /// A failing count query or subscriber is logged, so it cannot fail the acknowledge,
        /// dismiss or signal that triggered the refresh.
        /// </summary>
        private void PublishActiveCount()
        {
            try
            {
                ActiveAlertCountChanged?.Invoke(this, GetActiveAlertCount());
            }
            catch (System.Exception ex)
            {
                _fileLogger?.Log("Data Guardian alert-count refresh failed — " + ex.Message);
            }
        }

        /// <summary>
        /// A path counts as a decoy only if its direct parent is a maintained decoy folder and its
        /// file name matches a decoy name for the current count; files in subfolders never match.
        /// </summary>
        private bool IsHoneypotPath(string path)
        {
            var directory = Path.GetDirectoryName(path);
            if (directory is null)
            {
                return false;
            }

            int honeypotCount;
            lock (_gate)
            {
                if (!_honeypotFolders.Contains(SharedFolderWatcherRegistry.NormalizeKey(directory)))
                {
                    return false;
                }

                honeypotCount = _settings.HoneypotFileCount;
            }

            return DataGuardianHoneypots.IsHoneypotName(Path.GetFileName(path), honeypotCount);
        }

        private void SuppressOwnWrite(string path)
        {
            // For example, a write at 12:00:00 suppresses events on that path through 12:00:05
            // inclusive. The key is the path as given, compared without regard to case.
            _suppressedUntil[path] = _utcNow() + OwnWriteSuppression;
        }

        private bool IsSuppressed(string? path)
        {
            if (path is null || !_suppressedUntil.TryGetValue(path, out var until))
            {
                return false;
            }

            // Expired entries are removed lazily on the first lookup after they lapse, so the map
            // does not grow with paths that are read again.
            if (_utcNow() <= until)
            {
                return true;
            }

            _suppressedUntil.TryRemove(path, out _);
            return false;
        }

        /// <summary>
        /// Runs on watcher thread-pool threads. Every exception is logged and swallowed so the
        /// watcher keeps delivering events.
        /// </summary>
        private void HandleEvent(MonitoredJob monitored, GuardFileEventKind kind, string fullPath, string? oldFullPath)
        {
            try
            {
                // The IsReleased check drops events still in flight after a reconcile stopped this
                // monitor. A rename is ignored if either its old or new path is suppressed.
                if (_disposed || monitored.Lease.IsReleased || IsSuppressed(fullPath) || IsSuppressed(oldFullPath))
                {
                    return;
                }

                // Change notifications for directories are ignored.
                var isDirectory = kind != GuardFileEventKind.Deleted && Directory.Exists(fullPath);
                // Deletions skip the directory probe because the path is already gone, so they
                // always reach the monitor with isDirectory false.
                if (kind == GuardFileEventKind.Changed && isDirectory)
                {
                    return;
                }

                bool needsEntropy;
                // Signals are recorded in the order the monitor returns them, so later ones can
                // correlate with earlier ones from the same event.
                foreach (var signal in monitored.Monitor.OnFileEvent(kind, fullPath, oldFullPath, isDirectory, out needsEntropy))
                {
                    RecordSignal(monitored.JobId, signal);
                }

                if (needsEntropy)
                {
                    // For a rename, the new path is the one sampled.
                    QueueEntropySample(monitored.JobId, fullPath);
                }
            }
            catch (System.Exception ex)
            {
                _fileLogger?.Log("Data Guardian event handling failed for " + fullPath + " — " + ex.Message);
            }
        }

        /// <summary>Off-path entropy sampling: the event thread only enqueues; the worker reads up to 64 KiB and reports back.</summary>
        private void QueueEntropySample(int jobId, string path)
        {
            if (_sampleEntropySynchronously)
            {
                SampleEntropy(jobId, path);
                return;
            }

            // TryAdd fails when the path is already pending. For example, 50 Changed events on one
            // file before the worker reaches it produce one sample.
            if (_pendingEntropy.TryAdd(path, 0))
            {
                // At 2000 queued items TryAdd returns false at once, and the pending marker is
                // removed so a later event on that path can queue again.
                if (!_entropyQueue.TryAdd((jobId, path)))
                {
                    _pendingEntropy.TryRemove(path, out _); // queue full during a change storm: shed
                }
            }
        }

        private void EntropyWorkerLoop()
        {
            // The loop blocks until an item arrives and ends once Dispose completes adding and the
            // queue is drained; the catches let the thread exit quietly if the queue is disposed
            // or completed under it.
            try
            {
                foreach (var (jobId, path) in _entropyQueue.GetConsumingEnumerable())
                {
                    // The marker is cleared before sampling, so a change that happens during the
                    // read queues a fresh sample.
                    _pendingEntropy.TryRemove(path, out _);
                    SampleEntropy(jobId, path);
                }
            }
            catch (System.ObjectDisposedException)
            {
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        private void SampleEntropy(int jobId, string path)
        {
            try
            {
                // The Job may have left monitoring since it was queued, and then the sample is
                // discarded. Looking the monitor up by id lets a restarted monitor for the same
                // Job receive it.
                var monitor = GetMonitor(jobId);
                if (monitor is null)
                {
                    return;
                }

                // Reads at most DefaultSampleBytes from the start of the file and passes the
                // entropy to the monitor, which decides whether it is a signal.
                var signal = monitor.OnEntropySample(path, ShannonEntropy.SampleFile(path, ShannonEntropy.DefaultSampleBytes));
                if (signal != null)
                {
                    RecordSignal(jobId, signal);
                }
            }
            catch (System.Exception ex)
            {
                _fileLogger?.Log("Data Guardian entropy sampling failed for " + path + " — " + ex.Message);
            }
        }

        private void OnJobsMutated(object? sender, System.EventArgs e)
        {
            // A full reconcile runs on whichever thread raised the mutation, and failures are
            // logged instead of reaching the repository's caller.
            SafeReconcile();
        }

        private void SafeReconcile()
        {
            try
            {
                Reconcile();
            }
            catch (System.Exception ex)
            {
                _fileLogger?.Log("Data Guardian reconcile failed — " + ex.Message);
            }
        }

        private static bool SamePath(string a, string? b)
        {
            // Both sides are normalised the same way as the registry and decoy keys, so
            // trailing-separator or case differences do not count as a re-point.
            return string.Equals(SharedFolderWatcherRegistry.NormalizeKey(a), SharedFolderWatcherRegistry.NormalizeKey(b), System.StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
            List<MonitoredJob> toDispose;
            // Setting the flag under _gate makes a concurrent Reconcile return early and stops
            // Start from creating a new timer or worker.
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                // Disposing the timer does not stop a tick that is already running, but that tick
                // returns at the _disposed check.
                _reconcileTimer?.Dispose();
                _reconcileTimer = null;
                toDispose = _monitored.Values.ToList();
                _monitored.Clear();
            }

            // Unsubscribed so the repository no longer triggers reconciles on a disposed instance.
            if (_jobRepository is ObservableJobRepository observableJobs)
            {
                observableJobs.JobsMutated -= OnJobsMutated;
            }

            foreach (var monitored in toDispose)
            {
                // Leases are disposed outside the lock, as in Reconcile.
                monitored.Lease.Dispose();
            }

            // CompleteAdding lets the worker drain and exit. The join waits at most two seconds,
            // and the queue is disposed even if the worker is still running, which ends its loop
            // through the caught exception.
            _entropyQueue.CompleteAdding();
            _entropyWorker?.Join(TimeSpan.FromSeconds(2));
            _entropyQueue.Dispose();
        }

        /// <summary>
        /// Pairs a Job id with the trimmed folder path, its lease and its monitor. It is immutable:
        /// a change of folder is handled by replacing the entry.
        /// </summary>
        private sealed class MonitoredJob
        {
            public MonitoredJob(int jobId, string folderPath, FolderWatchLease lease, DataGuardianFolderMonitor monitor)
            {
                JobId = jobId;
                FolderPath = folderPath;
                Lease = lease;
                Monitor = monitor;
            }

            public int JobId { get; }

            public string FolderPath { get; }

            public FolderWatchLease Lease { get; }

            public DataGuardianFolderMonitor Monitor { get; }
        }
    }
}
