/*
 * Builds compact waveform previews for stored sounds and saves them back to the database. For one
 * item, it resolves the sound's file path from its folder chain and runs peak analysis on a
 * thread-pool thread. It then writes the bytes with a Ready or Failed status. The batch overloads
 * run this with bounded parallelism and count the successes. Queue cancellation is checked again
 * between stages, so removed items are dropped without a write. Writes from every instance pass
 * through one static semaphore, and a static counter tracks how many items are in flight for
 * logging.
 */
using System.Linq;
using System.Diagnostics;
using System.IO;
using Microsoft.EntityFrameworkCore;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Systems.SoundSystem.Waveform;

namespace SoundManager;

public sealed class WaveformPreviewService : IWaveformPreviewService
{
    private const int PreviewPointCount = 50;

    /// <summary>
    /// Equals 200 × 1024 × 1024 = 209,715,200 bytes, computed as a long.
    /// </summary>
    public const long LargePreviewFileSizeBytes = 200L * 1024 * 1024;

    /// <summary>
    /// This is static, so only one save runs at a time across every instance and caller.
    /// StorePreviewResultAsync holds it around each load-and-save.
    /// </summary>
    private static readonly SemaphoreSlim _storeGate = new(1, 1);
    /// <summary>
    /// Raised in GenerateAndStoreAsync once the first cancellation check passes and lowered in its
    /// finally block. It is updated with Interlocked and read with Volatile.
    /// </summary>
    private static int _activePreviewCount;

    /// <summary>
    /// Half the logical processors, held between 2 and 6: 8 processors give 4, 2 give 1 which rises
    /// to 2, and 16 give 8 which falls to 6.
    /// </summary>
    public static int RecommendedParallelism => Math.Clamp(Environment.ProcessorCount / 2, 2, 6);

    public static int ActivePreviewCount => Volatile.Read(ref _activePreviewCount);

