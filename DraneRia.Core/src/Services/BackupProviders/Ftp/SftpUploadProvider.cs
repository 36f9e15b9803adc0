using System;
using System.IO;
using DraneRia.Core.Models;
using Renci.SshNet;

namespace DraneRia.Core.Services.BackupProviders.Ftp;

/// <summary>
/// SFTP transport (SSH File Transfer Protocol — a completely different protocol from FTP/FTPS, selected
/// by setting ftp_protocol to SFTP; this provider is also distinct from FTPS, which FtpWebRequestUploadProvider
/// still handles) via SSH.NET (Renci.SshNet.SftpClient, NuGet). ftp_port, when left null, defaults to 22
/// here (SFTP's own well-known port) rather than 21 — 21 is FTP's port, not SFTP's.
/// </summary>
public sealed class SftpUploadProvider : IFtpUploadProvider
{
    public void Upload(string localFilePath, Job job, IProgress<int>? progress)
    {
        var password = FtpCredentialHelper.DecryptPasswordOrNull(job.FtpPasswordEncrypted) ?? string.Empty;
        var port = job.FtpPort ?? 22;

        // The using block disposes the client even if Connect throws.
        using var client = new SftpClient(job.FtpHost, port, job.FtpUsername ?? string.Empty, password);
        client.Connect();

        try
        {
            var normalizedRemoteDirectory = NormalizeRemoteDirectory(job.FtpRemotePath);
            if (!string.IsNullOrEmpty(normalizedRemoteDirectory))
            {
                EnsureRemoteDirectoryExists(client, normalizedRemoteDirectory);
            }

            var remoteFileName = Path.GetFileName(localFilePath);
            // There is no leading slash, so the path is relative to the session's starting
            // directory on the server.
            var remoteFilePath = string.IsNullOrEmpty(normalizedRemoteDirectory)
                ? remoteFileName
                : normalizedRemoteDirectory + "/" + remoteFileName;

            var fileInfo = new FileInfo(localFilePath);
            using var fileStream = File.OpenRead(localFilePath);
            // canOverride replaces a remote file of the same name. The cumulative byte count is
            // cast to long before multiplying to avoid overflow.
            client.UploadFile(fileStream, remoteFilePath, canOverride: true, uploadCallback: uploaded =>
            {
                var percent = fileInfo.Length > 0
                    ? (int)Math.Min(100, ((long)uploaded * 100) / fileInfo.Length)
                    : 100;
                progress?.Report(percent);
            });
        }
        finally
        {
            // This runs even when directory creation or the upload throws.
            client.Disconnect();
        }
    }

    private static string NormalizeRemoteDirectory(string? remotePath)
    {
        return string.IsNullOrWhiteSpace(remotePath) ? string.Empty : remotePath.Trim('/');
    }

    private static void EnsureRemoteDirectoryExists(SftpClient client, string remoteDirectory)
    {
        var segments = remoteDirectory.Split('/');
        var current = string.Empty;

        foreach (var segment in segments)
        {
            if (segment.Length == 0)
            {
                continue;
            }

            current = current.Length == 0 ? segment : current + "/" + segment;

            // Each level is checked before it is created, so directories that already exist are
            // left alone.
            if (!client.Exists(current))
            {
                client.CreateDirectory(current);
            }
        }
    }
}
