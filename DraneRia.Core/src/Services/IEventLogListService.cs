/*
 * Declares the event log list's reads: one page per query, and per-type counts for the same query.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IEventLogListService
{
    EventLogListPage GetPage(EventLogListQuery query);
    EventLogTypeCounts GetTypeCounts(EventLogListQuery query);
}
