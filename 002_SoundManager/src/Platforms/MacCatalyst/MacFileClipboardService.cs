/*
 * Puts one existing file on the macOS general pasteboard as a file URL, so it can be pasted into
 * other apps. The request and the file's existence are checked first, and a bad request gives a
 * Failed result instead of an exception. The pasteboard work then runs on the main thread by
 * sending Objective-C messages straight through objc_msgSend: get the general pasteboard, clear
 * it, then write an array holding one NSUrl. A native failure or an exception becomes a Failed
 * result with a message, and only cancellation is passed on as an exception.
 */
using System.Runtime.InteropServices;

namespace SoundManager.Platforms.MacCatalyst;

public sealed class MacFileClipboardService : IFileClipboardService
{
    #region  libobjc 动态库导出

    /// <summary>
    /// All three imports bind the same objc_msgSend entry point under different managed signatures,
    /// because the function's real signature depends on the selector being sent.
    /// </summary>
    private const string ObjCLibrary = "/usr/lib/libobjc.dylib";

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern IntPtr IntPtr_objc_msgSend(IntPtr receiver, IntPtr selector);

    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    private static extern void void_objc_msgSend(IntPtr receiver, IntPtr selector);

    /// <summary>
    /// I1 marshals the return as the one-byte Objective-C BOOL rather than the default four-byte
    /// BOOL marshaling.
    /// </summary>
    [DllImport(ObjCLibrary, EntryPoint = "objc_msgSend")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool bool_objc_msgSend_IntPtr(IntPtr receiver, IntPtr selector, IntPtr argument);

    #endregion

    public Task<FileClipboardResult> SetCopiedFileAsync(FileClipboardRequest request, CancellationToken cancellationToken = default)
    {
        // A null request gives an already-completed Failed task, not a thrown exception.
        if (request == null)
            return Task.FromResult(new FileClipboardResult
            {
                Status = FileClipboardStatus.Failed,
                ErrorMessage = "request is null",
            });

        // A blank or nonexistent path is rejected before any main-thread dispatch or pasteboard
        // change.
        if (string.IsNullOrWhiteSpace(request.FilePath) || !File.Exists(request.FilePath))
            return Task.FromResult(new FileClipboardResult
            {
                Status = FileClipboardStatus.Failed,
                ErrorMessage = "FilePath is empty or file does not exist",
            });

        // The returned task takes the lambda's result, or is faulted or canceled if the lambda
        // throws.
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            // The token is checked only once, before the pasteboard is touched, and is not
            // observed after clearContents runs.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var pasteboardClass = ObjCRuntime.Class.GetHandle("NSPasteboard");
                var generalPasteboardSel = ObjCRuntime.Selector.GetHandle("generalPasteboard");
                var clearContentsSel = ObjCRuntime.Selector.GetHandle("clearContents");
                var writeObjectsSel = ObjCRuntime.Selector.GetHandle("writeObjects:");

                // This sends the generalPasteboard class method to NSPasteboard, and a zero handle
                // is reported as a failure.
                var svc = IntPtr_objc_msgSend(pasteboardClass, generalPasteboardSel);
                if (svc == IntPtr.Zero)
                    return new FileClipboardResult
                    {
                        Status = FileClipboardStatus.Failed,
                        ErrorMessage = "Failed to get NSPasteboard.generalPasteboard",
                    };

                // FromFilename builds a file URL, and it is wrapped in an array because
                // writeObjects: takes an array; both wrappers are disposed when the lambda
                // returns.
                using var nsUrl = Foundation.NSUrl.FromFilename(request.FilePath);
                using var nsArray = Foundation.NSArray.FromNSObjects(nsUrl);

                // Clearing first means that after a successful write the pasteboard holds only
                // this URL.
                void_objc_msgSend(svc, clearContentsSel);

                // The array's native handle is passed, and a NO return becomes a Failed result.
                var success = bool_objc_msgSend_IntPtr(svc, writeObjectsSel, nsArray.Handle);

                return new FileClipboardResult
                {
                    Status = success ? FileClipboardStatus.Succeeded : FileClipboardStatus.Failed,
                    ErrorMessage = success ? null : "NSPasteboard.writeObjects returned false",
                };
            }
            catch (OperationCanceledException)
            {
                throw; // 让 MainThread 正确传播取消状态
            }
            catch (Exception ex)
            {
                // Any other exception, including one from the Objective-C bridging, is turned into
                // a Failed result with its message.
                return new FileClipboardResult
                {
                    Status = FileClipboardStatus.Failed,
                    ErrorMessage = ex.Message,
                };
            }
        });
    }
}
