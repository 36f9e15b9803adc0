namespace DraneRia.Core.Services.BackupProviders;

/// <summary>A backup file in a job's destination that carries no owner token (the legacy naming).</summary>
public sealed class LegacyBackupFileInfo
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastWriteTime { get; set; }
}

public sealed class LegacyCleanupResult
{
    public IReadOnlyList<string> DeletedFileNames { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> Failures { get; set; } = Array.Empty<string>();
}
