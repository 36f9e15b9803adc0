/*
 * Declares the users list's reads: counts for a search, and one page per query.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IUsersListService
{
    UsersListCounts GetCounts(string search);
    UsersListPage GetPage(UsersListQuery query);
}
