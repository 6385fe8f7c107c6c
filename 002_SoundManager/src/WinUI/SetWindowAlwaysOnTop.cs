/*
 * Switches a MAUI window between topmost and normal z-order on Windows. It takes the window's
 * native handle and passes it to SetWindowPos with TOPMOST or NOTOPMOST as the insert-after
 * handle. The NOMOVE and NOSIZE flags make SetWindowPos ignore the zero position and size
 * arguments, so only the z-order changes.
 */
using Microsoft.UI.Xaml;
using System;
using System.Runtime.InteropServices;
using WinRT.Interop;

namespace SoundManager.WinUI;
public static class SetWindowAlwaysOnTop
{
    static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
    static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
    const uint SWP_NOMOVE = 0x0002;
    const uint SWP_NOSIZE = 0x0001;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    public static void Set(Microsoft.Maui.Controls.Window window, bool value)
    {
        IntPtr hWnd = WindowNative.GetWindowHandle((window.Handler.PlatformView as Microsoft.UI.Xaml.Window));
        IntPtr insertAfter = value ? HWND_TOPMOST : HWND_NOTOPMOST;
        SetWindowPos(hWnd, insertAfter, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE);
    }
}
