/*
 * Width and height, in that order, for each window type. Agreement and Privacy share 800 by 550,
 * Login and User share 400 by 641, and VipCenter matches the constants in its own window.
 */
using System.Collections.Generic;

namespace SoundManager.Windows;

public static class WindowsSettings
{
    public static readonly Dictionary<WindowType, (int Width, int Height)> WindowSizes = new()
    {
        {WindowType.Login, (400, 641)},
        {WindowType.Register, (400, 800)},
        {WindowType.Agreement, (800, 550)},
        {WindowType.Privacy, (800, 550)},
        {WindowType.ForgotPassword, (400, 760)},
        {WindowType.RegisterDone, (400, 400)},
        {WindowType.ResetDone, (400, 400)},
        {WindowType.MainWindow, (1440, 800)},
        {WindowType.User, (400, 641)},
        {WindowType.VipCenter, (1280, 760)}
    };
}
