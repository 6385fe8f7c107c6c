/*
 * Builds the rows of a virtualized sound grid and of the playback history, and turns mouse input
 * on them into selection requests. Plain clicks, Ctrl/Cmd toggles, Shift ranges, waveform-preview
 * clicks and delayed hover each go through their own path, and each ends by raising
 * OnSoundSelectionRequested. The multi-selection is held in _selectedSoundIds and
 * _selectedSoundById, which are kept in step, plus an anchor index and anchor sound id.
 * _selectionRequestVersion is bumped on every clear, so range loads still in flight drop their
 * result. View changes save a scroll snapshot under a key built from mode, folder, search and
 * sort. A bounded cache of loaded sounds is refreshed from the database's waveform preview
 * columns, and visible sounds without previews are pushed to a background queue after a debounce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Systems;

namespace SoundManager.Components.Pages.MainComponents;

public partial class MainList : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Each row uses fixed sequence numbers 0–8 for the row element, then three numbers per column
    /// (open, class, content) counting up from 9. With two columns the first uses 9, 10 and 11 and
    /// the second 12, 13 and 14, so the numbers stay stable while the column set is unchanged.
    /// </summary>
    private RenderFragment RenderSoundRow(SoundListRow row)
    {
        return builder =>
        {
            var sound = row.Sound;
            RegisterDragSound(sound);
            builder.OpenElement(0, "div");
            // The row is selected when its id equals CurrentSoundId. BuildSoundRowClass drops the
            // multi-selected class for that row, so the current sound is styled only as selected.
            builder.AddAttribute(1, "class", BuildSoundRowClass(sound, sound.Id == CurrentSoundId, IsSoundMultiSelected(sound)));
            builder.AddAttribute(2, "style", $"grid-template-columns:{_gridTemplateColumns}");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RequestSelectionAsync(row, SoundSelectionSource.Click, e)));
            // Stopping propagation keeps a row click from also reaching click handlers on the
            // surrounding list container.
            builder.AddEventStopPropagationAttribute(4, "onclick", true);
            builder.AddAttribute(5, "ondblclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => RequestSelectionAsync(row, SoundSelectionSource.DoubleClick, e)));
            builder.AddAttribute(6, "onmouseover", EventCallback.Factory.Create(this, () => OnRowMouseOver(sound)));
            builder.AddAttribute(7, "onmouseout", EventCallback.Factory.Create(this, OnRowMouseOut));
            builder.AddAttribute(8, "data-sound-id", sound.Id.ToString(CultureInfo.InvariantCulture));
            var cellIndex = 9;
            foreach (var col in _termColumns)
            {
                builder.OpenElement(cellIndex++, "div");
                builder.AddAttribute(cellIndex++, "class", col.CssClass);
                if (col.IsCover)
                {
                    builder.AddContent(cellIndex++, RenderCoverPreview(sound));
                }
                else if (col.IsWaveform)
                {
                    // Passing the row index lets a click on the preview set the Shift-range
                    // anchor. Normal rows carry no history entry id, so null is passed.
                    builder.AddContent(cellIndex++, RenderWaveformPreview(sound, col.Width, row.Index, null));
                }
                else
                {
                    builder.AddContent(cellIndex++, GetCellValue(sound, col));
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }
    /// <summary>
    /// Uses GetActiveTermColumns and GetActiveGridTemplateColumns instead of the fields the sound
    /// rows read. Cover cells still get an empty div so the grid columns line up, but they use only
    /// two sequence numbers, so later cells shift by one per cover column.
    /// </summary>
    private RenderFragment RenderAudioTermSampleRow() => builder =>
    {
        var columns = GetActiveTermColumns();
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sound-row audio-term-sample-row");
        builder.AddAttribute(2, "style", $"grid-template-columns:{GetActiveGridTemplateColumns()}");
        var cellIndex = 3;
        foreach (var col in columns)
        {
            builder.OpenElement(cellIndex++, "div");
            builder.AddAttribute(cellIndex++, "class", col.CssClass);
            if (col.IsWaveform)
            {
                builder.AddContent(cellIndex++, RenderSampleWaveformPreview(col.Width));
            }
            else if (!col.IsCover)
            {
                builder.AddContent(cellIndex++, GetSampleCellValue(col));
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    };
    /// <summary>
    /// Examples: selected and multi-selected gives "sound-row selected". Not selected,
    /// multi-selected and missing gives "sound-row multi-selected missing". A null sound adds no
    /// missing class.
    /// </summary>
    private static string BuildSoundRowClass(Sound sound, bool isSelected, bool isMultiSelected)
    {
        var selectedClass = isSelected ? " selected" : string.Empty;
        var multiSelectedClass = !isSelected && isMultiSelected ? " multi-selected" : string.Empty;
        var missingClass = sound?.IsMissing == true || sound?.IsUnavailable == true ? " missing" : string.Empty;
        return $"sound-row{selectedClass}{multiSelectedClass}{missingClass}";
    }
    /// <summary>
    /// The scroll position is saved under the outgoing view's key before updateState changes the
    /// view. When a version is passed, each await is followed by a check, and a newer
    /// _viewTransitionVersion makes this call stop. In the finally block, only the latest call (or
    /// one without a version) clears the initial-loading flag and re-renders.
    /// </summary>
    private async Task TransitionViewAsync(Action updateState, int? transitionVersion = null)
    {
        try
        {
            await SaveCurrentScrollAsync();
            if (transitionVersion is not null && transitionVersion.Value != _viewTransitionVersion)
            {
                return;
            }

            updateState();
            await RefreshVirtualizeAsync();
            if (transitionVersion is not null && transitionVersion.Value != _viewTransitionVersion)
            {
                return;
            }

            // The key is recomputed after the state change so later scroll saves go to the new
            // view. The restore itself is only queued here.
            _activeViewKey = BuildCurrentViewKey();
            QueueRestoreCurrentView();
        }
        finally
        {
            if (transitionVersion is null || transitionVersion.Value == _viewTransitionVersion)
            {
                _isInitialViewLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
    private async Task SaveCurrentScrollAsync()
    {
        // On the first transition no key is active yet, so the current view's key is used.
        if (string.IsNullOrEmpty(_activeViewKey))
        {
            _activeViewKey = BuildCurrentViewKey();
        }

        await SaveScrollSnapshotAsync(_activeViewKey);
    }
    private async Task SaveScrollSnapshotAsync(string viewKey)
    {
        // Nothing is saved before the first render, when there are no DOM elements, and the
        // history view's scroll is never stored.
        if (!_hasRendered || string.IsNullOrEmpty(viewKey) || IsHistoryViewKey(viewKey))
        {
            return;
        }

        _scrollSnapshots[viewKey] = await GetScrollSnapshotAsync(viewKey);
    }
    private async Task<ScrollSnapshot> GetScrollSnapshotAsync(string viewKey)
    {
        if (!_hasRendered || string.IsNullOrEmpty(viewKey) || IsHistoryViewKey(viewKey))
        {
            return ScrollSnapshot.Empty;
        }

        // The JS module is imported once and cached in the field. A null snapshot from JS becomes
        // ScrollSnapshot.Empty.
        _mainListJsModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "/js/MainList.js");
        return await _mainListJsModule.InvokeAsync<ScrollSnapshot>(
            "getScrollSnapshot",
            _headerScrollAreaRef,
            GetScrollAreaRef(viewKey)) ?? ScrollSnapshot.Empty;
    }
    private void QueueRestoreCurrentView()
    {
        _pendingRestoreViewKey = _activeViewKey;
    }
    private string BuildCurrentViewKey()
    {
        if (IsHistoryMode)
        {
            return "history";
        }

        return BuildNormalViewKey(_hasSelection, _currentFolderId);
    }
    /// <summary>
    /// Two normal views share a cache and scroll key only when selection flag, folder, search
    /// signature, sort column and sort direction all match.
    /// </summary>
    private string BuildNormalViewKey(bool hasSelection, int folderId)
    {
        var searchSignature = BuildSearchSignature(_searchFilter);
        return $"normal|selected:{hasSelection}|folder:{folderId}|search:{searchSignature}|sort:{_sortOrderBy}:{_sortAscending}";
    }
    private bool HasCachedNormalView(int folderId)
    {
        // Only the variant with a selection is checked, and a snapshot with an empty CacheByIndex
        // does not count as cached.
        return _listViewCacheByKey.TryGetValue(BuildNormalViewKey(true, folderId), out var snapshot)
            && snapshot.CacheByIndex.Count > 0;
    }
    /// <summary>
    /// Null or empty tags give "global-empty" for a global filter and "none" otherwise. Including
    /// "rock" and excluding "live" locally gives "local|+:rock;!:live". Tag text is trimmed, but
    /// order is kept, so the same tags in another order give another key.
    /// </summary>
    private static string BuildSearchSignature(SearchFilter filter)
    {
        if (filter?.Tags == null || filter.Tags.Count == 0)
        {
            return filter?.IsGlobal == true ? "global-empty" : "none";
        }

        var tags = filter.Tags.Select(tag => $"{(tag.IsExclude ? "!" : "+")}:{tag.Text?.Trim() ?? string.Empty}");
        return $"{(filter.IsGlobal ? "global" : "local")}|{string.Join(";", tags)}";
    }
    private static bool IsHistoryViewKey(string viewKey)
    {
        return string.Equals(viewKey, "history", StringComparison.Ordinal);
    }
    private ElementReference GetActiveScrollAreaRef()
    {
        return IsHistoryMode ? _historyScrollAreaRef : _normalScrollAreaRef;
    }
    private ElementReference GetScrollAreaRef(string viewKey)
    {
        // Any key other than "history" maps to the normal list's scroll area.
        return string.Equals(viewKey, "history", StringComparison.Ordinal)
            ? _historyScrollAreaRef
            : _normalScrollAreaRef;
    }
    private async Task RefreshVirtualizeAsync()
    {
        // Before the Virtualize component is referenced there is nothing to refresh, so this does
        // nothing.
        if (_virtualizeRef is not null)
        {
            await _virtualizeRef.RefreshDataAsync();
        }
    }
    private async Task RequestSelectionAsync(SoundListRow row, SoundSelectionSource source, MouseEventArgs args)
    {
        var sound = row.Sound;
        // A pending hover trigger is cancelled first, so it cannot replace the clicked selection
        // 500 ms later.
        CancelHoverTrigger();
        if (!await ApplySoundRowSelectionAsync(row, args))
        {
            return;
        }

        await OnSoundSelectionRequested.InvokeAsync(new SoundSelectionRequest
        {
            Sound = sound,
            Source = source
        });
    }
    private async Task RequestHistorySelectionAsync(PlaybackHistoryEntry entry, int index, SoundSelectionSource source, MouseEventArgs args)
    {
        CancelHoverTrigger();
        if (!await ApplyHistoryRowSelectionAsync(entry, index, args))
        {
            return;
        }

        await OnSoundSelectionRequested.InvokeAsync(new SoundSelectionRequest
        {
            Sound = entry.Sound,
            Source = source,
            HistoryEntryId = entry.EntryId
        });
    }
    private async Task RequestWaveformPreviewSeekAsync(Sound sound, int? rowIndex, long? historyEntryId, int columnWidth, MouseEventArgs args)
    {
        await RequestWaveformPreviewSelectionAsync(sound, rowIndex, historyEntryId, columnWidth, args, SoundSelectionSource.WaveformPreview);
    }
    private async Task RequestWaveformPreviewPlayAsync(Sound sound, int? rowIndex, long? historyEntryId, int columnWidth, MouseEventArgs args)
    {
        await RequestWaveformPreviewSelectionAsync(sound, rowIndex, historyEntryId, columnWidth, args, SoundSelectionSource.DoubleClick);
    }
    /// <summary>
    /// A waveform click replaces the whole multi-selection with this one sound. SeekRatio comes
    /// from the click position relative to columnWidth. Sounds that are null or have an id of 0 or
    /// less are ignored.
    /// </summary>
    private async Task RequestWaveformPreviewSelectionAsync(
        Sound sound,
        int? rowIndex,
        long? historyEntryId,
        int columnWidth,
        MouseEventArgs args,
        SoundSelectionSource source)
    {
        if (sound == null || sound.Id <= 0)
        {
            return;
        }

        CancelHoverTrigger();
        ClearMultiSelection();
        AddSelectedSound(sound);
        // The anchor moves only when a row index is known, so a later Shift-click ranges from this
        // row.
        if (rowIndex.HasValue)
        {
            _selectionAnchorIndex = rowIndex;
            _selectionAnchorSoundId = sound.Id;
        }

        await OnSoundSelectionRequested.InvokeAsync(new SoundSelectionRequest
        {
            Sound = sound,
            Source = source,
            HistoryEntryId = historyEntryId,
            SeekRatio = GetWaveformPreviewClickRatio(args, columnWidth)
        });
        await InvokeAsync(StateHasChanged);
    }
    /// <summary>Ctrl, or Cmd (MetaKey) on a Mac, toggles a row in the multi-selection.</summary>
    private static bool IsSelectionModifierPressed(MouseEventArgs? args) => (args?.CtrlKey ?? false) || (args?.MetaKey ?? false);

    /// <summary>
    /// A plain click returns true, letting the normal selection go ahead. If Shift and Ctrl/Cmd are
    /// both held, Shift wins and a range is selected.
    /// </summary>
    private async Task<bool> ApplyHistoryMultiSelectionAsync(PlaybackHistoryEntry entry, int index, MouseEventArgs args)
    {
        var shift = args.ShiftKey;
        var ctrl = IsSelectionModifierPressed(args);
        if (!shift && !ctrl)
        {
            return true;
        }

        if (shift)
        {
            return await SelectHistoryRangeAsync(entry, index);
        }

        return await ToggleSelectedSoundAsync(entry.Sound);
    }
    /// <summary>
    /// Without an anchor, the clicked entry becomes the only selection and the new anchor.
    /// </summary>
    private async Task<bool> SelectHistoryRangeAsync(PlaybackHistoryEntry entry, int index)
    {
        if (_selectionAnchorIndex is null || _selectionAnchorSoundId <= 0)
        {
            ClearMultiSelection();
            AddSelectedSound(entry.Sound);
            _selectionAnchorIndex = index;
            _selectionAnchorSoundId = entry.Sound.Id;
            return true;
        }

        // The range includes both ends: anchor 2 and click 5 give begin 2, end 5, count 4. A range
        // over MaxSelectedSoundCount leaves the selection unchanged and returns false.
        var begin = Math.Min(_selectionAnchorIndex.Value, index);
        var end = Math.Max(_selectionAnchorIndex.Value, index);
        var count = end - begin + 1;
        if (count > MaxSelectedSoundCount)
        {
            await NotifySelectionLimitReachedAsync();
            return false;
        }

        var anchorIndex = _selectionAnchorIndex;
        var anchorSoundId = _selectionAnchorSoundId;
        ClearMultiSelection();
        // The anchor stays, so a later Shift-click moves the range's other end.
        _selectionAnchorIndex = anchorIndex;
        _selectionAnchorSoundId = anchorSoundId;
        // The loop stops at HistorySounds.Count, and null entries or sounds are skipped by
        // AddSelectedSound.
        for (var i = begin; i <= end && i < HistorySounds.Count; i++)
        {
            AddSelectedSound(HistorySounds[i]?.Sound);
        }

        await InvokeAsync(StateHasChanged);
        return true;
    }
    private async Task<bool> ApplyMultiSelectionAsync(SoundListRow row, MouseEventArgs args)
    {
        var shift = args.ShiftKey;
        var ctrl = IsSelectionModifierPressed(args);
        if (!shift && !ctrl)
        {
            return true;
        }

        // The version is bumped before branching, so any older Shift-range load still waiting on
        // LoadSoundRangeAsync fails its version check.
        var selectionRequestVersion = Interlocked.Increment(ref _selectionRequestVersion);

        if (shift)
        {
            return await SelectRangeAsync(row, selectionRequestVersion);
        }

        return await ToggleSelectedSoundAsync(row.Sound);
    }
    private async Task<bool> SelectRangeAsync(SoundListRow row, long selectionRequestVersion)
    {
        // Without an anchor, the clicked row becomes the only selection and the new anchor.
        if (_selectionAnchorIndex is null || _selectionAnchorSoundId <= 0)
        {
            ClearMultiSelection();
            AddSelectedSound(row.Sound);
            _selectionAnchorIndex = row.Index;
            _selectionAnchorSoundId = row.Sound.Id;
            return true;
        }

        // The view key and anchor are captured before the await, so the code can tell whether
        // navigation or another selection happened while the range loaded.
        var viewKey = BuildCurrentViewKey();
        var anchorIndex = _selectionAnchorIndex.Value;
        var anchorSoundId = _selectionAnchorSoundId;
        var begin = Math.Min(anchorIndex, row.Index);
        var count = Math.Max(anchorIndex, row.Index) - begin + 1;
        if (count > MaxSelectedSoundCount)
        {
            await NotifySelectionLimitReachedAsync();
            return false;
        }

        // The range is loaded by index, because rows outside the virtualized window may not be in
        // memory.
        var sounds = await LoadSoundRangeAsync(begin, count);
        // The loaded range is dropped if a newer request or a ClearMultiSelection bumped the
        // version, the view changed, or the anchor moved during the load.
        if (selectionRequestVersion != _selectionRequestVersion
            || !string.Equals(viewKey, BuildCurrentViewKey(), StringComparison.Ordinal)
            || _selectionAnchorIndex != anchorIndex
            || _selectionAnchorSoundId != anchorSoundId)
        {
            return false;
        }

        // The count is checked again against the sounds actually loaded.
        if (sounds.Count > MaxSelectedSoundCount)
        {
            await NotifySelectionLimitReachedAsync();
            return false;
        }

        ClearMultiSelection();
        // The anchor stays, so a later Shift-click moves the range's other end.
        _selectionAnchorIndex = anchorIndex;
        _selectionAnchorSoundId = anchorSoundId;
        foreach (var item in sounds)
        {
            AddSelectedSound(item);
        }

        await InvokeAsync(StateHasChanged);
        return true;
    }
    /// <summary>
    /// Returns true only when a selection request should follow. Clicking the current sound while
    /// it is selected keeps it and returns true. Removing another sound returns false. Adding uses
    /// &gt;=, so once Count equals MaxSelectedSoundCount, further adds are refused with a
    /// notification.
    /// </summary>
    private async Task<bool> ToggleSelectedSoundAsync(Sound sound)
    {
        if (sound == null || sound.Id <= 0)
        {
            return false;
        }

        if (_selectedSoundIds.Contains(sound.Id))
        {
            if (sound.Id == CurrentSoundId)
            {
                return true;
            }

            RemoveSelectedSound(sound.Id);
            await InvokeAsync(StateHasChanged);
            return false;
        }

        if (_selectedSoundIds.Count >= MaxSelectedSoundCount)
        {
            await NotifySelectionLimitReachedAsync();
            return false;
        }

        AddSelectedSound(sound);
        await InvokeAsync(StateHasChanged);
        return true;
    }
    /// <summary>
    /// The id set and the dictionary are updated together. A repeated id replaces the stored
    /// instance with the newer one.
    /// </summary>
    private void AddSelectedSound(Sound sound)
    {
        if (sound == null || sound.Id <= 0)
        {
            return;
        }

        _selectedSoundIds.Add(sound.Id);
        _selectedSoundById[sound.Id] = sound;
    }
    private void RemoveSelectedSound(int soundId)
    {
        _selectedSoundIds.Remove(soundId);
        _selectedSoundById.Remove(soundId);
    }
    private void ClearMultiSelection()
    {
        // Bumping the version makes any in-flight Shift-range load discard its result. The anchor
        // is cleared along with the selection.
        Interlocked.Increment(ref _selectionRequestVersion);
        _selectedSoundIds.Clear();
        _selectedSoundById.Clear();
        _selectionAnchorIndex = null;
        _selectionAnchorSoundId = 0;
    }
    /// <summary>
    /// Public entry point for the parent component; the re-render is started but not awaited.
    /// </summary>
    public void ClearMultiSelectionState()
    {
        ClearMultiSelection();
        InvokeAsync(StateHasChanged);
    }
    private bool IsSoundMultiSelected(Sound sound)
    {
        return sound != null && _selectedSoundIds.Contains(sound.Id);
    }
    private async Task NotifySelectionLimitReachedAsync()
    {
        await OnSelectionLimitReached.InvokeAsync();
        await InvokeAsync(StateHasChanged);
    }
    private Task RequestAudioTermManagerAsync()
    {
        CancelHoverTrigger();
        return OnAudioTermManagerRequested.InvokeAsync();
    }
    /// <summary>
    /// Hover selection runs only when TriggerPlayMode matches the hover-play mode string. The new
    /// token source is stored in _hoverCts so that mouse-out, a click or the next hover can cancel
    /// it.
    /// </summary>
    private void OnRowMouseOver(Sound sound)
    {
        CancelHoverTrigger();
        if (!string.Equals(TriggerPlayMode, "鼠标悬停播放", StringComparison.Ordinal))
        {
            return;
        }
        _hoverCts = new CancellationTokenSource();
        _ = TriggerHoverSelectionAsync(sound, _hoverCts.Token);
    }
    private void OnRowMouseOut()
    {
        CancelHoverTrigger();
    }
    /// <summary>
    /// If the token is cancelled during the 500 ms delay, Task.Delay throws
    /// OperationCanceledException, which is caught below. The IsCancellationRequested check covers
    /// a cancel that lands just as the delay completes. A completed hover replaces the
    /// multi-selection with the hovered sound.
    /// </summary>
    private async Task TriggerHoverSelectionAsync(Sound sound, CancellationToken token)
    {
        try
        {
            await Task.Delay(500, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            ClearMultiSelection();
            AddSelectedSound(sound);
            await OnSoundSelectionRequested.InvokeAsync(new SoundSelectionRequest
            {
                Sound = sound,
                Source = SoundSelectionSource.Hover
            });
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
            // 取消悬停触发
        }
    }
    private async Task TriggerHistoryHoverSelectionAsync(PlaybackHistoryEntry entry, CancellationToken token)
    {
        try
        {
            // Same delay and cancellation handling as TriggerHoverSelectionAsync, but the request
            // also carries the history entry id.
            await Task.Delay(500, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            ClearMultiSelection();
            AddSelectedSound(entry.Sound);
            await OnSoundSelectionRequested.InvokeAsync(new SoundSelectionRequest
            {
                Sound = entry.Sound,
                Source = SoundSelectionSource.Hover,
                HistoryEntryId = entry.EntryId
            });
            await InvokeAsync(StateHasChanged);
        }
        catch (OperationCanceledException)
        {
            // 取消悬停触发
        }
    }
    /// <summary>
    /// Exceptions from Cancel or Dispose are swallowed, and the field is reset so the next hover
    /// starts with a fresh source.
    /// </summary>
    private void CancelHoverTrigger()
    {
        if (_hoverCts != null)
        {
            try
            {
                _hoverCts.Cancel();
                _hoverCts.Dispose();
            }
            catch { }
            _hoverCts = null;
        }
    }
    /// <summary>
    /// Same mode check and token replacement as OnRowMouseOver, for history rows.
    /// </summary>
    private void OnHistoryRowMouseOver(PlaybackHistoryEntry entry)
    {
        CancelHoverTrigger();
        if (!string.Equals(TriggerPlayMode, "鼠标悬停播放", StringComparison.Ordinal))
        {
            return;
        }
        _hoverCts = new CancellationTokenSource();
        _ = TriggerHistoryHoverSelectionAsync(entry, _hoverCts.Token);
    }
    /// <summary>
    /// _loadedSoundOrder records first-seen order. Tracking an id again updates its Sound but does
    /// not move it, so eviction is oldest-first by first load. Ids of 0 or less are skipped.
    /// </summary>
    private void TrackLoadedSounds(IReadOnlyCollection<Sound> sounds)
    {
        foreach (var sound in sounds)
        {
            if (sound.Id <= 0)
            {
                continue;
            }

            if (!_loadedSoundById.ContainsKey(sound.Id))
            {
                _loadedSoundOrder.AddLast(sound.Id);
            }

            _loadedSoundById[sound.Id] = sound;
        }

        // Caps the cache at 512 entries: with 520 tracked, the 8 earliest ids are evicted.
        while (_loadedSoundById.Count > 512 && _loadedSoundOrder.First is not null)
        {
            var oldestId = _loadedSoundOrder.First.Value;
            _loadedSoundOrder.RemoveFirst();
            _loadedSoundById.Remove(oldestId);
        }
    }
    /// <summary>
    /// Besides the sound cache, this resets the virtual window, cancels any pending waveform
    /// priority and empties the queue's visible scope, so no stale ids stay prioritised.
    /// </summary>
    private void ClearLoadedSoundCache(bool clearListViewCache = true, string resetReason = "loaded-cache-clear")
    {
        if (clearListViewCache)
        {
            ClearListViewCache();
        }

        _loadedSoundById.Clear();
        _loadedSoundOrder.Clear();
        _latestVisibleWaveformSounds = [];
        ResetVirtualWindowState(resetReason);
        CancelVisibleWaveformPreviewPriority();
        WaveformPreviewBackgroundQueue.SetPriorityVisibleScope([], []);
    }
    /// <summary>
    /// Returns true when any id's database waveform state differs from the in-memory copy, even if
    /// no in-memory Sound is then updated. An empty or non-positive id list returns false without a
    /// database query.
    /// </summary>
    private async Task<bool> UpdateLoadedWaveformPreviewDataAsync(IReadOnlyCollection<int> soundIds)
    {
        var ids = soundIds
            .Where(id => id > 0)
            .Distinct()
            .ToArray();
        if (ids.Length == 0)
        {
            return false;
        }

        await using var context = new AppDbContext();
        // Only the preview columns are read, without tracking, so the loaded Sound objects are not
        // replaced by new entities.
        var rows = await context.Sounds.AsNoTracking()
            .Where(sound => ids.Contains(sound.Id))
            .Select(sound => new
            {
                sound.Id,
                sound.WaveformPreview,
                sound.WaveformPreviewStatus,
                sound.WaveformPreviewUpdatedAt
            })
            .ToListAsync();
        var soundsById = rows.ToDictionary(row => row.Id);
        var changed = false;

        foreach (var id in ids)
        {
            if (!soundsById.TryGetValue(id, out var persistedState))
            {
                continue;
            }

            var persistedPreview = persistedState.WaveformPreview ?? Array.Empty<byte>();
            var currentPreview = _loadedSoundById.TryGetValue(id, out var currentSound)
                ? currentSound.WaveformPreview ?? Array.Empty<byte>()
                : Array.Empty<byte>();
            var stateChanged = _loadedSoundById.TryGetValue(id, out currentSound)
                && (currentSound.WaveformPreviewStatus != persistedState.WaveformPreviewStatus
                    || !Nullable.Equals(currentSound.WaveformPreviewUpdatedAt, persistedState.WaveformPreviewUpdatedAt)
                    || !currentPreview.AsSpan().SequenceEqual(persistedPreview));
            // True when the database holds Ready bytes but the in-memory copy has none. This
            // includes ids not in _loadedSoundById, because currentPreview is then empty.
            var shouldReloadContent = persistedState.WaveformPreviewStatus == WaveformPreviewStatus.Ready
                && currentPreview.Length == 0
                && persistedPreview.Length > 0;
            if (!stateChanged && !shouldReloadContent)
            {
                continue;
            }

            changed = true;
            // Ids held by no cache have nothing to update.
            if (!_loadedSoundById.ContainsKey(id) && !IsSoundHeldByAnyListCache(id))
            {
                continue;
            }

            // Falls back to the page cache row when the sound is not in the loaded cache. A sound
            // held only by a view-cache snapshot ends up null here and is skipped.
            _loadedSoundById.TryGetValue(id, out var loadedSound);
            if (loadedSound is null
                && _listPageCacheIndexBySoundId.TryGetValue(id, out var cachedIndex)
                && _listPageCacheByIndex.TryGetValue(cachedIndex, out var cachedRow))
            {
                loadedSound = cachedRow.Sound;
            }

            if (loadedSound is null)
            {
                continue;
            }

            // Ready with no stored bytes is treated as not generated and put back to Pending so it
            // can be regenerated.
            if (persistedState.WaveformPreviewStatus == WaveformPreviewStatus.Ready && persistedPreview.Length == 0)
            {
                ApplyWaveformPreviewState(
                    loadedSound,
                    null,
                    WaveformPreviewStatus.Pending,
                    persistedState.WaveformPreviewUpdatedAt);
                continue;
            }

            // The database bytes are written onto the in-memory Sound instance.
            ApplyWaveformPreviewState(
                loadedSound,
                persistedPreview,
                persistedState.WaveformPreviewStatus,
                persistedState.WaveformPreviewUpdatedAt);
        }

        return changed;
    }
    private bool IsSoundHeldByAnyListCache(int soundId)
    {
        return _loadedSoundById.ContainsKey(soundId)
            || _listPageCacheIndexBySoundId.ContainsKey(soundId)
            || _listViewCacheByKey.Values.Any(snapshot => snapshot.CacheBySoundId.ContainsKey(soundId));
    }
    /// <summary>
    /// Mutates the Sound in place, so every cache that holds this instance sees the new preview
    /// state.
    /// </summary>
    private static void ApplyWaveformPreviewState(
        Sound sound,
        byte[]? waveformPreview,
        WaveformPreviewStatus status,
        DateTime? updatedAt)
    {
        if (sound is null)
        {
            return;
        }

        sound.WaveformPreview = waveformPreview;
        sound.WaveformPreviewStatus = status;
        sound.WaveformPreviewUpdatedAt = updatedAt;
    }
    private void EnqueueVisibleWaveformPreviewPriority(IReadOnlyCollection<Sound> sounds)
    {
        // The latest visible set is stored before any early return, so
        // ResumeVisibleWaveformPreviewPriority can replay it once thumb dragging or light
        // rendering ends.
        _latestVisibleWaveformSounds = [.. sounds];
        if (_isVerticalThumbDragging || _isListScrollLightRender)
        {
            CancelVisibleWaveformPreviewPriority();
            WaveformPreviewBackgroundQueue.SetPriorityVisibleScope([], []);
            return;
        }

        // Without visible sounds or a waveform column, there is nothing to prioritise, so pending
        // work is cancelled and the scope emptied.
        if (sounds.Count == 0 || !_termColumns.Any(col => col.IsWaveform))
        {
            CancelVisibleWaveformPreviewPriority();
            WaveformPreviewBackgroundQueue.SetPriorityVisibleScope([], []);
            return;
        }

        // Only Pending sounds without bytes qualify, plus Failed sounds without bytes whose retry
        // cooldown has passed.
        var pendingSounds = sounds
            .Where(sound => sound is not null
                && sound.Id > 0
                && sound.WaveformPreviewStatus == WaveformPreviewStatus.Pending
                && (sound.WaveformPreview is null || sound.WaveformPreview.Length == 0))
            .ToArray();
        var failedVisibleSounds = sounds
            .Where(sound => sound is not null
                && sound.Id > 0
                && sound.WaveformPreviewStatus == WaveformPreviewStatus.Failed
                && (sound.WaveformPreview is null || sound.WaveformPreview.Length == 0)
                && CanRetryFailedWaveformPreview(sound))
            .ToArray();
        // Size splits the ids: below 209715200 they go to the priority queue, at or above it to
        // the large queue.
        var normalVisibleIds = pendingSounds
            .Concat(failedVisibleSounds)
            .Where(sound => sound.Size < 209715200L)
            .Select(sound => sound.Id)
            .ToArray();
        var largeVisibleIds = pendingSounds
            .Concat(failedVisibleSounds)
            .Where(sound => sound.Size >= 209715200L)
            .Select(sound => sound.Id)
            .ToArray();
        ScheduleVisibleWaveformPreviewPriority(normalVisibleIds, largeVisibleIds);
    }
    private void ResumeVisibleWaveformPreviewPriority()
    {
        EnqueueVisibleWaveformPreviewPriority(_latestVisibleWaveformSounds);
    }
    /// <summary>
    /// Cancelling the previous debounce means only the latest visible range is applied while the
    /// list scrolls.
    /// </summary>
    private void ScheduleVisibleWaveformPreviewPriority(int[] pendingIds, int[] largePendingIds)
    {
        CancelVisibleWaveformPreviewPriority();
        _waveformPriorityCts = new CancellationTokenSource();
        var token = _waveformPriorityCts.Token;
        _ = ApplyVisibleWaveformPreviewPriorityAsync(pendingIds, largePendingIds, token);
    }
    /// <summary>
    /// After the debounce, the visible scope is set before enqueueing, and empty id arrays are not
    /// enqueued.
    /// </summary>
    private static async Task ApplyVisibleWaveformPreviewPriorityAsync(int[] pendingIds, int[] largePendingIds, CancellationToken token)
    {
        try
        {
            await Task.Delay(WaveformVisiblePriorityDebounceMs, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            WaveformPreviewBackgroundQueue.SetPriorityVisibleScope(pendingIds, largePendingIds);

            if (pendingIds.Length > 0)
            {
                WaveformPreviewBackgroundQueue.EnqueuePriority(pendingIds);
            }

            if (largePendingIds.Length > 0)
            {
                WaveformPreviewBackgroundQueue.EnqueueLarge(largePendingIds);
            }
        }
        catch (OperationCanceledException)
        {
            // 新的可见范围已经到达，旧范围不再加速。
        }
    }
    private void CancelVisibleWaveformPreviewPriority()
    {
        if (_waveformPriorityCts == null)
        {
            return;
        }

        try
        {
            _waveformPriorityCts.Cancel();
            _waveformPriorityCts.Dispose();
        }
        catch
        {
            // Ignore dispose races.
        }

        _waveformPriorityCts = null;
    }
    /// <summary>
    /// A failure with no timestamp can be retried at once. Otherwise the cooldown is measured from
    /// the timestamp against DateTime.UtcNow.
    /// </summary>
    private static bool CanRetryFailedWaveformPreview(Sound sound)
    {
        return !sound.WaveformPreviewUpdatedAt.HasValue
            || DateTime.UtcNow - sound.WaveformPreviewUpdatedAt.Value >= FailedWaveformPreviewVisibleRetryCooldown;
    }
}
