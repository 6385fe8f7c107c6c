using System.Runtime.InteropServices;

namespace SoundManager.WinUI
{
    /// <summary>
    /// User32 P/Invoke。
    /// </summary>
    public static class User32
    {
        /// <summary>
        /// 注册自定义剪贴板格式。
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern ushort RegisterClipboardFormatW(string lpszFormat);
    }
}
