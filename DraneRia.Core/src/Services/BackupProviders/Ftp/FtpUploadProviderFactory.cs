using System;
using System.Net;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders.Ftp;

internal static class FtpCredentialHelper
{
    /// <summary>
    /// A missing or undecryptable password becomes null. Callers turn that into an empty password,
    /// so the connection attempt still goes ahead instead of this throwing.
    /// </summary>
    public static string? DecryptPasswordOrNull(string? encrypted)
    {
        if (string.IsNullOrEmpty(encrypted))
        {
            return null;
        }

        try
        {
            return CredentialProtector.Unprotect(encrypted);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}

/// <summary>
/// Picks the transport for a given job's ftp_protocol setting: the SFTP (SSH) provider for SFTP jobs,
/// .NET's FtpWebRequest for FTP/FTPS jobs.
/// </summary>
public static class FtpUploadProviderFactory
{
    public static IFtpUploadProvider Create(string ftpProtocol)
    {
        // The match is exact and case-sensitive: any value other than "SFTP" gets the
        // FtpWebRequest provider.
        return ftpProtocol == "SFTP"
            ? new SftpUploadProvider()
            : new FtpWebRequestUploadProvider();
    }
}
