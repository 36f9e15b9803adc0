using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DraneRia.Core.Services.Updates
{
    /// <summary>
    /// The real, production <see cref="IUpdateManifestFetcher"/> — downloads the raw manifest
    /// JSON over HTTPS. One <see cref="HttpClient"/> shared across calls with an explicit,
    /// conservative per-request timeout rather than "wait forever" — a check-for-update request
    /// that silently hangs would be worse than one that fails and is retried next time, and a
    /// process-lifetime static client avoids spinning up a new socket pool per check.
    /// </summary>
    public sealed class HttpUpdateManifestFetcher : IUpdateManifestFetcher
    {
        /// <summary>
        /// One static client for the process lifetime; Timeout applies to every request it makes.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15),
        };

        public async Task<string> FetchAsync(string url, CancellationToken cancellationToken)
        {
            using (var response = await SharedClient.GetAsync(url, cancellationToken).ConfigureAwait(false))
            {
                // A non-success status throws here; CheckForUpdateAsync then reports it as no
                // update available.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The real, production <see cref="IUpdatePackageDownloader"/> — streams the package to a
    /// local file with progress reporting (percentage, only when the server sends a
    /// <c>Content-Length</c>). A longer per-attempt timeout than
    /// <see cref="HttpUpdateManifestFetcher"/>, since an entire installer download on a slow
    /// connection legitimately takes minutes, not seconds.
    /// </summary>
    public sealed class HttpUpdatePackageDownloader : IUpdatePackageDownloader
    {
        /// <summary>
        /// Separate from the manifest client because Timeout is set per client, and a download
        /// needs the longer limit.
        /// </summary>
        private static readonly HttpClient SharedClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30),
        };

        /// <summary>
        /// 81920 bytes is kept under the 85,000-byte large-object-heap threshold.
        /// </summary>
        private const int BufferSize = 81920;

        public async Task DownloadAsync(
            string url,
            string destinationPath,
            IProgress<int> progress,
            CancellationToken cancellationToken)
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered whole in
            // memory, and makes Content-Length available before reading.
            using (var response = await SharedClient.GetAsync(
                url,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                // Null when the server sends no Content-Length; no progress is reported then.
                long? totalBytes = response.Content.Headers.ContentLength;

                // FileMode.Create truncates any existing file at this path, and FileShare.None
                // keeps other readers out until the write finishes.
                using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fileStream = new FileStream(
                    destinationPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    BufferSize,
                    true))
                {
                    byte[] buffer = new byte[BufferSize];
                    long totalRead = 0;
                    int bytesRead;

                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                        totalRead += bytesRead;

                        if (progress != null && totalBytes.HasValue && totalBytes.Value > 0)
                        {
                            // The multiply happens before the divide in long, so small chunks
                            // still register. For example, 40,960 of 81,920 bytes gives 4,096,000
                            // / 81,920 = 50. It can go past 100 if the body is longer than the
                            // stated length.
                            progress.Report((int)((totalRead * 100) / totalBytes.Value));
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Outcome of preparing a downloaded update to be applied (extraction, or launching the
    /// helper that applies it). No UI, no MessageBox — the caller decides what to tell the user
    /// on failure.
    /// </summary>
    public sealed class UpdateApplyResult
    {
        public required bool Success { get; init; }
        /// <summary>
        /// Set only by ExtractToStagingFolder; null after a successful launch and after any
        /// failure.
        /// </summary>
        public string StagingFolder { get; init; }
        public string FailureReason { get; init; }

        public static UpdateApplyResult Succeeded(string stagingFolder = null) =>
            new UpdateApplyResult { Success = true, StagingFolder = stagingFolder };

        public static UpdateApplyResult Failed(string reason) =>
            new UpdateApplyResult { Success = false, FailureReason = reason };
    }

    /// <summary>
    /// Applies a downloaded update outside this process — replacing the app's own files while
    /// they are loaded and running is not safe on Windows. Two steps:
    /// <list type="number">
    /// <item><see cref="ExtractToStagingFolder"/> — unzips the downloaded package into a fresh
    /// temp folder. Safe to do while the app is still running, since nothing in the install
    /// directory is touched yet.</item>
    /// <item><see cref="LaunchUpdater"/> then starts the separate, tiny <c>JalmeVex.exe</c>
    /// helper from the install directory with that staging folder, the install directory, and
    /// this process's own ID, so the helper can wait for this process to exit before copying
    /// the files.</item>
    /// </list>
    /// </summary>
    public sealed class UpdateApplyService
    {
        /// <summary>
        /// The helper executable's on-disk name, shared by the launch step and
        /// <see cref="ExcludedTopLevelEntries"/>.
        /// </summary>
        public const string UpdaterExeFileName = "JalmeVex.exe";

        private readonly FileLogger _fileLogger;

        public UpdateApplyService(FileLogger fileLogger)
        {
            _fileLogger = fileLogger;
        }

        /// <summary>
        /// Unzips <paramref name="downloadedZipPath"/> into a fresh, uniquely-named folder under
        /// the user's temp directory, leaving the rest of the system untouched if anything goes
        /// wrong partway through (the whole staging folder is deleted on failure rather than
        /// left half-extracted). Nothing launched/applied here.
        /// </summary>
        public UpdateApplyResult ExtractToStagingFolder(string downloadedZipPath)
        {
            // The name uses a new GUID per call, so two extractions never share or overwrite a
            // folder.
            string stagingFolder = Path.Combine(
                Path.GetTempPath(),
                $"TeltalixUpdateStaging_{Guid.NewGuid():N}");

            try
            {
                Directory.CreateDirectory(stagingFolder);
                // This throws if the zip contains an entry that already exists; the folder is
                // fresh, so only duplicate entries inside the zip can cause that.
                ZipFile.ExtractToDirectory(downloadedZipPath, stagingFolder);
                return UpdateApplyResult.Succeeded(stagingFolder);
            }
            catch (Exception ex)
            {
                _fileLogger.Log($"Failed to extract downloaded update '{downloadedZipPath}' to staging folder '{stagingFolder}': {ex}");
                // Whatever was extracted before the failure is removed here, so a partial staging
                // folder is never returned.
                TryDeleteDirectory(stagingFolder);
                return UpdateApplyResult.Failed($"Could not extract the downloaded update: {ex.Message}");
            }
        }

        /// <summary>
        /// Applies an already-extracted update by launching the separate, tiny
        /// <c>JalmeVex.exe</c> helper, which must sit in
        /// <paramref name="installDirectory"/> as a real on-disk file.
        /// </summary>
        /// <param name="stagingFolder">From <see cref="ExtractToStagingFolder"/> — passed through
        /// verbatim to the updater as the copy source.</param>
        /// <param name="installDirectory">The directory the main EXE is running from.</param>
        /// <param name="mainProcessId">This process's own ID — the updater waits on this PID's
        /// exit before touching any file this process still has locked, so the caller must let
        /// this process end after a successful launch.</param>
        public UpdateApplyResult LaunchUpdater(string stagingFolder, string installDirectory, int mainProcessId)
        {
            // Checked before any file-system access so bad input is logged with its values instead
            // of surfacing as an exception.
            if (string.IsNullOrWhiteSpace(stagingFolder)
                || string.IsNullOrWhiteSpace(installDirectory)
                || mainProcessId <= 0)
            {
                _fileLogger.Log(
                    $"Refused to launch JalmeVex.exe with invalid arguments (stagingFolder='{stagingFolder}', "
                    + $"installDirectory='{installDirectory}', mainProcessId={mainProcessId}).");
                return UpdateApplyResult.Failed("The update could not be applied because of an internal error (invalid apply arguments). Please try again or contact support.");
            }

            if (!Directory.Exists(stagingFolder))
            {
                _fileLogger.Log($"Refused to launch JalmeVex.exe — staging folder '{stagingFolder}' does not exist.");
                return UpdateApplyResult.Failed("The update could not be applied because the extracted update files could not be found. Please try downloading the update again.");
            }

            if (!Directory.Exists(installDirectory))
            {
                _fileLogger.Log($"Refused to launch JalmeVex.exe — install directory '{installDirectory}' does not exist.");
                return UpdateApplyResult.Failed("The update could not be applied because of an internal error (install directory not found). Please contact support.");
            }

            string updaterExePath = Path.Combine(installDirectory, UpdaterExeFileName);
            // Unlike the other checks, this case is not logged; the message tells the user to
            // reinstall once.
            if (!File.Exists(updaterExePath))
            {
                return UpdateApplyResult.Failed(
                    $"This installation does not yet include the update-apply helper ({UpdaterExeFileName}). It needs to be updated "
                    + "manually one time — download the latest version and reinstall/xcopy-replace it — after which automatic "
                    + "\"Restart to Apply\" will work for future updates.");
            }

            // UseShellExecute true is needed so that a helper requiring elevation can show the UAC
            // prompt.
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = updaterExePath,
                Arguments = BuildUpdaterArguments(stagingFolder, installDirectory, mainProcessId),
                UseShellExecute = true,
            };

            try
            {
                // Success means only that the helper started; copying happens after this process
                // exits.
                System.Diagnostics.Process.Start(startInfo);
                return UpdateApplyResult.Succeeded();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // 1223 is Windows' own ERROR_CANCELLED — a UAC elevation prompt the user dismissed
                // rather than a genuine failure; reported as such so the caller doesn't surface it
                // as an error dialog the way a real fault would.
                _fileLogger.Log($"Update apply cancelled by the user at the UAC prompt: {ex.Message}");
                return UpdateApplyResult.Failed("The elevation request was cancelled — the update was not applied.");
            }
            catch (Exception ex)
            {
                _fileLogger.Log($"Failed to launch JalmeVex.exe: {ex}");
                return UpdateApplyResult.Failed($"Could not launch the update helper: {ex.Message}");
            }
        }

        /// <summary>
        /// Quotes both paths before passing them through <c>Process.Start</c>'s own
        /// space-unsafe <c>Arguments</c> string — Windows paths (e.g. <c>C:\Program Files\...</c>)
        /// routinely contain spaces and would otherwise be split apart. A trailing directory
        /// separator on either path is dropped first, because a backslash right before the
        /// closing quote would be read as an escaped quote and run the arguments together.
        /// Quote characters themselves can't legally appear inside a real Windows path, so
        /// no embedded-quote escaping is needed.
        /// </summary>
        public static string BuildUpdaterArguments(string stagingFolder, string installDirectory, int mainProcessId)
        {
            // Quoting keeps paths with spaces as single arguments for the helper.
            string quotedStagingFolder = QuotePathArgument(stagingFolder);
            string quotedInstallDirectory = QuotePathArgument(installDirectory);

            // Order matters: the helper reads staging folder, install directory, then the PID. For
            // example, "C:\T\S" "C:\Program Files\Z" 4242.
            return $"{quotedStagingFolder} {quotedInstallDirectory} {mainProcessId}";
        }

        /// <summary>
        /// "C:\App\" becomes "C:\App" so the closing quote is not read as an escaped quote. A root
        /// like "C:\" becomes "C:", which is drive-relative.
        /// </summary>
        private static string QuotePathArgument(string path) =>
            "\"" + path.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + "\"";

        /// <summary>
        /// Top-level entries inside an update package that the apply step must never copy over —
        /// user data and the already-running helper itself.
        /// </summary>
        public static readonly string[] ExcludedTopLevelEntries =
        {
            "appdata.db",
            "logs",
            "install-config.ini",
            UpdaterExeFileName,
        };

        /// <summary>
        /// Only IOException is swallowed; an access-denied error during cleanup still propagates
        /// out of the catch block.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch (IOException)
            {
                // Best-effort temp-folder cleanup only — a leftover staging folder under
                // %TEMP% is harmless, never worth surfacing as a separate error to the user
                // when the real (already-returned) failure reason is what actually matters.
            }
        }
    }
}
