namespace DraneRia.Core.Services;

/// <summary>The result of one ExecuteJobAsync call, as the UI shows it.</summary>
public sealed class JobExecutionOutcome
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
}
