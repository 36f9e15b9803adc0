/*
 * Interfaces for fetching an update manifest as text and downloading an update package to a file
 * with progress.
 */
namespace DraneRia.Core.Services.Updates;

public interface IUpdateManifestFetcher
{
    Task<string> FetchAsync(string url, CancellationToken cancellationToken);
}

public interface IUpdatePackageDownloader
{
    Task DownloadAsync(string url, string destinationPath, IProgress<int> progress, CancellationToken cancellationToken);
}
