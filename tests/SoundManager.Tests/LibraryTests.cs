/*
 * Builds a small folder tree of real audio files on disk, imports it as a sound library through
 * SoundLibrarySystem, and checks the stored rows and the folder, list and search queries against
 * it. Each test starts from a fresh tree in the temp folder and a fresh import, so ids and counts
 * come from that import alone. Searches over all folders can also see libraries left by other
 * tests. Reads use new AppDbContext instances, so they see what the systems committed rather than
 * tracked entities. The "app" collection makes these tests share TestApp and run one after
 * another.
 */
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Systems;

namespace SoundManager.Tests;

/// <summary>
/// Sound libraries imported from a folder tree the test writes, and the list and search over them.
/// </summary>
[Collection("app")]
public class LibraryTests
{
    /// <summary>
    /// Touching TestApp.Instance starts the shared app before any system or database call; the
    /// value itself is thrown away.
    /// </summary>
    public LibraryTests() => _ = TestApp.Instance;

    /// <summary>
    /// root/ Rain Heavy.wav, Rain Light.mp3, notes.txt; root/Doors/ Door Slam.wav, Door Creak.ogg,
    /// Tagged One.mp3 and Tagged Two.mp3 (same cover, titles); root/Doors/Old/ Gate Squeak.wav.
    /// </summary>
    private static string MakeTree()
    {
        // A unique temp subfolder per call keeps repeated imports from colliding. Of the eight
        // files written, only notes.txt is not audio, so an import should hold seven sounds: two
        // in the root, four in Doors and one in Doors/Old.
        var root = Directory.CreateTempSubdirectory("soundmanager-lib-").FullName;
        var doors = Directory.CreateDirectory(Path.Combine(root, "Doors")).FullName;
        var old = Directory.CreateDirectory(Path.Combine(doors, "Old")).FullName;
        // The tones differ in length, channel count and bit depth, so the import test can tell
        // them apart by metadata: Door Slam is 2 s mono and Gate Squeak is 24-bit.
        File.Copy(AudioTests.Tone("rh.wav", seconds: 0.5), Path.Combine(root, "Rain Heavy.wav"));
        File.Copy(Data("tone.mp3"), Path.Combine(root, "Rain Light.mp3"));
        File.WriteAllText(Path.Combine(root, "notes.txt"), "not audio");
        File.Copy(AudioTests.Tone("ds.wav", seconds: 2, channels: 1), Path.Combine(doors, "Door Slam.wav"));
        File.Copy(Data("tone.ogg"), Path.Combine(doors, "Door Creak.ogg"));
        File.Copy(AudioTests.Tone("gs.wav", seconds: 0.25, bits: 24), Path.Combine(old, "Gate Squeak.wav"));

        // An 8x6 blank PNG serves as the cover, and both tagged copies get the same bytes, which
        // lets the import test expect one shared album art row.
        using var image = new Image<Rgba32>(8, 6);
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        foreach (var title in new[] { "One", "Two" })
        {
            var path = Path.Combine(doors, $"Tagged {title}.mp3");
            File.Copy(Data("tone.mp3"), path);
            // Tags are written after the copy, so each file's title and front cover live in the
            // file itself, where an import reads them. Disposing the TagLib file after Save
            // releases it before the import opens it.
            using var file = TagLib.File.Create(path);
            file.Tag.Title = $"Knock {title}";
            file.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(png.ToArray())) { Type = TagLib.PictureType.FrontCover, MimeType = "image/png" }];
            file.Save();
        }
        return root;
    }

    private static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    /// <summary>
    /// Runs the real import and rereads the new library with its root folder in a separate context.
    /// Asserting success here lets every caller use the tuple as valid, and the error message
    /// becomes the failure text.
    /// </summary>
    private static async Task<(SoundLibrary Library, SoundFolder Root)> ImportAsync(string path, List<ImportProgressInfo>? reports = null)
    {
        // Each report is recorded, and any RenderedCompletion is completed at once, so the import
        // does not wait on a render acknowledgement that no UI will give here.
        var progress = new SyncProgress(info =>
        {
            reports?.Add(info);
            info.RenderedCompletion?.TrySetResult();
        });
        var result = await SoundLibrarySystem.AddSoundLibrary(path, progress);
        Assert.True(result.succeed, result.errorMessage);
        using var db = new AppDbContext();
        var library = db.SoundLibraries.Include(l => l.RootFolder).Single(l => l.Id == result.soundLibrary!.Id);
        return (library, library.RootFolder!);
    }

    /// <summary>
    /// Progress&lt;T&gt; posts its callbacks through the captured synchronization context, but this
    /// class calls the action inline, so every report is in the list by the time the import's await
    /// returns.
    /// </summary>
    private sealed class SyncProgress(Action<ImportProgressInfo> report) : IProgress<ImportProgressInfo>
    {
        public void Report(ImportProgressInfo value) => report(value);
    }

    private static List<string> Names(PaginatedList<Sound> page) => page.Items.Select(s => s.Name).ToList();

    [Fact]
    public async Task ImportReadsTheTreeTagsAndCoversAndReportsProgress()
    {
        var path = MakeTree();
        var reports = new List<ImportProgressInfo>();
        var (library, root) = await ImportAsync(path, reports);

        Assert.NotEmpty(reports);
        Assert.Equal(Path.GetFileName(path), library.Name);
        // The root's SoundCount covers the whole tree: 2 + 4 + 1 = 7, with notes.txt left out.
        Assert.Equal(7, root.SoundCount);
        using var db = new AppDbContext();
        // The path prefix picks only this import's folders, because other tests leave their own
        // libraries in the same database.
        var sounds = db.Sounds.Include(s => s.SoundFolder).Where(s => s.SoundFolder.Path.StartsWith(root.Path)).ToList();
        Assert.Equal(7, sounds.Count);
        Assert.DoesNotContain(sounds, s => s.Name == "notes.txt");
        var slam = sounds.Single(s => s.Name == "Door Slam.wav");
        Assert.Equal(1, slam.Channels);
        // Duration, size and bit depth are read from the files: the 2 s tone must come within
        // ±0.01 s, and the size must equal the file's byte length on disk.
        Assert.InRange(slam.Duration.TotalSeconds, 1.99, 2.01);
        Assert.Equal(new FileInfo(Path.Combine(path, "Doors", "Door Slam.wav")).Length, slam.Size);
        Assert.Equal(24, sounds.Single(s => s.Name == "Gate Squeak.wav").SampleBit);
        var tagged = sounds.Where(s => s.Name.StartsWith("Tagged")).ToList();
        // Titles come from the tags, not the file names, and Order makes the check independent of
        // insertion order.
        Assert.Equal(["Knock One", "Knock Two"], tagged.Select(s => s.Title).Order());
        Assert.Single(tagged.Select(s => s.AlbumArtId).Distinct());
        Assert.Single(db.AlbumArts.Where(a => a.SoundLibraryId == library.Id));
        // Doors is the root's only child folder. Its count of 5 includes Gate Squeak from Old
        // below it, and GetSubFolders on Doors returns just Old.
        var doors = db.SoundFolders.Single(f => f.ParentId == root.Id);
        Assert.Equal(5, doors.SoundCount);
        Assert.Contains(doors.Id, SoundLibrarySystem.GetLibraryRootFolderIdsWithChildren().Select(_ => doors.Id));
        Assert.Single(SoundLibrarySystem.GetSubFolders(doors.Id));
    }

    [Fact]
    public async Task UpdateFollowsAddedRenamedAndDeletedFiles()
    {
        var path = MakeTree();
        var (library, root) = await ImportAsync(path);
        // Three changes are made on disk between import and update: a rename, which shows as one
        // sound gone and one added, a delete, and a new file two levels down. 7 − 1 + 1 keeps the
        // count at 7.
        File.Move(Path.Combine(path, "Rain Heavy.wav"), Path.Combine(path, "Rain Storm.wav"));
        File.Delete(Path.Combine(path, "Doors", "Door Creak.ogg"));
        File.Copy(AudioTests.Tone("new.wav", seconds: 0.25), Path.Combine(path, "Doors", "Old", "Hinge.wav"));

        var result = await SoundLibrarySystem.UpdateSoundLibrary(library, path, root, CancellationToken.None);
        Assert.True(result.succeed, result.errorMessage);

        using var db = new AppDbContext();
        var newRoot = db.SoundLibraries.Include(l => l.RootFolder).Single(l => l.Id == library.Id).RootFolder!;
        // The update must hand back the folder that the database now links to the library as its
        // root.
        Assert.Equal(newRoot.Id, result.soundFolder!.Id);
        var names = db.Sounds.Include(s => s.SoundFolder).Where(s => s.SoundFolder.Path.StartsWith(newRoot.Path)).Select(s => s.Name).ToList();
        Assert.Contains("Rain Storm.wav", names);
        Assert.Contains("Hinge.wav", names);
        Assert.DoesNotContain("Rain Heavy.wav", names);
        Assert.DoesNotContain("Door Creak.ogg", names);
        Assert.Equal(7, newRoot.SoundCount);
    }

    [Fact]
    public async Task RemoveTakesFoldersSoundsArtAndHistory()
    {
        // One sound first gets a playback history entry, so the delete can be checked to reach
        // history rows that point at the library's sounds, and not only its folders, sounds and
        // art.
        var (library, root) = await ImportAsync(MakeTree());
        int soundId;
        using (var db = new AppDbContext())
        {
            var sound = db.Sounds.Include(s => s.SoundFolder).First(s => s.SoundFolderId == root.Id);
            soundId = sound.Id;
            new PlaybackHistoryService().Add(sound, 50);
        }

        var result = await SoundLibrarySystem.DeleteSoundLibraryAsync(library.Id, root.Id);
        Assert.True(result.succeed, result.errorMessage);

        using var check = new AppDbContext();
        Assert.False(check.SoundLibraries.Any(l => l.Id == library.Id));
        // Checking ParentId as well covers the child folders, not only the root.
        Assert.False(check.SoundFolders.Any(f => f.Id == root.Id || f.ParentId == root.Id));
        Assert.False(check.Sounds.Any(s => s.Id == soundId));
        Assert.False(check.AlbumArts.Any(a => a.SoundLibraryId == library.Id));
        Assert.False(check.PlaybackHistoryItems.Any(h => h.SoundId == soundId));
    }

    [Fact]
    public void AFolderPathDropsATrailingSeparatorButARootKeepsItsOwn()
    {
        // A folder named by a path root keeps its separator, and a child is joined to it with
        // Path.Combine. A root folder named with a trailing separator has that separator dropped.
        var root = new SoundFolder { Name = Path.GetPathRoot(TestApp.DataRoot)! };
        Assert.Equal(Path.Combine(root.Name, "Sfx"), new SoundFolder { Name = "Sfx", ParentId = 1, Parent = root }.GetFullPath());
        Assert.Equal(TestApp.DataRoot, new SoundFolder { Name = TestApp.DataRoot + Path.DirectorySeparatorChar }.GetFullPath());
    }

    [Fact]
    public async Task FolderListPagesSortsIndexesAndSteps()
    {
        var (_, root) = await ImportAsync(MakeTree());
        // A count of 100 is larger than the tree, so this call returns every sound and gives the
        // reference order for the paging checks that follow.
        var all = await SoundSearchSystem.GetFolderSoundsRangeAsync(root.Id, 0, 100, "Name", true, null);
        Assert.Equal(7, all.TotalCount);
        // Sorting by Name must match ordinal string order.
        Assert.Equal(all.Items.Select(s => s.Name).Order(StringComparer.Ordinal), Names(all));
        // GetFullPath on each returned sound must rebuild a path that exists on disk, which needs
        // each sound's folder chain to be loaded with it.
        Assert.All(all.Items, s => Assert.True(File.Exists(s.GetFullPath())));

        // For each sort key, the descending list must be the exact reverse of the ascending one.
        // Several sounds tie on keys such as Format or SampleBit, so this holds only if ties are
        // broken in a way that also reverses.
        foreach (var key in new[] { "Format", "Size", "Duration", "SampleRate", "SampleBit", "Channels", "CreationTime", "LastWriteTime" })
        {
            var up = Names(await SoundSearchSystem.GetFolderSoundsRangeAsync(root.Id, 0, 100, key, true, null));
            var down = Names(await SoundSearchSystem.GetFolderSoundsRangeAsync(root.Id, 0, 100, key, false, null));
            Assert.Equal(up, Enumerable.Reverse(down));
        }
        // Beyond the reversal, Size ascending must not decrease from one item to the next.
        var bySize = (await SoundSearchSystem.GetFolderSoundsRangeAsync(root.Id, 0, 100, "Size", true, null)).Items;
        Assert.True(bySize.Zip(bySize.Skip(1)).All(p => p.First.Size <= p.Second.Size));

        // The last argument gets the total of 7 from the full call. The page from start 2 with
        // count 3 must equal items 2 to 4 of the full list.
        var page = await SoundSearchSystem.GetFolderSoundsRangeAsync(root.Id, 2, 3, "Name", true, 7);
        Assert.Equal(Names(all).Skip(2).Take(3), Names(page));
        // With all.Items[2] as the anchor, the result must equal items 3 and 4 of the full list.
        var fromAnchor = await SoundSearchSystem.GetFolderSoundsRangeFromAnchorAsync(root.Id, 3, 2, 2, all.Items[2], "Name", true, 7);
        Assert.Equal(Names(all).Skip(3).Take(2), Names(fromAnchor));

        // Index and neighbours follow the same Name order. Item 4 sits at index 4, and steps of +1
        // and −1 give items 5 and 3. Stepping past the last of the seven items gives null.
        Assert.Equal(4, await SoundSearchSystem.GetFolderSoundIndexAsync(root.Id, all.Items[4].Id, "Name", true));
        Assert.Equal(all.Items[5].Id, (await SoundSearchSystem.GetAdjacentFolderSoundAsync(root.Id, all.Items[4].Id, 1, "Name", true))!.Id);
        Assert.Equal(all.Items[3].Id, (await SoundSearchSystem.GetAdjacentFolderSoundAsync(root.Id, all.Items[4].Id, -1, "Name", true))!.Id);
        Assert.Null(await SoundSearchSystem.GetAdjacentFolderSoundAsync(root.Id, all.Items[6].Id, 1, "Name", true));
    }

    [Fact]
    public async Task SearchUsesIncludeAndExcludeWordsInAFolderOrEverywhere()
    {
        var (_, root) = await ImportAsync(MakeTree());
        int doors;
        using (var db = new AppDbContext())
        {
            doors = db.SoundFolders.Single(f => f.ParentId == root.Id).Id;
        }

        // Runs a name-ordered search for up to 100 names with the include and exclude word lists
        // and an optional folder id; null searches all folders.
        async Task<List<string>> Search(List<string> include, List<string> exclude, int? folder) =>
            Names(await SoundSearchSystem.SearchSoundsRangeAsync(include, exclude, folder, true, 0, 100, "Name", true, null));

        // Lower-case "rain" matches "Rain", so word matching ignores case.
        Assert.Equal(["Rain Heavy.wav", "Rain Light.mp3"], await Search(["rain"], [], root.Id));
        // The exclude word "light" removes Rain Light from the same results.
        Assert.Equal(["Rain Heavy.wav"], await Search(["rain"], ["light"], root.Id));
        Assert.Equal(["Door Creak.ogg", "Door Slam.wav"], await Search(["door"], [], doors));
        // "knock" appears only in the tag titles, so the search matches Title as well as the file
        // name.
        Assert.Equal(["Tagged One.mp3", "Tagged Two.mp3"], await Search(["knock"], [], doors));
        // "sq" is only part of a word, and Gate Squeak sits two levels below the root, so a folder
        // search reaches into nested subfolders.
        Assert.Equal(["Gate Squeak.wav"], await Search(["sq"], [], root.Id));
        Assert.Empty(await Search(["rain"], [], doors));
        // Only Contains is checked here, because a search over all folders also sees other tests'
        // libraries.
        Assert.Contains("Gate Squeak.wav", await Search(["Squeak"], [], null));
        // The inner search finds Rain Light's id. That id is then looked up in the "rain" results
        // sorted by Name, where it comes second, at index 1.
        Assert.Equal(1, await SoundSearchSystem.SearchSoundIndexAsync(["rain"], [], root.Id, false,
            (await SoundSearchSystem.SearchSoundsRangeAsync(["light"], [], root.Id, false, 0, 1, "Name", true, null)).Items[0].Id, "Name", true));

        // Suggestions are the matching sound names without their extensions, in name order, within
        // the limit of 10.
        var suggestions = await SoundSearchSystem.GetSearchSuggestionsAsync("Door", doors, false, 10);
        Assert.Equal(["Door Creak", "Door Slam"], suggestions);
    }

    [Fact]
    public async Task ASoundIsMarkedMissingOrUnavailableAndBack()
    {
        var (_, root) = await ImportAsync(MakeTree());
        int id;
        using (var db = new AppDbContext())
        {
            id = db.Sounds.First(s => s.SoundFolderId == root.Id).Id;
        }
        // Setting a state stamps MissingDetectedAt or stores the given reason. Clearing it must
        // null both again, as the second read checks.
        await SoundSearchSystem.SetSoundMissingStateAsync(id, true);
        await SoundSearchSystem.SetSoundUnavailableStateAsync(id, true, "locked");
        using (var db = new AppDbContext())
        {
            var sound = db.Sounds.Single(s => s.Id == id);
            Assert.True(sound.IsMissing && sound.MissingDetectedAt != null);
            Assert.True(sound.IsUnavailable && sound.UnavailableReason == "locked");
        }
        await SoundSearchSystem.SetSoundMissingStateAsync(id, false);
        await SoundSearchSystem.SetSoundUnavailableStateAsync(id, false, null);
        using (var db = new AppDbContext())
        {
            var sound = db.Sounds.Single(s => s.Id == id);
            Assert.False(sound.IsMissing || sound.IsUnavailable);
            Assert.Null(sound.MissingDetectedAt);
            Assert.Null(sound.UnavailableReason);
        }
    }
}
