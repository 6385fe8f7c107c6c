/*
 * Manages the list's column setup, the header row with sorting and drag-resize, and album cover
 * thumbnails for visible rows. Column settings come from SettingsService, or from a built-in
 * default set, and become TermColumn lists plus CSS grid templates; a separate preview set is used
 * while the term manager is open. Clicking a sortable header runs ChangeSortAsync, which caches
 * the old view, flips or sets the sort, refreshes the virtualized list and tells the parent.
 * Resizing starts in C#, imports a JS module, and the JS-invokable move and end callbacks update
 * widths and then save them. Cover loading collects album art ids from visible rows, skips ids
 * already in the cache, and loads the rest after a delay through a gate; a batch's results are
 * applied only while its version is still the latest.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;

namespace SoundManager.Components.Pages.MainComponents;

public partial class MainList : IAsyncDisposable
{
    private const int CoverCacheLimit = 512;
    /// <summary>
    /// Extra rows added above and below the history viewport when choosing which history rows get
    /// covers.
    /// </summary>
    private const int CoverHistoryViewportBufferRows = 4;
    /// <summary>
    /// Row count used for history covers while the viewport height is still unknown (zero).
    /// </summary>
    private const int CoverInitialHistoryRows = 32;
    /// <summary>
    /// Cancels the pending cover batch whenever a newer batch is scheduled.
    /// </summary>
    private CancellationTokenSource? _coverLoadCts;
    /// <summary>
    /// Increased for each scheduled cover batch; a finished batch whose version differs from this
    /// value is dropped.
    /// </summary>
    private long _coverLoadVersion;
    /// <summary>
    /// Last history scroll position and viewport height, clamped to finite values of at least zero.
    /// </summary>
    private double _historyCoverScrollTop;
    private double _historyCoverClientHeight;
    private bool _coverModeInitialized;
    private bool _coverWasHistoryMode;
    private bool _coverTermManagerStateInitialized;
    private bool _coverWasTermManagerOpen;
    private bool _coverHistoryScopeInitialized;
    private int _coverHistoryCount;
    private long _coverHistoryFirstEntryId;
    private long _coverHistoryLastEntryId;
    private long _lastCurrentHistoryEntryId;
    private long _selectionRequestVersion;
    private const int WaveformPreviewBarWidth = 2;
    private const int WaveformPreviewBarGap = 1;
    private const int WaveformPreviewMaxWidth = 500;
    /// <summary>
    /// Default waveform column width, shared by GetDefaultColumnWidth and the default term list.
    /// </summary>
    private const int WaveformPreviewDefaultColumnWidth = 156;
    private const int WaveformPreviewHorizontalPadding = 12;
    /// <summary>
    /// Row height in pixels, used to turn history scroll offsets into row indexes.
    /// </summary>
    private const int SoundRowItemSize = 42;
    private const int SkeletonRowCount = 12;
    private const int MaxSelectedSoundCount = 100;
    private const int DefaultVirtualWindowSize = 20000;
    private const int DefaultSoundRowOverscanCount = 16;
    private const int DefaultVirtualWindowShiftRows = 5000;
    private const int DefaultVirtualWindowEdgeThresholdRows = 500;
    private const int ListPageCacheLimit = 5000;
    private const int ListCursorAnchorMaxDistance = 5000;
    private const int ListForegroundFetchMinRows = 96;
    private const int ListBackgroundPrefetchRows = 160;
    private const int ListViewCacheLimit = 6;
    private const int ListViewCacheRowLimit = 1500;
    private bool _hasSelection;
    private int _currentFolderId;
    private bool _isInitialViewLoading;
    private bool _showEmptySearchResult;
    private int _viewTransitionVersion;
    private int _skeletonPaintTransitionVersion;
    private TaskCompletionSource<bool>? _skeletonPaintCompletion;
    private bool _searchFilterChanged;
    private ElementReference _headerScrollAreaRef;
    private ElementReference _normalScrollAreaRef;
    private ElementReference _historyScrollAreaRef;
    private ElementReference _normalHorizontalTrackRef;
    private ElementReference _normalHorizontalThumbRef;
    private ElementReference _historyHorizontalTrackRef;
    private ElementReference _historyHorizontalThumbRef;
    private ElementReference _normalVerticalTrackRef;
    private ElementReference _normalVerticalThumbRef;
    private ElementReference _historyVerticalTrackRef;
    private ElementReference _historyVerticalThumbRef;
    private IJSObjectReference? _mainListJsModule;
    private CancellationTokenSource? _hoverCts;
    private CancellationTokenSource? _waveformPriorityCts;
    private CancellationTokenSource? _listPrefetchCts;
    private CancellationTokenSource? _searchFilterRefreshCts;
    private const int HoverAutoPlayDelayMs = 500;
    private const int WaveformVisiblePriorityDebounceMs = 250;
    private const int SearchFilterRefreshDebounceMs = 80;
    private bool _isWaveformPreviewLightRender;
    private bool _isListScrollLightRender;
    private bool _isListScrollEventActive;
    private TaskCompletionSource<bool>? _listScrollIdleCompletion;
    private long _listScrollDeferredRequestSequence;
    private bool _isColumnResizeLightRender;
    private IDisposable? _listScrollForegroundActivity;
    private bool _lastScrollModeIsHistory;
    private bool _hasRendered;
    private string? _pendingRestoreViewKey;
    private Virtualize<SoundListRow>? _virtualizeRef;
    private DotNetObjectReference<MainList>? _mainListDotNetRef;
    /// <summary>
    /// Id of the column being resized, or 0 when no resize is active; stale JS callbacks with other
    /// ids are ignored.
    /// </summary>
    private int _resizingColumnId;
    /// <summary>
    /// Column width when the drag began; each move adds the total drag delta to this value, not to
    /// the current width.
    /// </summary>
    private int _resizingColumnStartWidth;
    private bool _pendingColumnLayoutSync;
    private int? _selectionAnchorIndex;
    private int _selectionAnchorSoundId;
    /// <summary>
    /// Lower bound on any resized column width, applied along with the column's own MinWidth.
    /// </summary>
    private const int MinColumnWidth = 72;
    private const int LoadedSoundCacheLimit = 512;
    private int? _pendingEnsureCurrentSoundVisibleIndex;
    private int _ensureCurrentSoundVisibleRequestVersion;
    private int _virtualWindowStart;
    private int _knownTotalSoundCount;
    private int? _lastProviderAbsoluteStart;
    private int? _queuedVirtualWindowStart;
    private double? _pendingWindowScrollTargetTop;
    private double? _pendingVirtualWindowScrollLocalIndex;
    private TaskCompletionSource<bool>? _virtualWindowScrollCompletion;
    private bool _isVirtualWindowScrollAdjustmentInProgress;
    private bool _isVerticalThumbDragging;
    private double? _queuedThumbDragGlobalStartIndex;
    private int _queuedThumbDragSessionId;
    private int _verticalThumbDragSessionId;
    private int? _debugBaseTotalCount;
    private bool _debugTotalCountOffsetConsumed;
    private CancellationTokenSource? _unexpectedEmptyRangeRecoveryCts;
    private int? _unexpectedEmptyRangeRecoveryUpperBound;
    private int? _unexpectedEmptyRangeTotalCeiling;
    private int _searchFilterRefreshVersion;
    private bool _hasAudioTermPreview;
    private bool _audioTermPreviewRenderQueued;

    /// <summary>
    /// Builds one header cell. Sort click, role and aria-sort are added only for sortable columns
    /// outside preview, and preview cells get no resize handle.
    /// </summary>
    private RenderFragment RenderHeaderCell(TermColumn col, bool isPreview = false)
    {
        return builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", BuildHeaderCellClass(col));

            if (col.IsSortable && !isPreview)
            {
                builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () =>
                {
                    return ChangeSortAsync(col);
                }));
                builder.AddAttribute(3, "role", "button");
                builder.AddAttribute(4, "aria-sort", GetAriaSortValue(col));
            }

            builder.OpenElement(6, "span");
            builder.AddContent(7, LKeys.L(col.Title));
            builder.CloseElement();

            if (IsActiveSortColumn(col))
            {
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", $"sort-indicator {(_sortAscending ? "ascending" : "descending")}");
                builder.AddAttribute(10, "aria-hidden", "true");
                builder.CloseElement();
            }

            if (!isPreview)
            {
                builder.OpenElement(11, "button");
                builder.AddAttribute(12, "type", "button");
                builder.AddAttribute(13, "class", "column-resize-handle");
                builder.AddAttribute(14, "data-tooltip", LKeys.L("拖拽调整列宽"));
                builder.AddAttribute(15, "aria-label", LKeys.L("拖拽调整列宽"));
                builder.AddAttribute(16, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, e =>
                {
                    return StartColumnResizeAsync(col.Id, e);
                }));
                // Blocks the default mousedown action and stops the event at the handle, so a drag
                // does not select text or reach the header.
                builder.AddEventPreventDefaultAttribute(17, "onmousedown", true);
                builder.AddEventStopPropagationAttribute(18, "onmousedown", true);
                // Stops the click from reaching the header cell, so releasing the resize handle
                // does not also change the sort.
                builder.AddEventStopPropagationAttribute(19, "onclick", true);
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// Applies a header click: the same field flips the direction, while a new field starts
    /// ascending. Example: sorted by Size ascending, clicking Size gives descending; then clicking
    /// Duration gives Duration ascending.
    /// </summary>
    private async Task ChangeSortAsync(TermColumn column)
    {
        if (!column.IsSortable)
        {
            return;
        }

        // The snapshot is read before the sort changes, so its horizontal offset belongs to the
        // view the user was looking at.
        var currentSnapshot = string.IsNullOrEmpty(_activeViewKey)
            ? ScrollSnapshot.Empty
            : await GetScrollSnapshotAsync(_activeViewKey);

        // Saved while the old sort values are still set, so the cache entry matches the view being
        // left.
        SaveCurrentListViewCache();

        if (string.Equals(_sortOrderBy, column.SortField, StringComparison.Ordinal))
        {
            _sortAscending = !_sortAscending;
        }
        else
        {
            _sortOrderBy = column.SortField;
            _sortAscending = true;
        }

        ClearMultiSelection();
        ClearLoadedSoundCache(false, "sort-change");
        TryRestoreCurrentListViewCache();
        TrimListViewCache();
        await RefreshVirtualizeAsync();
        // The view key is rebuilt after the sort and refresh; the new view keeps the old
        // horizontal offset but starts at the top.
        _activeViewKey = BuildCurrentViewKey();
        _scrollSnapshots[_activeViewKey] = new ScrollSnapshot
        {
            Horizontal = currentSnapshot.Horizontal,
            Vertical = 0
        };
        QueueRestoreCurrentView();
        await OnSortChanged.InvokeAsync(new SoundSortState
        {
            OrderBy = _sortOrderBy,
            IsAscending = _sortAscending
        });
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Example: the sorted file-name column gives "sound-header-cell col-name header-name sortable
    /// sorted".
    /// </summary>
    private string BuildHeaderCellClass(TermColumn col)
    {
        var nameClass = col.IsName ? " header-name" : string.Empty;
        var sortableClass = col.IsSortable ? " sortable" : string.Empty;
        var sortedClass = IsActiveSortColumn(col) ? " sorted" : string.Empty;

        return $"sound-header-cell {col.CssClass}{nameClass}{sortableClass}{sortedClass}";
    }

    private bool IsActiveSortColumn(TermColumn col)
    {
        return col.IsSortable && string.Equals(_sortOrderBy, col.SortField, StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives the aria-sort value: "none" for any column that is not the active sort column.
    /// </summary>
    private string GetAriaSortValue(TermColumn col)
    {
        if (!IsActiveSortColumn(col))
        {
            return "none";
        }

        return _sortAscending ? "ascending" : "descending";
    }


    /// <summary>
    /// Starts a drag on a column's resize handle. The JS module and the .NET reference are each
    /// created once and reused by later drags.
    /// </summary>
    private async Task StartColumnResizeAsync(int columnId, MouseEventArgs e)
    {
        var targetColumn = _termColumns.FirstOrDefault(col => col.Id == columnId);
        if (targetColumn is null)
        {
            return;
        }

        _resizingColumnId = columnId;
        _resizingColumnStartWidth = targetColumn.Width;
        // Turns on light rendering while dragging; OnColumnResizeEnd turns it off again.
        _isColumnResizeLightRender = true;
        RefreshWaveformPreviewLightRenderState();

        _mainListJsModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "/js/MainList.js");
        _mainListDotNetRef ??= DotNetObjectReference.Create(this);
        await _mainListJsModule.InvokeVoidAsync("beginColumnResize", _mainListDotNetRef, columnId, e.ClientX);
    }

    [JSInvokable]
    public async Task OnColumnResizeMove(int columnId, double deltaX)
    {
        if (_resizingColumnId != columnId)
        {
            return;
        }

        var targetColumn = _termColumns.FirstOrDefault(col => col.Id == columnId);
        if (targetColumn is null)
        {
            return;
        }

        var nextWidth = Math.Max(targetColumn.MinWidth, Math.Max(MinColumnWidth, (int)Math.Round(_resizingColumnStartWidth + deltaX)));
        // An unchanged width skips the grid rebuild and re-render, which saves work on small mouse
        // moves.
        if (nextWidth == targetColumn.Width)
        {
            return;
        }

        targetColumn.Width = nextWidth;
        RefreshGridTemplateColumns();
        _pendingColumnLayoutSync = true;
        await InvokeAsync(StateHasChanged);
    }

    [JSInvokable]
    public async Task OnColumnResizeEnd(int columnId)
    {
        if (_resizingColumnId != columnId)
        {
            return;
        }

        _resizingColumnId = 0;
        _resizingColumnStartWidth = 0;
        _isColumnResizeLightRender = false;
        RefreshWaveformPreviewLightRenderState();

        SaveTermWidths();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Copies current widths into the stored term items by Id. Items without a matching visible
    /// column, such as disabled ones, keep their stored width.
    /// </summary>
    private void SaveTermWidths()
    {
        var widthById = _termColumns.ToDictionary(col => col.Id, col => col.Width);
        var items = SettingsService.GetAudioTermItems()
            .OrderBy(item => item.SortOrder)
            .ToList();

        foreach (var item in items)
        {
            if (widthById.TryGetValue(item.Id, out var width))
            {
                item.Width = width;
            }
        }

        SettingsService.SaveAudioTermItems(items);
    }


    /// <summary>
    /// Rebuilds columns only when the config is marked dirty or no columns exist yet. It works
    /// synchronously and returns a finished task.
    /// </summary>
    private Task EnsureTermConfigAsync()
    {
        if (!_termConfigDirty && _termColumns.Count > 0)
        {
            return Task.CompletedTask;
        }

        _termConfigDirty = false;
        var items = SettingsService.GetAudioTermItems().ToList();

        // With no stored items, the defaults are used, and each one's position in the default list
        // becomes its SortOrder.
        if (items.Count == 0)
        {
            items = GetDefaultTermItems()
                .Select((t, index) => new SoundManager.Model.AudioTermItem
                {
                    Id = t.Id,
                    Title = t.Title,
                    IsDisabled = false,
                    SortOrder = index,
                    Width = t.Width
                })
                .ToList();
        }

        ApplyTermConfig(items);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns term items into columns: ordered by SortOrder, disabled ones dropped, and titles
    /// BuildColumn does not know become null and are removed by OfType.
    /// </summary>
    private void ApplyTermConfig(IEnumerable<SoundManager.Model.AudioTermItem> items, bool previewOnly = false)
    {
        var columns = items
            .OrderBy(i => i.SortOrder)
            .Where(i => !i.IsDisabled)
            .Select(BuildColumn)
            .OfType<TermColumn>()
            .ToList();

        // Keeps at least one column: if nothing usable is left, a file-name column with id 1 and
        // width 240 is used.
        if (columns.Count == 0)
        {
            columns = new List<TermColumn>
            {
                BuildColumn(new SoundManager.Model.AudioTermItem { Id = 1, Title = "文件名", Width = 240 })!
            };
        }

        // Preview mode fills only the preview list and template and leaves the live columns alone.
        if (previewOnly)
        {
            _previewTermColumns.Clear();
            _previewTermColumns.AddRange(columns);
            _previewGridTemplateColumns = BuildGridTemplateColumns(_previewTermColumns);
            _hasAudioTermPreview = true;
            return;
        }

        _termColumns.Clear();
        _termColumns.AddRange(columns);
        RefreshGridTemplateColumns();
        // A live apply clears any preview and points the preview template at the live one, so both
        // give the same layout.
        _hasAudioTermPreview = false;
        _previewTermColumns.Clear();
        _previewGridTemplateColumns = _gridTemplateColumns;
        OnCoverColumnConfigurationChanged();
    }

    private void RefreshGridTemplateColumns()
    {
        _gridTemplateColumns = BuildGridTemplateColumns(_termColumns);
    }

    /// <summary>
    /// Example: widths 56 and 240 give "56px 240px".
    /// </summary>
    private static string BuildGridTemplateColumns(IEnumerable<TermColumn> columns)
    {
        return string.Join(" ", columns.Select(c => $"{c.Width}px"));
    }

    /// <summary>
    /// The preview columns are used only while the term manager is open, a preview exists and it
    /// has columns; otherwise the live columns are used.
    /// </summary>
    private IReadOnlyList<TermColumn> GetActiveTermColumns()
    {
        if (IsAudioTermManagerOpen && _hasAudioTermPreview && _previewTermColumns.Count > 0)
        {
            return _previewTermColumns;
        }

        return _termColumns;
    }

    /// <summary>
    /// Uses the preview template while the term manager is open and a preview exists; unlike
    /// GetActiveTermColumns, it does not check the preview's column count.
    /// </summary>
    private string GetActiveGridTemplateColumns()
    {
        if (IsAudioTermManagerOpen && _hasAudioTermPreview)
        {
            return _previewGridTemplateColumns;
        }

        return _gridTemplateColumns;
    }

    /// <summary>
    /// Maps a title to its column; a width of zero or less falls back to GetDefaultColumnWidth.
    /// Only the arms that pass a sortField name a Sound property to sort by, and an unknown title
    /// gives null.
    /// </summary>
    private static TermColumn? BuildColumn(SoundManager.Model.AudioTermItem item)
    {
        var width = item.Width > 0 ? item.Width : GetDefaultColumnWidth(item.Title);

        return item.Title switch
        {
            "封面" => new TermColumn(item.Id, item.Title, "col-cover", width, 48, isCover: true),
            "文件名" => new TermColumn(item.Id, item.Title, "col-name", width, 140, isName: true, sortField: nameof(SoundManager.Model.Sound.Name)),
            "波形" => new TermColumn(item.Id, item.Title, "col-waveform", width, 120, isWaveform: true),
            "类型" => new TermColumn(item.Id, item.Title, "col-type", width, 72, sortField: nameof(SoundManager.Model.Sound.Format)),
            "大小" => new TermColumn(item.Id, item.Title, "col-size", width, 72, sortField: nameof(SoundManager.Model.Sound.Size)),
            "时长" => new TermColumn(item.Id, item.Title, "col-duration", width, 72, sortField: nameof(SoundManager.Model.Sound.Duration)),
            "采样速率" => new TermColumn(item.Id, item.Title, "col-samplerate", width, 72, sortField: nameof(SoundManager.Model.Sound.SampleRate)),
            "位深" => new TermColumn(item.Id, item.Title, "col-bit", width, 72, sortField: nameof(SoundManager.Model.Sound.SampleBit)),
            "声道" => new TermColumn(item.Id, item.Title, "col-channels", width, 72, sortField: nameof(SoundManager.Model.Sound.Channels)),
            "专辑" => new TermColumn(item.Id, item.Title, "col-album", width, 100),
            "作者" => new TermColumn(item.Id, item.Title, "col-artists", width, 100),
            "标题" => new TermColumn(item.Id, item.Title, "col-title", width, 120),
            "副标题" => new TermColumn(item.Id, item.Title, "col-subtitle", width, 120),
            "描述" => new TermColumn(item.Id, item.Title, "col-comment", width, 140),
            "所属音效库" => new TermColumn(item.Id, item.Title, "col-library-root", width, 120),
            "创建时间" => new TermColumn(item.Id, item.Title, "col-created", width, 120, sortField: nameof(SoundManager.Model.Sound.CreationTime)),
            "修改时间" => new TermColumn(item.Id, item.Title, "col-modified", width, 120, sortField: nameof(SoundManager.Model.Sound.LastWriteTime)),
            _ => null
        };
    }

    /// <summary>
    /// Titles not listed here, such as the numeric metadata columns, default to 120.
    /// </summary>
    private static int GetDefaultColumnWidth(string title)
    {
        return title switch
        {
            "封面" => 56,
            "文件名" => 240,
            "波形" => WaveformPreviewDefaultColumnWidth,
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
    /// The ids are not in list order; list order decides the default SortOrder, so the cover column
    /// comes first.
    /// </summary>
    private static IEnumerable<TermItem> GetDefaultTermItems()
    {
        return new[]
        {
            new TermItem(17, "封面", 56),
            new TermItem(1, "文件名", 240),
            new TermItem(2, "类型", 120),
            new TermItem(5, "波形", WaveformPreviewDefaultColumnWidth),
            new TermItem(4, "时长", 120),
            new TermItem(3, "大小", 120),
            new TermItem(6, "采样速率", 120),
            new TermItem(7, "位深", 120),
            new TermItem(8, "声道", 120),
            new TermItem(9, "专辑", 140),
            new TermItem(10, "作者", 140),
            new TermItem(11, "创建时间", 140),
            new TermItem(12, "修改时间", 140),
            new TermItem(13, "标题", 160),
            new TermItem(14, "副标题", 160),
            new TermItem(15, "描述", 200),
            new TermItem(16, "所属音效库", 160)
        };
    }

    /// <summary>
    /// Covers are off while the term manager is open, even if the live columns include a cover
    /// column.
    /// </summary>
    private bool IsCoverColumnEnabled()
    {
        if (IsAudioTermManagerOpen)
        {
            return false;
        }

        return _termColumns.Any(column => column.IsCover);
    }

    /// <summary>
    /// Keeps a copy of the visible sounds. In history mode, covers are requested from the history
    /// scroll position instead.
    /// </summary>
    private void TrackVisibleCoverPreviewSounds(IReadOnlyCollection<SoundManager.Model.Sound> sounds)
    {
        _latestCoverListSounds = sounds.ToArray();
        if (IsHistoryMode)
        {
            return;
        }

        RequestCoverPreviewBatch(_latestCoverListSounds);
    }

    /// <summary>
    /// Picks the history rows near the viewport and requests their covers. Example: scrollTop 840
    /// and height 420 give first index 840/42=20 minus 4 = 16, and 420/42=10 plus 8 = 18 rows. With
    /// 25 entries, min(18, 9) gives 9 rows.
    /// </summary>
    private void RequestHistoryCoverPreview(double scrollTop, double clientHeight)
    {
        // The scroll values are stored even outside history mode, so they are ready when history
        // mode is entered.
        _historyCoverScrollTop = double.IsFinite(scrollTop) ? Math.Max(0, scrollTop) : 0;
        _historyCoverClientHeight = double.IsFinite(clientHeight) ? Math.Max(0, clientHeight) : 0;

        if (!IsHistoryMode || HistorySounds.Count == 0)
        {
            return;
        }

        var firstVisibleIndex = Math.Max(0, (int)Math.Floor(_historyCoverScrollTop / SoundRowItemSize) - CoverHistoryViewportBufferRows);
        var visibleRowCount = _historyCoverClientHeight > 0
            ? (int)Math.Ceiling(_historyCoverClientHeight / SoundRowItemSize) + CoverHistoryViewportBufferRows * 2
            : CoverInitialHistoryRows;
        // Becomes zero or negative when the first index is past the end of the list, and the
        // method then does nothing.
        var rowCount = Math.Min(visibleRowCount, HistorySounds.Count - firstVisibleIndex);
        if (rowCount <= 0)
        {
            return;
        }

        var visibleSounds = HistorySounds
            .Skip(firstVisibleIndex)
            .Take(rowCount)
            .Select(entry => entry.Sound)
            .Where(sound => sound is not null)
            .ToArray();

        RequestCoverPreviewBatch(visibleSounds!);
    }

    /// <summary>
    /// Collects distinct album art ids above zero from the given sounds. Each id goes to
    /// TouchCoverCache before the scroll check, so this happens even when loading is then paused.
    /// </summary>
    private void RequestCoverPreviewBatch(IReadOnlyCollection<SoundManager.Model.Sound> sounds)
    {
        if (!IsCoverColumnEnabled())
        {
            PauseCoverPreviewLoading();
            return;
        }

        var albumArtIds = sounds
            .Where(sound => sound?.AlbumArtId is > 0)
            .Select(sound => sound.AlbumArtId.Value)
            .Distinct()
            .ToArray();

        foreach (var albumArtId in albumArtIds)
        {
            TouchCoverCache(albumArtId);
        }

        // While the list is scrolling in light render mode, no load is scheduled and pending
        // loading is paused.
        if (_isListScrollLightRender)
        {
            PauseCoverPreviewLoading();
            return;
        }

        ScheduleCoverPreviewLoad(albumArtIds);
    }

    /// <summary>
    /// Only ids with no cache entry at all are loaded. Ids stored with a null URI after a failed
    /// lookup count as present and are not asked for again here.
    /// </summary>
    private void ScheduleCoverPreviewLoad(IReadOnlyCollection<int> albumArtIds)
    {
        var loadingIds = albumArtIds.Where(id => !_coverUriByAlbumArtId.ContainsKey(id)).ToArray();
        if (loadingIds.Length == 0)
        {
            return;
        }

        // A new batch cancels the previous one, and the version increment makes any result from it
        // stale.
        _coverLoadCts?.Cancel();
        _coverLoadCts?.Dispose();
        _coverLoadCts = new CancellationTokenSource();
        var version = ++_coverLoadVersion;
        _ = LoadCoverPreviewBatchAsync(loadingIds, version, _coverLoadCts.Token);
    }

    /// <summary>
    /// Loads thumbnails in the background: it waits CoverLoadSettleDelay, so quickly replaced
    /// batches are cancelled before doing work, then takes _coverLoadGate before calling
    /// AlbumArtService.
    /// </summary>
    private async Task LoadCoverPreviewBatchAsync(
        IReadOnlyCollection<int> albumArtIds,
        long version,
        CancellationToken cancellationToken)
    {
        var gateEntered = false;
        try
        {
            await Task.Delay(CoverLoadSettleDelay, cancellationToken).ConfigureAwait(false);
            await _coverLoadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            gateEntered = true;

            var thumbnails = await AlbumArtService.GetThumbnailsAsync(albumArtIds, cancellationToken)
                .ConfigureAwait(false);

            // Thumbnail bytes become JPEG data URIs that the img src can use directly.
            var thumbnailUris = thumbnails.ToDictionary(
                item => item.Key,
                item => "data:image/jpeg;base64," + Convert.ToBase64String(item.Value));

            // Because of ConfigureAwait(false), this code may not be on the render thread, so
            // cache writes and StateHasChanged go through InvokeAsync.
            await InvokeAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested || version != _coverLoadVersion)
                {
                    return;
                }

                foreach (var albumArtId in albumArtIds)
                {
                    // Requested ids with no thumbnail are stored as null, marking them as tried.
                    _coverUriByAlbumArtId[albumArtId] = thumbnailUris.TryGetValue(albumArtId, out var uri)
                        ? uri
                        : null;
                    TouchCoverCache(albumArtId);
                }

                TrimCoverCache();
                StateHasChanged();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Releases the gate only if it was taken, since cancellation during the delay or the
            // wait never enters it.
            if (gateEntered)
            {
                _coverLoadGate.Release();
            }
        }
    }

    /// <summary>
    /// Renders nothing when the sound has no album art id, the id has no cache entry or its URI is
    /// blank. Otherwise it renders an img whose error event goes to HandleCoverPreviewLoadError
    /// with that id.
    /// </summary>
    private RenderFragment RenderCoverPreview(SoundManager.Model.Sound sound)
    {
        return builder =>
        {
            if (sound?.AlbumArtId is not { } albumArtId ||
                !_coverUriByAlbumArtId.TryGetValue(albumArtId, out var imageUri) ||
                string.IsNullOrWhiteSpace(imageUri))
            {
                return;
            }

            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "class", "sound-cover-image");
            builder.AddAttribute(2, "src", imageUri);
            builder.AddAttribute(3, "alt", string.Empty);
            builder.AddAttribute(4, "draggable", "false");
            builder.AddAttribute(5, "decoding", "async");
            builder.AddAttribute(6, "onerror", EventCallback.Factory.Create(this, () =>
            {
                HandleCoverPreviewLoadError(albumArtId);
            }));
            builder.CloseElement();
        };
    }
}
