// Stand-in for H.NotifyIcon.Maui (not served): TaskbarIcon is a plain MAUI view holding its icon,
// tooltip, click command and context menu (there is no tray here); Window.Show()/Hide() show and
// hide the window on this host.
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace H.NotifyIcon;

public class TaskbarIcon : View
{
    public ImageSource? IconSource { get; set; }

    public string? ToolTipText { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    public bool NoLeftClickDelay { get; set; }
}

public static class WindowExtensions
{
    public static void Show(this Window window) => AppWindowOf(window)?.Show();

    public static void Hide(this Window window) => AppWindowOf(window)?.Hide();

    private static AppWindow? AppWindowOf(Window window) =>
        window.Handler?.PlatformView is Microsoft.UI.Xaml.Window native
            ? AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(native)))
            : null;
}
