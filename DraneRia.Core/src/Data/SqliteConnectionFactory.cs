/*
 * Builds one SQLite connection string from a database path with foreign keys switched on, and
 * hands out a new, already-open connection on each request; the caller owns it and must dispose
 * it. The reader extensions look a column up by name and turn SQL NULL into a C# null.
 */
using System;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data
{
    public sealed class SqliteConnectionFactory
    {
        private readonly string _connectionString;

        public SqliteConnectionFactory(string databasePath)
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                ForeignKeys = true,
            };
            // ForeignKeys = true makes each opened connection enforce foreign key constraints,
            // which SQLite otherwise leaves off per connection.
            _connectionString = builder.ToString();
        }

        public SqliteConnection CreateOpenConnection()
        {
            var connection = new SqliteConnection(_connectionString);
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// Each helper resolves the ordinal by name, so a misspelt column name throws rather than
    /// reading the wrong column.
    /// </summary>
    internal static class SqliteDataReaderExtensions
    {
        public static string GetNullableString(this SqliteDataReader reader, string columnName)
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        public static DateTime? GetNullableDateTime(this SqliteDataReader reader, string columnName)
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? (DateTime?)null : reader.GetDateTime(ordinal);
        }

        public static int? GetNullableInt32(this SqliteDataReader reader, string columnName)
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? (int?)null : reader.GetInt32(ordinal);
        }

        public static long? GetNullableInt64(this SqliteDataReader reader, string columnName)
        {
            var ordinal = reader.GetOrdinal(columnName);
            return reader.IsDBNull(ordinal) ? (long?)null : reader.GetInt64(ordinal);
        }
    }
}
