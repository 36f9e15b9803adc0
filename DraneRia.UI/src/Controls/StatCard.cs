/*
 * Draws a rounded, bordered card that stacks a title, a large value and a subtitle in a top-down
 * flow panel set in from the card's edges. Callers build the card with a title and subtitle, then
 * fill in the value and can change the subtitle later. The Accent flag switches every background
 * and the title colour to an accent fill, and OnPaint picks the border colour from the same flag.
 * GetPreferredCardHeight lets a host size the card around the flow's measured height.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Controls;

public sealed class StatCard : Panel
{
    private const int HorizontalPadding = 20;
    private const int VerticalPadding = 18;

    private readonly FlowLayoutPanel _contentFlow;
    private readonly Label _titleLabel;
    private readonly Label _valueLabel;
    private readonly Label _subtitleLabel;
    private bool _accent;

    public StatCard(string title, string subtitle)
    {
        // UserPaint with double buffering lets OnPaint draw the border without flicker, and
        // ResizeRedraw repaints the border at each new size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        DoubleBuffered = true;
        BackColor = AppColors.Surface;

        _titleLabel = new Label
        {
            Text = title.ToUpperInvariant(),
            Font = AppFonts.Bold(8, FontStyle.Regular),
            ForeColor = AppColors.Ink35,
            AutoSize = true,
            BackColor = AppColors.Surface,
            Margin = new Padding(0, 0, 0, 6)
        };

        // The value starts empty until SetValue is called.
        _valueLabel = new Label
        {
            Text = string.Empty,
            Font = AppFonts.Bold(25.5f, FontStyle.Regular),
            ForeColor = AppColors.Ink,
            AutoSize = true,
            BackColor = AppColors.Surface,
            Margin = new Padding(0, 0, 0, 4)
        };

        _subtitleLabel = new Label
        {
            Text = subtitle,
            Font = AppFonts.Regular(9),
            ForeColor = AppColors.Ink50,
            AutoSize = true,
            BackColor = AppColors.Surface,
            Margin = Padding.Empty
        };

        _contentFlow = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White,
            Location = new Point(HorizontalPadding, VerticalPadding)
        };

        _contentFlow.Controls.Add(_titleLabel);
        _contentFlow.Controls.Add(_valueLabel);
        _contentFlow.Controls.Add(_subtitleLabel);
        Controls.Add(_contentFlow);
    }

    public bool Accent
    {
        get => _accent;
        set
        {
            // Returns early so an unchanged flag causes no repaint.
            if (_accent == value)
            {
                return;
            }

            _accent = value;
            var fill = value ? AppColors.WizardContextStripFill : AppColors.Surface;
            BackColor = fill;
            _contentFlow.BackColor = fill;
            _titleLabel.BackColor = fill;
            _valueLabel.BackColor = fill;
            _subtitleLabel.BackColor = fill;
            _titleLabel.ForeColor = value ? AppColors.NoticeBarText : AppColors.Ink35;
            // Invalidate makes OnPaint redraw the border with the pen colour that matches the new
            // flag.
            Invalidate();
        }
    }

    /// <summary>
    /// Adds top and bottom padding, 18 + 18 = 36, to the flow's height, so a flow 80 high gives a
    /// card 116 high.
    /// </summary>
    public int GetPreferredCardHeight() => _contentFlow.PreferredSize.Height + 36;

    public void SetValue(string valueText, Color valueColor)
    {
        _valueLabel.Text = valueText;
        _valueLabel.ForeColor = valueColor;
    }

    public void SetSubtitle(string subtitleText)
    {
        _subtitleLabel.Text = subtitleText;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // Width - 1 and Height - 1 keep the right and bottom edges of the 1-pixel border inside
        // the control.
        using var path = GraphicsPathHelpers.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 5);
        using var border = new Pen(_accent ? AppColors.NoticeBarBorder : AppColors.Border, 1f);
        g.DrawPath(border, path);
    }
}
