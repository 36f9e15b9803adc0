/*
 * Per-user screen and option rights; IsGranted checks one screen/option pair, and SaveForUser
 * writes a user's set.
 */
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories;

public interface IUserRightsRepository
{
    IReadOnlyList<UserRight> GetForUser(int userId);
    bool IsGranted(int userId, string screenName, string optionName);
    void SaveForUser(int userId, IEnumerable<UserRight> rights);
}
