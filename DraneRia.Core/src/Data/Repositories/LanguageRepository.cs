/*
 * Reads and writes the Languages table, opening a new SQLite connection from the factory on each
 * call. GetAll returns every language sorted by display name. Add inserts one language, and SQLite
 * quietly skips the row when it would break a table constraint such as a duplicate key.
 */
using System.Collections.Generic;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class LanguageRepository : ILanguageRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public LanguageRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public IReadOnlyList<Language> GetAll()
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // Columns are found by name through GetOrdinal rather than by position, so the
                // column order that SELECT * returns does not matter.
                command.CommandText = "SELECT * FROM Languages ORDER BY DisplayName;";
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<Language>();
                    while (reader.Read())
                    {
                        list.Add(new Language
                        {
                            LanguageCode = reader.GetString(reader.GetOrdinal("LanguageCode")),
                            DisplayName = reader.GetString(reader.GetOrdinal("DisplayName"))
                        });
                    }
                    // An empty table gives an empty list, not null.
                    return list;
                }
            }
        }

        public void Add(Language language)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // OR IGNORE means a conflicting row is dropped with no error, so an existing
                // language keeps its old DisplayName.
                command.CommandText = "INSERT OR IGNORE INTO Languages (LanguageCode, DisplayName) VALUES ($LanguageCode, $DisplayName);";
                command.Parameters.AddWithValue("$LanguageCode", language.LanguageCode);
                command.Parameters.AddWithValue("$DisplayName", language.DisplayName);
                // The affected-row count is discarded, so the caller cannot tell whether the row
                // was inserted or ignored.
                command.ExecuteNonQuery();
            }
        }
    }
}
