/*
 * Wraps a platform drop target for a window. Init keeps the drag-over callback, then creates and
 * enables a WinDropTarget with both callbacks. Destroy disables the target and drops it.
 */
using SoundManager.WinUI;

namespace SoundManager;

public class FileDropListener
{
    private Action<List<string>>? onDragOver;

    // WinUI3 implement
    private WinDropTarget? dropTarget;

    public void Init(Window window, Action<List<string>> onDragOver, Action<bool> onDragInOut)
    {
        this.onDragOver = onDragOver;

        // WinUI3 implement
        dropTarget = new WinDropTarget(window, this.onDragOver, onDragInOut);
        dropTarget.Enable();
    }

    public void Destroy()
    {
        // WinUI3 implement
        dropTarget?.Disable();
        dropTarget = null;
    }
}
