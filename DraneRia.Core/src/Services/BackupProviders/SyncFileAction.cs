namespace DraneRia.Core.Services.BackupProviders;

/// <summary>What an incremental sync does with one source file.</summary>
public enum SyncFileAction
{
    Added,
    Updated,
    Unchanged
}
