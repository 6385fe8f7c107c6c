/*
 * Hooks every MAUI window created on WinUI so that its native content gets a dark, black startup
 * look and its title-bar hover colors match the current theme. It also keeps a static set of live
 * AppWindows, which SetTheme walks to recolor them all later. The mapping registered in the
 * constructor adds each window to that set and removes it again when the window closes.
 * SetInputNonClientPointerSource turns a MAUI element's on-screen area into a passthrough region
 * of the window's non-client area.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Input;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Media;
using static System.Net.WebRequestMethods;

namespace SoundManager.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Shared by all windows; only the constructor's mapping adds and removes entries, and SetTheme
    /// reads them.
    /// </summary>
    public static HashSet<AppWindow> windows = new HashSet<AppWindow>();
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        this.InitializeComponent(); 
        // Appended to the window handler's mapper, so it runs for each window when its IWindow
        // property is mapped, after the native window exists.
        WindowHandler.Mapper.AppendToMapping("IWindow", (handler, view) =>
        {
            var nativeWindow = (Microsoft.UI.Xaml.Window)handler.PlatformView;
            ApplyDarkStartupBackground(nativeWindow);
            var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(nativeWindow));
            AppWindow? appWindow = AppWindow.GetFromWindowId(windowId);
            // A HashSet keeps one entry per AppWindow even if the mapping runs again for the same
            // window.
            windows.Add(appWindow);
            SetWindowTheme(appWindow, ThemeSystem.ThemeType == ThemeType.Light);
            // Dropping the window on Closed keeps SetTheme from recoloring windows that no longer
            // exist.
            nativeWindow.Closed += (sender, e) =>
            {
                windows.Remove(appWindow);
            };
        });
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
    public static void SetInputNonClientPointerSource(Microsoft.Maui.Controls.Window window, Microsoft.Maui.Controls.VisualElement vs)
    {
        // Bounds are relative to the parent and in device-independent units, while the region is
        // in window pixels: the parents' offsets are added and the display's scale applied.
        var vsRect = vs.Bounds;
        // Bounds are relative to the parent, so offsets are summed up the chain; the walk stops at
        // the first parent that is not a VisualElement, such as the Window.
        for (var parent = vs.Parent as Microsoft.Maui.Controls.VisualElement; parent != null; parent = parent.Parent as Microsoft.Maui.Controls.VisualElement)
        {
            vsRect = vsRect.Offset(parent.X, parent.Y);
        }
        // Example: an element at X=10 inside a parent at X=20, with density 1.5, gives a pixel X
        // of (10+20)*1.5 = 45.
        var density = DeviceDisplay.MainDisplayInfo.Density;
        // The int casts truncate toward zero, so fractional pixels are dropped.
        RectInt32[] rects = new[] { new RectInt32((int)(vsRect.X * density), (int)(vsRect.Y * density), (int)(vsRect.Width * density), (int)(vsRect.Height * density)) };

        var currentWindow = ((window.Handler.PlatformView) as Microsoft.UI.Xaml.Window);
        IntPtr hWnd = WindowNative.GetWindowHandle(currentWindow);
        WindowId myWndId = Win32Interop.GetWindowIdFromWindow(hWnd);
        AppWindow appWindow = AppWindow.GetFromWindowId(myWndId);
        // Pointer input over a Passthrough region reaches the element instead of acting as title
        // bar. Each call replaces the window's passthrough rectangles with this single one.
        InputNonClientPointerSource.GetForWindowId(appWindow.Id).SetRegionRects(
            NonClientRegionKind.Passthrough,
            rects);
    }

    /// <summary>
    /// Applies one theme to every window tracked in the set.
    /// </summary>
    public static void SetTheme(ThemeType themeType)
    {
        bool light = themeType == ThemeType.Light;
        foreach (AppWindow window in windows)
        {
            SetWindowTheme(window, light);
        }
    }
    /// <summary>
    /// Only the caption buttons' hover colors change: black on light gray for the light theme,
    /// white on dark gray otherwise.
    /// </summary>
    public static void SetWindowTheme(AppWindow window, bool light)
    {
        window.TitleBar.ButtonHoverForegroundColor = light ? Colors.Black : Colors.White;
        window.TitleBar.ButtonHoverBackgroundColor = light ? Colors.LightGray : Colors.DarkGray;
    }

    /// <summary>
    /// Works on whatever Content the window has at mapping time; if Content is null, or is neither
    /// a Panel nor a Control, no background is set.
    /// </summary>
    private static void ApplyDarkStartupBackground(Microsoft.UI.Xaml.Window nativeWindow)
    {
        var blackBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Black);

        void Apply()
        {
            if (nativeWindow.Content is FrameworkElement element)
            {
                element.RequestedTheme = Microsoft.UI.Xaml.ElementTheme.Dark;
            }

            if (nativeWindow.Content is Microsoft.UI.Xaml.Controls.Panel panel)
            {
                panel.Background = blackBrush;
            }
            else if (nativeWindow.Content is Microsoft.UI.Xaml.Controls.Control control)
            {
                control.Background = blackBrush;
            }
        }

        Apply();
    }
}
