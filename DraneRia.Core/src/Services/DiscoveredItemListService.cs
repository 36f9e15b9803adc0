/*
 * Reads the DiscoveredItems table in SQLite for the discovery screens, looking only at rows whose
 * Status is 'New'. It offers three queries: a summary, counts for each tab under a search, and one
 * page of rows. Each public method opens its own connection from the factory and disposes it
 * before returning. A row counts as a folder when ItemType is 'Folder' and as a database for any
 * other ItemType. The search text is bound as $search and tested by the shared clause against the
 * path or instance, the database name and the type label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Services
{
    public sealed class DiscoveredItemListService : IDiscoveredItemListService
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        // Search matching the resource name (PathOrServerInstance), database
        // name, and type (mapped to its display label).
        private const string SearchClause =
            " AND ($search IS NULL OR PathOrServerInstance LIKE '%' || $search || '%'"
            + " OR IFNULL(DatabaseName, '') LIKE '%' || $search || '%'"
            + " OR (CASE ItemType"
            + " WHEN 'SqlServerDatabase' THEN 'SQL Server'"
            + " WHEN 'MySqlDatabase' THEN 'MySQL'"
            + " WHEN 'PostgreSqlDatabase' THEN 'PostgreSQL'"
            + " WHEN 'OracleDatabase' THEN 'Oracle'"
            + " WHEN 'OdbcDataSource' THEN 'ODBC'"
            + " ELSE '' END) LIKE '%' || $search || '%')";

        public DiscoveredItemListService(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Returns zeros when no new items exist, because SUM over no rows yields NULL and the
        /// IsDBNull checks turn that NULL into 0.
        /// </summary>
        public DiscoverySummary GetSummary()
        {
            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            // The CASE in the fourth column has no ELSE, so folder rows give NULL and COUNT
            // DISTINCT skips them. Three databases on two server instances give DatabaseCount 3
            // and DatabaseInstanceCount 2.
            command.CommandText =
                @"SELECT SUM(CASE WHEN ItemType = 'Folder' THEN 1 ELSE 0 END),
                         SUM(CASE WHEN ItemType = 'Folder' THEN IFNULL(TotalSizeBytes, 0) ELSE 0 END),
                         SUM(CASE WHEN ItemType <> 'Folder' THEN 1 ELSE 0 END),
                         COUNT(DISTINCT CASE WHEN ItemType <> 'Folder' THEN PathOrServerInstance END)
                  FROM DiscoveredItems
                  WHERE Status = 'New';";

            using SqliteDataReader reader = command.ExecuteReader();
            // An aggregate without GROUP BY returns exactly one row, so a single Read is enough.
            reader.Read();
            return new DiscoverySummary
            {
                FolderCount = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                FolderTotalSizeBytes = reader.IsDBNull(1) ? 0L : reader.GetInt64(1),
                DatabaseCount = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                DatabaseInstanceCount = reader.IsDBNull(3) ? 0 : reader.GetInt32(3)
            };
        }

        /// <summary>
        /// Counts folders and databases together under one search, whichever tab is selected.
        /// </summary>
        public DiscoveryListTabCounts GetTabCounts(string? search)
        {
            string? normalized = Normalize(search);

            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                $@"SELECT SUM(CASE WHEN ItemType = 'Folder' THEN 1 ELSE 0 END),
                          SUM(CASE WHEN ItemType <> 'Folder' THEN 1 ELSE 0 END)
                   FROM DiscoveredItems
                   WHERE Status = 'New'{SearchClause};";
            // A blank search binds NULL, which makes '$search IS NULL' true and turns matching
            // off. SQLite's default LIKE ignores ASCII case, so 'sql' matches the SQL Server,
            // MySQL and PostgreSQL labels.
            command.Parameters.AddWithValue("$search", (object?)normalized ?? DBNull.Value);

            using SqliteDataReader reader = command.ExecuteReader();
            reader.Read();
            return new DiscoveryListTabCounts
            {
                Folders = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                Databases = reader.IsDBNull(1) ? 0 : reader.GetInt32(1)
            };
        }

        public DiscoveryListPage GetPage(DiscoveryListQuery query)
        {
            // A page size that is not among the allowed options falls back to the default.
            int pageSize = JobListPaging.PageSizeOptions.Contains(query.PageSize)
                ? query.PageSize
                : JobListPaging.DefaultPageSize;
            // The page is raised to at least 1 here and lowered to the last page once the total is
            // known.
            int page = Math.Max(1, query.Page);
            string? normalizedSearch = Normalize(query.Search);

            // Any tab other than Folders selects the non-folder rows.
            string typeClause = query.Tab == DiscoveryListTab.Folders
                ? " AND ItemType = 'Folder'"
                : " AND ItemType <> 'Folder'";
            // The count and the page query use this same clause, so the total describes the rows
            // being paged.
            string whereClause = $" WHERE Status = 'New'{typeClause}{SearchClause}";

            using SqliteConnection connection = _connectionFactory.CreateOpenConnection();

            int totalCount;
            using (SqliteCommand countCommand = connection.CreateCommand())
            {
                countCommand.CommandText = $"SELECT COUNT(*) FROM DiscoveredItems{whereClause};";
                countCommand.Parameters.AddWithValue("$search", (object?)normalizedSearch ?? DBNull.Value);
                totalCount = Convert.ToInt32(countCommand.ExecuteScalar());
            }

            // Ceiling division with a floor of one page. 45 matches at 20 per page give (45 + 19)
            // / 20 = 3 pages, and 0 matches still give 1.
            int totalPages = totalCount <= 0 ? 1 : (totalCount + pageSize - 1) / pageSize;
            // A page past the end becomes the last one. Asking for page 5 of those 3 pages yields
            // page 3, which skips 40 rows and returns the remaining 5.
            page = Math.Min(page, totalPages);

            var rows = new List<DiscoveryListRow>();
            using (SqliteCommand pageCommand = connection.CreateCommand())
            {
                // ItemId breaks ties between rows that share a LastSeenDate, so the order is fixed
                // from one page request to the next.
                pageCommand.CommandText =
                    $@"SELECT ItemId, ItemType, PathOrServerInstance, DatabaseName, ConfidenceLevel,
                              FileCount, TotalSizeBytes, LastModifiedDate, FrequencyEstimate, FirstDetectedDate
                       FROM DiscoveredItems
                       {whereClause}
                       ORDER BY LastSeenDate DESC, ItemId ASC
                       LIMIT $take OFFSET $skip;";
                pageCommand.Parameters.AddWithValue("$search", (object?)normalizedSearch ?? DBNull.Value);
                pageCommand.Parameters.AddWithValue("$take", pageSize);
                pageCommand.Parameters.AddWithValue("$skip", (page - 1) * pageSize);

                using SqliteDataReader reader = pageCommand.ExecuteReader();
                while (reader.Read())
                {
                    // Nullable columns are checked with IsDBNull. ItemId, ItemType,
                    // PathOrServerInstance, ConfidenceLevel and FirstDetectedDate are read
                    // directly, so every row is expected to have them.
                    rows.Add(new DiscoveryListRow
                    {
                        ItemId = reader.GetInt32(0),
                        ItemType = reader.GetString(1),
                        PathOrServerInstance = reader.GetString(2),
                        DatabaseName = reader.IsDBNull(3) ? null : reader.GetString(3),
                        ConfidenceLevel = reader.GetString(4),
                        FileCount = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                        TotalSizeBytes = reader.IsDBNull(6) ? null : reader.GetInt64(6),
                        LastModifiedDate = reader.IsDBNull(7) ? null : reader.GetDateTime(7),
                        FrequencyEstimate = reader.IsDBNull(8) ? null : reader.GetString(8),
                        FirstDetectedDate = reader.GetDateTime(9)
                    });
                }
            }

            return new DiscoveryListPage { Rows = rows, TotalCount = totalCount, Page = page, PageSize = pageSize };
        }

        private static string? Normalize(string? value)
        {
            // Blank or whitespace-only text becomes null, which turns the search off. Other text
            // is trimmed, so ' db ' searches for 'db'.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
