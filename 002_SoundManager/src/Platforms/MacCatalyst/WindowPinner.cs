/*
 * Toggles the Mac Catalyst host NSWindow between the normal and floating window levels, so the app
 * can be pinned above other windows. The level is reached through raw objc_msgSend calls:
 * NSApplication's shared instance, then its delegate, then hostWindowForUIWindow: with the
 * UIWindow's handle, then level and setLevel:. ToggleMainWindowAlwaysOnTop finds the first MAUI
 * window's UIWindow and passes it to ToggleAlwaysOnTop. ToggleAlwaysOnTop swallows its own errors
 * silently, while the outer method logs its exceptions.
 */
using System.Runtime.InteropServices;
using Foundation;
using UIKit;
using static SoundManager.Extensions.StringExt;

namespace SoundManager.Platforms.MacCatalyst;

public static class WindowPinner
{
    /// <summary>
    /// These are raw NSWindowLevel values: 0 is normal and 3 is floating.
    /// </summary>
    private const long NSWindowLevelNormal   = 0;
    private const long NSWindowLevelFloating = 3;

    #region 动态库导出

    /// <summary>
    /// Each binding of the single objc_msgSend entry matches the argument and return types of the
    /// selector it is used with.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// The level selector returns an NSInteger, which is read here as a 64-bit long.
    /// </summary>
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern long objc_msgSend_GetLevel(nint receiver, nint selector);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern void objc_msgSend_SetLevel(nint receiver, nint selector, long arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint objc_msgSend_IntPtr(nint receiver, nint selector, nint arg);

    #endregion

    public static void ToggleAlwaysOnTop(UIWindow uiWindow)
    {
        try
        {
            // A null window returns silently without touching any native objects.
            if (uiWindow == null) return;

            // 1. 获取 NSApplication
            var sharedApplicationSelector = ObjCRuntime.Selector.GetHandle("sharedApplication");
            var nsAppPtr = objc_msgSend(ObjCRuntime.Class.GetHandle("NSApplication"),
                                         sharedApplicationSelector);

            // 2. 获取 AppDelegate（MAUI 的 MauiUIApplicationDelegate）
            var delegateSelector = ObjCRuntime.Selector.GetHandle("delegate");
            var appDelegatePtr   = objc_msgSend(nsAppPtr, delegateSelector);

            // 3. 调用 hostWindowForUIWindow:
            var hostWindowSelector = ObjCRuntime.Selector.GetHandle("hostWindowForUIWindow:");
            var hostWindowPtr = objc_msgSend_IntPtr(
                appDelegatePtr,
                hostWindowSelector,
                uiWindow.Handle);

            // Without a host window, nothing changes.
            if (hostWindowPtr == IntPtr.Zero) return;

            // 4. 读取当前窗口级别并切换
            const long NSWindowLevelNormal   = 0;
            const long NSWindowLevelFloating = 3;

            var levelSelector = ObjCRuntime.Selector.GetHandle("level");
            var level = objc_msgSend_GetLevel(hostWindowPtr, levelSelector);

            var setLevelSelector = ObjCRuntime.Selector.GetHandle("setLevel:");
            // Only a level of exactly 0 becomes 3; any other level becomes 0, so 3 gives 0 and 5
            // also gives 0.
            var newLevel = level == NSWindowLevelNormal
                ? NSWindowLevelFloating
                : NSWindowLevelNormal;

            // The new level is passed as a long, matching setLevel:'s NSInteger parameter.
            objc_msgSend_SetLevel(hostWindowPtr, setLevelSelector, newLevel);
        }
        catch (Exception)
        {
        }
    }

    public static void ToggleMainWindowAlwaysOnTop()
    {
        try
        {
            // 获取当前 MAUI Window
            if (Microsoft.Maui.Controls.Application.Current?.Windows
                    ?.FirstOrDefault() is not { } window)
                return;

            // If the handler or its PlatformView is not yet a UIWindow, the call does nothing.
            var uiWindow = window.Handler?.PlatformView as UIKit.UIWindow;
            if (uiWindow != null)
                ToggleAlwaysOnTop(uiWindow);
        }
        catch (Exception ex)
        {
            // Failures here are logged through the Log extension and not rethrown.
            ex.Log();
        }
    }
}
