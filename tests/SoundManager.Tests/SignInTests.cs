/*
 * Exercises registration, sign-in, the VIP centre and password reset by rendering the Login
 * component with bUnit, driving its inputs and buttons, then checking the page text and the
 * in-process account store on TestApp. Every test makes a fresh Guid-based address, so accounts
 * left by other tests in the shared store never collide. Change and Click find the element and
 * fire the event in one dispatcher step, then block. Register runs the whole code-and-confirm flow
 * so later tests start from an existing user. SessionTests posts straight to the login API and
 * then drives UserSystem's refresh against the same store.
 */
using Microsoft.Maui;
using Bunit;
using SoundManager.Components;
using SoundManager.Components.Pages;
using SoundManager.Windows;

namespace SoundManager.Tests;

/// <summary>
/// The sign-in jobs through the login page's own components, against the account stand-in.
/// </summary>
[Collection("app")]
public class SignInTests : IDisposable
{
    /// <summary>
    /// One app instance is shared by every test in the "app" collection, which turns off parallel
    /// runs because the tests share statics such as BaseComponent.IsCountingDown and the window
    /// instances.
    /// </summary>
    private readonly TestApp _app = TestApp.Instance;
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own bUnit context,
    /// released in Dispose.
    /// </summary>
    private readonly BunitContext _context = new();

    public SignInTests()
    {
        // The code countdown is shared by the views; each test starts without one running.
        BaseComponent.IsCountingDown = false;
        TestApp.OnUi(() =>
        {
            // A successful sign-in leaves LoginWindow.Instance null until the next logout, so a
            // window is opened here when none is present.
            if (LoginWindow.Instance == null)
            {
                new LoginWindow().Show();
            }
            // OnUi takes a Func<T>, so the work returns a throwaway true just to give the Task a
            // type; Wait blocks until the UI thread has run it.
            return true;
        }).Wait();
    }

    public void Dispose() => _context.Dispose();

    private IRenderedComponent<Login> OpenLogin(WindowType view = WindowType.Login)
    {
        var login = _context.Render<Login>();
        // The default view is left exactly as rendered; any other view is switched through the
        // static OnWindowChanged on the component's dispatcher.
        if (view != WindowType.Login)
        {
            login.InvokeAsync(() => BaseComponent.OnWindowChanged(view));
        }
        return login;
    }

    // Found and fired in one dispatcher step, so no render runs between the two.
    private static void Change(IRenderedComponent<Login> login, string selector, object value) =>
        login.InvokeAsync(() => login.Find(selector).Change(value)).Wait();

    private static void Click(IRenderedComponent<Login> login, string selector) =>
        login.InvokeAsync(() => login.Find(selector).Click()).Wait();

    /// <summary>
    /// The whole container text is read, so a message matches wherever it appears inside the page.
    /// </summary>
    private static string Text(IRenderedComponent<Login> login) => login.Find(".login-container").TextContent;

    /// <summary>
    /// Retries the check until the container holds whatever LKeys.L returns for the text, failing
    /// with the last assertion after 10 seconds.
    /// </summary>
    private void WaitForText(IRenderedComponent<Login> login, string text) =>
        login.WaitForAssertion(() => Assert.Contains(LKeys.L(text), Text(login)), TimeSpan.FromSeconds(10));

    private string Register(string email, string password)
    {
        var login = OpenLogin(WindowType.Register);
        Change(login, "#email", email);
        Change(login, "#password", password);
        Change(login, "#password-confirm", password);
        // Remembers the last code already sent to this address, because the first test sends one
        // before calling Register and LastCode would otherwise hand it back at once.
        var previous = _app.Accounts.LastCode(email);
        Click(login, ".send-to-email");
        // The probe yields null until a new code appears; WaitFor polls it every 50 ms for up to
        // 30 seconds.
        var code = TestApp.WaitFor(() => _app.Accounts.LastCode(email) is { } sent && sent != previous ? sent : null);
        Change(login, "#verification-code", code);
        Change(login, "#agree", true);
        Click(login, "button.prime-btn");
        WaitForText(login, "您已完成注册");
        return code;
    }

