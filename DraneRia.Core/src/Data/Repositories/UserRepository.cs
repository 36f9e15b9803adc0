/*
 * Maps User objects to and from the Users table, opening a new SQLite connection for each call.
 * Add and Update share BindParameters for the six editable columns. SQLite sets CreatedDate on
 * insert and only RecordLogin writes LastLoginDate, so Update changes neither. Every read builds
 * users through MapUser, and the single-user lookups return null when no row matches.
 */
using System.Collections.Generic;
using DraneRia.Core.Data;
using DraneRia.Core.Models;
using Microsoft.Data.Sqlite;

namespace DraneRia.Core.Data.Repositories
{
    public sealed class UserRepository : IUserRepository
    {
        private readonly SqliteConnectionFactory _connectionFactory;

        public UserRepository(SqliteConnectionFactory connectionFactory)
        {
            _connectionFactory = connectionFactory;
        }

        public int Add(User user)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // datetime('now') is SQLite's current UTC time, so CreatedDate comes from the
                // database clock and not from the User object.
                command.CommandText =
                    @"INSERT INTO Users (Username, PasswordHash, PasswordSalt, FullName, Role, IsActive, CreatedDate)
VALUES ($Username, $PasswordHash, $PasswordSalt, $FullName, $Role, $IsActive, datetime('now'));
SELECT last_insert_rowid();";
                BindParameters(command, user);
                // The scalar from last_insert_rowid() is a boxed long and must be unboxed as long.
                var id = (long)command.ExecuteScalar();
                // The generated id is written back onto the passed object as well as returned.
                user.UserId = (int)id;
                return user.UserId;
            }
        }

        public User GetById(int userId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Users WHERE UserId = $UserId;";
                command.Parameters.AddWithValue("$UserId", userId);
                using (var reader = command.ExecuteReader())
                {
                    // Only the first row is read, so the result is null when nothing matches.
                    return reader.Read() ? MapUser(reader) : null;
                }
            }
        }

        public User GetByUsername(string username)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Users WHERE Username = $Username;";
                command.Parameters.AddWithValue("$Username", username);
                using (var reader = command.ExecuteReader())
                {
                    // If several rows share a username, only the first one the query returns is
                    // used.
                    return reader.Read() ? MapUser(reader) : null;
                }
            }
        }

        public IReadOnlyList<User> GetAll()
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM Users ORDER BY UserId;";
                using (var reader = command.ExecuteReader())
                {
                    var list = new List<User>();
                    while (reader.Read())
                    {
                        list.Add(MapUser(reader));
                    }
                    return list;
                }
            }
        }

        public void Update(User user)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                // An id with no matching row changes nothing and raises no error.
                command.CommandText =
                    @"UPDATE Users SET
    Username = $Username,
    PasswordHash = $PasswordHash,
    PasswordSalt = $PasswordSalt,
    FullName = $FullName,
    Role = $Role,
    IsActive = $IsActive
WHERE UserId = $UserId;";
                BindParameters(command, user);
                // BindParameters does not bind $UserId, so it is added here for the WHERE clause.
                command.Parameters.AddWithValue("$UserId", user.UserId);
                command.ExecuteNonQuery();
            }
        }

        public void Delete(int userId)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM Users WHERE UserId = $UserId;";
                command.Parameters.AddWithValue("$UserId", userId);
                // Deleting an id that does not exist is a silent no-op.
                command.ExecuteNonQuery();
            }
        }

        public void RecordLogin(int userId, System.DateTime loginDateTime)
        {
            using (var connection = _connectionFactory.CreateOpenConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE Users SET LastLoginDate = $LastLoginDate WHERE UserId = $UserId;";
                // The time is stored as passed, with no UTC conversion, unlike CreatedDate, which
                // SQLite fills in UTC.
                command.Parameters.AddWithValue("$LastLoginDate", loginDateTime);
                command.Parameters.AddWithValue("$UserId", userId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Binds the same six columns for insert and update. Role is the only value turned into
        /// DBNull when it is null.
        /// </summary>
        private static void BindParameters(SqliteCommand command, User user)
        {
            command.Parameters.AddWithValue("$Username", user.Username);
            command.Parameters.AddWithValue("$PasswordHash", user.PasswordHash);
            command.Parameters.AddWithValue("$PasswordSalt", user.PasswordSalt);
            command.Parameters.AddWithValue("$FullName", user.FullName);
            command.Parameters.AddWithValue("$Role", user.Role ?? (object)System.DBNull.Value);
            command.Parameters.AddWithValue("$IsActive", user.IsActive);
        }

        /// <summary>
        /// Unlike RecoveryTestRepository, this does not set DateTimeKind on the dates, so they keep
        /// whatever kind the reader returns.
        /// </summary>
        private static User MapUser(SqliteDataReader reader)
        {
            return new User
            {
                UserId = reader.GetInt32(reader.GetOrdinal("UserId")),
                Username = reader.GetString(reader.GetOrdinal("Username")),
                PasswordHash = reader.GetString(reader.GetOrdinal("PasswordHash")),
                PasswordSalt = reader.GetString(reader.GetOrdinal("PasswordSalt")),
                FullName = reader.GetString(reader.GetOrdinal("FullName")),
                Role = reader.GetNullableString("Role"),
                IsActive = reader.GetBoolean(reader.GetOrdinal("IsActive")),
                CreatedDate = reader.GetDateTime(reader.GetOrdinal("CreatedDate")),
                LastLoginDate = reader.GetNullableDateTime("LastLoginDate")
            };
        }
    }
}
