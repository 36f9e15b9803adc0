using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.RegularExpressions;
using DraneRia.Core.Models;
using DraneRia.Core.Services.Encryption;

namespace DraneRia.Core.Services.BackupProviders
{
    /// <summary>
    /// Deletes old backup files in a job's destination folder.
    ///
    /// The matching patterns are intentionally specific so unrelated files, other jobs' files
    /// and stray test files in the same folder are never touched. In particular the database
    /// glob always starts with this job's sanitized title followed by '_', which means a job
    /// titled "Prod" can never match files belonging to a "Production" job.
    /// </summary>
    public static class RetentionCleanupService
    {
        private const string DateTimeTokenPattern = @"\d{8}_\d{6}";

        public static RetentionCleanupResult Run(
            Job job,
            IReadOnlyList<string> justCreatedFilePaths,
            int removeFilesAfterDays,
            string deletedItemVersioning,
            IReadOnlyCollection<Job> knownJobs = null)
        {
            if (!SupportsGenericRetention(job))
            {
                return RetentionCleanupResult.None;
            }

            // Ages outside 1..3650 days stop the whole run; zero or a negative value would
            // otherwise put the cutoff at or after now and make every matching file eligible.
            if (removeFilesAfterDays < JobValidator.MinRetentionDays ||
                removeFilesAfterDays > JobValidator.MaxRetentionDays)
            {
                return WarningOnly(
                    $"Retention was skipped for job '{job.JobTitle}' (ID {job.JobId}) because its retention age " +
                    $"'{removeFilesAfterDays}' is outside the supported " +
                    "1..3650 day range.");
            }

            // Validation happens once up front; DeleteOneFile checks the mode again per file.
            if (!DeletedItemVersioningOptions.IsValid(deletedItemVersioning))
            {
                return WarningOnly(
                    $"Retention was skipped for job '{job.JobTitle}' (ID {job.JobId}) because deletion mode " +
                    $"'{deletedItemVersioning ?? "<null>"}' is invalid. No files were deleted.");
            }

            // Retention is a best-effort housekeeping step. It must never be able to turn a
            // successful backup into a failed job, so every filesystem problem (e.g. the network
            // destination being briefly unavailable) degrades to a warning instead of throwing.
            if (string.IsNullOrWhiteSpace(job.DestinationFolder))
            {
                return RetentionCleanupResult.None;
            }

            if (!Directory.Exists(job.DestinationFolder))
            {
                return WarningOnly(
                    $"Retention was skipped for job '{job.JobTitle}' (ID {job.JobId}) because destination " +
                    $"'{job.DestinationFolder}' is unavailable. No files were deleted.");
            }

            // A job without a positive ID has no owned glob and cannot be matched by ownership
            // token, so retention stops here before any enumeration.
            if (job.JobId <= 0)
            {
                return WarningOnly(
                    "Retention was skipped for job '" + job.JobTitle + "' because it has no persisted positive Job ID. " +
                    "No files were deleted.");
            }

            var warnings = new List<string>();
            var retentionPatterns = GetRetentionGlobPatterns(job);
            IReadOnlyList<string> legacyPatterns =
                GetLegacyCandidateGlobPatterns(job, requireJobTitleForZip: true, out string legacySkipReason);
            // A legacy ZIP skip is reported as a warning while the JobId-owned patterns still run,
            // so owned ZIPs continue to expire.
            if (legacySkipReason != null)
            {
                warnings.Add(legacySkipReason);
            }

            // Legacy patterns are included so aged old-format files can also expire, but they
            // still pass the full authorization check below before deletion.
            List<string> allPatterns = retentionPatterns.Concat(legacyPatterns).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (allPatterns.Count == 0)
            {
                // With nothing to match, the result is empty unless the legacy ZIP skip warning
                // needs to be reported.
                return warnings.Count == 0
                    ? RetentionCleanupResult.None
                    : BuildResult(Array.Empty<string>(), 0, warnings);
            }

            // Paths written by the run that just finished are normalized to full paths and
            // compared case-insensitively, so this run's own artifacts are never deleted even with
            // an age of zero days or a clock skew.
            var excludePaths = new HashSet<string>(
                (justCreatedFilePaths ?? Array.Empty<string>()).Select(Path.GetFullPath),
                StringComparer.OrdinalIgnoreCase);
            // Example: with removeFilesAfterDays = 30 and a current local time of 10 March at
            // 12:00, the cutoff is 8 February at 12:00, and only files last written strictly
            // before that instant are eligible. The comparison uses local time on both sides.
            DateTime cutoff = DateTime.Now.AddDays(-removeFilesAfterDays);

            // A file matching several patterns, such as a current owned glob and a legacy glob, is
            // enumerated once. Enumeration errors for one pattern yield no files for that pattern
            // instead of aborting the run.
            List<string> candidates = allPatterns
                .SelectMany(pattern => SafeGetFiles(job.DestinationFolder, pattern))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(path => !excludePaths.Contains(Path.GetFullPath(path)))
                .ToList();

            var removed = new List<string>();
            int skipped = 0;

            foreach (string file in candidates)
            {
                // Defense in depth: a filename can match the provider's title+timestamp pattern
                // while carrying a different artifact extension. Match per-type, not just naming.
                if (!HasExpectedArtifactExtension(job, file))
                {
                    skipped++;
                    warnings.Add(
                        $"Skipped '{Path.GetFileName(file)}': its extension is not an artifact type produced by this job.");
                    continue;
                }

                DateTime fileDate;
                try
                {
                    // A file that disappears or is locked between enumeration and this call is
                    // reported as a skip rather than failing the run.
                    fileDate = File.GetLastWriteTime(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    skipped++;
                    warnings.Add($"Skipped '{Path.GetFileName(file)}' because its age could not be read: {ex.Message}");
                    continue;
                }

                // Files newer than the cutoff are left alone silently and are not counted as
                // skipped. Authorization runs only after this check, so young files never add
                // ownership warnings.
                if (fileDate >= cutoff)
                {
                    continue;
                }

                // The name-based glob only selects candidates; this check decides ownership by
                // token, exact legacy structure and creation window.
                if (!TryAuthorizeArtifact(job, file, knownJobs, out string authorizationFailure))
                {
                    skipped++;
                    warnings.Add($"Skipped '{Path.GetFileName(file)}': {authorizationFailure}");
                    continue;
                }

                try
                {
                    RetentionFileDeletionResult result = DeleteOneFile(file, deletedItemVersioning);
                    if (result.Deleted)
                    {
                        removed.Add(Path.GetFileName(file));
                        if (result.FellBackToPermanentReason != null)
                        {
                            // Explicit per-file statement that this file was NOT recoverable.
                            warnings.Add(
                                $"'{Path.GetFileName(file)}' was deleted permanently instead of moved to the " +
                                "Recycle Bin: " + result.FellBackToPermanentReason + ".");
                        }
                    }
                    else
                    {
                        skipped++;
                        warnings.Add(
                            $"Skipped '{Path.GetFileName(file)}': " + result.SkipReason);
                    }
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException ||
                    ex is SecurityException || ex is ArgumentException || ex is NotSupportedException)
                {
                    skipped++;
                    warnings.Add($"Skipped '{Path.GetFileName(file)}' because deletion failed: {ex.Message}");
                }
            }

            return BuildResult(removed, skipped, warnings);
        }

        /// <summary>
        /// Performs exactly one deletion attempt for an already-authorized, already-aged file,
        /// exercising the exact control path the retention service uses per file.
        /// </summary>
        public static RetentionFileDeletionResult DeleteOneFile(string path, string deletedItemVersioning)
        {
            // Mode strings are compared ordinally and case-sensitively; any other spelling falls
            // through to the invalid-mode skip below.
            if (deletedItemVersioning == "Permanent")
            {
                File.Delete(path);
                return RetentionFileDeletionResult.Removed();
            }

            if (deletedItemVersioning != "RecycleBin")
            {
                // Defense in depth: the guaranteed-permanent-delete fallback below is only
                // reachable from an explicit Recycle Bin request. If the mode value ever gets
                // mangled, the outcome must be a SKIP, not a permanent deletion the user never
                // asked for.
                return RetentionFileDeletionResult.Skipped(
                    $"deletion mode '{deletedItemVersioning ?? "<null>"}' is invalid; permanent deletion was not attempted");
            }

            // Network locations are checked before the drive preflight. On a UNC path or mapped
            // network drive a Recycle Bin request deletes permanently and reports the reason,
            // which Run turns into a per-file warning.
            if (HasNoLocalRecycleBin(path, out string reason))
            {
                File.Delete(path);
                return RetentionFileDeletionResult.RemovedWithPermanentFallback(reason);
            }

            // Only local paths reach this preflight. A missing root, a drive that is not ready, or
            // a probing error all end in a skip, never a permanent delete.
            if (!CanAttemptRecycleBin(path, out string recycleBinFailure))
            {
                // A destination that cannot support the requested recovery path
                // must not be turned into a permanent delete the user never requested.
                return RetentionFileDeletionResult.Skipped(
                    "Recycle Bin is unavailable for this path (" + recycleBinFailure +
                    "); permanent deletion was not attempted");
            }

            try
            {
                RecycleBinFileDeleter.MoveToRecycleBin(path);
                return RetentionFileDeletionResult.Removed();
            }
            catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException ||
                ex is SecurityException || ex is ArgumentException || ex is NotSupportedException)
            {
                // A failed move to the Recycle Bin is reported as a skip, not rethrown and not
                // retried as a permanent delete, so the file stays in place.
                return RetentionFileDeletionResult.Skipped(
                    "the Recycle Bin operation failed (" + ex.Message + "); permanent deletion was not attempted");
            }
        }

