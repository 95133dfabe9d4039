/*
 * Shared colours, font and rounded-shape geometry for the launcher window, plus owner-drawn
 * WinForms controls that use them. Each control paints its own background. The rounded ones first
 * clear to the parent's BackColor so the corners outside the shape blend in, then fill and outline
 * a path from Theme.Rounded. Text returns a new Font and Rounded a new GraphicsPath on every call;
 * the caller owns the result, and the controls here dispose their paths with using.
 */
using System.Drawing.Drawing2D;

namespace ZaltaRia;

internal static class Theme
{
    public static readonly Color Background = ColorTranslator.FromHtml("#07111b");
    public static readonly Color White = ColorTranslator.FromHtml("#eef4fa");
    public static readonly Color Muted = ColorTranslator.FromHtml("#8297ab");
    public static readonly Color BlueBright = ColorTranslator.FromHtml("#3fa9ff");
    public static readonly Color HeaderTop = ColorTranslator.FromHtml("#0d1f2e");
    public static readonly Color PanelEdge = ColorTranslator.FromHtml("#1d3a52");
    public static readonly Color PanelBottom = ColorTranslator.FromHtml("#0b1824");
    public static readonly Color Track = ColorTranslator.FromHtml("#132636");
    public static readonly Color Alert = ColorTranslator.FromHtml("#ff6b5e");
    public static readonly Color Good = ColorTranslator.FromHtml("#4fd18b");

    public static Font Text(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);

    public static GraphicsPath Rounded(Rectangle bounds, int radius)
    {
        var path = new GraphicsPath();
        // The diameter is twice the radius, capped by the shorter side and at least 1. Radius 10
        // on a 200×30 box gives 20; radius 20 gives 30, a full pill shape.
        var diameter = Math.Max(1, Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height)));
        // The corner arcs run clockwise from the top left; GDI+ joins them with straight edges,
        // and CloseFigure adds the left edge.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }
}

/// <summary>The header band: a vertical gradient from HeaderTop to Background over an edge line.</summary>
internal sealed class HeroPanel : Panel
{
    public HeroPanel() => DoubleBuffered = true;

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // The 90° angle runs the gradient from top to bottom; the edge line sits on the last pixel
        // row.
        using var brush = new LinearGradientBrush(ClientRectangle, Theme.HeaderTop, Theme.Background, 90f);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        using var edge = new Pen(Theme.PanelEdge);
        e.Graphics.DrawLine(edge, 0, Height - 1, Width, Height - 1);
    }
}

/// <summary>A rounded, framed panel; the corners outside the frame take the parent's colour.</summary>
internal sealed class FramePanel : Panel
{
    public int Radius { get; set; } = 10;

    public FramePanel()
    {
        DoubleBuffered = true;
        BackColor = Theme.PanelBottom;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Clearing to the parent's colour first makes the area outside the rounded corners match
        // the surroundings.
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The rectangle is one pixel smaller than the control so the outline's right and bottom
        // edges stay inside the drawable area.
        using var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Radius);
        using var fill = new SolidBrush(BackColor);
        using var edge = new Pen(Theme.PanelEdge);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(edge, path);
    }
}

/// <summary>A rounded bar whose filled share is Value percent.</summary>
internal sealed class PatchProgress : Control
{
    private int value;

    public PatchProgress() => DoubleBuffered = true;

    public int Value
    {
        get => value;
        set
        {
            // The value is clamped to 0–100, and every set triggers a repaint.
            this.value = Math.Clamp(value, 0, 100);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A radius of half the height makes both ends fully round.
        using var track = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), Height / 2);
        using var trackBrush = new SolidBrush(Theme.Track);
        e.Graphics.FillPath(trackBrush, track);
        // Integer arithmetic: a 201-wide bar at 50% fills 100 pixels, and 0% draws only the track.
        var filled = (Width - 1) * value / 100;
        if (filled <= 0)
        {
            return;
        }

        // The bar is never narrower than the height, so a small share still draws a round cap: 1%
        // of a 201×12 bar computes 2 pixels but draws 12.
        using var bar = Theme.Rounded(new Rectangle(0, 0, Math.Max(filled, Height), Height - 1), Height / 2);
        using var barBrush = new SolidBrush(Theme.BlueBright);
        e.Graphics.FillPath(barBrush, bar);
    }
}

/// <summary>A rounded footer button; Primary fills it with the accent colour.</summary>
internal sealed class ModernButton : Button
{
    public bool Primary { get; set; }

    public ModernButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        ForeColor = Theme.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Background);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = Theme.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 8);
        // A disabled button takes the Track fill even when Primary, and its text turns Muted.
        using var fill = new SolidBrush(!Enabled ? Theme.Track : Primary ? Theme.BlueBright : Theme.PanelBottom);
        using var edge = new Pen(Primary ? Theme.BlueBright : Theme.PanelEdge);
        e.Graphics.FillPath(fill, path);
        e.Graphics.DrawPath(edge, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? Theme.White : Theme.Muted,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
