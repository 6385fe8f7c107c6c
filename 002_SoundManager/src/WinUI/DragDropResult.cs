namespace SoundManager.WinUI
{
    /// <summary>
    /// DoDragDrop 返回结果。
    /// </summary>
    public enum DragDropResult
    {
            /// <summary>
            /// 操作成功结束。
            /// </summary>
            S_OK = 0,

            /// <summary>
            /// 用户成功释放拖拽。
            /// 0x00040100
            /// </summary>
            DRAGDROP_S_DROP = 0x00040100,

            /// <summary>
            /// 用户取消拖拽。
            /// 0x00040101
            /// </summary>
            DRAGDROP_S_CANCEL = 0x00040101,

            /// <summary>
            /// 要求系统使用默认拖拽光标。
            /// 0x00040102
            /// </summary>
            DRAGDROP_S_USEDEFAULTCURSORS = 0x00040102
    }
}
