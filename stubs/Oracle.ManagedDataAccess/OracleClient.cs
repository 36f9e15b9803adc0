// Stand-in for the Oracle.ManagedDataAccess client (ODP.NET), which NuGet does not serve for
// .NET Framework here, and there is no Oracle server to reach: only the members the Oracle
// backup, restore, connection test and recovery test call. It behaves as the client does when no
// server answers: Open fails with an OracleException carrying an ORA- code, so every Oracle job
// ends in the error its own code reports for that. Compiled into DraneRia.Core.
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client;

public sealed class OracleConnection : IDisposable
{
    private readonly string _dataSource;

    public OracleConnection(string connectionString)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        _dataSource = builder.TryGetValue("Data Source", out var value) ? Convert.ToString(value) : string.Empty;
    }

    public Task OpenAsync() =>
        Task.FromException(new OracleException($"ORA-12541: TNS:no listener (Data Source '{_dataSource}')"));

    public OracleCommand CreateCommand() => new();

    public static void ClearAllPools()
    {
    }

    public void Dispose()
    {
    }
}

/// <summary>A command of a connection that never opened: running it fails as on a closed connection.</summary>
public sealed class OracleCommand : IDisposable
{
    public string CommandText { get; set; } = string.Empty;

    public List<OracleParameter> Parameters { get; } = new();

    public Task<int> ExecuteNonQueryAsync() => throw NotOpen();

    public Task<object> ExecuteScalarAsync() => throw NotOpen();

    public Task<OracleDataReader> ExecuteReaderAsync() => throw NotOpen();

    internal static InvalidOperationException NotOpen() => new("Connection must be open for this operation");

    public void Dispose()
    {
    }
}

public sealed class OracleParameter
{
    public OracleParameter(string parameterName, object value)
    {
    }
}

/// <summary>Never handed out, since no command runs; it exists for the callers' reading loops.</summary>
public sealed class OracleDataReader : IDisposable
{
    private OracleDataReader()
    {
    }

    public Task<bool> ReadAsync() => throw OracleCommand.NotOpen();

    public string GetString(int ordinal) => throw OracleCommand.NotOpen();

    public void Dispose()
    {
    }
}

public sealed class OracleException : DbException
{
    internal OracleException(string message) : base(message)
    {
    }
}
