/*
 * Stores discovered items in the SQLite table DiscoveredItems; each item is a path or server
 * instance, with an optional database name. Every call uses a new connection. Add and Update share
 * BindParameters for the common columns, and each then binds the date and id columns it needs.
 * Every read builds objects through MapDiscoveredItem. Status moves to Dismissed or JobCreated
 * through dedicated updates, and ClearDismissed deletes dismissed rows. Dates written here come
 * from DateTime.Now, so they are local time.
 */
using System;
using System.Collections.Generic;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class DiscoveredItemRepository : IDiscoveredItemRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public DiscoveredItemRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// An unset FirstDetectedDate or LastSeenDate is stored as the current local time, but only
        /// the row gets that value: the passed item keeps its default dates and only gains ItemId.
        /// </summary>
        public int Add(DiscoveredItem item)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"INSERT INTO DiscoveredItems
    (ItemType, PathOrServerInstance, DatabaseName, ConfidenceLevel, FileCount, TotalSizeBytes,
     LastModifiedDate, FrequencyEstimate, FirstDetectedDate, LastSeenDate, Status, DismissedDate, LinkedJobId)
VALUES
    ($ItemType, $PathOrServerInstance, $DatabaseName, $ConfidenceLevel, $FileCount, $TotalSizeBytes,
     $LastModifiedDate, $FrequencyEstimate, $FirstDetectedDate, $LastSeenDate, $Status, $DismissedDate, $LinkedJobId);
SELECT last_insert_rowid();";
                BindParameters(command, item);
                command.Parameters.AddWithValue("$FirstDetectedDate",
                    item.FirstDetectedDate == default(DateTime)
                        ? (object) DateTime.Now
                        : item.FirstDetectedDate);
                command.Parameters.AddWithValue("$LastSeenDate",
                    item.LastSeenDate == default(DateTime) ? (object) DateTime.Now : item.LastSeenDate);
                // last_insert_rowid() comes back as a 64-bit integer and is narrowed to int for
                // ItemId.
                var itemId = (long) command.ExecuteScalar();
                item.ItemId = (int) itemId;
                return item.ItemId;
            }
        }

        /// <summary>
        /// Rewrites every column except FirstDetectedDate, so the first-detection time set on
        /// insert is kept. A default LastSeenDate is replaced by the current local time. An ItemId
        /// with no row changes nothing.
        /// </summary>
        public void Update(DiscoveredItem item)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"UPDATE DiscoveredItems SET
    ItemType = $ItemType, PathOrServerInstance = $PathOrServerInstance, DatabaseName = $DatabaseName,
    ConfidenceLevel = $ConfidenceLevel, FileCount = $FileCount, TotalSizeBytes = $TotalSizeBytes,
    LastModifiedDate = $LastModifiedDate, FrequencyEstimate = $FrequencyEstimate,
    LastSeenDate = $LastSeenDate, Status = $Status, DismissedDate = $DismissedDate, LinkedJobId = $LinkedJobId
WHERE ItemId = $ItemId;";
                BindParameters(command, item);
                command.Parameters.AddWithValue("$LastSeenDate",
                    item.LastSeenDate == default(DateTime) ? (object) DateTime.Now : item.LastSeenDate);
                command.Parameters.AddWithValue("$ItemId", item.ItemId);
                command.ExecuteNonQuery();
            }
        }

        public IReadOnlyList<DiscoveredItem> GetAll()
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Most recently seen items come first.
                command.CommandText = "SELECT * FROM DiscoveredItems ORDER BY LastSeenDate DESC;";
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<DiscoveredItem>();
                    while (reader.Read())
                    {
                        list.Add(MapDiscoveredItem(reader));
                    }

                    return list;
                }
            }
        }

        public DiscoveredItem GetByTypeAndPath(string itemType, string pathOrServerInstance)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // COLLATE NOCASE applies only to the path comparison, so paths that differ just in
                // ASCII letter case match, while ItemType uses the column's own collation. With no
                // ORDER BY, which of several matches LIMIT 1 returns is not fixed. Returns null
                // when nothing matches.
                command.CommandText =
                    "SELECT * FROM DiscoveredItems WHERE ItemType = $ItemType AND PathOrServerInstance = $PathOrServerInstance COLLATE NOCASE LIMIT 1;";
                command.Parameters.AddWithValue("$ItemType", itemType);
                command.Parameters.AddWithValue("$PathOrServerInstance", pathOrServerInstance);
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? MapDiscoveredItem(reader) : null;
                }
            }
        }

        public DiscoveredItem GetByTypeAndPathAndDatabase(string itemType, string pathOrServerInstance,
            string databaseName)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // A null databaseName is bound as NULL and can match only through the second
                // branch, because DatabaseName = NULL is never true. A non-null name matches
                // case-insensitively, like the path.
                command.CommandText =
                    @"SELECT * FROM DiscoveredItems
