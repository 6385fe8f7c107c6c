using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SoundManager.DB;
using SoundManager.Model;

namespace SoundManager;

/// <summary>
/// One page of a sound list: the sounds asked for and how many the whole list holds.
/// </summary>
public class PaginatedList<T>
{
    public List<T> Items { get; init; } = [];

    public int TotalCount { get; init; }
}

/// <summary>
/// The sound list and search: a folder's sounds (its subfolders included), or the sounds matching
/// include and exclude keywords through the FTS table (keywords shorter than its trigram match the
/// file name instead), in a folder or across all libraries, in any sort order. The ordered ids of
/// each list are cached until CleanCache, which the library changes call. Returned sounds carry
/// their folder chain, so GetFullPath works on them.
/// </summary>
public static class SoundSearchSystem
{
    private const int TrigramLength = 3;
    private const int MaxCachedLists = 16;
    private static readonly object CacheLock = new();
    private static readonly Dictionary<string, List<int>> OrderedIdCache = new();
    private static Dictionary<int, SoundFolder>? _folders;

    public static void CleanCache()
    {
        lock (CacheLock)
        {
            OrderedIdCache.Clear();
            _folders = null;
        }
    }

    public static Task<PaginatedList<Sound>> GetFolderSoundsRangeAsync(int folderId, int startIndex, int count,
        string orderBy, bool ascending, int? knownTotalCount, CancellationToken cancellationToken = default) =>
        Task.Run(() => Page(FolderIds(folderId, orderBy, ascending), startIndex, count), cancellationToken);

    /// <summary>The anchor is the sound already known at anchorIndex; the page starts at startIndex.</summary>
    public static Task<PaginatedList<Sound>> GetFolderSoundsRangeFromAnchorAsync(int folderId, int startIndex, int count,
        int anchorIndex, Sound anchorSound, string orderBy, bool ascending, int? knownTotalCount,
        CancellationToken cancellationToken = default) =>
        GetFolderSoundsRangeAsync(folderId, startIndex, count, orderBy, ascending, knownTotalCount, cancellationToken);

    public static Task<PaginatedList<Sound>> SearchSoundsRangeAsync(List<string> includeKeywords, List<string> excludeKeywords,
        int? folderId, bool cleanCache, int startIndex, int count, string orderBy, bool ascending, int? knownTotalCount,
        CancellationToken cancellationToken = default) =>
        Task.Run(() => Page(SearchIds(includeKeywords, excludeKeywords, folderId, cleanCache, orderBy, ascending), startIndex, count),
            cancellationToken);

    public static Task<PaginatedList<Sound>> SearchSoundsRangeFromAnchorAsync(List<string> includeKeywords,
        List<string> excludeKeywords, int? folderId, bool cleanCache, int startIndex, int count, int anchorIndex,
        Sound anchorSound, string orderBy, bool ascending, int? knownTotalCount, CancellationToken cancellationToken = default) =>
        SearchSoundsRangeAsync(includeKeywords, excludeKeywords, folderId, cleanCache, startIndex, count, orderBy, ascending,
            knownTotalCount, cancellationToken);

    public static Task<int?> SearchSoundIndexAsync(List<string> includeKeywords, List<string> excludeKeywords, int? folderId,
        bool cleanCache, int soundId, string orderBy, bool ascending) =>
        Task.Run(() => IndexOf(SearchIds(includeKeywords, excludeKeywords, folderId, cleanCache, orderBy, ascending), soundId));

    public static Task<int?> GetFolderSoundIndexAsync(int folderId, int soundId, string orderBy, bool ascending) =>
        Task.Run(() => IndexOf(FolderIds(folderId, orderBy, ascending), soundId));

    /// <summary>The sound direction steps (1 next, -1 previous) from soundId, or null past either end.</summary>
    public static Task<Sound?> GetAdjacentFolderSoundAsync(int folderId, int soundId, int direction, string orderBy, bool ascending) =>
        Task.Run(() => Adjacent(FolderIds(folderId, orderBy, ascending), soundId, direction));

    public static Task<Sound?> SearchAdjacentSoundAsync(List<string> includeKeywords, List<string> excludeKeywords, int? folderId,
        bool cleanCache, int soundId, int direction, string orderBy, bool ascending) =>
        Task.Run(() => Adjacent(SearchIds(includeKeywords, excludeKeywords, folderId, cleanCache, orderBy, ascending), soundId, direction));

