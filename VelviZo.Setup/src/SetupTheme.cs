using System.Drawing;
using System.Windows.Forms;

namespace VelviZo.Setup;

/// <summary>The setup's dark palette; the window also asks Windows for a dark frame.</summary>
static class SetupTheme
{
    internal static readonly Color Background = Color.FromArgb(18, 18, 24);
    internal static readonly Color Panel = Color.FromArgb(27, 27, 35);
    internal static readonly Color Surface = Color.FromArgb(40, 40, 52);
    internal static readonly Color Input = Color.FromArgb(33, 33, 43);
    internal static readonly Color Text = Color.FromArgb(242, 242, 247);
    internal static readonly Color Muted = Color.FromArgb(160, 160, 178);
    internal static readonly Color Highlight = Color.FromArgb(150, 130, 255);
    internal static readonly Color Accent = Color.FromArgb(104, 76, 255);
    internal static readonly Color Line = Color.FromArgb(60, 60, 76);
}

sealed class SetupButton : Button
{
    public SetupButton() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false; }
}

sealed class SetupCheckBox : CheckBox
{
    public SetupCheckBox() => FlatStyle = FlatStyle.Flat;
}

/// <summary>Continuous or marquee progress; the window scales values to 0–1000.</summary>
sealed class SetupProgress : ProgressBar
{
    public SetupProgress() => ForeColor = SetupTheme.Accent;
}

/// <summary>A panel drawn with a thin border in <see cref="BorderColor"/>.</summary>
sealed class SetupCard : Panel
{
    public Color BorderColor { get; set; } = SetupTheme.Line;
    public SetupCard() { BackColor = SetupTheme.Surface; DoubleBuffered = true; }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(BorderColor);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
