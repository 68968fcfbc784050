/*
 * A check box drawn flat, with the dark theme's border and accent colours.
 */
namespace EasySyncFiles.UI;

public class DarkCheckBox : CheckBox
{
    public DarkCheckBox()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = DarkThemeHelper.BorderColor;
        FlatAppearance.CheckedBackColor = DarkThemeHelper.AccentColor;
        Cursor = Cursors.Hand;
    }
}
