/*
 * Runs waveform preview generation for sound ids on a single background worker, drawing from four
 * queues: a bounded priority list for visible small files, a normal FIFO, a priority list for
 * visible large files and a large-file FIFO. The enqueue methods update the membership sets under
 * _syncRoot and release _signal. ProcessLoopAsync wakes on that signal, drains batches through
 * TryDequeueBatch, hands each batch to WaveformPreviewService and then asks the main page to
 * refresh the affected rows under a throttle. A fill loop, started once, tops up the normal queue
 * from the database only while all other work is idle. Foreground activity handles, Suspend/Resume
 * and a cooldown after each large file slow or pause the worker.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.ApplicationModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SoundManager.DB;
using SoundManager.Model;

namespace SoundManager;


public static class WaveformPreviewBackgroundQueue
{
    /// <summary>
    /// Poll interval while any foreground activity handle is open; non-priority batches and the
    /// fill loop wait in steps of this length.
    /// </summary>
    private static readonly TimeSpan ForegroundYieldDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan NormalBatchDelay = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Cooldown after each large-file batch before another large item may be taken; normal and
    /// priority work can still run during it.
    /// </summary>
    private static readonly TimeSpan LargeFileBatchDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan BackgroundFillDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan BackgroundFillIdleYieldDelay = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan BackgroundFillNoTaskDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound on ids taken from the normal FIFO per batch, and the starting capacity of the
    /// batch list.
    /// </summary>
    private const int NormalBatchSize = 4;
    private const int NormalParallelism = 1;
    /// <summary>
    /// Separate throttles for UI refresh: batches with priority items may refresh every 300 ms,
    /// others at most every 5 s.
    /// </summary>
    private static readonly TimeSpan PriorityUiRefreshThrottleInterval = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan NormalUiRefreshThrottleInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// EnqueuePriority trims the list's tail back to this many entries, so the oldest requests drop
    /// first.
    /// </summary>
    private const int PriorityQueueCapacity = 64;
    private const int PriorityBatchSize = 2;
    /// <summary>
    /// The fill loop reads up to 100 candidate ids per query but queues only the first 4 that are
    /// not canceled.
    /// </summary>
    private const int BackgroundFillFetchCount = 100;
    private const int BackgroundFillBatchSize = 4;
    private static readonly object _syncRoot = new();
    /// <summary>
    /// The ConcurrentQueue entries cannot be removed from the middle, so _queuedIds is the real
    /// membership record and dequeue discards entries whose id was canceled, failed or moved
    /// elsewhere.
    /// </summary>
    private static readonly ConcurrentQueue<int> _queue = new();
    private static readonly ConcurrentQueue<int> _largeQueue = new();
    /// <summary>
    /// Linked lists allow an id to be removed from any position and moved to the front when it is
    /// requested again.
    /// </summary>
    private static readonly LinkedList<int> _priorityQueue = new();
    private static readonly LinkedList<int> _largePriorityQueue = new();
    private static readonly HashSet<int> _queuedIds = new();
    private static readonly HashSet<int> _largeQueuedIds = new();
    private static readonly HashSet<int> _priorityIds = new();
    private static readonly HashSet<int> _largePriorityIds = new();
    /// <summary>
    /// A small priority entry is processed only if its id is in this set at dequeue time;
    /// SetPriorityVisibleScope replaces the set wholesale.
    /// </summary>
    private static readonly HashSet<int> _priorityVisibleIds = new();
    private static readonly HashSet<int> _largeVisibleIds = new();
    /// <summary>
    /// Ids that hold both a priority entry and a normal queue entry; the normal dequeue consumes
    /// the mark and drops its copy so the id is not generated twice.
    /// </summary>
    private static readonly HashSet<int> _promotedIds = new();
    /// <summary>
    /// Cancel marks for ids whose stale queue entries may still be dequeued; dequeue removes the
    /// mark and drops the entry, and the set is cleared only when the queues are idle.
    /// </summary>
    private static readonly HashSet<int> _canceledIds = new();
    /// <summary>
    /// Ids in the batch currently running; enqueue and dequeue skip them until CompleteBatch
    /// removes them.
    /// </summary>
    private static readonly HashSet<int> _inFlightIds = new();
    private static readonly HashSet<int> _nonRetryableFailureIds = new();
    /// <summary>
    /// Ids finished since the last UI refresh that the throttle has held back; they are sent with
    /// the next refresh that passes.
    /// </summary>
    private static readonly HashSet<int> _pendingUiRefreshIds = new();
    /// <summary>
    /// Starts at zero; each release wakes ProcessLoopAsync for one pass that drains every batch
    /// available at that point.
    /// </summary>
    private static readonly SemaphoreSlim _signal = new(0);
    /// <summary>
    /// These four flags are read and written only under _syncRoot.
    /// </summary>
    private static bool _workerStarted;
    private static bool _backgroundFillSchedulerStarted;
    private static bool _refreshRequested;
    private static bool _isSuspended;
    /// <summary>
    /// Changed only through Interlocked and read with Volatile.Read, because handles are disposed
    /// without taking the lock.
    /// </summary>
    private static int _foregroundActivityCount;
    /// <summary>
    /// Incremented when TryDequeueBatch hands out a batch and decremented in the worker's finally
    /// block; while above zero the fill loop yields and cancel marks are kept.
    /// </summary>
    private static int _activeBatchCount;
    /// <summary>
    /// 0 or 1; stops more than one delayed cooldown wake-up from being pending at a time.
    /// </summary>
    private static int _largeCooldownSignalScheduled;
    private static DateTime _lastUiRefreshUtc = DateTime.MinValue;
    private static DateTime _lastPriorityUiRefreshUtc = DateTime.MinValue;
    private static DateTime _nextLargeBatchAllowedUtc = DateTime.MinValue;

    /// <summary>
    /// Each returned handle holds the count up until it is disposed. While the count is above zero,
    /// non-priority batches wait before starting and the fill loop yields. Priority batches are not
    /// held back.
    /// </summary>
    public static IDisposable EnterForegroundActivity(string reason)
    {
        Interlocked.Increment(ref _foregroundActivityCount);
        return new ForegroundActivityHandle();
    }

    /// <summary>
    /// Ids are filtered to positive, distinct values. Ids at or above the large-size threshold go
    /// to the large FIFO and are removed from every small-file structure. The rest join the normal
    /// FIFO unless they are already queued as large. The signal is released only if at least one id
    /// was actually added.
    /// </summary>
    public static void Enqueue(IEnumerable<int> soundIds)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        int[] validIds = soundIds
            .Where(soundId => soundId > 0)
            .Distinct()
            .ToArray();
        if (validIds.Length == 0)
        {
            return;
        }
        // The database lookup runs before the lock is taken, so no lock is held across I/O. If the
        // lookup fails, every id is treated as small.
        HashSet<int> largeSoundIds = GetLargeSoundIds(validIds);

        bool queued = false;
        lock (_syncRoot)
        {
            foreach (int soundId in validIds)
            {
                if (ShouldSkipEnqueueLocked(soundId))
                {
                    continue;
                }
                // A fresh enqueue lifts an earlier cancel mark, so a canceled id can be queued
                // again.
                _canceledIds.Remove(soundId);
                if (largeSoundIds.Contains(soundId))
                {
                    _queuedIds.Remove(soundId);
                    _priorityIds.Remove(soundId);
                    _priorityQueue.Remove(soundId);
                    _largePriorityIds.Remove(soundId);
                    _largePriorityQueue.Remove(soundId);
                    _promotedIds.Remove(soundId);
                    if (_largeQueuedIds.Add(soundId))
                    {
                        _largeQueue.Enqueue(soundId);
                        queued = true;
                    }
                    continue;
                }
                // An id already in _queuedIds makes Add return false, so a repeated request does
                // not add a second FIFO entry.
                if (!_largeQueuedIds.Contains(soundId) && _queuedIds.Add(soundId))
                {
                    _queue.Enqueue(soundId);
                    queued = true;
                }
            }
            if (queued)
            {
                _refreshRequested = true;
                StartWorkerIfNeeded();
            }
        }

        // The signal is released after the lock is left, so the woken worker does not immediately
        // block on _syncRoot.
        if (queued)
        {
            _signal.Release();
        }
    }

    /// <summary>
    /// Used by the fill loop. Unlike Enqueue, it skips canceled ids instead of lifting their mark,
    /// skips ids already held as priority or large, and makes no size lookup because the fill query
    /// already excludes large files. Returns how many ids were added.
    /// </summary>
    private static int EnqueueNormal(IEnumerable<int> soundIds)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        int[] validIds = soundIds
            .Where(soundId => soundId > 0)
            .Distinct()
            .ToArray();
        if (validIds.Length == 0)
        {
            return 0;
        }

        int queuedCount = 0;
        lock (_syncRoot)
        {
            foreach (int soundId in validIds)
            {
                if (_canceledIds.Contains(soundId)
                    || ShouldSkipEnqueueLocked(soundId)
                    || _largeQueuedIds.Contains(soundId)
                    || _priorityIds.Contains(soundId)
                    || _queuedIds.Contains(soundId))
                {
                    continue;
                }
                _queuedIds.Add(soundId);
                _queue.Enqueue(soundId);
                queuedCount++;
            }
            if (queuedCount > 0)
            {
                _refreshRequested = true;
                StartWorkerIfNeeded();
            }
        }

        if (queuedCount > 0)
        {
            _signal.Release();
        }

        return queuedCount;
    }

    /// <summary>
    /// Returns the subset of ids whose stored size is at or above the threshold. The ids are sent
    /// in chunks of 500 to keep each query's Contains list bounded; for example, 1200 ids make
    /// three queries of 500, 500 and 200.
    /// </summary>
    private static HashSet<int> GetLargeSoundIds(int[] soundIds)
    {
        try
        {
            // A context of its own, like FetchPendingSmallPreviewIds: this runs on the background
            // worker, and the shared instance is not safe to use from two threads at once.
            using AppDbContext context = new();
            HashSet<int> largeIds = [];
            foreach (int[] currentChunk in soundIds.Chunk(500))
            {
                foreach (int soundId in context.Sounds.AsNoTracking()
                    .Where(sound => currentChunk.Contains(sound.Id) && sound.Size >= 209715200L)
                    .Select(sound => sound.Id)
                    .ToArray())
                {
                    largeIds.Add(soundId);
                }
            }
            return largeIds;
        }
        catch
        {
            // Any failure yields an empty set, so the caller treats every id as a small file.
            return [];
        }
    }

    /// <summary>
    /// Puts each id at the front of the large priority list and records it in _largeQueuedIds
    /// without adding a FIFO entry. Later ids in the input end up nearer the front: [1, 2, 3] gives
    /// the order 3, 2, 1. A repeated id is moved forward but not counted again. The return value
    /// counts only new entries, and the signal is released only then.
    /// </summary>
    public static int EnqueueLarge(IEnumerable<int> soundIds)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        int queuedCount = 0;
        lock (_syncRoot)
        {
            foreach (int soundId in soundIds)
            {
                if (soundId <= 0 || ShouldSkipEnqueueLocked(soundId))
                {
                    continue;
                }
                _canceledIds.Remove(soundId);
                _queuedIds.Remove(soundId);
                _priorityIds.Remove(soundId);
                _priorityQueue.Remove(soundId);
                _promotedIds.Remove(soundId);
                _largeQueuedIds.Add(soundId);
                // Only the linked list is reordered here, because the id is already in the set.
                if (_largePriorityIds.Contains(soundId))
                {
                    _largePriorityQueue.Remove(soundId);
                }
                else
                {
                    _largePriorityIds.Add(soundId);
                    queuedCount++;
                }
                _largePriorityQueue.AddFirst(soundId);
            }

            if (queuedCount > 0)
            {
                _refreshRequested = true;
                StartWorkerIfNeeded();
            }
        }

        if (queuedCount > 0)
        {
            _signal.Release();
        }

        return queuedCount;
    }

    /// <summary>
    /// Ids are walked in reverse with AddFirst, so the list keeps the caller's order: [5, 6, 7]
    /// adds 7, then 6, then 5, leaving 5, 6, 7 at the front.
    /// </summary>
    public static void EnqueuePriority(IEnumerable<int> soundIds)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        int[] validIds = soundIds
            .Where(soundId => soundId > 0)
            .Distinct()
            .ToArray();
        if (validIds.Length == 0)
        {
            return;
        }

        bool queued = false;
        lock (_syncRoot)
        {
            for (int index = validIds.Length - 1; index >= 0; index--)
            {
                int soundId = validIds[index];
                if (ShouldSkipEnqueueLocked(soundId))
                {
                    continue;
                }
                _canceledIds.Remove(soundId);
                // Large ids stay on the large path. The cancel mark was already lifted above, so a
                // canceled large id is no longer dropped at dequeue.
                if (_largeQueuedIds.Contains(soundId))
                {
                    continue;
                }
                if (_priorityIds.Contains(soundId))
                {
                    _priorityQueue.Remove(soundId);
                }
                else
                {
                    _priorityIds.Add(soundId);
                    queued = true;
                }
                // A normal FIFO copy is kept as a fallback. If the priority entry is trimmed or
                // dropped as not visible, its promoted mark is cleared and this copy gets
                // processed instead.
                if (!_queuedIds.Contains(soundId))
                {
                    _queuedIds.Add(soundId);
                    _queue.Enqueue(soundId);
                }
                _promotedIds.Add(soundId);
                _priorityQueue.AddFirst(soundId);
            }

            // For example, with 70 entries the six at the tail are removed and their promoted
            // marks cleared, so their normal FIFO copies will still run.
            while (_priorityQueue.Count > PriorityQueueCapacity)
            {
                int removedSoundId = _priorityQueue.Last.Value;
                _priorityQueue.RemoveLast();
                _priorityIds.Remove(removedSoundId);
                _promotedIds.Remove(removedSoundId);
            }

            // Only newly added priority ids set queued; reordering ids that are already present
            // does not wake the worker.
            if (queued)
            {
                _refreshRequested = true;
                StartWorkerIfNeeded();
            }
        }

        if (queued)
        {
            _signal.Release();
        }
    }

    /// <summary>
    /// Replaces both visible sets. Large priority ids that are no longer visible go back to the
    /// large FIFO if they are still queued as large. Small priority entries are not touched here;
    /// TryDequeueBatch drops them at dequeue time if their id is not visible. No signal is
    /// released.
    /// </summary>
    public static void SetPriorityVisibleScope(IEnumerable<int> soundIds, IEnumerable<int>? largeSoundIds = null)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        int[] validIds = soundIds
            .Where(soundId => soundId > 0)
            .Distinct()
            .ToArray();
        int[] validLargeIds = (largeSoundIds ?? [])
            .Where(soundId => soundId > 0)
            .Distinct()
            .ToArray();

        lock (_syncRoot)
        {
            _priorityVisibleIds.Clear();
            foreach (int soundId in validIds)
            {
                _priorityVisibleIds.Add(soundId);
            }

            _largeVisibleIds.Clear();
            foreach (int soundId in validLargeIds)
            {
                _largeVisibleIds.Add(soundId);
            }

            foreach (int soundId in _largePriorityIds.Where(soundId => !_largeVisibleIds.Contains(soundId)).ToArray())
            {
                _largePriorityIds.Remove(soundId);
                _largePriorityQueue.Remove(soundId);
                if (_largeQueuedIds.Contains(soundId))
                {
                    _largeQueue.Enqueue(soundId);
                }
            }
        }
    }

    /// <summary>
    /// Removes the ids from every membership set and linked list, and clears any non-retryable mark
    /// so a later Enqueue can retry the id. FIFO entries cannot be removed, so the cancel mark
    /// makes dequeue discard them. A batch that is already running is not interrupted; IsCanceled
    /// exposes the mark to outside callers.
    /// </summary>
    public static void Cancel(IEnumerable<int> soundIds)
    {
        ArgumentNullException.ThrowIfNull(soundIds);

        lock (_syncRoot)
        {
            foreach (int soundId in soundIds)
            {
                if (soundId <= 0)
                {
                    continue;
                }

                _queuedIds.Remove(soundId);
                _largeQueuedIds.Remove(soundId);
                _priorityIds.Remove(soundId);
                _largePriorityIds.Remove(soundId);
                _largeVisibleIds.Remove(soundId);
                _priorityQueue.Remove(soundId);
                _largePriorityQueue.Remove(soundId);
                _promotedIds.Remove(soundId);
                _nonRetryableFailureIds.Remove(soundId);
                _canceledIds.Add(soundId);
            }

            // The marks are cleared at once if nothing is queued or running, because no stale
            // entry remains that would need them.
            CleanupCanceledIdsIfIdleLocked("cancel");
        }
    }

    public static bool IsCanceled(int soundId)
    {
        lock (_syncRoot)
        {
            return _canceledIds.Contains(soundId);
        }
    }

    /// <summary>
    /// Canceled ids are ignored. Once an id is marked, the enqueue methods skip it and dequeue
    /// discards any leftover entries. Only Cancel removes the mark.
    /// </summary>
    public static void MarkNonRetryableFailure(int soundId)
    {
        if (soundId <= 0)
        {
            return;
        }

        lock (_syncRoot)
        {
            if (_canceledIds.Contains(soundId))
            {
                return;
            }

            _nonRetryableFailureIds.Add(soundId);
            _queuedIds.Remove(soundId);
            _largeQueuedIds.Remove(soundId);
            _priorityIds.Remove(soundId);
            _largePriorityIds.Remove(soundId);
            _priorityQueue.Remove(soundId);
            _largePriorityQueue.Remove(soundId);
            _promotedIds.Remove(soundId);
        }
    }

    public static string GetDiagnosticSnapshot()
    {
        lock (_syncRoot)
        {
            return $"previewActive:{WaveformPreviewService.ActivePreviewCount}; activeBatch:{Volatile.Read(ref _activeBatchCount)}; foreground:{Volatile.Read(ref _foregroundActivityCount)}; queue:{_queue.Count}; largeQueue:{_largeQueue.Count}; largePriorityQueue:{_largePriorityQueue.Count}; priorityQueue:{_priorityQueue.Count}; suspended:{_isSuspended}";
        }
    }

    /// <summary>
    /// Makes TryDequeueBatch return nothing and makes the fill loop yield; a batch that is already
    /// running finishes.
    /// </summary>
    public static void Suspend()
    {
        lock (_syncRoot)
        {
            _isSuspended = true;
        }
    }

    public static void Resume()
    {
        lock (_syncRoot)
        {
            _isSuspended = false;
            CleanupCanceledIdsIfIdleLocked("resume");
        }
        // Wakes the worker so that ids queued while suspended are processed without waiting for
        // another enqueue.
        _signal.Release();
    }

    public static void EnqueuePendingFromDatabase()
    {
        StartBackgroundFillScheduler();
    }

    /// <summary>
    /// Starts the fill loop at most once and makes sure the worker is running so the loop's
    /// enqueues are consumed.
    /// </summary>
    public static void StartBackgroundFillScheduler()
    {
        lock (_syncRoot)
        {
            if (_backgroundFillSchedulerStarted)
            {
                return;
            }
            _backgroundFillSchedulerStarted = true;
            StartWorkerIfNeeded();
        }
        _ = Task.Run(BackgroundFillLoopAsync);
    }

    /// <summary>
    /// Every caller holds _syncRoot, which makes this check-and-set of _workerStarted atomic;
    /// called without the lock, it could start two workers.
    /// </summary>
    private static void StartWorkerIfNeeded()
    {
        if (_workerStarted)
        {
            return;
        }
        _workerStarted = true;
        _ = Task.Run(ProcessLoopAsync);
    }

    /// <summary>
    /// Runs forever. It waits until all other work is idle, queues up to four uncanceled small ids,
    /// then sleeps 5 s. When the query finds nothing, or when it throws, the loop sleeps 30 s
    /// instead.
    /// </summary>
    private static async Task BackgroundFillLoopAsync()
    {
        while (true)
        {
            try
            {
                while (ShouldBackgroundFillYield())
                {
                    await Task.Delay(BackgroundFillIdleYieldDelay);
                }

                // Takes the lowest ids without a stored preview, below the large-file size, and
                // not marked Pending. The ids come back in id order, at most 100 per query.
                int[] pendingIds = FetchPendingSmallPreviewIds();
                int[] soundIds = pendingIds
                    .Where(soundId => !IsCanceled(soundId))
                    .Take(BackgroundFillBatchSize)
                    .ToArray();
                EnqueueNormal(soundIds);
                // If every fetched id was canceled, nothing is queued but pendingIds is non-empty,
                // so the loop takes the shorter 5 s delay.
                if (pendingIds.Length == 0)
                {
                    await Task.Delay(BackgroundFillNoTaskDelay);
                    continue;
                }
                await Task.Delay(BackgroundFillDelay);
            }
            catch
            {
                await Task.Delay(BackgroundFillNoTaskDelay);
            }
        }
    }

    /// <summary>
    /// True while suspended, while foreground activity or a batch is running, or while any queue
    /// holds entries (stale ones included). Fill work therefore runs only when the worker is
    /// otherwise idle.
    /// </summary>
    private static bool ShouldBackgroundFillYield()
    {
        lock (_syncRoot)
        {
            return _isSuspended
                || Volatile.Read(ref _foregroundActivityCount) > 0
                || Volatile.Read(ref _activeBatchCount) > 0
                || _queue.Count > 0
                || _priorityQueue.Count > 0
                || _largePriorityQueue.Count > 0
                || _largeQueue.Count > 0;
        }
    }

    private static int[] FetchPendingSmallPreviewIds()
    {
        using AppDbContext context = new();
        return context.Sounds.AsNoTracking()
            .Where(sound => sound.WaveformPreviewStatus != WaveformPreviewStatus.Pending
                && (sound.WaveformPreview == null || sound.WaveformPreview.Length == 0)
                && sound.Size < 209715200L)
            .OrderBy(sound => sound.Id)
            .Select(sound => sound.Id)
            .Take(BackgroundFillFetchCount)
            .ToArray();
    }

    /// <summary>
    /// The single consumer. One service instance is reused for every batch. After each signal it
    /// drains batches until TryDequeueBatch returns false, then sends one forced UI refresh if the
    /// queues are empty.
    /// </summary>
    private static async Task ProcessLoopAsync()
    {
        WaveformPreviewService previewService = new();
        while (true)
        {
            await _signal.WaitAsync();

            while (TryDequeueBatch(out int[] batch, out bool hasPriorityItems, out bool hasLargeFileItems))
            {
                try
                {
                    // Priority batches start immediately even during foreground activity; other
                    // batches first wait for it to end.
                    if (!hasPriorityItems)
                    {
                        await WaitForForegroundActivityToSettleAsync();
                    }
                    if (hasPriorityItems)
                    {
                        await previewService.GenerateAndStoreBatchAsync(batch);
                    }
                    else
                    {
                        // Non-priority batches also hand the service a callback that waits out
                        // foreground activity.
                        await (hasLargeFileItems
                            ? previewService.GenerateAndStoreBatchAsync(batch, (_, _) => WaitForForegroundActivityToSettleAsync(), 1)
                            : previewService.GenerateAndStoreBatchAsync(batch, (_, _) => WaitForForegroundActivityToSettleAsync(), 1));
                    }
                    // Refreshes after every batch; the throttle may hold the ids in
                    // _pendingUiRefreshIds for a later call.
                    await RefreshWaveformPreviewListAsync(batch, false, hasPriorityItems);
                    if (hasLargeFileItems)
                    {
                        lock (_syncRoot)
                        {
                            // The cooldown is measured from the end of the large batch and its
                            // refresh, not from its start.
                            _nextLargeBatchAllowedUtc = DateTime.UtcNow + LargeFileBatchDelay;
                        }
                        await DelayLargeFileBatchAsync();
                    }
                    else if (!hasPriorityItems)
                    {
                        await DelayNormalBatchAsync();
                    }
                }
                catch
                {
                    // 单批失败不影响整轮补缺预览图。
                }
                finally
                {
                    // Runs on success and on failure. Without it, the ids would stay in
                    // _inFlightIds and be skipped forever, and the fill loop would yield forever
                    // on a nonzero batch count.
                    CompleteBatch(batch);
                    Interlocked.Decrement(ref _activeBatchCount);
                }
            }

            // A forced refresh with no new ids flushes whatever the throttle held back during the
            // drain.
            if (ShouldRefreshUi())
            {
                await RefreshWaveformPreviewListAsync([], true, false);
            }
        }
    }

    private static async Task WaitForForegroundActivityToSettleAsync()
    {
        while (Volatile.Read(ref _foregroundActivityCount) > 0)
        {
            await Task.Delay(ForegroundYieldDelay);
        }
    }

    /// <summary>
    /// Sleeps up to 1.5 s in 100 ms steps (15 steps at most), returning early as soon as a priority
    /// item is queued.
    /// </summary>
    private static async Task DelayNormalBatchAsync()
    {
        TimeSpan remainingDelay = NormalBatchDelay;
        TimeSpan delayStep = TimeSpan.FromMilliseconds(100);
        while (remainingDelay > TimeSpan.Zero)
        {
            if (HasPriorityItems())
            {
                return;
            }

            TimeSpan currentDelay = remainingDelay < delayStep ? remainingDelay : delayStep;
            await Task.Delay(currentDelay);
            remainingDelay -= currentDelay;
        }
    }

    /// <summary>
    /// Sleeps up to 10 s in 100 ms steps, returning early when priority or normal work appears.
    /// Large work still waits for _nextLargeBatchAllowedUtc in TryDequeueBatch.
    /// </summary>
    private static async Task DelayLargeFileBatchAsync()
    {
        TimeSpan remainingDelay = LargeFileBatchDelay;
        TimeSpan delayStep = TimeSpan.FromMilliseconds(100);
        while (remainingDelay > TimeSpan.Zero)
        {
            if (HasPriorityItems() || HasNormalItems())
            {
                return;
            }

            TimeSpan currentDelay = remainingDelay < delayStep ? remainingDelay : delayStep;
            await Task.Delay(currentDelay);
            remainingDelay -= currentDelay;
        }
    }

    /// <summary>
    /// Adds the ids to the pending set and, if the throttle allows, sends all pending ids to the
    /// main page on the UI thread. Exceptions are swallowed so a UI failure does not stop the
    /// worker.
    /// </summary>
    private static async Task RefreshWaveformPreviewListAsync(IReadOnlyCollection<int> soundIds, bool force, bool hasPriorityItems)
    {
        try
        {
            int[] refreshIds = TakePendingUiRefreshIds(soundIds, force, hasPriorityItems);
            if (refreshIds.Length == 0)
            {
                return;
            }

            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (WindowBase<MainWindow, MainPage>.Instance?.CurrentMain != null)
                {
                    await WindowBase<MainWindow, MainPage>.Instance.CurrentMain.RefreshWaveformPreviewListAsync(refreshIds);
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Ids are added to the pending set even when the throttle refuses, so they go out with the
    /// next allowed refresh.
    /// </summary>
    private static int[] TakePendingUiRefreshIds(IReadOnlyCollection<int> soundIds, bool force, bool hasPriorityItems)
    {
        lock (_syncRoot)
        {
            foreach (int soundId in soundIds)
            {
                if (soundId > 0)
                {
                    _pendingUiRefreshIds.Add(soundId);
                }
            }

            if (_pendingUiRefreshIds.Count == 0)
            {
                return [];
            }
            if (!ShouldRunUiRefreshLocked(force, hasPriorityItems))
            {
                return [];
            }

            int[] result = [.. _pendingUiRefreshIds];
            _pendingUiRefreshIds.Clear();
            return result;
        }
    }

    /// <summary>
    /// Priority and normal refreshes keep separate clocks. For example, after a normal refresh at t
    /// = 0, a normal call at t = 3 s returns false and one at t = 6 s returns true. force skips the
    /// interval check but still restamps the clock.
    /// </summary>
    private static bool ShouldRunUiRefreshLocked(bool force, bool hasPriorityItems)
    {
        DateTime now = DateTime.UtcNow;
        DateTime lastRefreshUtc = hasPriorityItems ? _lastPriorityUiRefreshUtc : _lastUiRefreshUtc;
        TimeSpan refreshInterval = hasPriorityItems ? PriorityUiRefreshThrottleInterval : NormalUiRefreshThrottleInterval;
        if (!force && now - lastRefreshUtc < refreshInterval)
        {
            return false;
        }

        if (hasPriorityItems)
        {
            _lastPriorityUiRefreshUtc = now;
        }
        else
        {
            _lastUiRefreshUtc = now;
        }
        return true;
    }

    /// <summary>
    /// Picks one batch in a fixed order: up to two visible small priority ids, then one visible
    /// large id, then up to four normal ids, then one id from the large FIFO. Under the same lock
    /// it marks the chosen ids in flight and increments _activeBatchCount, so the worker's finally
    /// block can undo both.
    /// </summary>
    private static bool TryDequeueBatch(out int[] batch, out bool hasPriorityItems, out bool hasLargeFileItems)
    {
        List<int> items = new(NormalBatchSize);
        HashSet<int> seenBatchIds = [];
        hasPriorityItems = false;
        hasLargeFileItems = false;
        lock (_syncRoot)
        {
            if (_isSuspended)
            {
                batch = [];
                return false;
            }

            while (items.Count < PriorityBatchSize && _priorityQueue.Count > 0)
            {
                int soundId = _priorityQueue.First!.Value;
                _priorityQueue.RemoveFirst();
                _priorityIds.Remove(soundId);
                // Dropped priority entries lose their promoted mark, so a normal FIFO copy of the
                // id is not suppressed.
                if (_canceledIds.Remove(soundId))
                {
                    _promotedIds.Remove(soundId);
                    continue;
                }
                if (ShouldSkipDequeuedItemLocked(soundId))
                {
                    _promotedIds.Remove(soundId);
                    continue;
                }
                if (_largeQueuedIds.Contains(soundId))
                {
                    _promotedIds.Remove(soundId);
                    continue;
                }
                if (!_priorityVisibleIds.Contains(soundId))
                {
                    _promotedIds.Remove(soundId);
                    continue;
                }
                if (seenBatchIds.Add(soundId))
                {
                    items.Add(soundId);
                    hasPriorityItems = true;
                }
            }
            if (hasPriorityItems)
            {
                if (items.Count > 0)
                {
                    MarkBatchInFlightLocked(items);
                    Interlocked.Increment(ref _activeBatchCount);
                }
                batch = [.. items];
                return true;
            }

            // Visible large files come before the normal FIFO but after small priority items.
            if (TryDequeueVisibleLargeItemLocked(seenBatchIds, items))
            {
                hasLargeFileItems = true;
                MarkBatchInFlightLocked(items);
                Interlocked.Increment(ref _activeBatchCount);
                batch = [.. items];
                return true;
            }

            while (items.Count < NormalBatchSize && _queue.TryDequeue(out int soundId))
            {
                _queuedIds.Remove(soundId);
                if (_canceledIds.Remove(soundId))
                {
                    _promotedIds.Remove(soundId);
                    continue;
                }
                if (ShouldSkipDequeuedItemLocked(soundId))
                {
                    _promotedIds.Remove(soundId);
                    continue;
                }
                // Ids that moved to the large path are left for the large queues.
                if (_largeQueuedIds.Contains(soundId))
                {
                    continue;
                }
                // A promoted id was, or still is, served by the priority list, so this copy is
                // discarded.
                if (_promotedIds.Remove(soundId))
                {
                    continue;
                }
                if (seenBatchIds.Add(soundId))
                {
                    items.Add(soundId);
                }
            }
            if (items.Count > 0)
            {
                MarkBatchInFlightLocked(items);
                Interlocked.Increment(ref _activeBatchCount);
            }
            // The large FIFO is used only when no normal work was found.
            if (items.Count == 0)
            {
                TimeSpan cooldownDelay = GetLargeCooldownDelayLocked();
                if (cooldownDelay > TimeSpan.Zero)
                {
                    // Nothing else would wake the worker once the cooldown ends, so a delayed
                    // signal is scheduled.
                    ScheduleLargeCooldownSignal(cooldownDelay);
                    batch = [];
                    return false;
                }

                while (_largeQueue.TryDequeue(out int soundId))
                {
                    if (_canceledIds.Remove(soundId))
                    {
                        _largeQueuedIds.Remove(soundId);
                        _largePriorityIds.Remove(soundId);
                        _largePriorityQueue.Remove(soundId);
                        continue;
                    }
                    if (ShouldSkipDequeuedItemLocked(soundId))
                    {
                        _largeQueuedIds.Remove(soundId);
                        continue;
                    }
                    // Ids still in the large priority list are served from there, so this FIFO
                    // entry is discarded.
                    if (_largePriorityIds.Contains(soundId))
                    {
                        continue;
                    }
                    // Entries whose id is no longer in _largeQueuedIds are stale, for example a
                    // second FIFO copy left by demotion from the priority list.
                    if (!_largeQueuedIds.Remove(soundId))
                    {
                        continue;
                    }
                    if (seenBatchIds.Add(soundId))
                    {
                        items.Add(soundId);
                        hasLargeFileItems = true;
                        // A batch holds one large file at most, hence the break.
                        MarkBatchInFlightLocked(items);
                        Interlocked.Increment(ref _activeBatchCount);
                        break;
                    }
                }
            }
        }

        batch = [.. items];
        return batch.Length > 0;
    }

    /// <summary>
    /// Takes at most one id from the front of the large priority list, respecting the cooldown.
    /// Entries that are no longer visible are moved to the large FIFO, and canceled, in-flight or
    /// failed ones are dropped, until a visible id is found or the list is empty.
    /// </summary>
    private static bool TryDequeueVisibleLargeItemLocked(HashSet<int> batchIds, List<int> items)
    {
        TimeSpan cooldownDelay = GetLargeCooldownDelayLocked();
        if (cooldownDelay > TimeSpan.Zero)
        {
            ScheduleLargeCooldownSignal(cooldownDelay);
            return false;
        }

        while (_largePriorityQueue.Count > 0)
        {
            int soundId = _largePriorityQueue.First!.Value;
            _largePriorityQueue.RemoveFirst();
            _largePriorityIds.Remove(soundId);
            if (_canceledIds.Remove(soundId))
            {
                _largeQueuedIds.Remove(soundId);
                continue;
            }
            if (ShouldSkipDequeuedItemLocked(soundId))
            {
                _largeQueuedIds.Remove(soundId);
                continue;
            }
            if (!_largeVisibleIds.Contains(soundId))
            {
                if (_largeQueuedIds.Contains(soundId))
                {
                    _largeQueue.Enqueue(soundId);
                }
                continue;
            }
            if (_largeQueuedIds.Remove(soundId) && batchIds.Add(soundId))
            {
                items.Add(soundId);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Running ids are not queued again until their batch completes; non-retryable ids are never
    /// queued again.
    /// </summary>
    private static bool ShouldSkipEnqueueLocked(int soundId)
    {
        return _inFlightIds.Contains(soundId) || _nonRetryableFailureIds.Contains(soundId);
    }

    private static bool ShouldSkipDequeuedItemLocked(int soundId)
    {
        return _inFlightIds.Contains(soundId) || _nonRetryableFailureIds.Contains(soundId);
    }

    private static void MarkBatchInFlightLocked(IEnumerable<int> soundIds)
    {
        foreach (int soundId in soundIds)
        {
            _inFlightIds.Add(soundId);
        }
    }

    private static void CompleteBatch(IEnumerable<int> soundIds)
    {
        lock (_syncRoot)
        {
            foreach (int soundId in soundIds)
            {
                _inFlightIds.Remove(soundId);
            }
        }
    }

    /// <summary>
    /// Zero when there is no large work or the allowed time has passed. For example, with the next
    /// batch allowed at 10:00:10 and the time now 10:00:04, it returns 6 s.
    /// </summary>
    private static TimeSpan GetLargeCooldownDelayLocked()
    {
        if (_largeQueue.Count == 0 && _largePriorityQueue.Count == 0)
        {
            return TimeSpan.Zero;
        }

        DateTime now = DateTime.UtcNow;
        if (_nextLargeBatchAllowedUtc <= now)
        {
            return TimeSpan.Zero;
        }

        return _nextLargeBatchAllowedUtc - now;
    }

    /// <summary>
    /// Interlocked.Exchange lets only one pending wake-up exist. The flag is reset in finally, so a
    /// later cooldown can schedule a new one.
    /// </summary>
    private static void ScheduleLargeCooldownSignal(TimeSpan delay)
    {
        if (delay <= TimeSpan.Zero)
        {
            return;
        }
        if (Interlocked.Exchange(ref _largeCooldownSignalScheduled, 1) != 0)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay);
                _signal.Release();
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _largeCooldownSignalScheduled, 0);
            }
        });
    }

    private static bool HasPriorityItems()
    {
        lock (_syncRoot)
        {
            return _priorityQueue.Count > 0;
        }
    }

    private static bool HasNormalItems()
    {
        lock (_syncRoot)
        {
            return _queue.Count > 0;
        }
    }

    /// <summary>
    /// Returns true once per drain: only if an enqueue has asked for a refresh and both the normal
    /// and large queues are empty. The priority list is not checked. It clears the request and
    /// tries to clear the cancel marks.
    /// </summary>
    private static bool ShouldRefreshUi()
    {
        lock (_syncRoot)
        {
            if (_queue.Count > 0 || !_refreshRequested)
            {
                return false;
            }
            if (_largeQueue.Count > 0 || _largePriorityQueue.Count > 0)
            {
                return false;
            }
            _refreshRequested = false;
            CleanupCanceledIdsIfIdleLocked("queue-empty");
            return true;
        }
    }

    /// <summary>
    /// Marks are kept while any FIFO or the large priority list has entries, while suspended, or
    /// while a batch runs. Clearing them earlier would let a stale entry of a canceled id pass
    /// dequeue and be processed.
    /// </summary>
    private static void CleanupCanceledIdsIfIdleLocked(string reason)
    {
        if (_canceledIds.Count == 0
            || _queue.Count > 0
            || _largeQueue.Count > 0
            || _largePriorityQueue.Count > 0
            || _isSuspended
            || Volatile.Read(ref _activeBatchCount) > 0)
        {
            return;
        }

        _canceledIds.Clear();
    }

    /// <summary>
    /// Dispose uses Interlocked.Exchange, so disposing the same handle twice decrements the shared
    /// count only once.
    /// </summary>
    private sealed class ForegroundActivityHandle : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            Interlocked.Decrement(ref _foregroundActivityCount);
        }
    }
}
