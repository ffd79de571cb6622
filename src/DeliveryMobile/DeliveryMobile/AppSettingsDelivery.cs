/*
 * Keeps delivery API settings: the request timeout, the encrypted refresh token, and an access
 * token cached on AppDelegate.Sender together with the app version code and an expiry time, which
 * AccessTokenCash checks before returning it.
 */
using Android.Content;
using Android.Util;
using Newtonsoft.Json;

namespace DeliveryMobile
{
	public static partial class AppSettings
	{
		public static class Delivery
		{
            /// 90 =  90 сек
            /// 0 или пусто =  60 сек
			public static int RequestTimeout
			{
				// A missing value or "0" falls back to AppConstant's default; any other text goes
				// through Convert.ToInt32.
				get {
					string result1c = Util.GetSharedStringDecrypt("RequestTimeout", null);
					if (UtilShared.IsNull(result1c) || result1c == "0")
						result1c = AppConstant.Delivery.RequestTimeoutDefault.ToString(); // По умолчанию 1 минуты

					return System.Convert.ToInt32(result1c);
				}
				set {
					// Stores the given value multiplied by 1000 as text, so 90 is stored as
					// "90000", and the getter returns the stored number as it is.
					Util.SetSharedValueEncrypt("RequestTimeout", (value * 1000).ToString());
				}
			}

			public static int RequestTimeoutUnencrypt
			{
				get {
					string result1c = Util.GetSharedString("RequestTimeout", null);
					if (UtilShared.IsNull(result1c) || result1c == "0")
						result1c = AppConstant.Delivery.RequestTimeoutDefault.ToString(); // По умолчанию 1 минуты

					return System.Convert.ToInt32(result1c);
				}
			}


			public static string RefreshToken
			{
				get { return Util.GetSharedStringDecrypt("refreshToken", string.Empty); }
				private set { Util.SetSharedValueEncrypt("refreshToken", value); }
			}

			public static string AccessTokenCash
			{
				get 
				{
					// With no Sender the null-propagated version never equals VersionCode, so the
					// cache reads empty; a token cached under another version code is ignored too.
					if (AppDelegate.Sender?.AccessTokenVersion != AppSettings.VersionCode)
						return string.Empty;

					if (System.DateTime.Now >= AppDelegate.Sender?.AccessTokenExpired)
						return string.Empty;

					return (AppDelegate.Sender?.AccessToken ?? string.Empty);
				}
			}

			public static void UpdateCashAccessToken(string accessToken, string refreshToken, int lifeTime = 0)
			{
				UpdateCashAccessToken(accessToken, lifeTime);
				AppSettings.Delivery.RefreshToken = refreshToken;
			}

			/// <summary>
			/// A lifetime of 0 means 30 minutes. An empty token clears token, version and expiry;
			/// nothing changes without a Sender.
			/// </summary>
			public static void UpdateCashAccessToken(string accessToken, int lifeTime = 0)
			{
				if (lifeTime == 0)
					lifeTime = 30;

				if (AppDelegate.Sender != null && UtilShared.IsNull(accessToken))
				{
					AppDelegate.Sender.AccessToken = string.Empty;
					AppDelegate.Sender.AccessTokenVersion = 0;
					AppDelegate.Sender.AccessTokenExpired = System.DateTime.MinValue;
				}
				else if (AppDelegate.Sender != null)
				{
					AppDelegate.Sender.AccessToken = accessToken;
					AppDelegate.Sender.AccessTokenVersion = AppSettings.VersionCode;
					AppDelegate.Sender.AccessTokenExpired = System.DateTime.Now.AddMinutes(lifeTime);
				}
			}
		}
	}
}
