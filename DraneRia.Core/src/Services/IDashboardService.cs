/*
 * Declares the dashboard's reads: the overall summary, the protected data summary, and one page of
 * jobs for a query.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IDashboardService
{
    DashboardSummary GetSummary();
    ProtectedDataSummary GetProtectedDataSummary();
    DashboardJobListPage GetJobListPage(DashboardJobListQuery query);
}
