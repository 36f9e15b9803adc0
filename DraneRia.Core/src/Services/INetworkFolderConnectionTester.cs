/*
 * Declares an asynchronous connection test for a network folder, using either the current
 * credentials or a given username and password.
 */
namespace DraneRia.Core.Services;

public interface INetworkFolderConnectionTester
{
    Task<NetworkFolderConnectionTestResult> TestConnectionAsync(string networkPath, bool useCurrentCredentials, string? username, string? password);
}
