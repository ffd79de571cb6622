/*
 * Shows a 24-hour time picker in a popup dialog fragment and reports the chosen time through
 * events. It also has a small adapter that turns the Java time-changed callback into a C# event.
 * The caller builds the dialog with button texts and a starting DateTime, subscribes to OnOk or
 * OnClear, and calls Show, after which OnCreateView fills the layout from those fields. Ok raises
 * OnOk with the picked hour and minute placed on the starting value's date, Clear raises OnClear,
 * and each button dismisses the dialog. The texts and the starting value are saved and restored
 * when the fragment is recreated.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;

namespace DeliveryMobile
{	
	public class PopupOrderTimeDialog: DialogFragment
	{
		string cancelText;
		string clearText;
		DateTime dateTime;

		public delegate void eOnClear();
		public event eOnClear OnClear;

		public delegate void eOnOk(DateTime dateTime);
		public event eOnOk OnOk;

		public PopupOrderTimeDialog(string cancelText, string clearText, DateTime dateTime): base()
		{
			this.cancelText = cancelText;
			this.clearText = clearText;
			this.dateTime = dateTime;
		}

		public PopupOrderTimeDialog()
		{
		}

		//init 
		public void Show(Activity context)
		{
			// If the context or its FragmentManager is null, the transaction is null and goes to
			// Show as it is.
			FragmentTransaction transaction = context?.FragmentManager?.BeginTransaction();
			Show(transaction, string.Empty);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView (inflater, container, savedInstanceState);
			View view = inflater.Inflate(Resource.Layout.DialogTimePicker, container, false);

			//Коннектимся к контролам
			Android.Widget.TimePicker timePicker = view.FindViewById<Android.Widget.TimePicker>(Resource.Id.TimePicker);
			Android.Widget.Button buttonCancel = view.FindViewById<Android.Widget.Button>(Resource.Id.ButtonCancel);
			Android.Widget.Button buttonOk = view.FindViewById<Android.Widget.Button>(Resource.Id.ButtonOk);
			Android.Widget.Button buttonClear = view.FindViewById<Android.Widget.Button>(Resource.Id.ButtonClear);

			// Clear is shown only when clearText passes UtilShared.IsNotNull and OnClear has a
			// handler when the view is created, so subscribe before calling Show.
			buttonClear.SetVisible(UtilShared.IsNotNull(clearText) && OnClear != null);
			timePicker.SetIs24HourView(Java.Lang.Boolean.True);

			Util.SetTextFont(buttonOk, buttonCancel, buttonClear); 

			buttonCancel.Text = cancelText.ToUpper();
			buttonClear.Text = clearText.ToUpper();

			// The picker starts from the RoundTo5Minute value, so the first minute it shows can
			// differ from dateTime's own minute.
			DateTime d = dateTime.RoundTo5Minute();
			timePicker.CurrentHour = Java.Lang.Integer.ValueOf(d.Hour);
			timePicker.CurrentMinute = Java.Lang.Integer.ValueOf(d.Minute);

			buttonOk.Click += (sender, e) => 
			{
				// The date comes from dateTime, while the hour and minute come from the picker. A
				// starting value of 08:10 with 09:45 picked reports the same day at 09:45.
				DateTime date = dateTime.Date.AddHours((int)timePicker.CurrentHour).AddMinutes((int)timePicker.CurrentMinute);
				OnOk?.Invoke(date);

				this.Dismiss();
			};
			buttonCancel.Click += (sender,e) =>
			{
				this.Dismiss();
			};
			buttonClear.Click += (sender,e) =>
			{
				OnClear?.Invoke();

				this.Dismiss();
			};

			return view;
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			//Это нужно для того чтобы был вот такой стиль всплывающей формы
			Dialog?.Window?.RequestFeature(WindowFeatures.NoTitle);
			Dialog?.SetCanceledOnTouchOutside(true);
			Dialog?.Window?.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent));

			// This is called last so that the title feature is requested before base attaches the
			// content view to the dialog.
			base.OnActivityCreated (savedInstanceState);
		}

		public override void OnStart ()
		{
			base.OnStart ();

			//Это нужно для того чтобы был вот такой стиль всплывающей формы
			Dialog?.Window?.SetLayout(Android.Views.ViewGroup.LayoutParams.WrapContent, Android.Views.ViewGroup.LayoutParams.WrapContent);
		}

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null)
			{
				cancelText = savedInstanceState.GetString(nameof(cancelText));
				clearText = savedInstanceState.GetString(nameof(clearText));
				dateTime = DateTime.FromBinary(savedInstanceState.GetLong(nameof(dateTime)));
			}
			SetStyle(DialogFragmentStyle.NoTitle, AppConfig.AppThemeLight ? Resource.Style.DialogThemeLight : Resource.Style.DialogThemeDark);
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			outState.PutString(nameof(cancelText), cancelText);
			outState.PutString(nameof(clearText), clearText);
			outState.PutLong(nameof(dateTime), dateTime.ToBinary());
		}
	}

	#region TimeChangedListener 

	/// <summary>
	/// It derives from Java.Lang.Object so it can implement the Java listener interface.
	/// OnTimeChanged passes the picker and its two integer arguments unchanged to TimeChanged
	/// subscribers.
	/// </summary>
	public class TimeChangedListener: Java.Lang.Object, Android.Widget.TimePicker.IOnTimeChangedListener
	{
		public delegate void eTimeChanged(Android.Widget.TimePicker arg1, int arg2, int arg3);
		public event eTimeChanged TimeChanged;

		public void OnTimeChanged(Android.Widget.TimePicker arg1, int arg2, int arg3)
		{
			if (TimeChanged != null)
				TimeChanged?.Invoke(arg1, arg2, arg3);			
		}
	}

	#endregion TimeChangedListener 
}
