/*
 * Hosts a Blazor web view in a page without the main menu. Init must be called after construction
 * to build the controls, attach the web view behavior and set the start path. A title-bar
 * controller is created on each appearance and released on each disappearance.
 */
using Microsoft.AspNetCore.Components.WebView;
using MauiBlazorToolkit.Behaviors;
using SoundManager.WinUI;

namespace SoundManager;

/// <summary>
/// A Blazor Page with no main menu
/// </summary>
public partial class CommonPage : ContentPage
{
    private WindowsHeadrController? windowsHeadrController;
    public CommonPage()
    {
    }
    /// <summary>
    /// The constructor builds nothing, so blazorWebView and WindowTitleBar exist only after this
    /// runs.
    /// </summary>
    public void Init(Window window, String defaultNavigateTo)
    {
        InitializeComponent();
        ConfigureWebViewBrowserBehavior();
        WindowTitleBar.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;
        blazorWebView.StartPath = defaultNavigateTo;
    }
    private void ConfigureWebViewBrowserBehavior()
    {
        blazorWebView.BlazorWebViewInitialized += (_, args) =>
        {
            WindowsWebViewBehavior.Apply(args.WebView);
        };
    }

    protected override void OnAppearing()
    {
        // The cast throws if the resource is missing or is not a Color.
        windowsHeadrController = new WindowsHeadrController(Window, WindowTopButton, (Color)Application.Current!.Resources["WindowTitleBackgroundColor"]);
        windowsHeadrController.Init();
    }
    protected override void OnDisappearing()
    {
        windowsHeadrController?.UnInit();
        // Clearing the field keeps a released controller from being released twice.
        windowsHeadrController = null;
    }
}
