using System.Security.Cryptography;
using System.Text;

namespace DraneRia.Core.Services;

/// <summary>
/// Encrypts/decrypts a stored credential using Windows DPAPI, scoped to the current user — so only
/// the same Windows account that created it (on this machine) can recover it.
/// </summary>
public static class CredentialProtector
{
    /// <summary>Protects the given plain text for this user on this machine, returning a Base64 string
    /// safe to store in the database.</summary>
    public static string Protect(string plainText)
    {
        // UTF-8 here must match the decoding in Unprotect, or non-ASCII passwords come back
        // garbled.
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        // No extra entropy is used, so any process running as the same Windows user can decrypt
        // the value.
        byte[] protectedBytes = ProtectedData.Protect(plainBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>Reverses <see cref="Protect"/>. Throws if the value was protected under a different
    /// Windows account (and can't be recovered).</summary>
    public static string Unprotect(string cipherTextBase64)
    {
        // Throws FormatException if the stored text is not valid Base64, before DPAPI is reached.
        byte[] protectedBytes = Convert.FromBase64String(cipherTextBase64);
        // Throws CryptographicException when run under another Windows account or on another
        // machine.
        byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
