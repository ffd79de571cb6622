// Stand-in for Firebase.Analytics (Xamarin.Firebase.Analytics): keeps the logged events in memory instead of sending them.
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Firebase.Analytics
{
	public sealed class FirebaseAnalytics : Java.Lang.Object
	{
		static readonly FirebaseAnalytics instance = new FirebaseAnalytics();
		static readonly List<string> events = new List<string>();

		/// <summary>The events logged so far (name, then the parameters as key=value).</summary>
		public static IReadOnlyList<string> Events { get { lock (events) return events.ToArray(); } }

		public static FirebaseAnalytics GetInstance(Context context) => instance;

		public void LogEvent(string name, Bundle parameters)
		{
			lock (events) events.Add(name + (parameters == null ? "" : " " + parameters));
		}
	}
}
