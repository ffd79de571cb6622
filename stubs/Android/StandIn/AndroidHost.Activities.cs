// Stand-in for Android's activity manager: activity start, back stack, results, external intents.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.StandIn
{
	public sealed partial class AndroidHost
	{
		readonly List<Intent> externalIntents = new List<Intent>();

		/// <summary>Intents that no activity of the app handles (browser, dialer, maps …), in order.</summary>
		public IReadOnlyList<Intent> ExternalIntents { get { lock (externalIntents) return externalIntents.ToArray(); } }

		internal void RecordIntent(Intent intent) { lock (externalIntents) externalIntents.Add(intent); }

		internal void StartActivity(Context from, Intent intent, int requestCode, Bundle options)
		{
			RecordIntent(intent);
		}

		internal object SystemService(string name, Context context) => null;

		internal void KillProcess() { }
	}
}
