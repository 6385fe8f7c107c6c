/*
 * Keeps the user's audio settings record and the ordered list of audio column items in the shared
 * database context, caching each in memory behind one lock and handing out copies only. The first
 * read of each loads it from the database, creating a default row or a default item list when none
 * exists. Saves write through the context and replace the cache with the saved values. Items are
 * normalized against a fixed definition table: unknown or duplicate titles are dropped, missing
 * ones are added, and SortOrder is renumbered from 0. Getter helpers derive single values, falling
 * back to defaults for blank or non-positive values and, for some limits, for non-VIP users.
 */
using Microsoft.EntityFrameworkCore;
using SoundManager.DB;
using SoundManager.Model;

namespace SoundManager.Systems
{
    public sealed class SettingsService
    {
        /// <summary>
        /// Used both when a stored value is zero or negative and, in the export backup getters,
        /// whenever the user state does not report VIP.
        /// </summary>
        public const int DefaultExportBackupMaxCount = 10;
        public const int DefaultExportBackupMaxSizeMb = 50;

        /// <summary>
        /// Both caches are read and written only under this lock, and the get, save and load
        /// database work also runs inside it.
        /// </summary>
        private readonly object _syncRoot = new();
        /// <summary>
        /// Null means not loaded yet or invalidated; the cached instance itself is never returned
        /// to callers.
        /// </summary>
        private AudioUserSettings? _audioUserSettingsCache;
        private List<AudioTermItem>? _audioTermItemsCache;
        public AudioUserSettings GetAudioUserSettings()
        {
            lock (_syncRoot)
            {
                // If the load throws, the cache stays null and the next call retries the load.
                _audioUserSettingsCache ??= ExecuteAudioUserSettingsOperation(LoadAudioUserSettingsCore);
                // A copy is returned so that edits by the caller do not change the cache until
                // they are saved.
                return CloneAudioUserSettings(_audioUserSettingsCache);
            }
        }

        public void SaveAudioUserSettings(AudioUserSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            lock (_syncRoot)
            {
                // The cache is replaced only after SaveChanges returns; if the delegate throws,
                // the previous cache is kept.
                _audioUserSettingsCache = ExecuteAudioUserSettingsOperation(() =>
                {
                    var db = CreateDbContext();
                    // A tracked query, so edits made to targetSettings are written by SaveChanges;
                    // the row is created on the first save if none exists.
                    var targetSettings = db.AudioUserSettings.FirstOrDefault();
                    if (targetSettings == null)
                    {
                        targetSettings = new AudioUserSettings();
                        db.AudioUserSettings.Add(targetSettings);
                    }

                    // The cache receives the defaulted values from ApplyAudioUserSettings, not the
                    // raw input.
                    ApplyAudioUserSettings(targetSettings, settings);
                    db.SaveChanges();
                    return CloneAudioUserSettings(targetSettings);
                });
            }
        }

        public IReadOnlyList<AudioTermItem> GetAudioTermItems()
        {
            lock (_syncRoot)
            {
                _audioTermItemsCache ??= ExecuteAudioTermItemsOperation(LoadAudioTermItemsCore);
                return _audioTermItemsCache.Select(CloneAudioTermItem).ToList();
            }
        }

