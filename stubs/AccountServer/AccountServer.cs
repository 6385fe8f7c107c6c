// Stand-in for the account server (a sign-in and billing service, not rebuilt): the endpoints of
// Protocol.APIUrl with the form fields and JSON replies the client uses. Users live in memory; a
// verification code is printed to the console instead of mailed and expires; a banned user is
// refused with UserBanned. Nobody is VIP: only a test's own in-process call (AccountStore.SetVip)
// gives a user VIP dates. HTTPS on localhost with the ASP.NET development certificate.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Protocol;

namespace SoundManager.Stubs.AccountServer;

public sealed class Account
{
    public int Id { get; init; }
    public string Email { get; init; } = "";
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string? Token { get; set; }
    public DateTime? TokenTime { get; set; }
    public DateTime RegisterTime { get; init; }
    public bool Banned { get; set; }
    public DateTime? VipStartTime { get; set; }
    public DateTime? VipExpirationTime { get; set; }
    public bool VipPaused { get; set; }
}

public sealed class AccountStore
{
    private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (string Code, DateTime Expires)> _codes = new(StringComparer.OrdinalIgnoreCase);
    private int _lastId;

    public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromDays(30);
    public string SupportEmail { get; set; } = "support@localhost";

    /// <summary>The last code sent to an address (what the mail would have carried).</summary>
    public string? LastCode(string email) => _codes.TryGetValue(email, out var code) ? code.Code : null;

    public Account? Find(string email) => _accounts.GetValueOrDefault(email ?? "");

    public void Ban(string email, bool banned = true) => Find(email)!.Banned = banned;

    public void SetVip(string email, DateTime? start, DateTime? expiration, bool paused = false)
    {
        var account = Find(email)!;
        account.VipStartTime = start;
        account.VipExpirationTime = expiration;
        account.VipPaused = paused;
    }

    public string SendCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _codes[email] = (code, DateTime.UtcNow + CodeLifetime);
        Console.WriteLine($"verification code for {email}: {code}");
        return code;
    }

    public ErrorCode CheckCode(string email, string? code)
    {
        if (!_codes.TryGetValue(email, out var sent) || sent.Code != code)
            return ErrorCode.InvalidVerificationCode;
        if (sent.Expires <= DateTime.UtcNow)
            return ErrorCode.VerificationCodeExpired;
        _codes.TryRemove(email, out _);
        return ErrorCode.None;
    }

    public Account Add(string email, string password)
    {
        var account = new Account { Id = Interlocked.Increment(ref _lastId), Email = email, RegisterTime = DateTime.UtcNow };
        SetPassword(account, password);
        _accounts[email] = account;
        return account;
    }

    public static void SetPassword(Account account, string password)
    {
        account.PasswordSalt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        account.PasswordHash = Hash(password, account.PasswordSalt);
    }

    public static bool PasswordMatches(Account account, string? password) =>
        CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Hash(password ?? "", account.PasswordSalt)),
            Encoding.ASCII.GetBytes(account.PasswordHash));

    private static string Hash(string password, string salt) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + password)));

    public bool TokenValid(Account account, string? token) =>
        account.Token != null && account.Token == token && account.TokenTime > DateTime.UtcNow;
}

public static class AccountServer
{
    private static bool PasswordFormatOk(string? password) => password is { Length: >= 8 and <= 16 };