WHERE ItemType = $ItemType AND PathOrServerInstance = $PathOrServerInstance COLLATE NOCASE
  AND (DatabaseName = $DatabaseName COLLATE NOCASE OR ($DatabaseName IS NULL AND DatabaseName IS NULL))
LIMIT 1;";
                command.Parameters.AddWithValue("$ItemType", itemType);
                command.Parameters.AddWithValue("$PathOrServerInstance", pathOrServerInstance);
                command.Parameters.AddWithValue("$DatabaseName", (object) databaseName ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    return reader.Read() ? MapDiscoveredItem(reader) : null;
                }
            }
        }

        public void MarkDismissed(int itemId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Stamps DismissedDate with the current local time and leaves LinkedJobId as it
                // was.
                command.CommandText =
                    "UPDATE DiscoveredItems SET Status = $Status, DismissedDate = $DismissedDate WHERE ItemId = $ItemId;";
                command.Parameters.AddWithValue("$Status", "Dismissed");
                command.Parameters.AddWithValue("$DismissedDate", DateTime.Now);
                command.Parameters.AddWithValue("$ItemId", itemId);
                command.ExecuteNonQuery();
            }
        }

        public void MarkJobCreated(int itemId, int linkedJobId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Leaves DismissedDate untouched, so an item dismissed earlier keeps its dismissal
                // date.
                command.CommandText =
                    "UPDATE DiscoveredItems SET Status = $Status, LinkedJobId = $LinkedJobId WHERE ItemId = $ItemId;";
                command.Parameters.AddWithValue("$Status", "JobCreated");
                command.Parameters.AddWithValue("$LinkedJobId", linkedJobId);
                command.Parameters.AddWithValue("$ItemId", itemId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the number of rows deleted, which is zero when no item is dismissed.
        /// </summary>
        public int ClearDismissed()
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM DiscoveredItems WHERE Status = $Status;";
                command.Parameters.AddWithValue("$Status", "Dismissed");
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Binds the columns common to insert and update. FirstDetectedDate, LastSeenDate and
        /// ItemId are left for each caller to bind: Add binds both dates, and Update binds
        /// LastSeenDate and ItemId.
        /// </summary>
        private static void BindParameters(SqliteCommand command, DiscoveredItem item)
        {
            command.Parameters.AddWithValue("$ItemType", item.ItemType);
            command.Parameters.AddWithValue("$PathOrServerInstance", item.PathOrServerInstance);
            command.Parameters.AddWithValue("$DatabaseName", (object) item.DatabaseName ?? DBNull.Value);
            command.Parameters.AddWithValue("$ConfidenceLevel", item.ConfidenceLevel);
            // Nullable members are sent as DBNull so their columns hold SQL NULL.
            command.Parameters.AddWithValue("$FileCount", (object) item.FileCount ?? DBNull.Value);
            command.Parameters.AddWithValue("$TotalSizeBytes", (object) item.TotalSizeBytes ?? DBNull.Value);
            command.Parameters.AddWithValue("$LastModifiedDate", (object) item.LastModifiedDate ?? DBNull.Value);
            command.Parameters.AddWithValue("$FrequencyEstimate", (object) item.FrequencyEstimate ?? DBNull.Value);
            command.Parameters.AddWithValue("$Status", item.Status);
            command.Parameters.AddWithValue("$DismissedDate", (object) item.DismissedDate ?? DBNull.Value);
            command.Parameters.AddWithValue("$LinkedJobId", (object) item.LinkedJobId ?? DBNull.Value);
        }

        /// <summary>
        /// Nullable columns are read through the GetNullable helpers. Dates are taken as the reader
        /// returns them, with no Kind applied.
        /// </summary>
        private static DiscoveredItem MapDiscoveredItem(SqliteDataReader reader)
        {
            return new DiscoveredItem
            {
                ItemId = reader.GetInt32(reader.GetOrdinal("ItemId")),
                ItemType = reader.GetString(reader.GetOrdinal("ItemType")),
                PathOrServerInstance = reader.GetString(reader.GetOrdinal("PathOrServerInstance")),
                DatabaseName = reader.GetNullableString("DatabaseName"),
                ConfidenceLevel = reader.GetString(reader.GetOrdinal("ConfidenceLevel")),
                FileCount = reader.GetNullableInt32("FileCount"),
                TotalSizeBytes = reader.GetNullableInt64("TotalSizeBytes"),
                LastModifiedDate = reader.GetNullableDateTime("LastModifiedDate"),
                FrequencyEstimate = reader.GetNullableString("FrequencyEstimate"),
                FirstDetectedDate = reader.GetDateTime(reader.GetOrdinal("FirstDetectedDate")),
                LastSeenDate = reader.GetDateTime(reader.GetOrdinal("LastSeenDate")),
                Status = reader.GetString(reader.GetOrdinal("Status")),
                DismissedDate = reader.GetNullableDateTime("DismissedDate"),
                LinkedJobId = reader.GetNullableInt32("LinkedJobId")
            };
        }
    }
}
