/*
 * Renders the whole Main page under bUnit with services taken from the running app, and drives it
 * as a user would. It clicks folders and rows, presses shortcut keys on the page element and
 * answers confirm toasts. Results are checked in the markup, in component instances found inside
 * the page, in the database through new contexts, and in the playback history service. A real
 * MainWindow is shown through TestApp.OnUi for each test and closed in Dispose. The hit-test class
 * at the end uses MainWindow alone, with no rendered page.
 */
using System.Globalization;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SoundManager.Components.Pages;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Systems;

namespace SoundManager.Tests;

/// <summary>The main page's own wiring between its components, with the app's services.</summary>
[Collection("app")]
public class MainPageTests : IDisposable
{
    private readonly BunitContext _context = new();

    public MainPageTests()
    {
        _ = TestApp.Instance;
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        // Each type is registered with a factory that asks the app's container, so the page is
        // given what the app returns for that type. The tests read back the same services through
        // IPlatformApplication.
        var app = IPlatformApplication.Current!.Services;
        foreach (var type in new[]
        {
            typeof(PlaybackHistoryService), typeof(SettingsService), typeof(AppStateService), typeof(IFolderLauncher),
            typeof(IExportDragService), typeof(ISourceFileDragService), typeof(ExportManager), typeof(IFileClipboardService),
            typeof(Systems.SoundSystem.Waveform.IMainWaveformService), typeof(IWaveformPreviewService),
        })
        {
            _context.Services.AddSingleton(type, _ => app.GetRequiredService(type));
        }
        // The page's components find their window through MainWindow.Instance.
        TestApp.OnUi(() => { new MainWindow().Show(); return true; }).Wait();
    }

    /// <summary>
    /// The bUnit context is disposed first, then the window is closed through TestApp.OnUi.
    /// Instance may already be null.
    /// </summary>
    public void Dispose()
    {
        _context.Dispose();
        TestApp.OnUi(() => { MainWindow.Instance?.Close(); return true; }).Wait();
    }

