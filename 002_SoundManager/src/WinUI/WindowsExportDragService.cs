/*
 * Two Windows services move audio files out of the app through OLE: a drag service and a clipboard
 * service. An export drag can be prepared ahead: PrepareDrag records the request and picks a
 * target path, and StartDragAsync reuses that path only when the new request is equivalent.
 * StartDragAsync then writes the WAV on a pool thread if the file does not yet exist, runs the
 * blocking OLE drag loop on the main thread, and deletes a cancelled temp export.
 * StartSourceFileDragAsync opens an access scope for each source file and reuses StartDragAsync
 * with the first file as a prebuilt path, so nothing is rendered. The `_sync` lock guards the
 * prepared request, its path and the in-progress flag.
 */
namespace SoundManager.WinUI
{
    /// <summary>
    /// Drags an export of the current selection, or the selected source files, out to another
    /// application through OLE. The export is a WAV rendered into the temp folder from the selection
    /// (pitch, rate, volume and mono applied) unless the request brings a prebuilt file; a drag
    /// prepared ahead is reused when the request matches it. A cancelled export drag deletes its
    /// temp file.
    /// </summary>
    public sealed class WindowsExportDragService : IWarmableExportDragService, IPreparableExportDragService, ISourceFileDragService
    {
        /// <summary>
        /// Guards the three fields below. PrepareDrag, ClearPreparedDrag and StartDragAsync read or
        /// write them only while holding this lock.
        /// </summary>
        private readonly object _sync = new();
        /// <summary>
        /// Set together with `_preparedTempPath` and cleared together with it. A drag claims the
        /// pair once and then empties it, so one preparation serves at most one drag.
        /// </summary>
        private ExportDragRequest? _preparedRequest;
        /// <summary>
        /// Only a chosen path at prepare time. No audio is written until EnsureTempFileExists runs
        /// inside StartDragAsync.
        /// </summary>
        private string? _preparedTempPath;
        /// <summary>
        /// True from the moment StartDragAsync claims a path until its finally block. While it is
        /// set, new drags fail and PrepareDrag does nothing.
        /// </summary>
        private bool _dragInProgress;

        /// <summary>
        /// Initialises OLE on the main thread ahead of the first drag. A token that is already
        /// cancelled returns false without leaving the calling thread.
        /// </summary>
        public Task<bool> WarmUpAsync(CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult(false);

            return MainThread.InvokeOnMainThreadAsync(() =>
            {
                try
                {
                    // Any non-negative HRESULT counts as success, so a thread that is already
                    // initialised also reports true.
                    return Ole32.OleInitialize(0) >= 0;
                }
                catch (Exception ex)
                {
                    Log.Info($"Export drag warm-up failed: {ex.Message}");
                    return false;
                }
            });
        }

        public void PrepareDrag(ExportDragRequest request)
        {
            // A request without a source path is ignored and leaves any earlier preparation in
            // place.
            if (request is null || string.IsNullOrWhiteSpace(request.SourceFilePath))
                return;

            lock (_sync)
            {
                // A preparation that arrives during a running drag is dropped rather than queued.
                if (_dragInProgress)
                    return;
                _preparedRequest = request;
                // Each call that does not hit an existing prebuilt file produces a fresh unique
                // name. Re-preparing the same request therefore changes the path.
                _preparedTempPath = PrebuiltOrNewTempPath(request);
            }
        }

        public void ClearPreparedDrag()
        {
            lock (_sync)
            {
                _preparedRequest = null;
                _preparedTempPath = null;
            }
        }

