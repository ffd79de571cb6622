/*
 * Shows one past order passed in as a JSON intent extra: number, status, delivery date, address or
 * pickup point, payment, totals, recipient, comment and line items. It also offers refresh,
 * courier tracking, calling, feedback and repeating the order. OnCreate parses the extras, binds
 * views and handlers, draws the screen through RefreshOrderInfo and subscribes to
 * AppDelegate.Sender's OnChangeOrder. Updates for the same order replace the held history; while
 * the form is paused they are only flagged and drawn on resume. RepeatOrder rebuilds a basket from
 * the order against the current menu and stop list, and an optional timer re-requests order info
 * after each redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Views.InputMethods;
using Newtonsoft.Json;
using Xamarin.Essentials;


namespace DeliveryMobile
{
	[Activity(Label = "Заказ", ScreenOrientation = ScreenOrientation.Portrait)]			
	public class HistoryForm : Activity
    {
        /// <summary>
        /// Set in OnResume and cleared in OnDestroy and CloseForm, so other code can reach the live
        /// instance or see null when no order form is active.
        /// </summary>
        public static HistoryForm self;

        /// <summary>
        /// Holds the items caption as it stands after OnCreate's setup; RefreshOrderInfo writes it
        /// back to lblOrderCaption on every redraw.
        /// </summary>
        private String lblOrderCaptionHint = String.Empty;
        public Guid historyID;
        private string className;

		/// <summary>
		/// The order being shown. ChangeOrderIfNeeded replaces it whole when an update for the same
		/// LocalId arrives, and every render and action method reads it.
		/// </summary>
		private History history;

        private ListView lvOrder;
        private TextView lblNumber;
        private TextView lblStatusCaption;
        private TextView lblStatus;
        private TextView lblDateDelivery;
		private TextView lblAddress;
		private TextView lblAddressCaption;
		private TextView lblPay;
		private TextView lblPayCaption;
        private TextView lblDeliverySum;
        private TextView lblSumWithoutDiscount;
        private TextView lblSumCaption;
        private TextView lblSum;
        private TextView lblReciepient;
        private TextView lblComm;
		private TextView lblOrderCaption;
		private TextView lblDurationCaption;
		private TextView lblDuration;
		private ImageView btnRefresh;
		private Button btnBack;
		private Button btnRepeat;
		private Button btnOpinion;
        private Button btnCall;
        private Button btnLocationCourier;
		private ImageView pbStatus;
        private LinearLayout vCall;
        private LinearLayout vRepeat;
		private LinearLayout llBottom;
        private LinearLayout vComment;
        private RelativeLayout vDeliverySum;
        private RelativeLayout vSumWithoutDiscount;
        private ScrollView svClient;

        /// <summary>
        /// The parent of the hosting MenuActivityGroup. New activities and dialogs are started from
        /// it because this activity is nested inside that group.
        /// </summary>
        private Activity context;

        /// <summary>
        /// Set when an order update arrived while the form was not visible, so OnResumeForm knows
        /// to redraw.
        /// </summary>
        private bool isChangeHistory;
        /// <summary>
        /// Processing means an update is in flight and the spinner is shown; Success leads
        /// ChangeOrderIfNeeded to redraw the order.
        /// </summary>
        private AppProcessStatusType historyStatus;
        /// <summary>
        /// True from SubscribeEvent or OnResumeForm until OnStopForm; decides whether updates are
        /// drawn at once or deferred.
        /// </summary>
        private bool isFormVisible;
        /// <summary>
        /// Optional message from the intent; when it carries a non-empty Url, a dialog for it opens
        /// at the end of OnCreate.
        /// </summary>
        private Message message;
        private ConfigExternal configExternal;
        /// <summary>
        /// Loaded from the database on the first press of the call button and reused afterwards.
        /// </summary>
        private OrganizationInfo organization;
        /// <summary>
        /// Recreated on each RepeatOrder call and filled by AddBasket before being saved as the
        /// basket.
        /// </summary>
        private List<Basket> basketList;

        /// <summary>
        /// Local handlers are declared first so the subscriptions further down can remove and
        /// re-add the same delegates.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
		{
            void btnBack_Click(object sender, EventArgs t)
            {
                CloseForm();
            }
            void btnRefresh_Click(object sender, EventArgs t)
            {
                UpdateOrderInfoAsync(true);
            }
            void btnRepeat_Click(object sender, EventArgs t)
            {
                RepeatOrder();
            }
            void btnOpinion_Click(object sender, EventArgs t)
            {
                // Passes the order id, number and serialized opinion, and starts the form from
                // context with a slide animation so it opens over the activity group.
                Intent intent = new Intent(this, typeof(OpinionForm));
                intent.PutExtra("paramOrderId", history.OrderId.ToString());
                intent.PutExtra("paramOrderNumber", history.Number);
                intent.PutExtra("paramOpinion", JsonConvert.SerializeObject(history.Opinion));
                context.StartActivityForResult(intent, 0, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.anim_right, Resource.Animation.anim_left).ToBundle());
            }

            base.OnCreate(savedInstanceState);

            className = GetType().Name;
            // Requires this activity to be hosted by a MenuActivityGroup; any other parent makes
            // the cast null and the .Parent access throws NullReferenceException.
            context = (Parent as MenuActivityGroup).Parent;
            Util.UtilContext = this;

			SetContentView(Resource.Layout.HistoryForm);

            // For a light status bar background, newer API levels get a system UI flag set on the
            // decor view, while older ones get a darkened status bar colour instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible | (StatusBarVisibility)8192;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            configExternal = AppConfig.External;

            btnBack = FindViewById<Button>(Resource.Id.btnBack);
			lblNumber = FindViewById<TextView>(Resource.Id.lblNumber);
			lblStatusCaption = FindViewById<TextView>(Resource.Id.lblStatusCaption);
			lblStatus = FindViewById<TextView>(Resource.Id.lblStatus);
			lblDateDelivery = FindViewById<TextView>(Resource.Id.lblDateDelivery);
			lblAddressCaption = FindViewById<TextView>(Resource.Id.lblAddressCaption);
			lblAddress = FindViewById<TextView>(Resource.Id.lblAddress);
			lblPayCaption = FindViewById<TextView>(Resource.Id.lblPayCaption);
			lblPay = FindViewById<TextView>(Resource.Id.lblPay);
			lblDurationCaption = FindViewById<TextView>(Resource.Id.lblDurationCaption);
			lblDuration = FindViewById<TextView>(Resource.Id.lblDuration);
            vDeliverySum = FindViewById<RelativeLayout>(Resource.Id.vDeliverySum);
            TextView lblDeliverySumCaption = FindViewById<TextView>(Resource.Id.lblDeliverySumCaption);
            lblDeliverySum = FindViewById<TextView>(Resource.Id.lblDeliverySum);
            vSumWithoutDiscount = FindViewById<RelativeLayout>(Resource.Id.vSumWithoutDiscount);
            TextView lblSumWithoutDiscountCaption = FindViewById<TextView>(Resource.Id.lblSumWithoutDiscountCaption);
            lblSumWithoutDiscount = FindViewById<TextView>(Resource.Id.lblSumWithoutDiscount);
            FindViewById<TextView>(Resource.Id.lblSumWithoutDiscountCurrency);
            lblSumCaption = FindViewById<TextView>(Resource.Id.lblSumCaption);
			lblSum = FindViewById<TextView>(Resource.Id.lblSum);
            btnLocationCourier = FindViewById<Button>(Resource.Id.btnLocationCourier);
            TextView lblReciepientCaption = FindViewById<TextView>(Resource.Id.lblReciepientCaption);
			lblReciepient = FindViewById<TextView>(Resource.Id.lblReciepient);
			TextView lblCommCaption = FindViewById<TextView>(Resource.Id.lblCommCaption);
			lblComm = FindViewById<TextView>(Resource.Id.lblComm);
			lblOrderCaption = FindViewById<TextView>(Resource.Id.lblOrderCaption);
            btnCall = FindViewById<Button>(Resource.Id.btnCall);
			btnRepeat = FindViewById<Button>(Resource.Id.btnRepeat);
			btnOpinion = FindViewById<Button>(Resource.Id.btnOpinion);
			btnRefresh = FindViewById<ImageView>(Resource.Id.btnRefresh);
			lvOrder = FindViewById<ListView>(Resource.Id.lvOrder);
			llBottom = FindViewById<LinearLayout>(Resource.Id.llBottom);
			vCall = FindViewById<LinearLayout>(Resource.Id.vCall);
			vRepeat = FindViewById<LinearLayout>(Resource.Id.vRepeat);
			svClient = FindViewById<ScrollView>(Resource.Id.svClient);
            vComment = FindViewById<LinearLayout>(Resource.Id.vComment);
			pbStatus = FindViewById<ImageView>(Resource.Id.pbStatus);

			Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnBack);
			Util.SetTextFont(AppConfig.FieldCaptionTextBold, lblReciepientCaption, lblCommCaption, lblOrderCaption);
			Util.SetTextFontBold(lblNumber, lblStatus);
			Util.SetTextFont(lblStatusCaption,
				lblAddress, lblAddressCaption,
				lblPayCaption, lblPay,
                lblDeliverySumCaption, lblDeliverySum,
                lblSumCaption, lblSum,
				lblSumWithoutDiscountCaption, lblSumWithoutDiscount,
                btnLocationCourier,
				lblReciepient,
				lblComm,
				btnCall, btnRepeat, btnOpinion);

			if (AppConfig.CaptionImageBG)
			{
				ImageView imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);
				imgCaptionBG.Visibility = ViewStates.Visible;
			}

			// Captions are set in code; the config decides whether the header and field captions
			// are upper-cased.
			btnBack.Text = UtilShared.ToUpper("Заказ", AppConfig.CaptionTextUpper);
			lblStatusCaption.Text = "Статус";
			lblPayCaption.Text = "Способ оплаты";
            lblSumCaption.Text = "Итого (со скидкой)";
			lblSumWithoutDiscountCaption.Text = "Итого";
			lblReciepientCaption.Text = UtilShared.ToUpper("Получатель", AppConfig.FieldCaptionTextUpper);
			lblCommCaption.Text = UtilShared.ToUpper("Комментарий", AppConfig.FieldCaptionTextUpper);
			lblOrderCaption.Text = UtilShared.ToUpper("Блюда в заказе", AppConfig.FieldCaptionTextUpper);
            btnLocationCourier.Text = "Отследить курьера".ToUpper();
            btnCall.Text = "Позвонить".ToUpper();
			btnRepeat.Text = "Повторить".ToUpper();
			btnOpinion.Text = "Оставить отзыв";
			vDeliverySum.SetHidden(true);

			// Captured after the caption text is set, so each refresh restores exactly this text.
			lblOrderCaptionHint = lblOrderCaption.Text;

			// The spinner starts hidden; RefreshOrderInfo decides from historyStatus whether to
			// show it.
			pbStatus.Visibility = ViewStates.Gone;
			pbStatus.SetColor(AppColor.ButtonOnTitleSelectBG);

            string paramHistory = Intent.GetStringExtra("paramHistory") ?? string.Empty;
			// Only JsonSerializationException is caught. On it the error is reported, a toast is
			// shown and the form closes, and OnCreate returns before any handler or subscription
			// is attached.
			try
			{
				history = JsonConvert.DeserializeObject<History>(paramHistory);
			}
			catch (JsonSerializationException ex)
			{
				ApiDeliveryWorker.SendError("Ошибка десереализации List<History>", className, "OnCreate", paramHistory, ex.Message);
				Util.ToastShow("Информация о заказе недоступна", ToastLength.Long, this);
				CloseForm();
				return;
			}

            string paramMessage = Intent.GetStringExtra("paramMessage") ?? string.Empty;
            // Any failure to parse the message just leaves it null; the order is still shown.
            try
            {
                this.message = JsonConvert.DeserializeObject<Message>(paramMessage);
            }
            catch
            {
                this.message = null;             
            }

            historyID = history.LocalId;

            // Removing before adding keeps each handler attached at most once, since delegates for
            // the same method and target compare equal.
            btnBack.Click -= btnBack_Click;
            btnBack.Click += btnBack_Click;

			btnRefresh.Click -= btnRefresh_Click;
			btnRefresh.Click += btnRefresh_Click;

			btnRepeat.Click -= btnRepeat_Click;
			btnRepeat.Click += btnRepeat_Click;

			btnOpinion.Click -= btnOpinion_Click;
			btnOpinion.Click += btnOpinion_Click;

            btnLocationCourier.Click -= btnLocationCourier_Click;
            btnLocationCourier.Click += btnLocationCourier_Click;

			// The call row is shown only when an organization phone is configured. The
			// organization with its phone lists is read from the database lazily on first press.
			if (!string.IsNullOrEmpty(AppSettings.OrganizationPhone))
			{
				vCall.Visibility = ViewStates.Visible;
				btnCall.Click += (a, b) =>
				{					
                    if (organization == null)
                        organization = DatabaseHelper.GetOrganization();
					Util.OpenPhoneList(organization?.PhoneList, organization?.PhoneOriginalList, context);
				};
			}
			else
			{
				vCall.Visibility = ViewStates.Gone;
			}

            // If the sender is currently changing this very order, its status is taken over, so an
            // in-flight update shows the spinner. Otherwise, including when Sender is null, the
            // status counts as Success.
            historyStatus = ((AppDelegate.Sender?.ChangeOrderId == history.LocalId) ? AppDelegate.Sender.ChangeOrderStatus : AppProcessStatusType.Success);
            RefreshOrderInfo();
            SubscribeEvent();

            // A status passed in the extras overrides the parsed one on both history and its
            // OrderInfo, is painted at once, and triggers a silent info request. The state extra
            // falls back to a fixed numeric default when absent.
            var state = (ApiDeliveryWorker.State)Intent.Extras.GetInt("orderState", 6);
            var status = Intent.Extras.GetString("orderStatus");
            if (UtilShared.IsNotNull(status))
            {
                history.OrderInfo.Status = status;
                history.State = state;
                history.Status = status;
                SetStatus(state, status);
                UpdateOrderInfo(false);
            }
            // Independent of the status extra, the config can ask for a silent refresh every time
            // the form opens.
            if (AppConfig.External.OrderStatusUpdateAfterOpenForm)
                UpdateOrderInfo(false);

            if (message?.Url != null && UtilShared.IsNotNull(message.Url))
                MessageListForm.ShowUrlDialog(context, message);
        }

        /// <summary>
        /// An alpha below 1 marks the button as inactive, and presses are ignored. Fresh order info
        /// is awaited first, then maps open only when both courier coordinates are strictly
        /// positive; e.g. 55.7/37.6 opens maps, while a missing location or any zero or negative
        /// coordinate shows a toast instead.
        /// </summary>
        private async void btnLocationCourier_Click(object sender, EventArgs e)
        {
            if (btnLocationCourier.Alpha < 1)
                return;

            await UpdateOrderInfoAsync(false);

            if (history.OrderInfo.CourierInfo != null && history.OrderInfo.CourierInfo.Location != null &&
                history.OrderInfo.CourierInfo.Location.Latitude > 0 && history.OrderInfo.CourierInfo.Location.Longitude > 0)
                CallMaps(history.OrderInfo.CourierInfo.Location.Latitude, history.OrderInfo.CourierInfo.Location.Longitude);
            else
                Util.ToastShow("Не удается отследить курьера. Попробуйте повторить позднее", ToastLength.Short, this);
        }

        /// <summary>
        /// New and Register share one colour, and Completed and Canceled share another. Fail has
        /// its own colour, and any state not listed falls back to the form text colour.
        /// </summary>
        public static Android.Graphics.Color GetColor(ApiDeliveryWorker.State state)
        {
            switch (state)
            {
                case ApiDeliveryWorker.State.Fail:
                    return AppColor.OrderStatusNotSent;
                case ApiDeliveryWorker.State.New:
                    return AppColor.OrderStatusNew;
				case ApiDeliveryWorker.State.Register:
					return AppColor.OrderStatusNew;
				case ApiDeliveryWorker.State.Cooking:
                    return AppColor.OrderStatusCook;
                case ApiDeliveryWorker.State.OnWay:
                    return AppColor.OrderStatusTransfered;
                case ApiDeliveryWorker.State.Completed:
                    return AppColor.OrderStatusClosed;
                case ApiDeliveryWorker.State.Canceled:
                    return AppColor.OrderStatusClosed;
                default:
                    return AppColor.FormText;
            }
        }

        /// <summary>
        /// The list is sized to its children so it expands fully inside the scroll view, then the
        /// view scrolls back to the top.
        /// </summary>
        private void UpdateProductListSource(List<Basket> productList)
		{
            lvOrder.Adapter = new HistoryProductListAdapter(this, productList);
			Util.SetListViewHeightBasedOnChildren(lvOrder);
			svClient.SmoothScrollTo(0, 0);
		}

		/// <summary>
		/// Repeat shows unless the config hides it or requires an order type. When the config
		/// limits it to closed orders, the order must also be Completed.
		/// </summary>
		private void RefreshButton()
		{
            var r = (!configExternal.HistoryOrderRepeatButtonHidden && !configExternal.OrderTypeRequired && (!configExternal.HistoryOrderRepeatButtonOnlyClosed || history.State == ApiDeliveryWorker.State.Completed));
			vRepeat.SetVisible(r);

			// Refresh is hidden for finished orders and for orders without a server id; otherwise
			// it shows only while the spinner is hidden. E.g. a Cooking order with an update in
			// flight shows the spinner and no refresh button.
			if (history.State == ApiDeliveryWorker.State.Completed || history.State == ApiDeliveryWorker.State.Canceled || history.OrderId == null || history.OrderId == Guid.Empty)
				btnRefresh.Visibility = ViewStates.Gone;
			else
				btnRefresh.SetVisible(!pbStatus.IsVisible());

            var isClosed = (history.State == ApiDeliveryWorker.State.Completed);
            // Feedback is offered only for Completed orders with no opinion yet or one not yet
            // sent, and only if the config does not hide it.
            btnOpinion.SetVisible(!AppConfig.External.FeedbackButtonHidden && (isClosed && (history.Opinion == null || !history.Opinion.IsSend)));
            // The bottom bar collapses when the call button, the repeat row and the call row are
            // all hidden.
            bool isAllHidden = (!btnCall.IsVisible() && !vRepeat.IsVisible() && !vCall.IsVisible());
            llBottom.SetVisible(!isAllHidden);

            // Courier tracking needs the config switch, a delivery order rather than self-service,
            // loaded OrderInfo and the OnWay state.
            bool isIsLocationVisble = AppConfig.External.CourierLocationButtonVisible && history != null && !history.IsSelfService && history.OrderInfo != null && history.State == ApiDeliveryWorker.State.OnWay;
            btnLocationCourier.SetVisible(isIsLocationVisble);
            
		}

        /// <summary>
        /// Any exception while opening the maps app becomes a toast instead of a crash.
        /// </summary>
        private void CallMaps(double latitude, double longitude)
        {
            try
            {
                Util.OpenMapsApp(latitude, longitude, context);
            }
            catch
            {
                Util.ToastShow("Не удается отследить курьера. Попробуйте повторить позднее", ToastLength.Short, context);            
            }
        }

        /// <summary>
        /// Registers this instance as the live one before resuming form logic.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            self = this;

            OnResumeForm();
        }

        /// <summary>
        /// Marks the form hidden so later order updates are stored and only drawn on resume.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            OnStopForm();
        }

        /// <summary>
        /// Detaches from OnChangeOrder so the sender no longer calls into a destroyed form.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            self = null;

            UnSubscribeEvent();
        }

        /// <summary>
        /// The spinner takes the place of the refresh button while an update runs.
        /// </summary>
        private void StartUpdateStatusAnimation()
        {
            pbStatus.Visibility = ViewStates.Visible;
            pbStatus.StartProgressBar();
            btnRefresh.Visibility = ViewStates.Gone;
        }

		/// <summary>
		/// RefreshButton must run after the spinner is hidden, because refresh button visibility
		/// depends on whether the spinner is visible.
		/// </summary>
		public void StopUpdateStatusAnimation()
		{
            pbStatus.Visibility = ViewStates.Gone;
            pbStatus.StopProgressBar();
			RefreshButton();
		}

        /// <summary>
        /// For the "befit" app type, goes straight to checkout with the basket sum and the swap
        /// products, and refuses with a toast when neither swap product is set. Other app types
        /// open the basket tab in TabHostForm with ClearTop.
        /// </summary>
        private void ShowBasketActivity(Product changeBasketProductFirst=null, Product changeBasketProductSecond=null, bool isChangeBasketProductSecondDefault=false)
        {
            if (AppConfig.AppType == "befit")
            {
                if (changeBasketProductFirst == null && changeBasketProductSecond == null)
                {
                    Util.ToastShow("Заказ не может быть продублирован", ToastLength.Short, this);                    
                    return;
                }

                Intent intent = new Intent(this, typeof(OrderCheckoutForm))
                    .PutExtra("paramIsSelfServiceMarker", false)
                    .PutExtra("paramSum", Convert.ToDouble(DatabaseHelper.GetBasketSum()));
                if (changeBasketProductFirst != null)
                    intent.PutExtra("paramChangeBasketProductFirst", JsonConvert.SerializeObject(changeBasketProductFirst));
                if (changeBasketProductSecond != null)
                    intent.PutExtra("paramChangeBasketProductSecond", JsonConvert.SerializeObject(changeBasketProductSecond));
                intent.PutExtra("paramIsChangeBasketProductSecondDefault", isChangeBasketProductSecondDefault);
                context.StartActivity(intent);
            }
            else
            {
                Intent intent = new Intent(this, typeof(TabHostForm));
                intent.PutExtra("paramShowActivity", typeof(BasketForm).Name);
                intent.AddFlags(ActivityFlags.ClearTop);
                context.StartActivity(intent);
            }
        }

        /// <summary>
        /// The timer is cancelled first so no pending update fires after the form has gone; then
        /// back navigation is delegated to the hosting group.
        /// </summary>
        public void CloseForm()
        {
            CancelTimerUpdate();
            self = null;
            ((Activity)(Parent as MenuActivityGroup))?.OnBackPressed();
        }

        /// <summary>
        /// Unsubscribing first keeps repeated calls from attaching the handler twice; the form
        /// counts as visible from here on.
        /// </summary>
        private void SubscribeEvent()
		{
            UnSubscribeEvent();
            AppDelegate.Sender.OnChangeOrder += ChangeOrderIfNeeded;
			isFormVisible = true;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnChangeOrder -= ChangeOrderIfNeeded;
        }

		/// <summary>
		/// Updates for other orders are ignored. UI work goes through RunOnUiThread, so the event
		/// can be raised from any thread.
		/// </summary>
		private void ChangeOrderIfNeeded(History newHistory, AppProcessStatusType newHistoryStatus)
		{
			if (newHistory.LocalId != history.LocalId)
				return;

            history = newHistory;
            historyStatus = newHistoryStatus;
			if (isFormVisible && historyStatus == AppProcessStatusType.Processing)
				RunOnUiThread(StartUpdateStatusAnimation);
			if (isFormVisible && historyStatus == AppProcessStatusType.Success)
                RunOnUiThread(RefreshOrderInfo);
			// While hidden, the flag makes OnResumeForm redraw; while visible, it is cleared
			// because the update was handled now. E.g. a Processing update while paused is stored
			// silently, and on resume RefreshOrderInfo starts the spinner from historyStatus.
			isChangeHistory = !isFormVisible;
		}

		/// <summary>
		/// Returns early on the first resume after OnCreate, because SubscribeEvent already marked
		/// the form visible and the screen is freshly drawn.
		/// </summary>
		private void OnResumeForm()
		{
            if (isFormVisible)
                return;
            isFormVisible = true;
            if (isChangeHistory)
                RefreshOrderInfo();
		}

		private void OnStopForm()
		{
			isFormVisible = false;
		}

		/// <summary>
		/// Walks the old order items against the current product database. Unknown products set
		/// isNotFind for a warning; delivery-service items and products no longer in the menu are
		/// skipped without a warning.
		/// </summary>
		private async Task RepeatOrder()
		{
			basketList = new List<Basket>();
			bool isNotFind = false;
            Product changeBasketProductFirst = null;
            Product changeBasketProductSecond = null;
            bool isChangeBasketProductSecondDefault = false;

            List<Guid> terminalIdList = AppSettings.TerminalIdActiveList;
            // Ids of products whose stop-list balance is zero or less, one entry per stop-list
            // record across the active terminals.
            List<Guid> stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList).Where(s => s.Balance <= 0).Select(s => s.ProductId).ToList();
			foreach (var orderItem in history.OrderItemList)
			{
				var product = DatabaseHelper.GetProduct(orderItem.Id);
				if (product != null)
				{
                    if (!product.IsDeliveryService && product.IsIncludedInMenu)
                    {
                        // Skips a product banned at every active terminal. E.g. active {A,B} and
                        // banned {A,B} leaves nothing after Except, so it is skipped; banned {A}
                        // leaves B, so it stays.
                        if (terminalIdList != null && product.ProhibitedToSaleOn != null && !terminalIdList.Except(product.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any())
                            continue;

                        // A product is added unless its stop-list entries reach the number of
                        // active terminals. E.g. with 2 terminals and stock gone at 1, the count
                        // is 1 < 2, so it is added.
                        if (stopList == null || !stopList.Any() || terminalIdList == null || !terminalIdList.Any() || stopList.Count(s => s == product.Id) < terminalIdList.Count()) 
                        {
                            // A product with a second-pair code becomes the first swap product and
                            // its partner is loaded as second. A product with a first-pair code
                            // becomes the second, with its partner loaded as first and the second
                            // marked default. Later items overwrite earlier pairs.
                            if (UtilShared.IsNotNull(product.ChangeBasketProductFirstCodeSecond)) 
                            {
                                changeBasketProductFirst = product;
                                changeBasketProductSecond = await DatabaseHelper.GetProductAsync(product.ChangeBasketProductFirstCodeSecond);
                            }
                            else if (UtilShared.IsNotNull(product.ChangeBasketProductFirstCodeFirst)) 
                            {
                                changeBasketProductSecond = product;
                                changeBasketProductFirst = await DatabaseHelper.GetProductAsync(product.ChangeBasketProductFirstCodeFirst);
                                isChangeBasketProductSecondDefault = true;
                            }

                            // WeightScale 1 truncates the amount. A positive scale divides by it
                            // and truncates, e.g. 1.5 / 0.5 = 3. A zero or negative scale gives 1.
                            // A positive MaxCountInOrder then caps the count.
                            int count;
                            if (product.WeightScale == 1)
                                count = (int)orderItem.Amount;
                            else if (product.WeightScale > 0)
                                count = (int)(orderItem.Amount / product.WeightScale);
                            else
                                count = 1;
                            if (product.MaxCountInOrder > 0 && count > product.MaxCountInOrder)
                                count = product.MaxCountInOrder;
                            await AddBasket(product, count);
                        }
                    }
				}
				else
                    isNotFind = true;
			}

			// Nothing is navigated when the save fails. On success the basket change is broadcast,
			// a partial-availability warning follows if needed, and then the basket or checkout
			// opens.
			if (basketList.Count > 0)
			{
				var result = DatabaseHelper.SaveBasket(basketList, false);
				if (!result)
				{
					Util.ToastShow("Заказ не может быть продублирован", ToastLength.Long, this);
					return;
				}
                Extension.RaiseEventChangeBasket(this, basketList, false);
                if (isNotFind)
					Util.ToastShow("Заказ изменен, некоторые позиции на данный момент недоступны для заказа", ToastLength.Short, this);
				ShowBasketActivity(changeBasketProductFirst, changeBasketProductSecond, isChangeBasketProductSecondDefault);
			}
            else
				Util.ToastShow("Данный заказ не может быть продублирован. Ни один из товаров недоступен для заказа", ToastLength.Short, this);
		}

		/// <summary>
		/// Loads the product's modifiers onto the product itself and turns each checked one into an
		/// order modifier before merging into basketList.
		/// </summary>
		private async Task AddBasket(Product product, int count)
		{
            product.ModifierExList = await DatabaseHelper.GetModifierExListAsync(product.Id);
			
            List<OrderItemModifier> orderItemModifierList = null;
			if (product.ModifierExList != null && product.ModifierExList.Count > 0)
			{
                foreach (var orderItemModifier in product.ModifierExList)
				{
					if (orderItemModifier.IsChecked)
					{
						OrderItemModifier item = new OrderItemModifier
						{
							Id = orderItemModifier.Modifier.Id,
							Name = orderItemModifier.Modifier.Name,
							Code = orderItemModifier.Modifier.Code,
							Category = orderItemModifier.Modifier.Category,
							OrderItemId = Guid.NewGuid()
						};
						// The modifier count is converted through double into the decimal amount.
						double amountDouble = Convert.ToDouble(orderItemModifier.Count);
						item.Amount = Convert.ToDecimal(amountDouble);
						decimal price = orderItemModifier.Modifier.GetPriceByTerminal();
						// Sum and VAT code are filled only for modifiers with a non-zero terminal
						// price; free modifiers keep their defaults.
						if (price != 0)
						{
							item.Sum = price * item.Amount;
							if (orderItemModifier.Modifier?.VatCode != null)
							{
								item.VatCode = orderItemModifier.Modifier.VatCode;
							}
						}
						if (orderItemModifier.IsGroup)
						{
							// The group id is rebuilt as a Guid from its string form.
							item.GroupId = new Guid(orderItemModifier.Modifier.GroupId.ToString());
							item.GroupName = orderItemModifier.GroupName;
						}
                        if (orderItemModifierList == null)
							orderItemModifierList = new List<OrderItemModifier>();
						orderItemModifierList.Add(item);
					}
				}
			}

            // Excise products always get their own row. Without modifiers, a row is merged only
            // with one for the same product that also has none. With modifiers, the lists must
            // have equal length and match position by position on amount, sum, group, id and name,
            // so the same modifiers in another order do not merge.
            int basketIndex = -1;
			if (!product.IsExcise)
			{
                if (orderItemModifierList == null)
                    basketIndex = basketList.FindIndex(x => x.Product.Id == product.Id && x.ModifierList == null);
                else
                {
                    var findItemList = basketList.FindAll(x => x.Product.Id == product.Id && x.ModifierList != null && x.ModifierList.Count() == orderItemModifierList.Count);
                    foreach (var bas in findItemList)
                    {
                        bool isFind = true;
                        for (int i = 0; i <= bas.ModifierList.Count() - 1; i++)
                        {
                            if (bas.ModifierList[i].Amount != orderItemModifierList[i].Amount ||
                                bas.ModifierList[i].Sum != orderItemModifierList[i].Sum ||
                                bas.ModifierList[i].GroupId != orderItemModifierList[i].GroupId ||
                                bas.ModifierList[i].GroupName != orderItemModifierList[i].GroupName ||
                                bas.ModifierList[i].Id != orderItemModifierList[i].Id ||
                                bas.ModifierList[i].Name != orderItemModifierList[i].Name)
                            {
                                isFind = false;
                                break;
                            }
                        }
                        if (isFind)
                        {
                            basketIndex = basketList.FindIndex(x => x.Id == bas.Id);
                            break;
                        }
                    }
                }
			}

			// Unit price is the terminal price plus the default modifier sum when IsPriceModifier,
			// times WeightScale. E.g. (100 + 20) × 0.5 = 60, so a count of 3 gives a Sum of 180.
			decimal priceWithModifier = (product.GetPriceByTerminal() + (product.IsPriceModifier ? product.GetModifierDefaultSumByTerminal() : 0)) * product.WeightScale;

			if (basketIndex < 0)
			{
				basketList.Add(new Basket()
				{
					Order = basketList.Count,
					Product = product,
					Count = count,
					Sum = priceWithModifier * count,
					ModifierList = orderItemModifierList
				});
			}
			else
			{
				// When merged, the count is added, the sum is recomputed from the new total, and
				// the row's modifiers are replaced with this item's list.
				basketList[basketIndex].Count += count;
				basketList[basketIndex].Sum = priceWithModifier * basketList[basketIndex].Count;
				basketList[basketIndex].ModifierList = orderItemModifierList;
			}

            // A metrics event is sent only with an active bonus system and the config switch on,
            // using the unit price.
            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListAddBasket)
                Metrica.EventAddBasket(AppSettings.OwnerPhoneFull, product.Name, priceWithModifier);
		}

        /// <summary>
        /// Redraws the whole screen from history. The spinner state is settled first, and the
        /// button visibilities are recomputed again at the end, after the status is painted.
        /// </summary>
        private void RefreshOrderInfo()
		{
			if (historyStatus == AppProcessStatusType.Processing)
				StartUpdateStatusAnimation();
			else
				StopUpdateStatusAnimation();

            // The "befit" app type shows the item summary instead of the order number.
            if (AppConfig.AppType == "befit")
                lblNumber.Text = history.OrderItemString;
            else
    			lblNumber.Text = ((UtilShared.IsNull(history.Number)) ? "Без номера" : $"{"№"} {history.Number}");
			string s = UtilShared.ToUpper("Заказ", AppConfig.CaptionTextUpper);
			// The creation date is appended to the header only when it is set.
			if (history.DateCreate > DateTime.MinValue)
				s += " (" + history.DateCreateStr + ")";
			btnBack.SetText(s);

			lblDateDelivery.Text = history.DateDeliveryStr;			
			lblAddressCaption.Text = (history.IsSelfService ? "Точка" : "Адрес");
			lblAddress.Text = (history.IsSelfService ? history.TerminalName : history.AddressName);
			if (UtilShared.IsNotNull(history.PaymentTypeString))
			{
				lblPay.SetVisible(true);
				lblPay.Text = history.PaymentTypeString;
			}
			else
				lblPay.SetHidden(true);
			// The payment caption follows the visibility of the payment label.
			lblPayCaption.SetVisible(lblPay.IsVisible());

			lblDurationCaption.SetHidden(true);
			lblDuration.SetHidden(true);
            // With a discount, Sum appears in its own row and the main total uses the discount
            // colour. Without one, that row is hidden. The main total is SumWithDiscount in both
            // cases.
            if (history.Discount > 0)
            {
                vSumWithoutDiscount.SetVisible(true);
                lblSumCaption.SetHidden(false);
                lblSumCaption.SetTextColor(AppColor.Discount);
                lblSum.SetTextColor(AppColor.Discount);
                lblSumCaption.SetText("Итого (со скидкой)");
                lblSumWithoutDiscount.Text = UtilShared.ToCurrencyStr(history.Sum, true);
            }
            else
            {
                lblSumCaption.SetTextColor(AppColor.Price);
                lblSumCaption.SetVisible(true);
                lblSum.SetTextColor(AppColor.Price);
                lblSumCaption.SetText("Итого");
                vSumWithoutDiscount.SetHidden(true);
            }            
            lblSum.Text = UtilShared.ToCurrencyStr(history.SumWithDiscount, true);

			lblReciepient.Text = history.Reciepient;
			lblComm.Text = history.Comment;
            vComment.SetVisible(UtilShared.IsNotNull(lblComm.Text));

			var productList = new List<Basket>();
			foreach (var orderItem in history.OrderItemList)
			{
                // decimal.ToInt16 truncates, so an amount of 2.5 gives Count 2 while Weight
                // carries 2.5. A whole amount like 3 gives Weight -1. Amounts outside the short
                // range throw OverflowException.
                var item = new Basket()
                {
                    Count = decimal.ToInt16(orderItem.Amount),
					Sum = orderItem.Sum,
				};
				
                item.Product = new Product()
                {
                    Name = orderItem.Name
                };
				//если некратный вес, то пишем в поле weight кол-во
				if ((orderItem.Amount - Math.Truncate(orderItem.Amount) > 0))
				{
					item.Product.Weight = orderItem.Amount;
				}
				else
				{
					item.Product.Weight = -1;
				}
                productList.Add(item);								
			}

            UpdateProductListSource(productList);
			lblOrderCaption.SetText(lblOrderCaptionHint);

			//Установка статуса
            SetStatus(history.State, history.Status);

			RefreshButton();

            // Each redraw restarts the auto-update wait when the interval is positive;
            // RunTimerUpdate cancels any earlier wait first.
            if (AppConfig.External.OrderStatusAutoUpdateInterval > 0)
                RunTimerUpdate();
        }

        /// <summary>
        /// Starts the request without awaiting it, for callers that cannot await.
        /// </summary>
        private void UpdateOrderInfo(bool isShowMessage=true)
        {
            UpdateOrderInfoAsync(isShowMessage);
        }

        /// <summary>
        /// Skips the request while the sender is loading the archive or updating changed history.
        /// </summary>
        private async Task UpdateOrderInfoAsync(bool isShowMessage=true)
        {
            if (AppDelegate.Sender?.ArchiveLoadingStatus == AppProcessStatusType.Processing ||
                AppDelegate.Sender?.ChangeHistoryUpdatingStatus == AppProcessStatusType.Processing)
                return;
            await AppDelegate.Sender?.UpdateOrderInfoAsync(history, isShowMessage, context);
        }

        /// <summary>
        /// Shows the server's status text in the colour chosen by GetColor for the state.
        /// </summary>
        private void SetStatus(ApiDeliveryWorker.State state, string status)
        {
            lblStatus.SetText(status);
            lblStatus.SetTextColor(GetColor(state));
        }

        #region TimerUpdate

        /// <summary>
        /// Source of the pending auto-update wait; null when no wait is pending.
        /// </summary>
        CancellationTokenSource ctsUpdate;

        /// <summary>
        /// Cancels any earlier wait, then waits the configured number of seconds. Cancellation ends
        /// the method without an update; otherwise an update runs with messages enabled.
        /// </summary>
        private async void RunTimerUpdate()
        {
            CancelTimerUpdate();

            using (ctsUpdate = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(AppConfig.External.OrderStatusAutoUpdateInterval), ctsUpdate.Token);
                }
                catch
                {
                    return;
                }
            }

            UpdateOrderInfo();  
        }

        /// <summary>
        /// The using block in RunTimerUpdate disposes the source once the wait ends, so Cancel can
        /// meet a disposed source and throw ObjectDisposedException. That is swallowed, and the
        /// field ends up null either way.
        /// </summary>
        private void CancelTimerUpdate()
        {
            try
            {
                ctsUpdate?.Cancel();
                ctsUpdate?.Dispose();
            }
            catch 
            {
                ctsUpdate = null;                
            }
            ctsUpdate = null;
        }

        #endregion
	}
}
