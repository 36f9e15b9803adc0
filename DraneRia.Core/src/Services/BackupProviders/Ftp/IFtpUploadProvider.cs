using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders.Ftp;

/// <summary>Uploads one file into the job's FTP remote path; throws when the upload fails.</summary>
public interface IFtpUploadProvider
{
    void Upload(string localFilePath, Job job, IProgress<int>? progress);
}
