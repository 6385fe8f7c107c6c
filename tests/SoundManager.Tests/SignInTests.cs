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
    private readonly TestApp _app = TestApp.Instance;
    private readonly BunitContext _context = new();

    public SignInTests()
    {
        // The code countdown is shared by the views; each test starts without one running.
        BaseComponent.IsCountingDown = false;
        TestApp.OnUi(() =>
        {
            if (LoginWindow.Instance == null)
            {
                new LoginWindow().Show();
            }
            return true;
        }).Wait();
    }

    public void Dispose() => _context.Dispose();

    private IRenderedComponent<Login> OpenLogin(WindowType view = WindowType.Login)
    {
        var login = _context.Render<Login>();
        if (view != WindowType.Login)
        {
            login.InvokeAsync(() => BaseComponent.OnWindowChanged(view));
        }
        return login;
    }

    private static string Text(IRenderedComponent<Login> login) => login.Find(".login-container").TextContent;

    private void WaitForText(IRenderedComponent<Login> login, string text) =>
        login.WaitForAssertion(() => Assert.Contains(text, Text(login)), TimeSpan.FromSeconds(10));

    private string Register(string email, string password)
    {
        var login = OpenLogin(WindowType.Register);
        login.Find("#email").Change(email);
        login.Find("#password").Change(password);
        login.Find("#password-confirm").Change(password);
        var previous = _app.Accounts.LastCode(email);
        login.Find(".send-to-email").Click();
        var code = TestApp.WaitFor(() => _app.Accounts.LastCode(email) is { } sent && sent != previous ? sent : null);
        login.Find("#verification-code").Change(code);
        login.Find("#agree").Change(true);
        login.Find("button.prime-btn").Click();
        WaitForText(login, "您已完成注册");
        return code;
    }

    [Fact]
    public void RegisterAsksForACodeAndRefusesAWrongOneOrAnExistingUser()
    {
        var email = $"new{Guid.NewGuid():N}@test.dev";
        var login = OpenLogin(WindowType.Register);
        login.Find("#email").Change(email);
        login.Find("#password").Change("secret123");
        login.Find("#password-confirm").Change("secret123");
        login.Find(".send-to-email").Click();
        TestApp.WaitFor(() => _app.Accounts.LastCode(email));
        login.Find("#verification-code").Change("000000x");
        login.Find("#agree").Change(true);
        login.Find("button.prime-btn").Click();
        WaitForText(login, "无效的验证码");
        Assert.Null(_app.Accounts.Find(email));

        BaseComponent.IsCountingDown = false;
        Register(email, "secret123");
        Assert.NotNull(_app.Accounts.Find(email));

        BaseComponent.IsCountingDown = false;
        var again = OpenLogin(WindowType.Register);
        again.Find("#email").Change(email);
        again.Find(".send-to-email").Click();
        WaitForText(again, "用户已被注册");
    }

    [Fact]
    public void SignInWarnsOnEachRefusalAndOpensTheMainWindowOnSuccess()
    {
        var email = $"user{Guid.NewGuid():N}@test.dev";
        Register(email, "secret123");

        void SignIn(IRenderedComponent<Login> page, string address, string password)
        {
            page.Find("#email").Change(address);
            page.Find("#password").Change(password);
            page.Find("button.prime-btn").Click();
        }

        var login = OpenLogin();
        login.Find("#agree").Change(true);
        SignIn(login, "", "secret123");
        WaitForText(login, "邮箱为空");
        SignIn(login, $"nobody{Guid.NewGuid():N}@test.dev", "secret123");
        WaitForText(login, "用户不存在");
        SignIn(login, email, "wrongpass1");
        WaitForText(login, "密码错误");

        var banned = $"banned{Guid.NewGuid():N}@test.dev";
        _app.Accounts.Add(banned, "secret123");
        _app.Accounts.Ban(banned);
        SignIn(login, banned, "secret123");
        WaitForText(login, "用户已被封禁");
        WaitForText(login, _app.Accounts.SupportEmail);

        SignIn(login, email, "secret123");
        TestApp.WaitFor(() => MainWindow.Instance != null && LoginWindow.Instance == null);
        Assert.True(UserSystem.CheckLoginState());
        Assert.Equal(email, UserSystem.RefreshUserStateFromDisk().CurrentUserEamil);
        Assert.Contains(MauiWindowsHost.OpenWindowLines, line => line.EndsWith("/Main"));

        TestApp.OnUi(() => { MainWindow.RequestLogoutToLoginWindow(); return true; }).Wait();
        Assert.False(UserSystem.CheckLoginState());
        Assert.NotNull(LoginWindow.Instance);
    }

    [Fact]
    public void ForgotPasswordSetsANewPasswordThatSignsIn()
    {
        var email = $"reset{Guid.NewGuid():N}@test.dev";
        Register(email, "secret123");

        BaseComponent.IsCountingDown = false;
        var login = OpenLogin(WindowType.ForgotPassword);
        login.Find("#email").Change(email);
        login.Find(".send-to-email").Click();
        var code = TestApp.WaitFor(() => _app.Accounts.LastCode(email));
        login.Find("#verification-code").Change(code);
        login.Find("#password").Change("newpass123");
        login.Find("#password-confirm").Change("newpass123");
        login.Find("button.prime-btn").Click();
        WaitForText(login, "您已成功重置密码");

        var account = _app.Accounts.Find(email)!;
        Assert.True(Stubs.AccountServer.AccountStore.PasswordMatches(account, "newpass123"));
    }
}

[Collection("app")]
public class SessionTests
{
    private readonly TestApp _app = TestApp.Instance;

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
        UserSystem.SetLoginState(email, login.token, login.tokenTime);

        Assert.NotNull(await UserSystem.RefreshUserInfoAsync(true));
        Assert.False(UserSystem.userState.IsVip);

        _app.Accounts.SetVip(email, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30));
        Assert.NotNull(await UserSystem.RefreshUserInfoAsync(true));
        Assert.True(UserSystem.userState.IsVip);

        _app.Accounts.SetVip(email, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(30), paused: true);
        await UserSystem.RefreshUserInfoAsync(true);
        Assert.False(UserSystem.userState.IsVip);

        // A token the server no longer knows ends the session.
        _app.Accounts.Find(email)!.Token = "stale";
        Assert.Null(await UserSystem.RefreshUserInfoAsync(true));
        Assert.True(UserSystem.IsLoginInvalidationPending);
        UserSystem.ClearLoginState();
        Assert.False(UserSystem.CheckLoginState());
    }
}
