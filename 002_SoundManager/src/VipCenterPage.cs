/*
 * Shows the member center in a MAUI WebView. Init loads the login page, or, given an email and
 * token, a local page that posts them to the token-login endpoint. When a navigation to that
 * endpoint completes, the view switches to the member index. Every other completed navigation
 * injects a script that turns target=_blank clicks into same-window navigations. That lets them
 * reach the Navigating handler, which sends mailto links and off-site http(s) links to the system
 * launcher. On Windows, browser shortcuts, zoom, swipe navigation and dev tools are turned off
 * once the core is ready.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Protocol;
using System;
using System.Net;
using System.Threading.Tasks;
using WebView = Microsoft.Maui.Controls.WebView;

namespace SoundManager;

public class VipCenterPage : ContentPage {
    private readonly WebView _webView;
    /// <summary>
    /// True only between loading the auto-login form and seeing the token-login URL complete. Init
    /// resets both flags.
    /// </summary>
    private bool _waitingForTokenLoginNavigation;
    /// <summary>
    /// Set once the switch to the index starts, so the redirect happens at most once per Init.
    /// </summary>
    private bool _redirectingToVipIndex;
    private static readonly Uri OfficialWebsiteUri = new(WebUrl.OfficialWebsite);
    /// <summary>
    /// The window flag stops repeated injections into one document from adding a second listener,
    /// and a new document starts without it. The capture phase lets the listener act before the
    /// page's own click handlers.
    /// </summary>
    private const string TargetBlankLinkInterceptorScript = """
        (() => {
            if (window.__soundManageTargetBlankLinkInterceptorInstalled) {
                return;
            }

            window.__soundManageTargetBlankLinkInterceptorInstalled = true;
            document.addEventListener('click', event => {
                const target = event.target;
                const link = target instanceof Element
                    ? target.closest('a[target="_blank"]')
                    : null;

                if (!link || !link.href) {
                    return;
                }

                event.preventDefault();
                window.location.assign(link.href);
            }, true);
        })();
        """;

    public VipCenterPage() {
        // Same color as the auto-login page background.
        BackgroundColor = Color.FromArgb("#1d1d1d");

        _webView = new WebView();
        _webView.Navigating += HandleWebViewNavigating;
        _webView.Navigated += HandleWebViewNavigated;
        // The native view exists only once a handler is attached, so the Windows settings are
        // applied from here.
        _webView.HandlerChanged += HandleWindowsWebViewHandlerChanged;
        Content = _webView;
    }

    private void HandleWindowsWebViewHandlerChanged(object? sender, EventArgs e) {
        if (_webView.Handler?.PlatformView is WebView2 webView) {
            WindowsWebViewBehavior.ApplyWhenInitialized(webView);
        }
    }

    public void Init(string email, string token) {
        _waitingForTokenLoginNavigation = false;
        _redirectingToVipIndex = false;

        // Without both credentials the plain login page loads, and both flags stay false.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token)) {
            _webView.Source = WebUrl.VipLogin;
            return;
        }

        _waitingForTokenLoginNavigation = true;
        _webView.Source = new HtmlWebViewSource {
            Html = BuildAutoLoginHtml(email, token)
        };
    }

    private async void HandleWebViewNavigating(object? sender, WebNavigatingEventArgs e) {
        if (!TryGetExternalUri(e.Url, out var externalUri)) {
            return;
        }

        // Cancel must be set before the first await, because after that the event has returned and
        // the navigation would proceed.
        e.Cancel = true;
        try {
            await Launcher.Default.OpenAsync(externalUri);
        } catch (Exception ex) {
            Log.Info($"Open external vip link failed, url:{externalUri}, reason:{ex.Message}");
        }
    }

    private void HandleWebViewNavigated(object? sender, WebNavigatedEventArgs e) {
        // Matched as a case-insensitive substring anywhere in the URL.
        if (_waitingForTokenLoginNavigation
            && !_redirectingToVipIndex
            && !string.IsNullOrWhiteSpace(e.Url)
            && e.Url.Contains("/api/login/TokenLogin", StringComparison.OrdinalIgnoreCase)) {
            _waitingForTokenLoginNavigation = false;
            _redirectingToVipIndex = true;
            // Returning skips injecting into the login response. The index navigation raises
            // Navigated again, and the script is injected then.
            _webView.Source = WebUrl.VipIndex;
            return;
        }

        // Fire-and-forget, since errors are logged inside.
        _ = InstallTargetBlankLinkInterceptorAsync();
    }

    private async Task InstallTargetBlankLinkInterceptorAsync() {
        try {
            await _webView.EvaluateJavaScriptAsync(TargetBlankLinkInterceptorScript);
        } catch (Exception ex) {
            Log.Info("Install external vip link interceptor failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Relative or malformed URLs and schemes other than mailto, http and https stay in the
    /// WebView.
    /// </summary>
    private static bool TryGetExternalUri(string? url, out Uri externalUri) {
        externalUri = null!;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) {
            return false;
        }

        if (uri.Scheme.Equals(Uri.UriSchemeMailto, StringComparison.OrdinalIgnoreCase)) {
            externalUri = uri;
            return true;
        }

        if (!uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
            return false;
        }

        // Uri.Port falls back to the scheme default, so the official host under the other scheme
        // compares 80 with 443 and counts as external.
        if (uri.Host.Equals(OfficialWebsiteUri.Host, StringComparison.OrdinalIgnoreCase)
            && uri.Port == OfficialWebsiteUri.Port) {
            return false;
        }

        externalUri = uri;
        return true;
    }

    private static string BuildAutoLoginHtml(string email, string token) {
        var escapedEmail = WebUtility.HtmlEncode(email);
        var escapedToken = WebUtility.HtmlEncode(token);
        var loginAction = WebUtility.HtmlEncode($"https://{APIUrl.TokenLogin}");

        // The form is hidden and submitted on window load, so the user sees only the spinner and
        // message until the post navigates away.
        return string.Join('\n', [
            "<!DOCTYPE html>",
            "<html>",
            "<head>",
            "    <meta charset=\"utf-8\" />",
            "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />",
            "    <style>",
            "        html, body {",
            "            margin: 0;",
            "            width: 100%;",
            "            height: 100%;",
            "            background: #1d1d1d;",
            "            color: #ffffff;",
            "            font-family: -apple-system, BlinkMacSystemFont, sans-serif;",
            "            display: flex;",
            "            align-items: center;",
            "            justify-content: center;",
            "        }",
            "        .loading {",
            "            display: flex;",
            "            flex-direction: column;",
            "            align-items: center;",
            "            gap: 14px;",
            "            font-size: 14px;",
            "            color: #d0d0d0;",
            "        }",
            "        .spinner {",
            "            width: 28px;",
            "            height: 28px;",
            "            border-radius: 50%;",
            "            border: 3px solid rgba(173, 255, 117, 0.18);",
            "            border-top-color: #adff75;",
            "            animation: spin 0.9s linear infinite;",
            "        }",
            "        form {",
            "            display: none;",
            "        }",
            "        @keyframes spin {",
            "            to { transform: rotate(360deg); }",
            "        }",
            "    </style>",
            "</head>",
            "<body>",
            "    <div class=\"loading\">",
            "        <div class=\"spinner\"></div>",
            $"        <div>{LKeys.L("正在进入会员页面...")}</div>",
            "    </div>",
            "",
            $"    <form id=\"tokenLoginForm\" method=\"post\" action=\"{loginAction}\">",
            $"        <input type=\"hidden\" name=\"email\" value=\"{escapedEmail}\" />",
            $"        <input type=\"hidden\" name=\"token\" value=\"{escapedToken}\" />",
            "    </form>",
            "",
            "    <script>",
            "        window.addEventListener(\"load\", () => {",
            "            document.getElementById(\"tokenLoginForm\").submit();",
            "        });",
            "    </script>",
            "</body>",
            "</html>"
        ]);
    }
}

internal static class WindowsWebViewBehavior {
    public static void Apply(WebView2 webView) {
        try {
            webView.DefaultBackgroundColor = Microsoft.UI.Colors.Black;

            // Without a core there are no settings yet, so only the background color is applied.
            var settings = webView.CoreWebView2?.Settings;
            if (settings == null) {
                return;
            }

            // Hide browser chrome behaviors that make the embedded page feel like a browser.
            settings.AreBrowserAcceleratorKeysEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.IsPinchZoomEnabled = false;
            settings.IsSwipeNavigationEnabled = false;
            settings.AreDevToolsEnabled = false;
        } catch (Exception ex) {
            Log.Info("Configure WebView browser behavior failed: " + ex.Message);
        }
    }

    public static void ApplyWhenInitialized(WebView2 webView) {
        if (webView.CoreWebView2 != null) {
            Apply(webView);
            return;
        }

        // The lambda is never removed, so the settings are reapplied on every initialization
        // event.
        webView.CoreWebView2Initialized += (_, _) => Apply(webView);
    }
}
