// Stand-in for Android's activity manager and system services: activity start and back stack, results, new intents, external intents, dialogs, toasts, notifications, locations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Views;

namespace Android.StandIn
{
	public sealed partial class AndroidHost
	{
		readonly List<Activity> stack = new List<Activity>();
		readonly List<Intent> externalIntents = new List<Intent>();
		readonly List<Dialog> dialogs = new List<Dialog>();
		readonly List<string> toasts = new List<string>();
		readonly List<(string tag, int id, Notification notification)> notifications = new List<(string, int, Notification)>();
		readonly List<(string provider, ILocationListener listener)> locationListeners = new List<(string, ILocationListener)>();
		int toastsShown;

		/// <summary>The top-level activities, bottom first (children of groups are not listed).</summary>
		public IReadOnlyList<Activity> Activities { get { lock (stack) return stack.ToArray(); } }
		/// <summary>The shown dialogs of the top activity (a dialog of an activity under it or under an opened app is hidden), the top one last.</summary>
		public IReadOnlyList<Dialog> Dialogs
		{
			get
			{
				var top = Opened == null ? Top : null;
				lock (dialogs) return dialogs.Where(d => !(d.Context is Activity a) || RootOf(a) == top).ToArray();
			}
		}

		static Activity RootOf(Activity a)
		{
			while (a.Parent != null) a = a.Parent;
			return a;
		}
		/// <summary>Every toast text shown, in order.</summary>
		public IReadOnlyList<string> Toasts { get { lock (toasts) return toasts.ToArray(); } }
		/// <summary>Intents that no activity of the app handles (browser, dialer, maps, contact pick …), in order.</summary>
		public IReadOnlyList<Intent> ExternalIntents { get { lock (externalIntents) return externalIntents.ToArray(); } }
		/// <summary>Posted notifications that are not cancelled, in order.</summary>
		public IReadOnlyList<Notification> Notifications { get { lock (notifications) return notifications.Select(n => n.notification).ToArray(); } }
		/// <summary>True once the last activity has finished (the app is closed).</summary>
		public bool IsClosed { get; private set; }
		/// <summary>The location the host set last (reported by LocationManager), or null.</summary>
		public Location LastLocation { get; private set; }
		internal View Focused { get; private set; }
		internal NotificationManager NotificationManager { get; } = new NotificationManager();

		Activity Top { get { lock (stack) return stack.LastOrDefault(); } }

		internal void RecordIntent(Intent intent) { lock (externalIntents) externalIntents.Add(intent); }

		internal void AddToast(string text) { lock (toasts) toasts.Add(text ?? ""); }

		internal void ShowDialog(Dialog d) { lock (dialogs) if (!dialogs.Contains(d)) dialogs.Add(d); }
		internal void RemoveDialog(Dialog d)
		{
			lock (dialogs) dialogs.Remove(d);
			if (Focused != null && Focused.RootView == d.Window.DecorView) Focused = null;
		}
		internal void DismissDialogsOf(Activity a)
		{
			Dialog[] all;
			lock (dialogs) all = dialogs.Where(d => d.Context == a).ToArray();
			foreach (var d in all) d.Dismiss();
		}

		internal void AddNotification(string tag, int id, Notification n)
		{
			lock (notifications)
			{
				notifications.RemoveAll(x => x.tag == tag && x.id == id);
				notifications.Add((tag, id, n));
			}
		}

		internal void CancelNotification(string tag, int? id)
		{
			lock (notifications) notifications.RemoveAll(x => id == null || (x.tag == tag && x.id == id));
		}

		internal bool SetFocus(View v)
		{
			if (v == Focused) return true;
			var old = Focused;
			Focused = v;
			old?.RaiseFocusChange(false);
			v?.RaiseFocusChange(true);
			return true;
		}

		internal object SystemService(string name, Context context)
		{
			switch (name)
			{
				case Context.LayoutInflaterService: return LayoutInflater.From(context);
				case Context.LocationService: return locationManager;
				case Context.NotificationService: return NotificationManager;
				case Context.InputMethodService: return inputMethodManager;
				case Context.WindowService: return (context as Activity)?.WindowManager;
			}
			return null;
		}

		readonly LocationManager locationManager = new LocationManager();
		readonly Android.Views.InputMethods.InputMethodManager inputMethodManager = new Android.Views.InputMethods.InputMethodManager();

		internal void AddLocationListener(string provider, ILocationListener listener)
		{
			lock (locationListeners) locationListeners.Add((provider, listener));
		}

		internal void RemoveLocationListener(ILocationListener listener)
		{
			lock (locationListeners) locationListeners.RemoveAll(x => x.listener == listener);
		}

		/// <summary>Sets the device location and reports it to every listener (on the UI thread).</summary>
		void SetLocation(double latitude, double longitude)
		{
			LastLocation = new Location(LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude, Accuracy = 5 };
			List<(string provider, ILocationListener listener)> list;
			lock (locationListeners) list = locationListeners.ToList();
			foreach (var (provider, listener) in list)
			{
				var l = new Location(LastLocation) { Provider = provider };
				Ui.Post(() => listener.OnLocationChanged(l));
			}
		}

		// ------------------------------------------------------------------ activities

