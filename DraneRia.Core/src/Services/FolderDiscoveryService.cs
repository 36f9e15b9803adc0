using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneRia.Core.Data;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Intelli Data Discovery's passive folder scanner: walks a handful of top-level watch
    /// roots' immediate children — never a full-drive crawl of candidates, and never more than two
    /// levels deep (a child is expanded one more level only when it qualifies as a large mixed
    /// workspace) — aggregates a lightweight summary per child (file count, total size, a
    /// FrequencyEstimate, a confidence level) and records anything that clears the activity/size
    /// thresholds as a 'DiscoveredItem' with Status 'New'. Nothing is ever modified, created, or
    /// deleted on disk here — purely a read-only pass.
    /// </summary>
    public sealed class FolderDiscoveryService
    {
        /// <summary>
        /// 52428800 = 50 * 1024 * 1024.
        /// </summary>
        private const long CandidateSizeThresholdBytes = 52428800; // 50 MB
        private const int CandidateFileCountThreshold = 20;
        private const int RecentActivityWindowDays = 7;
        private const int FrequencyLookbackDays = 30;

        /// <summary>
        /// A child folder whose own total size is at least this much AND which itself immediately
        /// contains two or more separate subdirectories (i.e. looks like a mixed workspace) is not
        /// recorded as a single candidate up front — instead the scan expands it one more level
        /// (same candidate rules apply to each of its own children) before deciding what, if
        /// anything, is worth surfacing.
        /// </summary>
        private const long LargeHeterogeneousSizeThresholdBytes = 262144000; // 250 MB

        /// <summary>
        /// Depth 1 is a watch root's own children, and depth 2 is their children, so expansion
        /// stops after one extra level.
        /// </summary>
        private const int MaxCandidateDepthBelowWatchRoot = 2;

        /// <summary>
        /// Directory names that are always excluded, both as candidates and while scanning.
        /// </summary>
        private static readonly string[] HardExcludedDirectoryNames =
        {
            "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin",
            "System Volume Information", "node_modules", ".git", "Temp", "Tmp", "Cache", "Cache2",
            "GPUCache", "Code Cache", "CrashDumps", "INetCache", "WebCache", "CacheStorage",
            "Service Worker", "Packages"
        };

        private static readonly string[] UserProfileSubfolders = { "Documents", "Desktop", "Pictures", "Videos" };

        private readonly IJobRepository _jobRepository;
        private readonly IDiscoveredItemRepository _discoveredItemRepository;
        private readonly IAppSettingsRepository _appSettingsRepository;
        private readonly FileLogger _fileLogger;

        public FolderDiscoveryService(IJobRepository jobRepository, IDiscoveredItemRepository discoveredItemRepository, IAppSettingsRepository appSettingsRepository, FileLogger fileLogger)
        {
            _jobRepository = jobRepository;
            _discoveredItemRepository = discoveredItemRepository;
            _appSettingsRepository = appSettingsRepository;
            _fileLogger = fileLogger;
        }

        /// <summary>
        /// Full default pass over BuildWatchRoots (every fixed local drive's root + the
        /// Documents/Desktop/Pictures/Videos folders of every local user profile + any
        /// comma-separated IntelliDiscoveryAdditionalWatchRootsCsv entries).
        /// Also stamps IntelliDiscoveryLastAnalyzedDate on completion
        /// so the scheduler can tell how long it has been since the last pass.
        /// </summary>
        public int Analyze(IProgress<int> progress = null)
        {
            // The timestamp is stamped only after the scan returns. A scan that throws leaves the
            // previous date in place, so the scheduler treats the pass as still due.
            int result = AnalyzeRoots(BuildWatchRoots(), progress);
            _appSettingsRepository.Set("IntelliDiscoveryLastAnalyzedDate", DateTime.Now.ToString("O"));
            return result;
        }

        /// <summary>
        /// Analysis over an explicit list of folder paths: the same passive, read-only
        /// candidate-evaluation pass as Analyze(), just with the caller's own root list.
        /// Does NOT update the LastAnalyzed timestamp.
        /// </summary>
        public int AnalyzeRoots(IReadOnlyList<string> watchRoots, IProgress<int> progress = null)
        {
            IReadOnlyList<Job> allJobs = _jobRepository.GetAll();
            // Only Folder jobs with a source folder count as covering paths. Other job types never
            // hide a folder from discovery.
            List<string> existingJobSourcePaths = allJobs
                .Where(delegate(Job j) { return j.JobType == "Folder" && !string.IsNullOrWhiteSpace(j.SourceFolder); })
                .Select(delegate(Job j) { return j.SourceFolder; })
                .ToList();
            DateTime now = DateTime.Now;
            int totalRecorded = 0;

            for (int i = 0; i < watchRoots.Count; i++)
            {
                string root = watchRoots[i];
                // A root inside an existing job's source is skipped whole, because everything
                // below it is covered too.
                if (Directory.Exists(root) && !IsPathCoveredByExistingJob(root, existingJobSourcePaths))
                {
                    totalRecorded += EvaluateChildCandidates(root, existingJobSourcePaths, allJobs, now, depth: 1);
                }
                if (progress != null)
                {
                    // Progress is counted per root, not per folder. With 4 roots it reports 25,
                    // 50, 75 and 100. Math.Max guards against dividing by zero on an empty list,
                    // which reports nothing.
                    progress.Report((i + 1) * 100 / Math.Max(1, watchRoots.Count));
                }
            }

            return totalRecorded;
        }

        /// <summary>
        /// Evaluates every immediate subdirectory of <paramref name="parent"/> against the
        /// candidate rules (skip-list, excluded paths, already-covered-by-a-job, scan, upsert). A
        /// qualifying child that is large and heterogeneous is expanded exactly one more level; if
        /// that level records anything, those children are recorded instead of the parent.
        /// Depth is capped (MaxCandidateDepthBelowWatchRoot) so this expansion can't recurse
        /// without bound. Returns the count of individual items recorded or refreshed.
        /// </summary>
        private int EvaluateChildCandidates(string parent, IReadOnlyList<string> existingJobSourcePaths, IReadOnlyList<Job> allJobs, DateTime now, int depth)
        {
            // This is recomputed on every recursion level, so each call resolves the database path
            // again.
            List<string> excludedFullPaths = GetExcludedFullPaths();
            int recorded = 0;

            foreach (string child in SafeEnumerateDirectories(parent))
            {
                if (IsHardExcludedDirectoryName(Path.GetFileName(child)))
                {
                    continue;
                }
                if (excludedFullPaths.Any(delegate(string excluded) { return string.Equals(NormalizeFullPathSafe(child), excluded, StringComparison.OrdinalIgnoreCase); }))
                {
                    continue;
                }
                if (IsPathCoveredByExistingJob(child, existingJobSourcePaths))
                {
                    continue;
                }

                FolderScanResult scanResult = ScanFolder(child, now);
                // A child that fails the candidate test is never expanded, so its subfolders are
                // not looked at even if one of them would qualify.
                if (!IsCandidate(scanResult, now))
                {
                    continue;
                }

                if (depth < FolderDiscoveryService.MaxCandidateDepthBelowWatchRoot && IsLargeHeterogeneous(child, scanResult))
                {
                    int deeperRecorded = EvaluateChildCandidates(child, existingJobSourcePaths, allJobs, now, depth + 1);
                    // When no grandchild qualifies, the loop falls through and the large parent is
                    // recorded itself, so a qualifying folder is never silently lost.
                    if (deeperRecorded > 0)
                    {
                        recorded += deeperRecorded;
                        continue; // big mixed parent expanded: its own level recorded its qualifying children instead
                    }
                }

                // The count goes up before the upsert. A candidate that the upsert discards, or
                // that is Dismissed, is still counted.
                recorded++;
                UpsertCandidate(child, scanResult, allJobs);
            }

            return recorded;
        }

        private static bool IsLargeHeterogeneous(string path, FolderScanResult scanResult)
        {
            if (scanResult.TotalSizeBytes < FolderDiscoveryService.LargeHeterogeneousSizeThresholdBytes)
            {
                return false;
            }
            // Heterogeneous only if AT LEAST two child subdirs exist — a single-child folder, however
            // large, isn't a workspace worth the extra expansion level.
            int childCount = SafeEnumerateDirectories(path).Take(2).Count();
            // Take(2) stops enumerating once two subdirectories are seen. An unreadable folder
            // counts as zero and so is never expanded.
            return childCount >= 2;
        }

        private void UpsertCandidate(string path, FolderScanResult scanResult, IReadOnlyList<Job> allJobs)
        {
            // The folder may have vanished between the scan and this point.
            if (!Directory.Exists(path))
            {
                _fileLogger.Log("Intelli Discovery: discarded a candidate folder suggestion because its constructed path does not actually exist on disk: '" + path + "'.");
                return;
            }

            DiscoveredItem existing = _discoveredItemRepository.GetByTypeAndPath("Folder", path);

            // A folder the user dismissed is never reopened or refreshed by later scans.
            if (existing != null && existing.Status == "Dismissed")
            {
                return;
            }

            string frequency = EstimateFrequency(scanResult.ActiveDaysInLast30);

            if (existing == null)
            {
                DiscoveredItem newItem = new DiscoveredItem();
                newItem.ItemType = "Folder";
                newItem.PathOrServerInstance = path;
                // New items are always given High confidence. No other level is set here.
                newItem.ConfidenceLevel = "High";
                newItem.FileCount = scanResult.FileCount;
                newItem.TotalSizeBytes = scanResult.TotalSizeBytes;
                newItem.LastModifiedDate = scanResult.LastModifiedDate;
                newItem.FrequencyEstimate = frequency;
                newItem.FirstDetectedDate = DateTime.Now;
                newItem.LastSeenDate = DateTime.Now;
                newItem.Status = "New";
                _discoveredItemRepository.Add(newItem);
                return;
            }

            existing.FileCount = scanResult.FileCount;
            existing.TotalSizeBytes = scanResult.TotalSizeBytes;
            existing.LastModifiedDate = scanResult.LastModifiedDate;
            existing.FrequencyEstimate = frequency;
            existing.LastSeenDate = DateTime.Now;

            // A JobCreated item goes back to New when its job was deleted, changed type, or no
            // longer covers this path.
            if (existing.Status == "JobCreated" && !IsLinkedFolderJobStillCovering(existing.LinkedJobId, path, allJobs))
            {
                existing.Status = "New";
                existing.LinkedJobId = null;
            }

            _discoveredItemRepository.Update(existing);
        }

        private static bool IsLinkedFolderJobStillCovering(int? linkedJobId, string path, IReadOnlyList<Job> allJobs)
        {
            if (!linkedJobId.HasValue)
            {
                return false;
            }
            Job linkedJob = allJobs.FirstOrDefault(delegate(Job j) { return j.JobId == linkedJobId.Value; });
            if (linkedJob == null || linkedJob.JobType != "Folder" || string.IsNullOrWhiteSpace(linkedJob.SourceFolder))
            {
                return false;
            }
            return IsPathCoveredByExistingJob(path, new List<string> { linkedJob.SourceFolder });
        }

        /// <summary>
        /// Not a pure activity gate: a folder qualifies when its own totals alone are
        /// already large/busy enough to be worth surfacing — more than 20 files or more than
        /// 50 MB — OR when its newest file was modified within the trailing 7 days.
        /// </summary>
        private static bool IsCandidate(FolderScanResult result, DateTime now)
        {
            // The limits are strict: exactly 20 files or exactly 50 MB is not large enough on its
            // own.
            bool largeEnough = result.FileCount > FolderDiscoveryService.CandidateFileCountThreshold || result.TotalSizeBytes > FolderDiscoveryService.CandidateSizeThresholdBytes;
            if (largeEnough)
            {
                return true;
            }
            if (result.LastModifiedDate.HasValue)
            {
                // A folder with no files has no LastModifiedDate and so is never a candidate
                // unless it is large.
                return result.LastModifiedDate.Value >= now.AddDays(-FolderDiscoveryService.RecentActivityWindowDays);
            }
            return false;
        }

        /// <summary>
        /// FrequencyEstimate is a score derived from how many distinct recent days a folder showed
        /// activity over the last 30 days — a rough heuristic to help the user pick sensible
        /// scheduling later, not a precise measurement.
        /// </summary>
        public static string EstimateFrequency(int activeDaysInLast30)
        {
            // The thresholds are checked from the top down. For example, 12 active days gives
            // EveryFewDays and 3 gives Every2Weeks. Zero days, or a negative value, gives Rarely.
            if (activeDaysInLast30 >= 20)
            {
                return "Daily";
            }
            if (activeDaysInLast30 >= 10)
            {
                return "EveryFewDays";
            }
            if (activeDaysInLast30 >= 4)
            {
                return "Weekly";
            }
            if (activeDaysInLast30 >= 2)
            {
                return "Every2Weeks";
            }
            if (activeDaysInLast30 == 1)
            {
                return "Monthly";
            }
            return "Rarely";
        }

        /// <summary>
        /// True if the candidate path is identical to, or is nested strictly inside, any
        /// existing folder Job's SourceFolder — those folders are already covered by a scheduled
        /// backup and shouldn't be re-advertised as new discoveries.
        /// </summary>
        public static bool IsPathCoveredByExistingJob(string candidatePath, IReadOnlyList<string> existingJobSourcePaths)
        {
            string normalizedCandidate;
            try { normalizedCandidate = NormalizeFullPath(candidatePath); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return false; }

            foreach (string existing in existingJobSourcePaths)
            {
                string normalizedExisting;
                try { normalizedExisting = NormalizeFullPath(existing); }
                catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { continue; }

                if (string.Equals(normalizedCandidate, normalizedExisting, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // The trailing separator keeps a sibling like C:\Data2 from matching the job
                // source C:\Data. It is not appended when the path already ends in one, as a drive
                // root like C:\ does.
                string existingWithSeparator = normalizedExisting.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? normalizedExisting
                    : normalizedExisting + Path.DirectorySeparatorChar;
                if (normalizedCandidate.StartsWith(existingWithSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static string NormalizeFullPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // A drive root keeps its trailing separator, because trimming C:\ to C: would make it
            // a drive-relative path.
            if (string.Equals(fullPath, Path.GetPathRoot(fullPath), StringComparison.OrdinalIgnoreCase))
            {
                return fullPath;
            }
            return fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        public static bool IsHardExcludedDirectoryName(string directoryName)
        {
            return HardExcludedDirectoryNames.Any(delegate(string excluded) { return string.Equals(excluded, directoryName, StringComparison.OrdinalIgnoreCase); });
        }

        /// <summary>Default watch roots: every FIXED LOCAL DRIVE's own ROOT, the well-known
        /// Documents/Desktop/Pictures/Videos folders under each immediate child of
        /// %USERPROFILE%'s own parent directory (every local user account, not just the one
        /// running this app), PLUS any additional watch root(s) from the comma-separated
        /// 'IntelliDiscoveryAdditionalWatchRootsCsv' app-setting. Entries are normalized and
        /// de-duplicated case-insensitively; entries that can't be normalized are dropped.</summary>
        private List<string> BuildWatchRoots()
        {
            List<string> roots = new List<string>();

            foreach (DriveInfo drive in SafeGetFixedDrives())
            {
                // A drive root is a watch root, but only its immediate children are evaluated as
                // candidates, never the root itself.
                roots.Add(drive.RootDirectory.FullName);
            }

            // The parent of the current user's profile is taken as the folder that holds all local
            // accounts. A null or missing parent skips the per-user roots.
            string usersRoot = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (!string.IsNullOrEmpty(usersRoot) && Directory.Exists(usersRoot))
            {
                foreach (string accountDir in SafeEnumerateDirectories(usersRoot))
                {
                    foreach (string subfolderName in UserProfileSubfolders)
                    {
                        string candidate = Path.Combine(accountDir, subfolderName);
                        if (Directory.Exists(candidate))
                        {
                            roots.Add(candidate);
                        }
                    }
                }
            }

            string extra = _appSettingsRepository.Get("IntelliDiscoveryAdditionalWatchRootsCsv");
            if (!string.IsNullOrWhiteSpace(extra))
            {
                // Entries are split on commas only, so a path that contains a comma cannot be
                // configured here.
                roots.AddRange(extra.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate(string r) { return r.Trim(); }));
            }

            return roots
                .Select(delegate(string r) { try { return NormalizeFullPath(r); } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return null; } })
                .Where(delegate(string r) { return r != null; })
                .Cast<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static IEnumerable<DriveInfo> SafeGetFixedDrives()
        {
            // Drives that are not ready, such as ones whose IsReady throws, are left out so that
            // reading RootDirectory cannot fail on them.
            try { return DriveInfo.GetDrives().Where(delegate(DriveInfo d) { return d.DriveType == DriveType.Fixed && SafeIsReady(d); }).ToList(); }
            catch (IOException) { return Array.Empty<DriveInfo>(); }
        }

        private static bool SafeIsReady(DriveInfo drive)
        {
            try { return drive.IsReady; } catch (IOException) { return false; }
        }

        private static IEnumerable<string> SafeEnumerateDirectories(string path)
        {
            // ToList forces enumeration inside the try. A lazy enumerator would throw later,
            // outside this catch.
            try { return Directory.EnumerateDirectories(path).ToList(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException) { return Array.Empty<string>(); }
        }

        /// <summary>
        /// Iterative, stack-based walk: every subdirectory's own name is checked against the
        /// skip-list (and the excluded full paths) BEFORE it is queued, so excluded trees are
        /// pruned entirely instead of being enumerated first. Catches
        /// UnauthorizedAccess/IOException per directory listing and per file so one unreadable
        /// subfolder or file doesn't abort the whole scan.
        /// </summary>
        private static FolderScanResult ScanFolder(string root, DateTime now)
        {
            FolderScanResult result = new FolderScanResult();
            HashSet<DateTime> activeDays = new HashSet<DateTime>();
            DateTime lookbackCutoff = now.AddDays(-FolderDiscoveryService.FrequencyLookbackDays);
            List<string> excludedFullPaths = GetExcludedFullPaths();

            Stack<string> pending = new Stack<string>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                string folder = pending.Pop();

                IReadOnlyList<string> files;
                IReadOnlyList<string> subDirectories;
                try
                {
                    // Files and subdirectories are listed together, so if either listing fails the
                    // whole folder is skipped, including its files.
                    files = Directory.EnumerateFiles(folder).ToList();
                    // Symbolic links and junctions are not followed: one that points back up the
                    // tree (e.g. /usr/bin/X11 -> .) would make the walk endless.
                    subDirectories = Directory.EnumerateDirectories(folder).Where(delegate(string d) { return (File.GetAttributes(d) & FileAttributes.ReparsePoint) == 0; }).ToList();
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
                {
                    continue;
                }

                foreach (string file in files)
                {
                    try
                    {
                        FileInfo info = new FileInfo(file);
                        result.FileCount++;
                        result.TotalSizeBytes += info.Length;
                        // Local LastWriteTime is used so that activeDays counts local calendar
                        // days.
                        DateTime modified = info.LastWriteTime;
                        if (!result.LastModifiedDate.HasValue || modified > result.LastModifiedDate.Value)
                        {
                            result.LastModifiedDate = modified;
                        }
                        if (modified >= lookbackCutoff)
                        {
                            // Only the date part is kept, so many edits on one day count as a
                            // single active day.
                            activeDays.Add(modified.Date);
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Skip an unreadable file and continue the scan rather than aborting.
                    }
                }

                foreach (string subDirectory in subDirectories)
                {
                    if (FolderDiscoveryService.IsHardExcludedDirectoryName(Path.GetFileName(subDirectory)))
                    {
                        continue;
                    }
                    if (excludedFullPaths.Any(delegate(string excluded) { return string.Equals(NormalizeFullPathSafe(subDirectory), excluded, StringComparison.OrdinalIgnoreCase); }))
                    {
                        continue;
                    }
                    pending.Push(subDirectory);
                }
            }

            result.ActiveDaysInLast30 = activeDays.Count;
            return result;
        }

        private static List<string> GetExcludedFullPaths()
        {
            // The application's own folder, and the database folder below, are excluded so the
            // tool never suggests backing up itself.
            List<string> excludedPaths = new List<string> { NormalizeFullPathSafe(AppContext.BaseDirectory) };
            try
            {
                string databaseDir = Path.GetDirectoryName(DatabasePathResolver.Resolve());
                if (!string.IsNullOrEmpty(databaseDir))
                {
                    excludedPaths.Add(NormalizeFullPathSafe(databaseDir));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The application base directory exclusion is still meaningful on its own,
                // so a failure resolving the database directory doesn't fail the whole scan.
            }
            // This drops an empty entry, for instance if the base directory normalized to an empty
            // string.
            return excludedPaths.Where(delegate(string p) { return !string.IsNullOrEmpty(p); }).ToList();
        }

        /// <summary>Returns the raw path unchanged if it can't be normalized rather than
        /// aborting the whole scan over one odd path.</summary>
        private static string NormalizeFullPathSafe(string path)
        {
            try { return NormalizeFullPath(path); }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException) { return path; }
        }

        private sealed class FolderScanResult
        {
            public int FileCount { get; set; }
            public long TotalSizeBytes { get; set; }
            public DateTime? LastModifiedDate { get; set; }
            public int ActiveDaysInLast30 { get; set; }
        }
    }
}
