/*
 * Checks users through the repositories on a TestDatabase. A user who passes UserValidator is
 * hashed, stored and given rights, then signs in through AuthService. The signed-in user and the
 * rights repository together build the CurrentUserSession that answers screen and option checks.
 */
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using Xunit;

namespace DraneRia.Tests;

public class UsersTests
{
    [Fact]
    public void AUserAddedWithRightsSignsInToThoseScreensOnly()
    {
        using var db = new TestDatabase();
        var users = new UserRepository(db.Factory);
        var rights = new UserRightsRepository(db.Factory);
        var clerk = new User { Username = "clerk", FullName = "Clerk One", IsActive = true };
        Assert.Empty(UserValidator.Validate(clerk, "password1", "password1", true, users));
        (clerk.PasswordHash, clerk.PasswordSalt) = PasswordHasher.HashPassword("password1");
        users.Add(clerk);
        // As the Access Rights checklist saves it: every catalog pair, ticked or not.
        var ticked = new[] { ("Dashboard", "View"), ("Users", "Edit") };
        // Every screen and option in UserRightsCatalog is saved, with IsGranted true only for the
        // two ticked pairs.
        rights.SaveForUser(clerk.UserId, UserRightsCatalog.ScreenOptions.SelectMany(s => s.Value.Select(o =>
            new UserRight { ScreenName = s.Key, OptionName = o, IsGranted = ticked.Contains((s.Key, o)) })));

        // The ! assumes Authenticate returns a user for the correct password.
        var session = new CurrentUserSession(new AuthService(users).Authenticate("clerk", "password1")!, rights);
        Assert.True(session.CanAccessScreen("Dashboard"));
        Assert.True(session.CanAccessScreen("Users"));
        // Jobs and Settings have no granted option, so their screens stay closed, while Dashboard
        // and Users, each with one, are open.
        Assert.False(session.CanAccessScreen("Jobs"));
        Assert.False(session.CanAccessScreen("Settings"));
        Assert.True(session.HasRight("Users", "Edit"));
        // Holding Edit on Users does not grant that screen's other options.
        Assert.False(session.HasRight("Users", "Add"));
        Assert.False(session.HasRight("Users", "User Rights"));
    }

    [Fact]
    public void AnEmptyUsernameAndPasswordsThatDifferAreRefusedWithTheValidatorsMessages()
    {
        using var db = new TestDatabase();
        var users = new UserRepository(db.Factory);
        var entry = new User { Username = "", FullName = "Nobody", IsActive = true };

        IReadOnlyList<string> problems = UserValidator.Validate(entry, "password1", "password2", true, users);

        // Both problems are reported together and in this order, rather than stopping at the
        // first.
        Assert.Equal(new[] { "Username is required.", "Password and Confirm Password must match." }, problems);
    }
}
