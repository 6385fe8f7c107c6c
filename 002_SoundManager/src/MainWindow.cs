using SoundManager.Windows;

namespace SoundManager;

/// <summary>
/// The main window: the sound library page (MainPage) at its own route.
/// </summary>
public class MainWindow : WindowBase<MainWindow, MainPage>
{
    public override string DefaultNavigateTo => "/Main";

    public override WindowType WindowType => WindowType.MainWindow;

    protected override void InitPage()
    {
        base.InitPage();
        page.Init(window, DefaultNavigateTo);
    }
}
