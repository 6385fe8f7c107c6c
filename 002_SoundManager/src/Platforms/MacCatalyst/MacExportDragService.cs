/*
 * Lets the user drag a rendered WAV export, or one or more existing source files, out of the app
 * window into another app on Mac Catalyst, and tells the awaiting caller how each drag ended. A
 * UIDragInteraction is attached on the main thread to the window's first WKWebView, or to its root
 * view. When UIKit asks for drag items, TryActivatePending moves a prepared request or a pending
 * StartDragAsync request into the active slot, the export file is rendered if it is not yet on
 * disk, and SessionDidEnd completes the drag. The request slots are guarded by _sync, and the
 * interaction fields are set only inside the main-thread callback of EnsureInteractionAsync. A
 * drag begun from a prepared request with no caller keeps its result, so a later matching
 * StartDragAsync either receives that result or waits for the drag to end.
 */
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using UIKit;

namespace SoundManager.Platforms.MacCatalyst;

public sealed class MacExportDragService : IWarmableExportDragService, IExportDragService, IPreparableExportDragService, ISourceFileDragService
{
    private readonly object _sync = new();
    /// <summary>
    /// Pending slot: a StartDragAsync request whose caller is waiting for UIKit to begin a native
    /// drag. Its file path is kept in _activeTempPath, not in a field of its own.
    /// </summary>
    private ExportDragRequest? _pendingRequest;
    private TaskCompletionSource<ExportDragResult>? _pendingTcs;
    /// <summary>
    /// Active slot: the request being dragged now. _activeTcs is null when the drag began from a
    /// prepared request that no caller has yet joined.
    /// </summary>
    private TaskCompletionSource<ExportDragResult>? _activeTcs;
    private ExportDragRequest? _activeRequest;
    private string? _activeTempPath;
    /// <summary>
    /// Prepared slot: a request set up by PrepareDrag before any caller waits. A drag gesture can
    /// pick it up when nothing is pending.
    /// </summary>
    private ExportDragRequest? _preparedRequest;
    private string? _preparedTempPath;
    /// <summary>
    /// Result of a drag that ended with no caller attached. It is kept until a StartDragAsync with
    /// an equivalent request claims it once.
    /// </summary>
    private ExportDragRequest? _completedRequest;
    private ExportDragResult? _completedResult;
    /// <summary>
    /// How long a pending request may wait for UIKit to call GetItemsForBeginningSession before it
    /// is failed.
    /// </summary>
    private static readonly TimeSpan NativeDragStartTimeout = TimeSpan.FromMilliseconds(1500);

    private UIDragInteraction? _dragInteraction;
    private DragOutDelegate? _dragDelegate;
    /// <summary>
    /// These interaction fields are read and written only inside the main-thread callback of
    /// EnsureInteractionAsync and in DetachInteraction, which that callback calls.
    /// </summary>
    private bool _interactionAttached;
    private Microsoft.Maui.Controls.Window? _attachedMauiWindow;
    private UIView? _attachedView;