        public void SaveAudioTermItems(IEnumerable<AudioTermItem> items)
        {
            ArgumentNullException.ThrowIfNull(items);

            lock (_syncRoot)
            {
                // The caller's objects are copied first, and this copy is what the failure log
                // reports as the input.
                var incoming = items.Select(CloneAudioTermItem).ToList();
                // Normalized outside the delegate; the same list is both written to the database
                // and kept as the new cache.
                var snapshot = NormalizeAudioTermItems(incoming);
                _audioTermItemsCache = ExecuteAudioTermItemsOperation(() =>
                {
                    var db = CreateDbContext();
                    // Items are included so that existing rows can be matched by Id and removed.
                    var settings = db.AudioTermSettings
                        .Include(s => s.Items)
                        .FirstOrDefault();
                    if (settings == null)
                    {
                        settings = new AudioTermSettings();
                        db.AudioTermSettings.Add(settings);
                    }

                    settings.Items ??= [];
                    // Grouping first means duplicate stored Ids do not make ToDictionary throw;
                    // the first item with each Id wins.
                    var existingItems = settings.Items
                        .GroupBy(i => i.Id)
                        .ToDictionary(g => g.Key, g => g.First());
                    // Upsert by Id: for example, a snapshot item with Id 17 and no stored match
                    // becomes a new item, while a matching item has its fields overwritten.
                    foreach (var snapshotItem in snapshot)
                    {
                        if (!existingItems.TryGetValue(snapshotItem.Id, out var item))
                        {
                            item = new AudioTermItem { Id = snapshotItem.Id };
                            settings.Items.Add(item);
                        }

                        item.Title = snapshotItem.Title;
                        item.IsDisabled = snapshotItem.IsDisabled;
                        item.SortOrder = snapshotItem.SortOrder;
                        item.Width = snapshotItem.Width;
                    }

                    // Stored items whose Id is absent from the snapshot are taken out of the
                    // navigation collection.
                    var keepIds = snapshot.Select(i => i.Id).ToHashSet();
                    var removedItems = settings.Items.Where(i => !keepIds.Contains(i.Id)).ToList();
                    foreach (var removedItem in removedItems)
                    {
                        settings.Items.Remove(removedItem);
                    }

                    try
                    {
                        db.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        Log.Info($"保存音频词条配置失败,原因:{ex},传入:{DescribeAudioTermItems(incoming)},归一化:{DescribeAudioTermItems(snapshot)},数据库现有:{DescribeAudioTermItems(settings.Items)}");
                        // The context is shared: the failed changes are dropped so no later save
                        // commits or fails on them.
                        db.ChangeTracker.Clear();
                        throw;
                    }

                    // The detached snapshot becomes the cache rather than the tracked entities.
                    return snapshot;
                });
            }
        }
        public string GetTriggerPlayMode()
        {
            var settings = GetAudioUserSettings();
            // A blank stored mode falls back to the same default that ApplyAudioUserSettings
            // writes.
            return string.IsNullOrWhiteSpace(settings.TriggerPlayMode) ? "鼠标双击播放" : settings.TriggerPlayMode;
        }

        public int GetHistoryLimit()
        {
            var settings = GetAudioUserSettings();
            // Without a user state, or when it is not VIP, the limit is 20 whatever is stored; VIP
            // users get the stored value unless it is zero or negative.
            if (!(UserSystem.userState?.IsVip ?? false))
                return 20;
            return settings.HistoryLimit <= 0 ? 20 : settings.HistoryLimit;
        }

        public string GetExportPath()
        {
            return GetAudioUserSettings().ExportPath?.Trim() ?? string.Empty;
        }

        public bool IsExportSaveEnabled()
        {
            return GetAudioUserSettings().ExportSaveEnabled;
        }

        public int GetExportBackupMaxCount()
        {
            // The VIP check comes first, so non-VIP callers never load the settings here.
            if (!(UserSystem.userState?.IsVip ?? false))
                return DefaultExportBackupMaxCount;
            var settings = GetAudioUserSettings();
            return settings.ExportBackupMaxCount <= 0 ? DefaultExportBackupMaxCount : settings.ExportBackupMaxCount;
        }

        public int GetExportBackupMaxSizeMb()
        {
            if (!(UserSystem.userState?.IsVip ?? false))
                return DefaultExportBackupMaxSizeMb;
            var settings = GetAudioUserSettings();
            return settings.ExportBackupMaxSizeMb <= 0 ? DefaultExportBackupMaxSizeMb : settings.ExportBackupMaxSizeMb;
        }

        public WaveformDensityLevel GetWaveformDensityLevel()
        {
            return GetAudioUserSettings().WaveformDensityLevel;
        }

