/*
 * Manages two caches for the sound list view: a bounded least-recently-used cache of cover URIs
 * with its load lifecycle, and an index-keyed page cache behind the virtualized list's item
 * provider. The provider turns window-relative requests into absolute indices by adding
 * _virtualWindowStart. It serves rows from the page cache when it can. Otherwise it waits for
 * scrolling to settle, checks the cache again, fetches a folder or search page, and drops the
 * result if the view key or window moved meanwhile. Loaded pages go through ApplyLoadedPage, which
 * keeps _knownTotalSoundCount, and then each served range updates waveform and cover tracking and
 * schedules a directional background prefetch. Prefetch uses the same view-key check and
 * page-apply path, with its own cancellation source so only the newest prefetch survives.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Logging;
using SoundManager.DB;
using SoundManager.Model;
using Protocol;
using H.NotifyIcon;
using CommunityToolkit.Maui.Core;

namespace SoundManager.Components.Pages.MainComponents
{
    public partial class MainList : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Stores null instead of removing the entry, so the id stays a key in the URI dictionary
        /// (and TouchCoverCache still accepts it) while holding no URI.
        /// </summary>
        private void HandleCoverPreviewLoadError(int albumArtId)
        {
            _coverUriByAlbumArtId[albumArtId] = null;
        }

        /// <summary>
        /// Moves an id to the most-recently-used end of the order list; ids that are not keys in
        /// the URI dictionary are ignored, so the order list tracks only cached covers.
        /// </summary>
        private void TouchCoverCache(int albumArtId)
        {
            if (!_coverUriByAlbumArtId.ContainsKey(albumArtId))
            {
                return;
            }

            // The old node is removed first so each id appears once in the order list; otherwise
            // duplicates would inflate the count and TrimCoverCache would evict too early.
            if (_coverCacheNodes.Remove(albumArtId, out var existingNode))
            {
                _coverCacheOrder.Remove(existingNode);
            }

            // The node is kept in _coverCacheNodes so the next touch can unlink it directly
            // without searching the list.
            _coverCacheNodes[albumArtId] = _coverCacheOrder.AddLast(albumArtId);
        }

        /// <summary>
        /// Evicts from the front of the order list, which holds the least recently touched ids,
        /// until at most 512 remain. Each eviction removes the id from all three structures so they
        /// stay in step; for example, with 514 entries the two oldest ids lose their URIs.
        /// </summary>
        private void TrimCoverCache()
        {
            while (_coverCacheOrder.Count > 512)
            {
                var node = _coverCacheOrder.First;
                // Defensive guard: with a count above 512, First is not null, so this break only
                // matters if the structures are out of step.
                if (node == null)
                {
                    break;
                }

                _coverCacheOrder.RemoveFirst();
                _coverCacheNodes.Remove(node.Value);
                _coverUriByAlbumArtId.Remove(node.Value);
            }
        }

        /// <summary>
        /// Bumps _coverLoadVersion, then cancels and disposes the current token source and clears
        /// the field, so a repeated call only bumps the version again. Cached URIs are kept, unlike
        /// DisposeCoverPreviewLoading.
        /// </summary>
        private void PauseCoverPreviewLoading()
        {
            _coverLoadVersion++;
            _coverLoadCts?.Cancel();
            _coverLoadCts?.Dispose();
            _coverLoadCts = null;
        }

        /// <summary>
        /// Does nothing while the cover column is disabled. History mode re-requests from the last
        /// recorded scroll top and client height; list mode re-requests the last batch of visible
        /// sounds.
        /// </summary>
        private void ResumeCoverPreviewLoading()
        {
            if (!IsCoverColumnEnabled())
            {
                return;
            }

            if (IsHistoryMode)
            {
                RequestHistoryCoverPreview(_historyCoverScrollTop, _historyCoverClientHeight);
            }
            else
            {
                RequestCoverPreviewBatch(_latestCoverListSounds);
            }
        }

        /// <summary>
        /// Also forgets the remembered visible sounds, so a later resume in list mode requests an
        /// empty batch until the provider tracks new rows.
        /// </summary>
        private void InvalidateCoverPreviewScope()
        {
            PauseCoverPreviewLoading();
            _latestCoverListSounds = [];
        }

        /// <summary>
        /// Compares the current parameters with snapshots from the previous call. On the first call
        /// the mode and term-manager flags count as unchanged because their initialized flags are
        /// false, but the history scope counts as changed. The history scope is judged by count
        /// plus first and last EntryId only; for example, 10 entries becoming 11 is a change, but
        /// replacing a middle entry with the same ends is not.
        /// </summary>
        private void HandleCoverParametersChanged()
        {
            var modeChanged = _coverModeInitialized && _coverWasHistoryMode != IsHistoryMode;
            var termManagerChanged = _coverTermManagerStateInitialized && _coverWasTermManagerOpen != IsAudioTermManagerOpen;
            var historyCount = HistorySounds.Count;
            // An empty history records 0 for both ends, so an empty history compares equal to any
            // other empty history.
            var firstEntryId = historyCount > 0 ? HistorySounds[0].EntryId : 0;
            var lastEntryId = historyCount > 0 ? HistorySounds[^1].EntryId : 0;
            var historyScopeChanged = !_coverHistoryScopeInitialized
                                      || historyCount != _coverHistoryCount
                                      || firstEntryId != _coverHistoryFirstEntryId
                                      || lastEntryId != _coverHistoryLastEntryId;

            // Snapshots are stored before the early return below, so the next call always compares
            // against this call's state.
            _coverModeInitialized = true;
            _coverWasHistoryMode = IsHistoryMode;
            _coverTermManagerStateInitialized = true;
            _coverWasTermManagerOpen = IsAudioTermManagerOpen;
            _coverHistoryScopeInitialized = true;
            _coverHistoryCount = historyCount;
            _coverHistoryFirstEntryId = firstEntryId;
            _coverHistoryLastEntryId = lastEntryId;

            // Switching between history and list mode, or opening or closing the term manager,
            // cancels any cover loading in flight before anything new is requested.
            if (modeChanged || termManagerChanged)
            {
                PauseCoverPreviewLoading();
            }

            // While the term manager is open, nothing is requested. When it closes,
            // termManagerChanged is true on the next call, so loading restarts.
            if (IsAudioTermManagerOpen)
            {
                return;
            }

            // History mode also reloads when the history scope changes; list mode reloads only on
            // a mode or term-manager toggle, using the last visible batch.
            if (IsHistoryMode && (modeChanged || termManagerChanged || historyScopeChanged))
            {
                RequestHistoryCoverPreview(_historyCoverScrollTop, _historyCoverClientHeight);
            }
            else if (modeChanged || termManagerChanged)
            {
                RequestCoverPreviewBatch(_latestCoverListSounds);
            }
        }

        /// <summary>
        /// When the column is disabled, loading is only paused and cached URIs remain; when it is
        /// enabled, the current mode's visible range is requested again.
        /// </summary>
        private void OnCoverColumnConfigurationChanged()
        {
            if (!IsCoverColumnEnabled())
            {
                PauseCoverPreviewLoading();
                return;
            }

            ResumeCoverPreviewLoading();
        }

        /// <summary>
        /// Pauses loading and then empties all three cover cache structures together, so none keeps
        /// ids the others have lost.
        /// </summary>
        private void DisposeCoverPreviewLoading()
        {
            PauseCoverPreviewLoading();
            _coverUriByAlbumArtId.Clear();
            _coverCacheNodes.Clear();
            _coverCacheOrder.Clear();
        }

        /// <summary>
        /// Item provider for the virtualized list. request.StartIndex is relative to the virtual
        /// window, so the window start is added to reach cache indices; for example, window start
        /// 1000 and request start 20 read absolute index 1020. Search and folder views follow the
        /// same sequence: cache hit, wait for scroll idle, second cache check, fetch, staleness
        /// check, apply, read back, then tracking and prefetch.
        /// </summary>
        private async ValueTask<ItemsProviderResult<SoundListRow>> LoadSoundsAsync(ItemsProviderRequest request)
        {
            await EnsureTermConfigAsync();

            // The view key and window start are captured before any await, so IsCurrentListRequest
            // can later detect a view or window change during the wait or fetch.
            var requestViewKey = BuildCurrentViewKey();
            var requestVirtualWindowStart = _virtualWindowStart;
            var localStartIndex = Math.Max(0, request.StartIndex);
            var count = request.Count;
            var absoluteStartIndex = _virtualWindowStart + localStartIndex;

             // Search view. A non-global search needs a selected folder; a global search passes a
             // null folder id to query every folder.
             if (HasSearchTags())
            {
                var isGlobal = _searchFilter?.IsGlobal ?? false;
                if (!isGlobal && !_hasSelection)
                {
                    return new ItemsProviderResult<SoundListRow>([], 0);
                }

                var folderId = isGlobal ? (int?)null : _currentFolderId;
                var includeKeywords = _searchFilter.Tags.Where(t => !t.IsExclude).Select(t => t.Text).ToList();
                var excludeKeywords = _searchFilter.Tags.Where(t => t.IsExclude).Select(t => t.Text).ToList();
                // The clean-cache flag is taken once and cleared at once, so only the first search
                // after a filter change passes true, even if this request is then served from
                // cache.
                var cleanCache = _searchFilterChanged;
                _searchFilterChanged = false;

                // A full cache hit returns at once, without waiting for scrolling to stop.
                if (TryGetCachedSoundRange(absoluteStartIndex, count, out var cachedSounds))
                {
                    var cachedKnownTotalCount = GetKnownTotalCount(absoluteStartIndex, cachedSounds.Count);
                    var cachedItemCount = GetVirtualWindowItemCount(cachedKnownTotalCount);
                    TrackLoadedSounds(cachedSounds);
                    EnqueueVisibleWaveformPreviewPriority(cachedSounds);
                    TrackVisibleCoverPreviewSounds(cachedSounds);
                    QueueVirtualWindowShiftIfNeeded(localStartIndex, count, cachedKnownTotalCount);
                    ScheduleSoundRangePrefetch(absoluteStartIndex, count, cachedKnownTotalCount);
                    return new ItemsProviderResult<SoundListRow>(BuildSoundRows(cachedSounds, absoluteStartIndex), cachedItemCount);
                }

                // Returns an empty result with total 0 when a newer request took over the idle
                // wait, or when the view or window changed meanwhile.
                if (!await WaitForListScrollIdleAsync(request.CancellationToken)
                    || !IsCurrentListRequest(requestViewKey, requestVirtualWindowStart, request.CancellationToken))
                {
                    return new ItemsProviderResult<SoundListRow>([], 0);
                }

                // Checks the cache again because a prefetch or another provider call may have
                // filled the range during the wait.
                if (TryGetCachedSoundRange(absoluteStartIndex, count, out cachedSounds))
                {
                    var cachedKnownTotalCount = GetKnownTotalCount(absoluteStartIndex, cachedSounds.Count);
                    var cachedItemCount = GetVirtualWindowItemCount(cachedKnownTotalCount);
                    TrackLoadedSounds(cachedSounds);
                    EnqueueVisibleWaveformPreviewPriority(cachedSounds);
                    TrackVisibleCoverPreviewSounds(cachedSounds);
                    QueueVirtualWindowShiftIfNeeded(localStartIndex, count, cachedKnownTotalCount);
                    ScheduleSoundRangePrefetch(absoluteStartIndex, count, cachedKnownTotalCount);
                    return new ItemsProviderResult<SoundListRow>(BuildSoundRows(cachedSounds, absoluteStartIndex), cachedItemCount);
                }

                // The fetch starts at the first uncached index. If a cached row exists before it,
                // that row serves as a cursor anchor, and Math.Max keeps the start from falling
                // before the gap. For example, a request for 100..149 with rows cached through 119
                // starts fetching at 120.
                var missingStartIndex = FindFirstMissingIndex(absoluteStartIndex, count) ?? absoluteStartIndex;
                var searchAnchor = FindCursorAnchorBefore(missingStartIndex);
                var fetchStartIndex = searchAnchor == null
                    ? missingStartIndex
                    : Math.Max(missingStartIndex, searchAnchor.Index + 1);
                // The count covers the rest of the request, is raised to the foreground minimum,
                // and is clamped to the known total.
                var fetchCount = GetForegroundFetchCount(fetchStartIndex, absoluteStartIndex, count);

                var searchResult = await LoadSearchPageAsync(
                    includeKeywords,
                    excludeKeywords,
                    folderId,
                    cleanCache,
                    fetchStartIndex,
                    fetchCount,
                    searchAnchor,
                    request.CancellationToken);

                // A stale result is dropped before ApplyLoadedPage, so it never enters the page
                // cache or changes the known total.
                if (!IsCurrentListRequest(requestViewKey, requestVirtualWindowStart, request.CancellationToken))
                {
                    return new ItemsProviderResult<SoundListRow>([], 0);
                }

                // After applying, only the contiguous cached prefix of the request is read back,
                // which can be shorter than count when the page ended early.
                ApplyLoadedPage(fetchStartIndex, searchResult.Items, searchResult.TotalCount);
                var sounds = ReadAvailableCachedSoundRange(absoluteStartIndex, count);
                // Unlike the cached paths and the folder path, search uses _knownTotalSoundCount
                // directly without GetKnownTotalCount's estimate, so a total of 0 gives an empty
                // window.
                var searchTotalCount = _knownTotalSoundCount;
                var showEmptySearchResult = searchTotalCount == 0;

                // The empty-result flag changes only on a real transition, and re-rendering is
                // posted through InvokeAsync rather than done inside the provider.
                if (_showEmptySearchResult != showEmptySearchResult)
                {
                    _showEmptySearchResult = showEmptySearchResult;
                    _ = InvokeAsync(StateHasChanged);
                }
                var searchItemCount = GetVirtualWindowItemCount(searchTotalCount);

                TrackLoadedSounds(sounds);
                EnqueueVisibleWaveformPreviewPriority(sounds);
                TrackVisibleCoverPreviewSounds(sounds);
                QueueVirtualWindowShiftIfNeeded(localStartIndex, count, searchTotalCount);
                ScheduleSoundRangePrefetch(absoluteStartIndex, count, searchTotalCount);
                return new ItemsProviderResult<SoundListRow>(BuildSoundRows(sounds, absoluteStartIndex), searchItemCount);
            }

            // Folder view: without a selected folder there is nothing to list.
            if (!_hasSelection)
            {
                return new ItemsProviderResult<SoundListRow>([], 0);
            }
            // The search clean-cache flag is cleared here too, so a filter change left pending
            // while the folder view loads is not carried into a later search.
            _searchFilterChanged = false;
            if (TryGetCachedSoundRange(absoluteStartIndex, count, out var cachedFolderSounds))
            {
                var cachedKnownTotalCount = GetKnownTotalCount(absoluteStartIndex, cachedFolderSounds.Count);
                var cachedItemCount = GetVirtualWindowItemCount(cachedKnownTotalCount);
                TrackLoadedSounds(cachedFolderSounds);
                EnqueueVisibleWaveformPreviewPriority(cachedFolderSounds);
                TrackVisibleCoverPreviewSounds(cachedFolderSounds);
                QueueVirtualWindowShiftIfNeeded(localStartIndex, count, cachedKnownTotalCount);
                ScheduleSoundRangePrefetch(absoluteStartIndex, count, cachedKnownTotalCount);
                return new ItemsProviderResult<SoundListRow>(BuildSoundRows(cachedFolderSounds, absoluteStartIndex), cachedItemCount);
            }

            // Same idle wait and staleness check as the search branch; an abandoned request
            // returns total 0.
            if (!await WaitForListScrollIdleAsync(request.CancellationToken)
                || !IsCurrentListRequest(requestViewKey, requestVirtualWindowStart, request.CancellationToken))
            {
                return new ItemsProviderResult<SoundListRow>([], 0);
            }

            // Second cache check after the wait, mirroring the search branch.
            if (TryGetCachedSoundRange(absoluteStartIndex, count, out cachedFolderSounds))
            {
                var cachedKnownTotalCount = GetKnownTotalCount(absoluteStartIndex, cachedFolderSounds.Count);
                var cachedItemCount = GetVirtualWindowItemCount(cachedKnownTotalCount);
                TrackLoadedSounds(cachedFolderSounds);
                EnqueueVisibleWaveformPreviewPriority(cachedFolderSounds);
                TrackVisibleCoverPreviewSounds(cachedFolderSounds);
                QueueVirtualWindowShiftIfNeeded(localStartIndex, count, cachedKnownTotalCount);
                ScheduleSoundRangePrefetch(absoluteStartIndex, count, cachedKnownTotalCount);
                return new ItemsProviderResult<SoundListRow>(BuildSoundRows(cachedFolderSounds, absoluteStartIndex), cachedItemCount);
            }

            // Same anchor rule as the search branch: fetch from the first gap, continuing after
            // the nearest cached row before it.
            var missingFolderStartIndex = FindFirstMissingIndex(absoluteStartIndex, count) ?? absoluteStartIndex;
            var folderAnchor = FindCursorAnchorBefore(missingFolderStartIndex);
            var folderFetchStartIndex = folderAnchor == null
                ? missingFolderStartIndex
                : Math.Max(missingFolderStartIndex, folderAnchor.Index + 1);
            var folderFetchCount = GetForegroundFetchCount(folderFetchStartIndex, absoluteStartIndex, count);

            var folderResult = await LoadFolderPageAsync(folderFetchStartIndex, folderFetchCount, folderAnchor, request.CancellationToken);
            // A stale folder page is discarded without touching the cache.
            if (!IsCurrentListRequest(requestViewKey, requestVirtualWindowStart, request.CancellationToken))
            {
                return new ItemsProviderResult<SoundListRow>([], 0);
            }

            ApplyLoadedPage(folderFetchStartIndex, folderResult.Items, folderResult.TotalCount);
            var folderSounds = ReadAvailableCachedSoundRange(absoluteStartIndex, count);
            // The folder path uses GetKnownTotalCount, so an unknown total still yields a nonzero
            // estimate that covers the rows just read.
            var folderKnownTotalCount = GetKnownTotalCount(absoluteStartIndex, folderSounds.Count);
            var itemCount = GetVirtualWindowItemCount(folderKnownTotalCount);

            TrackLoadedSounds(folderSounds);
            EnqueueVisibleWaveformPreviewPriority(folderSounds);
            TrackVisibleCoverPreviewSounds(folderSounds);
            QueueVirtualWindowShiftIfNeeded(localStartIndex, count, folderKnownTotalCount);
            ScheduleSoundRangePrefetch(absoluteStartIndex, count, folderKnownTotalCount);
            return new ItemsProviderResult<SoundListRow>(BuildSoundRows(folderSounds, absoluteStartIndex), itemCount);
        }

        /// <summary>
        /// A request is current only if it is not cancelled, the virtual window has not shifted,
        /// and the view key matches by ordinal comparison.
        /// </summary>
        private bool IsCurrentListRequest(string requestViewKey, int requestVirtualWindowStart, CancellationToken cancellationToken)
        {
            return !cancellationToken.IsCancellationRequested
                   && requestVirtualWindowStart == _virtualWindowStart
                   && string.Equals(requestViewKey, BuildCurrentViewKey(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Waits only on Windows while a scroll event is active and an idle completion exists. Each
        /// waiter takes a new sequence number, and only the latest one proceeds: if three requests
        /// wait, the first two get false after idle. WaitAsync throws when the token is cancelled.
        /// </summary>
        private async Task<bool> WaitForListScrollIdleAsync(CancellationToken cancellationToken)
        {
            var idleTask = _isListScrollEventActive && OperatingSystem.IsWindows()
                ? _listScrollIdleCompletion?.Task
                : null;
            if (idleTask == null)
            {
                return true;
            }

            var requestSequence = ++_listScrollDeferredRequestSequence;
            await idleTask.WaitAsync(cancellationToken);
            return requestSequence == _listScrollDeferredRequestSequence;
        }

        /// <summary>
        /// Each row keeps its absolute index, so rows built from window-relative requests still
        /// carry positions in the full list.
        /// </summary>
        private static IReadOnlyList<SoundListRow> BuildSoundRows(IReadOnlyList<Sound> sounds, int startIndex)
        {
            var rows = new List<SoundListRow>(sounds.Count);
            for (var i = 0; i < sounds.Count; i++)
            {
                rows.Add(new SoundListRow
                {
                    Sound = sounds[i],
                    Index = startIndex + i
                });
            }
            return rows;
        }


        /// <summary>
        /// Loads a range directly with no cursor anchor and never writes it into the page cache.
        /// Search passes false for the clean-cache argument.
        /// </summary>
        private async Task<IReadOnlyList<Sound>> LoadSoundRangeAsync(int startIndex, int count, CancellationToken cancellationToken = default)
        {
            if (count <= 0) return [];

            if (HasSearchTags())
            {
                var isGlobal = _searchFilter?.IsGlobal ?? false;
                if (!isGlobal && !_hasSelection)
                {
                    return [];
                }

                var folderId = isGlobal ? (int?)null : _currentFolderId;
                
                var includeKeywords = _searchFilter.Tags.Where(t => !t.IsExclude).Select(t => t.Text).ToList();
                var excludeKeywords = _searchFilter.Tags.Where(t => t.IsExclude).Select(t => t.Text).ToList();

                // The known total, or null when unknown, is passed along with the sort settings so
                // the query matches the list's current order.
                var result = await SoundSearchSystem.SearchSoundsRangeAsync(
                    includeKeywords,
                    excludeKeywords,
                    folderId,
                    false,
                    startIndex,
                    count,
                    _sortOrderBy,
                    _sortAscending,
                    GetKnownTotalCountForQuery(),
                    cancellationToken);
                return result.Items;
            }

            if (!_hasSelection) return [];

            var folderResult = await SoundSearchSystem.GetFolderSoundsRangeAsync(
                _currentFolderId,
                startIndex,
                count,
                _sortOrderBy,
                _sortAscending,
                GetKnownTotalCountForQuery(),
                cancellationToken);
            return folderResult.Items;
        }

        /// <summary>
        /// Finds a sound's position in the current sort order. It returns null when a non-global
        /// search has no folder, or when the folder view has no selection or a folder id of 0 or
        /// less.
        /// </summary>
        private async Task<int?> GetCurrentSoundIndexAsync(int soundId)
        {
            if (HasSearchTags())
            {
                var isGlobal = _searchFilter?.IsGlobal ?? false;
                if (!isGlobal && !_hasSelection)
                {
                    return null;
                }

                var folderId = isGlobal ? (int?)null : _currentFolderId;
                
                var includeKeywords = _searchFilter.Tags.Where(t => !t.IsExclude).Select(t => t.Text).ToList();
                var excludeKeywords = _searchFilter.Tags.Where(t => t.IsExclude).Select(t => t.Text).ToList();

                return await SoundSearchSystem.SearchSoundIndexAsync(
                    includeKeywords,
                    excludeKeywords,
                    folderId,
                    false,
                    soundId,
                    _sortOrderBy,
                    _sortAscending);
            }

            if (!_hasSelection || _currentFolderId <= 0) return null;

            return await SoundSearchSystem.GetFolderSoundIndexAsync(
                _currentFolderId,
                soundId,
                _sortOrderBy,
                _sortAscending);
        }

        /// <summary>
        /// True only when a filter exists and it has at least one tag; an empty tag list counts as
        /// no search.
        /// </summary>
        private bool HasSearchTags()
        {
            return _searchFilter?.Tags != null && _searchFilter.Tags.Count > 0;
        }

        /// <summary>
        /// The list shows in history mode, with a folder selected, or for a global search with
        /// tags; a folder-scoped search without a selection shows nothing.
        /// </summary>
        private bool CanShowList()
        {
            var hasSearch = (_searchFilter?.IsGlobal ?? false) && HasSearchTags();
            return IsHistoryMode || _hasSelection || hasSearch;
        }

        /// <summary>
        /// A known total of 0 counts as unknown. The estimate is then the end of the returned rows,
        /// but at least one past the window start; for example, start 200 with 50 rows gives 250.
        /// </summary>
        private int GetKnownTotalCount(int absoluteStartIndex, int returnedCount)
        {
            if (_knownTotalSoundCount > 0)
            {
                return _knownTotalSoundCount;
            }

            return Math.Max(absoluteStartIndex + returnedCount, _virtualWindowStart + 1);
        }

        /// <summary>
        /// Clamps the item count to the part of the total at or after the window start, capped at
        /// VirtualWindowSize. A window that starts at or past the end yields 0.
        /// </summary>
        private int GetVirtualWindowItemCount(int totalCount)
        {
            if (totalCount <= 0)
            {
                return 0;
            }

            if (_virtualWindowStart >= totalCount)
            {
                return 0;
            }

            return Math.Min(VirtualWindowSize, totalCount - _virtualWindowStart);
        }

        /// <summary>
        /// All or nothing: any missing index returns false with an empty list, and only a full hit
        /// refreshes the range's recency. A count of 0 or less counts as a hit with no rows.
        /// </summary>
        private bool TryGetCachedSoundRange(
            int absoluteStartIndex,
            int count,
            out IReadOnlyList<Sound> sounds)
        {
            sounds = [];
            if (count <= 0)
            {
                return true;
            }

            var rows = new List<Sound>(count);
            for (var i = 0; i < count; i++)
            {
                var absoluteIndex = absoluteStartIndex + i;
                if (!_listPageCacheByIndex.TryGetValue(absoluteIndex, out var row))
                {
                    return false;
                }

                rows.Add(row.Sound);
            }

            TouchCachedSoundRange(absoluteStartIndex, count);
            sounds = rows;
            return true;
        }

        /// <summary>
        /// Returns the contiguous prefix of cached rows and stops at the first gap, refreshing
        /// recency only for the rows returned.
        /// </summary>
        private IReadOnlyList<Sound> ReadAvailableCachedSoundRange(int absoluteStartIndex, int count)
        {
            if (count <= 0)
            {
                return [];
            }

            var rows = new List<Sound>(count);
            for (var i = 0; i < count; i++)
            {
                var absoluteIndex = absoluteStartIndex + i;
                if (!_listPageCacheByIndex.TryGetValue(absoluteIndex, out var row))
                {
                    break;
                }

                rows.Add(row.Sound);
            }

            TouchCachedSoundRange(absoluteStartIndex, rows.Count);
            return rows;
        }

        /// <summary>
        /// While the debug offset is active, the first total seen is kept as the base and the
        /// offset is added in long to avoid overflow, capped at int.MaxValue.
        /// </summary>
        private void ApplyLoadedPage(int absoluteStartIndex, IReadOnlyList<Sound> sounds, int totalCount)
        {
            if (DebugTotalCountOffset > 0 && !_debugTotalCountOffsetConsumed)
            {
                _debugBaseTotalCount ??= totalCount;
                var expandedTotal = (long)_debugBaseTotalCount.Value + DebugTotalCountOffset;
                totalCount = (int)Math.Min(int.MaxValue, expandedTotal);
            }

            // Once an unexpected empty page has set a ceiling, every later total is capped by it.
            if (_unexpectedEmptyRangeTotalCeiling is { } unexpectedEmptyRangeTotalCeiling)
            {
                totalCount = Math.Min(totalCount, unexpectedEmptyRangeTotalCeiling);
            }

            // An empty page at an index below the reported total means the total was too high. The
            // total is cut to that index, the ceiling can only fall, and recovery is queued. For
            // example, total 500 with an empty page at 480 gives 480.
            if (sounds.Count == 0 && absoluteStartIndex < totalCount)
            {
                // An empty range marks the debug offset as consumed, so later pages stop inflating
                // the total.
                _debugTotalCountOffsetConsumed = DebugTotalCountOffset > 0;
                totalCount = Math.Min(totalCount, Math.Max(0, absoluteStartIndex));
                _unexpectedEmptyRangeTotalCeiling = _unexpectedEmptyRangeTotalCeiling.HasValue
                    ? Math.Min(_unexpectedEmptyRangeTotalCeiling.Value, totalCount)
                    : totalCount;
                QueueUnexpectedEmptyRangeRecovery(totalCount);
            }

            // The total is stored before the rows are cached, so later calls see the corrected
            // value.
            _knownTotalSoundCount = totalCount;
            CacheSoundRange(absoluteStartIndex, sounds);
        }

        /// <summary>
        /// 0 is passed on as null, meaning the total is unknown.
        /// </summary>
        private int? GetKnownTotalCountForQuery()
        {
            return _knownTotalSoundCount > 0 ? _knownTotalSoundCount : null;
        }

        /// <summary>
        /// Returns the first absolute index in the range with no cached row, or null when the whole
        /// range is cached or count is 0 or less.
        /// </summary>
        private int? FindFirstMissingIndex(int absoluteStartIndex, int count)
        {
            if (count <= 0)
            {
                return null;
            }

            for (var i = 0; i < count; i++)
            {
                var absoluteIndex = absoluteStartIndex + i;
                if (!_listPageCacheByIndex.ContainsKey(absoluteIndex))
                {
                    return absoluteIndex;
                }
            }

            return null;
        }

        /// <summary>
        /// The count is the distance to the end of the request, raised to
        /// ListForegroundFetchMinRows and clamped to the rows left in a known total. For example,
        /// fetch start 120 with request 100..149 needs 30 rows before the minimum applies.
        /// </summary>
        private int GetForegroundFetchCount(int fetchStartIndex, int requestedStartIndex, int requestedCount)
        {
            var neededEnd = Math.Max(fetchStartIndex, requestedStartIndex + Math.Max(0, requestedCount));
            var count = Math.Max(Math.Max(0, neededEnd - fetchStartIndex), ListForegroundFetchMinRows);
            if (_knownTotalSoundCount > 0)
            {
                count = Math.Min(count, Math.Max(0, _knownTotalSoundCount - fetchStartIndex));
            }

            return count;
        }

        /// <summary>
        /// With no anchor, the range is loaded by position; with an anchor, the query continues
        /// from the anchor row's index and sound.
        /// </summary>
        private async Task<PaginatedList<Sound>> LoadFolderPageAsync(
            int startIndex,
            int count,
            SoundListCursorAnchor? anchor,
            CancellationToken cancellationToken)
        {
            return anchor == null
                ? await SoundSearchSystem.GetFolderSoundsRangeAsync(
                    _currentFolderId,
                    startIndex,
                    count,
                    _sortOrderBy,
                    _sortAscending,
                    GetKnownTotalCountForQuery(),
                    cancellationToken)
                : await SoundSearchSystem.GetFolderSoundsRangeFromAnchorAsync(
                    _currentFolderId,
                    startIndex,
                    count,
                    anchor.Index,
                    anchor.Sound,
                    _sortOrderBy,
                    _sortAscending,
                    GetKnownTotalCountForQuery(),
                    cancellationToken);
        }

        /// <summary>
        /// Same anchor choice as the folder loader, passing the search keywords, folder scope and
        /// clean-cache flag unchanged.
        /// </summary>
        private async Task<PaginatedList<Sound>> LoadSearchPageAsync(
            List<string> includeKeywords,
            List<string> excludeKeywords,
            int? folderId,
            bool cleanCache,
            int startIndex,
            int count,
            SoundListCursorAnchor? anchor,
            CancellationToken cancellationToken)
        {
            return anchor == null
                ? await SoundSearchSystem.SearchSoundsRangeAsync(
                    includeKeywords,
                    excludeKeywords,
                    folderId,
                    cleanCache,
                    startIndex,
                    count,
                    _sortOrderBy,
                    _sortAscending,
                    GetKnownTotalCountForQuery(),
                    cancellationToken)
                : await SoundSearchSystem.SearchSoundsRangeFromAnchorAsync(
                    includeKeywords,
                    excludeKeywords,
                    folderId,
                    cleanCache,
                    startIndex,
                    count,
                    anchor.Index,
                    anchor.Sound,
                    _sortOrderBy,
                    _sortAscending,
                    GetKnownTotalCountForQuery(),
                    cancellationToken);
        }

        /// <summary>
        /// No prefetch while a Windows scroll event is active, while the thumb is being dragged, or
        /// with an empty request or total. In those cases the last start is not updated either.
        /// </summary>
        private void ScheduleSoundRangePrefetch(int absoluteStartIndex, int requestedCount, int totalCount)
        {
            if ((_isListScrollEventActive && OperatingSystem.IsWindows())
                || _isVerticalThumbDragging
                || requestedCount <= 0
                || totalCount <= 0)
            {
                return;
            }

            // Direction comes from the previous provider start: equal or later means forward. For
            // example, start 200 with count 50 prefetches from 250 going forward, or from 200
            // minus ListBackgroundPrefetchRows (floored at 0) going backward.
            var direction = !_lastProviderAbsoluteStart.HasValue || absoluteStartIndex >= _lastProviderAbsoluteStart.Value
                ? 1
                : -1;
            _lastProviderAbsoluteStart = absoluteStartIndex;

            var prefetchStartIndex = direction >= 0
                ? absoluteStartIndex + requestedCount
                : absoluteStartIndex - ListBackgroundPrefetchRows;
            prefetchStartIndex = Math.Max(0, prefetchStartIndex);
            if (prefetchStartIndex >= totalCount)
            {
                return;
            }

            var prefetchCount = Math.Min(ListBackgroundPrefetchRows, totalCount - prefetchStartIndex);
            // Narrows the span to its first uncached run and skips the prefetch if everything is
            // already cached.
            if (!TryGetFirstMissingRange(prefetchStartIndex, prefetchCount, out prefetchStartIndex, out prefetchCount))
            {
                return;
            }
            // Cancels and replaces the previous prefetch, so only the newest one can apply its
            // page.
            _listPrefetchCts?.Cancel();
            _listPrefetchCts?.Dispose();
            _listPrefetchCts = new CancellationTokenSource();

            var token = _listPrefetchCts.Token;
            var viewKey = BuildCurrentViewKey();
            // The view key is captured now, so a filter, folder or sort change before the load
            // finishes discards the result.
            _ = InvokeAsync(() => PrefetchSoundRangeAsync(viewKey, prefetchStartIndex, prefetchCount, token));
        }

        private async Task PrefetchSoundRangeAsync(
            string viewKey,
            int startIndex,
            int count,
            CancellationToken cancellationToken)
        {
            // Cancellation and any other exception end the prefetch quietly; the provider still
            // fetches any range that stays missing.
            try
            {
                // Waits for the debounce delay first, then checks the view and the missing range
                // again, since scrolling or other loads may have changed both.
                await Task.Delay(SearchFilterRefreshDebounceMs, cancellationToken);
                if (cancellationToken.IsCancellationRequested
                    || !string.Equals(viewKey, BuildCurrentViewKey(), StringComparison.Ordinal)
                    || !TryGetFirstMissingRange(startIndex, count, out startIndex, out count))
                {
                    return;
                }

                // The anchor is looked up after narrowing, so it is the nearest cached row before
                // the actual fetch start.
                var anchor = FindCursorAnchorBefore(startIndex);
                PaginatedList<Sound> page;
                if (HasSearchTags())
                {
                    var isGlobal = _searchFilter?.IsGlobal ?? false;
                    if (!isGlobal && !_hasSelection)
                    {
                        return;
                    }

                    var folderId = isGlobal ? (int?)null : _currentFolderId;
                    // HasSearchTags has already confirmed that the filter and its tags exist,
                    // which the null-forgiving operator relies on.
                    var includeKeywords = _searchFilter!.Tags.Where(t => !t.IsExclude).Select(t => t.Text).ToList();
                    var excludeKeywords = _searchFilter.Tags.Where(t => t.IsExclude).Select(t => t.Text).ToList();
                    page = await LoadSearchPageAsync(
                        includeKeywords,
                        excludeKeywords,
                        folderId,
                        false,
                        startIndex,
                        count,
                        anchor,
                        cancellationToken);
                }
                else
                {
                    if (!_hasSelection)
                    {
                        return;
                    }

                    page = await LoadFolderPageAsync(startIndex, count, anchor, cancellationToken);
                }

                // Checked again after the await, because the view may have changed while the page
                // was loading.
                if (cancellationToken.IsCancellationRequested
                    || !string.Equals(viewKey, BuildCurrentViewKey(), StringComparison.Ordinal))
                {
                    return;
                }

                // Prefetched rows go into the page cache and are tracked as loaded, but they are
                // not queued for waveform or cover previews because they are not visible.
                ApplyLoadedPage(startIndex, page.Items, page.TotalCount);
                TrackLoadedSounds(page.Items);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }
    }
}
