/*
 * Registers a window handle as an OLE drop target. The first DragDrop call initializes OLE, then
 * the window gains the extended style that accepts dropped files, and RegisterDragDrop's HRESULT
 * is returned to the caller. Clean undoes the initialization once, and resetting the static flag
 * lets a later DragDrop initialize OLE again.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace SoundManager.WinUI;

public static class WindowsDragDropHelper
{
    [DllImport("ole32.dll")]
    static extern int RegisterDragDrop(IntPtr hwnd, IDropTarget dropTarget);
    [DllImport("ole32.dll")]
    public static extern int RevokeDragDrop(IntPtr hwnd);
    [DllImport("ole32.dll")]
    static extern int OleInitialize(IntPtr pvReserved);
    [DllImport("ole32.dll")]
    static extern void OleUninitialize();

    const int GWL_EXSTYLE = -20;
    const int WS_EX_ACCEPTFILES = 0x00000010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int SetWindowLong(IntPtr hwnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern int GetWindowLongPtr(IntPtr hWnd, int nIndex);

    /// <summary>
    /// Process-wide flag recording whether this helper has called OleInitialize, so repeated
    /// registrations initialize OLE only once.
    /// </summary>
    static bool isOleInitialized = false;
    public static int DragDrop(IntPtr hwnd, IDropTarget dropTarget)
    {
        if (!isOleInitialized)
        {
            OleInitialize(IntPtr.Zero);
            isOleInitialized = true;
        }

        // 添加 WS_EX_ACCEPTFILES 扩展样式
        int exStyle = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_ACCEPTFILES);

        // 然后注册 OLE 拖放
        return RegisterDragDrop(hwnd, dropTarget);
    }
    public static void Clean()
    {
        if (!isOleInitialized)
            return;
        OleUninitialize();
        isOleInitialized = false;
    }
}
