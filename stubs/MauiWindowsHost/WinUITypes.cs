// Stand-in for the Windows App SDK / WinUI / WebView2 types that SoundManager's Windows code calls
// (no Windows here): plain types holding the values set on them. A window's handle is a number of
// this host's own, not a Win32 HWND.
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Graphics;
using Color = Windows.UI.Color;

namespace Windows.UI
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}

namespace Windows.Graphics
{
    public readonly record struct RectInt32(int X, int Y, int Width, int Height);
}

namespace Microsoft.UI
{
    public static class Colors
    {
        public static Color Black => Color.FromArgb(255, 0, 0, 0);
        public static Color White => Color.FromArgb(255, 255, 255, 255);
        public static Color LightGray => Color.FromArgb(255, 211, 211, 211);
        public static Color DarkGray => Color.FromArgb(255, 169, 169, 169);
    }

    public readonly record struct WindowId(ulong Value);

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(IntPtr hwnd) => new((ulong)hwnd);
    }
}

namespace WinRT.Interop
{
    public static class WindowNative
    {
        public static IntPtr GetWindowHandle(object target) =>
            (target as Microsoft.UI.Xaml.Window)?.Handle ?? throw new ArgumentException("Not a window of this host.", nameof(target));
    }
}

namespace Microsoft.UI.Xaml
{
    public enum ElementTheme
    {
        Default,
        Light,
        Dark,
    }

    public class UIElement
    {
    }

    public class FrameworkElement : UIElement
    {
        public ElementTheme RequestedTheme { get; set; }
    }

    public sealed class WindowEventArgs : EventArgs
    {
    }

    public class Window
    {
        private static long _lastHandle;

        public IntPtr Handle { get; } = (IntPtr)Interlocked.Increment(ref _lastHandle);

        public UIElement? Content { get; set; }

        public event EventHandler<WindowEventArgs>? Closed;

        /// <summary>
        /// Close only raises Closed. This stub's WindowEventArgs has no Handled flag, so handlers
        /// cannot cancel the close as they can in WinUI, and nothing is torn down.
        /// </summary>
        public void Close() => Closed?.Invoke(this, new WindowEventArgs());
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush
    {
    }

    public sealed class SolidColorBrush(Color color) : Brush
    {
        public Color Color { get; } = color;
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public class Control : Microsoft.UI.Xaml.FrameworkElement
    {
        public Microsoft.UI.Xaml.Media.Brush? Background { get; set; }
    }

    public class Panel : Microsoft.UI.Xaml.FrameworkElement
    {
        public Microsoft.UI.Xaml.Media.Brush? Background { get; set; }
    }

    public sealed class CoreWebView2InitializedEventArgs : EventArgs
    {
    }

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializedEventArgs>? CoreWebView2Initialized;

        /// <summary>
        /// Initialize creates the CoreWebView2 and raises CoreWebView2Initialized at once, on the
        /// calling thread. WinUI's WebView2 has no such method and does this asynchronously through
        /// EnsureCoreWebView2Async.
        /// </summary>
        public void Initialize()
        {
            CoreWebView2 = new CoreWebView2();
            CoreWebView2Initialized?.Invoke(this, new CoreWebView2InitializedEventArgs());
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsPinchZoomEnabled { get; set; } = true;
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }
}

namespace Microsoft.UI.Windowing
{
    public sealed class AppWindowTitleBar
    {
        public Color? ButtonHoverForegroundColor { get; set; }
        public Color? ButtonHoverBackgroundColor { get; set; }
    }

    public sealed class AppWindow
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<WindowId, AppWindow> Windows = new();

        private AppWindow(WindowId id) => Id = id;

        public WindowId Id { get; }

        public AppWindowTitleBar TitleBar { get; } = new();

        public bool IsVisible { get; private set; } = true;

        public static AppWindow GetFromWindowId(WindowId windowId) => Windows.GetOrAdd(windowId, id => new AppWindow(id));

        public void Show() => IsVisible = true;

        public void Hide() => IsVisible = false;
    }
}

namespace Microsoft.UI.Input
{
    public enum NonClientRegionKind
    {
        Passthrough,
    }

    public sealed class InputNonClientPointerSource
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<WindowId, InputNonClientPointerSource> Sources = new();

        public Dictionary<NonClientRegionKind, RectInt32[]> Regions { get; } = new();

        public static InputNonClientPointerSource GetForWindowId(WindowId windowId) => Sources.GetOrAdd(windowId, _ => new InputNonClientPointerSource());

        /// <summary>
        /// SetRegionRects only records the rectangles in Regions, whereas WinUI applies them to the
        /// window's pointer input.
        /// </summary>
        public void SetRegionRects(NonClientRegionKind region, RectInt32[] rects) => Regions[region] = rects;
    }
}
