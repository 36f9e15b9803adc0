using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IAuthService
{
    /// <summary>The signed-in user, or null when the sign-in is refused.</summary>
    User? Authenticate(string username, string password);
}
