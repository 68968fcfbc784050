/*
 * A flat progress bar for the dark theme: the filled part is a horizontal gradient from
 * FillStartColor to FillEndColor over a dark track.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EasySyncFiles.UI;

public class ModernProgressBar : Control
{
    private double _value;

    public ModernProgressBar()
    {
        DoubleBuffered = true;
        BackColor = DarkThemeHelper.InputBg;
    }

    public Color FillStartColor { get; set; } = DarkThemeHelper.AccentColor;
    public Color FillEndColor { get; set; } = DarkThemeHelper.AccentHover;

    /// <summary>Progress in percent; values outside 0 to 100 are clamped.</summary>
    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0, 100);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        int fillWidth = (int)(Width * _value / 100.0);
        if (fillWidth <= 0 || Height <= 0) return;

        var fill = new Rectangle(0, 0, fillWidth, Height);
        using var brush = new LinearGradientBrush(new Rectangle(0, 0, Math.Max(Width, 1), Height), FillStartColor, FillEndColor, LinearGradientMode.Horizontal);
        e.Graphics.FillRectangle(brush, fill);
    }
}
