namespace DraneRia.Core.Models;

/// <summary>All is first, so an unset JobsListQuery.Status means every job.</summary>
public enum JobsListStatusFilter
{
    All,
    Active,
    Inactive,
    Attention
}

public enum JobsListSortColumn
{
    JobTitle,
    JobType,
    Source,
    Schedule,
    LastRun,
    NextRun
}

public enum DiscoveryListTab
{
    Folders,
    Databases
}

public enum UsersListStatusFilter
{
    All,
    Active,
    Inactive
}
