/*
 * Builds an encrypted Folder job and checks every way the coordinator can unlock its zipped run:
 * password, DPAPI and an exported recovery-key file. EncryptedRun generates one data key, wraps it
 * once with the password (plus salt) and once with DPAPI (plus entropy), and stores a password
 * verification hash. It then saves the job and reads it back, and zips and encrypts a single
 * source file. Other tests refuse another job's keys and a backup with one flipped bit, and drive
 * the decrypt dialog on a UI thread. AssertRestored is the common check: it compares the decrypted
 * zip's entry with Plain and then removes the temporary file.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using DraneRia.Core.Services.Encryption;
using DraneRia.UI.Forms;
using Xunit;

namespace DraneRia.Tests;

public class EncryptionTests
{
    private const string Password = "correct horse battery";
    /// <summary>
    /// "plain payroll row;" is 18 characters, repeated 5000 times, giving 90,000 bytes. The
    /// repeated word lets a test check that it never shows in the encrypted bytes.
    /// </summary>
    private static readonly byte[] Plain = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("plain payroll row;", 5000)));

    /// <summary>An encrypted Folder job saved as the wizard's Encryption step saves it, and one zipped, encrypted run of it.</summary>
    private static (Job Job, string Encrypted) EncryptedRun(TestDatabase db, string title = "Payroll")
    {
        var job = new Job { JobTitle = title, JobType = "Folder", StorageFormat = "CompressedZip", DestinationFolder = db.Directory, EncryptionEnabled = true };
        // A single data key is wrapped two ways, so either the password or DPAPI unlocks the same
        // encrypted file.
        byte[] dek = BackupEncryptionService.GenerateDek();
        (job.EncryptionKeySalt, job.WrappedDekPassword) = BackupEncryptionService.WrapDekWithPassword(dek, Password);
        (job.DpapiEntropy, job.WrappedDekDpapi) = BackupEncryptionService.WrapDekWithDpapi(dek);
        job.EncryptionAlgorithm = "AES256-CBC-HMACSHA256";
        job.EncryptionPasswordHashForVerification = BackupEncryptionService.ComputePasswordVerificationHash(Password);
        var jobs = new JobRepository(db.Factory);
        // The job is read back from the database, so the tests use the encryption fields as
        // stored, not the in-memory object.
        job = jobs.GetById(jobs.Add(job))!;

        string source = Path.Combine(db.Directory, "payroll.csv");
        File.WriteAllBytes(source, Plain);
        // The async zip call is blocked on synchronously. ZipPath is the encrypted file's path,
        // which the first test expects to end in .zip.genxenc.
        var result = BackupZipHelper.ZipAndRemoveOriginalsAsync(job, [source]).GetAwaiter().GetResult();
        return (job, result.ZipPath);
    }

    private static void AssertRestored(string? decryptedZip)
    {
        Assert.NotNull(decryptedZip);
        Assert.EndsWith(".zip", decryptedZip);
        using (var zip = ZipFile.OpenRead(decryptedZip!))
        using (var entry = new MemoryStream())
        {
            zip.GetEntry("payroll.csv")!.Open().CopyTo(entry);
            Assert.Equal(Plain, entry.ToArray());
        }
        // The decrypted zip is a temporary file, and the coordinator removes it here after each
        // successful check.
        EncryptedRestoreCoordinator.CleanupDecryptedTempFile(decryptedZip!);
    }

    [Fact]
    public async Task EncryptedRunDecryptsWithThePasswordTheRecoveryKeyFileAndDpapi()
    {
        using var db = new TestDatabase();
        var (job, encrypted) = EncryptedRun(db);

        Assert.EndsWith(".zip.genxenc", encrypted);
        // Exactly one TeltalixJob-* file may exist in the folder: the encrypted one, with no plain
        // zip left beside it.
        Assert.Equal([encrypted], Directory.GetFiles(db.Directory, "TeltalixJob-*"));
        Assert.True(BackupEncryptionService.IsEncryptedFile(encrypted));
        string raw = Encoding.ASCII.GetString(File.ReadAllBytes(encrypted));
        Assert.DoesNotContain("payroll", raw);

        AssertRestored((await EncryptedRestoreCoordinator.TryDecryptWithPasswordAsync(job, encrypted, Password)).DecryptedFilePath);
        // The DPAPI path returns the decrypted file path directly, or null when it cannot unlock
        // the file.
        AssertRestored(await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(job, encrypted));

        string keyFile = Path.Combine(db.Directory, "Payroll-RecoveryKey.json");
        RecoveryKeyFileService.Export(job, keyFile);
        var recoveryKey = RecoveryKeyFileService.TryImport(keyFile)!;
        AssertRestored((await EncryptedRestoreCoordinator.TryDecryptWithRecoveryKeyFileAsync(recoveryKey, encrypted, Password)).DecryptedFilePath);
        // A wrong password on the key file must be flagged as an incorrect password, not as a
        // generic failure.
        Assert.True((await EncryptedRestoreCoordinator.TryDecryptWithRecoveryKeyFileAsync(recoveryKey, encrypted, "wrong password!")).WasIncorrectPassword);
        // The DPAPI copy in the key file unlocks without a password on the machine that exported it.
        AssertRestored(await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(recoveryKey, encrypted));
    }

    [Fact]
    public async Task TamperedBackupsAndAnotherJobsKeyAreRefused()
    {
        using var db = new TestDatabase();
        var (job, encrypted) = EncryptedRun(db);
        var (otherJob, _) = EncryptedRun(db, "Other");

        // The other job uses the same password but a different data key. The result must be
        // neither a success nor an incorrect password, which tells "wrong key for this file" apart
        // from a mistyped password.
        var foreign = await EncryptedRestoreCoordinator.TryDecryptWithPasswordAsync(otherJob, encrypted, Password);
        Assert.False(foreign.Success || foreign.WasIncorrectPassword);
        Assert.Null(await EncryptedRestoreCoordinator.TryDecryptWithDpapiAsync(otherJob, encrypted));

        byte[] bytes = File.ReadAllBytes(encrypted);
        // This flips the lowest bit of the middle byte, which lands inside the encrypted body.
        bytes[bytes.Length / 2] ^= 1;
        File.WriteAllBytes(encrypted, bytes);
        string target = Path.Combine(db.Directory, "out.zip");
        await Assert.ThrowsAsync<CryptographicException>(() =>
            BackupEncryptionService.DecryptFileAsync(encrypted, target, BackupEncryptionService.TryUnwrapDekWithDpapi(job.WrappedDekDpapi!, job.DpapiEntropy!)!));
        Assert.False(File.Exists(target));
        Assert.False((await EncryptedRestoreCoordinator.TryDecryptWithPasswordAsync(job, encrypted, Password)).Success);
    }

    [Fact]
    public void DecryptBackupDialogRefusesAWrongPasswordAndUnlocksWithTheRightOne()
    {
        // The run waits on its tasks, which must not be posted to the UI thread it would block.
        using var db = new TestDatabase();
        var (job, encrypted) = EncryptedRun(db);
        UiThread.Run(() =>
        {
            using var dialog = new DecryptBackupDialog(job, encrypted);
            dialog.Show();
            // The control list is taken once after Show, and the later checks reuse the same
            // control objects.
            var controls = Descendants(dialog).ToList();
            var passwordBox = controls.OfType<TextBox>().Single(box => box.UseSystemPasswordChar);
            var unlock = controls.OfType<Button>().Single(button => button.Text == "Unlock");

            passwordBox.Text = "wrong password!";
            unlock.PerformClick();
            // The error label is expected right after the click, without pumping messages.
            Assert.Contains(controls.OfType<Label>(), label => label.Text == "Incorrect password.");

            passwordBox.Text = Password;
            unlock.PerformClick();
            // The right password is given up to 30 seconds, with messages pumped through DoEvents,
            // for DecryptedFilePath to be set.
            var deadline = DateTime.Now.AddSeconds(30);
            while (dialog.DecryptedFilePath is null && DateTime.Now < deadline)
                Application.DoEvents();
            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            AssertRestored(dialog.DecryptedFilePath);
        });
    }

    /// <summary>
    /// Walks the control tree depth first, yielding each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
