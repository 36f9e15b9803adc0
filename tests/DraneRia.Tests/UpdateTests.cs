/*
 * Exercises UpdateService end to end over real HTTP. Each test launches the Python
 * update_server.py from stubs/UpdateServer on a free loopback port, and that server serves a
 * package built in a per-test temp folder. The tests then check, download and extract through the
 * HTTP manifest fetcher and package downloader. Started processes are collected so Dispose can
 * kill them and delete the temp root, which also holds the logger's folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Updates;
using DraneRia.UI.Services;
using Xunit;

namespace DraneRia.Tests;

/// <summary>The update check and download as the program builds UpdateService, against stubs/UpdateServer.</summary>
public class UpdateTests : IDisposable
{
    /// <summary>
    /// Unique per test instance, so repeated or parallel runs never share package, server or log
    /// folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _servers = new();
    private readonly FileLogger _logger;

    public UpdateTests()
    {
        _logger = new FileLogger(Path.Combine(_root, "logs"));
        // This is the folder the server packages and serves. Its two files let the extraction test
        // check content after a full round trip.
        string package = Path.Combine(_root, "package");
        Directory.CreateDirectory(Path.Combine(package, "Assets"));
        File.WriteAllText(Path.Combine(package, "Dorrarel.exe"), "new exe");
        File.WriteAllText(Path.Combine(package, "Assets", "a.txt"), "new asset");
    }

    public void Dispose()
    {
        foreach (Process server in _servers)
        {
            // Kill throws InvalidOperationException when the process has already exited. That is
            // ignored so the handle is still disposed and the folder still removed.
            try { server.Kill(); } catch (InvalidOperationException) { }
            server.Dispose();
        }
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused loopback port. The listener is stopped at once
        // so the server, or an unanswered request, can use that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Starts the stand-in serving <paramref name="version"/> and returns its manifest URL.</summary>
    private string StartServer(string version)
    {
        string dir = AppContext.BaseDirectory;
        // Climbs from the test output directory through its parents until one contains the stub
        // script, so the test finds it wherever the build puts its binaries.
        while (!File.Exists(Path.Combine(dir, "stubs", "UpdateServer", "update_server.py")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar))!;
        int port = FreePort();
        string script = Path.Combine(dir, "stubs", "UpdateServer", "update_server.py");
        var psi = new ProcessStartInfo("python3",
            $"\"{script}\" {port} {version} --package-dir \"{Path.Combine(_root, "package")}\" --work-dir \"{Path.Combine(_root, "server")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        Process server = Process.Start(psi)!;
        _servers.Add(server);
        // Blocks on the server's first stdout line, which must start with Serving, so no request
        // is sent before it is listening.
        Assert.StartsWith("Serving", server.StandardOutput.ReadLine());
        return $"http://127.0.0.1:{port}/updates/latest.json";
    }

    private UpdateService NewUpdateService(string manifestUrl) =>
        new UpdateService(new HttpUpdateManifestFetcher(), new HttpUpdatePackageDownloader(), _logger, manifestUrl);

    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(-1, false)]
    public async Task TheCheckOffersOnlyAVersionAboveTheRunningOne(int majorStep, bool offered)
    {
        var running = Version.Parse(ApplicationVersion.Current);
        // Only the major part moves. With running 2.3.1, steps 1, 0 and -1 serve 3.3.1, 2.3.1 and
        // 1.3.1, and only the first is expected to be offered.
        string served = $"{running.Major + majorStep}.{running.Minor}.{running.Build}";

        UpdateCheckResult result = await NewUpdateService(StartServer(served)).CheckForUpdateAsync(ApplicationVersion.Current);

        Assert.Equal(offered, result.UpdateAvailable);
        if (offered)
        {
            Assert.Equal(served, result.LatestVersion);
            // The combined release notes are expected to name the served version followed by an
            // opening parenthesis.
            Assert.Contains($"Version {served} (", result.CombinedReleaseNotes);
        }
    }

    [Fact]
    public async Task TheDownloadIsVerifiedExtractedToStagingAndRefusedWhenItsBytesChange()
    {
        UpdateService service = NewUpdateService(StartServer("9.0.0"));
        UpdateCheckResult check = await service.CheckForUpdateAsync(ApplicationVersion.Current);

        // The download URL and SHA-256 passed here come from the manifest this check just read.
        UpdateDownloadResult download = await service.DownloadUpdateAsync(check.DownloadUrl, check.Sha256, new Progress<int>());
        Assert.True(download.Success, download.FailureReason);

        UpdateApplyResult extracted = new UpdateApplyService(_logger).ExtractToStagingFolder(download.DownloadedFilePath);
        Assert.True(extracted.Success, extracted.FailureReason);
        try
        {
            Assert.Equal("new asset", File.ReadAllText(Path.Combine(extracted.StagingFolder, "Assets", "a.txt")));
            string install = Path.Combine(_root, "Program Files", "Dorrarel");
            // The install path is passed with a trailing separator, yet the expected string has
            // none. Both paths are quoted, and the process id follows unquoted.
            Assert.Equal($"\"{extracted.StagingFolder}\" \"{install}\" 4242",
                UpdateApplyService.BuildUpdaterArguments(extracted.StagingFolder, install + Path.DirectorySeparatorChar, 4242));
        }
        finally
        {
            // Deleted in finally so a failed assert does not leave the staging folder behind.
            Directory.Delete(extracted.StagingFolder, recursive: true);
        }

        // The server hashed the package at its start; the same URL now sends other bytes.
        File.AppendAllText(Path.Combine(_root, "server", "Dorrarel-9.0.0.zip"), "tampered");
        // Uses the same URL and expected hash as before, so only the appended bytes can make this
        // fail.
        UpdateDownloadResult refused = await service.DownloadUpdateAsync(check.DownloadUrl, check.Sha256, new Progress<int>());
        Assert.False(refused.Success);
        Assert.Contains("checksum did not match", refused.FailureReason);
        // The rejected download leaves no file at the path where the good download was stored.
        Assert.False(File.Exists(download.DownloadedFilePath));
    }

    [Fact]
    public async Task WithNoServerAnsweringTheCheckReportsNoUpdateAndLogsWhy()
    {
        // A freshly freed port with nothing listening, so the check's request cannot be answered.
        UpdateCheckResult result = await NewUpdateService($"http://127.0.0.1:{FreePort()}/updates/latest.json")
            .CheckForUpdateAsync(ApplicationVersion.Current);

        Assert.False(result.UpdateAvailable);
        // Single also asserts that the logger wrote exactly one file under logs.
        string log = File.ReadAllText(Directory.GetFiles(Path.Combine(_root, "logs")).Single());
        Assert.Contains("Update check failed (treated as no update available)", log);
    }
}
