using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Orchestrates RunAsync (folder discovery, then database discovery) via a single repeating
    /// System.Threading.Timer sized to the user's selected frequency (Off/Daily/Weekly). Every
    /// automatic run reports how many genuinely NEW items it found beyond a before-run snapshot
    /// of the same count, so the caller can surface a notification when something new appeared.
    /// </summary>
    public sealed class IntelliDiscoveryScheduler : IDisposable
    {
        /// <summary>Share of the overall progress bar given to the folder phase: folder progress
        /// is remapped into its share and database discovery's own [0..100] progress fills the
        /// remainder.</summary>
        private const int FolderPhaseWeightPercent = 50;

        /// <summary>Short grace period before an overdue or first-ever automatic pass runs, so
        /// it doesn't fire the instant the scheduler starts. A genuinely remaining interval still
        /// wins over this grace period.</summary>
        private static readonly TimeSpan InitialRunGraceDelay = TimeSpan.FromSeconds(15);

        private readonly FolderDiscoveryService _folderDiscoveryService;
        private readonly DatabaseDiscoveryService _databaseDiscoveryService;
        private readonly IDiscoveredItemRepository _discoveredItemRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly FileLogger _fileLogger;

        private Timer _timer;
        private readonly SemaphoreSlim _executionLock = new SemaphoreSlim(1, 1);

        public event EventHandler<int> NewCountChanged;

        /// <summary>Raised only for an AUTOMATIC (timer) run's net-new finds — never for a manual
        /// run.</summary>
        public event EventHandler<int> NewItemsFoundInBackground;

        public IntelliDiscoveryScheduler(FolderDiscoveryService folderDiscoveryService, DatabaseDiscoveryService databaseDiscoveryService, IDiscoveredItemRepository discoveredItemRepository, IAppSettingsRepository appSettingsRepository, FileLogger fileLogger)
        {
            _folderDiscoveryService = folderDiscoveryService;
            _databaseDiscoveryService = databaseDiscoveryService;
            _discoveredItemRepository = discoveredItemRepository;
            _appSettingsRepository = appSettingsRepository;
            _fileLogger = fileLogger;
        }

        public void Start()
        {
            Restart();
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        public void Restart()
        {
            Stop();

            TimeSpan? interval = ResolveInterval(_appSettingsRepository.Get("IntelliDiscoveryAutoAnalyzeFrequency"));
            if (interval == null)
            {
                return; // Off — manual only.
            }

            TimeSpan dueTime = ComputeInitialDueTime(interval.Value, _appSettingsRepository.Get("IntelliDiscoveryLastAnalyzedDate"));
            // The callback discards the returned task. Any exception must be caught inside
            // OnTimerTickAsync, or it would go unobserved.
            _timer = new Timer(delegate(object state) { OnTimerTickAsync(); }, null, dueTime, interval.Value);
        }

        private async Task OnTimerTickAsync()
        {
            try
            {
                await RunAsync(isManualTrigger: false, progress: null);
            }
            catch (Exception ex)
            {
                _fileLogger.Log("Intelli Data Discovery background analysis failed and was skipped: " + ex.Message);
            }
        }

        public async Task RunAsync(bool isManualTrigger, IProgress<int> progress)
        {
            // The zero timeout makes an overlapping timer tick or manual run return at once
            // instead of queueing behind the current run.
            if (!await _executionLock.WaitAsync(0))
            {
                return; // another run is already in flight — skip
            }
            try
            {
                // The before-run snapshot is taken inside the lock, so a concurrent run cannot
                // shift the baseline.
                int previousNewCount = GetCurrentNewCount();

                IProgress<int> folderProgress = progress == null ? null
                    : new Progress<int>(delegate(int percent) { progress.Report(PhaseWeightedProgress.ScalePhase1(percent, FolderPhaseWeightPercent)); });
                IProgress<int> databaseProgress = progress == null ? null
                    : new Progress<int>(delegate(int percent) { progress.Report(PhaseWeightedProgress.ScalePhase2(percent, FolderPhaseWeightPercent)); });

                // Folder discovery runs before database discovery. The progress mapping assumes
                // this order.
                await Task.Run(delegate { return _folderDiscoveryService.Analyze(folderProgress); });
                await _databaseDiscoveryService.AnalyzeAsync(databaseProgress);

                int newCount = GetCurrentNewCount();
                NewCountChanged?.Invoke(this, newCount);

                if (!isManualTrigger)
                {
                    // Math.Max clamps the difference at zero, because items can leave New during a
                    // run, for instance if the user dismisses them. This is a net count, so a run
                    // that adds 3 and loses 1 reports 2.
                    int netNew = Math.Max(0, newCount - previousNewCount);
                    if (netNew > 0)
                    {
                        NewItemsFoundInBackground?.Invoke(this, netNew);
                    }
                }
            }
            finally
            {
                _executionLock.Release();
            }
        }

        /// <summary>
        /// Re-reads GetCurrentNewCount and re-raises NewCountChanged — cheap, no scan.
        /// Used right after the caller has itself modified a 'New'-status item,
        /// so listeners reflect reality immediately rather than waiting for the next
        /// discovery pass.
        /// </summary>
        public void RefreshNewCount()
        {
            NewCountChanged?.Invoke(this, GetCurrentNewCount());
        }

        public int GetCurrentNewCount()
        {
            return _discoveredItemRepository.GetAll().Count(delegate(DiscoveredItem i) { return i.Status == "New"; });
        }

        /// <summary>null for "Off" (manual only), otherwise a daily/weekly repeating interval.</summary>
        public static TimeSpan? ResolveInterval(string frequencyValue)
        {
            switch (frequencyValue)
            {
                case "Off":
                    return null;
                case "Weekly":
                    return TimeSpan.FromDays(7);
                default:
                    // Null and unrecognized values, including "Daily", all map to one day. Only
                    // the exact, case-sensitive "Off" disables the schedule.
                    return TimeSpan.FromDays(1); // Daily (also the fallback for any unrecognized stored value)
            }
        }

        /// <summary>
        /// How long from now until the next automatic pass is due: when the last-analyzed stamp
        /// parses and last-analyzed + interval is still in the future, exactly the time remaining;
        /// otherwise (never run, unparsable stamp, or overdue) the short InitialRunGraceDelay.
        /// </summary>
        public static TimeSpan ComputeInitialDueTime(TimeSpan interval, string lastAnalyzedRaw)
        {
            DateTime lastAnalyzed;
            if (DateTime.TryParse(lastAnalyzedRaw, out lastAnalyzed))
            {
                // For example, a one-day interval last analyzed 20 hours ago gives a first run in
                // 4 hours. After that the timer repeats every full interval.
                TimeSpan remaining = interval - (DateTime.Now - lastAnalyzed);
                if (remaining > TimeSpan.Zero)
                {
                    return remaining;
                }
            }
            return InitialRunGraceDelay; // overdue/first-ever run: short grace period, not an immediate hard start
        }

        public void Dispose()
        {
            // Disposing the timer does not wait for a callback already running. That callback can
            // still call Release on the disposed semaphore.
            _timer?.Dispose();
            _executionLock.Dispose();
        }
    }
}
