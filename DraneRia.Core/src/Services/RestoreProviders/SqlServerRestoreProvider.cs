/*
 * Restores a SQL Server database from a .bak file, or from a .bak inside a zip that is first
 * extracted into a per-restore staging folder. RunAsync validates the request, connects to master,
 * asks xp_fileexist whether the server's account can see the file, reads the backup's file list
 * and the instance's default data and log folders, and builds MOVE clauses that place every file
 * there under a name derived from the target database. An existing database is switched to
 * single-user mode around the RESTORE and back to multi-user afterwards. Any exception becomes a
 * failed RestoreResult, and deletion of the staging folder is attempted in every case.
 */
using DraneRia.Core.Services.BackupProviders;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace DraneRia.Core.Services.RestoreProviders;

public sealed class SqlServerRestoreProvider
{
    // Share of the reported progress given to extracting a zipped backup; the SQL Server
    // RESTORE itself gets the rest.
    private const int ExtractPhaseWeightPercent = 40;

    /// <summary>
    /// Captures N from the "N percent processed" messages that RESTORE sends because of STATS = 5.
    /// </summary>
    private static readonly Regex PercentProcessedRegex =
        new(@"(\d+)\s*percent processed", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task<RestoreResult> RunAsync(SqlServerRestoreRequest request, IProgress<int>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        string? tempExtractDir = null;

        try
        {
            if (string.IsNullOrWhiteSpace(request.ServerName))
                return RestoreResult.Fail("Server Name is not configured.", stopwatch.Elapsed);

            if (string.IsNullOrWhiteSpace(request.TargetDatabaseName))
                return RestoreResult.Fail("Target database name is not configured.", stopwatch.Elapsed);

            if (string.IsNullOrWhiteSpace(request.SourcePath) || !File.Exists(request.SourcePath))
                return RestoreResult.Fail($"Source '{request.SourcePath}' does not exist.", stopwatch.Elapsed);

            // Only a .zip extension triggers extraction; any other existing file is handed to SQL
            // Server unchanged.
            bool willExtract = request.SourcePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

            string bakPath;
            if (willExtract)
            {
                // Maps extraction percentages into the extraction phase's share of the caller's
                // progress; stays null when the caller passed no progress.
                var extractProgress = progress is null ? null : new Progress<int>(p =>
                    progress.Report(PhaseWeightedProgress.ScalePhase1(p, ExtractPhaseWeightPercent)));

                // Unique per-restore staging dir, next to the backup where possible.
                tempExtractDir = RestoreStagingPathResolver.CreateUniqueStagingDir(request.JobDestinationFolder);

                // A zip may hold more than one .bak; prefer the one whose name contains the
                // target database name before erroring on ambiguity.
                bakPath = ExtractAndFindFile(request.SourcePath, tempExtractDir, "*.bak", request.TargetDatabaseName, extractProgress);
            }
            else
            {
                bakPath = request.SourcePath;
            }

            // The connection targets master rather than the target database, so it is not itself
            // using the database that ALTER DATABASE and RESTORE act on; the Job instance only
            // feeds the connection string helper.
            var connectionString = SqlServerConnectionStringHelper.BuildForDatabase(
                new Models.Job { ServerName = request.ServerName, UseWindowsAuth = request.UseWindowsAuth, DbUsername = request.Username },
                request.PlainTextPassword,
                "master");

            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            // Fail early when the SQL Server service account reports it cannot see the .bak;
            // an undetermined result (null) continues with the restore.
            var fileExists = await CanServiceAccountReadFileAsync(connection, bakPath);
            if (fileExists == false)
            {
                var serviceAccount = await GetServiceAccountNameAsync(connection);
                stopwatch.Stop();
                return RestoreResult.Fail(
                    $"The restore staging location may not be accessible to the SQL Server service account ({serviceAccount ?? "the SQL Server service account"}). Try choosing a different destination or contact your administrator.",
                    stopwatch.Elapsed);
            }

            // An empty list is treated as an invalid backup; errors raised by FILELISTONLY surface
            // as exceptions caught below.
            var fileList = await GetFileListAsync(connection, bakPath);
            if (fileList.Count == 0)
                return RestoreResult.Fail($"'{bakPath}' does not look like a valid SQL Server backup — RESTORE FILELISTONLY returned no files.", stopwatch.Elapsed);

            // Throws when the instance reports no default folder; the outer catch turns that into
            // a failed result.
            var (defaultDataPath, defaultLogPath) = await GetServerDefaultPathsAsync(connection);
            var moveClauses = BuildMoveClauses(fileList, request.TargetDatabaseName, defaultDataPath, defaultLogPath);

            // Report the extraction phase's full weight before the restore phase begins.
            IProgress<int>? restorePhaseProgress = progress is null ? null : new Progress<int>(p =>
                progress.Report(willExtract ? PhaseWeightedProgress.ScalePhase2(p, ExtractPhaseWeightPercent) : p));
            // Without extraction this resets the caller's bar to 0, since the restore phase then
            // reports raw percentages.
            progress?.Report(willExtract ? ExtractPhaseWeightPercent : 0);

            // Only an existing database is switched to single user; a new one has no sessions to
            // clear.
            if (!request.IsNewDatabase)
                await SetSingleUserModeAsync(connection, request.TargetDatabaseName);

            try
            {
                await RunRestoreDatabaseAsync(connection, request.TargetDatabaseName, bakPath, moveClauses, replace: !request.IsNewDatabase, restorePhaseProgress);
            }
            finally
            {
                // Runs even when RESTORE throws, so a failed restore does not leave the database
                // in single-user mode; the original exception still reaches the outer catch.
                if (!request.IsNewDatabase)
                    await SetMultiUserModeAsync(connection, request.TargetDatabaseName);
            }

            stopwatch.Stop();
            progress?.Report(100);
            return RestoreResult.Ok(
                $"Restore completed successfully — '{bakPath}' restored to database '{request.TargetDatabaseName}' on '{request.ServerName}'.",
                stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return RestoreResult.Fail($"Restore failed: {ex.Message}", stopwatch.Elapsed);
        }
        finally
        {
            // Runs on success, on failure and on the early returns after staging was created;
            // awaiting it means the folder removal is attempted before the result reaches the
            // caller.
            await TryDeleteTempExtractDirAsync(tempExtractDir);
        }
    }

    // Reads the "File Exists" column of xp_fileexist's result set. Returns null (rather than
    // false) if the call itself fails or returns no row — the caller treats null as
    // "couldn't determine".
    private static async Task<bool?> CanServiceAccountReadFileAsync(SqlConnection connection, string filePath)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "EXEC master.dbo.xp_fileexist @FilePath;";
            command.CommandTimeout = 30;
            command.Parameters.AddWithValue("@FilePath", filePath);

            using var reader = await command.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) return null;
            // Convert.ToInt32 accepts whatever numeric type the column comes back as; a value of 1
            // means the file is visible to the server.
            return Convert.ToInt32(reader.GetValue(reader.GetOrdinal("File Exists"))) == 1;
        }
        catch (SqlException)
        {
            return null;
        }
    }

    // Best-effort; null if the query fails or returns no service row — the caller falls back
    // to a generic message in that case.
    private static async Task<string?> GetServiceAccountNameAsync(SqlConnection connection)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT service_account FROM sys.dm_server_services WHERE servicename LIKE 'SQL Server (%' AND servicename NOT LIKE '%Agent%';";
            return await command.ExecuteScalarAsync() as string;
        }
        catch (SqlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lists each logical file in the backup with its type letter; CommandTimeout 0 lets the read
    /// run with no time limit.
    /// </summary>
    private static async Task<List<(string LogicalName, string Type)>> GetFileListAsync(SqlConnection connection, string bakPath)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "RESTORE FILELISTONLY FROM DISK = @BakPath;";
        command.CommandTimeout = 0;
        command.Parameters.AddWithValue("@BakPath", bakPath);

        using var reader = await command.ExecuteReaderAsync();
        var files = new List<(string LogicalName, string Type)>();
        int logicalNameOrdinal = reader.GetOrdinal("LogicalName");
        int typeOrdinal = reader.GetOrdinal("Type");
        while (await reader.ReadAsync())
            files.Add((reader.GetString(logicalNameOrdinal), reader.GetString(typeOrdinal)));
        return files;
    }

    private static async Task<(string DataPath, string LogPath)> GetServerDefaultPathsAsync(SqlConnection connection)
    {
        using var command = connection.CreateCommand();
        // The casts turn the sql_variant SERVERPROPERTY results into strings; a NULL or blank
        // value means the instance did not report that folder.
        command.CommandText = "SELECT CAST(SERVERPROPERTY('InstanceDefaultDataPath') AS NVARCHAR(500)), CAST(SERVERPROPERTY('InstanceDefaultLogPath') AS NVARCHAR(500));";
        using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
            throw new InvalidOperationException("Could not determine the target server's default data/log directories (SERVERPROPERTY returned no row).");

        string? dataPath = reader.IsDBNull(0) ? null : reader.GetString(0);
        string? logPath = reader.IsDBNull(1) ? null : reader.GetString(1);

        if (string.IsNullOrWhiteSpace(dataPath) || string.IsNullOrWhiteSpace(logPath))
            throw new InvalidOperationException("The target server did not report a default data/log directory (SERVERPROPERTY('InstanceDefaultDataPath'/'InstanceDefaultLogPath') was empty) — this SQL Server version/edition may not support it.");

        return (dataPath, logPath);
    }

    /// <summary>
    /// Maps each backup file to a new physical path in the server's default folders. Type L gets
    /// .ldf; the first file of any other type gets .mdf and later ones .ndf. Example: target
    /// 'Sales' with files Main (D), Main_log (L) and Extra (D) gives DataPath\Sales_Main.mdf,
    /// LogPath\Sales_Main_log.ldf and DataPath\Sales_Extra.ndf. Because every name starts with the
    /// target database name, a copy restored under a new name gets file names distinct from the
    /// source database's.
    /// </summary>
    private static List<string> BuildMoveClauses(List<(string LogicalName, string Type)> fileList, string targetDatabaseName, string defaultDataPath, string defaultLogPath)
    {
        var clauses = new List<string>();
        bool dataFileUsed = false;

        foreach (var (logicalName, type) in fileList)
        {
            bool isLog = string.Equals(type, "L", StringComparison.OrdinalIgnoreCase);

            string directory = isLog ? defaultLogPath : defaultDataPath;
            string extension;
            if (isLog)
                extension = "ldf";
            else if (!dataFileUsed)
            {
                extension = "mdf";
                dataFileUsed = true;
            }
            else
                extension = "ndf";

            // Characters invalid in file names become underscores in both names, so a logical name
            // 'a/b' yields 'a_b'.
            string safeLogicalName = SanitizeForFileName(logicalName);
            string newPhysicalPath = Path.Combine(directory, $"{SanitizeForFileName(targetDatabaseName)}_{safeLogicalName}.{extension}");

            // Single quotes are doubled because both names sit inside T-SQL string literals rather
            // than parameters.
            string escapedLogical = logicalName.Replace("'", "''");
            string escapedPhysical = newPhysicalPath.Replace("'", "''");
            clauses.Add($"MOVE '{escapedLogical}' TO '{escapedPhysical}'");
        }

        return clauses;
    }

    private static async Task SetSingleUserModeAsync(SqlConnection connection, string databaseName)
    {
        using var command = connection.CreateCommand();
        // ROLLBACK IMMEDIATE rolls back and disconnects other sessions instead of waiting for
        // them; with no timeout, the call waits as long as SQL Server needs.
        command.CommandText = $"ALTER DATABASE [{EscapeIdentifier(databaseName)}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;";
        command.CommandTimeout = 0;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Called from a finally block, so an exception here would otherwise replace whatever exception
    /// RESTORE threw.
    /// </summary>
    private static async Task SetMultiUserModeAsync(SqlConnection connection, string databaseName)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"ALTER DATABASE [{EscapeIdentifier(databaseName)}] SET MULTI_USER;";
            command.CommandTimeout = 0;
            await command.ExecuteNonQueryAsync();
        }
        catch
        {
            // Best-effort; a failure here must not change the restore result.
        }
    }

    private static async Task RunRestoreDatabaseAsync(SqlConnection connection, string databaseName, string bakPath, List<string> moveClauses, bool replace, IProgress<int>? progress)
    {
        // Raise info messages as they arrive so the STATS progress lines reach the handler
        // while the restore is running.
        connection.FireInfoMessageEventOnUserErrors = true;
        // User errors no longer throw from ExecuteNonQueryAsync once the flag is set, so they are
        // collected here and rethrown together after the command.
        var errorMessages = new List<string>();

        void handler(object sender, SqlInfoMessageEventArgs e)
        {
            foreach (SqlError error in e.Errors)
            {
                // Errors of severity 11 to 16 arrive here as info messages because of the setting above.
                if (error.Class > 10)
                    errorMessages.Add(error.Message);
                // Progress is parsed from every message, error or not, and clamped to 0 to 100.
                if (progress is null) continue;
                var match = PercentProcessedRegex.Match(error.Message);
                if (match.Success && int.TryParse(match.Groups[1].Value, out int pct))
                    progress.Report(Math.Min(Math.Max(pct, 0), 100));
            }
        }

        connection.InfoMessage += handler;
        try
        {
            using var command = connection.CreateCommand();
            // Example: two MOVE clauses on an existing database give "MOVE 'a' TO 'x', MOVE 'b' TO
            // 'y', REPLACE, STATS = 5"; STATS = 5 makes SQL Server send a percent message every 5
            // percent. The backup path is a parameter, while the database name is bracket-escaped
            // because identifiers cannot be parameters.
            string withClause = string.Join(", ", moveClauses) + (replace ? ", REPLACE" : string.Empty) + ", STATS = 5";
            command.CommandText = $"RESTORE DATABASE [{EscapeIdentifier(databaseName)}] FROM DISK = @BakPath WITH {withClause};";
            command.CommandTimeout = 0;
            command.Parameters.AddWithValue("@BakPath", bakPath);
            await command.ExecuteNonQueryAsync();
            // A RESTORE whose errors arrived only as info messages completes without an exception,
            // so this raises one for RunAsync's catch.
            if (errorMessages.Count > 0)
                throw new InvalidOperationException(string.Join(" ", errorMessages));
        }
        finally
        {
            // The handler is removed and the flag reset so that later commands on this connection,
            // such as the switch back to multi-user, throw their errors normally.
            connection.InfoMessage -= handler;
            connection.FireInfoMessageEventOnUserErrors = false;
        }
    }

    /// <summary>
    /// Doubles ']' so a name can sit inside brackets; 'a]b' becomes [a]]b].
    /// </summary>
    private static string EscapeIdentifier(string identifier) => identifier.Replace("]", "]]");

    /// <summary>
    /// Extracts <paramref name="zipPath"/> into <paramref name="extractDir"/> one entry at a time,
    /// reporting byte-level progress as each entry's data is copied out. Returns the single
    /// matching file, preferring one whose name contains <paramref name="preferredNameHint"/>
    /// if more than one matches.
    /// </summary>
    private static string ExtractAndFindFile(string zipPath, string extractDir, string searchPattern, string? preferredNameHint, IProgress<int>? progress)
    {
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
        {
            // The total uncompressed size of all entries is the denominator for byte-level
            // progress; directory entries add nothing.
            long totalBytes = archive.Entries.Sum(entry => entry.Length);
            long bytesCopiedSoFar = 0;
            // One 1 MiB buffer is reused for every entry.
            byte[] buffer = new byte[1 << 20];

            foreach (var entry in archive.Entries)
            {
                // Directory entries have no file name — skip them.
                if (string.IsNullOrEmpty(entry.Name)) continue;

                // entry.Name is the file name alone, so nested folders in the zip are flattened
                // into extractDir.
                string entryDestination = Path.Combine(extractDir, entry.Name);

                using var entryStream = entry.Open();
                using var fileStream = new FileStream(entryDestination, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1 << 20, options: FileOptions.SequentialScan);

                int bytesRead;
                while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, bytesRead);
                    bytesCopiedSoFar += bytesRead;
                    if (progress is not null && totalBytes > 0)
                        progress.Report((int)Math.Min(Math.Max(bytesCopiedSoFar * 100L / totalBytes, 0), 100));
                }
            }
        }

        // Every entry has been extracted by now, matching or not; only the top level of extractDir
        // is searched, which holds all of them because of the flattening above.
        var found = Directory.GetFiles(extractDir, searchPattern);
        if (found.Length == 1) return found[0];
        if (found.Length == 0)
            throw new InvalidOperationException($"'{zipPath}' does not contain any file matching '{searchPattern}'.");

        // With several matches, exactly one file name must contain the hint, ignoring case: target
        // 'Sales' picks Sales_full.bak over Hr_full.bak, but two names containing 'Sales' still
        // fail.
        var named = found.Where(f => Path.GetFileName(f).IndexOf(preferredNameHint, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        if (named.Length == 1) return named[0];

        throw new InvalidOperationException($"'{zipPath}' contains {found.Length} files matching '{searchPattern}' and none could be uniquely matched to '{preferredNameHint}': {string.Join(", ", found.Select(Path.GetFileName))}. Use \"Browse for a file instead\" to pick the exact file.");
    }

    // Awaits the retried cleanup of the staging dir directly.
    private static async Task TryDeleteTempExtractDirAsync(string? tempExtractDir)
    {
        // There is nothing to remove when no staging folder was created or it is already gone;
        // otherwise deletion goes through RetryHelper.RunAsync.
        if (tempExtractDir is null || !Directory.Exists(tempExtractDir)) return;
        await RetryHelper.RunAsync(() => Directory.Delete(tempExtractDir, recursive: true), null);
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore.
    /// </summary>
    private static string SanitizeForFileName(string value)
    {
        foreach (char c in Path.GetInvalidFileNameChars())
            value = value.Replace(c, '_');
        return value;
    }
}
