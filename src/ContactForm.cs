/*
 * Shows the contacts for the current city, downloaded from an API, and lets the user open a
 * contact on a map or dial it. ContactListForm fetches the list in DownloadContactAsync, both on
 * creation and on each refresh tap, and wraps every request in StartRefreshAnimation and
 * StopRefreshAnimation. Those two methods swap the spinner, the list and the empty-list label. The
 * form passes the same List instance to ContactListAdapter, which binds one row per contact.
 * Tapping a row reads that shared list by position and opens a dialog with map and call actions.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
	/// <summary>
	/// Binds each Contact to a contact_form_item row, reusing convertView when the ListView
	/// supplies one so a layout is inflated only for new rows.
	/// </summary>
	public class ContactListAdapter : BaseAdapter<Contact>
	{
		List<Contact> items;
		Activity context;

		public ContactListAdapter(Activity context, List<Contact> items)
		{
			this.context = context;
			this.items = items;
		}

		/// <summary>
		/// The row position doubles as the item id, so ids change if the list order changes.
		/// </summary>
		public override long GetItemId(int position) { return position; }

		public override Contact this[int position] { get { return items[position]; } }

		public override int Count { get { return items.Count; } }

		public override void NotifyDataSetChanged() { base.NotifyDataSetChanged(); }

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var item = items[position];
			View view = convertView;
			if (view == null) 
			{
				view = context.LayoutInflater.Inflate(Resource.Layout.contact_form_item, null);
			}
			var nameView = view.FindViewById<TextView>(Resource.Id.lblName);
			var phoneView = view.FindViewById<TextView>(Resource.Id.lblPhone);
			var descriptionView = view.FindViewById<TextView>(Resource.Id.lblDescription);
			Util.SetTextFont(false, AppConfig.CaptionTextFont, nameView); 
			Util.SetTextFont(phoneView, descriptionView);
			nameView.Text = item.Name;
			phoneView.Text = item.Phone;
			// Gone rather than Invisible, so an empty phone or description takes no vertical space
			// in the row.
			phoneView.Visibility = string.IsNullOrEmpty(item.Phone) ? ViewStates.Gone : ViewStates.Visible;
			descriptionView.Text = item.Description;
			descriptionView.Visibility = string.IsNullOrEmpty(item.Description) ? ViewStates.Gone : ViewStates.Visible;
			// The bottom separator appears only under the last row, and the top separator only
			// from the second row on when the config enables separators, so no line sits above the
			// first item.
			view.FindViewById<TextView>(Resource.Id.lblSeparatorLastItem).SetVisible(position == items.Count - 1, true);
			view.FindViewById<TextView>(Resource.Id.lblSeparator).SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);
			return view;
		}
	}

	[Activity(Label = "Контакты", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
	public class ContactListForm : Activity 
	{
		/// <summary>
		/// Static reference to the live form, assigned after the first download has been started.
		/// </summary>
		public static ContactListForm self;
		private List<Contact> contactList;
		private ListView lvContact;
		private ImageView btnRefresh;
		private ImageView pbRefresh;
		private TextView lblEmptyList;
		/// <summary>
		/// Set while a tap is being handled, so taps arriving during the next 1.5 seconds are
		/// ignored.
		/// </summary>
		private bool clickItem;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.contact_form);
			//
			if (Util.IsLight(AppColor.StatusBarBG))
			{
				// On SDK levels above 23 a light status bar gets dark icons through the flag.
				// Older levels darken the bar colour instead, so the default light icons stay
				// readable.
				if ((int)Build.VERSION.SdkInt > 23)
				{
					Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
				}
				else
				{
					Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
				}
			}
			Util.UtilContext = this;
			var btnClose = FindViewById<Button>(Resource.Id.btnClose);
			btnRefresh = FindViewById<ImageView>(Resource.Id.btnRefresh);
			pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
			lvContact = FindViewById<ListView>(Resource.Id.lvContact);
			lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
			pbRefresh.SetColor(AppColor.FormTextListView);
			Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnClose);
			Util.SetTextFont(lblEmptyList);
			if (AppConfig.CaptionImageBG)
			{
				FindViewById<ImageView>(Resource.Id.imgCaptionBG).Visibility = ViewStates.Visible;
			}
			btnClose.Text = UtilShared.ToUpper("Контакты", AppConfig.CaptionTextUpper);
			lblEmptyList.Text = "Список контактов пуст";
			btnClose.Click += (sender, e) => 
			{
				Finish();
			};
			btnRefresh.Click += (sender, e) =>
			{
				DownloadContactAsync();
			};
			// Not awaited. Failures of the API call are caught inside DownloadContactAsync, and
			// the finally block always restores the refresh button.
			DownloadContactAsync();
			self = this;
		}

		private async Task DownloadContactAsync()
		{
			StartRefreshAnimation();
			try
			{
				try
				{
					contactList = await ApiOtherWorker.GetContactListAsync(AppSettings.CityId); 
				}
				catch
				{
					// Any failure is treated like an empty answer. The early return leaves the
					// previous adapter in place, but StopRefreshAnimation then hides the list and
					// shows the empty label.
					contactList = null;
				}
				if (contactList == null)
					return;
				lvContact.Adapter = new ContactListAdapter(this, contactList);
				// Removing the handler before adding it keeps exactly one subscription, however
				// many times the list is refreshed.
				lvContact.ItemClick -= listView_ItemClick;
				lvContact.ItemClick += listView_ItemClick;
			}
			finally
			{
				StopRefreshAnimation();
			}
		}

		private void StartRefreshAnimation()
		{
			lblEmptyList.Visibility = ViewStates.Gone;
			lvContact.Visibility = ViewStates.Gone;
			pbRefresh.StartProgressBar();
			btnRefresh.Visibility = ViewStates.Gone;
		}

		public void StopRefreshAnimation()
		{
			pbRefresh.StopProgressBar();
			btnRefresh.Visibility = ViewStates.Visible;
			// A null list and an empty list both count as empty: the list is hidden and only the
			// label is shown.
			lvContact.Visibility = contactList == null || contactList.Count == 0 ? ViewStates.Gone : ViewStates.Visible;
			lblEmptyList.Visibility = contactList == null || contactList.Count == 0 ? ViewStates.Visible : ViewStates.Gone;
		}

		private async void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			if (clickItem)
			{
				return;
			}
			clickItem = true;
			try
			{
				var contact = contactList[e.Position];
				OpenContact(contact.Name, contact.Phone, contact.MapSearch);
			}
			finally
			{
				// The delay runs in finally, so the guard resets 1.5 seconds after each tap even
				// if opening the contact throws.
				await Task.Delay(1500);
				clickItem = false;
			}
		}

		private void OpenContact(string name, string phone, string mapSearch)
		{
			// A contact with neither a phone nor a map query opens nothing when tapped.
			if (!string.IsNullOrEmpty(phone) || !string.IsNullOrEmpty(mapSearch))
			{
				var fragmentTransaction = FragmentManager.BeginTransaction();
				var dialog = new PopupOpenContactDialog(name, "Открыть место на карте", "Осуществить вызов", "Отмена", mapSearch, phone);
				dialog.OnMaps += () => 
				{
					try
					{
						Util.OpenMapsApp(mapSearch, this);
					}
					catch
					{
						Util.ToastShow("Не удается отобразить место на карте", ToastLength.Short, this);
					}
				};
				dialog.OnPhone += () => 
				{
					try
					{
						string strUri = string.Empty;
						// Builds a dial string from a leading '+' and the digits, adding '+' when
						// the number starts with 7. For example, "7 (912) 345-67-89" becomes
						// "+79123456789", and "+7-912" becomes "+7912". An empty phone throws here
						// and ends in the toast.
						if (phone[0] == '7')
						{
							strUri += "+";
						}
						for (int i = 0; i < phone.Length; i++) 
						{
							if (i == 0 && phone[i] == '+')
							{
								strUri += phone[i].ToString();
							}
							else if (phone[i] >= '0' && phone[i] <= '9')
							{
								strUri += phone[i].ToString();
							}
						}
						var uri = Android.Net.Uri.Parse(string.Format("tel:{0}", strUri));
						// ActionView with a tel: URI opens the dialer with the number filled in,
						// rather than placing the call.
						var intent = new Intent(Intent.ActionView, uri);
						StartActivity(intent);
					}
					catch
					{
						Util.ToastShow("Не удается вызвать номер", ToastLength.Short, this);
					}
				};
				// The dialog cannot be dismissed by back or an outside tap, so the user must
				// choose one of its buttons.
				dialog.Cancelable = false;
				dialog.Show(fragmentTransaction, "dialog fragment");
			}
		}
	}
}
