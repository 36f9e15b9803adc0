using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;
using Oracle.ManagedDataAccess.Client;

namespace DraneRia.Core.Services.RestoreProviders;

/// <summary>
/// Oracle schema restore provider, mirroring <see cref="SqlServerRestoreProvider"/>'s shape.
/// Connects to the Target/Schema server via <see cref="OracleConnectionStringHelper.Build"/> (reusing
/// the existing Oracle backup-side connection-string code unchanged), issues
/// <c>CREATE OR REPLACE DIRECTORY TELTALIX_RESTORE_DIR AS '&lt;dump folder&gt;'</c> so the target
/// instance can read the dump via Data Pump, then shells out to the Oracle Client's
/// <c>impdp</c> binary, reporting coarse percent-complete progress from impdp's <c>STATUS=10</c>
/// output, and finally reports whole-operation progress using two-phase weighted progress —
/// 0-40% zip extraction, 40-100% restore. The restore's own exit code/output decides
/// success/failure (no extra verification query).
/// </summary>
public sealed class OracleRestoreProvider
{
    /// <summary>
    /// Single fixed directory object name, so each run or detection replaces the previous mapping
    /// on the target instance; two concurrent runs against the same instance would repoint it under
    /// each other.
    /// </summary>
    private const string DirectoryObjectName = "TELTALIX_RESTORE_DIR";
    /// <summary>
    /// Share of the overall 0-100 bar given to zip extraction; the restore phase gets the remaining
    /// 60.
    /// </summary>
    private const int ExtractPhaseWeightPercent = 40;