    public Task<byte[]> GeneratePreviewAsync(string audioPath, CancellationToken cancellationToken = default)
    {
        // The analysis is synchronous, so it is moved to the thread pool. The token is checked
        // again inside, in case it was cancelled before the delegate started.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return GeneratePreviewCore(audioPath, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Returns true only when a non-empty preview was stored as Ready. Missing, already-ready,
    /// failed and queue-cancelled items give false, while token cancellation is thrown.
    /// </summary>
    public async Task<bool> GenerateAndStoreAsync(int soundId, CancellationToken cancellationToken = default)
    {
        // Checked before the counter is raised, so a removed item costs neither a query nor a
        // count.
        if (WaveformPreviewBackgroundQueue.IsCanceled(soundId))
        {
            return false;
        }

        var totalWatch = Stopwatch.StartNew();
        Interlocked.Increment(ref _activePreviewCount);
        var audioPath = string.Empty;

        try
        {
            // The context is disposed before analysis starts, so no database connection is held
            // during the file read.
            using (var db = CreateDbContext())
            {
                var sound = await db.Sounds
                    .AsNoTracking()
                    .Include(s => s.SoundFolder)
                    .FirstOrDefaultAsync(s => s.Id == soundId, cancellationToken);

                if (sound is null)
                {
                    WaveformDiagnosticLog.Info($"PreviewItemMissingSound soundId:{soundId}; elapsedMs:{totalWatch.ElapsedMilliseconds}");
                    return false;
                }

                // An existing usable preview is left as it is, but a Ready status with empty bytes
                // is generated again.
                if (sound.WaveformPreviewStatus == WaveformPreviewStatus.Ready && sound.WaveformPreview is { Length: > 0 })
                {
                    return false;
                }

                audioPath = await BuildSoundPathAsync(db, sound, cancellationToken);
            }

            // Checked again after each slow stage, so an item removed from the queue in the
            // meantime is dropped without writing anything.
            if (WaveformPreviewBackgroundQueue.IsCanceled(soundId))
            {
                return false;
            }

            var preview = await GeneratePreviewAsync(audioPath, cancellationToken);
            if (WaveformPreviewBackgroundQueue.IsCanceled(soundId))
            {
                return false;
            }

            // A null or empty analysis result is recorded as Failed, so it is never taken as a
            // usable preview.
            var status = preview is { Length: > 0 } ? WaveformPreviewStatus.Ready : WaveformPreviewStatus.Failed;

            await StorePreviewResultAsync(soundId, preview, status, cancellationToken);
            if (status == WaveformPreviewStatus.Failed)
            {
                WaveformDiagnosticLog.Info(
                    $"PreviewItemFailed soundId:{soundId}; elapsedMs:{totalWatch.ElapsedMilliseconds}; active:{Volatile.Read(ref _activePreviewCount)}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
            }

            return status == WaveformPreviewStatus.Ready;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that batch callers and Parallel.ForEachAsync see the cancellation
            // instead of a false result.
            throw;
        }
        catch (Exception ex)
        {
            // Classified here so the item is marked non-retryable only after its Failed status has
            // been saved.
            var isNonRetryableFailure = IsNonRetryablePreviewException(ex);
            WaveformDiagnosticLog.Info(
                $"PreviewItemException soundId:{soundId}; elapsedMs:{totalWatch.ElapsedMilliseconds}; type:{ex.GetType().Name}; message:{ex.Message}; {WaveformDiagnosticLog.DescribePath(audioPath)}");
            try
            {
                // Writing null clears any earlier preview bytes. Any error in this store,
                // including cancellation, is swallowed so the item still ends as false.
                var failureStored = await StorePreviewResultAsync(soundId, null, WaveformPreviewStatus.Failed, cancellationToken);
                if (failureStored && isNonRetryableFailure)
                {
                    WaveformPreviewBackgroundQueue.MarkNonRetryableFailure(soundId);
                }
            }
            catch
            {
            }

            return false;
        }
        finally
        {
            Interlocked.Decrement(ref _activePreviewCount);
        }
    }

    public async Task<int> GenerateAndStoreBatchAsync(IEnumerable<int> soundIds, CancellationToken cancellationToken = default)
    {
        return await GenerateAndStoreBatchAsync(soundIds, null, cancellationToken);
    }

    public async Task<int> GenerateAndStoreBatchAsync(
        IEnumerable<int> soundIds,
        Func<int, CancellationToken, Task>? waitBeforeItemAsync,
        CancellationToken cancellationToken = default)
    {
        return await GenerateAndStoreBatchAsync(
            soundIds,
            waitBeforeItemAsync,
            RecommendedParallelism,
            cancellationToken);
    }

    public async Task<int> GenerateAndStoreBatchAsync(
        IEnumerable<int> soundIds,
        Func<int, CancellationToken, Task>? waitBeforeItemAsync,
        int maxDegreeOfParallelism,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        // Duplicates are removed so one sound is not analysed twice at once: ids 3, 3, 5 give two
        // items.
        var ids = soundIds.Distinct().ToArray();
        var successCount = 0;
        // A degree of 0 or less becomes 1, so at least one item runs at a time.
        var options = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Max(1, maxDegreeOfParallelism)
        };

        // Errors other than cancellation are swallowed per item, so one bad file does not stop the
        // rest. successCount is raised atomically because items finish on different threads.
        await Parallel.ForEachAsync(ids, options, async (soundId, token) =>
        {
            try
            {
                if (waitBeforeItemAsync is not null)
                {
                    // Runs before each item with the loop's token, so the caller can delay or
                    // throttle work per sound.
                    await waitBeforeItemAsync(soundId, token);
                }

                if (await GenerateAndStoreAsync(soundId, token))
                {
                    Interlocked.Increment(ref successCount);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        });

        return successCount;
    }

    private static async Task<bool> StorePreviewResultAsync(int soundId, byte[]? preview, WaveformPreviewStatus status, CancellationToken cancellationToken)
    {
        // Waits with the caller's token, so a cancelled write throws before touching the database
        // and never reaches the release.
        await _storeGate.WaitAsync(cancellationToken);
        try
        {
            using var db = CreateDbContext();
            // Loaded with tracking, so the changes below are saved. Returns false when the sound
            // was deleted after it was read.
            var sound = await db.Sounds.FirstOrDefaultAsync(s => s.Id == soundId, cancellationToken);
            if (sound is null)
            {
                return false;
            }

            sound.WaveformPreview = preview;
            sound.WaveformPreviewStatus = status;
            sound.WaveformPreviewUpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }
        finally
        {
            _storeGate.Release();
        }
    }

    private static AppDbContext CreateDbContext()
    {
        return new AppDbContext();
    }

    private static bool IsNonRetryablePreviewException(Exception ex)
    {
        // Only an ArgumentException with exactly this message, ignoring case, counts; every other
        // error stays retryable.
        return ex is ArgumentException && string.Equals(ex.Message, "Unsupported source encoding", StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> BuildSoundPathAsync(AppDbContext db, Sound sound, CancellationToken cancellationToken)
    {
        // Without a folder there is no root to build from, so this throws and the caller records
        // the item as Failed.
        if (sound.SoundFolder is null)
        {
            throw new InvalidOperationException("SoundFolder is null.");
        }

        var segments = new List<string>();
        var currentFolder = sound.SoundFolder;

        // Walks up from the sound's folder to the root with one query per ancestor. The walk also
        // ends when a parent id matches no row, because the lookup then returns null.
        while (currentFolder is not null)
        {
            segments.Add(currentFolder.Name);
            if (currentFolder.ParentId is null)
            {
                break;
            }

            var parentId = currentFolder.ParentId.Value;
            currentFolder = await db.SoundFolders
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == parentId, cancellationToken);
        }

        if (segments.Count == 0)
        {
            throw new InvalidOperationException("Unable to build audio path.");
        }

        // Names were collected leaf first, so reversing puts the root first. For example, folders
        // C:\, Music and Drums with sound kick.wav give C:\Music\Drums\kick.wav.
        segments.Reverse();
        // A trailing separator is trimmed from the root name, as SoundFolder.GetFullPath does; a
        // drive or file system root keeps it, so the combined path stays rooted.
        var result = Path.TrimEndingDirectorySeparator(segments[0]);
        for (var i = 1; i < segments.Count; i++)
        {
            result = Path.Combine(result, segments[i]);
        }

        return Path.Combine(result, sound.Name);
    }

    private static byte[] GeneratePreviewCore(string audioPath, CancellationToken cancellationToken)
    {
        // Asks the analyzer for 50 peak points and returns its bytes unchanged.
        return WaveformAnalyzer.AnalyzePreviewPeaks(audioPath, PreviewPointCount, cancellationToken);
    }
}
