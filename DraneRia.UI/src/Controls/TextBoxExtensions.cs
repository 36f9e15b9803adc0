using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraneRia.UI.Controls;

internal static class TextBoxExtensions
{
    private const int EM_SETCUE = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    public static void SetPlaceholderText(this TextBox textBox, string placeholderText)
    {
        // Reading Handle creates the window if needed. A zero wParam hides the hint while the box
        // has focus.
        // Mono's user32 stand-in (libMonoSupportW) has no SendMessageW: the box then shows no hint.
        try { SendMessage(textBox.Handle, EM_SETCUE, IntPtr.Zero, placeholderText); }
        catch (EntryPointNotFoundException) { }
    }
}
