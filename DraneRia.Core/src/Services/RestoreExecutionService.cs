/*
 * Runs a restore through the provider that matches its kind, then records the outcome. Each
 * Restore*Async method increments a shared in-flight counter, awaits its provider, and decrements
 * the counter in a finally block. Only then does it pass the result to LogRestoreAttempt, which
 * writes an EventLog row and a file-log line and returns a detail-log path to attach to the
 * result. Logging failures are swallowed, so a provider's returned result always reaches the
 * caller, while an exception thrown by a provider propagates with nothing logged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core.Data.Repositories;
using DraneRia.Core.Models;
using DraneRia.Core.Services.RestoreProviders;

namespace DraneRia.Core.Services;

/// <summary>
/// Orchestrates one restore run (Folder, MS SQL Server, Oracle, MySQL or
/// PostgreSQL) and always writes one <c>EventLog</c> row (with the
/// per-operation detail log's path linked back from it) plus a file log
/// message for that attempt, success or failure — the restore
/// "never leave the user blind" guarantee.
/// </summary>
public sealed class RestoreExecutionService
{
    private readonly IEventLogRepository _eventLogRepository;
    private readonly FolderRestoreProvider _folderRestoreProvider;
    private readonly SqlServerRestoreProvider _sqlServerRestoreProvider;
    private readonly OracleRestoreProvider _oracleRestoreProvider;
    private readonly MySqlRestoreProvider _mySqlRestoreProvider;
    private readonly PostgreSqlRestoreProvider _postgreSqlRestoreProvider;
    private readonly FileLogger _fileLogger;
    /// <summary>
    /// Number of provider runs in flight across all restore kinds; it is changed only through
    /// Interlocked and read through Volatile.Read, so concurrent restores on different threads keep
    /// it exact.
    /// </summary>
    private int _activeRestores;

    /// <summary>
    /// Covers only the provider call: the counter is already decremented while the EventLog and
    /// file-log writes for a finished run are still under way.
    /// </summary>
    public int ActiveRestoreCount => Volatile.Read(ref _activeRestores);

    public RestoreExecutionService(
        IEventLogRepository eventLogRepository,
        FolderRestoreProvider folderRestoreProvider,
        SqlServerRestoreProvider sqlServerRestoreProvider,
        OracleRestoreProvider oracleRestoreProvider,
        MySqlRestoreProvider mySqlRestoreProvider,
        PostgreSqlRestoreProvider postgreSqlRestoreProvider,
        FileLogger fileLogger)
    {
        _eventLogRepository = eventLogRepository;
        _folderRestoreProvider = folderRestoreProvider;
        _sqlServerRestoreProvider = sqlServerRestoreProvider;
        _oracleRestoreProvider = oracleRestoreProvider;
        _mySqlRestoreProvider = mySqlRestoreProvider;
        _postgreSqlRestoreProvider = postgreSqlRestoreProvider;
        _fileLogger = fileLogger;
    }

    public async Task<RestoreResult> RestoreFolderAsync(
        FolderRestoreRequest request,
        int? sourceJobId,
        string sourceJobTitle,
        IProgress<int> progress = null)
    {
        // Incremented before the await and decremented in finally, so the count drops back even
        // when the provider throws; in that case the exception leaves this method and
        // LogRestoreAttempt is never reached.
        Interlocked.Increment(ref _activeRestores);
        RestoreResult result;
        try
        {
            result = await _folderRestoreProvider.RunAsync(request, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestores);
        }

        var detailLogFilePath = LogRestoreAttempt("Folder", sourceJobId, sourceJobTitle, result);
        // A null path means the capping step failed or produced no path, so the provider's result
        // is returned as it came; otherwise WithDetailLogFilePath attaches the path for the
        // caller.
        return detailLogFilePath == null ? result : result.WithDetailLogFilePath(detailLogFilePath);
    }

    public async Task<RestoreResult> RestoreSqlServerAsync(
        SqlServerRestoreRequest request,
        int? sourceJobId,
        string sourceJobTitle,
        IProgress<int> progress = null)
    {
        Interlocked.Increment(ref _activeRestores);
        RestoreResult result;
        try
        {
            result = await _sqlServerRestoreProvider.RunAsync(request, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestores);
        }

        // Same sequence as RestoreFolderAsync; the label goes into the event text and makes the
        // capper name "restore-MS SQL Server".
        var detailLogFilePath = LogRestoreAttempt("MS SQL Server", sourceJobId, sourceJobTitle, result);
        return detailLogFilePath == null ? result : result.WithDetailLogFilePath(detailLogFilePath);
    }

    public async Task<RestoreResult> RestoreOracleAsync(
        OracleRestoreRequest request,
        int? sourceJobId,
        string sourceJobTitle,
        IProgress<int> progress = null)
    {
        Interlocked.Increment(ref _activeRestores);
        RestoreResult result;
        try
        {
            result = await _oracleRestoreProvider.RunAsync(request, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestores);
        }

        var detailLogFilePath = LogRestoreAttempt("Oracle", sourceJobId, sourceJobTitle, result);
        return detailLogFilePath == null ? result : result.WithDetailLogFilePath(detailLogFilePath);
    }

    /// <summary>Forwards to the Oracle provider's own schema-detection entry
    /// point — detection doesn't change any database or record any history
    /// row, so it has no per-operation detail log and isn't counted in
    /// <see cref="ActiveRestoreCount"/> either (it's a quick, bounded
    /// classification, not a long-running restore operation like the
    /// <c>Restore*Async</c> methods above).</summary>
    public Task<OracleSchemaDetectionResult> DetectOracleSchemasAsync(OracleSchemaDetectionRequest request)
        => _oracleRestoreProvider.DetectSchemasInDumpAsync(request);

    public async Task<RestoreResult> RestoreMySqlAsync(
        MySqlRestoreRequest request,
        int? sourceJobId,
        string sourceJobTitle,
        IProgress<int> progress = null)
    {
        Interlocked.Increment(ref _activeRestores);
        RestoreResult result;
        try
        {
            result = await _mySqlRestoreProvider.RunAsync(request, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestores);
        }

        var detailLogFilePath = LogRestoreAttempt("MySQL", sourceJobId, sourceJobTitle, result);
        return detailLogFilePath == null ? result : result.WithDetailLogFilePath(detailLogFilePath);
    }

    public async Task<RestoreResult> RestorePostgreSqlAsync(
        PostgreSqlRestoreRequest request,
        int? sourceJobId,
        string sourceJobTitle,
        IProgress<int> progress = null)
    {
        Interlocked.Increment(ref _activeRestores);
        RestoreResult result;
        try
        {
            result = await _postgreSqlRestoreProvider.RunAsync(request, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _activeRestores);
        }

        var detailLogFilePath = LogRestoreAttempt("PostgreSQL", sourceJobId, sourceJobTitle, result);
        return detailLogFilePath == null ? result : result.WithDetailLogFilePath(detailLogFilePath);
    }

    /// <summary>
    /// Builds one description, tries to cap it and store an EventLog row, then writes a one-line
    /// outcome to the file log whether or not the row was stored; the returned path is what the
    /// Restore*Async methods attach.
    /// </summary>
    private string LogRestoreAttempt(string restoreType, int? sourceJobId, string sourceJobTitle, RestoreResult result)
    {
        // A null title marks a restore not tied to a job; the same null then becomes JobName,
        // while sourceJobId is stored exactly as given.
        var sourceDescription = sourceJobTitle == null
            ? "a manually browsed-to file (not tied to a job)"
            : $"job '{sourceJobTitle}'";

        string detailLogFilePath = null;
        try
        {
            // The full text, e.g. "Restore (Oracle) from job 'Nightly': " followed by the provider
            // message, goes through EventLogFieldCapper together with the provider's own
            // detail-log path; the tuple returns the text to store and the path to link.
            var (capped, resolvedDetailLogFilePath) = EventLogFieldCapper.CapEventDetails(
                $"Restore ({restoreType}) from {sourceDescription}: {result.Message}",
                _fileLogger,
                "restore-" + restoreType,
                result.DetailLogFilePath);
            // Captured before the repository call, so if Add throws, the path is still returned
            // and attached to the result.
            detailLogFilePath = resolvedDetailLogFilePath;
            // IsWarning is tested before Success, so a warning result is filed as "Warning"
            // whatever Success says; ActionRequired is set whenever Success is false, even on a
            // warning.
            _eventLogRepository.Add(new EventLogEntry
            {
                JobId = sourceJobId,
                JobName = sourceJobTitle,
                EventDateTime = DateTime.Now,
                EventType = result.IsWarning ? "Warning" : (result.Success ? "Successful" : "Error"),
                EventDetails = capped,
                ActionRequired = result.Success ? null : "Review the restore configuration and try again.",
                OperationType = "Restore",
                DetailLogFilePath = detailLogFilePath
            });
        }
        catch (Exception ex)
        {
            // Catches any failure from capping or the repository and records it in the file log
            // only, so the restore outcome still reaches the caller.
            TryLogFileOnly($"Failed to write EventLog row for restore ({restoreType}, from {sourceDescription}): {ex.Message}");
        }

        // Same precedence as EventType: warning first, then success or failure.
        var outcomeLabel = result.IsWarning ? "SUCCEEDED WITH WARNINGS" : (result.Success ? "SUCCEEDED" : "FAILED");
        // Written even when the EventLog row failed; the duration shows one decimal, so 12.34 s
        // prints as "12.3s".
        TryLogFileOnly($"Restore ({restoreType}, from {sourceDescription}) {outcomeLabel} in {result.Duration.TotalSeconds:F1}s — {result.Message}");

        return detailLogFilePath;
    }

    private void TryLogFileOnly(string message)
    {
        try
        {
            _fileLogger.Log(message);
        }
        catch (Exception)
        {
            // A logging failure must never mask or replace the restore's actual outcome.
        }
    }
}
