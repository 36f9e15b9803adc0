using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DraneRia.Core.Services;
using DraneRia.Core.Services.Licensing;

namespace DraneRia.UI.Services;

/// <summary>
/// Shared Generate/Save/Email actions for the machine request code, used by
/// more than one form. Returns <see cref="MachineRequestCodeResult"/> rather
/// than just the string so callers can read the machine code back out.
/// </summary>
public static class MachineRequestCodeActions
{
    /// <summary>
    /// Returns null, after telling the user, when the label is blank or whitespace; companyName may
    /// be null.
    /// </summary>
    public static MachineRequestCodeResult? TryGenerate(IWin32Window owner, string? companyName, string machineLabel, FileLogger fileLogger)
    {
        if (string.IsNullOrWhiteSpace(machineLabel))
        {
            MessageBox.Show(
                owner,
                "Please enter a Machine Label before generating a request code — this helps identify this computer in your license records, e.g. 'Accounting PC'.",
                "Machine Label Required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return null;
        }

        return LicenseService.BuildMachineRequestCode(companyName, machineLabel, fileLogger);
    }

    /// <returns>the chosen file path, or null when the dialog was cancelled.</returns>
    public static string? SaveToFile(IWin32Window owner, string requestCode, string? companyName, string machineLabel)
    {
        using SaveFileDialog dialog = new()
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = "TeltalixLicenseRequest_" + SanitizeForFileName(companyName) + "_" + SanitizeForFileName(machineLabel) + ".txt",
        };

        if (dialog.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }

        // Overwrites an existing file; IO errors are not caught here and reach the caller.
        File.WriteAllText(dialog.FileName, requestCode);
        return dialog.FileName;
    }

    /// <summary>
    /// Opens the user's default mail client pre-filled with the request
    /// code. Returns false after warning the user when no mail client is
    /// configured or the launch fails.
    /// </summary>
    public static bool SendByEmail(IWin32Window owner, string requestCode)
    {
        // Both parts are percent-encoded so newlines and '&' in the code do not break the mailto
        // query.
        string subject = Uri.EscapeDataString("License Activation Request");
        string body = Uri.EscapeDataString("Machine Request Code:" + Environment.NewLine + Environment.NewLine + requestCode);
        try
        {
            // Any exception type outside the filtered list propagates to the caller.
            Process.Start(new ProcessStartInfo("mailto:?subject=" + subject + "&body=" + body) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            MessageBox.Show(owner, "Could not open your default email client. Make sure one is configured, or use Copy/Save to File instead.", "Email", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims; null, empty or whitespace-only
    /// input becomes "Unknown".
    /// </summary>
    private static string SanitizeForFileName(string? value)
    {
        char[] invalidChars = Path.GetInvalidFileNameChars();
        string sanitized = new((value ?? string.Empty).Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? "Unknown" : sanitized.Trim();
    }
}
