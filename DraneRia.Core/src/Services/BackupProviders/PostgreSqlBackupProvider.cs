/*
 * Backs up one or more PostgreSQL databases by running pg_dump once per database in custom format,
 * then verifying, totalling and optionally zipping the output files. RunAsync first connects to
 * the postgres maintenance database to resolve the targets, either from the job's comma list or by
 * listing every non-template database. For each database it estimates the size on a fresh
 * connection. A file-watching progress monitor uses that estimate to turn the growing dump into a
 * percentage, and BuildPerDatabaseProgress folds it into one overall figure. The first failing
 * database ends the run, and exceptions become a failed result.
 */
namespace DraneRia.Core.Services.BackupProviders;

using DraneRia.Core.Models;
using Npgsql;
using System.Diagnostics;
using System.Text;

public sealed class PostgreSqlBackupProvider : IBackupProvider
{
    /// <summary>
    /// Databases are dumped one after another. A failure returns immediately, and files already
    /// written for earlier databases stay where they are.
    /// </summary>
    public async Task<BackupResult> RunAsync(Job job, IProgress<int>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            if (string.IsNullOrWhiteSpace(job.ServerName))
                return BackupResult.Fail("Server Name is not configured.", stopwatch.Elapsed);

            if (string.IsNullOrWhiteSpace(job.DestinationFolder))
                return BackupResult.Fail("Destination folder is not configured.", stopwatch.Elapsed);

            // The folder is only created here, not probed, because pg_dump runs on this machine
            // and writes the output path itself.
            Directory.CreateDirectory(job.DestinationFolder);

            var plainTextPassword = DecryptPassword(job);

            // The postgres database is used only for listing pg_database and for the size queries;
            // each pg_dump call names its own target database.
            var connectionString = PostgreSqlConnectionStringHelper.BuildForDatabase(job, plainTextPassword, "postgres");

            List<string> databaseNames;
            using (var connection = new NpgsqlConnection(connectionString))
            {
                await connection.OpenAsync();
                databaseNames = await ResolveDatabaseNamesAsync(job, connection);
            }

            // Reached when an explicit list holds nothing after trimming, such as ", ,", or when
            // the server has only postgres and template databases.
            if (databaseNames.Count == 0)
                return BackupResult.Fail("No databases were resolved to back up.", stopwatch.Elapsed);

            var willZip = job.StorageFormat == "CompressedZip";

            var backupPaths = new List<string>();
            var currentDatabaseIndex = 0;
            foreach (var databaseName in databaseNames)
            {
                var outputPath = Path.Combine(job.DestinationFolder, BuildBackupFileName(job, databaseName));
                long estimatedTotalBytes;
                // A separate connection per database serves only the size estimate, which is just
                // a progress denominator and does not affect the dump.
                using (var sizeConnection = new NpgsqlConnection(connectionString))
                {
                    await sizeConnection.OpenAsync();
                    estimatedTotalBytes = await PostgreSqlSizeEstimator.EstimateTotalBytesAsync(sizeConnection, new[] { databaseName });
                }
                var perDatabaseProgress = BuildPerDatabaseProgress(progress, currentDatabaseIndex, databaseNames.Count, willZip);

                var (exitCode, stdErr) = await RunPgDumpProcessAsync(
                    BuildPgDumpArguments(job, databaseName, outputPath),
                    plainTextPassword,
                    outputPath,
                    estimatedTotalBytes,
                    perDatabaseProgress);

                if (exitCode != 0)
                {
                    stopwatch.Stop();
                    return BackupResult.Fail($"pg_dump exited with code {exitCode} for database '{databaseName}': {stdErr}", stopwatch.Elapsed);
                }

                // A zero exit code is not trusted alone: a missing or zero-length output file is
                // still a failure.
                if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
                {
                    stopwatch.Stop();
                    return BackupResult.Fail($"Backup file '{outputPath}' was not created or is empty for database '{databaseName}'.", stopwatch.Elapsed);
                }

                backupPaths.Add(outputPath);
                currentDatabaseIndex++;
                // After each database, progress moves to the completed share: finishing the 2nd of
                // 3 gives (int)(2 / 3.0 * 100) = 66.
                var overallProgress = (int)((double)currentDatabaseIndex / databaseNames.Count * 100);
                progress?.Report(willZip ? BackupZipHelper.ScaleDumpOrExportPhaseProgress(overallProgress) : overallProgress);
            }

            if (job.StorageFormat == "CompressedZip")
            {
                var zipProgress = progress == null ? null : new Progress<int>(zipPercent =>
                    progress.Report(BackupZipHelper.ScaleZipPhaseProgress(zipPercent)));

                // As on the Oracle path, a zip whose originals could not be deleted still yields a
                // result, as a warning rather than a failure.
                var zipResult = await BackupZipHelper.ZipAndRemoveOriginalsAsync(job, backupPaths, zipProgress);
                stopwatch.Stop();
                var transferSummary = $"Backup completed successfully for {databaseNames.Count} database(s), {DisplayFormatting.FormatSize(zipResult.SizeBytes)} transferred to {zipResult.ZipPath}";
                return zipResult.CleanupSucceeded
                    ? BackupResult.Ok(transferSummary, zipResult.SizeBytes, stopwatch.Elapsed, [zipResult.ZipPath])
                    : BackupResult.Warn($"{transferSummary}. {zipResult.CleanupWarning}", zipResult.SizeBytes, stopwatch.Elapsed, "Check if another application (sync tool, antivirus) is using the temporary file; verify it can be deleted manually if it persists.", [zipResult.ZipPath]);
            }

            var totalBytes = backupPaths.Sum(path => new FileInfo(path).Length);

            stopwatch.Stop();
            return BackupResult.Ok($"Backup completed successfully for {databaseNames.Count} database(s), {DisplayFormatting.FormatSize(totalBytes)} transferred. Files: {string.Join(", ", backupPaths.Select(Path.GetFileName))}", totalBytes, stopwatch.Elapsed, backupPaths);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return BackupResult.Fail("Backup failed: " + ex.Message, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Maps one database's 0..100 percentage onto the whole run. Index 1 of 4 at 50% gives (1 +
    /// 0.5) / 4 * 100 = 37.5, which truncates to 37. Negative raw values count as 0, and the result
    /// is clamped to 0..100 before any zip-phase scaling.
    /// </summary>
    private static IProgress<int>? BuildPerDatabaseProgress(IProgress<int>? progress, int databaseIndex, int totalDatabases, bool willZip)
    {
        if (progress == null)
            return null;

        return new Progress<int>(rawPercent =>
        {
            var clampedPercent = rawPercent < 0 ? 0 : rawPercent;
            var combined = (databaseIndex + clampedPercent / 100.0) / totalDatabases * 100.0;
            var overallProgress = (int)combined;
            overallProgress = Math.Min(Math.Max(overallProgress, 0), 100);
            progress.Report(willZip ? BackupZipHelper.ScaleDumpOrExportPhaseProgress(overallProgress) : overallProgress);
        });
    }

    /// <summary>
    /// An explicit list is used as given, trimmed with blanks dropped and not checked against the
    /// server. Otherwise the query returns every non-template database except postgres itself,
    /// sorted by name, so All never includes the maintenance database.
    /// </summary>
    private static async Task<List<string>> ResolveDatabaseNamesAsync(Job job, NpgsqlConnection openConnection)
    {
        if (!string.IsNullOrWhiteSpace(job.DatabaseNamesCsv) && !job.DatabaseNamesCsv.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return job.DatabaseNamesCsv
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .ToList();
        }

        using var command = openConnection.CreateCommand();
        command.CommandText = "SELECT datname FROM pg_database WHERE datistemplate = false AND datname <> 'postgres' ORDER BY datname;";

        using var reader = await command.ExecuteReaderAsync();
        var names = new List<string>();
        while (await reader.ReadAsync())
            names.Add(reader.GetString(0));

        return names;
    }

    /// <summary>
    /// Combines the sanitized job title and database name with local time to the second and a
    /// .backup extension, passed through BackupArtifactNaming.PrefixFileName.
    /// </summary>
    private static string BuildBackupFileName(Job job, string databaseName) => BackupArtifactNaming.PrefixFileName(job, $"{BackupZipHelper.SanitizeForFileName(job.JobTitle)}_{BackupZipHelper.SanitizeForFileName(databaseName)}_{DateTime.Now:yyyyMMdd_HHmmss}.backup");

    /// <summary>
    /// The password is not among these arguments; it reaches pg_dump through PGPASSWORD.
    /// --format=custom writes pg_dump's archive format, which pg_restore reads. The port falls back
    /// to 5432.
    /// </summary>
    private static string BuildPgDumpArguments(Job job, string databaseName, string outputPath)
    {
        var port = job.DbPort ?? PostgreSqlConnectionStringHelper.DefaultPort;
        return $"--host={EscapeArgument(job.ServerName!)} --port={port} --username={EscapeArgument(job.DbUsername ?? string.Empty)} " +
               $"--format=custom --file={EscapeArgument(outputPath)} {EscapeArgument(databaseName)}";
    }

    private static async Task<(int ExitCode, string StdErr)> RunPgDumpProcessAsync(string arguments, string? plainTextPassword, string outputFilePath, long estimatedSizeBytes, IProgress<int>? progress)
    {
        // Only stderr is redirected and read; stdout needs no reading, because --file sends the
        // dump to the output path.
        var startInfo = new ProcessStartInfo
        {
            FileName = "pg_dump",
            Arguments = arguments,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // The variable is set only in the child's environment, and to an empty string when there
        // is no password.
        startInfo.EnvironmentVariables["PGPASSWORD"] = plainTextPassword ?? string.Empty;

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stdErrBuilder = new StringBuilder();
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) stdErrBuilder.AppendLine(e.Data);
        };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Process.Start throws Win32Exception when pg_dump cannot be found or launched. It is
            // rewrapped with install guidance and then caught by RunAsync.
            throw new InvalidOperationException($"Could not start pg_dump.exe ({ex.Message}). Confirm PostgreSQL Client Tools (pg_dump.exe) are installed on this machine and its folder is on PATH.", ex);
        }

        process.BeginErrorReadLine();

        using var progressCts = new CancellationTokenSource();
        var progressTask = DumpProgressMonitor.RunAsync(outputFilePath, estimatedSizeBytes, progress, progressCts.Token);

        await WaitForExitAsync(process);

        // The monitor starts after pg_dump is running and is cancelled once pg_dump exits.
        // Awaiting it means it has finished before the exit code is returned.
        progressCts.Cancel();
        await progressTask;

        return (process.ExitCode, stdErrBuilder.ToString());
    }

