/*
 * Keeps the signed-in user's session and VIP status in a UserState object persisted through
 * FileSaveSystem, and stores window size and split ratios in the first AppState row of the shared
 * database context. Login, logout and VIP setters change UserState under _userStateSync and save
 * it to disk at once. RefreshUserInfoAsync and the throttled background VIP check snapshot the
 * email and token, call the CheckToken and UserInfo endpoints over one shared HttpClient, and
 * apply results only if that same session is still current. Ban, invalidation and VIP changes are
 * raised as events after the lock is released, alongside pending flags that late subscribers can
 * read.
 */
using Microsoft.EntityFrameworkCore;
using Protocol;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoundManager
{
    public static class UserSystem
    {
        /// <summary>
        /// One HttpClient is shared by every request in this class rather than created per call.
        /// </summary>
        static readonly HttpClient _httpClient;
        /// <summary>
        /// Guards userState and the two pending flags. SaveUserState takes it again when called
        /// from methods already holding it, which works because Monitor locks are re-entrant on the
        /// same thread.
        /// </summary>
        static readonly object _userStateSync = new object();
        /// <summary>
        /// Guards only _lastAccountStateCheckUtc, kept apart from _userStateSync so throttling does
        /// not contend with session updates and disk saves.
        /// </summary>
        static readonly object _accountStateCheckSync = new object();
        /// <summary>
        /// Minimum gap between account checks triggered by use of VIP features.
        /// </summary>
        static readonly TimeSpan _vipUsageCheckInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// MinValue makes the first background check pass the interval test.
        /// </summary>
        static DateTime _lastAccountStateCheckUtc = DateTime.MinValue;
        public static event Action VipStateChanged;
        public static event Action AccountBanned;
        public static event Action LoginInvalidated;
        /// <summary>
        /// Set when a ban is detected and cleared by SetLoginState, ClearLoginState or a successful
        /// token check, so UI that subscribes after AccountBanned fired can still find out.
        /// </summary>
        public static bool IsAccountBanPending { get; private set; }
        public static bool IsLoginInvalidationPending { get; private set; }
        /// <summary>
        /// Loads the saved UserState once per process; when nothing is stored, a default is created
        /// and written immediately so later loads find one.
        /// </summary>
        static UserSystem()
        {
            _httpClient = new();
            userState = FileSaveSystem.Get<UserState>();
            if (userState == null)
            {
                userState = new UserState();
                SaveUserState();
            }
        }
        public static void SaveUserState()
        {
            lock (_userStateSync)
                FileSaveSystem.Save(userState);
        }
        /// <summary>
        /// Keeps the in-memory state when the load yields null, and returns whichever instance is
        /// current afterwards.
        /// </summary>
        public static UserState RefreshUserStateFromDisk()
        {
            lock (_userStateSync)
            {
                var loadedState = FileSaveSystem.Get<UserState>();
                if (loadedState != null)
                    userState = loadedState;
                return userState;
            }
        }
        public static void SetCurrentUser(String email)
        {
            lock (_userStateSync)
            {
                userState.CurrentUserEamil = email;
                SaveUserState();
            }
        }
        public static string GetCurrentUser()
        {
            lock (_userStateSync)
                return userState.CurrentUserEamil;
        }
        /// <summary>
        /// Skipped while a library mutation is in progress, and every failure is swallowed so a
        /// resize never throws into the caller; the split-ratio methods below have no such guard.
        /// </summary>
        public static void SetMainWindowProperty(double width, double height)
        {
            if (SoundLibrarySystem.IsLibraryMutationInProgress)
                return;
            try
            {
                var db = CreateDbContext();
                var appState = GetOrCreateAppState(db);
                appState.MainWindowWidth = width;
                appState.MainWindowHeight = height;
                db.SaveChanges();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Writes through the shared database context and saves immediately; exceptions propagate
        /// to the caller.
        /// </summary>
        public static void SetSplitRatios(double topRatio, double leftRatio)
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            appState.SplitTopRatio = topRatio;
            appState.SplitLeftRatio = leftRatio;
            db.SaveChanges();
        }
        public static (double topRatio, double leftRatio) GetSplitRatios()
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            return (appState.SplitTopRatio, appState.SplitLeftRatio);
        }
        public static (double width, double height) GetMainWindowProperty()
        {
            var db = CreateDbContext();
            var appState = GetOrCreateAppState(db);
            return (appState.MainWindowWidth, appState.MainWindowHeight);
        }

        /// <summary>
        /// A session counts only with an email, a token and an expiry still in the future. After
        /// ClearLoginState the strings are empty rather than null, but TokenTime is MinValue, so
        /// this still returns false.
        /// </summary>
        public static bool CheckLoginState()
        {
            lock (_userStateSync)
                return userState.CurrentUserEamil != null && userState.Token != null && userState.TokenTime > DateTime.UtcNow;
        }

        /// <summary>
        /// Starting a new session clears both pending flags so an earlier ban or invalidation is
        /// not reported against it.
        /// </summary>
        public static void SetLoginState(string email, string token, DateTime tokenTime)
        {
            lock (_userStateSync)
            {
                IsAccountBanPending = false;
                IsLoginInvalidationPending = false;
                userState.CurrentUserEamil = email;
                userState.Token = token;
                userState.TokenTime = tokenTime;
                SaveUserState();
            }
        }
        /// <summary>
        /// Resets identity and VIP fields in one locked step, then raises VipStateChanged outside
        /// the lock so handlers see the cleared state.
        /// </summary>
        public static void ClearLoginState()
        {
            lock (_userStateSync)
            {
                IsAccountBanPending = false;
                IsLoginInvalidationPending = false;
                userState.CurrentUserEamil = string.Empty;
                userState.Token = string.Empty;
                userState.TokenTime = DateTime.MinValue;
                userState.IsVip = false;
                userState.VipStartTime = null;
                userState.VipExpirationTime = null;
                userState.IsVipPaused = false;
                SaveUserState();
            }
            VipStateChanged?.Invoke();
        }
        public static void SetVipState(bool isVip, bool isVipPaused, DateTime? vipStartTime, DateTime? vipExpirationTime)
        {
            lock (_userStateSync)
            {
                userState.IsVip = isVip;
                userState.IsVipPaused = isVipPaused;
                userState.VipStartTime = vipStartTime;
                userState.VipExpirationTime = vipExpirationTime;
                SaveUserState();
            }
            VipStateChanged?.Invoke();
        }
        public static void SetVipBadgeEnabled(bool enabled)
        {
            lock (_userStateSync)
            {
                userState.VipBadgeEnabled = enabled;
                SaveUserState();
            }
        }
        /// <summary>
        /// Unlike TryMarkAccountBanned, this sets the flag without checking which session is
        /// current.
        /// </summary>
        public static void MarkAccountBanned()
        {
            IsAccountBanPending = true;
            AccountBanned?.Invoke();
        }
        /// <summary>
        /// The check time is recorded synchronously, before any await, so a background VIP check
        /// arriving within five minutes is skipped. With checkAccountState false the timestamp is
        /// left alone and only UserInfo is fetched.
        /// </summary>
        public static Task<UserInfo?> RefreshUserInfoAsync(bool checkAccountState = true)
        {
            if (checkAccountState)
                RecordAccountStateCheckStarted();
            return RefreshUserInfoCoreAsync(checkAccountState);
        }
        /// <summary>
        /// Returns when there is no state or the user is not VIP. Otherwise the timestamp test and
        /// update happen inside one lock, so of two racing callers only one starts a request.
        /// Example: a check at 10:00 UTC makes a call at 10:03 return early, while a call at 10:06
        /// proceeds and moves the mark to 10:06.
        /// </summary>
        public static void RefreshUserInfoForVipUsageInBackground()
        {
            if (!userState?.IsVip ?? true)
                return;
            var now = DateTime.UtcNow;
            lock (_accountStateCheckSync)
            {
                if (now - _lastAccountStateCheckUtc < _vipUsageCheckInterval)
                    return;
                _lastAccountStateCheckUtc = now;
            }
            _ = RefreshUserInfoForVipUsageCoreAsync();
        }
        /// <summary>
        /// Catches and logs failures because the caller discards this task and nothing else would
        /// observe the exception.
        /// </summary>
        private static async Task RefreshUserInfoForVipUsageCoreAsync()
        {
            try
            {
                await RefreshUserInfoCoreAsync(checkAccountState: true);
            }
            catch (Exception ex)
            {
                Log.Info("VIP功能触发账户状态检查失败:" + ex.Message);
            }
        }
        private static void RecordAccountStateCheckStarted()
        {
            lock (_accountStateCheckSync)
                _lastAccountStateCheckUtc = DateTime.UtcNow;
        }
        /// <summary>
        /// Blank email or token returns null with no network call. A ban or InvalidToken from
        /// CheckToken raises the matching event and stops; any other error, a missing response or a
        /// session change since the snapshot also returns null. Only then is UserInfo requested,
        /// and its result is applied only to the same session.
        /// </summary>
        private static async Task<UserInfo?> RefreshUserInfoCoreAsync(bool checkAccountState)
        {
            var (email, token) = GetLoginSessionSnapshot();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(token))
                return null;
            if (checkAccountState)
            {
                var checkTokenResponse = await PostAsync<CheckTokenResponse>(
                    "https://" + APIUrl.CheckToken,
                    new Dictionary<string, string>
                    {
                        { "email", email },
                        { "token", token },
                    });
                if (checkTokenResponse != null && checkTokenResponse.errorCode == ErrorCode.UserBanned)
                {
                    TryMarkAccountBanned(email, token);
                    return null;
                }
                if (checkTokenResponse != null && checkTokenResponse.errorCode == ErrorCode.InvalidToken)
                {
                    TryMarkLoginInvalidated(email, token);
                    return null;
                }
                if (checkTokenResponse == null || checkTokenResponse.errorCode != ErrorCode.None)
                    return null;
                // Fails when the user logged out or logged in again during the await, so the stale
                // result is dropped.
                if (!TryUpdateTokenTime(email, token, checkTokenResponse.tokenTime))
                    return null;
            }
            var response = await PostUserInfoAsync(
                "https://" + APIUrl.UserInfo,
                new Dictionary<string, string>
                {
                    { "email", email },
                    { "token", token },
                });
            if (response != null && response.errorCode == ErrorCode.InvalidToken)
            {
                TryMarkLoginInvalidated(email, token);
                return null;
            }
            if (response == null || response.errorCode != ErrorCode.None || response.userInfo == null)
                return null;
            var userInfo = response.userInfo;
            if (!TryApplyUserInfo(email, token, userInfo))
                return null;
            return userInfo;
        }
        private static (string? email, string? token) GetLoginSessionSnapshot()
        {
            lock (_userStateSync)
                return (userState.CurrentUserEamil, userState.Token);
        }
        /// <summary>
        /// Ordinal comparison against the snapshot taken before the requests; callers must hold
        /// _userStateSync, as every caller here does.
        /// </summary>
        private static bool IsCurrentLoginSession(string email, string token)
        {
            return string.Equals(userState.CurrentUserEamil, email, StringComparison.Ordinal)
                && string.Equals(userState.Token, token, StringComparison.Ordinal);
        }
        private static bool TryUpdateTokenTime(string email, string token, DateTime tokenTime)
        {
            lock (_userStateSync)
            {
                if (!IsCurrentLoginSession(email, token))
                    return false;
                IsAccountBanPending = false;
                IsLoginInvalidationPending = false;
                userState.TokenTime = tokenTime;
                SaveUserState();
                return true;
            }
        }
        /// <summary>
        /// The event is raised after leaving the lock so handlers run without holding it.
        /// </summary>
        private static void TryMarkAccountBanned(string email, string token)
        {
            lock (_userStateSync)
            {
                if (!IsCurrentLoginSession(email, token))
                    return;
                IsAccountBanPending = true;
            }
            AccountBanned?.Invoke();
        }
        private static void TryMarkLoginInvalidated(string email, string token)
        {
            lock (_userStateSync)
            {
                if (!IsCurrentLoginSession(email, token))
                    return;
                IsLoginInvalidationPending = true;
            }
            LoginInvalidated?.Invoke();
        }
        /// <summary>
        /// A blank email from the server keeps the stored one; the VIP fields are overwritten
        /// unconditionally, nulls included.
        /// </summary>
        private static bool TryApplyUserInfo(string email, string token, UserInfo userInfo)
        {
            lock (_userStateSync)
            {
                if (!IsCurrentLoginSession(email, token))
                    return false;
                if (!string.IsNullOrWhiteSpace(userInfo.email))
                    userState.CurrentUserEamil = userInfo.email;
                userState.IsVip = userInfo.isVip;
                userState.IsVipPaused = userInfo.isVipPaused;
                userState.VipStartTime = userInfo.vipStartTime;
                userState.VipExpirationTime = userInfo.vipExpirationTime;
                SaveUserState();
            }
            VipStateChanged?.Invoke();
            return true;
        }
        /// <summary>
        /// Reads contactEmail from the version-info endpoint. A failed status, a null decode, a
        /// nonzero errorCode or a blank address all yield null, and exceptions are logged rather
        /// than thrown.
        /// </summary>
        public static async Task<string?> GetSupportEmailAsync()
        {
            try
            {
                var url = $"https://{APIUrl.VersionInfo}";
                using var response = await _httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                    return null;
                var responseContent = await response.Content.ReadAsStringAsync();
                var versionInfoResponse = JsonSerializer.Deserialize(
                    responseContent,
                    ProtocolJsonSerializerContext.Default.VersionInfoResponse);
                return versionInfoResponse != null
                    && versionInfoResponse.errorCode == ErrorCode.None
                    && !string.IsNullOrWhiteSpace(versionInfoResponse.contactEmail)
                    ? versionInfoResponse.contactEmail
                    : null;
            }
            catch (Exception ex)
            {
                Log.Info("客服邮箱获取失败:" + ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Uses the source-generated UserInfoResponse metadata; non-success status codes and
        /// exceptions are logged and yield null.
        /// </summary>
        private static async Task<UserInfoResponse?> PostUserInfoAsync(string apiUrl, Dictionary<string, string> formData)
        {
            try
            {
                using (var formContent = new FormUrlEncodedContent(formData))
                {
                    var response = await _httpClient.PostAsync(apiUrl, formContent);
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var userInfoResponse = JsonSerializer.Deserialize(responseContent, ProtocolJsonSerializerContext.Default.UserInfoResponse);
                        return userInfoResponse;
                    }
                    else
                    {
                        Log.Info($"Http request failed with status code: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Reflection-based deserialization of an arbitrary type; the attribute keeps TResult's
        /// public properties and constructors from being trimmed away. Failures return default,
        /// which callers treat like a missing response.
        /// </summary>
        private static async Task<TResult?> PostAsync<[DynamicallyAccessedMembers(
            DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.PublicConstructors)] TResult>(string apiUrl, Dictionary<string, string> formData)
        {
            try
            {
                using (var formContent = new FormUrlEncodedContent(formData))
                {
                    var response = await _httpClient.PostAsync(apiUrl, formContent);
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        var result = System.Text.Json.JsonSerializer.Deserialize<TResult>(responseContent);
                        return result;
                    }
                    else
                    {
                        Log.Info($"Http request failed with status code: {response.StatusCode}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error: " + ex.Message);
            }
            return default;
        }
        /// <summary>
        /// Returns the shared Instance rather than a new context, and nothing here disposes it.
        /// </summary>
        private static SoundManager.DB.AppDbContext CreateDbContext()
        {
            return SoundManager.DB.AppDbContext.Instance;
        }
        /// <summary>
        /// Treats the first row as the app's single settings row, inserting and saving a default
        /// one when the table is empty.
        /// </summary>
        private static Model.AppState GetOrCreateAppState(SoundManager.DB.AppDbContext db)
        {
            var appState = db.AppStates.FirstOrDefault();
            if (appState != null)
                return appState;
            appState = new Model.AppState();
            db.AppStates.Add(appState);
            db.SaveChanges();
            return appState;
        }
        /// <summary>
        /// Replaced only by the static constructor and RefreshUserStateFromDisk; the setters above
        /// change its fields in place.
        /// </summary>
        public static UserState userState { get; private set; }
    }
}
