// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served; the assembly keeps that
// name because MAUI's XAML compiler takes the maui xmlns only from it): BlazorWebView, its handler
// and AddMauiBlazorWebView. An open window's BlazorWebView is served by Blazor Server (see
// BlazorWebViewServer.cs) instead of a WebView2 control.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.UI.Xaml.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView
{
    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public WebView2 WebView { get; init; } = null!;
    }
}

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class RootComponent
    {
        public string? Selector { get; set; }

        public Type? ComponentType { get; set; }

        public IDictionary<string, object?>? Parameters { get; set; }
    }

    public class BlazorWebView : View
    {
        public string? HostPage { get; set; }

        public string StartPath { get; set; } = "/";

        public ObservableCollection<RootComponent> RootComponents { get; } = new();

        public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized;

        internal void RaiseInitialized(WebView2 webView) =>
            BlazorWebViewInitialized?.Invoke(this, new BlazorWebViewInitializedEventArgs { WebView = webView });
    }

    public class BlazorWebViewHandler() : ViewHandler<BlazorWebView, WebView2>(BlazorWebViewMapper)
    {
        public static IPropertyMapper<BlazorWebView, BlazorWebViewHandler> BlazorWebViewMapper { get; } =
            new PropertyMapper<BlazorWebView, BlazorWebViewHandler>();

        protected override WebView2 CreatePlatformView() => new();
    }

    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
        {
            BlazorWebViewServer.Register(services);
            return services;
        }
    }
}