        // ---- file enumeration (shared by Run and the legacy-cleanup path) --------------------

        /// Immutable, JobId-owned retention patterns. Restore intentionally does not use these:
        /// a title can survive a restore while its owner ID changes, so restore relies on the
        /// embedded ownership token plus its own explicit candidate selection.
        public static IReadOnlyList<string> GetRetentionGlobPatterns(Job job)
        {
            // Full system image jobs and jobs without a persisted ID never get owned patterns, so
            // they are never expired by ownership token.
            if (job.JobId <= 0 || job.JobType == "FullSystemImage")
            {
                return Array.Empty<string>();
            }

            // Compressed ZIP storage overrides the job type, so a ZIP-stored database job is
            // matched only as .zip, or as .zip.genxenc once encrypted; the job's current form comes
            // first because restore looks only at the first pattern.
            string encryptedZip = ".zip" + EncryptedRestoreCoordinator.EncryptedExtension;
            return job.StorageFormat == "CompressedZip"
                ? job.EncryptionEnabled
                    ? new[] { BackupArtifactNaming.BuildOwnedGlob(job, encryptedZip), BackupArtifactNaming.BuildOwnedGlob(job, ".zip") }
                    : new[] { BackupArtifactNaming.BuildOwnedGlob(job, ".zip"), BackupArtifactNaming.BuildOwnedGlob(job, encryptedZip) }
                : job.JobType switch
                {
                    "MS SQL Server" => new[] { BackupArtifactNaming.BuildOwnedGlob(job, ".bak") },
                    "Oracle" => new[] { BackupArtifactNaming.BuildOwnedGlob(job, ".dmp"), BackupArtifactNaming.BuildOwnedGlob(job, ".log") },
                    "MySQL" => new[] { BackupArtifactNaming.BuildOwnedGlob(job, ".sql") },
                    "PostgreSQL" => new[] { BackupArtifactNaming.BuildOwnedGlob(job, ".backup") },
                    _ => Array.Empty<string>()
                };
        }

