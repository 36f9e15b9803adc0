/*
 * Paints text one character at a time at accumulated x offsets, adding LetterSpacingEm times the
 * font's pixel size after each character, and sizes itself to that total. The Text, Font and
 * LetterSpacingEm setters and handle creation each recompute the size and repaint, so Size follows
 * the latest change. Measuring and painting use the same MeasureChar and spacing formula, so the
 * painted run fits the computed width.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DraneRia.UI.Controls
{
    /// <summary>
    /// Label-like control that paints its text one character at a time with extra spacing between characters
    /// — used for the uppercase form-section titles, which need a wide letter-spacing that WinForms' Label cannot do natively.
    /// The spacing is proportional to the current font; the control resizes and repaints when <see cref="LetterSpacingEm"/> changes.
    /// </summary>
    public sealed class SpacedCapsLabel : Control
    {
        /// <summary>
        /// Zero by default, which gives plain typographic spacing.
        /// </summary>
        private float _letterSpacingEm;

        public SpacedCapsLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            DoubleBuffered = true;
            BackColor = Color.Transparent;
        }

        /// <summary>Extra gap between characters, in em.</summary>
        public float LetterSpacingEm
        {
            get { return _letterSpacingEm; }
            set
            {
                _letterSpacingEm = value;
                RecalculateSize();
                Invalidate();
            }
        }

        public override string Text
        {
            get { return base.Text; }
            set
            {
                base.Text = value;
                RecalculateSize();
                Invalidate();
            }
        }

        public override Font Font
        {
            get { return base.Font; }
            set
            {
                base.Font = value;
                RecalculateSize();
                Invalidate();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            RecalculateSize();
            Invalidate();
        }

        private void RecalculateSize()
        {
            if (string.IsNullOrEmpty(Text))
            {
                // Empty text gives zero width but keeps the font height, so the surrounding layout
                // keeps a row.
                Size = new Size(0, Font.Height);
                return;
            }

            // A graphics object for the screen (window handle zero) lets sizing run before this
            // control has a handle; its DPI is the screen's.
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                int width = (int)Math.Ceiling(MeasureSpacedWidth(graphics));
                // Adds 2 pixels beyond Font.Height; OnPaint centres the text, so y = 1.
                Size = new Size(width, Font.Height + 2);
            }
        }

        private float MeasureSpacedWidth(Graphics g)
        {
            // Converts points to pixels: 9pt at 96 DPI with 0.2 em gives 9 × 96 / 72 × 0.2 = 2.4
            // px. The gap follows every character, including the last, so "AB" measures wA + 2.4 +
            // wB + 2.4.
            float spacing = Font.SizeInPoints * (g.DpiX / 72f) * _letterSpacingEm;
            float total = 0f;
            for (int i = 0; i < Text.Length; i++)
            {
                total += MeasureChar(g, Text[i]) + spacing;
            }
            return total;
        }

        private float MeasureChar(Graphics g, char ch)
        {
            // GenericTypographic omits the padding MeasureString normally adds.
            // MeasureTrailingSpaces makes a lone space report its advance rather than zero.
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                SizeF size = g.MeasureString(ch.ToString(), Font, PointF.Empty, format);
                return size.Width;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (string.IsNullOrEmpty(Text))
            {
                return;
            }

            using (SolidBrush brush = new SolidBrush(ForeColor))
            using (StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone())
            {
                format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
                float spacing = Font.SizeInPoints * (g.DpiX / 72f) * _letterSpacingEm;
                // Centres one font line within the control; with the height set by
                // RecalculateSize, this is 1.
                float y = (Height - Font.Height) / 2f;
                float x = 0f;

                for (int i = 0; i < Text.Length; i++)
                {
                    char ch = Text[i];
                    g.DrawString(ch.ToString(), Font, brush, new PointF(x, y), format);
                    // The step uses the same per-character width and gap as MeasureSpacedWidth, so
                    // the last glyph ends inside the computed width.
                    x += MeasureChar(g, ch) + spacing;
                }
            }
        }
    }
}