    [Fact]
    public async Task FolderSelectionFillsTheListAndTheRemoveToastRemovesTheLibrary()
    {
        var sounds = DatabaseTests.AddSounds("p1.wav", "p2.wav");
        var folderId = sounds[0].SoundFolderId;
        var page = _context.Render<Main>();
        // The folder tree loads asynchronously, so the test waits for any folder entry before
        // clicking the one that holds the two sounds.
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll("[data-folder-id]")), TimeSpan.FromSeconds(10));

        await page.InvokeAsync(() => page.FindAll($"[data-folder-id='{folderId}']")[0].Click());
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("[data-sound-id]").Count), TimeSpan.FromSeconds(10));

        // Remove the library through its confirm toast, confirmed with the Y shortcut.
        await page.InvokeAsync(() => page.FindAll($"[data-folder-id='{folderId}']")[0].TriggerEvent("oncontextmenu", new MouseEventArgs()));
        // The context menu's first item opens the removal confirmation. The expected toast text is
        // looked up through LKeys.L rather than written out.
        await page.InvokeAsync(() => page.Find(".context-menu-item").Click());
        page.WaitForAssertion(() => Assert.Contains(LKeys.L("确定从库中移除此音效库吗？"), page.Markup), TimeSpan.FromSeconds(10));
        await page.InvokeAsync(() => page.Find(".main-page").KeyDown(new KeyboardEventArgs { Key = "y", Code = "KeyY" }));
        // The removal finishes outside the render, so WaitFor polls a new context until the folder
        // row is gone.
        TestApp.WaitFor(() => { using var db = new AppDbContext(); return !db.SoundFolders.Any(f => f.Id == folderId); });
    }

    [Fact]
    public async Task SearchSelectAndPlayGoThroughThePage()
    {
        var sounds = DatabaseTests.AddSounds("Wind Gust.wav", "Wind Howl.wav", "Rain Drop.wav");
        // The sounds exist only as rows, so a short tone is copied to each stored path to give
        // playback real files.
        foreach (var (sound, i) in sounds.Select((s, i) => (s, i)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sound.GetFullPath())!);
            File.Copy(AudioTests.Tone($"page{i}.wav", seconds: 0.3), sound.GetFullPath(), true);
        }
        var folderId = sounds[0].SoundFolderId;
        var page = _context.Render<Main>();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll($"[data-folder-id='{folderId}']")), TimeSpan.FromSeconds(10));
        await page.InvokeAsync(() => page.FindAll($"[data-folder-id='{folderId}']")[0].Click());
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("[data-sound-id]").Count), TimeSpan.FromSeconds(10));

        var tabBar = page.FindComponent<Components.Pages.MainComponents.MainTabBar>();
        // Enter in the tab bar's search box runs a search for "wind", which leaves the two Wind
        // rows.
        await page.InvokeAsync(() => tabBar.Instance.OnSearchNativeKeyDown("Enter", "wind"));
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("[data-sound-id]").Count), TimeSpan.FromSeconds(10));

        // Row 1 of the results is Wind Howl, and the selection flows from the list into
        // MainContent's Sound.
        await page.InvokeAsync(() => page.FindAll("[data-sound-id]")[1].Click());
        var content = page.FindComponent<Components.Pages.MainComponents.MainContent>();
        page.WaitForAssertion(() => Assert.Equal("Wind Howl.wav", content.Instance.Sound?.Name), TimeSpan.FromSeconds(10));

        // Playback is confirmed through the history service, which records the played sound. The
        // audio is disposed at the end of the test.
        await page.InvokeAsync(() => content.Instance.TogglePlayPauseFromShortcutAsync());
        var history = IPlatformApplication.Current!.Services.GetRequiredService<PlaybackHistoryService>();
        TestApp.WaitFor(() => history.GetSnapshot().Any(e => e.Sound!.Id == sounds[1].Id));
        await content.Instance.DisposeAudioAsync();
    }

    [Fact]
    public async Task KeyboardShortcutsStepPlayAndShowTheHistory()
    {
        var sounds = DatabaseTests.AddSounds("k1.wav", "k2.wav", "k3.wav");
        foreach (var (sound, i) in sounds.Select((s, i) => (s, i)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sound.GetFullPath())!);
            File.Copy(AudioTests.Tone($"key{i}.wav", seconds: 0.3), sound.GetFullPath(), true);
        }
        var folderId = sounds[0].SoundFolderId;
        var page = _context.Render<Main>();
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll($"[data-folder-id='{folderId}']")), TimeSpan.FromSeconds(10));
        await page.InvokeAsync(() => page.FindAll($"[data-folder-id='{folderId}']")[0].Click());
        page.WaitForAssertion(() => Assert.Equal(3, page.FindAll("[data-sound-id]").Count), TimeSpan.FromSeconds(10));
        await page.InvokeAsync(() => page.FindAll("[data-sound-id]")[0].Click());
        var content = page.FindComponent<Components.Pages.MainComponents.MainContent>();

        Task Key(string key, string code) => page.InvokeAsync(() => page.Find(".main-page").KeyDown(new KeyboardEventArgs { Key = key, Code = code }));
        // Arrow keys move the selection by one row, and MainContent follows it.
        await Key("ArrowDown", "ArrowDown");
        page.WaitForAssertion(() => Assert.Equal("k2.wav", content.Instance.Sound?.Name), TimeSpan.FromSeconds(10));
        await Key("ArrowUp", "ArrowUp");
        page.WaitForAssertion(() => Assert.Equal("k1.wav", content.Instance.Sound?.Name), TimeSpan.FromSeconds(10));

        // Ctrl+Shift+ArrowDown turns the volume down and stays on the sound.
        var volume = content.Instance.GetAudioService.Volume;
        // With Ctrl and Shift held, ArrowDown lowers the volume by 0.1 and does not change the
        // selected sound.
        await page.InvokeAsync(() => page.Find(".main-page").KeyDown(new KeyboardEventArgs { Key = "ArrowDown", Code = "ArrowDown", CtrlKey = true, ShiftKey = true }));
        page.WaitForAssertion(() => Assert.Equal(volume - 0.1f, content.Instance.GetAudioService.Volume, 0.001f), TimeSpan.FromSeconds(10));
        Assert.Equal("k1.wav", content.Instance.Sound?.Name);

        // Space plays the current sound, and H then switches the list into history mode.
        await Key(" ", "Space");
        var history = IPlatformApplication.Current!.Services.GetRequiredService<PlaybackHistoryService>();
        TestApp.WaitFor(() => history.GetSnapshot().Any(e => e.Sound!.Id == sounds[0].Id));

        await Key("h", "KeyH");
        page.WaitForAssertion(() => Assert.True(page.FindComponent<Components.Pages.MainComponents.MainList>().Instance.IsHistoryMode), TimeSpan.FromSeconds(10));
        await content.Instance.DisposeAudioAsync();
    }

    [Fact]
    public async Task ADecodedLengthOutlivesARenderAndCssNumbersKeepTheirDotInACommaCulture()
    {
        // Under de-DE the decimal separator is a comma, so a number written into CSS with the
        // current culture would not be valid CSS. The culture is restored in finally for the tests
        // that follow.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The sound's metadata gives no length: the waveform build decodes it.
            var sound = DatabaseTests.AddSounds("nolength.wav")[0];
            Directory.CreateDirectory(Path.GetDirectoryName(sound.GetFullPath())!);
            File.Copy(AudioTests.Tone("nolength.wav", seconds: 0.3), sound.GetFullPath(), true);
            var content = _context.Render<Components.Pages.MainComponents.MainContent>(p => p.Add(c => c.Sound, sound));
            // Reporting a timeline rect lets the ticks be laid out once the decoded length is
            // known.
            await content.InvokeAsync(() => content.Instance.OnTimelineRectChanged(0, 700));
            content.WaitForAssertion(() => Assert.NotEmpty(content.FindAll(".tick")), TimeSpan.FromSeconds(10));

            // A further render with a parameter set must not lose the decoded length. Seeking half
            // way must still put the playhead at left:50%, and no tick style may hold a comma.
            content.Render(p => p.Add(c => c.IsHistoryMode, false));
            await content.InvokeAsync(() => content.Instance.SeekToRatioFromPreviewAsync(0.5, false));
            Assert.Equal("left:50%", content.Find(".playhead-wrapper").GetAttribute("style"));
            Assert.All(content.FindAll(".tick"), tick => Assert.DoesNotContain(",", tick.GetAttribute("style")));

            // 33 % × 3.6 degrees per percent = 118.8deg, which must be written with a dot despite
            // the culture.
            var toast = _context.Render<Components.Pages.MainComponents.MainProgressToast>(p => p.Add(t => t.ProgressPercent, 33));
            Assert.Contains("--progress-angle: 118.8deg;", toast.Markup);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void TheAudioTermManagerReportsItsGridOncePerShowing()
    {
        // Rendering again while the modal is shown must not report again. Hiding and showing it
        // counts as a new showing, so the count goes from 1 to 2.
        int reported = 0;
        var modal = _context.Render<Components.Pages.MainComponents.MainTabBarAudioTermModal>(p => p
            .Add(m => m.ShowAudioTermModal, true)
            .Add(m => m.OnTermGridReady, (Microsoft.AspNetCore.Components.ElementReference _) => reported++));
        modal.Render();
        Assert.Equal(1, reported);

        modal.Render(p => p.Add(m => m.ShowAudioTermModal, false));
        modal.Render(p => p.Add(m => m.ShowAudioTermModal, true));
        Assert.Equal(2, reported);
    }

    [Fact]
    public async Task MoreSettingsAreKeptAndRestoredToTheirDefaults()
    {
        var page = _context.Render<Main>();
        var tabBar = page.FindComponent<Components.Pages.MainComponents.MainTabBar>();
        // The first option of the first select is saved to settings at once and pushed to the
        // list's TriggerPlayMode. The action button then restores the default value.
        await page.InvokeAsync(() => tabBar.Instance.OpenMoreSettingsFromShortcutAsync());
        page.WaitForAssertion(() => Assert.NotEmpty(page.FindAll(".fieldSelect")), TimeSpan.FromSeconds(10));

        await page.InvokeAsync(() => page.FindAll(".fieldSelect")[0].Click());
        await page.InvokeAsync(() => page.FindAll(".fieldMenuItem")[0].Click());
        Assert.Equal("鼠标单击播放", new SettingsService().GetTriggerPlayMode());
        page.WaitForAssertion(() => Assert.Equal("鼠标单击播放", page.FindComponent<Components.Pages.MainComponents.MainList>().Instance.TriggerPlayMode));

        await page.InvokeAsync(() => page.Find(".termActionButton").Click());
        page.WaitForAssertion(() => Assert.Equal("鼠标双击播放", new SettingsService().GetTriggerPlayMode()), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task ImportingAFolderAgainAsksWhetherToReplaceIt()
    {
        var folder = Directory.CreateTempSubdirectory("soundmanager-import-").FullName;
        File.Copy(AudioTests.Tone("imp.wav", seconds: 0.2), Path.Combine(folder, "Import Me.wav"));
        var page = _context.Render<Main>();
        var window = MainWindow.Instance!;
        // Read with a context of its own: the import works on the app's shared one meanwhile.
        List<int> Libraries()
        {
            using var db = new AppDbContext();
            // The filter runs in memory after AsEnumerable. A top-level root folder whose name,
            // without a trailing '/', equals the temp path marks a library imported from that
            // folder.
            return db.SoundLibraries.Include(l => l.RootFolder).AsEnumerable()
                .Where(l => l.RootFolder?.ParentId == null && l.RootFolder?.Name.TrimEnd('/') == folder).Select(l => l.Id).ToList();
        }

        // The first import has no conflict and creates exactly one library, whose id is kept.
        await page.InvokeAsync(() => window.CheckExistsAddLibrary(folder));
        var first = Assert.Single(Libraries());

        // A second import of the same folder asks whether to replace it. N leaves the same single
        // library in place.
        await page.InvokeAsync(() => window.CheckExistsAddLibrary(folder));
        page.WaitForAssertion(() => Assert.Contains(LKeys.L("此音效库已存在，要覆盖吗？"), page.Markup), TimeSpan.FromSeconds(10));
        await page.InvokeAsync(() => page.Find(".main-page").KeyDown(new KeyboardEventArgs { Key = "n", Code = "KeyN" }));
        Assert.Equal([first], Libraries());

        // Answering Y replaces it: the poll ends when there is again exactly one such library,
        // under a new id.
        await page.InvokeAsync(() => window.CheckExistsAddLibrary(folder));
        await page.InvokeAsync(() => page.Find(".main-page").KeyDown(new KeyboardEventArgs { Key = "y", Code = "KeyY" }));
        TestApp.WaitFor(() => Libraries() is [var replaced] && replaced != first);
    }

    [Fact]
    public async Task TheLanguageChosenInTheTabBarRedrawsTheListHeaders()
    {
        var before = LocalizationSystem.currentLanguage;
        var page = _context.Render<Main>();
        try
        {
            // Opens the second tab-bar menu and its first submenu item, then picks the third
            // language. The name column header must then read the expected text in that language,
            // which shows the list redrew.
            await page.InvokeAsync(() => page.FindAll(".tabBarMenuButton")[1].Click());
            await page.InvokeAsync(() => page.FindAll(".tabBarSubMenuItem")[0].Click());
            await page.InvokeAsync(() => page.FindAll(".languageOption")[2].Click());
            page.WaitForAssertion(() => Assert.Equal("ファイル名", page.Find(".sound-header-cell.col-name").TextContent), TimeSpan.FromSeconds(10));
        }
        finally
        {
            // Both the localization system and the app state are set back, so later tests start
            // with the language they had before.
            LocalizationSystem.SetLanguage(before);
            IPlatformApplication.Current!.Services.GetRequiredService<AppStateService>().SetLanguageType(before);
        }
    }
}

/// <summary>
/// Hit-tests the folder tree with the window at (100, 50) and the tree at left 0, top 40, width
/// 200, height 500, with a device pixel ratio of 2. The first point lies at 150, 300 inside the
/// window, within the rectangle as it stands. The second lies at 390, 900, which is outside
/// unscaled but 195, 450 after halving, so only the scaled test hits. The third lies at 450, 300,
/// or 225, 150 halved, and misses both.
/// </summary>
[Collection("app")]
public class FileTreeHitTests
{
    [Fact]
    public async Task APointHitsTheFolderTreeAsPagePixelsOrScaledByTheDevicePixelRatio()
    {
        _ = TestApp.Instance;
        var (unscaled, scaled, outside) = await TestApp.OnUi(() =>
        {
            // The window is created, shown and closed inside TestApp.OnUi, and only the three hit
            // results leave it.
            var window = new MainWindow();
            window.Show();
            window.SetWindowPosition(100, 50);
            window.SetFileTreeBounds(new Rect(0, 40, 200, 500), 2);
            var result = (window.GetFileTreeHitTest(100 + 150, 50 + 300), window.GetFileTreeHitTest(100 + 390, 50 + 900), window.GetFileTreeHitTest(100 + 450, 50 + 300));
            window.Close();
            return result;
        });
        Assert.True(unscaled.NoScaleHit);
        Assert.True(scaled.Hit && !scaled.NoScaleHit && scaled.JsDprHit);
        Assert.False(outside.Hit);
    }
}
