// Stand-in for Com.Appsflyer (AppsFlyer Xamarin SDK): keeps start, token and logged events in memory instead of sending them.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;

namespace Com.Appsflyer
{
	public interface IAppsFlyerConversionListener : Android.Runtime.IJavaObject
	{
	}

	public sealed class AppsFlyerLib : Java.Lang.Object
	{
		static readonly AppsFlyerLib instance = new AppsFlyerLib();
		readonly List<string> events = new List<string>();

		public static AppsFlyerLib Instance => instance;

		public string DevKey { get; private set; }
		public bool IsStarted { get; private set; }
		public bool IsAnonymized { get; private set; }
		public string UninstallToken { get; private set; }
		/// <summary>The events logged so far (name, then the values as key=value).</summary>
		public IReadOnlyList<string> Events { get { lock (events) return events.ToArray(); } }

		/// <summary>
		/// The conversion listener is ignored in this stub, so it never gets a callback, unlike
		/// AppsFlyer, which passes install conversion data to it.
		/// </summary>
		public AppsFlyerLib Init(string devKey, IAppsFlyerConversionListener conversionListener, Context context)
		{
			DevKey = devKey;
			return this;
		}

		public void AnonymizeUser(bool shouldAnonymize) => IsAnonymized = shouldAnonymize;

		public void Start(Context context, string devKey)
		{
			DevKey = devKey;
			IsStarted = true;
		}

		public void UpdateServerUninstallToken(Context context, string token) => UninstallToken = token;

		public void LogEvent(Context context, string eventName, IDictionary<string, Java.Lang.Object> eventValues)
		{
			lock (events) events.Add(eventName + string.Concat((eventValues ?? new Dictionary<string, Java.Lang.Object>()).Select(p => $" {p.Key}={p.Value}")));
		}
	}
}
