using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.Updates
{
    /// <summary>
    /// A single version's entry in the manifest:
    /// <c>version</c>, <c>releaseDate</c>, <c>releaseNotes</c>, <c>downloadUrl</c>,
    /// <c>sha256</c>, <c>mandatory</c>.
    /// </summary>
    public sealed class UpdateVersionEntry
    {
        public required string Version { get; init; }
        /// <summary>
        /// Defaults apply only when the object is built without these fields; the parser always
        /// sets them, using empty for missing keys.
        /// </summary>
        public string ReleaseDate { get; init; } = string.Empty;
        public string ReleaseNotes { get; init; } = string.Empty;
        public required string DownloadUrl { get; init; }
        public required string Sha256 { get; init; }
        public bool Mandatory { get; init; }
    }

    /// <summary>
    /// A parsed update manifest — every version entry it lists, in the manifest's own order;
    /// <see cref="UpdateService.EvaluateManifest"/> picks out the ones newer than the running
    /// version.
    /// </summary>
    public sealed class UpdateManifest
    {
        /// <summary>
        /// The parser does no sorting, so this keeps the manifest's own order.
        /// </summary>
        public required IReadOnlyList<UpdateVersionEntry> Versions { get; init; }
    }

    /// <summary>
    /// Outcome of a check-for-update — <see cref="UpdateAvailable"/> is <c>false</c> both when
    /// the running version is already current <b>and</b> when the check itself failed (network
    /// error, unreachable server, malformed manifest, anything — a check never blocks or
    /// surprises the user, it just reports "no update available"). No UI, no MessageBox — the
    /// caller decides what to show.
    /// </summary>
    public sealed class UpdateCheckResult
    {
        public required bool UpdateAvailable { get; init; }

        /// <summary>The newest version newer than the running one — the single version the user
        /// is told about, even when several versions are outstanding.</summary>
        public string LatestVersion { get; init; }

        /// <summary>
        /// The release notes of <b>every</b> outstanding version newer than the running one, not
        /// just the latest, concatenated oldest-first, one <c>Version X (date):</c> block per
        /// version (see <see cref="UpdateService.EvaluateManifest"/>).
        /// </summary>
        public string CombinedReleaseNotes { get; init; }

        /// <summary>
        /// The download URL of <see cref="LatestVersion"/>.
        /// <c>null</c> when <see cref="UpdateAvailable"/> is <c>false</c>.
        /// </summary>
        public string DownloadUrl { get; init; }
        /// <summary>
        /// The checksum of LatestVersion; null when no update is available.
        /// </summary>
        public string Sha256 { get; init; }

        /// <summary>
        /// Whether <b>any</b> outstanding version is marked mandatory. The most conservative
        /// answer wins: if any skipped-over version was marked mandatory, the whole upgrade is
        /// mandatory — a mid-chain requirement can't be skipped just because the final entry
        /// happens not to set the flag.
        /// </summary>
        public bool Mandatory { get; init; }

        /// <summary>
        /// This result is returned both when already up to date and when the check failed; callers
        /// cannot tell the two apart.
        /// </summary>
        public static UpdateCheckResult NoUpdateAvailable() => new UpdateCheckResult
        {
            UpdateAvailable = false,
        };
    }

    /// <summary>
    /// Outcome of downloading (and checksum-verifying) an update — <c>DownloadedFilePath</c> is
    /// only set on success; on failure, <c>FailureReason</c> explains why, and the partial/invalid
    /// temp file (if any) has already been deleted by the time this is returned. Actually
    /// applying a successful download is done separately by <see cref="UpdateApplyService"/>.
    /// </summary>
    public sealed class UpdateDownloadResult
    {
        public required bool Success { get; init; }

        /// <summary>
        /// Absolute path to an already-verified, already-downloaded update package on disk
        /// (in <c>Path.GetTempPath()</c>, a name derived from the download URL's own file name).
        /// </summary>
        public string DownloadedFilePath { get; init; }
        public string FailureReason { get; init; }

        public static UpdateDownloadResult Succeeded(string filePath) => new UpdateDownloadResult
        {
            Success = true,
            DownloadedFilePath = filePath,
        };

        public static UpdateDownloadResult Failed(string reason) => new UpdateDownloadResult
        {
            Success = false,
            FailureReason = reason,
        };
    }

    /// <summary>
    /// Checks for / downloads application updates. Never touches the UI itself — every result is
    /// a small, pure value for the caller to present; a failed update check is logged and
    /// reported as "no update available" rather than thrown to the caller.
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>
        /// The manifest endpoint, over <b>HTTPS</b>.
        /// </summary>
        public const string DefaultManifestUrl =
            "https://updates.example/updates/latest.json";

        private readonly IUpdateManifestFetcher _manifestFetcher;
        private readonly IUpdatePackageDownloader _packageDownloader;
        private readonly FileLogger _fileLogger;
        private readonly string _manifestUrl;

        public UpdateService(
            IUpdateManifestFetcher manifestFetcher,
            IUpdatePackageDownloader packageDownloader,
            FileLogger fileLogger,
            string manifestUrl = DefaultManifestUrl)
        {
            _manifestFetcher = manifestFetcher;
            _packageDownloader = packageDownloader;
            _fileLogger = fileLogger;
            _manifestUrl = manifestUrl;
        }

        /// <summary>
        /// Fetches and parses the manifest, then decides whether an update is available by
        /// comparing the manifest's versions against the <b>currently running app version</b>
        /// (<paramref name="currentVersion"/>). The newest manifest entry whose version is
        /// strictly greater than <paramref name="currentVersion"/> wins; its download URL and
        /// checksum are what the caller offers to download. A newer version is never acted on
        /// here — this only reports it.
        /// <para>
        /// Any failure (fetch or parse) is logged via <see cref="FileLogger"/> and returned as
        /// <see cref="UpdateCheckResult.NoUpdateAvailable"/>, not thrown — a check-for-update
        /// failure is not worth interrupting the user over.
        /// </para>
        /// </summary>
        public async Task<UpdateCheckResult> CheckForUpdateAsync(
            string currentVersion,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The catch below covers everything including cancellation, so a cancelled check
                // also returns no update.
                string json = await _manifestFetcher.FetchAsync(_manifestUrl, cancellationToken).ConfigureAwait(false);
                UpdateManifest manifest = UpdateManifestParser.Parse(json);
                return EvaluateManifest(manifest, currentVersion);
            }
            catch (Exception ex)
            {
                _fileLogger.Log($"Update check failed (treated as no update available): {ex.Message}");
                return UpdateCheckResult.NoUpdateAvailable();
            }
        }

        /// <summary>
        /// Exposed separately from <see cref="CheckForUpdateAsync"/> (which needs a live network
        /// call via <see cref="IUpdateManifestFetcher"/>) so the "newer than current" decision itself
        /// can be unit-tested with a plain manifest object and zero network involvement.
        /// </summary>
        public static UpdateCheckResult EvaluateManifest(UpdateManifest manifest, string currentVersion)
        {
            // A current version that cannot be parsed means no update is offered, rather than
            // every version being offered.
            if (!System.Version.TryParse(currentVersion, out System.Version current))
            {
                return UpdateCheckResult.NoUpdateAvailable();
            }

            // Every entry newer than the running version, oldest first. The user hears about
            // them as one update: the newest one's version and download, the notes of all of
            // them, and mandatory if any of them is.
            var outstanding = manifest.Versions
                .Select(entry => (Entry: entry, Parsed: System.Version.TryParse(entry.Version, out System.Version parsed) ? parsed : null))
                .Where(x => x.Parsed != null && x.Parsed > current)
                .OrderBy(x => x.Parsed)
                .ToList();

            // An empty manifest or one with nothing newer ends here.
            if (outstanding.Count == 0)
            {
                return UpdateCheckResult.NoUpdateAvailable();
            }

            var notesBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < outstanding.Count; i++)
            {
                UpdateVersionEntry entry = outstanding[i].Entry;
                if (i > 0)
                {
                    // Two blank lines separate one version's block from the next, with none before
                    // the first.
                    notesBuilder.AppendLine();
                    notesBuilder.AppendLine();
                }

                notesBuilder.AppendLine($"Version {entry.Version} ({entry.ReleaseDate}):");
                notesBuilder.Append(entry.ReleaseNotes);
            }

            // The last entry after the ascending sort is the highest version. If two entries parse
            // to equal versions, the stable sort keeps their manifest order and the later one
            // wins.
            UpdateVersionEntry latest = outstanding[outstanding.Count - 1].Entry;

            bool chainMandatory = false;
            foreach (var item in outstanding)
            {
                // One mandatory entry anywhere in the chain makes the whole update mandatory.
                chainMandatory = chainMandatory || item.Entry.Mandatory;
            }

            return new UpdateCheckResult
            {
                UpdateAvailable = true,
                LatestVersion = latest.Version,
                CombinedReleaseNotes = notesBuilder.ToString(),
                DownloadUrl = latest.DownloadUrl,
                Sha256 = latest.Sha256,
                Mandatory = chainMandatory,
            };
        }

        /// <summary>
        /// Downloads <paramref name="downloadUrl"/> to a temp file and verifies its SHA256
        /// against <paramref name="expectedSha256"/> — a mismatch is treated as a hard failure
        /// (the file is deleted, never handed back to the caller as usable) rather than
        /// installed with a warning; checksum mismatch almost always means a corrupt or
        /// tampered-with download, not something worth trusting anyway.
        /// </summary>
        public async Task<UpdateDownloadResult> DownloadUpdateAsync(
            string downloadUrl,
            string expectedSha256,
            IProgress<int> progress,
            CancellationToken cancellationToken = default)
        {
            // The file name comes from the URL, so downloading the same URL twice reuses and
            // overwrites one temp path.
            string tempPath = Path.Combine(Path.GetTempPath(), BuildTempFileName(downloadUrl));

            try
            {
                await _packageDownloader.DownloadAsync(downloadUrl, tempPath, progress, cancellationToken).ConfigureAwait(false);

                string actualSha256 = ComputeSha256(tempPath);
                // Comparison ignores case because the computed hash is lowercase hex; an empty
                // expected hash never matches, so the download fails.
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    TryDeleteFile(tempPath);
                    return UpdateDownloadResult.Failed("The downloaded update's checksum did not match the expected value; the download was discarded.");
                }

                return UpdateDownloadResult.Succeeded(tempPath);
            }
            catch (Exception ex) when (
                ex is HttpRequestException or IOException or OperationCanceledException)
            {
                TryDeleteFile(tempPath);
                return UpdateDownloadResult.Failed($"Download failed: {ex.Message}");
            }
        }

        private static string BuildTempFileName(string downloadUrl)
        {
            // e.g. "DraneRia-Setup-1.0.1.exe" from ".../DraneRia-Setup-1.0.1.exe" —
            // falls back to a GUID-based name rather than failing if the URL happens to have
            // an unusual/empty path segment, since the name itself doesn't matter for
            // correctness, only uniqueness.
            try
            {
                // LocalPath is already unescaped, so "%20" in the URL becomes a space in the file
                // name.
                string fromUrl = Path.GetFileName(new Uri(downloadUrl).LocalPath);
                if (!string.IsNullOrWhiteSpace(fromUrl))
                {
                    return fromUrl;
                }
            }
            catch (UriFormatException)
            {
            }

            // The fallback always ends in .zip, whatever the package type.
            return $"TeltalixUpdate_{Guid.NewGuid():N}.zip";
        }

        private static string ComputeSha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                // Gives 64 lowercase hex characters with no separators, matching the manifest's
                // sha256 format.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
                // Best-effort cleanup only — leaving a small temp file behind is harmless
                // compared to masking the real (checksum/download) failure reason by throwing
                // here instead of returning it cleanly.
            }
        }
    }
}
