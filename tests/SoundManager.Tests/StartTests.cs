/*
 * Checks that start-up opens the Login window, that /Login serves a Blazor host page, and that
 * /Main is not served.
 */
using Microsoft.Maui;

namespace SoundManager.Tests;

[Collection("app")]
public class StartTests
{
    [Fact]
    public async Task StartServesTheLoginWindowAndNoOtherPage()
    {
        var app = TestApp.Instance;
        Assert.Contains(MauiWindowsHost.OpenWindowLines, line => line.EndsWith("/Login"));

        var login = await app.Http.GetAsync(app.BaseAddress + "/Login");
        Assert.Equal(System.Net.HttpStatusCode.OK, login.StatusCode);
        var page = await login.Content.ReadAsStringAsync();
        Assert.Contains("_framework/blazor.server.js", page);
        Assert.Contains("Blazor.rootComponents.add", page);

        var main = await app.Http.GetAsync(app.BaseAddress + "/Main");
        // Main is not served at start-up, so its address returns 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, main.StatusCode);
    }
}
