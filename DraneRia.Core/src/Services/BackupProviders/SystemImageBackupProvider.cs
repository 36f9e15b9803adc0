/*
 * Runs a Windows system image or system state backup by writing a small cmd script that calls
 * wbadmin.exe, launching that script elevated through the shell, and then checking what landed in
 * the destination folder. RunAsync builds the wbadmin arguments with EscapeArgument and writes the
 * script. It then starts a background task that polls the script's redirected output file for
 * percentages until the elevated process exits. A declined elevation, a non-zero exit code, an
 * unreadable destination, or a missing or tiny WindowsImageBackup folder each give their own
 * failure or warning. The script and output files live in the temp folder and are deleted in a
 * finally block however the run ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DraneRia.Core.Models;

namespace DraneRia.Core.Services.BackupProviders;

public sealed class SystemImageBackupProvider : IBackupProvider
{
    /// <summary>
    /// Name of the variable that the generated script sets. wbadmin's password argument refers to
    /// it as %NAME%, which cmd expands when the script runs.
    /// </summary>
    private const string PasswordEnvVarName = "TELTALIX_WBADMIN_PASSWORD";

    private static readonly TimeSpan ProgressPollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Matches one to three digits, then optional whitespace and a percent sign.
    /// MonitorProgressAsync takes the last match in the output as the current progress.
    /// </summary>
    private static readonly Regex PercentRegex = new(@"(\d{1,3})\s*%", RegexOptions.Compiled);
    /// <summary>
    /// Any of these characters, or an empty value, makes EscapeArgument wrap the value in double
    /// quotes so cmd passes it as one argument.
    /// </summary>
    private static readonly char[] CmdSpecialChars = { ' ', '\t', '&', '|', '<', '>', '^', '(', ')' };
    /// <summary>
    /// These characters cannot sit inside a quoted cmd argument or a one-line set command, so
    /// values containing them are rejected.
    /// </summary>
    private static readonly char[] UnquotableChars = { '"', '\r', '\n' };

    public async Task<BackupResult> RunAsync(Job job, IProgress<int>? progress = null)
    {
        var stopwatch = Stopwatch.StartNew();
        string? tempOutputFile = null;
        string? tempScriptFile = null;

        try
        {
            if (string.IsNullOrWhiteSpace(job.DestinationFolder))
            {
                return BackupResult.Fail("Destination folder is not configured.", stopwatch.Elapsed);
            }

            // The network password reaches wbadmin through an environment variable that the
            // generated script sets and references, never as a literal in its arguments string.
            var networkPassword = job.DestinationLocationType == "NetworkFolder" && !job.DestinationNetworkUseCurrentCredentials
                ? DecryptNetworkPassword(job.DestinationNetworkPasswordEncrypted)
                : null;

            if (networkPassword is not null)
            {
                // The password goes inside a quoted set command on a single script line, where a
                // quote or line break would end it early. The exception thrown here becomes a
                // failed result through the catch below.
                if (networkPassword.IndexOfAny(UnquotableChars) >= 0)
                {
                    throw new ArgumentException("The network password cannot contain double quotes or line breaks.");
                }
            }

            // A fresh GUID per run keeps concurrent runs from sharing an output file.
            tempOutputFile = Path.Combine(Path.GetTempPath(), $"teltalix_wbadmin_output_{Guid.NewGuid():N}.txt");
            // Only whether a decrypted password exists is passed in. When none does, the -user
            // argument is still sent, but without -password.
            var wbadminArguments = BuildWbadminArguments(job, networkPassword is not null);
            tempScriptFile = WriteElevationScript(wbadminArguments, networkPassword, tempOutputFile);

            progress?.Report(-1);

            using var progressCts = new CancellationTokenSource();
            // Started before the script so polling runs alongside the elevated process; it keeps
            // polling until the token is cancelled.
            var progressTask = MonitorProgressAsync(tempOutputFile, progress, progressCts.Token);

            var (started, exitCode) = await RunElevatedScriptAsync(tempScriptFile);
            // Cancelling first and then awaiting the task ensures the monitor has stopped
            // reporting before the final result is built.
            progressCts.Cancel();
            await progressTask;

            // A declined elevation comes back as a flag rather than an exception, so the user gets
            // this specific message.
            if (!started)
            {
                stopwatch.Stop();
                return BackupResult.Fail(
                    "Elevation was declined — administrator approval is required to run a Full System Image job. Click Execute Job again and approve the UAC prompt to proceed.",
                    stopwatch.Elapsed);
            }

            // Read after the process has exited, so any failure message includes the whole output.
            var output = SafeReadAllText(tempOutputFile);

            // The exit code comes from the script process, whose last command is the wbadmin call.
            if (exitCode != 0)
            {
                stopwatch.Stop();
                return BackupResult.Fail(
                    $"wbadmin exited with code {exitCode}: {SummarizeOutput(output)}",
                    stopwatch.Elapsed);
            }

            var verification = VerifyOutputStructure(job.DestinationFolder);
            var foundExpectedStructure = verification.FoundExpectedStructure;
            var structureAccessible = verification.StructureAccessible;
            var totalSize = verification.TotalSizeBytes;

            stopwatch.Stop();

            // An unreadable destination yields a warning with zero size, because the backup may
            // exist but could not be measured from this process.
            if (!structureAccessible)
            {
                return BackupResult.Warn(
                    "wbadmin reported success (exit code 0), but this application could not verify the expected backup structure at '" +
                    job.DestinationFolder +
                    "' (no read access from this process/account). " +
                    SummarizeOutput(output),
                    0,
                    stopwatch.Elapsed,
                    "Manually confirm the backup exists and looks complete at the destination before relying on it.");
            }

            // A readable destination without a WindowsImageBackup\<machine name> folder larger
            // than 1 MB counts as a failure despite the zero exit code.
            if (!foundExpectedStructure)
            {
                return BackupResult.Fail(
                    "wbadmin reported success (exit code 0), but the expected backup structure was not found (or was too small to be a real image) at '" +
                    job.DestinationFolder +
                    "'. " +
                    SummarizeOutput(output),
                    stopwatch.Elapsed);
            }

            // Any mode other than "SystemState" is described as a full image, matching the branch
            // in BuildWbadminArguments.
            var description = job.SystemImageMode == "SystemState" ? "System State Backup" : "Full System Image";
            return BackupResult.Ok(
                $"{description} completed successfully, {DisplayFormatting.FormatSize(totalSize)} written to {job.DestinationFolder}",
                totalSize,
                stopwatch.Elapsed);
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            return BackupResult.Fail("Backup failed: " + ex.Message, stopwatch.Elapsed);
        }
        finally
        {
            // Best-effort cleanup only; failures to delete the temporary files are swallowed.
            TryDelete(tempScriptFile);
            // The output file is deleted only after its text has been read above. The script file,
            // which can hold the network password, is removed here as well.
            TryDelete(tempOutputFile);
        }
    }

    private static string BuildWbadminArguments(Job job, bool hasNetworkCredentials)
    {
        // The destination also goes through EscapeArgument, so a quote or line break in it throws
        // before any script is written.
        var destinationFolder = EscapeArgument(job.DestinationFolder!);

        var userPasswordArgs = string.Empty;
        if (job.DestinationLocationType == "NetworkFolder" && !job.DestinationNetworkUseCurrentCredentials)
        {
            var escapedUser = EscapeArgument(job.DestinationNetworkUsername ?? string.Empty);
            // Only the variable reference appears in the arguments, never the password itself. The
            // reference is quoted so spaces in the expanded value stay within one argument.
            userPasswordArgs = hasNetworkCredentials
                ? $" -user:{escapedUser} -password:\"%{PasswordEnvVarName}%\""
                : $" -user:{escapedUser}";
        }

        // System state mode ignores the additional-volumes setting.
        if (job.SystemImageMode == "SystemState")
        {
            return $"start systemstatebackup -backupTarget:{destinationFolder}{userPasswordArgs} -quiet";
        }

        var includeArg = string.IsNullOrWhiteSpace(job.SystemImageAdditionalVolumesCsv)
            ? string.Empty
            : $" -include:{EscapeArgument(job.SystemImageAdditionalVolumesCsv!)}";

        // With destination E: and no extra volumes this gives: start backup -backupTarget:E:
        // -allCritical -quiet. The additional-volumes CSV is passed as one escaped -include value.
        return $"start backup -backupTarget:{destinationFolder}{userPasswordArgs} -allCritical{includeArg} -quiet";
    }

    // A minimal cmd script, not the arguments themselves, is what gets elevated: Verb="runas"/
    // UseShellExecute=true cannot reliably take an arbitrary inline command line, but launching a
    // fixed, already-written script path works. The elevated process does not inherit this
    // process's environment, so the script sets the password variable itself.
    private static string WriteElevationScript(string wbadminArguments, string? networkPassword, string outputFilePath)
    {
        var scriptPath = Path.Combine(Path.GetTempPath(), $"teltalix_wbadmin_run_{Guid.NewGuid():N}.cmd");
        // The script has at most three lines: @echo off, an optional quoted set of the password
        // variable with each % doubled so cmd keeps it literal, and the wbadmin call with stdout
        // and stderr redirected to the output file.
        var script = "@echo off" + Environment.NewLine +
                     (networkPassword is null ? string.Empty : "set \"" + PasswordEnvVarName + "=" + networkPassword.Replace("%", "%%") + "\"" + Environment.NewLine) +
                     "wbadmin.exe " + wbadminArguments + " > \"" + outputFilePath + "\" 2>&1" + Environment.NewLine;
        File.WriteAllText(scriptPath, script);
        return scriptPath;
    }

    private static async Task<(bool Started, int ExitCode)> RunElevatedScriptAsync(string scriptPath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = scriptPath,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // EnableRaisingEvents must be true for the Exited event that WaitForExitAsync relies on.
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Only this native error code is treated as the user declining elevation. Any other
            // start failure propagates to RunAsync's catch.
            return (false, -1);
        }

        await WaitForExitAsync(process);
        // ExitCode is read only after the exit has been observed.
        return (true, process.ExitCode);
    }

    // wbadmin's stdout is not redirected so this process never gets it directly; instead the elevated
    // script itself redirects stdout+stderr to a flat text file (see WriteElevationScript), which this
    // background task polls while the operation is still running, scanning for any "NN%" indicator.
    private static async Task MonitorProgressAsync(string outputFilePath, IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (progress is null)
        {
            return;
        }

        // Indeterminate progress is reported at most once while no percentage has appeared, so an
        // empty output file does not repeat -1 on every poll.
        var reportedIndeterminate = false;

        try
        {
            while (true)
            {
                var text = SafeReadAllText(outputFilePath);
                var matches = PercentRegex.Matches(text);

                // The output can hold many progress lines; taking the last match reports the most
                // recent value.
                if (matches.Count > 0 && int.TryParse(matches[matches.Count - 1].Groups[1].Value, out var percent))
                {
                    progress.Report(Math.Min(Math.Max(percent, 0), 100));
                }
                else if (!reportedIndeterminate)
                {
                    progress.Report(-1);
                    reportedIndeterminate = true;
                }

                // Cancellation makes Task.Delay throw OperationCanceledException, which ends the
                // loop quietly below.
                await Task.Delay(ProgressPollInterval, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Verifies that something was actually created at the expected location, not just that wbadmin ran:
    /// checks for WindowsImageBackup\&lt;machine name&gt; under the destination folder and measures its
    /// size with a recursive file sum; anything not larger than 1 MB is not treated as a real image.
    /// When the location cannot be read, the structure is reported as not accessible.
    /// </summary>
    private static (bool FoundExpectedStructure, bool StructureAccessible, long TotalSizeBytes) VerifyOutputStructure(string destinationFolder)
    {
        var expectedDir = Path.Combine(destinationFolder, "WindowsImageBackup", Environment.MachineName);

        try
        {
            if (!Directory.Exists(expectedDir))
            {
                // These listings only probe read access. If they throw, the catch below reports
                // the location as not accessible rather than as missing.
                _ = Directory.GetFileSystemEntries(destinationFolder);
                var imageRoot = Path.Combine(destinationFolder, "WindowsImageBackup");
                if (Directory.Exists(imageRoot))
                {
                    _ = Directory.GetFileSystemEntries(imageRoot);
                }

                return (false, true, 0);
            }

            var totalSize = GetDirectorySizeBytes(expectedDir);
            // The image must exceed 1,048,576 bytes to count. A 900 KB folder returns false for
            // the structure flag, but its measured size is still returned.
            return (totalSize > 1048576L, true, totalSize);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, false, 0);
        }
    }

    private static long GetDirectorySizeBytes(string directory)
    {
        long total = 0;

        // Files that vanish or cannot be read are skipped, so the total can undercount. An error
        // from the enumeration itself reaches VerifyOutputStructure's catch.
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                total += new FileInfo(file).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        return total;
    }

    private static string SummarizeOutput(string output)
    {
        if (!string.IsNullOrWhiteSpace(output))
        {
            return output.Trim();
        }

        return "(wbadmin produced no output)";
    }

    private static string SafeReadAllText(string path)
    {
        try
        {
            // FileShare.ReadWrite lets the file be read while the elevated script still has it
            // open for writing. A missing or locked file reads as empty text.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }

    private static void TryDelete(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static Task WaitForExitAsync(Process process)
    {
        var tcs = new TaskCompletionSource<bool>();
        // The handler is attached before HasExited is checked, so an exit in between is still
        // caught by one path or the other. TrySetResult makes a second completion harmless.
        process.Exited += (_, _) => tcs.TrySetResult(true);

        if (process.HasExited)
        {
            tcs.TrySetResult(true);
        }

        return tcs.Task;
    }

    private static string EscapeArgument(string value)
    {
        // Rejected values throw ArgumentException, which RunAsync turns into a failed result.
        if (value.IndexOfAny(UnquotableChars) >= 0)
        {
            throw new ArgumentException("Backup arguments cannot contain double quotes or line breaks: " + value);
        }

        // Percent signs are doubled because the value ends up inside a cmd script, where a single
        // % would start a variable reference.
        var escaped = value.Replace("%", "%%");
        if (escaped.Length == 0 || escaped.IndexOfAny(CmdSpecialChars) >= 0)
        {
            // Trailing backslashes are doubled so the closing quote is not read as an escaped
            // quote: D:\My Backups\ becomes "D:\My Backups\\".
            var trailingBackslashes = escaped.Length - escaped.TrimEnd('\\').Length;
            return "\"" + escaped + new string('\\', trailingBackslashes) + "\"";
        }

        return escaped;
    }

    /// <summary>
    /// A missing or undecryptable password returns null, which RunAsync treats as having no network
    /// password.
    /// </summary>
    private static string? DecryptNetworkPassword(string? encrypted)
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
