using System;
using System.IO;
using System.Threading;

namespace DraneRia.Core.Services {
    /// <summary>
    /// One watched source folder: a lease on the shared watcher registry plus a quiet-
    /// period debounce timer. The <see cref="FileSystemWatcher"/> itself is borrowed
    /// from <see cref="SharedFolderWatcherRegistry"/>.
    ///
    /// Change, create, delete and rename events each restart a quiet period, so
    /// <see cref="FileChangeTriggerService"/> fires once per active burst rather than
    /// once per event. This class owns only change detection and the quiet-period
    /// timing; every other decision (licensing, persistence, execution) lives in
    /// <see cref="FileChangeTriggerService"/>.
    /// </summary>
    public sealed class FolderWatchEntry : IDisposable {
        private readonly FolderWatchLease _lease;
        private readonly DebounceTimer _debounce;
        private int _eventCount;
        // Set when the lease reports an error other than a buffer overflow.
        private volatile bool _faulted;

        public FolderWatchEntry(
            Models.Job job,
            TimeSpan quietPeriod,
            Action<int> onQuiet,
            SharedFolderWatcherRegistry registry) {
            JobId = job.JobId;
            TriggerType = job.TriggerType;
            SourcePath = job.SourceFolder;
            QuietPeriod = quietPeriod;
            // The callback passes this entry's JobId, so the service looks up the current job
            // rather than a stale copy.
            _debounce = new DebounceTimer(quietPeriod, () => onQuiet(JobId));
            try {
                // Throws for an invalid or missing folder; the lease is never half-built, so the
                // handlers below are only hooked on success.
                _lease = registry.Acquire(SourcePath);
            } catch {
                // Lease setup failed (invalid path or absent folder) — do not leak the
                // debounce timer.
                _debounce.Dispose();
                // Rethrown so the caller's reconcile can log it and retry later.
                throw;
            }
            // Created and deleted share one handler with changed: any of them restarts the quiet
            // period.
            _lease.Changed += OnChange;
            _lease.Created += OnChange;
            _lease.Deleted += OnChange;
            _lease.Renamed += OnRenamed;
            _lease.Error += OnError;
        }

        public int JobId { get; }
        public string TriggerType { get; }
        public string SourcePath { get; }
        public TimeSpan QuietPeriod { get; }

        /// <summary>
        /// Change notifications observed since this entry was added, including ones
        /// inside an active quiet period and watcher errors.
        /// </summary>
        public int EventCount => Volatile.Read(ref _eventCount);

        /// <summary>True while a quiet period is running. Exposed for tests and
        /// diagnostics, not for any dispatch decision.</summary>
        public bool IsQuietPeriodPending => _debounce.IsPending;

        /// <summary>
        /// True once this entry's lease is released and either the shared watcher was
        /// disposed or another lease still holds it — so a watcher kept alive for
        /// another job does not read as leaked.
        /// </summary>
        public bool WatcherDisposed => _lease.IsReleased && (_lease.WatcherDisposed || _lease.OtherLeaseCount > 0);

        public bool DebounceDisposed => _debounce.IsDisposed;

        /// <summary>True only once this entry's lease has released and its debounce
        /// timer is disposed — the "no leaked watcher or timer" check.</summary>
        public bool IsDisposed => WatcherDisposed && DebounceDisposed;

        /// <summary>True if this entry saw a watcher error other than a buffer overflow,
        /// or its still-held lease reports the shared watcher as faulted.</summary>
        public bool Faulted => _faulted || (!_lease.IsReleased && _lease.Faulted);

        /// <summary>
        /// Restarts the quiet period from now, as though a change had just been observed.
        /// </summary>
        public void Signal() {
            _debounce.Signal();
        }

        private void OnChange(object sender, FileSystemEventArgs e) {
            // A folder's own Changed notification is not backup source data; files inside
            // it still raise their own events.
            if (e.ChangeType == WatcherChangeTypes.Changed && Directory.Exists(e.FullPath)) {
                return;
            }
            Record();
        }

        private void OnRenamed(object sender, RenamedEventArgs e) {
            Record();
        }

        private void Record() {
            // Count before signalling, not after: a reader that observed the trigger must
            // never find a count that predates it.
            Interlocked.Increment(ref _eventCount);
            _debounce.Signal();
        }

        private void OnError(object sender, ErrorEventArgs e) {
            // Under rapid saves or archive extraction the watcher's internal buffer can
            // overflow. Losing individual events is acceptable — the watched folder
            // usually genuinely changed — and restarting the quiet period ensures the job
            // still runs afterward rather than being silently lost.
            Interlocked.Increment(ref _eventCount);
            _debounce.Signal();

            // InternalBufferOverflowException is exactly that self-healing case, so it
            // must not fault the entry: a faulted entry gets disposed on the next
            // reconcile.
            if (!(e.GetException() is InternalBufferOverflowException)) {
                // Volatile so reconcile on another thread sees the fault without taking a lock.
                _faulted = true;
            }
        }

        public void Dispose() {
            // Handlers removed first so a late event from the shared watcher cannot signal a timer
            // being disposed.
            _lease.Changed -= OnChange;
            _lease.Created -= OnChange;
            _lease.Deleted -= OnChange;
            _lease.Renamed -= OnRenamed;
            _lease.Error -= OnError;
            // Release the lease before disposing the timer.
            _lease.Dispose();
            _debounce.Dispose();
        }
    }
}
