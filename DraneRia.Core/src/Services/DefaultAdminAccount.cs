using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    /// <summary>
    ///     Detects the one condition in which an administrator's very first login should be
    ///     pointed toward changing the shipped default password — without blocking anyone: use
    ///     <see cref="IsUnconfigured" /> to hint, never to gate an operation.
    /// </summary>
    public static class DefaultAdminAccount
    {
        public const string Username = "admin";

        /// <summary>
        ///     True only when exactly one active account remains, it is the shipped `admin` account,
        ///     and its password still verifies against the empty string through
        ///     <see cref="PasswordHasher" />.
        /// </summary>
        public static bool IsUnconfigured(IReadOnlyCollection<User> allUsers)
        {
            if (allUsers == null) return false;

            // Inactive accounts are ignored, so a deactivated second user does not hide the
            // default account.
            var activeUsers = allUsers.Where(user => user.IsActive).ToList();
            if (activeUsers.Count != 1) return false;

            var onlyUser = activeUsers[0];
            // The username comparison is case-sensitive: "Admin" does not count as the shipped
            // account.
            return string.Equals(onlyUser.Username, Username, StringComparison.Ordinal) && PasswordHasher.VerifyPassword(string.Empty, onlyUser.PasswordHash, onlyUser.PasswordSalt);
        }
    }
}
