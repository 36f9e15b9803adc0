namespace DraneRia.Core.Models;

/// <summary>One page of a list as the list services return it.</summary>
public abstract class ListPage<TRow>
{
    public IReadOnlyList<TRow> Rows { get; set; } = Array.Empty<TRow>();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }

    /// <summary>Ceiling of TotalCount / PageSize; an empty result still has one page.</summary>
    public int TotalPages => TotalCount <= 0 || PageSize <= 0 ? 1 : (TotalCount + PageSize - 1) / PageSize;
}

public sealed class EventLogListPage : ListPage<EventLogEntry>
{
}

public sealed class DiscoveryListPage : ListPage<DiscoveryListRow>
{
}

public sealed class DashboardJobListPage : ListPage<DashboardJobListItem>
{
}

public sealed class UsersListPage : ListPage<UsersListRow>
{
}

public sealed class JobsListPage : ListPage<JobsListRow>
{
}
