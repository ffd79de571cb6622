// Stand-in for Android.App of Mono.Android: activities with their lifecycle, activity groups and tab activities, dialogs and fragments, notifications, services.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;
using Android.Widget;

namespace Android.App
{
	internal enum LifeState { Initializing = 0, Destroyed = 1, Created = 2, Started = 3, Resumed = 4 }

	public class ContextThemeWrapper : ContextWrapper
	{
		public ContextThemeWrapper() { }
		public ContextThemeWrapper(Context baseContext, int themeResId) : base(baseContext) { }
		public virtual void SetTheme(int resid) { }
	}

	/// <summary>A screen: created from its Intent's type by the host, run through its lifecycle on the UI thread.</summary>
	public class Activity : ContextThemeWrapper
	{
		Window window;
		FragmentManager fragmentManager;
		bool stoppedOnce;

		public Activity() { }
		protected Activity(IntPtr javaReference, JniHandleOwnership transfer) { }

		internal LifeState State { get; private set; } = LifeState.Initializing;
		internal Activity ResultTo { get; set; }
		internal int RequestCode { get; set; } = -1;
		internal Result ResultCode { get; private set; } = Result.Canceled;
		internal Intent ResultData { get; private set; }
		internal string EmbeddedId { get; set; }

		public Intent Intent { get; set; }
		public void SetIntent(Intent newIntent) => Intent = newIntent;
		/// <summary>The ActivityGroup/TabActivity this activity is embedded in, or null.</summary>
		public Activity Parent { get; internal set; }
		public bool IsChild => Parent != null;
		public bool IsFinishing { get; internal set; }
		public bool IsDestroyed => State == LifeState.Destroyed;
		public bool IsTaskRoot => AndroidHost.Current?.Activities.FirstOrDefault() == this;
		public Window Window => window ??= new Window(this);
		public IWindowManager WindowManager { get; } = new WindowManagerImpl();
		public View CurrentFocus => Window.CurrentFocus;
		public Application Application => AndroidHost.Current?.Application;
		public override Context ApplicationContext => (Context)Application ?? this;
		public FragmentManager FragmentManager => fragmentManager ??= new FragmentManager(this);
		public LayoutInflater LayoutInflater => LayoutInflater.From(this);
		public string Title { get; set; }
		public void SetTitle(int titleId) => Title = GetString(titleId);
		public Android.Content.PM.ScreenOrientation RequestedOrientation { get; set; }
		public Android.Media.Stream VolumeControlStream { get; set; }

		// ---- lifecycle (overridden by the app) ----
		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnPostCreate(Bundle savedInstanceState) { }
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPostResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnNewIntent(Intent intent) { }
		protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
		protected virtual void OnSaveInstanceState(Bundle outState) { }
		protected virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
		protected virtual void OnUserLeaveHint() { }
		public virtual void OnWindowFocusChanged(bool hasFocus) { }
		public virtual void OnConfigurationChanged(Android.Content.Res.Configuration newConfig) { }
		public virtual void OnLowMemory() { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults) { }
		/// <summary>
		/// Returns false in this stub, unlike Android, whose default returns true so that the menu
		/// is shown.
		/// </summary>
		public virtual bool OnCreateOptionsMenu(IMenu menu) => false;
		public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

		/// <summary>Back: by default finishes the activity.</summary>
		public virtual void OnBackPressed() => Finish();

		public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e) => keyCode == Keycode.Back;

