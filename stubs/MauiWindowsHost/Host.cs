// Stand-in for MAUI's Windows platform (the host): Microsoft.UI.Xaml.Application.Start and the
// MauiWinUIApplication base. On launch it does what MAUI's Windows layer does: installs stand-ins
// for the MAUI Essentials the app uses, calls CreateMauiApp(), creates the first window through
// IApplication.CreateWindow, and honours Application.OpenWindow / CloseWindow / Quit. Each open
// window gets a WindowHandler whose PlatformView is a Microsoft.UI.Xaml.Window stand-in, gets
// Created / Activated (its page appears), and one console line with what it shows; a closing
// window gets Destroying. A page's MAUI WebView gets a WebView2 stand-in that navigates (see
// HostWebViewHandler). Ctrl+C or a terminate signal quits the app, as its own Exit does. Work for
// the UI runs on one thread.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;
using MauiWindow = Microsoft.Maui.Controls.Window;

namespace Microsoft.UI.Xaml
{
    public sealed class ApplicationInitializationCallbackParams
    {
    }

    public class Application
    {
        public static Application? Current { get; private set; }

        /// <summary>Runs the app on this thread until its last window closes or it quits.</summary>
        public static void Start(Action<ApplicationInitializationCallbackParams> callback)
        {
            // Here the console is the only way out: interrupting or terminating it quits the app.
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Quit);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Quit);
            Microsoft.Maui.MauiWindowsHost.Dispatcher.Run(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Current?.OnLaunched();
            });
        }

        protected Application()
        {
            Current = this;
        }

        private static void Quit(PosixSignalContext context)
        {
            context.Cancel = true;
            Microsoft.Maui.MauiWindowsHost.Dispatcher.Dispatch(() => Microsoft.Maui.Controls.Application.Current?.Quit());
        }

        protected virtual void OnLaunched()
        {
        }

        public void Exit() => Microsoft.Maui.MauiWindowsHost.Dispatcher.Stop();
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application, IPlatformApplication
    {
        public IServiceProvider Services { get; private set; } = null!;

        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        /// <summary>Generated from the WinUI App.xaml on Windows; that XAML sets nothing here.</summary>
        protected void InitializeComponent()
        {
        }

        protected override void OnLaunched()
        {
            MauiWindowsHost.InstallEssentials();
            var mauiApp = CreateMauiApp();
            Services = mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            IPlatformApplication.Current = this;
            var context = new MauiContext(Services);
            var handler = new HostApplicationHandler();
            handler.SetMauiContext(context);
            ((Element)Application).Handler = handler;
            var window = Application.CreateWindow(new ActivationState(context));
            MauiWindowsHost.Open(window, context);
        }
    }

    internal sealed class HostApplicationHandler() : ApplicationHandler(Mapper, HostCommands)
    {
        private static readonly CommandMapper<IApplication, ApplicationHandler> HostCommands = new(CommandMapper)
        {
            [nameof(IApplication.OpenWindow)] = (handler, application, args) =>
            {
                var state = (args as OpenWindowRequest)?.State;
                var window = application.CreateWindow(new ActivationState(handler.MauiContext!, state!));
                MauiWindowsHost.Open(window, handler.MauiContext!);
            },
            [nameof(IApplication.CloseWindow)] = (handler, application, args) =>
            {
                if (args is IWindow window)
                {
                    MauiWindowsHost.Close(window);
                }
            },
            [nameof(IApplication.ActivateWindow)] = (handler, application, args) => (args as IWindow)?.Activated(),
            ["Terminate"] = (handler, application, args) => MauiWindowsHost.Dispatcher.Stop(),
        };

        protected override object CreatePlatformElement() => Microsoft.UI.Xaml.Application.Current!;
    }

    internal sealed class HostWindowHandler : WindowHandler
    {
        protected override object CreatePlatformElement() => new Microsoft.UI.Xaml.Window();
    }

    /// <summary>
    /// A MAUI WebView's platform side, a WebView2 as on Windows: it loads a URL source, and for an
    /// HTML source submits the page's form (posts its fields to its action, as the auto-submitting
    /// form does once loaded), raising Navigating and Navigated with each address. No script runs.
    /// </summary>
    internal sealed class HostWebViewHandler() : WebViewHandler(HostMapper, HostCommands), IWebViewDelegate
    {
        private static readonly HttpClient Http = new();

        private static readonly PropertyMapper<IWebView, IWebViewHandler> HostMapper = new(Mapper)
        {
            [nameof(IWebView.Source)] = (handler, webView) => webView.Source?.Load((HostWebViewHandler)handler),
        };

        private static readonly CommandMapper<IWebView, IWebViewHandler> HostCommands = new(CommandMapper)
        {
            [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, webView, args) => (args as EvaluateJavaScriptAsyncRequest)?.TrySetResult(null!),
        };

        protected override object CreatePlatformView() => new Microsoft.UI.Xaml.Controls.WebView2();

        protected override void ConnectHandler(object platformView)
        {
            base.ConnectHandler(platformView);
            ((Microsoft.UI.Xaml.Controls.WebView2)platformView).Initialize();
        }

        public void LoadUrl(string? url)
        {
            if (url != null)
            {
                _ = NavigateAsync(url, null);
            }
        }

        public void LoadHtml(string? html, string? baseUrl)
        {
            var action = Regex.Match(html ?? "", "<form[^>]*action=\"([^\"]*)\"");
            if (action.Success)
            {
                var fields = Regex.Matches(html!, "<input[^>]*name=\"([^\"]*)\"[^>]*value=\"([^\"]*)\"")
                    .ToDictionary(field => System.Net.WebUtility.HtmlDecode(field.Groups[1].Value), field => System.Net.WebUtility.HtmlDecode(field.Groups[2].Value));
                _ = NavigateAsync(System.Net.WebUtility.HtmlDecode(action.Groups[1].Value), fields);
            }
        }

        private async Task NavigateAsync(string url, Dictionary<string, string>? form)
        {
            if (VirtualView.Navigating(WebNavigationEvent.NewPage, url))
            {
                return;
            }
            var result = WebNavigationResult.Failure;
            try
            {
                using var response = form == null ? await Http.GetAsync(url) : await Http.PostAsync(url, new FormUrlEncodedContent(form));
                url = response.RequestMessage?.RequestUri?.ToString() ?? url;
                result = response.IsSuccessStatusCode ? WebNavigationResult.Success : WebNavigationResult.Failure;
            }
            catch (HttpRequestException)
            {
            }
            MauiWindowsHost.Dispatcher.Dispatch(() =>
            {
                if (VirtualView != null)
                {
                    MauiWindowsHost.Shows((VirtualView as WebView)?.Window, url);
                    VirtualView.Navigated(WebNavigationEvent.NewPage, url, result);
                }
            });
        }
    }

    /// <summary>The host's own calls, for the stand-ins that serve windows and for tests.</summary>
    public static class MauiWindowsHost
    {
        private static readonly ConcurrentDictionary<IWindow, string> OpenWindows = new();

        public static HostDispatcher Dispatcher { get; } = new();

        /// <summary>Answers what an open window shows (a URL), or null when it is not theirs.</summary>
        public static List<Func<MauiWindow, string?>> WindowViewers { get; } = [WebViewSource];

        /// <summary>Told when a window closes.</summary>
        public static event Action<MauiWindow>? WindowClosed;

        public static IReadOnlyCollection<string> OpenWindowLines => OpenWindows.Values.ToList();

        internal static void Open(IWindow window, IMauiContext appContext)
        {
            var mauiWindow = (MauiWindow)window;
            if (mauiWindow.Handler == null)
            {
                var handler = new HostWindowHandler();
                handler.SetMauiContext(new MauiContext(appContext.Services));
                mauiWindow.Handler = handler;
            }
            window.Created();
            window.Activated();
            if ((mauiWindow.Page as ContentPage)?.Content is WebView { Handler: null } webView)
            {
                var webViewHandler = new HostWebViewHandler();
                webViewHandler.SetMauiContext(mauiWindow.Handler!.MauiContext!);
                webView.Handler = webViewHandler;
            }
            string shows = WindowViewers.Select(viewer => viewer(mauiWindow)).FirstOrDefault(url => url != null) ?? "";
            string line = $"{mauiWindow.Page?.GetType().Name ?? "Window"} {shows}".TrimEnd();
            OpenWindows[window] = line;
            Console.WriteLine($"window opened: {line}");
        }

        /// <summary>A window's web view has navigated: the line names the address it shows now.</summary>
        internal static void Shows(MauiWindow? window, string url)
        {
            if (window != null && OpenWindows.ContainsKey(window))
            {
                string line = $"{window.Page?.GetType().Name ?? "Window"} {url}";
                OpenWindows[window] = line;
                Console.WriteLine($"window shows: {line}");
            }
        }

        internal static void Close(IWindow window)
        {
            if (!OpenWindows.TryRemove(window, out var line))
            {
                return;
            }
            window.Destroying();
            var mauiWindow = (MauiWindow)window;
            (mauiWindow.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Close();
            WindowClosed?.Invoke(mauiWindow);
            mauiWindow.Handler?.DisconnectHandler();
            Console.WriteLine($"window closed: {line}");
            if (OpenWindows.IsEmpty)
            {
                Dispatcher.Stop();
            }
        }

        /// <summary>
        /// A page showing a MAUI WebView shows its URL; for an HTML source, the address its form
        /// posts to.
        /// </summary>
        private static string? WebViewSource(MauiWindow window)
        {
            var webView = (window.Page as ContentPage)?.Content as WebView;
            return webView?.Source switch
            {
                UrlWebViewSource url => url.Url,
                HtmlWebViewSource html => System.Net.WebUtility.HtmlDecode(
                    System.Text.RegularExpressions.Regex.Match(html.Html ?? "", "action=\"([^\"]*)\"").Groups[1].Value),
                _ => null,
            };
        }

        internal static void InstallEssentials()
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var data = Environment.GetEnvironmentVariable("SOUNDMANAGER_DATA") is { Length: > 0 } d
                ? Path.GetFullPath(d)
                : Path.Combine(home, ".soundmanager");
            SetInternal(typeof(FileSystem), "SetCurrent", new HostFileSystem(Path.Combine(data, "data"), Path.Combine(data, "cache")));
            SetInternal(typeof(Launcher), "SetDefault", new HostLauncher());
            SetInternal(typeof(DeviceInfo), "SetCurrent", new HostDeviceInfo());
            SetInternal(typeof(DeviceDisplay), "SetCurrent", new HostDeviceDisplay());
            DispatcherProvider.SetCurrent(new HostDispatcherProvider());
            typeof(MainThread).GetMethod("SetCustomImplementation", BindingFlags.Static | BindingFlags.NonPublic)!
                .Invoke(null, [(Func<bool>)(() => !Dispatcher.IsDispatchRequired), (Action<Action>)(action => Dispatcher.Dispatch(action))]);
        }

        private static void SetInternal(Type type, string method, object implementation) =>
            type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);
    }

    /// <summary>Runs queued work on the one UI thread.</summary>
    public sealed class HostDispatcher : IDispatcher
    {
        private BlockingCollection<Action> _queue = new();
        private Thread? _thread;

        public bool IsDispatchRequired => Thread.CurrentThread != _thread;

        public bool Dispatch(Action action)
        {
            _queue.Add(action);
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action)
        {
            _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action));
            return true;
        }

        public IDispatcherTimer CreateTimer() => new HostTimer(this);

        internal void Run(Action first)
        {
            _queue = new BlockingCollection<Action>();
            _thread = Thread.CurrentThread;
            Dispatch(first);
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"unhandled on the UI thread: {ex}");
                }
            }
            _thread = null;
        }

        internal void Stop() => _queue.CompleteAdding();

        private sealed class HostTimer(HostDispatcher dispatcher) : IDispatcherTimer
        {
            private Timer? _timer;

            public TimeSpan Interval { get; set; }
            public bool IsRepeating { get; set; } = true;
            public bool IsRunning => _timer != null;
            public event EventHandler? Tick;

            public void Start()
            {
                _timer?.Dispose();
                _timer = new Timer(_ => dispatcher.Dispatch(() =>
                {
                    if (!IsRepeating)
                    {
                        Stop();
                    }
                    Tick?.Invoke(this, EventArgs.Empty);
                }), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
            }

            public void Stop()
            {
                _timer?.Dispose();
                _timer = null;
            }
        }
    }

    internal sealed class HostDispatcherProvider : IDispatcherProvider
    {
        /// <summary>
        /// Gives the one UI dispatcher to every thread in this stub, whereas MAUI returns null for
        /// a thread that has no dispatcher of its own.
        /// </summary>
        public IDispatcher? GetForCurrentThread() => MauiWindowsHost.Dispatcher;
    }

    internal sealed class HostFileSystem(string appData, string cache) : IFileSystem
    {
        /// <summary>
        /// App data and cache live under SOUNDMANAGER_DATA, or under .soundmanager in the user
        /// profile, in this stub, not in the app's own local folders as on Windows.
        /// </summary>
        public string AppDataDirectory { get; } = Directory.CreateDirectory(appData).FullName;

        public string CacheDirectory { get; } = Directory.CreateDirectory(cache).FullName;

        private static string PackagePath(string filename) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", filename);

        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
    }

    internal sealed class HostLauncher : ILauncher
    {
        /// <summary>
        /// Answers true for every URI in this stub, whereas MAUI asks Windows whether some app can
        /// open it.
        /// </summary>
        public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

        public Task<bool> OpenAsync(Uri uri) => Task.FromResult(Open(uri.ToString()));

        public Task<bool> OpenAsync(OpenFileRequest request) => Task.FromResult(Open(request.File?.FullPath ?? ""));

        public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

        private static bool Open(string target)
        {
            Console.WriteLine($"open: {target}");
            try
            {
                Process.Start(new ProcessStartInfo("xdg-open", target) { UseShellExecute = false })?.Dispose();
            }
            catch (Exception)
            {
                // No xdg-open here: the printed line is the result.
            }
            // Reports success even when xdg-open is missing or fails, whereas MAUI returns what
            // the platform's launch reports.
            return true;
        }
    }

    internal sealed class HostDeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// These are fixed values in this stub, and Platform is WinUI on any OS, whereas MAUI reads
        /// them from the device it runs on.
        /// </summary>
        public string Model => "Desktop";
        public string Manufacturer => "SoundManager host";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.WinUI;
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }

    internal sealed class HostDeviceDisplay : IDeviceDisplay
    {
        /// <summary>
        /// Stored but has no effect in this stub, whereas MAUI keeps the display from sleeping
        /// while it is true.
        /// </summary>
        public bool KeepScreenOn { get; set; }
        /// <summary>
        /// Always 1920 by 1080 at density 1, landscape, in this stub, whereas MAUI reports the real
        /// main display.
        /// </summary>
        public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
        /// <summary>
        /// Handlers are dropped, so this event never fires here, whereas MAUI raises it when the
        /// display changes.
        /// </summary>
        public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
    }
}
