using System.Runtime.InteropServices;

namespace SoundManager.WinUI
{
    /// <summary>
    /// Win32 / Shell P/Invoke 声明。
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// 允许任意进程设置前台窗口。
        /// </summary>
        public const uint ASFW_ANY = uint.MaxValue;

        /// <summary>
        /// 释放当前线程的鼠标捕获。
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        public static extern bool ReleaseCapture();

        /// <summary>
        /// 获取当前线程鼠标捕获窗口句柄（0 表示无捕获）。
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        public static extern nint GetCapture();

        /// <summary>
        /// 查询虚拟键按下状态。负值表示按住。
        /// </summary>
        [DllImport("user32.dll", SetLastError = false)]
        public static extern short GetAsyncKeyState(int vKey);


        /// <summary>
        /// Shell event for a changed file association. With SHCNF_IDLIST, SHChangeNotify is called
        /// with both item pointers zero.
        /// </summary>
        public const int SHCNE_ASSOCCHANGED = 0x08000000;
        public const uint SHCNF_IDLIST = 0;

        /// <summary>
        /// 通知 Shell 发生的变更，以便刷新相关内容。
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern void SHChangeNotify(
            int wEventId,
            uint uFlags,
            nint dwItem1,
            nint dwItem2
        );

        /// <summary>
        /// 允许指定进程设置前台窗口。
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool AllowSetForegroundWindow(uint dwProcessId);
    }
}
