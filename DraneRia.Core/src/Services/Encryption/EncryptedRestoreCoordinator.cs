using DraneRia.Core.Models;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.Encryption;

public static class EncryptedRestoreCoordinator
{
    public const string EncryptedExtension = ".genxenc";

    // Builds a temp output path in its own folder under the system temp directory whose name is derived by
    // stripping .genxenc from the encrypted filename (so a decrypted ".sql.json.gz.genxenc" yields ".sql.json.gz").
    public static string BuildTempDecryptedPath(string encryptedSourcePath)
    {
        var fileName = Path.GetFileName(encryptedSourcePath);
        // The suffix check ignores case, so "BACKUP.GENXENC" is stripped too; a name without the
        // suffix is kept unchanged, so the decrypted copy reuses the source name.
        var strippedName = fileName.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase)
            ? fileName.Substring(0, fileName.Length - EncryptedExtension.Length)
            : fileName;

        // A fresh GUID folder per call keeps concurrent restores of the same backup from colliding
        // on the stripped filename, and lets cleanup delete the whole folder without touching
        // anything else.
        var tempDir = Path.Combine(Path.GetTempPath(), $"teltalix_restore_decrypt_{Guid.NewGuid():N}");
        Directory.CreateDirectory(tempDir);
        return Path.Combine(tempDir, strippedName);
    }

    // Silent restore on this machine using the job's DPAPI-wrapped DEK. Returns null if the DPAPI material is
    // missing, the unwrap fails or decryption fails — callers should fall back to the password path.
    public static Task<string?> TryDecryptWithDpapiAsync(
        Job job,
        string encryptedSourcePath,
        IProgress<int>? progress = null)
    {
        return TryDecryptWithDpapiCoreAsync(job.WrappedDekDpapi, job.DpapiEntropy, encryptedSourcePath, progress);
    }

    // Same silent DPAPI-unwrap path, but the wrapped DEK comes from a recovery key file.
    public static Task<string?> TryDecryptWithDpapiAsync(
        RecoveryKeyFileData recoveryKey,
        string encryptedSourcePath,
        IProgress<int>? progress = null)
    {
        return TryDecryptWithDpapiCoreAsync(recoveryKey.WrappedDekDpapi, recoveryKey.DpapiEntropy, encryptedSourcePath, progress);
    }

    private static async Task<string?> TryDecryptWithDpapiCoreAsync(
        string? wrappedDekDpapi,
        string? dpapiEntropy,
        string encryptedSourcePath,
        IProgress<int>? progress)
    {
        // Both the wrapped key and its entropy are needed; if either is null or empty, the method
        // returns null without unwrapping or creating a temp folder.
        if (string.IsNullOrEmpty(wrappedDekDpapi) || string.IsNullOrEmpty(dpapiEntropy))
        {
            return null;
        }

        var dek = BackupEncryptionService.TryUnwrapDekWithDpapi(wrappedDekDpapi, dpapiEntropy);
        if (dek == null)
        {
            return null;
        }

        try
        {
            // The temp folder is created before decryption starts, so a failure below can leave an
            // empty folder behind that nothing removes.
            var tempPath = BuildTempDecryptedPath(encryptedSourcePath);
            await BackupEncryptionService.DecryptFileAsync(encryptedSourcePath, tempPath, dek, progress);
            return tempPath;
        }
        catch (CryptographicException)
        {
            return null;
        }
        finally
        {
            // The unwrapped key is zeroed on every exit, whether decryption returned, threw a
            // CryptographicException or threw anything else.
            Array.Clear(dek, 0, dek.Length);
        }
    }

    // Password restore path: the user provides the password they chose when they set up encryption, and the
    // job's password-wrapped DEK is used to decrypt.
    public static Task<PasswordRestoreResult> TryDecryptWithPasswordAsync(
        Job job,
        string encryptedSourcePath,
        string password,
        IProgress<int>? progress = null)
    {
        return TryDecryptWithPasswordCoreAsync(
            job.EncryptionPasswordHashForVerification,
            job.WrappedDekPassword,
            job.EncryptionKeySalt,
            password,
            encryptedSourcePath,
            progress);
    }

    // Same password flow, but the hash/wrapped-DEK come from a recovery key file instead of a Job.
    public static Task<PasswordRestoreResult> TryDecryptWithRecoveryKeyFileAsync(
        RecoveryKeyFileData recoveryKey,
        string encryptedSourcePath,
        string password,
        IProgress<int>? progress = null)
    {
        return TryDecryptWithPasswordCoreAsync(
            recoveryKey.EncryptionPasswordHashForVerification,
            recoveryKey.WrappedDekPassword,
            recoveryKey.EncryptionKeySalt,
            password,
            encryptedSourcePath,
            progress);
    }

    /// <summary>
    /// Returns one of four outcomes: success, incorrect password, unwrappable key material, or key
    /// material that does not decrypt this backup.
    /// </summary>
    private static async Task<PasswordRestoreResult> TryDecryptWithPasswordCoreAsync(
        string? verificationHash,
        string? wrappedDekPassword,
        string? keySalt,
        string password,
        string encryptedSourcePath,
        IProgress<int>? progress)
    {
        // Checking the password first separates a wrong password, which the user can retry, from
        // key material that unwraps to nothing or to the wrong key.
        if (!BackupEncryptionService.VerifyPassword(password, verificationHash))
        {
            return PasswordRestoreResult.IncorrectPassword();
        }

        // The null-forgiving operator only silences the compiler; a job or recovery file with no
        // salt still reaches the unwrap call, and a failed unwrap is reported as corrupt key
        // material.
        var dek = BackupEncryptionService.TryUnwrapDekWithPassword(wrappedDekPassword, password, keySalt!);
        if (dek == null)
        {
            // Password matched the verification hash above, but the wrapped-DEK material itself can't be unwrapped.
            return PasswordRestoreResult.CorruptKeyMaterial();
        }

        try
        {
            var tempPath = BuildTempDecryptedPath(encryptedSourcePath);
            await BackupEncryptionService.DecryptFileAsync(encryptedSourcePath, tempPath, dek, progress);
            return PasswordRestoreResult.Succeeded(tempPath);
        }
        catch (CryptographicException)
        {
            // Password passed the hash check and the wrapped DEK unwrapped, so the key material doesn't match this backup.
            return PasswordRestoreResult.MismatchedKeyMaterial();
        }
        finally
        {
            Array.Clear(dek, 0, dek.Length);
        }
    }

    /// <summary>
    /// Deletes the whole folder containing the given path, so it must only receive paths returned
    /// by BuildTempDecryptedPath; null or empty input is a no-op.
    /// </summary>
    public static void CleanupDecryptedTempFile(string decryptedPath)
    {
        if (string.IsNullOrEmpty(decryptedPath))
        {
            return;
        }

        try
        {
            var tempDir = Path.GetDirectoryName(decryptedPath);
            if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort cleanup; a leftover temp decrypted file isn't worth failing an otherwise-complete restore over.
        }
    }
}

