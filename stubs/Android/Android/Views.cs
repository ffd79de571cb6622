// Stand-in for Android.Views of Mono.Android: the view tree with ids, tags, visibility, focus and events; windows; layout inflation entry.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Views.Animations;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

	[Flags]
	public enum GravityFlags
	{
		NoGravity = 0, Left = 3, Top = 48, Right = 5, Bottom = 80, CenterVertical = 16, CenterHorizontal = 1,
		Center = 17, FillVertical = 112, FillHorizontal = 7, Fill = 119, Start = 8388611, End = 8388613, ClipVertical = 128, ClipHorizontal = 8
	}

	[Flags]
	public enum SystemUiFlags
	{
		Visible = 0, LowProfile = 1, HideNavigation = 2, Fullscreen = 4, LayoutStable = 256, LayoutHideNavigation = 512,
		LayoutFullscreen = 1024, Immersive = 2048, ImmersiveSticky = 4096, LightStatusBar = 8192
	}

	public enum StatusBarVisibility { Visible = 0, Hidden = 1 }

	public enum WindowFeatures { NoTitle = 1, ActionBar = 8, ActionBarOverlay = 9, ContentTransitions = 12 }

	[Flags]
	public enum WindowManagerFlags
	{
		KeepScreenOn = 128, Fullscreen = 1024, TranslucentStatus = 67108864, TranslucentNavigation = 134217728,
		DrawsSystemBarBackgrounds = unchecked((int)0x80000000), Secure = 8192, DimBehind = 2, LayoutNoLimits = 512
	}

	public enum DescendantFocusability { BeforeDescendants = 131072, AfterDescendants = 262144, BlockDescendants = 393216 }

	public enum Keycode { Unknown = 0, Back = 4, Enter = 66, Menu = 82, Del = 67, Search = 84 }

	public enum KeyEventActions { Down = 0, Up = 1, Multiple = 2 }

	public class KeyEvent : Java.Lang.Object
	{
		public KeyEvent(KeyEventActions action, Keycode code) { Action = action; KeyCode = code; }
		public KeyEventActions Action { get; }
		public Keycode KeyCode { get; }
		public int RepeatCount => 0;
	}

	public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3, Outside = 4, Mask = 255 }

	public class MotionEvent : Java.Lang.Object
	{
		public MotionEvent(MotionEventActions action, float x = 0, float y = 0) { Action = action; ActionMasked = action; RawX = X = x; RawY = Y = y; }
		public MotionEventActions Action { get; }
		public MotionEventActions ActionMasked { get; }
		public float X { get; }
		public float Y { get; }
		public float RawX { get; }
		public float RawY { get; }
		public float GetX() => X;
		public float GetY() => Y;
		public int PointerCount => 1;
	}

	public interface IViewParent : Android.Runtime.IJavaObject
	{
		IViewParent Parent { get; }
		void RequestLayout();
		void RequestDisallowInterceptTouchEvent(bool disallowIntercept);
	}

	public interface IMenu : Android.Runtime.IJavaObject { }
	public interface IMenuItem : Android.Runtime.IJavaObject { int ItemId { get; } }

	/// <summary>A view of the tree: id, tag, visibility, focus, click/long-click/touch/focus events.</summary>
	public class View : Java.Lang.Object
	{
		static int nextGeneratedId = 0x00FF0000;
		readonly Dictionary<int, Java.Lang.Object> keyedTags = new Dictionary<int, Java.Lang.Object>();
		ViewStates visibility = ViewStates.Visible;
		ViewGroup.LayoutParams layoutParams;
		IOnTouchListener touchListener;
		IOnClickListener clickListener;
		EventHandler click;
		EventHandler<LongClickEventArgs> longClick;

		public View(Context context) { Context = context; }
		public View(Context context, Android.Util.IAttributeSet attrs) : this(context) { }
		public View(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : this(context) { }
		public View(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr, int defStyleRes) : this(context) { }
		protected View(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { Context = Android.App.Application.Context; }

		public Context Context { get; }
		public int Id { get; set; } = -1;
		public Java.Lang.Object Tag { get; set; }
		public Java.Lang.Object GetTag(int key) => keyedTags.TryGetValue(key, out var v) ? v : null;
		public void SetTag(int key, Java.Lang.Object tag) => keyedTags[key] = tag;

		public virtual ViewStates Visibility { get => visibility; set => visibility = value; }
		public virtual bool Enabled { get; set; } = true;
		public bool Clickable { get; set; }
		public bool LongClickable { get; set; }
		public bool Focusable { get; set; }
		public bool FocusableInTouchMode { get; set; }
		public virtual bool Selected { get; set; }
		public bool Activated { get; set; }
		public bool Pressed { get; set; }
		public bool SoundEffectsEnabled { get; set; } = true;
		public bool HapticFeedbackEnabled { get; set; } = true;
		public bool ClipToOutline { get; set; }
		public bool HorizontalScrollBarEnabled { get; set; }
		public bool VerticalScrollBarEnabled { get; set; }
		public string ContentDescription { get; set; }
		public IViewParent Parent { get; internal set; }
		public View RootView { get { View v = this; while (v.Parent is View p) v = p; return v; } }
		/// <summary>True when this view and all its parents are visible and it sits in a shown window.</summary>
		public bool IsShown { get { for (View v = this; v != null; v = v.Parent as View) if (v.Visibility != ViewStates.Visible) return false; return true; } }
		public bool IsAttachedToWindow => RootView is Window.DecorViewLayout;
		public Java.Lang.Object WindowToken => this;

		public ViewGroup.LayoutParams LayoutParameters { get => layoutParams; set { layoutParams = value; } }

		// ---- visual members: stored ----
		public float Alpha { get; set; } = 1f;
		public float Elevation { get; set; }
		public float TranslationX { get; set; }
		public float TranslationY { get; set; }
		public float TranslationZ { get; set; }
		public float ScaleX { get; set; } = 1f;
		public float ScaleY { get; set; } = 1f;
		public float Rotation { get; set; }
		public float PivotX { get; set; }
		public float PivotY { get; set; }
		public float X { get; set; }
		public float GetY() => Y;
		public float Y { get; set; }
		public void SetX(float x) => X = x;
		public void SetY(float y) => Y = y;
		public Drawable Background { get; set; }
		public int BackgroundResourceId { get; private set; }
		public Color? BackgroundColor { get; private set; }
		public virtual void SetBackgroundColor(Color color) { BackgroundColor = color; Background = new ColorDrawable(color); }
		public virtual void SetBackgroundResource(int resid) { BackgroundResourceId = resid; Background = new Drawable { ResourceId = resid }; }
		public void SetBackgroundDrawable(Drawable d) => Background = d;
		public Android.Content.Res.ColorStateList BackgroundTintList { get; set; }
		public StatusBarVisibility SystemUiVisibility { get; set; }
		public int PaddingLeft { get; private set; }
		public int PaddingTop { get; private set; }
		public int PaddingRight { get; private set; }
		public int PaddingBottom { get; private set; }
		public void SetPadding(int left, int top, int right, int bottom) { PaddingLeft = left; PaddingTop = top; PaddingRight = right; PaddingBottom = bottom; }
		public void SetPaddingRelative(int start, int top, int end, int bottom) => SetPadding(start, top, end, bottom);
		public int MinimumWidth { get; private set; }
		public int MinimumHeight { get; private set; }
		public void SetMinimumWidth(int minWidth) => MinimumWidth = minWidth;
		public void SetMinimumHeight(int minHeight) => MinimumHeight = minHeight;

		/// <summary>Sizes of a 1080x1920 screen: match_parent = the screen width, otherwise the set size or a row height.</summary>
		public int Width => layoutParams?.Width > 0 ? layoutParams.Width : layoutParams?.Width == ViewGroup.LayoutParams.MatchParent ? 1080 : 150;
		public int Height => layoutParams?.Height > 0 ? layoutParams.Height : layoutParams?.Height == ViewGroup.LayoutParams.MatchParent ? 1920 : 150;
		public int MeasuredWidth => Width;
		public int MeasuredHeight => Height;
		public int Top { get; set; }
		public int Left { get; set; }
		public int Bottom => Top + Height;
		public int Right => Left + Width;
		public int ScrollX { get; private set; }
		public int ScrollY { get; private set; }
		/// <summary>
		/// Unlike Android, scrolling here only stores the offsets. It never calls OnScrollChanged,
		/// so ScrollChange is not raised.
		/// </summary>
		public virtual void ScrollTo(int x, int y) { ScrollX = x; ScrollY = y; }
		public void ScrollBy(int x, int y) => ScrollTo(ScrollX + x, ScrollY + y);
		/// <summary>
		/// Measure and Layout do nothing here and never call OnMeasure or OnLayout, unlike Android.
		/// The measured sizes are simply Width and Height.
		/// </summary>
		public void Measure(int widthMeasureSpec, int heightMeasureSpec) { }
		public void Layout(int l, int t, int r, int b) { }
		public virtual void RequestLayout() { }
		public void Invalidate() { }
		public void PostInvalidate() { }
		public void ForceLayout() { }
		public void BringToFront() { if (Parent is ViewGroup g) g.MoveToFront(this); }
		public void SetLayerType(LayerType layerType, Paint paint) { }
		public void PerformHapticFeedback(FeedbackConstants feedback) { }
		/// <summary>
		/// Gives the view's own Left and Top, without adding parent offsets or scroll as Android
		/// does.
		/// </summary>
		public void GetLocationOnScreen(int[] location) { location[0] = Left; location[1] = Top; }
		public void GetLocationInWindow(int[] location) { location[0] = Left; location[1] = Top; }
		public Android.Content.Res.Resources Resources => Context?.Resources ?? Android.Content.Res.Resources.Shared;
		public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
		public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

		// ---- animations: start/end reported at once ----
		public Android.Views.Animations.Animation Animation { get; private set; }
		public void StartAnimation(Android.Views.Animations.Animation animation)
		{
			Animation = animation;
			animation?.Run(this);
		}
		public void ClearAnimation() => Animation = null;

		// ---- ids and search ----
		public static int GenerateViewId() => System.Threading.Interlocked.Increment(ref nextGeneratedId);

		public View FindViewById(int id) => id == -1 ? null : FindViewTraversal(id);
		public T FindViewById<T>(int id) where T : View => Cast<T>(FindViewById(id), id);

		internal static T Cast<T>(View v, int id) where T : View
		{
			if (v == null || v is T) return (T)v;
			throw new InvalidCastException($"View {AndroidHost.Current?.ResourceName(id) ?? id.ToString()} is {v.GetType().Name}, not {typeof(T).Name}");
		}

		internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

		public View FindViewWithTag(Java.Lang.Object tag) => FindViewWithTagTraversal(tag);
		internal virtual View FindViewWithTagTraversal(Java.Lang.Object tag) => Tag != null && Equals(Tag, tag) ? this : null;

		// ---- focus ----
		public bool IsFocused => AndroidHost.Current?.Focused == this;
		public virtual bool HasFocus => IsFocused;
		public View FindFocus() { var f = AndroidHost.Current?.Focused; for (var v = f; v != null; v = v.Parent as View) if (v == this) return f; return null; }
		public bool RequestFocus() => AndroidHost.Current?.SetFocus(this) ?? false;
		public bool RequestFocus(FocusSearchDirection direction) => RequestFocus();
		public bool RequestFocusFromTouch() => RequestFocus();
		public void ClearFocus() { if (IsFocused) AndroidHost.Current.SetFocus(null); }

		public event EventHandler<FocusChangeEventArgs> FocusChange;
		public IOnFocusChangeListener OnFocusChangeListener { get; set; }
		internal void RaiseFocusChange(bool hasFocus)
		{
			OnFocusChanged(hasFocus);
			OnFocusChangeListener?.OnFocusChange(this, hasFocus);
			FocusChange?.Invoke(this, new FocusChangeEventArgs(hasFocus));
		}
		protected virtual void OnFocusChanged(bool gainFocus) { }

		// ---- click, long click, touch ----
		public event EventHandler Click
		{
			add { click += value; Clickable = true; }
			remove { click -= value; }
		}
		public event EventHandler<LongClickEventArgs> LongClick
		{
			add { longClick += value; LongClickable = true; }
			remove { longClick -= value; }
		}
		public event EventHandler<TouchEventArgs> Touch;
		public event EventHandler<KeyEventArgs> KeyPress;
		public event EventHandler<ScrollChangeEventArgs> ScrollChange;
		public event EventHandler<LayoutChangeEventArgs> LayoutChange;

		public void SetOnClickListener(IOnClickListener l) { clickListener = l; Clickable = l != null || Clickable; }
		public void SetOnTouchListener(IOnTouchListener l) => touchListener = l;

		/// <summary>Android's own click handling of a view (tab indicator, compound button) when no listener is set.</summary>
		internal Action DefaultClick { get; set; }
		internal bool HasClickHandler => click != null || clickListener != null || DefaultClick != null;

		public virtual bool PerformClick()
		{
			if (click != null) { click(this, EventArgs.Empty); return true; }
			if (clickListener != null) { clickListener.OnClick(this); return true; }
			if (DefaultClick != null) { DefaultClick(); return true; }
			return false;
		}

		public bool CallOnClick() => PerformClick();

		public virtual bool PerformLongClick()
		{
			if (longClick == null) return false;
			var e = new LongClickEventArgs(true);
			longClick(this, e);
			return e.Handled;
		}

		/// <summary>Touch listener/handlers; true when they consumed the event.</summary>
		internal bool DispatchTouch(MotionEvent e)
		{
			// The listener is called even when Enabled is false, whereas Android skips the touch
			// listener of a disabled view.
			bool handled = touchListener?.OnTouch(this, e) ?? false;
			if (!handled && Touch != null)
			{
				var args = new TouchEventArgs(true, e);
				Touch(this, args);
				handled = args.Handled;
			}
			return handled || OnTouchEvent(e);
		}

		public virtual bool OnTouchEvent(MotionEvent e) => false;
		public virtual bool DispatchTouchEvent(MotionEvent e) => DispatchTouch(e);
		public virtual bool OnKeyDown(Keycode keyCode, KeyEvent e) => false;
		public virtual bool OnKeyUp(Keycode keyCode, KeyEvent e) => false;

		protected virtual void OnScrollChanged(int l, int t, int oldl, int oldt) => ScrollChange?.Invoke(this, new ScrollChangeEventArgs(l, t, oldl, oldt));
		protected virtual void OnSizeChanged(int w, int h, int oldw, int oldh) { }
		protected virtual void OnLayout(bool changed, int left, int top, int right, int bottom) { }
		protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) { }
		protected virtual void OnDraw(Canvas canvas) { }
		protected virtual void OnAttachedToWindow() { }
		protected virtual void OnDetachedFromWindow() { }
		protected virtual void OnFinishInflate() { }
		internal void FinishInflate() => OnFinishInflate();
		/// <summary>
		/// Empty here, so a custom OnMeasure cannot change MeasuredWidth or MeasuredHeight.
		/// </summary>
		protected void SetMeasuredDimension(int measuredWidth, int measuredHeight) { }

		// ---- UI thread ----
		public bool Post(Action action) { AndroidHost.Current.Ui.Post(action); return true; }
		public bool Post(Java.Lang.IRunnable action) => Post(action.Run);
		public bool PostDelayed(Action action, long delayMillis) { AndroidHost.Current.Ui.PostDelayed(action, delayMillis); return true; }
		public bool PostDelayed(Java.Lang.IRunnable action, long delayMillis) => PostDelayed(action.Run, delayMillis);
		/// <summary>
		/// Reports true as Android does, but removes nothing: an action already given to Post or
		/// PostDelayed still runs.
		/// </summary>
		public bool RemoveCallbacks(Java.Lang.IRunnable action) => true;
		public Android.OS.Handler Handler => new Android.OS.Handler();

		public override string ToString()
		{
			var name = AndroidHost.Current?.ResourceName(Id, "Id");
			return GetType().Name + (name != null ? "#" + name : "");
		}

		// ---- nested types used by the app ----
		public interface IOnClickListener : Android.Runtime.IJavaObject { void OnClick(View v); }
		public interface IOnTouchListener : Android.Runtime.IJavaObject { bool OnTouch(View v, MotionEvent e); }
		public interface IOnFocusChangeListener : Android.Runtime.IJavaObject { void OnFocusChange(View v, bool hasFocus); }
		public interface IOnLongClickListener : Android.Runtime.IJavaObject { bool OnLongClick(View v); }

		public class FocusChangeEventArgs : EventArgs
		{
			public FocusChangeEventArgs(bool hasFocus) { HasFocus = hasFocus; }
			public bool HasFocus { get; }
		}

		public class LongClickEventArgs : EventArgs
		{
			public LongClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public class TouchEventArgs : EventArgs
		{
			public TouchEventArgs(bool handled, MotionEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public MotionEvent Event { get; }
		}

		public class KeyEventArgs : EventArgs
		{
			public KeyEventArgs(bool handled, Keycode keyCode, KeyEvent e) { Handled = handled; KeyCode = keyCode; Event = e; }
			public bool Handled { get; set; }
			public Keycode KeyCode { get; }
			public KeyEvent Event { get; }
		}

		public class ScrollChangeEventArgs : EventArgs
		{
			public ScrollChangeEventArgs(int scrollX, int scrollY, int oldScrollX, int oldScrollY)
			{ ScrollX = scrollX; ScrollY = scrollY; OldScrollX = oldScrollX; OldScrollY = oldScrollY; }
			public int ScrollX { get; }
			public int ScrollY { get; }
			public int OldScrollX { get; }
			public int OldScrollY { get; }
		}

		public class LayoutChangeEventArgs : EventArgs { }

		public static class MeasureSpec
		{
			/// <summary>
			/// The mode is dropped, so a spec is just the size and GetSize returns it unchanged.
			/// Android packs the mode into the top two bits.
			/// </summary>
			public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => size;
			public static int GetSize(int measureSpec) => measureSpec;
		}
	}

	public enum MeasureSpecMode { Unspecified = 0, Exactly = 1073741824, AtMost = unchecked((int)0x80000000) }
	public enum FocusSearchDirection { Down = 130, Up = 33, Left = 17, Right = 66, Forward = 2, Backward = 1 }
	public enum LayerType { None = 0, Software = 1, Hardware = 2 }
	public enum FeedbackConstants { LongPress = 0, VirtualKey = 1, KeyboardTap = 3 }


	public class ViewTreeObserver : Java.Lang.Object
	{
		/// <summary>
		/// Never raised by this class, whereas Android raises it after each layout pass.
		/// </summary>
		public event EventHandler GlobalLayout;
		public bool IsAlive => true;
	}

	public class ViewPropertyAnimator : Java.Lang.Object
	{
		readonly View view;
		internal ViewPropertyAnimator(View view) { this.view = view; }
		/// <summary>
		/// Each setter applies its value at once and SetDuration, SetStartDelay and Start are
		/// ignored. WithEndAction posts its action to the UI queue straight away instead of after
		/// an animation.
		/// </summary>
		public ViewPropertyAnimator Alpha(float value) { view.Alpha = value; return this; }
		public ViewPropertyAnimator TranslationY(float value) { view.TranslationY = value; return this; }
		public ViewPropertyAnimator TranslationX(float value) { view.TranslationX = value; return this; }
		public ViewPropertyAnimator SetDuration(long duration) => this;
		public ViewPropertyAnimator SetStartDelay(long delay) => this;
		public ViewPropertyAnimator WithEndAction(Action action) { view.Post(action); return this; }
		public void Start() { }
	}

	/// <summary>A view that holds children; FindViewById searches them depth-first.</summary>
	public class ViewGroup : View, IViewParent
	{
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) { }
		public ViewGroup(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public ViewGroup(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ViewGroup(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		IViewParent IViewParent.Parent => Parent;
		public void RequestDisallowInterceptTouchEvent(bool disallowIntercept) { }

		public int ChildCount => children.Count;
		internal IReadOnlyList<View> Children => children;
		public View GetChildAt(int index) => index >= 0 && index < children.Count ? children[index] : null;
		public int IndexOfChild(View child) => children.IndexOf(child);
		public DescendantFocusability DescendantFocusability { get; set; } = DescendantFocusability.BeforeDescendants;
		public bool ClipChildren { get; set; } = true;
		public bool ClipToPadding { get; set; } = true;
		public Android.Animation.LayoutTransition LayoutTransition { get; set; }

		public virtual void AddView(View child) => AddView(child, -1);
		public virtual void AddView(View child, int index) => AddView(child, index, child.LayoutParameters);
		public virtual void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);
		public virtual void AddView(View child, int index, LayoutParams @params)
		{
			child.LayoutParameters = @params == null ? GenerateDefaultLayoutParams() : ConvertLayoutParams(@params);
			AddViewInner(child, index);
		}
		public virtual void AddView(View child, int width, int height) => AddView(child, -1, GenerateLayoutParams(width, height));

		void AddViewInner(View child, int index)
		{
			if (child == null) throw new ArgumentNullException(nameof(child));
			(child.Parent as ViewGroup)?.children.Remove(child);
			// A child with a parent group has already been taken out of it just above, where
			// Android would throw. Any index outside 0..ChildCount, -1 included, appends, whereas
			// Android throws for an index beyond the count.
			if (index < 0 || index > children.Count) children.Add(child);
			else children.Insert(index, child);
			child.Parent = this;
			OnViewAdded(child);
		}

		public virtual void RemoveView(View view)
		{
			if (view != null && children.Remove(view)) Detach(view);
		}
		public virtual void RemoveViewAt(int index)
		{
			var v = GetChildAt(index);
			if (v != null) { children.RemoveAt(index); Detach(v); }
		}
		public virtual void RemoveAllViews()
		{
			var old = children.ToList();
			children.Clear();
			foreach (var v in old) Detach(v);
		}
		public void RemoveAllViewsInLayout() => RemoveAllViews();
		public void RemoveViews(int start, int count) { for (int i = 0; i < count; i++) RemoveViewAt(start); }

		void Detach(View v)
		{
			v.Parent = null;
			var focused = AndroidHost.Current?.Focused;
			if (focused != null && v.FindFocus() == focused)
				AndroidHost.Current.SetFocus(null);
			OnViewRemoved(v);
		}

		internal void MoveToFront(View child)
		{
			if (children.Remove(child)) children.Add(child);
		}

		public virtual void OnViewAdded(View child) { }
		public virtual void OnViewRemoved(View child) { }

		protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
		/// <summary>Params of another kind are turned into this group's kind, as addView does (checkLayoutParams/generateLayoutParams).</summary>
		internal virtual LayoutParams ConvertLayoutParams(LayoutParams p) => p;
		/// <summary>Layout params of this group's kind for an inflated child.</summary>
		internal virtual LayoutParams GenerateLayoutParams(int width, int height) => new MarginLayoutParams(width, height);

		public override bool HasFocus => FindFocus() != null;

		internal override View FindViewTraversal(int id)
		{
			if (Id == id) return this;
			foreach (var c in children.ToList())
			{
				var v = c.FindViewTraversal(id);
				if (v != null) return v;
			}
			return null;
		}

		internal override View FindViewWithTagTraversal(Java.Lang.Object tag)
		{
			var self = base.FindViewWithTagTraversal(tag);
			if (self != null) return self;
			foreach (var c in children.ToList())
			{
				var v = c.FindViewWithTagTraversal(tag);
				if (v != null) return v;
			}
			return null;
		}

		public virtual bool OnInterceptTouchEvent(MotionEvent ev) => false;

		public class LayoutParams : Java.Lang.Object
		{
			public const int MatchParent = -1;
			public const int FillParent = -1;
			public const int WrapContent = -2;

			public LayoutParams(int width, int height) { Width = width; Height = height; }
			public LayoutParams(LayoutParams source) { Width = source.Width; Height = source.Height; }
			/// <summary>
			/// Always gives WrapContent for both sizes; Android reads layout_width and
			/// layout_height from the attributes.
			/// </summary>
			public LayoutParams(Context c, Android.Util.IAttributeSet attrs) { Width = WrapContent; Height = WrapContent; }

			public int Width { get; set; }
			public int Height { get; set; }
		}

		public class MarginLayoutParams : LayoutParams
		{
			public MarginLayoutParams(int width, int height) : base(width, height) { }
			public MarginLayoutParams(LayoutParams source) : base(source)
			{
				if (source is MarginLayoutParams m) SetMargins(m.LeftMargin, m.TopMargin, m.RightMargin, m.BottomMargin);
			}

			public int LeftMargin { get; set; }
			public int TopMargin { get; set; }
			public int RightMargin { get; set; }
			public int BottomMargin { get; set; }
			public int MarginStart { get => LeftMargin; set => LeftMargin = value; }
			public int MarginEnd { get => RightMargin; set => RightMargin = value; }
			public void SetMargins(int left, int top, int right, int bottom) { LeftMargin = left; TopMargin = top; RightMargin = right; BottomMargin = bottom; }
		}
	}

	/// <summary>An activity's or dialog's window: its DecorView is the root of the content.</summary>
	public class Window : Java.Lang.Object
	{
		internal Window(Context context)
		{
			Context = context;
			// The decor view itself carries android:id/content, so
			// FindViewById(Resource.Id.Content) returns the root. On Android the content frame is
			// a child inside the decor view.
			DecorView = new DecorViewLayout(context, this) { Id = Android.Resource.Id.Content };
		}

		public Context Context { get; }
		public View DecorView { get; }
		internal DecorViewLayout Decor => (DecorViewLayout)DecorView;
		public View CurrentFocus => DecorView.FindFocus();
		public View FindViewById(int id) => DecorView.FindViewById(id);
		public T FindViewById<T>(int id) where T : View => DecorView.FindViewById<T>(id);

		// visual: stored
		public Color StatusBarColor { get; set; }
		public Color NavigationBarColor { get; set; }
		public void SetStatusBarColor(Color color) => StatusBarColor = color;
		public void SetNavigationBarColor(Color color) => NavigationBarColor = color;
		public WindowManagerFlags Flags { get; private set; }
		public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
		public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
		public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Flags = (Flags & ~mask) | (flags & mask);
		public bool RequestFeature(WindowFeatures featureId) => true;
		public Drawable BackgroundDrawable { get; private set; }
		public void SetBackgroundDrawable(Drawable drawable) => BackgroundDrawable = drawable;
		public void SetBackgroundDrawableResource(int resId) => BackgroundDrawable = new Drawable { ResourceId = resId };
		public void SetLayout(int width, int height) { }
		/// <summary>
		/// Ignored here, so Attributes.Gravity does not change, whereas Android's SetGravity
		/// updates the window attributes.
		/// </summary>
		public void SetGravity(GravityFlags gravity) { }
		public void SetSoftInputMode(SoftInput mode) { }
		public void SetDimAmount(float amount) { }
		public void SetWindowAnimations(int resId) { }
		public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();

		/// <summary>The root view of a window (FrameLayout-like holder of the content).</summary>
		internal sealed class DecorViewLayout : ViewGroup
		{
			public DecorViewLayout(Context context, Window window) : base(context) { Window = window; }
			public Window Window { get; }
			protected override LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
		}
	}

	public class WindowManagerLayoutParams : ViewGroup.LayoutParams
	{
		public WindowManagerLayoutParams() : base(MatchParent, MatchParent) { }
		public GravityFlags Gravity { get; set; }
		public float DimAmount { get; set; }
		public int WindowAnimations { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
	}

	/// <summary>Builds views from the app's layout XML (see Android.StandIn.LayoutXml).</summary>
	public class LayoutInflater : Java.Lang.Object
	{
		protected LayoutInflater(Context context) { Context = context; }

		public Context Context { get; }

		public static LayoutInflater From(Context context) => new LayoutInflater(context);

		public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
			=> LayoutXml.Inflate(Context, resource, root, attachToRoot);

		public LayoutInflater CloneInContext(Context newContext) => new LayoutInflater(newContext);
	}

	public interface IWindowManager : Android.Runtime.IJavaObject
	{
		Display DefaultDisplay { get; }
	}

	public class Display : Java.Lang.Object
	{
		/// <summary>
		/// Leaves outMetrics as passed, so callers see DisplayMetrics' own defaults rather than
		/// values filled in by Android.
		/// </summary>
		public void GetMetrics(Android.Util.DisplayMetrics outMetrics) { }
		public void GetSize(Point outSize) { outSize.X = 1080; outSize.Y = 1920; }
		public int Width => 1080;
		public int Height => 1920;
	}
}

namespace Android.Views.Animations
{
	/// <summary>Animations do not animate: start and end are reported when started.</summary>
	public class Animation : Java.Lang.Object
	{
		public long Duration { get; set; }
		public long StartOffset { get; set; }
		public bool FillAfter { get; set; }
		public bool FillBefore { get; set; }
		public bool FillEnabled { get; set; }
		public int RepeatCount { get; set; }
		public RepeatMode RepeatMode { get; set; }
		public IInterpolator Interpolator { get; set; }
		public int ResourceId { get; internal set; }
		public bool HasStarted { get; private set; }
		public bool HasEnded { get; private set; }

		public event EventHandler<AnimationStartEventArgs> AnimationStart;
		public event EventHandler<AnimationEndEventArgs> AnimationEnd;
		public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;
		IAnimationListener listener;
		public void SetAnimationListener(IAnimationListener listener) => this.listener = listener;
		public void SetInterpolator(Context context, int resID) { }
		public void Cancel() => HasEnded = true;
		public void Reset() { HasStarted = HasEnded = false; }
		public void Start() { }

		internal void Run(View view)
		{
			HasStarted = true;
			listener?.OnAnimationStart(this);
			AnimationStart?.Invoke(this, new AnimationStartEventArgs(this));
			// RepeatCount -1, Android's infinite repeat, reports a start but never an end. Any
			// other count ends once, on the next run of the UI queue, with no repeat events.
			if (RepeatCount == -1) return;
			view.Post(() =>
			{
				HasEnded = true;
				listener?.OnAnimationEnd(this);
				AnimationEnd?.Invoke(this, new AnimationEndEventArgs(this));
			});
		}

		public interface IAnimationListener : Android.Runtime.IJavaObject
		{
			void OnAnimationEnd(Animation animation);
			void OnAnimationRepeat(Animation animation);
			void OnAnimationStart(Animation animation);
		}

		public class AnimationStartEventArgs : EventArgs { public AnimationStartEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
		public class AnimationEndEventArgs : EventArgs { public AnimationEndEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
		public class AnimationRepeatEventArgs : EventArgs { public AnimationRepeatEventArgs(Animation a) { Animation = a; } public Animation Animation { get; } }
	}

	public enum RepeatMode { Restart = 1, Reverse = 2 }
	public enum Dimension { Absolute = 0, RelativeToSelf = 1, RelativeToParent = 2 }

	public interface IInterpolator : Android.Runtime.IJavaObject { }
	public class LinearInterpolator : Java.Lang.Object, IInterpolator { }
	public class AccelerateInterpolator : Java.Lang.Object, IInterpolator { }
	public class DecelerateInterpolator : Java.Lang.Object, IInterpolator { }
	public class AccelerateDecelerateInterpolator : Java.Lang.Object, IInterpolator { }

	public class AlphaAnimation : Animation
	{
		/// <summary>
		/// The arguments are ignored here. This animation and its siblings below change no view
		/// property, unlike Android.
		/// </summary>
		public AlphaAnimation(float fromAlpha, float toAlpha) { }
	}

	public class TranslateAnimation : Animation
	{
		public TranslateAnimation(float fromXDelta, float toXDelta, float fromYDelta, float toYDelta) { }
		public TranslateAnimation(Dimension fromXType, float fromXValue, Dimension toXType, float toXValue, Dimension fromYType, float fromYValue, Dimension toYType, float toYValue) { }
	}

	public class ScaleAnimation : Animation
	{
		public ScaleAnimation(float fromX, float toX, float fromY, float toY) { }
		public ScaleAnimation(float fromX, float toX, float fromY, float toY, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
	}

	public class RotateAnimation : Animation
	{
		public RotateAnimation(float fromDegrees, float toDegrees) { }
		public RotateAnimation(float fromDegrees, float toDegrees, Dimension pivotXType, float pivotXValue, Dimension pivotYType, float pivotYValue) { }
	}

	public class AnimationSet : Animation
	{
		public AnimationSet(bool shareInterpolator) { }
		/// <summary>
		/// Ignored, so the set holds no children and runs only as a plain Animation.
		/// </summary>
		public void AddAnimation(Animation a) { }
	}

	public static class AnimationUtils
	{
		/// <summary>
		/// No XML is read: the result is a plain Animation that keeps only the resource id, with a
		/// duration of 0.
		/// </summary>
		public static Animation LoadAnimation(Context context, int id) => new Animation { ResourceId = id };
		public static long CurrentAnimationTimeMillis() => Environment.TickCount64;
	}
}

namespace Android.Views.InputMethods
{
	[Flags]
	public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

	[Flags]
	public enum ShowFlags { Implicit = 1, Forced = 2 }

	[Flags]
	public enum ShowSoftInputFlags { None = 0, Implicit = 1, Forced = 2 }

	public enum ImeAction { Unspecified = 0, None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

	/// <summary>The soft keyboard: only whether it is shown is kept.</summary>
	public class InputMethodManager : Java.Lang.Object
	{
		public bool IsKeyboardShown { get; private set; }
		public bool HideSoftInputFromWindow(Java.Lang.Object windowToken, HideSoftInputFlags flags) { IsKeyboardShown = false; return true; }
		public bool ShowSoftInput(View view, ShowFlags flags) { IsKeyboardShown = true; return true; }
		public bool ShowSoftInput(View view, ShowSoftInputFlags flags) { IsKeyboardShown = true; return true; }
		public void ToggleSoftInput(ShowFlags showFlags, HideSoftInputFlags hideFlags) => IsKeyboardShown = !IsKeyboardShown;
		public bool IsActive => true;
	}
}

namespace Android.Animation
{
	public class LayoutTransition : Java.Lang.Object { }
}
