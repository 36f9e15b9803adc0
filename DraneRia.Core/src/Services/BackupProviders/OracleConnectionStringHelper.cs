/*
 * Builds the ODP.NET connection string for a job; User Id=/ requests OS-authenticated login
 * instead of a username and password.
 */
namespace DraneRia.Core.Services.BackupProviders;

using DraneRia.Core.Models;

internal static class OracleConnectionStringHelper
{
    public static string Build(Job job, string? plainTextPassword) => job.UseWindowsAuth
        ? $"Data Source={job.ServerName};User Id=/;"
        : $"Data Source={job.ServerName};User Id={job.DbUsername};Password={plainTextPassword};";
}
