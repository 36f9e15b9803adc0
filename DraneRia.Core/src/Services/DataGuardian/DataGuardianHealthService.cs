using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.DataGuardian;

/// <summary>Per-job health and RPO status for Data Guardian.</summary>
public sealed class JobHealthReport
{
    public JobHealthReport(Job job, JobHealthScore health, DateTime? lastSuccessfulBackupLocal,
        TimeSpan? rpoThreshold, bool? rpoWithin)
    {
        Job = job;
        Health = health;
        LastSuccessfulBackupLocal = lastSuccessfulBackupLocal;
        RpoThreshold = rpoThreshold;
        RpoWithin = rpoWithin;
    }

    public Job Job { get; }
    public JobHealthScore Health { get; }
    /// <summary>Local time of the last successful run; <c>null</c> = never.</summary>
    public DateTime? LastSuccessfulBackupLocal { get; }
    public TimeSpan? RpoThreshold { get; }
    /// <summary>True inside the RPO, false beyond it; <c>null</c> when RPO is off for the job.</summary>
    public bool? RpoWithin { get; }

    /// <summary>
    /// Exceeded is shown whenever RpoWithin is not true, including null with a threshold set.
    /// </summary>
    public string RpoStatus => RpoThreshold == null
        ? "RPO off"
        : RpoWithin == true ? $"Within {FormatThreshold(RpoThreshold.Value)}" : $"EXCEEDED ({FormatThreshold(RpoThreshold.Value)})";

    private static string FormatThreshold(TimeSpan threshold) =>
        threshold.TotalHours % 24 == 0 && threshold.TotalHours >= 24
            ? $"{threshold.TotalDays:0} day(s)"
            : $"{threshold.TotalHours:0} h";
}

/// <summary>
/// Runs the RPO check on a background timer and produces the per-job health reports
/// for Data Guardian.
/// </summary>
public sealed partial class DataGuardianHealthService : IDisposable
{
    public readonly static TimeSpan DefaultCheckInterval = TimeSpan.FromMinutes(15);

    private readonly IJobRepository _jobRepository;
    private readonly IAppSettingsRepository _appSettingsRepository;
    private readonly BackupRunHistory _runHistory;
    private readonly IRecoveryTestRepository _testRepository;
    private readonly IDataGuardianAlertRepository _alertRepository;
    private readonly DataGuardianService _dataGuardianService;
    private readonly FileLogger? _fileLogger;
    private readonly Func<DateTime> _utcNow;
    private readonly TimeSpan _checkInterval;
    private System.Threading.Timer? _timer;

    public DataGuardianHealthService(IJobRepository jobRepository, IAppSettingsRepository appSettingsRepository,
        BackupRunHistory runHistory, IRecoveryTestRepository testRepository, IDataGuardianAlertRepository alertRepository,
        DataGuardianService dataGuardianService, FileLogger? fileLogger = null,
        Func<DateTime>? utcNow = null, TimeSpan? checkInterval = null)
    {
        _jobRepository = jobRepository;
        _appSettingsRepository = appSettingsRepository;
        _runHistory = runHistory;
        _testRepository = testRepository;
        _alertRepository = alertRepository;
        _dataGuardianService = dataGuardianService;
        _fileLogger = fileLogger;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _checkInterval = checkInterval ?? DefaultCheckInterval;
    }

    public void Start()
    {
        // The first check runs two minutes after Start. Calling Start again keeps the existing
        // timer.
        _timer ??= new System.Threading.Timer(_ => SafeCheckRpo(),
            null, TimeSpan.FromMinutes(2), _checkInterval);
    }

    /// <summary>
    /// Evaluates RPO for every active job with a threshold and records an alert
    /// (<c>RpoExceeded</c>) for each job beyond it. Deduplicated per breach window:
    /// no new alert while an RpoExceeded alert exists since the job's last successful
    /// run - after a new success the next breach reports again. Returns the ids of jobs
    /// that generated a new alert.
    /// </summary>
    public IReadOnlyList<int> CheckRpo()
    {
        var reported = new List<int>();
        var settings = DataGuardianSettings.Load(_appSettingsRepository.Get);
        if (!settings.Enabled) return reported;

        foreach (var job in _jobRepository.GetAll().Where(j => j.Status == "Active"))
        {
            var rpo = settings.EffectiveRpoFor(job);
            if (rpo == null) continue;   // RPO off for this job

            var lastSuccess = LastSuccessUtc(job);
            // A job that has never succeeded is aged from its creation date.
            var age = _utcNow() - lastSuccess;
            if (age <= rpo.Value) continue;

            // Using the last success as the cutoff makes the dedup reset after each successful
            // run: one alert per breach window.
            if (_alertRepository.ExistsSince(job.JobId, "RpoExceeded", lastSuccess)) continue;

            // The run history is read a second time here, separately from LastSuccessUtc.
            var agoText = _runHistory.GetLastSuccessfulRun(job.JobId) is { } stamp
                ? $"its last successful backup was {stamp:yyyy-MM-dd HH:mm} ({FormatAge(age)} ago)"
                : $"it has had no successful backup since it was created {FormatAge(age)} ago";
            _dataGuardianService.RecordSignal(job.JobId, new DataGuardianSignal("RpoExceeded",
                $"RPO exceeded for '{job.JobTitle}': {agoText}, beyond its {rpo.Value.TotalHours:0}-hour RPO threshold. Data changed since then is not protected.",
                Array.Empty<string>()));
            reported.Add(job.JobId);
        }
        return reported;
    }

    private void SafeCheckRpo()
    {
        // A timer callback must not throw; a failed pass is logged and the next tick tries again.
        try { CheckRpo(); }
        catch (Exception ex)
        {
            _fileLogger?.Log("Data Guardian RPO check failed and was skipped this pass: " + ex.Message);
        }
    }
    private DateTime LastSuccessUtc(Job job)
    {
        var localStamp = _runHistory.GetLastSuccessfulRun(job.JobId);
        // CreatedDate is treated as UTC by relabelling it, without conversion, whereas run-history
        // stamps are local time and are converted.
        if (localStamp == null) return DateTime.SpecifyKind(job.CreatedDate, DateTimeKind.Utc);
        return DateTime.SpecifyKind(localStamp.Value, DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>One report per active job, lowest Health Score first.</summary>
    public IReadOnlyList<JobHealthReport> GetHealthReports()
    {
        var settings = DataGuardianSettings.Load(_appSettingsRepository.Get);
        var reports = new List<JobHealthReport>();
        foreach (var job in _jobRepository.GetAll().Where(j => j.Status == "Active"))
            reports.Add(BuildReport(job, settings));
        return reports
            .OrderBy(r => r.Health.Score)
            .ThenBy(r => r.Job.JobTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string FormatAge(TimeSpan age) =>
        age.TotalDays >= 2 ? $"{age.TotalDays:0} days" : $"{age.TotalHours:0} hours";

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }
}
