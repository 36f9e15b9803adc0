/*
 * Checks a username and password against the stored user record and, on success, records the login
 * time both in the repository and on the returned user object.
 */
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public sealed class AuthService : IAuthService
{
    private readonly IUserRepository _userRepository;

    public AuthService(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public User? Authenticate(string username, string password)
    {
        User? user = _userRepository.GetByUsername(username);

        // An unknown username and an inactive account both return null, so the caller cannot tell
        // them apart from a wrong password.
        if (user is null || !user.IsActive)
        {
            return null;
        }

        if (!PasswordHasher.VerifyPassword(password, user.PasswordHash, user.PasswordSalt))
        {
            return null;
        }

        // One timestamp is taken so the stored login time and the in-memory LastLoginDate are
        // identical.
        DateTime now = DateTime.Now;
        _userRepository.RecordLogin(user.UserId, now);
        user.LastLoginDate = now;

        return user;
    }
}
