// Stand-in for the person holding the phone: starts the app and drives its screens (tap, type, pick, back …) and describes what is shown.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using DiagnosticListener = System.Diagnostics.DiagnosticListener;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace Android.StandIn
{
	public sealed partial class AndroidHost
	{
		/// <summary>
		/// Starts the app: creates its [Application] class (IntPtr, JniHandleOwnership constructor), calls OnCreate,
		/// then starts its [Activity(MainLauncher = true)] class, and waits until the UI is idle.
		/// Context.FilesDir is {dataDir}/files, CacheDir {dataDir}/cache, preferences {dataDir}/shared_prefs;
		/// Environment.GetFolderPath(Personal) answers FilesDir (the XDG_DOCUMENTS_DIR variable of this process is set to it).
		/// </summary>
		public static AndroidHost Start(Assembly app, string dataDir, int idleTimeoutMs = 20000)
		{
			HttpWatch.Enable();
			// the phone the app is made for runs in Russian: dates, numbers and their parsing as there
			System.Globalization.CultureInfo.DefaultThreadCurrentCulture = System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
			current?.Stop();
			var host = new AndroidHost(app, dataDir);
			current = host;
			Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", host.FolderOf("files"));
			host.FolderOf("cache");
			host.Ui.Invoke(() =>
			{
				var appType = app.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null)
					?? app.GetTypes().FirstOrDefault(t => typeof(Application).IsAssignableFrom(t) && !t.IsAbstract);
				var ctor = appType?.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(IntPtr), typeof(Android.Runtime.JniHandleOwnership) }, null);
				host.Application = appType == null ? new Application()
					: ctor != null ? (Application)ctor.Invoke(new object[] { IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer })
					: (Application)Activator.CreateInstance(appType, true);
				host.Application.OnCreate();
				var main = app.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
					?? throw new InvalidOperationException("No [Activity(MainLauncher = true)] in " + app.GetName().Name);
				var intent = new Intent(host.Application, main).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
				host.Launch(intent, null, -1);
			});
			host.WaitIdle(idleTimeoutMs);
			return host;
		}

		/// <summary>Stops the UI thread (the app's process ends).</summary>
		public void Stop()
		{
			Ui.Stop();
			if (current == this) current = null;
		}

		/// <summary>
		/// Waits until the UI queue is empty (nothing due within 1.5 s), no HTTP request is in flight and no
		/// background work runs, for a short while; false when the timeout passes first.
		/// </summary>
		public bool WaitIdle(int timeoutMs = 20000)
		{
			if (IsUiThread) return false;
			var sw = Stopwatch.StartNew();
			long quietSince = -1;
			while (sw.ElapsedMilliseconds < timeoutMs)
			{
				if (Ui.IsIdle(TimeSpan.FromMilliseconds(1500)) && HttpWatch.InFlight == 0)
				{
					if (quietSince < 0) quietSince = sw.ElapsedMilliseconds;
					long quiet = sw.ElapsedMilliseconds - quietSince;
					if ((PoolQuiet() && quiet >= 60) || quiet >= 400) return true;
				}
				else
					quietSince = -1;
				Thread.Sleep(5);
			}
			return false;
		}

		static bool PoolQuiet()
		{
			ThreadPool.GetAvailableThreads(out int available, out _);
			ThreadPool.GetMaxThreads(out int max, out _);
			int busy = max - available - (Thread.CurrentThread.IsThreadPoolThread ? 1 : 0);
			return busy <= 0 && ThreadPool.PendingWorkItemCount == 0;
		}

		// ------------------------------------------------------------------ finding views

		/// <summary>
		/// A shown view by its Resource.Id name ("btnOk", "android:tabhost"), looked for in the top dialog first, then the screen;
		/// "name[2]" is the third shown view of that id (list rows repeat ids); "\"Да\"" is a shown view with that text; "img=NAME" a shown image of that drawable. Null when none is shown.
		/// </summary>
		public View Find(string idName) => Ui.Invoke(() => FindOnUi(idName));

		public T Find<T>(string idName) where T : View => Find(idName) as T;

		View FindOnUi(string idName)
		{
			int index = 0;
			var br = idName.IndexOf('[');
			if (br > 0 && idName.EndsWith("]"))
			{
				index = int.Parse(idName.Substring(br + 1, idName.Length - br - 2));
				idName = idName.Substring(0, br);
			}
			// "text" (in quotes) = a shown view by its text, for views made in code without an id
			var text = idName.Length > 1 && idName.StartsWith("\"") && idName.EndsWith("\"") ? idName.Substring(1, idName.Length - 2) : null;
			// img=NAME = a shown image showing that drawable, for images made in code without an id
			var image = idName.StartsWith("img=") ? ResourceId("drawable", idName.Substring(4)) : 0;
			if (image != 0) text = "";
			int id = text != null ? 0 : ResourceId("id", idName);
			if (id == 0 && text == null) throw new ArgumentException("No id named " + idName + " in Resource.Id");
			foreach (var root in Roots())
			{
				var found = new List<View>();
				if (image != 0) CollectImage(root, image, found); else if (text != null) CollectText(root, text, found); else Collect(root, id, found);
				if (found.Count > index) return found[index];
				index -= found.Count;
			}
			return null;
		}

		/// <summary>Roots to search: shown dialogs (top first), then the top activity's window; none while an opened app is in front.</summary>
		IEnumerable<View> Roots()
		{
			if (Opened != null) yield break;
			foreach (var d in Dialogs.Reverse()) yield return d.Window.DecorView;
			var top = Top;
			if (top != null) yield return top.Window.DecorView;
		}

		static void Collect(View v, int id, List<View> found)
		{
			if (v.Visibility != ViewStates.Visible) return;
			if (v.Id == id) found.Add(v);
			if (v is ViewGroup g)
				foreach (var c in g.Children.ToList()) Collect(c, id, found);
		}

		static void CollectText(View v, string text, List<View> found)
		{
			if (v.Visibility != ViewStates.Visible) return;
			if (v is TextView t && t.Text == text) found.Add(v);
			if (v is ViewGroup g)
				foreach (var c in g.Children.ToList()) CollectText(c, text, found);
		}

		static void CollectImage(View v, int image, List<View> found)
		{
			if (v.Visibility != ViewStates.Visible) return;
			if (v is ImageView i && i.ImageResourceId == image) found.Add(v);
			if (v is ViewGroup g)
				foreach (var c in g.Children.ToList()) CollectImage(c, image, found);
		}

		View Need(string idName)
		{
			var v = FindOnUi(idName);
			if (v == null) throw new InvalidOperationException($"No shown view '{idName}' on {(Opened != null ? "the opened " + Opened.Action : CurrentActivity?.GetType().Name ?? "no activity")}");
			return v;
		}

		void Act(Action action, int idleTimeoutMs)
		{
			WaitIdle(idleTimeoutMs);
			Ui.Invoke(action);
			WaitIdle(idleTimeoutMs);
		}

		// ------------------------------------------------------------------ actions

		/// <summary>A tap on the view: its touch listener, else the nearest clickable view up the tree, else the list row's item click.</summary>
		public void Tap(string idName, int idleTimeoutMs = 20000) => Act(() => TapView(Need(idName), false), idleTimeoutMs);

		/// <summary>A long press on the view (its LongClick, else the list row's item long click).</summary>
		public void LongTap(string idName, int idleTimeoutMs = 20000) => Act(() => TapView(Need(idName), true), idleTimeoutMs);

		void TapView(View v, bool longPress)
		{
			if (!longPress)
			{
				bool consumed = v.DispatchTouch(new MotionEvent(MotionEventActions.Down));
				consumed |= v.DispatchTouch(new MotionEvent(MotionEventActions.Up));
				if (consumed) return;
			}
			for (var x = v; x != null; x = x.Parent as View)
			{
				x = CoverOf(x) ?? x;
				if (longPress ? x.LongClickable : (x.Clickable || x.HasClickHandler))
				{
					if (!x.Enabled) return;
					if (longPress) x.PerformLongClick(); else x.PerformClick();
					return;
				}
				if (x.Parent is AdapterView list && x is View row)
				{
					int position = list.IndexOfChild(row);
					if (!list.Enabled) return;
					if (longPress) list.PerformItemLongClick(row, position, list.GetItemIdAtPosition(position));
					else list.PerformItemClick(row, position, list.GetItemIdAtPosition(position));
					return;
				}
			}
		}

		/// <summary>A clickable view laid over x in a RelativeLayout (added after it, placed by a rule naming x): a touch on x reaches it.</summary>
		static View CoverOf(View x)
		{
			if (x.Id <= 0 || x.Parent is not RelativeLayout p) return null;
			var kids = p.Children.ToList();
			return kids.Skip(kids.IndexOf(x) + 1).FirstOrDefault(c => c.Visibility == ViewStates.Visible && (c.Clickable || c.HasClickHandler)
				&& c.LayoutParameters is RelativeLayout.LayoutParams lp && lp.GetRules().Contains(x.Id));
		}

		/// <summary>Focuses the text field (FocusChange) and sets its text (TextChanged); turns a time picker to "HH:mm", a date picker to "yyyy-MM-dd".</summary>
		public void Type(string idName, string text, int idleTimeoutMs = 20000) => Act(() =>
		{
			var picker = Need(idName);
			if (picker is TimePicker tp) { var t = TimeSpan.Parse(text, System.Globalization.CultureInfo.InvariantCulture); tp.Hour = t.Hours; tp.Minute = t.Minutes; return; }
			if (picker is DatePicker dp) { dp.DateTime = DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture); return; }
			var v = picker as TextView ?? throw new InvalidOperationException(idName + " is no text field");
			if (!v.Enabled) throw new InvalidOperationException(idName + " is disabled");
			v.RequestFocus();
			v.Text = text;
		}, idleTimeoutMs);

		/// <summary>Taps a check box / toggle button (its checked state flips) or a view the app uses as one (an image it swaps).</summary>
		public void Check(string idName, int idleTimeoutMs = 20000) => Act(() => TapView(Need(idName), false), idleTimeoutMs);

		/// <summary>Taps the row at the position (headers included) of the list / grid.</summary>
		public void Item(string idName, int position, int idleTimeoutMs = 20000) => Act(() => ItemOnUi(idName, position, false), idleTimeoutMs);

		/// <summary>Long-presses the row at the position (headers included) of the list / grid.</summary>
		public void LongItem(string idName, int position, int idleTimeoutMs = 20000) => Act(() => ItemOnUi(idName, position, true), idleTimeoutMs);

		void ItemOnUi(string idName, int position, bool longPress)
		{
			var list = Need(idName) as AdapterView ?? throw new InvalidOperationException(idName + " is no list");
			var row = list.GetChildAt(position - list.FirstVisiblePosition) ?? throw new InvalidOperationException($"{idName} has no row {position} ({list.ChildCount} rows)");
			if (longPress) list.PerformItemLongClick(row, position, list.GetItemIdAtPosition(position));
			else list.PerformItemClick(row, position, list.GetItemIdAtPosition(position));
		}

		/// <summary>Taps the tab whose tag (e.g. "MenuActivityGroup"), indicator text or index is given.</summary>
		public void Tab(string name, int idleTimeoutMs = 20000) => Act(() =>
		{
			var host = FindAll<TabHost>(Roots().LastOrDefault()).FirstOrDefault() ?? throw new InvalidOperationException("No tabs on this screen");
			int index = host.Tabs.ToList().FindIndex(t => string.Equals(t.Tag, name, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				for (int i = 0; i < host.TabWidget.TabCount && index < 0; i++)
					if (Texts(host.TabWidget.GetChildAt(i)).Any(s => string.Equals(s, name, StringComparison.OrdinalIgnoreCase))) index = i;
			if (index < 0 && int.TryParse(name, out var n)) index = n;
			var indicator = host.TabWidget.GetChildAt(index) ?? throw new InvalidOperationException("No tab " + name);
			TapView(indicator, false);
		}, idleTimeoutMs);

		/// <summary>The back key: closes the opened app, else cancels the top dialog if it can be cancelled, else goes to the shown activity (OnKeyDown/OnKeyUp → OnBackPressed).</summary>
		public void Back(int idleTimeoutMs = 20000) => Act(() =>
		{
			if (Opened != null)
			{
				CloseExternal();
				return;
			}
			var d = Dialogs.LastOrDefault();
			if (d != null)
			{
				if (d.Cancelable) d.Cancel();
				return;
			}
			for (var a = CurrentActivity; a != null; a = a.Parent)
			{
				if (!a.OnKeyDown(Keycode.Back, new KeyEvent(KeyEventActions.Down, Keycode.Back))) continue;
				a.OnKeyUp(Keycode.Back, new KeyEvent(KeyEventActions.Up, Keycode.Back));
				return;
			}
		}, idleTimeoutMs);

		/// <summary>Sets the device location (LocationManager listeners get it).</summary>
		public void Location(double latitude, double longitude, int idleTimeoutMs = 20000)
		{
			SetLocation(latitude, longitude);
			WaitIdle(idleTimeoutMs);
		}

		/// <summary>A Firebase message with this data arrives (Firebase Messaging stand-in, on a worker thread as in Firebase).</summary>
		public void Push(IDictionary<string, string> data, int idleTimeoutMs = 20000)
		{
			WaitIdle(idleTimeoutMs);
			Task.Run(() => Firebase.Messaging.FirebaseStandIn.Deliver(data)).Wait();
			WaitIdle(idleTimeoutMs);
		}

		/// <summary>The camera reads this text: the open scanner (or the next one) gets it (ZXing.Mobile stand-in).</summary>
		public void Scan(string text, int idleTimeoutMs = 20000)
		{
			WaitIdle(idleTimeoutMs);
			ZXing.Mobile.MobileBarcodeScanner.Supply(text);
			WaitIdle(idleTimeoutMs);
		}

		/// <summary>Waits (UI idle between checks) until the condition, evaluated on the calling thread, holds; false on timeout.</summary>
		public bool WaitFor(Func<bool> condition, int timeoutMs = 20000)
		{
			var sw = Stopwatch.StartNew();
			while (true)
			{
				WaitIdle(Math.Max(1, timeoutMs - (int)sw.ElapsedMilliseconds));
				if (condition()) return true;
				if (sw.ElapsedMilliseconds >= timeoutMs) return false;
				Thread.Sleep(50);
			}
		}

		/// <summary>The web view goes to the URL (a link or a redirect of the page): the client may override it, else it loads.</summary>
		public void Navigate(string idName, string url, int idleTimeoutMs = 20000) => Act(() =>
		{
			var w = Need(idName) as WebView ?? throw new InvalidOperationException(idName + " is no web view");
			w.Navigate(url);
		}, idleTimeoutMs);

		/// <summary>Taps a posted notification (its intent is started).</summary>
		public void OpenNotification(int index, int idleTimeoutMs = 20000)
		{
			var n = Notifications.ElementAtOrDefault(index) ?? throw new InvalidOperationException("No notification " + index);
			if (n.AutoCancel) lock (notifications) notifications.RemoveAll(x => x.notification == n);
			Act(() => n.ContentIntent?.Send(), idleTimeoutMs);
		}

		// ------------------------------------------------------------------ describing the screen

		/// <summary>
		/// The screen as text: the activity chain, tabs, the shown views as `id Type "text"` (rows of lists numbered),
		/// open dialogs, toasts shown since the last call, and errors that reached the UI thread.
		/// </summary>
		public string Screen() => Ui.Invoke(() =>
		{
			var sb = new StringBuilder();
			if (IsClosed) sb.AppendLine("App closed");
			var top = Opened == null ? Top : null;
			var chain = new List<string>();
			for (Activity a = top; a != null; a = (a as ActivityGroup)?.LocalActivityManager.CurrentActivity) chain.Add(a.GetType().Name);
			sb.AppendLine(Opened != null ? $"Opened: {Opened.Action} {Opened.DataString} (back returns to the app)"
				: "Activity: " + (chain.Count > 0 ? string.Join(" > ", chain) : "-"));
			if (top != null)
			{
				foreach (var tabs in FindAll<TabHost>(top.Window.DecorView))
					sb.AppendLine("Tabs: " + string.Join("  ", tabs.Tabs.Select((t, i) => (i == tabs.CurrentTab ? "*" : "") + t.Tag)));
				Dump(top.Window.DecorView, 0, sb);
			}
			foreach (var d in Dialogs)
			{
				sb.AppendLine("Dialog: " + (d.Fragment?.GetType().Name ?? d.GetType().Name));
				Dump(d.Window.DecorView, 1, sb);
			}
			var posted = Notifications;
			for (int i = 0; i < posted.Count; i++) sb.AppendLine($"Notification {i}: {posted[i].Title}: {posted[i].Text}");
			string[] newToasts;
			lock (toasts) { newToasts = toasts.Skip(toastsShown).ToArray(); toastsShown = toasts.Count; }
			foreach (var t in newToasts) sb.AppendLine("Toast: " + t);
			lock (errors)
				foreach (var e in errors.Skip(errorsShown))
					sb.AppendLine("Error: " + e.GetType().Name + ": " + e.Message + " " + e.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
			lock (errors) errorsShown = errors.Count;
			return sb.ToString();
		});

		int errorsShown;

		void Dump(View v, int depth, StringBuilder sb)
		{
			if (v.Visibility != ViewStates.Visible) return;
			var line = Describe(v);
			if (line != null)
			{
				sb.Append(' ', depth * 2).AppendLine(line);
				depth++;
			}
			// a map fragment's view: the map's centre and markers
			if (v.Id > 0 && v.Context is Activity act && act.FragmentManager.FindFragmentById(v.Id) is Android.Gms.Maps.MapFragment { Map: { } map })
			{
				var c = map.CameraPosition.Target;
				sb.Append(' ', depth * 2).AppendLine(FormattableString.Invariant($"centre {c.Latitude:0.####},{c.Longitude:0.####}"));
				foreach (var m in map.Markers)
					sb.Append(' ', depth * 2).AppendLine(FormattableString.Invariant($"marker \"{m.Title}\" {m.Position.Latitude:0.####},{m.Position.Longitude:0.####}") + (string.IsNullOrEmpty(m.Snippet) ? "" : $" \"{m.Snippet.Replace("\n", "\\n")}\""));
			}
			if (v is AdapterView list)
			{
				for (int i = 0; i < list.ChildCount; i++)
				{
					sb.Append(' ', depth * 2).AppendLine("#" + (i + list.FirstVisiblePosition));
					Dump(list.GetChildAt(i), depth + 1, sb);
				}
				return;
			}
			if (v is ViewGroup g)
				foreach (var c in g.Children.ToList()) Dump(c, depth, sb);
		}

		string Describe(View v)
		{
			var name = v.Id != -1 && v.Id != Android.Resource.Id.Content ? ResourceName(v.Id, "Id") : null;
			var parts = new List<string> { name ?? "-", v.GetType().Name };
			if (v is TextView t)
			{
				if (!string.IsNullOrEmpty(t.Text)) parts.Add("\"" + t.Text.Replace("\n", "\\n") + "\"");
				else if (!string.IsNullOrEmpty(t.Hint)) parts.Add("hint:\"" + t.Hint + "\"");
			}
			if (v is CompoundButton cb) parts.Add(cb.Checked ? "[on]" : "[off]");
			if (v is ImageView img)
			{
				if (img.ImageResourceId != 0) parts.Add("img=" + (ResourceName(img.ImageResourceId, "Drawable") ?? ResourceName(img.ImageResourceId, "Mipmap")));
				if (img.ImageFile != null) parts.Add("file=" + System.IO.Path.GetFileName(img.ImageFile));
				if (img.ImageBitmap != null) parts.Add($"bitmap={img.ImageBitmap.Width}x{img.ImageBitmap.Height}");
			}
			if (v is WebView w && w.Url != null) parts.Add("url=" + w.Url);
			if (v is AdapterView list) parts.Add("rows=" + list.ChildCount);
			if (!v.Enabled) parts.Add("[disabled]");
			if (v.IsFocused) parts.Add("[focused]");
			if (name == null && parts.Count == 2) return null;
			return string.Join(" ", parts);
		}

		static IEnumerable<T> FindAll<T>(View v) where T : View
		{
			if (v == null) yield break;
			if (v is T t) yield return t;
			if (v is ViewGroup g)
				foreach (var c in g.Children.ToList())
					foreach (var x in FindAll<T>(c)) yield return x;
		}

		static IEnumerable<string> Texts(View v) => FindAll<TextView>(v).Select(t => t.Text).Where(s => !string.IsNullOrEmpty(s));
	}

	/// <summary>Counts HTTP requests in flight (HttpClient's diagnostic events), so that WaitIdle waits for replies.</summary>
	static class HttpWatch
	{
		static int inFlight;
		static int enabled;

		public static int InFlight => Volatile.Read(ref inFlight);

		public static void Enable()
		{
			if (Interlocked.Exchange(ref enabled, 1) == 1) return;
			DiagnosticListener.AllListeners.Subscribe(new ListenerObserver());
		}

		sealed class ListenerObserver : IObserver<DiagnosticListener>
		{
			public void OnNext(DiagnosticListener listener)
			{
				if (listener.Name == "HttpHandlerDiagnosticListener")
					listener.Subscribe(new EventObserver(), name => name == "System.Net.Http.Request" || name == "System.Net.Http.Response");
			}
			public void OnError(Exception error) { }
			public void OnCompleted() { }
		}

		sealed class EventObserver : IObserver<KeyValuePair<string, object>>
		{
			public void OnNext(KeyValuePair<string, object> e)
			{
				if (e.Key == "System.Net.Http.Request") Interlocked.Increment(ref inFlight);
				else if (e.Key == "System.Net.Http.Response") Interlocked.Decrement(ref inFlight);
			}
			public void OnError(Exception error) { }
			public void OnCompleted() { }
		}
	}
}
