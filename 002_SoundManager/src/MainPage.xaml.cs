/*
 * Hosts a Blazor web view and a system tray icon whose left click and context menu show, hide or
 * quit the app window. Init must be called after construction: it loads the XAML, hooks web view
 * setup, creates the tray icon once and sets the start path. A title-bar controller is created on
 * each appearance and released on disappearance. Window visibility is tracked in a flag starting
 * at true, so it only stays correct when the window is toggled through ShowHideWindow.
 */
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using H.NotifyIcon.Core;
using Karambolo.Extensions.Logging.File;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.JSInterop;
using Microsoft.Maui.Dispatching;
using Microsoft.Win32;
using SoundManager.Components;
using SoundManager.WinUI;

namespace SoundManager;

public partial class MainPage : ContentPage
{

    /// <summary>
    /// Invoked from OnHandlerChanged each time the platform handler changes; when null, nothing
    /// happens.
    /// </summary>
    public Action? onHandlerChanged;
    protected override void OnHandlerChanged()
    {
        onHandlerChanged?.Invoke();
    }

    private bool IsWindowVisible { get; set; } = true;

    public MainPage()
    {
        // Binding to the page itself lets XAML reach the generated commands.
        BindingContext = this;
    }

    private TaskbarIcon? _trayIcon = null;

    WindowsHeadrController? windowsHeadrController;
    public void Init(Window window, string defaultNavigateTo)
    {
        // XAML loads here rather than in the constructor, so named elements like blazorWebView
        // stay null until Init runs.
        InitializeComponent();

        ConfigureWebViewBrowserBehavior();

        InitializeTrayIcon();

        WindowTitleBar.IsVisible = DeviceInfo.Platform == DevicePlatform.WinUI;
        RootGrid.Margin = new Thickness(0, -32, 0, 0);

        blazorWebView.StartPath = defaultNavigateTo;

        WindowTopButton.Clicked += WindowTopButton_Clicked;
    }

    [RelayCommand]
    public void ShowHideWindow()
    {
        // Acts only on the first window; with no current application the flag is left unchanged.
        var window = Application.Current?.Windows[0];
        if (window != null)
        {
            if (IsWindowVisible)
            {
                window.Hide();
            }
            else
            {
                window.Show();
            }
            IsWindowVisible = !IsWindowVisible;
        }
    }

    [RelayCommand]
    public void ExitApplication()
    {
        Application.Current?.Quit();
    }

    private void OnCutMenuFlyoutItemClicked(object? sender = null, EventArgs? e = null)
    {
    }
    private void InitializeTrayIcon()
    {
        // Repeated Init calls reuse the existing icon instead of adding a second one.
        if (_trayIcon != null)
        {
            return;
        }

        _trayIcon = new TaskbarIcon
        {
            IconSource = "appicon.ico",
            NoLeftClickDelay = true,
            LeftClickCommand = ShowHideWindowCommand,
            ToolTipText = "SoundManage",
            HeightRequest = 0
        };

        FlyoutBase.SetContextFlyout(_trayIcon, new MenuFlyout
        {
            new MenuFlyoutItem
            {
                Text = "Show/Hide",
                Command = ShowHideWindowCommand
            },
            new MenuFlyoutSeparator(),
            new MenuFlyoutItem
            {
                Text = "Exit",
                Command = ExitApplicationCommand
            }
        });

        TrayHost.Children.Add(_trayIcon);
    }

    protected override void OnAppearing()
    {
        // Rebuilt on every appearance; the cast throws if the resource is missing or not a Color.
        windowsHeadrController =
            new WindowsHeadrController(Window, WindowTopButton, (Color)Application.Current!.Resources["MainWindowTitleBackgroundColor"]);
        windowsHeadrController.Init();
    }

    protected override void OnDisappearing()
    {
        windowsHeadrController?.UnInit();
        // Cleared so the next OnAppearing starts with a fresh controller.
        windowsHeadrController = null;
    }


    private void ConfigureWebViewBrowserBehavior()
    {
        blazorWebView.BlazorWebViewInitialized += (_, args) =>
        {
            WindowsWebViewBehavior.Apply(args.WebView);
        };
    }

    private void WindowTopButton_Clicked(object? sender, EventArgs e)
    {
    }
}
