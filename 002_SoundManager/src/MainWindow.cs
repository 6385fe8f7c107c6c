using SoundManager.Components.Pages;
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

    protected override void InitPage()
    {
        base.InitPage();
        page.Init(window, DefaultNavigateTo);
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
