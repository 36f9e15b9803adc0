/*
 * Draws a rounded progress bar, centred vertically in a cell and inset 8 px on each side. A
 * negative percent selects indeterminate mode, where the segment's position comes from
 * animationTick, so the caller must advance the tick and repaint to animate it. Otherwise the
 * value is clamped to 0–100 and a proportional fill is drawn. The percentage label is then drawn
 * twice: once in the unfilled colour, and once clipped to the fill, so each part of the text
 * contrasts with what is behind it. Each clip change is saved and restored, but the smoothing mode
 * is left changed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Rendering
{
    /// <summary>
    /// Draws a single color-fill progress bar into a DataGridView cell. As the value advances
    /// from 0% to 100% the bar fills with the fill color. A marching segment slides while the
    /// value is still indeterminate.
    /// </summary>
    internal static class ProgressBarPainter
    {
        /// <summary>
        /// With the 8 px corner radius used below, this height makes the track a pill shape.
        /// </summary>
        private const int BarHeight = 16;

        public static void Paint(
            Graphics g,
            Rectangle cellBounds,
            int percent,
            int animationTick,
            Color trackColor,
            Color fillColor,
            Color unfilledTextColor,
            Color filledTextColor,
            Font font)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Example: a 100×30 cell at (0,0) gives a bar at (8,7) that is 84 wide and 16 high.
            Rectangle barRect = new Rectangle(
                cellBounds.Left + 8,
                cellBounds.Top + (cellBounds.Height - BarHeight) / 2,
                Math.Max(0, cellBounds.Width - 16),
                BarHeight);
            // Cells 16 px wide or narrower get no bar.
            if (barRect.Width <= 0)
            {
                return;
            }

            using (GraphicsPath trackPath = GraphicsPathHelpers.RoundedRect(barRect, 8))
            using (SolidBrush trackBrush = new SolidBrush(trackColor))
            {
                g.FillPath(trackBrush, trackPath);

                if (percent < 0)
                {
                    // Indeterminate: a marching segment.
                    PaintIndeterminateFill(g, barRect, animationTick, fillColor);
                    return;
                }

                int clamped = Math.Min(Math.Max(percent, 0), 100);
                // Truncates toward zero: with a width of 84, 50% gives 42 and 33% gives 27 (from
                // 27.72).
                int fillWidth = (int)((double)barRect.Width * clamped / 100.0);
                PaintDeterminateFill(g, barRect, fillWidth, fillColor);

                string label = clamped + "%";
                SizeF labelSize = g.MeasureString(label, font);
                // The label needs at least 2 px spare on each side, or it is left out.
                if (labelSize.Width > barRect.Width - 4)
                {
                    return; // bar too narrow for a label
                }

                PointF labelPoint = new PointF(
                    barRect.Left + (barRect.Width - labelSize.Width) / 2f,
                    barRect.Top + (barRect.Height - labelSize.Height) / 2f);

                // Unfilled portion of the label.
                using (SolidBrush unfilledBrush = new SolidBrush(unfilledTextColor))
                {
                    g.DrawString(label, font, unfilledBrush, labelPoint);
                }

                // Filled portion of the label, clipped to the fill.
                if (fillWidth > 0)
                {
                    // Saving the state keeps the narrowed clip from affecting whatever the caller
                    // paints afterwards.
                    GraphicsState state = g.Save();
                    // Intersect keeps any clip the caller already set, for example the cell's own
                    // bounds.
                    g.SetClip(new Rectangle(barRect.Left, barRect.Top, fillWidth, barRect.Height), CombineMode.Intersect);
                    using (SolidBrush filledBrush = new SolidBrush(filledTextColor))
                    {
                        g.DrawString(label, font, filledBrush, labelPoint);
                    }
                    g.Restore(state);
                }
            }
        }

        /// <summary>
        /// A square-ended rectangle is clipped to the pill, so the left end is rounded and the
        /// right end is rounded only when the fill reaches full width.
        /// </summary>
        private static void PaintDeterminateFill(Graphics g, Rectangle barRect, int fillWidth, Color fillColor)
        {
            if (fillWidth <= 0)
            {
                return;
            }

            GraphicsState state = g.Save();
            using (GraphicsPath clipPath = GraphicsPathHelpers.RoundedRect(barRect, barRect.Height / 2))
            {
                g.SetClip(clipPath, CombineMode.Replace);
                using (SolidBrush fillBrush = new SolidBrush(fillColor))
                {
                    g.FillRectangle(fillBrush, new Rectangle(barRect.Left, barRect.Top, fillWidth, barRect.Height));
                }
            }
            g.Restore(state);
        }

        private static void PaintIndeterminateFill(Graphics g, Rectangle barRect, int animationTick, Color fillColor)
        {
            // Marching segment: one third of the bar width, sliding across the track.
            int segmentWidth = Math.Max(barRect.Width / 3, 12);
            // The segment travels from fully hidden on the left to fully past the right edge; with
            // a width of 84, the segment is 28 and travel is 112, so tick 0 gives offset −28, tick
            // 56 gives 28, and tick 112 wraps back to −28.
            int travel = barRect.Width + segmentWidth;
            int offset = (animationTick % travel) - segmentWidth;

            GraphicsState state = g.Save();
            using (GraphicsPath clipPath = GraphicsPathHelpers.RoundedRect(barRect, barRect.Height / 2))
            {
                g.SetClip(clipPath, CombineMode.Replace);
                using (SolidBrush fillBrush = new SolidBrush(fillColor))
                {
                    // Any part of the segment outside the pill clip is not drawn, which makes it
                    // slide in and out at the rounded ends.
                    g.FillRectangle(fillBrush, new Rectangle(barRect.Left + offset, barRect.Top, segmentWidth, barRect.Height));
                }
            }
            g.Restore(state);
        }
    }
}
