using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SoundManager.WinUI
{
    /// <summary>
    /// OLE 拖拽源接口。
    /// QueryContinueDrag 用来决定是否取消、继续或释放拖拽。
    /// GiveFeedback 用来设置拖拽效果和光标。
    /// </summary>
    [ComImport]
    [Guid("00000121-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDropSource
    {
        /// <summary>
        /// 判断拖拽应继续、取消还是释放。
        /// </summary>
        /// <param name="fEscapePressed">是否按下 Escape。</param>
        /// <param name="grfKeyState">当前鼠标键和修饰键状态。</param>
        /// <returns>S_OK 继续，DRAGDROP_S_DROP 释放，DRAGDROP_S_CANCEL 取消。</returns>
        [PreserveSig]
        int QueryContinueDrag(
            bool fEscapePressed,
            uint grfKeyState);

        /// <summary>
        /// 拖拽过程中提供 GiveFeedback。
        /// 返回 DRAGDROP_S_USEDEFAULTCURSORS 可以使用系统默认拖拽光标。
        /// </summary>
        /// <param name="dwEffect">当前允许或已经选择的拖拽效果。</param>
        /// <returns>S_OK 成功提供反馈。</returns>
        [PreserveSig]
        int GiveFeedback(uint dwEffect);
    }
}
