/*
 * Plain data shapes for account registration and token login. Each request carries the account
 * email plus its credentials, and each response pairs an ErrorCode with a text message.
 */
namespace Protocol
{
    /// <summary>
    /// 注册请求
    /// </summary>
    public class RegisterRequest
    {
        public string email { get; set; }

        /// <summary>
        /// 加盐后的密码哈希值
        /// </summary>
        public string password { get; set; }

        /// <summary>
        /// 密码盐
        /// </summary>
        public string passwordSalt { get; set; }

        /// <summary>
        /// 邮箱验证码
        /// </summary>
        public string verificationCode { get; set; }
    }

    public class RegisterResponse
    {
        /// <summary>
        /// ErrorCode is an enum, so an unset value defaults to None, its first member.
        /// </summary>
        public ErrorCode errorCode { get; set; }

        public string errorMessage { get; set; }
    }

    /// <summary>
    /// 令牌登录请求
    /// </summary>
    public class TokenLoginRequest
    {
        public string email { get; set; }

        public string token { get; set; }
    }

    public class TokenLoginResponse
    {
        /// <summary>
        /// Uses the same error pairing as RegisterResponse.
        /// </summary>
        public ErrorCode errorCode { get; set; }

        public string errorMessage { get; set; }
    }
}
