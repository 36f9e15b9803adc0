/*
 * Lists rows of the SQLite EventLog table one page at a time and counts them by event type, under
 * optional filters for job, event type, date range and operation type. Both queries build their
 * WHERE text with BuildFilterClause and bind values with AddFilterParameters. Those two test the
 * same conditions, so each placeholder in the SQL gets exactly one parameter. Each public call
 * opens and disposes its own connection, and rows are mapped to EventLogEntry objects by column
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Services
{
    public sealed class EventLogListService : IEventLogListService
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public EventLogListService(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public EventLogListPage GetPage(EventLogListQuery query)
        {
            // A page size that is not among the options becomes the default. The page is raised to
            // at least 1 here and lowered to the last page after counting.
            int pageSize = JobListPaging.PageSizeOptions.Contains(query.PageSize)
                ? query.PageSize
                : JobListPaging.DefaultPageSize;
            int page = Math.Max(1, query.Page);

            string whereClause = BuildFilterClause(query, includeEventType: true);

            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();

            int totalCount;
            using (SqliteCommand countCommand = connection.CreateCommand())
            {
                // 'WHERE 1 = 1' lets every filter start with AND, whether or not any filter is
                // present.
                countCommand.CommandText = $"SELECT COUNT(*) FROM EventLog WHERE 1 = 1{whereClause};";
                AddFilterParameters(countCommand, query, includeEventType: true);
                totalCount = Convert.ToInt32(countCommand.ExecuteScalar());
            }

            // Ceiling division: 41 events at 20 per page give 3 pages, and no events still give 1
            // page.
            int totalPages = totalCount <= 0 ? 1 : (totalCount + pageSize - 1) / pageSize;
            page = Math.Min(page, totalPages);

            var rows = new List<EventLogEntry>();
            using (SqliteCommand pageCommand = connection.CreateCommand())
            {
                // Newest events come first, and EventId breaks ties between events with the same
                // EventDateTime so the order stays fixed from page to page.
                pageCommand.CommandText =
                    $@"SELECT EventId, JobId, JobName, EventDateTime, EventType, EventDetails, ActionRequired, OperationType, DetailLogFilePath
                       FROM EventLog
                       WHERE 1 = 1{whereClause}
                       ORDER BY EventDateTime DESC, EventId DESC
                       LIMIT $take OFFSET $skip;";
                AddFilterParameters(pageCommand, query, includeEventType: true);
                pageCommand.Parameters.AddWithValue("$take", pageSize);
                // The offset comes from the clamped page, so page 3 at size 20 skips 40 rows.
                pageCommand.Parameters.AddWithValue("$skip", (page - 1) * pageSize);

                using SqliteDataReader reader = pageCommand.ExecuteReader();
                while (reader.Read())
                    rows.Add(MapEventLogEntry(reader));
            }

            return new EventLogListPage { Rows = rows, TotalCount = totalCount, Page = page, PageSize = pageSize };
        }

        public EventLogTypeCounts GetTypeCounts(EventLogListQuery query)
        {
            // The event type filter is left out, so each type gets its count under the remaining
            // filters.
            string whereClause = BuildFilterClause(query, includeEventType: false);

            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT EventType, COUNT(*) FROM EventLog WHERE 1 = 1{whereClause} GROUP BY EventType;";
            AddFilterParameters(command, query, includeEventType: false);

            var counts = new EventLogTypeCounts();
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL EventType becomes an empty string and lands in Other. Total adds up every
                // group, so it equals Successful + Warning + Error + Other.
                string eventType = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                int count = reader.GetInt32(1);
                counts.Total += count;
                switch (eventType)
                {
                    case "Successful":
                        counts.Successful += count;
                        break;
                    case "Warning":
                        counts.Warning += count;
                        break;
                    case "Error":
                        counts.Error += count;
                        break;
                    default:
                        counts.Other += count;
                        break;
                }
            }
            return counts;
        }

        /// <summary>
        /// Must stay in step with AddFilterParameters, because Microsoft.Data.Sqlite rejects a
        /// command whose placeholder has no value.
        /// </summary>
        private static string BuildFilterClause(EventLogListQuery query, bool includeEventType)
        {
            var clause = new StringBuilder();
            if (query.JobId != null)
                clause.Append(" AND JobId = $JobId");
            // An empty EventType or OperationType means no filter, the same as null.
            if (includeEventType && !string.IsNullOrEmpty(query.EventType))
                clause.Append(" AND EventType = $EventType");
            if (query.StartDate != null)
                clause.Append(" AND EventDateTime >= $StartDate");
            if (query.EndDate != null)
                clause.Append(" AND EventDateTime < $EndDate");
            if (!string.IsNullOrEmpty(query.OperationType))
                clause.Append(" AND OperationType = $OperationType");
            return clause.ToString();
        }

        private static void AddFilterParameters(SqliteCommand command, EventLogListQuery query, bool includeEventType)
        {
            if (query.JobId != null)
                command.Parameters.AddWithValue("$JobId", query.JobId.Value);
            if (includeEventType && !string.IsNullOrEmpty(query.EventType))
                command.Parameters.AddWithValue("$EventType", query.EventType);
            // The range covers whole days. The start moves to midnight, and the end moves to
            // midnight of the next day. With the exclusive < in the clause, every event on the end
            // date is included.
            if (query.StartDate != null)
                command.Parameters.AddWithValue("$StartDate", query.StartDate.Value.Date);
            if (query.EndDate != null)
                command.Parameters.AddWithValue("$EndDate", query.EndDate.Value.Date.AddDays(1));
            if (!string.IsNullOrEmpty(query.OperationType))
                command.Parameters.AddWithValue("$OperationType", query.OperationType);
        }

        private static EventLogEntry MapEventLogEntry(SqliteDataReader reader)
        {
            // A NULL OperationType reads as 'Backup'. EventId, EventDateTime and EventType are
            // read without null checks, so every row is expected to have them.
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
