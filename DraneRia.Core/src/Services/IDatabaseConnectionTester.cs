using DraneRia.Core.Models;

namespace DraneRia.Core.Services;

public interface IDatabaseConnectionTester
{
    /// <summary>Connects to the job's server and lists its user databases (or schemas).</summary>
    Task<DatabaseConnectionTestResult> TestConnectionAsync(Job job, string plainTextPassword);
}
