/*
 * A card of the main window: a panel on the card background with a thin border.
 */
namespace EasySyncFiles.UI;

public class DarkCardPanel : Panel
{
    public DarkCardPanel()
    {
        DoubleBuffered = true;
        BackColor = DarkThemeHelper.CardBg;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(DarkThemeHelper.BorderColor);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}
