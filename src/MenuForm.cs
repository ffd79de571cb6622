/*
 * Runs the profile menu screen inside a MenuActivityGroup tab. It shows either a login prompt or
 * the signed-in customer with their wallet balances, plus a list of menu rows whose visibility
 * comes from external config and database state. OnCreate looks up views and wires click handlers.
 * Some rows open inside the parent group as child activities; others are started on the group's
 * own parent activity with a slide animation. App-wide events from AppDelegate.Sender run at once
 * while the form is visible; otherwise they are flagged and replayed in OnResumeForm. While the
 * bonus system is active, GetCustomerAsync and RunTimerUpdate refresh the customer from the server
 * about once a minute, but only while the form is visible.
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
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
	/// <summary>
	/// Locked to portrait. The label is the screen caption used by the platform.
	/// </summary>
	[Activity(Label = "Профиль",ScreenOrientation = ScreenOrientation.Portrait)]
	public class MenuForm : Activity
	{
        /// <summary>
        /// View references, assigned once in OnCreate by FindViewById and used throughout. The
        /// v-prefixed layouts are the clickable menu rows, and the separator fields are the divider
        /// lines above them.
        /// </summary>
        private RelativeLayout vNoProfile;
        private RelativeLayout vTitle;
		private TextView lblTitle;
		private TextView lblNoProfile;
		private TextView lblVersion;
		private Button btnLogin;
        private Button btnLogout;
        private Button btnDeleteAccount;
        private RelativeLayout vProfile;
        private RelativeLayout vTop;
        private TextView lblName;
        private TextView lblPhone;
        private TextView lblRank;
        private TextView vBonusSeparator;
        private TextView lblHistory;
        private TextView lblHistoryDescription;
        private TextView lblMessage;
        private TextView lblMessageDescription;
        private TextView lblBarCode;
        private TextView lblBarCodeDescription;
        private TextView lblBookTable;
        private TextView lblBookTableDescription;
        private TextView lblFreeProduct;
        private TextView lblFreeProductDescription;
        private TextView lblNews;
        private TextView lblNewsDescription;
        private TextView lblReviewList;
        private TextView lblReviewListDescription;
        private TextView lblFeedback;
        private TextView lblFeedbackDescription;
        private TextView lblExternalUrl;
        private TextView lblExternalUrlDescription;
        private Button btnBonus;
        private Button btnBonusRefresh;
        private ImageButton btnProfileEdit;
        private ImageButton btnBonusInfo;
        private ImageView pbBonusRefresh;
        private LinearLayout vBonus;
        private LinearLayout vHistory;
        private LinearLayout vMessage;
        private LinearLayout vNews;
        private LinearLayout vBarCode;
        private LinearLayout vBookTable;
        private LinearLayout vFreeProduct;
        private LinearLayout vReviewList;
        private LinearLayout vFeedback;
        private LinearLayout vExternalUrl;
        private LinearLayout vOrder;
		private TextView separatorHistory;
        private TextView separatorMessage;
        private TextView separatorBarCode;
        private TextView separatorBookTable;
        private TextView separatorFreeProduct;
        private TextView separatorNews;
        private TextView separatorReviewList;
        private TextView separatorFeedback;
        private TextView separatorExternalUrl;
		/// <summary>
		/// The activity that hosts the parent MenuActivityGroup. It starts full-screen forms and
		/// shows dialogs and toasts, so they appear above the tab host rather than inside the
		/// group.
		/// </summary>
		private Activity context;
		/// <summary>
		/// True from SubscribeEvent or OnResumeForm until OnPause. While false, app events only set
		/// the pending flags below, and GetCustomerAsync does not reschedule its timer.
		/// </summary>
		private bool isFormVisible;
		/// <summary>
		/// Pending flags, each set by its event handler when the event arrived while the form was
		/// hidden, and read in OnResumeForm to replay the missed work.
		/// </summary>
		private bool isAppInitStart;
		private bool isAppInitFinish;
		private bool isUpdateProfile;
		/// <summary>
		/// Time of the last profile render or server refresh while active. OnResumeForm triggers a
		/// new fetch when it is more than one minute old.
		/// </summary>
		private DateTime lastFormActive;
		/// <summary>
		/// Cached lazily on the first CallPhone so the database is read only once per instance.
		/// </summary>
		private OrganizationInfo organization;
		/// <summary>
		/// Config snapshot taken in OnCreate. Handlers that read this field see that snapshot,
		/// while the external-URL row reads AppConfig.External again at click time.
		/// </summary>
		private ConfigExternal configExternal;
	    /// <summary>
	    /// Cancels the pending one-minute wait in RunTimerUpdate. Only one wait is meant to be
	    /// pending: every new wait cancels the previous one first.
	    /// </summary>
	    private CancellationTokenSource ctsUpdate;

        /// <summary>
        /// Builds the screen: status bar styling, view lookup, separator defaults, click handlers,
        /// and then OnCreateView for texts, visibility and event subscription. The view lookups
        /// must come before OnCreateView, which uses every field.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.menu_layout);
            // With a light status bar colour, white icons would be hard to read. Above API 23 the
            // icons are switched to dark; otherwise the bar itself is darkened.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }
            // Captured once here; the handlers and SetItemVisible below read this field instead of
            // AppConfig.External.
            configExternal = AppConfig.External;
            vNoProfile = FindViewById<RelativeLayout>(Resource.Id.vNoProfile);
            vTitle = FindViewById<RelativeLayout>(Resource.Id.vTitle);
			lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
            lblNoProfile = FindViewById<TextView>(Resource.Id.lblNoProfile);
            btnLogin = FindViewById<Button>(Resource.Id.btnLogin);
            lblVersion = FindViewById<TextView>(Resource.Id.lblVersion);
            vProfile = FindViewById<RelativeLayout>(Resource.Id.vProfile);
            vTop = FindViewById<RelativeLayout>(Resource.Id.vTop);
            lblName = FindViewById<TextView>(Resource.Id.lblName);
            lblPhone = FindViewById<TextView>(Resource.Id.lblPhone);
            lblRank = FindViewById<TextView>(Resource.Id.lblRank);
            btnProfileEdit = FindViewById<ImageButton>(Resource.Id.btnProfileEdit);
            vBonusSeparator = FindViewById<TextView>(Resource.Id.vBonusSeparator);
            vBonus = FindViewById<LinearLayout>(Resource.Id.vBonus);
            btnBonusRefresh = FindViewById<Button>(Resource.Id.btnBonusRefresh);
            pbBonusRefresh = FindViewById<ImageView>(Resource.Id.pbBonusRefresh);
            btnBonusInfo = FindViewById<ImageButton>(Resource.Id.btnBonusInfo);
            btnBonus = FindViewById<Button>(Resource.Id.btnBonus);
            lblHistory = FindViewById<TextView>(Resource.Id.lblHistory);
            lblHistoryDescription = FindViewById<TextView>(Resource.Id.lblHistoryDescription);
            lblMessage = FindViewById<TextView>(Resource.Id.lblMessage);
            lblMessageDescription = FindViewById<TextView>(Resource.Id.lblMessageDescription);
            lblBarCode = FindViewById<TextView>(Resource.Id.lblBarCode);
            lblBarCodeDescription = FindViewById<TextView>(Resource.Id.lblBarCodeDescription);
            lblBookTable = FindViewById<TextView>(Resource.Id.lblBookTable);
            lblBookTableDescription = FindViewById<TextView>(Resource.Id.lblBookTableDescription);
            lblFreeProduct = FindViewById<TextView>(Resource.Id.lblFreeProduct);
            lblFreeProductDescription = FindViewById<TextView>(Resource.Id.lblFreeProductDescription);
            lblNews = FindViewById<TextView>(Resource.Id.lblNews);
            lblNewsDescription = FindViewById<TextView>(Resource.Id.lblNewsDescription);
            lblReviewList = FindViewById<TextView>(Resource.Id.lblReviewList);
            lblReviewListDescription = FindViewById<TextView>(Resource.Id.lblReviewListDescription);
            lblFeedback = FindViewById<TextView>(Resource.Id.lblFeedback);
            lblFeedbackDescription = FindViewById<TextView>(Resource.Id.lblFeedbackDescription);
            lblExternalUrl = FindViewById<TextView>(Resource.Id.lblExternalUrl);
            lblExternalUrlDescription = FindViewById<TextView>(Resource.Id.lblExternalUrlDescription);
            btnLogout = FindViewById<Button>(Resource.Id.btnLogout);
            btnDeleteAccount = FindViewById<Button>(Resource.Id.btnDeleteAccount);
            vHistory = FindViewById<LinearLayout>(Resource.Id.vHistory);
            vMessage = FindViewById<LinearLayout>(Resource.Id.vMessage);
            vNews = FindViewById<LinearLayout>(Resource.Id.vNews);
            vBarCode = FindViewById<LinearLayout>(Resource.Id.vBarCode);
            vBookTable = FindViewById<LinearLayout>(Resource.Id.vBookTable);
            vFreeProduct = FindViewById<LinearLayout>(Resource.Id.vFreeProduct);
            vReviewList = FindViewById<LinearLayout>(Resource.Id.vReviewList);
            vFeedback = FindViewById<LinearLayout>(Resource.Id.vFeedback);
            vExternalUrl = FindViewById<LinearLayout>(Resource.Id.vExternalUrl);
            vOrder = FindViewById<LinearLayout>(Resource.Id.vOrder);
            separatorHistory = FindViewById<TextView>(Resource.Id.separatorHistory);
			// Each divider starts visible when separators are forced on by config, or when list
			// and item backgrounds are the same colour so the rows need a visible boundary.
			// SetItemVisible later hides dividers that have no visible row above them.
			separatorHistory.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorMessage = FindViewById<TextView>(Resource.Id.separatorMessage);
            separatorMessage.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorBarCode = FindViewById<TextView>(Resource.Id.separatorBarCode);
            separatorBarCode.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorBookTable = FindViewById<TextView>(Resource.Id.separatorBookTable);
            separatorBookTable.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorFreeProduct = FindViewById<TextView>(Resource.Id.separatorFreeProduct);
            separatorFreeProduct.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorNews = FindViewById<TextView>(Resource.Id.separatorNews);
            separatorNews.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorReviewList = FindViewById<TextView>(Resource.Id.separatorReviewList);
            separatorReviewList.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorFeedback = FindViewById<TextView>(Resource.Id.separatorFeedback);
            separatorFeedback.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            separatorExternalUrl = FindViewById<TextView>(Resource.Id.separatorExternalUrl);
            separatorExternalUrl.SetVisible(AppConfig.ListItemSeparatorShow || AppColor.ListViewBG == AppColor.ListItemBG, true);
            // The form must run inside a MenuActivityGroup. If it does not, parent is null and the
            // next line throws.
            var parent = this.Parent as MenuActivityGroup;
			context = parent.Parent;
			btnLogin.Click -= delegate
            {
				if (!AppSettings.BonusSystem.IsActive && AppSettings.BonusSystem.CustomerId != Guid.Empty)
				{
					var intent = new Intent(context, typeof(ProfileLoginConfirmForm));
					intent.PutExtra("paramUserPhone", AppSettings.OwnerPhoneFull);
					intent.PutExtra("paramActivationType", (int)ApiDeliveryWorker.Bonus.ActivationType.Push);
					context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
					OverridePendingTransition(Resource.Animation.righttoleft, 0);
				}
				else
				{
					var intent = new Intent(context, typeof(ProfileLoginForm));
					context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
				}
			};
			// With the bonus system inactive but a customer id already stored, the user goes
			// straight to the confirm form with the saved phone and push activation. Otherwise the
			// full login form opens. Both start on the outer activity.
			btnLogin.Click += delegate
            {
				if (!AppSettings.BonusSystem.IsActive && AppSettings.BonusSystem.CustomerId != Guid.Empty)
				{
					var intent = new Intent(context, typeof(ProfileLoginConfirmForm));
					intent.PutExtra("paramUserPhone", AppSettings.OwnerPhoneFull);
					intent.PutExtra("paramActivationType", (int)ApiDeliveryWorker.Bonus.ActivationType.Push);
					context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
					OverridePendingTransition(Resource.Animation.righttoleft, 0);
				}
				else
				{
					var intent = new Intent(context, typeof(ProfileLoginForm));
					context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
				}
			};
            // Transparent list backgrounds get the outlined button drawable; opaque ones get the
            // filled variant.
            if (Util.IsTransparent(AppColor.ListViewBG))
                btnLogout.SetBackgroundResource(Resource.Drawable.green_2_button_o);
            else
                btnLogout.SetBackgroundResource(Resource.Drawable.green_2_button);

			// Removing the named handler before adding it keeps a single subscription even if this
			// code runs again on the same instance.
			btnLogout.Click -= btnLogout_Click;
			btnLogout.Click += btnLogout_Click;

            if (Util.IsTransparent(AppColor.ListViewBG))
                btnDeleteAccount.SetBackgroundResource(Resource.Drawable.green_2_button_o);
            else
                btnDeleteAccount.SetBackgroundResource(Resource.Drawable.green_2_button);

            btnDeleteAccount.Click -= btnDeleteAccount_Click;
			btnDeleteAccount.Click += btnDeleteAccount_Click;

            btnProfileEdit.Click -= delegate
            {
                var intent = new Intent(context, typeof(ProfileForm));
                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
            };
            btnProfileEdit.Click += delegate
            {
                var intent = new Intent(context, typeof(ProfileForm));
                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
            };
            btnProfileEdit.SetColor(AppColor.CaptionText);
            btnBonusRefresh.Click -= async delegate
            {
                CancelTimerUpdate();
                await GetCustomerAsync();
            };
            // A manual refresh cancels any pending timed refresh and fetches immediately.
            // GetCustomerAsync schedules the next timed refresh in its finally block.
            btnBonusRefresh.Click += async delegate
            {
                CancelTimerUpdate();
                await GetCustomerAsync();
            };
            pbBonusRefresh.SetColor(AppColor.CaptionText);
            // The spinner image stays hidden until GetCustomerAsync shows it during a fetch.
            pbBonusRefresh.SetHidden(true);
            btnBonusInfo.Click -= delegate
            {
                if (UtilShared.IsNull(configExternal.BonusDescription)
                  && UtilShared.IsNull(configExternal.BonusInfoUrl)
                  && configExternal.BonusHistoryDisable)
                    return;
                MenuForm.ShowBonusInfo(context);
            };
            // Nothing opens when there is no description, no info URL and bonus history is
            // disabled. This is the inverse of the test OnCreateView uses to decide whether the
            // info button is shown.
            btnBonusInfo.Click += delegate
            {
                if (UtilShared.IsNull(configExternal.BonusDescription)
                  && UtilShared.IsNull(configExternal.BonusInfoUrl)
                  && configExternal.BonusHistoryDisable)
                    return;
                MenuForm.ShowBonusInfo(context);
            };
            btnBonusInfo.SetColor(AppColor.CaptionText);
            btnBonus.Click -= delegate
            {
                if (UtilShared.IsNull(configExternal.BonusDescription)
                  && UtilShared.IsNull(configExternal.BonusInfoUrl)
                  && configExternal.BonusHistoryDisable)
                    return;
                MenuForm.ShowBonusInfo(context);
            };
            btnBonus.Click += delegate
            {
                if (UtilShared.IsNull(configExternal.BonusDescription)
                  && UtilShared.IsNull(configExternal.BonusInfoUrl)
                  && configExternal.BonusHistoryDisable)
                    return;
                MenuForm.ShowBonusInfo(context);
            };
            vHistory.Click -= delegate
            {
                Intent intent = new Intent(parent, typeof(HistoryListForm));
                parent.StartChildActivity(typeof(HistoryListForm).Name, intent);
            };
            // History opens as a child activity of the parent group, keyed by the form's type
            // name, so it stays inside the tab and the group's back handling applies.
            vHistory.Click += delegate
            {
                Intent intent = new Intent(parent, typeof(HistoryListForm));
                parent.StartChildActivity(typeof(HistoryListForm).Name, intent);
            };
            vMessage.Click -= delegate
            {
                Intent intent = new Intent(parent, typeof(MessageListForm));
                parent.StartChildActivity(typeof(MessageListForm).Name, intent);
            };
            vMessage.Click += delegate
            {
                Intent intent = new Intent(parent, typeof(MessageListForm));
                parent.StartChildActivity(typeof(MessageListForm).Name, intent);
            };
            vBarCode.Click -= delegate
            {
                var intent = new Intent(context, typeof(BarCodeForm));
                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
            };
            vBarCode.Click += delegate
            {
                // The bar-code form opens over the whole app on the outer activity, with the same
                // slide animation used for the other full-screen forms.
                var intent = new Intent(context, typeof(BarCodeForm));
                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
            };
            vBookTable.Click -= delegate
            {
                var intent = new Intent(context, typeof(BookTableForm));
                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
            };
            vBookTable.Click += delegate
            {
                var intent = new Intent(context, typeof(BookTableForm));
                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
            };
            vFreeProduct.Click -= delegate
            {
                Intent intent = new Intent(parent, typeof(ProductListForm));
                intent.PutExtra("paramIsMenuFormFrom", true);
                parent.StartChildActivity(typeof(HistoryListForm).Name, intent);
            };
            // The product list opens inside the group with paramIsMenuFormFrom set, which the
            // product list can read to know it was opened from this menu.
            vFreeProduct.Click += delegate
            {
                Intent intent = new Intent(parent, typeof(ProductListForm));
                intent.PutExtra("paramIsMenuFormFrom", true);
                parent.StartChildActivity(typeof(ProductListForm).Name, intent);
            };
            vReviewList.Click -= delegate
            {
                Intent intentReviewList = new Intent(parent, typeof(ReviewListForm));
                intentReviewList.AddFlags(ActivityFlags.ClearTop);
                parent.StartChildActivity(typeof(ReviewListForm).Name, intentReviewList);
            };
            // ClearTop is added to the intent before the group starts the review list.
            vReviewList.Click += delegate
            {
                Intent intentReviewList = new Intent(parent, typeof(ReviewListForm));
                intentReviewList.AddFlags(ActivityFlags.ClearTop);
                parent.StartChildActivity(typeof(ReviewListForm).Name, intentReviewList);
            };
            // News opens inside the group; the row is shown only when the news URL part is
            // configured.
            vNews.Click += delegate
            {
                parent.StartChildActivity(typeof(NewsListForm).Name, new Intent(parent, typeof(NewsListForm)));
            };
            vFeedback.Click -= delegate
            {
                if (configExternal.MenuFeedbackType?.ToLower() == "www" && UtilShared.IsNotNull(configExternal.MenuFeedbackUrl))
                {
                    var uri = Android.Net.Uri.Parse(configExternal.MenuFeedbackUrl);
                    var intent = new Intent(Intent.ActionView, uri);
                    try
                    {
                        context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
                    }
                    catch
                    {
                        Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, context);
                    }
                }
                else
                {
                    var intent = new Intent(context, typeof(ReviewForm));
                    context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
                }
            };
            // A feedback type of "www", compared case-insensitively, with a URL set opens that URL
            // in an external viewer. If starting it throws, for example because no app can handle
            // it, a short toast is shown. Any other configured type opens the in-app ReviewForm.
            vFeedback.Click += delegate
            {
                if (configExternal.MenuFeedbackType?.ToLower() == "www" && UtilShared.IsNotNull(configExternal.MenuFeedbackUrl))
                {
                    var uri = Android.Net.Uri.Parse(configExternal.MenuFeedbackUrl);
                    var intent = new Intent(Intent.ActionView, uri);
                    try
                    {
                        context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
                    }
                    catch
                    {
                        Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, context);
                    }
                }
                else
                {
                    var intent = new Intent(context, typeof(ReviewForm));
                    context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
                }
            };
            vExternalUrl.Click -= delegate
            {
                var url = AppConfig.External.MenuExternalUrl;
                if (UtilShared.IsNotNull(url))
                {
                    try
                    {
                        Android.Net.Uri uri = Android.Net.Uri.Parse(url);
                        Intent intent = new Intent(Intent.ActionView, uri);
                        context.StartActivity(intent);
                    }
                    catch
                    {
                        Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, context);
                        return;
                    }
                }
            };
            // The URL is read from AppConfig.External at click time and opened without a custom
            // animation. An empty URL does nothing, and a failure to start the viewer shows a
            // toast.
            vExternalUrl.Click += delegate
            {
                var url = AppConfig.External.MenuExternalUrl;
                if (UtilShared.IsNotNull(url))
                {
                    try
                    {
                        Android.Net.Uri uri = Android.Net.Uri.Parse(url);
                        Intent intent = new Intent(Intent.ActionView, uri);
                        context.StartActivity(intent);
                    }
                    catch
                    {
                        Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, context);
                        return;
                    }
                }
            };
            // A wallet background with zero alpha falls back to the caption text colour. The 0.2
            // alpha turns the line into a faint divider above the wallet strip.
            vBonusSeparator.SetBackgroundColor(AppColor.MenuWalletBG.A.Equals(0) ? AppColor.CaptionText : AppColor.MenuWalletBG);
            vBonusSeparator.Alpha = 0.20f;
            // Runs last because it reads every view found above and ends by subscribing to app
            // events.
            OnCreateView();
		}

        /// <summary>
        /// Waits one minute and then refreshes the customer. Cancelling ctsUpdate during the wait
        /// makes Task.Delay throw, and the catch returns without fetching. Together with the
        /// finally in GetCustomerAsync this forms a loop. For example, a fetch ending at 10:00:05
        /// schedules the next one for about 10:01:05, as long as the form stays visible.
        /// </summary>
        async void RunTimerUpdate()
        {
            CancelTimerUpdate();
            // The using block disposes this source once the wait ends, but the field still refers
            // to it. CancelTimerUpdate copes with that through its catch.
            using (this.ctsUpdate = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), ctsUpdate.Token);
                }
                catch
                {
                    return;
                }
            }
            await GetCustomerAsync();
        }

        /// <summary>
        /// Shared entry point for the bonus info screen, used by both the wallet button and the
        /// info button. It takes any Context so it can be called from elsewhere.
        /// </summary>
        public static void ShowBonusInfo(Context context)
        {
            var intent = new Intent(context, typeof(BonusInfoForm));
            context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.righttoleft, Resource.Animation.lefttoright).ToBundle());
        }

        /// <summary>
        /// Rebuilds the wallet strip from the JSON list stored in
        /// AppSettings.BonusSystem.WalletBalanceList. Invalid JSON counts as no list. The strip is
        /// visible only when the bonus wallet is available and the list has at least one entry; the
        /// info button, the refresh button and the divider then follow its visibility.
        /// </summary>
        private void UpdateWalletBalanceList()
        {
            // Cleared first so repeated calls from SetItemVisible and UpdateProfile do not stack
            // duplicate entries.
            vBonus.RemoveAllViews();
            List<ApiDeliveryWorker.Bonus.WalletCodeInfo> list;
            try
            {
                list = JsonConvert.DeserializeObject<List<ApiDeliveryWorker.Bonus.WalletCodeInfo>>(AppSettings.BonusSystem.WalletBalanceList);
            }
            catch
            {
                list = null;
            }
            vBonus.SetVisible(AppSettings.BonusSystem.IsBonusWalletAvailable && list != null && list.Any(), true);
            if (vBonus.IsVisible())
            {
                var itemCount = 0;
                // Sizes are in dp and converted to pixels. At density 2.0, for example, the
                // divider is 2 by 60 px, the side margins are 10 px, and names are capped at 360
                // px wide.
                var density = Resources.DisplayMetrics.Density;
                var vSeparatorWidth = (int)(1f * density);
                var vSeparatorHeight = (int)(30f * density);
                var vSeparatorHMargin = (int)(5f * density);
                var vNameTopMargin = (int)(-2f * density);
                var vNameMaxWidth = (int)(180f * density);
                foreach (var item in list)
                {
                    // Entries with a negative sum are skipped and not counted. At most three
                    // non-negative entries are drawn, so a list of five positive wallets shows
                    // only the first three in list order.
                    if (item.Sum >= 0)
                    {
                        if (itemCount == 3)
                            break;
                        itemCount++;
                        // A vertical divider goes before every block except the first, because
                        // ChildCount is zero only before the first block is added.
                        if (vBonus.ChildCount > 0)
                        {
                            TextView vSeparator = new TextView(this) { Alpha = 0.5f };
                            vSeparator.SetBackgroundColor(AppColor.CaptionText);
                            var pm = new LinearLayout.LayoutParams(vSeparatorWidth, vSeparatorHeight);
                            pm.SetMargins(vSeparatorHMargin, 0, vSeparatorHMargin, 0);
                            pm.Gravity = GravityFlags.CenterVertical;
                            vSeparator.LayoutParameters = pm;
                            vSeparator.RequestLayout();
                            vBonus.AddView(vSeparator);
                        }
                        LinearLayout vBonusPart = new LinearLayout(this) { Orientation = Orientation.Vertical };
                        var param = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                        param.SetMargins(vSeparatorHMargin, 0, vSeparatorHMargin, 0);
                        param.Gravity = GravityFlags.CenterHorizontal;
                        vBonusPart.LayoutParameters = param;
                        vBonusPart.RequestLayout();
                        vBonus.AddView(vBonusPart);
                        TextView lblValue = new TextView(this) { Gravity = GravityFlags.CenterHorizontal };
                        lblValue.SetLines(1);
                        // Program type 2 is shown as a whole-number count with a unit suffix;
                        // every other type is formatted as currency.
                        if (item.ProgramType == 2)
                            lblValue.SetText($"{item.Sum:0} шт");
                        else
                            lblValue.SetText(UtilShared.ToCurrencyStr(item.Sum, false));
                        // The wallet code is attached to the value label through SetIdentity.
                        lblValue.SetIdentity(item.Code);
                        param = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                        param.Gravity = GravityFlags.CenterHorizontal;
                        lblValue.LayoutParameters = param;
                        lblValue.RequestLayout();
                        vBonusPart.AddView(lblValue);
                        Util.SetTextFontBold(AppConfig.FontSizeMedium, lblValue);
                        string name = item.Name;
                        // Splits the name into words and inserts a line break after a word once
                        // the running character count passes 5. Each kept space adds 1. Example
                        // "Gift points card": "Gift" gives 4, so a space is added and the count
                        // becomes 5; "points" raises it to 11, so a newline follows; the result is
                        // "Gift points\ncard". A null name is left as is because IsNotNull is
                        // tested before info is used.
                        var info = name?.Split(' ');
                        if (UtilShared.IsNotNull(name) && info.Any())
                        {
                            name = "";
                            var length = 0;
                            for (var i = 0; i < info.Length; i++)
                            {
                                name += info[i];
                                if (i < info.Length - 1)
                                {
                                    length = length + info[i].Length;
                                    if (length > 5)
                                    {
                                        name += "\n";
                                        length = 0;
                                    }
                                    else
                                    {
                                        name += " ";
                                        length++;
                                    }
                                }
                            }
                        }
                        // Limited to two lines and the computed maximum width. The negative top
                        // margin pulls the name up toward the value.
                        TextView lblText = new TextView(this) { Text = name, Gravity = GravityFlags.CenterHorizontal };
                        lblText.SetMaxLines(2);
                        lblText.SetMaxWidth(vNameMaxWidth);
                        param = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                        param.SetMargins(0, vNameTopMargin, 0, 0);
                        param.Gravity = GravityFlags.CenterHorizontal;
                        lblText.LayoutParameters = param;
                        lblText.RequestLayout();
                        Util.SetTextFont(AppConfig.FontSizeListItemMod, lblText);
                        // A wallet text colour with zero alpha falls back to the caption colour,
                        // as the divider colour does.
                        Util.SetTextColor(AppColor.MenuWalletText.A.Equals(0) ? AppColor.CaptionText : AppColor.MenuWalletText, lblValue, lblText);
                        vBonusPart.AddView(lblText);
                    }
                }

            }
            // These three always follow the strip. The config-based visibility that OnCreateView
            // gave btnBonusInfo is replaced here whenever this method runs.
            this.btnBonusInfo.SetVisible(this.vBonus.IsVisible(), true);
            this.btnBonusRefresh.SetVisible(this.vBonus.IsVisible(), true);
            this.vBonusSeparator.SetVisible(this.vBonus.IsVisible(), true);
        }

        protected override void OnResume()
		{
			base.OnResume();
			OnResumeForm();
		}

		/// <summary>
		/// Marks the form hidden and stops the timer, so no refresh runs while another tab or
		/// screen is in front.
		/// </summary>
		protected override void OnPause()
		{
			base.OnPause();
			OnStopForm();
		}

		/// <summary>
		/// The events live on the shared AppDelegate.Sender. Without removing the handlers, the
		/// sender keeps a reference to this destroyed activity and keeps calling it.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			UnSubscribeEvent();
		}

		/// <summary>
		/// Back is handed to the hosting group so it can pop its own child activity stack.
		/// </summary>
		public override void OnBackPressed()
		{
			(this.Parent as MenuActivityGroup)?.OnBackPressed();
		}

		/// <summary>
		/// Unsubscribes before subscribing so a second call does not attach the handlers twice. It
		/// also marks the form visible, so the first OnResume after OnCreate returns early from
		/// OnResumeForm.
		/// </summary>
		void SubscribeEvent()
		{
			UnSubscribeEvent();
			AppDelegate.Sender.OnAppInitStart += AppInitStartIfNeeded;
			AppDelegate.Sender.OnAppInitFinish += AppInitFinishIfNeeded;
			AppDelegate.Sender.OnChangeProfile += UpdateProfileIfNeeded;
            this.isFormVisible = true;
        }

		void UnSubscribeEvent()
		{
			AppDelegate.Sender.OnAppInitStart -= AppInitStartIfNeeded;
			AppDelegate.Sender.OnAppInitFinish -= AppInitFinishIfNeeded;
			AppDelegate.Sender.OnChangeProfile -= UpdateProfileIfNeeded;
		}

		/// <summary>
		/// RunOnUiThread moves the view work onto the UI thread whichever thread raised the event.
		/// When hidden, the flag records the missed event; when visible, it is cleared.
		/// </summary>
		void AppInitStartIfNeeded()
		{
			if (isFormVisible)
				this.RunOnUiThread(AppInitStart);
			isAppInitStart = !isFormVisible;
		}

		void AppInitFinishIfNeeded()
		{
			if (isFormVisible)
				this.RunOnUiThread(AppInitFinish);
			isAppInitFinish = !isFormVisible;
		}

		void UpdateProfileIfNeeded()
		{
			if (isFormVisible)
				this.RunOnUiThread(UpdateProfile);
			isUpdateProfile = !isFormVisible;
		}

		/// <summary>
		/// Starts the timer whenever the bonus system is active, even if the form already counts as
		/// visible. After a pause it marks the form visible, replays the pending event work, and
		/// fetches the customer when the last refresh is over a minute old. Example: paused at
		/// 10:00 and resumed at 10:03 gives 3 minutes, which is more than 1.0, so a fetch runs.
		/// </summary>
		async void OnResumeForm()
		{
			if (AppSettings.BonusSystem.IsActive)
				RunTimerUpdate();
			if (isFormVisible)
				return;
			isFormVisible = true;
			if (isAppInitStart)
				AppInitStartIfNeeded();
			// The pending init-finish work is called directly instead of through
			// AppInitFinishIfNeeded.
			if (isAppInitFinish)
				AppInitFinish();
			if (isUpdateProfile)
				UpdateProfileIfNeeded();
			if ((DateTime.Now - lastFormActive).TotalMinutes > 1.0)
				await GetCustomerAsync();
		}

		void OnStopForm()
		{
			isFormVisible = false;
            CancelTimerUpdate();

        }

		void AppInitStart()
		{
		}

		/// <summary>
		/// Once app initialisation finishes, database state and config may differ, so row
		/// visibility, the wallet strip and the profile are evaluated again.
		/// </summary>
		void AppInitFinish()
		{
			SetItemVisible();
		}

		/// <summary>
		/// Applies fonts, colours and fixed texts to the static views, then sets visibility and
		/// subscribes to events. Subscribing last means isFormVisible becomes true only after the
		/// views are ready.
		/// </summary>
		void OnCreateView()
        {
			Util.SetTextFont(AppConfig.FontSizeSmall, btnLogin);
			Util.SetTextFontBold(AppConfig.FontSizeLarge, lblPhone);
			Util.SetTextFontBold(lblName);
			Util.SetTextFont(lblVersion);
			Util.SetTextFont(AppConfig.FontSizeMedium, lblNoProfile, lblPhone);
			Util.SetTextFont(AppConfig.FontSizeMedium - 3f, AppConfig.PriceTextBold);
			Util.SetTextFont(AppConfig.ProductTextFont, AppConfig.FontSizeListItemName, true, lblHistory, lblMessage, lblBarCode, lblBookTable, lblFreeProduct, lblNews, lblReviewList, lblFeedback, lblExternalUrl);
			Util.SetTextFont(AppConfig.FontSizeListItemDesc, lblHistoryDescription, lblMessageDescription, lblBarCodeDescription, lblBookTableDescription, lblFreeProductDescription, lblNewsDescription, lblReviewListDescription, lblFeedbackDescription, lblExternalUrlDescription);
			Util.SetTextFont(AppConfig.FontSizeSmall, btnLogin);
			Util.SetTextFontBold(AppConfig.FontSizeButtonListCell, lblRank);
			Util.SetTextFont(AppConfig.FontSizeButtonListCell, btnBonusRefresh);
			Util.SetTextFont(AppConfig.FontSizeMedium, btnLogout, btnDeleteAccount);
			Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, lblTitle);
			Util.SetTextColor(AppColor.FormTextListView, lblVersion);
            lblTitle.Text = UtilShared.ToUpper("Профиль", AppConfig.CaptionTextUpper);
            lblNoProfile.SetText("Для доступа к профилю и бонусам необходима авторизация. Нажмите кнопку \"ВОЙТИ\".");
			btnLogin.SetText("Войти".ToUpper());
            lblVersion.Text = $"Версия {AppSettings.Version}";
            this.btnBonusRefresh.SetText("Обновить".ToUpper());
            // The info button is shown when there is anything to display: a description, an info
            // URL, or bonus history enabled.
            this.btnBonusInfo.SetVisible(UtilShared.IsNotNull(configExternal.BonusDescription)
              || UtilShared.IsNotNull(configExternal.BonusInfoUrl)
              || !configExternal.BonusHistoryDisable, true);
            lblHistory.SetText(UtilShared.ToUpper("Мои заказы", AppConfig.ProductTextUpper));
            lblHistoryDescription.SetText("Информация и статус заказов, оформленных ранее");
            lblMessage.SetText(UtilShared.ToUpper("Уведомления", AppConfig.ProductTextUpper));
            lblMessageDescription.SetText("Новости, акции, информация об изменении статуса заказов в виде push-уведомлений");
            lblBarCode.SetText(UtilShared.ToUpper("Бонусная карта", AppConfig.ProductTextUpper));
            lblBarCodeDescription.SetText("Ваша бонусная карта. Для использования бонусной карты покажите код на кассе");
            lblBookTable.SetText(UtilShared.ToUpper("Забронировать стол", AppConfig.ProductTextUpper));
            lblBookTableDescription.SetText("Бесплатный и быстрый способ зарезервировать стол в нашем заведении");
            lblFreeProduct.SetText(UtilShared.ToUpper("Мои подарки", AppConfig.ProductTextUpper));
            lblFreeProductDescription.SetText("Информация о подарочных блюдах, которые доступны для заказа");
            lblNews.SetText(UtilShared.ToUpper("Новости", AppConfig.ProductTextUpper));
            lblNewsDescription.SetText("Новости и акции");
            lblReviewList.SetText(UtilShared.ToUpper("Отзывы", AppConfig.ProductTextUpper));
            lblReviewListDescription.SetText("Отзывы о нашей работе");
            lblFeedback.SetText(UtilShared.ToUpper("Оставить отзыв", AppConfig.ProductTextUpper));
            lblFeedbackDescription.SetText("Оставьте свой отзыв о нашей работе");
            SetItemVisible();
            SubscribeEvent();
		}

		/// <summary>
		/// Decides which menu rows are shown and refreshes the profile. DbIsInit gates the rows
		/// that depend on local data. TabList entries decide history, which needs "menu" plus
		/// either "basket" or the "befit" app type, and the bar code, which is hidden when a
		/// "loyality" tab exists. The order row is always hidden.
		/// </summary>
		void SetItemVisible()
		{
			lblExternalUrl.SetText(UtilShared.ToUpper(configExternal.MenuExternalTitle, AppConfig.ProductTextUpper));
			if (UtilShared.IsNotNull(configExternal.MenuExternalDescription))
				lblExternalUrlDescription.SetText(configExternal.MenuExternalDescription);
			else
				lblExternalUrlDescription.SetText("Дополнительная информация по ссылке");
			btnLogout.SetText("Выйти");
			btnDeleteAccount.SetText("Удалить аккаунт");
			bool dbInit = AppSettings.DbIsInit;
			this.vOrder.SetHidden(true);
			vHistory.SetVisible(dbInit && configExternal.TabList.Any(t => t == "menu") && (configExternal.TabList.Any(t => t == "basket") || AppConfig.AppType == "befit"), true);
			vMessage.SetVisible(configExternal.MenuNotificationVisible, true);
			vBarCode.SetVisible(dbInit && configExternal.MenuBarCodeVisible
                && !configExternal.TabList.Any(t => t == "loyality"), true);
			vBookTable.SetVisible(dbInit && configExternal.MenuBookTableVisible, true);
			vFreeProduct.SetVisible(dbInit && configExternal.MenuFreeProductVisible, true);
            this.vNews.SetVisible(!String.IsNullOrEmpty(configExternal.OtherAccountNewsPartUrl), true);
            this.vReviewList.SetVisible(!String.IsNullOrEmpty(configExternal.OtherAccountReviewPartUrl), true);
			vFeedback.SetVisible(UtilShared.IsNotNull(configExternal.MenuFeedbackType), true);
            vExternalUrl.SetVisible(UtilShared.IsNotNull(configExternal.MenuExternalUrl) && UtilShared.IsNotNull(configExternal.MenuExternalTitle), true);


            // The first divider is always hidden, and every later one that is still on keeps
            // showing only if some row above it is visible, so the list never starts with a
            // divider. Example: if only the message and feedback rows are visible,
            // separatorMessage hides because history is hidden, while separatorFeedback stays
            // because the message row is visible.
            separatorHistory.SetHidden(true);
            if (separatorMessage.IsVisible())
                separatorMessage.SetVisible(vHistory.IsVisible(), true);
            if (separatorBarCode.IsVisible())
                separatorBarCode.SetVisible(vHistory.IsVisible() || vMessage.IsVisible(), true);
            if (separatorBookTable.IsVisible())
                separatorBookTable.SetVisible(vHistory.IsVisible() || vMessage.IsVisible() || vBarCode.IsVisible(), true);
            if (separatorFreeProduct.IsVisible())
                separatorFreeProduct.SetVisible(vHistory.IsVisible() || vMessage.IsVisible() || vBarCode.IsVisible() || vBookTable.IsVisible(), true);
            if (separatorNews.IsVisible())
                separatorNews.SetVisible(vHistory.IsVisible() || vMessage.IsVisible() || vBarCode.IsVisible() || vBookTable.IsVisible() || vFreeProduct.IsVisible(), true);
            if (separatorReviewList.IsVisible())
                separatorReviewList.SetVisible(vHistory.IsVisible() || vMessage.IsVisible() || vBarCode.IsVisible() || vBookTable.IsVisible() || vFreeProduct.IsVisible() || vNews.IsVisible(), true);
            if (separatorFeedback.IsVisible())
                separatorFeedback.SetVisible(vHistory.IsVisible() || vMessage.IsVisible() || vBarCode.IsVisible() || vBookTable.IsVisible() || vFreeProduct.IsVisible() || vNews.IsVisible() || vReviewList.IsVisible(), true);
            if (separatorExternalUrl.IsVisible())
                separatorExternalUrl.SetVisible(vHistory.IsVisible() || vMessage.IsVisible() || vBarCode.IsVisible() || vBookTable.IsVisible() || vFreeProduct.IsVisible() || vNews.IsVisible() || vReviewList.IsVisible() || vFeedback.IsVisible(), true);
            // The wallet strip is rebuilt before the profile panel is filled in.
            UpdateWalletBalanceList();
			UpdateProfile();
		}

		/// <summary>
		/// Shows the profile panel only while the bonus system is active; otherwise only the login
		/// prompt is shown and the method stops there. A multi-line rank name is joined with ", "
		/// and upper-cased. A missing rank gives an empty, hidden label.
		/// </summary>
		void UpdateProfile()
        {
            vProfile.SetVisible(AppSettings.BonusSystem.IsActive, true);
            vNoProfile.SetVisible(!vProfile.IsVisible(), true);
            if (vNoProfile.IsVisible())
                return;
            lblName.SetText(AppSettings.OwnerName);
			lblPhone.SetText(AppSettings.OwnerPhoneFull);
			this.lblRank.SetVisible(UtilShared.IsNotNull(AppSettings.BonusSystem.BonusRankName), true);
			this.lblRank.SetText(AppSettings.BonusSystem.BonusRankName?.Replace("\n", ", ")?.ToUpper() ?? String.Empty);
            UpdateWalletBalanceList();
            // Counts as fresh data for OnResumeForm's one-minute check.
            if (AppSettings.BonusSystem.IsActive)
                lastFormActive = DateTime.Now;
        }

		/// <summary>
		/// Fetches the customer by phone and customer id. The result is handled only when the error
		/// code is NotAuthorization, which logs the user out, or NONE. A null response or any other
		/// code changes nothing, but the finally still runs. When the bonus system is inactive the
		/// method returns before the try, so no timer is rescheduled.
		/// </summary>
		async Task GetCustomerAsync()
		{
 			if (!AppSettings.BonusSystem.IsActive)
				return;
            try
            {
                // The spinner is shown only when the wallet strip is on screen.
                if (this.vBonus.IsVisible())
                {
                    pbBonusRefresh.SetVisible(true, true);
                    pbBonusRefresh.StartProgressBar();
                    this.btnBonusRefresh.SetHidden(false);

                }
                ApiDeliveryWorker.Bonus.GetCustomerResponse res = await ApiDeliveryWorker.Bonus.GetCustomer(AppSettings.OwnerPhoneFull, AppSettings.BonusSystem.CustomerId);
                if (res != null)
                    if (res.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.NotAuthorization)
                    {
                        TabHostForm.ProfileLogout();
                    }
                    else if (res.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.NONE)
                    {
                        // Every stored profile field and the serialized wallet list are compared
                        // with the response. The profile is saved and change events are raised
                        // only when something differs, so an unchanged refresh does not trigger
                        // repaints across the app.
                        if (res.Name == AppSettings.OwnerName
                            && res.Phone == AppSettings.OwnerPhoneFull
                            && res.Email == AppSettings.BonusSystem.Email
                            && res.Birthday == AppSettings.BonusSystem.Birthday
                            && res.ShouldReceivePromoActionsInfo == AppSettings.BonusSystem.ShouldReceivePromoActionsInfo
                            && res.Card?.Number == AppSettings.BonusSystem.UserCardNumber
                            && res.Card?.Track == AppSettings.BonusSystem.UserCardTrack
                            && res.BonusRankName == AppSettings.BonusSystem.BonusRankName
                            && res.BonusRankPercent == AppSettings.BonusSystem.BonusRankPercent
                            && (JsonConvert.SerializeObject(res.WalletBalanceList) == AppSettings.BonusSystem.WalletBalanceList))
                        { }
                        else
                        {
                            TabHostForm.SaveProfile(res);
                            AppDelegate.Sender?.RaiseEventChangeAuth();
                            AppDelegate.Sender?.RaiseEventChangeProfile();
                            // Обновление изменений теоретических скидок в корзине
                            AppDelegate.Sender?.RaiseEventChangeBasket(null, false);
                        }
                    }
            }
            finally
            {
                // Runs even when the request throws: the spinner stops, the refresh time is
                // recorded, and the next timed refresh is scheduled only while the form is
                // visible.
                if (this.vBonus.IsVisible())
                {
                    pbBonusRefresh.StopProgressBar();
                    pbBonusRefresh.SetHidden(true);
                    this.btnBonusRefresh.SetVisible(this.vBonus.IsVisible(), true);
                }
                lastFormActive = DateTime.Now;
                if (isFormVisible)
                    RunTimerUpdate();
            }
		}

		/// <summary>
		/// Cancels and disposes the pending wait, then always clears the field. When
		/// RunTimerUpdate's using block has already disposed the source, Cancel throws
		/// ObjectDisposedException; the catch absorbs it and the field is still cleared.
		/// </summary>
		void CancelTimerUpdate()
		{
            try
			{
                this.ctsUpdate?.Cancel();
                this.ctsUpdate?.Dispose();
			}
			catch { this.ctsUpdate = null; }
			this.ctsUpdate = null;
		}

		/// <summary>
		/// Loads the organisation from the database on first use, then opens its phone list through
		/// Util. A null organisation passes null lists.
		/// </summary>
		void CallPhone(object sender, EventArgs e)
		{
            if (organization == null)
                organization = DatabaseHelper.GetOrganization();
            Util.OpenPhoneList(organization?.PhoneList, organization?.PhoneOriginalList, context);
        }

        /// <summary>
        /// Asks for confirmation in a two-button dialog without a cancel entry. Index 0 is the
        /// first button added ("Да"), the only choice that logs out.
        /// </summary>
        void btnLogout_Click(object sender, EventArgs e)
		{
			void dialog_OnButtonClick(int index)
			{
				if (index == 0)
					TabHostForm.ProfileLogout();
			};
			string title = "Вы действительно хотите выйти из личного кабинета?";
			List<string> buttons = new List<string>();
			buttons.Add("Да");
			buttons.Add("Нет");
			var dialog = new PopupMenuListDialog(title, buttons, -1);
			dialog.OnButtonClick -= dialog_OnButtonClick;
			dialog.OnButtonClick += dialog_OnButtonClick;
			dialog.ShowCancel = false;
			dialog.Show(context);
		}

        /// <summary>
        /// Same confirmation dialog as logout, but choosing the first button runs ProfileDelete.
        /// </summary>
        void btnDeleteAccount_Click(object sender, EventArgs e)
        {
            void dialog_OnButtonClick(int index)
            {
                if (index == 0)
                    ProfileDelete();
            };
            string title = "Вы действительно хотите удалить аккаунт?";
            List<string> buttons = new List<string>();
            buttons.Add("Да");
            buttons.Add("Нет");
            var dialog = new PopupMenuListDialog(title, buttons, -1);
            dialog.OnButtonClick -= dialog_OnButtonClick;
            dialog.OnButtonClick += dialog_OnButtonClick;
            dialog.ShowCancel = false;
            dialog.Show(context);
        }

        /// <summary>
        /// Sends a customer update for the stored customer id and phone with fixed field values and
        /// a trailing true argument. A wait dialog is shown during the call. The user is logged out
        /// only when the response is non-null and carries a non-empty customer id; otherwise
        /// nothing changes and no message is shown.
        /// </summary>
        async void ProfileDelete()
		{
			// The id and phone are read before the await, so the request uses the values that were
			// current when the user confirmed.
			var customerId = AppSettings.BonusSystem.CustomerId;
			var phone = AppSettings.OwnerPhoneFull;
			PopupWaitDialog onlinePayWaitDialog = new PopupWaitDialog("Ожидайте", null);
			onlinePayWaitDialog.Show(context);
			try
			{
                var res = await ApiDeliveryWorker.Bonus.CustomersUpdate(Guid.NewGuid(), customerId, phone, "-", " ", new DateTime(1900, 01, 01), Customer.SexType.NotSpecified, configExternal.UserPushNotificationDefault, string.Empty, true);
                if (res != null && res.CustomerId != Guid.Empty)
                {
                    TabHostForm.ProfileLogout();
                }
			}
			finally
			{
				// Hidden in finally so the wait dialog closes whether the request succeeds, fails
				// or throws.
				await onlinePayWaitDialog.Hide();
			}
		}
	}
}
