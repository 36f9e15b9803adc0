using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DraneRia.UI.Theme;

/// <summary>
/// Keyboard-focus affordance for dialog inputs. <see cref="TextBox"/> and
/// <see cref="ComboBox"/> are given a flat border drawn over the one-pixel
/// native non-client edge: the input border color at rest, a 2px teal ring
/// when focused, and the plain border color when disabled.
/// </summary>
public static class FocusRing
{
    /// <summary>
    /// Registry of controls that already have an <see cref="InputBorder"/>
    /// attached. <see cref="InstallRecursively"/> may be called more than
    /// once per form, and a second native-window hook on the same control
    /// would stack extra repaints.
    /// </summary>
    private static readonly HashSet<Control> Installed = new();

    /// <summary>
    /// Attaches the border indicator to every TextBox/ComboBox already
    /// present in <paramref name="root"/>'s control tree. When
    /// <paramref name="root"/>'s handle is not yet created, installation is
    /// deferred to the first HandleCreated.
    /// </summary>
    public static void InstallRecursively(Control root)
    {
        // Without a handle the children may not exist yet, so the walk waits for HandleCreated.
        if (root.IsHandleCreated)
        {
            InstallControlTree(root);
        }
        else
        {
            EventHandler? handler = null;
            handler = (_, _) =>
            {
                // The handler unsubscribes itself first, so handle re-creation does not install
                // again.
                root.HandleCreated -= handler;
                InstallControlTree(root);
            };
            root.HandleCreated += handler;
        }
    }

    internal static void InstallControlTree(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            // HashSet.Add returns false for a control already seen, which keeps one InputBorder
            // per control however often the tree is walked.
            if (child is TextBox or ComboBox && Installed.Add(child))
            {
                // Removes disposed controls so the static set does not hold them alive.
                child.Disposed += (_, _) => Installed.Remove(child);
                // The instance lives on through its event subscriptions and native-window hook,
                // not this reference.
                _ = new InputBorder(child);
            }

            // Recurses into every child, including the matched inputs, so nested containers are
            // covered.
            InstallControlTree(child);
        }
    }

    /// <summary>
    /// Paints the indicator by hooking the control's own native window: after
    /// the normal paint pass it draws a rectangle along the actual edge into
    /// the window DC.
    /// </summary>
    private sealed class InputBorder : NativeWindow
    {
        private const int WM_PAINT = 0x000F;
        private const int WM_NCPAINT = 0x0085;
        private readonly Control _control;

        public InputBorder(Control control)
        {
            _control = control;

            // A flat single border gives a predictable one-pixel edge for the ring to overdraw.
            if (control is TextBox textBox)
            {
                textBox.BorderStyle = BorderStyle.FixedSingle;
            }
            else if (control is ComboBox comboBox)
            {
                comboBox.FlatStyle = FlatStyle.Flat;
            }

            if (control.IsHandleCreated)
            {
                AssignHandle(control.Handle);
            }

            // Handles can be re-created, for example when some styles change; reattaching keeps
            // the hook on the live window.
            control.HandleCreated += (_, _) => AssignHandle(control.Handle);
            control.HandleDestroyed += (_, _) => ReleaseHandle();
            control.GotFocus += (_, _) => Repaint();
            control.LostFocus += (_, _) => Repaint();
            control.Enter += (_, _) => Repaint();
            control.Leave += (_, _) => Repaint();
        }

        private void Repaint()
        {
            if (_control.IsHandleCreated)
            {
                PaintBorder();
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Default painting runs first so the ring is drawn on top of it.
            base.WndProc(ref m);
            if (m.Msg is WM_PAINT or WM_NCPAINT)
            {
                PaintBorder();
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// Draws the rectangle straight into the control's window DC.
        /// </summary>
        private void PaintBorder()
        {
            IntPtr hdc;
            try
            {
                hdc = GetWindowDC(_control.Handle);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
                // Without user32 (Mono) there is no window DC: the control keeps its own border.
                hdc = IntPtr.Zero;
            }
            if (hdc == IntPtr.Zero)
            {
                return;
            }

            try
            {
                using Graphics graphics = Graphics.FromHdc(hdc);
                // ContainsFocus also covers a ComboBox whose inner edit child has focus.
                bool focused = _control.Focused || _control.ContainsFocus;
                using Pen pen = new(
                    !_control.Enabled ? AppColors.Border : focused ? AppColors.Teal : AppColors.BorderInput,
                    focused ? 2f : 1f);

                // Width minus one keeps the right and bottom lines inside the window; for a 100x24
                // control the ring spans 0..99 by 0..23.
                Rectangle ring = new(0, 0, _control.Width - 1, _control.Height - 1);
                graphics.DrawRectangle(pen, ring);
            }
            finally
            {
                // Every GetWindowDC must be paired with ReleaseDC, including when drawing throws.
                ReleaseDC(_control.Handle, hdc);
            }
        }
    }
}
