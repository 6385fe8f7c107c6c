using System.Runtime.InteropServices.ComTypes;
using System.Runtime.InteropServices;

namespace SoundManager.WinUI
{
    /// <summary>
    /// Ole32 OLE 相关 P/Invoke。
    /// </summary>
    public static class Ole32
    {
        /// <summary>
        /// 开始 OLE 拖拽循环。
        /// 必须从 UI / STA 线程调用。
        /// </summary>
        /// <param name="pDataObject">要拖拽出去的数据对象。</param>
        /// <param name="pDropSource">拖拽源回调对象。</param>
        /// <param name="dwOKEffect">允许执行的效果，文件拖出使用 Copy。</param>
        /// <param name="pdwEffect">实际执行效果。</param>
        /// <returns>DoDragDrop 的 HRESULT 返回结果。</returns>
        [DllImport("ole32.dll")]
        public static extern int DoDragDrop(
            IDataObject pDataObject,
            IDropSource pDropSource,
            uint dwOKEffect,
            out uint pdwEffect);

        /// <summary>
        /// 在当前线程上初始化 OLE。
        /// </summary>
        /// <param name="pvReserved">保留参数，必须为 IntPtr.Zero。</param>
        /// <returns>HRESULT 初始化结果。</returns>
        [DllImport("ole32.dll")]
        public static extern int OleInitialize(nint pvReserved);

        [DllImport("ole32.dll")]
        public static extern int OleSetClipboard(IDataObject pDataObj);

        [DllImport("ole32.dll")]
        public static extern int OleFlushClipboard();
    }
}
