namespace SoundManager.WinUI
{
    /// <summary>
    /// 常用剪贴板格式。
    /// </summary>
    public enum ClipboardFormat
    {
        /// <summary>
        /// Standard Win32 format id for a dropped-file list.
        /// </summary>
        CF_HDROP = 15
    }
}
