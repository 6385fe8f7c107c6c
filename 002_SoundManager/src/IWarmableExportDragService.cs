/*
 * Extends the export drag service with a cancellable warm-up step that reports success as a bool
 * and must not start a drag.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundManager
{
    public interface IWarmableExportDragService : IExportDragService
    {
        /// <summary>
        /// 预热导出拖拽依赖。
        /// 这个方法应只做安全、低风险的初始化，不得启动实际拖拽。
        /// </summary>
        Task<bool> WarmUpAsync(CancellationToken cancellationToken = default);
    }
}
