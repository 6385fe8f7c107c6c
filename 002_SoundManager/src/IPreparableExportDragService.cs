/*
 * Extends the export drag service so a request can be prepared first, then either started through
 * StartDragAsync or dropped with ClearPreparedDrag.
 */
namespace SoundManager
{
    public interface IPreparableExportDragService : IExportDragService
    {
        /// <summary>
        /// 预准备一次拖拽请求，但先不启动系统文件拖拽。
        /// </summary>
        void PrepareDrag(ExportDragRequest request);

        /// <summary>
        /// 清理已经预准备但尚未启动的拖拽请求。
        /// </summary>
        void ClearPreparedDrag();
    }
}
