/// <summary>
/// Reasons a sign-in, registration or password flow can fail. None means success.
/// </summary>
public enum LoginErrorType
{
    None,  // 没有错误
    EmailEmpty,  // 邮箱为空
    EmailInvalid,  // 邮箱格式不正确
    PasswordEmpty,  // 密码为空
    PolicyNotChecked,  // 未勾选隐私协议
    LoginFailed,  // 登录失败
    UserNotFound,  // 用户不存在
    PasswordMismatch,  // 密码不匹配
    VerificationCodeEmpty,  // 验证码为空
    VerificationCodeExpired,  // 验证码已过期
    InvalidVerificationCode,  // 无效的验证码
    SendMailFailed,  // 发送邮件失败
    PasswordIncorrect,  // 密码错误
    RegisterFailed,  // 注册失败
    PasswordFormat,  // 密码格式错误
    ExistingUser,  // 用户已被注册
    ChangePasswordFailed,  // 修改密码失败
    UserBanned,  // 用户已被封禁
}
