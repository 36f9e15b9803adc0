using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace JalmeVex
{
    internal static class Program
    {
        private const string MainAppExeFileName = "Dorrarel.exe";
        private const string LegacyPreRenameMainAppExeFileName = "DraneRia.UI.exe";

        // Deliberately preserved across updates — never overwritten, and never moved into
        // the .bak directory or otherwise disturbed. The updater's own .exe is also excluded.
        private static readonly string[] ExcludedTopLevelEntries =
        {
            "appdata.db",
            "logs",
            "install-config.ini",
            "JalmeVex.exe",
            "UpdateFailure.log"
        };

        // Give the main app 2 minutes to exit before giving up, rather than hanging forever
        // if it somehow survives.
        private static readonly TimeSpan MainProcessExitTimeout = TimeSpan.FromMinutes(2);

        // How long a freshly relaunched application must keep running (not merely start) before the
        // update is considered good.
        private static readonly TimeSpan RelaunchWatchWindow = TimeSpan.FromSeconds(5);

        // Populated in Main() with a file next to the updater itself — used to surface failures
        // even when nobody is watching the console window.
        private static string _failureLogPath = string.Empty;

        private static int Main(string[] args)
        {
            // BaseDirectory is the updater's own folder, so the log sits in the install directory,
            // where it is among the kept entries.
            _failureLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateFailure.log");

            // args[2] must parse as an int process ID. Extra arguments beyond the third are
            // ignored.
            if (args.Length < 3 || !int.TryParse(args[2], out int mainProcessId))
            {
                LogFailure("JalmeVex was launched with invalid/missing arguments. " +
                           "Expected: JalmeVex.exe \"<stagingFolder>\" \"<installDirectory>\" <mainProcessId>. " +
                           "Update apply aborted.");
                // Exit code 1 means failure throughout Main. Only a confirmed stable relaunch
                // returns 0.
                return 1;
            }

            string stagingFolder = args[0];
            string installDirectory = args[1];

            Console.WriteLine("DORRAREL — applying update...");

            // Staging folder problems are detected here, deliberately BEFORE the install dir is
            // touched — a missing staging folder must never trigger a rollback's recursive delete.
            if (!Directory.Exists(stagingFolder))
            {
                LogFailure($"Staging folder '{stagingFolder}' does not exist. Update apply aborted — no files were changed.");
                return 1;
            }

            if (!Directory.Exists(installDirectory))
            {
                LogFailure($"Install directory '{installDirectory}' does not exist. Update apply aborted.");
                return 1;
            }

            Console.WriteLine("Waiting for the running application to close...");
            bool processExited = WaitForMainProcessExit(mainProcessId);
            if (!processExited)
            {
                LogFailure($"The main application (process ID {mainProcessId}) did not exit within " +
                           $"{MainProcessExitTimeout.TotalSeconds:F0} seconds. Update apply aborted — no files were changed.");
                return 1;
            }

            // The trim keeps the backup a sibling of the install folder: "C:\Apps\Dorrarel\"
            // becomes "C:\Apps\Dorrarel.bak". Without it the result would be
            // "C:\Apps\Dorrarel\.bak", a folder inside the install directory that PrepareBackup
            // would then try to move into itself.
            string backupDirectory = installDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + ".bak";

            Console.WriteLine("Backing up the current version...");
            try
            {
                PrepareBackup(installDirectory, backupDirectory);

                Console.WriteLine("Installing the update...");
                CopyStagedFiles(stagingFolder, installDirectory);

                // Removes the executable left over from before the rename. Safe now: the old process
                // was confirmed to have exited earlier in this same run. No-op on a normal upgrade.
                DeleteLegacyPreRenameMainExe(installDirectory);
            }
            catch (Exception ex)
            {
                LogFailure($"Failed while replacing application files: {ex}. Attempting to roll back...");
                // Rollback runs even if PrepareBackup failed part-way. Entries still in the
                // install directory are then deleted as leftovers.
                RollbackAndRelaunchOldVersion(installDirectory, backupDirectory);
                return 1;
            }

            Console.WriteLine("Relaunching the application...");
            // Only reports success once the process has actually appeared and then survived.
            bool relaunchSucceeded = TryRelaunchAndWatch(installDirectory);
            if (relaunchSucceeded)
            {
                // The backup is kept until the new version has been up and stable for
                // RelaunchWatchWindow, which is exactly what TryRelaunchAndWatch already waited for.
                TryDeleteBackup(backupDirectory);
                return 0;
            }

            // The new files were copied, but the relaunch never confirmed a stable process.
            LogFailure("The updated application failed to start (it crashed or exited immediately after relaunch). " +
                       "Rolling back to the previous version...");
            // The shell may still bring the new version up after the watch window. It is looked
            // for over one more window and stopped, so its locked files cannot break the rollback.
            DateTime lateStartDeadline = DateTime.UtcNow + RelaunchWatchWindow;
            while (DateTime.UtcNow < lateStartDeadline)
            {
                using (Process lateStart = FindProcessByExePath(Path.Combine(installDirectory, MainAppExeFileName)))
                {
                    if (lateStart != null)
                    {
                        try
                        {
                            lateStart.Kill();
                            lateStart.WaitForExit();
                        }
                        catch (InvalidOperationException)
                        {
                            // It exited between the lookup and the kill.
                        }
                        break;
                    }
                }
                Thread.Sleep(250);
            }

            // The new files are still in place here, and the rollback replaces them with the
            // backup.
            RollbackAndRelaunchOldVersion(installDirectory, backupDirectory);
            return 1;
        }

        /// <summary>
        /// Returns true when the process is gone or exits within MainProcessExitTimeout. Returns
        /// false only on timeout.
        /// </summary>
        private static bool WaitForMainProcessExit(int processId)
        {
            Process process;
            try
            {
                // GetProcessById throws ArgumentException when no process has that ID, so a
                // process that is already gone counts as exited.
                process = Process.GetProcessById(processId);
            }
            catch (ArgumentException)
            {
                // Already exited
                return true;
            }

            using (process)
            {
                // HasExited is polled rather than WaitForExit(timeout) called, because Mono's
                // WaitForExit returns false at once for a process this one did not start.
                DateTime deadline = DateTime.UtcNow + MainProcessExitTimeout;
                while (!process.HasExited)
                {
                    if (DateTime.UtcNow >= deadline) return false;
                    Thread.Sleep(250);
                }
                return true;
            }
        }

        /// <summary>
        /// Moves rather than copies, so afterwards the install directory holds only the excluded
        /// entries. If a move throws part-way through, entries are split between the two folders,
        /// and the caller's rollback handles that.
        /// </summary>
        private static void PrepareBackup(string installDirectory, string backupDirectory)
        {
            // Only one backup is ever kept — the folder from any previous update is replaced, not accumulated.
            if (Directory.Exists(backupDirectory))
            {
                // Any earlier backup is deleted before this run's files are moved in. Two runs
                // therefore never mix in one folder.
                Directory.Delete(backupDirectory, recursive: true);
            }
            Directory.CreateDirectory(backupDirectory);

            // Backing up means moving every top-level entry that isn't excluded.
            foreach (string filePath in Directory.GetFiles(installDirectory))
            {
                // Skipping JalmeVex.exe matters here: the running updater's own executable cannot
                // be moved out from under it.
                if (IsExcluded(Path.GetFileName(filePath))) continue;
                File.Move(filePath, Path.Combine(backupDirectory, Path.GetFileName(filePath)));
            }
            foreach (string directoryPath in Directory.GetDirectories(installDirectory))
            {
                if (IsExcluded(Path.GetFileName(directoryPath))) continue;
                Directory.Move(directoryPath, Path.Combine(backupDirectory, Path.GetFileName(directoryPath)));
            }
        }

        /// <summary>
        /// Installs into the install directory, which at this point contains only the excluded
        /// entries.
        /// </summary>
        private static void CopyStagedFiles(string stagingFolder, string installDirectory)
        {
            CopyDirectoryRecursive(stagingFolder, installDirectory, isTopLevel: true);
        }

        private static void CopyDirectoryRecursive(string sourceDirectory, string destinationDirectory, bool isTopLevel)
        {
            Directory.CreateDirectory(destinationDirectory);

            foreach (string filePath in Directory.GetFiles(sourceDirectory))
            {
                string fileName = Path.GetFileName(filePath);
                // Exclusions apply only to top-level names. A nested folder or file called "logs"
                // or "appdata.db" is copied like any other entry.
                if (isTopLevel && IsExcluded(fileName)) continue;
                // overwrite is true because excluded entries and anything PrepareBackup could not
                // move may already exist at the destination.
                File.Copy(filePath, Path.Combine(destinationDirectory, fileName), overwrite: true);
            }

            foreach (string directoryPath in Directory.GetDirectories(sourceDirectory))
            {
                string directoryName = Path.GetFileName(directoryPath);
                if (isTopLevel && IsExcluded(directoryName)) continue;
                // Only the first level passes isTopLevel as true. Every deeper level copies
                // everything.
                CopyDirectoryRecursive(directoryPath, Path.Combine(destinationDirectory, directoryName), isTopLevel: false);
            }
        }

        // Only removes the specific known pre-rename exe (and its companion .pdb/.config), never an
        // arbitrary name.
        // Best-effort only: the update itself already succeeded — a stale-but-harmless leftover
        // shouldn't be able to throw away a perfectly good update via rollback.
        private static void DeleteLegacyPreRenameMainExe(string installDirectory)
        {
            // For the legacy name this yields the .exe, "DraneRia.UI.exe.config" and
            // "DraneRia.UI.pdb".
            string[] candidates =
            {
                LegacyPreRenameMainAppExeFileName,
                LegacyPreRenameMainAppExeFileName + ".config",
                Path.GetFileNameWithoutExtension(LegacyPreRenameMainAppExeFileName) + ".pdb"
            };

            foreach (string candidate in candidates)
            {
                string path = Path.Combine(installDirectory, candidate);
                if (!File.Exists(path)) continue; // normal path: only present on the one transitional upgrade

                Exception lastError = null;
                // At most 5 attempts with 500 ms pauses, so a locked file delays the run by about
                // 2.5 seconds before it is logged and left in place.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try
                    {
                        File.Delete(path);
                        Console.WriteLine($"Removed pre-rename file '{candidate}'.");
                        // Reset after a successful delete, so earlier failed attempts on the same
                        // file do not produce a failure log entry.
                        lastError = null;
                    }
                    catch (Exception ex)
                    {
                        // Windows can keep the old process's file handle alive a beat past its exit.
                        lastError = ex;
                        Thread.Sleep(500);
                        continue;
                    }
                    // Reached only when File.Delete did not throw. A failed attempt continues the
                    // loop instead.
                    break;
                }
                if (lastError != null)
                {
                    LogFailure($"Update applied, but the old pre-rename file '{candidate}' could not be removed automatically: " +
                               $"{lastError.Message}");
                }
            }
        }

        // Returns true only if a process with the expected main .exe name actually appeared in the
        // process list shortly after launch, and survived RelaunchWatchWindow without exiting —
        // "I called Start()" is not the same thing as "the app works".
        private static bool TryRelaunchAndWatch(string installDirectory)
        {
            // Only the current main exe name is launched, on rollback too. A restored pre-rename
            // version therefore fails this check.
            string exePath = Path.Combine(installDirectory, MainAppExeFileName);
            if (!File.Exists(exePath))
            {
                LogFailure($"'{exePath}' was not found after copying the update files.");
                return false;
            }

            // Launched via explorer.exe (UseShellExecute) rather than directly, so the application
            // is started through the user's own shell instead of inheriting this process's token.
            try
            {
                // Process.Start here returns the explorer.exe process, not the application. The
                // application itself is found later by its path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"\"{exePath}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LogFailure($"Failed to launch '{exePath}': {ex.Message}");
                return false;
            }

            return WaitForProcessToAppearAndSurvive(exePath, RelaunchWatchWindow);
        }

        // explorer.exe hands off to the shell and never gives back the final process' identity, so
        // this looks the process up by name and then matches its module path.
        private static bool WaitForProcessToAppearAndSurvive(string exePath, TimeSpan watchWindow)
        {
            DateTime deadline = DateTime.UtcNow + watchWindow;
            Process found = null;

            while (DateTime.UtcNow < deadline)
            {
                found = FindProcessByExePath(exePath);
                if (found != null) break;
                Thread.Sleep(250);
            }

            if (found == null) return false;

            using (found)
            {
                // Both phases share one deadline measured from launch. If the process takes 4 of
                // the 5 seconds to appear, it only has to survive about 1 more second.
                TimeSpan remaining = deadline - DateTime.UtcNow;

                // WaitForExit returns true if the process exited within the remaining window —
                // that's a failure, the app crashed right after start.
                if (remaining > TimeSpan.Zero && found.WaitForExit((int)remaining.TotalMilliseconds)) return false;
                // If the search used up the whole window, remaining is zero or negative and
                // WaitForExit is skipped. This HasExited check is then the only proof that the
                // process survived.
                return !found.HasExited;
            }
        }

        private static Process FindProcessByExePath(string exePath)
        {
            // Process names carry no extension, so "Dorrarel.exe" is searched as "Dorrarel". The
            // full path comparison then rules out a same-named program elsewhere.
            string processName = Path.GetFileNameWithoutExtension(exePath);
            foreach (Process candidate in Process.GetProcessesByName(processName))
            {
                bool match;
                try
                {
                    // MainModule can throw for a process this one may not inspect. That counts as
                    // no match rather than aborting the search.
                    match = string.Equals(candidate.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    match = false;
                }

                if (match) return candidate;
                // Non-matching candidates are disposed here. A matching one is returned
                // undisposed, and the caller owns it.
                candidate.Dispose();
            }
            return null;
        }

        private static void RollbackAndRelaunchOldVersion(string installDirectory, string backupDirectory)
        {
            try
            {
                // Checked before anything is deleted, so without a backup the install directory is
                // left untouched.
                if (!Directory.Exists(backupDirectory))
                {
                    LogFailure("No backup was available to roll back to — the installation may be left in a broken state. " +
                               "Manual repair (re-running Setup, or an xcopy of a known-good publish\\ output) is required.");
                    return;
                }

                // Remove every entry that isn't excluded — leftovers from the partially-copied new version.
                foreach (string filePath in Directory.GetFiles(installDirectory))
                {
                    if (IsExcluded(Path.GetFileName(filePath))) continue;
                    // Deletion failures are logged rather than thrown, so one locked file does not
                    // stop the cleanup of the remaining entries.
                    TryDelete(filePath, isDirectory: false);
                }
                foreach (string directoryPath in Directory.GetDirectories(installDirectory))
                {
                    if (IsExcluded(Path.GetFileName(directoryPath))) continue;
                    TryDelete(directoryPath, isDirectory: true);
                }

                // The install directory is cleared first because File.Move and Directory.Move
                // throw when the destination name already exists. A leftover that TryDelete could
                // not remove makes the restore throw into the outer catch.
                foreach (string filePath in Directory.GetFiles(backupDirectory))
                {
                    File.Move(filePath, Path.Combine(installDirectory, Path.GetFileName(filePath)));
                }
                foreach (string directoryPath in Directory.GetDirectories(backupDirectory))
                {
                    Directory.Move(directoryPath, Path.Combine(installDirectory, Path.GetFileName(directoryPath)));
                }

                // The backup folder is removed only after every entry has been moved back. A throw
                // part-way through leaves the rest in the backup, which the outer catch's message
                // points to.
                Directory.Delete(backupDirectory, recursive: true);
                LogFailure("Rolled back application files to the previous version.");

                // A rollback that still reports success has proven nothing by itself — if the
                // previous version can't even start again, the installation is still broken and
                // worth saying so.
                if (TryRelaunchAndWatch(installDirectory))
                {
                    LogFailure("Previous version relaunched successfully after rollback.");
                }
                else
                {
                    LogFailure("Rollback completed, but relaunching the previous version also failed. " +
                               "Application files have been restored to their pre-update state — please start the application manually.");
                }
            }
            catch (Exception ex)
            {
                LogFailure($"Rollback itself failed: {ex}. The installation may be left in a broken/incomplete state " +
                           $"— manual repair is required (re-running Setup, or restoring by hand from '{backupDirectory}' if it still exists).");
            }
        }

        /// <summary>
        /// Best effort: a failure is logged and does not change the success exit code.
        /// </summary>
        private static void TryDeleteBackup(string backupDirectory)
        {
            try
            {
                if (Directory.Exists(backupDirectory))
                {
                    Directory.Delete(backupDirectory, recursive: true);
                }
            }
            catch (Exception ex)
            {
                // Not fatal — the update itself succeeded and the app relaunched.
                LogFailure($"Update applied and relaunched successfully, but the old-version backup at '{backupDirectory}' " +
                           $"could not be deleted automatically: {ex.Message}");
            }
        }

        /// <summary>
        /// Used only during rollback. Errors are logged and never thrown to the caller.
        /// </summary>
        private static void TryDelete(string path, bool isDirectory)
        {
            try
            {
                if (isDirectory)
                {
                    Directory.Delete(path, recursive: true);
                }
                else
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                LogFailure($"Could not remove '{path}' while preparing for rollback: {ex.Message}");
            }
        }

        /// <summary>
        /// The match is case-insensitive, so "Logs" or "APPDATA.DB" are kept as well.
        /// </summary>
        private static bool IsExcluded(string topLevelName)
        {
            return ExcludedTopLevelEntries.Any(excluded => string.Equals(excluded, topLevelName, StringComparison.OrdinalIgnoreCase));
        }

        // Writes to the console and to a plain log file next to the updater, so failures stay
        // discoverable even when nobody watches the console; best-effort, never itself fatal.
        private static void LogFailure(string message)
        {
            Console.WriteLine(message);

            // Uses local time, so entries follow the machine's clock and time zone.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}";
            try
            {
                File.AppendAllText(_failureLogPath, line);
            }
            catch
            {
                // Swallowed deliberately — a broken log channel must never be able to
                // mask or replace the real update failure this is only meant to surface.
            }
        }
    }
}
