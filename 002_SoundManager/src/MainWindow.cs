using SoundManager.Components.Pages;
using SoundManager.Components.Pages.MainComponents;
using SoundManager.Systems;
using SoundManager.Windows;

namespace SoundManager;

/// <summary>
/// The main window: the sound library page (MainPage) showing the Main component.
/// </summary>
public class MainWindow : WindowBase<MainWindow, MainPage>
{
    public override string DefaultNavigateTo => "/Main";

    public override WindowType WindowType => WindowType.MainWindow;

    /// <summary>The Main page component shown in this window, once it has rendered.</summary>
    public Main? CurrentMain { get; set; }

    /// <summary>The folder tree shown in this window, once it has rendered.</summary>
    public MainDirectory? CurrentMainDirectory { get; set; }

    /// <summary>True while the pointer (or a drag) is over the folder tree.</summary>
    public bool DragOverFileTree { get; set; }

    public bool IsExportDragInProgress { get; private set; }

    public void SetExportDragInProgress(bool inProgress) => IsExportDragInProgress = inProgress;

    private FileDropListener? fileDropListener;
    private bool pendingFileTreeDrop;
    private Rect fileTreeBounds;
    private double jsDevicePixelRatio = 1;

    protected override void InitPage()
    {
        base.InitPage();
        page.Init(window, DefaultNavigateTo);
    }

    /// <summary>Listens for folders dropped on the window once it exists.</summary>
    protected override void OnWindowCreated(object sender, EventArgs e)
    {
        base.OnWindowCreated(sender, e);
        try
        {
            fileDropListener = new FileDropListener();
            fileDropListener.Init(window, OnFilesDropped, isIn => CurrentMainDirectory?.OnDragInOut?.Invoke(isIn));
        }
        catch (Exception ex)
        {
            // The drop target is the OS's; where it cannot be registered the window goes on without it.
            Log.Info($"File drop listener failed to start: {ex.Message}");
            fileDropListener = null;
        }
    }

    protected override void OnWindowDestroy(object sender, EventArgs e)
    {
        try
        {
            fileDropListener?.Destroy();
        }
        catch (Exception ex)
        {
            Log.Info($"File drop listener failed to stop: {ex.Message}");
        }
        fileDropListener = null;
        base.OnWindowDestroy(sender, e);
    }

    /// <summary>The next dropped files were dropped on the folder tree.</summary>
    public void MarkPendingFileTreeDrop() => pendingFileTreeDrop = true;

    /// <summary>Folders dropped on the folder tree are imported as libraries, one after another.</summary>
    private void OnFilesDropped(List<string> files)
    {
        if (!pendingFileTreeDrop)
            return;
        pendingFileTreeDrop = false;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            foreach (var folder in files.Where(Directory.Exists))
                await CheckExistsAddLibrary(folder);
        });
    }

    /// <summary>The folder tree's box in the page (CSS pixels) and the page's device pixel ratio.</summary>
    public void SetFileTreeBounds(Rect bounds, double devicePixelRatio)
    {
        fileTreeBounds = bounds;
        jsDevicePixelRatio = devicePixelRatio > 0 ? devicePixelRatio : 1;
    }

    /// <summary>
    /// Whether a screen point (physical pixels) lies on the folder tree. The point is made
    /// relative to the window, then tried as page pixels unscaled, scaled by the page's device
    /// pixel ratio and scaled by the display density, since which one the OS reports varies.
    /// </summary>
    public FileTreeHitTestResult GetFileTreeHitTest(double x, double y)
    {
        double nativeScale = DeviceDisplay.Current.MainDisplayInfo.Density is > 0 and var density ? density : 1;
        double clientX = x - WindowX * nativeScale;
        double clientY = y - WindowY * nativeScale;
        var result = new FileTreeHitTestResult
        {
            ScreenX = x,
            ScreenY = y,
            ClientX = clientX,
            ClientY = clientY,
            JsDpr = jsDevicePixelRatio,
            NativeDpiScale = nativeScale,
            NoScaleX = clientX,
            NoScaleY = clientY,
            JsDprX = clientX / jsDevicePixelRatio,
            JsDprY = clientY / jsDevicePixelRatio,
            NativeDpiX = clientX / nativeScale,
            NativeDpiY = clientY / nativeScale,
        };
        result.NoScaleHit = fileTreeBounds.Contains(result.NoScaleX, result.NoScaleY);
        result.JsDprHit = fileTreeBounds.Contains(result.JsDprX, result.JsDprY);
        result.NativeDpiHit = fileTreeBounds.Contains(result.NativeDpiX, result.NativeDpiY);
        return result;
    }

    public bool IsPointInFileTree(double x, double y) => GetFileTreeHitTest(x, y).Hit;

    private static AppStateService? AppState => IPlatformApplication.Current?.Services.GetService<AppStateService>();

    /// <summary>Opens with the size stored for the main window, else the default one.</summary>
    public override void SetDefaultSize(int width, int height)
    {
        var (storedWidth, storedHeight) = UserSystem.GetMainWindowProperty();
        base.SetDefaultSize(storedWidth > 0 ? (int)storedWidth : width, storedHeight > 0 ? (int)storedHeight : height);
    }

    /// <summary>Stores the size whenever it changes, so the next start opens with it.</summary>
    protected override void Window_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Window.Width) or nameof(Window.Height) && window.Width > 0 && window.Height > 0)
        {
            AppState?.SetMainWindowProperty(window.Width, window.Height);
        }
    }

    /// <summary>
    /// Imports the folder as a library. When a library with that root already exists, the page's
    /// toast first asks whether to replace it.
    /// </summary>
    public async Task CheckExistsAddLibrary(string path)
    {
        var main = CurrentMain;
        if (main is null || string.IsNullOrWhiteSpace(path))
            return;

        var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var existing = SoundLibrarySystem.GetSoundLibrarys().FirstOrDefault(library =>
            library.RootFolder != null && string.Equals(library.RootFolder.GetFullPath(), fullPath, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            await AddLibraryAsync(main, fullPath);
            return;
        }

        await main.ShowReplaceLibraryConfirmToastAsync(async () =>
        {
            await SoundLibrarySystem.DeleteSoundLibraryAsync(existing.Id, existing.RootFolderId ?? 0);
            await AddLibraryAsync(main, fullPath);
        });
    }

    private async Task AddLibraryAsync(Main main, string path)
    {
        using var lease = SoundLibrarySystem.TryBeginLibraryMutation();
        if (lease is null)
            return;

        var progress = new Progress<ImportProgressInfo>(info => _ = main.UpdateImportProgressToastAsync(info));
        try
        {
            var result = await SoundLibrarySystem.AddSoundLibrary(path, progress);
            if (!result.succeed)
                Log.Info($"Import failed. Path={path}; Error={result.errorMessage}");
        }
        finally
        {
            await main.HideImportProgressToastAsync();
        }

        if (CurrentMainDirectory?.RefreshAction is { } refresh)
            await refresh();
    }

    /// <summary>
    /// Ends the session and goes back to sign-in: the login window opens, then this one closes.
    /// </summary>
    public static void RequestLogoutToLoginWindow()
    {
        UserSystem.ClearLoginState();
        var mainWindow = Instance;
        new LoginWindow().Show(true, mainWindow);
        mainWindow?.Close();
    }
}
