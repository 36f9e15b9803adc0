/*
 * Draws a text label as a rounded pill inside a cell. It measures the text, pads it into a pill
 * anchored 8 pixels from the cell's left edge and centred vertically, fills a rounded path, then
 * centres the text inside.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Rendering
{
    internal static class BadgePainter
    {
        public static void Paint(Graphics g, Rectangle cellBounds, string text, Color background, Color foreground, Font font)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var f = AppFonts.SemiBold(8.5F);

            SizeF textSize = g.MeasureString(text, f);
            // Pads 6 pixels in height and 16 in width, so text measuring 40x14 gives a 56x20 pill.
            int pillHeight = (int)textSize.Height + 6;
            int pillWidth = (int)textSize.Width + 16;

            var pill = new Rectangle(
                cellBounds.Left + 8,
                cellBounds.Top + (cellBounds.Height - pillHeight) / 2,
                pillWidth,
                pillHeight);

            using GraphicsPath path = GraphicsPathHelpers.RoundedRect(pill, 3);
            using var bgBrush = new SolidBrush(background);
            g.FillPath(bgBrush, path);

            using var fgBrush = new SolidBrush(foreground);
            // Centring uses the unrounded measured size, so the text stays centred even though the
            // pill size was truncated to whole pixels.
            var textPoint = new PointF(
                pill.Left + (pill.Width - textSize.Width) / 2F,
                pill.Top + (pill.Height - textSize.Height) / 2F);
            g.DrawString(text, f, fgBrush, textPoint);
        }
    }
}
