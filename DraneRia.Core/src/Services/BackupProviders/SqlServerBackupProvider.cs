/*
 * Backs up SQL Server databases for a Job by issuing BACKUP DATABASE statements over one
 * connection to master, writing one .bak file per database into the job's destination folder.
 * RunAsync validates the job, resolves the database list from the job's CSV or from sys.databases,
 * and runs the backups in order. Meanwhile an InfoMessage handler collects server errors and turns
 * "percent processed" messages into overall progress. After each backup it checks the collected
 * errors and the file on disk, stopping at the first failure, and at the end it either zips the
 * files through BackupZipHelper or reports them as they are. Any exception becomes a failed
 * BackupResult instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders;

public sealed class SqlServerBackupProvider : IBackupProvider
{
    /// <summary>
    /// Matches the server's "NN percent processed" messages, which the STATS option below produces,
    /// and captures the number.
    /// </summary>
    private static readonly Regex PercentProcessedRegex = new(@"(\d+)\s*percent processed", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task<BackupResult> RunAsync(Job job, IProgress<int>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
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

            var password = DecryptPassword(job);
            // Connects to master so the database list can be queried and every BACKUP statement
            // can run on one connection, whichever databases are named.
            var masterConnectionString = SqlServerConnectionStringHelper.BuildForDatabase(job, password, "master");

            using var connection = new SqlConnection(masterConnectionString);
            await connection.OpenAsync();

            var databaseNames = await ResolveDatabaseNamesAsync(job, connection);
            if (databaseNames.Count == 0)
            {
                return BackupResult.Fail("No databases were resolved to back up.", stopwatch.Elapsed);
            }

            // Indeterminate until the first database's real percentages arrive below.
            progress?.Report(-1);

            var willZip = job.StorageFormat == "CompressedZip";
            var currentDatabaseIndex = 0;

            // With this set, SQL errors of low enough severity arrive through InfoMessage instead
            // of being thrown from ExecuteNonQueryAsync. That is why backupErrors is checked after
            // each command.
            connection.FireInfoMessageEventOnUserErrors = true;
            var backupErrors = new List<string>();
            SqlInfoMessageEventHandler infoMessageHandler = (_, e) =>
            {
                // Only messages above severity 10 count as errors. Progress messages arrive at
                // informational severity and are parsed for percentages instead.
                backupErrors.AddRange(e.Errors.Cast<SqlError>().Where(error => error.Class > 10).Select(error => error.Message));

                if (progress is null)
                {
                    return;
                }

                foreach (SqlError error in e.Errors)
                {
                    var match = PercentProcessedRegex.Match(error.Message);
                    if (match.Success && int.TryParse(match.Groups[1].Value, out var percent))
                    {
                        // Spreads each database's progress over its share of the whole run: with 4
                        // databases, index 1 at 50% gives (1 + 0.5) / 4 * 100 = 37.
                        var scaledPercent = (int)(((currentDatabaseIndex + (percent / 100.0)) / databaseNames.Count) * 100);
                        scaledPercent = Math.Min(Math.Max(scaledPercent, 0), 100);
                        // When the job zips its output, dump-phase values are remapped by
                        // BackupZipHelper.ScaleDumpOrExportPhaseProgress, and the zip phase is
                        // reported separately further down.
                        progress.Report(willZip ? BackupZipHelper.ScaleDumpOrExportPhaseProgress(scaledPercent) : scaledPercent);
                    }
                }
            };
            // The handler is detached in the finally below so it does not stay attached after this
            // run.
            connection.InfoMessage += infoMessageHandler;

            try
            {
                var bakPaths = new List<string>();
                foreach (var databaseName in databaseNames)
                {
                    var bakPath = Path.Combine(job.DestinationFolder, BuildBakFileName(job, databaseName));

                    using (var command = connection.CreateCommand())
                    {
                        // Closing brackets are doubled, so a name such as a]b becomes [a]]b] and
                        // stays one bracketed identifier. The file path goes in as a parameter
                        // instead of being concatenated.
                        var escapedDatabaseName = databaseName.Replace("]", "]]");
                        // STATS = 5 asks the server for a progress message about every 5 percent,
                        // which feeds the handler above.
                        command.CommandText = "BACKUP DATABASE [" + escapedDatabaseName + "] TO DISK = @BakPath WITH STATS = 5;";
                        command.CommandTimeout = 0; // no timeout - large backups can take a long time
                        command.Parameters.AddWithValue("@BakPath", bakPath);
                        await command.ExecuteNonQueryAsync();
                    }

                    // Errors are checked per database, so a failure ends the run and .bak files
                    // already written for earlier databases stay on disk.
                    if (backupErrors.Count > 0)
                    {
                        return BackupResult.Fail(
                            "Backup failed for database '" + databaseName + "': " + string.Join(" ", backupErrors),
                            stopwatch.Elapsed);
                    }

                    // A missing or zero-length file counts as a failure even when the server
                    // raised no error.
                    if (!File.Exists(bakPath) || new FileInfo(bakPath).Length == 0)
                    {
                        return BackupResult.Fail(
                            "Backup file '" + bakPath + "' was not created or is empty for database '" + databaseName + "'.",
                            stopwatch.Elapsed);
                    }

                    bakPaths.Add(bakPath);
                    currentDatabaseIndex++;
                    // After the second of 4 databases this reports 50, replacing the last
                    // per-database value.
                    var overallPercent = (int)((currentDatabaseIndex / (double)databaseNames.Count) * 100);
                    progress?.Report(willZip ? BackupZipHelper.ScaleDumpOrExportPhaseProgress(overallPercent) : overallPercent);
                }

                if (job.StorageFormat == "CompressedZip")
                {
                    // Zip-phase percentages are remapped by BackupZipHelper.ScaleZipPhaseProgress
                    // so they continue after the dump-phase values.
                    var zipProgress = progress is null
                        ? null
                        : new Progress<int>(zipPercent => progress.Report(BackupZipHelper.ScaleZipPhaseProgress(zipPercent)));
                    var result = await BackupZipHelper.ZipAndRemoveOriginalsAsync(job, bakPaths, zipProgress);
                    stopwatch.Stop();

                    var message =
                        $"Backup completed successfully for {databaseNames.Count} database(s), {DisplayFormatting.FormatSize(result.SizeBytes)} transferred to {result.ZipPath}";

                    // If the zip was written but the original .bak files could not be removed, the
                    // result is a warning carrying the cleanup message rather than a failure.
                    return result.CleanupSucceeded
                        ? BackupResult.Ok(message, result.SizeBytes, stopwatch.Elapsed, [result.ZipPath])
                        : BackupResult.Warn(
                            message + ". " + result.CleanupWarning,
                            result.SizeBytes,
                            stopwatch.Elapsed,
                            "Check if another application (sync tool, antivirus) is using the temporary file; verify it can be deleted manually if it persists.",
                            [result.ZipPath]);
                }

                // Without zipping, the reported size is the sum of all .bak files written in this
                // run.
                long totalSize = bakPaths.Sum(path => new FileInfo(path).Length);
                stopwatch.Stop();

                return BackupResult.Ok(
                    $"Backup completed successfully for {databaseNames.Count} database(s), {DisplayFormatting.FormatSize(totalSize)} transferred. Files: {string.Join(", ", bakPaths.Select(Path.GetFileName))}",
                    totalSize,
                    stopwatch.Elapsed,
                    bakPaths);
            }
            finally
            {
                connection.InfoMessage -= infoMessageHandler;
            }
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            // Connection, query and file-system exceptions all end here and carry the elapsed time
            // so far.
            return BackupResult.Fail("Backup failed: " + ex.Message, stopwatch.Elapsed);
        }
    }

    private static async Task<List<string>> ResolveDatabaseNamesAsync(Job job, SqlConnection openConnection)
    {
        // Any non-empty value other than "All" (in any letter case) is a comma list: " Sales, ,HR
        // " yields Sales and HR. An empty or "All" value backs up every database the query below
        // returns.
        if (!string.IsNullOrWhiteSpace(job.DatabaseNamesCsv) &&
            !job.DatabaseNamesCsv.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            return job.DatabaseNamesCsv
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .ToList();
        }

        // database_id above 4 skips the system databases master, tempdb, model and msdb, and the
        // names come back sorted.
        const string sql =
            "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name;";

        using var command = openConnection.CreateCommand();
        command.CommandText = sql;

        var names = new List<string>();
        using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }

    private static string BuildBakFileName(Job job, string databaseName)
    {
        // The name has the form Title_Database_yyyyMMdd_HHmmss.bak, stamped in local time, before
        // BackupArtifactNaming.PrefixFileName is applied.
        var fileName = SanitizeForFileName(job.JobTitle) + "_" + SanitizeForFileName(databaseName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bak";
        return BackupArtifactNaming.PrefixFileName(job, fileName);
    }

    private static string? DecryptPassword(Job job)
    {
        // Windows authentication needs no password. A stored password that is malformed or fails
        // to decrypt is treated as absent, which Build turns into an empty string.
        if (job.UseWindowsAuth || string.IsNullOrEmpty(job.DbPasswordEncrypted))
        {
            return null;
        }

        try
        {
            return CredentialProtector.Unprotect(job.DbPasswordEncrypted);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces every character the platform forbids in file names with an underscore, so "A/B"
    /// becomes "A_B".
    /// </summary>
    private static string SanitizeForFileName(string value)
    {
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalidChar, '_');
        }

        return value;
    }
}

/// <summary>
/// Builds SQL Server connection strings from a job's server name and authentication settings.
/// </summary>
internal static class SqlServerConnectionStringHelper
{
    public static string Build(Job job, string? plainTextPassword)
    {
        // TrustServerCertificate skips validation of the server certificate chain, and
        // ConnectTimeout limits opening a connection to 10 seconds. Command timeouts are set
        // separately on each command.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = job.ServerName!,
            TrustServerCertificate = true,
            ConnectTimeout = 10
        };

        if (job.UseWindowsAuth)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.UserID = job.DbUsername ?? string.Empty;
            builder.Password = plainTextPassword ?? string.Empty;
        }

        return builder.ConnectionString;
    }

    public static string BuildForDatabase(Job job, string? plainTextPassword, string databaseName)
    {
        // Re-parses the base string and only adds the initial catalog, so authentication settings
        // stay identical to Build's.
        var builder = new SqlConnectionStringBuilder(Build(job, plainTextPassword))
        {
            InitialCatalog = databaseName
        };

        return builder.ConnectionString;
    }
}
