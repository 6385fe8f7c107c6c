using Microsoft.Maui.Controls.Xaml;
using SoundManager.DB;
using SoundManager.Systems;

namespace SoundManager;

public partial class App : Application
{
    public static App Instance { get; private set; }
    public WindowBase mainWindow;

    public App(AppStateService appStateService)
    {
        Instance = this;
        // Must be set before AppDbContext.Instance is used below, or the database path is unset.
        AppDbContext.DbPath = FileSystem.AppDataDirectory;
        ThemeSystem.SetTheme(ThemeType.Dark);
        // Language is applied before any window is built, so the first screen shows the chosen
        // language.
        LocalizationSystem.SetLanguage(appStateService.GetLanguageType());

        // 残ってる一時ファイルをクリア
        ExportTempCleanup.CleanupAll();

        // 全文検索テーブルを作成（存在しなければ）
        AppDbContext.Instance.EnsureFtsTable();

        // 波形プレビューの未生成分をバックグラウンドで埋める
        WaveformPreviewBackgroundQueue.EnqueuePendingFromDatabase();

        InitializeComponent();
    }

    /// <summary>
    /// Exactly one window is returned at startup: login when not signed in, otherwise the main
    /// window. It is built without opening it, since MAUI opens the window returned here.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        // ログインしているか確認する
        if (UserSystem.CheckLoginState() == false)
        {
            LoginWindow loginWindow = new LoginWindow();
            loginWindow.Show(false);
            return loginWindow.window;
        }
        else
        {
            MainWindow mainWindow = new MainWindow();
            mainWindow.Show(false);
            return mainWindow.window;
        }
    }
}
