/*
 * Contract for starting a system file drag from an export request; the caller awaits an
 * ExportDragResult and may cancel.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager
{
    public interface IExportDragService
    {
        /// <summary>
        /// 启动系统文件拖拽流程。
        /// </summary>
        Task<ExportDragResult> StartDragAsync(
            ExportDragRequest request,
            CancellationToken cancellationToken = default);
    }
}
