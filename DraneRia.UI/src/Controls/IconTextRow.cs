/*
 * Builds a fixed 220×20 sidebar row that calls a caller-supplied icon delegate to paint a 14-pixel
 * square at its left edge, beside an auto-sized accent-colored label. When a click action is
 * given, the panel and the label both run it, show a hand cursor and switch the label between the
 * regular and underlined font on hover, so the whole row behaves as one link.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls
{
    /// <summary>
    /// Sidebar row: a small icon + a link-style label. The icon painter
    /// draws the icon in the leftmost column; the whole row is clickable when a click action is supplied.
    /// </summary>
    public sealed class IconTextRow : Panel
    {
        /// <summary>
        /// Called on every paint without a null check, so a painter must always be supplied.
        /// </summary>
        private readonly Action<Graphics, Rectangle, Color> _iconPainter;
        private readonly Color _iconColor;
        private readonly Label _label;
        private readonly Font _normalFont;
        private readonly Font _underlineFont;

        public IconTextRow(string text, Action<Graphics, Rectangle, Color> iconPainter, Color iconColor, Action onClick = null)
        {
            _iconPainter = iconPainter;
            _iconColor = iconColor;

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            BackColor = AppColors.SidebarBackground;
            Size = new Size(220, 20);

            // Both fonts are created once here, so the hover handlers only reassign them.
            _normalFont = AppFonts.Regular(9f);
            _underlineFont = AppFonts.Regular(9f, FontStyle.Underline);

            _label = new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(22, 2),
                Font = _normalFont,
                ForeColor = AppColors.PrimaryAccent,
                BackColor = AppColors.SidebarBackground
            };
            Controls.Add(_label);

            if (onClick != null)
            {
                Cursor = Cursors.Hand;
                _label.Cursor = Cursors.Hand;
                // One shared handler instance is used because the label sits on top of the panel
                // and takes its own clicks.
                EventHandler activate = delegate { onClick(); };
                Click += activate;
                _label.Click += activate;

                // Moving from the panel onto the label raises panel MouseLeave and then label
                // MouseEnter, so the underline stays on.
                MouseEnter += delegate { _label.Font = _underlineFont; };
                MouseLeave += delegate { _label.Font = _normalFont; };
                _label.MouseEnter += delegate { _label.Font = _underlineFont; };
                _label.MouseLeave += delegate { _label.Font = _normalFont; };
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // y=3 centres the 14-pixel icon in the default 20-pixel height (3 + 14 + 3).
            Rectangle iconBounds = new Rectangle(0, 3, 14, 14);
            _iconPainter(g, iconBounds, _iconColor);
        }
    }
}
