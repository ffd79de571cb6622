// Stand-in for Android.Widget and Android.Text of Mono.Android: text, buttons, checked state, images, layouts, lists with adapters and headers, tabs, toasts, pickers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Views;

namespace Android.Text
{
	/// <summary>Text handed to text-change listeners; ToString() is the text.</summary>
	public sealed class CharSequence : Java.Lang.Object, IEnumerable<char>, IEditable
	{
		readonly string text;
		public CharSequence(string text) { this.text = text ?? ""; }
		public int Length() => text.Length;
		public override string ToString() => text;
		public IEnumerator<char> GetEnumerator() => text.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => text.GetEnumerator();
	}

	public interface IEditable : IEnumerable<char>, Android.Runtime.IJavaObject { }

	public class TextChangedEventArgs : EventArgs
	{
		public TextChangedEventArgs(IEnumerable<char> text, int start, int beforeCount, int afterCount)
		{ Text = text; Start = start; BeforeCount = beforeCount; AfterCount = afterCount; }
		public IEnumerable<char> Text { get; }
		public int Start { get; }
		public int BeforeCount { get; }
		public int AfterCount { get; }
	}

	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs(IEditable editable) { Editable = editable; }
		public IEditable Editable { get; }
	}

	public interface ITextWatcher : Android.Runtime.IJavaObject
	{
		void AfterTextChanged(IEditable s);
		void BeforeTextChanged(Java.Lang.Object s, int start, int count, int after);
		void OnTextChanged(Java.Lang.Object s, int start, int before, int count);
	}

	public interface IInputFilter : Android.Runtime.IJavaObject { }

	/// <summary>Keeps at most Max characters (applied when text is set).</summary>
	public class InputFilterLengthFilter : Java.Lang.Object, IInputFilter
	{
		public InputFilterLengthFilter(int max) { Max = max; }
		public int Max { get; }
	}

	[Flags]
	public enum InputTypes
	{
		Null = 0, ClassText = 1, ClassNumber = 2, ClassPhone = 3, ClassDatetime = 4,
		NumberFlagSigned = 4096, NumberFlagDecimal = 8192, TextFlagCapSentences = 16384, TextFlagCapWords = 8192,
		TextFlagMultiLine = 131072, TextFlagNoSuggestions = 524288, TextVariationPassword = 128,
		TextVariationEmailAddress = 32, TextVariationPersonName = 96, TextVariationPostalAddress = 112, NumberVariationPassword = 16
	}

	public static class TextUtils
	{
		public static bool IsEmpty(string str) => string.IsNullOrEmpty(str);

		public sealed class TruncateAt : Java.Lang.Object
		{
			TruncateAt() { }
			public static readonly TruncateAt End = new TruncateAt();
			public static readonly TruncateAt Middle = new TruncateAt();
			public static readonly TruncateAt Start = new TruncateAt();
			public static readonly TruncateAt Marquee = new TruncateAt();
		}
	}
}

namespace Android.Database
{
	public abstract class DataSetObserver : Java.Lang.Object
	{
		public virtual void OnChanged() { }
		public virtual void OnInvalidated() { }
	}
}

namespace Android.Widget
{
	public enum ToastLength { Short = 0, Long = 1 }

	/// <summary>Shown toasts are collected by the host (AndroidHost.Toasts).</summary>
	public class Toast : Java.Lang.Object
	{
		public Toast(Context context) { }

		public string Text { get; private set; }
		public ToastLength Duration { get; set; }
		public View View { get; set; }

		public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(context) { Text = text, Duration = duration };
		public static Toast MakeText(Context context, int resId, ToastLength duration) => MakeText(context, context.GetString(resId), duration);
		public void SetText(string s) => Text = s;
		public void SetText(int resId) => Text = AndroidHost.Current?.ResourceString(resId);
		public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
		public void Show() => AndroidHost.Current?.AddToast(Text);
		/// <summary>
		/// This does nothing, while Android hides a toast that is being shown.
		/// </summary>
		public void Cancel() { }
	}

	public class TextView : View
	{
		string text = "";
		readonly List<ITextWatcher> watchers = new List<ITextWatcher>();
		IInputFilter[] filters = new IInputFilter[0];

