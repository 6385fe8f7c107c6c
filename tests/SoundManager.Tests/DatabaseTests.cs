/*
 * Tests the app's database and the services over it, all after the shared app start. AddSounds
 * creates a new library root under the data folder, saves the named sounds into it, rebuilds the
 * full-text index and clears the search list cache, so tests can find the sounds by name at once.
 * The tests share one database, so the settings test puts HistoryLimit back to 100, the value the
 * first test expects.
 */
using Microsoft.EntityFrameworkCore;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Systems;

namespace SoundManager.Tests;

/// <summary>The app's database (created and migrated by the start) and the services over it.</summary>
[Collection("app")]
public class DatabaseTests
{
    public DatabaseTests() => _ = TestApp.Instance;

    /// <summary>A library root folder with sounds named as given, saved in the app's database.</summary>
    internal static List<Sound> AddSounds(params string[] names)
    {
        using var db = new AppDbContext();
        // The Guid makes each call its own library, so sound names repeated across tests never
        // share a folder.
        var root = new SoundFolder { Name = Path.Combine(TestApp.DataRoot, $"lib{Guid.NewGuid():N}"), UpdateTime = DateTime.UtcNow };
        db.SoundLibraries.Add(new SoundLibrary { Name = Path.GetFileName(root.Name), RootFolder = root });
        // Format is the extension including its dot, for example ".wav".
        var sounds = names.Select(name => new Sound { Name = name, Format = Path.GetExtension(name), SoundFolder = root }).ToList();
        db.Sounds.AddRange(sounds);
        db.SaveChanges();
        // Called after SaveChanges, so the rebuilt index can include the rows just written.
        db.EnsureFtsTable();
        db.RebuildSoundFtsIndex();
        // Written past SoundLibrarySystem, which cleans the list cache on its own changes.
        SoundSearchSystem.CleanCache();
        return sounds;
    }

    [Fact]
    public void ANewDatabaseGetsItsTablesAndDefaultRows()
    {
        var path = Path.Combine(TestApp.DataRoot, "data", "SoundManageDB.db");
        Assert.True(File.Exists(path));
        using var db = new AppDbContext();
        // No pending migrations means the start applied every migration.
        Assert.Empty(db.Database.GetPendingMigrations());
        Assert.Single(db.AppStates);
        Assert.Contains(LocalizationSystem.currentLanguage, Enum.GetValues<Protocol.LanguageType>());
        var settings = new SettingsService().GetAudioUserSettings();
        Assert.Equal(100, db.AudioUserSettings.AsNoTracking().Single().HistoryLimit);
        Assert.Equal(SettingsService.DefaultExportBackupMaxCount, settings.ExportBackupMaxCount);
    }

    [Fact]
    public void FtsMatchFindsASoundByAWordOfItsNameOnly()
    {
        var sound = AddSounds("Thunder Rumble Distant.wav").Single();
        var db = AppDbContext.Instance;
        // A quoted word in the match query finds the sound by a middle word of its name. A word it
        // lacks does not match.
        Assert.Contains(sound.Id, db.QueryFtsMatchIds("\"Rumble\""));
        Assert.DoesNotContain(sound.Id, db.QueryFtsMatchIds("\"Glass\""));
        Assert.Contains(db.SoundsFtsMatch("\"Thunder\"").ToList(), s => s.Id == sound.Id);
        // SoundsFtsExclude leaves out the sounds a word matches.
        Assert.DoesNotContain(db.SoundsFtsExclude("\"Thunder\"").ToList(), s => s.Id == sound.Id);
    }

    [Fact]
    public void SettingsSavedAreReadBackFromANewContext()
    {
        var service = new SettingsService();
        var settings = service.GetAudioUserSettings();
        settings.HistoryLimit = 7;
        settings.WaveformDensityLevel = WaveformDensityLevel.Low;
        service.SaveAudioUserSettings(settings);
        var items = service.GetAudioTermItems().ToList();
        // The width is changed by 11 so the read-back can show the save took effect.
        items[0].Width += 11;
        service.SaveAudioTermItems(items);

        using var db = new AppDbContext();
        Assert.Equal(7, db.AudioUserSettings.Single().HistoryLimit);
        Assert.Equal(items[0].Width, db.AudioTermSettings.Include(s => s.Items).Single().Items.Single(i => i.Title == items[0].Title).Width);
        var reread = new SettingsService();
        Assert.Equal(WaveformDensityLevel.Low, reread.GetWaveformDensityLevel());
        // Without VIP the history stays at 20 entries whatever is stored.
        Assert.Equal(20, reread.GetHistoryLimit());

        // Restored, so ANewDatabaseGetsItsTablesAndDefaultRows still finds 100.
        settings.HistoryLimit = 100;
        service.SaveAudioUserSettings(settings);
    }

    [Fact]
    public void HistoryKeepsTheNewestWithinTheLimitAndOneRowPerSound()
    {
        var sounds = AddSounds("a1.wav", "a2.wav", "a3.wav", "a4.wav");
        var history = new PlaybackHistoryService();
        foreach (var sound in sounds)
        {
            history.Add(sound, 3);
        }
        history.Add(sounds[1], 3);

        var snapshot = history.GetSnapshot().Select(e => e.Sound!.Id).ToList();
        // After four adds with limit 3, a1 falls out. Adding a2 again moves it to the front,
        // giving a2, a4, a3.
        Assert.Equal([sounds[1].Id, sounds[3].Id, sounds[2].Id], snapshot);
        // The repeated sound keeps one row, whose PlayCount rises to 2.
        Assert.Equal(2, AppDbContext.Instance.PlaybackHistoryItems.AsNoTracking().Single(i => i.SoundId == sounds[1].Id).PlayCount);
        Assert.NotNull(history.GetSnapshot()[0].Sound!.GetFullPath());

        // An Add made while this mutation scope is open leaves no entry for a1.
        using (SoundLibrarySystem.TryBeginLibraryMutation())
        {
            history.Add(sounds[0], 3);
        }
        Assert.DoesNotContain(sounds[0].Id, history.GetSnapshot().Select(e => e.Sound!.Id));
    }
}
