/*
 * Immutable outcome of a restore: success flag, message, elapsed time, an optional warning marker
 * and an optional detail log path. Warn counts as a success with IsWarning set, so a caller
 * checking only Success treats a warning as a pass.
 */
namespace DraneRia.Core.Services.RestoreProviders;

public sealed class RestoreResult
{
    public required bool Success { get; init; }
    public required string Message { get; init; }
    public TimeSpan Duration { get; init; }
    public bool IsWarning { get; init; }
    public string? DetailLogFilePath { get; init; }

    public static RestoreResult Ok(string message, TimeSpan duration) =>
        new() { Success = true, Message = message, Duration = duration };

    public static RestoreResult Warn(string message, TimeSpan duration) =>
        new() { Success = true, IsWarning = true, Message = message, Duration = duration };

    public static RestoreResult Fail(string message, TimeSpan duration) =>
        new() { Success = false, Message = message, Duration = duration };

    /// <summary>
    /// Returns a copy with the log path set, since init-only properties cannot change after
    /// construction; the other four values carry over unchanged.
    /// </summary>
    public RestoreResult WithDetailLogFilePath(string detailLogFilePath) =>
        new()
        {
            Success = Success,
            Message = Message,
            Duration = Duration,
            IsWarning = IsWarning,
            DetailLogFilePath = detailLogFilePath
        };
}
