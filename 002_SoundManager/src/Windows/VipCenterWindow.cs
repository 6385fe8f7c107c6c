/*
 * Window for the VIP center page. It is always sized from its own 1280 by 760 constants and builds
 * its page from the Email and Token properties. Closing it starts a refresh of user info.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace SoundManager.Windows;

public class VipCenterWindow : WindowBase<VipCenterWindow, VipCenterPage>
{
    private const int DefaultWidth = 1280;
    private const int DefaultHeight = 760;

    public string? Email { get; set; }
    public string? Token { get; set; }

    public override WindowType WindowType => WindowType.VipCenter;

    /// <summary>
    /// VipCenterWindow ignores CommonPage
    /// </summary>
    public override string DefaultNavigateTo => string.Empty;

    public override void SetDefaultSize(int width, int height)
    {
        // The caller's width and height are ignored. Only a minimum is set, so the window can grow
        // beyond 1280 by 760 but cannot shrink below it.
        SetWindowMinimumSize(DefaultWidth, DefaultHeight);
        base.SetDefaultSize(DefaultWidth, DefaultHeight);
    }

    protected override void InitPage()
    {
        // Does not call base.InitPage. Email and Token must be set before this runs; a null value
        // reaches the page as an empty string.
        page = new VipCenterPage();
        page.Init(Email ?? string.Empty, Token ?? string.Empty);
        window.Page = page;
    }

    protected override void OnWindowDestroy(object? sender, EventArgs e)
    {
        // Not awaited, so base teardown goes ahead while the refresh runs. Its exceptions are
        // caught and logged inside the method.
        RefreshVipStateAfterCloseAsync();
        base.OnWindowDestroy(sender, e);
    }

    private static async Task RefreshVipStateAfterCloseAsync()
    {
        try
        {
            await UserSystem.RefreshUserInfoAsync(true);
        }
        catch (Exception ex)
        {
            Log.Info($"Refresh vip state after close failed: {ex.Message}");
        }
    }
}
