/*
 * Holds the single warning line of the login screens: ShowWarning makes a message visible and
 * clears any support email, SetSupportEmail can then add one, and HideWarning hides both.
 */
using Microsoft.AspNetCore.Components;
using SoundManager.Model;

namespace SoundManager.Components.Pages.LoginComponents;

public partial class LoginWarning : ComponentBase
{
    /// <summary>
    /// Hidden rather than removed, so the warning keeps its space in the layout.
    /// </summary>
    private string VisibilityStyle { get; set; } = "visibility: hidden;";

    private string Message { get; set; } = LKeys.L("报错提示信息");

    private string SupportEmail { get; set; } = string.Empty;

    private bool HasSupportEmail => !string.IsNullOrWhiteSpace(SupportEmail);

    public void ShowWarning(string message)
    {
        Message = message;
        SupportEmail = string.Empty;
        VisibilityStyle = "visibility: visible;";
        StateHasChanged();
    }

    public void SetSupportEmail(string supportEmail)
    {
        SupportEmail = supportEmail ?? string.Empty;
        StateHasChanged();
    }

    public void HideWarning()
    {
        SupportEmail = string.Empty;
        VisibilityStyle = "visibility: hidden;";
        StateHasChanged();
    }
}
