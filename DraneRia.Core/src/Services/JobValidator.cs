/*
 * Validates a Job before it is saved and collects every problem it finds as a user-facing message,
 * rather than stopping at the first one. Validate is the single entry point. It checks the title
 * (including uniqueness through the repository), details, trigger, source, destination, FTP
 * fields, storage format, encryption key material, zip naming, retry and retention, all appending
 * to one shared error list. ValidateTrigger and ValidateFullSystemImage write into that same list,
 * and the path helpers normalise folders before they are compared. An empty returned list means
 * the job passed, and TriggerErrorMarkers lets a caller pick out the trigger-related messages by
 * substring.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;

namespace DraneRia.Core.Services
{
    public static class JobValidator
    {
        /// <summary>
        /// These limits are public, so code outside this class can read the same bounds that the
        /// error messages quote.
        /// </summary>
        public const int MaxJobTitleLength = 50;
        public const int MaxJobDetailsLength = 200;
        public const int MinEveryDays = 1;
        public const int MaxEveryDays = 365;
        public const int MinRetentionDays = 1;
        public const int MaxRetentionDays = 3650;

        /// <summary>
        /// Minutes run from 5 up to one day (1440), and hours from 1 up to one week (168).
        /// </summary>
        public const int MinIntervalMinutes = 5;
        public const int MaxIntervalMinutes = 1440;
        public const int MinIntervalHours = 1;
        public const int MaxIntervalHours = 168;
        public const int MinDayOfMonth = 1;
        public const int MaxDayOfMonth = 31;
        /// <summary>
        /// The quiet period runs from 10 seconds up to one day (86400 seconds).
        /// </summary>
        public const int MinFileChangeDebounceSeconds = 10;
        public const int MaxFileChangeDebounceSeconds = 86400;

        /// <summary>
        /// Each case either returns early, which skips the run-time check at the end, or breaks so
        /// that check runs. Only Daily, Weekly and Monthly break; interval, event and file-change
        /// triggers return, and an unknown type adds its error and returns.
        /// </summary>
        private static void ValidateTrigger(Job job, List<string> errors)
        {
            switch (job.TriggerType)
            {
                case "IntervalMinutes":
                {
                    // A null IntervalValue becomes 0 and gets the "greater than 0" message, not
                    // the minimum one. For example, 3 reports the 5-minute minimum, and 2000
                    // reports the 1440 maximum.
                    int minutes = job.IntervalValue ?? 0;
                    if (minutes <= 0)
                        errors.Add("Interval must be greater than 0 minutes.");
                    else if (minutes < MinIntervalMinutes)
                        errors.Add($"Interval must be at least {MinIntervalMinutes} minutes — a shorter interval would run the job back to back with no meaningful gap between runs.");
                    else if (minutes > MaxIntervalMinutes)
                        errors.Add($"Interval must be {MaxIntervalMinutes} minutes or fewer — use Every X Hours or Daily for longer gaps.");
                    return;
                }
                case "IntervalHours":
                {
                    // No separate lower-bound branch is needed here: MinIntervalHours is 1, so the
                    // <= 0 test already covers it.
                    int hours = job.IntervalValue ?? 0;
                    if (hours <= 0)
                        errors.Add("Interval must be greater than 0 hours.");
                    else if (hours > MaxIntervalHours)
                        errors.Add($"Interval must be {MaxIntervalHours} hours or fewer — use Daily or Weekly for longer gaps.");
                    return;
                }
                case "Daily":
                {
                    // IntervalValue takes precedence and EveryDays is only the fallback. For
                    // example, a null IntervalValue with EveryDays 400 fails the 1–365 range.
                    int every = job.IntervalValue ?? job.EveryDays;
                    if (every < MinEveryDays || every > MaxEveryDays)
                        errors.Add($"'Every' must be between {MinEveryDays} and {MaxEveryDays} days.");
                    break;
                }
                case "Weekly":
                {
                    // An empty parsed set, whether from a null, blank or unparseable CSV, counts
                    // as no weekday being selected.
                    var weekdays = TriggerTypes.ParseWeekdays(job.WeekdaysCsv);
                    if (weekdays.Count == 0)
                        errors.Add("At least one weekday must be selected for a Weekly trigger.");
                    break;
                }
                case "Monthly":
                {
                    int day = job.IntervalValue ?? 0;
                    // TriggerTypes.LastDayOfMonth is accepted as it is. Any other value, including
                    // a null read as 0, must lie in 1–31.
                    if (day != TriggerTypes.LastDayOfMonth && (day < MinDayOfMonth || day > MaxDayOfMonth))
                        errors.Add($"Day of month must be between {MinDayOfMonth} and {MaxDayOfMonth}, or tick 'Last day of the month'.");
                    break;
                }
                // Event-driven triggers carry no settings to check here, and they return before
                // the run-time check.
                case "OnAppStart":
                case "OnNetworkAvailable":
                case "OnUsbConnect":
                    return;
                case "OnFileChange":
                case "ContinuousProtection":
                {
                    // Scope: file-change/continuous-protection triggers watch a Folder's
                    // source directory only — a SQL Server or Full System Image source
                    // isn't a filesystem path this trigger can watch meaningfully.
                    if (job.JobType != "Folder")
                        errors.Add("On File Change and Continuous Protection triggers are only available for Folder jobs.");

                    // A null debounce becomes 0, which is below the 10-second minimum, so a
                    // missing value is reported as out of range.
                    int debounce = job.FileChangeDebounceSeconds ?? 0;
                    if (debounce < MinFileChangeDebounceSeconds || debounce > MaxFileChangeDebounceSeconds)
                        errors.Add($"File change quiet period must be between {MinFileChangeDebounceSeconds} and {MaxFileChangeDebounceSeconds} seconds.");

                    // Continuous Protection relies on Incremental Sync, which
                    // requires the Same Structure storage format.
                    if (job.TriggerType == "ContinuousProtection" && !job.SyncModeEnabled)
                        errors.Add("Continuous Protection requires Incremental Sync, which needs the Same Structure storage format — not available with encryption or an FTP destination.");
                    return;
                }
                // A null TriggerType also lands here.
                default:
                    errors.Add($"Trigger Type '{job.TriggerType}' is not recognised.");
                    return;
            }

            // This is reached only for Daily, Weekly and Monthly. A null RunTimesCsv skips the
            // check entirely, while a non-null one must both parse and yield at least one time;
            // each failure gets its own message.
            if (job.RunTimesCsv != null)
            {
                if (!TriggerTypes.TryParseRunTimes(job.RunTimesCsv, out var times))
                    errors.Add("Every run time must be a valid time of day (HH:mm).");
                else if (times.Count == 0)
                    errors.Add("At least one run time is required.");
            }
        }

        /// <summary>
        /// Every check runs whatever the earlier results were, so one job can collect several
        /// messages, in the order the checks appear. The repository is consulted only when the
        /// title is non-blank and within length.
        /// </summary>
        public static IReadOnlyList<string> Validate(Job job, IJobRepository jobRepository)
        {
            var errors = new List<string>();

            if (string.IsNullOrWhiteSpace(job.JobTitle))
                errors.Add("Job Title is required.");
            else if (job.JobTitle.Length > MaxJobTitleLength)
                errors.Add($"Job Title must be {MaxJobTitleLength} characters or fewer.");
            else
            {
                // A match with the same JobId is the job being edited, so re-saving a job never
                // conflicts with itself.
                var existing = jobRepository.GetByTitle(job.JobTitle);
                if (existing != null && existing.JobId != job.JobId)
                    errors.Add($"A job named '{job.JobTitle}' already exists — job titles must be unique.");
            }

            // Null or empty details are allowed.
            if (!string.IsNullOrEmpty(job.JobDetails) && job.JobDetails.Length > MaxJobDetailsLength)
                errors.Add($"Job Details must be {MaxJobDetailsLength} characters or fewer.");

            // A Full System Image job carries no trigger, so its trigger is not validated.
            if (job.JobType != "FullSystemImage")
                ValidateTrigger(job, errors);

            // Folder jobs need a source folder, other job types except Full System Image need a
            // server name, and Full System Image needs neither.
            if (job.JobType == "Folder")
            {
                if (string.IsNullOrWhiteSpace(job.SourceFolder))
                    errors.Add("Source Folder is required.");
                else if (job.SourceLocationType == "NetworkFolder")
                {
                    if (!IsUncPath(job.SourceFolder))
                        errors.Add("Source Folder must be a UNC path (e.g. \\\\server\\share\\folder) when Location Type is Network Folder.");
                }
                else if (!Directory.Exists(job.SourceFolder))
                    errors.Add("Source Folder does not exist.");
            }
            else if (job.JobType != "FullSystemImage"
                     && string.IsNullOrWhiteSpace(job.ServerName))
                errors.Add("Server Name is required.");

            if (job.JobType == "FullSystemImage")
                ValidateFullSystemImage(job, errors);

            // An FTP destination skips the destination-folder checks. The three FTP fields are
            // tested independently, so each missing field adds its own message.
            if (job.DestinationLocationType == "FTP")
            {
                // A partial FTP target is caught here before the job is saved,
                // instead of leaving a saved job that can never run.
                if (string.IsNullOrWhiteSpace(job.FtpProtocol))
                    errors.Add("FTP Protocol is required.");
                if (string.IsNullOrWhiteSpace(job.FtpHost))
                    errors.Add("FTP Host is required.");
                if (string.IsNullOrWhiteSpace(job.FtpUsername))
                    errors.Add("FTP Username is required.");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(job.DestinationFolder))
                    errors.Add("Destination Folder is required.");
                else if (job.DestinationLocationType == "NetworkFolder")
                {
                    if (!IsUncPath(job.DestinationFolder))
                        errors.Add("Destination Folder must be a UNC path (e.g. \\\\server\\share\\folder) when Location Type is Network Folder.");
                }
                else if (!Directory.Exists(job.DestinationFolder))
                    errors.Add("Destination Folder does not exist.");
            }

            // A non-zip job that is both FTP and encrypted receives this message and the
            // encryption one below.
            if (job.DestinationLocationType == "FTP"
                && job.StorageFormat != "CompressedZip")
                errors.Add("Storage Format must be Compressed Zip for an FTP/FTPS/SFTP destination.");

            // Encryption is a final pass over the compressed zip output, so it
            // is only allowed with the Compressed Zip storage format.
            if (job.EncryptionEnabled && job.StorageFormat != "CompressedZip")
                errors.Add("Storage Format must be Compressed Zip when encryption is enabled — encryption is applied as a final pass over the compressed backup output.");

            // An encryption-enabled job stores all of its key-material fields
            // together or none of them — a half-populated set is rejected.
            if (job.EncryptionEnabled
                && (string.IsNullOrWhiteSpace(job.EncryptionAlgorithm)
                    || string.IsNullOrWhiteSpace(job.EncryptionPasswordHashForVerification)
                    || string.IsNullOrWhiteSpace(job.EncryptionKeySalt)
                    || string.IsNullOrWhiteSpace(job.WrappedDekPassword)
                    || string.IsNullOrWhiteSpace(job.DpapiEntropy)
                    || string.IsNullOrWhiteSpace(job.WrappedDekDpapi)))
            {
                errors.Add("Encryption is enabled but its key material is incomplete — re-enter the password on the Encryption tab and save again.");
            }

            // Only Folder jobs are checked. Blank paths make the helper return false, so a missing
            // folder is not reported a second time here.
            if (job.JobType == "Folder"
                && IsDestinationSameAsOrInsideSource(job.SourceFolder, job.DestinationFolder))
                errors.Add("Destination Folder cannot be the same as, or inside, Source Folder — copying source into a destination nested inside it copies the destination into itself on every pass and never finishes.");

            if (job.StorageFormat == "CompressedZip")
            {
                // Whether a format is safe is decided by BackupZipHelper; a blank format is
                // reported first and skips that call.
                if (string.IsNullOrWhiteSpace(job.ZipFileNameFormat))
                    errors.Add("Zipped File Name Format is required when Compressed Zip is selected.");
                else if (!BackupZipHelper.IsSafeZipFileNameFormat(job.ZipFileNameFormat))
                    errors.Add("Zipped File Name Format must be one valid file name and cannot contain a drive, directory separator, or path traversal.");
            }

            // The retry interval matters only when retry is enabled; otherwise any value passes.
            if (job.RetryOnFailure && job.RetryIntervalMinutes <= 0)
                errors.Add("Retry interval minutes must be greater than 0.");

            if (job.RetentionDays < MinRetentionDays || job.RetentionDays > MaxRetentionDays)
                errors.Add($"Retention days must be between {MinRetentionDays} and {MaxRetentionDays}.");

            // Whether a deletion mode is valid is decided by DeletedItemVersioningOptions.
            if (!DeletedItemVersioningOptions.IsValid(job.RetentionDeletionMode))
                errors.Add("Retention deletion method is invalid.");

            // The mutable list is returned typed as IReadOnlyList.
            return errors;
        }

        // Distinguishes an unsafe source/destination relationship (a genuine
        // validation error) from a path that cannot be resolved, which is
        // treated as not overlapping.
        private static bool IsDestinationSameAsOrInsideSource(string sourceFolder, string destinationFolder)
        {
            // Blank paths count as not overlapping, so the required-field checks report them
            // instead.
            if (string.IsNullOrWhiteSpace(sourceFolder) || string.IsNullOrWhiteSpace(destinationFolder))
                return false;

            string source;
            string destination;
            try
            {
                source = NormalizeFullPath(sourceFolder);
                destination = NormalizeFullPath(destinationFolder);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }

            // For example, source C:\Data and destination c:\data\ both normalise to C:\Data and
            // match without regard to case.
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
                return true;

            // Appending the separator stops a sibling from matching: C:\Data2 does not start with
            // "C:\Data\", but C:\Data\Backup does.
            string sourcePrefix = source + Path.DirectorySeparatorChar;
            return destination.StartsWith(sourcePrefix, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeFullPath(string path)
        {
            // Relative paths resolve against the current directory, and trailing separators are
            // trimmed so "C:\Data\" and "C:\Data" compare equal. A root such as "C:\" becomes
            // "C:".
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool IsUncPath(string path)
        {
            // Only the two leading backslashes are checked, so "\\server\share" passes and
            // "//server/share" does not.
            return path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        // For a Local Folder destination, wbadmin's target is always a whole
        // volume, not an arbitrary folder path — so the destination has to be a
        // drive's root, and that root's physical disk can't be one of the volumes
        // this job is itself backing up.
        // Only meaningful for a Local Folder destination — a Network Folder
        // destination's physical disk isn't knowable locally at all.
        private static void ValidateFullSystemImage(Job job, List<string> errors)
        {
            // Network Folder destinations, and a blank destination that has already been reported,
            // skip every check here.
            if (job.DestinationLocationType != "LocalFolder"
                || string.IsNullOrWhiteSpace(job.DestinationFolder))
                return;

            string normalizedDestination;
            string destinationRoot;
            try
            {
                // For example, "E:\" and its root "E:\" both normalise to "E:" and pass, while
                // "E:\Backups" stays "E:\Backups" and fails. A null root becomes an empty string,
                // which GetFullPath rejects with ArgumentException, so the check is skipped.
                normalizedDestination = NormalizeFullPath(job.DestinationFolder);
                destinationRoot = NormalizeFullPath(Path.GetPathRoot(job.DestinationFolder) ?? string.Empty);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return;
            }

            if (!string.Equals(normalizedDestination, destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                errors.Add("Destination Folder must be a dedicated drive root (e.g. E:\\), not a subfolder, for a Full System Image job — wbadmin backs up to a whole volume, not an arbitrary folder path. Choose an empty, dedicated drive, or use a Network Folder destination instead.");
                return;
            }

            // If the destination's disk cannot be determined, the overlap check is skipped rather
            // than reported.
            var destinationDisk = PhysicalDiskCorrelationService.GetPhysicalDiskIndex(job.DestinationFolder);
            if (destinationDisk == null)
                return;

            // C: is always treated as imaged, and any extra volumes come from the CSV, trimmed,
            // with empty entries dropped. For example, "D:, E:" gives C:, D:, E:.
            var volumesBeingBackedUp = new List<string> { "C:" };
            if (!string.IsNullOrWhiteSpace(job.SystemImageAdditionalVolumesCsv))
                volumesBeingBackedUp.AddRange(job.SystemImageAdditionalVolumesCsv.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()));

            foreach (var volume in volumesBeingBackedUp)
            {
                var diskOfVolume = PhysicalDiskCorrelationService.GetPhysicalDiskIndex(volume);
                // A volume whose disk is unknown is never treated as a match. The first match adds
                // one message and returns, so later volumes are not reported.
                if (diskOfVolume != null && diskOfVolume == destinationDisk)
                {
                    errors.Add($"Destination Folder is on the same physical disk as '{volume}', which this job is imaging — wbadmin cannot back up a disk onto itself. Choose a destination on a different physical disk, or a Network Folder destination.");
                    return;
                }
            }
        }

        // Lets a caller (the UI) detect a trigger-related validation error
        // without having to parse sentence text itself.
        public static readonly IReadOnlyList<string> TriggerErrorMarkers = new[]
        {
            "'Every'",
            "Trigger Type",
            "Interval",
            "run time",
            "weekday",
            "Day of month",
            "On File Change",
            "File change quiet period",
            "Continuous Protection",
        };
    }
}
