/*
 * Calls the Objective-C runtime's objc_msgSend directly to read a UIWindow's "window" property and
 * to send "setLevel:" to a window handle. Two typed P/Invoke signatures bind the same entry point.
 */
using ObjCRuntime;
using System.Runtime.InteropServices;

public static class NativeMethods
{
    private const string AppKitLibrary = "/System/Library/Frameworks/AppKit.framework/AppKit";

    /// <summary>
    /// Both imports bind one entry point with different signatures, and the one used must match the
    /// selector's arguments and return type.
    /// </summary>
    [DllImport(AppKitLibrary, EntryPoint = "objc_msgSend")]
    private static extern nint IntPtr_objc_msgSend(nint receiver, nint selector);

    [DllImport(AppKitLibrary, EntryPoint = "objc_msgSend")]
    private static extern void void_objc_msgSend_nint(nint receiver, nint selector, nint level);

    public static void SetWindowLevel(nint windowHandle, nint level)
    {
        var selector = Selector.GetHandle("setLevel:");
        void_objc_msgSend_nint(windowHandle, selector, level);
    }

    /// <summary>
    /// Sends "window" to the given handle and returns the resulting pointer unchanged.
    /// </summary>
    public static nint GetNSWindowFromUIWindow(nint uiWindowHandle)
    {
        nint windowSelector = Selector.GetHandle("window");
        return IntPtr_objc_msgSend(uiWindowHandle, windowSelector);
    }
}
