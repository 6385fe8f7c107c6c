/*
 * Request and result types for putting a file on the system clipboard, plus a fallback service
 * that leaves the clipboard alone and completes at once with an Unsupported status and a fixed
 * message.
 */
namespace SoundManager;

/// <summary>文件剪贴板请求。</summary>
public sealed class FileClipboardRequest
{
    public string FilePath { get; init; }
}

/// <summary>文件剪贴板结果。</summary>
public sealed class FileClipboardResult
{
    public FileClipboardStatus Status { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>不支持文件剪贴板的平台上的空实现。</summary>
public sealed class NullFileClipboardService : IFileClipboardService
{
    public Task<FileClipboardResult> SetCopiedFileAsync(FileClipboardRequest request, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new FileClipboardResult
        {
            Status = FileClipboardStatus.Unsupported,
            ErrorMessage = "File clipboard is not available on this platform.",
        });
    }
}
