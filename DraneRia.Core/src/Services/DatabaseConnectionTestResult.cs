namespace DraneRia.Core.Services;

/// <summary>Outcome of <see cref="DatabaseConnectionTester.TestConnectionAsync"/> — whether the
/// login succeeded, the failure reason if not, and the user database names on this instance.</summary>
public sealed class DatabaseConnectionTestResult
{
    public required bool Success { get; init; }
    public required string Message { get; init; }
    /// <summary>
    /// Defaults to empty so failures and servers with no user databases never expose null.
    /// </summary>
    public IReadOnlyList<string> DatabaseNames { get; init; } = Array.Empty<string>();
}
