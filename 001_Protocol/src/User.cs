/*
 * Messages for user info, email verification codes, and version and contact details. The UserInfo
 * record works out VIP status from its pause flag and its start and expiry times, checked against
 * the current UTC clock.
 */
using System;

namespace Protocol
{
	public class UserInfo
	{
		public int id { get; set; }

		public string email { get; set; }

		public string token { get; set; }

		public DateTime? tokenTime { get; set; }

		public DateTime registerTime { get; set; }

		public DateTime? vipStartTime { get; set; }

		public DateTime? vipExpirationTime { get; set; }

		public bool isVipPaused { get; set; }

		public decimal recharge { get; set; }

		public bool isVip
		{
			get
			{
				// A pause overrides any time window, however valid.
				if (this.isVipPaused)
				{
					return false;
				}
				// A missing bound counts as not VIP. The window is open at both ends: with a start
				// one hour ago and an expiry in thirty days this returns true, but an expiry equal
				// to now already fails.
				if (this.vipStartTime == null || this.vipExpirationTime == null || this.vipStartTime >= DateTime.UtcNow || this.vipExpirationTime <= DateTime.UtcNow)
				{
					return false;
				}
				return true;
			}
		}
	}

	/// <summary>
	/// 用户信息请求
	/// </summary>
	public class UserInfoRequest
	{
		public string token { get; set; }

		public string email { get; set; }
	}

	public class UserInfoResponse
	{
		public UserInfo userInfo { get; set; }

		public ErrorCode errorCode { get; set; }
	}

	/// <summary>
	/// 邮箱验证码请求
	/// </summary>
	public class VerificationCodeRequest
	{
		public string email { get; set; }

		public LanguageType language { get; set; }
	}

	/// <summary>
	/// 邮箱验证码响应
	/// </summary>
	public class VerificationCodeResponse
	{
		public ErrorCode errorCode { get; set; }

		public string errorMessage { get; set; }

		public DateTime expirationTime { get; set; }
	}

	public class VersionInfoResponse
	{
		public ErrorCode errorCode { get; set; }

		public string errorMessage { get; set; }

		public string latestVersion { get; set; }

		public string contactQQ { get; set; }

		public string contactEmail { get; set; }

		public string douyinUrl { get; set; }

		public string bilibiliUrl { get; set; }

		public string xiaohongshuUrl { get; set; }

		public string officialWebsite { get; set; }

		public string officialWebsiteUrl { get; set; }

		public string aboutUs { get; set; }
	}
}
