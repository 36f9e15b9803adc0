/*
 * Draws small line and fill icons with GDI+ onto a caller-supplied Graphics. Each method takes the
 * target bounds and one color and derives every coordinate from fractions of those bounds, so one
 * call renders one icon at any size. Each pen or brush is created in a using declaration and
 * released when the call returns. The four database-engine methods share the private cylinder
 * outline and differ only by a filled marker in the bottom-right corner. Several methods switch g
 * to antialiasing and leave it on; DrawSettings temporarily replaces the transform and assigns the
 * saved one back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Rendering
{
    // Compact vector icons, each scaled into the given bounding rectangle.
    internal static class IconPainter
    {
        /// <summary>
        /// Splits b into a 2×2 grid of rounded tiles separated by a gap of at least 2 px; integer
        /// division can leave a one-pixel margin on the right or bottom. For a 16×16 box at the
        /// origin: gap = max(2, 2) = 2, tileW = tileH = (16 − 2) / 2 = 7 and radius = max(1, 7 / 4)
        /// = 1. That gives tiles at (0,0), (9,0), (0,9) and (9,9).
        /// </summary>
        public static void DrawDashboard(Graphics g, Rectangle b, Color color)
        {
            using var fill = new SolidBrush(color);
            int gap = Math.Max(2, b.Width / 6);
            int tileW = (b.Width - gap) / 2;
            int tileH = (b.Height - gap) / 2;
            int radius = Math.Max(1, tileW / 4);
            var tiles = new[]
            {
                new Rectangle(b.Left, b.Top, tileW, tileH),
                new Rectangle(b.Left + tileW + gap, b.Top, tileW, tileH),
                new Rectangle(b.Left, b.Top + tileH + gap, tileW, tileH),
                new Rectangle(b.Left + tileW + gap, b.Top + tileH + gap, tileW, tileH),
            };
            foreach (var t in tiles)
            {
                // Each tile gets its own path from GraphicsPathHelpers.RoundedRect, which is
                // disposed at the end of the iteration before the next tile is built.
                using var path = GraphicsPathHelpers.RoundedRect(t, radius);
                g.FillPath(fill, path);
            }
        }

        /// <summary>
        /// Draws three full-width strokes at one sixth, one half and five sixths of the height;
        /// with an 18 px tall box at top 0 they land at y = 3, 9 and 15.
        /// </summary>
        public static void DrawJobs(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int y1 = b.Top + b.Height / 6;
            int y2 = b.Top + b.Height / 2;
            int y3 = b.Bottom - b.Height / 6;
            g.DrawLine(pen, b.Left, y1, b.Right, y1);
            g.DrawLine(pen, b.Left, y2, b.Right, y2);
            g.DrawLine(pen, b.Left, y3, b.Right, y3);
        }

        /// <summary>
        /// The head diameter is 42% of the width, centered horizontally at the top. The shoulders
        /// are the upper half of an ellipse (start 180°, sweep 180° clockwise through the top) that
        /// fills the remaining height and overlaps the head by 2 px. Width 20 gives a head of
        /// (int)8.4 = 8 px, inset 6 px from the left.
        /// </summary>
        public static void DrawUsers(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int headDiameter = (int)(b.Width * 0.42);
            var head = new Rectangle(b.Left + (b.Width - headDiameter) / 2, b.Top, headDiameter, headDiameter);
            g.DrawEllipse(pen, head);
            var body = new Rectangle(b.Left, head.Bottom - 2, b.Width, b.Height - headDiameter);
            g.DrawArc(pen, body, 180, 180);
        }

        /// <summary>
        /// A clock face: the ellipse fills b, one hand rises 28% of the height from the center and
        /// the other extends 22% of the width to the right.
        /// </summary>
        public static void DrawEventLog(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawEllipse(pen, b);
            var c = new PointF(b.Left + b.Width / 2f, b.Top + b.Height / 2f);
            g.DrawLine(pen, c, new PointF(c.X, c.Y - b.Height * 0.28f));
            g.DrawLine(pen, c, new PointF(c.X + b.Width * 0.22f, c.Y));
        }

        /// <summary>
        /// Only b.Width sets the gear size, so the gear is a circle centered in b whatever its
        /// height. With width 20: radius 10, teeth 4.2 long and 3.4 wide, ringR = 10 − 4.2 × 0.55 =
        /// 7.69, ring diameter 7.69 × 1.24 ≈ 9.5 and center hole radius ≈ 2.0.
        /// </summary>
        public static void DrawSettings(Graphics g, Rectangle b, Color color)
        {
            using var fill = new SolidBrush(color);
            var c = new PointF(b.Left + b.Width / 2f, b.Top + b.Height / 2f);
            float radius = b.Width / 2f;
            float toothLen = radius * 0.42f;
            float toothW = radius * 0.34f;
            float ringR = radius - toothLen * 0.55f;

            // Eight rectangular teeth around the circumference.
            var saved = g.Transform;
            // Each tooth resets the transform before translating to the center and rotating by i ×
            // 45°, so rotations never accumulate across iterations. The tooth rectangle spans from
            // −radius to −radius + toothLen on the rotated y axis, which places it at the rim.
            for (int i = 0; i < 8; i++)
            {
                g.ResetTransform();
                g.TranslateTransform(c.X, c.Y);
                g.RotateTransform(i * 45f);
                var tooth = new RectangleF(-toothW / 2f, -radius, toothW, toothLen);
                g.FillRectangle(fill, tooth);
            }
            // Assigning the saved transform back means the ring, the hole and any drawing after
            // return use the transform g had on entry.
            g.Transform = saved;

            using var ring = new Pen(color, 2.2f);
            g.DrawEllipse(ring, c.X - ringR * 0.62f, c.Y - ringR * 0.62f, ringR * 1.24f, ringR * 1.24f);
            float hole = ringR * 0.26f;
            g.FillEllipse(fill, c.X - hole, c.Y - hole, hole * 2, hole * 2);
        }

        public static void DrawRestore(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Draws a drum whose top ellipse starts 24% down the box, leaving room above for an
            // arrow. For 24×24: topH = max(3, (int)5.76) = 5, the top ellipse covers y = 5..10 and
            // yBottom = 19. The side walls run from 7 to 21, joining the two ellipse centers via
            // integer topH / 2 = 2, and the bottom arc is the lower half (0° to 180°).
            int topH = Math.Max(3, (int)(b.Height * 0.24));
            var topEllipse = new Rectangle(b.Left, b.Top + (int)(b.Height * 0.24), b.Width, topH);
            int yBottom = b.Bottom - topH;
            g.DrawEllipse(pen, topEllipse);
            g.DrawLine(pen, b.Left, topEllipse.Top + topH / 2, b.Left, yBottom + topH / 2);
            g.DrawLine(pen, b.Right, topEllipse.Top + topH / 2, b.Right, yBottom + topH / 2);
            g.DrawArc(pen, b.Left, yBottom, b.Width, topH, 0, 180);

            int cx = b.Left + b.Width / 2;
            int arrowTop = b.Top;
            // The shaft stops 2 px above the top ellipse's center line. Both head strokes run to
            // arrowBottom from a point b.Height / 8 higher and b.Width / 6 to each side, so the
            // arrow points down into the drum. For 24×24 the shaft runs from y = 0 to 5 and the
            // head wings start at (cx ± 4, 2).
            int arrowBottom = topEllipse.Top + topH / 2 - 2;
            g.DrawLine(pen, cx, arrowTop, cx, arrowBottom);
            g.DrawLine(pen, cx - b.Width / 6, arrowBottom - b.Height / 8, cx, arrowBottom);
            g.DrawLine(pen, cx + b.Width / 6, arrowBottom - b.Height / 8, cx, arrowBottom);
        }

        /// <summary>
        /// Three concentric arcs fan out from a dot set 18% in from the bottom-left corner; each
        /// arc starts at −75° and sweeps 60°, so it spans the upper-right direction. For a 20×20
        /// box at the origin: dot center (3.6, 16.4), dot radius 1.8 and arc radii 5.6, 11.2 and
        /// 16.8. The outer arc reaches about x = 19.8 and y = 0.2, just inside b.
        /// </summary>
        public static void DrawIntelliDiscovery(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var fill = new SolidBrush(color);
            var c = new PointF(b.Left + b.Width * 0.18f, b.Bottom - b.Height * 0.18f);
            float dot = b.Width * 0.09f;
            g.FillEllipse(fill, c.X - dot, c.Y - dot, dot * 2, dot * 2);
            for (int i = 1; i <= 3; i++)
            {
                float r = b.Width * 0.28f * i;
                var arc = new RectangleF(c.X - r, c.Y - r, r * 2, r * 2);
                g.DrawArc(pen, arc, -75f, 60f);
            }
        }

        /// <summary>
        /// This is the shared outline for the engine icons. The top ellipse sits flush with b.Top
        /// and is 22% of the height, at least 2 px. Straight walls join the centers of the top and
        /// bottom ellipses, and only the lower half of the bottom ellipse is drawn.
        /// </summary>
        private static void DrawDatabaseCylinderBase(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            int topH = Math.Max(2, (int)(b.Height * 0.22));
            var topEllipse = new Rectangle(b.Left, b.Top, b.Width, topH);
            int yBottom = b.Bottom - topH;
            g.DrawEllipse(pen, topEllipse);
            g.DrawLine(pen, b.Left, topEllipse.Top + topH / 2, b.Left, yBottom + topH / 2);
            g.DrawLine(pen, b.Right, topEllipse.Top + topH / 2, b.Right, yBottom + topH / 2);
            g.DrawArc(pen, b.Left, yBottom, b.Width, topH, 0, 180);
        }

        /// <summary>
        /// Draws just the plain cylinder; each other engine variant is this outline plus a corner
        /// marker.
        /// </summary>
        public static void DrawSqlServerEngine(Graphics g, Rectangle b, Color color)
        {
            DrawDatabaseCylinderBase(g, b, color);
        }

        /// <summary>
        /// Adds a filled right triangle in the bottom-right corner with legs of max(3, width / 4),
        /// drawn after the cylinder so it covers the outline there; a width of 16 gives 4 px legs.
        /// </summary>
        public static void DrawMySqlEngine(Graphics g, Rectangle b, Color color)
        {
            DrawDatabaseCylinderBase(g, b, color);
            using var fill = new SolidBrush(color);
            int corner = Math.Max(3, b.Width / 4);
            g.FillPolygon(fill, new[]
            {
                new Point(b.Right - corner, b.Bottom),
                new Point(b.Right, b.Bottom),
                new Point(b.Right, b.Bottom - corner),
            });
        }

        /// <summary>
        /// Uses the same marker size as the other engine icons, but as a filled circle of diameter
        /// max(3, width / 4) touching b's bottom-right corner.
        /// </summary>
        public static void DrawPostgreSqlEngine(Graphics g, Rectangle b, Color color)
        {
            DrawDatabaseCylinderBase(g, b, color);
            using var fill = new SolidBrush(color);
            int dot = Math.Max(3, b.Width / 4);
            g.FillEllipse(fill, b.Right - dot, b.Bottom - dot, dot, dot);
        }

        /// <summary>
        /// Draws a filled square of side max(3, width / 4) in the bottom-right corner, the square
        /// counterpart to the triangle and circle markers.
        /// </summary>
        public static void DrawOracleEngine(Graphics g, Rectangle b, Color color)
        {
            DrawDatabaseCylinderBase(g, b, color);
            using var fill = new SolidBrush(color);
            int dot = Math.Max(3, b.Width / 4);
            g.FillRectangle(fill, b.Right - dot, b.Bottom - dot, dot, dot);
        }

        /// <summary>
        /// Draws a horizontal line across the middle with two vertical ticks, each 60% of the
        /// height, at one quarter and three quarters of the width.
        /// </summary>
        public static void DrawOdbcDataSource(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int mid = b.Top + b.Height / 2;
            g.DrawLine(pen, b.Left, mid, b.Right, mid);
            int tick = (int)(b.Height * 0.6);
            g.DrawLine(pen, b.Left + b.Width / 4, mid - tick / 2, b.Left + b.Width / 4, mid + tick / 2);
            g.DrawLine(pen, b.Right - b.Width / 4, mid - tick / 2, b.Right - b.Width / 4, mid + tick / 2);
        }

        /// <summary>
        /// The lens is a circle whose diameter is 68% of the width, used for both dimensions. The
        /// handle starts 2 px inside the lens's bounding corner so it joins the ring, and ends at
        /// b's bottom-right corner.
        /// </summary>
        public static void DrawSearch(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int lens = (int)(b.Width * 0.68);
            var face = new Rectangle(b.Left, b.Top, lens, lens);
            g.DrawEllipse(pen, face);
            g.DrawLine(pen, face.Right - 2, face.Bottom - 2, b.Right, b.Bottom);
        }

        /// <summary>
        /// For a 20×20 box: bodyW = 15 and bodyH = 11, so the body spans y = 9..20 inset 2 px, and
        /// shackleW = (int)9.3 = 9. The shackle rectangle's top is 9 − (int)6.82 = 3 with height
        /// (int)10.45 = 10. Its upper half-arc joins the body top through legs running from y = 8
        /// to 9.
        /// </summary>
        public static void DrawLock(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            int bodyW = (int)(b.Width * 0.78);
            int bodyH = (int)(b.Height * 0.58);
            var body = new Rectangle(b.Left + (b.Width - bodyW) / 2, b.Bottom - bodyH, bodyW, bodyH);
            g.DrawRectangle(pen, body);
            int shackleW = (int)(bodyW * 0.62);
            var shackle = new Rectangle(b.Left + (b.Width - shackleW) / 2, body.Top - (int)(bodyH * 0.62), shackleW, (int)(bodyH * 0.95));
            g.DrawArc(pen, shackle, 180, 180);
            g.DrawLine(pen, shackle.Left, shackle.Top + shackle.Height / 2, shackle.Left, body.Top);
            g.DrawLine(pen, shackle.Right, shackle.Top + shackle.Height / 2, shackle.Right, body.Top);
        }

        /// <summary>
        /// For a 20×20 box the lid sits at y = 4, and the 6 px handle has posts at x = 7 and 13
        /// rising to the top edge. The walls start at x = 2 and 18, two pixels below the lid, and
        /// slant inward by (int)1.2 = 1 px to the base. Two slats at center ± 3 start at y = 7 and
        /// end 3 px above the bottom.
        /// </summary>
        public static void DrawTrash(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            int yLid = b.Top + (int)(b.Height * 0.22);
            g.DrawLine(pen, b.Left, yLid, b.Right, yLid);
            int handleW = (int)(b.Width * 0.34);
            g.DrawLine(pen, b.Left + (b.Width - handleW) / 2, yLid, b.Left + (b.Width - handleW) / 2, b.Top);
            g.DrawLine(pen, b.Right - (b.Width - handleW) / 2, yLid, b.Right - (b.Width - handleW) / 2, b.Top);
            g.DrawLine(pen, b.Left + (b.Width - handleW) / 2, b.Top, b.Right - (b.Width - handleW) / 2, b.Top);

            int leftSideX = b.Left + (int)(b.Width * 0.14);
            int rightSideX = b.Right - (int)(b.Width * 0.14);
            g.DrawLine(pen, leftSideX, yLid + 2, leftSideX + (int)(b.Width * 0.06), b.Bottom);
            g.DrawLine(pen, rightSideX, yLid + 2, rightSideX - (int)(b.Width * 0.06), b.Bottom);
            g.DrawLine(pen, leftSideX + (int)(b.Width * 0.06), b.Bottom, rightSideX - (int)(b.Width * 0.06), b.Bottom);

            int slatTop = yLid + (int)(b.Height * 0.18);
            g.DrawLine(pen, b.Left + b.Width / 2 - 3, slatTop, b.Left + b.Width / 2 - 3, b.Bottom - 3);
            g.DrawLine(pen, b.Left + b.Width / 2 + 3, slatTop, b.Left + b.Width / 2 + 3, b.Bottom - 3);
        }

        /// <summary>
        /// The envelope outline is b itself; the flap is two lines from the top corners meeting at
        /// the center.
        /// </summary>
        public static void DrawMail(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 1.6f) { LineJoin = LineJoin.Round };
            g.DrawRectangle(pen, b);
            int cx = b.Left + b.Width / 2, cy = b.Top + b.Height / 2;
            g.DrawLine(pen, b.Left, b.Top, cx, cy);
            g.DrawLine(pen, b.Right, b.Top, cx, cy);
        }

        /// <summary>
        /// Draws an outer circle, an equator at mid-height, and a meridian ellipse half as wide as
        /// b, centered horizontally and spanning the full height.
        /// </summary>
        public static void DrawGlobe(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 1.4f);
            g.DrawEllipse(pen, b);
            g.DrawLine(pen, b.Left, b.Top + b.Height / 2, b.Right, b.Top + b.Height / 2);
            g.DrawEllipse(pen, b.Left + b.Width / 4, b.Top, b.Width / 2, b.Height);
        }

        /// <summary>
        /// padX = max(1, width / 6) insets the flat left edge, while the tip is inset only half as
        /// much. Width 12 at the origin gives points (2,0), (2,12) and (11,6).
        /// </summary>
        public static void DrawPlay(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var fill = new SolidBrush(color);
            int padX = Math.Max(1, b.Width / 6);
            g.FillPolygon(fill, new[]
            {
                new PointF(b.Left + padX, b.Top),
                new PointF(b.Left + padX, b.Bottom),
                new PointF(b.Right - padX * 0.5f, b.Top + b.Height / 2f),
            });
        }

        /// <summary>
        /// Fills a square inset by max(1, width / 5) on every side; a 15×15 box gives pad 3 and a
        /// 9×9 square at (3,3) relative to b.
        /// </summary>
        public static void DrawStop(Graphics g, Rectangle b, Color color)
        {
            using var fill = new SolidBrush(color);
            int pad = Math.Max(1, b.Width / 5);
            g.FillRectangle(fill, new Rectangle(b.Left + pad, b.Top + pad, b.Width - pad * 2, b.Height - pad * 2));
        }

        /// <summary>
        /// The stroke runs along the diagonal from the bottom-left (base_) to the top-right (tip),
        /// both inset by max(1, width / 8). It is drawn as two segments split at eraserEnd, which
        /// lies 28% (1 − tilt) of the way from base_ to tip.
        /// </summary>
        public static void DrawPencil(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            int pad = Math.Max(1, b.Width / 8);
            var tip = new PointF(b.Right - pad, b.Top + pad);
            var base_ = new PointF(b.Left + pad, b.Bottom - pad);
            float tilt = 0.72f;
            var eraserEnd = new PointF(base_.X + (tip.X - base_.X) * (1f - tilt), base_.Y + (tip.Y - base_.Y) * (1f - tilt));
            g.DrawLine(pen, eraserEnd.X, eraserEnd.Y, tip.X, tip.Y);
            // Tiny highlight slash near the tip.
            var highlight = new PointF(tip.X - (tip.X - base_.X) * 0.22f, tip.Y - (tip.Y - base_.Y) * 0.22f);
            // The slash is centered 22% of the way back from tip toward base_ and spans a fixed ±3
            // px on each axis whatever the size of b.
            g.DrawLine(pen, highlight.X - 3, highlight.Y + 3, highlight.X + 3, highlight.Y - 3);
            g.DrawLine(pen, base_.X, base_.Y, eraserEnd.X, eraserEnd.Y);
        }

        /// <summary>
        /// arm = max(2, width / 2 − 1) keeps both strokes inside b; width 16 gives arm 7, so the
        /// bar runs from cx − 7 to cx + 7.
        /// </summary>
        public static void DrawPlus(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int cx = b.Left + b.Width / 2, cy = b.Top + b.Height / 2;
            int arm = Math.Max(2, b.Width / 2 - 1);
            g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
            g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
        }

        /// <summary>
        /// Draws a two-stroke polyline through three points placed as fractions of b; the round
        /// join softens the corner at the bottom of the tick.
        /// </summary>
        public static void DrawCheck(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            g.DrawLines(pen, new[]
            {
                new PointF(b.Left + b.Width * 0.18f, b.Top + b.Height * 0.52f),
                new PointF(b.Left + b.Width * 0.42f, b.Top + b.Height * 0.76f),
                new PointF(b.Left + b.Width * 0.84f, b.Top + b.Height * 0.26f),
            });
        }

        /// <summary>
        /// Uses the same drum geometry as DrawRestore; only the arrow differs.
        /// </summary>
        public static void DrawBackupDrum(Graphics g, Rectangle b, Color color)
        {
            using var pen = new Pen(color, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            int topH = Math.Max(3, (int)(b.Height * 0.24));
            var topEllipse = new Rectangle(b.Left, b.Top + (int)(b.Height * 0.24), b.Width, topH);
            int yBottom = b.Bottom - topH;
            g.DrawEllipse(pen, topEllipse);
            g.DrawLine(pen, b.Left, topEllipse.Top + topH / 2, b.Left, yBottom + topH / 2);
            g.DrawLine(pen, b.Right, topEllipse.Top + topH / 2, b.Right, yBottom + topH / 2);
            g.DrawArc(pen, b.Left, yBottom, b.Width, topH, 0, 180);

            // Upward arrow above the drum.
            int cx = b.Left + b.Width / 2;
            int arrowTop = b.Top;
            int arrowBottom = topEllipse.Top + topH / 2 - 2;
            g.DrawLine(pen, cx, arrowTop, cx, arrowBottom);
            // The head wings hang b.Height / 8 below arrowTop and b.Width / 6 out, so the arrow
            // points up away from the drum, the reverse of DrawRestore's head at arrowBottom.
            g.DrawLine(pen, cx - b.Width / 6, arrowTop + b.Height / 8, cx, arrowTop);
            g.DrawLine(pen, cx + b.Width / 6, arrowTop + b.Height / 8, cx, arrowTop);
        }

        /// <summary>
        /// The body rectangle starts tabH below the top and gets width − 1 and height − tabH − 1,
        /// so its outline ends at b.Right − 1 and b.Bottom − 1. The tab polyline climbs the left
        /// edge to b.Top and runs across half the width. It then drops back to the body top across
        /// tabH pixels, a 45° slope. For 20×20: tabH = 4, tabW = 10, and the slope ends at x = 14.
        /// </summary>
        public static void DrawFolder(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            int tabH = Math.Max(2, b.Height / 5);
            int tabW = b.Width / 2;
            int top = b.Top + tabH;
            g.DrawRectangle(pen, b.Left, top, b.Width - 1, b.Height - tabH - 1);
            // Tab: stepped top edge on the left.
            g.DrawLines(pen, new[]
            {
                new Point(b.Left, top),
                new Point(b.Left, b.Top),
                new Point(b.Left + tabW, b.Top),
                new Point(b.Left + tabW + tabH, top),
            });
        }

        public static void DrawMonitor(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            int screenH = (int)(b.Height * 0.66);
            g.DrawRectangle(pen, b.Left, b.Top, b.Width - 1, screenH);
            int cx = b.Left + b.Width / 2;
            g.DrawLine(pen, cx, b.Top + screenH, cx, b.Bottom - Math.Max(2, b.Height / 6));
            int standW = b.Width / 5;
            g.DrawLine(pen, cx - standW, b.Bottom, cx + standW, b.Bottom);
        }

        /// <summary>
        /// The shaft ends at 62% of the height, with a 45° chevron of size max(2, width / 4)
        /// meeting at its tip. The tray is a U whose sides rise max(2, height / 6) from b.Bottom,
        /// with its right side at b.Right − 1.
        /// </summary>
        public static void DrawDownload(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            int cx = b.Left + b.Width / 2;
            int arrowBottom = b.Top + (int)(b.Height * 0.62);
            g.DrawLine(pen, cx, b.Top, cx, arrowBottom);
            int head = Math.Max(2, b.Width / 4);
            g.DrawLines(pen, new[] { new Point(cx - head, arrowBottom - head), new Point(cx, arrowBottom), new Point(cx + head, arrowBottom - head) });
            g.DrawLines(pen, new[]
            {
                new Point(b.Left, b.Bottom - Math.Max(2, b.Height / 6)),
                new Point(b.Left, b.Bottom),
                new Point(b.Right - 1, b.Bottom),
                new Point(b.Right - 1, b.Bottom - Math.Max(2, b.Height / 6)),
            });
        }

        /// <summary>
        /// The card takes 72% of the height, centered vertically. The avatar circle is 42% of the
        /// card height, 4 px in from the card's left, followed by two text lines with the second
        /// half as long. For a 24×24 box at the origin: cardH = 17, card top 3 and avatar 7 px at
        /// (4, 8). Text runs from x = 15 to 19 on lines at y = 9 and 14, and the second line ends
        /// at x = 17.
        /// </summary>
        public static void DrawIdCard(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.7f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
            int cardH = (int)(b.Height * 0.72);
            var card = new Rectangle(b.Left, b.Top + (b.Height - cardH) / 2, b.Width - 1, cardH);
            g.DrawRectangle(pen, card);
            int avatar = (int)(cardH * 0.42);
            var avatarRect = new Rectangle(card.Left + 4, card.Top + (cardH - avatar) / 2, avatar, avatar);
            g.DrawEllipse(pen, avatarRect);
            int textLeft = avatarRect.Right + 4;
            int textRight = card.Right - 4;
            g.DrawLine(pen, textLeft, card.Top + cardH / 2 - 2, textRight, card.Top + cardH / 2 - 2);
            g.DrawLine(pen, textLeft, card.Top + cardH / 2 + 3, textLeft + (textRight - textLeft) / 2, card.Top + cardH / 2 + 3);
        }

        /// <summary>
        /// The circle rectangle is inset by max(1, width / 10) and shrunk 1 px more, then two 200°
        /// arcs are drawn starting at 60° and 240°. For a 20×20 box at the origin: pad 2, rectangle
        /// (2, 2, 15, 15).
        /// </summary>
        public static void DrawRefreshArrows(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int pad = Math.Max(1, b.Width / 10);
            var circleRect = new Rectangle(b.Left + pad, b.Top + pad, b.Width - pad * 2 - 1, b.Height - pad * 2 - 1);
            g.DrawArc(pen, circleRect, 60, 200);
            g.DrawArc(pen, circleRect, 240, 200);
            // Arrowheads at the gaps
            int ah = Math.Max(2, b.Width / 5);
            // The arrowheads sit on the circle's rightmost and leftmost points at mid-height. Each
            // is a chevron with one arm offset ah on both axes and the other ah on x and ah / 2 on
            // y. For a 20×20 box at the origin: ah = 4, rightEnd = (17, 9) and leftEnd = (2, 9).
            // The right head's arms extend left and the left head's arms extend right.
            var rightEnd = new Point(circleRect.Left + circleRect.Width, circleRect.Top + circleRect.Height / 2);
            g.DrawLines(pen, new[] { new Point(rightEnd.X - ah, rightEnd.Y - ah), rightEnd, new Point(rightEnd.X - ah, rightEnd.Y + ah / 2) });
            var leftEnd = new Point(circleRect.Left, circleRect.Top + circleRect.Height / 2);
            g.DrawLines(pen, new[] { new Point(leftEnd.X + ah, leftEnd.Y + ah), leftEnd, new Point(leftEnd.X + ah, leftEnd.Y - ah / 2) });
        }

        /// <summary>
        /// The outline uses width − 1 and height − 1, so it ends at b.Right − 1 and b.Bottom − 1.
        /// The dot has radius max(1, height / 12), centered 26% down, and the stem runs from 44%
        /// down to 24% above the bottom. For height 24 at top 0: dot radius 2 at y = 6, stem from y
        /// = 10 to 19.
        /// </summary>
        public static void DrawInfoCircle(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            using var fill = new SolidBrush(color);
            g.DrawEllipse(pen, b.Left, b.Top, b.Width - 1, b.Height - 1);
            int cx = b.Left + b.Width / 2;
            int dotR = Math.Max(1, b.Height / 12);
            g.FillEllipse(fill, cx - dotR, b.Top + (int)(b.Height * 0.26) - dotR, dotR * 2, dotR * 2);
            g.DrawLine(pen, cx, b.Top + (int)(b.Height * 0.44), cx, b.Bottom - (int)(b.Height * 0.24));
        }

        /// <summary>
        /// The outline is one closed path: a straight line from the top center to the right
        /// shoulder at 20% height, then a Bézier down the right side to the bottom point. A
        /// mirrored Bézier returns to the left shoulder, and CloseFigure adds the line from there
        /// back to the top center. Left and right sit 10% in from each side.
        /// </summary>
        public static void DrawShield(Graphics g, Rectangle b, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using var pen = new Pen(color, 1.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            float left = b.Left + b.Width * 0.1f;
            float right = b.Right - b.Width * 0.1f;
            float cx = b.Left + b.Width / 2f;
            float yTop = b.Top + b.Height * 0.02f;
            float yShoulder = b.Top + b.Height * 0.2f;
            float ySpread = b.Top + b.Height * 0.58f;
            float yBottom = b.Bottom - b.Height * 0.02f;
            using (var path = new GraphicsPath())
            {
                path.AddLine(cx, yTop, right, yShoulder);
                path.AddBezier(right, yShoulder, right, ySpread, right - b.Width * 0.12f, ySpread + b.Height * 0.18f, cx, yBottom);
                path.AddBezier(cx, yBottom, left + b.Width * 0.12f, ySpread + b.Height * 0.18f, left, ySpread, left, yShoulder);
                path.CloseFigure();
                g.DrawPath(pen, path);
            }
            // Inner checkmark
            g.DrawLines(pen, new[]
            {
                new PointF(b.Left + b.Width * 0.33f, b.Top + b.Height * 0.5f),
                new PointF(b.Left + b.Width * 0.46f, b.Top + b.Height * 0.63f),
                new PointF(b.Left + b.Width * 0.68f, b.Top + b.Height * 0.38f),
            });
        }
    }
}
