namespace DraneRia.Core.Services.BackupProviders;

/// <summary>What one retention run removed, skipped and warned about.</summary>
public sealed class RetentionCleanupResult
{
    public static readonly RetentionCleanupResult None = new RetentionCleanupResult();

    public int RemovedCount { get; init; }
    public IReadOnlyList<string> RemovedFileNames { get; init; } = Array.Empty<string>();
    public int SkippedCount { get; init; }
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

/// <summary>The outcome of one file deletion attempt under a retention deletion mode.</summary>
public sealed class RetentionFileDeletionResult
{
    private RetentionFileDeletionResult(bool deleted, string? fellBackToPermanentReason, string? skipReason)
    {
        Deleted = deleted;
        FellBackToPermanentReason = fellBackToPermanentReason;
        SkipReason = skipReason;
    }

    public bool Deleted { get; }
    /// <summary>Set when a Recycle Bin request deleted the file permanently, with why.</summary>
    public string? FellBackToPermanentReason { get; }
    /// <summary>Set when the file was left in place, with why.</summary>
    public string? SkipReason { get; }

    public static RetentionFileDeletionResult Removed() => new RetentionFileDeletionResult(true, null, null);

    public static RetentionFileDeletionResult Skipped(string reason) => new RetentionFileDeletionResult(false, null, reason);

    public static RetentionFileDeletionResult RemovedWithPermanentFallback(string reason) => new RetentionFileDeletionResult(true, reason, null);
}
