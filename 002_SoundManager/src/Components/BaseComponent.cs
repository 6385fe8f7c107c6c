/*
 * Shared Blazor base for the login-side components. Its static members are shared by every
 * instance: the countdown state, the current Login page, a recorded email and the window-change
 * callback. SetWindow looks up a size in WindowsSettings and pins the window's minimum, current
 * and maximum size to it, then notifies listeners. PostAsync and PostJsonAsync send form or JSON
 * bodies and deserialize the reply. ShowWarning turns protocol error codes into warnings on the
 * current login page.
 */
using Microsoft.AspNetCore.Components;
using Protocol;
using SoundManager.Windows;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace SoundManager.Components
{
	public class BaseComponent : ComponentBase
	{
		/// <summary>
		/// Static, so every subscriber hears each successful SetWindow call and gets the new window
		/// type after the resize.
		/// </summary>
		public static Action<WindowType> OnWindowChanged;
		public static bool IsCountingDown { get; set; } = false;
		/// <summary>
		/// Static countdown settings shared across all component instances; the length starts at 60
		/// seconds.
		/// </summary>
		public static int CountdownSeconds { get; set; } = 60;
		public static System.Timers.Timer countdownTimer;

		/// <summary>
		/// Read on each access, so changes to WindowsSettings.WindowSizes show up at once; tuples
		/// hold height first, then width.
		/// </summary>
		private static Dictionary<WindowType, (int height, int width)> WindowSizes
		{
			get
			{
				return WindowsSettings.WindowSizes;
			}
		}

		/// <summary>
		/// Null-checked at each use, so hiding and warnings are skipped while no login page is
		/// recorded.
		/// </summary>
		public static Pages.Login CurrentLoginInstance { get; set; }
		public static string EmailRecord { get; set; }

		protected void SetWindow(WindowType type)
		{
			// An unknown type leaves the window as it is, fires no callback and only logs.
			if (WindowSizes.TryGetValue(type, out (int height, int width) size))
			{
				// Giving minimum, current and maximum the same value fixes the window at exactly
				// that size.
				WindowBase<LoginWindow, CommonPage>.Instance.SetWindowMinimumSize(size.height, size.width);
				WindowBase<LoginWindow, CommonPage>.Instance.SetWindowSize(size.height, size.width);
				WindowBase<LoginWindow, CommonPage>.Instance.SetWindowMaximumSize(size.height, size.width);
				// Clears any warning from the previous view before listeners react to the change.
				CurrentLoginInstance?.HideWarning();
				OnWindowChanged?.Invoke(type);
			}
			else
			{
				Log.Info($"未找到键为 {type} 的窗口大小");
			}
		}

		protected HttpClient HttpClient = new HttpClient();

		/// <summary>
		/// Sends formData URL-encoded and returns the deserialized body on a 2xx status. Any other
		/// status or any exception, JSON errors included, is logged and yields default (null for
		/// reference types). The trimming attribute keeps the constructors and properties that
		/// JsonSerializer needs.
		/// </summary>
		protected async Task<TResult> PostAsync<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicProperties)] TResult>(string apiUrl, Dictionary<string, string> formData)
		{
			try
			{
				var content = new FormUrlEncodedContent(formData);

				HttpResponseMessage response = await HttpClient.PostAsync(apiUrl, content);
				if (response.IsSuccessStatusCode)
				{
					var json = await response.Content.ReadAsStringAsync();
					// Uses default serializer options, so JSON property names must match TResult's
					// properties case-sensitively.
					var result = JsonSerializer.Deserialize<TResult>(json);
					return result;
				}
				else
				{
					Log.Info($"Http request failed with status code: {response.StatusCode}");
				}
			}
			catch (Exception ex)
			{
				Log.Info("Error: " + ex.Message);
			}
			return default;
		}

		/// <summary>
		/// Same contract as PostAsync, but serializes payload to a UTF-8 JSON body.
		/// </summary>
		protected async Task<TResult> PostJsonAsync<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.PublicProperties)] TResult>(string apiUrl, object payload)
		{
			try
			{
				var json = JsonSerializer.Serialize(payload);
				var content = new StringContent(json, Encoding.UTF8, "application/json");
				HttpResponseMessage response = await HttpClient.PostAsync(apiUrl, content);
				if (response.IsSuccessStatusCode)
				{
					var responseJson = await response.Content.ReadAsStringAsync();
					var result = JsonSerializer.Deserialize<TResult>(responseJson);
					return result;
				}
				else
				{
					Log.Info($"Http request failed with status code: {response.StatusCode}");
				}
			}
			catch (Exception ex)
			{
				Log.Info("Error: " + ex.Message);
			}
			return default;
		}

		/// <summary>
		/// Each listed code shows the LoginErrorType of the same name, None shows nothing, and any
		/// other code falls back to LoginFailed.
		/// </summary>
		protected void ShowWarning(Protocol.ErrorCode code)
		{
			switch (code)
			{
				case Protocol.ErrorCode.UserNotFound:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.UserNotFound);
					break;
				case Protocol.ErrorCode.PasswordIncorrect:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.PasswordIncorrect);
					break;
				case Protocol.ErrorCode.VerificationCodeExpired:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.VerificationCodeExpired);
					break;
				case Protocol.ErrorCode.InvalidVerificationCode:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.InvalidVerificationCode);
					break;
				case Protocol.ErrorCode.SendMailFailed:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.SendMailFailed);
					break;
				case Protocol.ErrorCode.RegisterFailed:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.RegisterFailed);
					break;
				case Protocol.ErrorCode.PasswordFormat:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.PasswordFormat);
					break;
				case Protocol.ErrorCode.ExistingUser:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.ExistingUser);
					break;
				case Protocol.ErrorCode.ChangePasswordFailed:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.ChangePasswordFailed);
					break;
				case Protocol.ErrorCode.UserBanned:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.UserBanned);
					break;
				case Protocol.ErrorCode.None:
					break;
				default:
					CurrentLoginInstance?.ShowWarning(LoginErrorType.LoginFailed);
					break;
			}
		}
	}
}
