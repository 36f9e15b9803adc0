/*
 * Immutable outcome of one backup run, built through Ok, Warn or Fail. A warning is also a
 * success, so Success alone does not tell the two apart. WithNetworkCredentialFormatHints returns
 * a changed copy and leaves the instance unchanged.
 */
namespace DraneRia.Core.Services.BackupProviders;

public sealed class BackupResult
{
    public required bool Success { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// Only Ok and Warn set this, so it stays null on failures.
    /// </summary>
    public long? SizeBytes { get; init; }

    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Only Warn sets this, and it sets Success to true at the same time.
    /// </summary>
    public bool IsWarning { get; init; }

    public string? ActionRequiredHint { get; init; }

    public IReadOnlyList<string>? OutputFilePaths { get; init; }

    public string? DetailLogFilePath { get; init; }

    public string? SourceNetworkCredentialFormatHint { get; init; }

    public string? DestinationNetworkCredentialFormatHint { get; init; }

    /// <summary>
    /// A null argument keeps the existing hint, so this method can add or replace a hint but never
    /// clear one. OutputFilePaths is copied by reference, so both results share the same list.
    /// </summary>
    public BackupResult WithNetworkCredentialFormatHints(string? sourceHint, string? destinationHint) =>
        new()
        {
            Success = Success,
            Message = Message,
            SizeBytes = SizeBytes,
            Duration = Duration,
            IsWarning = IsWarning,
            ActionRequiredHint = ActionRequiredHint,
            OutputFilePaths = OutputFilePaths,
            DetailLogFilePath = DetailLogFilePath,
            SourceNetworkCredentialFormatHint = sourceHint ?? SourceNetworkCredentialFormatHint,
            DestinationNetworkCredentialFormatHint = destinationHint ?? DestinationNetworkCredentialFormatHint
        };

    public static BackupResult Ok(
        string message,
        long sizeBytes,
        TimeSpan duration,
        IReadOnlyList<string>? outputFilePaths = null,
        string? detailLogFilePath = null
    ) =>
        new()
        {
            Success = true,
            Message = message,
            SizeBytes = sizeBytes,
            Duration = duration,
            OutputFilePaths = outputFilePaths,
            DetailLogFilePath = detailLogFilePath
        };

    public static BackupResult Warn(
        string message,
        long sizeBytes,
        TimeSpan duration,
        string? actionRequiredHint = null,
        IReadOnlyList<string>? outputFilePaths = null,
        string? detailLogFilePath = null
    ) =>
        new()
        {
            Success = true,
            IsWarning = true,
            Message = message,
            SizeBytes = sizeBytes,
            Duration = duration,
            ActionRequiredHint = actionRequiredHint,
            OutputFilePaths = outputFilePaths,
            DetailLogFilePath = detailLogFilePath
        };

    /// <summary>
    /// Fail leaves the size, output paths, log path and hints null, and leaves IsWarning false.
    /// </summary>
    public static BackupResult Fail(string message, TimeSpan duration) =>
        new() { Success = false, Message = message, Duration = duration };
}
