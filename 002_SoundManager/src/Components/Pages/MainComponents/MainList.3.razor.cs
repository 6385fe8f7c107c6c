/*
 * Keeps a cache of sound rows keyed by their absolute list position, and slides a fixed-size
 * virtual window over the full list. When an expected range comes back empty, it finds the true
 * item count by probing single rows. It also formats cell text, starts drag exports, and handles
 * view changes when the folder, selection or search filter changes. The four cache collections
 * (rows by index, use order, order nodes, index by sound id) must change together. Background
 * steps go through ScheduleSafeComponentTask and check view keys or version counters, so that a
 * stale run quits instead of overwriting newer state.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using SoundManager.DB;
using SoundManager.Model;

namespace SoundManager.Components.Pages.MainComponents;

public partial class MainList
{
    /// <summary>
    /// Skips cached indices from the start of [absoluteStartIndex, absoluteStartIndex + count),
    /// then counts the run of uncached indices that follows. For example, start 10, count 5, with
    /// 10, 11 and 13 cached, gives missingStartIndex 12 and missingCount 1. Only the first gap is
    /// reported, so callers must call again for later gaps. On false the out values are the start
    /// index and 0.
    /// </summary>
    private bool TryGetFirstMissingRange(
        int absoluteStartIndex,
        int count,
        out int missingStartIndex,
        out int missingCount)
    {
        missingStartIndex = absoluteStartIndex;
        missingCount = 0;

        if (count <= 0)
        {
            return false;
        }

        int absoluteEndExclusive = absoluteStartIndex + count;
        int cursor = absoluteStartIndex;
        while (cursor < absoluteEndExclusive && _listPageCacheByIndex.ContainsKey(cursor))
        {
            cursor++;
        }

        // Every index in the range is cached, so there is nothing to load.
        if (cursor >= absoluteEndExclusive)
        {
            return false;
        }

        missingStartIndex = cursor;
        while (cursor < absoluteEndExclusive && !_listPageCacheByIndex.ContainsKey(cursor))
        {
            missingCount++;
            cursor++;
        }

        return missingCount > 0;
    }

    /// <summary>
    /// Writes the sounds into consecutive absolute slots from absoluteStartIndex, updates the
    /// sound-id lookup, marks each slot as recently used, and then trims the cache.
    /// </summary>
    private void CacheSoundRange(int absoluteStartIndex, IReadOnlyList<Sound> sounds)
    {
        for (int i = 0; i < sounds.Count; i++)
        {
            int absoluteIndex = absoluteStartIndex + i;
            // A different sound used to sit in this slot. Its id mapping is removed only if it
            // still points here, so a mapping that already moved to another index is kept.
            if (_listPageCacheByIndex.TryGetValue(absoluteIndex, out CachedSoundRow? oldRow) &&
                oldRow.Sound.Id != sounds[i].Id &&
                _listPageCacheIndexBySoundId.GetValueOrDefault(oldRow.Sound.Id) == absoluteIndex)
            {
                _listPageCacheIndexBySoundId.Remove(oldRow.Sound.Id);
            }

            _listPageCacheByIndex[absoluteIndex] = new CachedSoundRow
            {
                Sound = sounds[i]
            };
            // If the same sound was cached at another index before, the lookup now points to this
            // newer slot. The older row stays in the by-index cache until it is evicted.
            _listPageCacheIndexBySoundId[sounds[i].Id] = absoluteIndex;
            TouchCachedSoundIndex(absoluteIndex);
        }

        // Trimming runs once after the whole range is written, when these rows are the newest in
        // the order. A range longer than 5000 would evict its own earliest rows.
        TrimListPageCache();
    }

    /// <summary>
    /// Marks count consecutive indices as recently used without loading anything.
    /// </summary>
    private void TouchCachedSoundRange(int absoluteStartIndex, int count)
    {
        for (int i = 0; i < count; i++)
        {
            TouchCachedSoundIndex(absoluteStartIndex + i);
        }
    }

    /// <summary>
    /// Moves the index to the tail of the use order, which holds the most recent; the head holds
    /// the least recent. The node map makes the removal O(1). The index is added even when no row
    /// is cached for it.
    /// </summary>
    private void TouchCachedSoundIndex(int absoluteIndex)
    {
        if (_listPageCacheOrderNodeByIndex.TryGetValue(absoluteIndex, out LinkedListNode<int>? currentNode))
        {
            _listPageCacheOrder.Remove(currentNode);
        }

        LinkedListNode<int> node = _listPageCacheOrder.AddLast(absoluteIndex);
        _listPageCacheOrderNodeByIndex[absoluteIndex] = node;
    }

    /// <summary>
    /// Walks backward from absoluteStartIndex - 1 to the nearest cached row with a positive sound
    /// id, and returns it with its distance. For example, start 120 with the nearest usable row at
    /// 117 gives Distance 3. Returns null for start 0 or below, or when nothing usable lies within
    /// 5000 rows.
    /// </summary>
    private SoundListCursorAnchor? FindCursorAnchorBefore(int absoluteStartIndex)
    {
        if (absoluteStartIndex <= 0)
        {
            return null;
        }

        int minIndex = Math.Max(0, absoluteStartIndex - 5000);
        for (int index = absoluteStartIndex - 1; index >= minIndex; index--)
        {
            if (_listPageCacheByIndex.TryGetValue(index, out CachedSoundRow? row) &&
                row.Sound != null &&
                row.Sound.Id > 0)
            {
                return new SoundListCursorAnchor
                {
                    Index = index,
                    Sound = row.Sound,
                    Distance = absoluteStartIndex - index
                };
            }
        }

        return null;
    }

    /// <summary>
    /// Evicts from the head of the use order until at most 5000 rows remain, or until the order
    /// list is empty. Entries for indices that have no cached row are also removed as they reach
    /// the head.
    /// </summary>
    private void TrimListPageCache()
    {
        while (_listPageCacheByIndex.Count > 5000 && _listPageCacheOrder.First is LinkedListNode<int> firstNode)
        {
            int oldestAbsoluteIndex = firstNode.Value;
            _listPageCacheOrder.RemoveFirst();
            _listPageCacheOrderNodeByIndex.Remove(oldestAbsoluteIndex);

            // The id mapping is dropped only if it still points at the evicted index, because the
            // same sound may have been cached again at a newer position.
            if (_listPageCacheByIndex.Remove(oldestAbsoluteIndex, out CachedSoundRow? oldest) &&
                _listPageCacheIndexBySoundId.GetValueOrDefault(oldest.Sound.Id) == oldestAbsoluteIndex)
            {
                _listPageCacheIndexBySoundId.Remove(oldest.Sound.Id);
            }
        }
    }

    /// <summary>
    /// All four collections are cleared together; clearing only some would leave the order list or
    /// the id lookup pointing at rows that no longer exist.
    /// </summary>
    private void ClearListPageCache()
    {
        _listPageCacheByIndex.Clear();
        _listPageCacheOrder.Clear();
        _listPageCacheOrderNodeByIndex.Clear();
        _listPageCacheIndexBySoundId.Clear();
    }

    /// <summary>
    /// Returns the list to the top of a fresh, empty view. It stops prefetch and empty-range
    /// recovery, drops queued and pending window shifts, and empties the row cache.
    /// </summary>
    private void ResetVirtualWindowState(string reason = "unspecified")
    {
        CancelListPrefetch();
        _showEmptySearchResult = false;
        _virtualWindowStart = 0;
        _knownTotalSoundCount = 0;
        _lastProviderAbsoluteStart = null;
        _queuedVirtualWindowStart = null;
        _queuedVirtualWindowShiftReason = string.Empty;
        _pendingWindowScrollTargetTop = null;
        _pendingVirtualWindowScrollLocalIndex = null;
        // Releases any code waiting on the scroll completion with a cancellation, so it does not
        // wait forever.
        _virtualWindowScrollCompletion?.TrySetCanceled();
        _virtualWindowScrollCompletion = null;
        _isVirtualWindowScrollAdjustmentInProgress = false;
        _isVerticalThumbDragging = false;
        _queuedThumbDragSessionId = 0;
        _queuedThumbDragGlobalStartIndex = null;
        _debugBaseTotalCount = null;
        _debugTotalCountOffsetConsumed = false;
        CancelUnexpectedEmptyRangeRecovery();
        _unexpectedEmptyRangeTotalCeiling = null;
        ClearListPageCache();
    }

    /// <summary>
    /// Cancels and disposes the prefetch token source. Exceptions from either call are swallowed,
    /// and the field is cleared in every case so the next prefetch starts fresh.
    /// </summary>
    private void CancelListPrefetch()
    {
        if (_listPrefetchCts is null)
        {
            return;
        }

        try
        {
            _listPrefetchCts.Cancel();
            _listPrefetchCts.Dispose();
        }
        catch
        {
        }

        _listPrefetchCts = null;
    }

    /// <summary>
    /// Decides from the rows the virtualizer is asking for whether the window should slide. Nothing
    /// happens while a scroll adjustment is pending or running, or when the whole list fits in one
    /// window. For example, with a window size of 1000, a shift of 500 and a total of 1800, a
    /// window at 500 moves forward to min(800, 1000) = 800.
    /// </summary>
    private void QueueVirtualWindowShiftIfNeeded(int localStartIndex, int requestedCount, int totalCount)
    {
        if (_pendingVirtualWindowScrollLocalIndex.HasValue ||
            _isVirtualWindowScrollAdjustmentInProgress ||
            _pendingWindowScrollTargetTop.HasValue ||
            totalCount <= VirtualWindowSize)
        {
            return;
        }

        int windowItemCount = GetVirtualWindowItemCount(totalCount);
        if (windowItemCount <= 0)
        {
            return;
        }

        // Forward wins. Backward is checked only when the requested range does not reach near the
        // window's end or no items lie beyond it.
        bool shouldShiftForwardByAppearance =
            localStartIndex + requestedCount >= windowItemCount - VirtualWindowEdgeThresholdRows &&
            _virtualWindowStart + windowItemCount < totalCount;
        if (shouldShiftForwardByAppearance)
        {
            int nextWindowStart = Math.Min(
                Math.Max(0, totalCount - VirtualWindowSize),
                _virtualWindowStart + VirtualWindowShiftRows);
            QueueVirtualWindowShift(nextWindowStart, "bottom");
            return;
        }

        bool shouldShiftBackwardByAppearance =
            localStartIndex <= VirtualWindowEdgeThresholdRows &&
            _virtualWindowStart > 0;
        if (shouldShiftBackwardByAppearance)
        {
            int nextWindowStart = Math.Max(0, _virtualWindowStart - VirtualWindowShiftRows);
            QueueVirtualWindowShift(nextWindowStart, "top");
        }
    }

    /// <summary>
    /// Records the target start and reason. A target equal to the current or the already-queued
    /// start is ignored. While the scroll thumb is dragged, or with applyImmediately, the shift is
    /// only recorded and left for other code to apply.
    /// </summary>
    private void QueueVirtualWindowShift(int nextWindowStart, string reason, bool applyImmediately = false)
    {
        if (nextWindowStart == _virtualWindowStart || _queuedVirtualWindowStart == nextWindowStart)
        {
            return;
        }

        _queuedVirtualWindowStart = nextWindowStart;
        _queuedVirtualWindowShiftReason = reason;
        if (_isVerticalThumbDragging || applyImmediately)
        {
            return;
        }

        ScheduleSafeComponentTask(ApplyQueuedVirtualWindowShiftAsync, "虚拟窗口平移");
    }

    /// <summary>
    /// Task.Yield lets the current render or provider call finish before the shift. The shift is
    /// dropped if no scroll position near the window edge is reported, or if a different shift was
    /// queued during that await.
    /// </summary>
    private async Task ApplyQueuedVirtualWindowShiftAsync()
    {
        await Task.Yield();

        if (!_queuedVirtualWindowStart.HasValue || _isVerticalThumbDragging)
        {
            return;
        }

        int nextWindowStart = _queuedVirtualWindowStart.Value;
        string reason = _queuedVirtualWindowShiftReason;
        double? normalScrollTop = await GetNormalScrollTopIfNearVirtualWindowEdgeAsync(reason);
        if (!normalScrollTop.HasValue ||
            _queuedVirtualWindowStart != nextWindowStart ||
            !string.Equals(_queuedVirtualWindowShiftReason, reason, StringComparison.Ordinal))
        {
            // The queue is cleared only if it still holds this target, so a newer request that
            // arrived during the await is not lost.
            if (_queuedVirtualWindowStart == nextWindowStart)
            {
                _queuedVirtualWindowStart = null;
                _queuedVirtualWindowShiftReason = string.Empty;
            }

            return;
        }

        int oldWindowStart = _virtualWindowStart;
        _queuedVirtualWindowStart = null;
        _queuedVirtualWindowShiftReason = string.Empty;
        if (oldWindowStart == nextWindowStart)
        {
            return;
        }

        _virtualWindowStart = nextWindowStart;
        // Adjusts the scroll position by the rows moved so the same rows stay in view. For
        // example, scrollTop 40000 with an item size of 40, moving the window from 1000 to 1500,
        // gives 40000 + (-500 × 40) = 20000. The in-progress flag blocks further shifts.
        _pendingWindowScrollTargetTop = Math.Max(0, normalScrollTop.Value + (oldWindowStart - nextWindowStart) * SoundRowItemSize);
        _isVirtualWindowScrollAdjustmentInProgress = true;
        try
        {
            await RefreshVirtualizeAsync();
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // On failure the pending adjustment is cleared so later shifts are not blocked. The
            // rethrown error is logged by RunSafeComponentTaskAsync.
            _pendingWindowScrollTargetTop = null;
            _isVirtualWindowScrollAdjustmentInProgress = false;
            throw;
        }
    }

    /// <summary>
    /// Starts a background search for the real total after a range that should hold items came back
    /// empty. A running search with an equal or lower bound already covers this case. Otherwise any
    /// current search is cancelled and replaced by one with the tighter bound. The view key is
    /// captured so a result for an old view can be thrown away.
    /// </summary>
    private void QueueUnexpectedEmptyRangeRecovery(int emptyRangeUpperBound)
    {
        int upperBound = Math.Max(0, emptyRangeUpperBound);
        if (_unexpectedEmptyRangeRecoveryCts is not null &&
            _unexpectedEmptyRangeRecoveryUpperBound.HasValue &&
            _unexpectedEmptyRangeRecoveryUpperBound.Value <= upperBound)
        {
            return;
        }

        CancelUnexpectedEmptyRangeRecovery();

        CancellationTokenSource recoveryCts = new();
        _unexpectedEmptyRangeRecoveryCts = recoveryCts;
        _unexpectedEmptyRangeRecoveryUpperBound = upperBound;
        string viewKey = BuildCurrentViewKey();

        ScheduleSafeComponentTask(
            () => RecoverFromUnexpectedEmptyRangeAsync(viewKey, upperBound, recoveryCts),
            "空结果总数校准");
    }

    /// <summary>
    /// Finds the exact total, then shrinks the window to end at that total and schedules a scroll
    /// to the last item. For example, a total of 1200, a window size of 1000 and a previous start
    /// of 800 give a start of min(800, 200) = 200 and a local index of 1200 - 200 - 1 = 999. If the
    /// refresh is cancelled or fails after these changes, the snapshot is restored only while this
    /// run is still current.
    /// </summary>
    private async Task RecoverFromUnexpectedEmptyRangeAsync(
        string viewKey,
        int emptyRangeUpperBound,
        CancellationTokenSource recoveryCts)
    {
        int previousKnownTotalSoundCount = 0;
        int? previousTotalCeiling = null;
        int previousWindowStart = 0;
        double? previousPendingWindowScrollTargetTop = null;
        double? previousPendingVirtualWindowScrollLocalIndex = null;
        bool previousScrollAdjustmentInProgress = false;
        bool recoveryStateApplied = false;

        try
        {
            CancellationToken cancellationToken = recoveryCts.Token;
            int exactTotalCount = await FindExactTotalCountAsync(
                viewKey,
                emptyRangeUpperBound,
                cancellationToken);

            ThrowIfUnexpectedEmptyRangeRecoveryIsStale(viewKey, cancellationToken);
            // The snapshot is taken after the long count search and right before the changes, so a
            // restore returns to the state this run replaced.
            previousKnownTotalSoundCount = _knownTotalSoundCount;
            previousTotalCeiling = _unexpectedEmptyRangeTotalCeiling;
            previousWindowStart = _virtualWindowStart;
            previousPendingWindowScrollTargetTop = _pendingWindowScrollTargetTop;
            previousPendingVirtualWindowScrollLocalIndex = _pendingVirtualWindowScrollLocalIndex;
            previousScrollAdjustmentInProgress = _isVirtualWindowScrollAdjustmentInProgress;

            int nextWindowStart = Math.Min(
                previousWindowStart,
                Math.Max(0, exactTotalCount - VirtualWindowSize));
            CancelListPrefetch();
            _knownTotalSoundCount = exactTotalCount;
            _unexpectedEmptyRangeTotalCeiling = exactTotalCount;
            _virtualWindowStart = nextWindowStart;
            _queuedVirtualWindowStart = null;
            _queuedVirtualWindowShiftReason = string.Empty;
            _pendingWindowScrollTargetTop = null;
            _virtualWindowScrollCompletion?.TrySetCanceled();
            _virtualWindowScrollCompletion = null;
            _pendingVirtualWindowScrollLocalIndex = exactTotalCount <= 0
                ? null
                : Math.Max(0, exactTotalCount - nextWindowStart - 1);
            _isVirtualWindowScrollAdjustmentInProgress = _pendingVirtualWindowScrollLocalIndex.HasValue;
            recoveryStateApplied = true;

            await RefreshVirtualizeAsync();
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
            if (recoveryStateApplied &&
                CanRestoreUnexpectedEmptyRangeRecoveryState(viewKey, recoveryCts))
            {
                RestoreUnexpectedEmptyRangeRecoveryState(
                    previousKnownTotalSoundCount,
                    previousTotalCeiling,
                    previousWindowStart,
                    previousPendingWindowScrollTargetTop,
                    previousPendingVirtualWindowScrollLocalIndex,
                    previousScrollAdjustmentInProgress);
            }
        }
        catch
        {
            if (recoveryStateApplied &&
                CanRestoreUnexpectedEmptyRangeRecoveryState(viewKey, recoveryCts))
            {
                RestoreUnexpectedEmptyRangeRecoveryState(
                    previousKnownTotalSoundCount,
                    previousTotalCeiling,
                    previousWindowStart,
                    previousPendingWindowScrollTargetTop,
                    previousPendingVirtualWindowScrollLocalIndex,
                    previousScrollAdjustmentInProgress);
            }

            throw;
        }
        finally
        {
            // The fields are cleared only if they still belong to this run, so a newer recovery
            // that replaced it keeps its own state. The token source is disposed here in every
            // case.
            if (ReferenceEquals(_unexpectedEmptyRangeRecoveryCts, recoveryCts))
            {
                _unexpectedEmptyRangeRecoveryCts = null;
                _unexpectedEmptyRangeRecoveryUpperBound = null;
            }

            recoveryCts.Dispose();
        }
    }

    /// <summary>
    /// A rollback is allowed only if no newer recovery replaced this one and the view key has not
    /// changed.
    /// </summary>
    private bool CanRestoreUnexpectedEmptyRangeRecoveryState(
        string viewKey,
        CancellationTokenSource recoveryCts)
    {
        return ReferenceEquals(_unexpectedEmptyRangeRecoveryCts, recoveryCts) &&
               string.Equals(viewKey, BuildCurrentViewKey(), StringComparison.Ordinal);
    }

    private void RestoreUnexpectedEmptyRangeRecoveryState(
        int knownTotalSoundCount,
        int? totalCeiling,
        int windowStart,
        double? pendingWindowScrollTargetTop,
        double? pendingVirtualWindowScrollLocalIndex,
        bool scrollAdjustmentInProgress)
    {
        _knownTotalSoundCount = knownTotalSoundCount;
        _unexpectedEmptyRangeTotalCeiling = totalCeiling;
        _virtualWindowStart = windowStart;
        _pendingWindowScrollTargetTop = pendingWindowScrollTargetTop;
        _pendingVirtualWindowScrollLocalIndex = pendingVirtualWindowScrollLocalIndex;
        _virtualWindowScrollCompletion = null;
        _isVirtualWindowScrollAdjustmentInProgress = scrollAdjustmentInProgress;
    }

    /// <summary>
    /// Returns the item count, assuming the non-empty indices form a prefix and
    /// emptyRangeUpperBound is empty. The highest cached index below the bound is taken as known
    /// non-empty. With no such index, it probes backward one row at a time with doubling distances.
    /// For example, bound 5000 with a window size of 1000 probes 4000 (empty), then 2000
    /// (non-empty). It returns 0 if index 0 is empty.
    /// </summary>
    private async Task<int> FindExactTotalCountAsync(
        string viewKey,
        int emptyRangeUpperBound,
        CancellationToken cancellationToken)
    {
        int upperExclusive = Math.Max(0, emptyRangeUpperBound);
        int lastKnownNonEmptyIndex = _listPageCacheByIndex.Keys
            .Where(index => index >= 0 && index < upperExclusive)
            .DefaultIfEmpty(-1)
            .Max();

        if (lastKnownNonEmptyIndex < 0 && upperExclusive > 0)
        {
            int probeDistance = Math.Min(VirtualWindowSize, upperExclusive);
            while (true)
            {
                ThrowIfUnexpectedEmptyRangeRecoveryIsStale(viewKey, cancellationToken);
                int probeIndex = Math.Max(0, upperExclusive - probeDistance);
                IReadOnlyList<Sound> probeSounds = await LoadSoundRangeAsync(
                    probeIndex,
                    1,
                    cancellationToken);
                if (probeSounds.Count > 0)
                {
                    lastKnownNonEmptyIndex = probeIndex;
                    break;
                }

                upperExclusive = probeIndex;
                if (probeIndex == 0)
                {
                    return 0;
                }

                // Doubling is capped at int.MaxValue to avoid overflow. From then on the probe
                // index clamps to 0, so the loop ends at the next probe.
                probeDistance = probeDistance >= int.MaxValue / 2
                    ? int.MaxValue
                    : probeDistance * 2;
            }
        }

        // Binary search over [lastKnownNonEmptyIndex + 1, upperExclusive) for the first empty
        // index, which equals the count. For example, lower 2001 and upper 4000 probe 3000 first:
        // a non-empty result moves lower to 3001, an empty one moves upper to 3000.
        int lowerInclusive = lastKnownNonEmptyIndex + 1;
        while (lowerInclusive < upperExclusive)
        {
            ThrowIfUnexpectedEmptyRangeRecoveryIsStale(viewKey, cancellationToken);
            int probeIndex = lowerInclusive + (upperExclusive - lowerInclusive) / 2;
            IReadOnlyList<Sound> probeSounds = await LoadSoundRangeAsync(
                probeIndex,
                1,
                cancellationToken);
            if (probeSounds.Count > 0)
            {
                lowerInclusive = probeIndex + 1;
            }
            else
            {
                upperExclusive = probeIndex;
            }
        }

        return lowerInclusive;
    }

    /// <summary>
    /// Cancellation and a view-key change both surface as OperationCanceledException, so callers
    /// handle them the same way.
    /// </summary>
    private void ThrowIfUnexpectedEmptyRangeRecoveryIsStale(
        string viewKey,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!string.Equals(viewKey, BuildCurrentViewKey(), StringComparison.Ordinal))
        {
            throw new OperationCanceledException(cancellationToken);
        }
    }

    /// <summary>
    /// Detaches the fields before cancelling. The cancelled run then fails its ownership check and
    /// does not roll back state that newer code set.
    /// </summary>
    private void CancelUnexpectedEmptyRangeRecovery()
    {
        CancellationTokenSource? recoveryCts = _unexpectedEmptyRangeRecoveryCts;
        _unexpectedEmptyRangeRecoveryCts = null;
        _unexpectedEmptyRangeRecoveryUpperBound = null;
        if (recoveryCts is null)
        {
            return;
        }

        try
        {
            recoveryCts.Cancel();
        }
        catch
        {
            // The recovery task owns the CTS disposal path.
        }
    }

    /// <summary>
    /// Fire-and-forget. The discarded task does not fault, because RunSafeComponentTaskAsync
    /// catches every exception.
    /// </summary>
    private void ScheduleSafeComponentTask(Func<Task> action, string operation)
    {
        _ = RunSafeComponentTaskAsync(action, operation);
    }

    /// <summary>
    /// InvokeAsync runs the action on the component's dispatcher. Cancellation and other exceptions
    /// end here and are not rethrown; the others are logged with the operation's name.
    /// </summary>
    private async Task RunSafeComponentTaskAsync(Func<Task> action, string operation)
    {
        try
        {
            await InvokeAsync(action);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Log.Warning($"[MainList] Event:ComponentTaskFailed;Operation:{operation};Error:{ex}");
        }
    }

    /// <summary>
    /// Recenters the window on absoluteIndex when it lies outside the current window. For example,
    /// index 5200 with a window size of 1000 and a total of 5500 gives 4700, clamped to 4500 so the
    /// window does not pass the end. Queued shifts and pending scroll fixes are dropped because
    /// this jump replaces them.
    /// </summary>
    private async Task EnsureVirtualWindowContainsIndexAsync(int absoluteIndex)
    {
        if (absoluteIndex < 0)
        {
            return;
        }

        if (absoluteIndex >= _virtualWindowStart &&
            absoluteIndex < _virtualWindowStart + VirtualWindowSize)
        {
            return;
        }

        int targetStart = Math.Max(0, absoluteIndex - VirtualWindowSize / 2);
        if (_knownTotalSoundCount > VirtualWindowSize)
        {
            targetStart = Math.Min(targetStart, _knownTotalSoundCount - VirtualWindowSize);
        }

        _virtualWindowStart = targetStart;
        _queuedVirtualWindowStart = null;
        _queuedVirtualWindowShiftReason = string.Empty;
        _pendingWindowScrollTargetTop = null;
        _pendingVirtualWindowScrollLocalIndex = null;
        _isVirtualWindowScrollAdjustmentInProgress = false;
        await RefreshVirtualizeAsync();
    }

    /// <summary>
    /// Called from JavaScript when a row drag starts. The sound must have been registered through
    /// RegisterDragSound. A sound that is part of the multi-selection drags the whole selection;
    /// otherwise only that sound is dragged. Above MaxSelectedSoundCount the user is notified and
    /// no drag request is raised.
    /// </summary>
    [JSInvokable]
    public async Task OnSoundExportDragStart(int soundId)
    {
        if (!_dragSoundById.TryGetValue(soundId, out Sound? sound) || sound is null)
        {
            return;
        }

        CancelHoverTrigger();

        IReadOnlyList<Sound> sounds = _selectedSoundIds.Contains(soundId)
            ? _selectedSoundById.Values.ToList()
            : [sound];

        if (sounds.Count > MaxSelectedSoundCount)
        {
            await NotifySelectionLimitReachedAsync();
            return;
        }

        await OnSoundExportDragRequested.InvokeAsync(sounds);
    }

    /// <summary>
    /// Sounds that are null or have an id of 0 or below are skipped. A later registration with the
    /// same id replaces the earlier one.
    /// </summary>
    private void RegisterDragSound(Sound sound)
    {
        if (sound is null || sound.Id <= 0)
        {
            return;
        }

        _dragSoundById[sound.Id] = sound;
    }

    /// <summary>
    /// Sizes below 1 MiB are shown in KB, larger ones in MB, both base 1024 and with two decimals.
    /// For example, 1536 gives 1.50KB and 3145728 gives 3.00MB. The decimal separator follows the
    /// current culture.
    /// </summary>
    private string FormatSize(long bytes)
    {
        if (bytes < 1048576L)
        {
            double kb = bytes / 1024.0;
            return $"{kb:F2}KB";
        }
        else
        {
            double mb = bytes / 1048576.0;
            return $"{mb:F2}MB";
        }
    }

    /// <summary>
    /// One hour or more gives H:mm:ss with total hours, under a minute gives ss.fff, and anything
    /// else gives mm:ss with total minutes. For example, 3725 s gives 1:02:05, 75 s gives 01:15,
    /// and 4.2 s gives 04.200. Seconds are truncated, not rounded.
    /// </summary>
    private string FormatDuration(TimeSpan t)
    {
        if (t.TotalHours >= 1)
        {
            return $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}";
        }

        if (t.TotalMinutes < 1)
        {
            return FormatSecondsWithMilliseconds(t);
        }

        return $"{(int)t.TotalMinutes:00}:{t.Seconds:00}";
    }

    private static string FormatSecondsWithMilliseconds(TimeSpan t)
    {
        int seconds = (int)Math.Floor(t.TotalSeconds);
        // Rounding can reach 1000 ms. For example, 59.9996 s gives 59 and round(999.6) = 1000,
        // which is carried over to 60.000.
        int milliseconds = (int)Math.Round((t.TotalSeconds - seconds) * 1000);
        if (milliseconds >= 1000)
        {
            seconds++;
            milliseconds = 0;
        }

        return $"{seconds:00}.{milliseconds:000}";
    }
    
    /// <summary>
    /// Strips the last extension, so a.b.wav gives a.b. Names with no dot, or whose only dot is the
    /// first character, are returned unchanged.
    /// </summary>
    private string FormatName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        int lastDotIndex = name.LastIndexOf('.');
        if (lastDotIndex <= 0)
        {
            return name;
        }

        return name.Substring(0, lastDotIndex);
    }

    /// <summary>
    /// Removes leading dots and lowercases, so .WAV gives wav. Null or blank input is returned as
    /// it is.
    /// </summary>
    private string FormatType(string format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return format;
        }

        return format.TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// The name column is chosen by its IsName flag; all other columns are matched by CSS class,
    /// and an unknown class gives an empty string. For example, a sample rate of 44100 gives
    /// 44.1kHz. Blank text fields show --.
    /// </summary>
    private string GetCellValue(Sound sound, TermColumn col)
    {
        if (col.IsName)
            return FormatName(sound.Name);

        return col.CssClass switch
        {
            "col-type" => FormatType(sound.Format),
            "col-size" => FormatSize(sound.Size),
            "col-duration" => FormatDuration(sound.Duration),
            "col-samplerate" => $"{sound.SampleRate / 1000.0:F1}kHz",
            "col-bit" => sound.SampleBit.ToString(),
            "col-channels" => sound.Channels.ToString(),
            "col-album" => string.IsNullOrWhiteSpace(sound.Album) ? "--" : sound.Album,
            "col-artists" => string.IsNullOrWhiteSpace(sound.Artists) ? "--" : sound.Artists,
            "col-title" => string.IsNullOrWhiteSpace(sound.Title) ? "--" : sound.Title,
            "col-subtitle" => string.IsNullOrWhiteSpace(sound.Subtitle) ? "--" : sound.Subtitle,
            "col-comment" => string.IsNullOrWhiteSpace(sound.Comment) ? "--" : sound.Comment,
            "col-library-root" => GetLibraryRootName(sound),
            "col-created" => sound.CreationTime.ToString("yyyy-MM-dd"),
            "col-modified" => sound.LastWriteTime.ToString("yyyy-MM-dd"),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Fixed placeholder text for each column, using the same keys as GetCellValue, so a sample row
    /// can be shown without a real sound.
    /// </summary>
    private string GetSampleCellValue(TermColumn col)
    {
        if (col.IsName)
            return "Sample Audio";

        return col.CssClass switch
        {
            "col-type" => "wav",
            "col-size" => "2.4 MB",
            "col-duration" => "1:08:08",
            "col-samplerate" => "48.0kHz",
            "col-bit" => "24",
            "col-channels" => "2",
            "col-album" => "Sample Album",
            "col-artists" => "Sample Artist",
            "col-title" => "Sample Title",
            "col-subtitle" => "Sample Subtitle",
            "col-comment" => "Sample Description",
            "col-library-root" => "Sample Album",
            "col-created" => "2026-05-23",
            "col-modified" => "2026-05-23",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Climbs to the topmost parent folder and treats its Name as a path. Trailing separators are
    /// trimmed and the last segment is returned, so a root of D:\Music\ gives Music. When that
    /// segment is blank, the trimmed path itself is returned; with no folder or a blank name, the
    /// result is --.
    /// </summary>
    private static string GetLibraryRootName(Sound sound)
    {
        SoundFolder? folder = sound?.SoundFolder;
        while (folder?.Parent is not null)
        {
            folder = folder.Parent;
        }

        if (folder is null || string.IsNullOrWhiteSpace(folder.Name))
        {
            return "--";
        }

        string rootPath = folder.Name.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string name = Path.GetFileName(rootPath);
        return string.IsNullOrWhiteSpace(name) ? rootPath : name;
    }

    /// <summary>
    /// Does nothing when this folder is already selected. Otherwise it bumps the transition version
    /// and releases any earlier skeleton wait. If the folder has no cached view, it shows the
    /// loading skeleton and waits for it to paint, quitting if another transition started in the
    /// meantime.
    /// </summary>
    public async Task SetFolderAsync(int folderId)
    {
        if (_hasSelection && _currentFolderId == folderId)
        {
            return;
        }

        int transitionVersion = ++_viewTransitionVersion;
        CompletePendingSkeletonPaint(false);
        bool hasCachedView = HasCachedNormalView(folderId);
        _isInitialViewLoading = !hasCachedView;
        if (_isInitialViewLoading)
        {
            await WaitForSkeletonPaintAsync(transitionVersion);
            if (transitionVersion != _viewTransitionVersion)
            {
                return;
            }
        }

        await TransitionViewAsync(() =>
        {
            // The outgoing view is saved before the folder changes, so its cache is stored under
            // the old folder.
            SaveCurrentListViewCache();
            bool folderChanged = _currentFolderId != folderId;
            InvalidateCoverPreviewScope();
            ClearMultiSelection();
            ClearLoadedSoundCache(clearListViewCache: false, "folder-change");
            _currentFolderId = folderId;
            _hasSelection = true;
            _searchFilterChanged = true;
            _termConfigDirty = true;
            if (folderChanged)
            {
                // A cached view is restored only for a different folder. Reselecting the same
                // folder after a cleared selection starts fresh.
                TryRestoreCurrentListViewCache();
            }

            TrimListViewCache();
        }, transitionVersion);
    }

    /// <summary>
    /// Stores a completion tagged with the transition version, renders, and waits until
    /// CompletePendingSkeletonPaint resolves it. RunContinuationsAsynchronously keeps the waiting
    /// code from running inline inside the caller that completes it.
    /// </summary>
    private async Task WaitForSkeletonPaintAsync(int transitionVersion)
    {
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _skeletonPaintTransitionVersion = transitionVersion;
        _skeletonPaintCompletion = completion;
        await InvokeAsync(StateHasChanged);
        await completion.Task;
    }

    /// <summary>
    /// Detaches the completion before resolving it, so a re-entrant call cannot resolve it twice. A
    /// value of false releases a wait that was abandoned; SetFolderAsync then sees the changed
    /// version and quits.
    /// </summary>
    private void CompletePendingSkeletonPaint(bool painted)
    {
        TaskCompletionSource<bool>? completion = _skeletonPaintCompletion;
        _skeletonPaintCompletion = null;
        _skeletonPaintTransitionVersion = 0;
        completion?.TrySetResult(painted);
    }

    /// <summary>
    /// Bumping the version makes any folder transition that is still waiting quit. When nothing is
    /// selected and the folder is already 0, it only re-renders. Otherwise it also clears the list
    /// view cache, unlike a folder or search change.
    /// </summary>
    public async Task ClearSelectionAsync()
    {
        int transitionVersion = ++_viewTransitionVersion;
        CompletePendingSkeletonPaint(false);
        _isInitialViewLoading = false;

        if (!_hasSelection && _currentFolderId == 0)
        {
            await InvokeAsync(StateHasChanged);
            return;
        }

        await TransitionViewAsync(() =>
        {
            InvalidateCoverPreviewScope();
            CancelHoverTrigger();
            ClearMultiSelection();
            ClearLoadedSoundCache(clearListViewCache: true, "selection-clear");
            _hasSelection = false;
            _currentFolderId = 0;
            _searchFilterChanged = true;
            _termConfigDirty = true;
        }, transitionVersion);
    }

    /// <summary>
    /// A null filter is treated as a default filter. Filters with the same signature change
    /// nothing. The old view is saved before the filter is replaced and the new filter's cached
    /// view is restored afterward. The earlier refresh is cancelled, and the new refresh starts
    /// after the render, tagged with the version so a newer call can supersede it.
    /// </summary>
    public async void SetSearchFilter(SearchFilter filter)
    {
        SearchFilter normalizedFilter = filter ?? new SearchFilter();
        string oldSignature = BuildSearchSignature(_searchFilter);
        string newSignature = BuildSearchSignature(normalizedFilter);
        if (string.Equals(oldSignature, newSignature, StringComparison.Ordinal))
        {
            return;
        }

        int version = ++_searchFilterRefreshVersion;
        SaveCurrentListViewCache();
        CancelSearchFilterRefresh();
        CancelHoverTrigger();
        InvalidateCoverPreviewScope();
        ClearMultiSelection();
        ClearLoadedSoundCache(clearListViewCache: false, "search-change");

        _searchFilter = normalizedFilter;
        _searchFilterChanged = true;
        _termConfigDirty = true;
        TryRestoreCurrentListViewCache();
        TrimListViewCache();

        _searchFilterRefreshCts = new CancellationTokenSource();
        CancellationToken token = _searchFilterRefreshCts.Token;
        await InvokeAsync(StateHasChanged);
        _ = ApplySearchFilterRefreshAsync(version, token);
    }
}
