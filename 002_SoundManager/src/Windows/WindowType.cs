namespace SoundManager.Windows
{
    /// <summary>
    /// Every window or page the app can open, used to choose which one to show.
    /// </summary>
    public enum WindowType 
    {
        Login, // 登录窗口
        Register, // 注册窗口
        Agreement, // 用户协议页面
        Privacy, // 隐私政策页面
        ForgotPassword, // 忘记密码页面
        RegisterDone, // 注册完成页面
        ResetDone, // 重置密码完成页面
        MainWindow, // 主窗口
        User, // 用户窗口
        VipCenter, // VIP 中心窗口
    };
}
