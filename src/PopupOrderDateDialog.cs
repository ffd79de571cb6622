/*
 * Shows a date picker in a popup dialog fragment and reports the result through events. The caller
 * builds it with button texts and a starting DateTime, may set MinDate and MaxDate, subscribes to
 * OnOk or OnClear, and then calls Show. OnCreateView reads those fields to fill the layout. Ok
 * raises OnOk with the picked day carrying the starting value's hour and minute, Clear raises
 * OnClear, and each button closes the dialog. The texts and dates are saved to the bundle and
 * restored in OnCreate, before the view is built.
 */
using System;
using Android.App;
using Android.OS;
using Android.Views;

namespace DeliveryMobile
{	
	public class PopupOrderDateDialog: DialogFragment
	{
		string cancelText;
		string clearText;
		DateTime dateTime;
		/// <summary>
		/// MinValue and MaxValue mean no bound, and OnCreateView passes a limit to the picker only
		/// when a value differs from these defaults.
		/// </summary>
		DateTime minDate = DateTime.MinValue;
		DateTime maxDate = DateTime.MaxValue;

		public delegate void eOnClear();
		public event eOnClear OnClear;

		public delegate void eOnOk(DateTime dateTime);
		public event eOnOk OnOk;

		public DateTime MinDate {
			get { return minDate; }
			set
			{
				minDate = value;
			}
		}

		public DateTime MaxDate
		{
			get { return maxDate; }
			set
			{
				maxDate = value;
			}
		}

		public PopupOrderDateDialog(string cancelText, string clearText, DateTime dateTime): base()
		{
			this.cancelText = cancelText;
			this.clearText = clearText;
			this.dateTime = dateTime;

		}

		/// <summary>
		/// Android uses this constructor to recreate the fragment, and the fields are then refilled
		/// from the bundle in OnCreate.
		/// </summary>
		public PopupOrderDateDialog()
		{
		}

		//init 
		public void Show(Activity context)
		{
			this.Show(context.FragmentManager.BeginTransaction(), string.Empty);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView (inflater, container, savedInstanceState);
			View view = inflater.Inflate(Resource.Layout.DialogDatePicker, container, false);

			//Коннектимся к контролам
			Android.Widget.DatePicker datePicker = view.FindViewById<Android.Widget.DatePicker> (Resource.Id.DatePicker);
			Android.Widget.Button buttonCancel = view.FindViewById<Android.Widget.Button>(Resource.Id.ButtonCancel);
			Android.Widget.Button buttonOk = view.FindViewById<Android.Widget.Button>(Resource.Id.ButtonOk);
			Android.Widget.Button buttonClear = view.FindViewById<Android.Widget.Button>(Resource.Id.ButtonClear);

			// The Clear button is shown only when clearText passes UtilShared.IsNotNull and
			// OnClear already has a handler, so handlers must be attached before Show.
			buttonClear.SetVisible(UtilShared.IsNotNull(clearText) && OnClear != null);

			Util.SetTextFont(buttonOk, buttonCancel, buttonClear); 

			buttonCancel.Text = cancelText.ToUpper();
			buttonClear.Text = clearText.ToUpper(); 

			datePicker.DateTime = dateTime;
			// DatePicker takes its bounds as milliseconds since the Unix epoch, so a MinDate one
			// day after it becomes 86,400,000.
			DateTime dt = new DateTime(1970, 1, 1);

			if (minDate > DateTime.MinValue)
			{
				long m = Convert.ToInt64((minDate - dt).TotalMilliseconds);
				datePicker.MinDate = m;
			}

			if (maxDate < DateTime.MaxValue)
			{
				long m = Convert.ToInt64((maxDate - dt).TotalMilliseconds);
				datePicker.MaxDate = m;
			}

			buttonOk.Click += (sender, e) => 
			{
				// Keeps the time of day from the starting value: if that held 14:30, the picked
				// day at midnight plus 14 h and 30 min is reported.
				OnOk?.Invoke(datePicker.DateTime.Date.AddHours(dateTime.Hour).AddMinutes(dateTime.Minute));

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
			Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
			Dialog.SetCanceledOnTouchOutside(true);
			Dialog.Window.SetBackgroundDrawable(new Android.Graphics.Drawables.ColorDrawable(Android.Graphics.Color.Transparent));

			// This runs after the window setup because base attaches the view to the dialog, and a
			// window feature must be requested before any content is added.
			base.OnActivityCreated (savedInstanceState);
		}

		public override void OnStart ()
		{
			base.OnStart ();

			//Это нужно для того чтобы был вот такой стиль всплывающей формы
			Dialog.Window.SetLayout(Android.Views.ViewGroup.LayoutParams.WrapContent, Android.Views.ViewGroup.LayoutParams.WrapContent);
		}

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null)
			{
				cancelText = savedInstanceState.GetString(nameof(cancelText));
				clearText = savedInstanceState.GetString(nameof(clearText));
				// FromBinary reverses the ToBinary values written in OnSaveInstanceState, which
				// keeps each DateTime's Kind along with its ticks.
				dateTime = DateTime.FromBinary(savedInstanceState.GetLong(nameof(dateTime)));
				minDate = DateTime.FromBinary(savedInstanceState.GetLong(nameof(minDate)));
				maxDate = DateTime.FromBinary(savedInstanceState.GetLong(nameof(maxDate)));
			}
			SetStyle(DialogFragmentStyle.NoTitle, AppConfig.AppThemeLight ? Resource.Style.DialogThemeLight : Resource.Style.DialogThemeDark);
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			outState.PutString(nameof(cancelText), cancelText);
			outState.PutString(nameof(clearText), clearText);
			outState.PutLong(nameof(dateTime), dateTime.ToBinary());
			outState.PutLong(nameof(minDate), minDate.ToBinary());
			outState.PutLong(nameof(maxDate), maxDate.ToBinary());
		}
	}
}
