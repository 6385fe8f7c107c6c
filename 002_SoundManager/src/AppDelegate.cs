/*
 * Hosts the MAUI app on Mac Catalyst and adjusts the native chrome around it. Before launch it
 * adds a window-handler mapping that hides each window's title text. It also strips the standard
 * File, Edit, Format, View, Window and Help menus from the menu bar.
 */
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Handlers;
using UIKit;

namespace SoundManager;

[Register ("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    public override bool WillFinishLaunching(UIApplication application, NSDictionary launchOptions)
    {
        // The mapping is appended before the base launch runs, so it is in place for every window
        // the handler maps afterwards, including the first.
        WindowHandler.Mapper.AppendToMapping("IWindow", (handler, view) =>
        {
            InitTitleBarForMac(handler.PlatformView);
        });

        return base.WillFinishLaunching(application, launchOptions);
    }

    /// <summary>
    /// 隐藏不需要的菜单栏
    /// </summary>
    /// <param name="builder"></param>
    public override void BuildMenu(IUIMenuBuilder builder)
    {
        base.BuildMenu(builder);

        RemoveMenu(builder, UIMenuIdentifier.File);
        RemoveMenu(builder, UIMenuIdentifier.Edit);
        RemoveMenu(builder, UIMenuIdentifier.Format);
        RemoveMenu(builder, UIMenuIdentifier.View);
        RemoveMenu(builder, UIMenuIdentifier.Window);
        RemoveMenu(builder, UIMenuIdentifier.Help);
        return;

        static void RemoveMenu(IUIMenuBuilder builder, UIMenuIdentifier menuIdentifier)
        {
            // An identifier with no usable constant name yields null or blank text and is skipped
            // rather than passed to RemoveMenu.
            var constantName = menuIdentifier.GetConstant()?.ToString();
            if (!string.IsNullOrWhiteSpace(constantName))
            {
                builder.RemoveMenu(constantName);
            }
        }
    }

    public static void InitTitleBarForMac(UIWindow window)
    {
        window.WindowScene.Titlebar.TitleVisibility = UITitlebarTitleVisibility.Hidden;
    }
}
