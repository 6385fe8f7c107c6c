/*
 * Renders and runs the forgot-password form of the login flow. The form has an e-mail field, a
 * verification-code field with a send link, a new password and its confirmation, and reset and
 * back buttons. Field edits bind into the component's string properties, and blur handlers and
 * ValidateForm report problems through the cascaded parent Login's ShowWarning and HideWarning.
 * Sending a code starts a one-second timer that counts down from 60 while the request runs, and a
 * reply other than ErrorCode.None stops it early. ResetPassword validates every field, posts
 * e-mail, password and code, and switches to the ResetDone window when the reply is
 * ErrorCode.None.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Maui.Storage;
using Microsoft.AspNetCore.Components.Web;
using Protocol;
using SoundManager.Windows;
using System.Timers;

namespace SoundManager.Components.Pages.LoginComponents;

public class LoginForgotPassword : BaseComponent
{
    // 父级组件引用
    [CascadingParameter]
    private Login? ParentLogin { get; set; }

    // 表单字段
    private string Email { get; set; } = BaseComponent.EmailRecord;
    private string Password { get; set; } = string.Empty;
    private string ConfirmPassword { get; set; } = string.Empty;
    private string VerificationCode { get; set; } = string.Empty;

    // 加载状态
    private bool IsLoading { get; set; } = false;
    /// <summary>
    /// Inline style applied to the send link; UpdateCountdownButtonStyle must be called after
    /// IsCountingDown changes to keep it in step.
    /// </summary>
    private string CountdownButtonStyle { get; set; } = "";

    #region 界面
    /// <summary>
    /// Markup is built by hand, so the sequence numbers passed to each builder call are fixed
    /// literals that let the renderer diff frames; inserting elements needs new unique numbers
    /// rather than renumbering by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // 邮箱输入框
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "input-container");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "class", "input-field");
        builder.AddAttribute(4, "id", "email");
        builder.AddAttribute(5, "type", "email");
        builder.AddAttribute(6, "placeholder", LKeys.L("请输入注册邮箱用于接收验证码"));
        builder.AddAttribute(7, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ValidateEmail));
        builder.AddAttribute(8, "value", BindConverter.FormatValue(Email));
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Email = value, Email));
        // Together with the value attribute and the onchange binder this forms a two-way bind: the
        // renderer is told the browser itself changes value, so it does not overwrite what the
        // user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n");

        // 验证码输入框与发送按钮
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "input-container flex-container");
        builder.OpenElement(13, "input");
        builder.AddAttribute(14, "class", "input-field");
        builder.AddAttribute(15, "id", "verification-code");
        builder.AddAttribute(16, "type", "text");
        // The pattern attribute is only a browser hint; ValidateForm checks the code solely for
        // being non-blank.
        builder.AddAttribute(17, "pattern", "\\d*");
        builder.AddAttribute(18, "placeholder", LKeys.L("请输入验证码"));
        builder.AddAttribute(19, "value", BindConverter.FormatValue(VerificationCode));
        builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => VerificationCode = value, VerificationCode));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n    ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "send-to-email");
        // The click handler stays attached during a countdown; SendVerificationCode ignores the
        // click by returning early while IsCountingDown is set.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendVerificationCode));
        builder.AddAttribute(25, "style", CountdownButtonStyle);
        // While counting down, the label gets the remaining seconds appended, for example "(42s)";
        // separate sequence numbers for each branch keep the two shapes distinct when diffing.
        if (IsCountingDown)
        {
            builder.AddContent(26, LKeys.L("发送至邮箱"));
            builder.AddContent(27, $"({CountdownSeconds}s)");
        }
        else
        {
            builder.AddContent(28, LKeys.L("发送至邮箱"));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(29, "\r\n");

        // 新密码输入框
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "input-container");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "class", "input-field");
        builder.AddAttribute(34, "id", "password");
        builder.AddAttribute(35, "type", "password");
        builder.AddAttribute(36, "placeholder", LKeys.L("请输入新密码"));
        builder.AddAttribute(37, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ValidatePasswordFormat));
        builder.AddAttribute(38, "value", BindConverter.FormatValue(Password));
        builder.AddAttribute(39, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Password = value, Password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\r\n");

        // 确认密码输入框
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "input-container margin-bottom");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "class", "input-field");
        builder.AddAttribute(45, "id", "password-confirm");
        builder.AddAttribute(46, "type", "password");
        builder.AddAttribute(47, "placeholder", LKeys.L("请再次输入新密码"));
        builder.AddAttribute(48, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, ValidatePasswordMatch));
        builder.AddAttribute(49, "value", BindConverter.FormatValue(ConfirmPassword));
        builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => ConfirmPassword = value, ConfirmPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\r\n");

        // 重置密码按钮
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "prime-btn");
        builder.AddAttribute(54, "type", "button");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetPassword));
        // A false value makes Blazor omit the disabled attribute entirely, so the button is
        // clickable again once IsLoading is reset.
        builder.AddAttribute(56, "disabled", IsLoading);
        builder.OpenElement(57, "span");
        builder.AddAttribute(58, "class", "prime-btn-inner");
        builder.OpenElement(59, "span");
        builder.AddAttribute(60, "class", "btn-text");
        if (!IsLoading)
        {
            builder.AddContent(61, LKeys.L("重置密码"));
        }
        else
        {
            builder.AddContent(62, LKeys.L("重置中"));
            builder.AddContent(63, LKeys.L("..."));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\r\n");

        // 返回登录按钮
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "class", "normal-btn");
        builder.AddAttribute(67, "type", "button");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToLogin));
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "class", "btn-text");
        builder.AddContent(71, LKeys.L("返回登录"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\r\n\r\n");

        // 样式
        builder.AddMarkupContent(73, "<style>\r\n    .flex-container {\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: space-between;\r\n    }\r\n\r\n    .send-to-email {\r\n        font-size: 16px;\r\n        background: linear-gradient(90deg, #99EC8C, #D4F88D);\r\n        -webkit-background-clip: text;\r\n        -webkit-text-fill-color: transparent;\r\n        cursor: pointer;\r\n        margin-right: 16px;\r\n    }\r\n\r\n    .input-field {\r\n        flex: 1;\r\n        outline: none;\r\n    }\r\n\r\n    .margin-bottom {\r\n        margin-bottom: 32px;\r\n    }\r\n</style>");
    }
    #endregion

    /// <summary>
    /// If a countdown is already in progress when the form is created, the send link starts dimmed
    /// and the polling loop re-renders it each second until the countdown ends.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        // 初始化按钮样式
        UpdateCountdownButtonStyle();
        // 启动轮询检测
        StartPollingCountdown();
    }

    private void UpdateCountdownButtonStyle()
    {
        if (IsCountingDown)
        {
            CountdownButtonStyle = "opacity: 0.5; cursor: not-allowed;";
        }
        else
        {
            CountdownButtonStyle = "";
        }
    }

    /// <summary>
    /// Returns at once when no countdown is running; otherwise re-renders through InvokeAsync once
    /// per second so the seconds label keeps updating, stopping as soon as IsCountingDown turns
    /// false.
    /// </summary>
    private async Task StartPollingCountdown()
    {
        while (IsCountingDown)
        {
            await InvokeAsync(StateHasChanged);
            await Task.Delay(1000);
        }
    }
    #region 参数校验

    // 检查邮箱格式
    private bool IsEmailValid()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            ParentLogin?.ShowWarning(LoginErrorType.EmailEmpty);
            return false;
        }

        if (!Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            ParentLogin?.ShowWarning(LoginErrorType.EmailInvalid);
            return false;
        }

        ParentLogin?.HideWarning();
        return true;
    }

    // 检查邮箱输入框
    private void ValidateEmail()
    {
        IsEmailValid();
    }

    // 检查密码格式（仅格式，不校验空值）
    private void ValidatePasswordFormat()
    {
        // Accepts lengths 8 through 16 inclusive, so an empty field (length 0) shows the format
        // warning, while exactly 16 characters hides it.
        if (Password.Length < 8 || Password.Length > 16)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordFormat);
        }
        else
        {
            // 密码格式合法时隐藏警告
            ParentLogin?.HideWarning();
        }
    }

    // 检查密码是否一致
    private void ValidatePasswordMatch()
    {
        if (Password != ConfirmPassword)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordMismatch);
        }
        else
        {
            // 密码一致时隐藏警告
            ParentLogin?.HideWarning();
        }
    }

    // 检查表单所有字段
    private bool ValidateForm()
    {
        // Checks run in this order and stop at the first failure, so only one warning is shown at
        // a time: e-mail, code, empty password, length, then match.
        if (!IsEmailValid())
        {
            return false;
        }
        // 检查验证码
        if (string.IsNullOrWhiteSpace(VerificationCode))
        {
            ParentLogin?.ShowWarning(LoginErrorType.VerificationCodeEmpty);
            return false;
        }

        // 检查密码是否为空
        if (string.IsNullOrWhiteSpace(Password))
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordEmpty);
            return false;
        }

        // 检查密码格式
        if (Password.Length < 8 || Password.Length > 16)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordFormat);
            return false;
        }

        // 检查密码是否一致
        if (Password != ConfirmPassword)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordMismatch);
            return false;
        }

        return true;
    }
    #endregion
    #region 发送验证码处理
    private async Task SendVerificationCode()
    {
        // 倒计时中不可重复发送
        if (IsCountingDown)
        {
            return;
        }
        if (!IsEmailValid())
        {
            return;
        }
        // 开始计时
        IsCountingDown = true;
        CountdownSeconds = 60;

        // 初始化计时器
        countdownTimer = new System.Timers.Timer(1000);
        countdownTimer.Elapsed += CountdownTimer_Elapsed;
        countdownTimer.Start();

        UpdateCountdownButtonStyle();
        StateHasChanged();
        try
        {
            // 构建URL
            string url = "https://" + Protocol.APIUrl.ChangePasswordVerificationCode;

            // 构建请求数据
            var requestData = new Dictionary<string, string>
                {
                    { "email", Email }
                };

            // 发送POST请求
            var response = await PostAsync<VerificationCodeResponse>(url, requestData);
            // The reply code is passed to ShowWarning in every case, including None; a null reply
            // is reported as NetworkError.
            ShowWarning(response?.errorCode ?? Protocol.ErrorCode.NetworkError);
            // No reply, or any code other than Accept, cancels the countdown at once, so the user
            // can correct the e-mail and resend without waiting out the minute.
            if (response?.errorCode != Protocol.ErrorCode.None)
            {
                countdownTimer.Stop();
                countdownTimer.Dispose();
                // 发送状态复原
                IsCountingDown = false;
                UpdateCountdownButtonStyle();
                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            Log.Info("Error sending verification code: " + ex.Message);
            ShowWarning(Protocol.ErrorCode.NetworkError);
        }
    }
    // 处理计时器事件
    private void CountdownTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Starting from 60, sixty ticks bring the value to 0 and the sixty-first tick takes the
        // else branch, so the link unlocks after about 61 seconds.
        if (CountdownSeconds > 0)
        {
            CountdownSeconds--;
            InvokeAsync(() =>
            {
                StateHasChanged();
                UpdateCountdownButtonStyle(); 
            });
        }
        else
        {
            // 停止计时器
            if (countdownTimer != null)
            {
                countdownTimer.Stop();
                countdownTimer.Dispose();
            }
            // 设置状态：发送按钮可用
            IsCountingDown = false;
            UpdateCountdownButtonStyle();
            InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }
    }
    #endregion
    // 执行重置密码
    private async void ResetPassword()
    {
        // Validation failure leaves IsLoading untouched, so no loading state appears for an
        // incomplete form.
        if (!ValidateForm())
        {
            return;
        }

        // The event callback re-renders once the handler yields at its first await, which shows
        // the disabled button and the loading text during the request.
        IsLoading = true;

        try
        {
            // 构建URL
            string url = "https://" + Protocol.APIUrl.ChangePassword;

            // 构建请求数据
            var requestData = new Dictionary<string, string>
                {
                    { "email", Email },
                    { "password", Password },
                    { "verificationCode", VerificationCode }
                };

            // 发送POST请求
            var response = await PostAsync<ChangePasswordResponse>(url, requestData);

            if (response != null)
            {
                ShowWarning(response.errorCode);
                // 修改密码成功跳转到重置完成界面
                if (response.errorCode == Protocol.ErrorCode.None)
                {
                    SetWindow(WindowType.ResetDone);
                }
            }
            else
            {
                // A null reply is reported as Reject here, unlike the send-code path which uses
                // NetworkError.
                ShowWarning(Protocol.ErrorCode.Reject);
            }
        }
        catch (Exception ex)
        {
            Log.Info("Error: " + ex.Message);
            ShowWarning(Protocol.ErrorCode.Reject);
        }
        finally
        {
            // Runs after success, failure or exception alike, re-enabling the reset button; on
            // success SetWindow has already switched to ResetDone.
            IsLoading = false;
            StateHasChanged();
        }

    }

    // 返回登录页
    private void BackToLogin()
    {
        // Leaves any running countdown untouched; only the displayed window changes.
        SetWindow(SoundManager.Windows.WindowType.Login);
    }
}
