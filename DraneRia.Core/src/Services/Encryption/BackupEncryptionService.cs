using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.Encryption;

/// <summary>
/// The "AES256-CBC-HMACSHA256" scheme of encrypted backups: a random 64-byte data key (DEK) whose
/// first half is the AES-256 key and second half the HMAC-SHA256 key (encrypt-then-MAC). The DEK is
/// stored only wrapped: with a key derived from the password (PBKDF2-SHA256) and with DPAPI.
/// An encrypted file is the 8-byte header "GENXENC1", the 16-byte IV, the AES-CBC ciphertext and
/// a 32-byte HMAC over everything before it.
/// </summary>
public static class BackupEncryptionService
{
    private static readonly byte[] FileHeader = Encoding.ASCII.GetBytes("GENXENC1");
    private const int DekSize = 64;
    private const int HalfKeySize = 32;
    private const int IvSize = 16;
    private const int TagSize = 32;
    private const int SaltSize = 16;
    /// <summary>
    /// Same count as <see cref="PasswordHasher"/>: the verification hash sits beside the wrapped key,
    /// so a higher count here would not slow down anyone guessing the password.
    /// </summary>
    private const int PasswordKeyIterations = 10000;
    private const int BufferSize = 1024 * 1024;

    public static byte[] GenerateDek() => RandomBytes(DekSize);

    /// <summary>Returns the Base64 salt and the Base64 DEK sealed under a key derived from the password and that salt.</summary>
    public static (string Salt, string Wrapped) WrapDekWithPassword(byte[] dek, string password)
    {
        byte[] salt = RandomBytes(SaltSize);
        byte[] kek = DerivePasswordKey(password, salt);
        try
        {
            return (Convert.ToBase64String(salt), Convert.ToBase64String(Seal(dek, kek)));
        }
        finally
        {
            Array.Clear(kek, 0, kek.Length);
        }
    }

    /// <summary>Returns null when the password, salt or wrapped key don't fit together or aren't valid Base64.</summary>
    public static byte[]? TryUnwrapDekWithPassword(string? wrapped, string password, string salt)
    {
        if (string.IsNullOrEmpty(wrapped) || string.IsNullOrEmpty(salt))
            return null;

        try
        {
            byte[] kek = DerivePasswordKey(password, Convert.FromBase64String(salt));
            try
            {
                return Open(Convert.FromBase64String(wrapped), kek);
            }
            finally
            {
                Array.Clear(kek, 0, kek.Length);
            }
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Returns the Base64 entropy and the Base64 DEK protected by DPAPI for the current user on this machine.</summary>
    public static (string Entropy, string Wrapped) WrapDekWithDpapi(byte[] dek)
    {
        byte[] entropy = RandomBytes(SaltSize);
        byte[] wrapped = ProtectedData.Protect(dek, entropy, DataProtectionScope.CurrentUser);
        return (Convert.ToBase64String(entropy), Convert.ToBase64String(wrapped));
    }

    /// <summary>Returns null when DPAPI on this account and machine can't unprotect the wrapped key.</summary>
    public static byte[]? TryUnwrapDekWithDpapi(string wrapped, string entropy)
    {
        try
        {
            return ProtectedData.Unprotect(Convert.FromBase64String(wrapped), Convert.FromBase64String(entropy), DataProtectionScope.CurrentUser);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>A salted PBKDF2 hash of the password as "salt:hash", so a wrong password can be told apart from damaged key material.</summary>
    public static string ComputePasswordVerificationHash(string password)
    {
        var (hash, salt) = PasswordHasher.HashPassword(password);
        return salt + ":" + hash;
    }

    public static bool VerifyPassword(string password, string? verificationHash)
    {
        string[] parts = (verificationHash ?? string.Empty).Split(':');
        return parts.Length == 2 && PasswordHasher.VerifyPassword(password, parts[1], parts[0]);
    }

    /// <summary>True when the file exists and starts with the encrypted-backup header.</summary>
    public static bool IsEncryptedFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;
            using var stream = File.OpenRead(path);
            var header = new byte[FileHeader.Length];
            return stream.Read(header, 0, header.Length) == header.Length && header.SequenceEqual(FileHeader);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Writes the encrypted form of <paramref name="sourcePath"/> to <paramref name="destinationPath"/>, reporting 0-100.</summary>
    public static Task EncryptFileAsync(string sourcePath, string destinationPath, byte[] dek, IProgress<int>? progress = null) =>
        Task.Run(() =>
        {
            using var aes = CreateAes(dek);
            aes.GenerateIV();
            using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan))
            using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
            {
                output.Write(FileHeader, 0, FileHeader.Length);
                output.Write(aes.IV, 0, aes.IV.Length);
                using var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
                Copy(input, crypto.Write, input.Length, progress, 0, 100);
            }

            // The tag covers header, IV and ciphertext and is appended after them.
            using var file = new FileStream(destinationPath, FileMode.Open, FileAccess.ReadWrite);
            using var hmac = new HMACSHA256(MacKey(dek));
            byte[] tag = hmac.ComputeHash(file);
            file.Write(tag, 0, tag.Length);
        });

    /// <summary>
    /// Checks the file's HMAC before anything is written, then decrypts it to
    /// <paramref name="destinationPath"/>. Throws CryptographicException when the file is not an
    /// encrypted backup, was altered, or the key is not the one it was encrypted with.
    /// </summary>
    public static Task DecryptFileAsync(string sourcePath, string destinationPath, byte[] dek, IProgress<int>? progress = null) =>
        Task.Run(() =>
        {
            using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, FileOptions.SequentialScan);
            long authenticatedLength = input.Length - TagSize;
            var header = new byte[FileHeader.Length + IvSize];
            if (authenticatedLength < header.Length || input.Read(header, 0, header.Length) != header.Length
                || !Slice(header, 0, FileHeader.Length).SequenceEqual(FileHeader))
                throw new CryptographicException("The file is not an encrypted backup.");

            using (var hmac = new HMACSHA256(MacKey(dek)))
            {
                hmac.TransformBlock(header, 0, header.Length, null, 0);
                Copy(input, (buffer, offset, count) => hmac.TransformBlock(buffer, offset, count, null, 0), authenticatedLength - header.Length, progress, 0, 50);
                hmac.TransformFinalBlock(new byte[0], 0, 0);
                var tag = new byte[TagSize];
                if (input.Read(tag, 0, TagSize) != TagSize || !FixedTimeEquals(tag, hmac.Hash))
                    throw new CryptographicException("The backup could not be authenticated: the key is wrong or the file was altered.");
            }

            using var aes = CreateAes(dek);
            aes.IV = Slice(header, FileHeader.Length, IvSize);
            input.Position = header.Length;
            using var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write);
            using var crypto = new CryptoStream(output, aes.CreateDecryptor(), CryptoStreamMode.Write);
            Copy(input, crypto.Write, authenticatedLength - header.Length, progress, 50, 50);
        });

