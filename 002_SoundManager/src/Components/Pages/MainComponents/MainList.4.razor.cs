/*
 * Serves as the refresh and scroll-coordination layer of a virtualized sound list that has a
 * normal mode and a history mode. Public refresh methods save the scroll position, reload column
 * config, waveform density or cached rows, rebuild the virtual range through
 * RefreshVirtualizeAsync, queue a view restore and re-render. JS-invokable callbacks for thumb
 * drag, edge wheel and scroll state switch light-render flags, pause or resume cover and
 * waveform-priority loading, and move the virtual window. Thumb-drag jumps run through one shared
 * task that always processes only the newest target. Per-view page caches are saved as snapshots
 * keyed by view key, tracked in an LRU list and dropped together with their scroll snapshots.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using SoundManager.DB;
using SoundManager.Model;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using TagLib;

namespace SoundManager.Components.Pages.MainComponents
{
    public partial class MainList
    {
        /// <summary>
        /// 重新读取列配置并刷新虚拟滚动区域。
        /// 供右键菜单“配置更改”后即时应用，保持当前滚动位置不变。
        /// </summary>
        public async Task RefreshTermConfigAsync()
        {
            // The scroll position is saved before anything is invalidated, so
            // QueueRestoreCurrentView at the end can put the user back where they were.
            await SaveCurrentScrollAsync();
            // Marking the config dirty and dropping the temporary preview state makes
            // EnsureTermConfigAsync rebuild columns from the persisted config instead of the
            // planned preview.
            _termConfigDirty = true;
            _hasAudioTermPreview = false;
            // Resetting the queued flag lets the next PreviewTermConfig call schedule its own
            // render again.
            _audioTermPreviewRenderQueued = false;
            _previewTermColumns.Clear();
            await EnsureTermConfigAsync();
            await RefreshVirtualizeAsync();
            QueueRestoreCurrentView();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// 使用菜单规划后的配置临时预览，不写数据库；确认菜单后再持久化。
        /// </summary>
        public void PreviewTermConfig(IReadOnlyList<AudioTermItem> items)
        {
            // Besides applying the preview items, the column layout is flagged so it is
            // synchronized on the next render.
            ApplyTermConfig(items, true);
            _pendingColumnLayoutSync = true;
            // Repeated preview calls while a render is already queued only update the config;
            // within this code the flag is reset again only by RefreshTermConfigAsync.
            if (_audioTermPreviewRenderQueued)
            {
                return;
            }

            _audioTermPreviewRenderQueued = true;
            // The render is fire-and-forget because this method is synchronous.
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Returns false without re-rendering when UpdateLoadedWaveformPreviewDataAsync reports
        /// false, so the caller can tell whether the visible list was redrawn.
        /// </summary>
        public async Task<bool> RefreshWaveformPreviewDataAsync(IReadOnlyCollection<int> soundIds)
        {
            if (!await UpdateLoadedWaveformPreviewDataAsync(soundIds))
            {
                return false;
            }

            await InvokeAsync(StateHasChanged);
            return true;
        }

        /// <summary>
        /// 同步音频概览波形密度，并刷新当前虚拟行，重新按新配置绘制。
        /// </summary>
        public async void RefreshWaveformDensity()
        {
            // Follows the same save, reload, refresh and restore order as RefreshTermConfigAsync,
            // but the final render is not awaited.
            await SaveCurrentScrollAsync();
            LoadWaveformDensity();
            await RefreshVirtualizeAsync();
            QueueRestoreCurrentView();
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// 把音频的丢失/不可用状态同步到已加载行、拖拽与选中集合以及各视图的页缓存，然后刷新界面。
        /// </summary>
        public Task RefreshAvailabilityStateAsync(Sound? sound)
        {
            // Ids of zero or below are never used as keys in the lookups below, so there is
            // nothing to update.
            if (sound is null || sound.Id <= 0)
            {
                return Task.CompletedTask;
            }

            // Each collection is updated through its own lookup. A miss yields null, which
            // ApplyAvailabilityState ignores, so a sound absent from one collection is skipped
            // there.
            ApplyAvailabilityState(_loadedSoundById.GetValueOrDefault(sound.Id), sound);
            ApplyAvailabilityState(_dragSoundById.GetValueOrDefault(sound.Id), sound);
            ApplyAvailabilityState(_selectedSoundById.GetValueOrDefault(sound.Id), sound);
            // The active page cache is reached in two steps: sound id to row index, then row index
            // to the cached row.
            if (_listPageCacheIndexBySoundId.TryGetValue(sound.Id, out int pageIndex)
                && _listPageCacheByIndex.TryGetValue(pageIndex, out CachedSoundRow? pageRow))
            {
                ApplyAvailabilityState(pageRow.Sound, sound);
            }

            // Saved snapshots of other views are updated too, so switching back to one of those
            // views shows the new availability state without a reload.
            foreach (SoundListPageCacheSnapshot snapshot in _listViewCacheByKey.Values)
            {
                if (snapshot.CacheBySoundId.TryGetValue(sound.Id, out CachedSoundRow? snapshotRow))
                {
                    ApplyAvailabilityState(snapshotRow.Sound, sound);
                }
            }

            return InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Copies only the five missing and unavailable fields from source onto target. All other
        /// properties of target are left untouched, and a null target is ignored.
        /// </summary>
        private static void ApplyAvailabilityState(Sound? target, Sound source)
        {
            if (target is null)
            {
                return;
            }

            target.IsMissing = source.IsMissing;
            target.MissingDetectedAt = source.MissingDetectedAt;
            target.IsUnavailable = source.IsUnavailable;
            target.UnavailableDetectedAt = source.UnavailableDetectedAt;
            target.UnavailableReason = source.UnavailableReason;
        }

        public async Task InvalidateDataSourceAsync()
        {
            // Passing clearListViewCache: true also discards the per-view snapshots, so no saved
            // view can restore rows from the old data source.
            ClearLoadedSoundCache(clearListViewCache: true, "data-source-invalidated");
            await RefreshVirtualizeAsync();
            await InvokeAsync(StateHasChanged);
        }

        public async Task ScrollPageFromShortcutAsync(int direction)
        {
            // The JS module is imported once and stored in the field that the drag and scroll
            // helpers in this class also use.
            _mainListJsModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "/js/MainList.js");
            await _mainListJsModule.InvokeVoidAsync("scrollByPage", GetActiveScrollAreaRef(), direction);
        }

        public async Task RequestEnsureSoundVisibleOnNextRenderAsync(int soundId)
        {
            // Any exception is swallowed, so a failed lookup only means the row is not scrolled
            // into view.
            try
            {
                if (soundId <= 0 || IsHistoryMode || !CanShowList())
                {
                    return;
                }

                // Each request takes a new version. If another request starts while the index
                // lookup is awaited, the older one sees a mismatch and quits. For example, request
                // A takes 5, request B takes 6, and A then returns without acting.
                int requestVersion = ++_ensureCurrentSoundVisibleRequestVersion;
                int? soundIndex = await GetCurrentSoundIndexAsync(soundId);
                if (requestVersion != _ensureCurrentSoundVisibleRequestVersion || soundIndex is null)
                {
                    return;
                }

                await EnsureVirtualWindowContainsIndexAsync(soundIndex.Value);
                // The pending index is relative to the virtual window. With soundIndex 1250 and a
                // window start of 1000, row 250 of the window is targeted, floored at 0.
                _pendingEnsureCurrentSoundVisibleIndex = Math.Max(0, soundIndex.Value - _virtualWindowStart);
                await InvokeAsync(StateHasChanged);
            }
            catch
            {
            }
        }

        protected override async Task OnInitializedAsync()
        {
            // Seeding the last mode keeps the first OnParametersSetAsync from treating the initial
            // mode as a mode switch.
            _lastScrollModeIsHistory = IsHistoryMode;
            LoadWaveformDensity();
            await EnsureTermConfigAsync();
            // Setting the active view key here means the first parameter pass finds it set and
            // only saves or restores scroll when the key actually changes.
            _activeViewKey = BuildCurrentViewKey();
            QueueRestoreCurrentView();
        }

        protected override async Task OnParametersSetAsync()
        {
            HandleCoverParametersChanged();

            // In history mode, any pending normal-list scroll work is dropped and a running JS
            // thumb drag is stopped. A JS failure is ignored.
            if (IsHistoryMode)
            {
                ClearPendingNormalListScrollInteraction();
                if (_mainListJsModule is not null)
                {
                    try
                    {
                        await _mainListJsModule.InvokeVoidAsync("stopVerticalDragFromNative");
                    }
                    catch
                    {
                    }
                }
            }

            // On a mode switch, the scroll-active state is reset, idle waiters are released and
            // waveform priority is cleared. Priority for visible rows is resumed only when
            // entering the normal list.
            if (_lastScrollModeIsHistory != IsHistoryMode)
            {
                _lastScrollModeIsHistory = IsHistoryMode;

                _isListScrollEventActive = false;
                CompleteListScrollIdleWaiters();
                _isListScrollLightRender = false;
                UpdateListScrollForegroundActivity();
                RefreshWaveformPreviewLightRenderState();
                CancelVisibleWaveformPreviewPriority();
                WaveformPreviewBackgroundQueue.SetPriorityVisibleScope([], []);
                if (!IsHistoryMode)
                {
                    ResumeVisibleWaveformPreviewPriority();
                }
            }

            // The list scrolls to the current history entry only when the entry id changes. A
            // linear scan finds its row; for example, if the entry is third in HistorySounds,
            // index 2 is queued. An entry that is not found queues nothing.
            if (IsHistoryMode && CurrentHistoryEntryId > 0 && CurrentHistoryEntryId != _lastCurrentHistoryEntryId)
            {
                int currentHistoryIndex = -1;
                for (int i = 0; i < HistorySounds.Count; i++)
                {
                    if (HistorySounds[i].EntryId == CurrentHistoryEntryId)
                    {
                        currentHistoryIndex = i;
                        break;
                    }
                }

                if (currentHistoryIndex >= 0)
                {
                    _pendingEnsureCurrentSoundVisibleIndex = currentHistoryIndex;
                }
            }

            // The id is recorded after the comparison, so the same entry does not re-trigger
            // scrolling on later parameter sets.
            _lastCurrentHistoryEntryId = CurrentHistoryEntryId;

            string nextViewKey = BuildCurrentViewKey();
            // With no previous view there is no scroll to save, so the new key is adopted and its
            // restore is queued directly.
            if (string.IsNullOrEmpty(_activeViewKey))
            {
                _activeViewKey = nextViewKey;
                QueueRestoreCurrentView();
                return;
            }

            if (string.Equals(_activeViewKey, nextViewKey, StringComparison.Ordinal))
            {
                return;
            }

            // The view being left is saved under its old key before the key changes, so returning
            // to it restores that position.
            await SaveScrollSnapshotAsync(_activeViewKey);
            _activeViewKey = nextViewKey;
            QueueRestoreCurrentView();
        }

        /// <summary>
        /// Called from JS. Only normal-list drags with a positive session id are handled;
        /// history-list events and events from a list that does not match the current mode are
        /// ignored.
        /// </summary>
        [JSInvokable]
        public async Task OnVerticalThumbDragStateChanged(
            bool isHistoryList,
            int dragSessionId,
            bool isDragging,
            double scrollTop,
            double scrollHeight,
            double clientHeight,
            double globalStartIndex,
            int submittedGlobalJumpCount,
            int coalescedGlobalJumpCount,
            int movingTargetSuppressedCount)
        {
            if (isHistoryList != IsHistoryMode || isHistoryList || dragSessionId <= 0)
            {
                return;
            }

            if (isDragging)
            {
                // A start event whose session id is not newer than the current one is stale and
                // must not restart drag handling.
                if (dragSessionId <= _verticalThumbDragSessionId)
                {
                    return;
                }

                _verticalThumbDragSessionId = dragSessionId;

                // Drag start clears any leftover jump target, then suspends priority waveform
                // loading, prefetch and cover loading, and switches to light rendering for the
                // rest of the drag.
                _isVerticalThumbDragging = true;
                _queuedThumbDragGlobalStartIndex = null;
                _queuedThumbDragSessionId = 0;
                CancelVisibleWaveformPreviewPriority();
                WaveformPreviewBackgroundQueue.SetPriorityVisibleScope([], []);
                CancelListPrefetch();
                PauseCoverPreviewLoading();
                _isListScrollLightRender = true;
                UpdateListScrollForegroundActivity();
                // A render is requested only if the waveform light-render state actually changed.
                if (RefreshWaveformPreviewLightRenderState())
                {
                    await InvokeAsync(StateHasChanged);
                }
                return;
            }

            // End events must belong to the active session; an end event for an old session is
            // ignored.
            if (dragSessionId != _verticalThumbDragSessionId || !_isVerticalThumbDragging)
            {
                return;
            }

            // A non-finite or negative start index becomes -1, which means there is no thumb jump
            // to perform.
            double targetGlobalStartIndex = double.IsFinite(globalStartIndex) && globalStartIndex >= 0
                ? globalStartIndex
                : -1;

            try
            {
                bool appliedThumbJump = false;
                if (targetGlobalStartIndex >= 0)
                {
                    // A thumb jump replaces any edge shift that was queued during the drag.
                    _queuedVirtualWindowStart = null;
                    _queuedVirtualWindowShiftReason = string.Empty;
                    appliedThumbJump = await QueueThumbDragGlobalJumpAsync(dragSessionId, targetGlobalStartIndex);
                }

                // Without a jump, a queued edge shift is applied only if the final scroll position
                // is still near that edge; otherwise it is discarded.
                if (!appliedThumbJump && _queuedVirtualWindowStart is not null)
                {
                    if (!ShouldApplyQueuedVirtualWindowShiftAfterDrag(scrollTop, scrollHeight, clientHeight))
                    {
                        _queuedVirtualWindowStart = null;
                        _queuedVirtualWindowShiftReason = string.Empty;
                        return;
                    }

                    await InvokeAsync(ApplyQueuedVirtualWindowShiftAsync);
                }
                else if (!appliedThumbJump && _pendingWindowScrollTargetTop is not null)
                {
                    // A pending window scroll target is applied during rendering, so a render is
                    // enough to carry it out.
                    await InvokeAsync(StateHasChanged);
                }
            }
            finally
            {
                // Cleanup runs only if no newer drag session has started in the meantime. Light
                // rendering stays on while scroll events are still active, and loading resumes
                // only once scrolling has stopped.
                if (dragSessionId == _verticalThumbDragSessionId)
                {
                    _isVerticalThumbDragging = false;

                    _isListScrollLightRender = _isListScrollEventActive;
                    UpdateListScrollForegroundActivity();
                    if (!_isListScrollEventActive)
                    {
                        ResumeCoverPreviewLoading();
                        ResumeVisibleWaveformPreviewPriority();
                    }
                    if (RefreshWaveformPreviewLightRenderState())
                    {
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }

        [JSInvokable]
        public async Task OnVerticalWindowEdgeWheel(bool isHistoryList, int direction)
        {
            // The in-progress flag is cleared when nothing is actually pending, so a stale flag
            // cannot block edge-wheel shifts forever.
            if (_isVirtualWindowScrollAdjustmentInProgress
                && _pendingWindowScrollTargetTop is null
                && !_pendingVirtualWindowScrollLocalIndex.HasValue
                && _virtualWindowScrollCompletion is null)
            {
                _isVirtualWindowScrollAdjustmentInProgress = false;
            }

            // Edge shifts are handled only for the normal list, with a non-zero direction, no
            // thumb drag and no window adjustment or scroll target pending.
            if (isHistoryList != IsHistoryMode
                || isHistoryList
                || direction == 0
                || _isVerticalThumbDragging
                || _isVirtualWindowScrollAdjustmentInProgress
                || _pendingWindowScrollTargetTop is not null)
            {
                return;
            }

            int itemCount = GetVirtualWindowItemCount(_knownTotalSoundCount);
            int nextWindowStart;
            string reason;

            // Shifting down is capped at the last full window start. For example, with 5000 rows,
            // a window size of 1000 and a shift of 200, a start of 3900 moves to min(4000, 4100) =
            // 4000.
            if (direction > 0 && _virtualWindowStart + itemCount < _knownTotalSoundCount)
            {
                nextWindowStart = Math.Min(
                    Math.Max(0, _knownTotalSoundCount - VirtualWindowSize),
                    _virtualWindowStart + VirtualWindowShiftRows);
                reason = "bottom";
            }
            else if (direction < 0 && _virtualWindowStart > 0)
            {
                // Shifting up is floored at 0, so a start of 150 with a shift of 200 moves to 0.
                nextWindowStart = Math.Max(0, _virtualWindowStart - VirtualWindowShiftRows);
                reason = "top";
            }
            else
            {
                return;
            }

            // The shift is queued and applied at once, instead of waiting for a scroll-idle state.
            QueueVirtualWindowShift(nextWindowStart, reason, applyImmediately: true);
            await ApplyQueuedVirtualWindowShiftAsync();
        }

        public async Task StopVerticalThumbDragFromNativeAsync()
        {
            // When the JS module was never imported, no drag can be running in JS. Call errors are
            // ignored.
            if (_mainListJsModule is null)
            {
                return;
            }

            try
            {
                await _mainListJsModule.InvokeVoidAsync("stopVerticalDragFromNative");
            }
            catch
            {
            }
        }

        [JSInvokable]
        public Task OnListScrollRenderStateChanged(bool isHistoryList, bool isScrolling, double scrollTop, double clientHeight)
        {
            if (isHistoryList != IsHistoryMode)
            {
                return Task.CompletedTask;
            }

            if (isScrolling)
            {
                // The first scrolling event opens an idle completion, on Windows only.
                // CompleteListScrollIdleWaiters resolves it once scrolling stops.
                if (!_isListScrollEventActive)
                {
                    _isListScrollEventActive = true;
                    if (OperatingSystem.IsWindows())
                    {
                        _listScrollIdleCompletion = new TaskCompletionSource<bool>(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                    }
                }

                if (OperatingSystem.IsWindows())
                {
                    // On Windows, every scrolling event cancels list prefetch again.
                    CancelListPrefetch();
                }
            }
            else
            {
                _isListScrollEventActive = false;
                CompleteListScrollIdleWaiters();
            }

            // Light rendering is on while scroll events or a thumb drag are active.
            _isListScrollLightRender = _isListScrollEventActive || _isVerticalThumbDragging;
            UpdateListScrollForegroundActivity();
            // While scrolling, cover and waveform-priority loading are paused. When scrolling
            // stops, the history list requests covers for its visible range. The normal list
            // resumes loading only if no thumb drag is running, because the drag-end handler
            // resumes it otherwise.
            if (isScrolling)
            {
                PauseCoverPreviewLoading();
                CancelVisibleWaveformPreviewPriority();
                WaveformPreviewBackgroundQueue.SetPriorityVisibleScope([], []);
            }
            else if (isHistoryList)
            {
                RequestHistoryCoverPreview(scrollTop, clientHeight);
            }
            else if (!_isVerticalThumbDragging)
            {
                ResumeCoverPreviewLoading();
                ResumeVisibleWaveformPreviewPriority();
            }

            return Task.CompletedTask;
        }

        private bool RefreshWaveformPreviewLightRenderState()
        {
            // Waveform light rendering follows column resizing and thumb dragging only, not plain
            // scrolling. The return value tells callers whether a render is needed.
            bool desired = _isColumnResizeLightRender || _isVerticalThumbDragging;
            if (_isWaveformPreviewLightRender == desired)
            {
                return false;
            }

            _isWaveformPreviewLightRender = desired;
            return true;
        }

        private void UpdateListScrollForegroundActivity()
        {
            // Only one foreground activity handle is held for scrolling: ??= prevents entering
            // twice, and it is disposed once neither scrolling nor dragging is active.
            if (_isListScrollLightRender || _isVerticalThumbDragging)
            {
                _listScrollForegroundActivity ??= WaveformPreviewBackgroundQueue.EnterForegroundActivity("list-scroll");
            }
            else
            {
                _listScrollForegroundActivity?.Dispose();
                _listScrollForegroundActivity = null;
            }
        }

        private bool ShouldApplyQueuedVirtualWindowShiftAfterDrag(
            double scrollTop,
            double scrollHeight,
            double clientHeight)
        {
            // Returns true (apply the shift) whenever the reason or the measurements cannot be
            // checked, or the area cannot scroll. Otherwise it checks the distance to the named
            // edge. For example, with a 120 px threshold, a scrollHeight of 8000 and a
            // clientHeight of 600, the maximum scrollTop is 7400, and a scrollTop of 7300 is 100
            // px away, so the "bottom" shift applies.
            if (string.IsNullOrEmpty(_queuedVirtualWindowShiftReason))
            {
                return true;
            }

            if (!double.IsFinite(scrollTop)
                || !double.IsFinite(scrollHeight)
                || !double.IsFinite(clientHeight))
            {
                return true;
            }

            double maxScrollTop = Math.Max(0, scrollHeight - clientHeight);
            if (maxScrollTop <= 0)
            {
                return true;
            }

            double thresholdPx = VirtualWindowEdgeThresholdRows * SoundRowItemSize;
            return _queuedVirtualWindowShiftReason switch
            {
                "bottom" => maxScrollTop - scrollTop <= thresholdPx,
                "top" => scrollTop <= thresholdPx,
                _ => true
            };
        }

        private async Task<double?> GetNormalScrollTopIfNearVirtualWindowEdgeAsync(string reason)
        {
            if (_mainListJsModule is null || IsHistoryMode)
            {
                return null;
            }

            try
            {
                // The edge band is at most two rows wide, even if the threshold constant is
                // larger.
                int edgeRows = Math.Min(VirtualWindowEdgeThresholdRows, 2);
                double scrollTop = await _mainListJsModule.InvokeAsync<double>(
                    "getVerticalScrollTopIfNearEdge",
                    _normalScrollAreaRef,
                    reason,
                    edgeRows * SoundRowItemSize);
                // JS yields a negative value when the scroll position is not near the edge; that,
                // a non-finite value or a failed call becomes null.
                return scrollTop >= 0 && double.IsFinite(scrollTop) ? scrollTop : null;
            }
            catch
            {
                return null;
            }
        }

        private Task<bool> QueueThumbDragGlobalJumpAsync(int dragSessionId, double globalStartIndex)
        {
            if (dragSessionId != _verticalThumbDragSessionId)
            {
                return Task.FromResult(false);
            }

            // Only the latest target is kept, so rapid drag events overwrite each other instead of
            // queuing every position.
            _queuedThumbDragSessionId = dragSessionId;
            _queuedThumbDragGlobalStartIndex = globalStartIndex;
            // If a processing task is still running, it will pick up the new target, so the caller
            // awaits that task instead of starting a second one. Either way the result is true
            // once the session matches, even if the jump itself was skipped.
            if (!_thumbDragJumpTask.IsCompleted)
            {
                return AwaitThumbDragJumpResultAsync(_thumbDragJumpTask);
            }

            _thumbDragJumpTask = ProcessQueuedThumbDragGlobalJumpsAsync();
            return AwaitThumbDragJumpResultAsync(_thumbDragJumpTask);
        }
        
        /// <summary>
        /// 拖动跳转任务结束后统一返回 true，表示这次 JS 拖动会话已经接管虚拟滚动。
        /// </summary>
        /// <param name="task">只用于等待跳转完成的任务。</param>
        /// <returns>固定返回 true，调用方据此跳过普通滚动恢复链路。</returns>
        private static async Task<bool> AwaitThumbDragJumpResultAsync(Task task)
        {
            await task;
            return true;
        }

        /// <summary>
        /// 串行处理快速拖动滚动条时累计的最新目标；过程中新目标只覆盖 _queuedThumbDragGlobalStartIndex，当前跳转结束后继续处理最后一个位置。
        /// </summary>
        private async Task ProcessQueuedThumbDragGlobalJumpsAsync()
        {
            // The loop drains targets written while a jump is awaited, so only the last position
            // reached during each jump is processed next.
            while (_queuedThumbDragGlobalStartIndex.HasValue)
            {
                int dragSessionId = _queuedThumbDragSessionId;
                double globalStartIndex = _queuedThumbDragGlobalStartIndex.Value;
                // The queue fields are cleared before awaiting, so a target written during the
                // jump is seen as new work by the next iteration.
                _queuedThumbDragSessionId = 0;
                _queuedThumbDragGlobalStartIndex = null;

                await JumpVirtualWindowToGlobalStartAsync(dragSessionId, globalStartIndex);
            }
        }

        private async Task<bool> JumpVirtualWindowToGlobalStartAsync(int dragSessionId, double globalStartIndex)
        {
            if (dragSessionId != _verticalThumbDragSessionId)
            {
                return false;
            }

            // When all rows fit in one window, no window move is needed and the jump is reported
            // as not applied.
            if (_knownTotalSoundCount <= VirtualWindowSize)
            {
                return false;
            }

            // The target row is centred in the window. With 10000 rows, a window size of 1000 and
            // a target of 5300.7, the start is floor(4800.7) = 4800 and the local index is 500.7.
            // A target of 9900 clamps the start to 9000, giving a local index of 900.
            double maxIndex = Math.Max(0, _knownTotalSoundCount - 1d);
            double clampedGlobalIndex = Math.Clamp(globalStartIndex, 0, maxIndex);
            int maxWindowStart = Math.Max(0, _knownTotalSoundCount - VirtualWindowSize);
            int nextWindowStart = Math.Clamp(
                (int)Math.Floor(clampedGlobalIndex - VirtualWindowSize / 2d),
                0,
                maxWindowStart);
            double localIndex = Math.Max(0, clampedGlobalIndex - nextWindowStart);

            // When the window does not need to move, JS scrolls straight to the local row and no
            // re-render is needed.
            if (nextWindowStart == _virtualWindowStart && _mainListJsModule is not null)
            {
                await _mainListJsModule.InvokeVoidAsync(
                    "scrollVerticalToRow",
                    _normalScrollAreaRef,
                    localIndex,
                    SoundRowItemSize);
                return true;
            }

            // Moving the window drops queued shifts and scroll targets. The local index is kept
            // for after the range is rebuilt.
            _virtualWindowStart = nextWindowStart;
            _queuedVirtualWindowStart = null;
            _queuedVirtualWindowShiftReason = string.Empty;
            _pendingWindowScrollTargetTop = null;
            _pendingVirtualWindowScrollLocalIndex = localIndex;
            // The awaited completion is shared through a field;
            // ClearPendingNormalListScrollInteraction can cancel it, which makes this await throw.
            TaskCompletionSource<bool> scrollCompletion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _virtualWindowScrollCompletion = scrollCompletion;
            _isVirtualWindowScrollAdjustmentInProgress = true;
            try
            {
                await RefreshVirtualizeAsync();
                await InvokeAsync(StateHasChanged);
                await scrollCompletion.Task;
                return true;
            }
            catch
            {
                _pendingVirtualWindowScrollLocalIndex = null;
                // The completion field is cleared only if it still holds this jump's completion,
                // so a newer jump's completion stays in place.
                if (ReferenceEquals(_virtualWindowScrollCompletion, scrollCompletion))
                {
                    _virtualWindowScrollCompletion = null;
                }
                _isVirtualWindowScrollAdjustmentInProgress = false;
                throw;
            }
        }

        private void ClearPendingNormalListScrollInteraction()
        {
            _queuedVirtualWindowStart = null;
            _queuedVirtualWindowShiftReason = string.Empty;
            CancelUnexpectedEmptyRangeRecovery();
            _pendingWindowScrollTargetTop = null;
            _pendingVirtualWindowScrollLocalIndex = null;
            // Cancelling the completion wakes an awaiting jump with a cancellation, and its catch
            // block then resets its own state.
            _virtualWindowScrollCompletion?.TrySetCanceled();
            _virtualWindowScrollCompletion = null;
            _isVirtualWindowScrollAdjustmentInProgress = false;

            _isListScrollEventActive = false;
            CompleteListScrollIdleWaiters();
            _isListScrollLightRender = false;

            _isVerticalThumbDragging = false;
            _queuedThumbDragSessionId = 0;
            _queuedThumbDragGlobalStartIndex = null;
        }

        /// <summary>
        /// 把最后一个 wheel/key/scroll 后确认的滚动 idle 传给每个 provider；没有滚动时为已完成任务。
        /// </summary>
        private void CompleteListScrollIdleWaiters()
        {
            // The field is detached before completing, so the next scroll start creates a fresh
            // completion. Calling this with no completion set does nothing.
            TaskCompletionSource<bool>? completion = _listScrollIdleCompletion;
            _listScrollIdleCompletion = null;
            completion?.TrySetResult(true);
        }

        public async ValueTask DisposeAsync()
        {
            // Teardown first cancels every pending interaction and background activity, so nothing
            // continues against a disposed component.
            _viewTransitionVersion++;
            _isInitialViewLoading = false;
            CompletePendingSkeletonPaint(painted: false);
            ClearPendingNormalListScrollInteraction();
            CancelHoverTrigger();
            CancelVisibleWaveformPreviewPriority();
            CancelListPrefetch();
            CancelSearchFilterRefresh();
            DisposeCoverPreviewLoading();
            _listScrollForegroundActivity?.Dispose();
            _listScrollForegroundActivity = null;
            // JS is told to stop a drag before the .NET reference and the module are released.
            // Each JS call ignores errors, and the module field is nulled in the finally block
            // even if disposal fails.
            if (_mainListJsModule is not null)
            {
                try
                {
                    await _mainListJsModule.InvokeVoidAsync("stopVerticalDragFromNative");
                }
                catch
                {
                }
            }
            _mainListDotNetRef?.Dispose();
            _mainListDotNetRef = null;

            if (_mainListJsModule is null)
            {
                return;
            }

            try
            {
                await _mainListJsModule.DisposeAsync();
            }
            catch
            {
            }
            finally
            {
                _mainListJsModule = null;
            }
        }

        private async Task ApplySearchFilterRefreshAsync(int version, CancellationToken cancellationToken)
        {
            // The debounce plus a check of the version and token after each await lets a newer
            // search refresh supersede this one. Typing three characters quickly yields versions
            // 1, 2 and 3, and only version 3 goes on to refresh.
            try
            {
                await Task.Delay(SearchFilterRefreshDebounceMs, cancellationToken);
                if (cancellationToken.IsCancellationRequested || version != _searchFilterRefreshVersion)
                {
                    return;
                }

                using IDisposable foregroundActivity = WaveformPreviewBackgroundQueue.EnterForegroundActivity("search-refresh");
                // The foreground activity scope above stays open for the whole save, refresh and
                // restore sequence and is released on every return path.
                await SaveCurrentScrollAsync();
                if (cancellationToken.IsCancellationRequested || version != _searchFilterRefreshVersion)
                {
                    return;
                }

                await RefreshVirtualizeAsync();
                if (cancellationToken.IsCancellationRequested || version != _searchFilterRefreshVersion)
                {
                    return;
                }
                _activeViewKey = BuildCurrentViewKey();
                QueueRestoreCurrentView();
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }

        private void SaveCurrentListViewCache()
        {
            // Snapshots are saved only for non-history views that show selection or global search
            // results and have cached rows.
            bool showsFilterResults = _hasSelection || (HasSearchTags() && _searchFilter?.IsGlobal == true);
            if (IsHistoryMode || !showsFilterResults || _listPageCacheByIndex.Count == 0)
            {
                return;
            }

            string viewKey = BuildCurrentViewKey();
            // Reversing, taking and reversing again keeps the most recently used
            // ListViewCacheRowLimit indexes in their LRU order. For example, an order of [3, 7, 9,
            // 12] with a limit of 2 keeps [9, 12].
            int[] keepIndexes = _listPageCacheOrder
                .Where(index => _listPageCacheByIndex.ContainsKey(index))
                .Reverse()
                .Take(ListViewCacheRowLimit)
                .Reverse()
                .ToArray();
            if (keepIndexes.Length == 0)
            {
                return;
            }

            Dictionary<int, CachedSoundRow> cacheByIndex = new(keepIndexes.Length);
            Dictionary<int, CachedSoundRow> cacheBySoundId = new(keepIndexes.Length);
            foreach (int index in keepIndexes)
            {
                if (!_listPageCacheByIndex.TryGetValue(index, out CachedSoundRow? cachedRow))
                {
                    continue;
                }

                cacheByIndex[index] = cachedRow;
                // Rows with an id of zero or below are kept by index but cannot be found by sound
                // id.
                if (cachedRow.Sound.Id > 0)
                {
                    cacheBySoundId[cachedRow.Sound.Id] = cachedRow;
                }
            }

            if (cacheByIndex.Count == 0)
            {
                return;
            }

            // A snapshot for the same key replaces the earlier one. Trimming to the size limit
            // happens in TrimListViewCache, not here.
            _listViewCacheByKey[viewKey] = new SoundListPageCacheSnapshot
            {
                ViewKey = viewKey,
                CacheByIndex = cacheByIndex,
                CacheBySoundId = cacheBySoundId,
                CacheOrder = keepIndexes,
                VirtualWindowStart = _virtualWindowStart,
                KnownTotalSoundCount = _knownTotalSoundCount,
                UnexpectedEmptyRangeTotalCeiling = _unexpectedEmptyRangeTotalCeiling,
                DebugBaseTotalCount = _debugBaseTotalCount,
                DebugTotalCountOffsetConsumed = _debugTotalCountOffsetConsumed,
                LastProviderAbsoluteStart = _lastProviderAbsoluteStart
            };

            TouchListViewCacheKey(viewKey);
        }

        private bool TryRestoreCurrentListViewCache()
        {
            string viewKey = BuildCurrentViewKey();
            if (!_listViewCacheByKey.TryGetValue(viewKey, out SoundListPageCacheSnapshot? snapshot)
                || snapshot.CacheByIndex.Count == 0)
            {
                return false;
            }

            // 虚拟窗口和总数必须与页缓存一起恢复；否则 provider 会按空缓存重跳窗口，
            // 右键菜单或菜单触发的标签切换也会短暂显示真实加载占位。
            _virtualWindowStart = snapshot.VirtualWindowStart;
            _knownTotalSoundCount = snapshot.KnownTotalSoundCount;
            _unexpectedEmptyRangeTotalCeiling = snapshot.UnexpectedEmptyRangeTotalCeiling;
            _debugBaseTotalCount = snapshot.DebugBaseTotalCount;
            _debugTotalCountOffsetConsumed = snapshot.DebugTotalCountOffsetConsumed;
            _lastProviderAbsoluteStart = snapshot.LastProviderAbsoluteStart;
            // Pending scroll work aimed at the previous window is dropped, because the window
            // start has just been replaced.
            _queuedVirtualWindowStart = null;
            _queuedVirtualWindowShiftReason = string.Empty;
            CancelUnexpectedEmptyRangeRecovery();
            _pendingWindowScrollTargetTop = null;
            _pendingVirtualWindowScrollLocalIndex = null;
            _virtualWindowScrollCompletion?.TrySetCanceled();
            _virtualWindowScrollCompletion = null;
            _isVirtualWindowScrollAdjustmentInProgress = false;

            _listPageCacheByIndex.Clear();
            foreach (KeyValuePair<int, CachedSoundRow> pair in snapshot.CacheByIndex)
            {
                _listPageCacheByIndex[pair.Key] = pair.Value;
            }

            // 保存的是一份进入视图时的缓存快照；恢复时必须用副本重建 LRU 和行号索引，
            // 避免后续分页写入会修改当前活跃列表时波及已经保存的快照。
            _listPageCacheOrder.Clear();
            _listPageCacheOrderNodeByIndex.Clear();
            _listPageCacheIndexBySoundId.Clear();
            // The LRU list is rebuilt in the saved order, skipping any index without a cached row.
            foreach (int index in snapshot.CacheOrder)
            {
                if (!_listPageCacheByIndex.TryGetValue(index, out CachedSoundRow? cachedRow))
                {
                    continue;
                }

                LinkedListNode<int> node = _listPageCacheOrder.AddLast(index);
                _listPageCacheOrderNodeByIndex[index] = node;
                if (cachedRow.Sound.Id > 0)
                {
                    _listPageCacheIndexBySoundId[cachedRow.Sound.Id] = index;
                }
            }

            TouchListViewCacheKey(viewKey);
            return true;
        }

        private void TouchListViewCacheKey(string viewKey)
        {
            // Moving the key to the end marks it most recently used; Find is a linear search over
            // the saved keys.
            LinkedListNode<string>? existing = _listViewCacheOrder.Find(viewKey);
            if (existing is not null)
            {
                _listViewCacheOrder.Remove(existing);
            }

            _listViewCacheOrder.AddLast(viewKey);
        }

        private void TrimListViewCache()
        {
            // At most 6 snapshots are kept. The oldest one is evicted together with its scroll
            // snapshot.
            while (_listViewCacheByKey.Count > 6 && _listViewCacheOrder.First is not null)
            {
                string oldestViewKey = _listViewCacheOrder.First.Value;
                _listViewCacheOrder.RemoveFirst();
                _listViewCacheByKey.Remove(oldestViewKey);
                _scrollSnapshots.Remove(oldestViewKey);
            }
        }

        private void ClearListViewCache()
        {
            // Scroll snapshots of history views survive; all normal-view scroll snapshots and page
            // caches are cleared.
            foreach (string viewKey in _scrollSnapshots.Keys.Where(viewKey => !IsHistoryViewKey(viewKey)).ToArray())
            {
                _scrollSnapshots.Remove(viewKey);
            }

            _listViewCacheByKey.Clear();
            _listViewCacheOrder.Clear();
        }

        private void CancelSearchFilterRefresh()
        {
            if (_searchFilterRefreshCts is null)
            {
                return;
            }

            // Cancellation and disposal errors are ignored, and the field is nulled either way so
            // a new refresh can start.
            try
            {
                _searchFilterRefreshCts.Cancel();
                _searchFilterRefreshCts.Dispose();
            }
            catch
            {
            }

            _searchFilterRefreshCts = null;
        }

        private RenderFragment RenderDirectoryToggleButton()
        {
            // Sequence numbers are fixed per attribute as render-tree builders require. Stopping
            // propagation keeps the click from reaching enclosing elements' handlers.
            return builder =>
            {
                builder.OpenElement(0, "button");
                builder.AddAttribute(1, "type", "button");
                builder.AddAttribute(2, "class", "dir-toggle-button");
                builder.AddAttribute(3, "data-tooltip", LKeys.L("展开目录"));
                builder.AddAttribute(4, "aria-label", LKeys.L("展开目录"));
                builder.AddAttribute(5, "onclick", OnToggleDirectory);
                builder.AddEventStopPropagationAttribute(6, "onclick", true);
                builder.CloseElement();
            };
        }
    }
}