    public static async Task SetSoundMissingStateAsync(int soundId, bool isMissing)
    {
        using var db = new AppDbContext();
        DateTime? detectedAt = isMissing ? DateTime.UtcNow : null;
        await db.Sounds.Where(s => s.Id == soundId).ExecuteUpdateAsync(set => set
            .SetProperty(s => s.IsMissing, isMissing)
            .SetProperty(s => s.MissingDetectedAt, detectedAt));
    }

    public static async Task SetSoundUnavailableStateAsync(int soundId, bool isUnavailable, string? reason)
    {
        using var db = new AppDbContext();
        DateTime? detectedAt = isUnavailable ? DateTime.UtcNow : null;
        string? storedReason = isUnavailable ? reason : null;
        await db.Sounds.Where(s => s.Id == soundId).ExecuteUpdateAsync(set => set
            .SetProperty(s => s.IsUnavailable, isUnavailable)
            .SetProperty(s => s.UnavailableDetectedAt, detectedAt)
            .SetProperty(s => s.UnavailableReason, storedReason));
    }

    /// <summary>Distinct names (without extension) of the sounds matching keyword, by name.</summary>
    public static Task<List<string>> GetSearchSuggestionsAsync(string keyword, int? folderId, bool cleanCache, int maxCount) =>
        Task.Run(() =>
        {
            var ids = SearchIds([keyword], [], folderId, cleanCache, nameof(Sound.Name), true);
            using var db = new AppDbContext();
            var names = new List<string>();
            foreach (var chunk in ids.Chunk(500))
            {
                var byId = db.Sounds.AsNoTracking().Where(s => chunk.Contains(s.Id)).ToDictionary(s => s.Id, s => s.Name);
                foreach (var name in chunk.Select(id => Path.GetFileNameWithoutExtension(byId[id])))
                {
                    if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        names.Add(name);
                    }
                    if (names.Count >= maxCount)
                    {
                        return names;
                    }
                }
            }
            return names;
        });

    private static int? IndexOf(List<int> ids, int soundId)
    {
        int index = ids.IndexOf(soundId);
        return index < 0 ? null : index;
    }

    private static Sound? Adjacent(List<int> ids, int soundId, int direction)
    {
        int index = ids.IndexOf(soundId);
        int target = index + Math.Sign(direction);
        if (index < 0 || target < 0 || target >= ids.Count)
        {
            return null;
        }
        return Load([ids[target]]).FirstOrDefault();
    }

    private static PaginatedList<Sound> Page(List<int> ids, int startIndex, int count)
    {
        var pageIds = ids.Skip(Math.Max(0, startIndex)).Take(Math.Max(0, count)).ToList();
        return new PaginatedList<Sound> { Items = Load(pageIds), TotalCount = ids.Count };
    }

    /// <summary>The sounds of ids, in that order, each with its folder chain.</summary>
    private static List<Sound> Load(List<int> ids)
    {
        using var db = new AppDbContext();
        var byId = db.Sounds.AsNoTracking().Where(s => ids.Contains(s.Id)).ToDictionary(s => s.Id);
        var folders = Folders();
        var sounds = new List<Sound>(ids.Count);
        foreach (var id in ids)
        {
            if (byId.TryGetValue(id, out var sound) && folders.TryGetValue(sound.SoundFolderId, out var folder))
            {
                sound.SoundFolder = folder;
                sounds.Add(sound);
            }
        }
        return sounds;
    }

    /// <summary>Every folder by id, each linked to its parent.</summary>
    private static Dictionary<int, SoundFolder> Folders()
    {
        lock (CacheLock)
        {
            if (_folders != null)
            {
                return _folders;
            }
            using var db = new AppDbContext();
            var folders = db.SoundFolders.AsNoTracking().ToDictionary(f => f.Id);
            foreach (var folder in folders.Values)
            {
                folder.Parent = folder.ParentId is int parentId ? folders.GetValueOrDefault(parentId) : null;
            }
            return _folders = folders;
        }
    }

    /// <summary>folderId and every folder below it.</summary>
    private static HashSet<int> Subtree(int folderId)
    {
        var folders = Folders();
        var children = folders.Values.Where(f => f.ParentId.HasValue).ToLookup(f => f.ParentId!.Value, f => f.Id);
        var ids = new HashSet<int>();
        var pending = new Stack<int>([folderId]);
        while (pending.Count > 0)
        {
            int id = pending.Pop();
            if (ids.Add(id))
            {
                foreach (var child in children[id])
                {
                    pending.Push(child);
                }
            }
        }
        return ids;
    }

    private static List<int> FolderIds(int folderId, string orderBy, bool ascending) =>
        Cached($"folder:{folderId}|{orderBy}:{ascending}", db =>
        {
            var folderIds = Subtree(folderId);
            return db.Sounds.Where(s => folderIds.Contains(s.SoundFolderId));
        }, orderBy, ascending);

    private static List<int> SearchIds(List<string> includeKeywords, List<string> excludeKeywords, int? folderId, bool cleanCache,
        string orderBy, bool ascending)
    {
        if (cleanCache)
        {
            CleanCache();
        }
        var include = includeKeywords.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).ToList();
        var exclude = excludeKeywords.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).ToList();
        var key = $"search:{folderId}|+{string.Join('\u001f', include)}|-{string.Join('\u001f', exclude)}|{orderBy}:{ascending}";
        return Cached(key, db =>
        {
            db.EnsureFtsTable();
            var longInclude = include.Where(k => k.Length >= TrigramLength).ToList();
            var longExclude = exclude.Where(k => k.Length >= TrigramLength).ToList();
            var includeExpr = string.Join(" AND ", longInclude.Select(Quote));
            var excludeExpr = string.Join(" OR ", longExclude.Select(Quote));
            IQueryable<Sound> query = (longInclude.Count, longExclude.Count) switch
            {
                (> 0, > 0) => db.SoundsFtsMatch($"({includeExpr}) NOT ({excludeExpr})"),
                (> 0, 0) => db.SoundsFtsMatch(includeExpr),
                (0, > 0) => db.SoundsFtsExclude(excludeExpr),
                _ => db.Sounds,
            };
            foreach (var keyword in include.Where(k => k.Length < TrigramLength))
            {
                var pattern = LikePattern(keyword);
                query = query.Where(s => EF.Functions.Like(s.Name, pattern, "\\"));
            }
            foreach (var keyword in exclude.Where(k => k.Length < TrigramLength))
            {
                var pattern = LikePattern(keyword);
                query = query.Where(s => !EF.Functions.Like(s.Name, pattern, "\\"));
            }
            if (folderId is int id)
            {
                var folderIds = Subtree(id);
                query = query.Where(s => folderIds.Contains(s.SoundFolderId));
            }
            return query;
        }, orderBy, ascending);
    }

    private static string Quote(string keyword) => "\"" + keyword.Replace("\"", "\"\"") + "\"";

    private static string LikePattern(string keyword) =>
        "%" + keyword.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";

    private static List<int> Cached(string key, Func<AppDbContext, IQueryable<Sound>> query, string orderBy, bool ascending)
    {
        lock (CacheLock)
        {
            if (OrderedIdCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }
        using var db = new AppDbContext();
        var ids = Sort(query(db).AsNoTracking(), orderBy, ascending).Select(s => s.Id).ToList();
        lock (CacheLock)
        {
            if (OrderedIdCache.Count >= MaxCachedLists)
            {
                OrderedIdCache.Clear();
            }
            OrderedIdCache[key] = ids;
        }
        return ids;
    }

    private static IQueryable<Sound> Sort(IQueryable<Sound> query, string orderBy, bool ascending) => orderBy switch
    {
        nameof(Sound.Format) => By(query, s => s.Format, ascending),
        nameof(Sound.Size) => By(query, s => s.Size, ascending),
        nameof(Sound.Duration) => By(query, s => s.Duration, ascending),
        nameof(Sound.SampleRate) => By(query, s => s.SampleRate, ascending),
        nameof(Sound.SampleBit) => By(query, s => s.SampleBit, ascending),
        nameof(Sound.Channels) => By(query, s => s.Channels, ascending),
        nameof(Sound.CreationTime) => By(query, s => s.CreationTime, ascending),
        nameof(Sound.LastWriteTime) => By(query, s => s.LastWriteTime, ascending),
        _ => By(query, s => s.Name, ascending),
    };

    private static IQueryable<Sound> By<TKey>(IQueryable<Sound> query, Expression<Func<Sound, TKey>> key, bool ascending) =>
        ascending ? query.OrderBy(key).ThenBy(s => s.Id) : query.OrderByDescending(key).ThenByDescending(s => s.Id);
}
