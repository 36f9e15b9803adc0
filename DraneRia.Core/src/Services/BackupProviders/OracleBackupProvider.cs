/*
 * Backs up an Oracle database by running the expdp Data Pump client as a child process, then
 * collecting, checking and optionally zipping the files it writes. RunAsync validates the job,
 * probes the destination folder and decrypts the password. It then opens a direct connection and
 * points a fixed Oracle DIRECTORY object at the destination before launching expdp. expdp writes
 * through that directory object on the database server's filesystem, so this process afterwards
 * reads the same folder back and finds the dump and log files by a per-run name prefix. Progress
 * comes from the Percent Done lines in expdp's periodic status output, and any exception becomes a
 * failed result rather than being thrown.
 */
namespace DraneRia.Core.Services.BackupProviders;

using DraneRia.Core.Models;
using Oracle.ManagedDataAccess.Client;
using System.Diagnostics;
using System.Text.RegularExpressions;

public sealed class OracleBackupProvider : IBackupProvider
{
    /// <summary>
    /// Every run repoints this single DIRECTORY name at its own destination folder with CREATE OR
    /// REPLACE, and BuildExpdpArguments passes the same name to expdp.
    /// </summary>
    private const string DirectoryObjectName = "TELTALIX_BACKUP_DIR";

    /// <summary>
    /// Captures the number from expdp status lines such as Percent Done: 42, ignoring case; the
    /// STATUS=10 argument makes expdp print these lines at regular intervals.
    /// </summary>
    private static readonly Regex PercentDoneRegex = new(
        @"Percent Done:\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Every path returns a result. Validation failures, a nonzero expdp exit, missing or empty
    /// dumps and exceptions become Fail with the elapsed time. A zip whose originals could not be
    /// removed becomes Warn, and anything else is Ok.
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

            // Creating the folder and then listing it checks, from this process's side, that the
            // path exists and is readable. The produced files are found later with the same
            // Directory.GetFiles, so an unreachable path is reported here, before any database
            // work.
            try
            {
                Directory.CreateDirectory(job.DestinationFolder);
                Directory.GetFiles(job.DestinationFolder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                stopwatch.Stop();
                return BackupResult.Fail($"Destination Folder '{job.DestinationFolder}' is not reachable by this application process ({ex.GetType().Name}: {ex.Message}). This app needs filesystem read access to the same path the Oracle DIRECTORY object resolves to — if Oracle is on a different machine than this app, Destination Folder must be a network share reachable from both, not just from the Oracle server.", stopwatch.Elapsed);
            }

            // A stored value that is malformed or fails to decrypt comes back as null, the same as
            // having no password, so the run continues without one.
            var plainTextPassword = DecryptPassword(job);

            // An empty list means a full-database export (FULL=Y) rather than a per-schema one.
            var schemaNames = ResolveSchemaNames(job);

            // Must complete before expdp starts, because expdp resolves its DIRECTORY argument on
            // the server to the destination folder string exactly as configured here.
            await EnsureDirectoryObjectAsync(job, plainTextPassword);

            // In the DUMPFILE pattern, %U makes expdp number each dump file it creates, so one run
            // can produce several files; the glob with * finds all of them afterwards, and the
            // shared run id ties them to this run.
            var runId = BuildRunId(job);
            var dumpFileNamePattern = runId + "_%U.dmp";
            var dumpFileGlobPattern = runId + "_*.dmp";
            var logFileName = runId + ".log";

            var willZip = job.StorageFormat == "CompressedZip";
            // The arguments, including any password, go into a parameter file so they do not
            // appear on the process command line; the file is removed once expdp has exited.
            var parFilePath = Path.GetTempFileName();
            int exitCode;
            string stdOut, stdErr;
            try
            {
                File.WriteAllText(parFilePath, BuildExpdpArguments(job, plainTextPassword, schemaNames, dumpFileNamePattern, logFileName));
                (exitCode, stdOut, stdErr) = await RunExpdpProcessAsync(
                    $"PARFILE=\"{parFilePath}\"",
                    progress,
                    willZip);
            }
            finally
            {
                // Runs even when writing the parameter file or running expdp throws, so the file
                // holding the credentials is removed in both cases.
                File.Delete(parFilePath);
            }

            if (exitCode != 0)
            {
                stopwatch.Stop();
                // The message uses stderr when expdp wrote anything there, otherwise stdout, which
                // also holds the status lines.
                return BackupResult.Fail($"expdp exited with code {exitCode}: {(string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr)}", stopwatch.Elapsed);
            }

            // expdp can exit with 0 and still leave nothing visible here when the folder this
            // process sees is not the one the Oracle server wrote to; this search is what detects
            // that case.
            var dumpFiles = Directory.GetFiles(job.DestinationFolder, dumpFileGlobPattern);
            if (dumpFiles.Length == 0)
            {
                stopwatch.Stop();
                return BackupResult.Fail($"No dump file(s) matching '{dumpFileGlobPattern}' were found in '{job.DestinationFolder}' after expdp completed. If Oracle runs on a different machine than this app, confirm Destination Folder is a path this app can also read — expdp writes only to the Oracle server's own filesystem. expdp output: {stdOut}", stopwatch.Elapsed);
            }

            // A zero-length dump counts as a failure even though expdp reported success.
            var emptyProducedFiles = dumpFiles.Where(path => new FileInfo(path).Length == 0).Select(Path.GetFileName).ToList();
            if (emptyProducedFiles.Count > 0)
            {
                stopwatch.Stop();
                return BackupResult.Fail($"Dump file(s) [{string.Join(", ", emptyProducedFiles)}] were created but are empty. expdp output: {stdOut}", stopwatch.Elapsed);
            }

            var logFilePath = Path.Combine(job.DestinationFolder, logFileName);
            var allProducedFiles = new List<string>(dumpFiles);
            // The log is included in the totals and the zip only when it is actually present in
            // the folder.
            if (File.Exists(logFilePath))
                allProducedFiles.Add(logFilePath);

            if (job.StorageFormat == "CompressedZip")
            {
                // Zip-phase percentages go through BackupZipHelper.ScaleZipPhaseProgress, the
                // counterpart of the dump-phase scaling applied in RunExpdpProcessAsync when
                // willZip is true.
                var zipProgress = progress == null ? null : new Progress<int>(zipPercent =>
                    progress.Report(BackupZipHelper.ScaleZipPhaseProgress(zipPercent)));

                var zipResult = await BackupZipHelper.ZipAndRemoveOriginalsAsync(job, allProducedFiles, zipProgress);
                stopwatch.Stop();
                var transferSummary = $"Backup completed successfully, {DisplayFormatting.FormatSize(zipResult.SizeBytes)} transferred ({allProducedFiles.Count} file(s)) to {zipResult.ZipPath}";
                // The helper reports whether it deleted the originals. A failed cleanup still
                // leaves a usable archive, so it yields a warning with a hint instead of a
                // failure. The file count shown is the number of files before zipping.
                return zipResult.CleanupSucceeded
                    ? BackupResult.Ok(transferSummary, zipResult.SizeBytes, stopwatch.Elapsed, [zipResult.ZipPath])
                    : BackupResult.Warn($"{transferSummary}. {zipResult.CleanupWarning}", zipResult.SizeBytes, stopwatch.Elapsed, "Check if another application (sync tool, antivirus) is using the temporary file; verify it can be deleted manually if it persists.", [zipResult.ZipPath]);
            }

            // Without zipping, the reported size is the sum of every dump file plus the log when
            // present.
            var totalBytes = allProducedFiles.Sum(path => new FileInfo(path).Length);

            stopwatch.Stop();
            return BackupResult.Ok($"Backup completed successfully, {DisplayFormatting.FormatSize(totalBytes)} transferred ({allProducedFiles.Count} file(s)) to {job.DestinationFolder}. Files: {string.Join(", ", allProducedFiles.Select(Path.GetFileName))}", totalBytes, stopwatch.Elapsed, allProducedFiles);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return BackupResult.Fail("Backup failed: " + ex.Message, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// The run id is the sanitized job title plus local time to the second, passed through
    /// BackupArtifactNaming.PrefixStem.
    /// </summary>
    private static string BuildRunId(Job job) => BackupArtifactNaming.PrefixStem(job, $"{SanitizeForFileName(job.JobTitle)}_{DateTime.Now:yyyyMMdd_HHmmss}");

    /// <summary>
    /// Opens a short-lived connection with the same credentials expdp uses and runs CREATE OR
    /// REPLACE DIRECTORY, so the account needs the privilege to create directory objects. Single
    /// quotes are doubled so the path stays one SQL literal: D:\bk's becomes 'D:\bk''s'.
    /// </summary>
    private static async Task EnsureDirectoryObjectAsync(Job job, string? plainTextPassword)
    {
        var connectionString = OracleConnectionStringHelper.Build(job, plainTextPassword);

        using var connection = new OracleConnection(connectionString);
        await connection.OpenAsync();

        using var command = connection.CreateCommand();
        // The null-forgiving operator relies on RunAsync having already rejected a blank
        // DestinationFolder.
        var escapedPath = job.DestinationFolder!.Replace("'", "''");
        command.CommandText = $"CREATE OR REPLACE DIRECTORY {DirectoryObjectName} AS '{escapedPath}'";
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Starts expdp with both streams redirected, collects them line by line and turns each Percent
    /// Done value into a progress report, returning the exit code and both texts once the process
    /// has exited.
    /// </summary>
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunExpdpProcessAsync(string arguments, IProgress<int>? progress, bool willZip)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "expdp",
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Sent before expdp prints any percentage; this -1 is reported as is, neither clamped nor
        // scaled.
        progress?.Report(-1);

        // EnableRaisingEvents is required for the Exited event that WaitForExitAsync waits on.
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var stdOutBuilder = new System.Text.StringBuilder();
        var stdErrBuilder = new System.Text.StringBuilder();

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            stdOutBuilder.AppendLine(e.Data);

            var match = PercentDoneRegex.Match(e.Data);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var percentDone))
            {
                percentDone = Math.Min(Math.Max(percentDone, 0), 100);
                // Values are clamped to 0..100. When a zip follows, the percentage is first scaled
                // into the dump phase by BackupZipHelper.
                progress?.Report(willZip ? BackupZipHelper.ScaleDumpOrExportPhaseProgress(percentDone) : percentDone);
            }
        };

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) stdErrBuilder.AppendLine(e.Data);
        };

        // A false return throws here. An executable that cannot be found makes Start itself throw,
        // and RunAsync's outer catch turns either case into a failed result.
        if (!process.Start())
            throw new InvalidOperationException("Failed to start the expdp process. Confirm the Oracle Client is installed and expdp is on PATH.");

        // Both streams must be read asynchronously after Start; otherwise a full, unread pipe
        // buffer could block expdp.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await WaitForExitAsync(process);
        return (process.ExitCode, stdOutBuilder.ToString(), stdErrBuilder.ToString());
    }

    /// <summary>
    /// Subscribes to Exited and then checks HasExited, so a process that ended before the handler
    /// was attached still completes the task; TrySetResult tolerates both paths firing.
    /// </summary>
    private static Task WaitForExitAsync(Process process)
    {
        var tcs = new TaskCompletionSource<bool>();
        process.Exited += (_, _) => tcs.TrySetResult(true);
        if (process.HasExited) tcs.TrySetResult(true);
        return tcs.Task;
    }

    /// <summary>
    /// Splits the comma list, trims each name and drops blanks: " a, ,b " gives [a, b]. Duplicates
    /// are kept.
    /// </summary>
    private static List<string> ResolveSchemaNames(Job job)
    {
        if (!string.IsNullOrWhiteSpace(job.DatabaseNamesCsv) && !job.DatabaseNamesCsv.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return job.DatabaseNamesCsv
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .ToList();
        }
        // An empty/blank list, or "All", falls back to a full database dump rather than
        // a schema-specific one.
        return [];
    }

    /// <summary>
    /// Produces one line of space-separated KEY=VALUE pairs for the parameter file. Schemas [HR,
    /// SALES] give SCHEMAS=HR,SALES, and an empty list gives FULL=Y. STATUS=10 asks for a status
    /// report every 10 seconds, which is the source of the Percent Done lines.
    /// </summary>
    private static string BuildExpdpArguments(Job job, string? plainTextPassword, List<string> schemaNames, string dumpFileNamePattern, string logFileName)
    {
        // "/" asks for OS-authenticated login; otherwise the password goes into the parameter
        // file that RunAsync writes for expdp.
        var userCredential = job.UseWindowsAuth
            ? "/"
            : job.DbUsername + "/" + plainTextPassword;
        // A null password concatenates as an empty string, giving a credential of the form user/.
        var connectPart = $"USERID={userCredential}@{job.ServerName}";

        var schemaPart = schemaNames.Count == 0 ? "FULL=Y" : "SCHEMAS=" + string.Join(",", schemaNames);

        return $"{connectPart} {schemaPart} DIRECTORY={DirectoryObjectName} DUMPFILE=\"{dumpFileNamePattern}\" LOGFILE=\"{logFileName}\" STATUS=10";
    }

    /// <summary>
    /// Returns null for OS authentication, when no password is stored, and when the stored value is
    /// malformed or fails to decrypt. Any other exception propagates to RunAsync's catch.
    /// </summary>
    private static string? DecryptPassword(Job job)
    {
        if (job.UseWindowsAuth || string.IsNullOrEmpty(job.DbPasswordEncrypted))
            return null;
        try { return CredentialProtector.Unprotect(job.DbPasswordEncrypted); }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        { return null; }
    }

    /// <summary>
    /// Replaces each character that is invalid in file names on the current platform with an
    /// underscore, for example a/b becomes a_b.
    /// </summary>
    private static string SanitizeForFileName(string value)
    {
        foreach (var ch in Path.GetInvalidFileNameChars())
            value = value.Replace(ch, '_');
        return value;
    }
}
