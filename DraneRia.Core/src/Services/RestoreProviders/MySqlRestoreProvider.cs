using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using MySqlConnector;

namespace DraneRia.Core.Services.RestoreProviders
{
    /// <summary>
    /// Restore provider for a MYSQL job — mirror image of
    /// <see cref="MySqlBackupProvider"/>: reads the <c>.sql</c> dump
    /// (extracting it out of the <c>.zip</c> into a staging folder under
    /// the job's standard Destination Folder first, if the job was
    /// configured to zip) and pipes it into <c>mysql.exe</c>'s stdin.
    /// The extracted staging files are always cleaned up afterwards,
    /// whether the restore succeeded or failed.
    /// </summary>
    public sealed class MySqlRestoreProvider
    {
        /// <summary>
        /// A zipped dump's extraction fills 0-40 of the progress scale; the mysql run itself
        /// reports no percentage.
        /// </summary>
        private const int ExtractPhaseWeightPercent = 40;

        /// <summary>
        /// See <see cref="MySqlBackupProvider.RunAsync"/> for what these
        /// numbers report against — for a .zip dump, this is the
        /// extraction phase's contribution scaled into the 0-40 range;
        /// for a plain .sql dump nothing's reported by this provider at
        /// all until database execution itself begins (see below).
        /// </summary>
        public async Task<RestoreResult> RunAsync(
            MySqlRestoreRequest request,
            IProgress<int> progress = null)
        {
            var stopwatch = Stopwatch.StartNew();

            // Cleaned up in the finally clause at the bottom.
            string tempExtractDir = null;

            try
            {
                {
                    if (string.IsNullOrWhiteSpace(request.ServerName))
                        return RestoreResult.Fail("Server Name is not configured.", stopwatch.Elapsed);
                    if (string.IsNullOrWhiteSpace(request.SourceDatabaseInDump))
                        return RestoreResult.Fail("Source Database (in dump) is not configured.", stopwatch.Elapsed);
                    if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
                        return RestoreResult.Fail($"Source '{request.SourcePath}' does not exist.", stopwatch.Elapsed);

                    bool isZip = request.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                    string sqlPath;
                    if (isZip)
                    {
                        var extractReporter = progress is null
                            ? null
                            : new Progress<int>(raw => progress.Report(PhaseWeightedProgress.ScalePhase1(raw, ExtractPhaseWeightPercent)));
                        // Assigned before extraction so the finally block deletes the staging
                        // folder even when extraction throws.
                        tempExtractDir = RestoreStagingPathResolver.CreateUniqueStagingDir(request.JobDestinationFolder);
                        sqlPath = ExtractAndFindFile(request.SourcePath, tempExtractDir, "*.sql", request.SourceDatabaseInDump, extractReporter);
                    }
                    else
                    {
                        sqlPath = request.SourcePath;
                    }

                    // mysql connects to the database it restores into, so a new one is created
                    // first; this fails when a database of that name already exists.
                    if (request.IsNewDatabase)
                        await CreateDatabaseAsync(request);

                    // Marks the end of the extraction phase (40) or the start (0) before switching
                    // to indeterminate progress.
                    progress?.Report(isZip ? ExtractPhaseWeightPercent : 0);

                    // No deterministic percentage for executing a
                    // database dump at all — still signals "active" via
                    // the UI's indeterminate progress bar.
                    progress?.Report(-1);

                    // The dump goes to mysql's stdin; only the exit code decides success, and
                    // stderr text is used just for the failure message.
                    var (exitCode, stdErr) = await RunMysqlProcessAsync(BuildMysqlArguments(request), request.PlainTextPassword, sqlPath);

                    if (exitCode != 0)
                    {
                        stopwatch.Stop();
                        return RestoreResult.Fail(
                            $"mysql exited with code {exitCode}: {stdErr}", stopwatch.Elapsed);
                    }

                    stopwatch.Stop();
                    progress?.Report(100);
                    return RestoreResult.Ok(
                        $"Restore completed successfully — '{sqlPath}' restored to database '{request.SourceDatabaseInDump}' on '{request.ServerName}'.",
                        stopwatch.Elapsed);
                }
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                return RestoreResult.Fail($"Restore failed: {ex.Message}", stopwatch.Elapsed);
            }
            finally
            {
                await TryDeleteTempExtractDirAsync(tempExtractDir);
            }
        }

        private static async Task CreateDatabaseAsync(MySqlRestoreRequest request)
        {
            var probeJob = new Job { ServerName = request.ServerName, DbPort = request.Port, DbUsername = request.Username };
            using var connection = new MySqlConnection(MySqlConnectionStringHelper.Build(probeJob, request.PlainTextPassword));
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            // A database name cannot be a parameter, so it is quoted with its backticks doubled.
            command.CommandText = $"CREATE DATABASE `{request.SourceDatabaseInDump.Replace("`", "``")}`;";
            await command.ExecuteNonQueryAsync();
        }

        private static string BuildMysqlArguments(MySqlRestoreRequest request)
        {
            // Defaults to 3306 when the request leaves the port unset.
            int port = request.Port ?? MySqlConnectionStringHelper.DefaultPort;
            return $"--host={EscapeArgument(request.ServerName)} " +
                   $"--port={port} " +
                   $"--user={EscapeArgument(request.Username ?? string.Empty)} " +
                   $"--one-database {EscapeArgument(request.SourceDatabaseInDump)}";
            // Deliberately no -p flag — the password goes through the
            // MYSQL_PWD environment variable instead.
        }

