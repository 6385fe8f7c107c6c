/*
 * Wraps a MAUI Window so its position, size and size limits can be read and set, including by its
 * center point. The generic subclass keeps one static Instance per closed T type and builds the
 * window in a fixed order. Show creates the Window and hooks its lifecycle events, then sizes it
 * from the WindowsSettings.WindowSizes entry for WindowType. It then attaches a new P page, opens
 * the window, and optionally centers it over another window. Close and the Destroying handler both
 * clear Instance, and two flags stop CloseWindow from being called again after a close or a
 * destroy.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace SoundManager;

/// <summary>
/// ウィンドウ基底クラスの非ジェネリック版
/// </summary>
public abstract class WindowBase
{
    public Window window;

    /// <summary>
    /// ウィンドウのｘ座標
    /// </summary>
    public double WindowX => window.X;
    /// <summary>
    /// ウィンドウのｙ座標
    /// </summary>
    public double WindowY => window.Y;
    /// <summary>
    /// ウィンドウの幅
    /// </summary>
    public double WindowWidth => window.Width;
    /// <summary>
    /// ウィンドウの高さ
    /// </summary>
    public double WindowHeight => window.Height;
    /// <summary>
    /// ウィンドウの最大幅
    /// </summary>
    public double WindowMaximumWidth => window.MaximumWidth;
    /// <summary>
    /// ウィンドウの最大高さ
    /// </summary>
    public double WindowMaximumHeight => window.MaximumHeight;
    /// <summary>
    /// ウィンドウの最小幅
    /// </summary>
    public double WindowMinimumWidth => window.MinimumWidth;
    /// <summary>
    /// ウィンドウの最小高さ
    /// </summary>
    public double WindowMinimumHeight => window.MinimumHeight;
    /// <summary>
    /// ウィンドウの中央ｘ座標
    /// </summary>
    public double CenterX
    {
        // Center is the left edge plus half the width, e.g. X=100 and Width=400 give CenterX=300.
        get => WindowX + window.Width / 2;
        // Setting CenterX=500 on a 400-wide window moves X to 300; the setter does nothing while
        // no Window exists.
        set { if (window != null) window.X = value - WindowWidth / 2; }
    }
    /// <summary>
    /// ウィンドウの中央ｙ座標
    /// </summary>
    public double CenterY
    {
        get => WindowY + WindowHeight / 2;
        set { if (window != null) window.Y = value - WindowHeight / 2; }
    }

    public void SetWindowPosition(double x, double y)
    {
        // Each axis is assigned only when it differs from the current value, so matching
        // coordinates leave the window untouched.
        if (window.X != x) window.X = x;
        if (window.Y != y) window.Y = y;
    }

    public void SetWindowCenterPosition(double x, double y)
    {
        CenterX = x;
        CenterY = y;
    }

    public void SetWindowSize(double width, double height)
    {
        if (window.Width != width) window.Width = width;
        if (window.Height != height) window.Height = height;
    }

    public void SetWindowMaximumSize(double maxWidth, double maxHeight)
    {
        if (window.MaximumWidth != maxWidth) window.MaximumWidth = maxWidth;
        if (window.MaximumHeight != maxHeight) window.MaximumHeight = maxHeight;
    }

    public void SetWindowMinimumSize(double minWidth, double minHeight)
    {
        if (window.MinimumWidth != minWidth) window.MinimumWidth = minWidth;
        if (window.MinimumHeight != minHeight) window.MinimumHeight = minHeight;
    }
}

/// <summary>
/// ウィンドウ基底クラス
/// </summary>
public abstract class WindowBase<T, P> : WindowBase where T : WindowBase<T, P> where P : ContentPage, new()
{
    /// <summary>
    /// C# gives each closed generic type its own static field, so every T subclass tracks its own
    /// current instance.
    /// </summary>
    public static T Instance;
    /// <summary>
    /// Key into Windows.WindowsSettings.WindowSizes, which supplies the initial size in Show.
    /// </summary>
    public abstract Windows.WindowType WindowType { get; }
    public abstract string DefaultNavigateTo { get; }

    public P page;
    /// <summary>
    /// Set once CloseWindow has been requested, so later Close calls skip the request.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Set when the window raises Destroying; Close then never asks the application to close it
    /// again.
    /// </summary>
    private bool _isDestroyed;

    /// <summary>
    /// ウィンドウを表示
    /// </summary>
    public virtual void Show(bool openWindow = true, WindowBase fromWindow = null)
    {
        // Registers this object as the current instance before the window exists, replacing any
        // earlier one.
        Instance = (T)this;

        CreateWindow();
        var size = Windows.WindowsSettings.WindowSizes[WindowType];
        SetDefaultSize(size.Width, size.Height);

        InitPage();

        if (openWindow)
        {
            OpenWindow();

            // Centers this window on the caller window's current center, keeping this window's own
            // size.
            if (fromWindow != null)
                SetWindowCenterPosition(fromWindow.CenterX, fromWindow.CenterY);
        }
    }

    /// <summary>
    /// ウィンドウを画面中央に配置する
    /// </summary>
    public virtual void CenterWindowOnScreen()
    {
        var displayInfo = DeviceDisplay.Current.MainDisplayInfo;
        // Display width is in pixels, so it is divided by Density to get window units, e.g.
        // 1920/1.5 = 1280, and an 800-wide window gets X=240.
        window.X = ((displayInfo.Width / displayInfo.Density) - window.Width) / 2;
        window.Y = ((displayInfo.Height / displayInfo.Density) - window.Height) / 2;
    }

    /// <summary>
    /// ウィンドウを閉じる
    /// </summary>
    public virtual void Close()
    {
        // Instance is cleared only when it still points at this object, so a newer window of the
        // same type stays registered.
        if (Instance == this)
            Instance = null;

        if (window != null && !_isClosing && !_isDestroyed)
        {
            _isClosing = true;
            Application.Current?.CloseWindow(window);
        }
    }

    /// <summary>
    /// ウィンドウのデフォルトサイズを設定
    /// </summary>
    public virtual void SetDefaultSize(int width, int height)
    {
        // The int arguments widen to double for the shared size setter.
        SetWindowSize(width, height);
    }

    /// <summary>
    /// ウィンドウを作成する
    /// </summary>
    protected virtual void CreateWindow()
    {
        window = new Window();

        // Every handler added here is removed in DetachWindowEvents, so both lists must change
        // together.
        window.Destroying += OnWindowDestroy;
        window.PropertyChanged += Window_PropertyChanged;
        window.Activated += OnWindowActivate;
        window.Deactivated += OnWindowDeactivated;
        window.Created += OnWindowCreated;
    }

    protected virtual void OnWindowCreated(object sender, EventArgs e)
    {
        CenterWindowOnScreen();
    }

    protected virtual void OnWindowDeactivated(object sender, EventArgs e) { }
    protected virtual void OnWindowActivate(object sender, EventArgs e) { }

    protected virtual void OnWindowDestroy(object sender, EventArgs e)
    {
        _isDestroyed = true;
        // Removing the handlers after destruction stops the dead Window from calling back into
        // this object.
        DetachWindowEvents();

        if (Instance == this)
            Instance = null;
    }

    protected virtual void OpenWindow()
    {
        Application.Current?.OpenWindow(window);
    }

    protected virtual void Window_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) { }

    /// <summary>
    /// Blazorページビューを初期化
    /// </summary>
    protected virtual void InitPage()
    {
        page = new P();
        // The page must be created after CreateWindow, because it is assigned to the new window.
        window.Page = page;
    }

    private void DetachWindowEvents()
    {
        if (window == null)
            return;

        window.Destroying -= OnWindowDestroy;
        window.PropertyChanged -= Window_PropertyChanged;
        window.Activated -= OnWindowActivate;
        window.Deactivated -= OnWindowDeactivated;
        window.Created -= OnWindowCreated;
    }
}
