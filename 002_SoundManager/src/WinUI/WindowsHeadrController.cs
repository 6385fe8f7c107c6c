namespace SoundManager.WinUI;

/// <summary>
/// Wires a window's title-bar pin button: a click toggles the window's always-on-top state, and the
/// button's bounds are kept as a passthrough region so clicks reach it instead of the title bar.
/// The button is painted with the title-bar color, a lighter shade while the window is pinned.
/// </summary>
public class WindowsHeadrController
{
    private readonly Window window;
    private readonly ImageButton topButton;
    private readonly Color titleBarColor;
    private bool isTop;

    public WindowsHeadrController(Window window, ImageButton topButton, Color titleBarColor)
    {
        this.window = window;
        this.topButton = topButton;
        this.titleBarColor = titleBarColor;
    }

    public void Init()
    {
        topButton.BackgroundColor = titleBarColor;
        topButton.Clicked += OnTopButtonClicked;
        topButton.SizeChanged += OnTopButtonSizeChanged;
    }

    public void UnInit()
    {
        topButton.Clicked -= OnTopButtonClicked;
        topButton.SizeChanged -= OnTopButtonSizeChanged;
    }

    private void OnTopButtonClicked(object? sender, EventArgs e)
    {
        isTop = !isTop;
        topButton.BackgroundColor = isTop ? titleBarColor.AddLuminosity(0.15f) : titleBarColor;
        Try(() => SetWindowAlwaysOnTop.Set(window, isTop), "set always on top");
    }

    private void OnTopButtonSizeChanged(object? sender, EventArgs e)
    {
        Try(() => App.SetInputNonClientPointerSource(window, topButton), "set title bar passthrough");
    }

    /// <summary>
    /// The Win32 calls behind these may be missing on the machine; a failure is logged and the
    /// window stays up.
    /// </summary>
    private static void Try(Action action, string what)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log.Info($"Title bar: {what} failed: {ex.Message}");
        }
    }
}
