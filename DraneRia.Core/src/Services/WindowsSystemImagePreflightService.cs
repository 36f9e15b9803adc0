using System;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace DraneRia.Core.Services;

/// <summary>
/// The OS-environment facts a System Image backup depends on, gathered before a job is set
/// running, so an unusable environment is caught where the user is already configuring a
/// backup instead of surfacing later as a runtime error.
/// </summary>
public sealed class SystemImagePreflightResult
{
    /// <summary>
    /// Unknown means the WMI query failed or returned no rows.
    /// </summary>
    public required WindowsProductType ProductType { get; init; }

    /// <summary>The raw <c>EditionID</c> registry value (e.g. <c>"Professional"</c>,
    /// <c>"CoreCountrySpecific"</c>, <c>"HomePremiumN"</c>), or <see langword="null"/> if it
    /// couldn't be read — kept alongside <see cref="IsHomeEdition"/> (which this informed) so a
    /// caller that wants to phrase the reason differently than a plain "is this Home or not" can,
    /// without this class needing to know about that.</summary>
    public string? EditionId { get; init; }

    /// <summary>
    /// Whether Windows reports this is a Home-family edition — <see cref="EditionId"/> contains
    /// <c>"Home"</c> (case-insensitive). Purely informational; it doesn't feed
    /// <see cref="IsUsable"/>.
    /// </summary>
    public required bool IsHomeEdition { get; init; }

    /// <summary>
    /// Whether <c>wbadmin</c> itself could be launched on this machine. Probed by actually
    /// running <c>wbadmin get versions</c> rather than just checking the binary exists.
    /// </summary>
    public required bool WbadminReachable { get; init; }

    /// <summary><c>wbadmin</c>'s exit code, or <see langword="null"/> when
    /// <see cref="WbadminReachable"/> is <c>false</c> — no process actually ran to produce
    /// one.</summary>
    public int? WbadminExitCode { get; init; }

    /// <summary>Combined stdout/stderr from the probe process — useful for logging or a detail
    /// expander, not just the boolean above — or, when <see cref="WbadminReachable"/> is
    /// <c>false</c>, the reason the process could not be started.</summary>
    public string? WbadminOutput { get; init; }

    /// <summary>
    /// The single combined verdict a caller gates on. <b>Only</b> driven by
    /// <see cref="WbadminReachable"/> — not <see cref="IsHomeEdition"/> on its own.
    /// </summary>
    public bool IsUsable => WbadminReachable;
}

/// <summary>
/// Gathers preflight checks for System Image backups before a run —
/// <see cref="SystemImagePreflightResult"/> is the full set; <see cref="RunAsync"/> probes
/// every check without short-circuiting on any of them.
/// </summary>
public static class WindowsSystemImagePreflightService
{
    /// <summary>Runs every check and returns them together. The product-type and edition checks
    /// degrade to a "couldn't read it" value on their own failure rather than failing the whole
    /// result, since they are purely informational next to the <c>wbadmin</c> probe.</summary>
    public static async Task<SystemImagePreflightResult> RunAsync()
    {
        // These two checks run before the wbadmin probe and never throw, so a failure in them
        // cannot stop the probe.
        WindowsProductType productType = DetectProductType();
        string? editionId = TryReadEditionId();
        // A substring match, so "Home", "HomePremiumN" and similar all count as Home editions.
        bool isHomeEdition = editionId is not null
            && editionId.IndexOf("Home", StringComparison.OrdinalIgnoreCase) >= 0;

        (bool wbadminReachable, int wbadminExitCode, string wbadminOutput) = await TryRunWbadminGetVersionsAsync();

        // The exit code is kept only when the process really ran; the -1 placeholder from a failed
        // start never reaches the caller.
        return new SystemImagePreflightResult
        {
            ProductType = productType,
            EditionId = editionId,
            IsHomeEdition = isHomeEdition,
            WbadminReachable = wbadminReachable,
            WbadminExitCode = wbadminReachable ? wbadminExitCode : null,
            WbadminOutput = wbadminOutput,
        };
    }

    private static WindowsProductType DetectProductType()
    {
        try
        {
            // ProductType 1 means workstation; any other value is treated as server.
            using var searcher = new ManagementObjectSearcher("SELECT ProductType FROM Win32_OperatingSystem");
            using ManagementObjectCollection collection = searcher.Get();
            foreach (ManagementObject obj in collection)
            {
                // Returns from the first row, since the operating system class has only one
                // instance.
                using (obj)
                {
                    // Convert.ToInt32 on a null property gives 0, which is then reported as
                    // Server.
                    int raw = Convert.ToInt32(obj["ProductType"]);
                    return raw == 1 ? WindowsProductType.Workstation : WindowsProductType.Server;
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or System.UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException or NotImplementedException)
        {
            // Treated the same as "couldn't determine", not an error propagated to the caller —
            // ProductType is purely informational alongside the actual wbadmin probe below.
        }

        // Reached on a handled WMI failure or when the query returns no rows.
        return WindowsProductType.Unknown;
    }

    private static string? TryReadEditionId()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // The 'as string' cast yields null if the key is missing, the value is missing, or it
            // is not a string.
            return key?.GetValue("EditionID") as string;
        }
        catch (Exception ex) when (ex is System.UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static async Task<(bool Reachable, int ExitCode, string Output)> TryRunWbadminGetVersionsAsync()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "wbadmin",
            Arguments = "get versions",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // EnableRaisingEvents must be set before start so the Exited event used by
        // WaitForExitAsync fires.
        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        var output = new System.Text.StringBuilder();

        // Both streams are captured together; the exit code is the real signal, the text is
        // kept for logging.
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                // The handlers run on different threads, so stdout and stderr lines may interleave
                // in any order.
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            }
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is not null)
            {
                lock (output)
                {
                    output.AppendLine(e.Data);
                }
            }
        };

        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // wbadmin could not be found or started at all on this machine.
            return (false, -1, $"wbadmin.exe could not be started: {ex.Message}");
        }

        // Both streams are read asynchronously so a full pipe buffer cannot stall wbadmin before
        // it exits.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await WaitForExitAsync(process);

        // Exited can fire before the last redirected line is handled, so trailing output may be
        // missing from this text.
        string text;
        lock (output)
        {
            text = output.ToString();
        }
        return (true, process.ExitCode, text);
    }

    private static Task WaitForExitAsync(Process process)
    {
        var tcs = new TaskCompletionSource<bool>();
        // The handler is attached before HasExited is checked, so an exit between Start and this
        // call is still caught and the task completes.
        process.Exited += (_, _) => tcs.TrySetResult(true);
        if (process.HasExited)
        {
            tcs.TrySetResult(true);
        }
        return tcs.Task;
    }
}
