// Stand-in for Xamarin.Facebook.AppEvents (Facebook Android SDK): keeps activation and logged events in memory instead of sending them.
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Xamarin.Facebook.AppEvents
{
	public sealed class AppEventsLogger : Java.Lang.Object
	{
		static readonly List<string> events = new List<string>();

		/// <summary>The application id given to ActivateApp (null before).</summary>
		public static string ApplicationId { get; private set; }
		/// <summary>The events logged so far (name, then the parameters).</summary>
		public static IReadOnlyList<string> Events { get { lock (events) return events.ToArray(); } }

		public static void ActivateApp(Application application, string applicationId) => ApplicationId = applicationId;

		public static AppEventsLogger NewLogger(Context context) => new AppEventsLogger();

		public void LogEvent(string eventName, Bundle parameters)
		{
			lock (events) events.Add(eventName + (parameters == null ? "" : " " + parameters));
		}
	}
}
