/*
 * Hosts the login flow in a single page that swaps between the login form, registration, password
 * reset and two completion tips according to currentWindow. Window changes arrive through the
 * OnWindowChanged event, which is subscribed in OnInitialized and removed in Dispose. Each change
 * updates currentWindow and triggers a re-render. The first render switches the page to the Login
 * window. Child forms receive this instance as a cascading value. Warnings go through a captured
 * LoginWarning component, and a banned-user warning also starts a background lookup of a support
 * email address.
 */
using SoundManager.Components.Pages.LoginComponents;
using SoundManager.DB;
using SoundManager.Model;
using SoundManager.Windows;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SoundManager.Components.Pages
{
    [Route("/Login")]
    public class Login : BaseComponent, IDisposable
    {
        private const string PageStyle = "<style>\r\n    .login-page {\r\n        overflow-x: hidden;\r\n        overflow-y: auto;\r\n        height: 100vh;\r\n        background-color: #272727;\r\n        scrollbar-width: none;\r\n        -ms-overflow-style: none;\r\n    }\r\n\r\n    .login-page::-webkit-scrollbar {\r\n        width: 0;\r\n        height: 0;\r\n        display: none;\r\n    }\r\n\r\n    .login-container {\r\n        display: flex;\r\n        flex-direction: column;\r\n        align-items: center;\r\n        box-sizing: border-box;\r\n        min-height: 100vh;\r\n        background-color: #272727;\r\n        padding: 24px;\r\n    }\r\n\r\n    @media (max-height: 600px) {\r\n        .login-container {\r\n            padding: 16px 24px;\r\n        }\r\n\r\n        .login-page .input-container {\r\n            margin-bottom: 12px;\r\n        }\r\n\r\n        .login-page .input-field {\r\n            height: 52px;\r\n            padding: 12px 16px;\r\n        }\r\n\r\n        .login-page .info-section {\r\n            margin-bottom: 20px;\r\n        }\r\n\r\n        .login-page .prime-btn,\r\n        .login-page .normal-btn {\r\n            height: 52px;\r\n            margin-bottom: 12px;\r\n        }\r\n\r\n        .login-page .container {\r\n            margin-bottom: 12px;\r\n        }\r\n    }\r\n\r\n    @media (max-height: 540px) {\r\n        .login-container {\r\n            padding: 12px 20px;\r\n        }\r\n\r\n        .login-page .input-container {\r\n            margin-bottom: 10px;\r\n        }\r\n\r\n        .login-page .input-field {\r\n            height: 48px;\r\n            padding: 10px 14px;\r\n            font-size: 16px;\r\n        }\r\n\r\n        .login-page .info-section {\r\n            margin-bottom: 14px;\r\n        }\r\n\r\n        .login-page .prime-btn,\r\n        .login-page .normal-btn {\r\n            height: 48px;\r\n            margin-bottom: 10px;\r\n        }\r\n\r\n        .login-page .container {\r\n            margin-bottom: 10px;\r\n        }\r\n    }\r\n</style>";

        /// <summary>
        /// Holds the enum's default value until OnAfterRenderAsync sets the Login window after the
        /// first render.
        /// </summary>
        private WindowType currentWindow;
        /// <summary>
        /// Set by the component reference capture during rendering, so it is null before the first
        /// render; calls on it use ?. for that reason.
        /// </summary>
        private LoginWarning? loginWarning;
        /// <summary>
        /// Remembers the warning currently shown, so the async support-email lookup can tell
        /// whether its result is still relevant.
        /// </summary>
        private LoginErrorType currentWarning = LoginErrorType.None;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "login-page");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "login-container");
            builder.AddEventPreventDefaultAttribute(4, "onwheel", true);

            // The two completion screens show only their tip, with no logo and no warning area.
            if (currentWindow != WindowType.RegisterDone && currentWindow != WindowType.ResetDone)
            {
                // Agreement and Privacy get the small logo. No other branch below matches those
                // windows, so they show only the logo and the warning area.
                if (currentWindow != WindowType.Agreement && currentWindow != WindowType.Privacy)
                {
                    builder.OpenComponent<LoginLogo>(5);
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<LoginLogoMini>(6);
                    builder.CloseComponent();
                }

                builder.OpenComponent<LoginWarning>(7);
                builder.AddComponentReferenceCapture(8, value => loginWarning = (LoginWarning)value);
                builder.CloseComponent();
            }

            if (currentWindow == WindowType.Login)
            {
                // Cascading this instance lets the hosted form reach this Login component without
                // an explicit parameter.
                builder.OpenComponent<CascadingValue<Login>>(9);
                builder.AddComponentParameter(10, "Value", this);
                builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LoginForm>(12);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }

            if (currentWindow == WindowType.Register)
            {
                builder.OpenComponent<CascadingValue<Login>>(13);
                builder.AddComponentParameter(14, "Value", this);
                builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LoginRegister>(16);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }

            if (currentWindow == WindowType.ForgotPassword)
            {
                builder.OpenComponent<CascadingValue<Login>>(17);
                builder.AddComponentParameter(18, "Value", this);
                builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LoginForgotPassword>(20);
                    content.CloseComponent();
                }));
                builder.CloseComponent();
            }

            if (currentWindow == WindowType.RegisterDone)
            {
                builder.OpenComponent<LoginTip>(21);
                builder.AddComponentParameter(22, "Tip", LKeys.L("您已完成注册"));
                builder.CloseComponent();
            }

            if (currentWindow == WindowType.ResetDone)
            {
                builder.OpenComponent<LoginTip>(23);
                builder.AddComponentParameter(24, "Tip", LKeys.L("您已成功重置密码"));
                builder.CloseComponent();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n\r\n");
            builder.AddMarkupContent(26, PageStyle);
        }

        /// <summary>
        /// Registers this page as the current instance and subscribes to window changes. Dispose
        /// undoes both, so WindowHasChanged stops running for this instance after disposal.
        /// </summary>
        protected override void OnInitialized()
        {
            CurrentLoginInstance = this;
            OnWindowChanged += WindowHasChanged;
        }

        public void Dispose()
        {
            OnWindowChanged -= WindowHasChanged;
            CurrentLoginInstance = null;
        }

        /// <summary>
        /// Runs whenever the window changes; StateHasChanged makes BuildRenderTree pick the new
        /// window's components.
        /// </summary>
        private void WindowHasChanged(WindowType window)
        {
            currentWindow = window;
            StateHasChanged();
        }

        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            // Only on the first render, so later re-renders never reset the window back to Login.
            if (firstRender)
            {
                SetWindow(WindowType.Login);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Records the error, shows its message after passing it through LoginErrorMessages and
        /// LKeys.L, and re-renders.
        /// </summary>
        public void ShowWarning(LoginErrorType error)
        {
            currentWarning = error;
            var warningMessage = LKeys.L(LoginErrorMessages.GetErrorMessage(error));
            loginWarning?.ShowWarning(warningMessage);
            StateHasChanged();

            if (error == LoginErrorType.UserBanned)
            {
                // Not awaited, so ShowWarning returns at once while the email lookup finishes in
                // the background.
                _ = LoadBannedSupportEmailAsync();
            }
        }

        private async Task LoadBannedSupportEmailAsync()
        {
            // A null result becomes an empty string, which the whitespace check below then
            // rejects.
            var supportEmail = await UserSystem.GetSupportEmailAsync() ?? string.Empty;

            // The warning may have been hidden or replaced while the lookup awaited, for example
            // HideWarning setting None, so a late email is dropped rather than shown under another
            // message.
            if (currentWarning != LoginErrorType.UserBanned || string.IsNullOrWhiteSpace(supportEmail))
            {
                return;
            }

            // InvokeAsync runs the update on the component's dispatcher, because the await above
            // may resume on another thread.
            await InvokeAsync(() => loginWarning?.SetSupportEmail(supportEmail));
        }

        public void HideWarning()
        {
            // Resetting to None makes any pending banned-user email lookup discard its result.
            currentWarning = LoginErrorType.None;
            loginWarning?.HideWarning();
            StateHasChanged();
        }
    }
}