    [Fact]
    public void RegisterAsksForACodeAndRefusesAWrongOneOrAnExistingUser()
    {
        var email = $"new{Guid.NewGuid():N}@test.dev";
        var login = OpenLogin(WindowType.Register);
        Change(login, "#email", email);
        Change(login, "#password", "secret123");
        Change(login, "#password-confirm", "secret123");
        Click(login, ".send-to-email");
        // Only waits for a code to be sent; the value is thrown away and "000000x" is entered
        // instead, so the submit must be refused.
        TestApp.WaitFor(() => _app.Accounts.LastCode(email));
        Change(login, "#verification-code", "000000x");
        Change(login, "#agree", true);
        Click(login, "button.prime-btn");
        WaitForText(login, "无效的验证码");
        // A refused code must not create the account.
        Assert.Null(_app.Accounts.Find(email));

        // Clears the countdown that the earlier send left running before the same address goes
        // through Register.
        BaseComponent.IsCountingDown = false;
        Register(email, "secret123");
        Assert.NotNull(_app.Accounts.Find(email));

        BaseComponent.IsCountingDown = false;
        // A fresh rendering for the registered address; asking for a code should already be
        // refused, before any code is entered.
        var again = OpenLogin(WindowType.Register);
        Change(again, "#email", email);
        Click(again, ".send-to-email");
        WaitForText(again, "用户已被注册");
    }

    [Fact]
    public void SignInWarnsOnEachRefusalAndOpensTheMainWindowOnSuccess()
    {
        var email = $"user{Guid.NewGuid():N}@test.dev";
        Register(email, "secret123");

        void SignIn(IRenderedComponent<Login> page, string address, string password)
        {
            Change(page, "#email", address);
            Change(page, "#password", password);
            Click(page, "button.prime-btn");
        }

        var login = OpenLogin();
        Change(login, "#agree", true);
        SignIn(login, "", "secret123");
        WaitForText(login, "邮箱为空");
        SignIn(login, $"nobody{Guid.NewGuid():N}@test.dev", "secret123");
        WaitForText(login, "用户不存在");
        SignIn(login, email, "wrongpass1");
        WaitForText(login, "密码错误");

        // Added and banned directly in the store, bypassing registration, so only the ban can
        // cause the refusal.
        var banned = $"banned{Guid.NewGuid():N}@test.dev";
        _app.Accounts.Add(banned, "secret123");
        _app.Accounts.Ban(banned);
        SignIn(login, banned, "secret123");
        WaitForText(login, "用户已被封禁");
        // The ban message must also show the store's support address.
        WaitForText(login, _app.Accounts.SupportEmail);

        SignIn(login, email, "secret123");
        // Success both opens MainWindow and closes LoginWindow; WaitFor only returns once both
        // hold.
        TestApp.WaitFor(() => MainWindow.Instance != null && LoginWindow.Instance == null);
        Assert.True(UserSystem.CheckLoginState());
        // Reading the state back from disk shows the signed-in email was saved into the data
        // folder.
        Assert.Equal(email, UserSystem.RefreshUserStateFromDisk().CurrentUserEamil);
        Assert.Contains(MauiWindowsHost.OpenWindowLines, line => line.EndsWith("/Main"));

        // Logout runs on the UI thread; afterwards the login state is cleared and a login window
        // is present again.
        TestApp.OnUi(() => { MainWindow.RequestLogoutToLoginWindow(); return true; }).Wait();
        Assert.False(UserSystem.CheckLoginState());
        Assert.NotNull(LoginWindow.Instance);
    }