    /// <summary>
    /// Subscribes first and then checks HasExited, so an early exit is not missed; TrySetResult
    /// tolerates both paths completing the task.
    /// </summary>
    private static Task WaitForExitAsync(Process process)
    {
        var tcs = new TaskCompletionSource<bool>();
        process.Exited += (_, _) => tcs.TrySetResult(true);
        if (process.HasExited) tcs.TrySetResult(true);
        return tcs.Task;
    }

    /// <summary>
    /// Quotes a value that is empty or contains a space or a double quote, escaping inner quotes
    /// with a backslash: my db becomes "my db" and an empty user name becomes "". Other values pass
    /// through unchanged.
    /// </summary>
    private static string EscapeArgument(string value) => value.Length == 0 || value.Contains(' ') || value.Contains('"')
        ? "\"" + value.Replace("\"", "\\\"") + "\""
        : value;

    /// <summary>
    /// There is no OS-authentication shortcut here. Null means either no stored password or one
    /// that could not be decrypted, and PGPASSWORD is then set to empty.
    /// </summary>
    private static string? DecryptPassword(Job job)
    {
        if (string.IsNullOrEmpty(job.DbPasswordEncrypted))
            return null;
        try { return CredentialProtector.Unprotect(job.DbPasswordEncrypted); }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        { return null; }
    }
}
