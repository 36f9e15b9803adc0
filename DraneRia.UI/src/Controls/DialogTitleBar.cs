/*
 * Custom caption strip for a dialog: a brand icon, a title and a close glyph on a dark band docked
 * at the top of the owner form. Pressing the left button on the strip, the title or the icon hands
 * the drag to Windows, which moves the owner form. The close glyph cancels and closes the owner.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls;

public sealed class DialogTitleBar : Panel
{
    private const int WmNcLButtonDown = 0xA1;
    private const int HtCaption = 0x2;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    public DialogTitleBar(Form owner, string title)
    {
        Dock = DockStyle.Top;
        Height = 44;
        BackColor = AppColors.Midnight;

        // The icon and the title are centred against the 44-pixel height at construction: (44 -
        // 18) / 2 = 13. Changing Height afterwards does not move them.
        var brandMark = new BrandIconTile { Size = new Size(18, 18), Location = new Point(20, (Height - 18) / 2), BackColor = Color.Transparent };
        Controls.Add(brandMark);

        var titleLabel = new Label
        {
            Text = title,
            Font = AppFonts.Bold(10.5F),
            ForeColor = Color.White,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(46, (Height - 18) / 2 - 1)
        };
        Controls.Add(titleLabel);

        var closeLabel = new Label
        {
            Text = "✕",
            Font = AppFonts.Regular(11F),
            ForeColor = ColorTranslator.FromHtml("#93A4B7"),
            AutoSize = false,
            Size = new Size(40, Height),
            TextAlign = ContentAlignment.MiddleCenter,
            Dock = DockStyle.Right,
            Cursor = Cursors.Hand,
            BackColor = Color.Transparent
        };
        closeLabel.MouseEnter += (_, _) => closeLabel.ForeColor = Color.White;
        closeLabel.MouseLeave += (_, _) => closeLabel.ForeColor = ColorTranslator.FromHtml("#93A4B7");
        // DialogResult is set before Close so that ShowDialog callers read Cancel.
        closeLabel.Click += (_, _) => { owner.DialogResult = DialogResult.Cancel; owner.Close(); };
        Controls.Add(closeLabel);

        MouseDown += OnDragMouseDown;
        titleLabel.MouseDown += OnDragMouseDown;
        brandMark.MouseDown += OnDragMouseDown;

        void OnDragMouseDown(object? _, MouseEventArgs e)
        {
            // IsHandleCreated guards owner.Handle, which would otherwise create the window handle.
            if (e.Button != MouseButtons.Left || !owner.IsHandleCreated)
            {
                return;
            }

            try
            {
                // Releasing capture and then sending a non-client left-button-down on the caption
                // makes Windows start its own move loop for the owner form.
                ReleaseCapture();
                SendMessage(owner.Handle, WmNcLButtonDown, (nint)HtCaption, 0);
            }
            catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
            {
                // Without user32 (Mono) there is no system move loop: the dialog stays put.
            }
        }
    }
}
