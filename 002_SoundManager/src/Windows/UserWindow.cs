/*
 * Window that shows the user page; it opens a common page at the "User" route and keeps a fixed
 * size that the caller passes in.
 */
using Microsoft.Maui.Controls;
using MauiBlazorToolkit.Extensions;

namespace SoundManager.Windows;

public class UserWindow : CommonWindowBase<UserWindow>
{
    public override string DefaultNavigateTo => "User";

    public override WindowType WindowType => WindowType.User;

    public override void SetDefaultSize(int width, int height)
    {
        // The maximum and minimum bounds are equal, so the window keeps the requested width and
        // height.
        SetWindowMaximumSize(width, height);
        SetWindowMinimumSize(width, height);
        base.SetDefaultSize(width, height);
    }
}
