using System.Collections.Generic;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public static class UserValidator
{
    public const int MaxUsernameLength = 20;
    public const int MinPasswordLength = 8;
    public const int MaxPasswordLength = 30;
    public const int MaxRoleLength = 50;

    /// <summary>
    /// Checks a user (and the new password entered with it) against every rule the app
    /// enforces, returning one human-readable problem line per failed rule — an empty
    /// result means everything checks out. Pure apart from the single
    /// <see cref="IUserRepository.GetByUsername"/> call used to verify the username is unique; no
    /// UI — the caller reads the two password boxes and passes the raw strings in.
    /// </summary>
    /// <param name="isNewUser">
    /// <c>true</c> for a brand-new user — a blank
    /// <paramref name="newPassword"/> is blocked outright, since there's nothing to fall back to.
    /// <c>false</c> for an edit, where a blank <paramref name="newPassword"/> simply means "keep
    /// the existing password" — the length/confirm rules then apply only when a new password was
    /// actually typed.
    /// </param>
    public static IReadOnlyList<string> Validate(
        User user,
        string newPassword,
        string confirmPassword,
        bool isNewUser,
        IUserRepository userRepository)
    {
        var problems = new List<string>();

        // A null, empty or whitespace-only username fails here and skips the length and uniqueness
        // checks, so only one username problem is ever reported.
        if (string.IsNullOrWhiteSpace(user.Username))
        {
            problems.Add("Username is required.");
        }
        else if (user.Username.Length > MaxUsernameLength)
        {
            problems.Add($"Username must be {MaxUsernameLength} characters or fewer.");
        }
        else
        {
            // The lookup runs only for a username that already passed the length check, so the
            // repository is never queried with an empty or oversized name.
            var existing = userRepository.GetByUsername(user.Username);
            // Matching the user's own record is not a clash, so saving an edit without renaming
            // the user passes.
            if (existing != null && existing.UserId != user.UserId)
            {
                problems.Add($"A user named '{user.Username}' already exists — usernames must be unique.");
            }
        }

        if (string.IsNullOrWhiteSpace(user.FullName))
        {
            problems.Add("Full Name is required.");
        }

        // Role is optional: null or empty passes, and only an over-long value is reported.
        if (!string.IsNullOrEmpty(user.Role) && user.Role.Length > MaxRoleLength)
        {
            problems.Add($"Role must be {MaxRoleLength} characters or fewer.");
        }

        // On an edit, an empty new password means the current one is kept, so the length and
        // confirm rules below are skipped.
        if (isNewUser && string.IsNullOrEmpty(newPassword))
        {
            problems.Add("Password is required.");
        }
        else if (!string.IsNullOrEmpty(newPassword))
        {
            // Both bounds are inclusive, so lengths 8 through 30 pass.
            if (newPassword.Length < MinPasswordLength || newPassword.Length > MaxPasswordLength)
            {
                problems.Add($"Password must be between {MinPasswordLength} and {MaxPasswordLength} characters.");
            }

            // The comparison is ordinal and case-sensitive, and a null confirm value fails against
            // any typed password.
            if (newPassword != confirmPassword)
            {
                problems.Add("Password and Confirm Password must match.");
            }
        }

        // Every failed rule adds one line, so a single call can report several problems.
        return problems;
    }
}
