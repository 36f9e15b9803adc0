/*
 * Serves the users list from SQLite. GetCounts totals matching users by active state using the
 * search text alone. GetPage counts users matching both search and status, clamps the requested
 * page to that count, then reads one page ordered by UserId. Both methods build their WHERE clause
 * from SearchClause and bind the trimmed search text, or DBNull when it is blank, to $search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Services;

/// <summary>
/// Read-only paging/search/counts over the local SQLite <c>Users</c> table for
/// the users list view. The search text is matched against username, full
/// name and role; the status filter narrows to active or inactive users.
/// </summary>
public sealed class UsersListService : IUsersListService
{
    private readonly SqliteConnectionFactory _connectionFactory;

    /// <summary>
    /// A NULL $search makes the whole condition true, so a blank search matches every row, and a
    /// null Role is compared as an empty string; the text is bound as a parameter, but any % or _
    /// in it still acts as a LIKE wildcard.
    /// </summary>
    const string SearchClause =
        " WHERE ($search IS NULL OR Username LIKE '%' || $search || '%'" +
        " OR FullName LIKE '%' || $search || '%' OR IFNULL(Role, '') LIKE '%' || $search || '%')";

    public UsersListService(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public UsersListCounts GetCounts(string search)
    {
        var normalizedSearch = Normalize(search);
        using var connection = _connectionFactory.CreateOpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT COUNT(*), SUM(CASE WHEN IsActive = 1 THEN 1 ELSE 0 END), SUM(CASE WHEN IsActive = 1 THEN 0 ELSE 1 END)" +
            $" FROM Users{SearchClause};";
        command.Parameters.AddWithValue("$search", (object)normalizedSearch ?? System.DBNull.Value);
        using var reader = command.ExecuteReader();
        reader.Read();
        // SUM over zero matching rows yields NULL, hence the IsDBNull checks that turn it into 0;
        // Inactive counts every row whose IsActive is not 1.
        return new UsersListCounts
        {
            All = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
            Active = reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
            Inactive = reader.IsDBNull(2) ? 0 : reader.GetInt32(2)
        };
    }

    public UsersListPage GetPage(UsersListQuery query)
    {
        // A page size outside JobListPaging.PageSizeOptions falls back to its default, and page is
        // raised to at least 1 before the later clamp.
        var pageSize = JobListPaging.PageSizeOptions.Contains(query.PageSize) ? query.PageSize : JobListPaging.DefaultPageSize;
        var page = Math.Max(1, query.Page);
        var normalizedSearch = Normalize(query.Search);
        var statusClause = StatusClause(query.Status);
        // StatusClause begins with AND, so it depends on SearchClause always supplying the WHERE.
        var filterClause = SearchClause + statusClause;

        using var connection = _connectionFactory.CreateOpenConnection();

        int totalCount;
        using (var countCommand = connection.CreateCommand())
        {
            countCommand.CommandText = $"SELECT COUNT(*) FROM Users{filterClause};";
            countCommand.Parameters.AddWithValue("$search", (object)normalizedSearch ?? System.DBNull.Value);
            totalCount = Convert.ToInt32(countCommand.ExecuteScalar());
        }

        // Ceiling division with a floor of one page: 45 users at 20 per page give (45+19)/20 = 3
        // pages, so a requested page 5 becomes 3 with offset 40; zero users give page 1 and offset
        // 0.
        var totalPages = totalCount <= 0 ? 1 : (totalCount + pageSize - 1) / pageSize;
        page = Math.Min(page, totalPages);
        var offset = (page - 1) * pageSize;

        var rows = new List<UsersListRow>();
        using (var command = connection.CreateCommand())
        {
            // ORDER BY UserId keeps page boundaries stable from one request to the next.
            command.CommandText =
                "SELECT UserId, Username, FullName, IFNULL(Role, ''), IsActive, CreatedDate, LastLoginDate" +
                $" FROM Users{filterClause} ORDER BY UserId ASC LIMIT $take OFFSET $skip;";
            command.Parameters.AddWithValue("$search", (object)normalizedSearch ?? System.DBNull.Value);
            command.Parameters.AddWithValue("$take", pageSize);
            command.Parameters.AddWithValue("$skip", offset);
            using var reader = command.ExecuteReader();
            // Row numbers continue from the offset, so on page 3 of the example above they run
            // from 41 to 45.
            var rowNumber = offset;
            while (reader.Read())
            {
                rowNumber++;
                rows.Add(new UsersListRow
                {
                    UserId = reader.GetInt32(0),
                    RowNumber = rowNumber,
                    Username = reader.GetString(1),
                    FullName = reader.GetString(2),
                    Role = reader.GetString(3),
                    IsActive = reader.GetInt32(4) != 0,
                    CreatedDate = reader.GetDateTime(5),
                    LastLoginDate = reader.IsDBNull(6) ? (System.DateTime?)null : reader.GetDateTime(6)
                });
            }
        }

        return new UsersListPage { Rows = rows, TotalCount = totalCount, Page = page, PageSize = pageSize };
    }

    private static string Normalize(string value)
    {
        // Whitespace-only text becomes null, so it binds as DBNull and turns the search filter
        // off.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string StatusClause(UsersListStatusFilter status)
    {
        // Any value other than Active or Inactive adds no condition and lists all users.
        return status switch
        {
            UsersListStatusFilter.Active => " AND IsActive = 1",
            UsersListStatusFilter.Inactive => " AND IsActive = 0",
            _ => string.Empty,
        };
    }
}
