/*
 * Shows a list of strings in a centred dialog fragment with no title bar and reports the tapped
 * row's index through OnSelect. The dialog keeps its title and items across recreation:
 * OnSaveInstanceState writes them to the bundle and OnCreate reads them back. OnCreateView then
 * binds them to a ListView through PickerViewAdapter, which fills one row per string and hides the
 * separator on the last row.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
	/// <summary>
	/// Диалоговое окно PickerView
	/// </summary>
	public class PopupPickerViewDialog : DialogFragment
	{
		List<String> items;
		String title;

		public delegate void eOnSelect(int index);
		public event eOnSelect OnSelect;

		ListView lvPickerView;

		//Конструктор
		public PopupPickerViewDialog(String title, List<String> items)
		{
			this.title = title;
			this.items = items;
		}

		/// <summary>
		/// The parameterless constructor lets Android recreate the fragment; title and items then
		/// come from the saved bundle in OnCreate.
		/// </summary>
		public PopupPickerViewDialog()
		{
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// This runs only on recreation. It replaces the constructor's values with those saved
			// in OnSaveInstanceState, keyed by the field names.
			if (savedInstanceState != null)
			{
				title = savedInstanceState.GetString(nameof(title));
				items = new List<String>(savedInstanceState.GetStringArrayList(nameof(items)));
			}
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			outState.PutString(nameof(title), title);
			outState.PutStringArrayList(nameof(items), items);
		}

		/// <summary>
		/// Вывод диалога на экран
		/// </summary>
		public void Show(Activity context)
		{
			// Adds the dialog through a new fragment transaction with an empty tag.
			Show(context.FragmentManager.BeginTransaction(), string.Empty);
		}

		// создание диалога
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			base.OnCreateView(inflater, container, savedInstanceState);
			var view = inflater.Inflate(Resource.Layout.PickerViewDialog, container, false);

			// сопоставляем с элементами на экране
			lvPickerView = view.FindViewById<ListView>(Resource.Id.lvPickerView);
			TextView lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);

			// задаем текстовки и размеры шрифтов
			Util.SetTextFontBold(lblTitle);
			lblTitle.Text = title;

			// ставим список
			lvPickerView.Adapter = new PickerViewAdapter(inflater, items);

			lvPickerView.ItemClick += OnItemClick;
			return view;
		}

		// событие при выборе элемента списка
		protected void OnItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// With no subscriber a tap does nothing and the dialog stays open; with one, the
			// handler runs before Dismiss.
			if (OnSelect != null)
			{
				OnSelect(e.Position);
				this.Dismiss();
			}
		}

		// событие при создании активити
		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			// очищаем стили - убираем кнопки и заголовки
			Dialog.Window.RequestFeature(WindowFeatures.NoTitle);

			Dialog.Window.SetGravity(GravityFlags.Center);
			Dialog.SetCanceledOnTouchOutside(true);
			Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

			// The base call comes last because DialogFragment sets the dialog's content here, and
			// RequestFeature must be called before that.
			base.OnActivityCreated(savedInstanceState);
		}

		// событие после создания активити
		public override void OnStart()
		{
			base.OnStart();
			// The wrap-content size is applied in OnStart, after the dialog window has been laid
			// out.
			Dialog.Window.SetLayout(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
			Dialog.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);
		}
	}

	/// <summary>
	/// Адаптер для отображения списка строк в диалоге
	/// </summary>
	public class PickerViewAdapter : BaseAdapter<String>
	{
		readonly List<String> items;
		readonly LayoutInflater inflater;

		// конструктор
		public PickerViewAdapter(LayoutInflater inflater, List<String> items)
		{
			this.inflater = inflater;
			this.items = items;
		}

		// получить Id по номеру записи
		public override long GetItemId(int position)
		{
			// The row position doubles as its id, so ids run from 0 to Count-1.
			return position;
		}

		// получить запись
		public override String this[int position]
		{
			get { return items[position]; }
		}

		// количество записей
		public override int Count
		{
			get { return items.Count; }
		}

		// вывод данных в строку списка
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			// Запись
			var item = items[position];
			// Reuses a recycled row when the list passes one; otherwise inflates a new row with no
			// parent.
			var view = convertView ?? inflater.Inflate(Resource.Layout.PickerViewRow, null);

			// Выводим текст
			TextView lblTitleName = view.FindViewById<TextView>(Resource.Id.lblTitle);
			// Font and size are set on every call, because a recycled row may come from any
			// position.
			Util.SetTextFont(lblTitleName);
			lblTitleName.TextSize = 16;
			// The separator below is shown only when position < Count-1: with three items, rows 0
			// and 1 get it and row 2 does not.
			lblTitleName.Text = item;

			// разделительная линия
			view.FindViewById<TextView>(Resource.Id.vLine1).SetVisible(position < items.Count - 1, true);
			return view;
		}
	}
}
