using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;

namespace DraneRia.Core.Services
{
    /// <summary>
    /// Reaches a network folder the way a backup run does: stored credentials are applied by
    /// impersonation on a domain-joined machine and by connecting the share otherwise, then the
    /// folder must be readable. Unlike a run, each step is tried once.
    /// </summary>
    public sealed class NetworkFolderConnectionTester : INetworkFolderConnectionTester
    {
        private readonly FileLogger? _fileLogger;

        public NetworkFolderConnectionTester(FileLogger? fileLogger = null)
        {
            _fileLogger = fileLogger;
        }

        public Task<NetworkFolderConnectionTestResult> TestConnectionAsync(string networkPath, bool useCurrentCredentials, string? username, string? password)
        {
            // Connecting and Directory.Exists both block, and an impersonation holds only on the
            // thread that made it, so the whole check runs on one thread-pool thread.
            return Task.Run(() => TestConnection(networkPath, useCurrentCredentials, username, password));
        }

        private NetworkFolderConnectionTestResult TestConnection(string networkPath, bool useCurrentCredentials, string? username, string? password)
        {
            if (string.IsNullOrWhiteSpace(networkPath))
            {
                return Fail("Enter a Network Path first.");
            }

            var connected = false;
            NetworkFolderImpersonationSession? impersonationSession = null;
            try
            {
                if (!useCurrentCredentials)
                {
                    if (DomainJoinDetector.IsLocalMachineDomainJoined(_fileLogger))
                    {
                        impersonationSession = NetworkFolderImpersonationService.Connect(username ?? string.Empty, password, null);
                    }
                    else
                    {
                        NetworkFolderConnectionService.Connect(networkPath, username, password);
                        connected = true;
                    }
                }

                if (!Directory.Exists(networkPath))
                {
                    return Fail($"Network folder '{networkPath}' does not exist or cannot be reached.");
                }
                return new NetworkFolderConnectionTestResult { Success = true, Message = "Connected." };
            }
            catch (Exception ex) when (ex is Win32Exception || ex is IOException || ex is UnauthorizedAccessException)
            {
                return Fail($"Could not connect to network folder '{networkPath}': {ex.Message}");
            }
            finally
            {
                if (connected)
                {
                    NetworkFolderConnectionService.Disconnect(networkPath);
                }
                impersonationSession?.Dispose();
            }
        }

        private static NetworkFolderConnectionTestResult Fail(string message)
        {
            return new NetworkFolderConnectionTestResult { Success = false, Message = message };
        }
    }
}
