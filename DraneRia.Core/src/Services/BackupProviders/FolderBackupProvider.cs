/*
 * Runs one folder backup job and returns a BackupResult that describes success, a warning with
 * skipped files, or failure. RunAsync first sends FTP destinations to their own path, then
 * connects network folders (an explicit connection, or a domain impersonation session) and picks
 * one of three storage routes: a zip archive that may be encrypted, a sync run, or a plain copy of
 * the same structure. The zip route and the FTP route both build the archive through
 * WriteZipArchiveAsync, and the FTP route stages it in a temporary folder before uploading.
 * Connections, sessions and staging folders are released in finally blocks. Exceptions are turned
 * into failed results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders.Ftp;
using DraneRia.Core.Services.Encryption;

namespace DraneRia.Core.Services.BackupProviders
{
    /// <summary>
    /// The only instance state is the logger and the sync service built from it, so one provider
    /// can run jobs one after another without carrying data from one run into the next.
    /// </summary>
    public sealed class FolderBackupProvider : IBackupProvider
    {
        private readonly FileLogger _fileLogger;
        /// <summary>
        /// Built once in the constructor with the same logger and used only when a job has sync
        /// mode on.
        /// </summary>
        private readonly FolderSyncService _syncService;
        /// <summary>
        /// Attached as the action hint to every result that carries skipped files, whatever the
        /// reason each file was skipped.
        /// </summary>
        private const string LongPathActionRequiredHint =
            "File path exceeds Windows' maximum length and was skipped — consider shortening folder names or the destination path.";
        /// <summary>
        /// With encryption on, zipping fills 0 to 70 percent of the reported progress and
        /// encryption fills the rest.
        /// </summary>
        private const int ZipPhaseWeightPercentWhenEncrypted = 70;
        /// <summary>
        /// The FTP route has three phases when encrypted: zipping takes the first 35 percent and
        /// encryption the next 15. PhaseWeightedProgress places the upload after those two.
        /// </summary>
        private const int FtpZipPhaseWeightPercentWhenEncrypted = 35;
        private const int FtpEncryptPhaseWeightPercentWhenEncrypted = 15;

        public FolderBackupProvider(FileLogger fileLogger)
        {
            _fileLogger = fileLogger;
            _syncService = new FolderSyncService(fileLogger);
        }

        /// <summary>
        /// Checks the configuration, sets up access to network folders, runs the chosen storage
        /// route and adds the credential format hints used by impersonation. Setup or copy failures
        /// come back as a failed result through the catch block, not as exceptions.
        /// </summary>
        public async Task<BackupResult> RunAsync(Job job, IProgress<int>? progress = null)
        {
            var stopwatch = Stopwatch.StartNew();

            // FTP destinations have their own validation, staging and cleanup, so they return here
            // and never reach the destination folder checks below.
            if (job.DestinationLocationType == "FTP")
            {
                return await RunFtpBackupAsync(job, stopwatch, progress);
            }

            // These flags record what was actually connected, so the finally block disconnects
            // only those paths, including after an early return.
            var sourceConnected = false;
            var destinationConnected = false;
            NetworkFolderImpersonationSession? impersonationSession = null;
            string? sourceCredentialFormatHint = null;
            string? destinationCredentialFormatHint = null;

            try
            {
                if (string.IsNullOrWhiteSpace(job.SourceFolder))
                {
                    return BackupResult.Fail("Source folder is not configured.", stopwatch.Elapsed);
                }
                if (string.IsNullOrWhiteSpace(job.DestinationFolder))
                {
                    return BackupResult.Fail("Destination folder is not configured.", stopwatch.Elapsed);
                }

                // A network folder set to use the current Windows account needs no connection step
                // and is handled like a local path from here on.
                var sourceIsNetwork = job.SourceLocationType == "NetworkFolder" && !job.SourceNetworkUseCurrentCredentials;
                var destinationIsNetwork = job.DestinationLocationType == "NetworkFolder" && !job.DestinationNetworkUseCurrentCredentials;
                // The domain join check runs only when at least one side needs credentials. On a
                // domain-joined machine the credentials are applied by impersonation instead of a
                // per-path connection.
                var domainJoined = (sourceIsNetwork || destinationIsNetwork) && DomainJoinDetector.IsLocalMachineDomainJoined(_fileLogger);
                var sourceUsesImpersonation = sourceIsNetwork && domainJoined;
                var destinationUsesImpersonation = destinationIsNetwork && domainJoined;

                // Only one impersonation session is opened. When both sides would impersonate,
                // their accounts must match: the username is compared ignoring case and the
                // decrypted password exactly. Two passwords that both fail to decrypt compare
                // equal as null.
                if (sourceUsesImpersonation && destinationUsesImpersonation)
                {
                    var sourcePassword = DecryptNetworkPasswordOrNull(job.SourceNetworkPasswordEncrypted);
                    var destinationPassword = DecryptNetworkPasswordOrNull(job.DestinationNetworkPasswordEncrypted);
                    if (!string.Equals(job.SourceNetworkUsername, job.DestinationNetworkUsername, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(sourcePassword, destinationPassword, StringComparison.Ordinal))
                    {
                        return BackupResult.Fail(
                            "Source and Destination are both domain Network Folders configured with DIFFERENT credentials — " +
                            "a single backup run can only use one impersonated identity at a time. Use the same account for both, " +
                            "or set one side to a Local Folder or \"Use current Windows account\".",
                            stopwatch.Elapsed);
                    }
                }

                // On a machine that is not domain joined, the credentials are applied to the path
                // through an explicit connection, and it is released in the finally block.
                if (sourceIsNetwork && !sourceUsesImpersonation)
                {
                    await ConnectNetworkFolderAsync(job.SourceFolder, job.SourceNetworkUsername, job.SourceNetworkPasswordEncrypted);
                    sourceConnected = true;
                }

                if (destinationIsNetwork && !destinationUsesImpersonation)
                {
                    await ConnectNetworkFolderAsync(job.DestinationFolder, job.DestinationNetworkUsername, job.DestinationNetworkPasswordEncrypted);
                    destinationConnected = true;
                }

                // The session uses the source account when the source impersonates and the
                // destination account otherwise. The check above ensures the accounts match when
                // both sides impersonate.
                if (sourceUsesImpersonation || destinationUsesImpersonation)
                {
                    impersonationSession = await ConnectImpersonatedAsync(
                        sourceUsesImpersonation ? job.SourceNetworkUsername : job.DestinationNetworkUsername,
                        sourceUsesImpersonation ? job.SourceNetworkPasswordEncrypted : job.DestinationNetworkPasswordEncrypted,
                        sourceUsesImpersonation ? job.SourceNetworkCredentialFormatHint : job.DestinationNetworkCredentialFormatHint);
                    // Each impersonating side reports the format that worked, so when both sides
                    // impersonate they get the same hint.
                    if (sourceUsesImpersonation)
                    {
                        sourceCredentialFormatHint = impersonationSession.UsedFormat;
                    }
                    if (destinationUsesImpersonation)
                    {
                        destinationCredentialFormatHint = impersonationSession.UsedFormat;
                    }
                }

                // The check runs only after connecting or impersonating, because a share may not
                // be visible before its credentials are applied.
                if (!Directory.Exists(job.SourceFolder))
                {
                    return BackupResult.Fail($"Source folder '{job.SourceFolder}' does not exist.", stopwatch.Elapsed);
                }

                // CreateDirectory does nothing when the folder already exists, and it creates
                // missing parent folders.
                Directory.CreateDirectory(job.DestinationFolder);

                // This uses the location type alone, so a network folder on the current Windows
                // account still takes the retrying copy path.
                var isNetworkCopy = job.SourceLocationType == "NetworkFolder" || job.DestinationLocationType == "NetworkFolder";

                BackupResult result;
                // The compressed zip format takes priority, so a zip job ignores SyncModeEnabled.
                // The plain structure copy runs only when neither applies.
                if (job.StorageFormat == "CompressedZip")
                {
                    result = await RunZipBackupAsync(job, stopwatch, progress);
                }
                else if (job.SyncModeEnabled)
                {
                    result = await RunSyncBackupAsync(job, progress);
                }
                else
                {
                    result = await RunSameStructureBackupAsync(job, stopwatch, progress, isNetworkCopy);
                }

                return result.WithNetworkCredentialFormatHints(sourceCredentialFormatHint, destinationCredentialFormatHint);
            }
            catch (System.Exception ex)
            {
                stopwatch.Stop();
                return BackupResult.Fail($"Backup failed: {ex.Message}", stopwatch.Elapsed);
            }
            finally
            {
                if (sourceConnected)
                {
                    NetworkFolderConnectionService.Disconnect(job.SourceFolder);
                }
                if (destinationConnected)
                {
                    NetworkFolderConnectionService.Disconnect(job.DestinationFolder);
                }
                // The session is disposed last, after any explicit disconnects. The null check
                // covers runs that never impersonated.
                impersonationSession?.Dispose();
            }
        }

        /// <summary>
        /// Retries the impersonation attempt through RetryHelper and throws IOException when every
        /// attempt fails. A missing username is passed as an empty string, and a missing or
        /// unreadable password as null.
        /// </summary>
        private static async Task<NetworkFolderImpersonationSession> ConnectImpersonatedAsync(
            string? username,
            string? passwordEncrypted,
            string? preferredFormatHint)
        {
            var plainTextPassword = DecryptNetworkPasswordOrNull(passwordEncrypted);

            var (outcomeSuccess, session, failureMessage) = await RetryHelper.RunAsync(() =>
            {
                return NetworkFolderImpersonationService.Connect(
                    username ?? string.Empty,
                    plainTextPassword,
                    preferredFormatHint);
            });

            if (!outcomeSuccess)
            {
                throw new IOException($"Could not connect to network folder as '{username}': {failureMessage}");
            }

            return session!;
        }

        /// <summary>
        /// Connects a UNC path with stored credentials, retrying through RetryHelper. It throws
        /// IOException with the last failure message so that RunAsync reports it as a failed
        /// backup.
        /// </summary>
        private static async Task ConnectNetworkFolderAsync(string uncPath, string? username, string? passwordEncrypted)
        {
            var plainTextPassword = DecryptNetworkPasswordOrNull(passwordEncrypted);

            var (success, failureMessage) = await RetryHelper.RunAsync(() =>
                NetworkFolderConnectionService.Connect(uncPath, username, plainTextPassword));
            if (!success)
            {
                throw new IOException($"Could not connect to network folder '{uncPath}': {failureMessage}");
            }
        }

        /// <summary>
        /// Returns the decrypted stored credential, or <c>null</c> when there is no stored credential or
        /// the stored credential cannot be decrypted on this account/machine.
        /// </summary>
        private static string? DecryptNetworkPasswordOrNull(string? encrypted)
        {
            // An empty or missing value returns null without trying to decrypt, so a side with no
            // stored password connects with a null password.
            if (string.IsNullOrEmpty(encrypted))
            {
                return null;
            }

            // Only format and cryptography errors are turned into null. Any other exception from
            // Unprotect reaches the caller.
            try
            {
                return CredentialProtector.Unprotect(encrypted!);
            }
            catch (System.FormatException) { }
            catch (CryptographicException) { }

            return null;
        }

        /// <summary>
        /// Writes the archive straight into the destination folder, checks it and optionally
        /// encrypts it. The final file path is reported as the single output file.
        /// </summary>
        private static async Task<BackupResult> RunZipBackupAsync(Job job, Stopwatch stopwatch, IProgress<int>? progress)
        {
            // Without encryption, the zip phase reports straight to the caller's progress. With
            // encryption, its 0 to 100 is mapped into the first 70 percent.
            var zipProgress = job.EncryptionEnabled
                ? new Progress<int>(p => progress?.Report(PhaseWeightedProgress.ScalePhase1(p, ZipPhaseWeightPercentWhenEncrypted)))
                : progress;

            var (zipPath, skippedFiles) = await WriteZipArchiveAsync(job, job.DestinationFolder, zipProgress);

            // This check catches a zip that was never written or holds no entries, for example when
            // the source is empty or every file was skipped. Either case fails before any
            // encryption is attempted.
            if (!File.Exists(zipPath) || new FileInfo(zipPath).Length == 0 || ZipHasNoEntries(zipPath))
            {
                stopwatch.Stop();
                return BackupResult.Fail($"Zip file '{zipPath}' was not created or is empty.", stopwatch.Elapsed);
            }

            // When encryption is on, the path becomes the file returned by the encryptor, so the
            // size and the message describe the encrypted output rather than the zip.
            var outputPath = zipPath;
            if (job.EncryptionEnabled)
            {
                var encryptionProgress = new Progress<int>(p =>
                    progress?.Report(
                        PhaseWeightedProgress.ScalePhase2(p, ZipPhaseWeightPercentWhenEncrypted)));
                outputPath = await BackupOutputEncryptor.EncryptOutputAsync(job, zipPath, encryptionProgress);
            }

            stopwatch.Stop();

            // This second check covers the encrypted output, because the zip check above says
            // nothing about what the encryptor produced.
            if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            {
                return BackupResult.Fail($"Output file '{outputPath}' was not created or is empty.", stopwatch.Elapsed);
            }

            var sizeBytes = new FileInfo(outputPath).Length;
            return BuildResultWithSkippedFiles(
                $"Backup completed successfully, {DisplayFormatting.FormatSize(sizeBytes)} transferred to {outputPath}",
                sizeBytes,
                stopwatch.Elapsed,
                skippedFiles,
                [outputPath]);
        }

        /// <summary>
        /// Opens the archive read-only to count its entries. The using declaration closes the file
        /// before the result is used.
        /// </summary>
        private static bool ZipHasNoEntries(string zipPath)
        {
            using var archive = ZipFile.OpenRead(zipPath);
            return archive.Entries.Count == 0;
        }

        /// <summary>
        /// Builds the archive from every file under the source folder and returns its path with the
        /// list of files it could not add. Files that fail with I/O or access errors are listed and
        /// skipped, and the rest are still compressed.
        /// </summary>
        private static async Task<(string ZipPath, List<string> SkippedFiles)> WriteZipArchiveAsync(
            Job job,
            string zipDestinationDirectory,
            IProgress<int>? progress)
        {
            var archiveName = BackupZipHelper.BuildZipFileName(job);
            var zipPath = Path.Combine(zipDestinationDirectory, archiveName);
            // ZipArchiveMode.Create needs a new file, so an archive of the same name left by an
            // earlier run is removed first.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }

            var skippedFiles = new List<string>();
            // Enumeration and compression are synchronous calls, so they run on the thread pool,
            // and skippedFiles is filled there before the await returns.
            await Task.Run(() =>
            {
                // The full list is built first so that the total size is known before compressing.
                // An error while enumerating folders is not caught here and ends in the caller's
                // catch block.
                var filesToCompress = Directory.EnumerateFiles(job.SourceFolder, "*", SearchOption.AllDirectories).ToList();
                // Files whose size cannot be read count as 0, so the progress total may be lower
                // than the bytes actually compressed.
                var totalSourceBytes = filesToCompress.Sum(path =>
                {
                    try
                    {
                        return new FileInfo(path).Length;
                    }
                    catch (IOException)
                    {
                        return 0L;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return 0L;
                    }
                });
                long bytesWrittenSoFar = 0;

                // The archive is disposed when the lambda ends, which completes the file before
                // the caller checks its size and entries.
                using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                foreach (var file in filesToCompress)
                {
                    // Entry names are relative to the source with forward slashes. For example,
                    // source C:\Data and file C:\Data\sub\a.txt give "sub/a.txt".
                    var relative = GetRelativePath(job.SourceFolder, file).Replace(Path.DirectorySeparatorChar, '/');
                    try
                    {
                        // The byte counter is passed by reference, so each added file advances the
                        // shared total that progress is reported against.
                        BackupZipHelper.AddFileToArchive(archive, file, relative, ref bytesWrittenSoFar, totalSourceBytes, progress);
                    }
                    catch (IOException ex)
                    {
                        skippedFiles.Add(DirectoryCopyHelper.DescribeSkippedFile(file, ex));
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        skippedFiles.Add(DirectoryCopyHelper.DescribeSkippedFile(file, ex));
                    }
                }
            });

            return (zipPath, skippedFiles);
        }

        /// <summary>
        /// Zips the source into a unique temporary folder, optionally encrypts the archive, uploads
        /// it and removes the staging folder. It connects or impersonates only for the source,
        /// since the destination is a remote host.
        /// </summary>
        private async Task<BackupResult> RunFtpBackupAsync(Job job, Stopwatch stopwatch, IProgress<int>? progress)
        {
            var sourceConnected = false;
            NetworkFolderImpersonationSession? impersonationSession = null;
            string? sourceCredentialFormatHint = null;
            try
            {
                if (string.IsNullOrWhiteSpace(job.SourceFolder))
                {
                    return BackupResult.Fail("Source folder is not configured.", stopwatch.Elapsed);
                }
                if (string.IsNullOrWhiteSpace(job.FtpHost) || string.IsNullOrWhiteSpace(job.FtpProtocol))
                {
                    return BackupResult.Fail("FTP destination is not fully configured (Host/Protocol missing).", stopwatch.Elapsed);
                }

                var sourceIsNetwork = job.SourceLocationType == "NetworkFolder" && !job.SourceNetworkUseCurrentCredentials;
                // The domain join check runs only when the source needs credentials. There is no
                // second side to reconcile here.
                var sourceUsesImpersonation = sourceIsNetwork && DomainJoinDetector.IsLocalMachineDomainJoined(_fileLogger);
                if (sourceIsNetwork && !sourceUsesImpersonation)
                {
                    await ConnectNetworkFolderAsync(job.SourceFolder, job.SourceNetworkUsername, job.SourceNetworkPasswordEncrypted);
                    sourceConnected = true;
                }

                if (sourceUsesImpersonation)
                {
                    impersonationSession = await ConnectImpersonatedAsync(
                        job.SourceNetworkUsername,
                        job.SourceNetworkPasswordEncrypted,
                        job.SourceNetworkCredentialFormatHint);
                    sourceCredentialFormatHint = impersonationSession.UsedFormat;
                }

                if (!Directory.Exists(job.SourceFolder))
                {
                    return BackupResult.Fail($"Source folder '{job.SourceFolder}' does not exist.", stopwatch.Elapsed);
                }

                // A new GUID in "N" format (32 hex digits) gives each run its own staging folder,
                // so runs cannot overwrite each other's archives.
                var stagingDirectory = Path.Combine(Path.GetTempPath(), $"teltalix_ftp_staging_{Guid.NewGuid():N}");
                Directory.CreateDirectory(stagingDirectory);

                try
                {
                    // Without encryption, both the zip and upload phases are mapped through
                    // BackupZipHelper's scaling helpers. With encryption, the three-phase weights
                    // above are used.
                    var zipProgress = job.EncryptionEnabled
                        ? new Progress<int>(p => progress?.Report(PhaseWeightedProgress.ScalePhase1(p, FtpZipPhaseWeightPercentWhenEncrypted)))
                        : new Progress<int>(p => progress?.Report(BackupZipHelper.ScaleDumpOrExportPhaseProgress(p)));

                    var (zipPath, skippedFiles) = await WriteZipArchiveAsync(job, stagingDirectory, zipProgress);

                    if (!File.Exists(zipPath) || new FileInfo(zipPath).Length == 0 || ZipHasNoEntries(zipPath))
                    {
                        return BackupResult.Fail($"Zip file '{zipPath}' was not created or is empty.", stopwatch.Elapsed);
                    }

                    var uploadSourcePath = zipPath;
                    if (job.EncryptionEnabled)
                    {
                        var encryptionProgress = new Progress<int>(p =>
                            progress?.Report(
                                PhaseWeightedProgress.ScaleThreePhase2(
                                    p,
                                    FtpZipPhaseWeightPercentWhenEncrypted,
                                    FtpEncryptPhaseWeightPercentWhenEncrypted)));
                        uploadSourcePath = await BackupOutputEncryptor.EncryptOutputAsync(job, zipPath, encryptionProgress);
                    }

                    // The size is read from the file that is actually uploaded, so with encryption
                    // on it is the encrypted size.
                    var sizeBytes = new FileInfo(uploadSourcePath).Length;

                    var uploadProgress = job.EncryptionEnabled
                        ? new Progress<int>(p => progress?.Report(
                            PhaseWeightedProgress.ScaleThreePhase3(
                                p,
                                FtpZipPhaseWeightPercentWhenEncrypted,
                                FtpEncryptPhaseWeightPercentWhenEncrypted)))
                        : new Progress<int>(p => progress?.Report(BackupZipHelper.ScaleZipPhaseProgress(p)));

                    // The uploader is chosen by the protocol string, and the whole upload is
                    // retried through RetryHelper before a failure is reported.
                    var uploadProvider = FtpUploadProviderFactory.Create(job.FtpProtocol);
                    var (uploadOutcomeSuccess, uploadFailureMessage) = await RetryHelper.RunAsync(() =>
                        uploadProvider.Upload(uploadSourcePath, job, uploadProgress));

                    // The stopwatch stops after the upload, so the reported duration includes
                    // transfer time.
                    stopwatch.Stop();

                    if (!uploadOutcomeSuccess)
                    {
                        return BackupResult.Fail($"FTP upload failed: {uploadFailureMessage}", stopwatch.Elapsed);
                    }

                    var transferLocation = $"{job.FtpProtocol}://{job.FtpHost}{(string.IsNullOrWhiteSpace(job.FtpRemotePath) ? string.Empty : "/" + job.FtpRemotePath.Trim('/'))}/{Path.GetFileName(uploadSourcePath)}";

                    // No output paths are passed, because the only local copy is in the staging
                    // folder, which is deleted below.
                    return BuildResultWithSkippedFiles(
                        $"Backup completed successfully, {DisplayFormatting.FormatSize(sizeBytes)} transferred to {transferLocation}",
                        sizeBytes,
                        stopwatch.Elapsed,
                        skippedFiles).WithNetworkCredentialFormatHints(sourceCredentialFormatHint, null);
                }
                finally
                {
                    // Cleanup runs on every exit once the staging folder exists, including the
                    // early empty-zip return. It is retried, and its outcome does not change the
                    // result.
                    await RetryHelper.RunAsync(() =>
                    {
                        if (Directory.Exists(stagingDirectory))
                        {
                            Directory.Delete(stagingDirectory, recursive: true);
                        }
                    });
                }
            }
            catch (System.Exception ex)
            {
                stopwatch.Stop();
                return BackupResult.Fail($"Backup failed: {ex.Message}", stopwatch.Elapsed);
            }
            finally
            {
                if (sourceConnected)
                {
                    NetworkFolderConnectionService.Disconnect(job.SourceFolder);
                }
                impersonationSession?.Dispose();
            }
        }

        /// <summary>
        /// Passes the job's retention settings to the sync service, which does its own copying and
        /// progress reporting and returns the result unchanged.
        /// </summary>
        private async Task<BackupResult> RunSyncBackupAsync(Job job, IProgress<int>? progress)
        {
            return await _syncService.RunAsync(
                job,
                progress,
                job.RetentionDays,
                job.RetentionDeletionMode,
                null);
        }

        /// <summary>
        /// Copies the source tree into the destination and fails when no bytes were transferred. A
        /// source that holds only empty files therefore reports failure.
        /// </summary>
        private static async Task<BackupResult> RunSameStructureBackupAsync(Job job, Stopwatch stopwatch, IProgress<int>? progress, bool isNetworkCopy)
        {
            var skippedFiles = new List<string>();
            long transferredBytes;
            // Copies that involve a network folder use the retrying async helper, with a shared
            // progress state. Local copies run the synchronous recursive copy on the thread pool,
            // with a counter passed by reference.
            if (isNetworkCopy)
            {
                var totalBytes = await Task.Run(() => DirectoryCopyHelper.GetDirectorySizeBytes(job.SourceFolder));
                var progressState = new DirectoryCopyHelper.CopyProgressState();
                transferredBytes = await DirectoryCopyHelper.CopyDirectoryRecursiveWithRetryAsync(
                    job.SourceFolder,
                    job.DestinationFolder,
                    totalBytes,
                    progress,
                    progressState,
                    skippedFiles);
            }
            else
            {
                transferredBytes = await Task.Run(() =>
                {
                    var total = DirectoryCopyHelper.GetDirectorySizeBytes(job.SourceFolder);
                    long accumulated = 0;
                    return DirectoryCopyHelper.CopyDirectoryRecursive(
                        job.SourceFolder,
                        job.DestinationFolder,
                        total,
                        progress,
                        ref accumulated,
                        skippedFiles);
                });
            }

            stopwatch.Stop();

            // A missing destination or zero copied bytes counts as failure. Any skipped files are
            // added to the message so the cause is visible.
            if (!Directory.Exists(job.DestinationFolder) || transferredBytes == 0)
            {
                var skippedSummary = skippedFiles.Count > 0
                    ? $" All {skippedFiles.Count} source file(s) were skipped: {string.Join("; ", skippedFiles)}"
                    : string.Empty;
                return BackupResult.Fail($"Destination folder '{job.DestinationFolder}' is empty after copy.{skippedSummary}", stopwatch.Elapsed);
            }

            return BuildResultWithSkippedFiles(
                $"Backup completed successfully, {DisplayFormatting.FormatSize(transferredBytes)} transferred to {job.DestinationFolder}",
                transferredBytes,
                stopwatch.Elapsed,
                skippedFiles);
        }

        /// <summary>
        /// Returns Ok when nothing was skipped. Otherwise it returns Warn, with the count, the
        /// skipped descriptions joined by "; " and the long-path hint, while keeping the size and
        /// output paths.
        /// </summary>
        private static BackupResult BuildResultWithSkippedFiles(
            string successMessage,
            long sizeBytes,
            TimeSpan duration,
            List<string> skippedFiles,
            IReadOnlyList<string>? outputFilePaths = null)
        {
            if (skippedFiles.Count == 0)
            {
                return BackupResult.Ok(successMessage, sizeBytes, duration, outputFilePaths);
            }

            var skippedSummary = string.Join("; ", skippedFiles);
            return BackupResult.Warn(
                $"{successMessage}. {skippedFiles.Count} file(s) skipped: {skippedSummary}",
                sizeBytes,
                duration,
                LongPathActionRequiredHint,
                outputFilePaths);
        }

        /// <summary>
        /// Both paths are resolved with GetFullPath, and trailing separators are trimmed from the
        /// base before a case-insensitive prefix check. A path outside the base is returned whole.
        /// For example, base "C:\Data\" and "C:\Data\x\y.txt" give "x\y.txt".
        /// </summary>
        private static string GetRelativePath(string baseDirectory, string fullPath)
        {
            var normalizedBase = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var normalizedFull = Path.GetFullPath(fullPath);
            if (!normalizedFull.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
            {
                return normalizedFull;
            }

            return normalizedFull.Substring(normalizedBase.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
