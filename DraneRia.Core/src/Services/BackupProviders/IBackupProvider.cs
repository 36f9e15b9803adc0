using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders;

/// <summary>One kind of backup run (chosen by Job.JobType); progress is 0..100, or -1 when unknown.</summary>
public interface IBackupProvider
{
    Task<BackupResult> RunAsync(Job job, IProgress<int>? progress = null);
}
