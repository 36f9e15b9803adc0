/*
 * Builds Npgsql connection strings from a job's host, port, user and password, defaulting the port
 * to 5432 and nulls to empty strings, with a 10-second connection timeout. BuildForDatabase parses
 * that string back and adds the database name.
 */
namespace DraneRia.Core.Services.BackupProviders;

using DraneRia.Core.Models;
using Npgsql;

internal static class PostgreSqlConnectionStringHelper
{
    public const int DefaultPort = 5432;

    public static string Build(Job job, string? plainTextPassword) =>
        new NpgsqlConnectionStringBuilder
        {
            Host = job.ServerName,
            Port = job.DbPort ?? DefaultPort,
            Username = job.DbUsername ?? string.Empty,
            Password = plainTextPassword ?? string.Empty,
            Timeout = 10
        }.ConnectionString;

    public static string BuildForDatabase(Job job, string? plainTextPassword, string databaseName) =>
        new NpgsqlConnectionStringBuilder(Build(job, plainTextPassword)) { Database = databaseName }.ConnectionString;
}
