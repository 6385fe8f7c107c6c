/*
 * Manages sound libraries in the database: importing a directory tree as a new library, rebuilding
 * one folder subtree from disk, deleting a library, and querying libraries and folder children for
 * display. Import and update share one path. They count importable files on a worker thread, then
 * walk the directory tree depth-first, inserting a folder row and batches of sound rows built from
 * file tags, and finally write each folder's path and totals once its children are done. Both work
 * on the shared context instance inside their own transaction, clear the change tracker after
 * every save, and rebuild the full-text index after commit. Deletion runs on the thread pool with
 * its own context. A one-slot semaphore lets callers hold an exclusive lease while they mutate a
 * library.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SoundManager.DB;
using SoundManager.Model;
using TagLib;
namespace SoundManager;

public static class SoundLibrarySystem
{
    /// <summary>
    /// Extra pause after a blocking progress report, so the status text can paint before CPU-bound
    /// work starts; it is added after the rendered signal or the 1500 ms fallback.
    /// </summary>
    private static readonly TimeSpan ProgressPaintDelay = TimeSpan.FromMilliseconds(80);
    /// <summary>
    /// Successful deletes are logged only when they take at least this long.
    /// </summary>
    private static readonly TimeSpan SlowDeleteLogThreshold = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Per-file progress is clamped to this value, so the file loop never reports 100 even after
    /// the last file.
    /// </summary>
    private const int ImportFileProgressMaxPercent = 99;
    /// <summary>
    /// Number of added sounds held in the change tracker before a save and clear; this bounds
    /// tracked entities on large folders.
    /// </summary>
    private const int SoundSaveBatchSize = 256;
    /// <summary>
    /// Single-slot gate: a CurrentCount of 0 means a lease is out. The import, update and delete
    /// methods below do not take it themselves.
    /// </summary>
    private static readonly SemaphoreSlim LibraryMutationGate = new(1, 1);

    /// <summary>
    /// Reads the count without waiting, so the answer can change as soon as it returns.
    /// </summary>
    public static bool IsLibraryMutationInProgress => LibraryMutationGate.CurrentCount == 0;

    /// <summary>
    /// Wait(0) returns false at once if a lease is held, giving null. Otherwise the caller owns the
    /// returned lease and must dispose it to reopen the gate.
    /// </summary>
    public static IDisposable? TryBeginLibraryMutation()
    {
        if (!LibraryMutationGate.Wait(0))
            return null;
        return new LibraryMutationLease();
    }

    private sealed class LibraryMutationLease : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent. Only the first call, even among racing threads,
            // releases the semaphore, so a second dispose cannot push the count past its maximum
            // of 1, which SemaphoreSlim would reject by throwing.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            LibraryMutationGate.Release();
        }
    }

    public static SoundLibrary[] GetSoundLibrarys()
    {
        // Untracked snapshot of every library with its root folder loaded, sorted by name.
        return AppDbContext.Instance.SoundLibraries.AsNoTracking().Include(s => s.RootFolder).OrderBy(s => s.Name).ToArray();
    }

    public static SoundFolder[] GetSubFolders(int parentFolderId)
    {
        // Root folders have a null ParentId and never match an int id, so only child folders are
        // returned.
        return AppDbContext.Instance.SoundFolders.AsNoTracking().Where(f => f.ParentId == parentFolderId).OrderBy(f => f.Name).ToArray();
    }

    /// <summary>
    /// Tells which direct children of parentFolderId have children of their own, so callers know
    /// which nodes can expand without loading grandchildren.
    /// </summary>
    public static HashSet<int> GetSubFolderIdsWithChildren(int parentFolderId)
    {
        var db = AppDbContext.Instance;
        // Left as an IQueryable rather than materialized, so it is embedded as a subquery and the
        // whole lookup runs as one query.
        var subFolderIds = db.SoundFolders
            .AsNoTracking()
            .Where(f => f.ParentId == parentFolderId)
            .Select(f => f.Id);

        // Example: folders 2 and 3 have parent 1, and folders 5 and 6 have parent 2. The query
        // yields 2 twice, and Distinct collapses that to {2}.
        return db.SoundFolders
            .AsNoTracking()
            .Where(f => f.ParentId.HasValue && subFolderIds.Contains(f.ParentId.Value))
            .Select(f => f.ParentId!.Value)
            .Distinct()
            .ToHashSet();
    }

    /// <summary>
    /// Same check one level higher: the ids of library root folders that have at least one child
    /// folder. Libraries without a root are filtered out.
    /// </summary>
    public static HashSet<int> GetLibraryRootFolderIdsWithChildren()
    {
        var db = AppDbContext.Instance;
        var rootFolderIds = db.SoundLibraries
            .AsNoTracking()
            .Where(library => library.RootFolderId.HasValue)
            .Select(library => library.RootFolderId!.Value);

        return db.SoundFolders
            .AsNoTracking()
            .Where(folder => folder.ParentId.HasValue && rootFolderIds.Contains(folder.ParentId.Value))
            .Select(folder => folder.ParentId!.Value)
            .Distinct()
            .ToHashSet();
    }
    /// <summary>
    /// Membership is tested with FileInfo.Extension, which includes the leading dot; whether case
    /// matters depends on the set's comparer.
    /// </summary>
    static HashSet<string> fileSuffixs => SoundSystem.SupportedFormats;
    /// <summary>
    /// Order matters here. The library row is saved first to get the Id that AlbumArtService needs.
    /// Folders are built next, and the library is then linked to the new root and committed.
    /// Cancellation or any exception rolls all of this back, the library row included, and comes
    /// back as a failed result rather than being thrown.
    /// </summary>
    public static async Task<AddSoundLibraryResult> AddSoundLibrary(
        string rootPath,
        IProgress<ImportProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        SoundSearchSystem.CleanCache();

        var totalStopwatch = Stopwatch.StartNew();
        Log.Info($"Starting library import. RootPath={rootPath}");
        var db = AppDbContext.Instance;
        IDbContextTransaction? transaction = null;

        try
        {
            transaction = await db.Database.BeginTransactionAsync(cancellationToken);
            using var folderScope = ExternalFolderAccessSystem.OpenFolderScope(rootPath);

            var rootDir = new DirectoryInfo(rootPath);
            // Waits for the scanning message to be shown, or 1.5 s, before the blocking file count
            // begins.
            await ReportProgressAndWaitForRenderAsync(
                progress,
                new ImportProgressInfo
                {
                    Percent = 0,
                    CurrentFilePath = "正在扫描文件，请稍后",
                    StageText = "导入中",
                    ShowProgress = false
                });
            // The total becomes the denominator for per-file percentages.
            int totalImportableFiles = await Task.Run(() => CountImportableFiles(rootDir), cancellationToken);
            Log.Info($"Import scan completed. RootPath={rootPath}; TotalImportableFiles={totalImportableFiles}");
            progress?.Report(new ImportProgressInfo
            {
                Percent = 0,
                CurrentFilePath = "准备导入文件",
                ShowProgress = true
            });

            var soundLibrary = new SoundLibrary
            {
                Name = rootDir.Name
            };
            db.SoundLibraries.Add(soundLibrary);
            // Saving assigns the generated Id. Clearing detaches the library so the later Update
            // attaches it fresh.
            await db.SaveChangesAsync(cancellationToken);
            db.ChangeTracker.Clear();

            var albumArtService = new AlbumArtService(soundLibrary.Id, db);
            // One state object is shared by every recursion level, so the processed count
            // accumulates across the whole tree.
            var progressState = new ImportProgressState();

            (int rootFolderId, int importedSoundCount, _) = await Task.Run(
                () => RecursionCreateSoundFolderAsync(
                    db,
                    null,
                    null,
                    rootDir.FullName,
                    rootDir,
                    cancellationToken,
                    totalImportableFiles,
                    progressState,
                    progress,
                    albumArtService),
                cancellationToken);

            // Cancellation between the last recursive save and linking the root is caught here and
            // rolled back by the catch.
            cancellationToken.ThrowIfCancellationRequested();

            // The root folder Id only exists after recursion, so the library is saved a second
            // time to link it.
            soundLibrary.RootFolderId = rootFolderId;
            db.SoundLibraries.Update(soundLibrary);
            await db.SaveChangesAsync(cancellationToken);
            db.ChangeTracker.Clear();

            var importedSoundTotal = importedSoundCount;
            // Commit comes before the full-text rebuild, so the rebuild sees the new sound rows.
            await transaction.CommitAsync(cancellationToken);
            AppDbContext.Instance.RebuildSoundFtsIndex();
            Log.Info($"Album import succeeded. RootPath={rootPath}; ImportedSoundCount={importedSoundTotal}; Elapsed={totalStopwatch.Elapsed}");
            totalStopwatch.Stop();
            // Import generates no previews, so the preview count is 0.
            return new AddSoundLibraryResult
            {
                succeed = true,
                soundLibrary = soundLibrary,
                elapsed = totalStopwatch.Elapsed,
                generatedPreviewCount = 0
            };
        }
        catch (OperationCanceledException)
        {
            totalStopwatch.Stop();
            // The transaction is null only if starting it was cancelled or threw.
            if (transaction != null)
                await transaction.RollbackAsync();
            Log.Info($"Album import canceled. RootPath={rootPath}; Elapsed={totalStopwatch.Elapsed}");
            return new AddSoundLibraryResult
            {
                succeed = false,
                errorMessage = "操作被取消",
                elapsed = totalStopwatch.Elapsed
            };
        }
        catch (Exception ex)
        {
            totalStopwatch.Stop();
            if (transaction != null)
                await transaction.RollbackAsync();
            Log.Error($"Album import failed. RootPath={rootPath}; Elapsed={totalStopwatch.Elapsed},Error: {ex.Message}");
            return new AddSoundLibraryResult
            {
                succeed = false,
                errorMessage = ex.Message,
                elapsed = totalStopwatch.Elapsed
            };
        }
        finally
        {
            if (transaction != null)
                await transaction.DisposeAsync();
            // Runs on every outcome, leaving the shared context with no tracked entities for its
            // next user.
            db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// ProcessedImportableFiles counts each supported-extension file visited, including those whose
    /// tags failed to read. LastReportedProgress suppresses repeated percentages.
    /// </summary>
    private sealed class ImportProgressState
    {
        public int ProcessedImportableFiles;
        public int LastReportedProgress;
    }

    /// <summary>
    /// Returns (folder Id, sound count, total bytes) for the whole subtree. The folder row is saved
    /// twice: first to get the Id used by its sounds, its children and its Path, then again with
    /// totals once all descendants are known.
    /// </summary>
    private static async Task<(int, int, long)> RecursionCreateSoundFolderAsync(
        AppDbContext db,
        int? parentId,
        string? parentPath,
        string folderName,
        DirectoryInfo dirInfo,
        CancellationToken cancellationToken,
        int totalImportableFiles,
        ImportProgressState progressState,
        IProgress<ImportProgressInfo>? progress,
        AlbumArtService albumArtService)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var currentFolder = new SoundFolder
        {
            Name = folderName,
            ParentId = parentId,
            UpdateTime = DateTime.UtcNow,
        };
        db.SoundFolders.Add(currentFolder);
        await db.SaveChangesAsync(cancellationToken);
        db.ChangeTracker.Clear();
        // Path is the chain of ancestor Ids, each followed by a slash. For example, root 10 gives
        // "10/", its child 11 gives "10/11/", and grandchild 15 gives "10/11/15/". Deletion
        // matches a subtree with the prefix "10/%".
        string currentFolderPath = parentId == null ? $"{currentFolder.Id}/" : $"{parentPath}{currentFolder.Id}/";

        var soundCount = 0;
        long soundTotalSize = 0;

        // Only files directly in this folder; subfolders are handled by the recursion below.
        var soundFiles = dirInfo.GetFiles();
        var savedSinceClear = 0;
        foreach (var f in soundFiles)
        {
            if (fileSuffixs.Contains(f.Extension))
            {
                var sound = GenerateSoundData(f, currentFolder.Id, albumArtService);
                // Null means tag reading failed. Progress is still advanced so the bar keeps
                // moving.
                if (sound != null)
                {
                    db.Sounds.Add(sound);
                    soundCount++;
                    soundTotalSize += f.Length;
                    // Only added sounds count toward the batch, so unreadable files do not trigger
                    // saves.
                    savedSinceClear++;
                }

                ReportImportProgress(totalImportableFiles, progressState, f.FullName, progress);

                // Example: 600 readable files are saved at 256 and 512, and the remaining 88 are
                // saved after the loop.
                if (savedSinceClear >= SoundSaveBatchSize)
                {
                    await db.SaveChangesAsync(cancellationToken);
                    db.ChangeTracker.Clear();
                    // Called after every save-and-clear of sounds, here and after the final
                    // partial batch.
                    albumArtService.CompleteBatch();
                    savedSinceClear = 0;
                }
            }
        }

        if (savedSinceClear > 0)
        {
            await db.SaveChangesAsync(cancellationToken);
            db.ChangeTracker.Clear();
            albumArtService.CompleteBatch();
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Subfolders named exactly __MACOSX are skipped along with everything beneath them.
        foreach (var subDir in dirInfo.GetDirectories().Where(d => d.Name != "__MACOSX"))
        {
            var (_, subSoundCount, subSoundSize) = await RecursionCreateSoundFolderAsync(
                db,
                currentFolder.Id,
                currentFolderPath,
                subDir.Name,
                subDir,
                cancellationToken,
                totalImportableFiles,
                progressState,
                progress,
                albumArtService);
            // Totals roll up, so a folder's count and size include all its descendants.
            soundCount += subSoundCount;
            soundTotalSize += subSoundSize;
        }

        currentFolder.SoundCount = soundCount;
        currentFolder.SoundTotalSize = soundTotalSize;
        currentFolder.UpdateTime = DateTime.UtcNow;
        currentFolder.Path = currentFolderPath;
        // The earlier Clear detached currentFolder, so Update reattaches it as modified.
        db.SoundFolders.Update(currentFolder);
        await db.SaveChangesAsync(cancellationToken);
        db.ChangeTracker.Clear();

        return (currentFolder.Id, soundCount, soundTotalSize);
    }

    /// <summary>
    /// Builds an unsaved Sound from file-system metadata plus tags. It returns null if TagLib
    /// cannot open or read the file. Album art errors are swallowed, leaving the sound without art.
    /// </summary>
    private static Sound? GenerateSoundData(FileInfo fileInfo, int soundFolderId, AlbumArtService albumArtService)
    {
        var sound = new Sound
        {
            Name = fileInfo.Name,
            SoundFolderId = soundFolderId,
            Format = fileInfo.Extension.ToLowerInvariant(),
            WaveformPreviewStatus = WaveformPreviewStatus.None,
            IsMissing = false,
            MissingDetectedAt = null,
            IsUnavailable = false,
            UnavailableDetectedAt = null,
            UnavailableReason = null,
            Size = fileInfo.Length,
            CreationTime = fileInfo.CreationTime,
            LastWriteTime = fileInfo.LastWriteTime,
        };

        try
        {
            using var tagFile = TagLib.File.Create(fileInfo.FullName);

            sound.Duration = tagFile.Properties.Duration;
            sound.Channels = tagFile.Properties.AudioChannels;
            sound.SampleRate = tagFile.Properties.AudioSampleRate;
            sound.SampleBit = tagFile.Properties.BitsPerSample;

            sound.Album = tagFile.Tag.Album;
            sound.Title = tagFile.Tag.Title;
            sound.Subtitle = tagFile.Tag.Subtitle;
            sound.Comment = tagFile.Tag.Comment;
            sound.Copyright = tagFile.Tag.Copyright;

            // Multi-valued tags are joined with "/"; an empty array becomes an empty string.
            sound.Composers = string.Join("/", tagFile.Tag.Composers);
            sound.AlbumArtists = string.Join("/", tagFile.Tag.AlbumArtists);
            sound.Artists = string.Join("/", tagFile.Tag.Artists);
            sound.Genres = string.Join("/", tagFile.Tag.Genres);
            sound.Grouping = tagFile.Tag.Grouping;

            try
            {
                var pictures = tagFile.Tag.Pictures;
                if (pictures is { Length: > 0 })
                {
                    // Prefers the front cover and falls back to the first embedded picture.
                    var picture = pictures.FirstOrDefault(p => p.Type == PictureType.FrontCover) ?? pictures[0];
                    albumArtService.ApplyAlbumArt(sound, picture.Data.Data);
                }
            }
            catch
            {
            }
        }
        catch (Exception)
        {
            // An unreadable file produces no Sound and is left out of the library.
            return null;
        }

        return sound;
    }
    
    /// <summary>
    /// Lazily yields the Ids of saved sounds (Id &gt; 0) in a folder tree, depth-first with each
    /// folder's sounds before its children's. Only already-loaded Sounds and Children navigations
    /// are seen, and a null folder yields nothing.
    /// </summary>
    static IEnumerable<int> CollectSoundIds(SoundFolder? folder)
    {
        if (folder == null)
        {
            yield break;
        }

        if (folder.Sounds != null)
        {
            foreach (var s in folder.Sounds)
            {
                if (s.Id > 0)
                    yield return s.Id;
            }
        }

        if (folder.Children == null)
        {
            yield break;
        }

        foreach (var child in folder.Children)
        {
            foreach (var soundId in CollectSoundIds(child))
                yield return soundId;
        }
    }

    /// <summary>
    /// Walks the entire tree, which is why callers wrap it in Task.Run. Any file whose full path
    /// contains "__MACOSX" anywhere is excluded.
    /// </summary>
    private static int CountImportableFiles(DirectoryInfo rootDir) =>
        rootDir.EnumerateFiles("*", SearchOption.AllDirectories)
            .Where(f => !f.FullName.Contains("__MACOSX"))
            .Count(f => fileSuffixs.Contains(f.Extension));

    /// <summary>
    /// Increments the shared counter and reports only when the integer percentage changes, so at
    /// most one report per percent from 1 to 99 reaches the sink, however many files there are.
    /// </summary>
    private static void ReportImportProgress(
        int totalImportableFiles,
        ImportProgressState progressState,
        string currentFilePath,
        IProgress<ImportProgressInfo>? progress)
    {
        // With no sink, even the counter is not advanced.
        if (progress == null)
            return;

        progressState.ProcessedImportableFiles++;

        // A zero total with files still found reports 99 once and then stays silent.
        if (totalImportableFiles <= 0)
        {
            if (progressState.LastReportedProgress != ImportFileProgressMaxPercent)
            {
                progressState.LastReportedProgress = ImportFileProgressMaxPercent;
                progress.Report(new ImportProgressInfo
                {
                    Percent = ImportFileProgressMaxPercent,
                    CurrentFilePath = currentFilePath
                });
            }
            return;
        }

        // Example: the 3rd of 7 files gives floor(3 * 99 / 7) = floor(42.43) = 42.
        int percent = (int)Math.Floor(
            progressState.ProcessedImportableFiles * ImportFileProgressMaxPercent * 1d / totalImportableFiles);
        // Clamps when more files are processed than were counted, such as files added after the
        // scan.
        percent = Math.Clamp(percent, 0, ImportFileProgressMaxPercent);

        // LastReportedProgress starts at 0, so files that round down to 0 are never reported.
        if (percent == progressState.LastReportedProgress)
            return;

        progressState.LastReportedProgress = percent;
        progress.Report(new ImportProgressInfo
        {
            Percent = percent,
            CurrentFilePath = currentFilePath
        });
    }

    /// <summary>
    /// Sends a report carrying a completion source for the receiver to complete once it has
    /// rendered. It waits for that or 1.5 s, whichever comes first, then for the paint delay. It
    /// returns at once when there is no sink.
    /// </summary>
    private static async Task ReportProgressAndWaitForRenderAsync(
        IProgress<ImportProgressInfo>? progress,
        ImportProgressInfo info)
    {
        if (progress == null)
            return;

        // RunContinuationsAsynchronously keeps the receiver's completion call from running this
        // method's continuation inline on the receiver's thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        progress.Report(new ImportProgressInfo
        {
            Percent = info.Percent,
            CurrentFilePath = info.CurrentFilePath,
            StageText = info.StageText,
            ShowProgress = info.ShowProgress,
            RenderedCompletion = completion
        });

        // If the receiver never completes the task, the delay caps the wait and the source is
        // abandoned.
        await Task.WhenAny(completion.Task, Task.Delay(1500));
        await Task.Delay(ProgressPaintDelay);
    }

    /// <summary>
    /// Rebuilds one folder subtree from folderPath. The old folder row is removed, a new one with a
    /// new Id is built under the same parent, ancestor totals are shifted by the difference, and
    /// this library's unreferenced album art is deleted. All of this happens in one transaction. A
    /// folder with no parent is the library root, so the library is relinked.
    /// </summary>
    public static async Task<UpdateSoundFolderResult> UpdateSoundLibrary(
        SoundLibrary soundLibrary,
        string folderPath,
        SoundFolder folder,
        CancellationToken cancellationToken,
        IProgress<ImportProgressInfo>? progress = null)
    {
        SoundSearchSystem.CleanCache();

        var totalStopwatch = Stopwatch.StartNew();
        var db = AppDbContext.Instance;
        IDbContextTransaction? transaction = null;

        try
        {
            transaction = await db.Database.BeginTransactionAsync(cancellationToken);

            // Pending waveform preview jobs for the old sounds are cancelled before their folder
            // row is removed.
            if (folder?.Id > 0)
            {
                var oldSoundIds = GetSoundIdsForFolderTree(db, folder.Id);
                if (oldSoundIds.Count > 0)
                    WaveformPreviewBackgroundQueue.Cancel(oldSoundIds);
            }

            using var folderScope = ExternalFolderAccessSystem.OpenFolderScope(folderPath);

            await ReportProgressAndWaitForRenderAsync(
                progress,
                new ImportProgressInfo
                {
                    Percent = 0,
                    CurrentFilePath = "正在扫描文件，请稍后",
                    StageText = "更新中",
                    ShowProgress = false
                });

            var rootDir = new DirectoryInfo(folderPath);
            int totalImportableFiles = await Task.Run(() => CountImportableFiles(rootDir), cancellationToken);
            progress?.Report(new ImportProgressInfo
            {
                Percent = 0,
                CurrentFilePath = "准备更新文件",
                ShowProgress = true
            });

            // Read before the folder is removed, because they shape the rebuilt folder and the
            // total adjustment.
            int? parentId = folder.ParentId;
            var oldSoundCount = folder.SoundCount;
            var oldSoundTotalSize = folder.SoundTotalSize;
            var folderName = folder.Name;
            string? parentPath = null;
            if (parentId.HasValue)
            {
                // Gives the rebuilt folder's Path its prefix; for example, parent "10/11/" and new
                // Id 42 give "10/11/42/".
                parentPath = await db.SoundFolders.AsNoTracking().Where(f => f.Id == parentId.Value).Select(f => f.Path).FirstOrDefaultAsync(cancellationToken);
            }
            db.SoundFolders.Remove(folder!);
            await db.SaveChangesAsync(cancellationToken);
            db.ChangeTracker.Clear();

            var progressState = new ImportProgressState();

            var albumArtService = new AlbumArtService(soundLibrary.Id, db);
            // The returned count and size describe the new subtree only.
            var (folderId, newSoundCount, newSoundTotalSize) = await Task.Run(
                () => RecursionCreateSoundFolderAsync(
                        db,
                        parentId,
                        parentPath,
                        folderName,
                        rootDir,
                        cancellationToken,
                        totalImportableFiles,
                        progressState,
                        progress,
                        albumArtService),
                cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();

            if (!parentId.HasValue)
            {
                soundLibrary.RootFolderId = folderId;
                // The old root is deleted; a navigation still pointing at it would be attached and
                // updated along with the library.
                soundLibrary.RootFolder = null;
                db.SoundLibraries.Update(soundLibrary);
                await db.SaveChangesAsync(cancellationToken);
                db.ChangeTracker.Clear();
            }

            // A root folder has no ancestors. For nested folders only the difference propagates:
            // for example, 120 sounds of 500 MB becoming 130 of 540 MB adds 10 sounds and 40 MB to
            // each ancestor.
            if (parentId.HasValue && (oldSoundCount != newSoundCount || oldSoundTotalSize != newSoundTotalSize))
            {
                var countDifference = newSoundCount - oldSoundCount;
                var sizeDifference = newSoundTotalSize - oldSoundTotalSize;
                var parentFolder = await db.SoundFolders.FindAsync(new object[] { parentId.Value }, cancellationToken);
                if (parentFolder != null)
                {
                    await UpdateCountAndSizeAsync(db, countDifference, sizeDifference, parentFolder, cancellationToken);
                }
            }

            // Runs after the new sounds exist, so art those sounds reference is kept.
            var removedAlbumArtCount = await CleanupUnreferencedAlbumArtsAsync(db, soundLibrary.Id, cancellationToken);
            if (removedAlbumArtCount > 0)
                Log.Info($"更新音效库清理无引用封面,音效库Id:{soundLibrary.Id},数量:{removedAlbumArtCount}");
            await transaction.CommitAsync(cancellationToken);
            AppDbContext.Instance.RebuildSoundFtsIndex();
            totalStopwatch.Stop();
            return new UpdateSoundFolderResult
            {
                succeed = true,
                // The old folder row is deleted; the caller gets the rebuilt one.
                soundFolder = await db.SoundFolders.AsNoTracking().FirstOrDefaultAsync(f => f.Id == folderId, cancellationToken),
                elapsed = totalStopwatch.Elapsed,
            };
        }
        catch (OperationCanceledException)
        {
            totalStopwatch.Stop();
            if (transaction != null)
                await transaction.RollbackAsync();
            return new UpdateSoundFolderResult
            {
                succeed = false,
                errorMessage = "操作被取消",
                elapsed = totalStopwatch.Elapsed,
            };
        }
        catch (Exception ex)
        {
            totalStopwatch.Stop();
            if (transaction != null)
                await transaction.RollbackAsync();
            return new UpdateSoundFolderResult
            {
                succeed = false,
                errorMessage = ex.Message,
                elapsed = totalStopwatch.Elapsed,
            };
        }
        finally
        {
            if (transaction != null)
                await transaction.DisposeAsync();
            db.ChangeTracker.Clear();
        }
    }

    /// <summary>
    /// Set-based delete in the database of this library's album art rows that no Sound references.
    /// It bypasses the change tracker and returns the number of rows deleted.
    /// </summary>
    private static Task<int> CleanupUnreferencedAlbumArtsAsync(AppDbContext db, int soundLibraryId, CancellationToken cancellationToken) =>
        db.AlbumArts
            .Where(albumArt =>
                albumArt.SoundLibraryId == soundLibraryId &&
                !db.Sounds.Any(sound => sound.AlbumArtId == albumArt.Id))
            .ExecuteDeleteAsync(cancellationToken);

    // 递归更新父文件夹的计数和总大小
    private static async Task UpdateCountAndSizeAsync(AppDbContext db, int countAdd, long sizeAdd, SoundFolder soundFolder, CancellationToken cancellationToken)
    {
        // Adds the deltas to this folder, saves it, then repeats on each ancestor by ParentId
        // until it reaches a root or a missing parent, with one save per level.
        soundFolder.SoundCount += countAdd;
        soundFolder.SoundTotalSize += sizeAdd;
        db.SoundFolders.Update(soundFolder);
        await db.SaveChangesAsync(cancellationToken);
        db.ChangeTracker.Clear();
        if (soundFolder.ParentId.HasValue)
        {
            // After the Clear nothing is tracked, so FindAsync reads the parent from the database.
            var parent = await db.SoundFolders.FindAsync(new object[] { soundFolder.ParentId.Value }, cancellationToken);
            if (parent != null)
            {
                await UpdateCountAndSizeAsync(db, countAdd, sizeAdd, parent, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Invalid ids return a completed failure without touching the database; otherwise the
    /// synchronous delete runs on the thread pool.
    /// </summary>
    public static Task<DeleteSoundLibraryResult> DeleteSoundLibraryAsync(int soundLibraryId, int rootFolderId,
        IProgress<ImportProgressInfo>? progress = null)
    {
        if (soundLibraryId <= 0 || rootFolderId <= 0)
            return Task.FromResult(new DeleteSoundLibraryResult
            {
                succeed = false,
                errorMessage = "删除目标无效"
            });

        return Task.Run(() => DeleteSoundLibraryCore(soundLibraryId, rootFolderId, progress));
    }

    /// <summary>
    /// Uses a new context, disposed at the end, rather than the shared instance. It checks that the
    /// library exists and that its root matches rootFolderId, cancels waveform jobs for every sound
    /// in the tree, then deletes the root folder and library and rebuilds the index in one
    /// transaction. Exceptions are logged and returned as a result.
    /// </summary>
    private static DeleteSoundLibraryResult DeleteSoundLibraryCore(int soundLibraryId, int rootFolderId,
        IProgress<ImportProgressInfo>? progress)
    {
        SoundSearchSystem.CleanCache();

        var stopwatch = Stopwatch.StartNew();
        var dataDeleted = false;

        try
        {
            using var db = new AppDbContext();

            var soundLibrary = db.SoundLibraries
                .Include(item => item.RootFolder)
                .FirstOrDefault(item => item.Id == soundLibraryId);
            if (soundLibrary == null)
            {
                stopwatch.Stop();
                Log.Warning($"[LibraryDelete] Event:TargetMissing;LibraryId:{soundLibraryId};RootFolderId:{rootFolderId};ElapsedMs:{stopwatch.ElapsedMilliseconds}");
                return new DeleteSoundLibraryResult
                {
                    succeed = false,
                    targetMissing = true,
                    errorMessage = "要删除的音效库不存在",
                    elapsed = stopwatch.Elapsed
                };
            }

            // Also rejects a root id that no longer matches, such as after an update gave the
            // library a new root folder.
            if (soundLibrary.RootFolder == null || soundLibrary.RootFolderId != rootFolderId)
            {
                stopwatch.Stop();
                Log.Warning($"[LibraryDelete] Event:TargetMismatch;LibraryId:{soundLibraryId};RootFolderId:{rootFolderId};ElapsedMs:{stopwatch.ElapsedMilliseconds}");
                return new DeleteSoundLibraryResult
                {
                    succeed = false,
                    errorMessage = "要删除的音效库与目录不匹配",
                    elapsed = stopwatch.Elapsed
                };
            }

            progress?.Report(new ImportProgressInfo
            {
                StageText = "删除中",
                CurrentFilePath = "正在准备删除，请稍后",
                ShowProgress = false
            });

            var rootFolderPath = soundLibrary.RootFolder.Path;
            List<int> soundIdsToCancel;
            // Without a stored Path, falls back to a walk by ParentId. With one, a single prefix
            // match finds the root and all its descendants; for example, "10/" matches "10/",
            // "10/11/" and "10/11/15/".
            if (string.IsNullOrWhiteSpace(rootFolderPath))
            {
                soundIdsToCancel = GetSoundIdsForFolderTree(db, rootFolderId);
            }
            else
            {
                var folderIds = db.SoundFolders
                    .AsNoTracking()
                    .Where(folder => EF.Functions.Like(folder.Path, rootFolderPath + "%"))
                    .Select(folder => folder.Id);

                soundIdsToCancel = db.Sounds
                    .AsNoTracking()
                    .Where(sound => folderIds.Contains(sound.SoundFolderId))
                    .Select(sound => sound.Id)
                    .ToList();
            }

            if (soundIdsToCancel.Count > 0)
                WaveformPreviewBackgroundQueue.Cancel(soundIdsToCancel);

            progress?.Report(new ImportProgressInfo
            {
                StageText = "删除中",
                CurrentFilePath = "正在清理音效数据，请稍后",
                ShowProgress = false
            });

            using var transaction = db.Database.BeginTransaction();
            // Only the root folder and the library are removed explicitly; descendant folders and
            // sounds are not loaded here.
            db.SoundFolders.Remove(soundLibrary.RootFolder);
            db.SoundLibraries.Remove(soundLibrary);
            db.SaveChanges();

            progress?.Report(new ImportProgressInfo
            {
                StageText = "删除中",
                CurrentFilePath = "正在更新搜索索引，请稍后",
                ShowProgress = false
            });
            // The rebuild runs before commit, inside the transaction.
            db.RebuildSoundFtsIndex();

            transaction.Commit();
            // Set only after commit, so the failure log shows whether the data had already been
            // deleted.
            dataDeleted = true;

            stopwatch.Stop();
            if (stopwatch.Elapsed >= SlowDeleteLogThreshold)
                Log.Info($"[LibraryDelete] Event:SlowCompleted;LibraryId:{soundLibraryId};SoundCount:{soundIdsToCancel.Count};TotalElapsedMs:{stopwatch.ElapsedMilliseconds}");
            return new DeleteSoundLibraryResult
            {
                succeed = true,
                dataDeleted = true,
                elapsed = stopwatch.Elapsed
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            Log.Error($"[LibraryDelete] Event:Failed;LibraryId:{soundLibraryId};DataDeleted:{dataDeleted};TotalElapsedMs:{stopwatch.ElapsedMilliseconds};ExceptionType:{ex.GetType().Name};Message:{ex.Message}");

            return new DeleteSoundLibraryResult
            {
                succeed = false,
                dataDeleted = dataDeleted,
                errorMessage = ex.Message,
                elapsed = stopwatch.Elapsed
            };
        }
    }

    /// <summary>
    /// Breadth-first walk by ParentId, running two queries per folder: one for its sound Ids and
    /// one for its child folder Ids. The root's own sounds are included.
    /// </summary>
    private static List<int> GetSoundIdsForFolderTree(AppDbContext db, int rootFolderId)
    {
        var result = new List<int>();
        var queue = new Queue<int>();
        queue.Enqueue(rootFolderId);

        while (queue.Count > 0)
        {
            var folderId = queue.Dequeue();

            result.AddRange(db.Sounds
                .AsNoTracking()
                .Where(s => s.SoundFolderId == folderId)
                .Select(s => s.Id)
                .ToList());

            var childFolderIds = db.SoundFolders
                .AsNoTracking()
                .Where(f => f.ParentId == folderId)
                .Select(f => f.Id)
                .ToList();

            foreach (var childId in childFolderIds)
                queue.Enqueue(childId);
        }

        return result;
    }
}
