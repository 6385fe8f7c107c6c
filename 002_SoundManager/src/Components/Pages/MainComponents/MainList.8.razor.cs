/*
 * Refreshes waveform preview data for the loaded sounds in every in-memory cache, and drives the
 * JavaScript side of the list after each render. During the initial load a render only waits for
 * the browser to paint the skeleton. Otherwise it binds horizontal scrolling, vertical scrolling
 * and export dragging for the normal and history areas. It then applies queued one-shot requests:
 * column layout sync, scroll snapshot restore, virtual window scroll, scroll top target and
 * keeping the current row visible. Each pending field is cleared before its JS call, so a later
 * render does not repeat it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using SoundManager.DB;
using SoundManager.Model;

namespace SoundManager.Components.Pages.MainComponents;

public partial class MainList : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Returns false when no ids are given, no waveform column is shown, or none of the ids is
    /// loaded; otherwise true if the database returned at least one row.
    /// </summary>
    private async Task<bool> LoadWaveformPreviewsAsync(IReadOnlyCollection<int> soundIds)
    {
        if (soundIds.Count == 0 || !_termColumns.Any(col => col.IsWaveform))
        {
            return false;
        }

        // Only ids already in _loadedSoundById are queried, and Distinct removes duplicates; for
        // example ids {3, 3, 9} with only 3 loaded give [3].
        var loadedIds = soundIds.Where(id => _loadedSoundById.ContainsKey(id)).Distinct().ToArray();
        if (loadedIds.Length == 0)
        {
            return false;
        }

        using var dbContext = new AppDbContext();
        // The untracked projection reads only the id and the three preview fields rather than
        // whole entities.
        var previews = await dbContext.Sounds
            .AsNoTracking()
            .Where(sound => loadedIds.Contains(sound.Id))
            .Select(sound => new { sound.Id, sound.WaveformPreview, sound.WaveformPreviewStatus, sound.WaveformPreviewUpdatedAt })
            .ToListAsync();

        var updated = false;
        foreach (var preview in previews)
        {
            // The same values go to the loaded sound, the page cache row and each view snapshot
            // row, so switching page or view shows the fresh preview without another query.
            ApplyWaveformPreviewState(_loadedSoundById.GetValueOrDefault(preview.Id), preview.WaveformPreview, preview.WaveformPreviewStatus, preview.WaveformPreviewUpdatedAt);

            // The page cache lookup takes two steps: sound id to cache index, then cache index to
            // row.
            if (_listPageCacheIndexBySoundId.TryGetValue(preview.Id, out var cacheIndex) && _listPageCacheByIndex.TryGetValue(cacheIndex, out var cachedRow))
            {
                ApplyWaveformPreviewState(cachedRow.Sound, preview.WaveformPreview, preview.WaveformPreviewStatus, preview.WaveformPreviewUpdatedAt);
            }

            foreach (var snapshot in _listViewCacheByKey.Values)
            {
                if (snapshot.CacheBySoundId.TryGetValue(preview.Id, out var viewRow))
                {
                    ApplyWaveformPreviewState(viewRow.Sound, preview.WaveformPreview, preview.WaveformPreviewStatus, preview.WaveformPreviewUpdatedAt);
                }
            }

            updated = true;
        }

        return updated;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // While the initial view loads with a pending paint completion, this render only waits for
        // the next paint and returns, skipping all binding.
        if (_isInitialViewLoading && _skeletonPaintCompletion != null)
        {
            // The completion and version are copied before the await so the code can tell
            // afterwards whether another transition replaced them.
            var paintCompletion = _skeletonPaintCompletion;
            var transitionVersion = _skeletonPaintTransitionVersion;
            try
            {
                if (_mainListJsModule == null)
                {
                    _mainListJsModule = await JS.InvokeAsync<IJSObjectReference>("import", "/js/MainList.js");
                }

                await _mainListJsModule.InvokeVoidAsync("waitForNextPaint");
            }
            catch
            {
                // If the import or paint wait throws, the code falls back to a delay of
                // CoverInitialHistoryRows.
                await Task.Delay(CoverInitialHistoryRows);
            }

            // The completion is marked painted only if it is still current; a superseded one gets
            // false so its waiter still finishes.
            if (_skeletonPaintCompletion == paintCompletion && transitionVersion == _skeletonPaintTransitionVersion)
            {
                CompletePendingSkeletonPaint(painted: true);
            }
            else
            {
                paintCompletion.TrySetResult(false);
            }

            return;
        }

        if (_mainListJsModule == null)
        {
            _mainListJsModule = await JS.InvokeAsync<IJSObjectReference>("import", "/js/MainList.js");
        }

        // With the audio term manager open, a later render with a pending layout sync only resyncs
        // horizontal scrolling and skips rebinding.
        if (!firstRender && IsAudioTermManagerOpen && _pendingColumnLayoutSync)
        {
            _pendingColumnLayoutSync = false;
            _audioTermPreviewRenderQueued = false;
            await _mainListJsModule.InvokeVoidAsync("syncHorizontalScrollUi", _headerScrollAreaRef, GetActiveScrollAreaRef());
            return;
        }

        // Both body areas are bound against the same header scroll area, so either one can drive
        // header scrolling.
        await _mainListJsModule.InvokeVoidAsync("bindHorizontalScrollUi", _headerScrollAreaRef, _normalScrollAreaRef, _normalHorizontalTrackRef, _normalHorizontalThumbRef);
        await _mainListJsModule.InvokeVoidAsync("bindHorizontalScrollUi", _headerScrollAreaRef, _historyScrollAreaRef, _historyHorizontalTrackRef, _historyHorizontalThumbRef);

        if (_mainListDotNetRef == null)
        {
            // The reference is created once and reused, so every JS callback targets this
            // component instance.
            _mainListDotNetRef = DotNetObjectReference.Create(this);
        }

        // The normal list passes the window start, window size, total count and row height, so the
        // JS thumb can reflect the full list rather than only the rendered window; the history
        // list passes none of these.
        await _mainListJsModule.InvokeVoidAsync(
            "bindVerticalScrollUi",
            _normalScrollAreaRef,
            _normalVerticalTrackRef,
            _normalVerticalThumbRef,
            _mainListDotNetRef,
            false,
            _virtualWindowStart,
            GetVirtualWindowItemCount(_knownTotalSoundCount),
            _knownTotalSoundCount,
            SoundRowItemSize);
        await _mainListJsModule.InvokeVoidAsync(
            "bindVerticalScrollUi",
            _historyScrollAreaRef,
            _historyVerticalTrackRef,
            _historyVerticalThumbRef,
            _mainListDotNetRef,
            true);
        await _mainListJsModule.InvokeVoidAsync("bindSoundExportDragRows", _normalScrollAreaRef, _mainListDotNetRef);
        await _mainListJsModule.InvokeVoidAsync("bindSoundExportDragRows", _historyScrollAreaRef, _mainListDotNetRef);

        if (_pendingColumnLayoutSync && CanShowList())
        {
            _pendingColumnLayoutSync = false;
            await _mainListJsModule.InvokeVoidAsync("syncHorizontalScrollUi", _headerScrollAreaRef, GetActiveScrollAreaRef());
        }

        _hasRendered = true;

        if (!string.IsNullOrEmpty(_pendingRestoreViewKey) && CanShowList())
        {
            // A view key with no saved snapshot restores ScrollSnapshot.Empty.
            var snapshot = _scrollSnapshots.GetValueOrDefault(_pendingRestoreViewKey) ?? ScrollSnapshot.Empty;
            _pendingRestoreViewKey = null;
            await _mainListJsModule.InvokeVoidAsync("restoreScrollSnapshot", _headerScrollAreaRef, GetActiveScrollAreaRef(), snapshot);
        }

        // If the scroll fails, the completion is faulted and the exception rethrown. In every case
        // the completion is cleared and the adjustment flag reset.
        if (_pendingVirtualWindowScrollLocalIndex.HasValue && CanShowList() && !IsHistoryMode)
        {
            var localIndex = _pendingVirtualWindowScrollLocalIndex.Value;
            _pendingVirtualWindowScrollLocalIndex = null;
            try
            {
                await _mainListJsModule.InvokeVoidAsync("scrollVerticalToRow", GetActiveScrollAreaRef(), localIndex, SoundRowItemSize);
                _virtualWindowScrollCompletion?.TrySetResult(true);
            }
            catch (Exception ex)
            {
                _virtualWindowScrollCompletion?.TrySetException(ex);
                throw;
            }
            finally
            {
                _virtualWindowScrollCompletion = null;
                _isVirtualWindowScrollAdjustmentInProgress = false;
            }
        }

        // While the vertical thumb is being dragged, the target stays pending for a later render.
        if (_pendingWindowScrollTargetTop.HasValue && CanShowList() && !IsHistoryMode && !_isVerticalThumbDragging)
        {
            var targetTop = _pendingWindowScrollTargetTop.Value;
            _pendingWindowScrollTargetTop = null;
            try
            {
                await _mainListJsModule.InvokeVoidAsync("setVerticalScrollTop", GetActiveScrollAreaRef(), targetTop);
            }
            finally
            {
                _isVirtualWindowScrollAdjustmentInProgress = false;
            }
        }

        // The JS helper gets the row index and row height, which lets it work out the row's
        // offset.
        if (_pendingEnsureCurrentSoundVisibleIndex.HasValue && CanShowList())
        {
            var visibleIndex = _pendingEnsureCurrentSoundVisibleIndex.Value;
            _pendingEnsureCurrentSoundVisibleIndex = null;
            await _mainListJsModule.InvokeVoidAsync("ensureSelectedRowVisibleAtIndex", GetActiveScrollAreaRef(), visibleIndex, SoundRowItemSize);
        }
    }
}