        /// <summary>
        /// Claims a path under the lock, makes sure the file exists, then runs the drag and maps
        /// its outcome to Success, Canceled or Failed.
        /// </summary>
        public async Task<ExportDragResult> StartDragAsync(ExportDragRequest request, CancellationToken cancellationToken = default)
        {
            if (request is null)
                return Failed("request is null");
            if (string.IsNullOrWhiteSpace(request.SourceFilePath))
                return Failed("SourceFilePath is empty");

            string tempPath;
            lock (_sync)
            {
                if (_dragInProgress)
                    return Failed("Another drag is in progress");
                // The prepared path is used only when the request matches it. Either way the
                // preparation is cleared below, so a stale path cannot leak into a later drag.
                tempPath = _preparedRequest is not null && RequestsEquivalent(_preparedRequest, request)
                    ? _preparedTempPath!
                    : PrebuiltOrNewTempPath(request);
                _preparedRequest = null;
                _preparedTempPath = null;
                // The flag is set before the lock is released, so a concurrent call sees it and
                // fails instead of starting a second OLE drag.
                _dragInProgress = true;
            }

            try
            {
                // EnsureTempFileExists takes no token, so the token can only stop the task before
                // it starts. That case surfaces as OperationCanceledException and becomes a
                // Canceled result.
                await Task.Run(() => EnsureTempFileExists(request, tempPath), cancellationToken);
                // A source drag hands OLE every source path. An export hands it the single
                // rendered file. A source drag with an empty list falls back to `tempPath`.
                var paths = request.IsSourceFileDrag && request.SourceFilePaths.Count > 0
                    ? request.SourceFilePaths
                    : new[] { tempPath };
                var result = await MainThread.InvokeOnMainThreadAsync(() => DoDragDrop(paths, tempPath));
                // Only a cancelled export whose path lies under the app temp directory is deleted.
                // Source files, and prebuilt files outside that directory, stay, and a failed
                // delete still returns the result.
                if (result.Status == ExportDragStatus.Canceled && !request.IsSourceFileDrag && IsTempExportPath(tempPath))
                {
                    try { File.Delete(tempPath); } catch { }
                }
                return result;
            }
            catch (OperationCanceledException)
            {
                return new ExportDragResult { Status = ExportDragStatus.Canceled };
            }
            catch (Exception ex)
            {
                return Failed(ex.Message);
            }
            finally
            {
                // Runs on every exit, including failure and cancellation, so a thrown error cannot
                // block later drags.
                lock (_sync)
                {
                    _dragInProgress = false;
                }
            }
        }

        /// <summary>
        /// The source files are dragged as they are. Every path must exist, and every path is
        /// checked before the drag starts.
        /// </summary>
        public async Task<ExportDragResult> StartSourceFileDragAsync(SourceFileDragRequest request, CancellationToken cancellationToken = default)
        {
            if (request is null)
                return Failed("request is null");

            var sourcePaths = GetSourceFilePaths(request);
            if (sourcePaths.Length == 0)
                return Failed("SourceFilePath is empty");

            // The scopes stay open across the whole drag and are disposed only in the finally
            // block.
            var sourceScopes = new List<IDisposable>();
            try
            {
                foreach (var path in sourcePaths)
                {
                    // The scope is added before the existence check, so it is disposed even when
                    // the check fails and returns early.
                    sourceScopes.Add(ExternalFolderAccessSystem.OpenFileScope(path));
                    if (!File.Exists(path))
                        return Failed("SourceFilePath does not exist");
                }

                // The first path serves as both SourceFilePath and PrebuiltFilePath. Because it
                // exists, PrebuiltOrNewTempPath returns it and EnsureTempFileExists writes
                // nothing.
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
                    try { scope.Dispose(); } catch { }
                }
            }
        }

        /// <summary>The distinct non-blank paths of the request's files, else its one path.</summary>
        private static string[] GetSourceFilePaths(SourceFileDragRequest request)
        {
            // Example: files `a.wav`, null and `A.WAV` give `[a.wav]`, keeping the casing seen
            // first. If every file entry is blank, the result is empty, with no fallback to
            // SourceFilePath.
            if (request.SourceFiles is { Count: > 0 })
            {
                return request.SourceFiles
                    .Select(item => item?.SourceFilePath)
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()!;
            }

            return string.IsNullOrWhiteSpace(request.SourceFilePath) ? [] : [request.SourceFilePath];
        }

