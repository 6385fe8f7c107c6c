/*
 * Renders the login form by hand-building the render tree: email and password inputs, a
 * LoginPolicy agreement component, and login and register buttons. Warnings go to the cascaded
 * Login parent. The email is checked when the field loses focus and again on submit. Submit
 * validates, sets IsLoading (which disables both buttons and changes the label), and posts the
 * form. On ErrorCode.None it stores the login state, refreshes user info, opens a MainWindow and
 * closes the login window. It always clears IsLoading and re-renders at the end.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace SoundManager.Components.Pages.LoginComponents
{
    public class LoginForm : BaseComponent
    {
        /// <summary>
        /// Supplied by an enclosing Login. When it is null, every ShowWarning and HideWarning call
        /// is skipped through ?., but the validation methods still return the same true or false.
        /// </summary>
        [CascadingParameter] private Login? ParentLogin { get; set; }

        private string Email { get; set; } = string.Empty;
        private string Password { get; set; } = string.Empty;
        /// <summary>
        /// Kept in step with LoginPolicy through the Value and ValueChanged pair below.
        /// ValidateForm blocks submission while this is false.
        /// </summary>
        private bool IsPolicyChecked { get; set; } = false;
        /// <summary>
        /// True only while Submit is sending the request. It drives the disabled attribute of both
        /// buttons and the choice of button label.
        /// </summary>
        private bool IsLoading { get; set; } = false;

        /// <summary>
        /// Sequence numbers are fixed per source position so Blazor's diff can match frames between
        /// renders. Any new frame needs a number not already used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // 邮箱输入
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "input-container");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "class", "input-field");
            builder.AddAttribute(4, "id", "email");
            builder.AddAttribute(5, "type", "email");
            builder.AddAttribute(6, "placeholder", LKeys.L("请输入邮箱"));
            // Runs the email check as soon as the field loses focus, so a warning can appear
            // before the user presses the login button.
            builder.AddAttribute(7, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ValidateEmail));
            builder.AddAttribute(8, "value", BindConverter.FormatValue(Email));
            // The binder writes Email when the input raises change, not on each keystroke. The
            // next line ties this handler to the value attribute, as generated @bind code does.
            builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, value => Email = value, Email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(10, "\r\n");

            // 密码输入
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "input-container");
            builder.OpenElement(13, "input");
            builder.AddAttribute(14, "class", "input-field");
            builder.AddAttribute(15, "id", "password");
            builder.AddAttribute(16, "type", "password");
            builder.AddAttribute(17, "placeholder", LKeys.L("请输入密码"));
            builder.AddAttribute(18, "value", BindConverter.FormatValue(Password));
            // Password uses the same change-based binding as Email. It is never checked on blur,
            // only inside ValidateForm.
            builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(20, "\r\n");

            // 协议勾选
            builder.OpenComponent<LoginPolicy>(21);
            builder.AddComponentParameter(22, "ShowForgotPassword", true);
            builder.AddComponentParameter(23, "Value", IsPolicyChecked);
            builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => IsPolicyChecked = value));
            builder.CloseComponent();
            builder.AddMarkupContent(25, "\r\n");

            // 登录按钮
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "class", "prime-btn");
            builder.AddAttribute(28, "type", "button");
            builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
            // Submit sets IsLoading before its first await. The re-render that follows the
            // handler's synchronous part therefore already disables both buttons.
            builder.AddAttribute(30, "disabled", IsLoading);
            builder.OpenElement(31, "span");
            builder.AddAttribute(32, "class", "prime-btn-inner");
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "btn-text");
            if (!IsLoading)
            {
                builder.AddContent(35, LKeys.L("登录"));
            }
            else
            {
                builder.AddContent(36, LKeys.L("登录中"));
                builder.AddContent(37, LKeys.L("..."));
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n");

            // 注册按钮
            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "normal-btn");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Register));
            builder.AddAttribute(43, "disabled", IsLoading);
            builder.OpenElement(44, "span");
            builder.AddAttribute(45, "class", "btn-text");
            builder.AddContent(46, LKeys.L("立即注册"));
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Later renders leave EmailRecord alone. It is only refilled by IsEmailValid.
        /// </summary>
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
                EmailRecord = string.Empty;//在页面又创建时清空
            return Task.CompletedTask;
        }

        #region Private Methods

        private bool IsEmailValid()
        {
            EmailRecord = Email; //记录好最后输入的邮箱
            if (string.IsNullOrWhiteSpace(Email))
            {
                ParentLogin?.ShowWarning(LoginErrorType.EmailEmpty);
                return false;
            }

            // 基本邮箱格式验证
            if (!System.Text.RegularExpressions.Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            {
                ParentLogin?.ShowWarning(LoginErrorType.EmailInvalid);
                return false;
            }

            ParentLogin?.HideWarning();
            return true;
        }


        /// <summary>
        /// Throws away the bool so the method fits the parameterless onblur callback.
        /// </summary>
        private void ValidateEmail()
        {
            IsEmailValid();
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, so only one warning shows at
        /// a time. For example, an empty email with an unchecked policy shows only EmailEmpty. The
        /// password is only tested for being blank.
        /// </summary>
        private bool ValidateForm()
        {
            // 验证邮箱
            if (!IsEmailValid())
            {
                return false;
            }

            // 验证密码
            if (string.IsNullOrWhiteSpace(Password))
            {
                ParentLogin?.ShowWarning(LoginErrorType.PasswordEmpty);
                return false;
            }

            // 验证协议
            if (!IsPolicyChecked)
            {
                ParentLogin?.ShowWarning(LoginErrorType.PolicyNotChecked);
                return false;
            }

            ParentLogin?.HideWarning();
            return true;
        }

        private async void Submit()
        {
            if (!ValidateForm())
            {
                return;
            }

            // Set before the try, so the finally block always resets it, whatever happens inside.
            IsLoading = true;
            try
            {
                // The scheme is added here, so Protocol.APIUrl.Login is joined without one.
                var url = "https://" + Protocol.APIUrl.Login;

                var form = new Dictionary<string, string>
                {
                    { "email", Email },
                    { "password", Password },
                    { "clientType", Protocol.ClientType.PC.ToString() }
                };

                Protocol.LoginResponse? response = await this.PostAsync<Protocol.LoginResponse>(url, form);

                if (response != null)
                {
                    // Every error code from a non-null response is passed on, including None,
                    // before the success branch runs.
                    ShowWarning(response.errorCode);

                    if (response.errorCode == Protocol.ErrorCode.None)
                    {
                        // The state is saved before the awaited refresh. If the refresh or window
                        // creation throws, the catch shows ServerError, the login window stays
                        // open, and the login state remains set.
                        UserSystem.SetLoginState(Email, response.token, response.tokenTime);
                        await UserSystem.RefreshUserInfoAsync(true);
                        new MainWindow().Show(true, null);
                        LoginWindow.Instance?.Close();
                    }
                }
                else
                {
                    ShowWarning(Protocol.ErrorCode.ServerError);
                }
            }
            catch (Exception ex)
            {
                Log.Info("Error: " + ex.Message);
                ShowWarning(Protocol.ErrorCode.ServerError);
            }
            finally
            {
                IsLoading = false;
                // Submit returns to the framework at its first await, so no automatic re-render
                // follows its completion. This call is what re-enables the buttons and restores
                // the label.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Switches to the register window through SetWindow. Its button is disabled during a login
        /// request.
        /// </summary>
        private void Register()
        {
            SetWindow(Windows.WindowType.Register);
        }

        #endregion
    }
}
