/*
 * Runs the updater as a separate process against a throwaway install folder that is rebuilt for
 * every test, with the kept entries and an old version already in place. Each test launches it
 * through RunUpdater, then checks the exit code, the UpdateFailure.log it writes beside itself and
 * the folder contents. Staged executables that never stay running send three of the tests down the
 * rollback path. The tests rely on Unix tools such as sleep, true, chmod and /proc.
 */
using System.Diagnostics;
using Xunit;

namespace DraneRia.Tests;

/// <summary>Runs the built JalmeVex.exe as its users do: from the install folder, with the three arguments.</summary>
public class JalmeVexTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own root, so runs that overlap or repeat never share
    /// folders.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "jalmevex-test-" + Guid.NewGuid().ToString("N"));
    private readonly string _install;
    private readonly string _staging;

    public JalmeVexTests()
    {
        _install = Path.Combine(_root, "install");
        _staging = Path.Combine(_root, "staging");
        Directory.CreateDirectory(_install);
        Directory.CreateDirectory(_staging);
        // The updater is copied into the install folder so that its BaseDirectory, and therefore
        // UpdateFailure.log, is the install directory that FailureLog reads.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "JalmeVex.exe"), Path.Combine(_install, "JalmeVex.exe"));
        File.WriteAllText(Path.Combine(_install, "appdata.db"), "db");
        File.WriteAllText(Path.Combine(_install, "install-config.ini"), "ini");
        Directory.CreateDirectory(Path.Combine(_install, "logs"));
        File.WriteAllText(Path.Combine(_install, "logs", "app.log"), "log");
        File.WriteAllText(Path.Combine(_install, "Dorrarel.exe"), "old exe");
        Directory.CreateDirectory(Path.Combine(_install, "Assets"));
        File.WriteAllText(Path.Combine(_install, "Assets", "a.txt"), "old asset");
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open cannot fail the test during
        // cleanup.
        try { Directory.Delete(_root, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public void WaitsForTheRunningProgramToExitBeforeTouchingTheInstall()
    {
        File.WriteAllText(Path.Combine(_staging, "Dorrarel.exe"), "new exe");
        using Process running = Process.Start(new ProcessStartInfo("sleep", "2") { UseShellExecute = false })!;
        var watch = Stopwatch.StartNew();

        RunUpdater(_staging, _install, running.Id.ToString());

        // 1.5 s rather than 2 s leaves a margin below the sleep's length.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(1.5));
        Assert.DoesNotContain("did not exit", FailureLog);
        // The staged exe is plain text and cannot run, so the relaunch is never confirmed and the
        // run rolls back.
        Assert.Contains("Rolled back application files to the previous version.", FailureLog);
    }

    [Fact]
    public void ANewVersionThatAppearsAfterTheWatchWindowIsStoppedBeforeTheRollback()
    {
        File.Copy("/bin/sleep", Path.Combine(_install, "Dorrarel.exe"), overwrite: true);
        File.Copy("/bin/sleep", Path.Combine(_staging, "Dorrarel.exe"));
        File.WriteAllText(Path.Combine(_staging, "New.dll"), "new");
        string shell = Path.Combine(_root, "shell");
        string pidFile = Path.Combine(_root, "launched.pid");
        Directory.CreateDirectory(shell);
        // Like explorer.exe, the shell hands the start off and returns; the program comes up 6 s later.
        File.WriteAllText(Path.Combine(shell, "explorer.exe"), $"#!/bin/sh\nexec >/dev/null 2>&1\n( sleep 6; sh -c 'echo $PPID' >> '{pidFile}'; exec \"$1\" 20 ) &\n");
        // Waiting for chmod makes sure the script is executable before the updater can look for
        // it.
        Process.Start("chmod", "+x " + Path.Combine(shell, "explorer.exe"))!.WaitForExit();
        string path = Environment.GetEnvironmentVariable("PATH")!;
        Environment.SetEnvironmentVariable("PATH", shell + ":" + path);
        try
        {
            Assert.Equal(1, RunUpdater(_staging, _install, "0"));
        }
        finally
        {
            // PATH is restored in finally so that a failed assertion cannot leave the fake shell
            // visible to later tests.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        string stat = "/proc/" + File.ReadAllLines(pidFile)[0] + "/stat";
        // The third /proc stat field follows the closing parenthesis, and a "Z" means the process
        // is a killed zombie. Either that or a missing entry counts as stopped.
        Assert.False(File.Exists(stat) && !File.ReadAllText(stat).Split(')')[1].Trim().StartsWith("Z"), "the late start is still running");
        Assert.Contains("Rolled back application files to the previous version.", FailureLog);
        Assert.False(File.Exists(Path.Combine(_install, "New.dll")));
    }

    private int RunUpdater(params string[] args)
    {
        string exe = Path.Combine(_install, "JalmeVex.exe");
        string quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
        bool mono = Type.GetType("Mono.Runtime") != null;
        // Under Mono the exe is passed to the mono host as its first argument, ahead of the quoted
        // updater arguments.
        var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? $"\"{exe}\" {quoted}" : quoted)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            WorkingDirectory = _root
        };
        using Process process = Process.Start(psi)!;
        // Output is read to the end before WaitForExit, so a full stdout pipe cannot block the
        // updater.
        process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    private string FailureLog => File.ReadAllText(Path.Combine(_install, "UpdateFailure.log"));

    private void AssertInstallUnchanged()
    {
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(_install, "Dorrarel.exe")));
        Assert.Equal("old asset", File.ReadAllText(Path.Combine(_install, "Assets", "a.txt")));
        Assert.Equal("db", File.ReadAllText(Path.Combine(_install, "appdata.db")));
        Assert.Equal("ini", File.ReadAllText(Path.Combine(_install, "install-config.ini")));
        Assert.Equal("log", File.ReadAllText(Path.Combine(_install, "logs", "app.log")));
        // No .bak sibling may remain, whether the backup was never made or was removed by a
        // completed rollback.
        Assert.False(Directory.Exists(_install + ".bak"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("a|b")]
    [InlineData("a|b|not-a-pid")]
    public void BadArgumentsAreRefusedAndLogged(string joinedArgs)
    {
        // RemoveEmptyEntries turns "" into zero arguments, "a|b" gives two, and "not-a-pid" gives
        // three arguments with an unparsable ID.
        Assert.Equal(1, RunUpdater(joinedArgs.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)));
        Assert.Contains("invalid/missing arguments", FailureLog);
        AssertInstallUnchanged();
    }

    [Fact]
    public void MissingStagingFolderChangesNothing()
    {
        // "0" is never used, because the staging check fails before the wait.
        Assert.Equal(1, RunUpdater(Path.Combine(_root, "nowhere"), _install, "0"));
        Assert.Contains("does not exist", FailureLog);
        AssertInstallUnchanged();
    }

    [Fact]
    public void FullRunCopiesTheUpdateThenRollsBackWhenTheRelaunchIsNotConfirmed()
    {
        File.WriteAllText(Path.Combine(_staging, "Dorrarel.exe"), "new exe");
        File.WriteAllText(Path.Combine(_staging, "appdata.db"), "staged db must not land");
        File.WriteAllText(Path.Combine(_staging, "New.dll"), "new");

        using Process exited = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        exited.WaitForExit();

        Assert.Equal(1, RunUpdater(_staging, _install, exited.Id.ToString()));

        string log = FailureLog;
        Assert.Contains("failed to start", log);
        Assert.Contains("Rolled back application files to the previous version.", log);
        // The "db" check also proves the staged appdata.db was skipped as an excluded name.
        AssertInstallUnchanged();
        Assert.False(File.Exists(Path.Combine(_install, "New.dll")));
    }
}