        /// <summary>
        /// Best-effort legacy/current patterns used to ask which artifact a restore should
        /// choose first. The provider still performs its ownership-token and old-title/ID
        /// authorization before allowing the selection.
        /// </summary>
        public static IReadOnlyList<string> GetRestorePrimaryGlobPatterns(Job job)
        {
            IReadOnlyList<string> owned = GetRetentionGlobPatterns(job);
            // Only the first pattern of each family is used, so for Oracle the .dmp glob is kept
            // and its .log companion is dropped.
            string[] ownedPrimary = owned.Count == 0 ? Array.Empty<string>() : new[] { owned[0] };
            IReadOnlyList<string> legacy =
                GetLegacyCandidateGlobPatterns(job, requireJobTitleForZip: false, out _);
            string[] legacyPrimary = legacy.Count == 0
                ? Array.Empty<string>()
                : new[] { legacy[0] };

            return ownedPrimary.Concat(legacyPrimary)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // ---- legacy-format cleanup -----------------------------------------------------------
        // After an export-format change the old-format files no longer match the current
        // title/ID ownership pattern, so the summary needs a SEPARATE, explicit count and the
        // user separate, explicit confirmation to delete them.

        /// <summary>How many files currently look like they belong to this job but in a legacy (old export format) layout.</summary>
        public static int CountLegacyFormatFiles(Job job)
        {
            return GetLegacyFormatFiles(job).Count;
        }

        /// <summary>
        /// The legacy-title candidates used for restore discovery and retention cleanup.
        /// <paramref name="requireJobTitleForZip"/> is true everywhere deletion-adjacent logic
        /// needs separation, because a custom ZIP name without %Job Title% is catastrophically
        /// broad.
        /// </summary>
        private static IReadOnlyList<string> GetLegacyCandidateGlobPatterns(
            Job job,
            bool requireJobTitleForZip,
            out string skippedReason)
        {
            skippedReason = null;
            if (job.JobType == "FullSystemImage")
            {
                return Array.Empty<string>();
            }
            if (job.StorageFormat == "CompressedZip")
            {
                // An empty custom format falls back to the default title-then-timestamp layout,
                // the same one used by IsLegacyArtifactNameMatch.
                string fmt = string.IsNullOrWhiteSpace(job.ZipFileNameFormat) ? "%Job Title%-%date-time%" : job.ZipFileNameFormat;
                if (requireJobTitleForZip && fmt.IndexOf("%Job Title%", StringComparison.Ordinal) < 0)
                {
                    skippedReason =
                        $"Legacy ZIP retention was skipped for job '{job.JobTitle}' (ID {job.JobId}) because its custom " +
                        "ZIP format has no %Job Title% token, so legacy ownership cannot be proven. " +
                        "JobId-owned ZIPs remain eligible.";
                    return Array.Empty<string>();
                }
                string title = BackupZipHelper.SanitizeForFileName(job.JobTitle);
                // The timestamp token becomes '*', so the glob is broader than the exact name
                // check applied later during authorization.
                string pattern = fmt.Replace("%Job Title%", title).Replace("%date-time%", "*");
                // ".zip" is appended only when missing, so a format that already ends in it does
                // not get doubled.
                if (!pattern.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    pattern += ".zip";
                }
                return new[] { pattern };
            }

            // The database globs are prefixed by the sanitized title plus '_'. The Oracle globs
            // also embed the Job ID, which is what lets old-format Oracle files be authorized
            // without a token.
            string sanitizedTitle = BackupZipHelper.SanitizeForFileName(job.JobTitle);
            return job.JobType switch
            {
                "MS SQL Server" => new[] { $"{sanitizedTitle}_*.bak" },
                "Oracle" => new[] { $"{sanitizedTitle}_{job.JobId}_*.dmp", $"{sanitizedTitle}_{job.JobId}_*.log" },
                "MySQL" => new[] { $"{sanitizedTitle}_*.sql" },
                "PostgreSQL" => new[] { $"{sanitizedTitle}_*.backup" },
                _ => Array.Empty<string>()
            };
        }

        /// <summary>The files counted by <see cref="CountLegacyFormatFiles"/>, for listing them in a confirmation dialog.</summary>
        public static IReadOnlyList<LegacyBackupFileInfo> GetLegacyFormatFiles(Job job)
        {
            if (string.IsNullOrWhiteSpace(job.DestinationFolder) || !Directory.Exists(job.DestinationFolder))
            {
                return Array.Empty<LegacyBackupFileInfo>();
            }
            if (!SupportsGenericRetention(job))
            {
                return Array.Empty<LegacyBackupFileInfo>();
            }

            IReadOnlyList<string> patterns = GetLegacyCandidateGlobPatterns(job, requireJobTitleForZip: false, out _);
            if (patterns.Count == 0)
            {
                return Array.Empty<LegacyBackupFileInfo>();
            }

            return patterns
                .SelectMany(pattern => SafeGetFiles(job.DestinationFolder, pattern))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(path => !BackupArtifactNaming.TryGetOwnerJobId(Path.GetFileName(path), out _))
                .Select(TryDescribeFile)
                .Where(info => info != null)
                .OrderBy(info => info.LastWriteTime)
                .ToList();
        }

        /// <summary>Deletes exactly the given paths. Callers must pass paths obtained from the most recent GetLegacyFormatFiles call — never a fresh enumeration — so the user only ever confirms deleting what they were actually shown.</summary>
        public static LegacyCleanupResult DeleteLegacyFormatFiles(Job job, IReadOnlyList<string> fullPaths)
        {
            var deleted = new List<string>();
            var failures = new List<string>();
            foreach (string path in fullPaths)
            {
                string name = Path.GetFileName(path);
                // The ownership check is repeated here even though the listing already filtered
                // token-carrying names out, so a caller passing any other path list still cannot
                // remove a JobId-owned artifact through the legacy route.
                if (BackupArtifactNaming.TryGetOwnerJobId(name, out _))
                {
                    failures.Add(name + ": this file is owned by the new retention system, not a legacy file — refused.");
                    continue;
                }
                try
                {
                    // Same mode the job's retention uses, so nothing is permanently removed behind the user's back.
                    RetentionFileDeletionResult result = DeleteOneFile(path, job.RetentionDeletionMode);
                    if (result.Deleted)
                    {
                        deleted.Add(name);
                    }
                    else
                    {
                        failures.Add(name + ": " + result.SkipReason);
                    }
                }
                catch (Exception ex) when (
                    ex is IOException || ex is UnauthorizedAccessException ||
                    ex is SecurityException || ex is ArgumentException || ex is NotSupportedException)
                {
                    failures.Add(name + ": deletion failed: " + ex.Message);
                }
            }
            return new LegacyCleanupResult { DeletedFileNames = deleted, Failures = failures };
        }

        // ---- helpers -------------------------------------------------------------------------

        private static LegacyBackupFileInfo TryDescribeFile(string path)
        {
            try
            {
                var info = new FileInfo(path);
                return new LegacyBackupFileInfo
                {
                    FileName = info.Name,
                    FullPath = info.FullName,
                    SizeBytes = info.Exists ? info.Length : 0,
                    LastWriteTime = info.LastWriteTime
                };
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return null;
            }
        }

        private static bool TryAuthorizeArtifact(
            Job job,
            string path,
            IReadOnlyCollection<Job> knownJobs,
            out string reason)
        {
            string fileName = Path.GetFileName(path);
            if (BackupArtifactNaming.TryGetOwnerJobId(fileName, out int ownerJobId))
            {
                if (ownerJobId == job.JobId)
                {
                    // An owner token that matches this job authorizes the file at once; the title
                    // and creation checks below apply only to token-less names.
                    reason = string.Empty;
                    return true;
                }

                reason = $"the immutable ownership token belongs to Job ID {ownerJobId}, not Job ID {job.JobId}";
                return false;
            }

            // Accept only an exact title/ID structure: no job is ever guessed from a
            // non-matching prefix.
            if (!IsLegacyArtifactNameMatch(job, fileName))
            {
                reason = "its filename does not exactly match this job's legacy artifact structure";
                return false;
            }

            // File time is only a creation-window filter, never ownership authorization.
            if (job.CreatedDate != default)
            {
                DateTime jobCreatedUtc = job.CreatedDate.Kind == DateTimeKind.Utc
                    ? job.CreatedDate
                    : DateTime.SpecifyKind(job.CreatedDate, DateTimeKind.Utc);
                // The comparison is done in UTC against the job's creation time; a file last
                // written before the job existed cannot be claimed by this job even when its name
                // matches exactly.
                if (File.GetLastWriteTimeUtc(path) < jobCreatedUtc)
                {
                    reason = "the legacy file predates this job and ownership cannot be transferred by reusing a title";
                    return false;
                }
            }

            // An old-format Oracle artifact created before JobId ownership still carries its JobId
            // in every filename, so recover continuity without creating the ambiguity described
            // below. DateTime is fixed-width, so the final two fields are unambiguously appended:
            // <title>_<job>_YYYYMMDD_HHmmss(_N).dmp, or the legacy .log variant.
            if (IsLegacyJobIdArtifactNameMatch(job, fileName))
            {
                reason = string.Empty;
                return true;
            }

            // Without a JobId token there is no in-band way to distinguish two same-titled jobs;
            // preserving is the only safe answer.
            if (knownJobs == null)
            {
                reason = "the legacy filename has no immutable Job ID token, so ownership cannot be proven safely";
                return false;
            }

            // Only positive Job IDs take part in the ambiguity scan, matching the rule that
            // retention never runs for a job without a persisted ID. Whatever the count of
            // matches, the file is refused; the count only decides which reason is reported.
            int[] matches = knownJobs
                .Where(other => other.JobId > 0 && IsLegacyArtifactNameMatch(other, fileName))
                .Select(other => other.JobId)
                .Distinct()
                .ToArray();
            // Two or more distinct matching jobs produce the ambiguity message listing their IDs;
            // zero or one match still falls back to the generic "cannot be proven" reason, because
            // a single match among known jobs is not proof either.
            reason = matches.Length > 1
                ? "legacy ownership is ambiguous between Job IDs " + string.Join(", ", matches)
                : "the legacy filename has no immutable Job ID token, so ownership cannot be proven safely; it was left untouched";
            return false;
        }

        private static bool IsLegacyJobIdArtifactNameMatch(Job job, string fileName)
        {
            if (job.JobType != "Oracle" || job.StorageFormat == "CompressedZip")
            {
                return false;
            }

            // The title is sanitized and then regex-escaped, so characters allowed in file names
            // cannot act as regex syntax.
            string escapedTitle = Regex.Escape(BackupZipHelper.SanitizeForFileName(job.JobTitle));
            return Regex.IsMatch(
                       fileName,
                       $@"^{escapedTitle}_{job.JobId}_{DateTimeTokenPattern}(?:_\d+)?\.dmp$",
                       RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                   Regex.IsMatch(
                       fileName,
                       $@"^{escapedTitle}_{job.JobId}_{DateTimeTokenPattern}\.log$",
                       RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        private static bool IsLegacyArtifactNameMatch(Job job, string fileName)
        {
            // JobId-owned artifacts are handled by the immutable ownership token before this
            // legacy matcher runs.
            if (BackupArtifactNaming.TryGetOwnerJobId(fileName, out _))
            {
                return false;
            }

            if (job.StorageFormat == "CompressedZip")
            {
                string fmt = string.IsNullOrWhiteSpace(job.ZipFileNameFormat) ? "%Job Title%-%date-time%" : job.ZipFileNameFormat;
                // A format without the title token can never match here, matching the
                // retention-time refusal of such ZIP formats.
                if (fmt.IndexOf("%Job Title%", StringComparison.Ordinal) < 0)
                {
                    return false;
                }

                if (!fmt.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    fmt += ".zip";
                }

                string titlePart = Regex.Escape(BackupZipHelper.SanitizeForFileName(job.JobTitle));
                // The whole format is escaped first and the escaped tokens are swapped afterwards.
                // Example: "%Job Title%-%date-time%" with title "Sales" becomes
                // ^Sales-\d{8}_\d{6}\.zip$.
                string pattern = Regex.Escape(fmt)
                    .Replace(Regex.Escape("%Job Title%"), titlePart)
                    .Replace(Regex.Escape("%date-time%"), DateTimeTokenPattern);
                return Regex.IsMatch(fileName, $"^{pattern}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            string title = Regex.Escape(BackupZipHelper.SanitizeForFileName(job.JobTitle));
            return job.JobType switch
            {
                "MS SQL Server" => GetConfiguredDatabaseNames(job).Any(database =>
                    Regex.IsMatch(
                        fileName,
                        $@"^{title}_{Regex.Escape(BackupZipHelper.SanitizeForFileName(database))}_{DateTimeTokenPattern}\.bak$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
                "MySQL" => Regex.IsMatch(
                    fileName,
                    $@"^{title}_{DateTimeTokenPattern}\.sql$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                "PostgreSQL" => GetConfiguredDatabaseNames(job).Any(database =>
                    Regex.IsMatch(
                        fileName,
                        $@"^{title}_{Regex.Escape(BackupZipHelper.SanitizeForFileName(database))}_{DateTimeTokenPattern}\.backup$",
                        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)),
                "Oracle" => Regex.IsMatch(
                               fileName,
                               $@"^{title}_{job.JobId}_{DateTimeTokenPattern}(?:_\d+)?\.dmp$",
                               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
                           Regex.IsMatch(
                               fileName,
                               $@"^{title}_{job.JobId}_{DateTimeTokenPattern}\.log$",
                               RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
                _ => false
            };
        }

        private static IEnumerable<string> GetConfiguredDatabaseNames(Job job)
        {
            // Example: " db1, ,db2 " yields db1 and db2; blank and whitespace-only entries are
            // dropped.
            return (job.DatabaseNamesCsv ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .Where(name => name.Length > 0);
        }

        /// <summary>
        /// Full system image jobs are always excluded. Zip jobs qualify regardless of job type
        /// because they are uniquely named after the job title and timestamped; native database
        /// formats qualify only for the supported database job types.
        /// </summary>
        private static bool SupportsGenericRetention(Job job)
        {
            return job.JobType != "FullSystemImage" && (
                job.StorageFormat == "CompressedZip" ||
                job.JobType == "MS SQL Server" ||
                job.JobType == "Oracle" ||
                job.JobType == "MySQL" ||
                job.JobType == "PostgreSQL");
        }

        /// <summary>
        /// True when the file's extension is the artifact type this job produces. This guard runs
        /// on top of the provider-specific naming pattern, so a foreign file saved with a job's
        /// title but the wrong extension (say, <c>Sales_notes_2024.txt</c> when the job writes .bak)
        /// can never be deleted.
        /// </summary>
        private static bool HasExpectedArtifactExtension(Job job, string path)
        {
            // Extensions are compared case-insensitively, so ".BAK" counts as ".bak".
            string extension = Path.GetExtension(path);
            if (job.StorageFormat == "CompressedZip")
            {
                return extension.Equals(".zip", StringComparison.OrdinalIgnoreCase)
                    || path.EndsWith(".zip" + EncryptedRestoreCoordinator.EncryptedExtension, StringComparison.OrdinalIgnoreCase);
            }

            return job.JobType switch
            {
                "MS SQL Server" => extension.Equals(".bak", StringComparison.OrdinalIgnoreCase),
                // Oracle data pump produces a .dmp artifact, plus a companion .log transcript.
                "Oracle" => extension.Equals(".dmp", StringComparison.OrdinalIgnoreCase) ||
                            extension.Equals(".log", StringComparison.OrdinalIgnoreCase),
                "MySQL" => extension.Equals(".sql", StringComparison.OrdinalIgnoreCase),
                "PostgreSQL" => extension.Equals(".backup", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        private static IEnumerable<string> SafeGetFiles(string directory, string searchPattern)
        {
            try
            {
                // Directory.GetFiles with a pattern can also return names whose extension only
                // starts with the pattern's three-letter extension, which is one reason the
                // extension and exact-name checks follow.
                return Directory.GetFiles(directory, searchPattern);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                return Array.Empty<string>();
            }
        }

        // ---- delete-mode safety --------------------------------------------------------------

        /// <summary>
        /// True when the path is a UNC path or lies on a mapped network drive. A remote share has
        /// no local Recycle Bin, so a "Recycle Bin" deletion there degrades to removing the file.
        /// </summary>
        private static bool HasNoLocalRecycleBin(string path, out string reason)
        {
            try
            {
                string fullPath = Path.GetFullPath(path);
                // A full path starting with two backslashes is treated as remote whether or not
                // the share is on the local machine.
                if (fullPath.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    reason = "UNC paths do not have a local Windows Recycle Bin";
                    return true;
                }

                string root = Path.GetPathRoot(fullPath);
                if (!string.IsNullOrWhiteSpace(root) &&
                    new DriveInfo(root).DriveType == DriveType.Network)
                {
                    reason = "mapped network drives do not have a local Windows Recycle Bin";
                    return true;
                }
                reason = string.Empty;
                return false;
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException)
            {
                // If the path cannot be parsed, this check reports "not network" so that the
                // stricter preflight in CanAttemptRecycleBin decides, and that preflight skips
                // instead of deleting.
                reason = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Explicit preflight for opted-in RecycleBin jobs. A path without a drive root or on a
        /// drive that is not ready, and any failure while probing the drive, makes the Recycle Bin
        /// attempt unavailable, so the file is skipped rather than deleted permanently.
        /// </summary>
        private static bool CanAttemptRecycleBin(string path, out string reason)
        {
            try
            {
                // The path is made absolute before its root is taken, so relative paths are judged
                // by the current directory's drive.
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrWhiteSpace(root))
                {
                    reason = "the path has no local drive root";
                    return false;
                }
                var drive = new DriveInfo(root);
                if (!drive.IsReady)
                {
                    reason = "the destination drive is unavailable";
                    return false;
                }
                reason = string.Empty;
                return true;
            }
            catch (Exception ex) when (
                ex is ArgumentException || ex is NotSupportedException ||
                ex is IOException || ex is UnauthorizedAccessException)
            {
                reason = ex.Message;
                return false;
            }
        }

        private static RetentionCleanupResult WarningOnly(string warning)
        {
            // Warning-only results report zero removed and zero skipped files.
            return BuildResult(Array.Empty<string>(), 0, new[] { warning });
        }

        private static RetentionCleanupResult BuildResult(
            IReadOnlyList<string> removedFileNames,
            int skippedCount,
            IReadOnlyList<string> warnings)
        {
            return new RetentionCleanupResult
            {
                RemovedCount = removedFileNames.Count,
                RemovedFileNames = removedFileNames,
                SkippedCount = skippedCount,
                Warnings = warnings
            };
        }
    }
}
