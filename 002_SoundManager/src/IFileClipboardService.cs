/*
 * Contract for putting the files described by a request on the clipboard as a copy, returning a
 * result; the call can be cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager
{
    /// <summary>
    /// 文件复制服务。
    /// </summary>
    public interface IFileClipboardService
    {
        Task<FileClipboardResult> SetCopiedFileAsync(
            FileClipboardRequest request,
            CancellationToken cancellationToken = default);
    }
}
