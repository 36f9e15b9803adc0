using System;
using System.Collections.Generic;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

/// <summary>Guards for built-in administrator protection.</summary>
public static class UserAdminGuard
{
    public const string BuiltInAdminUsername = "admin";

    /// <summary>
    /// The comparison ignores case, so "Admin" and "ADMIN" are also treated as the built-in
    /// administrator.
    /// </summary>
    public static bool IsBuiltInAdmin(string username)
        => string.Equals(username, BuiltInAdminUsername, StringComparison.OrdinalIgnoreCase);

    public static bool IsBuiltInAdmin(User user)
        => IsBuiltInAdmin(user.Username);

    /// <summary>
    /// Splits a user selection, removing the built-in admin row from the active bulk set and reporting it
    /// separately so callers can give an explicit "skipped" message rather than silently acting on a row the
    /// UI never offered for that action.
    /// </summary>
    public static (IReadOnlyList<User> Editable, bool ExcludedAdmin) PartitionExcludingBuiltInAdmin(IEnumerable<User> selected)
    {
        var editable = new List<User>();
        var excludedAdmin = false;
        // Order is kept for editable users; any number of admin rows are dropped and reported once
        // through the flag.
        foreach (var user in selected)
        {
            if (IsBuiltInAdmin(user))
                excludedAdmin = true;
            else
                editable.Add(user);
        }

        return (editable, excludedAdmin);
    }
}
