/*
 * Drives the sign-up form: it checks the email, password, confirmation, verification code and
 * policy box, posts a code request and then the registration, and reports problems through the
 * cascaded Login's warning. Sending a code starts a 60-second countdown kept in IsCountingDown,
 * CountdownSeconds and countdownTimer, which the timer lowers once a second. When the component is
 * created while a countdown is still running, it re-renders every second until that countdown
 * ends. A successful registration switches to the RegisterDone window.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Protocol;
using SoundManager.Components.Pages.LoginComponents;
using SoundManager.Model;
using SoundManager.Windows;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;

namespace SoundManager.Components.Pages.LoginComponents;

public partial class LoginRegister : BaseComponent
{
    /// <summary>
    /// Supplied by the enclosing Login, and every field warning goes through it. When it is null
    /// the checks still run but show nothing.
    /// </summary>
    [CascadingParameter]
    private Login? ParentLogin { get; set; }

    private string Email { get; set; } = BaseComponent.EmailRecord;

    private string Password { get; set; } = string.Empty;

    private string ConfirmPassword { get; set; } = string.Empty;

    private string VerificationCode { get; set; } = string.Empty;

    private bool IsPolicyChecked { get; set; } = false;

    private string CountdownButtonStyle { get; set; } = "";

    private bool IsLoading { get; set; } = false;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        UpdateCountdownButtonStyle();
        // A countdown still running at creation gets no timer from here; the poll below only
        // re-renders it each second.
        if (IsCountingDown)
        {
            // Fire-and-forget: the loop ends by itself once IsCountingDown turns false.
            _ = StartPollingCountdown();
        }
    }

    private void UpdateCountdownButtonStyle()
    {
        if (IsCountingDown)
        {
            // Greys out the send-code button while a code request is cooling down.
            CountdownButtonStyle = "opacity: 0.5; cursor: not-allowed;";
        }
        else
        {
            CountdownButtonStyle = "";
        }
    }

    private async Task StartPollingCountdown()
    {
        while (IsCountingDown)
        {
            // InvokeAsync keeps the re-render on the component's dispatcher, since the loop
            // resumes after each delay.
            await InvokeAsync(StateHasChanged);
            await Task.Delay(1000);
        }
    }

    private bool IsEmailValid()
    {
        if (string.IsNullOrWhiteSpace(Email))
        {
            ParentLogin?.ShowWarning(LoginErrorType.EmailEmpty);
            return false;
        }

        if (!System.Text.RegularExpressions.Regex.IsMatch(Email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
        {
            ParentLogin?.ShowWarning(LoginErrorType.EmailInvalid);
            return false;
        }
        // Clearing on success also removes a warning left by another field.
        ParentLogin?.HideWarning();
        return true;
    }

    private void ValidateEmail()
    {
        IsEmailValid();
    }

    private void ValidatePasswordFormat()
    {
        // Allowed lengths are 8 to 16 inclusive: 7 characters warns, 16 passes, 17 warns.
        if (Password.Length < 8 || Password.Length > 16)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordFormat);
        }
        else
        {
            ParentLogin?.HideWarning();
        }
    }

    private void ValidatePasswordMatch()
    {
        // Case-sensitive comparison; while ConfirmPassword is still empty, any typed password
        // counts as a mismatch.
        if (Password != ConfirmPassword)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordMismatch);
        }
        else
        {
            ParentLogin?.HideWarning();
        }
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so only that warning shows. A
    /// password of only spaces reports PasswordEmpty rather than PasswordFormat.
    /// </summary>
    private bool ValidateForm()
    {
        // Email validation
        if (!IsEmailValid())
            return false;

        // Password validation
        if (string.IsNullOrWhiteSpace(Password))
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordEmpty);
            return false;
        }
        if (Password.Length < 8 || Password.Length > 16)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordFormat);
            return false;
        }
        if (Password != ConfirmPassword)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PasswordMismatch);
            return false;
        }

        // Verification code validation
        if (string.IsNullOrWhiteSpace(VerificationCode))
        {
            ParentLogin?.ShowWarning(LoginErrorType.VerificationCodeEmpty);
            return false;
        }

        // Policy validation
        if (!IsPolicyChecked)
        {
            ParentLogin?.ShowWarning(LoginErrorType.PolicyNotChecked);
            return false;
        }

        return true;
    }

    private async Task SendVerificationCode()
    {
        // Blocks a second request, and a second timer, while a countdown runs; an invalid email
        // also stops here with its warning shown.
        if (IsCountingDown || !IsEmailValid())
            return;

        // The countdown starts before the request, so the button is disabled at once, even while
        // the server is still answering.
        IsCountingDown = true;
        CountdownSeconds = 60;
        countdownTimer = new System.Timers.Timer(1000);
        countdownTimer.Elapsed += CountdownTimer_Elapsed;
        countdownTimer.Start();

        UpdateCountdownButtonStyle();
        StateHasChanged();

        try
        {
            var url = "https://" + Protocol.APIUrl.RegisterVerificationCode;
            var parameters = new Dictionary<string, string>
            {
                { "email", Email }
            };

            var response = await PostAsync<VerificationCodeResponse>(url, parameters);
            // A null reply is shown as ExceptionError.
            ShowWarning(response?.errorCode ?? ErrorCode.ExceptionError);

            // Only a failure reply, or none, ends the countdown early so the user can retry at
            // once; a success keeps the 60-second wait.
            if (response?.errorCode != ErrorCode.None)
            {
                countdownTimer.Stop();
                countdownTimer.Dispose();
                IsCountingDown = false;
                UpdateCountdownButtonStyle();
                StateHasChanged();
            }
        }
        catch (Exception e)
        {
            Log.Info($"Error sending verification code: {e.Message}");
            ShowWarning(ErrorCode.ExceptionError);
        }
    }

    private void CountdownTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        // Runs on a timer thread, so UI updates go through InvokeAsync. Starting from 60, sixty
        // ticks bring the count to 0 and the next tick ends the countdown, about 61 seconds in
        // all.
        if (CountdownSeconds > 0)
        {
            CountdownSeconds--;
            InvokeAsync(() => { StateHasChanged(); UpdateCountdownButtonStyle(); });
        }
        else
        {
            if (countdownTimer != null)
            {
                countdownTimer.Stop();
                countdownTimer.Dispose();
            }
            IsCountingDown = false;
            UpdateCountdownButtonStyle();
            InvokeAsync(() => StateHasChanged());
        }
    }

    /// <summary>
    /// Nothing awaits this async void method; failures inside the try are logged and shown as
    /// ServerError.
    /// </summary>
    private async void Register()
    {
        if (!ValidateForm())
            return;

        // IsLoading stays true during the post; the finally block clears it and re-renders on
        // success, failure or exception.
        IsLoading = true;
        try
        {
            var url = "https://" + Protocol.APIUrl.Register;
            var parameters = new Dictionary<string, string>
            {
                { "email", Email },
                { "password", Password },
                { "verificationCode", VerificationCode }
            };

            var response = await PostAsync<RegisterResponse>(url, parameters);
            if (response != null)
            {
                // The server's code is shown even on success; the switch to RegisterDone happens
                // only when it is None.
                ShowWarning(response.errorCode);
                if (response.errorCode == ErrorCode.None)
                {
                    SetWindow(WindowType.RegisterDone);
                }
            }
            else
            {
                // No reply at all is treated as a server error.
                ShowWarning(ErrorCode.ServerError);
            }
        }
        catch (Exception ex)
        {
            Log.Info($"Error: {ex.Message}");
            ShowWarning(ErrorCode.ServerError);
        }
        finally
        {
            IsLoading = false;
            StateHasChanged();
        }
    }

    private void BackToLogin()
    {
        SetWindow(WindowType.Login);
    }
}
