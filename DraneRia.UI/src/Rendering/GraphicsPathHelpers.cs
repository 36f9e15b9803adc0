using System.Drawing;
using System.Drawing.Drawing2D;

namespace DraneRia.UI.Rendering
{
    /// <summary>
    /// Shared GDI+ path helpers.
    /// All returned paths are owned by the caller and must be disposed.
    /// </summary>
    internal static class GraphicsPathHelpers
    {
        public static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            int diameter = radius * 2;
            // The caller owns the returned path and must dispose it.
            var path = new GraphicsPath();
            // Corners are drawn clockwise from top-left; radius 3 gives 6x6 arc boxes. Bounds
            // narrower than 2*radius make the arcs overlap.
            var arc = new Rectangle(bounds.Location, new Size(diameter, diameter));

            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - diameter;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - diameter;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.Left;
            path.AddArc(arc, 90, 90);
            // CloseFigure adds the left edge back to the start.
            path.CloseFigure();
            return path;
        }
    }
}
