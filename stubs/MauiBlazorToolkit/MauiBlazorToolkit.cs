// Stand-in for MauiBlazorToolkit (not served): the members SoundManager calls. There is no title
// bar on this host, so the title-bar settings are only recorded.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace MauiBlazorToolkit
{
    public enum TitleBarStyle
    {
        Default,
        LightContent,
        DarkContent,
        ExtendsContentIntoTitleBar,
    }

    public sealed class MauiBlazorToolkitOptions
    {
        public bool TitleBar { get; set; } = true;
    }
}

namespace MauiBlazorToolkit.Platform
{
    public static class TitleBar
    {
        public static TitleBarStyle Style { get; private set; }

        public static void SetStyle(TitleBarStyle style) => Style = style;
    }
}

namespace MauiBlazorToolkit.Extensions
{
    public static class MauiAppBuilderExtensions
    {
        public static MauiBlazorToolkitOptions Options { get; } = new();

        /// <summary>
        /// Only passes the shared static Options to configure and returns the builder unchanged.
        /// The real toolkit also hooks the builder up to apply its title bar, which nothing here
        /// does.
        /// </summary>
        public static MauiAppBuilder UseMauiBlazorToolkit(this MauiAppBuilder builder, Action<MauiBlazorToolkitOptions> configure)
        {
            configure(Options);
            return builder;
        }
    }
}

namespace MauiBlazorToolkit.Behaviors
{
    public sealed class TitleBarBehavior : Behavior<Page>
    {
        public static readonly BindableProperty TitleBarStyleProperty =
            BindableProperty.Create(nameof(TitleBarStyle), typeof(TitleBarStyle), typeof(TitleBarBehavior), TitleBarStyle.Default);

        public TitleBarStyle TitleBarStyle
        {
            get => (TitleBarStyle)GetValue(TitleBarStyleProperty);
            set => SetValue(TitleBarStyleProperty, value);
        }
    }
}
