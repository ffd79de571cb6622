/*
 * Runs the basket screen inside a tabbed host: it loads basket rows from the local database, shows
 * them in a list, and lets the user change counts, remove items, enter a promo code and go to
 * checkout. OnCreate sets up views and handlers, then OnCreateActivity loads the basket and
 * subscribes to AppDelegate.Sender events. UpdateBasketLoyalty rebuilds the synthetic rows at the
 * end of basketList from the loyalty result. These rows are hints, a footer with totals, free
 * products and upsales. Events that arrive while the form is hidden are recorded in flags or a
 * queue and replayed by OnResumeForm. Every edit saves the basket through
 * DatabaseHelper.SaveBasket and then raises a basket-change event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Widget;
using Android.Views;

using Square.Picasso;

using Newtonsoft.Json;

namespace DeliveryMobile
{
	/// <summary>
	/// Activity with a fixed portrait orientation, hosted as a child of TabHostForm; child
	/// activities are started through the parent context.
	/// </summary>
	[Activity(
		Label = "Корзина",
		ScreenOrientation = ScreenOrientation.Portrait)]
	public class BasketForm : Activity
	{
		/// <summary>
		/// Request code passed with StartActivityForResult when opening ProfileLoginForm;
		/// OnActivityResult matches it to retry checkout after login.
		/// </summary>
		const int REQUEST_CODE_PROFILELOGINFORM = 1;

		private ListView lvBasket;
		private Button btnOrder;
		private Button btnPromoCode;
		private LinearLayout llBottom, llBottomBG;
		private ImageView pbRefresh;
		private ImageView imgDeliveryDuration;
		private TextView lblEmptyList;
		private TextView lblDeliveryDuration;

		/// <summary>
		/// Holds the product rows followed by synthetic Hint, Footer, FreeProduct and UpSale rows
		/// appended by UpdateBasketLoyalty; list positions index straight into it.
		/// </summary>
		private List<Basket> basketList;
		/// <summary>
		/// Parent TabHostForm, used to start child activities and show toasts.
		/// </summary>
		private Activity context;
        /// <summary>
        /// Image updates received while the form is hidden, replayed on resume by
        /// UpdateResumeImageList.
        /// </summary>
        private readonly List<TabHostForm.UpdateImageProgress> updateImageList = new List<TabHostForm.UpdateImageProgress>();

        /// <summary>
        /// Reset in OnResume; stops a second product page from opening on a quick double tap.
        /// </summary>
        private bool isChildFormVisible = false; // дочерняя активити запущена

        /// <summary>
        /// Static reference to the current instance, assigned at the end of OnCreateActivity.
        /// </summary>
        public static BasketForm self = null;

		/// <summary>
		/// Set when a basket change arrives while hidden, so OnResumeForm replays it.
		/// </summary>
		private bool isUpdateBasket = false;
		/// <summary>
		/// Remembers whether the deferred basket change needed only a footer refresh; the latest
		/// hidden call decides.
		/// </summary>
		private bool isUpdateOnlyFooter = false;
		/// <summary>
		/// Set when a loyalty result arrives while hidden; on resume the result is re-read from the
		/// database.
		/// </summary>
		private bool isUpdateBasketLoyality = false;
		/// <summary>
		/// True from SubscribeEvent or OnResumeForm until OnPause; decides whether events are
		/// applied now or deferred.
		/// </summary>
		private bool isFormVisible = false; // отображается в фейсборде
        private bool isPromocodeAvailable = false;
		/// <summary>
		/// Set when image updates were queued while hidden.
		/// </summary>
		private bool isUpdateImage = false;
		/// <summary>
		/// Current promo code text; UpdatePromoCode compares against it to ignore unchanged input.
		/// </summary>
		private string promoCode = null;
		private ConfigExternal configExternal;
		/// <summary>
		/// Terminals loaded lazily for the delivery-duration fallback, then cached for this
		/// instance.
		/// </summary>
		private List<DeliveryTerminal> terminalList;
		/// <summary>
		/// Full product catalog loaded lazily the first time free or upsale codes must be resolved,
		/// then reused.
		/// </summary>
		private List<Product> productAllList;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// Null when the parent is not a TabHostForm; the rest of the form relies on it for
			// navigation.
			context = Parent as TabHostForm;
			Util.UtilContext = context;

			SetContentView(Resource.Layout.BasketForm);

			// A light status bar needs dark content. On newer SDKs a system UI flag is set on the
			// decor view; otherwise the status bar colour is darkened instead.
			if (Util.IsLight(AppColor.StatusBarBG))
			{
				if ((int)Build.VERSION.SdkInt > 23)
				{
					Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible | (StatusBarVisibility)0x00002000;
				}
				else
				{
					Window.SetStatusBarColor (Util.DarkenColor (AppColor.StatusBarBG));
				}
			}

			var lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
			btnPromoCode = FindViewById<Button>(Resource.Id.btnPromoCode);
			lblDeliveryDuration = FindViewById<TextView>(Resource.Id.lblDeliveryDuration);
			imgDeliveryDuration = FindViewById<ImageView>(Resource.Id.imgDeliveryDuration);
			btnOrder = FindViewById<Button>(Resource.Id.btnOrder);
            lvBasket = FindViewById<ListView>(Resource.Id.lvBasket);
			llBottom = FindViewById<LinearLayout> (Resource.Id.llBottom);
			llBottomBG = FindViewById<LinearLayout> (Resource.Id.llBottomBG);
			pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
			lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);

            pbRefresh.SetColor(AppColor.FormTextListView);
			Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, lblTitle);
			Util.SetTextFont(btnOrder, lblEmptyList);
			Util.SetTextFont(AppConfig.CaptionTextFont, true, lblDeliveryDuration);
			imgDeliveryDuration.SetColor(AppColor.CaptionText);

			if (AppConfig.CaptionImageBG)
			{
				FindViewById<ImageView>(Resource.Id.imgTitle).Visibility = ViewStates.Visible;
			}

			// With a transparent list background, the footer background is dropped so it matches
			// the list.
			if (Util.IsTransparent(AppColor.ListViewBG))
			{
				llBottomBG.Background = null;
			}

			lblTitle.Text = "Корзина".ToUpper(AppConfig.CaptionTextUpper);
			btnOrder.Text = "Оформить заказ".ToUpper();
			lblEmptyList.Text = "Корзина пуста";

            isPromocodeAvailable = AppConfig.External.PromoCodeAvailable;
			// Null is stored as an empty string, which SetPromoCodeButton treats as "show the
			// default caption".
			promoCode = AppSettings.PromoCode ?? string.Empty;

            // Removing each handler before adding it keeps exactly one subscription.
            btnPromoCode.Click -= btnPromoCode_Click;
            btnPromoCode.Click += btnPromoCode_Click;

            // Kept hidden until CheckSource or the loyalty update decides that promo codes apply.
            btnPromoCode.SetHidden(true);

			btnOrder.Click -= ShowOrderCheckoutActivity;
			btnOrder.Click += ShowOrderCheckoutActivity;
			// Stretches the order button to the full width of its row when the config asks for it.
			if (AppConfig.ButtonFullWidth)
			{
				var lp = (LinearLayout.LayoutParams)btnOrder.LayoutParameters;
				lp.Width = ViewGroup.LayoutParams.MatchParent;
				btnOrder.LayoutParameters = lp;
				btnOrder.RequestLayout();
			}

			lvBasket.ItemClick -= listView_ItemClick;
			lvBasket.ItemClick += listView_ItemClick;
			lvBasket.ItemLongClick -= listView_ItemLongClick;
			lvBasket.ItemLongClick += listView_ItemLongClick;

			OnCreateActivity();
		}

		/// <summary>
		/// Reloads basketList from the database only when isReloadBasket is true; otherwise it
		/// rebuilds the adapter from the rows already in memory. The spinner runs only when no
		/// adapter exists yet, so later reloads do not flash. The finally block stops it even if
		/// loading throws.
		/// </summary>
		private async void LoadBasketAsync(bool isReloadBasket = false)
		{
            lblEmptyList.SetHidden(true);

			if (lvBasket.Adapter == null)
			{
				pbRefresh.StartProgressBar();
			}

			try
			{
				if (isReloadBasket)
				{
					basketList = await DatabaseHelper.GetBasketListAsync ();
				}

				if (basketList.Count > 0)
				{
					// Runs before the adapter is built so the footer and hint rows are already in
					// basketList. While the adapter is still null, its ReloadFooter call returns
					// at once.
					UpdateBasketLoyalty(null, true);

					// -1 means no fixed photo size. Example: 1080 px wide, margins 8+8 dp, density
					// 3 gives a width of 1080 - 16*3 = 1032 px; the height is ListItemPhotoHeight
					// times the density.
					int width = -1, height = -1;
					float scale = Resources.DisplayMetrics.Density;
					if (AppConfig.ListItemPhotoWidthFullScreen)
					{
						width = (int)((Resources.DisplayMetrics.WidthPixels - (AppConfig.ListItemMarginLeft + AppConfig.ListItemMarginRight) * scale));
						height = (int)(AppConfig.ListItemPhotoHeight * scale);
					}
						
					// A new adapter is created on each load, so its count and delete events are
					// subscribed again here.
					lvBasket.Adapter = new BasketListAdapter(this, basketList, width, height);
                    ((BasketListAdapter)lvBasket.Adapter).OnChangeCount -= OnChangeCount;
					((BasketListAdapter)lvBasket.Adapter).OnChangeCount += OnChangeCount;
					((BasketListAdapter)lvBasket.Adapter).OnAddBasketClick -= OnAddBasketClick;
					((BasketListAdapter)lvBasket.Adapter).OnAddBasketClick += OnAddBasketClick;
                }
                else
                {
                    // An empty basket drops the adapter, so CheckSource shows the empty label.
                    lvBasket.Adapter = null;
                }
                    
                CheckSource();
            }
            finally
            {
                pbRefresh.StopProgressBar();
            }
		}

		/// <summary>
		/// Derives every footer-related visibility from whether the basket has rows. The empty
		/// label is the inverse of the bottom panel. The duration label and icon follow the panel.
		/// </summary>
		private void CheckSource()
		{
			if (basketList != null && basketList != null && basketList.Count > 0)
			{
				llBottom.SetVisible(true, true);
			}
			else
			{
				llBottom.SetVisible(false, true);
			}

			llBottomBG.SetVisible(llBottom.GetVisible(), true);
			lblEmptyList.SetVisible(!llBottom.GetVisible(), true);

			lblDeliveryDuration.SetVisible(llBottom.GetVisible(), true);
			imgDeliveryDuration.SetVisible(lblDeliveryDuration.IsVisible(), true);
            // The promo button needs three things together: promo codes enabled in config, an
            // active bonus system and a non-empty basket.
            btnPromoCode.SetVisible(
                this.isPromocodeAvailable && AppSettings.BonusSystem.IsActive && llBottom.GetVisible(), true);
		}

		/// <summary>
		/// The result code is ignored. After the login form closes, checkout is tried again unless
		/// authorization is still required and the bonus system is still inactive.
		/// </summary>
		protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
		{
			base.OnActivityResult(requestCode, resultCode, data);

			if (requestCode == REQUEST_CODE_PROFILELOGINFORM)
			{
                if (AppConfig.External.OrderSendAuthorizationRequired && !AppSettings.BonusSystem.IsActive)
                {
                    return;
                }

                ShowOrderCheckoutActivity(null, null);
            }
        }

        protected override void OnDestroy()
		{
			base.OnDestroy();

			UnSubscribeEvent();
		}

		/// <summary>
		/// The clicked position indexes basketList directly, synthetic rows included;
		/// ShowProductForm filters out the rows it cannot open.
		/// </summary>
		protected void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e) 
		{
			ShowProductForm(basketList[e.Position]);
		}

		/// <summary>
		/// Opens the product page only for items sold by the terminal and of type Product, UpSale
		/// or FreeProduct. The product list goes through a shared value rather than intent extras.
		/// Product rows also pass their basket id, count and a from-basket flag so the page edits
		/// that row. Other rows start with count 1.
		/// </summary>
		private void ShowProductForm(Basket basket)
		{
			if (isChildFormVisible || !basket.IsSaleByTerminal)
			{
				return;
			}
			if (basket.ItemType != BasketItemType.Product &&
                basket.ItemType != BasketItemType.UpSale &&
                basket.ItemType != BasketItemType.FreeProduct)
			{
                return;
			}
            isChildFormVisible = true;

			Intent intent = new Intent(context, typeof(ProductPageForm));

			Util.SetSharedValue("paramProductList", UtilShared.Serialized(new List<Product> { basket.Product }));
			intent.PutExtra("paramPosition", 0);
			intent.PutExtra("paramModifierExList", JsonConvert.SerializeObject(basket.Product.ModifierExList));
			intent.PutExtra("paramProductId", basket.Product.Id.ToString());
			if (basket.ItemType == BasketItemType.Product)
			{
				intent.PutExtra("paramBasketId", basket.Id.ToString());
				Util.SetSharedValue("paramModifierExList", JsonConvert.SerializeObject(basket.Product.ModifierExList));
				intent.PutExtra("paramCount", basket.Count);
				intent.PutExtra("paramIsFromBasket", true);
			}
			else
			{
				intent.PutExtra("paramCount", 1);
			}

			context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.SlideInRight, Resource.Animation.SlideOutLeft).ToBundle());
		}

		/// <summary>
		/// Only real product rows get the popup, which offers removing this row or clearing the
		/// whole basket.
		/// </summary>
		protected void listView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e) 
		{
			var basket = basketList[e.Position];

            if (basket.ItemType != BasketItemType.Product)
			{
				return;
			}

			var popup = new PopupMenuDialog(basket.Product.Name, "Очистить корзину");
			popup.OnRemove -= () => RemoveBasketItem(basket.Id);
			popup.OnRemove += () => RemoveBasketItem(basket.Id);
			popup.OnClear -= RemoveAllBasketItem;
			popup.OnClear += RemoveAllBasketItem;
			popup.Cancelable = false;
			popup.Show(context);
		}

		/// <summary>
		/// Picks one of three paths. If authorization is required and the bonus system is inactive,
		/// a known customer goes to the confirm form with their phone, and an unknown one to the
		/// login form for a result. Otherwise checkout opens, with a self-service marker and the
		/// sum of Product rows only. Example: rows summing 300 and 150 plus a footer give paramSum
		/// 450.0.
		/// </summary>
		private void ShowOrderCheckoutActivity(object sender, System.EventArgs e)
		{
			if (!AppSettings.BonusSystem.IsActive && AppConfig.External.OrderSendAuthorizationRequired)
			{
                if (AppSettings.BonusSystem.CustomerId != Guid.Empty)
                {
                    var intent = new Intent(context, typeof(ProfileLoginConfirmForm));
                    intent.PutExtra("paramUserPhone", AppSettings.OwnerPhoneFull);
                    intent.PutExtra("paramActivationType", 4);
                    intent.PutExtra("paramIsActivationSend", true);

                    context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(
                        context, Resource.Animation.SlideInRight, Resource.Animation.SlideOutLeft).ToBundle());
                    OverridePendingTransition(Resource.Animation.SlideInRight, 0);
                }
                else
                {
                    var intent = new Intent(context, typeof(ProfileLoginForm));
                    StartActivityForResult(intent, REQUEST_CODE_PROFILELOGINFORM, ActivityOptions.MakeCustomAnimation(
                        context, Resource.Animation.SlideInRight, Resource.Animation.SlideOutLeft).ToBundle());
                }
            }
			else
			{
                var intent = new Intent(context, typeof(OrderCheckoutForm));
                intent.PutExtra("paramIsSelfServiceMarker", basketList.Exists
                    (x => x.ItemType == BasketItemType.Product && x.Product.IsSelfServiceOnly));
                intent.PutExtra("paramSum", Convert.ToDouble(basketList.Where
                    (x => x.ItemType == BasketItemType.Product).Sum(x => x.Sum)));

                context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(
                    context, Resource.Animation.SlideInRight, Resource.Animation.SlideOutLeft).ToBundle());
            }
        }

		/// <summary>
		/// Refreshes the photo or sticker of the first row whose product has the given id. The row
		/// index is turned into a child index by subtracting FirstVisiblePosition, e.g. row 7 with
		/// 5 first visible gives child 2. Rows that are not on screen have no child, so they are
		/// skipped.
		/// </summary>
		private void UpdateImage(Guid productId, string fileName, TabHostForm.UpdateImageProgress.KindImage kind)
		{
			if (basketList != null && basketList.Count > 0)
			{
				var index = basketList.FindIndex(x => x.Product != null && x.Product.Id == productId);
				if (index >= 0)
				{
					var item = lvBasket.GetChildAt(index - lvBasket.FirstVisiblePosition);
					if (item == null) return;
					if (kind == TabHostForm.UpdateImageProgress.KindImage.Sticker)
					{
                        ProductListAdapter.LoadSticker((ImageView)item.FindViewById(Resource.Id.imgListViewSticker),
                            DatabaseHelper.GetPhotoFileName ("stickerList", basketList[index].Product.StickerImageId, 0));
					}
					else
					{
						int width = -1, height = -1;
						if (AppConfig.ListItemPhotoWidthFullScreen)
						{
							float scale = Resources.DisplayMetrics.Density;
							width = (int)(Resources.DisplayMetrics.WidthPixels - (AppConfig.ListItemMarginLeft + AppConfig.ListItemMarginRight) * scale);
							// Here the height comes from the aspect ratio. Example: width 1032
							// with aspect 1.5 gives 688.
							height = (int)(width / AppConfig.ListItemPhotoAspect);
						}
                        ProductListAdapter.LoadImage((ImageView)item.FindViewById(Resource.Id.imgListViewPhoto), fileName, width, height);
                        // Reloading the photo redraws the row, so the sticker is applied again if
                        // its file is already on disk.
                        if (basketList[index].Product.IsStickerImageExist)
                        {
                            var fileNameSticker = DatabaseHelper.GetPhotoFileName("stickerList", basketList[index].Product.StickerImageId, 0);
                            if (DatabaseHelper.CheckPhoto(fileNameSticker))
                            {
                                ProductListAdapter.LoadSticker((ImageView)item.FindViewById(Resource.Id.imgListViewSticker), fileNameSticker);
                            }
                        }
                    }
                }
			}
		}

        protected override void OnResume()
		{
			base.OnResume();

			// Returning from a child activity allows the product page to open again.
			isChildFormVisible = false;
			OnResumeForm();
		}

		protected override void OnPause()
		{
			base.OnPause();

			// Marks the form hidden so events arriving from now on are deferred.
			OnStopForm();
		}

		/// <summary>
		/// Refreshes the list in place without scrolling. It saves the first visible position and
		/// the pixel offset of its top, notifies the adapter, then restores both. It returns early
		/// when no adapter exists.
		/// </summary>
		private void ReloadFooter()
		{
			if (lvBasket.Adapter == null) return;

			int pos = lvBasket.FirstVisiblePosition;
			View v = lvBasket.GetChildAt(0);
			int top = (v == null) ? 0 : v.Top;

			((BasketListAdapter)lvBasket.Adapter)?.NotifyDataSetChanged();

			lvBasket.SetSelectionFromTop(pos, top);
		}

		private void btnPromoCode_Click(object sender, EventArgs e)
		{
	        var transaction = FragmentManager.BeginTransaction();
            var popupDialog = new PopupPromoCodeDialog("Промокод", promoCode, "Отмена");
	        // The entered value is trimmed before UpdatePromoCode compares it with the current
	        // code.
	        popupDialog.OnOk += value => UpdatePromoCode(value.Trim());
	        popupDialog.Cancelable = false;
	        popupDialog.Show(transaction, "dialog fragment");
        }
		    
        /// <summary>
        /// Marshals to the UI thread, since callers may run off it. An empty text shows the default
        /// upper-case caption; any other text shows the code itself.
        /// </summary>
        private void SetPromoCodeButton(string text)
        {
            RunOnUiThread(() =>
            {
                if (!AppSettings.BonusSystem.IsActive || !isPromocodeAvailable)
                {
                    btnPromoCode.SetHidden(true);
                }
                else
                {
                    btnPromoCode.SetVisible(isPromocodeAvailable && AppSettings.BonusSystem.IsActive, true);

					btnPromoCode.SetText(text == string.Empty ? "Промокод".ToUpper() : text);
                }
            });
        }

        /// <summary>
        /// Back presses are forwarded to the tab host, which owns navigation between tabs.
        /// </summary>
        public override void OnBackPressed()
        {
            (Parent as TabHostForm)?.OnBackPressed();
        }

        #region Events

		/// <summary>
		/// Unsubscribes first so repeated calls never attach a handler twice, then marks the form
		/// visible.
		/// </summary>
		private void SubscribeEvent()
		{
			UnSubscribeEvent();
			AppDelegate.Sender.OnChangeBasket += UpdateBasketIfNeeded;
			AppDelegate.Sender.OnChangeOrderLoyality += UpdateBasketLoyalityIfNeeded;
			AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
			isFormVisible = true;
		}

		private void UnSubscribeEvent()
		{
			AppDelegate.Sender.OnChangeBasket -= UpdateBasketIfNeeded;
			AppDelegate.Sender.OnChangeOrderLoyality -= UpdateBasketLoyalityIfNeeded;
			AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
		}

		/// <summary>
		/// When visible, a footer-only change just refreshes the list. A full change clears the
		/// loyalty flag and reloads from the database, because the reload recomputes loyalty
		/// anyway. When hidden, the request is recorded, and a visible call clears any pending
		/// flag.
		/// </summary>
		private void UpdateBasketIfNeeded(bool isUpdateOnlyFooter)
		{
			if (isFormVisible)
			{
				if (isUpdateOnlyFooter)
				{
					RunOnUiThread(ReloadFooter);
					return;
				}
				else
				{
					isUpdateBasketLoyality = false;
                    RunOnUiThread(() => LoadBasketAsync(true));
				}
			}

			isUpdateBasket = !isFormVisible;
			if (isUpdateBasket)
			{
				this.isUpdateOnlyFooter = isUpdateOnlyFooter;
			}
		}

		/// <summary>
		/// Applies the loyalty result at once when visible. When hidden, only a flag is kept. The
		/// replay passes null, so UpdateBasketLoyalty reads the stored result from the database.
		/// </summary>
		private void UpdateBasketLoyalityIfNeeded(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality)
		{
			if (isFormVisible)
			{
				RunOnUiThread(() => UpdateBasketLoyalty(loyality));
			}

			isUpdateBasketLoyality = !isFormVisible;
		}

		/// <summary>
		/// Only product and sticker images concern this list. They are applied at once when
		/// visible, or queued until resume.
		/// </summary>
		private void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
		{
			if (kind == TabHostForm.UpdateImageProgress.KindImage.Product || kind == TabHostForm.UpdateImageProgress.KindImage.Sticker)
			{
				if (isFormVisible)
				{
					RunOnUiThread(() => UpdateImage(id, fileName, kind));
				} 
				else
				{
					updateImageList.Add(new TabHostForm.UpdateImageProgress(kind, id, fileName));
				}

				isUpdateImage = !isFormVisible;
			}
		}

		/// <summary>
		/// Replays queued image updates from last to first, removing each one after it is applied.
		/// </summary>
		private void UpdateResumeImageList()
		{
			if (updateImageList == null) return;

			int i = updateImageList.Count - 1;
			while (updateImageList.Count > 0)
			{
				UpdateImage(updateImageList[i].ItemId, updateImageList[i].FileName, updateImageList[i].Kind);
				updateImageList.RemoveAt(i);
				i--;
			}
		}

		/// <summary>
		/// Runs once per return to visibility. Pending basket reloads are replayed first, then
		/// loyalty, then images.
		/// </summary>
		private void OnResumeForm()
		{
			if (isFormVisible) return;

			isFormVisible = true;

			if (isUpdateBasket)
			{
				UpdateBasketIfNeeded(isUpdateOnlyFooter);
			}

			if (isUpdateBasketLoyality)
			{
                UpdateBasketLoyalityIfNeeded(null);
			}

			if (isUpdateImage)
			{
				UpdateResumeImageList();
			}
		}

		private void OnStopForm()
		{
			isFormVisible = false;

			// Drops images queued before this pause; the queue starts fresh for the hidden period.
			updateImageList.Clear (); 
		}

        #endregion Events

        /// <summary>
        /// Resets the promo button and duration views, shows the initial footer state, loads the
        /// basket from the database, then subscribes to events.
        /// </summary>
        private void OnCreateActivity()
		{
            Util.SetTextFont(AppConfig.FontSizeButtonListCell, btnPromoCode);
            btnPromoCode.SetText("Промокод".ToUpper());
            lblDeliveryDuration.SetHidden(true);
            imgDeliveryDuration.SetHidden(true);

			configExternal = AppConfig.External;

			CheckSource ();
			LoadBasketAsync (true);
			SubscribeEvent();

			self = this;
		}

        /// <summary>
        /// Rebuilds the synthetic rows after the product rows. The footer starts with zero
        /// discounts and "error" problem markers, which are cleared only when the matching loyalty
        /// part is present. While the loyalty calculation is still running, only the footer is
        /// added. Otherwise the result comes from the argument or from the database.
        /// </summary>
        private async void UpdateBasketLoyalty(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality = null, bool isReload = true)
        {
			lblDeliveryDuration.SetHidden(true);
			imgDeliveryDuration.SetHidden(true);

            if (basketList != null && basketList.Count > 0)
			{
                int count = 0;
				decimal sumFull = 0;

                // Removing old synthetic rows first stops repeated calls from duplicating hints or
                // footers, and keeps the totals limited to products.
                basketList.RemoveAll(x => x.ItemType != BasketItemType.Product);

                foreach (var item in basketList)
				{
					// Example: rows with count 2 sum 300 and count 1 sum 150 give a footer with
					// count 3 and sum 450.
					count = count + item.Count;
					sumFull = sumFull + item.Sum;
				}

                var footerItem = new Basket { ItemType = BasketItemType.Footer };
                footerItem.Product = null;
				footerItem.Count = count;
				footerItem.Sum = sumFull;
				footerItem.BonusAvailableList = null;
                footerItem.Discount = 0;
				footerItem.DiscountByPromoCode = 0;
				footerItem.DeliverySum = 0;
                footerItem.CheckinResultProblem = "error";
                footerItem.CheckCreateOrderProblem = "error";

				promoCode = AppSettings.PromoCode;
				btnPromoCode.SetHidden(true);

                if (AppDelegate.Sender.CalculateOrderLoyalityStatus == AppProcessStatusType.Processing)
				{
                    basketList.Add(footerItem);
				}
                else
                {
                    if (loyality == null)
                    {
						loyality = DatabaseHelper.GetOrderLoyality(true)?.Response;
                    }

                    if (loyality != null && (loyality.CheckinResult != null || loyality.CheckCreateOrderResult != null))
                    {
                        if (loyality.CheckinResult != null)
                        {
                            footerItem.CheckinResultProblem = null;
                            int decimalPrice = AppConfig.External.BonusDecimalPlaces;
                            footerItem.BonusAvailableList = loyality.CheckinResult.AvailablePaymentList;
                            // Discounts are rounded with UtilShared.RoundFloor to the configured
                            // number of bonus decimal places.
                            footerItem.Discount = UtilShared.RoundFloor(loyality.CheckinResult.DiscountSum, decimalPrice);
							if (UtilShared.IsNotNull(loyality.CheckinResult.PromoCode))
							{
								footerItem.DiscountByPromoCode = UtilShared.RoundFloor(loyality.CheckinResult.DiscountSumByPromoCode, decimalPrice);
							}
							else
							{
								// Null rather than 0 marks that no promo code was applied, as
								// opposed to a code with no discount.
								footerItem.DiscountByPromoCode = null;
							}
                        }

                        // The delivery sum is taken only when it is positive; otherwise the footer
                        // keeps 0 and its delivery problem marker.
                        if (loyality.CheckCreateOrderResult != null &&
                            loyality.CheckCreateOrderResult.DeliveryServiceProductInfo != null &&
                            loyality.CheckCreateOrderResult.DeliveryServiceProductInfo.ProductSum > 0)
						{
							footerItem.DeliverySum = loyality.CheckCreateOrderResult.DeliveryServiceProductInfo.ProductSum;
							footerItem.CheckCreateOrderProblem = null;
						}

                        // The duration comes from the server when positive. Otherwise it falls
                        // back to the terminals: all of them when no active list is set, or just
                        // the active ones. Self-service uses the smallest self-service time as
                        // both bounds. Delivery uses the min and max over all opening hours.
                        int durationInMinutes = loyality?.CheckCreateOrderResult?.DeliveryRestriction?.DeliveryDurationInMinutes ?? 0;
                        int durationInMinutesMax = durationInMinutes;
                        if (durationInMinutes <= 0)
						{
							if (terminalList == null)
							{
								terminalList = DatabaseHelper.GetTerminalList(null);
							}
							var terminals = terminalList.Where(t => AppSettings.TerminalIdActiveList?.Contains(t.Id) ?? true).ToList();
							if (terminals != null && terminals.Any())
							{
								if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfService || AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside)
								{
									durationInMinutes = durationInMinutesMax = terminals.Min(t => t.SelfServiceDurationInMinutes);
								}
								else
								{
									durationInMinutes = terminals.Min(t => t.OpeningHours.Min(o => o.DeliveryDurationInMinutes));
									durationInMinutesMax = terminals.Max(t => t.OpeningHours.Max(o => o.DeliveryDurationInMinutes));
								}
							}
						}

						if (durationInMinutes > 0 || durationInMinutesMax > 0)
						{
							// Example: bounds 40 and 60 show "~40-60" minutes; equal bounds of 45
							// show "~45".
							string durationInMinutesText = durationInMinutes != durationInMinutesMax ? 
							    string.Format("{0}-{1}", durationInMinutes, durationInMinutesMax) :
                                durationInMinutes.ToString();
							lblDeliveryDuration.SetText (string.Format("~{0} {1}", durationInMinutesText, "мин"));

                            lblDeliveryDuration.SetVisible(true, true);
						}
						else
						{
							lblDeliveryDuration.SetHidden(true);
						}

						imgDeliveryDuration.SetVisible(lblDeliveryDuration.IsVisible(), true);
                        // Hints are added before the footer so they sit above it in the list.
                        if (loyality?.CheckinResult?.HintList?.Any() == true)
                        {
                            foreach (var hint in loyality.CheckinResult.HintList)
                            {
                                if (UtilShared.IsNotNull(hint))
                                {
                                    basketList.Add(new Basket()
                                    {
                                        ItemType = BasketItemType.Hint,
                                        Hint = hint,
                                    });
                                }
                            }
                        }
                        
                        basketList.Add(footerItem);

                        // Each free-product code is matched by Code in the catalog. It is added to
                        // the real basket when auto-add is enabled and the product was not
                        // rejected before. Otherwise it is offered as a FreeProduct row. A failed
                        // auto-add skips that code only.
                        if (loyality.CheckinResult != null && loyality.CheckinResult.LoyaltyResult?.ProgramResults != null
                            && loyality.CheckinResult.LoyaltyResult?.ProgramResults != null)
                        {
                            bool isсartHasBeenChangedA = false;
                            foreach (var item in loyality.CheckinResult.LoyaltyResult.ProgramResults)
                            {
                                if (item.FreeProducts != null && item.FreeProducts.Count > 0)
                                {
                                    foreach (var programData in item.FreeProducts)
                                    {
                                        foreach (var code in programData.ProductCodes)
                                        {
                                            int index = 0;
                                            if (productAllList == null)
                                            {
                                                productAllList = await DatabaseHelper.GetProductListByDepatmentAsync(null, default(Guid), OrderTypeEnum.None, false);
                                            }
                                            
                                            index = productAllList.FindIndex(x => x.Code == code);
                                            
                                            if (index >= 0)
                                            {
                                                if (configExternal.FreeProductAddBasketAuto &&
                                                    !DatabaseHelper.GetRejectFreeProduct().Any(p => p == productAllList[index].Id))
                                                {
                                                    try
                                                    {
                                                        AddBasket(ref basketList, productAllList[index], 1, true);
													}
													catch
													{
														continue;
                                                    }

                                                    isсartHasBeenChangedA = true;
                                                }
                                                else
                                                {
                                                    basketList.Add(new Basket
                                                    {
                                                        Product = productAllList[index],
                                                        ItemType = BasketItemType.FreeProduct,
                                                        ProgramId = item.ProgramId,
                                                        SourceActionId = programData.SourceActionId,
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            
                            // After an auto-add, a basket-change event is raised and the method
                            // returns early, skipping the footer reload, upsale rows and promo
                            // button update below.
                            if (isсartHasBeenChangedA)
                            {
                                this.RaiseEventChangeBasket(basketList, true);
                                return;
                            }
                            else
                            {
                                // Upsale rows are built only when nothing was auto-added, from the
                                // same catalog lookup by code.
                                foreach (var item in loyality.CheckinResult.LoyaltyResult.ProgramResults)
                                {

                                    if (item.Upsales != null && item.Upsales.Count > 0)
                                    {
                                        foreach (var programData in item.Upsales)
                                        {
                                            foreach (var code in programData.ProductCodes)
                                            {
                                                int index = 0;
                                                if (productAllList == null)
                                                {
                                                    productAllList = await DatabaseHelper.GetProductListByDepatmentAsync(null, default(Guid), OrderTypeEnum.None, false);
                                                }
                                                
                                                index = productAllList.FindIndex(x => x.Code == code);
                                                
                                                if (index >= 0)
                                                {
                                                    basketList.Add(new Basket
                                                    {
                                                        Product = productAllList[index],
                                                        ItemType = BasketItemType.UpSale,
                                                        ProgramId = item.ProgramId,
                                                        SourceActionId = programData.SourceActionId
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
						}
					}
					else
					{
                        // Without any loyalty result, the default footer is still shown.
                        basketList.Add(footerItem);
					}
				}
			}
			else
			{
                // An empty basket gets no footer and leaves the promo button hidden.
                return;
			}

            // The adapter shares basketList, so notifying it is enough to show the new rows.
            if (isReload)
			{
				ReloadFooter();
			}

			isUpdateBasketLoyality = false;

            SetPromoCodeButton(promoCode);
		}

        /// <summary>
        /// Only Product rows can be removed. Removing an auto-added free product records a
        /// rejection, so the free-product step above stops adding it again. The basket is then
        /// saved, the change announced, and the footer visibility updated.
        /// </summary>
        private void RemoveBasketItem(Guid id)
        {
            int index = basketList.FindIndex(x => x.Id == id);
            if (index < 0 || basketList[index].ItemType != BasketItemType.Product) return;

            if (basketList[index].IsAutoAdd)
            {
                DatabaseHelper.AddRejectFreeProduct(basketList[index].Product.Id);
            }

            basketList.RemoveAt(index);
            DatabaseHelper.SaveBasket(basketList, false);
            this.RaiseEventChangeBasket(basketList, true);
            CheckSource();
        }

        /// <summary>
        /// Clears both the in-memory rows and the stored basket before announcing the change.
        /// </summary>
        private void RemoveAllBasketItem()
        {
            basketList.Clear();
            DatabaseHelper.ClearBasket();
            this.RaiseEventChangeBasket(true);
            CheckSource();
        }

        /// <summary>
        /// Called by the adapter's count buttons. An increase is refused once every row for this
        /// product, across modifier sets, already totals MaxCountInOrder. The unit price is
        /// recovered as Sum / Count. Example: Sum 450 and Count 3 give 150; a plus gives Count 4
        /// and Sum 600. Reaching 0 removes the row.
        /// </summary>
        public void OnChangeCount(Guid id, bool isMinus)
		{
			int index = basketList.FindIndex(x => x.Id == id);
			if (index < 0) return;

            if (!isMinus)
            {
                int maxCountInOrder = basketList[index].Product.MaxCountInOrder;
                if (maxCountInOrder > 0 &&
                    basketList?.Where(b => b.Product != null && b.Product.Id == basketList[index].Product.Id)?.Sum(b => b.Count) >= maxCountInOrder) 
                { 
                    // The outer exception has no message; the user-facing text sits in
                    // InnerException, the same pattern OnAddBasketClick reads.
                    throw new Exception(null, new Exception(UtilShared.ToFormat("Максимальное количество {0} шт", maxCountInOrder.ToString())));
                }
            }

			decimal sum = basketList[index].Sum / basketList[index].Count;
			basketList[index].Count = basketList[index].Count + (isMinus ? -1 : 1);
			if (basketList[index].Count > 0)
			{
				basketList[index].Count = basketList[index].Count;
				basketList[index].Sum = sum * basketList[index].Count;

				DatabaseHelper.SaveBasket(basketList, false);
				this.RaiseEventChangeBasket(basketList, true);
			}
			else
			{
				RemoveBasketItem(id);
			}
		}

		/// <summary>
		/// Handles the add button on free-product and upsale rows. Products that need a modifier
		/// choice, or must show their card first, open the product page instead. Otherwise the
		/// product is added with count 1, and a toast shows either the inner error message or a
		/// confirmation.
		/// </summary>
		private void OnAddBasketClick(Guid id)
		{
			var index = basketList.FindIndex(x => x.Id == id);
            if (index < 0 || basketList[index].Product == null)
            {
                if (basketList[index].ItemType != BasketItemType.FreeProduct && basketList[index].ItemType != BasketItemType.UpSale)
                    return;
            }

			if (basketList[index].Product.WithModifierSwitcher || basketList[index].Product.OpenCardBeforeBasket)
			{
				ShowProductForm(basketList[index]);
				return;
			}

			string message = basketList[index].Product.Name;
			try
			{
				AddBasket(ref basketList, basketList[index].Product);
			}
			catch (Exception ex)
			{
				Util.ToastShow(ex.InnerException?.Message ?? "Не удалось добавить товар в корзину", ToastLength.Short, context);
				return;
			}
			this.RaiseEventChangeBasket(basketList, true);
			Util.ToastShow(string.Format("{0} добавлен в корзину", message), ToastLength.Long, this);
		}

		/// <summary>
		/// Adds count units of a product and saves the basket. The ref list is loaded from the
		/// database when null, which is how AddBasketAsync calls it. Excise products always get a
		/// new row. Other products merge into a row with identical modifiers. Unit sum is (terminal
		/// price + default modifier sum when the price includes modifiers) * WeightScale, e.g. (200
		/// + 50) * 1 = 250.
		/// </summary>
		private static void AddBasket(ref List<Basket> basketList, Product product, int count = 1, bool isAutoAdd = false)
		{
			if (basketList == null)
			{
				basketList = DatabaseHelper.GetBasketList();
			}

			var orderItemModifierList = GetOrderItemModifierList(product.Id);
			
			product.ModifierExList = DatabaseHelper.GetModifierExList(product.Id);

			int index = product.IsExcise ? -1 : FindIndexInBasket(basketList, product.Id, orderItemModifierList);

			decimal sum = (product.GetPriceByTerminal() + (product.IsPriceModifier ? product.GetModifierDefaultSumByTerminal() : 0)) * product.WeightScale;

			if (count > 0)
			{
				var maxCountInOrder = product.MaxCountInOrder;
				// Example: 3 already in the basket, max 4, adding 2 gives 5 > 4, so it throws
				// before anything changes.
				if (maxCountInOrder > 0 &&
					basketList?.Where(b => b.Product != null && b.Product.Id == product.Id)?.Sum(b => b.Count) + count > maxCountInOrder)
				{
					throw new Exception(null, new Exception(UtilShared.ToFormat("Максимальное количество {0} шт", maxCountInOrder.ToString() )));
				}
			}

			if (index < 0)
			{
				// Order records the position the row was appended at.
				var itemBasket = new Basket { 
					Order = basketList.Count, 
					Product = product, 
					Count = count, 
					Sum = sum * count, 
					ModifierList = orderItemModifierList 
				};
				if (isAutoAdd)
				{
					itemBasket.IsAutoAdd = true;
				}
				basketList.Add(itemBasket);
			}
			else
			{
				// On merge, Sum is recomputed for the whole new count from the current unit price,
				// and the modifiers are replaced.
				basketList[index].Count = basketList[index].Count + count;
				basketList[index].Sum = sum * basketList[index].Count;
				basketList[index].ModifierList = orderItemModifierList;
				
				if (isAutoAdd)
				{
					basketList[index].IsAutoAdd = true;
				}
			}

			if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListAddBasket)
			{
				Metrica.EventAddBasket(AppSettings.OwnerPhoneFull, product.Name, sum);
			}

			// A failed save throws, with the message in InnerException, after the in-memory list
			// was already changed.
			if (!DatabaseHelper.SaveBasket(basketList, false))
			{
				throw new Exception(null, new Exception("Не удалось добавить товар в корзину"));
			}
		}

		/// <summary>
		/// Returns the index of a Product row for this product with an equal modifier set, or -1. A
		/// null list matches only rows without modifiers. Otherwise the lists must have equal
		/// length and equal Amount, Sum, GroupId, GroupName, Id and Name at each position, so order
		/// matters.
		/// </summary>
		private static int FindIndexInBasket(List<Basket> basketList, Guid productId, List<OrderItemModifier> orderItemModifierList)
		{
			int itemIndex = -1;
			if (orderItemModifierList == null)
			{
                return basketList.FindIndex(x => x.ItemType == BasketItemType.Product && 
                                                 x.Product.Id == productId && x.ModifierList == null);
			}

			foreach (var item in basketList.FindAll(x => x.ItemType == BasketItemType.Product && x.Product.Id == productId
													&& x.ModifierList != null && x.ModifierList.Count == orderItemModifierList.Count))
			{
				bool find = true;
				for (int i = 0; i <= item.ModifierList.Count - 1; i++)
				{
					if (item.ModifierList[i].Amount != orderItemModifierList[i].Amount
                        || item.ModifierList[i].Sum != orderItemModifierList[i].Sum
                        || item.ModifierList[i].GroupId != orderItemModifierList[i].GroupId
                        || item.ModifierList[i].GroupName != orderItemModifierList[i].GroupName
                        || item.ModifierList[i].Id != orderItemModifierList[i].Id
                        || item.ModifierList[i].Name != orderItemModifierList[i].Name)
					{
						find = false;
						break;
					}
				}
				if (find)
				{
					// The match is re-found by Id because the loop iterates a filtered copy, whose
					// indexes differ from basketList's.
					itemIndex = basketList.FindIndex(x => x.Id == item.Id);
					break;
				}
			}

			return itemIndex;
		}

		/// <summary>
		/// Builds order modifiers from the stored checked modifiers of the product. It returns null
		/// rather than an empty list when nothing is checked, which FindIndexInBasket relies on.
		/// Each entry gets a fresh OrderItemId. Sum and VatCode are set only for a non-zero price,
		/// e.g. price 30 with count 2 gives Sum 60.
		/// </summary>
		private static List<OrderItemModifier> GetOrderItemModifierList(Guid productId)
		{
			List<OrderItemModifier> orderItemModifierList = null;

			var modifierList = DatabaseHelper.GetModifierExList(productId);
			if (modifierList != null && modifierList.Count > 0)
			{
				foreach (var item in modifierList)
				{
					if (item.IsChecked)
					{
                        var orderItemModifier = new OrderItemModifier
                        {
							Id = item.Modifier.Id,
							Name = item.Modifier.Name,
						    Code = item.Modifier.Code,
						    Category = item.Modifier.Category,
						    OrderItemId = Guid.NewGuid(),
					    };
					    double count = Convert.ToDouble(item.Count);
					    orderItemModifier.Amount = Convert.ToDecimal(count);
						decimal price = item.Modifier.GetPriceByTerminal();
						if (price != 0)
						{
							orderItemModifier.Sum = price * orderItemModifier.Amount;
                            if (item.Modifier?.VatCode != null)
                            {
                                orderItemModifier.VatCode = item.Modifier.VatCode;
                            }
						}
						if (item.IsGroup)
						{
                            // Group fields are filled only for group modifiers; the group id is
                            // rebuilt by parsing its string form.
                            orderItemModifier.GroupId = new Guid(item.Modifier.GroupId.ToString());
                            orderItemModifier.GroupName = item.GroupName;
                        }

						if (orderItemModifierList == null)
						{
							orderItemModifierList = new List<OrderItemModifier>();
						}

						orderItemModifierList.Add(orderItemModifier);
					}
				}
			}

			return orderItemModifierList;
		}

		/// <summary>
		/// Runs AddBasket off the UI thread with a null list, so the basket is read from the
		/// database first. Its exceptions, including the max-count one, surface when the task is
		/// awaited.
		/// </summary>
		public static async Task AddBasketAsync(Product product, int count = 1)
		{
			List<Basket> basketList = null;
			await System.Threading.Tasks.Task.Run(() =>
			{
				AddBasket(ref basketList, product, count);
			});
		}

        /// <summary>
        /// Ignores an unchanged code. Otherwise it updates the button, stores the code in
        /// AppSettings and raises a basket-change event.
        /// </summary>
        private void UpdatePromoCode(string text)
        {
            if (text == promoCode) return;

            promoCode = text;
            SetPromoCodeButton(text);

            AppSettings.PromoCode = promoCode;
            this.RaiseEventChangeBasket(true);
        }
    }
}
