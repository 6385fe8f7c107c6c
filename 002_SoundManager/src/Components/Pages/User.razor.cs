/*
 * Shows the signed-in user's address and VIP status. On initialization it subscribes to
 * VipStateChanged, fills its fields from the cached UserSystem.userState, then awaits a forced
 * refresh that may overwrite them. The support email is loaded only when the VIP is paused.
 * HandleVipStateChanged re-reads the cached state whenever the event fires, and Dispose removes
 * that subscription.
 */
using Microsoft.AspNetCore.Components;
using SoundManager.Windows;

namespace SoundManager.Components.Pages
{
    public partial class User : IDisposable
    {
        private string CurrentUser { get; set; } = string.Empty;
        private string SupportEmail { get; set; } = string.Empty;

        private bool IsVipActive { get; set; }
        private bool IsVipPaused { get; set; }
        private DateTime? VipStartTime { get; set; }
        private DateTime? VipExpirationTime { get; set; }
        /// <summary>
        /// Empty unless both dates are present; month and day are formatted without zero padding.
        /// </summary>
        private string VipDateRangeText => VipStartTime.HasValue && VipExpirationTime.HasValue
            ? $"{VipStartTime.Value:yyyy/M/d} - {VipExpirationTime.Value:yyyy/M/d}"
            : string.Empty;

        protected override async Task OnInitializedAsync()
        {
            // Subscribing first means state changes raised during the awaited refresh are also
            // picked up; Dispose must remove this handler or the event keeps a reference to this
            // component.
            UserSystem.VipStateChanged += HandleVipStateChanged;
            CurrentUser = UserSystem.GetCurrentUser();
            IsVipActive = UserSystem.userState.IsVip;
            IsVipPaused = UserSystem.userState.IsVipPaused;
            VipStartTime = UserSystem.userState.VipStartTime;
            VipExpirationTime = UserSystem.userState.VipExpirationTime;
            await LoadUserInfoAsync();
            // This checks the value after the refresh, so a paused state reported by the refresh
            // decides whether the support email is fetched.
            if (IsVipPaused)
            {
                await LoadSupportEmailAsync();
            }
        }

        private async Task LoadUserInfoAsync()
        {
            try
            {
                var userInfo = await UserSystem.RefreshUserInfoAsync(true);
                // A null result, or any exception (swallowed below), leaves the cached values from
                // OnInitializedAsync in place.
                if (userInfo == null)
                    return;

                // A null email keeps the name read from the cache.
                CurrentUser = userInfo.email ?? CurrentUser;
                IsVipActive = userInfo.isVip;
                IsVipPaused = userInfo.isVipPaused;
                VipStartTime = userInfo.vipStartTime;
                VipExpirationTime = userInfo.vipExpirationTime;
            }
            catch { }
        }

        private async Task LoadSupportEmailAsync()
        {
            var supportEmail = await UserSystem.GetSupportEmailAsync();
            SupportEmail = supportEmail ?? string.Empty;
        }

        private void OpenVipCenter()
        {
            new VipCenterWindow
            {
                Email = UserSystem.userState.CurrentUserEamil,
                Token = UserSystem.userState.Token,
            }.Show(true, WindowBase<UserWindow, CommonPage>.Instance);
            // The user window is passed to Show before being closed; the null-conditional skips
            // the close when no instance exists.
            WindowBase<UserWindow, CommonPage>.Instance?.Close();
        }

        private void Logout()
        {
            MainWindow.RequestLogoutToLoginWindow();
        }

        private void HandleVipStateChanged()
        {
            CurrentUser = UserSystem.GetCurrentUser();
            IsVipActive = UserSystem.userState.IsVip;
            IsVipPaused = UserSystem.userState.IsVipPaused;
            VipStartTime = UserSystem.userState.VipStartTime;
            VipExpirationTime = UserSystem.userState.VipExpirationTime;
            // InvokeAsync runs the re-render on the component's dispatcher, because the event may
            // be raised outside it; the returned task is not awaited.
            _ = InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            UserSystem.VipStateChanged -= HandleVipStateChanged;
        }
    }
}
