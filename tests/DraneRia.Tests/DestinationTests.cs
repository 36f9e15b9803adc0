/*
 * Uploads a 200,000-byte zip through the FTP, FTPS or SFTP upload provider and then checks the
 * remote file's size with a separate client: SSH.NET for SFTP and FtpWebRequest for the other two.
 * It also checks that the FTP connection tester accepts the right password and refuses a wrong
 * one, and that the network-folder tester reports an unreachable share. The long-path checker must
 * count relative paths that reach 260 characters under a destination. The mapped-drive detector
 * must reject local, UNC and empty paths. Every server test reads its endpoint through Server,
 * which falls back to local defaults.
 */
using System.Net;
using DraneRia.Core.Models;
using DraneRia.Core.Services;
using DraneRia.Core.Services.BackupProviders.Ftp;
using Renci.SshNet;
using Xunit;

namespace DraneRia.Tests;

/// <summary>
/// FTP / FTPS / SFTP destinations against the servers started by tests/servers/ftp.sh and
/// sftp.sh (host, port, user and password from DORRAREL_FTP_* / DORRAREL_SFTP_*), and the
/// network-folder rules that run on this machine.
/// </summary>
public class DestinationTests
{
    /// <summary>
    /// The fallback applies only when the variable is unset, so each server setting can be
    /// overridden per run from the environment.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;

    /// <summary>
    /// Only the exact string "SFTP" selects the SFTP settings; any other protocol, including
    /// "FTPS", uses the FTP server. int.Parse throws if a port variable holds non-numeric text.
    /// </summary>
    private static (string Host, int Port, string User, string Password) Server(string protocol) => protocol == "SFTP"
        ? (Env("DORRAREL_SFTP_HOST", "127.0.0.1"), int.Parse(Env("DORRAREL_SFTP_PORT", "2222")), Env("DORRAREL_SFTP_USER", "dorrarel"), Env("DORRAREL_SFTP_PASSWORD", "dorrarel-test"))
        : (Env("DORRAREL_FTP_HOST", "127.0.0.1"), int.Parse(Env("DORRAREL_FTP_PORT", "2121")), Env("DORRAREL_FTP_USER", "dorrarel"), Env("DORRAREL_FTP_PASSWORD", "dorrarel-test"));

    [Theory]
    [InlineData("FTP")]
    [InlineData("FTPS")]
    [InlineData("SFTP")]
    public void FolderBackupZipIsUploadedIntoTheRemotePath(string protocol)
    {
        var (host, port, user, password) = Server(protocol);
        // A fresh GUID folder per run and protocol keeps the three theory cases and repeated runs
        // apart on the server. The extra "nightly" level makes the remote path more than one
        // folder deep.
        var remotePath = $"backups/{protocol}-{Guid.NewGuid():N}/nightly";
        // The job carries the password only in encrypted form, through CredentialProtector, so the
        // provider receives it the way a saved job stores it.
        var job = new Job
        {
            FtpProtocol = protocol, FtpHost = host, FtpPort = port, FtpUsername = user,
            FtpPasswordEncrypted = CredentialProtector.Protect(password), FtpRemotePath = remotePath
        };
        // The zip's file name becomes the remote file name, so the GUID also keeps remote files
        // distinct.
        var zip = Path.Combine(Path.GetTempPath(), $"TeltalixJob-{Guid.NewGuid():N}.zip");
        // The content is 200,000 zero bytes; only the size is compared after the upload.
        File.WriteAllBytes(zip, new byte[200_000]);
        try
        {
            // The factory picks the provider from the protocol string, and the last argument is
            // passed as null.
            FtpUploadProviderFactory.Create(job.FtpProtocol).Upload(zip, job, null);
        }
        finally
        {
            // The local zip is removed in finally even if the upload throws; the checks below look
            // only at the remote copy.
            File.Delete(zip);
        }

        // For example, backups/FTP-<guid>/nightly/TeltalixJob-<guid>.zip, joined with "/" whatever
        // the local path separator is.
        var remoteFile = remotePath + "/" + Path.GetFileName(zip);
        if (protocol == "SFTP")
        {
            using var client = new SftpClient(host, port, user, password);
            client.Connect();
            Assert.Equal(200_000, client.GetAttributes(remoteFile).Size);
            return;
        }
        // For FTP and FTPS the size is read with the FTP SIZE command. EnableSsl is turned on only
        // for FTPS, and ContentLength carries the size the server reports.
        var request = (FtpWebRequest)WebRequest.Create($"ftp://{host}:{port}/{remoteFile}");
        request.Method = WebRequestMethods.Ftp.GetFileSize;
        request.Credentials = new NetworkCredential(user, password);
        request.EnableSsl = protocol == "FTPS";
        using var response = (FtpWebResponse)request.GetResponse();
        Assert.Equal(200_000, response.ContentLength);
    }

