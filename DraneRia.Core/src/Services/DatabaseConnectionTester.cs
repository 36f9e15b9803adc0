/*
 * Runs a live connection test for a database backup job by choosing a provider-specific test from
 * job.JobType. Each test builds a connection string with its helper, opens the connection and
 * reads the names of the user databases or schemas on the server. Any exception from building the
 * string through reading the names is caught and returned as a failed result with the exception's
 * message. A successful result may carry an empty list. An unrecognised job type fails without
 * attempting a connection.
 */
using DraneRia.Core.Models;
using DraneRia.Core.Services.BackupProviders;

namespace DraneRia.Core.Services;

/// <summary>
/// Live credential check for a database backup job — connects to the target server with the given
/// login and, on success, also reads the server's list of user databases (so the UI can tell a
/// "wrong password" apart from a "connected, but no databases" result).
/// </summary>
public sealed class DatabaseConnectionTester : IDatabaseConnectionTester
{
    /// <summary>Tests the connection described by the job's target/credential fields, using the
    /// given already-decrypted password. Returns the user database names from the server on
    /// success, or a failure with the provider's own message.</summary>
    public async Task<DatabaseConnectionTestResult> TestConnectionAsync(Job job, string plainTextPassword)
    {
        // Matching is by exact, case-sensitive string, so a job type that differs in spelling or
        // case falls to the unsupported branch.
        return job.JobType switch
        {
            "MS SQL Server" => await TestSqlServerAsync(job, plainTextPassword),
            "Oracle" => await TestOracleAsync(job, plainTextPassword),
            "MySQL" => await TestMySqlAsync(job, plainTextPassword),
            "PostgreSQL" => await TestPostgreSqlAsync(job, plainTextPassword),
            _ => new DatabaseConnectionTestResult
            {
                Success = false,
                Message = $"Unsupported job type '{job.JobType}' for a connection test."
            },
        };
    }

    private static async Task<DatabaseConnectionTestResult> TestSqlServerAsync(Job job, string plainTextPassword)
    {
        try
        {
            string connectionString = SqlServerConnectionStringHelper.Build(job, plainTextPassword);

            using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            // Database IDs 1 to 4 are the built-in system databases (master, tempdb, model and
            // msdb), so only user databases are listed.
            command.CommandText = "SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name;";

            using var reader = await command.ExecuteReaderAsync();
            var databaseNames = new List<string>();
            while (await reader.ReadAsync())
            {
                databaseNames.Add(reader.GetString(0));
            }

            // "Connected" with a possibly empty list is how a reachable server with no user
            // databases is reported.
            return new DatabaseConnectionTestResult { Success = true, Message = "Connected", DatabaseNames = databaseNames };
        }
        catch (Exception ex)
        {
            // The provider's own exception message is passed through unchanged as the failure
            // text.
            return new DatabaseConnectionTestResult { Success = false, Message = ex.Message };
        }
    }

    private static async Task<DatabaseConnectionTestResult> TestOracleAsync(Job job, string plainTextPassword)
    {
        try
        {
            string connectionString = OracleConnectionStringHelper.Build(job, plainTextPassword);

            using var connection = new Oracle.ManagedDataAccess.Client.OracleConnection(connectionString);
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            // all_users lists every account the login can see. Names that
            // OracleSystemSchemaFilter.IsUserSchema rejects are dropped in the loop.
            command.CommandText = "SELECT username FROM all_users ORDER BY username";

            using var reader = await command.ExecuteReaderAsync();
            var schemaNames = new List<string>();
            while (await reader.ReadAsync())
            {
                string username = reader.GetString(0);
                // The filter is applied on the client side, so the query itself stays the same
                // across Oracle versions.
                if (OracleSystemSchemaFilter.IsUserSchema(username))
                {
                    schemaNames.Add(username);
                }
            }

            return new DatabaseConnectionTestResult { Success = true, Message = "Connected", DatabaseNames = schemaNames };
        }
        catch (Exception ex)
        {
            return new DatabaseConnectionTestResult { Success = false, Message = ex.Message };
        }
    }

    private static async Task<DatabaseConnectionTestResult> TestMySqlAsync(Job job, string plainTextPassword)
    {
        try
        {
            string connectionString = MySqlConnectionStringHelper.Build(job, plainTextPassword);

            using var connection = new MySqlConnector.MySqlConnection(connectionString);
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            // SHOW DATABASES lists only the databases this login can see.
            // MySqlSystemDatabaseFilter then removes the names it does not treat as user
            // databases.
            command.CommandText = "SHOW DATABASES;";

            using var reader = await command.ExecuteReaderAsync();
            var databaseNames = new List<string>();
            while (await reader.ReadAsync())
            {
                string databaseName = reader.GetString(0);
                if (MySqlSystemDatabaseFilter.IsUserDatabase(databaseName))
                {
                    databaseNames.Add(databaseName);
                }
            }

            return new DatabaseConnectionTestResult { Success = true, Message = "Connected", DatabaseNames = databaseNames };
        }
        catch (Exception ex)
        {
            return new DatabaseConnectionTestResult { Success = false, Message = ex.Message };
        }
    }

    private static async Task<DatabaseConnectionTestResult> TestPostgreSqlAsync(Job job, string plainTextPassword)
    {
        try
        {
            string connectionString = PostgreSqlConnectionStringHelper.Build(job, plainTextPassword);

            using var connection = new Npgsql.NpgsqlConnection(connectionString);
            await connection.OpenAsync();

            using var command = connection.CreateCommand();
            // Template databases and the default "postgres" database are excluded in SQL, so no
            // filter runs on the client side.
            command.CommandText = "SELECT datname FROM pg_database WHERE datistemplate = false AND datname <> 'postgres' ORDER BY datname;";

            using var reader = await command.ExecuteReaderAsync();
            var databaseNames = new List<string>();
            while (await reader.ReadAsync())
            {
                databaseNames.Add(reader.GetString(0));
            }

            return new DatabaseConnectionTestResult { Success = true, Message = "Connected", DatabaseNames = databaseNames };
        }
        catch (Exception ex)
        {
            // Failures here include a rejected login, an unreachable host and a bad connection
            // string, and all of them are reported the same way.
            return new DatabaseConnectionTestResult { Success = false, Message = ex.Message };
        }
    }
}
