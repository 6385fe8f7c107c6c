/*
 * Renders the main window's top bar by hand through a render tree: the library, settings and help
 * menus, the account entry, a keyword search box with tags and suggestions, and the language,
 * audio-term, more-settings and help modals. Each change to the search state (tags, global or
 * local scope, exclude mode) is copied into a SearchFilter and pushed out through OnSearchChanged.
 * Suggestion lookups are debounced, and their results are dropped whenever a newer request has
 * bumped a shared version counter. The audio-term list is reloaded from SettingsService each time
 * its modal opens, then reordered by JS click-swap callbacks and by toggles, previewed live, and
 * saved only on close or before a language switch. User settings are read into fields when the
 * more-settings modal opens, and every edit saves the whole set, with VIP-only values forced to
 * defaults for non-VIP users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Storage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using SoundManager.Model;
using Protocol;
using SoundManager.Systems;
using SoundManager.DB;
using SoundManager.Windows;

namespace SoundManager.Components.Pages.MainComponents
{
    /// <summary>
    /// Implements IAsyncDisposable because OnInitialized subscribes to the static
    /// UserSystem.VipStateChanged event and the component holds JS module and DotNetObjectReference
    /// handles. DisposeAsync releases all of them when the component leaves the tree.
    /// </summary>
    public class MainTabBar : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Mutable working copy of one audio column setting. Id and Title never change after
        /// construction, while IsDisabled and Width can. Items are built from stored AudioTermItem
        /// values in LoadAudioTermsAsync and turned back into them by BuildAudioTermItemsSnapshot,
        /// where the list position becomes SortOrder.
        /// </summary>
        private sealed class TermItem
        {
            public int Id { get; }
            public string Title { get; }
            public bool IsDisabled { get; set; }
            public int Width { get; set; }

            /// <summary>
            /// Width defaults to 120 when a caller gives only id and title. Every entry in
            /// DefaultAudioTerms passes an explicit width.
            /// </summary>
            public TermItem(int id, string title, bool isDisabled = false, int width = 120)
            {
                Id = id;
                Title = title;
                IsDisabled = isDisabled;
                Width = width;
            }
        }

        /// <summary>
        /// Factory column layout used by RestoreDefaultAudioTerms. List order is display order, so
        /// Id 17 comes first although Ids are not sequential. Restoring copies each entry into a
        /// new TermItem, so toggling IsDisabled on the working list never changes this shared
        /// static list.
        /// </summary>
        private static readonly List<TermItem> DefaultAudioTerms = new List<TermItem>
        {
            new TermItem(17, "封面", width: 56),
            new TermItem(1, "文件名", width: 240),
            new TermItem(2, "类型", width: 120),
            new TermItem(5, "波形", width: 156),
            new TermItem(4, "时长", width: 120),
            new TermItem(3, "大小", width: 120),
            new TermItem(6, "采样速率", width: 120),
            new TermItem(7, "位深", width: 120),
            new TermItem(8, "声道", width: 120),
            new TermItem(9, "专辑", width: 140),
            new TermItem(10, "作者", width: 140),
            new TermItem(11, "创建时间", width: 140),
            new TermItem(12, "修改时间", width: 140),
            new TermItem(13, "标题", width: 160),
            new TermItem(14, "副标题", width: 160),
            new TermItem(15, "描述", width: 200),
            new TermItem(16, "所属音效库", width: 160),
        };

        /// <summary>
        /// Imports the click-swap module on the first opening and reuses it on later openings. It
        /// needs _termGridRef to point at the rendered grid, so it is called from
        /// OnTermGridReadyAsync after the child modal reports the grid, and not at the moment the
        /// modal flag is set.
        /// </summary>
        private async Task InitSortableAsync()
        {
            if (_sortableJs == null)
            {
                _sortableJs = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "/js/termClickSwap.js");
            }

            // ??= reuses an existing reference, so a second bind in the same opening does not
            // create another one. DisposeSortableAsync nulls the field, so the next opening gets a
            // fresh reference.
            _sortableDotNetRef ??= DotNetObjectReference.Create(this);

            // 初始化点击 -> 交换逻辑，绑定到 grid 本身（不再依赖 SortableJS / ghost）
            await _sortableJs.InvokeVoidAsync("bindTermClickSwap", _termGridRef, _sortableDotNetRef);
        }

        /// <summary>
        /// Unbinds the JS click handlers and releases the .NET reference, but leaves _sortableJs
        /// imported for later openings; only DisposeAsync disposes the module itself. A failing JS
        /// call is swallowed so that the reference is still disposed afterwards.
        /// </summary>
        private async Task DisposeSortableAsync()
        {
            if (_sortableJs != null)
            {
                try
                {
                    await _sortableJs.InvokeVoidAsync("destroyTermClickSwap");
                }
                catch
                {
                    // ignore
                }
            }

            _sortableDotNetRef?.Dispose();
            _sortableDotNetRef = null;
        }

        /// <summary>
        /// JS 端调用：请求将 sourceId 元素移动到 targetId 的位置。
        /// 表现为“鼠标点击名称，然后点击想要意换的词条进行意换”。
        /// </summary>
        [JSInvokable]
        public async Task OnTermMoveRequested(int sourceId, int targetId)
        {
            // Clicking the same term twice counts as no move and changes nothing.
            if (sourceId == targetId)
            {
                return;
            }

            // Only enabled terms can take part in a swap. Disabled ones are neither source nor
            // target, and ApplyTermOrderAsync appends them after the reordered enabled terms.
            var enabledTerms = _audioTermItems.Where(t => !t.IsDisabled).ToList();
            var source = enabledTerms.FirstOrDefault(t => t.Id == sourceId);
            var target = enabledTerms.FirstOrDefault(t => t.Id == targetId);

            // An id that is unknown or belongs to a disabled term ends the request without marking
            // anything dirty.
            if (source == null || target == null)
            {
                return;
            }

            // 把 source 从当前位置移除，再插到 target 前面
            enabledTerms.Remove(source);

            // The target index is read after the source is removed, so the source always ends up
            // directly in front of the target. Example with enabled [17,1,2,5]: moving 5 onto 1
            // removes 5 to give [17,1,2], the index of 1 is 1, and the result is [17,5,1,2].
            // Moving 17 onto 2 gives [1,2,5], the index of 2 is 1, and the result is [1,17,2,5].
            var targetIndex = enabledTerms.IndexOf(target);
            if (targetIndex < 0)
            {
                return;
            }

            enabledTerms.Insert(targetIndex, source);

            // Passing notifyPreview true lets the owner redraw the columns at once, while the
            // change is only marked dirty and not yet saved.
            await ApplyTermOrderAsync(enabledTerms.Select(t => t.Id).ToArray(), notifyPreview: true);

            // 触发重新渲染
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Rebuilds _audioTermItems from an id order. Ids are matched only against enabled terms,
        /// so unknown or disabled ids are skipped. Enabled terms missing from orderedIds are
        /// appended after the matched ones, and disabled terms follow in their existing relative
        /// order. Example: with enabled [17,1,2] and disabled [5], orderedIds [2,99,17,2] yields 2
        /// and 17, then the leftover 1, then 5, giving [2,17,1,5].
        /// </summary>
        private async Task ApplyTermOrderAsync(int[] orderedIds, bool notifyPreview)
        {
            // A null or empty order leaves the list, the dirty flag and the preview untouched.
            if (orderedIds == null || orderedIds.Length == 0)
            {
                return;
            }

            var enabledTerms = _audioTermItems.Where(t => !t.IsDisabled).ToList();
            var disabledTerms = _audioTermItems.Where(t => t.IsDisabled).ToList();

            // 以当前已启用项为基础，按拖拽结果重排
            var enabledMap = enabledTerms.ToDictionary(t => t.Id, t => t);
            // The capacity is only a size hint. Skipped ids make the list shorter than orderedIds.
            var orderedEnabled = new List<TermItem>(orderedIds.Length);

            foreach (var id in orderedIds)
            {
                if (enabledMap.TryGetValue(id, out var term))
                {
                    orderedEnabled.Add(term);
                    // Removing the matched entry means a repeated id in orderedIds is honoured
                    // only the first time. What is left in the map afterwards is exactly the set
                    // of enabled terms the caller did not mention.
                    enabledMap.Remove(id);
                }
            }

            // 兜底：把未包含在 orderedIds 里的项补回去
            if (enabledMap.Count > 0)
            {
                // Appending the leftovers keeps every enabled term in the list even when the
                // caller sends a partial order.
                orderedEnabled.AddRange(enabledMap.Values);
            }

            // 已禁用项始终追加在最后，保持原有相对顺序
            var finalOrder = orderedEnabled.Concat(disabledTerms).ToList();

            // 只有顺序真的变化才改
            if (_audioTermItems.Select(t => t.Id).SequenceEqual(finalOrder.Select(t => t.Id)))
            {
                // When the result equals the current order, the method returns before the dirty
                // flag and the preview are touched. A click that changes nothing therefore never
                // causes a save on close.
                return;
            }

            // The readonly list is cleared and refilled in place, not replaced. Sequences from
            // GetOrderedTermItems are lazy and always read this same instance.
            _audioTermItems.Clear();
            _audioTermItems.AddRange(finalOrder);

            // This only flags the change. The write to settings happens later in
            // PersistAudioTermsAsync.
            MarkAudioTermsDirty();

            if (notifyPreview)
            {
                await NotifyAudioTermPreviewChangedAsync();
            }
        }

        /// <summary>
        /// Receives a newly built SearchFilter after each tag, scope or VIP-driven change. The
        /// filter holds copies of the tags, not the component's own objects.
        /// </summary>
        [Parameter] public EventCallback<SearchFilter> OnSearchChanged { get; set; }
        /// <summary>
        /// Read only for local-scope suggestion lookups. A value of zero or below with local scope
        /// clears the suggestions instead of querying.
        /// </summary>
        [Parameter] public int CurrentFolderId { get; set; }
        [Parameter] public EventCallback OnAudioTermSettingsChanged { get; set; }
        /// <summary>
        /// A plain Action rather than an EventCallback, so invoking it does not re-render this
        /// component. Each call hands over a new snapshot list built from the current order.
        /// </summary>
        [Parameter] public Action<IReadOnlyList<AudioTermItem>> OnAudioTermPreviewChanged { get; set; }

        /// <summary>
        /// Awaited before the term modal flag is set and before the terms are reloaded.
        /// </summary>
        [Parameter] public EventCallback OnAudioTermManagerOpening { get; set; }
        /// <summary>
        /// Awaited after the term modal is hidden and its JS binding is released, but before
        /// pending term changes are saved.
        /// </summary>
        [Parameter] public EventCallback OnAudioTermManagerClosed { get; set; }

        /// <summary>
        /// Invoked with the current trigger mode after every settings save, whether or not the mode
        /// itself changed.
        /// </summary>
        [Parameter] public EventCallback<string> OnTriggerPlayModeChanged { get; set; }

        /// <summary>
        /// Invoked after every settings save, right after OnTriggerPlayModeChanged.
        /// </summary>
        [Parameter] public EventCallback OnUserSettingsChanged { get; set; }

        /// <summary>
        /// Awaited at the start of most menu and modal handlers through NotifyInteractionAsync,
        /// before any state changes.
        /// </summary>
        [Parameter] public EventCallback OnInteraction { get; set; }

        /// <summary>
        /// Passed unchanged to the more-settings modal. This component never invokes it itself.
        /// </summary>
        [Parameter] public EventCallback<string> OnOpenUserDataFolderRequested { get; set; }

        [Inject] private IJSRuntime JSRuntime { get; set; }
        [Inject] private AppStateService AppStateService { get; set; }
        [Inject] private SettingsService SettingsService { get; set; }

        // ==== 菜单与弹窗状态 ====
        private bool _isPinned;
        /// <summary>
        /// The three top-level menu flags. Each toggle method clears the other two when it opens
        /// its own menu, so at most one of them is open through those paths.
        /// </summary>
        private bool _showLibraryMenu;
        private bool _showSettingsMenu;
        private bool _showHelpMenu;
        /// <summary>
        /// The modal flags. ClosePopupFromShortcutAsync checks this set, apart from the menus, to
        /// decide whether Escape-style closing has anything to do.
        /// </summary>
        private bool _showLanguageModal;
        private bool _showAudioTermModal;
        private bool _showMoreSettingsModal;
        private bool _showShortcutModal;
        private bool _showSearchGuideModal;
        private bool _showVersionInfoModal;
        /// <summary>
        /// Sub-menus inside the more-settings modal. Opening one closes the other, and closing the
        /// modal clears both.
        /// </summary>
        private bool _showTriggerModeMenu;
        private bool _showWaveformDensityMenu;
        private bool _autoStartEnabled;
        /// <summary>
        /// Computed by UpdatePathWarnings from the path fields and passed to the more-settings
        /// modal.
        /// </summary>
        private bool _showExportPathWarning;
        private bool _showUserDataPathWarning;

        /// <summary>
        /// Filled by OnTermGridReadyAsync from the child term modal. It is only meaningful while
        /// that modal is rendered.
        /// </summary>
        private ElementReference _termGridRef;
        /// <summary>
        /// Imported once on the first term-modal opening and disposed only in DisposeAsync.
        /// </summary>
        private IJSObjectReference? _sortableJs;
        private DotNetObjectReference<MainTabBar>? _sortableDotNetRef;

        // ==== 用户设置 ====
        private string _triggerPlayMode = "鼠标双击播放";
        private string _playbackDevice = "默认";
        /// <summary>
        /// 20, 10 and 50 are also the fixed values that non-VIP users always load and save for
        /// history and backup limits.
        /// </summary>
        private int _historyLimit = 20;
        private bool _exportSaveEnabled = true;
        private int _exportBackupMaxCount = 10;
        private int _exportBackupMaxSizeMb = 50;
        private string _exportFormat = "WAV";
        private int _exportBit = 24;
        private string _exportHz = "48kHz";
        private string _exportPath = string.Empty;
        private string _userDataPath = string.Empty;
        private string _skinStyle = "默认";
        private WaveformDensityLevel _waveformDensityLevel = WaveformDensityLevel.High;
        /// <summary>
        /// The badge setting as edited in the modal. It is forced to true whenever the user is not
        /// VIP.
        /// </summary>
        private bool _vipBadgeEnabled = UserSystem.userState?.VipBadgeEnabled ?? true;
        /// <summary>
        /// The badge value last loaded or saved. It drives ShouldShowVipBadge, so badges follow
        /// this field and not the edited one.
        /// </summary>
        private bool _appliedVipBadgeEnabled = UserSystem.userState?.VipBadgeEnabled ?? true;

        /// <summary>
        /// The working term list. After every load, toggle, restore or reorder, all enabled terms
        /// come before all disabled ones, and position defines SortOrder.
        /// </summary>
        private readonly List<TermItem> _audioTermItems = new();

        // ==== 版本信息 ====
        private readonly HttpClient _httpClient = new();
        /// <summary>
        /// Placeholder texts and links shown until LoadVersionInfoAsync succeeds. Each field is
        /// replaced only by a non-blank server value and otherwise keeps what it had.
        /// </summary>
        private string _versionNumber = "0.0";
        private string _officialWebsiteText = "www.product-site.example";
        private string _officialWebsiteUrl = WebUrl.OfficialWebsite;
        private string _douyinUrl = "https://www.douyin.com/";
        private string _xiaohongshuUrl = "https://www.xiaohongshu.com/";
        private string _bilibiliUrl = "https://www.bilibili.com/";
        private string _supportValue = "None";
        private string _aboutUsValue = "None";
        private string _contactValue = "None";

        // 防止初始化阶段还没拿到树 ref
        private bool _pendingSortableInit;
        /// <summary>
        /// Set by every real change to the term list and cleared by a load or a successful save.
        /// While false, PersistAudioTermsAsync returns without writing.
        /// </summary>
        private bool _audioTermsDirty;

        /// <summary>
        /// Lazy, stable partition: enabled terms in list order, then disabled terms in list order.
        /// The child enumerates it during rendering, so it reflects the list at that moment.
        /// </summary>
        private IEnumerable<TermItem> GetOrderedTermItems()
        {
            return _audioTermItems.Where(t => !t.IsDisabled)
                .Concat(_audioTermItems.Where(t => t.IsDisabled));
        }

        /// <summary>
        /// Projects each term to an immutable tuple so the child modal cannot change TermItem
        /// state. Width is not passed along.
        /// </summary>
        private IEnumerable<(int Id, string Title, bool IsDisabled)> GetOrderedTermViewItems()
        {
            return GetOrderedTermItems().Select(t => (t.Id, t.Title, t.IsDisabled));
        }

        /// <summary>
        /// Flips one term and then re-partitions the list, so the term moves to the other block
        /// according to its list position. Example: in [A,B,C,D] with only D disabled, disabling A
        /// gives enabled [B,C] and disabled [A,D], so the list becomes [B,C,A,D].
        /// </summary>
        private async Task ToggleTermDisabledAsync(TermItem term)
        {
            term.IsDisabled = !term.IsDisabled;
            NormalizeTermOrder();
            MarkAudioTermsDirty();
            await NotifyAudioTermPreviewChangedAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Id lookup used by the child modal's callback. An unknown id completes without any change
        /// or re-render.
        /// </summary>
        private Task ToggleTermDisabledById(int id)
        {
            var term = _audioTermItems.FirstOrDefault(x => x.Id == id);
            if (term != null)
            {
                return ToggleTermDisabledAsync(term);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the grid reference, then binds click-swap only if the current opening asked for
        /// it and the modal is still open. The flag is cleared before binding, so later ready
        /// callbacks in the same opening do not bind again.
        /// </summary>
        private async Task OnTermGridReadyAsync(ElementReference termGridRef)
        {
            _termGridRef = termGridRef;

            if (_pendingSortableInit && _showAudioTermModal)
            {
                _pendingSortableInit = false;
                await InitSortableAsync();
            }
        }

        /// <summary>
        /// Replaces the list with fresh copies of the defaults, all enabled and with the default
        /// widths. The result is previewed immediately but saved only by PersistAudioTermsAsync,
        /// for example when the modal closes.
        /// </summary>
        private async Task RestoreDefaultAudioTerms()
        {
            _audioTermItems.Clear();
            _audioTermItems.AddRange(DefaultAudioTerms.Select(t => new TermItem(t.Id, t.Title, false, t.Width)));
            NormalizeTermOrder();

            MarkAudioTermsDirty();
            await NotifyAudioTermPreviewChangedAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Stable partition of _audioTermItems: enabled terms first, then disabled ones, each group
        /// keeping its previous relative order.
        /// </summary>
        private void NormalizeTermOrder()
        {
            var enabledTerms = _audioTermItems.Where(t => !t.IsDisabled).ToList();
            var disabledTerms = _audioTermItems.Where(t => t.IsDisabled).ToList();

            _audioTermItems.Clear();
            _audioTermItems.AddRange(enabledTerms);
            _audioTermItems.AddRange(disabledTerms);
        }

        /// <summary>
        /// Rebuilds the working list from stored items sorted by SortOrder and then partitioned. It
        /// runs on every opening of the term modal, so unsaved edits from an earlier opening that
        /// failed to save are replaced by the stored state.
        /// </summary>
        private async Task LoadAudioTermsAsync()
        {
            var list = SettingsService.GetAudioTermItems()
                .OrderBy(i => i.SortOrder)
                .Select(i => new TermItem(i.Id, i.Title, i.IsDisabled, i.Width))
                .ToList();

            _audioTermItems.Clear();
            _audioTermItems.AddRange(list);
            NormalizeTermOrder();
            // The freshly loaded list is treated as matching storage, so closing without edits
            // does not write.
            _audioTermsDirty = false;
            await Task.CompletedTask;
        }

        /// <summary>
        /// Builds a snapshot and writes it through SettingsService. Any exception thrown by the
        /// save reaches PersistAudioTermsAsync, which catches it.
        /// </summary>
        private async Task SaveAudioTermsAsync()
        {
            var items = BuildAudioTermItemsSnapshot();

            SettingsService.SaveAudioTermItems(items);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns true when nothing is dirty or the save succeeded, and false when saving threw.
        /// On failure the dirty flag stays set, so a later close or language switch tries again.
        /// The owner is notified through OnAudioTermSettingsChanged only after a successful write.
        /// </summary>
        private async Task<bool> PersistAudioTermsAsync()
        {
            if (!_audioTermsDirty)
            {
                return true;
            }

            try
            {
                await SaveAudioTermsAsync();
                _audioTermsDirty = false;
                await OnAudioTermSettingsChanged.InvokeAsync();
                return true;
            }
            catch (Exception ex)
            {
                // The log entry records the exception, the term count and the full order from
                // DescribeAudioTermOrder, so the failed state can be reconstructed.
                Log.Info($"音频词条保存失败,原因:{ex},词条数量:{_audioTermItems.Count},当前顺序:{DescribeAudioTermOrder()}");
                return false;
            }
        }

        private void MarkAudioTermsDirty()
        {
            _audioTermsDirty = true;
        }

        /// <summary>
        /// Sends a fresh snapshot to the owner when a handler is set. It completes synchronously
        /// and returns a finished task only to fit the async call sites.
        /// </summary>
        private Task NotifyAudioTermPreviewChangedAsync()
        {
            OnAudioTermPreviewChanged?.Invoke(BuildAudioTermItemsSnapshot());
            return Task.CompletedTask;
        }

        /// <summary>
        /// Converts the working list into AudioTermItem objects with SortOrder equal to the list
        /// index. Because of the partition, enabled terms get lower SortOrder values than disabled
        /// ones. Example: [17,1,5] with 5 disabled gives SortOrder 0, 1 and 2.
        /// </summary>
        private List<AudioTermItem> BuildAudioTermItemsSnapshot()
        {
            return _audioTermItems.Select((term, index) => new AudioTermItem
            {
                Id = term.Id,
                Title = term.Title,
                IsDisabled = term.IsDisabled,
                SortOrder = index,
                Width = term.Width
            }).ToList();
        }

        /// <summary>
        /// Produces a log string with one entry per term, separated by "|". Example:
        /// 0:17:&lt;title&gt;:disabled=False:width=56|1:1:&lt;title&gt;:disabled=False:width=240.
        /// </summary>
        private string DescribeAudioTermOrder()
        {
            return string.Join("|", _audioTermItems.Select((term, index) =>
                $"{index}:{term.Id}:{term.Title}:disabled={term.IsDisabled}:width={term.Width}"));
        }

        /// <summary>
        /// Public so the keyboard shortcut handler can open the help modal. It requests a render
        /// through InvokeAsync because it may be called outside a Blazor event.
        /// </summary>
        public async Task OpenShortcutHelpFromShortcutAsync()
        {
            await NotifyInteractionAsync();
            _showHelpMenu = false;
            _showShortcutModal = true;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The menu item reuses the shortcut path, so both routes notify interaction, close the
        /// help menu and re-render the same way.
        /// </summary>
        private Task OpenShortcutHelp()
        {
            return OpenShortcutHelpFromShortcutAsync();
        }

        /// <summary>
        /// Relies on the re-render that follows the Blazor click event, so it does not call
        /// StateHasChanged itself.
        /// </summary>
        private async Task OpenSearchGuide()
        {
            await NotifyInteractionAsync();
            _showHelpMenu = false;
            _showSearchGuideModal = true;
        }

        /// <summary>
        /// The version request is awaited before the modal flag is set. The modal therefore opens
        /// with the refreshed values, or with the previous ones if the request failed.
        /// </summary>
        private async Task OpenVersionInfo()
        {
            await NotifyInteractionAsync();
            _showHelpMenu = false;
            await LoadVersionInfoAsync();
            _showVersionInfoModal = true;
        }

        private void CloseShortcutModal()
        {
            _showShortcutModal = false;
        }

        private void CloseSearchGuideModal()
        {
            _showSearchGuideModal = false;
        }

        private void CloseVersionInfoModal()
        {
            _showVersionInfoModal = false;
        }

        /// <summary>
        /// A blank URL, possible only if the field was emptied, is skipped instead of being passed
        /// to Launcher.
        /// </summary>
        private async Task OpenOfficialWebsiteAsync()
        {
            if (string.IsNullOrWhiteSpace(_officialWebsiteUrl))
            {
                return;
            }

            await Launcher.Default.OpenAsync(_officialWebsiteUrl);
        }

        private Task OpenTiktokWebsiteAsync()
        {
            return Launcher.Default.OpenAsync(_douyinUrl);
        }

        private Task OpenXiaohongshuWebsiteAsync()
        {
            return Launcher.Default.OpenAsync(_xiaohongshuUrl);
        }

        private Task OpenBilibiliWebsiteAsync()
        {
            return Launcher.Default.OpenAsync(_bilibiliUrl);
        }

        /// <summary>
        /// Fetches version and contact details and copies over only the non-blank fields. A failed
        /// HTTP status, a null result or a nonzero error code returns without changes, and
        /// exceptions are logged, so opening the modal never throws from here.
        /// </summary>
        private async Task LoadVersionInfoAsync()
        {
            try
            {
                string url = "https://" + APIUrl.VersionInfo;

                HttpResponseMessage response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    return;
                }

                string json = await response.Content.ReadAsStringAsync();
                VersionInfoResponse result =
                    JsonSerializer.Deserialize(json, ProtocolJsonSerializerContext.Default.VersionInfoResponse);
                // ErrorCode.None is the only value accepted as success. Any other code keeps the
                // current texts.
                if (result == null || result.errorCode != ErrorCode.None)
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(result.latestVersion))
                {
                    _versionNumber = result.latestVersion;
                }

                if (!string.IsNullOrWhiteSpace(result.officialWebsite))
                {
                    _officialWebsiteText = result.officialWebsite;
                }

                if (!string.IsNullOrWhiteSpace(result.officialWebsiteUrl))
                {
                    _officialWebsiteUrl = result.officialWebsiteUrl;
                }

                if (!string.IsNullOrWhiteSpace(result.contactEmail))
                {
                    _supportValue = result.contactEmail;
                }

                if (!string.IsNullOrWhiteSpace(result.aboutUs))
                {
                    _aboutUsValue = result.aboutUs;
                }

                if (!string.IsNullOrWhiteSpace(result.contactEmail))
                {
                    _contactValue = result.contactEmail;
                }

                if (!string.IsNullOrWhiteSpace(result.douyinUrl))
                {
                    _douyinUrl = result.douyinUrl;
                }

                if (!string.IsNullOrWhiteSpace(result.xiaohongshuUrl))
                {
                    _xiaohongshuUrl = result.xiaohongshuUrl;
                }

                if (!string.IsNullOrWhiteSpace(result.bilibiliUrl))
                {
                    _bilibiliUrl = result.bilibiliUrl;
                }
            }
            catch (Exception ex)
            {
                Log.Info("版本信息获取失败:" + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes to the static VIP event. DisposeAsync removes the handler so a disposed
        /// instance is not kept alive or called later.
        /// </summary>
        protected override void OnInitialized()
        {
            UserSystem.VipStateChanged += HandleVipStateChanged;
        }

        /// <summary>
        /// Runs setup only after the first render, because _searchInputRef points to a real element
        /// only from then on. Users without VIP are moved to global, non-exclude search, and the
        /// owner is notified only if one of those flags actually changed.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "/js/MainTabBar.js");
                _searchImeDotNetRef = DotNetObjectReference.Create(this);
                // Gives the JS module a handle to this component, through which it can call the
                // [JSInvokable] search methods.
                await _jsModule.InvokeVoidAsync("bindSearchIme", _searchInputRef, _searchImeDotNetRef);

                if (!IsVipAvailable)
                {
                    var changed = false;

                    if (!_isGlobalSearch)
                    {
                        _isGlobalSearch = true;
                        changed = true;
                    }

                    if (_isExcludeMode)
                    {
                        _isExcludeMode = false;
                        changed = true;
                    }

                    if (changed)
                    {
                        await NotifySearchChangedAsync();
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the VIP handler first, so a state change during teardown cannot schedule work on
        /// this instance. Each JS call is wrapped on its own, so a failing destroy call still lets
        /// the module be disposed.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            UserSystem.VipStateChanged -= HandleVipStateChanged;

            if (_jsModule != null)
            {
                try
                {
                    await _jsModule.InvokeVoidAsync("destroySearchIme");
                }
                catch
                {
                    // ignore
                }

                try
                {
                    await _jsModule.DisposeAsync();
                }
                catch
                {
                    // ignore
                }
            }

            // The sortable binding is released even when the search module was never imported,
            // and so is the module kept for later openings.
            await DisposeSortableAsync();
            // The click-swap module has already been unbound by DisposeSortableAsync, so only the
            // module handle itself remains to release here.
            if (_sortableJs != null)
            {
                try
                {
                    await _sortableJs.DisposeAsync();
                }
                catch
                {
                    // ignore
                }
            }

            // The search reference is disposed after the JS unbinding that may still hold it.
            _searchImeDotNetRef?.Dispose();
            _searchImeDotNetRef = null;
        }

        /// <summary>
        /// The event may be raised off the renderer's context, so the work is dispatched through
        /// InvokeAsync. The returned task is discarded on purpose so the event source is not
        /// blocked.
        /// </summary>
        private void HandleVipStateChanged()
        {
            _ = InvokeAsync(ApplyVipSearchStateAsync);
        }

        /// <summary>
        /// For VIP users this only re-renders to update badges and locks. Otherwise it restores
        /// global scope, leaves exclude mode and removes every exclude tag. The owner is notified
        /// only when one of those changed, but a render happens in every case.
        /// </summary>
        private async Task ApplyVipSearchStateAsync()
        {
            if (IsVipAvailable)
            {
                await InvokeAsync(StateHasChanged);
                return;
            }

            var changed = false;

            if (!_isGlobalSearch)
            {
                _isGlobalSearch = true;
                changed = true;
            }

            if (_isExcludeMode)
            {
                _isExcludeMode = false;
                changed = true;
            }

            if (_tags.RemoveAll(tag => tag.IsExclude) > 0)
            {
                changed = true;
            }

            if (changed)
            {
                await NotifySearchChangedAsync();
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The local flag only chooses the button's CSS class. It is flipped alongside the window
        /// toggle and never read back from the window.
        /// </summary>
        private void OnPinClicked()
        {
            _isPinned = !_isPinned;
            MacWindowPinner.ToggleMainWindowAlwaysOnTop();
        }

        /// <summary>
        /// Does nothing outside Mac Catalyst, the only platform where BuildRenderTree draws the pin
        /// button.
        /// </summary>
        public async Task ToggleWindowPinFromShortcutAsync()
        {
            if (!OperatingSystem.IsMacCatalyst())
            {
                return;
            }

            OnPinClicked();
            await InvokeAsync(StateHasChanged);
        }


        /// <summary>
        /// Opening the library menu closes the settings and help menus. Closing it leaves them as
        /// they are.
        /// </summary>
        private async Task ToggleLibraryMenu()
        {
            await NotifyInteractionAsync();
            _showLibraryMenu = !_showLibraryMenu;

            if (_showLibraryMenu)
            {
                _showSettingsMenu = false;
                _showHelpMenu = false;
            }
        }

        private async Task ToggleSettingsMenu()
        {
            await NotifyInteractionAsync();
            _showSettingsMenu = !_showSettingsMenu;

            if (_showSettingsMenu)
            {
                _showLibraryMenu = false;
                _showHelpMenu = false;
            }
        }

        private async Task ToggleHelpMenu()
        {
            await NotifyInteractionAsync();
            _showHelpMenu = !_showHelpMenu;

            if (_showHelpMenu)
            {
                _showLibraryMenu = false;
                _showSettingsMenu = false;
            }
        }

        /// <summary>
        /// Bound to the whole bar's onclick. Menu buttons and submenus stop click propagation, so
        /// their clicks do not reach this handler and reclose the menu they just opened.
        /// </summary>
        private async Task HideMenus()
        {
            await NotifyInteractionAsync();
            _showLibraryMenu = false;
            _showSettingsMenu = false;
            _showHelpMenu = false;
        }

        /// <summary>
        /// Closes the menu first, then imports through the current main directory view. Without a
        /// main page or directory it just returns.
        /// </summary>
        private async Task ImportLibraryFromTabBar()
        {
            await NotifyInteractionAsync();
            _showLibraryMenu = false;

            var mainPage = WindowBase<MainWindow, MainPage>.Instance;
            var directory = mainPage?.CurrentMainDirectory;
            if (directory == null)
            {
                return;
            }

            await directory.ImportLibrary();
        }

        private async Task UpdateSelectedLibraryFromTabBar()
        {
            await NotifyInteractionAsync();
            _showLibraryMenu = false;

            var mainPage = WindowBase<MainWindow, MainPage>.Instance;
            var directory = mainPage?.CurrentMainDirectory;
            if (directory == null)
            {
                return;
            }

            await directory.UpdateSelectedLibrary();
        }

        /// <summary>
        /// Both the directory view and the content view must exist. The content view then shows a
        /// confirmation toast instead of starting the update directly.
        /// </summary>
        private async Task UpdateAllLibrariesFromTabBar()
        {
            await NotifyInteractionAsync();
            _showLibraryMenu = false;

            var mainPage = WindowBase<MainWindow, MainPage>.Instance;
            var directory = mainPage?.CurrentMainDirectory;
            var content = mainPage?.CurrentMain;
            if (directory == null || content == null)
            {
                return;
            }

            await content.ShowUpdateAllLibrariesConfirmToastAsync();
        }

        /// <summary>
        /// Forces a fresh user-info refresh before opening the account window and stops if a ban or
        /// a login invalidation is pending. Any existing user window is closed before a new one is
        /// shown with the main window.
        /// </summary>
        private async Task UserInfo()
        {
            await NotifyInteractionAsync();

            await UserSystem.RefreshUserInfoAsync(true);

            if (UserSystem.IsAccountBanPending || UserSystem.IsLoginInvalidationPending)
            {
                return;
            }

            WindowBase<UserWindow, CommonPage>.Instance?.Close();
            new UserWindow().Show(true, WindowBase<MainWindow, MainPage>.Instance);
        }

        private async Task OpenLanguageSettings()
        {
            await NotifyInteractionAsync();
            _showSettingsMenu = false;
            _showLanguageModal = true;
        }

        private async Task OpenAudioTermManager()
        {
            await OpenAudioTermManagerAsync();
        }

        /// <summary>
        /// Public entry for both the menu and shortcuts. The owner hears about the opening first,
        /// then the flag is set, the JS bind is deferred until the child reports its grid, and the
        /// terms are reloaded from storage before the render.
        /// </summary>
        public async Task OpenAudioTermManagerAsync()
        {
            await NotifyInteractionAsync();
            await OnAudioTermManagerOpening.InvokeAsync();
            _showSettingsMenu = false;
            _showAudioTermModal = true;

            // 弹窗打开后再初始化（此时 termGrid 才真正存在）
            _pendingSortableInit = true;

            await LoadAudioTermsAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task OpenMoreSettings()
        {
            await NotifyInteractionAsync();
            _showSettingsMenu = false;
            _showMoreSettingsModal = true;
            // LoadUserSettingsAsync ends with its own render request, so the modal shows the
            // loaded values without another call here.
            await LoadUserSettingsAsync();
        }

        /// <summary>
        /// Shortcut path: the same steps as OpenMoreSettings without the interaction notification,
        /// followed by an explicit render because no Blazor event triggered it.
        /// </summary>
        public async Task OpenMoreSettingsFromShortcutAsync()
        {
            _showSettingsMenu = false;
            _showMoreSettingsModal = true;
            await LoadUserSettingsAsync();
            await InvokeAsync(StateHasChanged);
        }

        private void CloseLanguageModal()
        {
            _showLanguageModal = false;
        }

        /// <summary>
        /// Hides the modal and releases the JS binding before saving. wasOpen makes a second call,
        /// for example from the shortcut closer, skip both the closed callback and the save.
        /// </summary>
        private async Task CloseAudioTermModal()
        {
            var wasOpen = _showAudioTermModal;
            _showAudioTermModal = false;
            _pendingSortableInit = false;
            await DisposeSortableAsync();

            if (wasOpen)
            {
                await OnAudioTermManagerClosed.InvokeAsync();
                await PersistAudioTermsAsync();
            }
        }

        /// <summary>
        /// Closes every modal at once and returns early when none is open. The term modal is closed
        /// through its own method so its pending changes are saved. Menus are left to
        /// CloseMenusFromOutsideAsync.
        /// </summary>
        public async Task ClosePopupFromShortcutAsync()
        {
            var hasPopupOpen =
                _showLanguageModal ||
                _showAudioTermModal ||
                _showMoreSettingsModal ||
                _showShortcutModal ||
                _showSearchGuideModal ||
                _showVersionInfoModal;

            if (!hasPopupOpen)
            {
                return;
            }

            if (_showAudioTermModal)
            {
                await CloseAudioTermModal();
            }

            _showLanguageModal = false;
            CloseMoreSettingsModal();
            CloseShortcutModal();
            CloseSearchGuideModal();
            CloseVersionInfoModal();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Closing the modal also clears both of its sub-menus, so it reopens with them collapsed.
        /// </summary>
        private void CloseMoreSettingsModal()
        {
            _showMoreSettingsModal = false;
            _showTriggerModeMenu = false;
            _showWaveformDensityMenu = false;
        }

        private void CloseMoreSettingsMenus()
        {
            _showTriggerModeMenu = false;
            _showWaveformDensityMenu = false;
        }

        /// <summary>
        /// Pending term changes are saved before switching. If that save fails, the language, the
        /// app state and the open modal all stay as they were, and the abort is logged with the
        /// target language.
        /// </summary>
        private async Task SetLanguage(LanguageType languageType)
        {
            if (!await PersistAudioTermsAsync())
            {
                Log.Info($"切换语言中止,原因:音频词条保存失败,目标语言:{languageType}");
                return;
            }

            LocalizationSystem.SetLanguage(languageType);
            AppStateService.SetLanguageType(languageType);
            _showLanguageModal = false;
        }

        private void ToggleTriggerModeMenu()
        {
            _showTriggerModeMenu = !_showTriggerModeMenu;

            if (_showTriggerModeMenu)
            {
                _showWaveformDensityMenu = false;
            }
        }

        /// <summary>
        /// Every trigger-mode choice saves the complete settings set and notifies the owner through
        /// OnTriggerPlayModeChanged.
        /// </summary>
        private async Task SetTriggerPlayModeAsync(string mode)
        {
            _triggerPlayMode = mode;
            _showTriggerModeMenu = false;
            await SaveUserSettingsAsync();
        }

        private void ToggleWaveformDensityMenu()
        {
            _showWaveformDensityMenu = !_showWaveformDensityMenu;

            if (_showWaveformDensityMenu)
            {
                _showTriggerModeMenu = false;
            }
        }

        private async Task SetAutoStartAsync(bool enabled)
        {
            _autoStartEnabled = false;
            await SaveUserSettingsAsync();
        }

        private async Task SetExportSaveAsync(bool enabled)
        {
            _exportSaveEnabled = enabled;
            await SaveUserSettingsAsync();
        }

        /// <summary>
        /// A background refresh of VIP usage runs only for VIP users. For others,
        /// SaveUserSettingsAsync forces the value back to true, so choosing false has no lasting
        /// effect.
        /// </summary>
        private async Task SetVipBadgeEnabledAsync(bool enabled)
        {
            if (IsVipAvailable)
            {
                UserSystem.RefreshUserInfoForVipUsageInBackground();
            }
            _vipBadgeEnabled = enabled;
            await SaveUserSettingsAsync();
        }

        private async Task SetWaveformDensityLevelAsync(WaveformDensityLevel level)
        {
            _waveformDensityLevel = level;
            _showWaveformDensityMenu = false;
            await SaveUserSettingsAsync();
        }

        /// <summary>
        /// Medium and High map to their own texts. Every other level, including Low, shows the low
        /// text.
        /// </summary>
        private string GetWaveformDensityText()
        {
            switch (_waveformDensityLevel)
            {
                case WaveformDensityLevel.Medium:
                    return "中";
                case WaveformDensityLevel.High:
                    return "高";
                default:
                    return "低";
            }
        }

        /// <summary>
        /// Ignored for non-VIP users. Otherwise the value is clamped to at least 1, so 0 or -5
        /// becomes 1, and there is no upper bound before saving.
        /// </summary>
        private Task OnHistoryLimitChanged(int value)
        {
            if (!IsHistoryLimitEditable)
            {
                return Task.CompletedTask;
            }

            UserSystem.RefreshUserInfoForVipUsageInBackground();
            _historyLimit = Math.Max(1, value);
            return SaveUserSettingsAsync();
        }

        /// <summary>
        /// Same gate and lower clamp as the history limit. For example, 0 is stored as 1.
        /// </summary>
        private Task OnExportBackupMaxCountChanged(int value)
        {
            if (!IsExportBackupLimitEditable)
            {
                return Task.CompletedTask;
            }

            UserSystem.RefreshUserInfoForVipUsageInBackground();
            _exportBackupMaxCount = Math.Max(1, value);
            return SaveUserSettingsAsync();
        }

        /// <summary>
        /// Same gate and lower clamp as the other backup limit, applied to the size in megabytes.
        /// </summary>
        private Task OnExportBackupMaxSizeMbChanged(int value)
        {
            if (!IsExportBackupLimitEditable)
            {
                return Task.CompletedTask;
            }

            UserSystem.RefreshUserInfoForVipUsageInBackground();
            _exportBackupMaxSizeMb = Math.Max(1, value);
            return SaveUserSettingsAsync();
        }

        /// <summary>
        /// Copies stored settings into the fields. For the three VIP limits, non-VIP users always
        /// get 20, 10 and 50, and VIP users get those same values when the stored one is zero or
        /// less. Example: a VIP with a stored HistoryLimit of 0 gets 20, and a non-VIP with a
        /// stored 50 also gets 20. The user data path is computed, not read from the stored
        /// settings.
        /// </summary>
        private async Task LoadUserSettingsAsync()
        {
            var settings = SettingsService.GetAudioUserSettings();
            _triggerPlayMode = string.IsNullOrWhiteSpace(settings.TriggerPlayMode)
                ? "鼠标双击播放"
                : settings.TriggerPlayMode;
            _playbackDevice = settings.PlaybackDevice;
            _autoStartEnabled = false;
            _historyLimit = IsVipAvailable ? (settings.HistoryLimit > 0 ? settings.HistoryLimit : 20) : 20;
            _exportSaveEnabled = settings.ExportSaveEnabled;
            _exportBackupMaxCount = IsVipAvailable ? (settings.ExportBackupMaxCount > 0 ? settings.ExportBackupMaxCount : 10) : 10;
            _exportBackupMaxSizeMb = IsVipAvailable ? (settings.ExportBackupMaxSizeMb > 0 ? settings.ExportBackupMaxSizeMb : 50) : 50;
            _exportFormat = settings.ExportFormat;
            _exportBit = settings.ExportBit;
            _exportHz = settings.ExportHz;
            _exportPath = settings.ExportPath;
            _userDataPath = GetCurrentUserDataPath();
            _skinStyle = settings.SkinStyle;
            _waveformDensityLevel = settings.WaveformDensityLevel;
            _vipBadgeEnabled = settings.VipBadgeEnabled;
            if (!IsVipAvailable)
            {
                _vipBadgeEnabled = true;
            }
            // The applied badge state prefers the live user state and falls back to the value just
            // loaded when no user state exists.
            _appliedVipBadgeEnabled = UserSystem.userState?.VipBadgeEnabled ?? _vipBadgeEnabled;
            UpdatePathWarnings();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Writes the whole settings set, not only the changed field. Non-VIP users get fixed
        /// limits and a forced-on badge, VIP limits are clamped to at least 1, and the user data
        /// path is recomputed. The badge value is then pushed to UserSystem, and the owner receives
        /// both callbacks in order.
        /// </summary>
        private async Task SaveUserSettingsAsync()
        {
            if (!IsVipAvailable)
            {
                _vipBadgeEnabled = true;
            }
            var settings = new AudioUserSettings
            {
                TriggerPlayMode = _triggerPlayMode,
                PlaybackDevice = _playbackDevice,
                AutoStartEnabled = false,
                HistoryLimit = IsVipAvailable ? Math.Max(1, _historyLimit) : 20,
                ExportSaveEnabled = _exportSaveEnabled,
                ExportBackupMaxCount = IsVipAvailable ? Math.Max(1, _exportBackupMaxCount) : 10,
                ExportBackupMaxSizeMb = IsVipAvailable ? Math.Max(1, _exportBackupMaxSizeMb) : 50,
                ExportFormat = _exportFormat,
                ExportBit = _exportBit,
                ExportHz = _exportHz,
                ExportPath = _exportPath,
                UserDataPath = GetCurrentUserDataPath(),
                SkinStyle = _skinStyle,
                WaveformDensityLevel = _waveformDensityLevel,
                VipBadgeEnabled = _vipBadgeEnabled
            };

            // The save is synchronous, so the applied badge and the callbacks below only run after
            // it returns without throwing.
            SettingsService.SaveAudioUserSettings(settings);
            _appliedVipBadgeEnabled = _vipBadgeEnabled;
            UserSystem.SetVipBadgeEnabled(_vipBadgeEnabled);
            await OnTriggerPlayModeChanged.InvokeAsync(_triggerPlayMode);
            await OnUserSettingsChanged.InvokeAsync();
            await Task.CompletedTask;
        }

        private async Task SaveAndCloseUserSettingsAsync()
        {
            await SaveUserSettingsAsync();
            CloseMoreSettingsModal();
        }

        /// <summary>
        /// Resets every field to its defaults, including an empty export path, recomputes the path
        /// warnings, then saves. The save applies the VIP restrictions again.
        /// </summary>
        private async Task RestoreUserSettingsDefaultsAsync()
        {
            _triggerPlayMode = "鼠标双击播放";
            _playbackDevice = "默认";
            _autoStartEnabled = false;
            _historyLimit = 20;
            _exportSaveEnabled = true;
            _exportBackupMaxCount = 10;
            _exportBackupMaxSizeMb = 50;
            _exportFormat = "WAV";
            _exportBit = 24;
            _exportHz = "48kHz";
            _exportPath = string.Empty;
            _userDataPath = GetCurrentUserDataPath();
            _skinStyle = "默认";
            _waveformDensityLevel = WaveformDensityLevel.High;
            _vipBadgeEnabled = true;
            UpdatePathWarnings();
            await SaveUserSettingsAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A cancelled or failed pick leaves the export path unchanged. On success, folder access
        /// is registered before the new path is checked and saved.
        /// </summary>
        private async Task PickExportPathAsync()
        {
            var result = await FolderPickerSystem.PickAsync(CancellationToken.None);
            if (result.IsSuccessful && result.Folder != null)
            {
                _exportPath = result.Folder.Path;
                ExternalFolderAccessSystem.RegisterFolderAccess(_exportPath);
                UpdatePathWarnings();
                await SaveUserSettingsAsync();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// An empty or blank path never shows a warning. The export path is checked as a directory
        /// and the user data path as a file, because the latter names the database file.
        /// </summary>
        private void UpdatePathWarnings()
        {
            _showExportPathWarning = !string.IsNullOrWhiteSpace(_exportPath) && !Directory.Exists(_exportPath);
            _showUserDataPathWarning = !string.IsNullOrWhiteSpace(_userDataPath) && !File.Exists(_userDataPath);
        }

        /// <summary>
        /// Joins the database file name with AppDbContext.DbPath, or with the app data directory
        /// when DbPath is blank. The result is always a full file path, never a folder.
        /// </summary>
        private static string GetCurrentUserDataPath()
        {
            var dbFile = "SoundManageDB.db";
            var folder = string.IsNullOrWhiteSpace(AppDbContext.DbPath)
                ? FileSystem.AppDataDirectory
                : AppDbContext.DbPath;
            return Path.Combine(folder, dbFile);
        }




        private Task SelectTriggerPlayModeSingle()
        {
            return SetTriggerPlayModeAsync("鼠标单击播放");
        }

        private Task SelectTriggerPlayModeDouble()
        {
            return SetTriggerPlayModeAsync("鼠标双击播放");
        }

        private Task SelectTriggerPlayModeHover()
        {
            return SetTriggerPlayModeAsync("鼠标悬停播放");
        }

        /// <summary>
        /// A missing user state counts as non-VIP, so every gate below is closed until user info is
        /// available.
        /// </summary>
        private bool IsVipAvailable => UserSystem.userState?.IsVip == true;
        private bool IsVipBadgeSettingEditable => IsVipAvailable;
        private bool IsHistoryLimitEditable => IsVipAvailable;
        private bool IsExportBackupLimitEditable => IsVipAvailable;
        /// <summary>
        /// Non-VIP users always see the badges, rendered as buttons that open the account window.
        /// VIP users see them only while the applied badge setting is on.
        /// </summary>
        private bool ShouldShowVipBadge => !IsVipAvailable || _appliedVipBadgeEnabled;
        /// <summary>
        /// Evaluated on each render against the current main page, so the update-selected item
        /// enables itself once a directory is selected.
        /// </summary>
        private bool HasSelectedDirectory => WindowBase<MainWindow, MainPage>.Instance?.CurrentMainDirectory?.HasSelectedDirectory == true;
        private bool CanUpdateSelectedLibrary => HasSelectedDirectory;
        private bool ShouldShowUpdateSelectedVipBadge => ShouldShowVipBadge && HasSelectedDirectory;

        /// <summary>
        /// Closes every menu and sub-menu but no modal. It re-renders only when at least one menu
        /// was open, so outside clicks with nothing open cost no render.
        /// </summary>
        public async Task CloseMenusFromOutsideAsync()
        {
            var changed =
                _showLibraryMenu ||
                _showSettingsMenu ||
                _showHelpMenu ||
                _showTriggerModeMenu ||
                _showWaveformDensityMenu;

            _showLibraryMenu = false;
            _showSettingsMenu = false;
            _showHelpMenu = false;
            _showTriggerModeMenu = false;
            _showWaveformDensityMenu = false;

            if (changed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }



        private Task NotifyInteractionAsync()
        {
            return OnInteraction.InvokeAsync();
        }

        /// <summary>
        /// The module is imported here if the first render has not stored it yet, so a shortcut can
        /// focus the input early.
        /// </summary>
        public async Task FocusSearchInputFromShortcutAsync()
        {
            if (_jsModule == null)
            {
                _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "/js/MainTabBar.js");
            }

            await _jsModule.InvokeVoidAsync("focusElement", _searchInputRef);
        }

        /// <summary>
        /// Wheel events over the tag strip are forwarded to JS scrolling. They are ignored before
        /// the module is imported, and deltas smaller than 0.5 in magnitude are dropped.
        /// </summary>
        private async Task OnTagsWheel(WheelEventArgs e)
        {
            if (_jsModule == null)
            {
                return;
            }

            // DeltaY 这里统一传给 JS
            if (Math.Abs(e.DeltaY) < 0.5)
            {
                return;
            }

            await _jsModule.InvokeVoidAsync("scrollTags", _tagsScrollRef, e.DeltaY);
        }


        // ==== 搜索栏状态 ====
        private readonly List<SearchTag> _tags = new();
        /// <summary>
        /// The text currently in the input, kept in sync from JS callbacks, not from a Blazor
        /// binding.
        /// </summary>
        private string _inputText = string.Empty;
        /// <summary>
        /// Starts in global scope. Local scope needs VIP and a positive CurrentFolderId before
        /// suggestions can be fetched.
        /// </summary>
        private bool _isGlobalSearch = true;
        private readonly List<string> _searchSuggestions = new();
        private bool _showSearchSuggestions;
        /// <summary>
        /// Shared cancellation counter. Each refresh, blur, composition start and applied
        /// suggestion increments it, and a delayed task continues only if the value it took is
        /// still current.
        /// </summary>
        private int _suggestionRequestVersion;
        /// <summary>
        /// -1 means no suggestion is highlighted. Any other value is an index into
        /// _searchSuggestions.
        /// </summary>
        private int _activeSuggestionIndex = -1;
        private bool _isExcludeMode;
        /// <summary>
        /// True while an IME composition is in progress. While it is set, input and key handlers
        /// ignore everything so partial text is neither searched nor turned into tags.
        /// </summary>
        private bool _isSearchComposing;


        private ElementReference _tagsScrollRef;
        private ElementReference _searchInputRef;
        private IJSObjectReference? _jsModule;
        private DotNetObjectReference<MainTabBar>? _searchImeDotNetRef;

        /// <summary>
        /// Handles keys in a fixed order: Escape, then navigation within visible suggestions, then
        /// Backspace, then Enter. Navigation wraps around. With 3 suggestions, ArrowDown moves -1
        /// to 0 and 2 to 0, and ArrowUp moves -1 or 0 to 2.
        /// </summary>
        private async Task HandleSearchInputKeyDownAsync(string key)
        {
            if (_isSearchComposing)
            {
                return;
            }

            if (key == "Escape")
            {
                HideSearchSuggestions();
                await InvokeAsync(StateHasChanged);
                return;
            }

            if (_showSearchSuggestions && _searchSuggestions.Count > 0)
            {
                if (key == "ArrowDown")
                {
                    _activeSuggestionIndex = (_activeSuggestionIndex + 1) % _searchSuggestions.Count;
                    await InvokeAsync(StateHasChanged);
                    return;
                }

                if (key == "ArrowUp")
                {
                    _activeSuggestionIndex = _activeSuggestionIndex <= 0
                        ? _searchSuggestions.Count - 1
                        : _activeSuggestionIndex - 1;
                    await InvokeAsync(StateHasChanged);
                    return;
                }

                // Enter with a highlighted suggestion applies that suggestion instead of the typed
                // text. Without a highlight, Enter falls through to the typed-text branch below.
                if (key == "Enter" && _activeSuggestionIndex >= 0 && _activeSuggestionIndex < _searchSuggestions.Count)
                {
                    await ApplySearchSuggestionAsync(_searchSuggestions[_activeSuggestionIndex]);
                    return;
                }
            }

            // Backspace always ends handling here. When there is text, deleting a character is
            // left to the input itself.
            if (key == "Backspace")
            {
                // 输入本来就是空的，且左边还有词条的时候，Backspace 删除最后一个词条
                if (string.IsNullOrEmpty(_inputText) && _tags.Count > 0)
                {
                    var last = _tags[^1];
                    RemoveTag(last);
                    await InvokeAsync(StateHasChanged);
                }

                return;
            }

            // Enter turns the trimmed text into one tag per keyword, clears the input and hides
            // suggestions. Blank text does nothing.
            if (key == "Enter")
            {
                var text = _inputText?.Trim();
                if (string.IsNullOrEmpty(text))
                {
                    return;
                }

                var keywords = SplitSearchKeywords(text);
                foreach (var keyword in keywords)
                {
                    AddTag(keyword);
                }

                _inputText = string.Empty;
                HideSearchSuggestions();

                await InvokeAsync(StateHasChanged);
                return;
            }
        }

        /// <summary>
        /// Ignored during IME composition. Otherwise it stores the text and starts a debounced
        /// suggestion refresh without awaiting it.
        /// </summary>
        private void HandleSearchInputChanged(string value)
        {
            if (_isSearchComposing)
            {
                return;
            }

            _inputText = value ?? string.Empty;
            _ = RefreshSearchSuggestionsAsync(_inputText);
        }

        /// <summary>
        /// Focusing the input refreshes suggestions for the current text. The version bump also
        /// cancels a blur-hide that is still waiting.
        /// </summary>
        private void OnSearchInputFocused(FocusEventArgs e)
        {
            _ = RefreshSearchSuggestionsAsync(_inputText);
        }

        /// <summary>
        /// Hides suggestions 120 ms after blur, unless another refresh or an applied suggestion
        /// bumps the version in between.
        /// </summary>
        private async Task OnSearchInputBlurred(FocusEventArgs e)
        {
            var version = ++_suggestionRequestVersion;
            await Task.Delay(120);
            if (version != _suggestionRequestVersion)
            {
                return;
            }

            HideSearchSuggestions();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Debounces suggestion lookups by 200 ms. Example: typing "a" then "ab" quickly gives
        /// versions 5 and 6, the first task sees 6 after its delay and returns, and only "ab" is
        /// queried. Empty text, or local scope with no folder, clears the list at once without a
        /// query.
        /// </summary>
        private async Task RefreshSearchSuggestionsAsync(string? text)
        {
            var version = ++_suggestionRequestVersion;
            var keyword = text?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(keyword) || (!_isGlobalSearch && CurrentFolderId <= 0))
            {
                ClearSearchSuggestions();
                await InvokeAsync(StateHasChanged);
                return;
            }

            await Task.Delay(200);
            if (version != _suggestionRequestVersion)
            {
                return;
            }

            // A null folder id asks for global suggestions. Otherwise the lookup is limited to the
            // current folder.
            var folderId = !_isGlobalSearch ? CurrentFolderId : (int?)null;
            List<string> suggestions;
            try
            {
                suggestions = await SoundSearchSystem.GetSearchSuggestionsAsync(keyword, folderId, false, 10);
            }
            catch (Exception ex)
            {
                // The log records only the keyword length, not the keyword itself, together with
                // the scope and the exception details.
                Log.Info($"Search suggestions failed. KeywordLength={keyword.Length}; IsGlobal={_isGlobalSearch}; FolderId={folderId}; Type={ex.GetType().Name}; Message={ex.Message}");
                // A lookup that has already been superseded does not clear the list that a newer
                // request may be filling.
                if (version != _suggestionRequestVersion)
                {
                    return;
                }

                ClearSearchSuggestions();
                await InvokeAsync(StateHasChanged);
                return;
            }

            if (version != _suggestionRequestVersion)
            {
                return;
            }

            // Blank suggestions are dropped, the dropdown opens only when something is left, and
            // the highlight resets so Enter does not pick a stale index.
            _searchSuggestions.Clear();
            _searchSuggestions.AddRange(suggestions.Where(s => !string.IsNullOrWhiteSpace(s)));
            _showSearchSuggestions = _searchSuggestions.Count > 0;
            _activeSuggestionIndex = -1;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Bumps the version first, so a pending lookup or blur-hide cannot reopen or hide the
        /// dropdown. The suggestion is split like typed text, and focus returns to the input
        /// afterwards.
        /// </summary>
        private async Task ApplySearchSuggestionAsync(string suggestion)
        {
            if (string.IsNullOrWhiteSpace(suggestion))
            {
                return;
            }

            _suggestionRequestVersion++;

            var keywords = SplitSearchKeywords(suggestion.Trim());
            foreach (var keyword in keywords)
            {
                AddTag(keyword);
            }

            _inputText = string.Empty;
            HideSearchSuggestions();
            await InvokeAsync(StateHasChanged);

            if (_jsModule == null)
            {
                _jsModule = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "/js/MainTabBar.js");
            }

            await _jsModule.InvokeVoidAsync("focusElement", _searchInputRef);
        }

        private void HideSearchSuggestions()
        {
            _showSearchSuggestions = false;
            _activeSuggestionIndex = -1;
        }

        private void ClearSearchSuggestions()
        {
            _searchSuggestions.Clear();
            HideSearchSuggestions();
        }

        /// <summary>
        /// Bumps the version so a lookup started before the composition does not show results for
        /// the old text.
        /// </summary>
        [JSInvokable]
        public void OnSearchCompositionStarted()
        {
            _isSearchComposing = true;
            _suggestionRequestVersion++;
        }

        /// <summary>
        /// Takes the committed text from JS, clears the composing flag and refreshes suggestions.
        /// The render goes through InvokeAsync because the call comes from JS.
        /// </summary>
        [JSInvokable]
        public void OnSearchCompositionEnded(string value)
        {
            _isSearchComposing = false;
            _inputText = value ?? string.Empty;
            _ = RefreshSearchSuggestionsAsync(_inputText);
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// JS-side input events take the same path as Blazor input handling, including the
        /// composition check.
        /// </summary>
        [JSInvokable]
        public void OnSearchNativeInput(string value)
        {
            HandleSearchInputChanged(value);
        }

        /// <summary>
        /// Syncs _inputText with the DOM value before handling the key, unless an IME composition
        /// is active, so Enter and Backspace see exactly what the user sees.
        /// </summary>
        [JSInvokable]
        public Task OnSearchNativeKeyDown(string key, string value)
        {
            if (!_isSearchComposing)
            {
                _inputText = value ?? string.Empty;
            }

            return HandleSearchInputKeyDownAsync(key);
        }

        /// <summary>
        /// Splits on spaces and underscores and drops empty pieces. Example: "rock_drum  kick "
        /// gives rock, drum and kick.
        /// </summary>
        private static IEnumerable<string> SplitSearchKeywords(string text)
        {
            return text.Split(new[] { ' ', '_' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>
        /// Skips text that already exists as a tag, compared without case, whether the existing tag
        /// is include or exclude. A new tag takes the exclude mode active when it is added. Each
        /// added tag notifies the owner separately, so Enter with three keywords sends three
        /// filters.
        /// </summary>
        private void AddTag(string text)
        {
            if (_tags.Any(t => string.Equals(t.Text, text, StringComparison.OrdinalIgnoreCase)))
            {
                // 避免重复词条
                return;
            }

            _tags.Add(new SearchTag
            {
                Text = text,
                IsExclude = _isExcludeMode
            });
            _ = NotifySearchChangedAsync();
        }

        /// <summary>
        /// The owner is notified only when the tag was actually in the list.
        /// </summary>
        private void RemoveTag(SearchTag tag)
        {
            if (_tags.Remove(tag))
            {
                _ = NotifySearchChangedAsync();
            }
        }

        /// <summary>
        /// Changes only how future tags are added. Existing tags keep their own flags, so no search
        /// notification is sent.
        /// </summary>
        private void ToggleExcludeMode()
        {
            _isExcludeMode = !_isExcludeMode;
        }

        /// <summary>
        /// Non-VIP users get the account window instead of the toggle. For VIP users, usage is
        /// reported in the background before toggling.
        /// </summary>
        private void HandleExcludeModeClick()
        {
            if (!IsVipAvailable)
            {
                _ = UserInfo();
                return;
            }

            UserSystem.RefreshUserInfoForVipUsageInBackground();
            ToggleExcludeMode();
        }

        /// <summary>
        /// Suggestions are cleared because they were fetched for the previous scope. The changed
        /// scope is then pushed to the owner.
        /// </summary>
        private void ToggleSearchScope()
        {
            _isGlobalSearch = !_isGlobalSearch;
            ClearSearchSuggestions();
            _ = NotifySearchChangedAsync();
        }

        private void HandleSearchScopeClick()
        {
            if (!IsVipAvailable)
            {
                _ = UserInfo();
                return;
            }

            UserSystem.RefreshUserInfoForVipUsageInBackground();
            ToggleSearchScope();
        }

        /// <summary>
        /// Local scope or any exclude tag counts as VIP feature use and triggers a background
        /// refresh. The filter gets copied tags, so the owner cannot change _tags through it.
        /// </summary>
        private async Task NotifySearchChangedAsync()
        {
            if (!_isGlobalSearch || _tags.Any(tag => tag.IsExclude))
            {
                UserSystem.RefreshUserInfoForVipUsageInBackground();
            }

            var filter = new SearchFilter
            {
                IsGlobal = _isGlobalSearch,
                Tags = _tags.Select(t => new SearchTag
                {
                    Text = t.Text,
                    IsExclude = t.IsExclude
                }).ToList()
            };

            await OnSearchChanged.InvokeAsync(filter);
        }

        /// <summary>
        /// Hand-written render tree. Sequence numbers identify each call site for Blazor's diffing
        /// and must stay fixed per site. Elements emitted inside loops reuse the same numbers on
        /// every iteration.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // ==== 顶部栏 ====
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "tabBar");
            // Any click on the bar that is not stopped by a menu closes all three menus through
            // HideMenus.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HideMenus));
            builder.OpenComponent<MainLogo>(3);
            builder.CloseComponent();

            if (OperatingSystem.IsMacCatalyst())
            {
                builder.OpenElement(4, "button");
                builder.AddAttribute(5, "class", "pin-button " + (_isPinned ? "pinned" : ""));
                builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPinClicked));
                builder.AddAttribute(7, "data-tooltip", LKeys.L("置顶"));
                builder.AddAttribute(8, "aria-label", LKeys.L("置顶"));
                builder.CloseElement();
            }

            builder.AddMarkupContent(9, "<div class=\"separator\">|</div>\r\n    ");

            // 文件库菜单
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "tabBarItem tabBarMenu");
            // Stops pointerdown inside a menu block from reaching ancestor listeners, while the
            // click stop on the button keeps HideMenus from running.
            builder.AddEventStopPropagationAttribute(12, "onpointerdown", true);
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "tabBarMenuButton tabBarItemWithArrow");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLibraryMenu));
            builder.AddEventStopPropagationAttribute(16, "onclick", true);
            builder.OpenElement(17, "span");
            builder.AddContent(18, LKeys.L("文件库"));
            builder.CloseElement();
            builder.AddMarkupContent(19, "\r\n            <span class=\"tabArrow\" aria-hidden=\"true\"></span>");
            builder.CloseElement();

            if (_showLibraryMenu)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "tabBarSubMenu");
                builder.AddEventStopPropagationAttribute(22, "onclick", true);

                builder.OpenElement(23, "button");
                builder.AddAttribute(24, "class", "tabBarSubMenuItem");
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportLibraryFromTabBar));
                builder.AddMarkupContent(26, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--import\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(27, "span");
                builder.AddContent(28, LKeys.L("导入库"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(29, "\r\n                ");

                builder.OpenElement(30, "button");
                // Without a selected directory the item is disabled and styled as disabled. With
                // one, it gets the VIP style.
                builder.AddAttribute(31, "class", "tabBarSubMenuItem " + (CanUpdateSelectedLibrary ? "tabBarSubMenuItem--vip" : "tabBarSubMenuItem--disabled"));
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateSelectedLibraryFromTabBar));
                builder.AddAttribute(33, "disabled", !CanUpdateSelectedLibrary);
                builder.AddMarkupContent(34, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--update-selected\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(35, "span");
                builder.AddContent(36, LKeys.L("更新指定库"));
                builder.CloseElement();

                // VIP users see a display-only badge. Non-VIP users get a button that opens the
                // account window, and it stops propagation so the update click handler on the
                // enclosing item is not triggered as well.
                if (ShouldShowUpdateSelectedVipBadge)
                {
                    if (IsVipAvailable)
                    {
                        builder.AddMarkupContent(37, "<span class=\"tabBarSubMenuVipBadge tabBarSubMenuVipBadge--display-only\" aria-hidden=\"true\"><img src=\"images/iconVIP.svg\" alt=\"VIP\" draggable=\"false\"></span>");
                    }
                    else
                    {
                        builder.OpenElement(38, "button");
                        builder.AddAttribute(39, "class", "tabBarSubMenuVipBadge");
                        builder.AddEventStopPropagationAttribute(40, "onclick", true);
                        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UserInfo));
                        builder.AddAttribute(42, "data-tooltip", "VIP");
                        builder.AddAttribute(43, "aria-label", "VIP");
                        builder.AddAttribute(44, "type", "button");
                        builder.AddMarkupContent(45, "<img src=\"images/iconVIP.svg\" alt=\"VIP\" draggable=\"false\">");
                        builder.CloseElement();
                    }
                }

                builder.CloseElement();
                builder.AddMarkupContent(46, "\r\n                ");

                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "tabBarSubMenuItem");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UpdateAllLibrariesFromTabBar));
                builder.AddMarkupContent(50, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--update-all\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(51, "span");
                builder.AddContent(52, LKeys.L("更新全部库"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n    ");

            // 设置菜单
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "tabBarItem tabBarMenu");
            builder.AddEventStopPropagationAttribute(56, "onpointerdown", true);
            builder.OpenElement(57, "button");
            builder.AddAttribute(58, "class", "tabBarMenuButton tabBarItemWithArrow");
            builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSettingsMenu));
            builder.AddEventStopPropagationAttribute(60, "onclick", true);
            builder.OpenElement(61, "span");
            builder.AddContent(62, LKeys.L("设置"));
            builder.CloseElement();
            builder.AddMarkupContent(63, "\r\n            <span class=\"tabArrow\" aria-hidden=\"true\"></span>");
            builder.CloseElement();

            if (_showSettingsMenu)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "tabBarSubMenu");
                builder.AddEventStopPropagationAttribute(66, "onclick", true);

                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "class", "tabBarSubMenuItem");
                builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenLanguageSettings));
                builder.AddMarkupContent(70, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--languages\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(71, "span");
                builder.AddContent(72, LKeys.L("语言"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(73, "\r\n                ");

                builder.OpenElement(74, "button");
                builder.AddAttribute(75, "class", "tabBarSubMenuItem");
                builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAudioTermManager));
                builder.AddMarkupContent(77, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--terms\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(78, "span");
                builder.AddContent(79, LKeys.L("音频词条管理"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(80, "\r\n                ");

                builder.OpenElement(81, "button");
                builder.AddAttribute(82, "class", "tabBarSubMenuItem");
                builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMoreSettings));
                builder.AddMarkupContent(84, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--settings\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(85, "span");
                builder.AddContent(86, LKeys.L("更多设置"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n    ");

            // 帮助菜单
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "tabBarItem tabBarMenu");
            builder.AddEventStopPropagationAttribute(90, "onpointerdown", true);
            builder.OpenElement(91, "button");
            builder.AddAttribute(92, "class", "tabBarMenuButton tabBarItemWithArrow");
            builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHelpMenu));
            builder.AddEventStopPropagationAttribute(94, "onclick", true);
            builder.OpenElement(95, "span");
            builder.AddContent(96, LKeys.L("帮助"));
            builder.CloseElement();
            builder.AddMarkupContent(97, "\r\n            <span class=\"tabArrow\" aria-hidden=\"true\"></span>");
            builder.CloseElement();

            if (_showHelpMenu)
            {
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "tabBarSubMenu");
                builder.AddEventStopPropagationAttribute(100, "onclick", true);

                builder.OpenElement(101, "button");
                builder.AddAttribute(102, "class", "tabBarSubMenuItem");
                builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenShortcutHelp));
                builder.AddMarkupContent(104, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--shortcuts\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(105, "span");
                builder.AddContent(106, LKeys.L("快捷键"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(107, "\r\n                ");

                builder.OpenElement(315, "button");
                builder.AddAttribute(316, "class", "tabBarSubMenuItem");
                builder.AddAttribute(317, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenSearchGuide));
                builder.AddMarkupContent(318, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--search-guide\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(319, "span");
                builder.AddContent(320, LKeys.L("搜索指引"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(321, "\r\n                ");

                builder.OpenElement(108, "button");
                builder.AddAttribute(109, "class", "tabBarSubMenuItem");
                builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenVersionInfo));
                builder.AddMarkupContent(111, "<span class=\"tabBarSubMenuIcon tabBarSubMenuIcon--version-info\" aria-hidden=\"true\"></span>\r\n                    ");
                builder.OpenElement(112, "span");
                builder.AddContent(113, LKeys.L("版本信息"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(114, "\r\n    ");

            // 账号
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "tabBarItem");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UserInfo));
            builder.AddContent(118, LKeys.L("账号"));
            builder.CloseElement();
            builder.AddMarkupContent(119, "\r\n    ");

            // 搜索栏
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "tabBarSearch");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "searchBox");
            builder.AddMarkupContent(124, "<span class=\"searchIcon\" aria-hidden=\"true\"></span>\r\n            ");

            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "searchTags");
            builder.AddAttribute(127, "onwheel", EventCallback.Factory.Create<WheelEventArgs>(this, OnTagsWheel));
            builder.AddElementReferenceCapture(128, value => _tagsScrollRef = value);

            // One chip per tag. The remove lambda captures this iteration's tag, so each button
            // removes its own tag.
            foreach (var tag in _tags)
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "searchTag " + (tag.IsExclude ? "exclude" : "include"));
                builder.OpenElement(131, "span");
                builder.AddAttribute(132, "class", "tagText");
                builder.AddContent(133, tag.Text);
                builder.CloseElement();
                builder.AddMarkupContent(134, "\r\n                        ");
                builder.OpenElement(135, "button");
                builder.AddAttribute(136, "class", "tagRemove");
                builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTag(tag)));
                builder.AddAttribute(138, "data-tooltip", LKeys.L("移除"));
                builder.AddAttribute(139, "aria-label", LKeys.L("移除"));
                builder.AddContent(140, "x");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(141, "\r\n            <div class=\"searchDivider\" aria-hidden=\"true\"></div>\r\n            ");

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "searchInputWrap");
            builder.OpenElement(144, "input");
            builder.AddAttribute(145, "class", "searchInput");
            builder.AddAttribute(146, "placeholder", LKeys.L("输入后回车添加关键词"));
            // Only the value is bound here, with no oninput or onkeydown attribute. Typed text and
            // keys arrive through the JSInvokable methods that the bound JS module calls.
            builder.AddAttribute(147, "value", _inputText);
            builder.AddAttribute(148, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchInputFocused));
            builder.AddAttribute(149, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnSearchInputBlurred));
            builder.AddElementReferenceCapture(150, value => _searchInputRef = value);
            builder.CloseElement();

            if (_showSearchSuggestions)
            {
                builder.OpenElement(151, "div");
                builder.AddAttribute(152, "class", "searchSuggestions");
                builder.AddEventStopPropagationAttribute(153, "onpointerdown", true);

                for (var i = 0; i < _searchSuggestions.Count; i++)
                {
                    // Local copies make each lambda capture this row's index and text instead of
                    // the loop variable.
                    var index = i;
                    var suggestion = _searchSuggestions[i];
                    builder.OpenElement(154, "button");
                    builder.AddAttribute(155, "class", "searchSuggestionItem " + (index == _activeSuggestionIndex ? "active" : ""));
                    builder.AddAttribute(156, "type", "button");
                    builder.AddAttribute(157, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _activeSuggestionIndex = index; }));
                    // Preventing the default mousedown keeps focus in the input, so the blur-hide
                    // does not start. The suggestion is applied on mousedown rather than on click.
                    builder.AddEventPreventDefaultAttribute(158, "onmousedown", true);
                    builder.AddAttribute(159, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => ApplySearchSuggestionAsync(suggestion)));
                    builder.AddContent(160, suggestion);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(161, "\r\n                ");

            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "class", "searchActions");

            // 搜索范围按钮
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "searchActionVipWrapper");
            if (ShouldShowVipBadge)
            {
                if (IsVipAvailable)
                {
                    builder.AddMarkupContent(166, "<span class=\"searchVipBadge searchVipBadge--display-only\" aria-hidden=\"true\"><img src=\"images/iconVIP.svg\" alt=\"VIP\"></span>");
                }
                else
                {
                    builder.OpenElement(167, "button");
                    builder.AddAttribute(168, "class", "searchVipBadge");
                    builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UserInfo));
                    builder.AddAttribute(170, "data-tooltip", "VIP");
                    builder.AddAttribute(171, "aria-label", "VIP");
                    builder.AddMarkupContent(172, "<img src=\"images/iconVIP.svg\" alt=\"VIP\">");
                    builder.CloseElement();
                }
            }

            builder.OpenElement(173, "button");
            // Non-VIP users get the locked style, and clicking opens the account window instead of
            // switching scope.
            builder.AddAttribute(174, "class", "searchActionButton scopeButton " + (!IsVipAvailable ? "vip-locked" : ""));
            builder.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleSearchScopeClick));
            builder.AddAttribute(176, "data-tooltip", _isGlobalSearch ? LKeys.L("全局搜索") : LKeys.L("局部搜索"));
            builder.AddAttribute(177, "aria-label", _isGlobalSearch ? LKeys.L("全局搜索") : LKeys.L("局部搜索"));
            builder.OpenElement(178, "img");
            builder.AddAttribute(179, "class", "actionIcon");
            builder.AddAttribute(180, "src", _isGlobalSearch ? "images/buttonSearchGlobal.svg" : "images/buttonSearchSelected.svg");
            builder.AddAttribute(181, "alt", LKeys.L("搜索范围"));
            builder.AddAttribute(182, "draggable", "false");
            builder.CloseElement();
            builder.AddMarkupContent(183, "\r\n                        ");
            builder.OpenElement(184, "span");
            builder.AddAttribute(185, "class", "actionText");
            builder.AddContent(186, _isGlobalSearch ? LKeys.L("全局搜索") : LKeys.L("局部搜索"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(187, "\r\n                ");

            // 反选关键词按钮
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "searchActionVipWrapper");
            if (ShouldShowVipBadge)
            {
                if (IsVipAvailable)
                {
                    builder.AddMarkupContent(190, "<span class=\"searchVipBadge searchVipBadge--display-only\" aria-hidden=\"true\"><img src=\"images/iconVIP.svg\" alt=\"VIP\" draggable=\"false\"></span>");
                }
                else
                {
                    builder.OpenElement(191, "button");
                    builder.AddAttribute(192, "class", "searchVipBadge");
                    builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UserInfo));
                    builder.AddAttribute(194, "data-tooltip", "VIP");
                    builder.AddAttribute(195, "aria-label", "VIP");
                    builder.AddMarkupContent(196, "<img src=\"images/iconVIP.svg\" alt=\"VIP\" draggable=\"false\">");
                    builder.CloseElement();
                }
            }

            builder.OpenElement(197, "button");
            // Combines the active style, shown while new tags are added as exclusions, with the
            // locked style for non-VIP users.
            builder.AddAttribute(198, "class", "searchActionButton reverseButton " + (_isExcludeMode ? "active" : "") + " " + (!IsVipAvailable ? "vip-locked" : ""));
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleExcludeModeClick));
            builder.AddAttribute(200, "data-tooltip", LKeys.L("反选关键词"));
            builder.AddAttribute(201, "aria-label", LKeys.L("反选关键词"));
            builder.AddMarkupContent(202, "<span class=\"actionIcon reverseIcon\" aria-hidden=\"true\"></span>\r\n                        ");
            builder.OpenElement(203, "span");
            builder.AddAttribute(204, "class", "actionText");
            builder.AddContent(205, LKeys.L("反选关键词"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // ==== 语言选择弹窗 ====
            if (_showLanguageModal)
            {
                // Clicking the overlay closes the dialog, while the inner panel stops click
                // propagation so clicks inside it do not.
                builder.OpenElement(206, "div");
                builder.AddAttribute(207, "class", "tabBarModalOverlay");
                builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLanguageModal));
                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "tabBarModal");
                builder.AddEventStopPropagationAttribute(211, "onclick", true);

                builder.OpenElement(212, "div");
                builder.AddAttribute(213, "class", "tabBarModalHeader");
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "tabBarModalTitle");
                builder.AddContent(216, LKeys.L("语言选择"));
                builder.CloseElement();
                builder.AddMarkupContent(217, "\r\n                ");
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "class", "tabBarModalClose");
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseLanguageModal));
                builder.AddMarkupContent(221, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(222, "\r\n            ");

                builder.OpenElement(223, "div");
                builder.AddAttribute(224, "class", "tabBarModalGrid");

                builder.OpenElement(225, "button");
                // The active marker follows LocalizationSystem.currentLanguage, which SetLanguage
                // changes only after pending term changes are saved.
                builder.AddAttribute(226, "class", "languageOption " + (LocalizationSystem.currentLanguage == LanguageType.CN ? "is-active" : ""));
                builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguage(LanguageType.CN)));
                builder.AddMarkupContent(228, "中文");
                builder.CloseElement();
                builder.AddMarkupContent(229, "\r\n                ");

                builder.OpenElement(230, "button");
                builder.AddAttribute(231, "class", "languageOption " + (LocalizationSystem.currentLanguage == LanguageType.EN ? "is-active" : ""));
                builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguage(LanguageType.EN)));
                builder.AddContent(233, "English");
                builder.CloseElement();
                builder.AddMarkupContent(234, "\r\n                ");

                builder.OpenElement(235, "button");
                builder.AddAttribute(236, "class", "languageOption " + (LocalizationSystem.currentLanguage == LanguageType.JPY ? "is-active" : ""));
                builder.AddAttribute(237, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguage(LanguageType.JPY)));
                builder.AddMarkupContent(238, "日本語");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            // ==== 音频词条管理弹窗 ====
            builder.OpenComponent<MainTabBarAudioTermModal>(239);
            builder.AddComponentParameter(240, "ShowAudioTermModal", _showAudioTermModal);
            builder.AddComponentParameter(241, "OrderedTerms", GetOrderedTermViewItems());
            builder.AddComponentParameter(242, "OnCloseAudioTermModal", EventCallback.Factory.Create(this, CloseAudioTermModal));
            builder.AddComponentParameter(243, "OnRestoreDefaultAudioTerms", EventCallback.Factory.Create(this, RestoreDefaultAudioTerms));
            builder.AddComponentParameter(244, "OnToggleTermDisabled", EventCallback.Factory.Create<int>(this, ToggleTermDisabledById));
            builder.AddComponentParameter(245, "OnTermGridReady", EventCallback.Factory.Create<ElementReference>(this, OnTermGridReadyAsync));
            builder.CloseComponent();
            builder.AddMarkupContent(246, "\r\n");

            // ==== 更多设置弹窗 ====
            builder.OpenComponent<MainTabBarMoreSettingsModal>(247);
            builder.AddComponentParameter(248, "ShowMoreSettingsModal", _showMoreSettingsModal);
            builder.AddComponentParameter(249, "TriggerPlayMode", _triggerPlayMode);
            builder.AddComponentParameter(250, "ShowTriggerModeMenu", _showTriggerModeMenu);
            builder.AddComponentParameter(251, "WaveformDensityText", GetWaveformDensityText());
            builder.AddComponentParameter(252, "ShowWaveformDensityMenu", _showWaveformDensityMenu);
            builder.AddComponentParameter(253, "PlaybackDevice", _playbackDevice);
            builder.AddComponentParameter(254, "AutoStartEnabled", _autoStartEnabled);
            builder.AddComponentParameter(255, "HistoryLimit", _historyLimit);
            builder.AddComponentParameter(256, "IsHistoryLimitEditable", IsHistoryLimitEditable);
            builder.AddComponentParameter(257, "ShouldShowHistoryLimitVipBadge", ShouldShowVipBadge);
            builder.AddComponentParameter(258, "ExportSaveEnabled", _exportSaveEnabled);
            builder.AddComponentParameter(259, "ExportBackupMaxCount", _exportBackupMaxCount);
            builder.AddComponentParameter(260, "ExportBackupMaxSizeMb", _exportBackupMaxSizeMb);
            builder.AddComponentParameter(261, "IsExportBackupLimitEditable", IsExportBackupLimitEditable);
            builder.AddComponentParameter(262, "ShouldShowExportBackupLimitVipBadge", ShouldShowVipBadge);
            builder.AddComponentParameter(263, "ExportFormat", _exportFormat);
            builder.AddComponentParameter(264, "ExportBit", _exportBit);
            builder.AddComponentParameter(265, "ExportHz", _exportHz);
            builder.AddComponentParameter(266, "ExportPath", _exportPath);
            builder.AddComponentParameter(267, "ShowExportPathWarning", _showExportPathWarning);
            builder.AddComponentParameter(268, "SkinStyle", _skinStyle);
            builder.AddComponentParameter(269, "WaveformDensityLevel", _waveformDensityLevel);
            builder.AddComponentParameter(270, "VipBadgeEnabled", _vipBadgeEnabled);
            builder.AddComponentParameter(271, "IsVipBadgeSettingEditable", IsVipBadgeSettingEditable);
            builder.AddComponentParameter(272, "UserDataPath", _userDataPath);
            builder.AddComponentParameter(273, "ShowUserDataPathWarning", _showUserDataPathWarning);
            builder.AddComponentParameter(274, "OnCloseModal", EventCallback.Factory.Create(this, CloseMoreSettingsModal));
            builder.AddComponentParameter(275, "OnCloseMenus", EventCallback.Factory.Create(this, CloseMoreSettingsMenus));
            builder.AddComponentParameter(276, "OnToggleTriggerModeMenu", EventCallback.Factory.Create(this, ToggleTriggerModeMenu));
            builder.AddComponentParameter(277, "OnToggleWaveformDensityMenu", EventCallback.Factory.Create(this, ToggleWaveformDensityMenu));
            builder.AddComponentParameter(278, "OnSelectTriggerPlayModeSingle", EventCallback.Factory.Create(this, SelectTriggerPlayModeSingle));
            builder.AddComponentParameter(279, "OnSelectTriggerPlayModeDouble", EventCallback.Factory.Create(this, SelectTriggerPlayModeDouble));
            builder.AddComponentParameter(280, "OnSelectTriggerPlayModeHover", EventCallback.Factory.Create(this, SelectTriggerPlayModeHover));
            builder.AddComponentParameter(281, "OnSetAutoStartTrue", EventCallback.Factory.Create(this, () => SetAutoStartAsync(true)));
            builder.AddComponentParameter(282, "OnSetAutoStartFalse", EventCallback.Factory.Create(this, () => SetAutoStartAsync(false)));
            builder.AddComponentParameter(283, "OnHistoryLimitChanged", EventCallback.Factory.Create<int>(this, OnHistoryLimitChanged));
            builder.AddComponentParameter(284, "OnOpenVipCenter", EventCallback.Factory.Create(this, UserInfo));
            builder.AddComponentParameter(285, "OnSetExportSaveTrue", EventCallback.Factory.Create(this, () => SetExportSaveAsync(true)));
            builder.AddComponentParameter(286, "OnSetExportSaveFalse", EventCallback.Factory.Create(this, () => SetExportSaveAsync(false)));
            builder.AddComponentParameter(287, "OnExportBackupMaxCountChanged", EventCallback.Factory.Create<int>(this, OnExportBackupMaxCountChanged));
            builder.AddComponentParameter(288, "OnExportBackupMaxSizeMbChanged", EventCallback.Factory.Create<int>(this, OnExportBackupMaxSizeMbChanged));
            builder.AddComponentParameter(289, "OnSetWaveformDensityHigh", EventCallback.Factory.Create(this, () => SetWaveformDensityLevelAsync(WaveformDensityLevel.High)));
            builder.AddComponentParameter(290, "OnSetWaveformDensityMedium", EventCallback.Factory.Create(this, () => SetWaveformDensityLevelAsync(WaveformDensityLevel.Medium)));
            builder.AddComponentParameter(291, "OnSetWaveformDensityLow", EventCallback.Factory.Create(this, () => SetWaveformDensityLevelAsync(WaveformDensityLevel.Low)));
            builder.AddComponentParameter(292, "OnSetVipBadgeEnabledTrue", EventCallback.Factory.Create(this, () => SetVipBadgeEnabledAsync(true)));
            builder.AddComponentParameter(293, "OnSetVipBadgeEnabledFalse", EventCallback.Factory.Create(this, () => SetVipBadgeEnabledAsync(false)));
            builder.AddComponentParameter(294, "OnPickExportPath", EventCallback.Factory.Create(this, PickExportPathAsync));
            builder.AddComponentParameter(295, "OnRestoreDefaults", EventCallback.Factory.Create(this, RestoreUserSettingsDefaultsAsync));
            builder.AddComponentParameter(296, "OnOpenUserDataFolderRequested", EventCallback.Factory.Create<string>(this, OnOpenUserDataFolderRequested));
            builder.CloseComponent();
            builder.AddMarkupContent(297, "\r\n");

            // ==== 帮助相关弹窗 ====
            builder.OpenComponent<MainTabBarHelpModals>(298);
            builder.AddComponentParameter(299, "ShowShortcutModal", _showShortcutModal);
            builder.AddComponentParameter(300, "ShowSearchGuideModal", _showSearchGuideModal);
            builder.AddComponentParameter(301, "ShowVersionInfoModal", _showVersionInfoModal);
            builder.AddComponentParameter(302, "VersionNumber", _versionNumber);
            builder.AddComponentParameter(303, "OfficialWebsiteText", _officialWebsiteText);
            builder.AddComponentParameter(304, "SupportValue", _supportValue);
            builder.AddComponentParameter(305, "AboutUsValue", _aboutUsValue);
            builder.AddComponentParameter(306, "ContactValue", _contactValue);
            builder.AddComponentParameter(307, "OnCloseShortcutModal", EventCallback.Factory.Create(this, CloseShortcutModal));
            builder.AddComponentParameter(308, "OnCloseSearchGuideModal", EventCallback.Factory.Create(this, CloseSearchGuideModal));
            builder.AddComponentParameter(309, "OnCloseVersionInfoModal", EventCallback.Factory.Create(this, CloseVersionInfoModal));
            builder.AddComponentParameter(310, "OnOpenOfficialWebsite", EventCallback.Factory.Create(this, OpenOfficialWebsiteAsync));
            builder.AddComponentParameter(311, "OnOpenTiktokWebsite", EventCallback.Factory.Create(this, OpenTiktokWebsiteAsync));
            builder.AddComponentParameter(312, "OnOpenXiaohongshuWebsite", EventCallback.Factory.Create(this, OpenXiaohongshuWebsiteAsync));
            builder.AddComponentParameter(313, "OnOpenBilibiliWebsite", EventCallback.Factory.Create(this, OpenBilibiliWebsiteAsync));
            builder.CloseComponent();
            // The stylesheet link is emitted as markup at the end of the component's output on
            // every render.
            builder.AddMarkupContent(314, "\r\n<link href=\"css/MainTabBar.css\" rel=\"stylesheet\">");
        }

    }
}
