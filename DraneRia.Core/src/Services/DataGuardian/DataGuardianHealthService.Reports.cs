/*
 * Adds the report-building step to DataGuardianHealthService, drawing on its run history, recovery
 * test repository and clock.
 */
using DraneRia.Core.Data;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.DataGuardian;

public sealed partial class DataGuardianHealthService
{
    /// <summary>
    /// Gathers one job's scoring inputs — its recent runs, RPO standing, encryption, recovery key
    /// and last completed recovery test — and scores them with <see cref="JobHealthScorer"/>.
    /// </summary>
    private JobHealthReport BuildReport(Job job, DataGuardianSettings settings)
    {
        // Only the latest JobHealthScorer.RecentRunsConsidered runs are counted.
        IReadOnlyList<BackupRunHistory.RunOutcome> runs = _runHistory.GetRecentRuns(job.JobId, JobHealthScorer.RecentRunsConsidered);
        TimeSpan? rpo = settings.EffectiveRpoFor(job);
        // Null when the job has no RPO, so it is not judged; otherwise true when the time since
        // the last success is at most the RPO, e.g. a 24-hour RPO with a last success 30 hours ago
        // gives false.
        bool? rpoWithin = rpo == null ? null : _utcNow() - LastSuccessUtc(job) <= rpo.Value;
        // A frequency of "Off" in settings disables testing for every job, even one with
        // RecoveryTestEnabled.
        bool recoveryTesting = job.RecoveryTestEnabled && settings.RecoveryTestFrequency != "Off";

        // Successes and warnings are matched by EventType text, failures by IsSuccess; the last
        // test result is read only while testing is on, otherwise it stays null.
        var inputs = new JobHealthInputs
        {
            RecentSuccesses = runs.Count(r => r.EventType == "Successful"),
            RecentWarnings = runs.Count(r => r.EventType == "Warning"),
            RecentFailures = runs.Count(r => !r.IsSuccess),
            RpoWithinThreshold = rpoWithin,
            EncryptionEnabled = job.EncryptionEnabled,
            RecoveryKeyExported = job.RecoveryKeyLastExportedDate != null,
            RecoveryTestingEnabled = recoveryTesting,
            LastRecoveryTestResult = recoveryTesting ? _testRepository.GetLatestCompleted(job.JobId)?.Result : null
        };
        return new JobHealthReport(job, JobHealthScorer.Score(inputs), _runHistory.GetLastSuccessfulRun(job.JobId), rpo, rpoWithin);
    }
}
