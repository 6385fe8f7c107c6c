/*
 * Shows sound libraries as a folder tree that loads lazily, and runs the selection, context menu,
 * properties panel and library delete, update and import actions for that tree. Root nodes come
 * from SoundLibrarySystem when the component starts and are rebuilt by RefreshAction, while
 * subfolders load from the database the first time a node is expanded. Expansion and selection are
 * tracked by folder id rather than by node object, so RefreshTreePreservingSelectionAsync can
 * replay them onto a newly built tree by walking each folder's ParentId chain. Delete and update
 * hold a library mutation lease and pause the waveform preview queue while they run, and they
 * report progress and results through toasts on the main window's current page. The component
 * registers itself on the main window as CurrentMainDirectory, and DeleteNode checks that
 * registration before it touches the UI afterwards.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Windows;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Primitives;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager.Components.Pages.MainComponents
{
    public partial class MainDirectory
    {
        /// <summary>
        /// Used only by OpenPropertiesFolderAsync to open the path shown in the properties panel.
        /// </summary>
        [Inject] private IFolderLauncher FolderLauncher { get; set; } = null!;
        /// <summary>
        /// Used only to import the title marquee JavaScript module in OnAfterRenderAsync.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Receives the selected folder id, or -1 when the selection is cleared or the selected
        /// library is deleted.
        /// </summary>
        [Parameter] public EventCallback<int> OnFolderSelected { get; set; }
        [Parameter] public EventCallback OnToggleCollapse { get; set; }
        [Parameter] public bool IsDirectoryCollapsed { get; set; }
        [Parameter] public bool IsHistoryMode { get; set; }
        [Parameter] public EventCallback OnInteraction { get; set; }
        /// <summary>
        /// Raised by RefreshAction before the tree is reloaded, so the parent can update its own
        /// library data first.
        /// </summary>
        [Parameter] public EventCallback OnLibraryDataChanged { get; set; }

        /// <summary>
        /// Holds only the library root nodes. Subfolders are attached later to each node's
        /// Children, and the whole list is replaced on every refresh.
        /// </summary>
        public List<FolderNode> FolderTreeData = new();
        /// <summary>
        /// Expansion is stored as folder ids, not node references, so it still applies after
        /// FolderTreeData is rebuilt with new node objects.
        /// </summary>
        private readonly HashSet<int> _expandedNodeIds = new();
        private FolderNode? SelectedNode;
        private FolderNode? ContextMenuNode;
        /// <summary>
        /// Holds the library chosen for removal between RequestRemoveLibraryAsync and the confirm
        /// or cancel call.
        /// </summary>
        private FolderNode? PendingRemoveLibraryNode;
        /// <summary>
        /// True only while DeleteNode is inside its try block. ConfirmRemoveLibraryAsync returns
        /// without doing anything while it is set.
        /// </summary>
        private bool _isDeletingLibrary;
        /// <summary>
        /// Mirrors SelectedNode?.Id and is what rendering compares against, so selection
        /// highlighting is decided by id.
        /// </summary>
        private int? _selectedNodeId;
        /// <summary>
        /// When true, the next HandleFileTreeClick resets it and returns before closing the context
        /// menu.
        /// </summary>
        private bool _suppressClearSelection;
        /// <summary>
        /// When true, the next OnContainerContextMenu resets it and returns without opening the
        /// empty-area menu.
        /// </summary>
        private bool _suppressClearContextMenu;

        private bool ShowDropOverlay = false;
        /// <summary>
        /// Null until OnInitializedAsync assigns it. Delete and update skip their tree refresh
        /// while it is null.
        /// </summary>
        public Func<Task>? RefreshAction;

        // Action for MainPage to trigger state update
        public Action<bool>? OnDragInOut;

        /// <summary>
        /// Loads the roots first, then publishes this instance on the main window singleton and
        /// sets the two delegates that outside code calls.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            FolderTreeData = await LoadRootFoldersAsync();
            WindowBase<MainWindow, MainPage>.Instance.CurrentMainDirectory = this;

            RefreshAction = async () =>
            {
                // The parent is notified before the tree reloads, so its data is current when the
                // new selection is announced to it.
                await OnLibraryDataChanged.InvokeAsync();
                await RefreshTreePreservingSelectionAsync();
            };

            // Provide a delegate to MainPage to toggle visual state
            OnDragInOut = (bool isIn) =>
            {
                ShowDropOverlay = isIn;
                // Goes through InvokeAsync because MainPage calls this delegate from outside the
                // component's own event handlers.
                InvokeAsync(StateHasChanged);
            };
        }

        /// <summary>
        /// Creates one LibraryRoot node per library. The node's Id is the library's root folder id,
        /// not the library id. HasChildren comes from a single set lookup, so the expand arrow can
        /// be drawn without loading any subfolders. Children stays null, and ToggleFolder or
        /// EnsureNodeExpandedAsync fills it on first expand.
        /// </summary>
        private async Task<List<FolderNode>> LoadRootFoldersAsync()
        {
            var libs = SoundLibrarySystem.GetSoundLibrarys();
            var rootFolderIdsWithChildren = SoundLibrarySystem.GetLibraryRootFolderIdsWithChildren();
            return libs.Select(library => new FolderNode
            {
                Type = FolderNodeType.LibraryRoot,
                Id = library.RootFolder.Id,
                Title = library.Name,
                Library = library,
                HasChildren = rootFolderIdsWithChildren.Contains(library.RootFolder.Id)
            }).ToList();
        }

        /// <summary>
        /// Collapsing only drops the id and keeps Children cached, so expanding the same node again
        /// does not query again. Expanding loads subfolders at most once per node object.
        /// </summary>
        private async Task ToggleFolder(FolderNode node)
        {
            if (IsNodeExpanded(node))
            {
                _expandedNodeIds.Remove(node.Id);
            }
            else
            {
                // A null Children means not yet loaded. A loaded empty list is kept and never
                // reloaded.
                if (node.Children == null && node.HasChildren)
                {
                    var children = await LoadSubFoldersAsync(node.Id);
                    node.Children = children;
                }
                _expandedNodeIds.Add(node.Id);
            }
        }

        private string GetCollapseToggleText()
        {
            // Chooses one of two localization keys from the collapsed state and returns the
            // translated text.
            return LKeys.L(IsDirectoryCollapsed ? "展开目录" : "收起目录");
        }

        /// <summary>
        /// Builds plain Folder nodes for the direct children of parentFolderId. As with the roots,
        /// HasChildren comes from one precomputed id set and Children is left null for lazy
        /// loading.
        /// </summary>
        private async Task<List<FolderNode>> LoadSubFoldersAsync(int parentFolderId)
        {
            var folders = SoundLibrarySystem.GetSubFolders(parentFolderId);
            var subFolderIdsWithChildren = SoundLibrarySystem.GetSubFolderIdsWithChildren(parentFolderId);

            return folders.Select(f => new FolderNode
            {
                Type = FolderNodeType.Folder,
                Id = f.Id,
                Title = f.Name,
                HasChildren = subFolderIdsWithChildren.Contains(f.Id)
            }).ToList();
        }

        /// <summary>
        /// Left-click handler for a node. OnFolderSelected is raised only when the selected id
        /// actually changes, so clicking the node that is already selected just closes the menu.
        /// Neither callback is awaited, so this returns before the parent's handlers finish.
        /// </summary>
        private void SelectFolder(FolderNode node)
        {
            OnInteraction.InvokeAsync();
            var changedSelection = SelectFolderNode(node);
            SetContextMenuNode(null);
            ShowContextMenu = false; // Close menu when selecting
            if (changedSelection)
            {
                OnFolderSelected.InvokeAsync(node.Id);
            }
        }

        private bool SelectFolderNode(FolderNode node)
        {
            // Worked out before SetSelectedNode runs. It is true when nothing was selected before,
            // because null differs from any id.
            var changedSelection = SelectedNode?.Id != node.Id;
            // Node clicks stop at the node and never reach the container, so no container click
            // is left to skip: the next click on empty tree space closes the context menu.
            _suppressClearSelection = false;
            SetSelectedNode(node);
            return changedSelection;
        }

        /// <summary>
        /// Handles clicks on empty tree space, which close the context menu and clear its target.
        /// The current selection is left as it is.
        /// </summary>
        private async Task HandleFileTreeClick(MouseEventArgs e)
        {
            await OnInteraction.InvokeAsync();
            if (_suppressClearSelection)
            {
                _suppressClearSelection = false;
                return;
            }
            ShowContextMenu = false;
            SetContextMenuNode(null);
        }

        /// <summary>
        /// The per-node "more" button goes through the same path as a right-click on the node. The
        /// menu opens at the button click's coordinates, and the node becomes selected.
        /// </summary>
        private void ShowMoreOptions(MouseEventArgs e, FolderNode node)
        {
            OnInteraction.InvokeAsync();
            _suppressClearSelection = false;
            _suppressClearContextMenu = false;
            OnNodeContextMenu(e, node);
        }

        /// <summary>
        /// True for any selected node, whether it is a library root or a subfolder.
        /// </summary>
        public bool HasSelectedDirectory => SelectedNode != null;

        private bool ShowContextMenu = false;
        /// <summary>
        /// Client coordinates of the event that opened the menu, with the fractional part dropped
        /// by the int cast.
        /// </summary>
        private int MenuX, MenuY;
        private bool ShowPropertiesPanel = false;
        private FolderNode? PropertiesNode = null;
        /// <summary>
        /// Null while the panel is loading, when there is no target node, or when the folder no
        /// longer exists in the database.
        /// </summary>
        private PropertiesViewModel? PropertiesInfo = null;
        private bool PropertiesLoading = false;

        // MC Title Marquee Refs
        private Microsoft.JSInterop.IJSObjectReference? _titleJs;
        private ElementReference PropertiesTitleRef;
        private ElementReference PropertiesPathRef;
        /// <summary>
        /// Runs after every render while the properties panel is open and binds the marquee to the
        /// title and path elements again each time. Any exception from the import or the binding
        /// calls is caught and dropped, so rendering continues.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!ShowPropertiesPanel) return;
            try
            {
                if (_titleJs == null)
                {
                    _titleJs = await JS.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("import", "/js/MCTitleMarquee.js");
                }

                // An ElementReference has no Id until the element has rendered, so this skips
                // elements the panel has not produced yet.
                if (PropertiesTitleRef.Id != null)
                {
                    await _titleJs.InvokeVoidAsync("bindTitleMarquee", PropertiesTitleRef);
                }
                if (PropertiesPathRef.Id != null)
                {
                    await _titleJs.InvokeVoidAsync("bindTitleMarquee", PropertiesPathRef);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Right-click on empty tree space. Clearing the target makes GetContextMenuType return
        /// Empty, so the empty-area menu is shown.
        /// </summary>
        private void OnContainerContextMenu(MouseEventArgs e)
        {
            OnInteraction.InvokeAsync();
            if (_suppressClearContextMenu)
            {
                _suppressClearContextMenu = false;
                return;
            }
            SetContextMenuNode(null);
            ShowContextMenu = true;
            MenuX = (int)e.ClientX;
            MenuY = (int)e.ClientY;
        }

        /// <summary>
        /// Right-click on a node. It also selects the node, and it stores the node as the menu
        /// target, which decides between the Library and Folder menus.
        /// </summary>
        private void OnNodeContextMenu(MouseEventArgs e, FolderNode node)
        {
            OnInteraction.InvokeAsync();
            // A node right-click stops at the node and never reaches the container, so the next
            // right-click on empty tree space shows the empty-area menu.
            _suppressClearContextMenu = false;
            var changedSelection = SelectFolderNode(node);
            SetContextMenuNode(node);
            ShowContextMenu = true;
            MenuX = (int)e.ClientX;
            MenuY = (int)e.ClientY;

            if (changedSelection)
            {
                OnFolderSelected.InvokeAsync(node.Id);
            }
        }

        private void ClearHighlight()
        {
            if (SelectedNode != null)
            {
                SetSelectedNode(null);
            }
        }



        /// <summary>
        /// Closes the menu and opens a folder picker with no cancellation token. A cancelled or
        /// failed pick does nothing. Otherwise the main window checks the path and adds it as a
        /// library, and the tree is refreshed only if that code calls RefreshAction.
        /// </summary>
        public async Task ImportLibrary()
        {
            ShowContextMenu = false;
            var result = await FolderPickerSystem.PickAsync(default);
            if (result.IsSuccessful && result.Folder != null)
            {
                await WindowBase<MainWindow, MainPage>.Instance.CheckExistsAddLibrary(result.Folder.Path);
            }
        }

        /// <summary>
        /// First step of a two-step removal: it stores the node and asks the current main page to
        /// show a confirmation toast. Nodes without a Library (subfolders) are ignored. With no
        /// main page to confirm on, the pending node is cleared so a later confirm finds nothing.
        /// </summary>
        private async Task RequestRemoveLibraryAsync(FolderNode node)
        {
            ShowContextMenu = false;
            SetContextMenuNode(null);
            if (node?.Library == null)
            {
                return;
            }

            PendingRemoveLibraryNode = node;
            if (WindowBase<MainWindow, MainPage>.Instance.CurrentMain is not null)
            {
                await WindowBase<MainWindow, MainPage>.Instance.CurrentMain.ShowRemoveLibraryConfirmToastAsync();
            }
            else
            {
                PendingRemoveLibraryNode = null;
            }
        }

        /// <summary>
        /// Takes the pending node and clears it before awaiting DeleteNode, so a second confirm
        /// arriving meanwhile gets null and DeleteNode returns at its null check. While a delete is
        /// running, the pending node is left untouched.
        /// </summary>
        public async Task ConfirmRemoveLibraryAsync()
        {
            if (_isDeletingLibrary)
            {
                return;
            }

            var node = PendingRemoveLibraryNode;
            PendingRemoveLibraryNode = null;
            await DeleteNode(node);
        }

        /// <summary>
        /// Drops the pending node. Nothing has been deleted at this point, so nothing needs
        /// undoing.
        /// </summary>
        public void CancelRemoveLibrary()
        {
            PendingRemoveLibraryNode = null;
        }

        /// <summary>
        /// Deletes a library and then refreshes the UI. Order: take the lease, clear the selection
        /// if it is this library, show the progress toast, delete, resume the queue, refresh, then
        /// show exactly one result toast. Every UI step after the delete is skipped if this
        /// component or the main page was replaced while the delete was running.
        /// </summary>
        private async Task DeleteNode(FolderNode? node)
        {
            if (node?.Library == null)
            {
                return;
            }

            // A null lease means another library mutation is in progress, so the delete is skipped
            // and only logged. The using keeps the lease until the method ends, covering the
            // refresh and the toasts too.
            using var mutationLease = SoundLibrarySystem.TryBeginLibraryMutation();
            if (mutationLease == null)
            {
                Log.Warning("[LibraryMutation] Event:DeleteSkipped;Reason:AnotherOperationInProgress");
                return;
            }

            // The selection is cleared and -1 announced before the data is removed, so the parent
            // stops showing folders from this library.
            if (SelectedNode?.Id == node.Id)
            {
                ClearHighlight();
                await OnFolderSelected.InvokeAsync(-1);
            }

            var libraryId = node.Library.Id;
            // For root nodes the Id is already the root folder id, as LoadRootFoldersAsync sets
            // it, so the fallback gives the same value when RootFolderId is null.
            var rootFolderId = node.Library.RootFolderId ?? node.Id;
            var currentMain = WindowBase<MainWindow, MainPage>.Instance.CurrentMain;
            // Progress is reported only when a main page exists. Each report is dropped if that
            // page has since been replaced, and the toast update is started without being awaited.
            var progress = currentMain is null
                ? null
                : new Progress<ImportProgressInfo>(info =>
                {
                    if (WindowBase<MainWindow, MainPage>.Instance?.CurrentMain == currentMain)
                    {
                        _ = currentMain.UpdateImportProgressToastAsync(info);
                    }
                });

            _isDeletingLibrary = true;
            // The preview queue is resumed and the flag cleared in finally, so an exception from
            // the delete cannot leave either one stuck.
            WaveformPreviewBackgroundQueue.Suspend();
            DeleteSoundLibraryResult result;
            try
            {
                if (currentMain is not null)
                {
                    await currentMain.ShowDeleteProgressToastAsync();
                }

                result = await SoundLibrarySystem.DeleteSoundLibraryAsync(libraryId, rootFolderId, progress);
            }
            finally
            {
                WaveformPreviewBackgroundQueue.Resume();
                _isDeletingLibrary = false;
            }

            // If another MainDirectory registered itself during the delete, this instance is no
            // longer shown, so it neither refreshes nor toasts.
            if (!ReferenceEquals(WindowBase<MainWindow, MainPage>.Instance?.CurrentMainDirectory, this))
            {
                return;
            }

            var refreshFailed = false;
            // The tree is refreshed whenever something may have changed on disk or in the
            // database, including a partial delete or a target that is already gone. A refresh
            // exception is logged and turned into its own toast instead of being thrown.
            if ((result.succeed || result.dataDeleted || result.targetMissing) && RefreshAction != null)
            {
                try
                {
                    await RefreshAction();
                }
                catch (Exception ex)
                {
                    refreshFailed = true;
                    Log.Warning($"[LibraryDelete] Event:UiRefreshFailed;LibraryId:{libraryId};ExceptionType:{ex.GetType().Name};Message:{ex.Message}");
                }
            }

            if (currentMain is null || !ReferenceEquals(WindowBase<MainWindow, MainPage>.Instance?.CurrentMain, currentMain))
            {
                return;
            }

            // Only one toast is shown, in this order: refresh failure, then success, then missing
            // target, then failure, which is told whether the data was removed.
            if (refreshFailed)
            {
                await currentMain.ShowDeleteRefreshFailedToastAsync();
            }
            else if (result.succeed)
            {
                await currentMain.ShowDeleteCompletedToastAsync(result.elapsed);
            }
            else if (result.targetMissing)
            {
                await currentMain.ShowDeleteTargetMissingToastAsync();
            }
            else
            {
                await currentMain.ShowDeleteFailedToastAsync(result.dataDeleted);
            }
        }

        /// <summary>
        /// Updates one node's library from the context menu. The VIP check comes first, so non-VIP
        /// users get the user window and no lease is taken. Then it takes the mutation lease,
        /// clears the selection and runs the update with its own refresh and toasts.
        /// </summary>
        public async Task UpdateLibrary(FolderNode node)
        {
            ShowContextMenu = false;
            SetContextMenuNode(null);
            if (!EnsureVipAccessForUpdate(node))
            {
                return;
            }

            using var mutationLease = SoundLibrarySystem.TryBeginLibraryMutation();
            if (mutationLease == null)
            {
                Log.Warning("[LibraryMutation] Event:UpdateSkipped;Reason:AnotherOperationInProgress");
                return;
            }

            await ClearSelectionAndNotifyAsync();
            await UpdateLibraryInternal(node, refreshAfterUpdate: true, manageToast: true);
        }

        /// <summary>
        /// Resolves the node to its folder row, that folder's root, the root's library and the
        /// folder's name path, and hands them to SoundLibrarySystem.UpdateSoundLibrary. Any lookup
        /// that fails returns an unsuccessful result with a message instead of throwing. The node
        /// may be any folder, since the library is found by walking up to the root.
        /// </summary>
        private async Task<UpdateSoundFolderResult> UpdateLibraryInternal(FolderNode node, bool refreshAfterUpdate, bool manageToast, string? progressTitlePrefix = null)
        {
            if (node == null)
            {
                return new UpdateSoundFolderResult { succeed = false, errorMessage = "更新目标为空" };
            }

            // Uses the shared AppDbContext instance, like the path helpers below.
            var dbContext = AppDbContext.Instance;
            var updateFolder = await dbContext.SoundFolders.FirstOrDefaultAsync(f => f.Id == node.Id);
            if (updateFolder == null)
            {
                return new UpdateSoundFolderResult { succeed = false, errorMessage = "更新目录不存在" };
            }

            var rootFolderId = await GetRootFolderIdAsync(updateFolder);
            if (rootFolderId == null)
            {
                return new UpdateSoundFolderResult { succeed = false, errorMessage = "更新根目录不存在" };
            }

            var library = await dbContext.SoundLibraries.Include(l => l.RootFolder)
                .FirstOrDefaultAsync(l => l.RootFolderId == rootFolderId);
            if (library == null)
            {
                return new UpdateSoundFolderResult { succeed = false, errorMessage = "更新库不存在" };
            }

            // Names are joined from the root down. For example, root "Lib" with child "Rain" gives
            // Lib/Rain, using the platform's separator.
            var updateNodePath = await BuildFolderPathAsync(updateFolder);

            var currentMain = WindowBase<MainWindow, MainPage>.Instance.CurrentMain;
            var progress = currentMain is null
                ? null
                : new Progress<ImportProgressInfo>(info =>
                {
                    // In a batch, StageText is replaced by the prefix, for example the localized
                    // label followed by "(2/5)", and every other field is copied unchanged.
                    ImportProgressInfo normalized;
                    if (!string.IsNullOrWhiteSpace(progressTitlePrefix))
                    {
                        normalized = new ImportProgressInfo
                        {
                            Percent = info.Percent,
                            CurrentFilePath = info.CurrentFilePath,
                            StageText = progressTitlePrefix,
                            ShowProgress = info.ShowProgress,
                            RenderedCompletion = info.RenderedCompletion
                        };
                    }
                    else
                    {
                        normalized = info;
                    }


                    _ = currentMain.UpdateImportProgressToastAsync(normalized);
                });
            // manageToast is false when UpdateAllLibraries calls this. The batch then pauses the
            // queue and shows the toast once for all libraries.
            if (manageToast)
            {
                WaveformPreviewBackgroundQueue.Suspend();
            }

            UpdateSoundFolderResult updateResult;
            try
            {
                if (manageToast && currentMain is not null)
                {
                    await currentMain.ShowUpdateProgressToastAsync();
                }

                updateResult = await SoundLibrarySystem.UpdateSoundLibrary(library, updateNodePath, updateFolder, CancellationToken.None, progress);
            }
            finally
            {
                if (manageToast)
                {
                    WaveformPreviewBackgroundQueue.Resume();
                }
            }

            // On success the tree is refreshed before the completion toast. On failure there is no
            // refresh, and the progress toast is only hidden, and only when this call owns it.
            if (updateResult.succeed)
            {
                if (refreshAfterUpdate && RefreshAction != null)
                {
                    await RefreshAction();
                }

                if (manageToast && currentMain is not null)
                {
                    await currentMain.ShowUpdateCompletedToastAsync(updateResult.elapsed);
                }
            }
            else if (manageToast && currentMain is not null)
            {
                await currentMain.HideImportProgressToastAsync();
            }

            return updateResult;
        }

        /// <summary>
        /// SelectedNode may be a subfolder. UpdateLibraryInternal then updates only from that
        /// folder down, within its library.
        /// </summary>
        public async Task UpdateSelectedLibrary()
        {
            if (SelectedNode == null)
            {
                return;
            }

            await UpdateLibrary(SelectedNode);
        }

        /// <summary>
        /// Updates every library root one after another under a single lease, then refreshes the
        /// tree once. The snapshot of root nodes is taken after the selection is cleared, and the
        /// tree is not replaced until the loop ends. Failures are counted, not thrown. For example,
        /// three roots with one failure report 3 total, 2 succeeded and 1 failed.
        /// </summary>
        public async Task UpdateAllLibraries()
        {
            ShowContextMenu = false;
            using var mutationLease = SoundLibrarySystem.TryBeginLibraryMutation();
            if (mutationLease == null)
            {
                Log.Warning("[LibraryMutation] Event:UpdateAllSkipped;Reason:AnotherOperationInProgress");
                return;
            }

            await ClearSelectionAndNotifyAsync();

            var rootNodes = FolderTreeData.Where(node => node.IsLibraryRoot).ToList();
            // No roots means no queue suspension and no toast, but the selection has already been
            // cleared and -1 announced.
            if (!rootNodes.Any())
            {
                return;
            }

            // Elapsed time covers every update and the final refresh, and is reported in the batch
            // completion toast.
            var stopwatch = Stopwatch.StartNew();
            WaveformPreviewBackgroundQueue.Suspend();
            int successCount = 0;
            int failedCount = 0;
            try
            {
                if (WindowBase<MainWindow, MainPage>.Instance.CurrentMain is not null)
                {
                    await WindowBase<MainWindow, MainPage>.Instance.CurrentMain.ShowUpdateProgressToastAsync();
                }

                for (int i = 0; i < rootNodes.Count; i++)
                {
                    var progressTitlePrefix = $"{LKeys.L("更新中")} ({i + 1}/{rootNodes.Count})";
                    var updateResult = await UpdateLibraryInternal(rootNodes[i], refreshAfterUpdate: false, manageToast: false, progressTitlePrefix: progressTitlePrefix);
                    if (updateResult.succeed)
                    {
                        successCount++;
                    }
                    else
                    {
                        failedCount++;
                    }
                }

                if (RefreshAction != null)
                {
                    await RefreshAction();
                }

                stopwatch.Stop();
                if (WindowBase<MainWindow, MainPage>.Instance.CurrentMain is not null)
                {
                    await WindowBase<MainWindow, MainPage>.Instance.CurrentMain.ShowUpdateBatchCompletedToastAsync(stopwatch.Elapsed, rootNodes.Count, successCount, failedCount);
                }

            }
            finally
            {
                WaveformPreviewBackgroundQueue.Resume();
            }
        }

        /// <summary>
        /// Raises -1 even when nothing was selected, so the parent always ends up with no folder.
        /// </summary>
        private async Task ClearSelectionAndNotifyAsync()
        {
            if (SelectedNode != null)
            {
                SetSelectedNode(null);
            }
            await OnFolderSelected.InvokeAsync(-1);
        }

        /// <summary>
        /// Rebuilds the roots and replays expansion and selection by folder id. The selected id and
        /// a copy of the expanded set are saved first, because both live fields are reset before
        /// the replay. A previous id of 0 or below is treated as no selection. If the selected
        /// folder no longer exists, -1 is announced instead.
        /// </summary>
        private async Task RefreshTreePreservingSelectionAsync()
        {
            var previouslySelectedFolderId = _selectedNodeId ?? -1;
            // Copied because _expandedNodeIds is cleared just below and refilled while this copy
            // is read.
            var expandedNodeIds = new HashSet<int>(_expandedNodeIds);

            FolderTreeData = await LoadRootFoldersAsync();
            SetSelectedNode(null);
            SetContextMenuNode(null);
            _expandedNodeIds.Clear();
            await RestoreExpandedStateAsync(expandedNodeIds);

            if (previouslySelectedFolderId <= 0)
            {
                await InvokeAsync(StateHasChanged);
                return;
            }

            var restoredNode = await RestoreNodeSelectionAsync(previouslySelectedFolderId);
            if (restoredNode == null)
            {
                await OnFolderSelected.InvokeAsync(-1);
                await InvokeAsync(StateHasChanged);
                return;
            }

            SetSelectedNode(restoredNode);
            await OnFolderSelected.InvokeAsync(restoredNode.Id);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Walks from the matching root node down the database path, loading and expanding each
        /// ancestor on the way. For path [1, 5, 9] it finds root 1, expands it, finds child 5,
        /// expands it and returns child 9, which is not expanded. It returns null if any step is
        /// missing from the tree.
        /// </summary>
        private async Task<FolderNode?> RestoreNodeSelectionAsync(int folderId)
        {
            var pathIds = await GetFolderPathIdsAsync(folderId);
            if (pathIds.Count == 0)
            {
                return null;
            }

            FolderNode? current = FolderTreeData.FirstOrDefault(node => node.Id == pathIds[0]);
            if (current == null)
            {
                return null;
            }

            for (int i = 1; i < pathIds.Count; i++)
            {
                await EnsureNodeExpandedAsync(current);
                current = current.Children?.FirstOrDefault(child => child.Id == pathIds[i]);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        /// <summary>
        /// Follows ParentId upward, one query per level, then reverses the list so the root comes
        /// first. For example, folder 9 with parent 5 and root 1 gives [1, 5, 9]. If any folder on
        /// the chain is missing, the whole result is empty.
        /// </summary>
        private async Task<List<int>> GetFolderPathIdsAsync(int folderId)
        {
            var dbContext = AppDbContext.Instance;
            var ids = new List<int>();
            int? currentId = folderId;
            while (currentId.HasValue)
            {
                var folderInfo = await dbContext.SoundFolders
                    .AsNoTracking()
                    .Where(f => f.Id == currentId.Value)
                    .Select(f => new { f.Id, f.ParentId })
                    .FirstOrDefaultAsync();
                if (folderInfo == null)
                {
                    return new List<int>();
                }

                ids.Add(folderInfo.Id);
                currentId = folderInfo.ParentId;
            }

            ids.Reverse();
            return ids;
        }

        /// <summary>
        /// Lets outside code close the context menu. It re-renders only when the menu was actually
        /// visible.
        /// </summary>
        public async Task CloseTransientUiAsync()
        {
            var wasVisible = ShowContextMenu;
            ShowContextMenu = false;
            SetContextMenuNode(null);

            if (!wasVisible)
            {
                return;
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A null user state counts as not VIP.
        /// </summary>
        private bool IsVipAvailable => UserSystem.userState?.IsVip == true;
        /// <summary>
        /// Non-VIP users always see the badge. VIP users see it unless VipBadgeEnabled is exactly
        /// false, so null still shows it.
        /// </summary>
        private bool ShouldShowVipBadge => !IsVipAvailable || UserSystem.userState?.VipBadgeEnabled != false;

        /// <summary>
        /// Returns true only for VIP users, and also starts a background refresh of their user
        /// info. Non-VIP users get the user window and false. A null node returns false before
        /// either check.
        /// </summary>
        private bool EnsureVipAccessForUpdate(FolderNode? node)
        {
            if (node == null)
            {
                return false;
            }

            if (IsVipAvailable)
            {
                UserSystem.RefreshUserInfoForVipUsageInBackground();
                return true;
            }

            OpenVipUserWindow();
            return false;
        }

        /// <summary>
        /// Climbs ParentId links until it reaches a folder with no parent, and returns that
        /// folder's id. A missing row anywhere on the chain gives null.
        /// </summary>
        private async Task<int?> GetRootFolderIdAsync(SoundFolder folder)
        {
            var dbContext = AppDbContext.Instance;
            int? currentId = folder.Id;
            while (currentId.HasValue)
            {
                var folderInfo = await dbContext.SoundFolders
                    .AsNoTracking()
                    .Where(f => f.Id == currentId.Value)
                    .Select(f => new { f.Id, f.ParentId })
                    .FirstOrDefaultAsync();

                if (folderInfo == null)
                {
                    return null;
                }

                if (!folderInfo.ParentId.HasValue)
                {
                    return folderInfo.Id;
                }

                currentId = folderInfo.ParentId;
            }

            return null;
        }

        /// <summary>
        /// Collects folder names from the leaf up, reverses them and joins them with Path.Combine.
        /// Leaf "Rain" under "Nature" under root "Lib" gives Lib/Nature/Rain. Unlike
        /// GetFolderPathIdsAsync, a missing ancestor only stops the walk and keeps the names found
        /// so far. No row at all gives an empty string.
        /// </summary>
        private async Task<string> BuildFolderPathAsync(SoundFolder folder)
        {
            var dbContext = AppDbContext.Instance;
            var parts = new List<string>();
            int? currentId = folder.Id;
            while (currentId.HasValue)
            {
                var folderInfo = await dbContext.SoundFolders
                    .AsNoTracking()
                    .Where(f => f.Id == currentId.Value)
                    .Select(f => new { f.Name, f.ParentId })
                    .FirstOrDefaultAsync();

                if (folderInfo == null)
                {
                    break;
                }

                parts.Add(folderInfo.Name);
                currentId = folderInfo.ParentId;
            }

            if (!parts.Any())
            {
                return string.Empty;
            }

            parts.Reverse();
            var path = parts[0];
            for (int i = 1; i < parts.Count; i++)
            {
                path = Path.Combine(path, parts[i]);
            }

            return path;
        }

        /// <summary>
        /// Opens the panel for the menu's target node, reading the target before it is cleared. The
        /// panel and its loading flag are set before the await, so a loading state can show first.
        /// A null target opens the panel with no info.
        /// </summary>
        private async Task ShowProperty()
        {
            ShowContextMenu = false;
            PropertiesNode = GetContextMenuTargetNode();
            SetContextMenuNode(null);
            ShowPropertiesPanel = true;
            PropertiesLoading = true;
            await LoadPropertiesAsync();
            PropertiesLoading = false;
            await InvokeAsync(StateHasChanged);
        }

        private void CloseProperties()
        {
            ShowPropertiesPanel = false;
            PropertiesNode = null;
            PropertiesInfo = null;
            PropertiesLoading = false;
        }

        /// <summary>
        /// Reads the folder without tracking and fills the view model. The path comes from
        /// BuildFolderPathAsync and the size goes through FormatSize. A missing node or folder
        /// leaves PropertiesInfo null.
        /// </summary>
        private async Task LoadPropertiesAsync()
        {
            if (PropertiesNode == null)
            {
                PropertiesInfo = null;
                return;
            }

            var dbContext = AppDbContext.Instance;
            var folder = await dbContext.SoundFolders
                .AsNoTracking()
                .FirstOrDefaultAsync(f => f.Id == PropertiesNode.Id);

            if (folder == null)
            {
                PropertiesInfo = null;
                return;
            }

            var path = await BuildFolderPathAsync(folder);
            PropertiesInfo = new PropertiesViewModel
            {
                Path = path,
                Count = folder.SoundCount,
                Size = FormatSize(folder.SoundTotalSize),
                UpdateTime = folder.UpdateTime
            };
        }

        /// <summary>
        /// A null or default time shows a dash. Otherwise the time is converted to local time and
        /// formatted. ToLocalTime treats a value of Unspecified kind as UTC.
        /// </summary>
        private string GetUpdateTimeText()
        {
            if (PropertiesInfo?.UpdateTime is not { } time || time == default)
            {
                return "—";
            }

            var local = time.ToLocalTime();
            return local.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// With no properties loaded, the launcher is passed an empty string.
        /// </summary>
        private Task OpenPropertiesFolderAsync()
        {
            return FolderLauncher.OpenFolderAsync(PropertiesInfo?.Path ?? string.Empty);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is TB, then picks the decimals
        /// by size. For example, 1536 gives "1.50KB", 15360 gives "15.0KB", 153600 gives "150KB"
        /// and 0 gives "0.00B". There is no space before the unit, and the invariant culture keeps
        /// the decimal point a dot.
        /// </summary>
        private string FormatSize(long size)
        {
            var units = new[] { "B", "KB", "MB", "GB", "TB" };
            double len = size;
            int unit = 0;
            while (len >= 1024 && unit < units.Length - 1)
            {
                len /= 1024;
                unit++;
            }

            var fmt = len >= 100 ? "0" : len >= 10 ? "0.0" : "0.00";
            return len.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture) + units[unit];
        }

        /// <summary>
        /// Display data for the properties panel. Size holds text already formatted by FormatSize.
        /// </summary>
        private sealed class PropertiesViewModel
        {
            public string Path { get; set; } = string.Empty;
            public int Count { get; set; }
            public string Size { get; set; } = string.Empty;
            public DateTime? UpdateTime { get; set; }
        }

        /// <summary>
        /// Closes any open user window first, so only one exists, then opens a new one, passing the
        /// main window instance.
        /// </summary>
        private void OpenVipUserWindow()
        {
            WindowBase<UserWindow, CommonPage>.Instance?.Close();
            var userWindow = new UserWindow();
            userWindow.Show(true, WindowBase<MainWindow, MainPage>.Instance);
        }

        /// <summary>
        /// The only place both selection fields are set, which keeps _selectedNodeId equal to
        /// SelectedNode?.Id.
        /// </summary>
        private void SetSelectedNode(FolderNode? node)
        {
            SelectedNode = node;
            _selectedNodeId = node?.Id;
        }

        private void SetContextMenuNode(FolderNode? node)
        {
            ContextMenuNode = node;
        }

        private FolderNode? GetContextMenuTargetNode()
        {
            return ContextMenuNode;
        }

        /// <summary>
        /// No target gives the empty-area menu. Otherwise the menu depends on whether the target is
        /// a library root or a subfolder.
        /// </summary>
        private ContextMenu.ContextType GetContextMenuType()
        {
            if (ContextMenuNode == null)
            {
                return ContextMenu.ContextType.Empty;
            }

            return ContextMenuNode.IsLibraryRoot ? ContextMenu.ContextType.Library : ContextMenu.ContextType.Folder;
        }
        private bool IsNodeSelected(FolderNode node)
        {
            return _selectedNodeId == node.Id;
        }

        private bool IsNodeExpanded(FolderNode node)
        {
            return _expandedNodeIds.Contains(node.Id);
        }

        /// <summary>
        /// Like the expand branch of ToggleFolder, but it never collapses, so calling it again is
        /// harmless.
        /// </summary>
        private async Task EnsureNodeExpandedAsync(FolderNode node)
        {
            if (node.Children == null && node.HasChildren)
            {
                node.Children = await LoadSubFoldersAsync(node.Id);
            }
            _expandedNodeIds.Add(node.Id);
        }

        /// <summary>
        /// For each saved id, looks up its database path and expands every node along it, including
        /// the saved node itself. Saved ids whose folder or root is gone are skipped. If a child is
        /// missing partway down, the ancestors already expanded stay expanded. Ids are processed in
        /// set order, and each one is independent.
        /// </summary>
        private async Task RestoreExpandedStateAsync(IEnumerable<int> expandedNodeIds)
        {
            foreach (var folderId in expandedNodeIds)
            {
                var pathIds = await GetFolderPathIdsAsync(folderId);
                if (pathIds.Count == 0)
                {
                    continue;
                }

                FolderNode? current = FolderTreeData.FirstOrDefault(node => node.Id == pathIds[0]);
                if (current == null)
                {
                    continue;
                }

                // A saved root expands directly, because the loop below only runs for paths with
                // at least two ids.
                if (pathIds.Count == 1)
                {
                    await EnsureNodeExpandedAsync(current);
                    continue;
                }

                for (int i = 1; i < pathIds.Count; i++)
                {
                    await EnsureNodeExpandedAsync(current);
                    current = current.Children?.FirstOrDefault(child => child.Id == pathIds[i]);
                    if (current == null)
                    {
                        break;
                    }
                }

                if (current != null)
                {
                    await EnsureNodeExpandedAsync(current);
                }
            }
        }

        /// <summary>
        /// 渲染文件树
        /// </summary>
        private RenderFragment RenderFileTree(List<FolderNode> nodes)
        {
            // Renders each node as a folder row. When a node is expanded and has loaded, non-empty
            // children, a folder-children block follows the row and is filled by calling this
            // method again. Sequence numbers are fixed literals, repeated on each loop pass.
            return builder =>
            {
                foreach (var node in nodes)
                {
                    var isExpanded = IsNodeExpanded(node);
                    var isSelected = IsNodeSelected(node);

                    builder.OpenElement(0, "div");
                    builder.AddAttribute(1, "class", $"folder {(isExpanded ? "expanded" : "")} {(isSelected ? "selected" : "")}");
                    builder.AddAttribute(2, "data-folder-id", node.Id);
                    builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, () => SelectFolder(node)));
                    // Keeps node clicks from also reaching HandleFileTreeClick on the container.
                    builder.AddEventStopPropagationAttribute(4, "onclick", true);
                    builder.AddAttribute(5, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, (e) => OnNodeContextMenu(e, node)));
                    // Blocks the browser's own menu, and stopping propagation keeps
                    // OnContainerContextMenu from clearing the target this handler just set.
                    builder.AddEventPreventDefaultAttribute(6, "oncontextmenu", true);
                    builder.AddEventStopPropagationAttribute(7, "oncontextmenu", true);

                    // Arrow
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", $"arrow {(node.HasChildren ? (isExpanded ? "expanded" : "") : "empty")}");
                    // Nodes without children get the "empty" arrow class and no click handler.
                    // Stopping propagation lets the arrow toggle the node without selecting it.
                    if (node.HasChildren)
                    {
                        builder.AddAttribute(10, "onclick", EventCallback.Factory.Create(this, async () => { await ToggleFolder(node); }));
                        builder.AddEventStopPropagationAttribute(11, "onclick", true);
                    }
                    builder.CloseElement();

                    // Icon
                    builder.OpenElement(12, "div");
                    builder.AddAttribute(13, "class", "folder-icon");
                    builder.CloseElement();

                    // Name
                    builder.OpenElement(14, "span");
                    builder.AddAttribute(15, "class", "folder-name");

                    builder.OpenElement(16, "span");
                    // The selected node's text uses a different class from the others, based on
                    // the same id check as the row.
                    builder.AddAttribute(17, "class", $"{(isSelected ? "folder-selected-text" : "folder-text")}");
                    builder.AddContent(18, node.Title);
                    builder.CloseElement();

                    builder.CloseElement();

                    builder.OpenElement(19, "button");
                    builder.AddAttribute(20, "type", "button");
                    builder.AddAttribute(21, "class", "more-button");
                    // Stopping propagation keeps the row's SelectFolder from also running,
                    // although ShowMoreOptions selects the node itself.
                    builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (e) => ShowMoreOptions(e, node)));
                    builder.AddEventStopPropagationAttribute(23, "onclick", true);
                    builder.CloseElement();

                    builder.CloseElement(); // Close folder
                    
                    // Render children if expanded
                    if (isExpanded && node.Children != null && node.Children.Any())
                    {
                        builder.OpenElement(24, "div");
                        builder.AddAttribute(25, "class", "folder-children");
                        builder.AddContent(26, RenderFileTree(node.Children));
                        builder.CloseElement();
                    }
                }
            };
        }
    }
}