		public virtual bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent e)
		{
			if (keyCode != Keycode.Back) return false;
			OnBackPressed();
			return true;
		}

		public virtual bool DispatchKeyEvent(KeyEvent e) => e.Action == KeyEventActions.Down ? OnKeyDown(e.KeyCode, e) : OnKeyUp(e.KeyCode, e);
		/// <summary>
		/// Always returns false and passes nothing to the window or its views in this stub, unlike
		/// Android, which dispatches the touch down the view tree.
		/// </summary>
		public virtual bool DispatchTouchEvent(MotionEvent ev) => false;

		/// <summary>Moves the activity up or down its lifecycle to the given state (create → start → resume, pause → stop).</summary>
		internal void MoveTo(LifeState target)
		{
			if (State == LifeState.Destroyed) return;
			if (State == LifeState.Initializing)
			{
				State = LifeState.Created;
				OnCreate(null);
				OnPostCreate(null);
				if (IsFinishing && Parent == null) return;
			}
			while (State < target && State != LifeState.Destroyed)
			{
				if (State == LifeState.Created)
				{
					State = LifeState.Started;
					if (stoppedOnce) OnRestart();
					OnStart();
					foreach (var f in FragmentManager.Added) f.Start();
				}
				else if (State == LifeState.Started)
				{
					State = LifeState.Resumed;
					OnResume();
					OnPostResume();
				}
			}
			while (State > target && State > LifeState.Created)
			{
				if (State == LifeState.Resumed)
				{
					State = LifeState.Started;
					OnPause();
				}
				else if (State == LifeState.Started)
				{
					State = LifeState.Created;
					stoppedOnce = true;
					OnStop();
				}
			}
		}

		internal void PerformDestroy()
		{
			if (State == LifeState.Destroyed || State == LifeState.Initializing) { State = LifeState.Destroyed; return; }
			MoveTo(LifeState.Created);
			State = LifeState.Destroyed;
			foreach (var f in FragmentManager.Added.ToList()) f.Remove();
			AndroidHost.Current?.DismissDialogsOf(this);
			OnDestroy();
		}

		internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
		internal void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

		// ---- content ----
		public virtual void SetContentView(int layoutResID)
		{
			var decor = Window.Decor;
			decor.RemoveAllViews();
			LayoutInflater.Inflate(layoutResID, decor, true);
		}

		public virtual void SetContentView(View view)
		{
			var decor = Window.Decor;
			decor.RemoveAllViews();
			if (view != null) decor.AddView(view, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
		}

		public virtual void SetContentView(View view, ViewGroup.LayoutParams @params)
		{
			var decor = Window.Decor;
			decor.RemoveAllViews();
			decor.AddView(view, @params);
		}

		public View FindViewById(int id) => Window.DecorView.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);
		/// <summary>
		/// Ignores the feature and returns true in this stub; Android applies it to the window and
		/// throws if content has already been set.
		/// </summary>
		public bool RequestWindowFeature(WindowFeatures featureId) => true;

		// ---- navigation ----
		public override void StartActivity(Intent intent) => AndroidHost.Current.StartActivity(this, intent, -1, null);
		public override void StartActivity(Intent intent, Bundle options) => AndroidHost.Current.StartActivity(this, intent, -1, options);
		public void StartActivityForResult(Intent intent, int requestCode) => AndroidHost.Current.StartActivity(this, intent, requestCode, null);
		public void StartActivityForResult(Intent intent, int requestCode, Bundle options) => AndroidHost.Current.StartActivity(this, intent, requestCode, options);
		public void StartActivityFromChild(Activity child, Intent intent, int requestCode) => AndroidHost.Current.StartActivity(child, intent, requestCode, null);

		public void SetResult([GeneratedEnum] Result resultCode) { ResultCode = resultCode; ResultData = null; }
		public void SetResult([GeneratedEnum] Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

		/// <summary>Closes the activity; an embedded one asks its parent (FinishFromChild → FinishActivityFromChild).</summary>
		public virtual void Finish()
		{
			if (Parent != null)
			{
				Parent.FinishFromChild(this);
				return;
			}
			if (IsFinishing) return;
			IsFinishing = true;
			AndroidHost.Current?.RequestFinish(this);
		}

		public virtual void FinishFromChild(Activity child) => FinishActivityFromChild(child, child.RequestCode);
		public virtual void FinishActivityFromChild(Activity child, int requestCode) => Finish();
		public void FinishActivity(int requestCode) => AndroidHost.Current?.FinishStartedWith(this, requestCode);
		public void FinishAffinity() => AndroidHost.Current?.FinishAll();
		public void FinishAndRemoveTask() => FinishAffinity();
		/// <summary>
		/// Returns true without moving anything in this stub; Android moves the task behind the
		/// others.
		/// </summary>
		public bool MoveTaskToBack(bool nonRoot) => true;

		public void RunOnUiThread(Action action)
		{
			var host = AndroidHost.Current;
			if (host == null) return;
			if (host.IsUiThread) action();
			else host.Ui.Post(action);
		}

		public void RunOnUiThread(Java.Lang.IRunnable action) => RunOnUiThread(action.Run);

		public void OverridePendingTransition(int enterAnim, int exitAnim) { }

		/// <summary>Permissions are granted: the answer comes as the next UI message.</summary>
		public void RequestPermissions(string[] permissions, int requestCode)
		{
			var results = permissions.Select(_ => Android.Content.PM.Permission.Granted).ToArray();
			AndroidHost.Current.Ui.Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
		}

		/// <summary>
		/// Always false in this stub, while Android answers from the user's earlier replies to the
		/// permission prompt.
		/// </summary>
		public bool ShouldShowRequestPermissionRationale(string permission) => false;

		public override string ToString() => GetType().Name;

		sealed class WindowManagerImpl : Java.Lang.Object, IWindowManager
		{
			public Display DefaultDisplay { get; } = new Display();
		}
	}

	/// <summary>Hosts child activities (LocalActivityManager) and shows one child's window as its content.</summary>
	public class ActivityGroup : Activity
	{
		public ActivityGroup() : this(true) { }
		public ActivityGroup(bool singleActivityMode) { LocalActivityManager = new LocalActivityManager(this, singleActivityMode); }

		public LocalActivityManager LocalActivityManager { get; }
		public Activity CurrentActivity => LocalActivityManager.CurrentActivity;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			LocalActivityManager.DispatchCreate(savedInstanceState);
		}

		protected override void OnResume()
		{
			base.OnResume();
			LocalActivityManager.DispatchResume();
		}

		protected override void OnPause()
		{
			base.OnPause();
			LocalActivityManager.DispatchPause(IsFinishing);
		}

		protected override void OnStop()
		{
			base.OnStop();
			LocalActivityManager.DispatchStop();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			LocalActivityManager.DispatchDestroy(IsFinishing);
		}
	}

	public class TabActivity : ActivityGroup
	{
		public TabHost TabHost => FindViewById(Android.Resource.Id.TabHost) as TabHost;
		public TabWidget TabWidget => TabHost?.TabWidget;
		/// <summary>
		/// Both overloads do nothing in this stub; Android selects the given tab as the default.
		/// </summary>
		public void SetDefaultTab(int index) { }
		public void SetDefaultTab(string tag) { }
	}

	/// <summary>The child activities of an ActivityGroup, by id; follows the group's lifecycle (as android.app.LocalActivityManager).</summary>
	public class LocalActivityManager : Java.Lang.Object
	{
		sealed class Record
		{
			public string Id;
			public Intent Intent;
			public Activity Activity;
			public Type Component;
		}

		readonly Activity parent;
		readonly bool singleMode;
		readonly Dictionary<string, Record> records = new Dictionary<string, Record>();
		readonly List<Record> order = new List<Record>();
		Record resumed;
		LifeState curState = LifeState.Initializing;

		public LocalActivityManager(Activity parent, bool singleMode)
		{
			this.parent = parent;
			this.singleMode = singleMode;
		}

		public Activity CurrentActivity => resumed?.Activity;
		public string CurrentId => resumed?.Id;
		public Activity GetActivity(string id) => records.TryGetValue(id, out var r) ? r.Activity : null;

		public Window StartActivity(string id, Intent intent)
		{
			if (curState == LifeState.Initializing)
				throw new Java.Lang.IllegalStateException("Activities can't be added until the containing group has been created.");
			var type = intent.ComponentType;
			bool adding = false, sameIntent = false;
			if (!records.TryGetValue(id, out var r))
			{
				r = new Record { Id = id, Intent = intent };
				adding = true;
			}
			else if (r.Intent != null)
				sameIntent = r.Intent.ComponentType == type && r.Intent.Action == intent.Action && Equals(r.Intent.Data, intent.Data);

			if (singleMode && resumed != null && resumed != r && curState == LifeState.Resumed)
				resumed.Activity?.MoveTo(LifeState.Started);

			if (adding)
			{
				records[id] = r;
				order.Add(r);
			}
			else if (r.Activity != null && r.Component == type)
			{
				var mode = type.GetCustomAttributes(typeof(ActivityAttribute), true).OfType<ActivityAttribute>().FirstOrDefault()?.LaunchMode ?? Android.Content.PM.LaunchMode.Multiple;
				if (mode != Android.Content.PM.LaunchMode.Multiple || intent.Flags.HasFlag(ActivityFlags.SingleTop))
				{
					r.Activity.PerformNewIntent(intent);
					r.Intent = intent;
					r.Activity.MoveTo(curState);
					if (singleMode) resumed = r;
					return r.Activity.Window;
				}
				if (sameIntent && !intent.Flags.HasFlag(ActivityFlags.ClearTop))
				{
					r.Intent = intent;
					r.Activity.MoveTo(curState);
					if (singleMode) resumed = r;
					return r.Activity.Window;
				}
				Destroy(r);
			}
			else if (r.Activity != null)
				Destroy(r);

			r.Intent = intent;
			r.Component = type;
			var activity = (Activity)Activator.CreateInstance(type, true);
			activity.Parent = parent;
			activity.EmbeddedId = id;
			activity.Intent = intent;
			r.Activity = activity;
			if (singleMode) resumed = r;
			activity.MoveTo(curState);
			return activity.Window;
		}

		void Destroy(Record r)
		{
			var a = r.Activity;
			if (a == null) return;
			a.IsFinishing = true;
			a.PerformDestroy();
			r.Activity = null;
		}

		public Window DestroyActivity(string id, bool finish)
		{
			if (!records.TryGetValue(id, out var r)) return null;
			var win = r.Activity?.Window;
			Destroy(r);
			if (resumed == r) resumed = null;
			if (finish)
			{
				records.Remove(id);
				order.Remove(r);
			}
			return win;
		}

		public void RemoveAllActivities() => DispatchDestroy(true);

		public void DispatchCreate(Bundle state)
		{
			curState = LifeState.Created;
		}

		public void DispatchResume()
		{
			curState = LifeState.Resumed;
			if (singleMode) resumed?.Activity?.MoveTo(LifeState.Resumed);
			else foreach (var r in order.ToList()) r.Activity?.MoveTo(LifeState.Resumed);
		}

		public void DispatchPause(bool finishing)
		{
			curState = LifeState.Started;
			if (singleMode) resumed?.Activity?.MoveTo(LifeState.Started);
			else foreach (var r in order.ToList()) r.Activity?.MoveTo(LifeState.Started);
		}

		public void DispatchStop()
		{
			curState = LifeState.Created;
			foreach (var r in order.ToList()) r.Activity?.MoveTo(LifeState.Created);
		}

		public void DispatchDestroy(bool finishing)
		{
			foreach (var r in order.ToList()) Destroy(r);
			records.Clear();
			order.Clear();
			resumed = null;
		}
	}

	public sealed class ActivityOptions : Java.Lang.Object
	{
		ActivityOptions() { }
		public static ActivityOptions MakeCustomAnimation(Context context, int enterResId, int exitResId) => new ActivityOptions();
		public static ActivityOptions MakeBasic() => new ActivityOptions();
		/// <summary>
		/// ActivityOptions carries no options in this stub: ToBundle gives an empty Bundle, so the
		/// animations are dropped.
		/// </summary>
		public Bundle ToBundle() => new Bundle();
	}

	// ------------------------------------------------------------------ dialogs and fragments

	public interface IDialogInterfaceOnDismissListener : IJavaObject { void OnDismiss(IDialogInterface dialog); }
	public interface IDialogInterfaceOnCancelListener : IJavaObject { void OnCancel(IDialogInterface dialog); }

	/// <summary>A dialog window; shown dialogs are listed by the host (AndroidHost.Dialogs), the last one on top.</summary>
	public class Dialog : Java.Lang.Object, IDialogInterface
	{
		public Dialog(Context context) : this(context, 0) { }
		public Dialog(Context context, int themeResId)
		{
			Context = context;
			Window = new Window(context);
		}

		public Context Context { get; }
		public Window Window { get; }
		public bool IsShowing { get; private set; }
		public bool Cancelable { get; private set; } = true;
		public bool CanceledOnTouchOutside { get; private set; } = true;
		internal DialogFragment Owner { get; set; }
		/// <summary>The DialogFragment that shows this dialog, if any.</summary>
		public DialogFragment Fragment => Owner;
		public string Title { get; private set; }

		public event EventHandler DismissEvent;
		public event EventHandler CancelEvent;
		public event EventHandler ShowEvent;
		IDialogInterfaceOnDismissListener dismissListener;
		IDialogInterfaceOnCancelListener cancelListener;
		public void SetOnDismissListener(IDialogInterfaceOnDismissListener listener) => dismissListener = listener;
		public void SetOnCancelListener(IDialogInterfaceOnCancelListener listener) => cancelListener = listener;

		public void SetCancelable(bool flag) => Cancelable = flag;
		public void SetCanceledOnTouchOutside(bool cancel) => CanceledOnTouchOutside = cancel;
		public void SetTitle(string title) => Title = title;
		/// <summary>
		/// Ignores the feature and returns true in this stub, unlike Android, which applies it and
		/// refuses it after content is set.
		/// </summary>
		public bool RequestWindowFeature(int featureId) => true;

		public void SetContentView(int layoutResID)
		{
			Window.Decor.RemoveAllViews();
			LayoutInflater.From(Context).Inflate(layoutResID, Window.Decor, true);
		}

		public void SetContentView(View view)
		{
			Window.Decor.RemoveAllViews();
			if (view != null) Window.Decor.AddView(view);
		}

		public View FindViewById(int id) => Window.DecorView.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => Window.DecorView.FindViewById<T>(id);

		public virtual void Show()
		{
			if (IsShowing) return;
			IsShowing = true;
			AndroidHost.Current?.ShowDialog(this);
			ShowEvent?.Invoke(this, EventArgs.Empty);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			AndroidHost.Current?.RemoveDialog(this);
			dismissListener?.OnDismiss(this);
			DismissEvent?.Invoke(this, EventArgs.Empty);
			Owner?.OnDismiss(this);
		}

		public virtual void Cancel()
		{
			cancelListener?.OnCancel(this);
			CancelEvent?.Invoke(this, EventArgs.Empty);
			Owner?.OnCancel(this);
			Dismiss();
		}

		public void Hide() => Window.DecorView.Visibility = ViewStates.Gone;
	}

	public enum DialogFragmentStyle { Normal = 0, NoTitle = 1, NoFrame = 2, NoInput = 3 }

	public class Fragment : Java.Lang.Object
	{
		public Fragment() { }
		protected Fragment(IntPtr javaReference, JniHandleOwnership transfer) { }

		public Activity Activity { get; internal set; }
		public Context Context => Activity;
		public View View { get; internal set; }
		public Bundle Arguments { get; set; }
		public FragmentManager FragmentManager => Activity?.FragmentManager;
		public string Tag { get; internal set; }
		public int Id { get; internal set; }
		public bool IsAdded { get; internal set; }
		public bool IsRemoving { get; internal set; }
		public bool IsResumed { get; internal set; }
		public bool IsDetached => !IsAdded;
		public bool IsVisible => IsAdded && View != null && View.IsShown;
		public bool RetainInstance { get; set; }
		public bool UserVisibleHint { get; set; } = true;
		public Android.Content.Res.Resources Resources => Activity?.Resources;
		public LayoutInflater LayoutInflater => LayoutInflater.From(Activity);
		public string GetString(int resId) => Activity.GetString(resId);
		internal int ContainerId { get; set; }
		bool started;

		public virtual void OnAttach(Context context) { if (context is Activity a) OnAttach(a); }
		public virtual void OnAttach(Activity activity) { }
		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnStart() { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnStop() { }
		public virtual void OnDestroyView() { }
		public virtual void OnDestroy() { }
		public virtual void OnDetach() { }
		public virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data) { }
		public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults) { }
		public virtual void OnSaveInstanceState(Bundle outState) { }

		public void StartActivity(Intent intent) => Activity.StartActivity(intent);
		public void StartActivityForResult(Intent intent, int requestCode) => Activity.StartActivityForResult(intent, requestCode);

		/// <summary>Attach, create, create the view (into the container or the dialog), activity-created.</summary>
		internal virtual void Attach(Activity activity, ViewGroup container)
		{
			Activity = activity;
			IsAdded = true;
			OnAttach((Context)activity);
			OnCreate(null);
			View = OnCreateView(LayoutInflater.From(activity), container, null);
			if (View != null)
			{
				if (container != null && View.Parent == null) container.AddView(View);
				OnViewCreated(View, null);
			}
			OnActivityCreated(null);
		}

		internal void Start()
		{
			if (started || !IsAdded) return;
			started = true;
			OnStart();
			IsResumed = true;
			OnResume();
		}

		internal virtual void Remove()
		{
			if (!IsAdded) return;
			IsRemoving = true;
			if (started)
			{
				IsResumed = false;
				OnPause();
				OnStop();
				started = false;
			}
			if (View != null)
			{
				OnDestroyView();
				(View.Parent as ViewGroup)?.RemoveView(View);
			}
			OnDestroy();
			OnDetach();
			IsAdded = false;
			Activity?.FragmentManager.Forget(this);
		}
	}

	/// <summary>A fragment shown as a dialog: Show → OnCreate, OnCreateView, OnActivityCreated, OnStart (which shows the dialog).</summary>
	public class DialogFragment : Fragment, IDialogInterfaceOnCancelListener, IDialogInterfaceOnDismissListener
	{
		bool dismissed;

		public DialogFragment() { }
		protected DialogFragment(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Dialog Dialog { get; private set; }
		public bool Cancelable { get; set; } = true;
		public bool ShowsDialog { get; set; } = true;
		public int Theme { get; private set; }
		public DialogFragmentStyle Style { get; private set; }
		public void SetStyle(DialogFragmentStyle style, int theme) { Style = style; Theme = theme; }

		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) => new Dialog(Activity, Theme);

		public int Show(FragmentTransaction transaction, string tag)
		{
			dismissed = false;
			transaction.Add(this, tag);
			return transaction.Commit();
		}

		public void Show(FragmentManager manager, string tag)
		{
			dismissed = false;
			manager.BeginTransaction().Add(this, tag).Commit();
		}

		internal override void Attach(Activity activity, ViewGroup container)
		{
			Activity = activity;
			IsAdded = true;
			OnAttach((Context)activity);
			OnCreate(null);
			Dialog = OnCreateDialog(null);
			Dialog.Owner = this;
			View = OnCreateView(LayoutInflater.From(activity), null, null);
			if (View != null)
			{
				Dialog.SetContentView(View);
				OnViewCreated(View, null);
			}
			Dialog.SetCancelable(Cancelable);
			OnActivityCreated(null);
		}

		public override void OnStart()
		{
			if (Dialog != null)
			{
				Dialog.SetCancelable(Cancelable);
				Dialog.Show();
			}
		}

		public override void OnStop() { Dialog?.Hide(); }

		public virtual void Dismiss() => DismissInternal();
		public virtual void DismissAllowingStateLoss() => DismissInternal();

		void DismissInternal()
		{
			if (dismissed) return;
			dismissed = true;
			Dialog?.Dismiss();
			Remove();
		}

		public virtual void OnCancel(IDialogInterface dialog) { }

		public virtual void OnDismiss(IDialogInterface dialog)
		{
			if (!dismissed) DismissInternal();
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly Activity activity;
		readonly List<Fragment> added = new List<Fragment>();

		internal FragmentManager(Activity activity) { this.activity = activity; }

		internal IReadOnlyList<Fragment> Added => added.ToList();
		public IList<Fragment> Fragments => added.ToList();

		public FragmentTransaction BeginTransaction() => new FragmentTransaction(this);
		public Fragment FindFragmentById(int id) => added.LastOrDefault(f => f.Id == id);
		public Fragment FindFragmentByTag(string tag) => added.LastOrDefault(f => f.Tag == tag);
		/// <summary>
		/// Runs nothing in this stub; committed operations still wait for their posted UI message.
		/// Android runs pending transactions at once.
		/// </summary>
		public bool ExecutePendingTransactions() => true;
		/// <summary>
		/// This stub keeps no back stack: PopBackStack does nothing, the count is always 0, and
		/// AddToBackStack is ignored. Android records and pops entries.
		/// </summary>
		public void PopBackStack() { }
		public int BackStackEntryCount => 0;

		internal void Forget(Fragment f) => added.Remove(f);

		internal void Add(Fragment f, int containerId, string tag)
		{
			if (added.Contains(f)) return;
			f.Tag = tag;
			f.Id = containerId;
			f.ContainerId = containerId;
			added.Add(f);
			var container = containerId != 0 ? activity.FindViewById(containerId) as ViewGroup : null;
			f.Attach(activity, container);
			if (activity.State >= LifeState.Started) f.Start();
		}

		/// <summary>A &lt;fragment&gt; element of a layout: created now, its view put in its place.</summary>
		internal View AddFromLayout(Fragment f, int id, string tag, ViewGroup parent)
		{
			f.Tag = tag;
			f.Id = id;
			added.Add(f);
			f.Attach(activity, null);
			if (activity.State >= LifeState.Started) f.Start();
			return f.View;
		}
	}

	/// <summary>Operations run when committed, as the next UI message (as Android commits).</summary>
	public class FragmentTransaction : Java.Lang.Object
	{
		readonly FragmentManager manager;
		readonly List<Action> ops = new List<Action>();
		bool committed;

		internal FragmentTransaction(FragmentManager manager) { this.manager = manager; }

		public FragmentTransaction Add(Fragment fragment, string tag) { ops.Add(() => manager.Add(fragment, 0, tag)); return this; }
		public FragmentTransaction Add(int containerViewId, Fragment fragment) => Add(containerViewId, fragment, null);
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { ops.Add(() => manager.Add(fragment, containerViewId, tag)); return this; }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Replace(containerViewId, fragment, null);
		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
		{
			ops.Add(() =>
			{
				foreach (var f in manager.Added.Where(x => x.ContainerId == containerViewId && x != fragment).ToList()) f.Remove();
				manager.Add(fragment, containerViewId, tag);
			});
			return this;
		}
		public FragmentTransaction Remove(Fragment fragment) { ops.Add(() => fragment.Remove()); return this; }
		public FragmentTransaction Show(Fragment fragment) { ops.Add(() => { if (fragment.View != null) fragment.View.Visibility = ViewStates.Visible; }); return this; }
		public FragmentTransaction Hide(Fragment fragment) { ops.Add(() => { if (fragment.View != null) fragment.View.Visibility = ViewStates.Gone; }); return this; }
		public FragmentTransaction AddToBackStack(string name) => this;
		public FragmentTransaction SetTransition(FragmentTransit transit) => this;
		public FragmentTransaction SetCustomAnimations(int enter, int exit) => this;

		public int Commit()
		{
			if (committed) throw new Java.Lang.IllegalStateException("commit already called");
			committed = true;
			AndroidHost.Current.Ui.Post(() => { foreach (var op in ops) op(); });
			// Always 0 in this stub, whereas Android returns a negative number unless the
			// transaction was added to the back stack.
			return 0;
		}

		public int CommitAllowingStateLoss() => Commit();
		public void CommitNow() { committed = true; foreach (var op in ops) op(); }
	}

	public enum FragmentTransit { None = 0, FragmentOpen = 4097, FragmentClose = 8194, FragmentFade = 4099 }

	// ------------------------------------------------------------------ notifications, services

	/// <summary>A posted notification (kept by the host: AndroidHost.Notifications).</summary>
	public class Notification : Java.Lang.Object
	{
		public string Title { get; internal set; }
		public string Text { get; internal set; }
		public PendingIntent ContentIntent { get; internal set; }
		public string ChannelId { get; internal set; }
		public int Icon { get; internal set; }
		public bool AutoCancel { get; internal set; }

		public class Builder : Java.Lang.Object
		{
			readonly Notification n = new Notification();
			public Builder(Context context) { }
			public Builder(Context context, string channelId) { n.ChannelId = channelId; }
			public Builder SetSmallIcon(int icon) { n.Icon = icon; return this; }
			/// <summary>
			/// The large icon, sound, vibration, priority, time, color, defaults and style are
			/// accepted and dropped by this stub's builder.
			/// </summary>
			public Builder SetLargeIcon(Android.Graphics.Bitmap icon) => this;
			public Builder SetContentTitle(string title) { n.Title = title; return this; }
			public Builder SetContentText(string text) { n.Text = text; return this; }
			public Builder SetAutoCancel(bool autoCancel) { n.AutoCancel = autoCancel; return this; }
			public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
			public Builder SetSound(Android.Net.Uri sound) => this;
			public Builder SetVibrate(long[] pattern) => this;
			public Builder SetPriority(int pri) => this;
			public Builder SetChannelId(string channelId) { n.ChannelId = channelId; return this; }
			public Builder SetWhen(long when) => this;
			public Builder SetShowWhen(bool show) => this;
			public Builder SetColor(int argb) => this;
			public Builder SetDefaults(NotificationDefaults defaults) => this;
			public Builder SetStyle(Style style) => this;
			public Notification Build() => n;
		}

		public abstract class Style : Java.Lang.Object { }

		public class BigTextStyle : Style
		{
			public BigTextStyle BigText(string text) => this;
		}
	}

	[Flags]
	public enum NotificationDefaults { Sound = 1, Vibrate = 2, Lights = 4, All = -1 }

	public enum NotificationImportance { None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }

	public class NotificationChannel : Java.Lang.Object
	{
		public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
		public string Id { get; }
		public string Name { get; }
		public NotificationImportance Importance { get; }
		public string Description { get; set; }
		public void EnableLights(bool lights) { }
		public void EnableVibration(bool vibration) { }
		public void SetSound(Android.Net.Uri sound, Java.Lang.Object audioAttributes) { }
	}

	public class NotificationManager : Java.Lang.Object
	{
		internal NotificationManager() { }
		public static NotificationManager FromContext(Context context) => AndroidHost.Current.NotificationManager;
		/// <summary>
		/// Records nothing in this stub, while Android registers the channel for later
		/// notifications.
		/// </summary>
		public void CreateNotificationChannel(NotificationChannel channel) { }
		public void Notify(int id, Notification notification) => Notify(null, id, notification);
		public void Notify(string tag, int id, Notification notification) => AndroidHost.Current.AddNotification(tag, id, notification);
		public void Cancel(int id) => AndroidHost.Current.CancelNotification(null, id);
		public void Cancel(string tag, int id) => AndroidHost.Current.CancelNotification(tag, id);
		public void CancelAll() => AndroidHost.Current.CancelNotification(null, null);
	}

	[Flags]
	public enum PendingIntentFlags { OneShot = 1073741824, NoCreate = 536870912, CancelCurrent = 268435456, UpdateCurrent = 134217728, Immutable = 67108864, Mutable = 33554432 }

	public sealed class PendingIntent : Java.Lang.Object
	{
		PendingIntent(Intent intent) { Intent = intent; }
		/// <summary>The intent started when the pending intent is sent (a notification tapped).</summary>
		public Intent Intent { get; }
		/// <summary>
		/// This stub ignores the request code and flags, so every call makes a new object; Android
		/// uses them to match and update existing pending intents.
		/// </summary>
		public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
		public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
		public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new PendingIntent(intent);
		/// <summary>
		/// This stub always starts an activity, even for one made by GetBroadcast or GetService;
		/// Android sends a broadcast or starts a service for those.
		/// </summary>
		public void Send() => AndroidHost.Current.StartActivity(AndroidHost.Current.Application, new Intent(Intent), -1, null);
	}

	public enum StartCommandResult { NotSticky = 2, Sticky = 1, RedeliverIntent = 3 }
	[Flags]
	public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

	public class Service : ContextWrapper
	{
		protected Service() { }
		protected Service(IntPtr javaReference, JniHandleOwnership transfer) { }
		public virtual void OnCreate() { }
		public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
		public virtual void OnDestroy() { }
		public virtual IBinder OnBind(Intent intent) => null;
		/// <summary>
		/// Does nothing in this stub; Android stops the service.
		/// </summary>
		public void StopSelf() { }
		public Application Application => AndroidHost.Current?.Application;
	}
}

namespace Android.OS
{
	public interface IBinder : IJavaObject { }
}

namespace Android.Media
{
	public enum Stream { Music = 3, Notification = 5, Ring = 2, Alarm = 4 }
	public enum RingtoneType { Ringtone = 1, Notification = 2, Alarm = 4, All = 7 }

	public static class RingtoneManager
	{
		/// <summary>
		/// This stub gives the same notification-sound URI for every type; Android returns a
		/// different settings URI for ringtone and alarm.
		/// </summary>
		public static Android.Net.Uri GetDefaultUri(RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/notification_sound");
	}
}
