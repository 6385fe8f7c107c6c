/*
 * Holds the cap of 100 real files attached to one system drag.
 */
namespace SoundManager
{
    public static class ExportDragLimits
    {
        /// <summary>
        /// 单次系统拖拽最多附带的真实文件数量。
        /// </summary>
        public const int MaxSourceFileDragCount = 100;
    }
}
