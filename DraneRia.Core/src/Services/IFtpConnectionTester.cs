/*
 * Declares an asynchronous connection test for an FTP-style destination, taking the protocol,
 * host, optional port, credentials, remote path and passive mode.
 */
namespace DraneRia.Core.Services;

public interface IFtpConnectionTester
{
    Task<FtpConnectionTestResult> TestConnectionAsync(string protocol, string host, int? port, string username, string plainTextPassword, string remotePath, bool passiveMode);
}
