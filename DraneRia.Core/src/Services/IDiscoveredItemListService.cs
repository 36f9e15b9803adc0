/*
 * Declares the discovery list's reads: a summary, tab counts for an optional search, and one page
 * per query.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IDiscoveredItemListService
{
    DiscoverySummary GetSummary();
    DiscoveryListTabCounts GetTabCounts(string? search);
    DiscoveryListPage GetPage(DiscoveryListQuery query);
}
