/*
 * Stores integrity records for backup files and keeps their verification state current, opening
 * and disposing a connection from the factory on each call. A record is inserted once with its
 * file size, SHA-256 and optional signature, and its new database id is written back onto it.
 * Later verification runs overwrite only the status, time and detail columns. Every read goes
 * through Map, which resolves columns by name.
 */
using System;
using System.Collections.Generic;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class BackupIntegrityRepository : IBackupIntegrityRepository
    {
        /// <summary>
        /// Length limit passed to EventLogFieldLimits.CapForDisplay for the verification detail
        /// before it is stored.
        /// </summary>
        private const int MaxDetailLength = 1000;

        private readonly SqliteConnectionFactory _connectionFactory;

        public BackupIntegrityRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// The INSERT and SELECT last_insert_rowid() run as one command on the same connection, so
        /// ExecuteScalar yields the id of the row just inserted. That id is stored in
        /// record.RecordId as well as returned, and a new row always starts with no verification
        /// time or detail.
        /// </summary>
        public int Add(BackupIntegrityRecord record)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    "INSERT INTO BackupIntegrityRecords\n" +
                    "    (JobId, JobTitle, EventId, RunCompletedAt, FilePath, FileSizeBytes, Sha256, Signature, SigningKeyId,\n" +
                    "     RecordedUtc, VerificationStatus, LastVerifiedUtc, LastVerificationDetail)\n" +
                    "VALUES\n" +
                    "    ($JobId, $JobTitle, $EventId, $RunCompletedAt, $FilePath, $FileSizeBytes, $Sha256, $Signature, $SigningKeyId,\n" +
                    "     $RecordedUtc, $VerificationStatus, NULL, NULL);\n" +
                    "SELECT last_insert_rowid();";
                // Casting to object lets the null-coalescing pick DBNull, so a missing JobId is
                // bound as SQL NULL; EventId two lines down is handled the same way.
                cmd.Parameters.AddWithValue("$JobId", (object)record.JobId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$JobTitle", record.JobTitle);
                cmd.Parameters.AddWithValue("$EventId", (object)record.EventId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$RunCompletedAt", record.RunCompletedAt);
                cmd.Parameters.AddWithValue("$FilePath", record.FilePath);
                cmd.Parameters.AddWithValue("$FileSizeBytes", record.FileSizeBytes);
                cmd.Parameters.AddWithValue("$Sha256", record.Sha256);
                cmd.Parameters.AddWithValue("$Signature", record.Signature ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("$SigningKeyId", record.SigningKeyId ?? (object)DBNull.Value);
                // A RecordedUtc left at default(DateTime) is replaced with the current UTC time in
                // the row only; the record object keeps the default.
                cmd.Parameters.AddWithValue("$RecordedUtc", record.RecordedUtc == default ? DateTime.UtcNow : record.RecordedUtc);
                cmd.Parameters.AddWithValue("$VerificationStatus", record.VerificationStatus);
                // last_insert_rowid() comes back as a boxed long, so it is unboxed to long first
                // and then narrowed, because a direct (int) cast of a boxed long throws
                // InvalidCastException.
                record.RecordId = (int)(long)cmd.ExecuteScalar();
                return record.RecordId;
            }
        }

        /// <summary>
        /// Yields null when no row has this id.
        /// </summary>
        public BackupIntegrityRecord GetById(int recordId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM BackupIntegrityRecords WHERE RecordId = $Id;";
                cmd.Parameters.AddWithValue("$Id", recordId);
                using (var reader = cmd.ExecuteReader())
                    return reader.Read() ? Map(reader) : null;
            }
        }

        /// <summary>
        /// Sorted by RunCompletedAt text, newest first, with RecordId breaking ties. A maxRows of 0
        /// or less is raised to 1.
        /// </summary>
        public IReadOnlyList<BackupIntegrityRecord> GetList(int maxRows)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT * FROM BackupIntegrityRecords ORDER BY RunCompletedAt DESC, RecordId DESC LIMIT $Max;";
                cmd.Parameters.AddWithValue("$Max", Math.Max(1, maxRows));
                var result = new List<BackupIntegrityRecord>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        result.Add(Map(reader));
                return result;
            }
        }

        public int Count()
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT COUNT(*) FROM BackupIntegrityRecords;";
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Overwrites status, time and detail together. An unknown recordId updates no row and
        /// raises no error.
        /// </summary>
        public void UpdateVerification(int recordId, string status, DateTime verifiedUtc, string detail)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    "UPDATE BackupIntegrityRecords\n" +
                    "SET VerificationStatus = $Status, LastVerifiedUtc = $VerifiedUtc, LastVerificationDetail = $Detail\n" +
                    "WHERE RecordId = $Id;";
                cmd.Parameters.AddWithValue("$Status", status);
                cmd.Parameters.AddWithValue("$VerifiedUtc", verifiedUtc);
                // If CapForDisplay returns null, the column is set to NULL.
                cmd.Parameters.AddWithValue("$Detail", (object)EventLogFieldLimits.CapForDisplay(detail, MaxDetailLength) ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$Id", recordId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Columns are looked up by name, so this depends on SELECT * returning these columns but
        /// not on their order. SpecifyKind marks both datetimes as UTC without shifting their
        /// value.
        /// </summary>
        private static BackupIntegrityRecord Map(SqliteDataReader reader) => new BackupIntegrityRecord
        {
            RecordId = reader.GetInt32(reader.GetOrdinal("RecordId")),
            JobId = reader.GetNullableInt32("JobId"),
            JobTitle = reader.GetString(reader.GetOrdinal("JobTitle")),
            EventId = reader.GetNullableInt32("EventId"),
            RunCompletedAt = reader.GetString(reader.GetOrdinal("RunCompletedAt")),
            FilePath = reader.GetString(reader.GetOrdinal("FilePath")),
            FileSizeBytes = reader.GetInt64(reader.GetOrdinal("FileSizeBytes")),
            Sha256 = reader.GetString(reader.GetOrdinal("Sha256")),
            Signature = reader.GetNullableString("Signature"),
            SigningKeyId = reader.GetNullableString("SigningKeyId"),
            RecordedUtc = DateTime.SpecifyKind(reader.GetDateTime(reader.GetOrdinal("RecordedUtc")), DateTimeKind.Utc),
            VerificationStatus = reader.GetString(reader.GetOrdinal("VerificationStatus")),
            LastVerifiedUtc = reader.GetNullableDateTime("LastVerifiedUtc").HasValue
                ? DateTime.SpecifyKind(reader.GetNullableDateTime("LastVerifiedUtc").Value, DateTimeKind.Utc)
                : (DateTime?)null,
            LastVerificationDetail = reader.GetNullableString("LastVerificationDetail"),
        };
    }
}
