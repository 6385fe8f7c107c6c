/*
 * Renders the MainList component under bUnit against sounds added straight to the database. It
 * clicks rows with Shift and Ctrl flags and reads the selection back from the rows' CSS classes.
 * Selection requests and the selection-limit event are captured through the component's callbacks.
 * Column widths are checked by calling the resize handlers directly and reading the widths back
 * through a new SettingsService, which shows they were saved and not only held in memory.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using SoundManager.Components.Pages.MainComponents;
using SoundManager.Model;
using SoundManager.Systems;

namespace SoundManager.Tests;

/// <summary>The sound list's selection and column-width rules, through MainList itself.</summary>
[Collection("app")]
public class MainListTests : IDisposable
{
    private readonly BunitContext _context = new();

    public MainListTests()
    {
        _ = TestApp.Instance;
        // Loose mode gives the component's JavaScript interop calls default results instead of
        // failing the render.
        _context.JSInterop.Mode = JSRuntimeMode.Loose;
        _context.Services.AddSingleton(new SettingsService());
    }

    public void Dispose() => _context.Dispose();

    private IRenderedComponent<MainList> Render(List<SoundSelectionRequest> requests, Action? onLimit = null, int count = 4)
    {
        // Names are built from a letter and a three-digit counter: i = 0 gives a000.wav and i = 27
        // gives b001.wav, so all 130 sounds get distinct names.
        var sounds = DatabaseTests.AddSounds(Enumerable.Range(0, count).Select(i => $"{(char)('a' + i % 26)}{i / 26:D3}.wav").ToArray());
        var list = _context.Render<MainList>(p => p
            .Add(l => l.OnSoundSelectionRequested, (SoundSelectionRequest r) => requests.Add(r))
            .Add(l => l.OnSelectionLimitReached, () => onLimit?.Invoke()));
        list.InvokeAsync(() => list.Instance.SetFolderAsync(sounds[0].SoundFolderId)).Wait();
        // Waits until the first rows are drawn. Capping both sides at 4 lets a large folder pass
        // without waiting for every row.
        list.WaitForAssertion(() => Assert.Equal(Math.Min(count, 4), Math.Min(4, list.FindAll("[data-sound-id]").Count)), TimeSpan.FromSeconds(10));
        return list;
    }

    /// <summary>
    /// Clicks run through InvokeAsync so they happen on the renderer's dispatcher, and Wait blocks
    /// until the handler has finished.
    /// </summary>
    private static void Click(IRenderedComponent<MainList> list, int row, bool shift = false, bool ctrl = false) =>
        list.InvokeAsync(() => list.FindAll("[data-sound-id]")[row].Click(new MouseEventArgs { ShiftKey = shift, CtrlKey = ctrl })).Wait();

    /// <summary>
    /// A row counts as selected with either the single or the multi selection class.
    /// </summary>
    private static int Selected(IRenderedComponent<MainList> list) =>
        list.FindAll("[data-sound-id]").Count(row => row.ClassList.Contains("multi-selected") || row.ClassList.Contains("selected"));

    [Fact]
    public void ClickShiftAndCtrlSelectRowsAndRanges()
    {
        var requests = new List<SoundSelectionRequest>();
        var list = Render(requests);

        Click(list, 0);
        Assert.Equal(SoundSelectionSource.Click, requests.Last().Source);
        Assert.Equal("a000.wav", requests.Last().Sound!.Name);

        // A Shift-click from row 0 to row 2 selects three rows.
        Click(list, 2, shift: true);
        list.WaitForAssertion(() => Assert.Equal(3, Selected(list)));

        // A second Shift-click moves the range's other end from the same anchor.
        Click(list, 3, shift: true);
        list.WaitForAssertion(() => Assert.Equal(4, Selected(list)));

        // A Ctrl-click on a row inside the range takes it out, leaving three. A plain click then
        // narrows the selection to that one row.
        Click(list, 1, ctrl: true);
        list.WaitForAssertion(() => Assert.Equal(3, Selected(list)));

        Click(list, 3);
        list.WaitForAssertion(() => Assert.Equal(1, Selected(list)));
    }

    [Fact]
    public void HistoryRowsSelectRangesFromOneAnchor()
    {
        var entries = DatabaseTests.AddSounds("h1.wav", "h2.wav", "h3.wav", "h4.wav")
            .Select((sound, i) => new PlaybackHistoryEntry { EntryId = i + 1, Sound = sound }).ToList();
        var list = _context.Render<MainList>(p => p.Add(l => l.IsHistoryMode, true).Add(l => l.HistorySounds, entries));
        list.WaitForAssertion(() => Assert.Equal(4, list.FindAll("[data-sound-id]").Count), TimeSpan.FromSeconds(10));

        // The plain click on row 3 sets the anchor. Both Shift-clicks then measure from it: rows 1
        // to 3, then rows 0 to 3.
        Click(list, 3);
        Click(list, 1, shift: true);
        list.WaitForAssertion(() => Assert.Equal(3, Selected(list)));
        Click(list, 0, shift: true);
        list.WaitForAssertion(() => Assert.Equal(4, Selected(list)));
    }

    [Fact]
    public void AColumnIsResizedNoNarrowerThanItsMinimumAndTheWidthIsKept()
    {
        var list = Render([]);
        var settings = new SettingsService();
        var active = settings.GetAudioTermItems().Where(item => !item.IsDisabled).OrderBy(item => item.SortOrder).ToList();
        var name = active.Single(item => item.Title == "文件名");
        var other = active.First(item => item.Id != name.Id);

        // The drag starts on the file-name column's handle at x = 300. A move reported for a
        // different column id must leave that column unchanged. A move to x = -1000 asks for 1300
        // px less, so the saved width of 140 is the name column's minimum.
        list.InvokeAsync(() => list.FindAll(".column-resize-handle")[active.IndexOf(name)].MouseDown(new MouseEventArgs { ClientX = 300 })).Wait();
        list.InvokeAsync(() => list.Instance.OnColumnResizeMove(other.Id, 500)).Wait();
        list.InvokeAsync(() => list.Instance.OnColumnResizeMove(name.Id, -1000)).Wait();
        list.InvokeAsync(() => list.Instance.OnColumnResizeEnd(name.Id)).Wait();

        var saved = new SettingsService().GetAudioTermItems();
        Assert.Equal(140, saved.Single(item => item.Id == name.Id).Width);
        Assert.Equal(other.Width, saved.Single(item => item.Id == other.Id).Width);
    }

    [Fact]
    public void ARangePastTheSelectionLimitIsRefused()
    {
        int limitReached = 0;
        // 130 rows are rendered so that both a 111-row and a 100-row range fit. The first range
        // fires the limit event once and leaves only the clicked row selected. The second range,
        // 100 rows from the same anchor, is accepted with no further event.
        var list = Render([], () => limitReached++, count: 130);

        Click(list, 0);
        Click(list, 110, shift: true);
        Assert.Equal(1, limitReached);
        list.WaitForAssertion(() => Assert.Equal(1, Selected(list)));

        Click(list, 99, shift: true);
        list.WaitForAssertion(() => Assert.Equal(100, Selected(list)));
        Assert.Equal(1, limitReached);
    }
}
