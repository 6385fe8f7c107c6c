/*
 * A login window that opens at the /Login route. Setting the same maximum and minimum size before
 * the base default size pins the window to exactly that size.
 */
using SoundManager.Windows;

namespace SoundManager;

public class LoginWindow : CommonWindowBase<LoginWindow>
{
    public override string DefaultNavigateTo => "/Login";

    public override WindowType WindowType => WindowType.Login;

    public override void SetDefaultSize(int width, int height)
    {
        SetWindowMaximumSize(width, height);
        SetWindowMinimumSize(width, height);
        base.SetDefaultSize(width, height);
    }
}
