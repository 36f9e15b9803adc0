/*
 * Stores event log entries in a SQLite EventLog table and reads them back. Add inserts a row in a
 * transaction under a shared lock and, when a hash chain head already exists, links the new row
 * into that chain, so the insert and the chaining commit together or not at all. Search builds a
 * parameterised query from whichever optional filters are given and maps each row to an entry;
 * GetAll is Search with no filters. Long text fields are cut to a limit, with a visible marker,
 * before storage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Microsoft.Data.Sqlite;
using DraneRia.Core.Models;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class EventLogRepository : IEventLogRepository
    {
        /// <summary>
        /// Each call opens its own connection from this factory; no connection is held between
        /// calls.
        /// </summary>
        private readonly SqliteConnectionFactory _connectionFactory;

        public EventLogRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public int Add(EventLogEntry entry)
        {
            // The lock spans the whole transaction, so reading the chain head and chaining the new
            // row cannot interleave with other code in this process that locks the same gate.
            lock (EventLogHashChain.WriteGate)
            {
                using (var connection = _connectionFactory.CreateOpenConnection())
                using (var transaction = connection.BeginTransaction())
                {
                    int eventId = Insert(connection, transaction, entry);
                    // Chaining only happens once a head exists; with no head, the row is committed
                    // unchained.
                    if (EventLogHashChain.ReadHead(connection, transaction) != null)
                    {
                        EventLogHashChain.ChainInsertedRow(connection, transaction, eventId);
                    }
                    // If an exception skips this line, disposing the transaction rolls back both
                    // the insert and the chaining step.
                    transaction.Commit();
                    return eventId;
                }
            }
        }

        private static int Insert(SqliteConnection connection, SqliteTransaction transaction, EventLogEntry entry)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                // The trailing SELECT runs in the same command on the same connection, so
                // ExecuteScalar returns the rowid of the row just inserted.
                command.CommandText =
@"INSERT INTO EventLog (JobId, JobName, EventDateTime, EventType, EventDetails, ActionRequired, OperationType, DetailLogFilePath)
VALUES ($JobId, $JobName, $EventDateTime, $EventType, $EventDetails, $ActionRequired, $OperationType, $DetailLogFilePath);
SELECT last_insert_rowid();";

                command.Parameters.AddWithValue("$JobId", (object)entry.JobId ?? DBNull.Value);
                command.Parameters.AddWithValue("$JobName", (object)entry.JobName ?? DBNull.Value);
                // An unset timestamp (DateTime.MinValue) is replaced with the current local time.
                command.Parameters.AddWithValue("$EventDateTime", (object)(entry.EventDateTime == default ? DateTime.Now : entry.EventDateTime));
                command.Parameters.AddWithValue("$EventType", entry.EventType);

                // Caps for the fields that might hold unbounded content
                command.Parameters.AddWithValue("$EventDetails", (object)CapForStorage(entry.EventDetails, EventLogFieldLimits.EventDetailsMaxLength) ?? DBNull.Value);
                command.Parameters.AddWithValue("$ActionRequired", (object)CapForStorage(entry.ActionRequired, 2000) ?? DBNull.Value);
                command.Parameters.AddWithValue("$OperationType", entry.OperationType);
                command.Parameters.AddWithValue("$DetailLogFilePath", (object)entry.DetailLogFilePath ?? DBNull.Value);

                long newEventId = (long)command.ExecuteScalar();
                // The new id is also written back onto the caller's entry object, narrowed from
                // long to int.
                entry.EventId = (int)newEventId;
                return entry.EventId;
            }
        }

        /// <summary>
        /// Caps a string that is about to hit a database column to guard against oversized
        /// rows. When trimmed, appends an explicit marker so an operator reading the
        /// entry never mistakes a cut-off error detail for a complete one. Null/short values
        /// pass through unchanged; so do values that fit within <paramref name="maxLength"/>.
        /// </summary>
        private static string CapForStorage(string text, int maxLength)
        {
            if (text == null || text.Length <= maxLength)
            {
                return text;
            }

            const string marker = "... (truncated)";
            // Worked example: maxLength 2000 and the 15-character marker with a 2-character
            // newline give a body of 1983, so the result is exactly 2000 characters. When
            // maxLength is smaller than the marker plus the newline, Math.Max keeps Substring
            // valid and only the newline and marker remain.
            int bodyLength = Math.Max(0, maxLength - marker.Length - Environment.NewLine.Length);
            return text.Substring(0, bodyLength) + Environment.NewLine + marker;
        }

        public IReadOnlyList<EventLogEntry> Search(int? jobId, string eventType, DateTime? startDate, DateTime? endDate, string operationType = null)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // "1 = 1" lets every optional filter below be appended uniformly with " AND ...".
                var sql = new StringBuilder("SELECT * FROM EventLog WHERE 1 = 1");

                if (jobId.HasValue)
                {
                    sql.Append(" AND JobId = $JobId");
                    command.Parameters.AddWithValue("$JobId", jobId.Value);
                }

                // An empty string is treated like null and adds no filter.
                if (!string.IsNullOrEmpty(eventType))
                {
                    sql.Append(" AND EventType = $EventType");
                    command.Parameters.AddWithValue("$EventType", eventType);
                }

                if (startDate.HasValue)
                {
                    sql.Append(" AND EventDateTime >= $StartDate");
                    // The start is cut to midnight, so events from any time on the start day
                    // match.
                    command.Parameters.AddWithValue("$StartDate", startDate.Value.Date);
                }

                if (endDate.HasValue)
                {
                    sql.Append(" AND EventDateTime < $EndDate");
                    // The end is moved to the next midnight and compared with a strict less-than,
                    // so the whole end day is included. For example, start 3 May 14:00 and end 5
                    // May 09:00 match events from 3 May 00:00 up to, but not including, 6 May
                    // 00:00.
                    command.Parameters.AddWithValue("$EndDate", endDate.Value.Date.AddDays(1));
                }

                if (!string.IsNullOrEmpty(operationType))
                {
                    sql.Append(" AND OperationType = $OperationType");
                    command.Parameters.AddWithValue("$OperationType", operationType);
                }

                // Results come back newest first.
                sql.Append(" ORDER BY EventDateTime DESC;");
                command.CommandText = sql.ToString();

                using (var reader = command.ExecuteReader())
                {
                    var results = new List<EventLogEntry>();
                    while (reader.Read())
                    {
                        results.Add(MapEventLogEntry(reader));
                    }
                    return results;
                }
            }
        }

        public IReadOnlyList<EventLogEntry> GetAll()
        {
            // With every filter null, the query returns the whole table, newest first.
            return Search(null, null, null, null);
        }

        private static EventLogEntry MapEventLogEntry(SqliteDataReader reader)
        {
            // Rows with a null OperationType are read back as "Backup".
            return new EventLogEntry
            {
                EventId = reader.GetInt32(reader.GetOrdinal("EventId")),
                JobId = reader.GetNullableInt32("JobId"),
                JobName = reader.GetNullableString("JobName"),
                EventDateTime = reader.GetDateTime(reader.GetOrdinal("EventDateTime")),
                EventType = reader.GetString(reader.GetOrdinal("EventType")),
                EventDetails = reader.GetNullableString("EventDetails"),
                ActionRequired = reader.GetNullableString("ActionRequired"),
                OperationType = reader.GetNullableString("OperationType") ?? "Backup",
                DetailLogFilePath = reader.GetNullableString("DetailLogFilePath")
            };
        }
    }
}