		internal void StartActivity(Context from, Intent intent, int requestCode, Bundle options)
		{
			if (intent == null) throw new ArgumentNullException(nameof(intent));
			var type = intent.ComponentType;
			if (type == null || !typeof(Activity).IsAssignableFrom(type))
			{
				// the device's own apps: browser, dialer, mail, messages, maps, store; any other link has no app to open it
				if (intent.Action == Intent.ActionView && intent.Data != null && !new[] { "http", "https", "tel", "mailto", "sms", "smsto", "geo", "market" }.Contains(intent.Data.Scheme?.ToLowerInvariant()))
					throw new ActivityNotFoundException($"No Activity found to handle {intent.Action} {intent.DataString}");
				RecordIntent(intent);
				Ui.Post(() => OpenExternal(intent, from as Activity, requestCode));
				return;
			}
			var copy = new Intent(intent);
			Ui.Post(() => Launch(copy, from as Activity, requestCode));
		}

		/// <summary>The device's app opened by an external intent, in front of the app (the app is stopped under it); null when none.</summary>
		public Intent Opened => opened.intent;

		(Intent intent, Activity caller, int requestCode) opened;

		void OpenExternal(Intent intent, Activity caller, int requestCode)
		{
			opened = (intent, caller, requestCode);
			Top?.MoveTo(LifeState.Created);
		}

		/// <summary>The back key in the opened app: it closes, the app comes back (a caller waiting for a result gets Canceled) and resumes.</summary>
		void CloseExternal()
		{
			var (_, caller, requestCode) = opened;
			opened = default;
			var top = Top;
			top?.MoveTo(LifeState.Started);
			if (requestCode >= 0 && caller != null && !caller.IsDestroyed) caller.DispatchActivityResult(requestCode, Result.Canceled, null);
			top?.MoveTo(LifeState.Resumed);
		}

		static Android.Content.PM.LaunchMode ModeOf(Type t)
			=> t.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? Android.Content.PM.LaunchMode.Multiple;

		void Launch(Intent intent, Activity caller, int requestCode)
		{
			var type = intent.ComponentType;
			var mode = ModeOf(type);
			var flags = intent.Flags;
			var top = Top;
			Activity existing;
			lock (stack) existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);

			var cleared = new List<Activity>();
			if (existing != null && (mode == Android.Content.PM.LaunchMode.SingleTask || mode == Android.Content.PM.LaunchMode.SingleInstance || flags.HasFlag(ActivityFlags.ClearTop)))
			{
				lock (stack) cleared.AddRange(stack.Skip(stack.IndexOf(existing) + 1));
				if (mode != Android.Content.PM.LaunchMode.Multiple || flags.HasFlag(ActivityFlags.SingleTop))
				{
					top?.MoveTo(LifeState.Started);
					foreach (var a in cleared) a.IsFinishing = true;
					lock (stack) foreach (var a in cleared) stack.Remove(a);
					existing.PerformNewIntent(intent);
					existing.MoveTo(LifeState.Resumed);
					foreach (var a in Enumerable.Reverse(cleared)) a.PerformDestroy();
					return;
				}
				cleared.Add(existing);
			}
			else if (top != null && top.GetType() == type && !top.IsFinishing && (mode == Android.Content.PM.LaunchMode.SingleTop || flags.HasFlag(ActivityFlags.SingleTop)))
			{
				top.MoveTo(LifeState.Started);
				top.PerformNewIntent(intent);
				top.MoveTo(LifeState.Resumed);
				return;
			}

			top?.MoveTo(LifeState.Started);
			foreach (var a in cleared) a.IsFinishing = true;
			lock (stack) foreach (var a in cleared) stack.Remove(a);

			var activity = (Activity)Activator.CreateInstance(type, true);
			activity.Intent = intent;
			activity.ResultTo = caller;
			activity.RequestCode = requestCode;
			lock (stack) stack.Add(activity);
			activity.MoveTo(LifeState.Resumed);

			foreach (var a in Enumerable.Reverse(cleared)) a.PerformDestroy();
			if (top != null && !cleared.Contains(top) && top != activity) top.MoveTo(LifeState.Created);
		}

		internal void RequestFinish(Activity a) => Ui.Post(() => CompleteFinish(a));

		void CompleteFinish(Activity a)
		{
			bool wasTop;
			lock (stack)
			{
				if (!stack.Contains(a)) return;
				wasTop = stack.Last() == a;
				stack.Remove(a);
			}
			if (wasTop && a.State == LifeState.Resumed) a.MoveTo(LifeState.Started);
			var next = Top;
			var to = a.ResultTo;
			bool result = to != null && a.RequestCode >= 0 && !to.IsDestroyed;
			if (wasTop && next != null)
			{
				next.MoveTo(LifeState.Started);
				if (result && to == next) { to.DispatchActivityResult(a.RequestCode, a.ResultCode, a.ResultData); result = false; }
				next.MoveTo(LifeState.Resumed);
			}
			if (result) to.DispatchActivityResult(a.RequestCode, a.ResultCode, a.ResultData);
			a.PerformDestroy();
			lock (stack)
				if (stack.Count == 0) IsClosed = true;
		}

		internal void FinishStartedWith(Activity caller, int requestCode)
		{
			foreach (var a in Activities.Where(x => x.ResultTo == caller && x.RequestCode == requestCode)) a.Finish();
		}

		internal void FinishAll()
		{
			foreach (var a in Activities.Reverse()) a.Finish();
		}

		internal void KillProcess()
		{
			IsClosed = true;
			Ui.Stop();
		}

		/// <summary>The activity the user sees: the top one, and inside a group or tab host its shown child.</summary>
		public Activity CurrentActivity
		{
			get
			{
				var a = Top;
				while (a is ActivityGroup g && g.LocalActivityManager.CurrentActivity is Activity child) a = child;
				return a;
			}
		}
	}
}
