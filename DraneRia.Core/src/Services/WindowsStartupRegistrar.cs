using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace DraneRia.Core.Services;

/// <summary>
/// Sets or clears the per-user "Run at Windows startup" registration —
/// <c>HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run</c> — without elevation,
/// since an HKCU autorun entry only ever affects the current user (a machine-wide
/// <c>HKLM\...\Run</c> entry would need admin rights and affect every account). Pure — no UI, no
/// MessageBox, nothing view-specific — so it's reusable from any screen that needs to toggle
/// the same setting, and testable without a live window.
/// </summary>
public static class WindowsStartupRegistrar
{
    /// <summary>
    /// This key is under HKEY_CURRENT_USER, so writing to it needs no elevation.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// IsEnabled and SetEnabled both use this value name; if it is renamed, an entry written under
    /// the old name is no longer seen or removed.
    /// </summary>
    private const string ValueName = "DraneRia";

    /// <summary>
    /// Appended after the exe path — e.g. <c>"C:\Program Files\...\DraneRia.exe" --minimized</c>
    /// — so a startup launch can be told apart from one started by the user and stay tucked in
    /// the system tray instead of surfacing the window unprompted after a normal login.
    /// </summary>
    public const string MinimizedStartupArgument = "--minimized";

    /// <summary>
    /// <c>true</c> when this process was launched by the Run-key autorun entry rather than by a
    /// user, judged by the presence of <see cref="MinimizedStartupArgument"/> in <paramref name="args"/>
    /// — case-insensitive, since this is human-readable registry content, not code.
    /// </summary>
    public static bool IsStartupLaunch(IEnumerable<string> args) =>
        args.Contains(MinimizedStartupArgument, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the Run-key entry currently exists. Tolerates the key itself not existing at all
    /// (true on a machine that's never had the setting touched) rather than treating that as an
    /// error — "nothing registered" and "key doesn't exist" are the same answer here.
    /// </summary>
    public static bool IsEnabled()
    {
        using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // Only the value's presence counts; what it holds is not checked against the current exe
        // path.
        return runKey?.GetValue(ValueName) != null;
    }

    /// <summary>
    /// Writes or removes the Run-key entry. The exe path is quoted so a path with a space in it
    /// (<c>C:\Program Files\...</c>) survives Explorer's own command-line parsing on the next
    /// restart; the path is taken from the current process's main module. Nothing happens if
    /// the path can't be resolved at all — writing a useless entry would be worse than writing none.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        using RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);

        // CreateSubKey runs even when disabling, so the Run key may be created only to have
        // nothing deleted from it.
        if (!enabled)
        {
            // throwOnMissingValue false makes disabling when already disabled a no-op rather than
            // an error.
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        // A null MainModule or file name leaves the setting unchanged: an entry that was enabled
        // stays enabled.
        string? exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exePath))
        {
            return;
        }

        // Writing again overwrites the value, so calling this twice leaves one entry pointing at
        // the current path.
        runKey.SetValue(ValueName, $"\"{exePath}\" {MinimizedStartupArgument}");
    }
}
