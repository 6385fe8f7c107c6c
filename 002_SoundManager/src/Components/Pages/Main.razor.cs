/*
 * Lays out the main page by hand in BuildRenderTree and links its child components: the tab bar,
 * folder tree, player and sound list. Children report events through callbacks into this
 * component. It updates shared fields such as the folder, current sound, search filter, sort,
 * history mode and trigger play mode, then hands them back down as parameters on the next render,
 * or calls a child directly through the reference captured for it. Key presses resolve through
 * ShortcutManager into calls on those children. The window reaches this page through CurrentMain
 * to show the confirm, notice and progress toasts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using SoundManager.Components.Pages.MainComponents;
using SoundManager.Model;
using SoundManager.Systems;
using SoundManager.Systems.ShortcutSystem;

namespace SoundManager.Components.Pages
{
    /// <summary>
    /// The main window's page: the tab bar above, the folder tree on the left, the player above
    /// the sound list on the right (laid out with the stored split ratios), and the confirm and
    /// progress toasts. It carries the selection, search, sort and history state between them and
    /// turns keyboard shortcuts into their commands.
    /// </summary>
    [Route("/Main")]
    public class Main : ComponentBase, IAsyncDisposable
    {
        [Inject] private PlaybackHistoryService PlaybackHistoryService { get; set; } = null!;
        [Inject] private SettingsService SettingsService { get; set; } = null!;
        [Inject] private AppStateService AppStateService { get; set; } = null!;
        [Inject] private IFolderLauncher FolderLauncher { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Turns a KeyboardEventArgs into a ShortcutCommand; OnKeyDownAsync ignores keys it cannot
        /// resolve.
        /// </summary>
        private readonly ShortcutManager _shortcuts = new();
        /// <summary>
        /// Child references are filled by the capture calls in BuildRenderTree, so they are null
        /// until the first render; every use goes through ?. for that reason.
        /// </summary>
        private MainTabBar? _tabBar;
        private MainDirectory? _directory;
        private MainList? _list;
        private MainContent? _content;
        /// <summary>
        /// Handed to the JS module on first render so window keys are forwarded into this element's
        /// keydown handler.
        /// </summary>
        private ElementReference _pageRef;
        private ElementReference _directoryRef;
        private DotNetObjectReference<Main>? _dotNetRef;

        /// <summary>
        /// Zero until a folder is chosen; OnFolderSelectedAsync treats zero or less as no folder.
        /// </summary>
        private int _currentFolderId;
        private Sound? _sound;
        private SearchFilter _searchFilter = new();
        private string _sortOrderBy = "Name";
        private bool _sortAscending = true;
        private bool _isHistoryMode;
        private IReadOnlyList<PlaybackHistoryEntry> _history = [];
        /// <summary>
        /// The history row being played; set from list selections and the player's adjacent
        /// navigation, and passed to both so they mark the same row.
        /// </summary>
        private long _currentHistoryEntryId;
        private bool _isDirectoryCollapsed;
        private bool _isAudioTermManagerOpen;
        /// <summary>
        /// The starting value equals the double-click case in OnSoundSelectionRequestedAsync;
        /// OnInitialized replaces it with the stored setting.
        /// </summary>
        private string _triggerPlayMode = "鼠标双击播放";
        /// <summary>
        /// Each ratio is used only when strictly between 0 and 1; otherwise BuildRenderTree falls
        /// back to 0.2 for the left column and 0.4 for the top row.
        /// </summary>
        private (double Top, double Left) _splitRatios;

        private bool _toastVisible;
        private string _toastMessage = string.Empty;
        private string _toastSubMessage = string.Empty;
        private string _toastConfirmText = "确定";
        private string _toastCancelText = "取消";
        /// <summary>
        /// Only one toast's callbacks are held at a time; showing another toast overwrites them.
        /// </summary>
        private Func<Task>? _onToastConfirm;
        private Func<Task>? _onToastCancel;

        private bool _progressVisible;
        private ImportProgressInfo _progress = new();

        /// <summary>
        /// Registers this page with the main window, which uses CurrentMain to show the import and
        /// replace toasts. Settings and split ratios are read once here and not reread on later
        /// renders.
        /// </summary>
        protected override void OnInitialized()
        {
            if (WindowBase<MainWindow, MainPage>.Instance is { } mainWindow)
            {
                mainWindow.CurrentMain = this;
            }
            _triggerPlayMode = SettingsService.GetTriggerPlayMode();
            _splitRatios = AppStateService.GetSplitRatios();
            // Unsubscribed in DisposeAsync.
            LocalizationSystem.OnSetLanguage += OnLanguageSet;
        }

        /// <summary>The whole window redraws in the language just chosen.</summary>
        private void OnLanguageSet(LanguageType language) => _ = InvokeAsync(StateHasChanged);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Collapsing the tree forces the left column to 0. Otherwise a stored Left of 0.25
            // renders as "25.00%", and 0 or 1 or anything outside that range uses 0.2, which gives
            // "20.00%".
            double left = _isDirectoryCollapsed ? 0 : (_splitRatios.Left is > 0 and < 1 ? _splitRatios.Left : 0.2);
            double top = _splitRatios.Top is > 0 and < 1 ? _splitRatios.Top : 0.4;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "main-page");
            // tabindex makes the div focusable, so it can receive the keydown events handled by
            // OnKeyDownAsync.
            builder.AddAttribute(2, "tabindex", "0");
            builder.AddAttribute(3, "style", "display:flex;flex-direction:column;height:100vh;outline:none;background:#1d1d1d;color:#ddd;");
            builder.AddAttribute(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
            builder.AddElementReferenceCapture(85, value => _pageRef = value);

            builder.OpenComponent<MainTabBar>(5);
            builder.AddComponentParameter(6, nameof(MainTabBar.CurrentFolderId), _currentFolderId);
            builder.AddComponentParameter(7, nameof(MainTabBar.OnSearchChanged), EventCallback.Factory.Create<SearchFilter>(this, OnSearchChanged));
            // When the list has not been captured yet, the callback returns a completed task and
            // does nothing.
            builder.AddComponentParameter(8, nameof(MainTabBar.OnAudioTermSettingsChanged), EventCallback.Factory.Create(this, () => _list?.RefreshTermConfigAsync() ?? Task.CompletedTask));
            // A plain Action rather than an EventCallback, so live previews reach the list without
            // triggering a rerender of this page.
            builder.AddComponentParameter(9, nameof(MainTabBar.OnAudioTermPreviewChanged), (Action<IReadOnlyList<AudioTermItem>>)(items => _list?.PreviewTermConfig(items)));
            builder.AddComponentParameter(10, nameof(MainTabBar.OnAudioTermManagerOpening), EventCallback.Factory.Create(this, () => _isAudioTermManagerOpen = true));
            builder.AddComponentParameter(11, nameof(MainTabBar.OnAudioTermManagerClosed), EventCallback.Factory.Create(this, () => _isAudioTermManagerOpen = false));
            builder.AddComponentParameter(12, nameof(MainTabBar.OnTriggerPlayModeChanged), EventCallback.Factory.Create<string>(this, mode => _triggerPlayMode = mode));
            builder.AddComponentParameter(13, nameof(MainTabBar.OnUserSettingsChanged), EventCallback.Factory.Create(this, () => _list?.RefreshWaveformDensity()));
            builder.AddComponentParameter(14, nameof(MainTabBar.OnInteraction), EventCallback.Factory.Create(this, () => _directory?.CloseTransientUiAsync() ?? Task.CompletedTask));
            // The tab bar supplies the path; opening it is left to the injected IFolderLauncher.
            builder.AddComponentParameter(15, nameof(MainTabBar.OnOpenUserDataFolderRequested), EventCallback.Factory.Create<string>(this, path => FolderLauncher.OpenFolderAsync(path)));
            builder.AddComponentReferenceCapture(16, value => _tabBar = (MainTabBar)value);
            builder.CloseComponent();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "main-body");
            // The grid's first column takes the computed percentage and the right side takes the
            // rest.
            builder.AddAttribute(19, "style", $"flex:1;display:grid;grid-template-columns:{left * 100:F2}% 1fr;min-height:0;");

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "main-directory");
            builder.AddAttribute(22, "style", "min-width:0;min-height:0;overflow:hidden;");
            // The JS observeFileTree call watches this element and reports its box back through
            // OnFileTreeRectChanged.
            builder.AddElementReferenceCapture(84, value => _directoryRef = value);
            builder.OpenComponent<MainDirectory>(23);
            builder.AddComponentParameter(24, nameof(MainDirectory.OnFolderSelected), EventCallback.Factory.Create<int>(this, OnFolderSelectedAsync));
            builder.AddComponentParameter(25, nameof(MainDirectory.OnToggleCollapse), EventCallback.Factory.Create(this, ToggleDirectory));
            builder.AddComponentParameter(26, nameof(MainDirectory.IsDirectoryCollapsed), _isDirectoryCollapsed);
            builder.AddComponentParameter(27, nameof(MainDirectory.IsHistoryMode), _isHistoryMode);
            builder.AddComponentParameter(28, nameof(MainDirectory.OnInteraction), EventCallback.Factory.Create(this, () => _tabBar?.CloseMenusFromOutsideAsync() ?? Task.CompletedTask));
            builder.AddComponentParameter(29, nameof(MainDirectory.OnLibraryDataChanged), EventCallback.Factory.Create(this, () => _list?.InvalidateDataSourceAsync() ?? Task.CompletedTask));
            builder.AddComponentReferenceCapture(30, value => _directory = (MainDirectory)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "main-right");
            builder.AddAttribute(33, "style", $"display:grid;grid-template-rows:{top * 100:F2}% 1fr;min-width:0;min-height:0;");

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "style", "min-height:0;overflow:hidden;");
            builder.OpenComponent<MainContent>(36);
            builder.AddComponentParameter(37, nameof(MainContent.Sound), _sound);
            // Two-way binding: the player's own sound changes update _sound, so the list's
            // CurrentSoundId follows them.
            builder.AddComponentParameter(38, nameof(MainContent.SoundChanged), EventCallback.Factory.Create<Sound>(this, sound => _sound = sound));
            builder.AddComponentParameter(39, nameof(MainContent.OnAdjacentSoundNavigated), EventCallback.Factory.Create<long>(this, id => _currentHistoryEntryId = id));
            builder.AddComponentParameter(40, nameof(MainContent.OnPlaybackStarted), EventCallback.Factory.Create<Sound>(this, OnPlaybackStarted));
            // The player signals four availability changes (missing, recovered, unavailable,
            // unavailable recovered), and all four refresh that sound's row in the list the same
            // way.
            builder.AddComponentParameter(41, nameof(MainContent.OnSoundMissingDetected), EventCallback.Factory.Create<Sound>(this, RefreshAvailabilityAsync));
            builder.AddComponentParameter(42, nameof(MainContent.OnSoundRecoveredDetected), EventCallback.Factory.Create<Sound>(this, RefreshAvailabilityAsync));
            builder.AddComponentParameter(43, nameof(MainContent.OnSoundUnavailableDetected), EventCallback.Factory.Create<Sound>(this, RefreshAvailabilityAsync));
            builder.AddComponentParameter(44, nameof(MainContent.OnSoundUnavailableRecovered), EventCallback.Factory.Create<Sound>(this, RefreshAvailabilityAsync));
            builder.AddComponentParameter(45, nameof(MainContent.CurrentFolderId), _currentFolderId);
            builder.AddComponentParameter(46, nameof(MainContent.TriggerPlayMode), _triggerPlayMode);
            builder.AddComponentParameter(47, nameof(MainContent.SearchFilter), _searchFilter);
            builder.AddComponentParameter(48, nameof(MainContent.SoundSortOrderBy), _sortOrderBy);
            builder.AddComponentParameter(49, nameof(MainContent.SoundSortAscending), _sortAscending);
            builder.AddComponentParameter(50, nameof(MainContent.IsHistoryMode), _isHistoryMode);
            builder.AddComponentParameter(51, nameof(MainContent.CurrentHistoryEntryId), _currentHistoryEntryId);
            builder.AddComponentParameter(52, nameof(MainContent.HistorySounds), _history);
            builder.AddComponentParameter(53, nameof(MainContent.OnHistoryModeChanged), EventCallback.Factory.Create<bool>(this, SetHistoryMode));
            builder.AddComponentParameter(54, nameof(MainContent.OnExportPathInvalid), EventCallback.Factory.Create(this, () => _tabBar?.OpenMoreSettingsFromShortcutAsync() ?? Task.CompletedTask));
            builder.AddComponentReferenceCapture(55, value => _content = (MainContent)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "style", "min-height:0;overflow:hidden;");
            builder.OpenComponent<MainList>(58);
            builder.AddComponentParameter(59, nameof(MainList.OnSoundSelectionRequested), EventCallback.Factory.Create<SoundSelectionRequest>(this, OnSoundSelectionRequestedAsync));
            // Zero stands for no current sound.
            builder.AddComponentParameter(60, nameof(MainList.CurrentSoundId), _sound?.Id ?? 0);
            builder.AddComponentParameter(61, nameof(MainList.IsDirectoryCollapsed), _isDirectoryCollapsed);
            builder.AddComponentParameter(62, nameof(MainList.IsAudioTermManagerOpen), _isAudioTermManagerOpen);
            builder.AddComponentParameter(63, nameof(MainList.OnToggleDirectory), EventCallback.Factory.Create(this, ToggleDirectory));
            builder.AddComponentParameter(64, nameof(MainList.IsHistoryMode), _isHistoryMode);
            builder.AddComponentParameter(65, nameof(MainList.TriggerPlayMode), _triggerPlayMode);
            builder.AddComponentParameter(66, nameof(MainList.HistorySounds), _history);
            builder.AddComponentParameter(67, nameof(MainList.CurrentHistoryEntryId), _currentHistoryEntryId);
            builder.AddComponentParameter(68, nameof(MainList.OnSoundExportDragRequested), EventCallback.Factory.Create<IReadOnlyList<Sound>>(this, sounds => _content?.StartSourceFileDragAsync(sounds) ?? Task.CompletedTask));
            builder.AddComponentParameter(69, nameof(MainList.OnAudioTermManagerRequested), EventCallback.Factory.Create(this, () => _tabBar?.OpenAudioTermManagerAsync() ?? Task.CompletedTask));
            builder.AddComponentParameter(70, nameof(MainList.OnSortChanged), EventCallback.Factory.Create<SoundSortState>(this, OnSortChanged));
            builder.AddComponentReferenceCapture(71, value => _list = (MainList)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            // The toasts stand over the window, in its middle.
            if (_toastVisible || _progressVisible)
            {
                builder.OpenElement(86, "div");
                builder.AddAttribute(87, "style", "position:fixed;inset:0;z-index:200;display:flex;align-items:center;justify-content:center;gap:16px;background:rgba(0,0,0,0.4);");
            }

            if (_toastVisible)
            {
                builder.OpenComponent<MainToast>(72);
                builder.AddComponentParameter(73, nameof(MainToast.Message), _toastMessage);
                builder.AddComponentParameter(74, nameof(MainToast.SubMessage), _toastSubMessage);
                builder.AddComponentParameter(75, nameof(MainToast.ConfirmText), _toastConfirmText);
                builder.AddComponentParameter(76, nameof(MainToast.CancelText), _toastCancelText);
                builder.AddComponentParameter(77, nameof(MainToast.OnConfirm), EventCallback.Factory.Create(this, ConfirmToastAsync));
                builder.AddComponentParameter(78, nameof(MainToast.OnCancel), EventCallback.Factory.Create(this, CancelToastAsync));
                builder.CloseComponent();
            }

            if (_progressVisible)
            {
                builder.OpenComponent<MainProgressToast>(79);
                // A null or empty stage text falls back to the default title.
                builder.AddComponentParameter(80, nameof(MainProgressToast.Title), _progress.StageText is { Length: > 0 } stage ? stage : "导入中");
                builder.AddComponentParameter(81, nameof(MainProgressToast.ProgressPercent), _progress.Percent);
                builder.AddComponentParameter(82, nameof(MainProgressToast.ShowProgress), _progress.ShowProgress);
                builder.AddComponentParameter(83, nameof(MainProgressToast.CurrentFilePath), _progress.CurrentFilePath);
                builder.CloseComponent();
            }

            if (_toastVisible || _progressVisible)
                builder.CloseElement();

            builder.CloseElement();
        }

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // A progress report waiting for its message to be painted may go on now.
            _progress.RenderedCompletion?.TrySetResult();
            if (firstRender)
            {
                // Created once and disposed in DisposeAsync; the JS side uses it to call
                // OnFileTreeRectChanged.
                _dotNetRef = DotNetObjectReference.Create(this);
                // Runs only on the first render, because the element references passed to JS are
                // valid only after rendering.
                var module = await JS.InvokeAsync<IJSObjectReference>("import", "/js/Main.js");
                await module.InvokeVoidAsync("observeFileTree", _directoryRef, _dotNetRef);
                await module.InvokeVoidAsync("forwardWindowKeys", _pageRef);
            }
        }

        /// <summary>The folder tree's box, for the window's drop-in hit test.</summary>
        [JSInvokable]
        public void OnFileTreeRectChanged(double left, double top, double width, double height, double devicePixelRatio) =>
            WindowBase<MainWindow, MainPage>.Instance?.SetFileTreeBounds(new Rect(left, top, width, height), devicePixelRatio);

        private void OnSearchChanged(SearchFilter filter)
        {
            // Kept for the player's SearchFilter parameter and also pushed straight into the list.
            _searchFilter = filter;
            _list?.SetSearchFilter(filter);
        }

        private void OnSortChanged(SoundSortState state)
        {
            // Only stored here; the EventCallback's rerender passes the new sort to the player.
            _sortOrderBy = state.OrderBy;
            _sortAscending = state.IsAscending;
        }

        private async Task OnFolderSelectedAsync(int folderId)
        {
            // Stored even when the list is not yet captured, so the tab bar and player still
            // receive it on the next render.
            _currentFolderId = folderId;
            if (_list is null)
                return;
            // A positive id loads that folder into the list; zero or less clears the list's
            // selection instead.
            if (folderId > 0)
                await _list.SetFolderAsync(folderId);
            else
                await _list.ClearSelectionAsync();
        }

        /// <summary>
        /// The EventCallback rerender recomputes the left column, which becomes 0 while collapsed.
        /// </summary>
        private void ToggleDirectory() => _isDirectoryCollapsed = !_isDirectoryCollapsed;

        /// <summary>
        /// A row chosen in the list becomes the player's sound. It plays at once when the trigger
        /// mode matches how it was chosen; a waveform preview click seeks there.
        /// </summary>
        private async Task OnSoundSelectionRequestedAsync(SoundSelectionRequest request)
        {
            // Requests without a sound are ignored and leave the current selection as it is.
            if (request.Sound is null)
                return;
            if (request.HistoryEntryId is long entryId)
                _currentHistoryEntryId = entryId;
            // Autoplay happens only when the way the row was chosen matches the stored trigger
            // mode string; for example, a Click request autoplays only when the mode string is the
            // one paired with Click. Other sources never autoplay.
            bool autoPlay = request.Source switch
            {
                SoundSelectionSource.Click => _triggerPlayMode == "鼠标单击播放",
                SoundSelectionSource.DoubleClick => _triggerPlayMode == "鼠标双击播放",
                SoundSelectionSource.Hover => _triggerPlayMode == "鼠标悬停播放",
                _ => false,
            };
            // The flag is handed to the player before _sound changes, so it is already set when
            // the render below passes the new Sound down.
            _content?.SetNextExternalSelectionAutoPlay(autoPlay);
            _sound = request.Sound;
            StateHasChanged();
            if (request.SeekRatio is double ratio && _content is not null)
            {
                // Yields so the queued render can pass the new sound to the player before the seek
                // runs against it.
                await Task.Yield();
                await _content.SeekToRatioFromPreviewAsync(ratio, autoPlay);
            }
        }

        private void OnPlaybackStarted(Sound sound)
        {
            // Every started playback is recorded, trimmed to the configured history limit.
            PlaybackHistoryService.Add(sound, SettingsService.GetHistoryLimit());
            // The snapshot is refreshed only in history mode; outside it, _history can go stale
            // until SetHistoryMode(true) takes a fresh one.
            if (_isHistoryMode)
                _history = PlaybackHistoryService.GetSnapshot();
        }

        private Task RefreshAvailabilityAsync(Sound sound) => _list?.RefreshAvailabilityStateAsync(sound) ?? Task.CompletedTask;

        private void SetHistoryMode(bool isHistoryMode)
        {
            _isHistoryMode = isHistoryMode;
            if (isHistoryMode)
                _history = PlaybackHistoryService.GetSnapshot();
        }

        private async Task OnKeyDownAsync(KeyboardEventArgs e)
        {
            // Keys the manager does not map are dropped with no further work.
            if (!_shortcuts.TryResolve(e, out var command))
                return;
            // Each arm yields null when the target child is not captured or the command is
            // unmapped, and ?? turns that into a completed task. Confirm and cancel act only while
            // a confirm toast is visible. Volume steps by ±10, the playhead by ±1 tick, and the
            // list by ±1 page.
            Task work = command switch
            {
                ShortcutCommand.TogglePlayPause => _content?.TogglePlayPauseFromShortcutAsync(),
                ShortcutCommand.SelectPreviousFile => _content?.SelectPreviousFileFromShortcutAsync(),
                ShortcutCommand.SelectNextFile => _content?.SelectNextFileFromShortcutAsync(),
                ShortcutCommand.ToggleLoop => _content?.ToggleLoopFromShortcutAsync(),
                ShortcutCommand.ToggleChannelMode => _content?.ToggleChannelModeFromShortcutAsync(),
                ShortcutCommand.ToggleAutoPlay => _content?.ToggleAutoPlayFromShortcutAsync(),
                ShortcutCommand.FocusSearch => _tabBar?.FocusSearchInputFromShortcutAsync(),
                ShortcutCommand.ClosePopup => _tabBar?.ClosePopupFromShortcutAsync(),
                ShortcutCommand.JumpToClipStart => _content?.JumpToClipStartFromShortcutAsync(),
                ShortcutCommand.IncreaseVolumeBy10 => _content?.AdjustVolumeFromShortcutAsync(10),
                ShortcutCommand.DecreaseVolumeBy10 => _content?.AdjustVolumeFromShortcutAsync(-10),
                ShortcutCommand.MuteVolume => _content?.MuteFromShortcutAsync(),
                ShortcutCommand.ConfirmOverwriteImport => _toastVisible ? ConfirmToastAsync() : null,
                ShortcutCommand.CancelOverwriteImport => _toastVisible ? CancelToastAsync() : null,
                ShortcutCommand.StepPlayheadForwardOneTick => _content?.StepPlayheadByTickFromShortcutAsync(1),
                ShortcutCommand.StepPlayheadBackwardOneTick => _content?.StepPlayheadByTickFromShortcutAsync(-1),
                ShortcutCommand.PageDownMainList => _list?.ScrollPageFromShortcutAsync(1),
                ShortcutCommand.PageUpMainList => _list?.ScrollPageFromShortcutAsync(-1),
                ShortcutCommand.TogglePlayheadVisibility => _content?.TogglePlayheadVisibilityFromShortcutAsync(),
                ShortcutCommand.ExportSelectionToCustomFolder => _content?.ExportSelectionToCustomFolderFromShortcutAsync(),
                ShortcutCommand.ToggleWindowPin => _tabBar?.ToggleWindowPinFromShortcutAsync(),
                ShortcutCommand.ToggleHistoryList => _content?.ToggleHistoryListFromShortcutAsync(),
                ShortcutCommand.OpenShortcutHelp => _tabBar?.OpenShortcutHelpFromShortcutAsync(),
                _ => null,
            } ?? Task.CompletedTask;
            await work;
        }

        /// <summary>Redraws the list rows of these sounds with their new waveform previews.</summary>
        public Task RefreshWaveformPreviewListAsync(int[] soundIds) =>
            _list?.RefreshWaveformPreviewDataAsync(soundIds) ?? Task.CompletedTask;

        #region Toasts

        /// <summary>
        /// Replaces the texts and callbacks of any toast already shown. It renders through
        /// InvokeAsync, so the window's code can call it from outside this component's dispatcher.
        /// </summary>
        private Task ShowToastAsync(string message, string subMessage, string confirmText, string cancelText,
            Func<Task>? onConfirm, Func<Task>? onCancel = null)
        {
            _toastMessage = message;
            _toastSubMessage = subMessage;
            _toastConfirmText = confirmText;
            _toastCancelText = cancelText;
            _onToastConfirm = onConfirm;
            _onToastCancel = onCancel;
            _toastVisible = true;
            return InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Passes no callbacks, so both buttons only close the toast.
        /// </summary>
        private Task ShowNoticeToastAsync(string message, string subMessage = "") =>
            ShowToastAsync(message, subMessage, "确定", "关闭", null);

        private async Task ConfirmToastAsync()
        {
            // The callback is read before the fields are cleared, so it can open a new toast, such
            // as the import progress after a replace, without being wiped.
            var onConfirm = _onToastConfirm;
            _toastVisible = false;
            _onToastConfirm = _onToastCancel = null;
            // The toast hides before the callback runs, so a long callback does not keep it on
            // screen.
            StateHasChanged();
            if (onConfirm is not null)
                await onConfirm();
        }

        private async Task CancelToastAsync()
        {
            // Same order as ConfirmToastAsync: read the callback, hide, clear, then run.
            var onCancel = _onToastCancel;
            _toastVisible = false;
            _onToastConfirm = _onToastCancel = null;
            StateHasChanged();
            if (onCancel is not null)
                await onCancel();
        }

        /// <summary>
        /// One decimal place, for example 1.24 seconds gives "1.2s".
        /// </summary>
        private static string Seconds(TimeSpan elapsed) => $"{elapsed.TotalSeconds:F1}s";

        public Task ShowReplaceLibraryConfirmToastAsync(Func<Task> replace) =>
            ShowToastAsync("此音效库已存在，要覆盖吗？", string.Empty, "覆盖", "取消", replace);

        /// <summary>
        /// Cancelling lets the folder tree drop its pending removal; confirming hands the removal
        /// to the tree.
        /// </summary>
        public Task ShowRemoveLibraryConfirmToastAsync() =>
            ShowToastAsync("确定从库中移除此音效库吗？", "不会删除磁盘上的文件", "移除", "取消",
                () => _directory?.ConfirmRemoveLibraryAsync() ?? Task.CompletedTask,
                () => { _directory?.CancelRemoveLibrary(); return Task.CompletedTask; });

        public Task ShowUpdateAllLibrariesConfirmToastAsync() =>
            ShowToastAsync("确定更新全部音效库吗？", string.Empty, "更新", "取消",
                () => _directory?.UpdateAllLibraries() ?? Task.CompletedTask);

        /// <summary>Shows the report; its RenderedCompletion is completed once it is painted.</summary>
        public Task UpdateImportProgressToastAsync(ImportProgressInfo info)
        {
            // Each report replaces the previous one whole. Its RenderedCompletion is completed in
            // OnAfterRenderAsync once the report is painted.
            _progress = info;
            _progressVisible = true;
            return InvokeAsync(StateHasChanged);
        }

        public Task HideImportProgressToastAsync()
        {
            _progressVisible = false;
            return InvokeAsync(StateHasChanged);
        }

        public Task ShowDeleteProgressToastAsync() =>
            UpdateImportProgressToastAsync(new ImportProgressInfo { StageText = "移除中", ShowProgress = false });

        public Task ShowUpdateProgressToastAsync() =>
            UpdateImportProgressToastAsync(new ImportProgressInfo { StageText = "更新中", ShowProgress = false });

        public async Task ShowDeleteCompletedToastAsync(TimeSpan elapsed)
        {
            // The progress toast is hidden before the notice appears, so the two never show side
            // by side here.
            await HideImportProgressToastAsync();
            await ShowNoticeToastAsync("音效库已移除", Seconds(elapsed));
        }

        public async Task ShowDeleteFailedToastAsync(bool dataDeleted)
        {
            await HideImportProgressToastAsync();
            await ShowNoticeToastAsync("音效库移除失败", dataDeleted ? "数据已删除，列表刷新失败" : string.Empty);
        }

        public async Task ShowDeleteTargetMissingToastAsync()
        {
            await HideImportProgressToastAsync();
            await ShowNoticeToastAsync("要移除的音效库已不存在");
        }

        public async Task ShowDeleteRefreshFailedToastAsync()
        {
            await HideImportProgressToastAsync();
            await ShowNoticeToastAsync("音效库已移除，列表刷新失败");
        }

        public async Task ShowUpdateCompletedToastAsync(TimeSpan elapsed)
        {
            await HideImportProgressToastAsync();
            await ShowNoticeToastAsync("音效库已更新", Seconds(elapsed));
        }

        public async Task ShowUpdateBatchCompletedToastAsync(TimeSpan elapsed, int total, int succeeded, int failed)
        {
            await HideImportProgressToastAsync();
            // With 4 of 5 succeeded, 1 failed and 3 seconds elapsed, the sub-message is "4/5 ·
            // 3.0s · ✗1"; with no failures the last part is left off.
            await ShowNoticeToastAsync("音效库已更新", $"{succeeded}/{total} · {Seconds(elapsed)}" + (failed > 0 ? $" · ✗{failed}" : string.Empty));
        }

        #endregion

        public async ValueTask DisposeAsync()
        {
            // The event is static, so it must be unsubscribed to stop it from keeping this
            // component alive and rendering it.
            LocalizationSystem.OnSetLanguage -= OnLanguageSet;
            _dotNetRef?.Dispose();
            if (_content is not null)
                await _content.DisposeAudioAsync();
            // Cleared only if it still points here, so a newer Main that has already registered is
            // left in place.
            if (WindowBase<MainWindow, MainPage>.Instance is { } mainWindow && mainWindow.CurrentMain == this)
                mainWindow.CurrentMain = null;
        }
    }
}
