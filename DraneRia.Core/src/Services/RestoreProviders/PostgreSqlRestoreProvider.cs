using System;
using System.Diagnostics;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using Npgsql;

namespace DraneRia.Core.Services.RestoreProviders;

/// <summary>
/// PostgreSQL single-database restore provider, mirroring <see cref="MySqlRestoreProvider"/>'s
/// shape. A PostgreSQL custom-format dump (<c>.backup</c>) is a single logical database per
/// file, so this provider points <c>pg_restore.exe</c> straight at the extracted (or given)
/// <c>.backup</c> file, targeting the requested database directly via <c>--dbname</c>, with an
/// optional <c>CREATE DATABASE</c> step beforehand for Create New. 0-40% zip extraction and
/// 40-100% restore progress mapping, indeterminate restore phase, and unique staging folder
/// cleanup all mirror <see cref="MySqlRestoreProvider"/>'s shape.
/// </summary>
public sealed class PostgreSqlRestoreProvider
{
    /// <summary>
    /// Share of the overall 0-100 bar given to zip extraction; the restore phase gets the remaining
    /// 60.
    /// </summary>
    private const int ExtractPhaseWeightPercent = 40;

    /// <summary>
    /// Validates the request, optionally creates a new database on the Target/Schema server,
    /// then restores the selected single-database <c>.backup</c> file into the target database
    /// via <c>pg_restore.exe</c>. Progress (0-100) is reported on the calling thread via
    /// <see cref="IProgress{T}"/> when supported: for a .zip Source Path the reported value spans
    /// both the local extraction phase (0-40%) and the restore phase (40-100%); for a plain
    /// .backup Source Path only the restore phase (0-100%) is reported.
    /// </summary>
    public async Task<RestoreResult> RunAsync(PostgreSqlRestoreRequest request, IProgress<int>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        string? tempExtractDir = null;

        try
        {
            if (string.IsNullOrWhiteSpace(request.ServerName))
            {
                return RestoreResult.Fail("Server Name is not configured.", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.TargetDatabaseName))
            {
                return RestoreResult.Fail("Target database name is not configured.", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
            {
                return RestoreResult.Fail($"Source '{request.SourcePath}' does not exist.", stopwatch.Elapsed);
            }

            var willExtract = request.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

            // --- 1. Locate the .backup to restore, extracting first when the source path is a zip ---

            string backupPath;
            if (willExtract)
            {
                IProgress<int>? extractProgress = progress is null ? null : new Progress<int>(p => progress.Report(PhaseWeightedProgress.ScalePhase1(p, ExtractPhaseWeightPercent)));
                tempExtractDir = RestoreStagingPathResolver.CreateUniqueStagingDir(request.JobDestinationFolder);
                // The target database name breaks ties when the zip holds several .backup files.
                backupPath = ExtractAndFindFile(request.SourcePath, tempExtractDir, "*.backup", request.TargetDatabaseName, extractProgress);
            }
            else
            {
                backupPath = request.SourcePath;
            }

            // --- 2. Optionally create the target database first (Create New) ---

            if (request.IsNewDatabase)
            {
                // Runs before pg_restore so the --dbname target exists. It fails with an error if
                // the database already exists.
                await CreateDatabaseAsync(request);
            }

            // Phase boundary, 40 after extraction or 0 for a plain file, reported before the
            // indeterminate phase.
            progress?.Report(willExtract ? ExtractPhaseWeightPercent : 0);

            // --- 3. Restore via pg_restore.exe ---

            progress?.Report(-1);
            var (exitCode, stdErr) = await RunPgRestoreProcessAsync(BuildPgRestoreArguments(request, backupPath), request.PlainTextPassword);

            if (exitCode != 0)
            {
                stopwatch.Stop();
                // Any non-zero exit, including one caused by errors pg_restore ignored, is
                // reported as a failure with stderr attached.
                return RestoreResult.Fail($"pg_restore exited with code {exitCode}: {stdErr}", stopwatch.Elapsed);
            }

            stopwatch.Stop();
            progress?.Report(100);
            return RestoreResult.Ok($"Restore completed successfully — '{backupPath}' restored to database '{request.TargetDatabaseName}' on '{request.ServerName}'.", stopwatch.Elapsed);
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

    /// <summary>
    /// Creates the target database, connected to the standard <c>postgres</c> maintenance
    /// database — a PostgreSQL database cannot be created from within itself.
    /// </summary>
    private static async Task CreateDatabaseAsync(PostgreSqlRestoreRequest request)
    {
        // UseWindowsAuth is not carried here, so the database is created with username and
        // password only.
        var probeJob = new Job { ServerName = request.ServerName, DbUsername = request.Username, DbPort = request.Port };
        var connectionString = PostgreSqlConnectionStringHelper.BuildForDatabase(probeJob, request.PlainTextPassword, "postgres");

        using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();

        using var command = connection.CreateCommand();

        // PostgreSQL DDL cannot bind database names/identifiers as query parameters, so embed the
        // database name directly as a quoted identifier with its double-quotes escaped.
        var escapedName = request.TargetDatabaseName.Replace("\"", "\"\"");

        command.CommandText = $"CREATE DATABASE \"{escapedName}\";";
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Builds the <c>pg_restore.exe</c> argument string for the resolved <c>.backup</c> file and
    /// the requested target database name. The password is intentionally NOT included — it goes
    /// through the <c>PGPASSWORD</c> environment variable in
    /// <see cref="RunPgRestoreProcessAsync"/> instead. For Overwrite, <c>--clean</c> drops each
    /// database object before restoring it (<c>--if-exists</c> suppresses "object not found"
    /// errors for anything that doesn't already exist); <c>--no-owner --no-privileges</c> avoid
    /// failing because the dump's original owners/grants don't exist as roles on the target server.
    /// </summary>
    private static string BuildPgRestoreArguments(PostgreSqlRestoreRequest request, string backupPath)
    {
        // 5432 is PostgreSQL's default port.
        var port = request.Port ?? PostgreSqlConnectionStringHelper.DefaultPort;
        // Only for Overwrite (an existing database) are objects dropped first; a freshly created
        // database has nothing to clean. The trailing space keeps the following flag separate.
        var cleanFlags = request.IsNewDatabase ? string.Empty : "--clean --if-exists ";

        return $"" +
               $"--host={EscapeArgument(request.ServerName)} " +
               $"--port={port} " +
               $"--username={EscapeArgument(request.Username ?? string.Empty)} " +
               $"--dbname={EscapeArgument(request.TargetDatabaseName)} " +
               cleanFlags +
               $"--no-owner --no-privileges " +
               $"{EscapeArgument(backupPath)}";
    }

    /// <summary>
    /// Runs <c>pg_restore</c> with the given arguments, passing the password via the
    /// <c>PGPASSWORD</c> environment variable and reading stderr asynchronously to prevent
    /// deadlocks.
    /// </summary>
    private static async Task<(int ExitCode, string StdErr)> RunPgRestoreProcessAsync(string arguments, string? plainTextPassword)
    {
        var processStartInfo = new ProcessStartInfo
        {
            FileName = "pg_restore",
            Arguments = arguments,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Always set, even to an empty value, so that PGPASSWORD is defined for pg_restore.
        processStartInfo.EnvironmentVariables["PGPASSWORD"] = plainTextPassword ?? string.Empty;

        using var process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };

        var stdErrBuilder = new StringBuilder();

        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                stdErrBuilder.AppendLine(e.Data);
            }
        };

        try
        {
            // Process.Start throws Win32Exception when the executable cannot be found on PATH; it
            // is rewrapped with install guidance.
            process.Start();
        }
        catch (Win32Exception ex)
        {
            throw new InvalidOperationException($"Could not start pg_restore.exe ({ex.Message}). Confirm PostgreSQL Client Tools (pg_restore.exe) are installed on this machine and its folder is on PATH.", ex);
        }

        // Only stderr is redirected, so stdout goes to the inherited console and cannot block.
        process.BeginErrorReadLine();
        await WaitForExitAsync(process);

        return (process.ExitCode, stdErrBuilder.ToString());
    }

    /// <summary>
    /// Awaits the child process's exit without blocking a thread-pool thread.
    /// </summary>
    private static Task WaitForExitAsync(Process process)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Attached before the HasExited check so an exit between Start and here is not missed.
        process.Exited += (_, _) => tcs.TrySetResult(true);

        if (process.HasExited)
        {
            tcs.TrySetResult(true);
        }

        return tcs.Task;
    }

    /// <summary>
    /// Wraps a single command-line argument in double quotes (escaping embedded double quotes)
    /// when it is empty or contains spaces or double quotes, so such values in the .backup path
    /// don't get mis-parsed by pg_restore's own argument parsing.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        // Only spaces and double quotes trigger quoting; tabs and other whitespace pass through
        // unquoted.
        if (value.Length > 0 && !value.Contains(' ') && !value.Contains('"'))
        {
            return value;
        }

        // Example: a "b becomes "a \"b".
        return $"\"{value.Replace("\"", "\\\"")}\"";
    }

    /// <summary>
    /// Extracts the files of a zip into <paramref name="extractDir"/>, copying each entry in 1MB
    /// chunks with <see cref="FileOptions.SequentialScan"/> and reporting local extraction
    /// progress when <paramref name="progress"/> is supplied. Returns the only file matching
    /// <paramref name="searchPattern"/>, otherwise the only one whose name contains
    /// <paramref name="preferredNameHint"/>; throws if neither is unique.
    /// </summary>
    private static string ExtractAndFindFile(string zipPath, string extractDir, string searchPattern, string preferredNameHint, IProgress<int>? progress)
    {
        const int bufferSize = 1024 * 1024;

        using (var zip = ZipFile.OpenRead(zipPath))
        {
            // Sums uncompressed sizes; a zero total skips reporting below so no division by zero
            // happens.
            var totalBytes = zip.Entries.Sum(entry => entry.Length);
            long processedBytes = 0;

            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name and are skipped.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }

                // Folder structure is flattened into one directory; entries with the same name
                // overwrite one another.
                var outputPath = Path.Combine(extractDir, entry.Name);
                using var entryStream = entry.Open();
                using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize, FileOptions.SequentialScan);

                var buffer = new byte[bufferSize];
                int bytesRead;
                while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outputStream.Write(buffer, 0, bytesRead);
                    processedBytes += bytesRead;

                    if (progress is not null && totalBytes > 0)
                    {
                        // Example: 300 MB of 1,200 MB written reports 25.
                        progress.Report((int)Math.Min(Math.Max(processedBytes * 100L / totalBytes, 0L), 100L));
                    }
                }
            }
        }

        // The search covers the whole staging folder after extraction.
        var matches = Directory.GetFiles(extractDir, searchPattern);
        if (matches.Length == 1)
        {
            return matches[0];
        }

        if (matches.Length == 0)
        {
            throw new InvalidOperationException($"'{zipPath}' does not contain any file matching '{searchPattern}'.");
        }

        // Case-insensitive substring match on the file name.
        var hinted = matches.Where(match => Path.GetFileName(match).IndexOf(preferredNameHint, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        if (hinted.Length == 1)
        {
            return hinted[0];
        }

        throw new InvalidOperationException($"'{zipPath}' contains {matches.Length} files matching '{searchPattern}' and none could be uniquely matched to '{preferredNameHint}': {string.Join(", ", matches.Select(Path.GetFileName))}. Use \"Browse for a file instead\" to pick the exact file.");
    }

    /// <summary>
    /// Best-effort deletion of the unique temp extraction folder belonging to this run only —
    /// retried via the shared <see cref="RetryHelper"/>.
    /// </summary>
    private static async Task TryDeleteTempExtractDirAsync(string? tempExtractDir)
    {
        if (tempExtractDir is null || !Directory.Exists(tempExtractDir))
        {
            return;
        }

        // Retried because a just-exited pg_restore may still briefly hold file handles.
        await RetryHelper.RunAsync(() => Directory.Delete(tempExtractDir, recursive: true));
    }
}
