/*
 * A radio button drawn flat, with the dark theme's border and accent colours.
 */
namespace EasySyncFiles.UI;

public class DarkRadioButton : RadioButton
{
    public DarkRadioButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = DarkThemeHelper.BorderColor;
        FlatAppearance.CheckedBackColor = DarkThemeHelper.AccentColor;
        Cursor = Cursors.Hand;
    }
}