        public int GetWaveformPreviewBarCount()
        {
            // Any level other than Medium or High maps to 20 bars.
            return GetWaveformDensityLevel() switch
            {
                WaveformDensityLevel.Medium => 30,
                WaveformDensityLevel.High => 50,
                _ => 20
            };
        }
        /// <summary>
        /// Forces the next GetAudioUserSettings call to reload from the database.
        /// </summary>
        public void InvalidateAudioUserSettings()
        {
            lock (_syncRoot)
            {
                _audioUserSettingsCache = null;
            }
        }

        public void InvalidateAudioTermItems()
        {
            lock (_syncRoot)
            {
                _audioTermItemsCache = null;
            }
        }

        /// <summary>
        /// Every call returns the same instance, so tracked entities and pending changes carry over
        /// between operations.
        /// </summary>
        private static AppDbContext CreateDbContext()
        {
            return AppDbContext.Instance;
        }

        private static AudioUserSettings LoadAudioUserSettingsCore()
        {
            var db = CreateDbContext();
            // Read untracked; when there is no row, a new one with the model defaults is added and
            // saved, and a copy of it is returned.
            var settings = db.AudioUserSettings.AsNoTracking().FirstOrDefault();
            if (settings == null)
            {
                settings = new AudioUserSettings();
                db.AudioUserSettings.Add(settings);
                db.SaveChanges();
            }

            return CloneAudioUserSettings(settings);
        }

        /// <summary>
        /// Runs the delegate directly on the calling thread, with no catch or retry.
        /// </summary>
        private static T ExecuteAudioUserSettingsOperation<T>(Func<T> operation)
        {
            return operation();
        }

        private static List<AudioTermItem> LoadAudioTermItemsCore()
        {
            var db = CreateDbContext();
            var settings = db.AudioTermSettings
                .AsNoTracking()
                .Include(s => s.Items)
                .FirstOrDefault();

            // Ordered by SortOrder before normalization; a missing settings row or a null Items
            // collection gives null.
            var items = settings?.Items?
                .OrderBy(i => i.SortOrder)
                .Select(CloneAudioTermItem)
                .ToList();

            // A non-empty stored list is normalized but not written back; a missing or empty list
            // is replaced by the defaults, which are saved.
            if (items is { Count: > 0 })
            {
                return NormalizeAudioTermItems(items);
            }
            var defaults = GetDefaultAudioTermItems();
            SaveDefaultAudioTermItems(db, defaults);
            return defaults;
        }

        private static T ExecuteAudioTermItemsOperation<T>(Func<T> operation)
        {
            return operation();
        }

        private static void SaveDefaultAudioTermItems(AppDbContext db, List<AudioTermItem> defaults)
        {
            var settings = db.AudioTermSettings
                .Include(s => s.Items)
                .FirstOrDefault();

            if (settings == null)
            {
                settings = new AudioTermSettings();
                db.AudioTermSettings.Add(settings);
            }

            // Clones are stored so that the returned defaults list is not the set of objects
            // tracked by the context.
            settings.Items = defaults.Select(CloneAudioTermItem).ToList();
            db.SaveChanges();
        }
        private static List<AudioTermItem> GetDefaultAudioTermItems()
        {
            // SortOrder comes from the position in the array, so "封面" gets 0 and "文件名" gets 1.
            return DefaultAudioTermDefinitions
                .Select((term, index) => new AudioTermItem
                {
                    Id = term.Id,
                    Title = term.Title,
                    IsDisabled = false,
                    SortOrder = index,
                    Width = term.Width
                })
                .ToList();
        }

