using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls
{
    /// <summary>
    /// A sidebar bottom-nav entry: a 20px icon drawn by the icon painter in the leftmost 52px column,
    /// the label right after it, and a 3px teal rail down the active row's left edge.
    /// Active state (tinted fill + teal icon + bold label) is set via <see cref="SetActive"/>.
    /// An optional count badge can be shown on the right edge.
    /// </summary>
    public sealed class SidebarNavButton : Panel
    {
        private const int IconColumnWidth = 52;
        private const int ActiveRailWidth = 3;
        /// <summary>
        /// Label space kept clear on the right for the circle badge: 20px circle plus 12px inset.
        /// </summary>
        private const int BadgeReservedWidth = 32;
        /// <summary>
        /// Wider clear area for the pill, which is at least 17px wide plus a 16px inset and grows
        /// with the text, so long counts can reach under the label.
        /// </summary>
        private const int PillReservedWidth = 52;

        /// <summary>Shape of the count badge: a filled circle, or a subtle, borderless pill.</summary>
        public enum BadgeShape { Circle, Pill }

        private readonly Action<Graphics, Rectangle, Color> _iconPainter;
        private readonly Label _textLabel;

        private bool _isActive;
        private bool _isHovered;
        private int _badgeCount;
        private BadgeShape _badgeShape = BadgeShape.Circle;

        /// <summary>Stable key of the content screen this entry navigates to.</summary>
        public string ScreenKey { get; }

        public event EventHandler Activated;

        public SidebarNavButton(string screenKey, string text, Action<Graphics, Rectangle, Color> iconPainter)
        {
            ScreenKey = screenKey;
            _iconPainter = iconPainter;

            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            BackColor = AppColors.Surface;

            _textLabel = new Label
            {
                Text = text,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = AppColors.Surface,
                ForeColor = AppColors.Ink70,
                Font = AppFonts.Regular(10f),
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(_textLabel);

            // The label covers part of the panel, so forward its clicks to the panel's Activated event too.
            Click += delegate { RaiseActivated(); };
            _textLabel.Click += delegate { RaiseActivated(); };

            // Hover highlight; the active tint takes precedence over it.
            MouseEnter += delegate { SetHovered(true); };
            MouseLeave += delegate { SetHovered(false); };
            _textLabel.MouseEnter += delegate { SetHovered(true); };
            _textLabel.MouseLeave += delegate { SetHovered(false); };
        }

        private void SetHovered(bool hovered)
        {
            // Moving between the panel and its label fires leave then enter; this guard skips the
            // repeated repaint when the state did not change.
            if (_isHovered == hovered)
            {
                return;
            }

            _isHovered = hovered;
            RefreshBackground();
        }

        /// <summary>Background precedence: active tint wins over hover highlight; plain Surface otherwise.</summary>
        private void RefreshBackground()
        {
            // The label has its own BackColor, so it is repainted too; otherwise it would stay a
            // block of the old color over the row.
            Color color = _isActive ? AppColors.TealTint : (_isHovered ? AppColors.NavHover : AppColors.Surface);
            BackColor = color;
            _textLabel.BackColor = color;
            Invalidate();
        }

        /// <summary>Label takes the row right of the icon column, clear of the badge area on the right — a fixed circle region, or a wider one for a pill.</summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            UpdateTextLabelBounds();
        }

        private void UpdateTextLabelBounds()
        {
            int reservedRight = _badgeCount > 0
                ? (_badgeShape == BadgeShape.Pill ? PillReservedWidth : BadgeReservedWidth)
                : 0;
            // Clamped at 0 so a row narrower than the icon column and badge area does not give the
            // label a negative width.
            _textLabel.SetBounds(IconColumnWidth, 0, Math.Max(0, Width - IconColumnWidth - reservedRight), Height);
        }

        public void SetBadgeShape(BadgeShape shape)
        {
            if (_badgeShape == shape)
            {
                return;
            }

            _badgeShape = shape;
            UpdateTextLabelBounds();
            Invalidate();
        }

        /// <summary>Shows the count badge: a filled circle (capped at "99+") or a pill (capped at "999+"), depending on <see cref="BadgeShape"/>; hidden at 0, the default.</summary>
        public void SetBadgeCount(int count)
        {
            // A repeated count does nothing; a zero or negative count hides the badge and frees
            // the label space.
            if (_badgeCount == count)
            {
                return;
            }

            _badgeCount = count;
            UpdateTextLabelBounds();
            Invalidate();
        }

        private void RaiseActivated()
        {
            Activated?.Invoke(this, EventArgs.Empty);
        }

        public void SetActive(bool active)
        {
            // Not guarded like hover, so calling it again re-applies the font and colors every
            // time.
            _isActive = active;

            _textLabel.ForeColor = active ? AppColors.Teal : AppColors.Ink70;
            // Active rows use bold text, so their label width can change; the bounds still do not
            // depend on the text.
            _textLabel.Font = active ? AppFonts.Bold(10f) : AppFonts.Regular(10f);
            RefreshBackground();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (_isActive)
            {
                using (SolidBrush railBrush = new SolidBrush(AppColors.Teal))
                {
                    g.FillRectangle(railBrush, new Rectangle(0, 0, ActiveRailWidth, Height));
                }
            }

            Color iconColor = _isActive ? AppColors.Teal : AppColors.SidebarIconInactive;
            // The 20px icon is centered vertically and starts at x 22, inside the 52px icon column
            // to the right of the 3px rail.
            Rectangle iconBounds = new Rectangle(22, (Height - 20) / 2, 20, 20);
            _iconPainter(g, iconBounds, iconColor);

            if (_badgeCount > 0)
            {
                if (_badgeShape == BadgeShape.Pill)
                {
                    PaintCountPill(g);
                }
                else
                {
                    PaintBadge(g);
                }
            }
        }

        /// <summary>Filled circle (primary accent) with the count centered in white bold at 8pt — capped at "99+" so it never overflows.</summary>
        private void PaintBadge(Graphics g)
        {
            // Counts above 99 show as "99+" so the text fits the fixed 20px circle.
            string text = _badgeCount > 99 ? "99+" : _badgeCount.ToString();
            Rectangle bounds = new Rectangle(Width - 20 - 12, (Height - 20) / 2, 20, 20);

            using (SolidBrush badgeBrush = new SolidBrush(AppColors.PrimaryAccent))
            {
                g.FillEllipse(badgeBrush, bounds);

                using (Font badgeFont = AppFonts.Bold(8f))
                using (SolidBrush textBrush = new SolidBrush(Color.White))
                {
                    SizeF textSize = g.MeasureString(text, badgeFont);
                    PointF textPoint = new PointF(
                        bounds.Left + (bounds.Width - textSize.Width) / 2f,
                        bounds.Top + (bounds.Height - textSize.Height) / 2f);
                    g.DrawString(text, badgeFont, textBrush, textPoint);
                }
            }
        }

        /// <summary>Subtle, borderless badge: a rounded pill (<see cref="AppColors.SidebarPillFill"/> at rest, a separate fill in the active row),
        /// with the count text at 7.5pt semibold, whose color also adapts to the active row. Min 17px wide, grows horizontally for longer counts.</summary>
        private void PaintCountPill(Graphics g)
        {
            string text = _badgeCount > 999 ? "999+" : _badgeCount.ToString();

            using (Font font = AppFonts.SemiBold(7.5f))
            {
                SizeF textSize = g.MeasureString(text, font);
                int pillHeight = 17;
                // Width is the text width plus 7px padding on each side, but never less than the
                // height, so a one-digit count is a circle. For example, 9px of text gives max(17,
                // 23) = 23.
                int pillWidth = Math.Max(pillHeight, (int)Math.Ceiling(textSize.Width) + 14);
                Rectangle bounds = new Rectangle(Width - pillWidth - 16, (Height - pillHeight) / 2, pillWidth, pillHeight);

                Color pillColor = _isActive ? AppColors.SidebarPillActiveFill : AppColors.SidebarPillFill;
                Color textColor = _isActive ? AppColors.SidebarPillActiveText : AppColors.SidebarPillText;

                // A radius of 9 on a 17px-high pill clamps to a 17px diameter, so the ends are
                // full semicircles.
                using (GraphicsPath path = RoundedRect(bounds, 9))
                using (SolidBrush pillBrush = new SolidBrush(pillColor))
                {
                    g.FillPath(pillBrush, path);
                }

                using (SolidBrush textBrush = new SolidBrush(textColor))
                {
                    PointF textPoint = new PointF(
                        bounds.Left + (bounds.Width - textSize.Width) / 2f,
                        bounds.Top + (bounds.Height - textSize.Height) / 2f);
                    g.DrawString(text, font, textBrush, textPoint);
                }
            }
        }

        /// <summary>Rounded rectangle path with the given corner radius (clamped to half the shorter side, so full-radius gives a stadium/pill).</summary>
        private static GraphicsPath RoundedRect(Rectangle r, int radius)
        {
            // The diameter is capped at the shorter side so the arcs on opposite corners never
            // overlap.
            int diameter = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            GraphicsPath path = new GraphicsPath();
            path.AddArc(r.Left, r.Top, diameter, diameter, 180, 90);
            path.AddArc(r.Right - diameter, r.Top, diameter, diameter, 270, 90);
            path.AddArc(r.Right - diameter, r.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(r.Left, r.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }
    }
}
