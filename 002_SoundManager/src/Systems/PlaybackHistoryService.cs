/*
 * Records when each sound last started playing and how many times, caps the stored timeline at a
 * given size, and reads it back newest first. Add updates or inserts one row per sound, saves,
 * then deletes every row ranked past the capacity. GetSnapshot loads rows without tracking,
 * rebuilds full folder parent chains from one folder query, and returns copied sounds. Both
 * methods work through the shared AppDbContext.Instance.
 */
using Microsoft.EntityFrameworkCore;
using SoundManager.DB;
using SoundManager.Model;

namespace SoundManager.Systems;

/// <summary>
/// Durable playback-start timeline.
/// </summary>
public sealed class PlaybackHistoryService
{
    public void Add(Sound? sound, int capacity)
    {
        // Nothing is recorded for a null sound, a non-positive id or capacity, or while a library
        // mutation is in progress.
        if (sound is null || sound.Id <= 0 || capacity <= 0) return;
        if (SoundLibrarySystem.IsLibraryMutationInProgress) return;

        AppDbContext db = AppDbContext.Instance;
        DateTime playedAtUtc = DateTime.UtcNow;
        PlaybackHistoryItem? existing = db.PlaybackHistoryItems
            .FirstOrDefault(item => item.SoundId == sound.Id);
        if (existing is null)
        {
            existing = new PlaybackHistoryItem
            {
                SoundId = sound.Id,
                PlayedAtUtc = playedAtUtc,
                PlayCount = 1
            };
            db.PlaybackHistoryItems.Add(existing);
        }
        else
        {
            existing.PlayedAtUtc = playedAtUtc;
            // A stored count of zero or less is treated as one, so a row holding 0 becomes 2,
            // while a row holding 4 becomes 5.
            existing.PlayCount = Math.Max(1, existing.PlayCount) + 1;
        }

        // Saving first puts the new timestamp into the ranking below, so the sound just played
        // sorts first and survives the trim.
        db.SaveChanges();

        // Rows are ranked newest first, with the higher Id winning ties; with capacity 3 and five
        // rows, the two oldest Ids are returned.
        List<long> expiredIds = db.PlaybackHistoryItems
            .OrderByDescending(item => item.PlayedAtUtc)
            .ThenByDescending(item => item.Id)
            .Skip(capacity)
            .Select(item => item.Id)
            .ToList();
        if (expiredIds.Count == 0) return;

        // The expired rows are loaded as tracked entities so RemoveRange can mark them for
        // deletion.
        List<PlaybackHistoryItem> expired = db.PlaybackHistoryItems
            .Where(item => expiredIds.Contains(item.Id))
            .ToList();
        if (expired.Count == 0) return;

        db.PlaybackHistoryItems.RemoveRange(expired);
        db.SaveChanges();
    }

    public IReadOnlyList<PlaybackHistoryEntry> GetSnapshot()
    {
        AppDbContext db = AppDbContext.Instance;
        List<PlaybackHistoryItem> stored = db.PlaybackHistoryItems
            .AsNoTracking()
            .Include(item => item.Sound)
            .ThenInclude(sound => sound.SoundFolder)
            .OrderByDescending(item => item.PlayedAtUtc)
            .ThenByDescending(item => item.Id)
            .ToList();

        // Include gives each sound only its own folder; this step replaces it with a folder whose
        // Parent links reach up the tree.
        HydrateFolderChains(db, stored
            .Where(item => item.Sound is not null)
            .Select(item => item.Sound));

        // Rows whose sound failed to load are left out, and EntryId carries the history row's Id.
        return stored
            .Where(item => item.Sound is not null)
            .Select(item => new PlaybackHistoryEntry
            {
                EntryId = item.Id,
                Sound = Clone(item.Sound)
            })
            .ToList();
    }

    /// <summary>
    /// Hydrate folder paths for a batch of sounds by loading the folder rows in a
    /// single projection and wiring parent references in memory.
    /// </summary>
    private static void HydrateFolderChains(AppDbContext db, IEnumerable<Sound>? sounds)
    {
        List<Sound> all = sounds?.ToList() ?? [];
        if (all.Count == 0) return;

        // Pull folder rows with ParentId in a single projection, then walk
        // the chain in memory.
        List<SoundFolder> all_folders = [.. db.SoundFolders
            .AsNoTracking()
            .Select(f => new SoundFolder
            {
                Id = f.Id,
                Name = f.Name,
                ParentId = f.ParentId,
                SoundCount = f.SoundCount,
                SoundTotalSize = f.SoundTotalSize,
                UpdateTime = f.UpdateTime
            })];
        // Folder rows are keyed by Id so parents and leaves can be found without further queries.
        Dictionary<int, SoundFolder> byId = all_folders.ToDictionary(f => f.Id);

        // Wire parent references.
        foreach (SoundFolder f in all_folders)
        {
            // A folder whose ParentId has no matching row keeps a null Parent, so its chain ends
            // there.
            if (f.ParentId is { } pid && byId.TryGetValue(pid, out SoundFolder? parent))
                f.Parent = parent;
        }

        // Attach the complete chain to each leaf sound.
        foreach (Sound s in all)
        {
            // A sound whose folder Id is not in the table keeps the folder it was loaded with.
            if (byId.TryGetValue(s.SoundFolderId, out SoundFolder? leaf))
                s.SoundFolder = leaf;
        }
    }

    /// <summary>
    /// Scalar values are copied, the waveform array is copied with ToArray, while SoundFolder,
    /// Artists and Composers still point at the source's objects.
    /// </summary>
    private static Sound Clone(Sound source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        SoundFolderId = source.SoundFolderId,
        SoundFolder = source.SoundFolder,
        Duration = source.Duration,
        Channels = source.Channels,
        SampleRate = source.SampleRate,
        SampleBit = source.SampleBit,
        Format = source.Format,
        Album = source.Album,
        Comment = source.Comment,
        Size = source.Size,
        CreationTime = source.CreationTime,
        LastWriteTime = source.LastWriteTime,
        Artists = source.Artists,
        Composers = source.Composers,
        AlbumArtId = source.AlbumArtId,
        WaveformPreview = source.WaveformPreview?.ToArray(),
        WaveformPreviewStatus = source.WaveformPreviewStatus,
        WaveformPreviewUpdatedAt = source.WaveformPreviewUpdatedAt,
        IsMissing = source.IsMissing,
        MissingDetectedAt = source.MissingDetectedAt,
        IsUnavailable = source.IsUnavailable,
        UnavailableDetectedAt = source.UnavailableDetectedAt,
        UnavailableReason = source.UnavailableReason
    };
}
