/*
 * Backs up MySQL databases by checking the job, opening one connection to resolve which databases
 * to dump and estimate their size, and then running the external mysqldump tool into a timestamped
 * .sql file in the destination folder. While the tool runs, the estimate is the denominator for
 * progress, taken from the growing output file. A nonzero exit code or a missing or empty file
 * fails the run; otherwise the dump is either zipped, with progress split between dump and zip
 * stages, or reported as it is. Any exception along the way becomes a failed BackupResult rather
 * than escaping to the caller.
 */
using DraneRia.Core.Models;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DraneRia.Core.Services.BackupProviders
{
    /// <summary>
    /// Backs up MySQL databases by running the local <c>mysqldump.exe</c>
    /// client tool, which is the standard, version-agnostic approach — no
    /// need to hand-build schema/data SQL.
    /// </summary>
    public sealed class MySqlBackupProvider : IBackupProvider
    {
        /// <summary>
        /// Validation problems, tool failures and exceptions all come back as Fail results; a zip
        /// whose temporary dump could not be removed comes back as Warn with a hint for the user.
        /// </summary>
        public async Task<BackupResult> RunAsync(Job job, IProgress<int> progress = null)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                if (string.IsNullOrWhiteSpace(job.ServerName))
                {
                    return BackupResult.Fail("Server Name is not configured.", stopwatch.Elapsed);
                }

                if (string.IsNullOrWhiteSpace(job.DestinationFolder))
                {
                    return BackupResult.Fail("Destination folder is not configured.", stopwatch.Elapsed);
                }

                Directory.CreateDirectory(job.DestinationFolder);

                // A missing or undecryptable password yields null, which both the connection
                // string and mysqldump treat as an empty password instead of aborting the run.
                string plainTextPassword = DecryptPassword(job);
                string connectionString = MySqlConnectionStringHelper.Build(job, plainTextPassword);

                List<string> databaseNames;
                long estimatedSizeBytes;

                // This connection is used only for name resolution and the size estimate, and it
                // is disposed before mysqldump starts, since the tool connects on its own.
                using (MySqlConnection openConnection = new MySqlConnection(connectionString))
                {
                    await openConnection.OpenAsync();

                    databaseNames = await ResolveDatabaseNamesAsync(job, openConnection);

                    // An empty list can come from a CSV holding only commas and spaces, or from a
                    // server whose databases are all filtered out as system databases.
                    if (databaseNames.Count == 0)
                    {
                        return BackupResult.Fail("No databases were resolved to back up.", stopwatch.Elapsed);
                    }

                    // The estimate must exist before the dump starts, because the output file's
                    // size is measured against it while the tool runs.
                    estimatedSizeBytes = await MySqlSizeEstimator.EstimateTotalBytesAsync(openConnection, databaseNames);
                }

                string dumpFileName = BuildDumpFileName(job);
                string dumpPath = Path.Combine(job.DestinationFolder, dumpFileName);

                // When the job zips its output, the dump phase is scaled so
                // zip creation gets its own stage of the progress bar instead
                // of the bar sitting at 100% through it.
                bool willZip = job.StorageFormat == "CompressedZip";

                // With zipping, a dump report of 50 goes through ScaleDumpOrExportPhaseProgress so
                // that the zip stage gets its own later share of the bar, and a negative report is
                // forwarded as -1 unscaled; without zipping, the percent passes through unchanged.
                IProgress<int> dumpProgress = progress == null ? null : new Progress<int>(p =>
                    progress.Report(willZip
                        ? (p < 0 ? -1 : BackupZipHelper.ScaleDumpOrExportPhaseProgress(p))
                        : p));

                (int exitCode, string stdErr) = await RunMysqldumpProcessAsync(
                    BuildMysqldumpArguments(job, databaseNames, dumpPath),
                    plainTextPassword,
                    dumpPath,
                    estimatedSizeBytes,
                    dumpProgress);

                if (exitCode != 0)
                {
                    stopwatch.Stop();
                    return BackupResult.Fail($"mysqldump exited with code {exitCode}: {stdErr}", stopwatch.Elapsed);
                }

                // A zero exit code alone is not accepted; a missing or zero-length result file
                // also fails the run, and stderr is attached to help explain why.
                if (!File.Exists(dumpPath) || new FileInfo(dumpPath).Length == 0)
                {
                    stopwatch.Stop();
                    return BackupResult.Fail($"Dump file '{dumpPath}' was not created or is empty. mysqldump output: {stdErr}", stopwatch.Elapsed);
                }

                if (job.StorageFormat == "CompressedZip")
                {
                    // Zip progress is mapped into the stage that follows the scaled dump stage, so
                    // the bar keeps moving forward.
                    IProgress<int> zipProgress = progress == null ? null : new Progress<int>(zipPercent =>
                        progress.Report(BackupZipHelper.ScaleZipPhaseProgress(zipPercent)));

                    ZipAndCleanupResult zipAndCleanupResult = await BackupZipHelper.ZipAndRemoveOriginalsAsync(job, new[] { dumpPath }, zipProgress);
                    stopwatch.Stop();

                    string okMessage = $"Backup completed successfully for {databaseNames.Count} database(s), {DisplayFormatting.FormatSize(zipAndCleanupResult.SizeBytes)} transferred to {zipAndCleanupResult.ZipPath}";

                    // The zip exists in both branches; only a failure to remove the original dump
                    // file turns the result into Warn.
                    return zipAndCleanupResult.CleanupSucceeded
                        ? BackupResult.Ok(okMessage, zipAndCleanupResult.SizeBytes, stopwatch.Elapsed, new[] { zipAndCleanupResult.ZipPath })
                        : BackupResult.Warn($"{okMessage}. {zipAndCleanupResult.CleanupWarning}", zipAndCleanupResult.SizeBytes, stopwatch.Elapsed, "Check if another application (sync tool, antivirus) is using the temporary file; verify it can be deleted manually if it persists.", new[] { zipAndCleanupResult.ZipPath });
                }

                long rawSizeBytes = new FileInfo(dumpPath).Length;

                stopwatch.Stop();

                // Only the unzipped path reports 100 here; the zip path leaves its final progress
                // to the zip stage's own reports.
                progress?.Report(100);

                return BackupResult.Ok($"Backup completed successfully for {databaseNames.Count} database(s), {DisplayFormatting.FormatSize(rawSizeBytes)} transferred to {dumpPath}", rawSizeBytes, stopwatch.Elapsed, new[] { dumpPath });
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                return BackupResult.Fail("Backup failed: " + ex.Message, stopwatch.Elapsed);
            }
        }

        private static async Task<List<string>> ResolveDatabaseNamesAsync(Job job, MySqlConnection openConnection)
        {
            // Any non-blank value other than "All" (in any case) is taken as an explicit list and
            // is not checked against the server; a blank value or "All" lists the server's
            // databases instead.
            if (!string.IsNullOrWhiteSpace(job.DatabaseNamesCsv) && !job.DatabaseNamesCsv.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "a, ,b," splits to "a", " " and "b", and a name left empty after
                // trimming is dropped from the list.
                return job.DatabaseNamesCsv
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => name.Trim())
                    .Where(name => name.Length > 0)
                    .ToList();
            }

            using (MySqlCommand command = openConnection.CreateCommand())
            {
                command.CommandText = "SHOW DATABASES;";

                using (MySqlDataReader reader = await command.ExecuteReaderAsync())
                {
                    List<string> names = new List<string>();

                    while (await reader.ReadAsync())
                    {
                        string databaseName = reader.GetString(0);

                        // Names rejected by MySqlSystemDatabaseFilter are left out, so "All" means
                        // every user database.
                        if (MySqlSystemDatabaseFilter.IsUserDatabase(databaseName))
                        {
                            names.Add(databaseName);
                        }
                    }

                    return names;
                }
            }
        }

        private static string BuildDumpFileName(Job job)
        {
            string safeTitle = BackupZipHelper.SanitizeForFileName(job.JobTitle);
            string baseName = $"{safeTitle}_{DateTime.Now:yyyyMMdd_HHmmss}.sql";
            return BackupArtifactNaming.PrefixFileName(job, baseName);
        }

        private static string BuildMysqldumpArguments(Job job, List<string> databaseNames, string dumpPath)
        {
            // Uses the same 3306 fallback as the connection string, so the dump targets the same
            // server that the names and size estimate came from.
            int port = job.DbPort ?? MySqlConnectionStringHelper.DefaultPort;

            string quotedDatabases = string.Join(" ", databaseNames.Select(EscapeArgument));

            // --single-transaction dumps transactional tables from one consistent snapshot,
            // --databases makes every trailing name a database, and --result-file writes straight
            // to dumpPath, which the progress monitor watches. The password is not among these
            // arguments.
            return $"--host={EscapeArgument(job.ServerName)} --port={port} --user={EscapeArgument(job.DbUsername ?? string.Empty)} "
                + $"--single-transaction --databases {quotedDatabases} --result-file={EscapeArgument(dumpPath)}";
        }

        private static async Task<(int ExitCode, string StdErr)> RunMysqldumpProcessAsync(string arguments, string plainTextPassword, string outputFilePath, long estimatedSizeBytes, IProgress<int> progress)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "mysqldump",
                Arguments = arguments,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // MySQL client tools read MYSQL_PWD from the environment, which keeps the password off
            // the process command line; a null password becomes empty.
            startInfo.EnvironmentVariables["MYSQL_PWD"] = plainTextPassword ?? string.Empty;

            using (Process process = new Process { StartInfo = startInfo, EnableRaisingEvents = true })
            {
                System.Text.StringBuilder stdErrBuilder = new System.Text.StringBuilder();

                // stderr is collected line by line so that a failure message can include the
                // tool's own output.
                process.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                    {
                        stdErrBuilder.AppendLine(e.Data);
                    }
                };

                try
                {
                    process.Start();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    // Win32Exception from Start means the executable could not be launched, most
                    // often because mysqldump is not found on PATH.
                    throw new InvalidOperationException("Could not start mysqldump.exe (" + ex.Message + "). Confirm MySQL Client Tools (mysqldump.exe) are installed on this machine and its folder is on PATH.", ex);
                }

                // BeginErrorReadLine must come after Start; reading stderr asynchronously keeps
                // the child from blocking on a full pipe.
                process.BeginErrorReadLine();

                using (CancellationTokenSource progressCts = new CancellationTokenSource())
                {
                    // The monitor compares the output file's size with the estimate; it is
                    // cancelled once the process exits and then awaited, so it has finished before
                    // the exit code is returned.
                    Task progressTask = DumpProgressMonitor.RunAsync(outputFilePath, estimatedSizeBytes, progress, progressCts.Token);

                    await WaitForExitAsync(process);

                    progressCts.Cancel();

                    await progressTask;
                }

                return (process.ExitCode, stdErrBuilder.ToString());
            }
        }

        private static Task WaitForExitAsync(Process process)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // The handler is attached before HasExited is checked, so an exit between the two
            // steps is still caught; TrySetResult tolerates both paths firing. The Exited event
            // depends on EnableRaisingEvents, which the caller sets.
            process.Exited += (_, _) => tcs.TrySetResult(true);

            if (process.HasExited)
            {
                tcs.TrySetResult(true);
            }

            return tcs.Task;
        }

        private static string EscapeArgument(string value)
        {
            // Only empty values, values containing whitespace and values containing quotes are
            // wrapped in quotes; any other value is passed bare.
            if (value.Length == 0 || value.Any(char.IsWhiteSpace) || value.Contains('"'))
            {
                // Backslashes directly before a quote are doubled and the quote escaped, so a\"b
                // becomes a\\\"b under Windows command-line parsing.
                string escaped = Regex.Replace(value, @"(\\*)""", "$1$1\\\"");
                // Trailing backslashes are doubled so they don't escape the closing quote: C:\my
                // dir\ becomes "C:\my dir\\".
                escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
                return "\"" + escaped + "\"";
            }

            return value;
        }

        private static string DecryptPassword(Job job)
        {
            if (string.IsNullOrEmpty(job.DbPasswordEncrypted))
            {
                return null;
            }

            try
            {
                // Decryption or format errors are swallowed and give null, the same result as
                // having no stored password.
                return CredentialProtector.Unprotect(job.DbPasswordEncrypted);
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Sizes a MySQL database set for the backup-progress bar, which needs a
    /// denominator that can't be known from the dump process until it's
    /// already finished running.
    /// </summary>
    public static class MySqlSizeEstimator
    {
        public static async Task<long> EstimateTotalBytesAsync(MySqlConnection openConnection, IReadOnlyList<string> databaseNames)
        {
            string dataLength = $"COALESCE({ProviderConstants.ColumnDataLength}, 0)";
            string indexLength = $"COALESCE({ProviderConstants.ColumnIndexLength}, 0)";
            using (MySqlCommand command = openConnection.CreateCommand())
            {
                command.CommandText = $@"
SELECT COALESCE(SUM({dataLength} + {indexLength}), 0)
FROM {ProviderConstants.TableTables}
WHERE {ProviderConstants.ColumnTableSchema} IN ({string.Join(", ", databaseNames.Select((_, i) => $"@db{i}"))});";

                for (int i = 0; i < databaseNames.Count; i++)
                {
                    command.Parameters.AddWithValue($"@db{i}", databaseNames[i]);
                }

                object scalar = await command.ExecuteScalarAsync();
                // A null scalar counts as 0; Convert.ToInt64 also turns the numeric SUM result
                // into a long.
                return Convert.ToInt64(scalar ?? 0L);
            }
        }
    }

    internal static class MySqlConnectionStringHelper
    {
        public const int DefaultPort = 3306;

        public static string Build(Job job, string plainTextPassword)
        {
            // The port is cast to uint because the builder stores it unsigned; ConnectionTimeout
            // is 10 seconds.
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder
            {
                Server = job.ServerName,
                Port = (uint)(job.DbPort ?? DefaultPort),
                UserID = job.DbUsername ?? string.Empty,
                Password = plainTextPassword ?? string.Empty,
                ConnectionTimeout = 10
            };

            return builder.ConnectionString;
        }

        /// <summary>
        /// Like <see cref="Build"/>, but pins the connection to a specific
        /// database.
        /// </summary>
        public static string BuildForDatabase(Job job, string plainTextPassword, string databaseName)
        {
            // Starts from Build's output so that host, port, credentials and timeout stay the
            // same, and only the database is added.
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder(Build(job, plainTextPassword))
            {
                Database = databaseName
            };

            return builder.ConnectionString;
        }
    }
}