        /// <summary>
        /// Runs the OLE drag loop on the UI thread until the drop or cancel. Where OLE cannot run,
        /// the drag fails with the error of that call.
        /// </summary>
        private static ExportDragResult DoDragDrop(IReadOnlyList<string> paths, string tempPath)
        {
            try
            {
                // The return value here is ignored; a failure shows up in the HRESULT that
                // DoDragDrop returns.
                Ole32.OleInitialize(0);
                // The web view holds the mouse capture while its drag starts; OLE needs it free.
                NativeMethods.ReleaseCapture();
                // Copy is the only effect offered, so a target cannot move or delete the files.
                int hr = Ole32.DoDragDrop(new FileDropDataObject(paths, DropEffect.Copy), new FileDropSource(), (uint)DropEffect.Copy, out uint effect);
                // A drop that reports no effect means the target refused the files, so it counts
                // as Canceled. Any other HRESULT is returned as a hexadecimal failure code.
                return hr switch
                {
                    (int)DragDropResult.DRAGDROP_S_DROP when effect != (uint)DropEffect.None =>
                        new ExportDragResult { Status = ExportDragStatus.Success, TempFilePath = tempPath },
                    (int)DragDropResult.DRAGDROP_S_DROP or (int)DragDropResult.DRAGDROP_S_CANCEL =>
                        new ExportDragResult { Status = ExportDragStatus.Canceled, TempFilePath = tempPath },
                    _ => Failed($"DoDragDrop failed: 0x{hr:X8}"),
                };
            }
            catch (Exception ex)
            {
                return Failed($"DoDragDrop failed: {ex.Message}");
            }
        }

        private static ExportDragResult Failed(string message) =>
            new() { Status = ExportDragStatus.Failed, ErrorMessage = message };

        /// <summary>
        /// The prebuilt file must exist at the moment of this call; otherwise a new temp path is
        /// built.
        /// </summary>
        private static string PrebuiltOrNewTempPath(ExportDragRequest request) =>
            !string.IsNullOrWhiteSpace(request.PrebuiltFilePath) && File.Exists(request.PrebuiltFilePath)
                ? request.PrebuiltFilePath!
                : BuildTempPath(request);

        private static string BuildTempPath(ExportDragRequest request)
        {
            // A per-request directory is not under the app temp directory, so StartDragAsync
            // leaves its cancelled files in place.
            var dir = request.TempDirectory;
            if (string.IsNullOrWhiteSpace(dir))
                dir = ExportTempCleanup.GetTempDirectory();

            Directory.CreateDirectory(dir);

            // The suggested name's extension is dropped, because the rendered file is always WAV.
            var baseName = string.IsNullOrWhiteSpace(request.SuggestedFileName)
                ? "Export"
                : Path.GetFileNameWithoutExtension(request.SuggestedFileName);

            // `Voice.mp3` becomes `Voice_<yyyyMMdd_HHmmss>_<32 hex digits>.wav`. The GUID keeps
            // two exports made in the same second apart.
            var fileName = $"{baseName}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.wav";
            return Path.Combine(dir, fileName);
        }

        /// <summary>An existing file (prebuilt or a source file) is used as it is.</summary>
        private static void EnsureTempFileExists(ExportDragRequest request, string tempPath)
        {
            // A prebuilt file, a source file or an already rendered preparation is used without
            // being written again.
            if (File.Exists(tempPath))
                return;

            using var sourceScope = ExternalFolderAccessSystem.OpenFileScope(request.SourceFilePath);
            // TakeTime is clamped at zero. For example, start 2.5 and end 1.0 give 0 rather than
            // -1.5.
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
            // The save is confirmed by checking the file itself. A missing file throws, which
            // StartDragAsync turns into Failed.
            if (!File.Exists(tempPath))
                throw new IOException("Export file was not created.");
        }

