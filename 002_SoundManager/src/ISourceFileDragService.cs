/*
 * Contract for dragging a list of source files out as a system file drag, reporting the same
 * ExportDragResult type that export drags use.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager
{
    public interface ISourceFileDragService
    {
        /// <summary>
        /// 对源文件列表发起系统文件拖拽。
        /// </summary>
        Task<ExportDragResult> StartSourceFileDragAsync(
            SourceFileDragRequest request,
            CancellationToken cancellationToken = default);
    }
}
