using DraneRia.Core.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.Encryption;

/// <summary>
/// The final pass of an encrypted job's run: encrypts the finished zip beside it under the name
/// "&lt;zip name&gt;.genxenc" with the job's DEK, unwrapped through DPAPI because a run is unattended,
/// and removes the plain zip.
/// </summary>
public static class BackupOutputEncryptor
{
    public static async Task<string> EncryptOutputAsync(Job job, string zipPath, IProgress<int>? progress)
    {
        var encryptedPath = zipPath + EncryptedRestoreCoordinator.EncryptedExtension;
        try
        {
            // Without the DPAPI copy of the key (another account or machine), the run fails rather
            // than leaving an unencrypted backup.
            var dek = string.IsNullOrEmpty(job.WrappedDekDpapi) || string.IsNullOrEmpty(job.DpapiEntropy)
                ? null
                : BackupEncryptionService.TryUnwrapDekWithDpapi(job.WrappedDekDpapi!, job.DpapiEntropy!);
            if (dek == null)
            {
                throw new InvalidOperationException(
                    "The job's encryption key can't be unlocked on this machine and account — open the job's Encryption step, re-enter the password and save.");
            }

            try
            {
                await BackupEncryptionService.EncryptFileAsync(zipPath, encryptedPath, dek, progress);
            }
            finally
            {
                Array.Clear(dek, 0, dek.Length);
            }
        }
        finally
        {
            // The plain zip never stays beside (or instead of) the encrypted backup.
            File.Delete(zipPath);
        }

        return encryptedPath;
    }
}
