/*
 * Hooks native drag-and-drop into a MAUI window on Mac Catalyst and passes drop events to the
 * supplied callbacks. Enable starts a polling loop that waits for the window's native UIWindow and
 * root view. It then gives every view in that tree a UIDropInteraction that shares one DragView
 * delegate, and subscribes to the "FolderDropped", "FolderDragEnter" and "FolderDragExit"
 * notifications on the default center. A drop sends the paths carried in the notification to
 * onDragOver, while enter and exit call onDragEnterChanged with true or false. Every handler
 * returns early while the main window reports an export drag in progress. Disable removes the
 * three observers.
 */
using CoreGraphics;
using Foundation;
using SoundManager.Pages;
using SoundManager.Services;
using UIKit;

namespace SoundManager.Platforms.MacCatalyst;

public class MacFileDropController(
    Microsoft.Maui.Controls.Window mauiWindow,
    Action<List<string>> onDragOver,
    Action<bool>? onDragEnterChanged)
{
    private readonly Microsoft.Maui.Controls.Window? _mauiWindow = mauiWindow;
    private readonly Action<List<string>>? _onDragOver = onDragOver;
    /// <summary>
    /// These are the tokens returned by AddObserver, kept so Disable can remove them; null means
    /// not registered.
    /// </summary>
    private NSObject? _folderObserver;
    private NSObject? _folderEnterObserver;
    private NSObject? _folderExitObserver;
    private readonly Action<bool>? _onDragEnterChanged = onDragEnterChanged;
    /// <summary>
    /// The one delegate instance is shared by every drop interaction and stays referenced for as
    /// long as the controller lives.
    /// </summary>
    private DragView? _dropDelegate;

    /// <summary>
    /// The returned task is discarded, so Enable returns before the attachment happens.
    /// </summary>
    public void Enable()
    {
        WaitAndAttachAsync();
    }

    /// <summary>
    /// Each observer is removed and set to null, so calling Disable twice does no harm; the drop
    /// interactions already added to views stay in place.
    /// </summary>
    public void Disable()
    {
        if (_folderObserver != null)
        {
            NSNotificationCenter.DefaultCenter.RemoveObserver(_folderObserver);
            _folderObserver = null;
        }

        if (_folderEnterObserver != null)
        {
            NSNotificationCenter.DefaultCenter.RemoveObserver(_folderEnterObserver);
            _folderEnterObserver = null;
        }

        if (_folderExitObserver != null)
        {
            NSNotificationCenter.DefaultCenter.RemoveObserver(_folderExitObserver);
            _folderExitObserver = null;
        }
    }

    private async Task WaitAndAttachAsync()
    {
        // This polls every 100 ms until the MAUI handler has produced a UIWindow with a root view,
        // and it has no timeout.
        while (true)
        {
            if (_mauiWindow.Handler?.PlatformView is UIWindow uiWindow
                && uiWindow.RootViewController?.View is UIView rootView)
            {
                AttachToView(rootView);
                break;
            }

            await Task.Delay(100);
        }
    }

    private unsafe void AttachToView(UIView rootView)
    {
        // The delegate gets the root view's bounds as they are at attach time.
        _dropDelegate = new DragView(rootView.Bounds);
        // Only views present now get an interaction, so subviews added later are not covered.
        AddDropInteractionRecursive(rootView, _dropDelegate);

        _folderObserver = NSNotificationCenter.DefaultCenter.AddObserver("FolderDropped", notification =>
        {
            // While the app's own export drag is running, drop notifications are ignored entirely.
            if (WindowBase<MainWindow, MainPage>.Instance?.IsExportDragInProgress == true)
                return;

            if (notification.UserInfo != null)
            {
                // When both coordinates are present and the point lies inside the file tree,
                // DragOverFileTree is set; because it is OR-ed, a true value already set stays
                // true even if this drop is outside (true || false = true).
                var x = notification.UserInfo["DropX"] as NSNumber;
                var y = notification.UserInfo["DropY"] as NSNumber;
                if (x != null && y != null && WindowBase<MainWindow, MainPage>.Instance != null)
                {
                    var inside = WindowBase<MainWindow, MainPage>.Instance.IsPointInFileTree(x.DoubleValue, y.DoubleValue);
                    WindowBase<MainWindow, MainPage>.Instance.DragOverFileTree = WindowBase<MainWindow, MainPage>.Instance.DragOverFileTree || inside;
                }
            }

            // Each array entry is read as an NSString path, entries that come back null are
            // skipped, and the callback may receive an empty list.
            if (notification.Object is NSArray urlList)
            {
                var paths = new List<string>();
                for (nuint i = 0; i < urlList.Count; i++)
                {
                    var url = urlList.GetItem<NSString>(i);
                    if (url != null)
                        paths.Add(url.ToString());
                }

                _onDragOver?.Invoke(paths);
            }
        });

        // The enter and exit observers are registered only when a callback was given; otherwise
        // both fields stay null.
        if (_onDragEnterChanged != null)
        {
            _folderEnterObserver = NSNotificationCenter.DefaultCenter.AddObserver("FolderDragEnter", notification =>
            {
                if (WindowBase<MainWindow, MainPage>.Instance?.IsExportDragInProgress == true)
                    return;
                _onDragEnterChanged(true);
            });
            _folderExitObserver = NSNotificationCenter.DefaultCenter.AddObserver("FolderDragExit", notification =>
            {
                if (WindowBase<MainWindow, MainPage>.Instance?.IsExportDragInProgress == true)
                    return;
                _onDragEnterChanged(false);
            });
        }
    }

    /// <summary>
    /// This walks the tree depth-first, giving the root and each descendant its own
    /// UIDropInteraction, all sharing one delegate.
    /// </summary>
    private static void AddDropInteractionRecursive(UIView view, IUIDropInteractionDelegate del)
    {
        view.AddInteraction(new UIDropInteraction(del));
        foreach (var subview in view.Subviews)
            AddDropInteractionRecursive(subview, del);
    }
}
