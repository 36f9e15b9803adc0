using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data
{
    /// <summary>
    /// The EventLog hash chain. Every chained row carries a SHA256 that covers its own
    /// content and the previous row's hash, so a later edit or delete of any row is
    /// detectable with a single linear walk.
    ///
    /// How a row's hash is computed:
    ///
    ///     Hash(row) = SHA256( PreviousHash + RS + F1 + US + F2 + US + ... + F8 )
    ///
    /// Where PreviousHash is the Hash of the row above by EventId (or GenesisSeed for the
    /// first row), RS is the record-separator character, US is the unit-separator character,
    /// and F1..F8 are in a FIXED order — see the RowColumns list: the columns minus
    /// HashChainValue (the hash being computed can't go inside itself). This order is a
    /// promise: any rewrite of this class must keep producing the same hash for the same
    /// row, or every pre-change database reports BROKEN.
    ///
    /// A null JobName, EventDetails, ActionRequired, OperationType or DetailLogFilePath
    /// gets a NullMarker in its place, so it can't collide with a real value.
    /// </summary>
    public static class EventLogHashChain
    {
        /// <summary>
        /// Mixed into the first row's hash in place of a predecessor; changing this string changes
        /// every hash, so existing databases would report BROKEN.
        /// </summary>
        public const string GenesisSeed = "DORRAREL-EVENTLOG-HASH-CHAIN-GENESIS-V1";

        /// <summary>
        /// Control characters are used as delimiters so that ordinary text fields can't shift
        /// content across a field boundary and reproduce another row's hash input.
        /// </summary>
        private const char FieldSeparator = '\u001F';    // unit separator between hashed fields
        private const char RecordSeparator = '\u001E';    // record separator before this row's prev hash
        /// <summary>
        /// A single NUL character, so a null field hashes differently from an empty string.
        /// </summary>
        private const string NullMarker = "\0";         // placeholder for a NULL hash field
        /// <summary>
        /// Caps the human-readable messages only; every broken EventId is still recorded.
        /// </summary>
        private const int MaxReportedProblems = 20;

        /// <summary>
        /// Columns a row is read with, in the exact order the hash is computed over
        /// them. Keep this order — changing it constitutes a chain break for every
        /// pre-existing database.
        /// </summary>
        internal const string RowColumns = "EventId, JobName, EventDateTime, EventType, EventDetails, "
            + "ActionRequired, OperationType, DetailLogFilePath, HashChainValue";

        /// <summary>
        /// Serialises chain writers in this process. Two inserts chaining at once could both read
        /// the same predecessor hash and fork the chain.
        /// </summary>
        internal static readonly object WriteGate = new object();

        /// <summary>
        /// Hash a row for the chain. Pure function of the previous hash and the row's content.
        /// </summary>
        public static string Compute(string previousHash, Row row)
        {
            // The order here must match the RowColumns order. EventDateTime and EventType are
            // never null because ReadRow maps NULL to an empty string.
            var fields = string.Join(
                FieldSeparator.ToString(),
                row.EventId.ToString(CultureInfo.InvariantCulture),
                row.JobName ?? NullMarker,
                row.EventDateTime,
                row.EventType,
                row.EventDetails ?? NullMarker,
                row.ActionRequired ?? NullMarker,
                row.OperationType ?? NullMarker,
                row.DetailLogFilePath ?? NullMarker);

            using (var sha256 = SHA256.Create())
            {
                // The input is hashed as UTF-8 and the output is lower-case hex, giving 64
                // characters. Verify compares ordinally, so the case must stay lower.
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(previousHash + RecordSeparator + fields));
                var sb = new StringBuilder(hashBytes.Length * 2);
                foreach (var b in hashBytes)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads by ordinal, so the SELECT it is given must list the columns in exactly the
        /// RowColumns order.
        /// </summary>
        internal static Row ReadRow(SqliteDataReader reader) => new Row
        {
            EventId = reader.GetInt64(0),
            JobName = reader.IsDBNull(1) ? null : reader.GetString(1),
            EventDateTime = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
            EventType = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
            EventDetails = reader.IsDBNull(4) ? null : reader.GetString(4),
            ActionRequired = reader.IsDBNull(5) ? null : reader.GetString(5),
            OperationType = reader.IsDBNull(6) ? null : reader.GetString(6),
            DetailLogFilePath = reader.IsDBNull(7) ? null : reader.GetString(7),
            HashChainValue = reader.IsDBNull(8) ? null : reader.GetString(8),
        };

        /// <summary>
        /// Returns null when no head row exists, which means the chain was never initialised. An
        /// empty string means the chain was initialised over an empty log.
        /// </summary>
        internal static string ReadHead(SqliteConnection connection, SqliteTransaction transaction)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "SELECT SettingValue FROM AppSettings WHERE SettingKey = $Key;";
                cmd.Parameters.AddWithValue("$Key", "EventLogHashChainHead");
                var value = cmd.ExecuteScalar();
                return value == null || value is DBNull ? null : (string)value;
            }
        }

        /// <param name="eventId">
        /// 0 represents an empty, initialised log — the next inserted row will chain
        /// from GenesisSeed.
        /// </param>
        internal static void WriteHead(SqliteConnection connection, SqliteTransaction transaction, long eventId, string hash)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText =
                    "INSERT INTO AppSettings (SettingKey, SettingValue) VALUES ($Key, $Value)\n" +
                    "ON CONFLICT(SettingKey) DO UPDATE SET SettingValue = excluded.SettingValue;";
                cmd.Parameters.AddWithValue("$Key", "EventLogHashChainHead");
                // The format is "EventId|hash", for example "42|3fa9...". An eventId of 0 is
                // stored as an empty string, which Verify expects when the log has no rows.
                cmd.Parameters.AddWithValue("$Value", eventId == 0 ? string.Empty : eventId.ToString(CultureInfo.InvariantCulture) + "|" + hash);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Called after one EventLog row has been inserted in the same connection and
        /// open transaction. Chains that row, writes the hash onto it, and updates
        /// the head, all within that same transaction.
        /// </summary>
        internal static string ChainInsertedRow(SqliteConnection connection, SqliteTransaction transaction, long eventId)
        {
            // The predecessor is the nearest lower EventId, not EventId-1, so gaps in the ids
            // don't break the chain. If no lower row exists, the chain starts from GenesisSeed.
            string previousHash;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText =
                    "SELECT HashChainValue FROM EventLog WHERE EventId < $Id ORDER BY EventId DESC LIMIT 1;";
                cmd.Parameters.AddWithValue("$Id", eventId);
                var value = cmd.ExecuteScalar();
                previousHash = value == null || value is DBNull ? GenesisSeed : (string)value;
            }

            Row row;
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText =
                    "SELECT EventId, JobName, EventDateTime, EventType, EventDetails, "
                    + "ActionRequired, OperationType, DetailLogFilePath, HashChainValue "
                    + "FROM EventLog WHERE EventId = $Id;";
                cmd.Parameters.AddWithValue("$Id", eventId);
                using (var reader = cmd.ExecuteReader())
                {
                    // The row must already be inserted in this transaction. If Read returns false,
                    // ReadRow throws on the missing row.
                    reader.Read();
                    row = ReadRow(reader);
                }
            }

            var hash = Compute(previousHash, row);

            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = transaction;
                cmd.CommandText = "UPDATE EventLog SET HashChainValue = $Hash WHERE EventId = $Id;";
                cmd.Parameters.AddWithValue("$Hash", hash);
                cmd.Parameters.AddWithValue("$Id", eventId);
                cmd.ExecuteNonQuery();
            }

            // The head is written in the same transaction as the row's hash, so a rollback leaves
            // the two consistent.
            WriteHead(connection, transaction, eventId, hash);
            return hash;
        }

        /// <summary>
        /// Backfills the chain over every existing EventLog row when no head has been
        /// written yet. Returns the number of rows chained, or 0 when already initialised.
        /// </summary>
        public static int InitializeIfNeeded(SqliteConnection connection)
        {
            // The head check sits inside the lock and before the transaction, so two callers
            // cannot both backfill.
            lock (WriteGate)
            {
                if (ReadHead(connection, null) != null) return 0;

                using (var transaction = connection.BeginTransaction())
                {
                    var rows = new List<Row>();
                    using (var selectCommand = connection.CreateCommand())
                    {
                        selectCommand.Transaction = transaction;
                        selectCommand.CommandText =
                            "SELECT EventId, JobName, EventDateTime, EventType, EventDetails, "
                            + "ActionRequired, OperationType, DetailLogFilePath, HashChainValue "
                            + "FROM EventLog ORDER BY EventId;";
                        using (var reader = selectCommand.ExecuteReader())
                            while (reader.Read()) rows.Add(ReadRow(reader));
                    }

                    // One prepared command, re-bound for every row.
                    var previousHash = GenesisSeed;
                    // This stays 0 when the log is empty, so WriteHead stores an empty string and
                    // later inserts chain from GenesisSeed.
                    var headEventId = 0L;
                    using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.Transaction = transaction;
                        updateCommand.CommandText =
                            "UPDATE EventLog SET HashChainValue = $Hash WHERE EventId = $Id;";
                        var hashParameter = updateCommand.Parameters.Add("$Hash", SqliteType.Text);
                        var idParameter = updateCommand.Parameters.Add("$Id", SqliteType.Integer);
                        // Every row is rehashed in EventId order, which overwrites any
                        // HashChainValue already present.
                        foreach (var row in rows)
                        {
                            // Each computed hash becomes the next row's predecessor. The last one
                            // becomes the head.
                            previousHash = Compute(previousHash, row);
                            hashParameter.Value = previousHash;
                            idParameter.Value = row.EventId;
                            updateCommand.ExecuteNonQuery();
                            headEventId = row.EventId;
                        }
                    }

                    WriteHead(connection, transaction, headEventId, previousHash);
                    transaction.Commit();
                    return rows.Count;
                }
            }
        }

        public static EventLogChainVerificationResult Verify(SqliteConnectionFactory connectionFactory, IProgress<long> progress = null)
        {
            var problems = new List<string>();
            var brokenIds = new List<long>();
            long rowsChecked = 0;
            var previousHash = GenesisSeed;
            Row lastRow = null;

            // This runs without WriteGate or a transaction, so a row inserted mid-walk can make
            // the head comparison fail.
            using (var connection = connectionFactory.CreateOpenConnection())
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText =
                        "SELECT EventId, JobName, EventDateTime, EventType, EventDetails, "
                        + "ActionRequired, OperationType, DetailLogFilePath, HashChainValue "
                        + "FROM EventLog ORDER BY EventId;";
                    using (var reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            var row = ReadRow(reader);
                            rowsChecked++;

                            var expectedHash = Compute(previousHash, row);
                            // Missing chain values are checked before content mismatches, so a
                            // null row is reported as missing rather than as altered.
                            if (row.HashChainValue == null)
                            {
                                AddProblem(problems, brokenIds, row.EventId, $"Event {row.EventId} has no chain value — it was inserted outside Dorrarel.");
                            }
                            else if (!string.Equals(row.HashChainValue, expectedHash, StringComparison.Ordinal))
                            {
                                AddProblem(problems, brokenIds, row.EventId, $"Event {row.EventId} does not match the chain — its content was altered, or the entry before it was deleted.");
                            }

                            // Keep walking from what the stored value claims even if it
                            // doesn't verify — otherwise one hand-edited row would cascade
                            // BROKEN onto every hash below it that's still intact.
                            previousHash = row.HashChainValue ?? expectedHash;
                            lastRow = row;

                            // Reports progress every 5000 rows, with a final report after the loop
                            // so the total is always delivered.
                            if (rowsChecked % 5000 == 0)
                                progress?.Report(rowsChecked);
                        }
                }

                progress?.Report(rowsChecked);

                var headValue = ReadHead(connection, null);
                var headMismatch = false;
                if (headValue == null)
                {
                    problems.Add("The Event Log hash chain has not been initialised on this database.");
                    headMismatch = true;
                }
                else
                {
                    // This must match the format WriteHead produces. An empty log is expected to
                    // have an empty-string head.
                    var expectedHead = lastRow == null
                        ? string.Empty
                        : lastRow.EventId.ToString(CultureInfo.InvariantCulture) + "|" + lastRow.HashChainValue;
                    if (!string.Equals(headValue, expectedHead, StringComparison.Ordinal))
                    {
                        // A head mismatch is a trailing deletion or an edit of the newest row,
                        // which the per-row walk cannot see.
                        problems.Add(lastRow == null
                            ? "Every Event Log entry has been deleted outside Dorrarel (the log is empty but was not)."
                            : $"The newest entry (Event {lastRow.EventId}) is not the one Dorrarel last wrote — the most recent entries were deleted or altered.");
                        headMismatch = true;
                    }
                }

                return new EventLogChainVerificationResult(rowsChecked, brokenIds, problems, headMismatch);
            }
        }

        private static void AddProblem(List<string> problems, List<long> brokenIds, long eventId, string message)
        {
            brokenIds.Add(eventId);
            // Ids keep accumulating past the cap, so IsIntact and BrokenEventIds stay complete.
            if (problems.Count < MaxReportedProblems) problems.Add(message);
        }

        public sealed class Row
        {
            public long EventId { get; set; }
            public string JobName { get; set; }
            public string EventDetails { get; set; }
            public string ActionRequired { get; set; }
            public string OperationType { get; set; }
            public string DetailLogFilePath { get; set; }
            public string HashChainValue { get; set; }
            public string EventDateTime { get; set; } = string.Empty;
            public string EventType { get; set; } = string.Empty;
        }
    }
}
