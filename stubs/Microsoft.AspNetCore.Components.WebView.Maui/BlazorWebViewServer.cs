// Part of the BlazorWebView stand-in: serves each open window's BlazorWebView with Blazor Server on
// 127.0.0.1 (port from SOUNDMANAGER_PORT, default 5080). The root components are registered for
// JavaScript; the page is the view's HostPage with blazor.webview.js replaced by blazor.server.js
// and Blazor.rootComponents.add for each root component. The components' services come from the
// MAUI app's service provider (its singletons are the same objects). Only open windows' start
// paths are served; any other page answers 404.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public static partial class BlazorWebViewServer
{
    private static readonly ConcurrentDictionary<string, BlazorWebView> Served = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<Type, byte> RegisteredTypes = new();
    private static readonly object Gate = new();
    private static IServiceCollection? _mauiServices;
    private static WebApplication? _app;

    /// <summary>The address the views are served at, once the first one is.</summary>
    public static string? BaseAddress { get; private set; }

    internal static void Register(IServiceCollection mauiServices)
    {
        _mauiServices = mauiServices;
        if (!MauiWindowsHost.WindowViewers.Contains(Serve))
        {
            MauiWindowsHost.WindowViewers.Add(Serve);
            MauiWindowsHost.WindowClosed += Unserve;
        }
    }

    /// <summary>Stops the server (tests start the program more than once in one process).</summary>
    public static async Task StopAsync()
    {
        var app = _app;
        _app = null;
        BaseAddress = null;
        Served.Clear();
        RegisteredTypes.Clear();
        if (app != null)
        {
            await app.DisposeAsync();
        }
    }

    private static string? Serve(MauiWindow window)
    {
        var view = FindView(window.Page);
        if (view == null || window.Handler?.MauiContext is not { } context)
        {
            return null;
        }
        var handler = new BlazorWebViewHandler();
        handler.SetMauiContext(context);
        view.Handler = handler;
        handler.PlatformView.Initialize();
        view.RaiseInitialized(handler.PlatformView);

        var app = EnsureStarted(context.Services);
        var options = app.Services.GetRequiredService<IOptions<CircuitOptions>>().Value;
        foreach (var root in view.RootComponents)
        {
            var type = root.ComponentType!;
            if (RegisteredTypes.TryAdd(type, 0))
            {
                options.RootComponents.RegisterForJavaScript(type, type.FullName!);
            }
        }
        string path = "/" + view.StartPath.TrimStart('/');
        Served[path] = view;
        return BaseAddress + path;
    }

    private static void Unserve(MauiWindow window)
    {
        foreach (var entry in Served.Where(entry => entry.Value.Window == window || FindView(window.Page) == entry.Value))
        {
            Served.TryRemove(entry.Key, out _);
        }
    }

    private static BlazorWebView? FindView(IVisualTreeElement? element)
    {
        if (element is BlazorWebView view)
        {
            return view;
        }
        return element?.GetVisualChildren().Select(FindView).FirstOrDefault(found => found != null);
    }

    private static WebApplication EnsureStarted(IServiceProvider mauiProvider)
    {
        lock (Gate)
        {
            if (_app != null)
            {
                return _app;
            }
            var entry = typeof(BlazorWebViewServer).Assembly == System.Reflection.Assembly.GetEntryAssembly()
                ? null
                : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => File.Exists(Path.Combine(AppContext.BaseDirectory, a.GetName().Name + ".staticwebassets.endpoints.json")));
            var name = entry?.GetName().Name!;
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ApplicationName = name,
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = Environments.Development,
            });
            builder.WebHost.UseStaticWebAssets();
            var port = Environment.GetEnvironmentVariable("SOUNDMANAGER_PORT") is { Length: > 0 } p ? p : "5080";
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
            // A window's page is one web view: when its browser page goes (closed, reloaded, left),
            // its circuit goes with it. The page's leaving message ends the circuit; when the socket
            // closes first, the circuit must still be held for a moment for that message to find it.
            builder.Services.AddServerSideBlazor(options =>
            {
                options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromSeconds(1);
                options.DetailedErrors = true;
            });
            ForwardMauiServices(builder.Services, mauiProvider);

            var app = builder.Build();
            app.MapStaticAssets();
            app.UseStaticFiles();
            app.MapBlazorHub();
            app.MapFallback(context => HostPage(context, app));
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            BaseAddress = address.TrimEnd('/');
            _app = app;
            return app;
        }
    }

    /// <summary>The MAUI app's registrations, its singletons resolved from its own provider.</summary>
    private static void ForwardMauiServices(IServiceCollection web, IServiceProvider mauiProvider)
    {
        var known = web.Select(d => d.ServiceType).ToHashSet();
        foreach (var descriptor in _mauiServices ?? new ServiceCollection())
        {
            if (descriptor.IsKeyedService || descriptor.ServiceType.ContainsGenericParameters || known.Contains(descriptor.ServiceType))
            {
                continue;
            }
            var type = descriptor.ServiceType;
            web.Add(descriptor.Lifetime == ServiceLifetime.Singleton
                ? ServiceDescriptor.Singleton(type, _ => mauiProvider.GetRequiredService(type))
                : descriptor);
        }
    }

    [GeneratedRegex("<script[^>]*_framework/blazor\\.webview\\.js[^>]*>\\s*</script>")]
    private static partial Regex WebViewScript();

    private static async Task HostPage(HttpContext context, WebApplication app)
    {
        if (!Served.TryGetValue(context.Request.Path.Value ?? "/", out var view) || view.HostPage == null)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }
        var file = app.Environment.WebRootFileProvider.GetFileInfo(Regex.Replace(view.HostPage, "^wwwroot/", ""));
        using var reader = new StreamReader(file.CreateReadStream());
        var page = await reader.ReadToEndAsync();
        var adds = string.Concat(view.RootComponents.Select(root =>
            $"Blazor.rootComponents.add(document.querySelector('{root.Selector}'), '{root.ComponentType!.FullName}', {{}});"));
        var scripts = "<script src=\"_framework/blazor.server.js\" autostart=\"false\"></script>\n" +
                      $"<script>Blazor.start().then(() => {{ {adds} }});</script>";
        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(WebViewScript().Replace(page, scripts));
    }
}
