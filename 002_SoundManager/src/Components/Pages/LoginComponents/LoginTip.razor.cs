/*
 * Displays a Tip text passed in by its parent and offers a way back to the Login window.
 */
using Microsoft.AspNetCore.Components;
using SoundManager.Windows;

namespace SoundManager.Components.Pages.LoginComponents;

public partial class LoginTip : BaseComponent
{
    [Parameter]
    public string Tip { get; set; }

    private void BackToLogin()
    {
        SetWindow(WindowType.Login);
    }
}