    [Theory]
    [InlineData("FTP")]
    [InlineData("FTPS")]
    [InlineData("SFTP")]
    public async Task TestConnectionPassesForTheServerAndRefusesAWrongPassword(string protocol)
    {
        var (host, port, user, password) = Server(protocol);
        var tester = new FtpConnectionTester();

        // Both calls pass the same trailing arguments ("" and true), so the password is the only
        // thing that differs between them.
        var good = await tester.TestConnectionAsync(protocol, host, port, user, password, "", true);
        var wrong = await tester.TestConnectionAsync(protocol, host, port, user, password + "-wrong", "", true);

        Assert.True(good.Success, good.Message);
        Assert.False(wrong.Success);
        // A refusal must also explain itself with a non-empty message.
        Assert.NotEmpty(wrong.Message);
    }

    [Fact]
    public async Task UnreachableShareIsReportedByTheNetworkFolderTest()
    {
        var tester = new NetworkFolderConnectionTester();

        // The two calls differ in the flag and in whether credentials are passed, and the test
        // expects a different message for each path.
        var stored = await tester.TestConnectionAsync(@"\\backup-server\share\jobs", false, @"CORP\backup", "secret");
        var current = await tester.TestConnectionAsync(@"\\backup-server\share\jobs", true, null, null);

        Assert.False(stored.Success);
        Assert.StartsWith(@"Could not connect to network folder '\\backup-server\share\jobs':", stored.Message);
        Assert.False(current.Success);
        Assert.Contains("does not exist or cannot be reached", current.Message);
    }

    [Fact]
    public void DestinationPathsFromTwoHundredSixtyCharactersAreOverTheLimit()
    {
        var source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            // The relative names are 5, 6 and 7 characters long, and sub/b.txt is 9, so each file
            // lands at a different distance from the limit.
            foreach (var name in new[] { "a.txt", "ab.txt", "abc.txt", Path.Combine("sub", "b.txt") })
            {
                File.WriteAllText(Path.Combine(source, name), "x");
            }
            // destination + separator + "a.txt" is 259 characters: the longest path that still fits.
            var destination = "/" + new string('d', 259 - 1 - 1 - "a.txt".Length);

            // With the destination at 253 characters, the lengths are a.txt 259, ab.txt 260,
            // abc.txt 261 and sub/b.txt 263. Passing 1 here goes with the single example path
            // asserted below, while OverLimitCount still counts all three.
            var result = LongPathChecker.ScanForOverLimitDestinationPaths(source, destination, 1, CancellationToken.None);

            Assert.Equal(4, result.FilesScanned);
            Assert.True(result.HasOverLimitFiles);
            Assert.Equal(3, result.OverLimitCount); // ab.txt (260), abc.txt, sub/b.txt
            Assert.Single(result.ExampleOverLimitPaths);
            Assert.True(result.ExampleOverLimitPaths[0].Length >= 260);
        }
        finally
        {
            Directory.Delete(source, true);
        }
    }

    [Fact]
    public void LocalFoldersAndUncPathsAreNotMappedNetworkDrives()
    {
        // The temp folder is on a local disk; when the call returns false, the out root must be
        // null.
        Assert.False(MappedNetworkDriveDetector.TryGetMappedNetworkDriveRoot(Path.GetTempPath(), out var localRoot));
        Assert.Null(localRoot);
        Assert.False(MappedNetworkDriveDetector.TryGetMappedNetworkDriveRoot(@"\\server\share\backups", out _));
        // An empty path must return false rather than throw.
        Assert.False(MappedNetworkDriveDetector.TryGetMappedNetworkDriveRoot("", out _));
    }
}