    /// <summary>
    /// Attaches the drag interaction ahead of time, so the first drag gesture already finds it.
    /// Returns false when cancellation was requested before the call, and otherwise returns whether
    /// the attach succeeded.
    /// </summary>
    public async Task<bool> WarmUpAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested)
            return false;

        return await EnsureInteractionAsync();
    }

    public void PrepareDrag(ExportDragRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.SourceFilePath))
            return;

        // A prebuilt file is used only if it exists now. Otherwise a fresh, unique temp path is
        // built, and nothing is rendered to it until the drag begins.
        string tempPath = !string.IsNullOrWhiteSpace(request.PrebuiltFilePath)
            && File.Exists(request.PrebuiltFilePath)
            ? request.PrebuiltFilePath!
            : BuildTempPath(request);

        lock (_sync)
        {
            // A prepared request never displaces a caller who is already waiting or a drag already
            // in progress. In that case it is silently dropped.
            if (_pendingRequest is not null || _activeRequest is not null)
                return;

            _preparedRequest = request;
            _preparedTempPath = tempPath;
            // Any stored result from an earlier uncalled drag is cleared, so it cannot be handed
            // to a later caller once a new request has been prepared.
            _completedRequest = null;
            _completedResult = null;
        }
    }

    /// <summary>
    /// Drops only the prepared slot. A drag already activated from it keeps running and still
    /// records its result.
    /// </summary>
    public void ClearPreparedDrag()
    {
        lock (_sync)
        {
            _preparedRequest = null;
            _preparedTempPath = null;
        }
    }

    public async Task<ExportDragResult> StartDragAsync(
        ExportDragRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
            return new ExportDragResult { Status = ExportDragStatus.Failed, ErrorMessage = "request is null" };
        if (string.IsNullOrWhiteSpace(request.SourceFilePath))
            return new ExportDragResult { Status = ExportDragStatus.Failed, ErrorMessage = "SourceFilePath is empty" };

        string tempPath = !string.IsNullOrWhiteSpace(request.PrebuiltFilePath)
            && File.Exists(request.PrebuiltFilePath)
            ? request.PrebuiltFilePath!
            : BuildTempPath(request);

        var tcs = new TaskCompletionSource<ExportDragResult>();
        // Registered before the lock, so a token that is already cancelled resolves tcs Canceled.
        // The token's callback clears only the slots that still hold this tcs.
        RegisterCancellation(tcs, cancellationToken);

        bool attachedToActive = false;
        ExportDragResult? completedResult = null;
        TaskCompletionSource<ExportDragResult>? replacedPendingTcs = null;
        TaskCompletionSource<ExportDragResult>? replacedActiveTcs = null;
        lock (_sync)
        {
            // First case: a drag from a prepared request already ended with no caller, and it
            // matches this request. Its stored result is returned and consumed.
            if (_completedResult is not null
                && _completedRequest is not null
                && RequestsEquivalent(_completedRequest, request))
            {
                completedResult = _completedResult;
                _completedRequest = null;
                _completedResult = null;
            }
            else if (_activeRequest is not null
                && _activeTcs is null
                && RequestsEquivalent(_activeRequest, request))
            {
                _activeTcs = tcs;
                attachedToActive = true;
            }
            else
            {
                // The callers of the requests this one replaces are answered Canceled below, so
                // none of them waits forever.
                replacedPendingTcs = _pendingTcs;
                // Clearing _activeRequest also makes a later SessionDidEnd of the replaced native
                // drag a no-op in CompleteActiveDrag.
                replacedActiveTcs = _activeTcs;
                _pendingRequest = request;
                _pendingTcs = tcs;
                _activeTcs = null;
                _activeRequest = null;
                _activeTempPath = tempPath;
                _preparedRequest = null;
                _preparedTempPath = null;
            }
        }

        // Completed outside the lock. TaskCompletionSource is created without options here, so
        // continuations may run inline on TrySetResult and must not run while _sync is held.
        replacedPendingTcs?.TrySetResult(new ExportDragResult { Status = ExportDragStatus.Canceled });
        replacedActiveTcs?.TrySetResult(new ExportDragResult { Status = ExportDragStatus.Canceled });

        if (completedResult is not null)
            return completedResult;

        if (attachedToActive)
            return await tcs.Task;

        // The interaction must be attached before a user gesture can start the drag. If attaching
        // fails, the pending slot is undone, but only if a newer request has not taken it over.
        var installed = await EnsureInteractionAsync();
        if (!installed)
        {
            lock (_sync)
            {
                if (ReferenceEquals(_pendingTcs, tcs))
                {
                    _pendingTcs = null;
                    _pendingRequest = null;
                    _activeTempPath = null;
                }
            }

            return new ExportDragResult
            {
                Status = ExportDragStatus.Failed,
                ErrorMessage = "Unable to attach drag interaction"
            };
        }

        // Started without awaiting. After NativeDragStartTimeout it fails this request if UIKit
        // still has not picked it up.
        _ = FailPendingIfNativeDragDoesNotStartAsync(tcs);

        return await tcs.Task;
    }

    /// <summary>
    /// Drags existing files as they are. Each file gets PrebuiltFilePath set, so StartDragAsync
    /// uses the file directly and nothing is rendered, and IsSourceFileDrag keeps
    /// CompleteActiveDrag from deleting it.
    /// </summary>
    public async Task<ExportDragResult> StartSourceFileDragAsync(
        SourceFileDragRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
            return new ExportDragResult { Status = ExportDragStatus.Failed, ErrorMessage = "request is null" };

        var sourcePaths = GetSourceFilePaths(request);
        if (sourcePaths.Length == 0)
        {
            return new ExportDragResult
            {
                Status = ExportDragStatus.Failed,
                ErrorMessage = "SourceFilePath is empty"
            };
        }

        var sourceScopes = new List<IDisposable>();
        try
        {
            foreach (var path in sourcePaths)
            {
                // The scope is opened before the existence check. The scopes stay open for the
                // whole awaited drag and are disposed in finally, whatever the outcome.
                sourceScopes.Add(ExternalFolderAccessSystem.OpenFileScope(path));
                if (!File.Exists(path))
                {
                    return new ExportDragResult
                    {
                        Status = ExportDragStatus.Failed,
                        ErrorMessage = "SourceFilePath does not exist"
                    };
                }
            }

            return await StartDragAsync(new ExportDragRequest
            {
                SourceFilePath = sourcePaths[0],
                SuggestedFileName = request.SuggestedFileName,
                PrebuiltFilePath = sourcePaths[0],
                SourceFilePaths = sourcePaths,
                IsSourceFileDrag = true
            }, cancellationToken);
        }
        finally
        {
            foreach (var scope in sourceScopes)
            {
                // A failing Dispose is swallowed, so one bad scope does not stop the others from
                // closing or replace the drag result.
                try { scope.Dispose(); }
                catch { }
            }
        }
    }

    private static string[] GetSourceFilePaths(SourceFileDragRequest request)
    {
        // Prefers the list and drops blank entries. It removes case-insensitive duplicates while
        // keeping first occurrences in order: "A.wav", "a.WAV", "B.wav" becomes "A.wav", "B.wav".
        if (request.SourceFiles is { Count: > 0 })
        {
            return request.SourceFiles
                .Select(item => item?.SourceFilePath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray()!;
        }

        return string.IsNullOrWhiteSpace(request.SourceFilePath)
            ? Array.Empty<string>()
            : new[] { request.SourceFilePath };
    }

    private async Task FailPendingIfNativeDragDoesNotStartAsync(TaskCompletionSource<ExportDragResult> tcs)
    {
        try
        {
            await Task.Delay(NativeDragStartTimeout);
        }
        catch
        {
            return;
        }

        lock (_sync)
        {
            // If the request is no longer the pending one, it was activated, replaced or cancelled
            // in the meantime, and the timer does nothing.
            if (!ReferenceEquals(_pendingTcs, tcs))
                return;

            _pendingTcs = null;
            _pendingRequest = null;
            _activeTempPath = null;
        }

        tcs.TrySetResult(new ExportDragResult
        {
            Status = ExportDragStatus.Failed,
            ErrorMessage = "Native drag session did not start."
        });
    }

    private void RegisterCancellation(TaskCompletionSource<ExportDragResult> tcs, CancellationToken cancellationToken)
    {
        if (!cancellationToken.CanBeCanceled)
            return;

        // On cancellation, a request that is still pending or active is removed from its slot. The
        // caller is answered Canceled either way; TrySetResult makes this a no-op if the request
        // already finished.
        cancellationToken.Register(() =>
        {
            lock (_sync)
            {
                if (ReferenceEquals(_pendingTcs, tcs))
                {
                    _pendingTcs = null;
                    _pendingRequest = null;
                }
                if (ReferenceEquals(_activeTcs, tcs))
                {
                    _activeTcs = null;
                    _activeRequest = null;
                    _activeTempPath = null;
                }
            }

            tcs.TrySetResult(new ExportDragResult { Status = ExportDragStatus.Canceled });
        });
    }

    private async Task<bool> EnsureInteractionAsync()
    {
        // UIKit views and interactions must be touched on the main thread, so the whole lookup and
        // attach runs there.
        return await MainThread.InvokeOnMainThreadAsync(() =>
        {
            var mauiWindow = WindowBase<MainWindow, MainPage>.Instance?.window;
            if (mauiWindow is null)
                return false;
            var inst = mauiWindow.Handler?.PlatformView as UIKit.UIWindow;
            if (inst is null)
                return false;

            // The existing interaction is reused only if it belongs to the same MAUI window and
            // its view is still in a window hierarchy. Otherwise it is removed and attached again.
            if (_interactionAttached
                && ReferenceEquals(mauiWindow, _attachedMauiWindow)
                && _attachedView?.Window is not null)
            {
                return true;
            }

            DetachInteraction();

            var rootView = inst.RootViewController?.View;
            if (rootView is null) return false;
            // The interaction goes on the first WKWebView found, so drags that start over web
            // content are seen. The root view is used when no WKWebView exists.
            var attachView = FindWebView(rootView) ?? rootView;

            _dragDelegate = new DragOutDelegate(this);
            _dragInteraction = new UIDragInteraction(_dragDelegate);
            attachView.AddInteraction(_dragInteraction);

            _attachedMauiWindow = mauiWindow;
            _attachedView = attachView;
            _interactionAttached = true;
            return true;
        });
    }

    private void DetachInteraction()
    {
        if (_dragInteraction is not null && _attachedView is not null)
        {
            try
            {
                _attachedView.RemoveInteraction(_dragInteraction);
            }
            catch
            {
                // ignore detach errors
            }
        }

        _dragInteraction = null;
        _dragDelegate = null;
        _attachedMauiWindow = null;
        _attachedView = null;
        _interactionAttached = false;
    }

    /// <summary>
    /// Depth-first search that checks each view before its subviews, returning the first WKWebView
    /// met in subview order.
    /// </summary>
    private static UIView? FindWebView(UIView view)
    {
        if (view is WebKit.WKWebView) return view;

        foreach (var sub in view.Subviews)
        {
            var found = FindWebView(sub);
            if (found is not null) return found;
        }

        return null;
    }

    /// <summary>
    /// Called from UIKit when a drag begins. It moves one request into the active slot and reports
    /// the request and its file path. It returns false when nothing can be dragged, and the
    /// delegate then returns no items.
    /// </summary>
    private bool TryActivatePending(out ExportDragRequest request, out string tempPath, out TaskCompletionSource<ExportDragResult>? tcs)
    {
        lock (_sync)
        {
            // A prepared request wins only when no caller is pending. Its active slot has no tcs,
            // so the result goes to the completed slot unless a caller joins in time.
            if (_pendingRequest is null && _preparedRequest is not null && !string.IsNullOrWhiteSpace(_preparedTempPath))
            {
                request = _preparedRequest;
                tempPath = _preparedTempPath;
                tcs = null;
                _activeTcs = null;
                _activeRequest = _preparedRequest;
                _activeTempPath = _preparedTempPath;
                _preparedRequest = null;
                _preparedTempPath = null;
                return true;
            }

            // The pending branch needs a path in _activeTempPath, which StartDragAsync set
            // together with the pending slot.
            if (_pendingTcs is null || _pendingRequest is null || string.IsNullOrWhiteSpace(_activeTempPath))
            {
                request = null!;
                tempPath = null!;
                tcs = null;
                return false;
            }

            request = _pendingRequest;
            tempPath = _activeTempPath!;
            tcs = _pendingTcs;
            _activeTcs = _pendingTcs;
            _pendingTcs = null;
            _activeRequest = _pendingRequest;
            _pendingRequest = null;
            return true;
        }
    }

    private void CompleteActiveDrag(UIDropOperation operation)
    {
        TaskCompletionSource<ExportDragResult>? tcs;
        ExportDragRequest? completedRequest;
        string? path;
        lock (_sync)
        {
            // A drag replaced by a newer request has no active request left, and _activeTempPath
            // holds the pending request's path, which must stay for its activation.
            if (_activeRequest is null)
                return;

            tcs = _activeTcs;
            completedRequest = _activeRequest;
            path = _activeTempPath;
            _activeTcs = null;
            _activeRequest = null;
            _activeTempPath = null;
        }

        // On Cancel, only a rendered export under the app's temp root is deleted. Source files and
        // prebuilt files outside that root are kept, and TempFilePath is still reported.
        if (completedRequest?.IsSourceFileDrag != true
            && !string.IsNullOrWhiteSpace(path)
            && IsTempExportPath(path)
            && operation == UIDropOperation.Cancel)
        {
            try { File.Delete(path!); } catch { }
        }

        if (tcs is not null)
        {
            tcs.TrySetResult(new ExportDragResult
            {
                Status = operation == UIDropOperation.Cancel ? ExportDragStatus.Canceled : ExportDragStatus.Completed,
                TempFilePath = path
            });
            return;
        }

        // No caller was waiting, so the result is kept for a later StartDragAsync with an
        // equivalent request.
        if (completedRequest is null)
            return;

        lock (_sync)
        {
            _completedRequest = completedRequest;
            _completedResult = new ExportDragResult
            {
                Status = operation == UIDropOperation.Cancel ? ExportDragStatus.Canceled : ExportDragStatus.Completed,
                TempFilePath = path
            };
        }
    }

    private string BuildTempPath(ExportDragRequest request)
    {
        var dir = request.TempDirectory;
        if (string.IsNullOrWhiteSpace(dir))
            dir = ExportTempCleanup.GetTempDirectory();

        Directory.CreateDirectory(dir);

        // Only the suggested name's stem is kept, so "Take 1.mp3" gives "Take
        // 1_<yyyyMMdd_HHmmss>_<32 hex digits>.wav". The GUID keeps repeated exports within one
        // second apart.
        var baseName = string.IsNullOrWhiteSpace(request.SuggestedFileName)
            ? "Export"
            : Path.GetFileNameWithoutExtension(request.SuggestedFileName);

        var fileName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.wav";
        return Path.Combine(dir, fileName);
    }

    private void EnsureTempFileExists(ExportDragRequest request, string tempPath)
    {
        // Returns at once for prebuilt files, source files and paths already rendered, so a drag
        // never renders over an existing file.
        if (File.Exists(tempPath))
            return;

        using var sourceScope = ExternalFolderAccessSystem.OpenFileScope(request.SourceFilePath);
        var writer = new SoundManager.NAudio.SoundFileWriter()
        {
            Pitch = request.Pitch,
            Rate = request.Rate,
            Volume = request.Volume,
            IsMono = request.IsMono,
            SkipTime = request.SelectStartSeconds,
            TakeTime = Math.Max(0, request.SelectEndSeconds - request.SelectStartSeconds)
        };

        writer.Save(request.SourceFilePath, tempPath, null, null, null);
        // Save is not trusted to have produced output. A missing file becomes an exception, which
        // the delegate turns into a cancelled drag.
        if (!File.Exists(tempPath))
            throw new IOException("Export file was not created.");
    }

    private static bool IsTempExportPath(string path)
    {
        var tempRoot = ExportTempCleanup.GetTempDirectory();
        // Match only paths under our controlled temp root.
        return path.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static bool RequestsEquivalent(ExportDragRequest left, ExportDragRequest right)
    {
        if (left is null || right is null)
            return false;

        // Source-file drags match when their non-blank path lists are equal in order, ignoring
        // case. A request with an empty list falls back to its single SourceFilePath.
        if (left.IsSourceFileDrag || right.IsSourceFileDrag)
        {
            var leftPaths = (left.SourceFilePaths?.Count > 0
                ? left.SourceFilePaths
                : new[] { left.SourceFilePath })
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToArray();

            var rightPaths = (right.SourceFilePaths?.Count > 0
                ? right.SourceFilePaths
                : new[] { right.SourceFilePath })
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToArray();

            return leftPaths.SequenceEqual(rightPaths, StringComparer.OrdinalIgnoreCase);
        }

        // Export drags match on source path and every render setting within 0.0005, so a start of
        // 1.0 and 1.0004 match, but 1.0 and 1.001 do not.
        return string.Equals(left.SourceFilePath, right.SourceFilePath, StringComparison.OrdinalIgnoreCase)
            && Math.Abs(left.SelectStartSeconds - right.SelectStartSeconds) < 0.0005
            && Math.Abs(left.SelectEndSeconds - right.SelectEndSeconds) < 0.0005
            && left.IsMono == right.IsMono
            && Math.Abs(left.Pitch - right.Pitch) < 0.0005f
            && Math.Abs(left.Rate - right.Rate) < 0.0005f
            && Math.Abs(left.Volume - right.Volume) < 0.0005f;
    }

    private sealed class DragOutDelegate : UIDragInteractionDelegate
    {
        private readonly MacExportDragService _service;

        public DragOutDelegate(MacExportDragService service)
        {
            _service = service;
        }

        /// <summary>
        /// Returning no items makes UIKit start no drag session.
        /// </summary>
        public override UIDragItem[] GetItemsForBeginningSession(UIDragInteraction interaction, IUIDragSession session)
        {
            if (!_service.TryActivatePending(out var request, out var tempPath, out _))
                return Array.Empty<UIDragItem>();

            // Source-file drags offer each file that still exists as its own item. A request
            // without paths falls through to the single-file path below.
            if (request.IsSourceFileDrag)
            {
                var sourceFiles = request.SourceFilePaths;
                if (sourceFiles is not null && sourceFiles.Count > 0)
                {
                    // Files that vanished since the request was made are skipped. If all are gone,
                    // the drag carries no items, no session starts, and the request ends here.
                    var items = request.SourceFilePaths!
                        .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        .Select(CreateDragItem)
                        .ToArray();
                    if (items.Length == 0)
                        _service.CompleteActiveDrag(UIDropOperation.Cancel);
                    return items;
                }
            }

            // A file that cannot be written ends the request here: no exception leaves this
            // native callback, and the caller is answered.
            try
            {
                _service.EnsureTempFileExists(request, tempPath);
            }
            catch (Exception ex)
            {
                Log.Info($"Export drag: the export file could not be written: {ex.Message}");
                // The request is completed as Canceled right away, because no session will start
                // and SessionDidEnd will never be called for it.
                _service.CompleteActiveDrag(UIDropOperation.Cancel);
                return Array.Empty<UIDragItem>();
            }
            return new[] { CreateDragItem(tempPath) };
        }

        private static UIDragItem CreateDragItem(string path)
        {
            // The item provider is built from the file URL, so the receiving app gets the file
            // itself.
            var url = NSUrl.FromFilename(path);
            var provider = new NSItemProvider(url);
            return new UIDragItem(provider)
            {
                LocalObject = new NSString("SoundExport"),
                PreviewProvider = () =>
                {
                    // A tiny transparent preview keeps the pickup banner minimal.
                    var transparentPreview = new UIView(new CGRect(0, 0, 1, 1))
                    {
                        BackgroundColor = UIColor.Clear
                    };
                    return new UIDragPreview(transparentPreview);
                }
            };
        }

        /// <summary>
        /// UIKit reports how the session ended. CompleteActiveDrag ignores it when the active
        /// request was replaced in the meantime.
        /// </summary>
        public override void SessionDidEnd(UIDragInteraction interaction, IUIDragSession session, UIDropOperation operation)
        {
            _service.CompleteActiveDrag(operation);
        }
    }
}
