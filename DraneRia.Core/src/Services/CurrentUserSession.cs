using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

/// <summary>
/// Holds the logged-in user and their granted rights for the life of the session. An account named
/// "admin" (case-insensitive) is treated as an administrator and is granted every right without
/// needing a matching row in UserRights.
/// </summary>
public sealed class CurrentUserSession
{
    private readonly HashSet<(string Screen, string Option)> _grantedRights;

    public User User { get; }
    public bool IsAdmin { get; }

    public CurrentUserSession(User user, IUserRightsRepository userRightsRepository)
    {
        User = user;
        // Admin status depends only on the username; any account called "admin" in any casing gets
        // every right.
        IsAdmin = string.Equals(user.Username, "admin", StringComparison.OrdinalIgnoreCase);

        // Rights are loaded once at construction, so later changes in the database take effect
        // only in a new session.
        _grantedRights = userRightsRepository.GetForUser(user.UserId)
            .Where(r => r.IsGranted)
            .Select(r => (r.ScreenName, r.OptionName))
            .ToHashSet();
    }

    /// <summary>
    /// Screen and option names are matched case-sensitively through the tuple's default equality.
    /// </summary>
    public bool HasRight(string screen, string option) => IsAdmin || _grantedRights.Contains((screen, option));

    /// <summary>
    /// A screen missing from UserRightsCatalog is refused for non-admins even if a matching granted
    /// row exists.
    /// </summary>
    public bool CanAccessScreen(string screen) =>
        IsAdmin || (UserRightsCatalog.ScreenOptions.TryGetValue(screen, out string[]? options) && options.Any(option => HasRight(screen, option)));
}