    /// <summary>Builds the server on urls (e.g. https://localhost:5443) over store.</summary>
    public static WebApplication Create(string urls, AccountStore store)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = Environments.Development });
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        // Form posts from the client, which sends no anti-forgery token.
        var api = app.MapGroup("").DisableAntiforgery();

        api.MapPost("/api/login/RegisterVerificationCode", (IFormCollection form) =>
        {
            var email = Field(form, "email");
            if (store.Find(email) != null)
                return new VerificationCodeResponse { errorCode = ErrorCode.ExistingUser };
            store.SendCode(email);
            return new VerificationCodeResponse { errorCode = ErrorCode.None, expirationTime = DateTime.UtcNow + store.CodeLifetime };
        });

        api.MapPost("/api/login/ChangePasswordVerificationCode", (IFormCollection form) =>
        {
            var email = Field(form, "email");
            if (store.Find(email) == null)
                return new VerificationCodeResponse { errorCode = ErrorCode.UserNotFound };
            store.SendCode(email);
            return new VerificationCodeResponse { errorCode = ErrorCode.None, expirationTime = DateTime.UtcNow + store.CodeLifetime };
        });

        api.MapPost("/api/login/Register", (IFormCollection form) =>
        {
            var email = Field(form, "email");
            var password = Field(form, "password");
            if (store.Find(email) != null)
                return new RegisterResponse { errorCode = ErrorCode.ExistingUser };
            if (!PasswordFormatOk(password))
                return new RegisterResponse { errorCode = ErrorCode.PasswordFormat };
            var code = store.CheckCode(email, Field(form, "verificationCode"));
            if (code != ErrorCode.None)
                return new RegisterResponse { errorCode = code };
            store.Add(email, password);
            return new RegisterResponse { errorCode = ErrorCode.None };
        });

        api.MapPost("/api/login/Login", (IFormCollection form) =>
        {
            var account = store.Find(Field(form, "email"));
            if (account == null)
                return new LoginResponse { errorCode = ErrorCode.UserNotFound };
            if (account.Banned)
                return new LoginResponse { errorCode = ErrorCode.UserBanned };
            if (!AccountStore.PasswordMatches(account, Field(form, "password")))
                return new LoginResponse { errorCode = ErrorCode.PasswordIncorrect };
            account.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            account.TokenTime = DateTime.UtcNow + store.TokenLifetime;
            return new LoginResponse { errorCode = ErrorCode.None, token = account.Token, tokenTime = account.TokenTime.Value };
        });

        api.MapPost("/api/login/ChangePassword", (IFormCollection form) =>
        {
            var email = Field(form, "email");
            var password = Field(form, "password");
            var account = store.Find(email);
            if (account == null)
                return new ChangePasswordResponse { errorCode = ErrorCode.UserNotFound };
            if (!PasswordFormatOk(password))
                return new ChangePasswordResponse { errorCode = ErrorCode.PasswordFormat };
            var code = store.CheckCode(email, Field(form, "verificationCode"));
            if (code != ErrorCode.None)
                return new ChangePasswordResponse { errorCode = code };
            AccountStore.SetPassword(account, password);
            account.Token = null;
            return new ChangePasswordResponse { errorCode = ErrorCode.None };
        });

        api.MapPost("/api/login/CheckToken", (IFormCollection form) =>
        {
            var account = store.Find(Field(form, "email"));
            if (account is { Banned: true })
                return new CheckTokenResponse { errorCode = ErrorCode.UserBanned };
            if (account == null || !store.TokenValid(account, Field(form, "token")))
                return new CheckTokenResponse { errorCode = ErrorCode.InvalidToken };
            return new CheckTokenResponse { errorCode = ErrorCode.None, tokenTime = account.TokenTime!.Value };
        });

        api.MapPost("/api/UserInfo/GetUserInfo", (IFormCollection form) =>
        {
            var account = store.Find(Field(form, "email"));
            if (account == null || !store.TokenValid(account, Field(form, "token")))
                return new UserInfoResponse { errorCode = ErrorCode.InvalidToken };
            return new UserInfoResponse
            {
                errorCode = ErrorCode.None,
                userInfo = new UserInfo
                {
                    id = account.Id,
                    email = account.Email,
                    token = account.Token,
                    tokenTime = account.TokenTime,
                    registerTime = account.RegisterTime,
                    vipStartTime = account.VipStartTime,
                    vipExpirationTime = account.VipExpirationTime,
                    isVipPaused = account.VipPaused,
                },
            };
        });

        app.MapGet("/api/PublicInfo/VersionInfo", () => new VersionInfoResponse
        {
            errorCode = ErrorCode.None,
            latestVersion = "1.0.0",
            contactEmail = store.SupportEmail,
            officialWebsite = "SoundManager (local account stand-in)",
            officialWebsiteUrl = "https://localhost",
            aboutUs = "The local stand-in for the account server.",
        });

        api.MapPost("/api/login/TokenLogin", (IFormCollection form) =>
        {
            var account = store.Find(Field(form, "email"));
            bool ok = account != null && store.TokenValid(account, Field(form, "token"));
            return Page(ok ? $"Signed in as {account!.Email}." : "Sign-in failed: the token is not valid.");
        });
        app.MapGet("/login/index", () => Page("Sign-in page of the account stand-in."));
        app.MapGet("/vip/index", () => Page("VIP page of the account stand-in. Billing is not available here: nobody is VIP."));

        return app;
    }

    private static string Field(IFormCollection form, string name) => form[name].ToString();

    private static IResult Page(string text) =>
        Results.Content($"<!DOCTYPE html><html><body><p>{System.Net.WebUtility.HtmlEncode(text)}</p></body></html>", "text/html");

    public static void Main(string[] args)
    {
        var urls = Environment.GetEnvironmentVariable("ACCOUNT_SERVER_URLS") is { Length: > 0 } u ? u : "https://localhost:5443";
        Create(urls, new AccountStore()).Run();
    }
}
