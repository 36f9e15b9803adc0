/*
 * Checks whether FTP, FTPS or SFTP settings can reach a server and reports the outcome as a result
 * object rather than an exception. The async entry point runs the blocking check on the thread
 * pool. TestConnection validates the host, chooses the protocol and default port, and turns the
 * listed network, SSH, I/O and authentication exceptions into a failed result.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace DraneRia.Core.Services
{
    public sealed class FtpConnectionTester : IFtpConnectionTester
    {
        public Task<FtpConnectionTestResult> TestConnectionAsync(string protocol, string host, int? port, string username, string plainTextPassword, string remotePath, bool passiveMode)
        {
            // Task.Run keeps the blocking connect and login off the calling thread.
            return Task.Run(() => TestConnection(protocol, host, port, username, plainTextPassword, remotePath, passiveMode));
        }

        private static FtpConnectionTestResult TestConnection(string protocol, string host, int? port, string username, string plainTextPassword, string remotePath, bool passiveMode)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return Fail("Enter a Host first.");
            }

            try
            {
                if (protocol == "SFTP")
                {
                    return TestSftp(host, port ?? 22, username, plainTextPassword, remotePath);
                }
                // Any protocol value other than exactly "SFTP" takes this path, defaulting to port
                // 21; only "FTPS" turns on TLS there.
                return TestFtpOrFtps(protocol, host, port ?? 21, username, plainTextPassword, passiveMode);
            }
            catch (Exception ex) when (ex is SshException || ex is System.Net.Sockets.SocketException || ex is WebException || ex is System.IO.IOException || ex is System.Security.Authentication.AuthenticationException)
            {
                return Fail(ex.Message);
            }
        }

        private static FtpConnectionTestResult TestSftp(string host, int port, string username, string plainTextPassword, string remotePath)
        {
            // Null credentials are passed as empty strings.
            using (SftpClient client = new SftpClient(host, port, username ?? string.Empty, plainTextPassword ?? string.Empty))
            {
                client.Connect();
                try
                {
                    // The remote folder is checked only for SFTP; an empty or whitespace path
                    // means a successful connection alone counts as success.
                    if (!string.IsNullOrWhiteSpace(remotePath) && !client.Exists(remotePath))
                    {
                        return Fail("Connected, but the Remote Folder Path '" + remotePath + "' does not exist on the server — it will be created automatically on the next backup run, or you can create it yourself first.");
                    }
                    return Ok();
                }
                finally
                {
                    // The finally block disconnects on both the success and the missing-folder
                    // returns, before using disposes the client.
                    client.Disconnect();
                }
            }
        }

        private static FtpConnectionTestResult TestFtpOrFtps(string protocol, string host, int port, string username, string plainTextPassword, bool passiveMode)
        {
            // Asks for the working directory at the server root, so for FTP and FTPS the remote
            // folder path is never checked.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + host + ":" + port + "/");
            request.Method = WebRequestMethods.Ftp.PrintWorkingDirectory;
            request.Credentials = new NetworkCredential(username ?? string.Empty, plainTextPassword ?? string.Empty);
            request.EnableSsl = (protocol == "FTPS");
            request.UsePassive = passiveMode;
            request.UseBinary = true;
            request.KeepAlive = false;
            // GetResponse performs the login and the command; a failure surfaces as an exception
            // caught in TestConnection, and the response itself is disposed unread.
            using ((FtpWebResponse)request.GetResponse())
            {
                return Ok();
            }
        }

        private static FtpConnectionTestResult Ok()
        {
            return new FtpConnectionTestResult { Success = true, Message = "Connected." };
        }

        private static FtpConnectionTestResult Fail(string message)
        {
            return new FtpConnectionTestResult { Success = false, Message = message };
        }
    }
}
