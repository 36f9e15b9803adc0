using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DraneRia.UI.Services;

/// <summary>
/// Opens a backup job's detail log in the user's default text editor,
/// warning the user when the file is missing or cannot be opened.
/// </summary>
public static class DetailLogFileOpener
{
    /// <summary>
    /// The existence check covers the common case; a file removed just after it surfaces as a
    /// caught launch exception instead.
    /// </summary>
    public static void Open(IWin32Window owner, string logPath)
    {
        if (!File.Exists(logPath))
        {
            MessageBox.Show(
                owner,
                "The log file could not be found (it may have been moved or deleted):" + Environment.NewLine + logPath,
                "Full Log",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // UseShellExecute opens the file with its associated application rather than running
            // it.
            Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(
                owner,
                "Could not open the log file: " + ex.Message,
                "Full Log",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
