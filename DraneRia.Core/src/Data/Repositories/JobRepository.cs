/*
 * Persists Job objects as rows of the SQLite Jobs table and rebuilds them from query results. Each
 * public method opens its own connection from the injected factory, runs one parameterised command
 * and disposes both before returning, so no connection or transaction outlives a call. Add and
 * Update share BindParameters to turn Job properties into named $ parameters, and the reads share
 * MapJob to turn a row back into a Job by column name. Two columns are stamped by SQLite rather
 * than taken from the caller: CreatedDate on insert and ModifiedDate on update. A new column
 * therefore means editing the INSERT, the UPDATE, BindParameters and MapJob together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.Sqlite;
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories
{
    /// <summary>
    /// Implements IJobRepository over SQLite and holds only the factory reference, so an instance
    /// carries no per-call state between operations.
    /// </summary>
    public sealed class JobRepository : IJobRepository
    {
        /// <summary>
        /// Source of connections; each method below asks it for a fresh open connection and
        /// disposes that connection before returning.
        /// </summary>
        private readonly SqliteConnectionFactory _connectionFactory;

        public JobRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Inserts the job, writes the generated row id back into job.JobId and returns it, so the
        /// caller's object is changed as well as the table. Any JobId already set on the object is
        /// ignored, because the INSERT column list leaves JobId out and SQLite assigns it.
        /// </summary>
        public int Add(Job job)
        {
            // Both statements must run on this one connection: last_insert_rowid() reports the
            // last insert made on the same connection, so a SELECT run elsewhere would not return
            // this row's id.
            using var connection = _connectionFactory.CreateOpenConnection();
            using var command = connection.CreateCommand();

            // The INSERT and the SELECT run as one command text. ExecuteScalar returns the first
            // column of the first row produced, and the INSERT produces no rows, so the value
            // comes from the SELECT. CreatedDate is filled by datetime('now'), which SQLite
            // evaluates as UTC text, so job.CreatedDate is neither sent nor refreshed on the
            // object.
            command.CommandText = @"INSERT INTO Jobs
    (JobTitle, JobDetails, JobType, IsInactive, SourceFolder,
     SourceLocationType, SourceNetworkUseCurrentCredentials, SourceNetworkUsername, SourceNetworkPasswordEncrypted, SourceNetworkCredentialFormatHint,
     ServerName, UseWindowsAuth, DbUsername, DbPasswordEncrypted, DatabaseNamesCsv, DbPort,
     DestinationFolder,
     DestinationLocationType, DestinationNetworkUseCurrentCredentials, DestinationNetworkUsername, DestinationNetworkPasswordEncrypted, DestinationNetworkCredentialFormatHint,
     FtpProtocol, FtpHost, FtpPort, FtpUsername, FtpPasswordEncrypted, FtpRemotePath, FtpPassiveMode,
     StorageFormat, ZipFileNameFormat,
     RetentionDays, RetentionDeletionMode, LegacyFormatNoticeLogged,
     SyncModeEnabled, SyncDeletionPolicy, SyncVerifyChecksum,
     SystemImageAdditionalVolumesCsv, SystemImageMode,
     EveryDays, StartDateTime, RetryOnFailure, RetryIntervalMinutes,
     TriggerType, IntervalValue, WeekdaysCsv, RunTimesCsv, EventTriggerLastFiredUtc, FileChangeDebounceSeconds,
     EncryptionEnabled, EncryptionAlgorithm, EncryptionPasswordHashForVerification, EncryptionKeySalt,
     WrappedDekPassword, DpapiEntropy, WrappedDekDpapi, RecoveryKeyLastExportedDate,
     Status, LastRun, LastRunResult, LastRunDurationSeconds, LastRunSizeBytes,
     NextRunOn, CreatedDate, ModifiedDate,
     RecoveryTestEnabled, RpoThresholdHours)
VALUES
    ($JobTitle, $JobDetails, $JobType, $IsInactive, $SourceFolder,
     $SourceLocationType, $SourceNetworkUseCurrentCredentials, $SourceNetworkUsername, $SourceNetworkPasswordEncrypted, $SourceNetworkCredentialFormatHint,
     $ServerName, $UseWindowsAuth, $DbUsername, $DbPasswordEncrypted, $DatabaseNamesCsv, $DbPort,
     $DestinationFolder,
     $DestinationLocationType, $DestinationNetworkUseCurrentCredentials, $DestinationNetworkUsername, $DestinationNetworkPasswordEncrypted, $DestinationNetworkCredentialFormatHint,
     $FtpProtocol, $FtpHost, $FtpPort, $FtpUsername, $FtpPasswordEncrypted, $FtpRemotePath, $FtpPassiveMode,
     $StorageFormat, $ZipFileNameFormat,
     $RetentionDays, $RetentionDeletionMode, $LegacyFormatNoticeLogged,
     $SyncModeEnabled, $SyncDeletionPolicy, $SyncVerifyChecksum,
     $SystemImageAdditionalVolumesCsv, $SystemImageMode,
     $EveryDays, $StartDateTime, $RetryOnFailure, $RetryIntervalMinutes,
     $TriggerType, $IntervalValue, $WeekdaysCsv, $RunTimesCsv, $EventTriggerLastFiredUtc, $FileChangeDebounceSeconds,
     $EncryptionEnabled, $EncryptionAlgorithm, $EncryptionPasswordHashForVerification, $EncryptionKeySalt,
     $WrappedDekPassword, $DpapiEntropy, $WrappedDekDpapi, $RecoveryKeyLastExportedDate,
     $Status, $LastRun, $LastRunResult, $LastRunDurationSeconds, $LastRunSizeBytes,
     $NextRunOn, datetime('now'), $ModifiedDate,
     $RecoveryTestEnabled, $RpoThresholdHours);
SELECT last_insert_rowid();";

            // Every $name in the SQL above must get a value here, because Microsoft.Data.Sqlite
            // will not run a command with an unbound parameter. The column lists and
            // BindParameters therefore have to change in step.
            BindParameters(command, job);

            // The scalar is a boxed Int64, SQLite's integer type, so it is unboxed as long first;
            // unboxing the object straight to int would throw InvalidCastException. The
            // null-forgiving operator relies on the SELECT always yielding a row.
            var id = (long)command.ExecuteScalar()!;
            job.JobId = (int)id;
            return job.JobId;
        }

        /// <summary>
        /// Maps only the first row the reader yields; when the query yields no row the result is
        /// null.
        /// </summary>
        public Job? GetById(int jobId)
        {
            using var connection = _connectionFactory.CreateOpenConnection();
            using var command = connection.CreateCommand();

            // The id travels as a parameter rather than being spliced into the text, so the
            // statement text is the same for every id.
            command.CommandText = "SELECT * FROM Jobs WHERE JobId = $JobId;";
            command.Parameters.AddWithValue("$JobId", jobId);

            // The reader is declared after the command and connection, so the using-declarations
            // dispose it first on return; MapJob has to run before then, while the row is current.
            using var reader = command.ExecuteReader();
            return reader.Read() ? MapJob(reader) : null;
        }

        /// <summary>
        /// Looks up by exact title match with the same first-row-or-null rule as GetById. The query
        /// has no ORDER BY, so when several rows share a title, this code does not fix which one is
        /// returned.
        /// </summary>
        public Job? GetByTitle(string jobTitle)
        {
            using var connection = _connectionFactory.CreateOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = "SELECT * FROM Jobs WHERE JobTitle = $JobTitle;";
            command.Parameters.AddWithValue("$JobTitle", jobTitle);

            using var reader = command.ExecuteReader();
            return reader.Read() ? MapJob(reader) : null;
        }

        /// <summary>
        /// Returns every row mapped to a Job, ascending by JobId. An empty table gives an empty
        /// list, not null. All rows are copied into the list before the reader and connection are
        /// disposed, so the list remains usable after return.
        /// </summary>
        public IReadOnlyList<Job> GetAll()
        {
            using var connection = _connectionFactory.CreateOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = "SELECT * FROM Jobs ORDER BY JobId;";

            using var reader = command.ExecuteReader();
            var jobs = new List<Job>();

            // Each Read moves to the next row; MapJob runs once per row while that row is current,
            // and the loop ends when Read returns false.
            while (reader.Read())
            {
                jobs.Add(MapJob(reader));
            }

            return jobs;
        }

        /// <summary>
        /// Overwrites every listed column of the row whose JobId matches job.JobId with the
        /// object's current values, so a property left unset on the object replaces what was
        /// stored. CreatedDate is absent from the SET list and keeps its insert-time value.
        /// ModifiedDate is set by datetime('now') in UTC whatever the object holds.
        /// </summary>
        public void Update(Job job)
        {
            using var connection = _connectionFactory.CreateOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = @"UPDATE Jobs SET
    JobTitle = $JobTitle,
    JobDetails = $JobDetails,
    JobType = $JobType,
    IsInactive = $IsInactive,
    SourceFolder = $SourceFolder,
    SourceLocationType = $SourceLocationType,
    SourceNetworkUseCurrentCredentials = $SourceNetworkUseCurrentCredentials,
    SourceNetworkUsername = $SourceNetworkUsername,
    SourceNetworkPasswordEncrypted = $SourceNetworkPasswordEncrypted,
    SourceNetworkCredentialFormatHint = $SourceNetworkCredentialFormatHint,
    ServerName = $ServerName,
    UseWindowsAuth = $UseWindowsAuth,
    DbUsername = $DbUsername,
    DbPasswordEncrypted = $DbPasswordEncrypted,
    DatabaseNamesCsv = $DatabaseNamesCsv,
    DbPort = $DbPort,
    DestinationFolder = $DestinationFolder,
    DestinationLocationType = $DestinationLocationType,
    DestinationNetworkUseCurrentCredentials = $DestinationNetworkUseCurrentCredentials,
    DestinationNetworkUsername = $DestinationNetworkUsername,
    DestinationNetworkPasswordEncrypted = $DestinationNetworkPasswordEncrypted,
    DestinationNetworkCredentialFormatHint = $DestinationNetworkCredentialFormatHint,
    FtpProtocol = $FtpProtocol,
    FtpHost = $FtpHost,
    FtpPort = $FtpPort,
    FtpUsername = $FtpUsername,
    FtpPasswordEncrypted = $FtpPasswordEncrypted,
    FtpRemotePath = $FtpRemotePath,
    FtpPassiveMode = $FtpPassiveMode,
    StorageFormat = $StorageFormat,
    ZipFileNameFormat = $ZipFileNameFormat,
    RetentionDays = $RetentionDays,
    RetentionDeletionMode = $RetentionDeletionMode,
    LegacyFormatNoticeLogged = $LegacyFormatNoticeLogged,
    SyncModeEnabled = $SyncModeEnabled,
    SyncDeletionPolicy = $SyncDeletionPolicy,
    SyncVerifyChecksum = $SyncVerifyChecksum,
    SystemImageAdditionalVolumesCsv = $SystemImageAdditionalVolumesCsv,
    SystemImageMode = $SystemImageMode,
    EveryDays = $EveryDays,
    StartDateTime = $StartDateTime,
    RetryOnFailure = $RetryOnFailure,
    RetryIntervalMinutes = $RetryIntervalMinutes,
    TriggerType = $TriggerType,
    IntervalValue = $IntervalValue,
    WeekdaysCsv = $WeekdaysCsv,
    RunTimesCsv = $RunTimesCsv,
    EventTriggerLastFiredUtc = $EventTriggerLastFiredUtc,
    FileChangeDebounceSeconds = $FileChangeDebounceSeconds,
    EncryptionEnabled = $EncryptionEnabled,
    EncryptionAlgorithm = $EncryptionAlgorithm,
    EncryptionPasswordHashForVerification = $EncryptionPasswordHashForVerification,
    EncryptionKeySalt = $EncryptionKeySalt,
    WrappedDekPassword = $WrappedDekPassword,
    DpapiEntropy = $DpapiEntropy,
    WrappedDekDpapi = $WrappedDekDpapi,
    RecoveryKeyLastExportedDate = $RecoveryKeyLastExportedDate,
    Status = $Status,
    LastRun = $LastRun,
    LastRunResult = $LastRunResult,
    LastRunDurationSeconds = $LastRunDurationSeconds,
    LastRunSizeBytes = $LastRunSizeBytes,
    NextRunOn = $NextRunOn,
    ModifiedDate = datetime('now'),
    RecoveryTestEnabled = $RecoveryTestEnabled,
    RpoThresholdHours = $RpoThresholdHours
WHERE JobId = $JobId;";

            // BindParameters does not add $JobId, because the INSERT lets SQLite choose the id, so
            // Update adds it here for the WHERE clause. The parameters are named, so the order in
            // which they are added does not matter.
            BindParameters(command, job);
            command.Parameters.AddWithValue("$JobId", job.JobId);

            // The affected-row count is discarded: a JobId that matches no row leaves the table
            // unchanged and raises no error.
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes the row with this id. An id with no row is a silent no-op, because the
        /// affected-row count is not checked.
        /// </summary>
        public void Delete(int jobId)
        {
            using var connection = _connectionFactory.CreateOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = "DELETE FROM Jobs WHERE JobId = $JobId;";
            command.Parameters.AddWithValue("$JobId", jobId);
            command.ExecuteNonQuery();
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        private static void BindParameters(SqliteCommand command, Job job)
        {
            // Binds Job properties to the matching $ parameters for both Add and Update. Nullable
            // members use (object?)value ?? DBNull.Value because Microsoft.Data.Sqlite needs
            // DBNull.Value, not a C# null, to write SQL NULL. The cast to object lets the
            // null-coalescing operator combine the property's type with DBNull. Members bound
            // without that wrapper, such as JobTitle here, are expected to be non-null.
            command.Parameters.AddWithValue("$JobTitle", job.JobTitle);
            command.Parameters.AddWithValue("$JobDetails", (object?)job.JobDetails ?? DBNull.Value);
            command.Parameters.AddWithValue("$JobType", job.JobType);
            // Booleans are stored as the integers 1 or 0, which MapJob reads back with GetBoolean.
            command.Parameters.AddWithValue("$IsInactive", job.IsInactive);
            command.Parameters.AddWithValue("$SourceFolder", (object?)job.SourceFolder ?? DBNull.Value);
            command.Parameters.AddWithValue("$SourceLocationType", job.SourceLocationType);
            command.Parameters.AddWithValue("$SourceNetworkUseCurrentCredentials", job.SourceNetworkUseCurrentCredentials);
            command.Parameters.AddWithValue("$SourceNetworkUsername", (object?)job.SourceNetworkUsername ?? DBNull.Value);
            command.Parameters.AddWithValue("$SourceNetworkPasswordEncrypted", (object?)job.SourceNetworkPasswordEncrypted ?? DBNull.Value);
            command.Parameters.AddWithValue("$SourceNetworkCredentialFormatHint", (object?)job.SourceNetworkCredentialFormatHint ?? DBNull.Value);
            command.Parameters.AddWithValue("$ServerName", (object?)job.ServerName ?? DBNull.Value);
            command.Parameters.AddWithValue("$UseWindowsAuth", job.UseWindowsAuth);
            command.Parameters.AddWithValue("$DbUsername", (object?)job.DbUsername ?? DBNull.Value);
            command.Parameters.AddWithValue("$DbPasswordEncrypted", (object?)job.DbPasswordEncrypted ?? DBNull.Value);
            command.Parameters.AddWithValue("$DatabaseNamesCsv", (object?)job.DatabaseNamesCsv ?? DBNull.Value);
            // A nullable int with no value becomes NULL rather than 0, so "no port" and port 0
            // stay distinct in the table.
            command.Parameters.AddWithValue("$DbPort", (object?)job.DbPort ?? DBNull.Value);
            // DestinationFolder is bound without a NULL fallback, matching MapJob, which reads it
            // with GetString and so expects a value in every row.
            command.Parameters.AddWithValue("$DestinationFolder", job.DestinationFolder);
            command.Parameters.AddWithValue("$DestinationLocationType", job.DestinationLocationType);
            command.Parameters.AddWithValue("$DestinationNetworkUseCurrentCredentials", job.DestinationNetworkUseCurrentCredentials);
            command.Parameters.AddWithValue("$DestinationNetworkUsername", (object?)job.DestinationNetworkUsername ?? DBNull.Value);
            command.Parameters.AddWithValue("$DestinationNetworkPasswordEncrypted", (object?)job.DestinationNetworkPasswordEncrypted ?? DBNull.Value);
            command.Parameters.AddWithValue("$DestinationNetworkCredentialFormatHint", (object?)job.DestinationNetworkCredentialFormatHint ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpProtocol", (object?)job.FtpProtocol ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpHost", (object?)job.FtpHost ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpPort", (object?)job.FtpPort ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpUsername", (object?)job.FtpUsername ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpPasswordEncrypted", (object?)job.FtpPasswordEncrypted ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpRemotePath", (object?)job.FtpRemotePath ?? DBNull.Value);
            command.Parameters.AddWithValue("$FtpPassiveMode", job.FtpPassiveMode);
            command.Parameters.AddWithValue("$StorageFormat", job.StorageFormat);
            command.Parameters.AddWithValue("$ZipFileNameFormat", (object?)job.ZipFileNameFormat ?? DBNull.Value);
            command.Parameters.AddWithValue("$RetentionDays", job.RetentionDays);
            command.Parameters.AddWithValue("$RetentionDeletionMode", job.RetentionDeletionMode);
            command.Parameters.AddWithValue("$LegacyFormatNoticeLogged", job.LegacyFormatNoticeLogged);
            command.Parameters.AddWithValue("$SyncModeEnabled", job.SyncModeEnabled);
            command.Parameters.AddWithValue("$SyncDeletionPolicy", job.SyncDeletionPolicy);
            command.Parameters.AddWithValue("$SyncVerifyChecksum", job.SyncVerifyChecksum);
            command.Parameters.AddWithValue("$SystemImageAdditionalVolumesCsv", (object?)job.SystemImageAdditionalVolumesCsv ?? DBNull.Value);
            command.Parameters.AddWithValue("$SystemImageMode", job.SystemImageMode);
            command.Parameters.AddWithValue("$EveryDays", job.EveryDays);
            // DateTime values are written as text without their DateTimeKind, so a moment stored
            // here comes back from the reader with Kind Unspecified.
            command.Parameters.AddWithValue("$StartDateTime", job.StartDateTime);
            command.Parameters.AddWithValue("$RetryOnFailure", job.RetryOnFailure);
            command.Parameters.AddWithValue("$RetryIntervalMinutes", job.RetryIntervalMinutes);
            command.Parameters.AddWithValue("$TriggerType", job.TriggerType);
            command.Parameters.AddWithValue("$IntervalValue", (object?)job.IntervalValue ?? DBNull.Value);
            command.Parameters.AddWithValue("$WeekdaysCsv", (object?)job.WeekdaysCsv ?? DBNull.Value);
            command.Parameters.AddWithValue("$RunTimesCsv", (object?)job.RunTimesCsv ?? DBNull.Value);
            // The same applies to this cooldown baseline: it loses its Utc kind in storage, and
            // MapJob puts the kind back with DateTime.SpecifyKind after reading.
            command.Parameters.AddWithValue("$EventTriggerLastFiredUtc", (object?)job.EventTriggerLastFiredUtc ?? DBNull.Value);
            command.Parameters.AddWithValue("$FileChangeDebounceSeconds", (object?)job.FileChangeDebounceSeconds ?? DBNull.Value);
            command.Parameters.AddWithValue("$EncryptionEnabled", job.EncryptionEnabled);
            command.Parameters.AddWithValue("$EncryptionAlgorithm", (object?)job.EncryptionAlgorithm ?? DBNull.Value);
            command.Parameters.AddWithValue("$EncryptionPasswordHashForVerification", (object?)job.EncryptionPasswordHashForVerification ?? DBNull.Value);
            command.Parameters.AddWithValue("$EncryptionKeySalt", (object?)job.EncryptionKeySalt ?? DBNull.Value);
            command.Parameters.AddWithValue("$WrappedDekPassword", (object?)job.WrappedDekPassword ?? DBNull.Value);
            command.Parameters.AddWithValue("$DpapiEntropy", (object?)job.DpapiEntropy ?? DBNull.Value);
            command.Parameters.AddWithValue("$WrappedDekDpapi", (object?)job.WrappedDekDpapi ?? DBNull.Value);
            command.Parameters.AddWithValue("$RecoveryKeyLastExportedDate", (object?)job.RecoveryKeyLastExportedDate ?? DBNull.Value);
            command.Parameters.AddWithValue("$Status", job.Status);
            command.Parameters.AddWithValue("$LastRun", (object?)job.LastRun ?? DBNull.Value);
            command.Parameters.AddWithValue("$LastRunResult", (object?)job.LastRunResult ?? DBNull.Value);
            command.Parameters.AddWithValue("$LastRunDurationSeconds", (object?)job.LastRunDurationSeconds ?? DBNull.Value);
            command.Parameters.AddWithValue("$LastRunSizeBytes", (object?)job.LastRunSizeBytes ?? DBNull.Value);
            command.Parameters.AddWithValue("$NextRunOn", (object?)job.NextRunOn ?? DBNull.Value);
            // In Add this value is stored as given, null included; the UPDATE statement sets
            // ModifiedDate through datetime('now') instead.
            command.Parameters.AddWithValue("$ModifiedDate", (object?)job.ModifiedDate ?? DBNull.Value);
            command.Parameters.AddWithValue("$RecoveryTestEnabled", job.RecoveryTestEnabled);
            command.Parameters.AddWithValue("$RpoThresholdHours", (object?)job.RpoThresholdHours ?? DBNull.Value);
        }

        /// <summary>
        /// Builds a Job from the reader's current row, looking up each column by name. The column
        /// order of SELECT * therefore does not matter, but a column missing from the table makes
        /// GetOrdinal throw and fails the whole read.
        /// </summary>
        private static Job MapJob(SqliteDataReader reader)
        {
            // Columns read with plain GetString, GetBoolean, GetInt32 or GetDateTime calls assume
            // a non-NULL value, while the rest go through the nullable helpers. Two text columns
            // get fallbacks when the helper yields null: RetentionDeletionMode becomes an empty
            // string and TriggerType becomes "Daily". RetentionDays goes through
            // ReadRetentionDays, so an unusable stored value still produces a Job.
            return new Job
            {
                JobId                                   = reader.GetInt32(reader.GetOrdinal("JobId")),
                JobTitle                                = reader.GetString(reader.GetOrdinal("JobTitle")),
                JobDetails                              = reader.GetNullableString("JobDetails"),
                JobType                                 = reader.GetString(reader.GetOrdinal("JobType")),
                IsInactive                              = reader.GetBoolean(reader.GetOrdinal("IsInactive")),
                SourceFolder                            = reader.GetNullableString("SourceFolder"),
                SourceLocationType                      = reader.GetString(reader.GetOrdinal("SourceLocationType")),
                SourceNetworkUseCurrentCredentials      = reader.GetBoolean(reader.GetOrdinal("SourceNetworkUseCurrentCredentials")),
                SourceNetworkUsername                   = reader.GetNullableString("SourceNetworkUsername"),
                SourceNetworkPasswordEncrypted          = reader.GetNullableString("SourceNetworkPasswordEncrypted"),
                SourceNetworkCredentialFormatHint       = reader.GetNullableString("SourceNetworkCredentialFormatHint"),
                ServerName                              = reader.GetNullableString("ServerName"),
                UseWindowsAuth                          = reader.GetBoolean(reader.GetOrdinal("UseWindowsAuth")),
                DbUsername                              = reader.GetNullableString("DbUsername"),
                DbPasswordEncrypted                     = reader.GetNullableString("DbPasswordEncrypted"),
                DatabaseNamesCsv                        = reader.GetNullableString("DatabaseNamesCsv"),
                DbPort                                  = reader.GetNullableInt32("DbPort"),
                DestinationFolder                       = reader.GetString(reader.GetOrdinal("DestinationFolder")),
                DestinationLocationType                 = reader.GetString(reader.GetOrdinal("DestinationLocationType")),
                DestinationNetworkUseCurrentCredentials = reader.GetBoolean(reader.GetOrdinal("DestinationNetworkUseCurrentCredentials")),
                DestinationNetworkUsername              = reader.GetNullableString("DestinationNetworkUsername"),
                DestinationNetworkPasswordEncrypted     = reader.GetNullableString("DestinationNetworkPasswordEncrypted"),
                DestinationNetworkCredentialFormatHint  = reader.GetNullableString("DestinationNetworkCredentialFormatHint"),
                FtpProtocol                             = reader.GetNullableString("FtpProtocol"),
                FtpHost                                 = reader.GetNullableString("FtpHost"),
                FtpPort                                 = reader.GetNullableInt32("FtpPort"),
                FtpUsername                             = reader.GetNullableString("FtpUsername"),
                FtpPasswordEncrypted                    = reader.GetNullableString("FtpPasswordEncrypted"),
                FtpRemotePath                           = reader.GetNullableString("FtpRemotePath"),
                FtpPassiveMode                          = reader.GetBoolean(reader.GetOrdinal("FtpPassiveMode")),
                StorageFormat                           = reader.GetString(reader.GetOrdinal("StorageFormat")),
                ZipFileNameFormat                       = reader.GetNullableString("ZipFileNameFormat"),
                RetentionDays                           = ReadRetentionDays(reader),
                RetentionDeletionMode                   = reader.GetNullableString("RetentionDeletionMode") ?? string.Empty,
                LegacyFormatNoticeLogged                = reader.GetBoolean(reader.GetOrdinal("LegacyFormatNoticeLogged")),
                SyncModeEnabled                         = reader.GetBoolean(reader.GetOrdinal("SyncModeEnabled")),
                SyncDeletionPolicy                      = reader.GetString(reader.GetOrdinal("SyncDeletionPolicy")),
                SyncVerifyChecksum                      = reader.GetBoolean(reader.GetOrdinal("SyncVerifyChecksum")),
                SystemImageAdditionalVolumesCsv         = reader.GetNullableString("SystemImageAdditionalVolumesCsv"),
                SystemImageMode                         = reader.GetString(reader.GetOrdinal("SystemImageMode")),
                EveryDays                               = reader.GetInt32(reader.GetOrdinal("EveryDays")),
                StartDateTime                           = reader.GetDateTime(reader.GetOrdinal("StartDateTime")),
                RetryOnFailure                          = reader.GetBoolean(reader.GetOrdinal("RetryOnFailure")),
                RetryIntervalMinutes                    = reader.GetInt32(reader.GetOrdinal("RetryIntervalMinutes")),
                TriggerType                             = reader.GetNullableString("TriggerType") ?? "Daily",
                IntervalValue                           = reader.GetNullableInt32("IntervalValue"),
                WeekdaysCsv                             = reader.GetNullableString("WeekdaysCsv"),
                RunTimesCsv                             = reader.GetNullableString("RunTimesCsv"),
                // The event-watch and debounce columns may be null, so both go
                // through the nullable helpers. The cooldown baseline is a UTC
                // moment, so its kind is set to Utc after reading.
                EventTriggerLastFiredUtc                = reader.GetNullableDateTime("EventTriggerLastFiredUtc") is DateTime baseline
                                                          ? DateTime.SpecifyKind(baseline, DateTimeKind.Utc)
                                                          : (DateTime?)null,
                FileChangeDebounceSeconds               = reader.GetNullableInt32("FileChangeDebounceSeconds"),
                EncryptionEnabled                       = reader.GetBoolean(reader.GetOrdinal("EncryptionEnabled")),
                EncryptionAlgorithm                     = reader.GetNullableString("EncryptionAlgorithm"),
                EncryptionPasswordHashForVerification   = reader.GetNullableString("EncryptionPasswordHashForVerification"),
                EncryptionKeySalt                       = reader.GetNullableString("EncryptionKeySalt"),
                WrappedDekPassword                      = reader.GetNullableString("WrappedDekPassword"),
                DpapiEntropy                            = reader.GetNullableString("DpapiEntropy"),
                WrappedDekDpapi                         = reader.GetNullableString("WrappedDekDpapi"),
                RecoveryKeyLastExportedDate             = reader.GetNullableDateTime("RecoveryKeyLastExportedDate"),
                Status                                  = reader.GetString(reader.GetOrdinal("Status")),
                LastRun                                 = reader.GetNullableDateTime("LastRun"),
                LastRunResult                           = reader.GetNullableString("LastRunResult"),
                LastRunDurationSeconds                  = reader.GetNullableInt32("LastRunDurationSeconds"),
                LastRunSizeBytes                        = reader.GetNullableInt64("LastRunSizeBytes"),
                NextRunOn                               = reader.GetNullableDateTime("NextRunOn"),
                CreatedDate                             = reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                ModifiedDate                            = reader.GetNullableDateTime("ModifiedDate"),
                RecoveryTestEnabled                     = reader.GetBoolean(reader.GetOrdinal("RecoveryTestEnabled")),
                RpoThresholdHours                       = reader.GetNullableInt32("RpoThresholdHours"),
            };
        }

        /// <summary>
        /// Reads RetentionDays and turns a value into 0 when it is NULL, lies outside the
        /// JobValidator bounds or cannot be read as an integer. This lets the row still load
        /// instead of failing the read.
        /// </summary>
        private static int ReadRetentionDays(SqliteDataReader reader)
        {
            // The ordinal is looked up once and reused by both the NULL test and the typed read.
            var ordinal = reader.GetOrdinal("RetentionDays");
            // The NULL test comes before any typed read is attempted, so a NULL never reaches
            // GetInt64.
            if (reader.IsDBNull(ordinal))
                return 0;

            // Only cast, format and overflow exceptions are caught here; any other exception from
            // the reader propagates out through MapJob to the caller.
            try
            {
                // The value is read as Int64 rather than Int32, so the full stored integer is
                // available to the range check below.
                var value = reader.GetInt64(ordinal);
                // Both bounds are inclusive, and the value is narrowed to int only after it passes
                // the check. Anything outside the range, however large or negative, yields 0; for
                // example, a stored MaxRetentionDays + 1 fails the second test and becomes 0. The
                // fallback 0 itself is not compared with MinRetentionDays.
                return value is >= DraneRia.Core.Services.JobValidator.MinRetentionDays and <= DraneRia.Core.Services.JobValidator.MaxRetentionDays ? (int)value : 0;
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
                // A value that the reader cannot turn into an integer is treated like NULL and
                // mapped to 0.
                return 0;
            }
        }
    }
}
