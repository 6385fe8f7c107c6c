/*
 * Window that shows agreement text; it opens a common page at the "Agreements" route and keeps one
 * fixed size.
 */
using Microsoft.Maui.Controls;

namespace SoundManager.Windows;

public class AgreementWindow : CommonWindowBase<AgreementWindow>
{
    public override string DefaultNavigateTo => "Agreements";

    public override WindowType WindowType => WindowType.Agreement;

    public override void SetDefaultSize(int width, int height)
    {
        // Setting the maximum and minimum to the same width and height pins the window to that
        // size before the base call applies it.
        SetWindowMaximumSize(width, height);
        SetWindowMinimumSize(width, height);
        base.SetDefaultSize(width, height);
    }
}
