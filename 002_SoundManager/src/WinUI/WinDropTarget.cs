/*
 * Accepts files dragged in from the Windows shell through OLE drag and drop and hands their paths
 * to a callback. Enable registers this object on the window's top-level handle and on its WinUI
 * content bridge child windows. Disable revokes those registrations and shuts down OLE. During a
 * drag, the enter, over and drop callbacks hit-test the cursor against the main window's file
 * tree, and a copy effect is offered only once the cursor has reached the tree; drags started by
 * the app's own export are refused. On drop, the CF_HDROP list is read into paths, the main window
 * is marked as having a pending drop, and the file callback runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Maui.Controls;
using WinRT.Interop;

namespace SoundManager.WinUI;

/// <summary>
/// Windows 拖入文件支持
/// 
/// Windows IDropTarget 文档
/// https://learn.microsoft.com/en-us/windows/win32/api/oleidl/nn-oleidl-idroptarget
/// Windows IDataObject 文档
/// https://learn.microsoft.com/en-us/windows/win32/api/objidl/nn-objidl-idataobject
/// Windows SetWindowLongPtrA 文档
/// https://learn.microsoft.com/en-us/windows/win32/api/winuser/nf-winuser-setwindowlongptra
/// 
/// </summary>

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public class WinDropTarget : IDropTarget
{
    private readonly Window window;
    /// <summary>
    /// Receives the dropped file paths; despite its name, it is invoked only from Drop.
    /// </summary>
    private readonly Action<List<string>> onDragOver;
    /// <summary>
    /// Receives true while a drag is over the window, and false when the drag leaves, is dropped,
    /// or is refused on drop.
    /// </summary>
    private readonly Action<bool>? onDragInOut;
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, [Out] char[]? lpszFile, uint cch);
    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);
    /// <summary>
    /// Holds only handles whose RegisterDragDrop returned 0 (S_OK), so Disable revokes just those.
    /// </summary>
    private readonly List<IntPtr> registeredHwnds = new List<IntPtr>();

    public WinDropTarget(Window window, Action<List<string>> onDragOver, Action<bool> onDragInOut)
    {
        this.window = window;
        this.onDragInOut = onDragInOut;
        this.onDragOver = onDragOver;
    }

    public void Enable()
    {
        IntPtr hwnd = WindowNative.GetWindowHandle(window.Handler.PlatformView);
        foreach (IntPtr targetHwnd in GetDropTargetHwnds(hwnd))
        {
            // A failed registration on one handle does not stop the others from being tried.
            if (WindowsDragDropHelper.DragDrop(targetHwnd, this) == 0)
            {
                registeredHwnds.Add(targetHwnd);
            }
        }
    }

    public void Disable()
    {
        foreach (IntPtr hwnd in registeredHwnds)
        {
            WindowsDragDropHelper.RevokeDragDrop(hwnd);
        }

        registeredHwnds.Clear();
        // Disable also uninitializes OLE, so a later Enable initializes it again through the
        // helper.
        WindowsDragDropHelper.Clean();
    }

    public void DragEnter(IntPtr pDataObj, uint grfKeyState, long pt, ref uint pdwEffect)
    {
        // An export drag started from this app gets no effect and returns before onDragInOut is
        // called.
        if (RejectIfExportDrag(ref pdwEffect))
            return;

        bool isInTree = UpdateDragState(pt, true);
        // Copy is the only effect ever offered; 0 tells the source that no drop is possible here.
        pdwEffect = isInTree ? (uint)DropEffect.Copy : 0;
    }

    public void DragOver(uint grfKeyState, long pt, ref uint pdwEffect)
    {
        if (RejectIfExportDrag(ref pdwEffect))
            return;

        bool isInTree = UpdateDragState(pt, true);
        pdwEffect = isInTree ? (uint)DropEffect.Copy : 0;
    }

    public void DragLeave()
    {
        // Clears the sticky file-tree flag so that the next drag starts from a fresh state.
        if (WindowBase<MainWindow, MainPage>.Instance is not null)
            WindowBase<MainWindow, MainPage>.Instance.DragOverFileTree = false;
        onDragInOut?.Invoke(false);
    }

    public void Drop(IntPtr pDataObj, uint grfKeyState, long pt, ref uint pdwEffect)
    {
        if (RejectIfExportDrag(ref pdwEffect))
        {
            onDragInOut?.Invoke(false);
            return;
        }

        // The hit test runs again on drop, so a drag that never reached the tree is refused.
        bool isInTree = UpdateDragState(pt, true);
        pdwEffect = isInTree ? (uint)DropEffect.Copy : 0;
        if (!isInTree)
        {
            onDragInOut?.Invoke(false);
            return;
        }

        // Wraps the raw COM pointer; if the object does not expose IDataObject, the drop is
        // abandoned and reported as leaving.
        IDataObject? dataObject = Marshal.GetObjectForIUnknown(pDataObj) as IDataObject;
        if (dataObject == null)
        {
            onDragInOut?.Invoke(false);
            return;
        }

        // Requests the shell's file-drop list as a global memory handle.
        FORMATETC fmtetc = new FORMATETC
        {
            cfFormat = (short)ClipboardFormat.CF_HDROP,
            dwAspect = DVASPECT.DVASPECT_CONTENT,
            tymed = TYMED.TYMED_HGLOBAL
        };

        // 0 is S_OK, meaning the source can supply that format; otherwise no paths are delivered,
        // but the state is still reset below.
        if (dataObject.QueryGetData(ref fmtetc) == 0)
        {
            dataObject.GetData(ref fmtetc, out STGMEDIUM medium);
            try
            {
                IntPtr hDrop = medium.unionmember;
                List<string> files = DragQueryFile(hDrop);

                // 从 Windows Shell 拿到文件路径后，标记为待消费
                WindowBase<MainWindow, MainPage>.Instance?.MarkPendingFileTreeDrop();
                onDragOver(files);
            }
            finally
            {
                // The medium is freed even if reading the paths or the callback throws.
                ReleaseStgMedium(ref medium);
            }
        }

        // Each drop that passes the checks above ends here, whether or not files were read: the
        // tree flag is cleared and leaving is reported.
        if (WindowBase<MainWindow, MainPage>.Instance is not null)
            WindowBase<MainWindow, MainPage>.Instance.DragOverFileTree = false;
        onDragInOut?.Invoke(false);
    }

    /// <summary>
    /// Sticky: once the cursor has hit the file tree, the flag stays true for the rest of the drag
    /// even if the cursor moves off. Only DragLeave, Drop or an export rejection clears it.
    /// Example: a current miss with the flag already set still returns true. isInWindow is passed
    /// unchanged to onDragInOut.
    /// </summary>
    private bool UpdateDragState(long pt, bool isInWindow)
    {
        var (x, y) = UnpackPoint(pt);
        var hit = WindowBase<MainWindow, MainPage>.Instance?.GetFileTreeHitTest(x, y);
        bool isInTreeNow = hit?.Hit == true;

        bool wasInTree = WindowBase<MainWindow, MainPage>.Instance?.DragOverFileTree == true;
        bool effectiveInTree = isInTreeNow || wasInTree;

        if (WindowBase<MainWindow, MainPage>.Instance is not null)
            WindowBase<MainWindow, MainPage>.Instance.DragOverFileTree = effectiveInTree;

        onDragInOut?.Invoke(isInWindow);
        return effectiveInTree;
    }

    private bool RejectIfExportDrag(ref uint pdwEffect)
    {
        if (WindowBase<MainWindow, MainPage>.Instance?.IsExportDragInProgress == true)
        {
            pdwEffect = 0;
            if (WindowBase<MainWindow, MainPage>.Instance is not null)
                WindowBase<MainWindow, MainPage>.Instance.DragOverFileTree = false;
            return true;
        }

        return false;
    }

    /// <summary>
    /// The POINTL arrives packed into 64 bits, with X in the low half and Y in the high half.
    /// Example: 0x000000C8_00000064 gives (100, 200). A half of 0xFFFFFFFF casts to -1, so negative
    /// coordinates keep their sign.
    /// </summary>
    private static (double X, double Y) UnpackPoint(long pt)
    {
        int x = (int)(pt & 0xFFFFFFFF);
        int y = (int)((pt >> 32) & 0xFFFFFFFF);
        return (x, y);
    }

    /// <summary>
    /// A zero handle yields an empty list; otherwise the root comes first, followed by each
    /// matching bridge child, with every handle listed once.
    /// </summary>
    private static IReadOnlyList<IntPtr> GetDropTargetHwnds(IntPtr rootHwnd)
    {
        List<IntPtr> result = [];
        if (rootHwnd == 0)
            return result;

        AddIfMissing(result, rootHwnd);

        // WinUI / MAUI 内容根通常挂在这里
        foreach (IntPtr childHwnd in FindDescendantWindows(rootHwnd, "Microsoft.UI.Content.DesktopChildSiteBridge"))
            AddIfMissing(result, childHwnd);

        return result;
    }

    private static IEnumerable<IntPtr> FindDescendantWindows(IntPtr rootHwnd, string className)
    {
        List<IntPtr> matches = [];
        CollectDescendantWindows(rootHwnd, className, matches);
        return matches;
    }

    private static void CollectDescendantWindows(IntPtr parentHwnd, string className, List<IntPtr> matches)
    {
        // Each child the enumeration reports is also searched recursively, and the callback
        // returns true so that enumeration continues through every child.
        EnumChildWindows(parentHwnd, (childHwnd, _) =>
        {
            // Class names are compared exactly, including case.
            if (string.Equals(GetClassNameSafe(childHwnd), className, StringComparison.Ordinal))
                matches.Add(childHwnd);

            CollectDescendantWindows(childHwnd, className, matches);
            return true;
        }, IntPtr.Zero);
    }

    private static void AddIfMissing(List<IntPtr> list, IntPtr hwnd)
    {
        if (hwnd == 0 || list.Contains(hwnd))
            return;

        list.Add(hwnd);
    }

    /// <summary>
    /// Returns an empty string for a zero handle or when GetClassName fails, so such windows simply
    /// never match.
    /// </summary>
    private static string GetClassNameSafe(IntPtr hwnd)
    {
        if (hwnd == 0)
            return "";

        const int maxLen = 256;
        StringBuilder sb = new StringBuilder(maxLen);
        if (GetClassName(hwnd, sb, sb.Capacity) <= 0)
            return "";

        return sb.ToString();
    }

    private List<string> DragQueryFile(IntPtr hDrop)
    {
        // Passing 0xFFFFFFFF as the index makes the call return the number of files instead of
        // copying a path.
        uint uNumFiles = DragQueryFile(hDrop, 0xFFFFFFFF, null, 0);
        List<string> fileList = new List<string>((int)uNumFiles);

        for (uint i = 0; i < uNumFiles; i++)
        {
            // With a null buffer, the call returns the path length without its terminating null,
            // so 1 is added; for example, a 10-character path gives a size of 11.
            uint size = DragQueryFile(hDrop, i, null, 0) + 1;
            char[] buffer = new char[size];
            DragQueryFile(hDrop, i, buffer, size);
            // TrimEnd removes the terminator that was copied into the buffer.
            fileList.Add(new string(buffer).TrimEnd('\0'));
        }
        return fileList;
    }
}