        /// <summary>
        /// Example: input sorted as "文件名", an unknown title, "文件名" again, "类型" keeps "文件名" and
        /// "类型"; then missing definitions are added, "封面" is inserted at index 0 before "文件名", and
        /// everything is renumbered.
        /// </summary>
        private static List<AudioTermItem> NormalizeAudioTermItems(IEnumerable<AudioTermItem> items)
        {
            // Matching is by exact Title; any incoming Id is ignored because each output item
            // takes its Id from the definition.
            var definitions = DefaultAudioTermDefinitions.ToDictionary(t => t.Title, StringComparer.Ordinal);
            var seenTitles = new HashSet<string>(StringComparer.Ordinal);
            var normalized = new List<AudioTermItem>();

            foreach (var item in items.OrderBy(i => i.SortOrder))
            {
                if (string.IsNullOrWhiteSpace(item.Title) ||
                    !definitions.TryGetValue(item.Title, out var definition) ||
                    !seenTitles.Add(definition.Title))
                {
                    continue;
                }

                // The user's IsDisabled and Width are kept, and SortOrder follows the filtered
                // position.
                normalized.Add(CreateAudioTermItem(definition, normalized.Count, item.IsDisabled, item.Width));
            }

            foreach (var definition in DefaultAudioTermDefinitions)
            {
                if (!seenTitles.Add(definition.Title))
                {
                    continue;
                }

                var newItem = CreateAudioTermItem(
                    definition,
                    normalized.Count,
                    isDisabled: false,
                    width: definition.Width);

                if (definition.Title == "封面")
                {
                    var fileNameIndex = normalized.FindIndex(item => item.Title == "文件名");
                    // When both are missing, "封面" comes first in the definitions, so "文件名" is not
                    // in the list yet and index 0 is used.
                    normalized.Insert(fileNameIndex >= 0 ? fileNameIndex : 0, newItem);
                }
                else
                {
                    normalized.Add(newItem);
                }
            }

            // Renumbering is needed because Insert shifts the positions of later items.
            for (var i = 0; i < normalized.Count; i++)
            {
                normalized[i].SortOrder = i;
            }

            return normalized;
        }

        private static int GetDefaultAudioTermWidth(string title)
        {
            return title switch
            {
                "封面" => 56,
                "文件名" => 240,
                "波形" => 156,
                "类型" => 120,
                "大小" => 120,
                "时长" => 120,
                "采样速率" => 120,
                "位深" => 120,
                "声道" => 120,
                "专辑" => 140,
                "作者" => 140,
                "标题" => 160,
                "副标题" => 160,
                "描述" => 200,
                "所属音效库" => 160,
                "创建时间" => 140,
                "修改时间" => 140,
                _ => 120
            };
        }
        /// <summary>
        /// A width of zero or less is replaced by the definition's width.
        /// </summary>
        private static AudioTermItem CreateAudioTermItem(AudioTermDefinition definition, int sortOrder, bool isDisabled, int width)
        {
            return new AudioTermItem
            {
                Id = definition.Id,
                Title = definition.Title,
                IsDisabled = isDisabled,
                SortOrder = sortOrder,
                Width = width > 0 ? width : definition.Width
            };
        }

        /// <summary>
        /// Builds a single log line with index, Id, title, flags, sort, width and owner Id for each
        /// item, or "null".
        /// </summary>
        private static string DescribeAudioTermItems(IEnumerable<AudioTermItem>? items)
        {
            return items == null
                ? "null"
                : string.Join(
                    "|",
                    items.Select((term, index) => $"{index}:{term.Id}:{term.Title}:disabled={term.IsDisabled}:sort={term.SortOrder}:width={term.Width}:settings={term.AudioTermSettingsId}"));
        }
        /// <summary>
        /// AutoStartEnabled is always forced to false; blank or null strings and non-positive
        /// limits get defaults, and an undefined density level becomes High.
        /// </summary>
        private static void ApplyAudioUserSettings(AudioUserSettings target, AudioUserSettings source)
        {
            target.TriggerPlayMode = string.IsNullOrWhiteSpace(source.TriggerPlayMode) ? "鼠标双击播放" : source.TriggerPlayMode;
            target.PlaybackDevice = source.PlaybackDevice ?? "默认";
            target.AutoStartEnabled = false;
            target.HistoryLimit = source.HistoryLimit > 0 ? source.HistoryLimit : 20;
            target.ExportSaveEnabled = source.ExportSaveEnabled;
            target.ExportBackupMaxCount = source.ExportBackupMaxCount > 0 ? source.ExportBackupMaxCount : DefaultExportBackupMaxCount;
            target.ExportBackupMaxSizeMb = source.ExportBackupMaxSizeMb > 0 ? source.ExportBackupMaxSizeMb : DefaultExportBackupMaxSizeMb;
            target.ExportFormat = source.ExportFormat ?? "WAV";
            target.ExportBit = source.ExportBit;
            target.ExportHz = source.ExportHz ?? "48kHz";
            target.ExportPath = source.ExportPath ?? string.Empty;
            target.UserDataPath = source.UserDataPath ?? string.Empty;
            target.SkinStyle = source.SkinStyle ?? "默认";
            target.WaveformDensityLevel = Enum.IsDefined(typeof(WaveformDensityLevel), source.WaveformDensityLevel)
                ? source.WaveformDensityLevel
                : WaveformDensityLevel.High;
            target.VipBadgeEnabled = source.VipBadgeEnabled;
        }

