using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using SoundManager.Stubs.AccountServer;

namespace SoundManager.Tests;

/// <summary>
/// Starts the program once, in-process, the way its Main does (on its own UI thread), on a fresh
/// data folder and a free port. Tests that touch the app's statics or database share it.
/// </summary>
public sealed class TestApp
{
    public static string DataRoot { get; } = Directory.CreateTempSubdirectory("soundmanager-tests-").FullName;

    private static readonly Lazy<TestApp> Started = new(() => new TestApp());

    public static TestApp Instance => Started.Value;

    public string BaseAddress { get; }

    public HttpClient Http { get; } = new();

    /// <summary>The account stand-in's users, served in-process on https://localhost.</summary>
    public AccountStore Accounts { get; } = new();

    private TestApp()
    {
        var accountPort = FreePort();
        AccountServer.Create($"https://localhost:{accountPort}", Accounts).StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("SOUNDMANAGER_API_ROOT", $"localhost:{accountPort}");
        Environment.SetEnvironmentVariable("SOUNDMANAGER_DATA", DataRoot);
        Environment.SetEnvironmentVariable("SOUNDMANAGER_PORT", FreePort().ToString());
        var thread = new Thread(() => Microsoft.UI.Xaml.Application.Start(_ => new SoundManager.WinUI.App())) { IsBackground = true };
        thread.Start();
        WaitFor(() => MauiWindowsHost.OpenWindowLines.Count > 0);
        BaseAddress = BlazorWebViewServer.BaseAddress!;
    }

    public static T WaitFor<T>(Func<T?> probe, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            if (probe() is { } value && !Equals(value, false))
            {
                return value;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("The app did not get there in time.");
    }

    /// <summary>Runs work on the app's UI thread and waits for it.</summary>
    public static Task<T> OnUi<T>(Func<T> work) => MainThread.InvokeOnMainThreadAsync(work);

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition("app", DisableParallelization = true)]
public sealed class AppCollection;