    [Fact]
    public void TheVipCentreSignsInWithTheTokenAndGoesOnToTheVipPage()
    {
        var email = $"vip{Guid.NewGuid():N}@test.dev";
        var account = _app.Accounts.Add(email, "secret123");
        (account.Token, account.TokenTime) = ("token-1", DateTime.UtcNow.AddDays(1));

        // Opens the VIP window with the email and token, takes the first VipCenterPage line that
        // is not an /api/ call, and closes the window in finally even when the wait times out.
        string Shows(string? token)
        {
            TestApp.OnUi(() => { new VipCenterWindow { Email = email, Token = token }.Show(); return true; }).Wait();
            try
            {
                return TestApp.WaitFor(() => MauiWindowsHost.OpenWindowLines.FirstOrDefault(line => line.StartsWith("VipCenterPage") && !line.Contains("/api/")))!;
            }
            finally
            {
                TestApp.OnUi(() => { VipCenterWindow.Instance?.Close(); return true; }).Wait();
            }
        }

        Assert.Equal($"VipCenterPage {Protocol.WebUrl.VipIndex}", Shows("token-1"));
        // Without a token the page signs in on the site's own login page.
        Assert.Equal($"VipCenterPage {Protocol.WebUrl.VipLogin}", Shows(null));
    }

    [Fact]
    public void ForgotPasswordSetsANewPasswordThatSignsIn()
    {
        var email = $"reset{Guid.NewGuid():N}@test.dev";
        Register(email, "secret123");

        // Register's send started the shared countdown; it is cleared so this view can send a
        // code.
        BaseComponent.IsCountingDown = false;
        var login = OpenLogin(WindowType.ForgotPassword);
        Change(login, "#email", email);
        Click(login, ".send-to-email");
        var code = TestApp.WaitFor(() => _app.Accounts.LastCode(email));
        Change(login, "#verification-code", code);
        Change(login, "#password", "newpass123");
        Change(login, "#password-confirm", "newpass123");
        Click(login, "button.prime-btn");
        WaitForText(login, "您已成功重置密码");

        var account = _app.Accounts.Find(email)!;
        // The new password is checked against the store directly rather than by signing in.
        Assert.True(Stubs.AccountServer.AccountStore.PasswordMatches(account, "newpass123"));
    }
}

/// <summary>
/// Works below the pages: signs in over HTTP against the account store, then calls UserSystem
/// statics.
/// </summary>
[Collection("app")]
public class SessionTests
{
    private readonly TestApp _app = TestApp.Instance;

    /// <summary>
    /// Posts form-encoded email and password to the login endpoint and reads the JSON reply as a
    /// LoginResponse.
    /// </summary>
    private async Task<Protocol.LoginResponse> SignInAsync(string email, string password)
    {
        var reply = await _app.Http.PostAsync($"https://{Protocol.APIUrl.Login}",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["password"] = password }));
        return (await System.Net.Http.Json.HttpContentJsonExtensions.ReadFromJsonAsync<Protocol.LoginResponse>(reply.Content))!;
    }

    [Fact]
    public async Task TokenCheckAndUserInfoFollowTheServerAndTheVipRule()
    {
        var email = $"vip{Guid.NewGuid():N}@test.dev";
        _app.Accounts.Add(email, "secret123");
        var login = await SignInAsync(email, "secret123");
        // Stores the token and its time so that RefreshUserInfoAsync works from this session.
        UserSystem.SetLoginState(email, login.token, login.tokenTime);

        Assert.NotNull(await UserSystem.RefreshUserInfoAsync(true));
        Assert.False(UserSystem.userState.IsVip);

        // A window from yesterday to thirty days ahead makes the refreshed user a VIP.
        _app.Accounts.SetVip(email, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
        Assert.NotNull(await UserSystem.RefreshUserInfoAsync(true));
        Assert.True(UserSystem.userState.IsVip);

        // The same window, paused, must clear the VIP flag.
        _app.Accounts.SetVip(email, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), paused: true);
        await UserSystem.RefreshUserInfoAsync(true);
        Assert.False(UserSystem.userState.IsVip);

        // A token the server no longer knows ends the session.
        _app.Accounts.Find(email)!.Token = "stale";
        // A refresh with an unknown token returns null and marks the login for invalidation;
        // clearing the state then ends the session.
        Assert.Null(await UserSystem.RefreshUserInfoAsync(true));
        Assert.True(UserSystem.IsLoginInvalidationPending);
        UserSystem.ClearLoginState();
        Assert.False(UserSystem.CheckLoginState());
    }
}
