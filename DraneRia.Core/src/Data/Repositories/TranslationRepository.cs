/*
 * Reads and writes the Translations table, where one row holds the text of one resource key in one
 * language. Each call opens a new SQLite connection. GetForLanguage gathers all keys of one
 * language into a lookup, and Upsert adds a key or replaces the text of an existing one.
 */
using System.Collections.Generic;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class TranslationRepository : ITranslationRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public TranslationRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public IReadOnlyDictionary<string, string> GetForLanguage(string languageCode)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT ResourceKey, ResourceValue FROM Translations WHERE LanguageCode = $LanguageCode;";
                command.Parameters.AddWithValue("$LanguageCode", languageCode);
                using (var reader = command.ExecuteReader())
                {
                    // An unknown language code gives an empty dictionary. Keys use the default
                    // comparer, so lookups are case-sensitive.
                    var map = new Dictionary<string, string>();
                    while (reader.Read())
                    {
                        // Assigning through the indexer means a repeated key overwrites the
                        // earlier value instead of throwing.
                        map[reader.GetString(0)] = reader.GetString(1);
                    }
                    return map;
                }
            }
        }

        public void Upsert(Translation translation)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // ON CONFLICT needs a unique index or key on exactly (LanguageCode, ResourceKey),
                // or SQLite rejects the statement. excluded.ResourceValue is the value this insert
                // tried to write.
                command.CommandText =
                    @"INSERT INTO Translations (LanguageCode, ResourceKey, ResourceValue)
VALUES ($LanguageCode, $ResourceKey, $ResourceValue)
ON CONFLICT(LanguageCode, ResourceKey) DO UPDATE SET ResourceValue = excluded.ResourceValue;";
                command.Parameters.AddWithValue("$LanguageCode", translation.LanguageCode);
                command.Parameters.AddWithValue("$ResourceKey", translation.ResourceKey);
                command.Parameters.AddWithValue("$ResourceValue", translation.ResourceValue);
                command.ExecuteNonQuery();
            }
        }
    }
}
