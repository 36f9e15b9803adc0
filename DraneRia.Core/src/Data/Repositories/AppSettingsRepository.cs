/*
 * Reads and writes the key/value AppSettings table. Every call gets a fresh connection from the
 * factory and disposes it before returning, so no connection or state is held between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class AppSettingsRepository : IAppSettingsRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public AppSettingsRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        /// <summary>
        /// Returns null both when no row has the key and when the row stores NULL, so callers can't
        /// tell those two cases apart.
        /// </summary>
        public string Get(string key)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT SettingValue FROM AppSettings WHERE SettingKey = $SettingKey;";
                cmd.Parameters.AddWithValue("$SettingKey", key);
                var value = cmd.ExecuteScalar();
                return value == null || value is DBNull ? null : (string)value;
            }
        }

        /// <summary>
        /// Builds a new dictionary on each call, and rows whose value is NULL are kept as null
        /// entries rather than dropped.
        /// </summary>
        public IReadOnlyDictionary<string, string> GetAll()
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = "SELECT SettingKey, SettingValue FROM AppSettings;";
                using (var reader = cmd.ExecuteReader())
                {
                    var result = new Dictionary<string, string>();
                    while (reader.Read())
                    {
                        var key = reader.GetString(0);
                        var value = reader.IsDBNull(1) ? null : reader.GetString(1);
                        result[key] = value;
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Upserts: ON CONFLICT turns an insert on an existing key into an update of its value, so
        /// one call both creates and overwrites. A null value is stored as SQL NULL, which Get then
        /// reads back as null.
        /// </summary>
        public void Set(string key, string value)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText =
                    "INSERT INTO AppSettings (SettingKey, SettingValue) VALUES ($SettingKey, $SettingValue)\n" +
                    "ON CONFLICT(SettingKey) DO UPDATE SET SettingValue = excluded.SettingValue;";
                cmd.Parameters.AddWithValue("$SettingKey", key);
                cmd.Parameters.AddWithValue("$SettingValue", value ?? (object)DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
