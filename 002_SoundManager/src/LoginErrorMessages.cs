/// <summary>
/// The warning text key for each LoginErrorType; callers pass it through LKeys.L.
/// </summary>
public static class LoginErrorMessages
{
    /// <summary>
    /// Maps each login error to its text key; any value not listed gives an empty string.
    /// </summary>
    public static string GetErrorMessage(LoginErrorType error) => error switch
    {
        LoginErrorType.EmailEmpty => "邮箱为空",
        LoginErrorType.EmailInvalid => "邮箱格式不正确",
        LoginErrorType.PasswordEmpty => "密码为空",
        LoginErrorType.PolicyNotChecked => "未勾选隐私协议",
        LoginErrorType.LoginFailed => "登录失败",
        LoginErrorType.UserNotFound => "用户不存在",
        LoginErrorType.PasswordMismatch => "密码不匹配",
        LoginErrorType.VerificationCodeEmpty => "验证码为空",
        LoginErrorType.VerificationCodeExpired => "验证码已过期",
        LoginErrorType.InvalidVerificationCode => "无效的验证码",
        LoginErrorType.SendMailFailed => "发送邮件失败",
        LoginErrorType.PasswordIncorrect => "密码错误",
        LoginErrorType.RegisterFailed => "注册失败",
        LoginErrorType.PasswordFormat => "密码格式错误",
        LoginErrorType.ExistingUser => "用户已被注册",
        LoginErrorType.ChangePasswordFailed => "修改密码失败",
        LoginErrorType.UserBanned => "用户已被封禁",
        _ => string.Empty,
    };
}