        /// <summary>
        /// Spawns <c>mysql.exe</c> with stdin/stderr redirected, streams
        /// the <c>.sql</c> file into its stdin while stderr is collected
        /// asynchronously, then waits for the process to exit.
        /// </summary>
        private static async Task<(int exitCode, string stdErr)> RunMysqlProcessAsync(
            string arguments, string plainTextPassword, string sqlPath)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "mysql",
                Arguments = arguments,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Always set, even to an empty string, so a MYSQL_PWD inherited from this process's
            // environment is never passed through.
            startInfo.EnvironmentVariables["MYSQL_PWD"] = plainTextPassword ?? string.Empty;

            using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
            var stdErrBuilder = new StringBuilder();
            // Stderr is drained asynchronously while stdin is written, so a full stderr pipe
            // cannot block mysql and stall the copy.
            process.ErrorDataReceived += (_, e) => { if (e.Data is not null) stdErrBuilder.AppendLine(e.Data); };

            try
            {
                process.Start();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                throw new InvalidOperationException(
                    $"Could not start mysql.exe ({ex.Message}). Confirm MySQL Client Tools (mysql.exe) are installed on this machine and its folder is on PATH.",
                    ex);
            }

            // Must follow Start, since asynchronous reading can only begin on a running process.
            process.BeginErrorReadLine();

            using (var sourceStream = new FileStream(
                sqlPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                1024 * 1024,
                FileOptions.SequentialScan))
            {
                await sourceStream.CopyToAsync(process.StandardInput.BaseStream);
            }
            // Closing stdin signals end of input; without it mysql keeps waiting and the exit is
            // never reached.
            process.StandardInput.Close();

            await WaitForExitAsync(process);

            return (process.ExitCode, stdErrBuilder.ToString());
        }

        private static Task WaitForExitAsync(Process process)
        {
            var tcs = new TaskCompletionSource<bool>();
            // The handler is attached before the HasExited check, so an exit that happens in
            // between is still caught.
            process.Exited += (_, _) => tcs.TrySetResult(true);
            if (process.HasExited)
                tcs.TrySetResult(true);
            return tcs.Task;
        }

        /// <summary>
        /// Quotes a value for the Windows command line: backslashes are doubled only before a quote
        /// or the closing quote, e.g. a"b becomes "a\\"b".
        /// </summary>
        private static string EscapeArgument(string value)
        {
            // Empty values are quoted too, so an empty user still produces a real "" argument.
            if (value.Length != 0 && !value.Any(c => char.IsWhiteSpace(c) || c == '"'))
                return value;

            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                builder.Append(c);
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2).Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Finds the one file inside <paramref name="zipPath"/> matching
        /// <paramref name="searchPattern"/>, preferring a match whose
        /// file name contains <paramref name="preferredNameHint"/>
        /// (the target database's name, for a MySQL restore) when a zip
        /// genuinely contains more than one candidate.
        /// </summary>
        private static string ExtractAndFindFile(
            string zipPath, string extractDir, string searchPattern, string preferredNameHint, IProgress<int> progress)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                long totalBytes = archive.Entries.Sum(entry => entry.Length);
                long extractedBytes = 0;

                foreach (var entry in archive.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    // Entries are flattened to their file name, so same-named files from different
                    // zip folders overwrite each other.
                    string destPath = Path.Combine(extractDir, entry.Name);
                    using (var entryStream = entry.Open())
                    using (var destStream = new FileStream(
                        destPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        1024 * 1024,
                        FileOptions.SequentialScan))
                    {
                        byte[] buffer = new byte[1024 * 1024];
                        int read;
                        while ((read = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            destStream.Write(buffer, 0, read);
                            extractedBytes += read;
                            if (progress is not null && totalBytes > 0)
                                progress.Report((int)Math.Min(Math.Max(extractedBytes * 100 / totalBytes, 0), 100));
                        }
                    }
                }
            }

            // Only the top level of the staging folder is searched, which matches the flattened
            // extraction above.
            string[] candidates = Directory.GetFiles(extractDir, searchPattern);
            if (candidates.Length == 1)
                return candidates[0];
            if (candidates.Length == 0)
                throw new InvalidOperationException(
                    $"'{zipPath}' does not contain any file matching '{searchPattern}'.");

            // The hint is a case-insensitive substring match; two names containing it count as
            // ambiguous and throw.
            var preferred = candidates
                .Where(path => Path.GetFileName(path).IndexOf(preferredNameHint, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();
            if (preferred.Length == 1)
                return preferred[0];

            throw new InvalidOperationException(
                $"'{zipPath}' contains {candidates.Length} files matching '{searchPattern}' and none could be uniquely matched to '{preferredNameHint}': {string.Join(", ", candidates.Select(Path.GetFileName))}. Use \"Browse for a file instead\" to pick the exact file.");
        }

        /// <summary>
        /// Cleanup of the extract staging folder once the restore has
        /// finished, retried through <see cref="RetryHelper"/> in case a
        /// file lock lingers briefly.
        /// </summary>
        private static async Task TryDeleteTempExtractDirAsync(string tempExtractDir)
        {
            if (tempExtractDir is null || !Directory.Exists(tempExtractDir))
                return;
            // Retried because mysql or antivirus may hold a file handle briefly after the process
            // exits.
            await RetryHelper.RunAsync(() => Directory.Delete(tempExtractDir, true));
        }
    }
}
