/*
 * Uploads one local file to an FTP or FTPS server described by a Job, using FtpWebRequest. Upload
 * first normalizes the job's remote path and walks it segment by segment, issuing MKD requests
 * whose failures are ignored. It then opens an upload request to the URI built by BuildFtpUri,
 * streams the file in 80 KB chunks and reports a percentage after each chunk. Every request,
 * directory or upload, takes host, port, credentials, TLS and passive mode from the same job
 * fields. The upload only counts as done once the server's final reply is a success status.
 */
using System;
using System.IO;
using System.Net;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders.Ftp;

/// <summary>
/// Plain FTP / explicit TLS (FTPS) transport via .NET's own FtpWebRequest; selected by
/// FtpUploadProviderFactory for every job that is not an SFTP job.
/// </summary>
public sealed class FtpWebRequestUploadProvider : IFtpUploadProvider
{
    /// <summary>
    /// 81920 bytes are read and written per loop pass, which also sets how often progress is
    /// reported.
    /// </summary>
    private const int ChunkSizeBytes = 81920;

    public void Upload(string localFilePath, Job job, IProgress<int>? progress)
    {
        // Leading and trailing slashes are removed, so "/backups/daily/" becomes "backups/daily".
        // An empty or whitespace path means the file goes to the server's root and no directories
        // are created.
        var normalizedRemoteDirectory = NormalizeRemoteDirectory(job.FtpRemotePath);
        if (!string.IsNullOrEmpty(normalizedRemoteDirectory))
        {
            EnsureRemoteDirectoryExists(job, normalizedRemoteDirectory);
        }

        var remoteFileName = Path.GetFileName(localFilePath);
        var requestUri = BuildFtpUri(job, normalizedRemoteDirectory, remoteFileName);

        var request = (FtpWebRequest)WebRequest.Create(requestUri);
        request.Method = WebRequestMethods.Ftp.UploadFile;
        // A password that is missing or fails to decrypt is sent as an empty string rather than
        // aborting the upload.
        request.Credentials = new NetworkCredential(job.FtpUsername ?? string.Empty, FtpCredentialHelper.DecryptPasswordOrNull(job.FtpPasswordEncrypted) ?? string.Empty);
        // Only the exact value "FTPS" turns on TLS; every other protocol string uploads over plain
        // FTP.
        request.EnableSsl = job.FtpProtocol == "FTPS";
        request.UsePassive = job.FtpPassiveMode;
        request.UseBinary = true;
        request.KeepAlive = false;

        var fileInfo = new FileInfo(localFilePath);
        request.ContentLength = fileInfo.Length;

        using (var requestStream = request.GetRequestStream())
        using (var fileStream = File.OpenRead(localFilePath))
        {
            var buffer = new byte[ChunkSizeBytes];
            long totalBytesSent = 0;
            int bytesRead;

            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                requestStream.Write(buffer, 0, bytesRead);
                totalBytesSent += bytesRead;

                // Worked example: 163840 of 409600 bytes sent gives 16384000 / 409600 = 40. The
                // multiplication is done in long to avoid int overflow on large files, and
                // Math.Min caps the result at 100.
                var percent = fileInfo.Length > 0
                    ? (int)Math.Min(100, (totalBytesSent * 100) / fileInfo.Length)
                    : 100;
                progress?.Report(percent);
            }
        }

        // The response is requested only after the request stream above has been disposed, because
        // closing that stream is what completes the data transfer on an FtpWebRequest.
        using var response = (FtpWebResponse)request.GetResponse();
        // ClosingData and FileActionOK are the two accepted completion replies; any other status
        // is raised as an IOException to the caller.
        if (response.StatusCode != FtpStatusCode.ClosingData && response.StatusCode != FtpStatusCode.FileActionOK)
        {
            throw new IOException("FTP upload finished but the server reported an unexpected status: " + response.StatusDescription);
        }
    }

    private static string NormalizeRemoteDirectory(string? remotePath)
    {
        return string.IsNullOrWhiteSpace(remotePath) ? string.Empty : remotePath.Trim('/');
    }

    private static void EnsureRemoteDirectoryExists(Job job, string remoteDirectory)
    {
        var segments = remoteDirectory.Split('/');
        var current = string.Empty;

        foreach (var segment in segments)
        {
            if (segment.Length == 0)
            {
                continue;
            }

            // Builds cumulative prefixes, so "a/b/c" issues MKD for "a", then "a/b", then "a/b/c",
            // creating each missing level before its children.
            current = current.Length == 0 ? segment : current + "/" + segment;

            // MKD on an already-existing directory is expected to fail; that is not an error for this use case.
            TryMakeDirectory(job, current);
        }
    }

    private static void TryMakeDirectory(Job job, string remoteDirectoryPath)
    {
        try
        {
            var request = (FtpWebRequest)WebRequest.Create(BuildFtpUri(job, remoteDirectoryPath, null));
            request.Method = WebRequestMethods.Ftp.MakeDirectory;
            request.Credentials = new NetworkCredential(job.FtpUsername ?? string.Empty, FtpCredentialHelper.DecryptPasswordOrNull(job.FtpPasswordEncrypted) ?? string.Empty);
            request.EnableSsl = job.FtpProtocol == "FTPS";
            request.UsePassive = job.FtpPassiveMode;

            using var response = (FtpWebResponse)request.GetResponse();
        }
        catch (WebException)
        {
            // Already exists (or some other transport-level failure) — either way, the subsequent upload
            // attempt itself will surface any real problem with a clearer error than this probe would.
        }
    }

    private static Uri BuildFtpUri(Job job, string? remoteDirectory, string? fileName)
    {
        var port = job.FtpPort ?? 21;
        var segments = new System.Collections.Generic.List<string>();

        if (!string.IsNullOrEmpty(remoteDirectory))
        {
            segments.Add(remoteDirectory.Trim('/'));
        }

        if (!string.IsNullOrEmpty(fileName))
        {
            segments.Add(fileName);
        }

        var path = segments.Count > 0 ? "/" + string.Join("/", segments) : "/";
        return new Uri($"ftp://{job.FtpHost}:{port}{path}");
    }
}
