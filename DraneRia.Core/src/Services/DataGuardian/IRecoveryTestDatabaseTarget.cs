using DraneRia.Core.Models;

namespace DraneRia.Core.Services.DataGuardian;

/// <summary>A database server a recovery test restores a job's backup into, under a throw-away name.</summary>
public interface IRecoveryTestDatabaseTarget
{
    string JobType { get; }
    string TargetKind { get; }
    /// <summary>Null when the job's login may create and drop a database; otherwise why not.</summary>
    Task<string?> CheckCanCreateAndDropAsync(Job job, string plainTextPassword);
    Task<bool> ExistsAsync(Job job, string plainTextPassword, string targetName);
    Task DropAsync(Job job, string plainTextPassword, string targetName);
    /// <summary>A short description of what the restored database holds.</summary>
    Task<string> SanityCheckAsync(Job job, string plainTextPassword, string targetName);
}
