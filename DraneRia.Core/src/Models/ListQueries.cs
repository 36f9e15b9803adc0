/*
 * Filter and paging parameters the list services take; each query starts on page 1, with 10 rows
 * per page except the dashboard job list, which takes JobListPaging's default.
 */
namespace DraneRia.Core.Models;

/// <summary>Event log filters and paging; null or empty filters leave the list unrestricted.</summary>
public sealed class EventLogListQuery
{
    public int? JobId { get; set; }
    public string? EventType { get; set; }
    public string? OperationType { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 10;
}

public sealed class DiscoveryListQuery
{
    /// <summary>
    /// Defaults to Folders, the enum's first member.
    /// </summary>
    public DiscoveryListTab Tab { get; set; }
    public string? Search { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 10;
}

public sealed class DashboardJobListQuery
{
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = JobListPaging.DefaultPageSize;
    public string? Search { get; set; }
}

public sealed class UsersListQuery
{
    public string? Search { get; set; }
    /// <summary>
    /// Defaults to All, the enum's first member, so an unset filter keeps every user.
    /// </summary>
    public UsersListStatusFilter Status { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 10;
}
