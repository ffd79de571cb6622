/*
 * Hosts the app's main tab screen and drives startup from it: it builds the tabs from the external
 * config, waits for the local database and a chosen region, then refreshes catalog data and images
 * in the background. Init, auth, basket and order-type notifications arrive through events on
 * AppDelegate.Sender. While the screen is paused they are only recorded in flags, and they are
 * replayed on resume. Push notifications and other incoming intents are routed to the profile tab
 * group through LocalActivityManager. Results from the online-pay and order-send screens come back
 * through OnActivityResult. The image download path reports each new file through IProgress so
 * that UI refreshes happen on the main thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

using Newtonsoft.Json;

namespace DeliveryMobile
{
	[Activity(Label = "Главный экран", Name = "com.melvanor.dm.alvavio.TabHostForm", LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait, Exported = false)]
	[IntentFilter(new[] { "GroupListForm" }, Categories = new[] { "android.intent.category.DEFAULT" })]
	[Obsolete]
	public class TabHostForm : TabActivity
	{
		// Passed to StartForm.LoadBackgroundDataAsync on each init pass. It is cleared when the
		// user declines a recommended update, so later passes in this activity skip that prompt.
		private bool IsCheckRecommendedUpdate = true;
		// Request code for OrderSendNewForm. OnActivityResult uses it to show the send outcome. It
		// is also reused when a paid order is forwarded on to sending.
		private const int REQUESTCODE_ORDER_SEND_NEW = 3;
		// Request code for OnlinePayForm. A successful result carries the serialized OrderRequest,
		// which is then handed to the order-send screen.
		private const int REQUESTCODE_ONLINE_PAY = 4;

		private TabHost host;
		// Set in OnCreate only when a push launched this activity with the "reload" extra.
		// RestoreSavedStateIfNeeded then opens the push target once.
		private bool pushForm;
		private Message message;

		// True during the two-second window after the first back press. A second press inside that
		// window exits.
		private bool isCloseable;
		// Lazily created by RunTimerCloaseApp and reused by later back presses. OnDestroy cancels
		// it, so a pending delay ends without touching the flag.
		private CancellationTokenSource timerCloseApp;

		// Gate for the event handlers below. While it is false, each event only sets its matching
		// deferred flag.
		private bool isFormVisible;
		// Deferred flags, one per event, that record an event received while the screen was
		// paused. OnResumeForm replays them.
		private bool isAppInitStart;
		private bool isAppInitFinish;
		private bool isUpdateAuth;
		private bool isUpdateBasketCount;
		private bool isChangeOrderType;
		// Snapshot of AppConfig.External taken in OnCreate. RestoreSavedStateIfNeeded and
		// ShowPopupDialog read it, while other methods read AppConfig.External live.
		private ConfigExternal configExternal;
		// Prevents AppInitFinish from starting a second background refresh while one is still
		// running. LoadBackgroundData resets it in a finally block.
		private bool isLoadBackgroundProcessing;

		protected override void OnResume()
		{
			base.OnResume();
			// Replays any events that were deferred while the screen was hidden.
			OnResumeForm();
		}

		protected override void OnPause()
		{
			base.OnPause();
			// Marks the form hidden, so later events are deferred rather than run against a paused
			// UI.
			OnStopForm();
		}

		protected override void OnDestroy()
		{
			// Cancelling makes a pending Task.Delay in RunTimerCloaseApp throw, so that method
			// returns without writing to a destroyed activity.
			if (timerCloseApp != null)
			{
				timerCloseApp.Cancel();
				timerCloseApp.Dispose();
				timerCloseApp = null;
			}

			// The handlers are attached to the shared AppDelegate.Sender, which outlives this
			// activity. Without this step, later events would keep calling into a destroyed
			// instance.
			UnSubscribeEvent();

			base.OnDestroy();
		}

		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);
			switch (requestCode)
			{
				case REQUESTCODE_ORDER_SEND_NEW:
					{
						// A result without data carries no message to show, so nothing is done in
						// that case.
						if (data == null)
						{
							return;
						}
						// Only a cancelled send reports a problem here. The extras supply the text
						// and whether the dialog offers a call option.
						if (resultCode == Result.Canceled)
						{
							string paramMessage = data.GetStringExtra("paramMessage");
							bool paramIsCall = data.GetBooleanExtra("paramIsCall", false);
							Util.ShowPopupDialog(this, "Отправка заказа", paramMessage, paramIsCall);
						}
						break;
					}
				case REQUESTCODE_ONLINE_PAY:
					{
						if (data == null)
						{
							return;
						}
						if (resultCode == Result.Ok)
						{
							// A successful payment is chained straight into sending. That result
							// then comes back through the REQUESTCODE_ORDER_SEND_NEW branch above.
							var orderRequest = JsonConvert.DeserializeObject<OrderRequest>(data.GetStringExtra("paramOrderRequest"));
							if (orderRequest != null)
							{
								OrderSendNewForm.Show(this, REQUESTCODE_ORDER_SEND_NEW, orderRequest);
							}
						}
						else
						{
							// Any result other than Ok is treated as a failed payment and shows
							// the returned message.
							string paramMessage = data.GetStringExtra("paramMessage");
							bool paramIsCall = data.GetBooleanExtra("paramIsCall", false);
							Util.ShowPopupDialog(this, "Оплата заказа", paramMessage, paramIsCall);
						}
						break;
					}
			}
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// A push is only acted on when its extras yield a message with both a title and a
			// body.
			if (Intent.Extras != null)
			{
				message = MyFirebaseMessagingService.GetMessageExtras(Intent.Extras);
				if (message != null && UtilShared.IsNotNull(message.Title) && UtilShared.IsNotNull(message.Body))
				{
					var reload = Intent.GetBooleanExtra("reload", false);
					// Without the "reload" extra, the activity finishes and StartForm is started
					// with the same extras and SingleTop|ClearTop, so the push goes through the
					// normal launch path. Returning here skips all the setup below.
					if (!reload)
					{
						// перезапуск при новом push-уведомлении
						this.Finish();
						var intent = new Intent(this, typeof(StartForm));
						intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
						intent.PutExtras(Intent.Extras);
						StartActivity(intent);
						return;
					}

					// Reached only on the reload pass. The push is opened later by
					// RestoreSavedStateIfNeeded, after the tabs exist.
					pushForm = true;
				}
			}

			configExternal = AppConfig.External;

			SetContentView(Resource.Layout.tabHostForm);

			// On a light status bar color, SDK 24 and above get dark icons through the
			// light-status-bar flag. SDK 23 and below get a darkened bar color instead.
			if (Util.IsLight(AppColor.StatusBarBG))
			{
				if ((int)Build.VERSION.SdkInt > 23)
				{
					Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar; // Тёмные иконки
				}
				else
				{
					Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));                        // Статус-бар на на Android-версиях ниже 6.0 тёмный
				}
			}

			host = (TabHost)FindViewById(Android.Resource.Id.TabHost);
			// TabHost needs the LocalActivityManager before any tab whose content is an activity
			// intent can be added.
			host.Setup(LocalActivityManager);
			// Removing the handler before adding it keeps a single subscription even if this setup
			// runs more than once.
			host.TabChanged -= host_TabChanged;
			host.TabChanged += host_TabChanged;

			UpdateTabList();

			// Pre-set so the basket badge counts as pending. It stays pending until an
			// OnChangeBasket event or a resume calls UpdateBasketCountIfNeeded.
			isUpdateBasketCount = true;
			SubscribeEvent();

			// With no local database yet, setup stops after asking to download. AppInitStart and
			// then AppInitFinish arrive later as events.
			if (!AppSettings.DbIsInit)
			{
				ShowDownloadNotification(this);
				return;
			}

			// The database already exists, so this finishes init directly without waiting for an
			// event.
			AppInitFinish();
			UpdateBasketCount();
			RestoreSavedStateIfNeeded();
		}

		// Reopens an interrupted payment or send, or else the pending push target.
		private void RestoreSavedStateIfNeeded()
		{
			// Crash restore only applies when orders are sent asynchronously and
			// OrderSendCrashRestore is on. A saved online-pay state wins over a saved send state.
			if (configExternal.SendOrderAsync)
			{
				if (configExternal.OrderSendCrashRestore)
				{
					var onlinePayState = AppSettings.OnlinePaySavedState;
					if (onlinePayState?.OrderRequest != null)
					{
						OnlinePayForm.Restore(this, REQUESTCODE_ONLINE_PAY, onlinePayState.OrderRequest);
						// Returning here means that a pending push is not opened on this pass.
						return;
					}
				}
				if (configExternal.OrderSendCrashRestore)
				{
					var sendState = AppSettings.OrderSendSavedState;
					if (sendState?.OrderRequest != null)
					{
						OrderSendNewForm.Restore(this, REQUESTCODE_ORDER_SEND_NEW, sendState.OrderRequest);
						return;
					}
				}
			}
			// Only the reload pass of a push launch reaches this with pushForm set.
			if (pushForm && message != null)
			{
				PushForm(message);
			}
		}

		private void host_TabChanged(object sender, TabHost.TabChangeEventArgs e)
		{
			// Recolors every indicator, so exactly the current tab shows as selected.
			for (int i = 0; i < host.TabWidget.TabCount; i++)
			{
				TabIndicatorSelect(host.TabWidget.GetChildAt(i), i == host.CurrentTab);
			}
		}

		// Attached to every tab indicator except the basket one. The indicator's own click
		// listener is replaced, so switching tabs is done by hand here.
		private void tabIndicator_Click(object sender, EventArgs e)
		{
			// The tag was stored with SetIdentity in GetTabIndicatorView, and it equals the tab
			// content's class name.
			string tag = (sender as View).GetIdentity();
			int tabIndex = host.GetTabIndexByTag(tag);
			if (tabIndex == -1) { return; }

			// A tap on another tab switches to it and recolors the indicators. Only a second tap
			// on the tab that is already current goes on to close that group's child screens.
			if (host.CurrentTab != tabIndex)
			{
				host.CurrentTab = tabIndex;
				host_TabChanged(sender, null);
				return;
			}

			FinishAllActivityByTabs(tag);
		}

		// Rebuilds every tab from AppConfig.External.TabList, in list order. Unknown names are
		// skipped.
		private void UpdateTabList()
		{
			host.ClearAllTabs();

			foreach (string tab in AppConfig.External.TabList)
			{
				Type tCls = null;
				TabHost.TabSpec ts = null;
				switch (tab)
				{
					// Each tab spec is tagged with its content class name.
					// FinishAllActivityByTabs, UpdateBasketBadget and the intent routing look tabs
					// up by that name.
					case "loyality":
						tCls = typeof(LoyalityForm);
						ts = host.NewTabSpec(tCls.Name);
						ts.SetIndicator(GetTabIndicatorView(host.Context, tCls.Name, "Домой", Resource.Drawable.tabInd_home));
						ts.SetContent(new Intent().SetClass(this, tCls));
						host.AddTab(ts);
						// The indicator just added is the last child of the TabWidget. The -= then
						// += pair keeps one handler on it.
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click -= tabIndicator_Click;
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click += tabIndicator_Click;
						break;
					case "menu":
						tCls = typeof(GroupListActivityGroup);
						ts = host.NewTabSpec(tCls.Name);
						ts.SetIndicator(GetTabIndicatorView(host.Context, tCls.Name, "Меню", Resource.Drawable.tabInd_menu));
						ts.SetContent(new Intent().SetClass(this, tCls));
						host.AddTab(ts);
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click -= tabIndicator_Click;
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click += tabIndicator_Click;
						break;
					case "profile":
						tCls = typeof(MenuActivityGroup);
						ts = host.NewTabSpec(tCls.Name);
						ts.SetIndicator(GetTabIndicatorView(host.Context, tCls.Name, "Профиль", Resource.Drawable.tabInd_menu2));
						ts.SetContent(new Intent().SetClass(this, tCls));
						host.AddTab(ts);
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click -= tabIndicator_Click;
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click += tabIndicator_Click;
						break;
					// The basket indicator is given no Click handler, so it keeps the widget's own
					// tab switching. A repeated tap on it never calls FinishAllActivityByTabs.
					case "basket":
						tCls = typeof(BasketForm);
						ts = host.NewTabSpec(tCls.Name);
						ts.SetIndicator(GetTabIndicatorView(host.Context, tCls.Name, "Корзина", Resource.Drawable.tabInd_basket));
						ts.SetContent(new Intent().SetClass(this, tCls));
						host.AddTab(ts);
						break;
					case "about":
						tCls = typeof(AboutActivityGroup);
						ts = host.NewTabSpec(tCls.Name);
						ts.SetIndicator(GetTabIndicatorView(host.Context, tCls.Name, "Контакты", Resource.Drawable.tabInd_about));
						ts.SetContent(new Intent().SetClass(this, tCls));
						host.AddTab(ts);
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click -= tabIndicator_Click;
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click += tabIndicator_Click;
						break;
					// Shares the "Контакты" title and icon with "about", but hosts AboutWebForm
					// rather than an activity group.
					case "aboutweb":
						tCls = typeof(AboutWebForm);
						ts = host.NewTabSpec(tCls.Name);
						ts.SetIndicator(GetTabIndicatorView(host.Context, tCls.Name, "Контакты", Resource.Drawable.tabInd_about));
						ts.SetContent(new Intent().SetClass(this, tCls));
						host.AddTab(ts);
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click -= tabIndicator_Click;
						host.TabWidget.GetChildAt(host.TabWidget.TabCount - 1).Click += tabIndicator_Click;
						break;
				}
			}

			// Always selects the first tab after a rebuild. This needs at least one recognized
			// entry in TabList, because GetChildAt(0) is otherwise null.
			host.SetCurrentTabByTag(host.TabWidget.GetChildAt(0).GetIdentity());
			// Called explicitly so the indicator colors are set even when the selection does not
			// change.
			host_TabChanged(host, null);
		}

		// Shows a startup error dialog titled "Запуск приложения" with only a "Повторить" button.
		private void ForceClose(string message = null)
		{
			var dlg = new PopupSimpleDialog("Запуск приложения", message, null, "Повторить", null);
			dlg.Show(this);
		}

		// Blocking agreement dialog (Cancelable false). Accepting stores the current agreement
		// text, so ShowPopupDialog skips it until the config text changes.
		private void ShowUserAgreement()
		{
			var dialog = new PopupUserAgreementDialog("Соглашение", AppConfig.External.UserAgreement, "Согласен");
			dialog.OnAccept -= dialog_OkClick;
			dialog.OnAccept += dialog_OkClick;
			dialog.Cancelable = false;
			dialog.Show(this);

			void dialog_OkClick()
			{
				AppSettings.UserAgreement = AppConfig.External.UserAgreement;
			}
		}

		private void ShowUpdateNotification(string message, bool isRecommended)
		{
			// Passing isRecommended adds a "Не сейчас" button. Without it the dialog offers only
			// "Обновить", which makes the update mandatory from the user's side.
			var dialog = new PopupSimpleDialog("Обновление", message, "Обновить", null, isRecommended ? "Не сейчас" : null);
			dialog.OtherClick -= dialog_OtherClick;
			dialog.OtherClick += dialog_OtherClick;
			dialog.OkClick -= dialog_OkClick;
			dialog.OkClick += dialog_OkClick;
			dialog.Show(this);

			// Declining turns off the recommended-update check and restarts init, so the next pass
			// does not ask again.
			void dialog_OtherClick()
			{
				IsCheckRecommendedUpdate = false;
				AppDelegate.Sender?.RaiseEventAppInitStart();
			}

			void dialog_OkClick()
			{
				// The update link depends on the store this build reports. With no link, the
				// handler returns and init is not finished.
				string url = UtilShared.GetUpdateLink(Util.GetAppStore(this));
				if (UtilShared.IsNull(url))
				{
					return;
				}

				try
				{
					// If no activity can open the link, the failure is caught and shown as a
					// toast. Init is finished afterwards either way.
					StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
				}
				catch
				{
					Util.ToastShow("Не удается обновить приложение. Попробуйте удалить приложение и установить его заново", 0, this);
				}
				AppDelegate.Sender?.RaiseEventAppInitFinish();
			}
		}

		// Inflates one indicator view. The tag stored on the view is what click handling and the
		// basket badge lookup read back later.
		private View GetTabIndicatorView(Context context, string tag, string title, int icon)
		{
			View tabIndicator = LayoutInflater.From(context).Inflate(Resource.Layout.tabhost, null);

			tabIndicator.SetIdentity(tag);
			((ImageView)tabIndicator.FindViewById(Resource.Id.image)).SetImageResource(icon);
			var textView = (TextView)tabIndicator.FindViewById(Resource.Id.title);
			textView.Text = title;
			Util.SetTextFontBold(textView);
			// The badge starts hidden. UpdateBasketBadget shows it when the count is above zero.
			tabIndicator.FindViewById<TextView>(Resource.Id.badgetCount).Visibility = ViewStates.Gone;
			// A transparent TabBarBG falls back to the list bottom panel color.
			tabIndicator.FindViewById<RelativeLayout>(Resource.Id.layoutMain).SetBackgroundColor(Util.IsTransparent(AppColor.TabBarBG) ? AppColor.ListViewBottomPanelBG : AppColor.TabBarBG);
			return tabIndicator;
		}

		// Colors an indicator's icon and title. A transparent theme color falls through to the
		// next fallback.
		private void TabIndicatorSelect(View view, bool isSelected)
		{
			var image = (ImageView)view.FindViewById(Resource.Id.image);
			var text = (TextView)view.FindViewById(Resource.Id.title);
			if (isSelected)
			{
				// Selected: TabBarItemSelect, or ButtonSelectBG when that color is transparent, at
				// full opacity.
				Color imageColor = Util.IsTransparent(AppColor.TabBarItemSelect) ? AppColor.ButtonSelectBG : AppColor.TabBarItemSelect;
				image.SetColorFilter(imageColor);
				image.Alpha = 1.0f;
				text.SetTextColor(imageColor);
				text.Alpha = 1.0f;
				return;
			}

			// Unselected: TabBarItem, else ListViewBottomPanelText, else FormTextListView, at 40%
			// opacity.
			Color imageColorUnselect = Util.IsTransparent(AppColor.TabBarItem) ? (Util.IsTransparent(AppColor.ListViewBottomPanelText) ? AppColor.FormTextListView : AppColor.ListViewBottomPanelText) : AppColor.TabBarItem;
			image.SetColorFilter(imageColorUnselect);
			image.Alpha = 0.4f;
			text.SetTextColor(imageColorUnselect);
			text.Alpha = 0.4f;
		}

		// A null tag closes the child screens of all three activity groups. A group's class-name
		// tag closes only that group. Any other tag, such as basket or loyalty, does nothing.
		public void FinishAllActivityByTabs(string tag = null)
		{
			Activity activity;
			if (tag == null || tag == typeof(GroupListActivityGroup).Name)
			{
				// GetActivity returns null when the tab has never been opened or is not in
				// TabList. Such groups are skipped.
				activity = LocalActivityManager.GetActivity(typeof(GroupListActivityGroup).Name);
				if (activity != null)
				{
					(activity as GroupListActivityGroup).FinishChildActivity();
				}
			}

			if (tag == null || tag == typeof(MenuActivityGroup).Name)
			{
				activity = LocalActivityManager.GetActivity(typeof(MenuActivityGroup).Name);
				if (activity != null)
				{
					(activity as MenuActivityGroup).FinishChildActivity();
				}
			}

			if (tag == null || tag == typeof(AboutActivityGroup).Name)
			{
				activity = LocalActivityManager.GetActivity(typeof(AboutActivityGroup).Name);
				if (activity != null)
				{
					(activity as AboutActivityGroup).FinishChildActivity();
				}
			}
		}

		// Reads the basket count from the database and shows it on the basket tab.
		private void UpdateBasketCount()
		{
			int count = DatabaseHelper.GetBasketCount();
			UpdateBasketBadget(count);
		}

		private void UpdateBasketBadget(int count)
		{
			// Looks up the TabHost again rather than using the field.
			TabHost host = (TabHost)FindViewById(Android.Resource.Id.TabHost);

			View tabView = null;
			// Finds the basket indicator by its stored tag. When there is no basket tab the method
			// does nothing.
			for (int i = 0; i < host.TabWidget.TabCount; i++)
			{
				if (host.TabWidget.GetChildAt(i).GetIdentity() == typeof(BasketForm).Name)
				{
					tabView = host.TabWidget.GetChildAt(i);
				}
			}

			if (tabView == null) { return; }

			// A zero count hides the badge. Any other count shows it as text, so 3 items display
			// as "3".
			if (count == 0)
			{
				tabView.FindViewById<TextView>(Resource.Id.badgetCount).Visibility = ViewStates.Gone;
				return;
			}

			tabView.FindViewById<TextView>(Resource.Id.badgetCount).Visibility = ViewStates.Visible;
			((TextView)tabView.FindViewById(Resource.Id.badgetCount)).Text = count.ToString();
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);

			// Explicit navigation requests in "paramShowActivity" are handled before any push
			// payload. Each matched target returns early.
			var param = intent.GetStringExtra("paramShowActivity");
			if (param != null)
			{
				if (param == typeof(GroupListActivityGroup).Name)
				{
					((TabHost)FindViewById(Android.Resource.Id.TabHost)).SelectTabByTag(param);
					return;
				}

				// History targets live inside the profile group (MenuActivityGroup). The tab is
				// selected first so the group activity exists before it is asked to navigate.
				if (param == typeof(HistoryListForm).Name)
				{
					((TabHost)FindViewById(Android.Resource.Id.TabHost)).SelectTabByTag(typeof(MenuActivityGroup).Name);
					MenuActivityGroup menuActivityGroup = (MenuActivityGroup)LocalActivityManager.GetActivity(typeof(MenuActivityGroup).Name);
					if (menuActivityGroup != null)
					{
						menuActivityGroup.ShowHistoryList();
					}
					return;
				}

				if (param == typeof(HistoryForm).Name)
				{
					((TabHost)FindViewById(Android.Resource.Id.TabHost)).SelectTabByTag(typeof(MenuActivityGroup).Name);
					MenuActivityGroup menuActivityGroup = (MenuActivityGroup)LocalActivityManager.GetActivity(typeof(MenuActivityGroup).Name);
					if (menuActivityGroup != null)
					{
						History history = null;
						// A missing or unparsable "paramHistory" extra is treated as no history,
						// which falls back to showing the history list.
						try
						{
							string historyStr = intent.GetStringExtra("paramHistory");
							if (UtilShared.IsNotNull(historyStr))
							{
								history = JsonConvert.DeserializeObject<History>(historyStr);
							}
						}
						catch
						{
							history = null;
						}
						if (history != null)
						{
							menuActivityGroup.ShowHistory(history);
						}
						else
						{
							menuActivityGroup.ShowHistoryList();
						}
					}
					return;
				}

				if (param == typeof(BasketForm).Name)
				{
					((TabHost)FindViewById(Android.Resource.Id.TabHost)).SelectTabByTag(param);
					return;
				}
			}
			// Because the activity uses SingleTask, a push that arrives while it exists comes here
			// rather than to OnCreate. Only messages with both a title and a body are shown.
			if (intent.Extras != null)
			{
				var message = MyFirebaseMessagingService.GetMessageExtras(intent.Extras);
				if (message != null && UtilShared.IsNotNull(message.Title) && UtilShared.IsNotNull(message.Body))
				{
					PushForm(message);
					return;
				}
			}
		}

		// Opens the profile tab group at the screen that matches the push type. Types other than
		// order, balance and news only switch the tab.
		private async void PushForm(Message message)
		{
			// For balance pushes, the customer profile is refreshed from the server before the
			// screen is shown.
			if (message.Type == "balance")
			{
				await UpdateCustomer();
			}

			TabHost host = (TabHost)FindViewById(Android.Resource.Id.TabHost);
			host.SelectTabByTag(typeof(MenuActivityGroup).Name);
			var menuActivityGroup = (MenuActivityGroup)LocalActivityManager.GetActivity(typeof(MenuActivityGroup).Name);
			switch (message.Type)
			{
				case "order":
					History history = null;
					// A missing or empty OrderId skips the local lookup and leads to the history
					// list.
					if (message.OrderId.HasValue && message.OrderId != Guid.Empty)
					{
						history = await DatabaseHelper.GetHistoryAsync(message.OrderId.Value);
					}
					if (history != null)
					{
						message.OrderState = message.OrderState;
						message.OrderStatus = message.OrderStatus;
						// Appends the local order number and status to the title. For example,
						// title "Order", number 125 and status "Ready" become "Order №125 -
						// Ready".
						message.Title = message.Title + " " + "№" + history.Number + " - " + message.OrderStatus;
						menuActivityGroup?.ShowHistory(history, message);
					}
					else
					{
						// In this branch history is null, so the list is always opened with the
						// push message.
						menuActivityGroup?.ShowHistoryList(history == null ? message : null);
					}
					break;
				case "balance":
					// With bonus history disabled, the balance push only switches to the profile
					// tab.
					if (AppConfig.External.BonusHistoryDisable)
					{
						break;
					}

					menuActivityGroup?.ShowBonusInfo();
					break;
				case "news":
					menuActivityGroup?.ShowMessageList(message);
					break;
			}
		}

		// Fetches the customer by phone and customer id. Only a response with a non-empty Id is
		// saved and announced through the profile and basket events.
		private static async Task UpdateCustomer()
		{
			var response = await ApiDeliveryWorker.Bonus.GetCustomer(AppSettings.OwnerPhoneFull, AppSettings.BonusSystem.CustomerId);
			if (response != null)
			{
				if (response.Id != Guid.Empty)
				{
					SaveProfile(response);
					AppDelegate.Sender?.RaiseEventChangeProfile();
					AppDelegate.Sender?.RaiseEventChangeBasket(null, isUpdateOnlyFooter: false);
				}
			}
		}

		// After two seconds, the back-press window closes and isCloseable is reset. If the token
		// is cancelled in OnDestroy, the delay throws and the method returns without changing
		// anything.
		private async void RunTimerCloaseApp()
		{
			if (timerCloseApp == null)
			{
				timerCloseApp = new CancellationTokenSource();
			}

			try
			{
				await Task.Delay(2000, timerCloseApp.Token);
			}
			catch
			{
				return;
			}

			isCloseable = false;
		}

		public override void OnBackPressed()
		{
			// The first press only arms the exit and starts the timer. A second press within two
			// seconds goes on to the default back handling.
			if (!isCloseable)
			{
				isCloseable = true;
				Util.ToastShow("Нажмите ещё раз для выхода", 0, this);
				RunTimerCloaseApp();
				return;
			}
			base.OnBackPressed();
		}

		// A change of order type closes the menu group's child screens, so its catalog is shown
		// again from its root.
		private void ChangeOrderType()
		{
			FinishAllActivityByTabs(typeof(GroupListActivityGroup).Name);
		}

		#region Events ---------------------------------------------------------------------------------------------

		// Unsubscribing first prevents duplicate handlers if this is called again. Marking the
		// form visible here means the OnResume that follows OnCreate returns early in
		// OnResumeForm.
		private void SubscribeEvent()
		{
			UnSubscribeEvent();
			AppDelegate.Sender.OnAppInitStart += AppInitStartIfNeeded;
			AppDelegate.Sender.OnAppInitFinish += AppInitFinishIfNeeded;
			AppDelegate.Sender.OnChangeAuth += UpdateAuthIfNeeded;
			AppDelegate.Sender.OnChangeBasket += UpdateBasketCountIfNeeded;
			AppDelegate.Sender.OnChangeOrderType += ChangeOrderTypeIfNeeded;
			isFormVisible = true;
		}

		private void UnSubscribeEvent()
		{
			AppDelegate.Sender.OnAppInitStart -= AppInitStartIfNeeded;
			AppDelegate.Sender.OnAppInitFinish -= AppInitFinishIfNeeded;
			AppDelegate.Sender.OnChangeAuth -= UpdateAuthIfNeeded;
			AppDelegate.Sender.OnChangeBasket -= UpdateBasketCountIfNeeded;
			AppDelegate.Sender.OnChangeOrderType -= ChangeOrderTypeIfNeeded;
		}

		// Each *IfNeeded handler follows one pattern. If the form is visible, it runs the action
		// on the UI thread and clears its flag. Otherwise it sets the flag for OnResumeForm to
		// replay.
		private void AppInitStartIfNeeded()
		{
			if (isFormVisible)
			{
				RunOnUiThread(AppInitStart);
			}

			isAppInitStart = !isFormVisible;
		}

		private void AppInitFinishIfNeeded()
		{
			if (isFormVisible)
			{
				RunOnUiThread(AppInitFinish);
			}

			isAppInitFinish = !isFormVisible;
		}

		private void UpdateAuthIfNeeded()
		{
			if (isFormVisible)
			{
				RunOnUiThread(UpdateAuth);
			}

			isUpdateAuth = !isFormVisible;
		}

		private void UpdateBasketCountIfNeeded(bool isUpdateOnlyFooter = false)
		{
			if (isFormVisible)
			{
				RunOnUiThread(UpdateBasketCount);
			}

			isUpdateBasketCount = !isFormVisible;
		}

		private void ChangeOrderTypeIfNeeded()
		{
			if (isFormVisible)
			{
				RunOnUiThread(ChangeOrderType);
			}

			isChangeOrderType = !isFormVisible;
		}

		#endregion Events ================================================

		// Replays deferred events once per transition from hidden to visible. It returns at once
		// if the form is already visible.
		private void OnResumeForm()
		{
			if (isFormVisible) { return; }
			isFormVisible = true;

			// The two init flags are cleared and their actions run directly. The other flags go
			// through their *IfNeeded handler, which now sees the form visible and clears the flag
			// itself.
			if (isAppInitStart) { isAppInitStart = false; AppInitStart(); }
			if (isAppInitFinish) { isAppInitFinish = false; AppInitFinish(); }
			if (isUpdateAuth) { UpdateAuthIfNeeded(); }
			if (isUpdateBasketCount) { UpdateBasketCountIfNeeded(); }
			if (isChangeOrderType) { ChangeOrderTypeIfNeeded(); }
		}

		private void OnStopForm()
		{
			isFormVisible = false;
		}

		// Runs the shared startup load on a pool thread and reacts to its status. Dialogs are
		// marshalled to the UI thread.
		private void AppInitStart()
		{
			_ = Task.Run(async () =>
			{
				var result = await StartForm.LoadBackgroundDataAsync(this, IsCheckRecommendedUpdate);
				switch (result.Status)
				{
					case StartForm.LoadStatus.Error:
						{
							RunOnUiThread(() =>
							{
								ForceClose(result.Message);
							});
							break;
						}

					case StartForm.LoadStatus.Update:
						{
							RunOnUiThread(() =>
							{
								ShowUpdateNotification(result.Message, result.IsExtended);
							});
							break;
						}

					case StartForm.LoadStatus.Start:
						{
							// With no region chosen, the region picker is shown instead of
							// finishing init. Choosing a region later raises AppInitFinish through
							// ChangeRegion.
							if (UtilShared.IsNull(AppSettings.Region))
							{
								// выбор региона
								ShowRegionList();
								return;
							}

							// успешная загрузка
							AppDelegate.Sender?.RaiseEventAppInitFinish();
							break;
						}
				}
			});
		}

		// Completes startup once the database exists. It rebuilds the tabs from the possibly
		// updated config, requires a region, shows the agreement, and starts the background
		// refresh.
		private void AppInitFinish()
		{
			if (!AppSettings.DbIsInit)
			{
				return;
			}
			UpdateTabList();

			if (UtilShared.IsNull(AppSettings.Region))
			{
				// выбор региона
				ShowRegionList();
				return;
			}

			// Recorded only after a region is confirmed.
			AppSettings.StartSuccessLastDateTime = DateTime.Now;
			ShowPopupDialog();
			// The guard prevents overlapping background refreshes when init finishes again, for
			// example after a region change.
			if (!isLoadBackgroundProcessing)
			{
				LoadBackgroundDataAsync();
			}
		}

		public void ShowPopupDialog()
		{
			// всплывающие окна
			if (UtilShared.IsNotNull(configExternal.UserAgreement) && configExternal.UserAgreement != AppSettings.UserAgreement)
			{
				ShowUserAgreement();
				return;
			}
		}

		// Static so other screens can use it. The first time it asks consent before the large
		// initial download. Once accepted, the persisted flag makes later calls raise AppInitStart
		// directly.
		public static void ShowDownloadNotification(object sender)
		{
			if (AppSettings.IsDownloadNotification)
			{
				AppDelegate.Sender?.RaiseEventAppInitStart();
				return;
			}

			// показываем диалог предупреждения
			var alert = new PopupSimpleDialog("Загрузка", $"Сейчас будут загружены данные \"{"Sample Bistro"}\" (~10Mb).\nВы согласны?", "OK", "Отмена");
			alert.OkClick -= alert_OkClick;
			alert.OkClick += alert_OkClick;
			alert.Show(sender);

			void alert_OkClick()
			{
				AppSettings.IsDownloadNotification = true;
				AppDelegate.Sender?.RaiseEventAppInitStart();
			}
		}

		// Builds the list of distinct regions from the local city list. An empty or missing list
		// is reported as a startup error.
		private async void ShowRegionList()
		{
			var cityList = await DatabaseHelper.GetCityListAsync();
			var listRegion = cityList?.Select(x => x.Region).Distinct().ToList();
			if (listRegion == null || listRegion.Count == 0)
			{
				ForceClose("Ошибка обновления регионов. Проверьте подключение к интернету");
				return;
			}

			var popup = new PopupMenuListDialog("Выберите регион", listRegion);
			// Cancel is hidden, so a region must be picked to continue.
			popup.ShowCancel = false;
			popup.OnButtonClick += index =>
			{
				// Picking the region that is already set changes nothing.
				if (listRegion[index] == AppSettings.Region)
				{
					// вариант уже выбран, закрываем диалог без уведомлений
					return;
				}

				// On a first-time choice (no region yet), the region is applied without
				// confirmation. Later changes need confirmation only when a basket tab exists and
				// the basket is not empty.
				if (UtilShared.IsNotNull(AppSettings.Region))
				{
					if (AppConfig.External.TabList.Any(x => x == "basket") && DatabaseHelper.GetBasketCount() > 0)
					{
						var alert = new PopupSimpleDialog("Выберите регион", "При смене региона корзина будет очищена. Вы хотите продолжить?", "OK", "Отмена");
						alert.OkClick -= alert_OkClick;
						alert.OkClick += alert_OkClick;
						RunOnUiThread(() =>
						{
							alert.Show(this);
						});
						// Returning here leaves the change to the dialog's OK handler. Cancel
						// keeps the old region.
						return;

						void alert_OkClick()
						{
							ChangeRegion(listRegion[index]);
						}
					}
				}

				ChangeRegion(listRegion[index]);
			};
			RunOnUiThread(() =>
			{
				popup.Show(this);
			});
		}

		// Stores the new region, then raises AppInitFinish so tabs and data are rebuilt.
		// RegionChanged is raised last for other listeners.
		internal static async void ChangeRegion(string region)
		{
			await AppSettings.UpdateRegion(region);
			AppDelegate.Sender?.RaiseEventAppInitFinish();
			AppDelegate.Sender?.RaiseEventRegionChanged();
		}

		#region UpdateImage ----------------------------------------------------------

		private void UpdateAuth()
		{
		}

		// Carries the kind, owner id and stored file name of one newly saved image from the
		// background download to DownloadImageProgress.
		public class UpdateImageProgress
		{
			public UpdateImageProgress(KindImage kind, Guid itemId, string fileName)
			{
				Kind = kind;
				ItemId = itemId;
				FileName = fileName;
			}

			public KindImage Kind { get; set; }
			public Guid ItemId { get; set; }
			public string FileName { get; set; }

			public enum KindImage
			{
				Department,
				MarketingActionSmall,
				MarketingAction,
				Group,
				Product,
				OrganizationLogo,
				PaymentPromo,
				Sticker
			}
		}

		// Refreshes server data in the background. The image download starts first and runs
		// alongside the revision-gated list downloads, and it is waited on at the end. The finally
		// block resets the processing flag even on the early offline return.
		private async Task LoadBackgroundData(IProgress<UpdateImageProgress> progressUpdateImage, IProgress<bool> progressUpdateProfile)
		{
			isLoadBackgroundProcessing = true;
			try
			{
				if (!Util.IsOnline(this))
				{
					return;
				}

				Task tskImage;
				try
				{
					// Only exceptions thrown before the task's first await are caught here. Later
					// failures surface at the final Wait.
					tskImage = DownloadImageAsync(progressUpdateImage);
				}
				catch
				{
					tskImage = null;
				}

				// Each list is downloaded only when IsNeedUpdate reports that its stored client
				// revision needs an update.
				if (AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.PaymentTypeList))
				{
					await DownloadPaymentTypeListAsync(progressUpdateProfile);
				}

				if (AppSettings.BonusSystem.IsActive)
				{
					// Started without awaiting, so the profile check runs alongside the remaining
					// downloads.
					LoadProfileInfoAsync();
				}

				AppDelegate.Sender.CalculateOrderLoyality(RequestSourceEnum.Basket, null, OrderTypeEnum.None, null, null, null);

				if (AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.StopList))
				{
					await DownloadStopListAsync();
				}

				if (AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.OrganizationInfo))
				{
					await StartForm.DownloadOrganizationInfoAsync();
				}

				if (AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.StreetList))
				{
					await DownloadStreetListAsync();
				}

				if (AppConfig.External.WorkBreakPluginEnable)
				{
					await DownloadWorkBreakListAsync();
				}

				await FirebaseShared.UpdatePushToken(this);

				// Without a loaded archive, the archive is downloaded. Once it is loaded, the
				// existing orders are updated instead.
				if (AppSettings.BonusSystem.IsActive && !AppSettings.ArchiveIsload)
				{
					AppDelegate.Sender?.DownloadArchiveAsync();
				}

				if (AppSettings.BonusSystem.IsActive && AppSettings.ArchiveIsload)
				{
					AppDelegate.Sender?.UpdateAllOrderAsync(false, this);
				}

				if (tskImage != null)
				{
					tskImage.Wait();
				}
			}
			finally
			{
				isLoadBackgroundProcessing = false;
			}
		}

		// The Progress objects are created here on the calling (UI) thread, so they capture its
		// SynchronizationContext. Reports from the pool-thread work then run their callbacks on
		// the UI thread. Creating them inside Task.Run would lose that.
		private void LoadBackgroundDataAsync()
		{
			// прогресс для обновления изображений
			var progressUpdateImage = new Progress<UpdateImageProgress>(DownloadImageProgress);
			// прогресс для обновления профиля
			var progressUpdateProfile = new Progress<bool>(obj => AppDelegate.Sender.RaiseEventChangeProfile());
			// обновление данных
			_ = Task.Run(() => LoadBackgroundData(progressUpdateImage, progressUpdateProfile));
		}

		// Checks the stored bonus login with the server. An unauthorized response logs out, one
		// that needs re-auth requests push activation, and an OK response saves the profile.
		private async void LoadProfileInfoAsync()
		{
			var response = await ApiDeliveryWorker.Bonus.GetCustomer(AppSettings.OwnerPhoneFull, AppSettings.BonusSystem.CustomerId);
			if (response != null && response.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.NotAuthorization)
			{
				ProfileLogout();
			}

			if (response != null && response.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.AuthNeedUpdate)
			{
				if (AppSettings.BonusSystem.IsActive)
				{
					var result = await ApiDeliveryWorker.Bonus.Activation(AppSettings.OwnerPhoneFull, ApiDeliveryWorker.Bonus.ActivationType.Push);
					if (result != null && result.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.OK)
					{
						Util.ToastShow("push", 0, this);
					}
					else if (result != null && UtilShared.IsNotNull(result.DisplayMessage))
					{
						Util.ToastShow(result.DisplayMessage, 0, this);
					}
					else
					{
						Util.ToastShow("Произошла ошибка на сервере", 0, this);
					}
					return;
				}
				// In the AuthNeedUpdate case, nothing further is done, whatever the activation
				// result.
				return;
			}

			if (response != null && response.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.OK)
			{
				SaveProfile(response);
				AppDelegate.Sender?.RaiseEventChangeAuth();
				AppDelegate.Sender?.RaiseEventChangeProfile();
				AppDelegate.Sender?.RaiseEventChangeBasket(null, isUpdateOnlyFooter: false);

				// Если получаем значения токенов
				if (response.FcmTokenList != null && AppSettings.BonusSystem.ShouldReceivePromoActionsInfo
					&& UtilShared.IsNotNull(AppSettings.PushTokenLocal))
				{
					// Проверяем на совпадение токена из полученного списка с локальным токеном
					if (!response.FcmTokenList.Any(t => t == AppSettings.PushTokenLocal))
					{
						AppSettings.PushTokenServer = string.Empty;
						await FirebaseShared.UpdatePushToken(this);
					}
				}
			}
		}

		// Clears the bonus login and raises the auth, profile and basket events so every screen
		// updates.
		public static void ProfileLogout()
		{
			AppSettings.BonusSystem.Logout();
			AppDelegate.Sender?.RaiseEventChangeAuth();
			AppDelegate.Sender?.RaiseEventChangeProfile();
			AppDelegate.Sender?.RaiseEventChangeBasket(null, isUpdateOnlyFooter: false);
		}

		// Requests push activation behind a wait dialog. It returns true only when the server
		// answers OK, and otherwise shows the server's message or a generic error. The finally
		// block hides the dialog even if the request throws.
		public static async Task<bool> ActivationPush(object context)
		{
			var dialog = new PopupWaitDialog("Авторизация", "Подтверждение авторизации");
			dialog.Show(context);

			try
			{
				var result = await ApiDeliveryWorker.Bonus.Activation(AppSettings.OwnerPhoneFull, ApiDeliveryWorker.Bonus.ActivationType.Push);
				if (result != null && result.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.OK)
				{
					return true;
				}
				else
				{
					if (result != null && UtilShared.IsNotNull(result.DisplayMessage))
					{
						Util.ToastShow(result.DisplayMessage, 0, context);
						return false;
					}
					Util.ToastShow("Произошла ошибка на сервере", 0, context);
					return false;
				}
			}
			finally
			{
				await dialog.Hide();
			}
		}

		// The stored revision is advanced only after a successful save, so a failed download is
		// retried on the next refresh.
		private static async Task<bool> DownloadStopListAsync()
		{
			var response = await ApiDeliveryWorker.GetStopListAsync();
			if (response == null || !DatabaseHelper.SaveStopList(response.StopList))
			{
				return false;
			}

			AppSettings.Update(AppSettings.RevisionClient, RevisionType.StopList, response.Revision);
			return true;
		}

		private async Task<bool> DownloadStreetListAsync()
		{
			var response = await ApiDeliveryWorker.GetStreetListAsync();
			if (response == null || !DatabaseHelper.SaveStreetList(response.StreetList))
			{
				return false;
			}

			// удаление старых улиц только если не идет работа с архивом заказов
			if (AppDelegate.Sender.ArchiveLoadingStatus != AppProcessStatusType.Processing)
			{
				var addressList = await CleanAddressListAsync(await DatabaseHelper.GetAddressListAsync());
				DatabaseHelper.SaveAddressList(addressList);
			}

			AppSettings.Update(AppSettings.RevisionClient, RevisionType.StreetList, response.Revision);
			return true;
		}

		// Re-links saved addresses to the current cities and streets, and drops addresses whose
		// city, or whose referenced street, no longer exists. A missing city list empties the
		// result.
		public static async Task<List<Address>> CleanAddressListAsync(List<Address> addressList)
		{
			// Sorting by CityId puts addresses of one city next to each other. The cached street
			// list below is then reloaded only when the city changes.
			addressList = addressList.OrderBy(a => a.CityId).ToList();
			var cityList = await DatabaseHelper.GetCityListAsync();
			if (cityList == null)
			{
				addressList.Clear();
			}

			if (addressList != null && addressList.Any())
			{
				int i = addressList.Count - 1;
				var cityIdOld = Guid.Empty;
				List<Street> streetList = null;
				// Walks backwards so that RemoveAt only shifts entries that have already been
				// visited. For example, with three addresses it visits indexes 2, 1 and 0, and
				// removing index 1 does not skip anything.
				while (i >= 0)
				{
					City city = null;
					if (addressList[i].CityId != null)
					{
						city = cityList?.Find(c => c.Id == addressList[i].CityId);
					}

					// When the id match fails, the city is matched by name, ignoring case and
					// surrounding spaces, so " Moscow" matches "moscow".
					if (city == null)
					{
						// попытка сопоставить по Названию
						city = cityList?.Find(c =>
						{
							return UtilShared.IsNotNull(c.Name) && UtilShared.IsNotNull(addressList[i].City) && c.Name.ToLower().Trim() == addressList[i].City.ToLower().Trim();
						});
					}
					if (city == null)
					{
						addressList.RemoveAt(i);
						i--;
						continue;
					}

					// A matched address takes the current city id, name and alias.
					addressList[i].CityId = city.Id;
					addressList[i].City = city.Name;
					addressList[i].CityAlias = city.Alias;

					if (cityIdOld != city.Id || streetList == null)
					{
						streetList = await DatabaseHelper.GetStreetListByCityAsync(city.Id);
						cityIdOld = city.Id;
					}
					Street street = null;
					if (addressList[i].StreetId != null)
					{
						street = streetList?.Find(s => s.Id == addressList[i].StreetId);
					}

					if (street == null)
					{
						// попытка сопоставить по Названию
						street = streetList?.Find(s =>
						{
							return UtilShared.IsNotNull(s.Name) && UtilShared.IsNotNull(addressList[i].Street) && s.Name.ToLower().Trim() == addressList[i].Street.ToLower().Trim();
						});
					}
					// An address that names no street id and matches nothing by name is kept as it
					// is. Only a stale street id causes removal.
					if (street != null)
					{
						addressList[i].StreetId = street.Id;
						addressList[i].Street = street.Name;
					}
					else if (addressList[i].StreetId != null)
					{
						// если улицу найти нельзя, удаляем адрес
						addressList.RemoveAt(i);
						i--;
						continue;
					}

					// Rebuilds the display name from the updated fields before moving on to the
					// previous entry.
					addressList[i].InitName(true);
					i--;
				}
			}

			return addressList;
		}

		// Saves the payment types and records whether any of them is a bonus wallet. It reports
		// through progress only when that availability flips, which raises ChangeProfile on the UI
		// thread.
		private static async Task<bool> DownloadPaymentTypeListAsync(IProgress<bool> progress)
		{
			var response = await ApiDeliveryWorker.GetPaymentTypeListAsync();
			if (response == null || !DatabaseHelper.SavePaymentTypeList(response.PaymentTypeList))
			{
				return false;
			}

			var listIsBonusWalletLast = AppSettings.BonusSystem.IsBonusWalletAvailable;
			AppSettings.BonusSystem.IsBonusWalletAvailable = response.PaymentTypeList != null && response.PaymentTypeList.Any(x => x.IsBonusWallet);
			if (AppSettings.BonusSystem.IsBonusWalletAvailable != listIsBonusWalletLast)
			{
				progress.Report(true);
			}

			// Unlike the stop list, the revision stored here is taken from the config's server
			// revision, not from the response.
			AppSettings.Update(AppSettings.RevisionClient, RevisionType.PaymentTypeList, AppConfig.External.RevisionServer.PaymentTypeList);
			return true;
		}

		// Updates each terminal's work-break end time, converted from server time to the local
		// clock.
		private static async Task<bool> DownloadWorkBreakListAsync()
		{
			var response = await ApiDeliveryWorker.GetWorkBreakListAsync();
			if (response == null)
			{
				return false;
			}

			var terminalList = DatabaseHelper.GetTerminalList();
			var terminalListIsChange = false;

			var responseTimestampDiff = 0d;
			if (response != null)
			{
				// Offset between the local and server clocks, in minutes. For example, local 12:05
				// against server 12:00 gives 5.
				responseTimestampDiff = (DateTime.Now - response.ServerTime).TotalMinutes;
			}

			foreach (var terminal in terminalList)
			{
				var indexOfWorkBreak = -1;
				if (response.WorkBreakList != null && response.WorkBreakList.Count > 0)
				{
					indexOfWorkBreak = response.WorkBreakList.FindIndex(x => x.TerminalId == terminal.Id);
				}

				DateTime? workBreakExpired;
				if (indexOfWorkBreak >= 0)
				{
					var breakStartServerTime = response.WorkBreakList[indexOfWorkBreak].ServerBreakStart;

					// Shifts the break start onto the local clock and adds Pause minutes. A start
					// of 11:50 server time with offset 5 and Pause 20 ends at 12:15 local.
					var breakStartServerTimeLocal = breakStartServerTime.AddMinutes(responseTimestampDiff);

					var breakStartEndLocal = breakStartServerTimeLocal.AddMinutes(response.WorkBreakList[indexOfWorkBreak].Pause);

					workBreakExpired = breakStartEndLocal;
					// A break that has already ended is stored as null, the same as having no
					// break.
					if (workBreakExpired < DateTime.Now)
					{
						// если пауза уже прошла
						workBreakExpired = null;
					}
				}
				else
				{
					workBreakExpired = null;
				}

				if (terminal.WorkBreakExpired != workBreakExpired)
				{
					terminal.WorkBreakExpired = workBreakExpired;
					terminalListIsChange = true;
				}
			}

			// Terminals are written back only if some value changed. A failed save leaves the
			// revision as it was.
			if (terminalListIsChange && !DatabaseHelper.SaveTerminalList(terminalList))
			{
				return false;
			}

			AppSettings.Update(AppSettings.RevisionClient, RevisionType.WorkBreakList, AppConfig.External.RevisionServer.WorkBreakList);
			return true;
		}

		// Runs on the UI thread through Progress<T> and forwards each saved image as an
		// UpdateImage event.
		public void DownloadImageProgress(UpdateImageProgress progress)
		{
			if (progress == null)
			{
				return;
			}

			AppDelegate.Sender.RaiseEventUpdateImage(progress.Kind, progress.ItemId, progress.FileName);
		}

		// Downloads missing images into the local photo store. Logos, marketing actions,
		// departments and groups run as parallel tasks that share the isError flag. Products and
		// stickers follow one after another, then the splash and payment promo images. Any failure
		// leaves IsRefreshImage set, so the next refresh tries again.
		private async Task DownloadImageAsync(IProgress<UpdateImageProgress> progress)
		{
			bool isError = false;
			var downloadTaskList = new List<Task>();

			// сначала каталоги
			List<Group> grList;
			var organization = DatabaseHelper.GetOrganization();
			if (!string.IsNullOrEmpty(organization.LogoUrl))
			{
				async Task OrganizationLogo()
				{
					// A logo is fetched again when its URL changed or the stored photo is missing.
					// The URL is remembered only after a successful save.
					if (organization.LogoUrl != AppSettings.OrganizationLogoUrl || !DatabaseHelper.CheckPhoto(organization.Id.ToString(), organization.Id))
					{
						byte[] bImage;
						try
						{
							bImage = await UtilShared.GetImage(organization.LogoUrl, "Логотип");
						}
						catch
						{
							bImage = null;
						}

						if (bImage != null)
						{
							DatabaseHelper.AddImage(organization.Id.ToString(), organization.Id, organization.LogoUrl, string.Empty, bImage, AppSettings.ImageSizeFull, true, 0);
							var fileName = DatabaseHelper.GetPhotoFileName(organization.Id.ToString(), organization.Id, 0);

							progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.OrganizationLogo, organization.Id, fileName));

							AppSettings.OrganizationLogoUrl = organization.LogoUrl;
						}
						else
						{
							isError = true;
						}
					}
				}
				downloadTaskList.Add(OrganizationLogo());
			}
			else
			{
				// An empty logo URL is still stored, so the setting follows the organization
				// record.
				AppSettings.OrganizationLogoUrl = organization.LogoUrl;
			}

			if (!string.IsNullOrEmpty(organization.LoyalityLogoUrl))
			{
				async Task OrganizationLoyalityLogo()
				{
					if (organization.LoyalityLogoUrl != AppSettings.LoyalityLogoUrl || !DatabaseHelper.CheckPhoto("loyalityLogo", organization.Id))
					{
						byte[] bImage;
						try
						{
							bImage = await UtilShared.GetImage(organization.LoyalityLogoUrl, "loyalityLogo");
						}
						catch
						{
							bImage = null;
						}

						if (bImage != null)
						{
							DatabaseHelper.AddImage("loyalityLogo", organization.Id, organization.LoyalityLogoUrl, string.Empty, bImage, AppSettings.ImageSizeFull, true, 0);
							var fileName = DatabaseHelper.GetPhotoFileName("loyalityLogo", organization.Id, 0);

							progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.OrganizationLogo, organization.Id, fileName));

							AppSettings.LoyalityLogoUrl = organization.LoyalityLogoUrl;
						}
						else
						{
							isError = true;
						}
					}
				}
				downloadTaskList.Add(OrganizationLoyalityLogo());
			}
			else
			{
				AppSettings.LoyalityLogoUrl = organization.LoyalityLogoUrl;
			}

			bool isTabMenuVisible = AppConfig.External.TabList.Any(t => t == "menu");

			if (!AppSettings.IsRefreshImage)
			{
				// Catalog images are refreshed only after an earlier failure or when the store
				// reports bad photos.
				AppSettings.IsRefreshImage = DatabaseHelper.IsBadPhotoExist();
			}

			grList = null;
			if (AppSettings.IsRefreshImage)
			{
				if (AppConfig.External.MarketingActionAvailable)
				{
					async Task DownloadActionImage()
					{
						var actList = DatabaseHelper.GetActionList();
						foreach (var act in actList)
						{
							if (!DatabaseHelper.CheckPhoto(act.Id.ToString(), act.SmallImageId))
							{
								byte[] bImage;
								try
								{
									bImage = await UtilShared.GetImage(act.SmallImageUrl, act.Name);
								}
								catch
								{
									bImage = null;
								}

								if (bImage != null)
								{
									DatabaseHelper.AddImage(act.Id.ToString(), act.SmallImageId, act.SmallImageUrl, act.UploadDate, bImage, AppSettings.ImageSizeFull, true, 0);
									var fileName = DatabaseHelper.GetPhotoFileName(act.Id, act.SmallImageId, 0);

									progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.MarketingActionSmall, act.Id, fileName));
								}
								else
								{
									isError = true;
								}
							}
							if (!DatabaseHelper.CheckPhoto(act.Id.ToString(), act.ImageId))
							{
								byte[] bImage;
								try
								{
									bImage = await UtilShared.GetImage(act.ImageUrl, act.Name);
								}
								catch
								{
									bImage = null;
								}

								if (bImage != null)
								{
									DatabaseHelper.AddImage(act.Id.ToString(), act.ImageId, act.ImageUrl, act.UploadDate, bImage, AppSettings.ImageSizeFull, false, 0);
									var fileName = DatabaseHelper.GetPhotoFileName(act.Id, act.ImageId, 0);

									progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.MarketingAction, act.Id, fileName));
								}
								else
								{
									isError = true;
								}
							}
						}
					}
					downloadTaskList.Add(DownloadActionImage());
				}

				if (isTabMenuVisible)
				{
					async Task DownloadDepartImage()
					{
						var departList = DatabaseHelper.GetDepartmentList();
						foreach (var depart in departList)
						{
							if (depart.ImageId != Guid.Empty)
							{
								if (!DatabaseHelper.CheckPhoto(depart.Id.ToString(), depart.ImageId))
								{
									byte[] bImage;
									try
									{
										bImage = await UtilShared.GetImage(depart.ImageUrl, depart.Name);
									}
									catch
									{
										bImage = null;
									}

									if (bImage != null)
									{
										DatabaseHelper.AddImage(depart.Id.ToString(), depart.ImageId, depart.ImageUrl, depart.UploadDate, bImage, AppSettings.ImageSizeFull, true, 0);
										var fileName = DatabaseHelper.GetPhotoFileName(depart.Id, depart.ImageId, 0);

										progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.Department, depart.Id, fileName));
									}
									else
									{
										isError = true;
									}
								}
							}
						}
					}
					downloadTaskList.Add(DownloadDepartImage());

					grList = DatabaseHelper.GetGroupList();
					if (grList != null && grList.Any())
					{
						// An extra entry with an empty Id is appended, so the product pass below
						// also loads products for Guid.Empty. Its int.MaxValue order sorts it to
						// the end of its bucket.
						grList.Add(new Group { Id = Guid.Empty, Order = int.MaxValue });
						// Groups whose parent is the active department sort first (key -1), then
						// all others (key 0), each bucket by Order, so the visible department's
						// images arrive first.
						grList = grList.OrderBy(x => x.ParentGroup != AppSettings.DepartmentIdActive ? 0 : -1).ThenBy(x => x.Order).ToList();
						if (!AppConfig.External.GroupListHidden)
						{
							async Task DownloadGroupImage()
							{
								foreach (var группа in grList)
								{
									if (группа.ImageId != Guid.Empty)
									{
										if (!DatabaseHelper.CheckPhoto(группа.Id.ToString(), группа.ImageId))
										{
											byte[] bImage;
											try
											{
												bImage = await UtilShared.GetImage(группа.ImageUrl, группа.Name);
											}
											catch
											{
												bImage = null;
											}

											if (bImage != null)
											{
												DatabaseHelper.AddImage(группа.Id.ToString(), группа.ImageId, группа.ImageUrl, группа.UploadDate, bImage, AppSettings.ImageSizeFull, true, 0);
												var fileName = DatabaseHelper.GetPhotoFileName(группа.Id, группа.ImageId, 0);

												progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.Group, группа.Id, fileName));
											}
											else
											{
												isError = true;
											}
										}
									}
								}
								System.Console.WriteLine("end dwn group");
							}
							downloadTaskList.Add(DownloadGroupImage());
						}
					}
				}
			}

			// Waits for the parallel downloads before the product pass. A failed task is ignored
			// because images are not critical.
			var taskMaster = Task.WhenAll(downloadTaskList);
			try
			{
				await taskMaster;
			}
			catch
			{
				// если произошла ошибка обращения к серверу, то пропускаем, так как картинка не критична для работы
			}

			// затем все необходимые товары
			if (AppSettings.IsRefreshImage & isTabMenuVisible && grList != null && grList.Any())
			{
				List<KeyValuePair<Guid, Guid>> productAllList = new List<KeyValuePair<Guid, Guid>>();
				foreach (var by in grList)
				{
					var productList = DatabaseHelper.GetProductListByGroup(by.Id);
					if (productList == null)
					{
						continue;
					}

					foreach (var product in productList)
					{
						if (product.ImageId != Guid.Empty)
						{
							if (!DatabaseHelper.CheckPhoto(product.Id.ToString(), product.ImageId))
							{
								byte[] bImage;
								try
								{
									bImage = await UtilShared.GetImage(product.ImageUrl, product.Name);
								}
								catch (Exception ex)
								{
									System.Console.WriteLine(ex.Message);
									bImage = null;
								}

								if (bImage != null)
								{
									DatabaseHelper.AddImage(product.Id.ToString(), product.ImageId, product.ImageUrl, product.UploadDate, bImage, 0, false, 0);
									var fileName = DatabaseHelper.GetPhotoFileName(product.Id, product.ImageId, 0);

									progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.Product, product.Id, fileName));
								}
								else
								{
									isError = true;
								}
							}
						}
						if (product.StickerImageId != Guid.Empty)
						{
							if (!DatabaseHelper.CheckPhoto("stickerList", product.StickerImageId))
							{
								byte[] bImage;
								try
								{
									bImage = await UtilShared.GetImage(product.StickerImageUrl, product.Name);
								}
								catch
								{
									bImage = null;
								}

								if (bImage != null)
								{
									// Stickers are stored under the shared "stickerList" key by
									// sticker image id, so a sticker used by many products is
									// downloaded once. Its size argument is three times
									// ListItemStickerSize.
									DatabaseHelper.AddImage("stickerList", product.StickerImageId, product.StickerImageUrl, product.StickerImageUploadDate, bImage, 0, false, (int)AppConfig.ListItemStickerSize * 3);
									var fileName = DatabaseHelper.GetPhotoFileName("stickerList", product.StickerImageId, 0);

									progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.Sticker, product.Id, fileName));
								}
								else
								{
									isError = true;
								}
							}
						}

						// Every product seen is recorded, with or without an image. DeleteOldPhoto
						// receives this list of product id and image id pairs.
						productAllList.Add(new KeyValuePair<Guid, Guid>(product.Id, product.ImageId));
					}
				}

				DatabaseHelper.DeleteOldPhoto(productAllList);
			}

			var url = AppConfig.External.SplashScreenUrl;
			// Each standalone image below is handled only when its config URL differs from the
			// stored one. A failed download sets url to null, which deletes the local copy and
			// stores null, so the still-different config URL is retried next time.
			if (url != AppSettings.SplashScreenUrl)
			{
				if (UtilShared.IsNotNull(url))
				{
					if (organization == null)
					{
						organization = DatabaseHelper.GetOrganization();
					}

					byte[] bImage;
					try
					{
						bImage = await UtilShared.GetImage(url, "splashScreen");
					}
					catch
					{
						bImage = null;
						url = null;
					}

					if (bImage != null)
					{
						DatabaseHelper.AddImage("splashScreen", organization.Id, url, DateTime.Now.ToString(), bImage, AppSettings.ImageSizeFull, true, 0);
					}
					else
					{
						isError = true;
					}
				}

				// An empty config URL also removes the stored image.
				if (UtilShared.IsNull(url))
				{
					DatabaseHelper.DeletePhoto("splashScreen");
				}

				AppSettings.SplashScreenUrl = url;
			}

			url = AppConfig.External.PaymentCashPromoImageUrl;
			if (url != AppSettings.PaymentCashPromoImageUrl)
			{
				if (UtilShared.IsNotNull(url))
				{
					if (organization == null)
					{
						organization = DatabaseHelper.GetOrganization();
					}

					byte[] bImage;
					try
					{
						bImage = await UtilShared.GetImage(url, "paymentCashPromoImageUrl");
					}
					catch
					{
						bImage = null;
						url = null;
					}

					if (bImage != null)
					{
						DatabaseHelper.AddImage("paymentCashPromoImageUrl", organization.Id, url, DateTime.Now.ToString(), bImage, AppSettings.ImageSizeFull, true, 0);
						var fileName = DatabaseHelper.GetPhotoFileName("paymentCashPromoImageUrl", organization.Id, 0);

						progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.PaymentPromo, organization.Id, fileName));
					}
					else
					{
						isError = true;
					}
				}

				if (UtilShared.IsNull(url))
				{
					DatabaseHelper.DeletePhoto("paymentCashPromoImageUrl");
				}

				AppSettings.PaymentCashPromoImageUrl = url;
			}

			url = AppConfig.External.PaymentCardCourierPromoImageUrl;
			if (url != AppSettings.PaymentCardCourierPromoImageUrl)
			{
				if (UtilShared.IsNotNull(url))
				{
					if (organization == null)
					{
						organization = DatabaseHelper.GetOrganization();
					}

					byte[] bImage;
					try
					{
						bImage = await UtilShared.GetImage(url, "paymentCardCourierPromoImageUrl");
					}
					catch
					{
						bImage = null;
						url = null;
					}

					if (bImage != null)
					{
						DatabaseHelper.AddImage("paymentCardCourierPromoImageUrl", organization.Id, url, DateTime.Now.ToString(), bImage, AppSettings.ImageSizeFull, true, 0);
						var fileName = DatabaseHelper.GetPhotoFileName("paymentCardCourierPromoImageUrl", organization.Id, 0);

						progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.PaymentPromo, organization.Id, fileName));
					}
					else
					{
						isError = true;
					}
				}

				if (UtilShared.IsNull(url))
				{
					DatabaseHelper.DeletePhoto("paymentCardCourierPromoImageUrl");
				}

				AppSettings.PaymentCardCourierPromoImageUrl = url;
			}

			url = AppConfig.External.PaymentCardOnlinePromoImageUrl;
			if (url != AppSettings.PaymentCardOnlinePromoImageUrl)
			{
				if (UtilShared.IsNotNull(url))
				{
					if (organization == null)
					{
						organization = DatabaseHelper.GetOrganization();
					}

					byte[] bImage;
					try
					{
						bImage = await UtilShared.GetImage(url, "paymentCardOnlinePromoImageUrl");
					}
					catch
					{
						bImage = null;
						url = null;
					}

					if (bImage != null)
					{
						DatabaseHelper.AddImage("paymentCardOnlinePromoImageUrl", organization.Id, url, DateTime.Now.ToString(), bImage, AppSettings.ImageSizeFull, true, 0);
						var fileName = DatabaseHelper.GetPhotoFileName("paymentCardOnlinePromoImageUrl", organization.Id, 0);

						progress.Report(new UpdateImageProgress(UpdateImageProgress.KindImage.PaymentPromo, organization.Id, fileName));
					}
					else
					{
						isError = true;
					}
				}

				if (UtilShared.IsNull(url))
				{
					DatabaseHelper.DeletePhoto("paymentCardOnlinePromoImageUrl");
				}

				AppSettings.PaymentCardOnlinePromoImageUrl = url;
			}

			// The refresh flag ends up equal to whether anything failed in this run.
			AppSettings.IsRefreshImage = isError;
		}

		#endregion UpdateImage -------------------------------------------------------

		// Copies a customer response into persisted settings. A null customer is ignored.
		public static void SaveProfile(ApiDeliveryWorker.Bonus.GetCustomerResponse customer)
		{
			if (customer == null)
			{
				return;
			}

			AppSettings.OwnerName = customer.Name;
			AppSettings.BonusSystem.Email = customer.Email;
			AppSettings.BonusSystem.Birthday = customer.Birthday;
			AppSettings.BonusSystem.ShouldReceivePromoActionsInfo = customer.ShouldReceivePromoActionsInfo;

			// Without a card, the number and track are set to empty strings rather than keeping
			// the old values.
			if(customer?.Card != null)
			{
				AppSettings.BonusSystem.UserCardNumber = customer.Card?.Number;
				AppSettings.BonusSystem.UserCardTrack = customer.Card?.Track;
			}		
			else
			{
				AppSettings.BonusSystem.UserCardNumber = string.Empty;
				AppSettings.BonusSystem.UserCardTrack = string.Empty;
			}
            // The balance goes through UtilShared.RoundFloor with the configured number of bonus
            // decimal places.
            AppSettings.BonusSystem.BonusSum = UtilShared.RoundFloor(customer.Balance, AppConfig.External.BonusDecimalPlaces);
			AppSettings.BonusSystem.BonusRankName = customer.BonusRankName;
			AppSettings.BonusSystem.BonusRankPercent = customer.BonusRankPercent;
			// The wallet balances are stored as a JSON string, or null when the response has none.
			AppSettings.BonusSystem.WalletBalanceList = customer.WalletBalanceList != null ? JsonConvert.SerializeObject(customer.WalletBalanceList) : null;
		}
	}
}
