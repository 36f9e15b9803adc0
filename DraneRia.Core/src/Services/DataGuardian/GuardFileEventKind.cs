namespace DraneRia.Core.Services.DataGuardian;

/// <summary>
/// The kinds of file event Data Guardian distinguishes.
/// </summary>
public enum GuardFileEventKind
{
    Created,
    Changed,
    Deleted,
    Renamed
}