/// <summary>
/// Exactly one of DecryptedFilePath or FailureReason is set, depending on Success.
/// </summary>
public sealed class PasswordRestoreResult
{
    public required bool Success { get; init; }

    // Only meaningful when Success == false and the failure was the password itself failing VerifyPassword —
    // distinguishes "try again with the right password" from the other failure modes.
    public required bool WasIncorrectPassword { get; init; }

    public string? DecryptedFilePath { get; init; }

    // Human-readable diagnosis for every failure mode.
    public string? FailureReason { get; init; }

    public static PasswordRestoreResult Succeeded(string decryptedFilePath) =>
        new() { Success = true, WasIncorrectPassword = false, DecryptedFilePath = decryptedFilePath };

    public static PasswordRestoreResult IncorrectPassword() =>
        new()
        {
            Success = false,
            WasIncorrectPassword = true,
            FailureReason = "Incorrect password."
        };

    // Password verified against the stored hash, but the stored wrapped-DEK material can't be unwrapped.
    public static PasswordRestoreResult CorruptKeyMaterial() =>
        new()
        {
            Success = false,
            WasIncorrectPassword = false,
            FailureReason = "The password was correct, but the stored encryption key data is corrupt or unreadable."
        };

    // Password verified and the wrapped DEK unwrapped, but decrypting the backup itself failed — the key
    // material doesn't correspond to this backup.
    public static PasswordRestoreResult MismatchedKeyMaterial() =>
        new()
        {
            Success = false,
            WasIncorrectPassword = false,
            FailureReason =
                "Unable to decrypt this backup. Confirm you're using the correct recovery key file and password for this specific backup."
        };
}
