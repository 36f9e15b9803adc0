using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Windows.Forms;

namespace DraneRia.UI.Controls;

public sealed class BrandIconTile : Control
{
    // Draws the embedded brand icon scaled to the control's client area.
    private const string ResourceName = "DraneRia.UI.Assets.dorrarel-icon.png";
    /// <summary>
    /// Loaded once per process and shared by every tile; a missing resource fails the type
    /// initializer, so the first tile constructed throws.
    /// </summary>
    private static readonly Image MarkImage = LoadMark();

    public BrandIconTile()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
        BackColor = Color.Transparent;
        Size = new Size(56, 56);
    }

    private static Image LoadMark()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The stream is disposed on return, so the decoded image is copied into a bitmap that
        // does not depend on its source stream.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"Embedded brand mark '{ResourceName}' was not found in {assembly.FullName}.");
        using var source = Image.FromStream(stream);
        return new Bitmap(source);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Stretches the mark to the whole client area without keeping aspect ratio, so a
        // non-square size distorts it.
        graphics.DrawImage(MarkImage, ClientRectangle);
    }
}
