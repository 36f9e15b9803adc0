using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services {
    /// <summary>
    /// Queries jobs by event trigger and runs them via
    /// <see cref="JobSchedulerService"/> — the same execution path used by the
    /// timer and the file-change trigger. Knows nothing about NetworkChange or WMI:
    /// the trigger sources are the only thing that watch the system, and
    /// <see cref="EventTriggerCoordinator"/> is what wires the two together.
    /// Clock-injectable throughout so every behaviour is unit-testable without
    /// sleeping or touching real hardware.
    /// </summary>
    public sealed class EventTriggerService {
        private readonly IJobRepository _jobRepository;
        private readonly JobSchedulerService _jobSchedulerService;
        private readonly Func<bool> _isExecutionAllowed;
        private readonly FileLogger _fileLogger;
        private readonly Func<DateTime> _utcNow;
        private readonly SemaphoreSlim _claimLock = new SemaphoreSlim(1, 1);

        public EventTriggerService(
            IJobRepository jobRepository,
            JobSchedulerService jobSchedulerService,
            Func<bool> isExecutionAllowed,
            FileLogger fileLogger = null,
            Func<DateTime> utcNow = null) {
            _jobRepository = jobRepository;
            _jobSchedulerService = jobSchedulerService;
            _isExecutionAllowed = isExecutionAllowed;
            _fileLogger = fileLogger;
            // Real clock by default; tests pass a fixed one so the gap check is deterministic.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Fires every Active job whose <see cref="Job.TriggerType"/> is
        /// <paramref name="triggerType"/>, at most once per job per event. Never throws
        /// for an individual job's failure — each is logged and the next continues.
        ///
        /// Returns the number of jobs claimed and run — busy jobs and repeat firings
        /// within <see cref="EventTriggerGuard.MinimumGap"/> are not claimed, and a
        /// call blocked by licensing returns 0 without any job row being stamped.
        ///
        /// Safe against overlapping calls: each job's last-fired timestamp is read and
        /// written back inside a single-permit lock, so two calls racing here cannot
        /// both claim the same job. The jobs themselves run outside the lock.
        /// </summary>
        public async Task<int> FireAsync(string triggerType) {
            // Rejects non-event types such as file-watch triggers, which FileChangeTriggerService
            // runs instead.
            if (!TriggerTypes.IsEvent(triggerType)) {
                throw new ArgumentException($"'{triggerType}' is not an event trigger type.", nameof(triggerType));
            }
            // License gate: blocks every trigger while execution is not allowed.
            if (!_isExecutionAllowed()) {
                // Returns before the claim lock, so a blocked call stamps no job and the gap does
                // not start counting.
                _fileLogger?.Log($"Event trigger {triggerType} ignored — execution is blocked (license state).");
                return 0;
            }

            List<Job> claimed;
            await _claimLock.WaitAsync().ConfigureAwait(false);
            try {
                // One timestamp for the whole sweep, so every job claimed together shares the same
                // last-fired value.
                DateTime nowUtc = _utcNow();
                claimed = _jobRepository.GetAll()
                    .Where(j => j.Status == "Active"
                        && j.JobType != "FullSystemImage"
                        && j.TriggerType == triggerType
                        && !_jobSchedulerService.JobProgress.ContainsKey(j.JobId)
                        && EventTriggerGuard.ShouldFire(j.EventTriggerLastFiredUtc, nowUtc))
                    .ToList();
                foreach (Job job in claimed) {
                    // Stamped and saved before the lock is released; a racing call then sees the
                    // new time and filters the job out.
                    job.EventTriggerLastFiredUtc = nowUtc;
                    _jobRepository.Update(job);
                }
            } finally {
                _claimLock.Release();
            }

            // Jobs run one after another, outside the lock, so a long job does not hold up other
            // calls claiming other jobs.
            foreach (Job job in claimed) {
                _fileLogger?.Log($"Event trigger {triggerType}: running job '{job.JobTitle}' (JobId {job.JobId}).");
                try {
                    // A throwing job is logged and the rest still run; the count below still
                    // includes it.
                    await _jobSchedulerService.ExecuteJobAsync(job, false).ConfigureAwait(false);
                } catch (Exception ex) {
                    _fileLogger?.Log($"Event trigger {triggerType}: job '{job.JobTitle}' (JobId {job.JobId}) threw — {ex}");
                }
            }
            // Counts claimed jobs, not successful ones.
            return claimed.Count;
        }
    }
}
