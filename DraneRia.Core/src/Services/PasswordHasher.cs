/*
 * Hashes a password with a fresh random salt into Base64 hash and salt strings, and checks a
 * password by deriving again with the stored salt and comparing the bytes. Both paths go through
 * Derive, so they agree only while its settings stay the same.
 */
using System.Security.Cryptography;

namespace DraneRia.Core.Services;

/// <summary>Salted PBKDF2 (HMAC-SHA256) password hashes, stored as Base64 hash and salt.</summary>
public static class PasswordHasher
{
    private const int SaltSize = 16;
    private const int HashSize = 32;
    /// <summary>
    /// The iteration count is not stored with the hash, so changing it, HashSize or the algorithm
    /// makes every saved hash fail verification.
    /// </summary>
    private const int Iterations = 10000;

    public static (string Hash, string Salt) HashPassword(string password)
    {
        byte[] salt = new byte[SaltSize];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(salt);
        return (Convert.ToBase64String(Derive(password, salt)), Convert.ToBase64String(salt));
    }

    public static bool VerifyPassword(string password, string hash, string salt)
    {
        if (password == null || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt))
            return false;

        byte[] expected;
        byte[] saltBytes;
        try
        {
            expected = Convert.FromBase64String(hash);
            saltBytes = Convert.FromBase64String(salt);
        }
        catch (FormatException)
        {
            // Stored values that are not valid Base64 count as a mismatch rather than an error.
            return false;
        }

        byte[] actual = Derive(password, saltBytes);
        // Compares every byte, so the time taken does not tell how much of the hash matched.
        int difference = expected.Length ^ actual.Length;
        for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++)
            difference |= expected[i] ^ actual[i];
        return difference == 0;
    }

    private static byte[] Derive(string password, byte[] salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(HashSize);
    }
}