        /// <summary>
        /// AutoStartEnabled is again forced to false, so a copy never reports it as true.
        /// </summary>
        private static AudioUserSettings CloneAudioUserSettings(AudioUserSettings source)
        {
            return new AudioUserSettings
            {
                Id = source.Id,
                TriggerPlayMode = source.TriggerPlayMode,
                PlaybackDevice = source.PlaybackDevice,
                AutoStartEnabled = false,
                HistoryLimit = source.HistoryLimit,
                ExportSaveEnabled = source.ExportSaveEnabled,
                ExportBackupMaxCount = source.ExportBackupMaxCount,
                ExportBackupMaxSizeMb = source.ExportBackupMaxSizeMb,
                ExportFormat = source.ExportFormat,
                ExportBit = source.ExportBit,
                ExportHz = source.ExportHz,
                ExportPath = source.ExportPath,
                UserDataPath = source.UserDataPath,
                SkinStyle = source.SkinStyle,
                WaveformDensityLevel = source.WaveformDensityLevel,
                VipBadgeEnabled = source.VipBadgeEnabled
            };
        }
        /// <summary>
        /// Copies the AudioTermSettingsId foreign key value but no navigation reference.
        /// </summary>
        private static AudioTermItem CloneAudioTermItem(AudioTermItem source)
        {
            return new AudioTermItem
            {
                Id = source.Id,
                Title = source.Title,
                IsDisabled = source.IsDisabled,
                SortOrder = source.SortOrder,
                Width = source.Width,
                AudioTermSettingsId = source.AudioTermSettingsId
            };
        }

        /// <summary>
        /// Array order sets the default column order; only these titles survive normalization, and
        /// their Ids override any Ids that were passed in.
        /// </summary>
        private static readonly AudioTermDefinition[] DefaultAudioTermDefinitions =
        [
            new AudioTermDefinition(17, "封面", 56),
            new AudioTermDefinition(1, "文件名", 240),
            new AudioTermDefinition(2, "类型", 120),
            new AudioTermDefinition(5, "波形", 156),
            new AudioTermDefinition(4, "时长", 120),
            new AudioTermDefinition(3, "大小", 120),
            new AudioTermDefinition(6, "采样速率", 120),
            new AudioTermDefinition(7, "位深", 120),
            new AudioTermDefinition(8, "声道", 120),
            new AudioTermDefinition(9, "专辑", 140),
            new AudioTermDefinition(10, "作者", 140),
            new AudioTermDefinition(11, "创建时间", 140),
            new AudioTermDefinition(12, "修改时间", 140),
            new AudioTermDefinition(13, "标题", 160),
            new AudioTermDefinition(14, "副标题", 160),
            new AudioTermDefinition(15, "描述", 200),
            new AudioTermDefinition(16, "所属音效库", 160)
        ];

        private sealed class AudioTermDefinition
        {
            public AudioTermDefinition(int id, string title, int width)
            {
                Id = id;
                Title = title;
                Width = width;
            }

            public int Id { get; }

            public string Title { get; }

            public int Width { get; }
        }
    }
}
