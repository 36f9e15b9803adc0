/*
 * Keeps per-user permission flags in the UserRights table, one row per user, screen name and
 * option name. GetForUser lists a user's rows sorted by screen and then option. IsGranted checks
 * one flag. SaveForUser replaces a user's whole set inside one transaction. Each call opens its
 * own SQLite connection.
 */
using System.Collections.Generic;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class UserRightsRepository : IUserRightsRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public UserRightsRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public IReadOnlyList<UserRight> GetForUser(int userId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // The sort on screen and then option gives a stable order for display.
                command.CommandText = "SELECT * FROM UserRights WHERE UserId = $UserId ORDER BY ScreenName, OptionName;";
                command.Parameters.AddWithValue("$UserId", userId);
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<UserRight>();
                    while (reader.Read())
                    {
                        list.Add(MapUserRight(reader));
                    }
                    return list;
                }
            }
        }

        public bool IsGranted(int userId, string screenName, string optionName)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    @"SELECT IsGranted FROM UserRights
WHERE UserId = $UserId AND ScreenName = $ScreenName AND OptionName = $OptionName;";
                command.Parameters.AddWithValue("$UserId", userId);
                command.Parameters.AddWithValue("$ScreenName", screenName);
                command.Parameters.AddWithValue("$OptionName", optionName);
                // ExecuteScalar gives null when no row matches, so a right that was never saved
                // counts as not granted.
                var result = command.ExecuteScalar();
                // The stored integer converts as nonzero = true, so 1 gives true and 0 gives
                // false.
                return result != null && System.Convert.ToBoolean(result);
            }
        }

        /// <summary>
        /// Old rows are deleted and the new ones inserted in one transaction. If any statement
        /// throws, Commit is skipped and disposing the transaction rolls back, so the old rights
        /// stay. An empty sequence leaves the user with no rights at all.
        /// </summary>
        public void SaveForUser(int userId, IEnumerable<UserRight> rights)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                using (var deleteCommand = connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite requires every command on a connection with an open
                    // transaction to be enlisted in it explicitly.
                    deleteCommand.Transaction = transaction;
                    deleteCommand.CommandText = "DELETE FROM UserRights WHERE UserId = $UserId;";
                    deleteCommand.Parameters.AddWithValue("$UserId", userId);
                    deleteCommand.ExecuteNonQuery();
                }

                using (var insertCommand = connection.CreateCommand())
                {
                    insertCommand.Transaction = transaction;
                    insertCommand.CommandText =
                        @"INSERT INTO UserRights (UserId, ScreenName, OptionName, IsGranted)
VALUES ($UserId, $ScreenName, $OptionName, $IsGranted);";
                    // The parameters are created once with fixed types and only their values
                    // change per row, so one command serves every insert.
                    var userIdParam = insertCommand.Parameters.Add("$UserId", SqliteType.Integer);
                    var screenParam = insertCommand.Parameters.Add("$ScreenName", SqliteType.Text);
                    var optionParam = insertCommand.Parameters.Add("$OptionName", SqliteType.Text);
                    var grantedParam = insertCommand.Parameters.Add("$IsGranted", SqliteType.Integer);

                    foreach (var right in rights)
                    {
                        userIdParam.Value = userId;
                        screenParam.Value = right.ScreenName;
                        optionParam.Value = right.OptionName;
                        // A bool in an Integer parameter is stored as 1 or 0, which matches how
                        // IsGranted and MapUserRight read it back.
                        grantedParam.Value = right.IsGranted;
                        insertCommand.ExecuteNonQuery();
                    }
                }

                // Nothing is saved until this Commit, so readers on other connections never see
                // the half-finished state.
                transaction.Commit();
            }
        }

        /// <summary>
        /// IsGranted is read with GetBoolean, which turns the stored integer back into true or
        /// false.
        /// </summary>
        private static UserRight MapUserRight(SqliteDataReader reader)
        {
            return new UserRight
            {
                UserRightId = reader.GetInt32(reader.GetOrdinal("UserRightId")),
                UserId = reader.GetInt32(reader.GetOrdinal("UserId")),
                ScreenName = reader.GetString(reader.GetOrdinal("ScreenName")),
                OptionName = reader.GetString(reader.GetOrdinal("OptionName")),
                IsGranted = reader.GetBoolean(reader.GetOrdinal("IsGranted"))
            };
        }
    }
}
