/*
 * Holds the launcher's shared colour palette and two themed controls: a panel that paints a
 * top-to-bottom stone gradient inside an iron border, and a flat button whose back colour follows
 * its accent while its border stays gold.
 */
namespace OfflineDaoc.Launcher;

/// <summary>The launcher's colours: dark stone, gold and parchment.</summary>
internal static class DaocTheme
{
    public static readonly Color Void = Color.FromArgb(16, 14, 12);
    public static readonly Color PanelAlt = Color.FromArgb(38, 34, 30);
    public static readonly Color Text = Color.FromArgb(230, 220, 196);
    public static readonly Color GoldLight = Color.FromArgb(222, 190, 112);
    public static readonly Color Parchment = Color.FromArgb(205, 190, 160);
    public static readonly Color Muted = Color.FromArgb(140, 130, 112);
    public static readonly Color Success = Color.FromArgb(120, 190, 110);
    public static readonly Color Danger = Color.FromArgb(220, 95, 80);
    public static readonly Color Iron = Color.FromArgb(92, 92, 98);
}

/// <summary>The dark stone backdrop the windows dock their contents into.</summary>
internal sealed class StoneSurface : Panel
{
    public StoneSurface()
    {
        // Double buffering stops the full-surface gradient from flickering as the panel is resized
        // or repainted.
        DoubleBuffered = true;
        BackColor = DaocTheme.Void;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // At 90 degrees the gradient runs downward, from PanelAlt at the top edge to Void at the
        // bottom.
        using var brush = new System.Drawing.Drawing2D.LinearGradientBrush(ClientRectangle, DaocTheme.PanelAlt, DaocTheme.Void, 90f);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        using var edge = new Pen(DaocTheme.Iron);
        // The outline is one pixel wider than the rectangle given, so Width - 1 and Height - 1
        // keep the right and bottom edges visible.
        e.Graphics.DrawRectangle(edge, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>A flat button lit in its accent colour.</summary>
internal sealed class RuneButton : Button
{
    private Color _accent = DaocTheme.Iron;

    public RuneButton()
    {
        FlatStyle = FlatStyle.Flat;
        ForeColor = DaocTheme.Text;
        Font = new Font("Georgia", 9, FontStyle.Bold);
        // Going through the property applies the back colour and the gold border from the start.
        Accent = _accent;
    }

    public Color Accent
    {
        get => _accent;
        set
        {
            _accent = value;
            BackColor = value;
            FlatAppearance.BorderColor = DaocTheme.GoldLight;
        }
    }
}