    private static void Copy(Stream input, Action<byte[], int, int> write, long count, IProgress<int>? progress, int startPercent, int spanPercent)
    {
        var buffer = new byte[BufferSize];
        long done = 0;
        int read;
        while (done < count && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count - done))) > 0)
        {
            write(buffer, 0, read);
            done += read;
            progress?.Report(startPercent + (int)(done * spanPercent / count));
        }
    }

    private static Aes CreateAes(byte[] dek)
    {
        var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = Slice(dek, 0, HalfKeySize);
        return aes;
    }

    private static byte[] MacKey(byte[] dek) => Slice(dek, HalfKeySize, HalfKeySize);

    private static byte[] Slice(byte[] bytes, int offset, int count) => bytes.Skip(offset).Take(count).ToArray();

    /// <summary>IV, ciphertext and HMAC of a small in-memory value (the wrapped DEK), under a 64-byte key split like the DEK.</summary>
    private static byte[] Seal(byte[] plaintext, byte[] key)
    {
        using var aes = CreateAes(key);
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        byte[] cipher = encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length);
        byte[] body = aes.IV.Concat(cipher).ToArray();
        using var hmac = new HMACSHA256(MacKey(key));
        return body.Concat(hmac.ComputeHash(body)).ToArray();
    }

    private static byte[]? Open(byte[] sealedValue, byte[] key)
    {
        if (sealedValue.Length < IvSize + TagSize + 16)
            return null;
        int bodyLength = sealedValue.Length - TagSize;
        using var hmac = new HMACSHA256(MacKey(key));
        if (!FixedTimeEquals(hmac.ComputeHash(sealedValue, 0, bodyLength), Slice(sealedValue, bodyLength, TagSize)))
            return null;
        using var aes = CreateAes(key);
        aes.IV = Slice(sealedValue, 0, IvSize);
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(sealedValue, IvSize, bodyLength - IvSize);
    }

    private static byte[] DerivePasswordKey(string password, byte[] salt)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, PasswordKeyIterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(DekSize);
    }

    private static byte[] RandomBytes(int count)
    {
        var bytes = new byte[count];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return bytes;
    }

    /// <summary>Compares every byte, so the time taken does not tell how much matched.</summary>
    private static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        int difference = a.Length ^ b.Length;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            difference |= a[i] ^ b[i];
        return difference == 0;
    }
}