        /// <summary>
        /// A case-insensitive prefix test against the app temp directory.
        /// </summary>
        private static bool IsTempExportPath(string path) =>
            path.StartsWith(ExportTempCleanup.GetTempDirectory(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Source-file drags match on their path lists; edited exports match on the path and every
        /// setting within 0.0005.
        /// </summary>
        private static bool RequestsEquivalent(ExportDragRequest left, ExportDragRequest right)
        {
            // If either request is a source drag, only the ordered path lists are compared and the
            // audio settings are ignored. Example: `[a, b]` matches `[A, B]` but not `[b, a]`.
            if (left.IsSourceFileDrag || right.IsSourceFileDrag)
            {
                // Uses the path list when it has entries, else the single SourceFilePath, with
                // blanks removed.
                static string[] Paths(ExportDragRequest request) =>
                    (request.SourceFilePaths?.Count > 0 ? request.SourceFilePaths : new[] { request.SourceFilePath })
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .ToArray();

                return Paths(left).SequenceEqual(Paths(right), StringComparer.OrdinalIgnoreCase);
            }

            // Every field must match within 0.0005. Example: pitch 1.0002 against 1.0 matches, but
            // 1.001 does not and forces a fresh render.
            return string.Equals(left.SourceFilePath, right.SourceFilePath, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(left.SelectStartSeconds - right.SelectStartSeconds) < 0.0005
                && Math.Abs(left.SelectEndSeconds - right.SelectEndSeconds) < 0.0005
                && left.IsMono == right.IsMono
                && Math.Abs(left.Pitch - right.Pitch) < 0.0005f
                && Math.Abs(left.Rate - right.Rate) < 0.0005f
                && Math.Abs(left.Volume - right.Volume) < 0.0005f;
        }
    }

    /// <summary>
    /// Puts a file on the clipboard as a copied file (CF_HDROP), the way Explorer's copy does.
    /// </summary>
    public sealed class WindowsFileClipboardService : IFileClipboardService
    {
        /// <summary>
        /// The request is checked on the calling thread. The OLE calls run on the main thread,
        /// which owns the clipboard.
        /// </summary>
        public Task<FileClipboardResult> SetCopiedFileAsync(FileClipboardRequest request, CancellationToken cancellationToken = default)
        {
            if (request == null)
                return Task.FromResult(new FileClipboardResult { Status = FileClipboardStatus.Failed, ErrorMessage = "request is null" });

            if (string.IsNullOrWhiteSpace(request.FilePath) || !File.Exists(request.FilePath))
                return Task.FromResult(new FileClipboardResult
                {
                    Status = FileClipboardStatus.Failed,
                    ErrorMessage = "FilePath is empty or file does not exist",
                });

            return MainThread.InvokeOnMainThreadAsync(() =>
            {
                // The check sits outside the try block, so cancellation faults the returned task
                // instead of producing a Failed result.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    Ole32.OleInitialize(0);
                    int hr = Ole32.OleSetClipboard(new FileDropDataObject([request.FilePath], DropEffect.Copy));
                    // The flush runs only after a successful set, and it leaves the file list on
                    // the clipboard after this data object is gone.
                    if (hr >= 0)
                        hr = Ole32.OleFlushClipboard();
                    return new FileClipboardResult
                    {
                        Status = hr >= 0 ? FileClipboardStatus.Success : FileClipboardStatus.Failed,
                        ErrorMessage = hr >= 0 ? null : $"OleSetClipboard failed: 0x{hr:X8}",
                    };
                }
                catch (Exception ex)
                {
                    return new FileClipboardResult { Status = FileClipboardStatus.Failed, ErrorMessage = $"OleSetClipboard failed: {ex.Message}" };
                }
            });
        }
    }
}
