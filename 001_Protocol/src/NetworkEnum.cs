namespace Protocol
{
    public enum ClientType
    {
        PC,

        UserWeb,
    }

    /// <summary>
    /// Serialized as numbers by default in System.Text.Json, so new codes must be added at the end;
    /// inserting or reordering shifts every later value between client and server.
    /// </summary>
    public enum ErrorCode
    {
        None,

        /// <summary>
        /// 无效数据
        /// </summary>
        InvalidData,

        #region 账号系统错误码
        /// <summary>
        /// 注册失败
        /// </summary>
        RegisterFailed,

        /// <summary>
        /// 密码格式不正确
        /// </summary>
        PasswordFormat,

        /// <summary>
        /// 该邮箱已被注册
        /// </summary>
        ExistingUser,

        /// <summary>
        /// 邮箱验证码已过期
        /// </summary>
        VerificationCodeExpired,

        /// <summary>
        /// 邮箱验证码不正确
        /// </summary>
        InvalidVerificationCode,

        /// <summary>
        /// 发送邮件失败
        /// </summary>
        SendMailFailed,

        /// <summary>
        /// 登录失败
        /// </summary>
        LoginFailed,

        /// <summary>
        /// 该账号未注册
        /// </summary>
        UserNotFound,

        /// <summary>
        /// 密码错误
        /// </summary>
        PasswordIncorrect,

        /// <summary>
        /// 令牌无效
        /// </summary>
        InvalidToken,

        /// <summary>
        /// 该账号已被禁用
        /// </summary>
        UserBanned,

        /// <summary>
        /// 更改密码失败
        /// </summary>
        ChangePasswordFailed,
		#endregion

        #region Client-side codes: set by the client itself, never sent by the server
        ServerError,

        NetworkError,

        Reject,

        ExceptionError,
        #endregion
	}

	/// <summary>
	/// Same ordering rule: values travel as their position unless a string converter is used.
	/// </summary>
	public enum LanguageType
	{
		CN,
		EN,
		JPY,
		/// <summary>
		/// No configuration: every key is shown unchanged.
		/// </summary>
		None,
	}
}


namespace Protocol.Net
{
	/// <summary>
	/// WaitBuyerPay is value 0, so an order status left unset reads as awaiting payment.
	/// </summary>
	public enum OrderStatus
	{
		WaitBuyerPay,
		Success,
		Close,
	}

	public enum VipOrderType
	{
		Monthly,
		Quarterly,
		Yearly,
	}
}
