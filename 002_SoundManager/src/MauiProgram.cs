/*
 * Builds the MAUI app host: it sets App as the root, adds the community and Blazor toolkits and a
 * font, registers the Blazor web view and app services as singletons, and appends a handler
 * mapping that gives native Blazor web views a black default background.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using MauiBlazorToolkit.Extensions;
using SoundManager.Systems;
using SoundManager.WinUI;
using SoundManager.Systems.SoundSystem.Waveform;
using CommunityToolkit.Maui;

namespace SoundManager;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .UseMauiBlazorToolkit(options =>
            {
                options.TitleBar = false;
            })
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            });

        builder.Services.AddMauiBlazorWebView();
        // The mapping is appended to the static mapper, so it applies to every Blazor web view
        // handler mapped after this call.
        ConfigureNativeBlazorWebViewBackground();
        builder.Services.AddSingleton<ExportManager>();
        builder.Services.AddSingleton<PlaybackHistoryService>();
        builder.Services.AddSingleton<AppStateService>();
        builder.Services.AddSingleton<SettingsService>();
        builder.Services.AddSingleton<IFileClipboardService, NullFileClipboardService>();
        builder.Services.AddSingleton<IFolderLauncher, SystemFolderLauncher>();
        builder.Services.AddSingleton<IWaveformPreviewService, WaveformPreviewService>();
        builder.Services.AddSingleton<IMainWaveformService, MainWaveformService>();
        builder.Services.AddSingleton<WindowsExportDragService>();
        // Both interfaces resolve through the concrete registration, so they share one
        // WindowsExportDragService instance.
        builder.Services.AddSingleton<IExportDragService>(services => services.GetRequiredService<WindowsExportDragService>());
        builder.Services.AddSingleton<ISourceFileDragService>(services => services.GetRequiredService<WindowsExportDragService>());
        // A single resolve of IFileClipboardService returns this later registration; the null
        // implementation above appears only when all registrations are requested.
        builder.Services.AddSingleton<IFileClipboardService, WindowsFileClipboardService>();

        return builder.Build();
    }

    private static void ConfigureNativeBlazorWebViewBackground()
    {
        BlazorWebViewHandler.BlazorWebViewMapper.AppendToMapping("SoundManagerDarkStartupBackground", (handler, view) =>
        {
            handler.PlatformView.DefaultBackgroundColor = Microsoft.UI.Colors.Black;
        });
    }
}