    /// <summary>
    /// Matches impdp's STATUS output lines such as "Percent Done: 37", capturing the number.
    /// </summary>
    private static readonly Regex PercentDoneRegex = new(@"Percent Done:\s*(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Oracle-style unquoted identifier: a leading letter, then letters, digits, underscore, dollar
    /// or hash. These names are spliced into SQL and into the impdp command line, so anything else
    /// is rejected up front.
    /// </summary>
    private static readonly Regex ValidOracleIdentifierRegex = new(@"^[A-Za-z][A-Za-z0-9_$#]*$", RegexOptions.Compiled);

    /// <summary>
    /// Validates the target Oracle server connection, optionally creates a new schema on the
    /// Target/Schema server (running as the configured administrative login), then imports the
    /// dump via <c>impdp</c> — remapping <c>&lt;source schema in dump&gt;:&lt;Name of Schema&gt;</c>.
    /// Progress (0-100) is reported on the calling thread via
    /// <see cref="IProgress{T}"/> when supported: for a .zip Source Path the reported value spans
    /// both the local extraction phase (0-40%) and the restore phase (40-100%). For a plain .dmp
    /// Source Path only the restore phase (0-100%) is reported, with 0% reported before starting
    /// and 100% on a successful restore.
    /// </summary>
    public async Task<RestoreResult> RunAsync(OracleRestoreRequest request, IProgress<int>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        string? tempExtractDir = null;

        try
        {
            if (string.IsNullOrWhiteSpace(request.ServerName))
            {
                return RestoreResult.Fail("Server Name is not configured.", stopwatch.Elapsed);
            }

            // TargetSchemaName is required, so it is matched directly; SourceSchemaInDump is
            // nullable and gets a whitespace check first.
            if (!ValidOracleIdentifierRegex.IsMatch(request.TargetSchemaName))
            {
                return RestoreResult.Fail($"'{request.TargetSchemaName}' is not a valid Oracle schema name (must start with a letter, then letters/digits/underscore/$/#).", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.SourceSchemaInDump))
            {
                return RestoreResult.Fail("Source schema (in dump) could not be determined.", stopwatch.Elapsed);
            }

            if (!ValidOracleIdentifierRegex.IsMatch(request.SourceSchemaInDump))
            {
                return RestoreResult.Fail($"'{request.SourceSchemaInDump}' is not a valid Oracle schema name for Source Schema (in dump).", stopwatch.Elapsed);
            }

            if (request.IsNewSchema && string.IsNullOrWhiteSpace(request.NewSchemaPassword))
            {
                return RestoreResult.Fail("A password is required to create a new schema.", stopwatch.Elapsed);
            }

            // The password is embedded inside a double-quoted IDENTIFIED BY clause, so a double
            // quote would end the literal early.
            if (request.IsNewSchema && request.NewSchemaPassword!.IndexOf('"') >= 0)
            {
                return RestoreResult.Fail("The new schema password must not contain double quotes.", stopwatch.Elapsed);
            }

            if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
            {
                return RestoreResult.Fail($"Source '{request.SourcePath}' does not exist.", stopwatch.Elapsed);
            }

            // Only a .zip suffix, ignoring case, triggers extraction; any other file is passed to
            // impdp as the dump itself.
            var willExtract = request.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

            string dumpPath;
            if (willExtract)
            {
                // Maps extraction's own 0-100 onto the first 40% of the overall bar.
                IProgress<int>? extractProgress = progress is null ? null : new Progress<int>(p => progress.Report(PhaseWeightedProgress.ScalePhase1(p, ExtractPhaseWeightPercent)));
                tempExtractDir = RestoreStagingPathResolver.CreateUniqueStagingDir(request.JobDestinationFolder);
                // The source schema name is used as the tie-breaker when the zip holds several
                // .dmp files.
                dumpPath = ExtractAndFindFile(request.SourcePath, tempExtractDir, "*.dmp", request.SourceSchemaInDump, extractProgress);
            }
            else
            {
                dumpPath = request.SourcePath;
            }

            // A minimal Job built only so the backup-side connection-string helper can be reused.
            var probeJob = new Job
            {
                ServerName = request.ServerName,
                UseWindowsAuth = request.UseWindowsAuth,
                DbUsername = request.Username
            };

            var connectionString = OracleConnectionStringHelper.Build(probeJob, request.PlainTextPassword);
            // The directory object must point at the folder that holds the dump, since impdp takes
            // DUMPFILE as a bare file name inside that directory.
            var dumpDirectory = Path.GetDirectoryName(dumpPath)!;

            // This connection only performs CREATE USER/GRANT (when applicable) and the
            // CREATE OR REPLACE DIRECTORY, and is disposed before impdp is launched below.
            using (var connection = new OracleConnection(connectionString))
            {
                await connection.OpenAsync();

                if (request.IsNewSchema)
                {
                    // User creation runs before the import so REMAP_SCHEMA has an existing target.
                    // A failure here throws and ends in the generic catch.
                    await CreateSchemaAsync(connection, request.TargetSchemaName, request.NewSchemaPassword!);
                }

                await EnsureDirectoryObjectAsync(connection, dumpDirectory);
            }

            // Marks the phase boundary, 40 after extraction or 0 for a plain dump, before impdp
            // starts.
            progress?.Report(willExtract ? ExtractPhaseWeightPercent : 0);

            var processArgs = BuildImpdpArguments(request, probeJob, Path.GetFileName(dumpPath));
            // For a zip, impdp's 0-100 is rescaled into 40-100; for a plain dump it passes through
            // unchanged.
            IProgress<int>? impdpProgress = progress is null ? null : new Progress<int>(p => progress.Report(willExtract ? PhaseWeightedProgress.ScalePhase2(p, ExtractPhaseWeightPercent) : p));
            var (exitCode, stdOut, stdErr) = await RunImpdpWithParameterFileAsync(processArgs, impdpProgress);

            // A non-zero impdp exit is not always fatal; the parser decides whether the output
            // means a warning or a failure.
            if (exitCode != 0)
            {
                stopwatch.Stop();
                var (isWarn, message) = OracleImpdpOutputParser.ClassifyOutcome(exitCode, stdOut, stdErr);
                return isWarn
                    ? RestoreResult.Warn(message, stopwatch.Elapsed)
                    : RestoreResult.Fail(message, stopwatch.Elapsed);
            }

            stopwatch.Stop();
            progress?.Report(100);
            return RestoreResult.Ok($"Restore completed successfully — '{dumpPath}' restored into schema '{request.TargetSchemaName}' on '{request.ServerName}'.", stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return RestoreResult.Fail($"Restore failed: {ex.Message}", stopwatch.Elapsed);
        }
        finally
        {
            // Runs on every path, including validation failures, where tempExtractDir is still
            // null and nothing is deleted.
            await TryDeleteTempExtractDirAsync(tempExtractDir);
        }
    }

    /// <summary>
    /// Detects the schema names inside a dump file without importing anything: creates the
    /// <c>TELTALIX_RESTORE_DIR</c> directory object for the dump's folder, then runs <c>impdp</c>
    /// with <c>SQLFILE=</c> (which only writes the dump's DDL to a file) and parses that file.
    /// The generated SQL file and any temp extraction folder are removed afterwards.
    /// </summary>
    public async Task<OracleSchemaDetectionResult> DetectSchemasInDumpAsync(OracleSchemaDetectionRequest request)
    {
        string? tempExtractDir = null;
        string? sqlFilePath = null;

        try
        {
            if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
            {
                return OracleSchemaDetectionResult.Fail($"Source '{request.SourcePath}' does not exist.");
            }

            string dumpPath;
            if (request.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                tempExtractDir = RestoreStagingPathResolver.CreateUniqueStagingDir(request.JobDestinationFolder);
                // Detection has no schema name yet, so the zip's own file name serves as the hint
                // for choosing among several dumps.
                dumpPath = ExtractAndFindFile(request.SourcePath, tempExtractDir, "*.dmp", Path.GetFileNameWithoutExtension(request.SourcePath), progress: null);
            }
            else
            {
                dumpPath = request.SourcePath;
            }

            var probeJob = new Job
            {
                ServerName = request.ServerName,
                UseWindowsAuth = request.UseWindowsAuth,
                DbUsername = request.Username
            };
            var connectionString = OracleConnectionStringHelper.Build(probeJob, request.PlainTextPassword);
            var dumpDirectory = Path.GetDirectoryName(dumpPath)!;

            using (var connection = new OracleConnection(connectionString))
            {
                await connection.OpenAsync();
                await EnsureDirectoryObjectAsync(connection, dumpDirectory);
            }

            // A GUID in the name keeps concurrent probes from overwriting each other's SQL file in
            // a shared dump folder.
            var sqlFileName = $"teltalix_schema_probe_{Guid.NewGuid():N}.sql";
            sqlFilePath = Path.Combine(dumpDirectory, sqlFileName);
            var credentialSegment = BuildCredentialSegment(probeJob, request.PlainTextPassword);
            // SQLFILE makes impdp write the DDL instead of importing it; FULL=Y includes every
            // schema in that DDL.
            var (exitCode, stdOut, stdErr) = await RunImpdpWithParameterFileAsync($"{credentialSegment} DIRECTORY={DirectoryObjectName} DUMPFILE=\"{Path.GetFileName(dumpPath)}\" SQLFILE={sqlFileName} FULL=Y", null);

            // The exit code is deliberately not checked. A produced SQL file is parsed even when
            // impdp reports errors, and a missing one is the failure signal.
            if (!File.Exists(sqlFilePath))
            {
                return OracleSchemaDetectionResult.Fail("Could not read the dump's schema information (the impdp preview pass did not produce output). " + $"impdp exited with code {exitCode}: {(string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr)}");
            }

            var schemaNames = OracleImpdpOutputParser.DetectSchemaNames(File.ReadAllText(sqlFilePath));
            if (schemaNames.Count == 0)
            {
                return OracleSchemaDetectionResult.Fail("No schema could be detected inside this dump file. It may be empty or in an unsupported format.");
            }

            return OracleSchemaDetectionResult.Ok(schemaNames);
        }
        catch (Exception ex)
        {
            return OracleSchemaDetectionResult.Fail($"Schema detection failed: {ex.Message}");
        }
        finally
        {
            // Removed before the extraction folder, because for a zip source the SQL file lives
            // inside it.
            if (sqlFilePath is not null && File.Exists(sqlFilePath))
            {
                try
                {
                    File.Delete(sqlFilePath);
                }
                catch (IOException)
                {
                    // Best-effort cleanup of the generated SQL file.
                }
            }

            await TryDeleteTempExtractDirAsync(tempExtractDir);
        }
    }

    /// <summary>
    /// Creates the target schema with the given password and grants it CONNECT and RESOURCE.
    /// The password is embedded as a quoted value; <see cref="RunAsync"/> rejects passwords
    /// containing double quotes.
    /// </summary>
    private static async Task CreateSchemaAsync(OracleConnection connection, string schemaName, string plainTextPassword)
    {
        using (var createUserCommand = connection.CreateCommand())
        {
            // The schema gets the USERS tablespace with unlimited quota there, so imported tables
            // can allocate space.
            createUserCommand.CommandText = $"CREATE USER \"{schemaName.ToUpperInvariant()}\" IDENTIFIED BY \"{plainTextPassword}\" DEFAULT TABLESPACE USERS TEMPORARY TABLESPACE TEMP QUOTA UNLIMITED ON USERS";
            await createUserCommand.ExecuteNonQueryAsync();
        }

        using (var grantCommand = connection.CreateCommand())
        {
            grantCommand.CommandText = $"GRANT CONNECT, RESOURCE TO \"{schemaName.ToUpperInvariant()}\"";
            await grantCommand.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Runs <c>CREATE OR REPLACE DIRECTORY TELTALIX_RESTORE_DIR AS '&lt;dump folder&gt;'</c> on the
    /// target instance so the upcoming <c>impdp</c> process can resolve the
    /// <c>TELTALIX_RESTORE_DIR</c> directory object to the folder containing the dump.
    /// </summary>
    private static async Task EnsureDirectoryObjectAsync(OracleConnection connection, string directoryPath)
    {
        using var command = connection.CreateCommand();
        // Single quotes are doubled because the path sits inside a SQL string literal.
        var escapedPath = directoryPath.Replace("'", "''");
        command.CommandText = $"CREATE OR REPLACE DIRECTORY {DirectoryObjectName} AS '{escapedPath}'";
        await command.ExecuteNonQueryAsync();
    }

    private static string BuildCredentialSegment(Job probeJob, string plainTextPassword)
    {
        if (probeJob.UseWindowsAuth)
        {
            return $"USERID=/@{probeJob.ServerName}";
        }

        return $"USERID={probeJob.DbUsername}/{plainTextPassword}@{probeJob.ServerName}";
    }

    /// <summary>
    /// Builds the <c>impdp</c> argument string for the actual Data Pump import: the dump file in
    /// the <c>TELTALIX_RESTORE_DIR</c> directory object, remapped from the source schema to the
    /// target schema, replacing existing tables and printing status every 10 seconds.
    /// </summary>
    private static string BuildImpdpArguments(OracleRestoreRequest request, Job probeJob, string dumpFileName)
    {
        var credentialSegment = BuildCredentialSegment(probeJob, request.PlainTextPassword);
        // TABLE_EXISTS_ACTION=REPLACE drops and recreates tables that already exist in the target
        // schema. STATUS=10 makes impdp print status every 10 seconds, which feeds
        // PercentDoneRegex.
        return $"{credentialSegment} DIRECTORY={DirectoryObjectName} DUMPFILE=\"{dumpFileName}\" REMAP_SCHEMA={request.SourceSchemaInDump}:{request.TargetSchemaName} TABLE_EXISTS_ACTION=REPLACE STATUS=10";
    }

    /// <summary>
    /// Runs impdp with the arguments, including any password, in a parameter file so they do not
    /// appear on the process command line; the file is removed once impdp has exited.
    /// </summary>
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunImpdpWithParameterFileAsync(string arguments, IProgress<int>? progress)
    {
        var parFilePath = Path.GetTempFileName();
        try
        {
            File.WriteAllText(parFilePath, arguments);
            return await RunImpdpProcessAsync($"PARFILE=\"{parFilePath}\"", progress);
        }
        finally
        {
            File.Delete(parFilePath);
        }
    }

    /// <summary>
    /// Runs the Oracle Client's <c>impdp.exe</c> process for the given arguments, capturing
    /// stdout/stderr and mapping impdp's <c>STATUS=10</c> "Percent Done:" stdout lines onto
    /// <paramref name="progress"/> when present. Used both by the restore and by the
    /// schema-detection SQLFILE pass.
    /// </summary>
    private static async Task<(int ExitCode, string StdOut, string StdErr)> RunImpdpProcessAsync(string arguments, IProgress<int>? progress)
    {
        var processStartInfo = new ProcessStartInfo
        {
            FileName = "impdp",
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Indeterminate until impdp's first "Percent Done:" line arrives.
        progress?.Report(-1);

        using var process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };

        var stdOutBuilder = new StringBuilder();
        var stdErrBuilder = new StringBuilder();

        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
            {
                return;
            }

            stdOutBuilder.AppendLine(e.Data);

            var match = PercentDoneRegex.Match(e.Data);
            if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
            {
                // Clamped to 0-100 before it reaches the phase scaling.
                progress?.Report(Math.Min(Math.Max(percent, 0), 100));
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                stdErrBuilder.AppendLine(e.Data);
            }
        };

        if (!process.Start())
        {
            throw new InvalidOperationException("Failed to start the impdp process. Confirm the Oracle Client is installed and impdp is on PATH.");
        }

        // Both streams are read asynchronously so neither pipe can fill and stall impdp.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        await WaitForExitAsync(process);

        return (process.ExitCode, stdOutBuilder.ToString(), stdErrBuilder.ToString());
    }

    /// <summary>
    /// Awaits the child process's exit without blocking a thread-pool thread.
    /// </summary>
    private static Task WaitForExitAsync(Process process)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Subscribing before the HasExited check below closes the race where the process ends
        // before the handler is attached; TrySetResult tolerates both firing.
        process.Exited += (_, _) => tcs.TrySetResult(true);

        if (process.HasExited)
        {
            tcs.TrySetResult(true);
        }

        return tcs.Task;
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
            // Uses uncompressed entry lengths, so the percentage tracks bytes written. An empty
            // zip totals 0, and the check below skips reporting to avoid dividing by zero.
            var totalBytes = zip.Entries.Sum(entry => entry.Length);
            long processedBytes = 0;

            foreach (var entry in zip.Entries)
            {
                // Directory entries have an empty Name and are skipped.
                if (string.IsNullOrEmpty(entry.Name))
                {
                    continue;
                }

                // Only the entry's file name is kept, so the zip's folder structure is flattened
                // and same-named entries overwrite each other.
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

        // The search covers everything that was extracted, not just this zip's matching entries.
        var matches = Directory.GetFiles(extractDir, searchPattern);
        if (matches.Length == 1)
        {
            return matches[0];
        }

        if (matches.Length == 0)
        {
            throw new InvalidOperationException($"'{zipPath}' does not contain any file matching '{searchPattern}'.");
        }

        // The hint match is a case-insensitive substring test on the file name.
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

        // Retried because a just-exited impdp or antivirus may briefly hold files open.
        await RetryHelper.RunAsync(() => Directory.Delete(tempExtractDir, recursive: true));
    }
}
