using System;

namespace Protocol
{
    /// <summary>
    /// API 地址，需要手动修改下面的root来切换内测和正式环境
    /// </summary>
    public static class APIUrl
    {
        /// <summary>
        /// Every address below is built from this value on each read, so changing it switches all
        /// of them. It is read once from the SOUNDMANAGER_API_ROOT setting (host and port, e.g.
        /// localhost:5443), and is the production host when that is unset.
        /// </summary>
        public static readonly string root =
            Environment.GetEnvironmentVariable("SOUNDMANAGER_API_ROOT") is { Length: > 0 } configuredRoot
                ? configuredRoot
                : "www.harborapp.example";
        public const string Protocol = "https://";

        public static string webRoot
        {
            get { return Protocol + root; }
        }

        /// <summary>
        /// 发送注册账户需要的验证码
        /// </summary>
        public static string RegisterVerificationCode
        {
            get
            {
                return $"{root}/api/login/RegisterVerificationCode";
            }
        }

        /// <summary>
        /// 发送修改账户密码需要的验证码
        /// </summary>
        public static string ChangePasswordVerificationCode
        {
            get
            {
                return $"{root}/api/login/ChangePasswordVerificationCode";
            }
        }

        /// <summary>
        /// 注册账户
        /// </summary>
        public static string Register
        {
            get
            {
                return $"{root}/api/login/Register";
            }
        }

        /// <summary>
        /// 登录账户
        /// </summary>
        public static string Login
        {
            get
            {
                return $"{root}/api/login/Login";
            }
        }

        /// <summary>
        /// 修改账户密码
        /// </summary>
        public static string ChangePassword
        {
            get
            {
                return $"{root}/api/login/ChangePassword";
            }
        }

        /// <summary>
        /// 检查会话是否过期
        /// </summary>
        public static string CheckToken
        {
            get
            {
                return $"{root}/api/login/CheckToken";
            }
        }

        /// <summary>
        /// Same host and "api/login" path as the other sign-in endpoints.
        /// </summary>
        public static string TokenLogin
        {
            get
            {
                return $"{root}/api/login/TokenLogin";
            }
        }

        /// <summary>
        /// 获取用户信息接口
        /// </summary>
        public static string UserInfo
        {
            get
            {
                // Uses the "UserInfo" controller path, not "login".
                return $"{root}/api/UserInfo/GetUserInfo";
            }
        }
        /// <summary>
        /// 创建VIP订单
        /// </summary>
        public static string CreateVipOrder
        {
            get
            {
                return $"{root}/api/vipOrder/Create";
            }
        }

        /// <summary>
        /// 开通VIP会员
        /// </summary>
        public static string AliPayNotify
        {
            get
            {
                // Same scheme-less form as the other API addresses, under the AliPayNotify path.
                return $"{root}/api/AliPayNotify/ReceiveNotify";
            }
        }

        public static string VersionInfo
        {
            get
            {
                return $"{root}/api/PublicInfo/VersionInfo";
            }
        }
    }
}