		public TextView(Context context) : base(context) { }
		public TextView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public TextView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected TextView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		/// <summary>Setting the text raises the before/changed/after text events, as setText does.</summary>
		public virtual string Text
		{
			get => text;
			set
			{
				var newText = value ?? "";
				// Only InputFilterLengthFilter shortens the text here. Any other IInputFilter is
				// stored and ignored, while Android runs every filter on the new text.
				var max = filters.OfType<InputFilterLengthFilter>().Select(f => (int?)f.Max).Min();
				if (max.HasValue && newText.Length > max.Value)
					newText = newText.Substring(0, max.Value);
				var old = text;
				foreach (var w in watchers.ToList()) w.BeforeTextChanged(new CharSequence(old), 0, old.Length, newText.Length);
				BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(new CharSequence(old), 0, old.Length, newText.Length));
				text = newText;
				OnTextChanged(new CharSequence(newText), 0, old.Length, newText.Length);
				foreach (var w in watchers.ToList()) w.OnTextChanged(new CharSequence(newText), 0, old.Length, newText.Length);
				TextChanged?.Invoke(this, new TextChangedEventArgs(new CharSequence(newText), 0, old.Length, newText.Length));
				foreach (var w in watchers.ToList()) w.AfterTextChanged(new CharSequence(newText));
				AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new CharSequence(newText)));
			}
		}

		protected virtual void OnTextChanged(Java.Lang.Object text, int start, int lengthBefore, int lengthAfter) { }

		public Java.Lang.Object TextFormatted { get => new CharSequence(Text); set => Text = value?.ToString(); }
		public void SetText(int resid) => Text = Resources.GetString(resid);
		public void SetText(string text, BufferType type) => Text = text;
		public void SetText(char[] text, int start, int len) => Text = new string(text, start, len);
		public void Append(string text) => Text = Text + text;
		public int Length() => Text.Length;

		public string Hint { get; set; }
		public void SetHint(int resid) => Hint = Resources.GetString(resid);

		public event EventHandler<TextChangedEventArgs> TextChanged;
		public event EventHandler<TextChangedEventArgs> BeforeTextChanged;
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
		public event EventHandler<EditorActionEventArgs> EditorAction;
		public void AddTextChangedListener(ITextWatcher watcher) => watchers.Add(watcher);
		public void RemoveTextChangedListener(ITextWatcher watcher) => watchers.Remove(watcher);

		public void SetFilters(IInputFilter[] filters) { this.filters = filters ?? new IInputFilter[0]; Text = Text; }
		public IInputFilter[] GetFilters() => filters;
		public InputTypes InputType { get; set; }
		public Android.Views.InputMethods.ImeAction ImeOptions { get; set; }

		// visual: stored
		public Color CurrentTextColor { get; private set; } = Color.Black;
		public Android.Content.Res.ColorStateList TextColors => Android.Content.Res.ColorStateList.ValueOf(CurrentTextColor);
		public void SetTextColor(Color color) => CurrentTextColor = color;
		public void SetTextColor(Android.Content.Res.ColorStateList colors) => CurrentTextColor = new Color(colors?.DefaultColor ?? 0);
		/// <summary>
		/// Hint and link colors are dropped here, while Android keeps and applies them.
		/// </summary>
		public void SetHintTextColor(Color color) { }
		public void SetLinkTextColor(Color color) { }
		public float TextSize { get; set; } = 14;
		/// <summary>
		/// The unit is ignored and the size is stored as given, so TextSize reads back the raw
		/// number. Android converts by unit, and its TextSize returns pixels.
		/// </summary>
		public void SetTextSize(Android.Util.ComplexUnitType unit, float size) => TextSize = size;
		public GravityFlags Gravity { get; set; }
		public int MaxLines { get; private set; } = int.MaxValue;
		public void SetMaxLines(int maxLines) => MaxLines = maxLines;
		/// <summary>
		/// This sets only the maximum, while Android's setLines fixes the height to exactly that
		/// many lines. SetMinLines does nothing.
		/// </summary>
		public void SetLines(int lines) => MaxLines = lines;
		public void SetMinLines(int lines) { }
		public void SetSingleLine() => MaxLines = 1;
		public void SetSingleLine(bool singleLine) => MaxLines = singleLine ? 1 : int.MaxValue;
		/// <summary>
		/// This counts newline-separated pieces of the text with no wrapping by width, unlike
		/// Android's count of laid-out lines.
		/// </summary>
		public int LineCount => string.IsNullOrEmpty(Text) ? 0 : Text.Split('\n').Length;
		public TextUtils.TruncateAt Ellipsize { get; set; }
		public int MaxWidth { get; private set; }
		public int MinWidth { get; private set; }
		public int MinHeight { get; private set; }
		public void SetMaxWidth(int maxPixels) => MaxWidth = maxPixels;
		public void SetMinWidth(int minPixels) => MinWidth = minPixels;
		public void SetMinHeight(int minPixels) => MinHeight = minPixels;
		public void SetMaxHeight(int maxPixels) { }
		/// <summary>
		/// Android's setWidth and setHeight fix both the minimum and maximum size. Here they do
		/// nothing, and MinWidth and MaxWidth keep their values.
		/// </summary>
		public void SetWidth(int pixels) { }
		public void SetHeight(int pixels) { }
		public void SetMinEms(int minEms) { }
		public void SetEms(int ems) { }
		public Typeface Typeface { get; private set; }
		public void SetTypeface(Typeface tf) => Typeface = tf;
		/// <summary>
		/// The style is ignored here, while Android picks or synthesizes the bold or italic
		/// variant.
		/// </summary>
		public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = tf;
		public void SetAllCaps(bool allCaps) { }
		public void SetLineSpacing(float add, float mult) { }
		public void SetShadowLayer(float radius, float dx, float dy, Color color) { }
		public void SetTextIsSelectable(bool selectable) { }
		public void SetHorizontallyScrolling(bool whether) { }
		public void SetCursorVisible(bool visible) => CursorVisible = visible;
		public bool CursorVisible { get; private set; } = true;
		public PaintFlags PaintFlags { get; set; }
		public int CompoundDrawablePadding { get; set; }
		public bool LinksClickable { get; set; }
		public Android.Text.Util.MatchOptions AutoLinkMask { get; set; }
		public Android.Text.Method.IMovementMethod MovementMethod { get; set; }
		Drawable[] compound = new Drawable[4];
		public Drawable[] GetCompoundDrawables() => compound.ToArray();
		public Drawable[] GetCompoundDrawablesRelative() => compound.ToArray();
		public void SetCompoundDrawables(Drawable left, Drawable top, Drawable right, Drawable bottom) => compound = new[] { left, top, right, bottom };
		public void SetCompoundDrawablesWithIntrinsicBounds(Drawable left, Drawable top, Drawable right, Drawable bottom) => SetCompoundDrawables(left, top, right, bottom);
		public void SetCompoundDrawablesWithIntrinsicBounds(int left, int top, int right, int bottom) => SetCompoundDrawables(Res(left), Res(top), Res(right), Res(bottom));
		public void SetCompoundDrawablesRelativeWithIntrinsicBounds(Drawable start, Drawable top, Drawable end, Drawable bottom) => SetCompoundDrawables(start, top, end, bottom);
		public void SetCompoundDrawablesRelativeWithIntrinsicBounds(int start, int top, int end, int bottom) => SetCompoundDrawables(Res(start), Res(top), Res(end), Res(bottom));
		static Drawable Res(int id) => id == 0 ? null : new Drawable { ResourceId = id };

		public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

		public class EditorActionEventArgs : EventArgs
		{
			public EditorActionEventArgs(bool handled, Android.Views.InputMethods.ImeAction actionId, KeyEvent e) { Handled = handled; ActionId = actionId; Event = e; }
			public bool Handled { get; set; }
			public Android.Views.InputMethods.ImeAction ActionId { get; }
			public KeyEvent Event { get; }
		}
	}

	public class EditText : TextView
	{
		public EditText(Context context) : base(context) { Init(); }
		public EditText(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { Init(); }
		public EditText(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Init(); }
		void Init() { Clickable = true; Focusable = true; FocusableInTouchMode = true; }

		public int SelectionStart { get; private set; }
		public int SelectionEnd { get; private set; }
		/// <summary>
		/// Out-of-range indexes are clamped into 0..Text.Length, so 10 on "abc" gives 3 and -2
		/// gives 0. Android throws IndexOutOfBoundsException instead.
		/// </summary>
		public void SetSelection(int index) { SelectionStart = SelectionEnd = Math.Min(Math.Max(index, 0), Text.Length); }
		/// <summary>
		/// There is no range check here, while Android throws when either end lies outside the
		/// text.
		/// </summary>
		public void SetSelection(int start, int stop) { SelectionStart = start; SelectionEnd = stop; }
		public void SelectAll() { SelectionStart = 0; SelectionEnd = Text.Length; }
		public void ExtendSelection(int index) => SelectionEnd = index;
	}

	public class AutoCompleteTextView : EditText
	{
		public AutoCompleteTextView(Context context) : base(context) { }
		public AutoCompleteTextView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
	}

	public class Button : TextView
	{
		public Button(Context context) : base(context) { Clickable = true; Focusable = true; }
		public Button(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { Clickable = true; Focusable = true; }
		public Button(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; Focusable = true; }
		protected Button(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { Clickable = true; }
	}

	/// <summary>A button with a checked state; a click toggles it (CheckedChange raised when it changes).</summary>
	public abstract class CompoundButton : Button
	{
		bool isChecked;

		protected CompoundButton(Context context) : base(context) { }
		protected CompoundButton(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		protected CompoundButton(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public virtual bool Checked
		{
			get => isChecked;
			set
			{
				if (isChecked == value) return;
				isChecked = value;
				OnCheckedChanged();
				CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
			}
		}

		internal virtual void OnCheckedChanged() { }

		public event EventHandler<CheckedChangeEventArgs> CheckedChange;
		public virtual void Toggle() => Checked = !Checked;

		public override bool PerformClick()
		{
			Toggle();
			base.PerformClick();
			// This always reports true, while Android returns whether the base click found a
			// listener.
			return true;
		}

		public void SetButtonDrawable(int resId) { }
		public void SetButtonDrawable(Drawable drawable) { }
		/// <summary>
		/// This is always null, since SetButtonDrawable stores nothing. Android returns the
		/// drawable that was set.
		/// </summary>
		public Drawable ButtonDrawable => null;

		public class CheckedChangeEventArgs : EventArgs
		{
			public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
			public bool IsChecked { get; }
		}

		public interface IOnCheckedChangeListener : Android.Runtime.IJavaObject
		{
			void OnCheckedChanged(CompoundButton buttonView, bool isChecked);
		}
	}

	public class CheckBox : CompoundButton
	{
		public CheckBox(Context context) : base(context) { }
		public CheckBox(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
	}

	public class RadioButton : CompoundButton
	{
		public RadioButton(Context context) : base(context) { }
		public RadioButton(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public override void Toggle() { if (!Checked) Checked = true; }
	}

	public class Switch : CompoundButton
	{
		public Switch(Context context) : base(context) { }
		public Switch(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public string TextOn { get; set; }
		public string TextOff { get; set; }
	}

	/// <summary>Shows TextOn/TextOff as its text after each change of Checked, like Android.</summary>
	public class ToggleButton : CompoundButton
	{
		string textOn = "ON", textOff = "OFF";

		public ToggleButton(Context context) : base(context) { Text = textOff; }
		public ToggleButton(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { Text = textOff; }
		public ToggleButton(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Text = textOff; }

		protected override void OnFinishInflate() => Text = Checked ? textOn : textOff;

		public string TextOn { get => textOn; set => textOn = value; }
		public string TextOff { get => textOff; set => textOff = value; }
		public Java.Lang.Object TextOnFormatted { get => textOn; set => textOn = value?.ToString(); }
		public Java.Lang.Object TextOffFormatted { get => textOff; set => textOff = value?.ToString(); }

		internal override void OnCheckedChanged() => Text = Checked ? textOn : textOff;
	}

	public class RadioGroup : LinearLayout
	{
		public RadioGroup(Context context) : base(context) { }
		public RadioGroup(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public int CheckedRadioButtonId => Children.OfType<RadioButton>().FirstOrDefault(r => r.Checked)?.Id ?? -1;
		/// <summary>
		/// Buttons of this group are made exclusive only through Check and ClearCheck. Clicking one
		/// RadioButton leaves the others checked, unlike Android's RadioGroup.
		/// </summary>
		public void Check(int id) { foreach (var r in Children.OfType<RadioButton>()) r.Checked = r.Id == id; }
		public void ClearCheck() { foreach (var r in Children.OfType<RadioButton>()) r.Checked = false; }
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }
		public ImageView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public ImageView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ImageView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		/// <summary>The drawable resource shown (SetImageResource / android:src), 0 when none.</summary>
		public int ImageResourceId { get; private set; }
		/// <summary>The bitmap shown (SetImageBitmap), or null.</summary>
		public Bitmap ImageBitmap { get; private set; }
		/// <summary>The file an image loader (Picasso stand-in) put into this view, or null.</summary>
		public string ImageFile { get; set; }
		public Drawable Drawable { get; private set; }

		public virtual void SetImageResource(int resId) { ImageResourceId = resId; ImageBitmap = null; ImageFile = null; Drawable = resId == 0 ? null : new Drawable { ResourceId = resId }; }
		public virtual void SetImageBitmap(Bitmap bm) { ImageBitmap = bm; ImageResourceId = 0; ImageFile = null; Drawable = bm == null ? null : new BitmapDrawable(bm); }
		public virtual void SetImageDrawable(Drawable drawable) { Drawable = drawable; ImageResourceId = drawable?.ResourceId ?? 0; ImageBitmap = (drawable as BitmapDrawable)?.Bitmap; ImageFile = null; }
		/// <summary>
		/// The URI is only recorded as ImageFile, and Drawable keeps its previous value. Android
		/// decodes and shows the image.
		/// </summary>
		public void SetImageURI(Android.Net.Uri uri) { ImageFile = uri?.ToString(); }

		public ScaleType GetScaleType() => scaleType;
		ScaleType scaleType = ScaleType.FitCenter;
		public void SetScaleType(ScaleType scaleType) => this.scaleType = scaleType;
		public Color? ColorFilter { get; private set; }
		public void SetColorFilter(Color color) => ColorFilter = color;
		public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
		public void SetColorFilter(int color, PorterDuff.Mode mode) => ColorFilter = new Color(color);
		public void ClearColorFilter() { ColorFilter = null; Filter = null; }
		/// <summary>A ColorFilter object set (e.g. a grey-scale ColorMatrixColorFilter), or null.</summary>
		public ColorFilter Filter { get; private set; }
		public void SetColorFilter(ColorFilter cf) => Filter = cf;
		public void SetAdjustViewBounds(bool adjustViewBounds) { }
		public void SetMaxHeight(int maxHeight) { }
		public void SetMaxWidth(int maxWidth) { }
		public int ImageAlpha { get; set; } = 255;
		public Android.Content.Res.ColorStateList ImageTintList { get; set; }

		public sealed class ScaleType : Java.Lang.Object
		{
			readonly string name;
			ScaleType(string name) { this.name = name; }
			public static readonly ScaleType Center = new ScaleType("Center");
			public static readonly ScaleType CenterCrop = new ScaleType("CenterCrop");
			public static readonly ScaleType CenterInside = new ScaleType("CenterInside");
			public static readonly ScaleType FitCenter = new ScaleType("FitCenter");
			public static readonly ScaleType FitEnd = new ScaleType("FitEnd");
			public static readonly ScaleType FitStart = new ScaleType("FitStart");
			public static readonly ScaleType FitXy = new ScaleType("FitXy");
			public static readonly ScaleType Matrix = new ScaleType("Matrix");
			public override string ToString() => name;
		}
	}

	public class ImageButton : ImageView
	{
		public ImageButton(Context context) : base(context) { Clickable = true; Focusable = true; }
		public ImageButton(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { Clickable = true; Focusable = true; }
		public ImageButton(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { Clickable = true; Focusable = true; }
	}

	public class ProgressBar : View
	{
		public ProgressBar(Context context) : base(context) { }
		public ProgressBar(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public ProgressBar(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public bool Indeterminate { get; set; } = true;
		/// <summary>
		/// Progress is not clamped to 0..Max as Android does, so 150 with a Max of 100 stays 150.
		/// </summary>
		public int Progress { get; set; }
		public int Max { get; set; } = 100;
	}

	public class Space : View
	{
		public Space(Context context) : base(context) { }
		public Space(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
	}

	public enum Orientation { Horizontal = 0, Vertical = 1 }

	public class LinearLayout : ViewGroup
	{
		public LinearLayout(Context context) : base(context) { }
		public LinearLayout(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public LinearLayout(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected LinearLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Orientation Orientation { get; set; }
		public GravityFlags Gravity { get; private set; }
		public void SetGravity(GravityFlags gravity) => Gravity = gravity;
		public float WeightSum { get; set; }
		public void SetHorizontalGravity(GravityFlags gravity) { }
		public void SetVerticalGravity(GravityFlags gravity) { }

		/// <summary>
		/// This always gives wrap-content both ways, while Android's vertical LinearLayout gives a
		/// match-parent width by default.
		/// </summary>
		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
		internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);
		internal override ViewGroup.LayoutParams ConvertLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? (p is MarginLayoutParams m ? new LayoutParams(m) : new LayoutParams(p));

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, float weight) : base(width, height) { Weight = weight; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			public LayoutParams(MarginLayoutParams source) : base(source) { }
			public float Weight { get; set; }
			public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
		}
	}

	public enum LayoutRules
	{
		LeftOf = 0, RightOf = 1, Above = 2, Below = 3, AlignBaseline = 4, AlignLeft = 5, AlignTop = 6, AlignRight = 7,
		AlignBottom = 8, AlignParentLeft = 9, AlignParentTop = 10, AlignParentRight = 11, AlignParentBottom = 12,
		CenterInParent = 13, CenterHorizontal = 14, CenterVertical = 15, StartOf = 16, EndOf = 17,
		AlignStart = 18, AlignEnd = 19, AlignParentStart = 20, AlignParentEnd = 21
	}

	public class RelativeLayout : ViewGroup
	{
		public RelativeLayout(Context context) : base(context) { }
		public RelativeLayout(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public RelativeLayout(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected RelativeLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public GravityFlags Gravity { get; private set; }
		public void SetGravity(GravityFlags gravity) => Gravity = gravity;

		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
		internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);
		internal override ViewGroup.LayoutParams ConvertLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? (p is MarginLayoutParams m ? new LayoutParams(m) : new LayoutParams(p));

		public new class LayoutParams : MarginLayoutParams
		{
			readonly int[] rules = new int[22];
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			public LayoutParams(MarginLayoutParams source) : base(source) { }
			public void AddRule(LayoutRules verb) => rules[(int)verb] = -1;
			public void AddRule(LayoutRules verb, int subject) => rules[(int)verb] = subject;
			public void RemoveRule(LayoutRules verb) => rules[(int)verb] = 0;
			public int[] GetRules() => rules.ToArray();
		}
	}

	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		public FrameLayout(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public FrameLayout(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected FrameLayout(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public Drawable Foreground { get; set; }
		protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
		internal override ViewGroup.LayoutParams GenerateLayoutParams(int width, int height) => new LayoutParams(width, height);
		internal override ViewGroup.LayoutParams ConvertLayoutParams(ViewGroup.LayoutParams p) => p as LayoutParams ?? (p is MarginLayoutParams m ? new LayoutParams(m) : new LayoutParams(p));

		public new class LayoutParams : MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
			public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height) { Gravity = gravity; }
			public LayoutParams(ViewGroup.LayoutParams source) : base(source) { }
			/// <summary>
			/// Gravity is left at 0 when not given, while Android's default is -1 (unspecified
			/// gravity).
			/// </summary>
			public GravityFlags Gravity { get; set; }
		}
	}

	public class ScrollView : FrameLayout
	{
		public ScrollView(Context context) : base(context) { }
		public ScrollView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public ScrollView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected ScrollView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public bool FillViewport { get; set; }
		public bool SmoothScrollingEnabled { get; set; } = true;
		public void SmoothScrollTo(int x, int y) => ScrollTo(x, y);
		public void SmoothScrollBy(int dx, int dy) => ScrollBy(dx, dy);
		/// <summary>
		/// This scrolls down by a huge fixed y instead of to the content's bottom, and PageScroll
		/// below does nothing. Android moves by the content or page height.
		/// </summary>
		public bool FullScroll(FocusSearchDirection direction) { ScrollTo(0, direction == FocusSearchDirection.Up ? 0 : int.MaxValue / 2); return true; }
		public bool PageScroll(FocusSearchDirection direction) => true;
		public override void ScrollTo(int x, int y)
		{
			int ox = ScrollX, oy = ScrollY;
			base.ScrollTo(x, y);
			// The position is not clamped to the content, and OnScrollChanged runs after every
			// call even when nothing moved. Android clamps and reports only real changes.
			OnScrollChanged(x, y, ox, oy);
		}
	}

	public class HorizontalScrollView : FrameLayout
	{
		public HorizontalScrollView(Context context) : base(context) { }
		public HorizontalScrollView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public HorizontalScrollView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		protected HorizontalScrollView(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public bool FillViewport { get; set; }
		public bool SmoothScrollingEnabled { get; set; } = true;
		public void SmoothScrollTo(int x, int y) => ScrollTo(x, y);
		public void SmoothScrollBy(int dx, int dy) => ScrollBy(dx, dy);
		/// <summary>
		/// This does nothing and reports true, while Android scrolls to the far left or right.
		/// </summary>
		public bool FullScroll(FocusSearchDirection direction) => true;
		public override void ScrollTo(int x, int y)
		{
			int ox = ScrollX, oy = ScrollY;
			base.ScrollTo(x, y);
			OnScrollChanged(x, y, ox, oy);
		}
	}

	// ---------------------------------------------------------------- adapters and lists

	public interface IAdapter : Android.Runtime.IJavaObject
	{
		int Count { get; }
		bool HasStableIds { get; }
		bool IsEmpty { get; }
		int ViewTypeCount { get; }
		Java.Lang.Object GetItem(int position);
		long GetItemId(int position);
		int GetItemViewType(int position);
		View GetView(int position, View convertView, ViewGroup parent);
		void RegisterDataSetObserver(Android.Database.DataSetObserver observer);
		void UnregisterDataSetObserver(Android.Database.DataSetObserver observer);
	}

	public interface IListAdapter : IAdapter
	{
		bool AreAllItemsEnabled();
		bool IsEnabled(int position);
	}

	public interface ISpinnerAdapter : IAdapter
	{
		View GetDropDownView(int position, View convertView, ViewGroup parent);
	}

	public interface IWrapperListAdapter : IListAdapter
	{
		IListAdapter WrappedAdapter { get; }
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		readonly List<Android.Database.DataSetObserver> observers = new List<Android.Database.DataSetObserver>();

		protected BaseAdapter() { }
		protected BaseAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }

		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);

		public virtual bool HasStableIds => false;
		public virtual bool IsEmpty => Count == 0;
		public virtual int ViewTypeCount => 1;
		public virtual int GetItemViewType(int position) => 0;
		public virtual bool AreAllItemsEnabled() => true;
		public virtual bool IsEnabled(int position) => true;
		public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);

		public virtual void RegisterDataSetObserver(Android.Database.DataSetObserver observer) { lock (observers) observers.Add(observer); }
		public virtual void UnregisterDataSetObserver(Android.Database.DataSetObserver observer) { lock (observers) observers.Remove(observer); }

		/// <summary>Lists showing this adapter re-make their rows.</summary>
		public virtual void NotifyDataSetChanged()
		{
			Android.Database.DataSetObserver[] list;
			lock (observers) list = observers.ToArray();
			foreach (var o in list) o.OnChanged();
		}

		public virtual void NotifyDataSetInvalidated()
		{
			Android.Database.DataSetObserver[] list;
			lock (observers) list = observers.ToArray();
			foreach (var o in list) o.OnInvalidated();
		}
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		protected BaseAdapter() { }
		protected BaseAdapter(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public abstract T this[int position] { get; }

		public override Java.Lang.Object GetItem(int position)
		{
			object item = this[position];
			return item switch
			{
				null => null,
				Java.Lang.Object o => o,
				string s => s,
				int i => i,
				long l => l,
				bool b => b,
				double d => d,
				_ => new ObjectWrapper(item)
			};
		}
	}

	/// <summary>A .NET object handed out as a Java object (GetItem of BaseAdapter&lt;T&gt;).</summary>
	public sealed class ObjectWrapper : Java.Lang.Object
	{
		public ObjectWrapper(object instance) { Instance = instance; }
		public object Instance { get; }
		public override string ToString() => Instance?.ToString();
	}

	public class ArrayAdapter<T> : BaseAdapter<T>
	{
		readonly List<T> items;
		readonly Context context;
		public ArrayAdapter(Context context, int textViewResourceId) : this(context, textViewResourceId, new List<T>()) { }
		/// <summary>
		/// The items are copied, so later changes to the caller's list are not seen here. Android's
		/// ArrayAdapter keeps the list it was given.
		/// </summary>
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) { this.context = context; items = objects.ToList(); }
		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : this(context, textViewResourceId, (IList<T>)objects) { }
		public override int Count => items.Count;
		public override T this[int position] => items[position];
		public override long GetItemId(int position) => position;
		/// <summary>
		/// A new TextView is made on each call, ignoring both convertView and textViewResourceId.
		/// Android inflates that layout and reuses convertView.
		/// </summary>
		public override View GetView(int position, View convertView, ViewGroup parent) => new TextView(context) { Id = Android.Resource.Id.Text1, Text = items[position]?.ToString() };
		public void Add(T item) { items.Add(item); NotifyDataSetChanged(); }
		public void Clear() { items.Clear(); NotifyDataSetChanged(); }
		public void SetDropDownViewResource(int resource) { }
	}

	/// <summary>The adapter a ListView shows when it has header or footer views.</summary>
	public class HeaderViewListAdapter : Java.Lang.Object, IWrapperListAdapter
	{
		readonly IList<View> headers, footers;

		internal HeaderViewListAdapter(IList<View> headers, IList<View> footers, IListAdapter adapter)
		{
			this.headers = headers;
			this.footers = footers;
			WrappedAdapter = adapter;
		}

		public IListAdapter WrappedAdapter { get; }
		public int HeadersCount => headers.Count;
		public int FootersCount => footers.Count;
		int Inner => WrappedAdapter?.Count ?? 0;
		public int Count => headers.Count + Inner + footers.Count;
		public bool HasStableIds => WrappedAdapter?.HasStableIds ?? false;
		public bool IsEmpty => Inner == 0;
		public int ViewTypeCount => (WrappedAdapter?.ViewTypeCount ?? 1) + 1;
		public bool AreAllItemsEnabled() => WrappedAdapter?.AreAllItemsEnabled() ?? true;

		public bool IsEnabled(int position)
		{
			int p = position - headers.Count;
			// Headers and footers always count as enabled, and GetItem gives null for them.
			// Android uses the isSelectable flag and the data passed with AddHeaderView or
			// AddFooterView.
			return p >= 0 && p < Inner ? WrappedAdapter.IsEnabled(p) : true;
		}

		public Java.Lang.Object GetItem(int position)
		{
			int p = position - headers.Count;
			return p >= 0 && p < Inner ? WrappedAdapter.GetItem(p) : null;
		}

		public long GetItemId(int position)
		{
			int p = position - headers.Count;
			return p >= 0 && p < Inner ? WrappedAdapter.GetItemId(p) : -1;
		}

		public int GetItemViewType(int position)
		{
			int p = position - headers.Count;
			return p >= 0 && p < Inner ? WrappedAdapter.GetItemViewType(p) : -2;
		}

		public View GetView(int position, View convertView, ViewGroup parent)
		{
			if (position < headers.Count) return headers[position];
			int p = position - headers.Count;
			if (p < Inner) return WrappedAdapter.GetView(p, convertView, parent);
			return footers[p - Inner];
		}

		public void RegisterDataSetObserver(Android.Database.DataSetObserver observer) => WrappedAdapter?.RegisterDataSetObserver(observer);
		public void UnregisterDataSetObserver(Android.Database.DataSetObserver observer) => WrappedAdapter?.UnregisterDataSetObserver(observer);
	}

	/// <summary>A view whose children are made from an adapter; item clicks carry the position.</summary>
	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		protected AdapterView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		internal abstract IAdapter RawAdapter { get; }

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemLongClickEventArgs> ItemLongClick;
		public event EventHandler<ItemSelectedEventArgs> ItemSelected;
		public event EventHandler<NothingSelectedEventArgs> NothingSelected;

		public IOnItemClickListener OnItemClickListener { get; set; }
		public IOnItemLongClickListener OnItemLongClickListener { get; set; }

		public int Count => RawAdapter?.Count ?? 0;
		/// <summary>
		/// Every row is a child here, so the first visible position is always 0 and the last is the
		/// final row. Android reports only the rows on screen.
		/// </summary>
		public int FirstVisiblePosition => 0;
		public int LastVisiblePosition => ChildCount - 1;
		public int SelectedItemPosition { get; protected set; } = -1;
		public View SelectedView => GetChildAt(SelectedItemPosition);
		public Java.Lang.Object SelectedItem => SelectedItemPosition >= 0 ? GetItemAtPosition(SelectedItemPosition) : null;
		public View EmptyView { get; set; }
		public Java.Lang.Object GetItemAtPosition(int position) => RawAdapter?.GetItem(position);
		public long GetItemIdAtPosition(int position) => RawAdapter?.GetItemId(position) ?? -1;
		public int GetPositionForView(View view)
		{
			for (var v = view; v != null; v = v.Parent as View)
				if (v.Parent == this) return IndexOfChild(v);
			return -1;
		}

		public bool PerformItemClick(View view, int position, long id)
		{
			bool handled = false;
			if (OnItemClickListener != null) { OnItemClickListener.OnItemClick(this, view, position, id); handled = true; }
			if (ItemClick != null) { ItemClick(this, new ItemClickEventArgs(this, view, position, id)); handled = true; }
			return handled;
		}

		internal bool PerformItemLongClick(View view, int position, long id)
		{
			if (OnItemLongClickListener != null) return OnItemLongClickListener.OnItemLongClick(this, view, position, id);
			if (ItemLongClick == null) return false;
			var e = new ItemLongClickEventArgs(true, this, view, position, id);
			ItemLongClick(this, e);
			return e.Handled;
		}

		internal void RaiseItemSelected(int position)
		{
			SelectedItemPosition = position;
			ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, GetChildAt(position), position, GetItemIdAtPosition(position)));
		}

		public interface IOnItemClickListener : Android.Runtime.IJavaObject { void OnItemClick(AdapterView parent, View view, int position, long id); }
		public interface IOnItemLongClickListener : Android.Runtime.IJavaObject { bool OnItemLongClick(AdapterView parent, View view, int position, long id); }

		public class ItemClickEventArgs : EventArgs
		{
			public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemLongClickEventArgs : EventArgs
		{
			public ItemLongClickEventArgs(bool handled, AdapterView parent, View view, int position, long id) { Handled = handled; Parent = parent; View = view; Position = position; Id = id; }
			public bool Handled { get; set; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class ItemSelectedEventArgs : EventArgs
		{
			public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
			public AdapterView Parent { get; }
			public View View { get; }
			public int Position { get; }
			public long Id { get; }
		}

		public class NothingSelectedEventArgs : EventArgs
		{
			public NothingSelectedEventArgs(AdapterView parent) { Parent = parent; }
			public AdapterView Parent { get; }
		}
	}

	public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
	{
		protected AdapterView(Context context) : base(context) { }
		protected AdapterView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		protected AdapterView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public abstract T Adapter { get; set; }
	}

	/// <summary>
	/// A list: setting the adapter or NotifyDataSetChanged makes every row by GetView (headers first, footers last),
	/// kept as children so that GetChildAt(position - FirstVisiblePosition) is the row of that position.
	/// </summary>
	public abstract class AbsListView : AdapterView<IListAdapter>
	{
		readonly List<View> headers = new List<View>();
		readonly List<View> footers = new List<View>();
		readonly Observer observer;
		IListAdapter adapter;
		HeaderViewListAdapter wrapper;
		bool inLayout, layoutPosted;

		protected AbsListView(Context context) : base(context) { observer = new Observer(this); }
		protected AbsListView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { observer = new Observer(this); }
		protected AbsListView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { observer = new Observer(this); }

		internal override IAdapter RawAdapter => (IAdapter)wrapper ?? adapter;
		internal IReadOnlyList<View> Headers => headers;

		public override IListAdapter Adapter
		{
			get => (IListAdapter)wrapper ?? adapter;
			set
			{
				adapter?.UnregisterDataSetObserver(observer);
				adapter = value;
				wrapper = headers.Count + footers.Count > 0 ? new HeaderViewListAdapter(headers, footers, value) : null;
				adapter?.RegisterDataSetObserver(observer);
				Relayout();
			}
		}

		protected void AddHeader(View v)
		{
			headers.Add(v);
			if (adapter != null && wrapper == null) wrapper = new HeaderViewListAdapter(headers, footers, adapter);
			Relayout();
		}

		protected bool RemoveHeader(View v)
		{
			bool removed = headers.Remove(v);
			if (removed) Relayout();
			return removed;
		}

		protected void AddFooter(View v)
		{
			footers.Add(v);
			if (adapter != null && wrapper == null) wrapper = new HeaderViewListAdapter(headers, footers, adapter);
			Relayout();
		}

		protected bool RemoveFooter(View v)
		{
			bool removed = footers.Remove(v);
			if (removed) Relayout();
			return removed;
		}

		public int HeaderViewsCount => headers.Count;
		public int FooterViewsCount => footers.Count;

		/// <summary>Re-makes the rows now (on the UI thread) or as the next UI message.</summary>
		internal void Relayout()
		{
			var host = AndroidHost.Current;
			if (inLayout || host == null || !host.IsUiThread)
			{
				if (layoutPosted || host == null) return;
				layoutPosted = true;
				host.Ui.Post(() => { layoutPosted = false; Relayout(); });
				return;
			}
			inLayout = true;
			try
			{
				RemoveAllViews();
				var a = RawAdapter;
				if (a == null) return;
				int n = a.Count;
				for (int i = 0; i < n; i++)
				{
					// convertView is always null, so adapters never get a recycled row, and all
					// Count rows are made at once. Android makes only the rows in view.
					var row = a.GetView(i, null, this);
					if (row != null) base.AddView(row, -1, row.LayoutParameters ?? new LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent));
				}
			}
			finally { inLayout = false; }
			OnRowsMade();
			Scroll?.Invoke(this, new ScrollEventArgs(this, 0, ChildCount, ChildCount));
		}

		internal virtual void OnRowsMade() { }

		public override void AddView(View child) => throw new NotSupportedException("addView(View) is not supported in AdapterView");

		public event EventHandler<ScrollEventArgs> Scroll;
		public event EventHandler<ScrollStateChangedEventArgs> ScrollStateChanged;

		public ChoiceMode ChoiceMode { get; set; }
		public int CheckedItemPosition { get; private set; } = -1;
		/// <summary>
		/// ChoiceMode is not consulted, and unchecking any position clears the checked one: with 5
		/// checked, SetItemChecked(3, false) gives -1. Android ignores this call in ChoiceMode.None
		/// and unchecks only the position given.
		/// </summary>
		public void SetItemChecked(int position, bool value) => CheckedItemPosition = value ? position : -1;
		public bool FastScrollEnabled { get; set; }
		public bool TextFilterEnabled { get; set; }
		public bool SmoothScrollbarEnabled { get; set; }
		public bool ScrollingCacheEnabled { get; set; }
		public Drawable Selector { get; set; }
		public void SetSelector(int resID) { }
		public void SetSelector(Drawable sel) => Selector = sel;
		public bool StackFromBottom { get; set; }
		public TranscriptMode TranscriptMode { get; set; }
		/// <summary>
		/// These smooth-scroll calls move SelectedItemPosition, while Android's smooth scroll
		/// changes only the scroll position.
		/// </summary>
		public void SmoothScrollToPosition(int position) => SelectedItemPosition = position;
		public void SmoothScrollToPositionFromTop(int position, int offset) => SelectedItemPosition = position;
		public void SmoothScrollToPositionFromTop(int position, int offset, int duration) => SelectedItemPosition = position;
		public void SmoothScrollBy(int distance, int duration) { }
		public virtual void SetSelection(int position) => SelectedItemPosition = position;

		sealed class Observer : Android.Database.DataSetObserver
		{
			readonly AbsListView list;
			public Observer(AbsListView list) { this.list = list; }
			public override void OnChanged() => list.Relayout();
			public override void OnInvalidated() => list.Relayout();
		}

		public class ScrollEventArgs : EventArgs
		{
			public ScrollEventArgs(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
			{ View = view; FirstVisibleItem = firstVisibleItem; VisibleItemCount = visibleItemCount; TotalItemCount = totalItemCount; }
			public AbsListView View { get; }
			public int FirstVisibleItem { get; }
			public int VisibleItemCount { get; }
			public int TotalItemCount { get; }
		}

		public class ScrollStateChangedEventArgs : EventArgs
		{
			public ScrollStateChangedEventArgs(AbsListView view, ScrollState scrollState) { View = view; ScrollState = scrollState; }
			public AbsListView View { get; }
			public ScrollState ScrollState { get; }
		}
	}

	public enum ScrollState { Idle = 0, TouchScroll = 1, Fling = 2 }
	public enum ChoiceMode { None = 0, Single = 1, Multiple = 2 }
	public enum TranscriptMode { Disabled = 0, Normal = 1, AlwaysScroll = 2 }

	public class ListView : AbsListView
	{
		public ListView(Context context) : base(context) { }
		public ListView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public ListView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public void AddHeaderView(View v) => AddHeader(v);
		/// <summary>
		/// The data and isSelectable arguments are dropped, so such a header reads as enabled with
		/// a null item. Android keeps both.
		/// </summary>
		public void AddHeaderView(View v, Java.Lang.Object data, bool isSelectable) => AddHeader(v);
		public bool RemoveHeaderView(View v) => RemoveHeader(v);
		public void AddFooterView(View v) => AddFooter(v);
		public void AddFooterView(View v, Java.Lang.Object data, bool isSelectable) => AddFooter(v);
		public bool RemoveFooterView(View v) => RemoveFooter(v);

		public Drawable Divider { get; set; }
		public int DividerHeight { get; set; }
		public bool ItemsCanFocus { get; set; }
		public bool HeaderDividersEnabled { get; set; }
		public bool FooterDividersEnabled { get; set; }
		public void SetSelectionFromTop(int position, int y) => SetSelection(position);
		public void SetSelectionAfterHeaderView() => SetSelection(HeaderViewsCount);
	}

	public class GridView : AbsListView
	{
		public GridView(Context context) : base(context) { }
		public GridView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public GridView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public int NumColumns { get; set; } = 1;
		public int HorizontalSpacing { get; set; }
		public int VerticalSpacing { get; set; }
		public StretchMode StretchMode { get; set; }
		public void SetColumnWidth(int columnWidth) { }
	}

	public enum StretchMode { NoStretch = 0, SpacingWidth = 1, ColumnWidth = 2, SpacingWidthUniform = 3 }

	public class Spinner : AdapterView<ISpinnerAdapter>
	{
		ISpinnerAdapter adapter;
		public Spinner(Context context) : base(context) { }
		public Spinner(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		internal override IAdapter RawAdapter => adapter;
		/// <summary>
		/// Setting an adapter that has items raises ItemSelected for position 0 at once, while
		/// Android does so only after layout.
		/// </summary>
		public override ISpinnerAdapter Adapter { get => adapter; set { adapter = value; if ((value?.Count ?? 0) > 0) RaiseItemSelected(0); } }
		/// <summary>
		/// ItemSelected is raised on every call, even for the position already selected. Android
		/// raises it only when the selection changes.
		/// </summary>
		public void SetSelection(int position) => RaiseItemSelected(position);
	}

	// ---------------------------------------------------------------- tabs

	/// <summary>Tabs whose content is an activity (started through the LocalActivityManager), a view id or a factory.</summary>
	public class TabHost : FrameLayout
	{
		readonly List<TabSpec> tabs = new List<TabSpec>();
		int currentTab = -1;
		Android.App.LocalActivityManager activityManager;

		public TabHost(Context context) : base(context) { }
		public TabHost(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }

		public TabWidget TabWidget { get; private set; }
		public FrameLayout TabContentView { get; private set; }
		public View CurrentView { get; private set; }
		public View CurrentTabView => currentTab >= 0 ? TabWidget.GetChildTabViewAt(currentTab) : null;
		public string CurrentTabTag => currentTab >= 0 ? tabs[currentTab].Tag : null;
		internal IReadOnlyList<TabSpec> Tabs => tabs;

		public event EventHandler<TabChangeEventArgs> TabChanged;

		public void Setup()
		{
			TabWidget = FindViewById(Android.Resource.Id.Tabs) as TabWidget
				?? throw new Java.Lang.RuntimeException("Your TabHost must have a TabWidget whose id attribute is 'android.R.id.tabs'");
			TabContentView = FindViewById(Android.Resource.Id.TabContent) as FrameLayout
				?? throw new Java.Lang.RuntimeException("Your TabHost must have a FrameLayout whose id attribute is 'android.R.id.tabcontent'");
		}

		public void Setup(Android.App.LocalActivityManager activityGroup)
		{
			Setup();
			activityManager = activityGroup;
		}

		public TabSpec NewTabSpec(string tag) => new TabSpec(this, tag);

		public void AddTab(TabSpec tabSpec)
		{
			var indicator = tabSpec.Indicator ?? new TextView(Context) { Text = tabSpec.Label ?? tabSpec.Tag };
			int index = tabs.Count;
			indicator.DefaultClick = () => CurrentTab = index;
			TabWidget.AddView(indicator);
			tabs.Add(tabSpec);
			if (tabSpec.ContentViewId != 0)
			{
				var v = TabContentView.FindViewById(tabSpec.ContentViewId);
				if (v != null) v.Visibility = ViewStates.Gone;
			}
			if (currentTab == -1)
				CurrentTab = 0;
		}

		public void ClearAllTabs()
		{
			TabWidget.RemoveAllViews();
			currentTab = -1;
			CurrentView = null;
			TabContentView.RemoveAllViews();
			foreach (var t in tabs) t.LaunchedView = null;
			tabs.Clear();
		}

		public int CurrentTab
		{
			get => currentTab;
			set => SetCurrentTab(value);
		}

		public void SetCurrentTabByTag(string tag)
		{
			int i = tabs.FindIndex(t => t.Tag == tag);
			if (i >= 0) CurrentTab = i;
		}

		void SetCurrentTab(int index)
		{
			if (index < 0 || index >= tabs.Count || index == currentTab) return;
			if (currentTab != -1) Closed(tabs[currentTab]);
			currentTab = index;
			for (int i = 0; i < TabWidget.ChildCount; i++) TabWidget.GetChildAt(i).Selected = i == index;
			CurrentView = Content(tabs[index]);
			if (CurrentView != null && CurrentView.Parent == null)
				TabContentView.AddView(CurrentView, new FrameLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
			TabChanged?.Invoke(this, new TabChangeEventArgs(tabs[index].Tag));
		}

		void Closed(TabSpec spec)
		{
			if (spec.Intent != null || spec.Factory != null)
			{
				if (spec.LaunchedView != null) spec.LaunchedView.Visibility = ViewStates.Gone;
			}
			else if (spec.ContentViewId != 0)
			{
				var v = TabContentView.FindViewById(spec.ContentViewId);
				if (v != null) v.Visibility = ViewStates.Gone;
			}
		}

		View Content(TabSpec spec)
		{
			if (spec.Intent != null)
			{
				if (activityManager == null)
					throw new Java.Lang.IllegalStateException("Did you forget to call 'public void setup(LocalActivityManager activityGroup)'?");
				var w = activityManager.StartActivity(spec.Tag, spec.Intent);
				var decor = w?.DecorView;
				if (spec.LaunchedView != decor && spec.LaunchedView?.Parent != null)
					TabContentView.RemoveView(spec.LaunchedView);
				spec.LaunchedView = decor;
				if (decor != null) decor.Visibility = ViewStates.Visible;
				return decor;
			}
			if (spec.Factory != null)
			{
				if (spec.LaunchedView == null) spec.LaunchedView = spec.Factory.CreateTabContent(spec.Tag);
				spec.LaunchedView.Visibility = ViewStates.Visible;
				return spec.LaunchedView;
			}
			// A missing view gives null here, while Android throws when the content view id is not
			// found.
			var v = TabContentView.FindViewById(spec.ContentViewId);
			if (v != null) v.Visibility = ViewStates.Visible;
			return v;
		}

		public interface ITabContentFactory : Android.Runtime.IJavaObject { View CreateTabContent(string tag); }

		public sealed class TabSpec : Java.Lang.Object
		{
			readonly TabHost host;
			internal TabSpec(TabHost host, string tag) { this.host = host; Tag = tag; }
			public string Tag { get; }
			internal View Indicator { get; private set; }
			internal string Label { get; private set; }
			internal Intent Intent { get; private set; }
			internal int ContentViewId { get; private set; }
			internal ITabContentFactory Factory { get; private set; }
			internal View LaunchedView { get; set; }

			public TabSpec SetIndicator(View view) { Indicator = view; return this; }
			public TabSpec SetIndicator(string label) { Label = label; return this; }
			/// <summary>
			/// The icon is ignored, and only the label is kept.
			/// </summary>
			public TabSpec SetIndicator(string label, Drawable icon) { Label = label; return this; }
			public TabSpec SetContent(Intent intent) { Intent = intent; return this; }
			public TabSpec SetContent(int viewId) { ContentViewId = viewId; return this; }
			public TabSpec SetContent(ITabContentFactory contentFactory) { Factory = contentFactory; return this; }
		}

		public class TabChangeEventArgs : EventArgs
		{
			public TabChangeEventArgs(string tabId) { TabId = tabId; }
			public string TabId { get; }
		}
	}

	public class TabWidget : LinearLayout
	{
		public TabWidget(Context context) : base(context) { }
		public TabWidget(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }

		public int TabCount => ChildCount;
		public View GetChildTabViewAt(int index) => GetChildAt(index);
		public bool StripEnabled { get; set; }
		public void SetDividerDrawable(int resId) { }
		public void SetDividerDrawable(Drawable drawable) { }
		public void SetCurrentTab(int index) { for (int i = 0; i < ChildCount; i++) GetChildAt(i).Selected = i == index; }
	}

	// ---------------------------------------------------------------- pickers

	public class DatePicker : FrameLayout
	{
		DateTime date = DateTime.Today;

		public DatePicker(Context context) : base(context) { }
		public DatePicker(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }

		public DateTime DateTime
		{
			get => date;
			set { date = value.Date; DateChanged?.Invoke(this, new DateChangedEventArgs(date.Year, date.Month - 1, date.Day)); }
		}
		public int Year => date.Year;
		/// <summary>0-based month, as Android.</summary>
		public int Month => date.Month - 1;
		public int DayOfMonth => date.Day;
		/// <summary>Milliseconds since 1970 (Android's minDate/maxDate).</summary>
		public long MinDate { get; set; }
		/// <summary>
		/// MinDate and MaxDate are only stored, so dates outside them are not clamped as Android
		/// does.
		/// </summary>
		public long MaxDate { get; set; }
		public bool CalendarViewShown { get; set; }
		public bool SpinnersShown { get; set; }
		/// <summary>
		/// DateChanged is raised even when the date is unchanged, while Android notifies only on a
		/// change.
		/// </summary>
		public void UpdateDate(int year, int month, int dayOfMonth) => DateTime = new DateTime(year, month + 1, dayOfMonth);
		/// <summary>
		/// The listener is ignored and no DateChanged is raised. Android keeps the listener and
		/// calls it on later changes.
		/// </summary>
		public void Init(int year, int monthOfYear, int dayOfMonth, IOnDateChangedListener onDateChangedListener) => date = new DateTime(year, monthOfYear + 1, dayOfMonth);
		public event EventHandler<DateChangedEventArgs> DateChanged;

		public interface IOnDateChangedListener : Android.Runtime.IJavaObject { void OnDateChanged(DatePicker view, int year, int monthOfYear, int dayOfMonth); }

		public class DateChangedEventArgs : EventArgs
		{
			public DateChangedEventArgs(int year, int monthOfYear, int dayOfMonth) { Year = year; MonthOfYear = monthOfYear; DayOfMonth = dayOfMonth; }
			public int Year { get; }
			public int MonthOfYear { get; }
			public int DayOfMonth { get; }
		}
	}

	public class TimePicker : FrameLayout
	{
		int hour = DateTime.Now.Hour, minute = DateTime.Now.Minute;
		IOnTimeChangedListener listener;

		public TimePicker(Context context) : base(context) { }
		public TimePicker(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }

		public int Hour { get => hour; set { hour = value; Changed(); } }
		public int Minute { get => minute; set { minute = value; Changed(); } }
		public Java.Lang.Integer CurrentHour { get => new Java.Lang.Integer(hour); set => Hour = value; }
		public Java.Lang.Integer CurrentMinute { get => new Java.Lang.Integer(minute); set => Minute = value; }
		public bool Is24HourView { get; private set; }
		public void SetIs24HourView(Java.Lang.Boolean is24HourView) => Is24HourView = is24HourView?.BooleanValue() ?? false;
		public void SetOnTimeChangedListener(IOnTimeChangedListener onTimeChangedListener) => listener = onTimeChangedListener;
		public event EventHandler<TimeChangedEventArgs> TimeChanged;

		void Changed()
		{
			listener?.OnTimeChanged(this, hour, minute);
			TimeChanged?.Invoke(this, new TimeChangedEventArgs(hour, minute));
		}

		public interface IOnTimeChangedListener : Android.Runtime.IJavaObject { void OnTimeChanged(TimePicker view, int hourOfDay, int minute); }

		public class TimeChangedEventArgs : EventArgs
		{
			public TimeChangedEventArgs(int hourOfDay, int minute) { HourOfDay = hourOfDay; Minute = minute; }
			public int HourOfDay { get; }
			public int Minute { get; }
		}
	}

	public class NumberPicker : LinearLayout
	{
		public NumberPicker(Context context) : base(context) { }
		public NumberPicker(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public int MinValue { get; set; }
		public int MaxValue { get; set; }
		/// <summary>
		/// Value is stored as given, neither clamped to MinValue..MaxValue nor wrapped. Android
		/// clamps it, or wraps it when WrapSelectorWheel is set.
		/// </summary>
		public int Value { get; set; }
		public string[] GetDisplayedValues() => displayed;
		string[] displayed;
		public void SetDisplayedValues(string[] values) => displayed = values;
		public bool WrapSelectorWheel { get; set; }
	}

	public class RatingBar : ProgressBar
	{
		public RatingBar(Context context) : base(context) { }
		public RatingBar(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		/// <summary>
		/// Rating is not limited to 0..NumStars as it is in Android.
		/// </summary>
		public float Rating { get; set; }
		public int NumStars { get; set; } = 5;
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod : Android.Runtime.IJavaObject { }
	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		public static IMovementMethod Instance { get; } = new LinkMovementMethod();
	}
	public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod { }
	public class PasswordTransformationMethod : Java.Lang.Object
	{
		public static PasswordTransformationMethod Instance { get; } = new PasswordTransformationMethod();
	}
}

namespace Android.Text.Util
{
	[Flags]
	public enum MatchOptions { None = 0, WebUrls = 1, EmailAddresses = 2, PhoneNumbers = 4, MapAddresses = 8, All = 15 }
}
