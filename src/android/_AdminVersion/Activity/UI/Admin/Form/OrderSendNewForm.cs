/*
 * Runs the order-sending screen: it starts creating or restoring an order, shows a spinner while
 * it waits, and then shows either an error result to the caller or a summary of the placed order.
 * Show and Restore put the OrderRequest into the intent as JSON. OnCreate reads it back, and
 * OnCreateView styles the labels, subscribes to AppDelegate.Sender.Order events and calls Create
 * or RestoreState. Status and feedback events pass through the *IfNeeded handlers. While the
 * activity is paused they are held in the orderCreate* fields and pending flags, and OnResumeForm
 * replays them. A delivered status goes to UpdateOrderStatus, which either calls SendError or
 * OrderCreateComplete. A feedback event leads to the rating popup, ReviewForm and possibly a store
 * review prompt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    [Activity(Label = "Отправка заказа", ScreenOrientation = ScreenOrientation.Portrait)]
    public class OrderSendNewForm : Activity
    {
        /// <summary>
        /// Holds the most recently created instance; OnCreate assigns it just before the view setup
        /// starts.
        /// </summary>
        public static OrderSendNewForm self;
        /// <summary>
        /// Type name plus a dot, sent as the first context entry of the deserialization error
        /// report.
        /// </summary>
        private string className;

        private ImageView imgCaptionBG;
        private TextView lblCaption;
        private RelativeLayout vProcessing, vFinish, vBefitProgram;
        private TextView lblProcessingTitle;
        private ImageView pbSend;

        private TextView lblFinishTitle;
        private TextView lblNumber, lblDate, lblType, lblDateDelivery;
        private TextView lblAddressTitle, lblAddress;
        private TextView lblSumTitle, lblSum;
        private TextView lblSumBonusTitle, lblSumBonus, bonusDivider;
        private TextView lblSumCardTitle, lblSumCard, cardDivider;
        private TextView lblSumCashTitle, lblSumCash, lblPayed, lblOrderIsChanged;
        private TextView lblComm;
        private TextView lblBefitProgramTitle, lblBefitProgram;
        private LinearLayout llGoOrder;
        private Button btnMain, btnGoOrder;

        /// <summary>
        /// Set only by StateToComplete; once true, the back button goes to the main form instead of
        /// the default back behaviour.
        /// </summary>
        private bool isStateComleate = false;
        /// <summary>
        /// Starts true and is reset to true by StateToProcess, so back presses are ignored until a
        /// final summary is shown.
        /// </summary>
        private bool isBackDisabled = true;

        /// <summary>
        /// Identifies the ReviewForm result in OnActivityResult.
        /// </summary>
        const int REQUESTCODE_FEEDBACK = 2;

        OrderRequest orderRequest;
        /// <summary>
        /// Taken from the "paramIsRestoreState" extra; it makes OnCreateView call RestoreState
        /// instead of Create.
        /// </summary>
        bool isRestoreState;
        ConfigExternal configExternal;
        /// <summary>
        /// True when a status event arrived while the form was not visible; the four orderCreate*
        /// fields below then hold that event for replay in OnResumeForm.
        /// </summary>
        bool isUpdateOrderCreateStatus;
        /// <summary>
        /// Same pending flag for the feedback event, which carries no data.
        /// </summary>
        bool isOrderShowFeedback;
        /// <summary>
        /// Set by SubscribeEvent and OnResumeForm, cleared in OnPause; it decides whether events
        /// run now or are buffered.
        /// </summary>
        bool isFormVisible;
        ApiDeliveryWorker.State orderCreateStatus;
        string orderCreateMessage;
        /// <summary>
        /// Also overwritten by UpdateOrderStatus whenever a status carries a timestamp.
        /// </summary>
        double? orderCreateTstamp;
        OrderInfo orderCreateOrderInfo;

        /// <summary>
        /// Serializes the request into the "paramOrderRequest" extra and starts the form for a
        /// result under the caller's requestCode. The caller gets a Canceled result with a message
        /// from SendError on failure.
        /// </summary>
        public static void Show(Activity context, int requestCode, OrderRequest orderRequest)
        {
            var intent = new Intent(context, typeof(OrderSendNewForm));
            intent.PutExtra("paramOrderRequest", UtilShared.Serialized(orderRequest));
            context.StartActivityForResult(intent, requestCode);
            context.OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);
        }

        /// <summary>
        /// Same as Show, but the extra flag makes the form resume an earlier send through
        /// RestoreState instead of creating a new order.
        /// </summary>
        public static void Restore(Activity context, int requestCode, OrderRequest orderRequest)
        {
            var intent = new Intent(context, typeof(OrderSendNewForm));
            intent.PutExtra("paramOrderRequest", UtilShared.Serialized(orderRequest));
            intent.PutExtra("paramIsRestoreState", true);
            context.StartActivityForResult(intent, requestCode);
            context.OverridePendingTransition(Resource.Animation.activity_open_translate, Resource.Animation.activity_close_scale);
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            className = GetType().Name + ".";
            // Points the shared Util context at this activity before any Util helpers run below.
            Util.UtilContext = this;
            configExternal = AppConfig.External;

            // ваше определение layout
            SetContentView(Resource.Layout.OrderSendNewForm);

            // For a light status bar colour, API 24 and above switch to dark status icons; older
            // versions darken the bar colour instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                {
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }

            // свойства
            imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);
            lblCaption = FindViewById<TextView>(Resource.Id.lblCaption);
            vProcessing = FindViewById<RelativeLayout>(Resource.Id.vProcessing);
            lblProcessingTitle = FindViewById<TextView>(Resource.Id.lblProcessingTitle);
            pbSend = FindViewById<ImageView>(Resource.Id.pbSend);
            vFinish = FindViewById<RelativeLayout>(Resource.Id.vFinish);
            lblFinishTitle = FindViewById<TextView>(Resource.Id.lblFinishTitle);
            lblNumber = FindViewById<TextView>(Resource.Id.lblNumber);
            lblDate = FindViewById<TextView>(Resource.Id.lblDate);
            lblType = FindViewById<TextView>(Resource.Id.lblType);
            lblDateDelivery = FindViewById<TextView>(Resource.Id.lblDateDelivery);
            lblAddressTitle = FindViewById<TextView>(Resource.Id.lblAddressTitle);
            lblAddress = FindViewById<TextView>(Resource.Id.lblAddress);
            lblType = FindViewById<TextView>(Resource.Id.lblType);
            lblSumTitle = FindViewById<TextView>(Resource.Id.lblSumTitle);
            lblSum = FindViewById<TextView>(Resource.Id.lblSum);
            lblSumBonusTitle = FindViewById<TextView>(Resource.Id.lblSumBonusTitle);
            lblSumBonus = FindViewById<TextView>(Resource.Id.lblSumBonus);
            bonusDivider = FindViewById<TextView>(Resource.Id.bonusDivider);
            lblSumCardTitle = FindViewById<TextView>(Resource.Id.lblSumCardTitle);
            lblSumCard = FindViewById<TextView>(Resource.Id.lblSumCard);
            cardDivider = FindViewById<TextView>(Resource.Id.cardDivider);
            lblSumCashTitle = FindViewById<TextView>(Resource.Id.lblSumCashTitle);
            lblSumCash = FindViewById<TextView>(Resource.Id.lblSumCash);
            lblPayed = FindViewById<TextView>(Resource.Id.lblPayed);
            lblOrderIsChanged = FindViewById<TextView>(Resource.Id.lblOrderIsChanged);
            vBefitProgram = FindViewById<RelativeLayout>(Resource.Id.vBefitProgram);
            lblBefitProgramTitle = FindViewById<TextView>(Resource.Id.lblBefitProgramTitle);
            lblBefitProgram = FindViewById<TextView>(Resource.Id.lblBefitProgram);
            lblComm = FindViewById<TextView>(Resource.Id.lblComm);
            btnMain = FindViewById<Button>(Resource.Id.btnMain);
            btnGoOrder = FindViewById<Button>(Resource.Id.btnGoOrder);
            llGoOrder = FindViewById<LinearLayout>(Resource.Id.llGoOrder);

            // события
            pbSend.SetColor(AppColor.FormText);
            // Removing each handler before adding it keeps it attached only once.
            btnMain.Click -= ShowMainForm;
            btnMain.Click += ShowMainForm;
            btnGoOrder.Click -= ShowHistoryForm;
            btnGoOrder.Click += ShowHistoryForm;

            // тело
            string paramOrderRequest = Intent.GetStringExtra("paramOrderRequest") ?? string.Empty;
            // A missing extra becomes an empty string, so the check below sees a string and not
            // null.
            if (UtilShared.IsNotNull(paramOrderRequest))
            {
                try
                {
                    orderRequest = JsonConvert.DeserializeObject<OrderRequest>(paramOrderRequest);
                }
                catch (Exception ex)
                {
                    // On a deserialization failure the error is reported and OnCreate returns
                    // early. In that case self, isRestoreState and OnCreateView are never reached,
                    // so no events are subscribed and no order is sent.
                    ApiDeliveryWorker.SendError("Ошибка десереализации <OrderRequest> при создании заказа", new string[] { className, "OnCreate", "str:" + paramOrderRequest, "ex.Message: " + ex.Message });

                    return;
                }
            }
            isRestoreState = Intent.GetBooleanExtra("paramIsRestoreState", false);

            self = this;
            isStateComleate = false;

            // OnCreateView uses orderRequest at once and starts the send, so this call must stay
            // last.
            OnCreateView();
        }

        /// <summary>
        /// Processing view: spinner running, summary hidden, back press blocked. It is used at
        /// creation and on a Register status.
        /// </summary>
        void StateToProcess()
        {
            isBackDisabled = true;
            pbSend.StartProgressBar();
            vProcessing.SetVisible(true);
            vFinish.SetVisible(false, false);
        }

        /// <summary>
        /// Switches to the summary view and allows back again; from here back leads to the main
        /// form because isStateComleate is true.
        /// </summary>
        void StateToComplete()
        {
            isStateComleate = true;
            Util.HideKeyboard(this);
            isBackDisabled = false;
            vProcessing.SetVisible(false, false);
            pbSend.StopProgressBar();
            vFinish.SetVisible(true);

            // The button row that leads to the order card is shown only when the bonus system is
            // active.
            llGoOrder.SetVisible(AppSettings.BonusSystem.IsActive);
        }

        /// <summary>
        /// Opens TabHostForm on the history list tab. With ClearTop, activities above an existing
        /// TabHostForm are removed. It then closes this form.
        /// </summary>
        void ShowHistoryListForm(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(TabHostForm));
            intent.PutExtra("paramShowActivity", typeof(HistoryListForm).Name);
            intent.AddFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
            
            CloseForm();
        }
        /// <summary>
        /// Looks up the local history record by the order's ExternalId. If found, it is serialized
        /// into the intent; if not, TabHostForm only receives the tab name. CloseForm runs after
        /// the awaited lookup completes.
        /// </summary>
        async void ShowHistoryForm(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(TabHostForm));
            intent.PutExtra("paramShowActivity", typeof(HistoryForm).Name);
            History order = await DatabaseHelper.GetHistoryAsync(orderRequest.Order.ExternalId.Value);
            if (order != null)
            {
                intent.PutExtra("paramHistory", UtilShared.Serialized(order));
            }
            intent.AddFlags(ActivityFlags.ClearTop);
            StartActivity(intent);

            CloseForm();
        }

        /// <summary>
        /// Returns to TabHostForm on the GroupListActivityGroup tab, clearing activities above it,
        /// and closes this form.
        /// </summary>
        void ShowMainForm(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(TabHostForm));
            intent.PutExtra("paramShowActivity", typeof(GroupListActivityGroup).Name);
            intent.AddFlags(ActivityFlags.ClearTop);
            StartActivity(intent);
            
            CloseForm();
        }

        /// <summary>
        /// Returns a Canceled result tagged "OrderSend" with the message and call flag, using a
        /// default text when the message is null or empty. The only call in this file passes just
        /// the message, so paramIsCall is false.
        /// </summary>
        void SendError(string message = null, bool isCall = false)
        {
            if (string.IsNullOrEmpty(message))
            {
                message = "Не удалось отправить заказ";
            }
            Intent result = new Intent();
            result.PutExtra("ResultFromActivity", "OrderSend");
            result.PutExtra("paramMessage", message);
            result.PutExtra("paramIsCall", isCall);
            SetResult(Result.Canceled, result);

            CloseForm();
        }

        /// <summary>
        /// OK handler of the rating popup; its result comes back to OnActivityResult under
        /// REQUESTCODE_FEEDBACK.
        /// </summary>
        void ShowFeedbackForm()
        {
            Intent intent = new Intent(this, typeof(ReviewForm));
            StartActivityForResult(intent, REQUESTCODE_FEEDBACK, ActivityOptions.MakeCustomAnimation(this, Resource.Animation.activity_open_scale, Resource.Animation.activity_close_scale).ToBundle());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only the review result is handled. Non-OK results, null data and a rating of 0 (also
            // the value when the extra is missing) are ignored.
            if (requestCode == REQUESTCODE_FEEDBACK)
            {
                if (resultCode != Result.Ok || data == null)
                {
                    return;
                }

                if (data.GetIntExtra("paramRate", 0) == 0)
                {
                    return;
                }

                ShowFeedbackMarket(data.GetIntExtra("paramRate", 0));
            }
        }

        /// <summary>
        /// Resume and pause only toggle visibility; events that arrive in between are buffered and
        /// replayed by OnResumeForm.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            OnResumeForm();
        }

        protected override void OnPause()
        {
            base.OnPause();

            OnStopForm();
        }

        /// <summary>
        /// Finishes with the closing animation. Unless SendError set a result first, the caller
        /// receives Android's default Canceled result with no data.
        /// </summary>
        void CloseForm()
        {
            Finish();
            OverridePendingTransition(0, Resource.Animation.activity_close_translate);
        }

        public override void OnBackPressed()
        {
            if (isBackDisabled)
            {
                return;
            }

            if (isStateComleate)
            {
                ShowMainForm(null, null);
            }
            else
            {
                base.OnBackPressed();
            }

            OverridePendingTransition(0, Resource.Animation.activity_close_translate);
        }

        /// <summary>
        /// Detaches from the sender's events so they stop calling into a destroyed activity.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();

            UnSubscribeEvent();
        }

        /// <summary>
        /// Unsubscribes first, so calling it again never doubles a handler. It also marks the form
        /// visible, because it runs from OnCreate before the first OnResume. With no Sender or
        /// Order, no events are attached.
        /// </summary>
        void SubscribeEvent()
        {
            UnSubscribeEvent();

            if (AppDelegate.Sender?.Order != null)
            {
                AppDelegate.Sender.Order.OnStatusChanged += UpdateOrdersStatusIfNeeded;
            }
            if (AppDelegate.Sender?.Order != null)
            {
                AppDelegate.Sender.Order.OnShowFeedback += ShowFeedbackIfNeeded;
            }

            isFormVisible = true;
        }

        void UnSubscribeEvent()
        {
            if (AppDelegate.Sender?.Order != null)
            {
                AppDelegate.Sender.Order.OnStatusChanged -= UpdateOrdersStatusIfNeeded;
            }
            if (AppDelegate.Sender?.Order != null)
            {
                AppDelegate.Sender.Order.OnShowFeedback -= ShowFeedbackIfNeeded;
            }
        }

        /// <summary>
        /// Events may be raised off the UI thread, so visible updates are posted with
        /// RunOnUiThread. When the form is hidden, only the latest status is kept. For example,
        /// Register then Success arriving during a pause leaves only Success to replay.
        /// </summary>
        void UpdateOrdersStatusIfNeeded(ApiDeliveryWorker.State status, string message, double? tstamp, OrderInfo orderInfo)
        {
            if (isFormVisible)
            {
                RunOnUiThread(() => UpdateOrderStatus(status, message, tstamp, orderInfo));
            }
            else
            {
                orderCreateStatus = status;
                orderCreateMessage = message;
                orderCreateTstamp = tstamp;
                orderCreateOrderInfo = orderInfo;
            }
            // A delivered event clears the pending flag and a buffered one sets it, so a replay
            // happens at most once per buffered event.
            isUpdateOrderCreateStatus = !isFormVisible;
        }

        void ShowFeedbackIfNeeded()
        {
            if (isFormVisible)
            {
                RunOnUiThread(ShowFeedback);
            }
            isOrderShowFeedback = !isFormVisible;
        }

        /// <summary>
        /// The first resume after OnCreate finds isFormVisible already set by SubscribeEvent and
        /// returns. After a pause, it marks the form visible and replays pending events, which then
        /// take the visible path and clear their flags.
        /// </summary>
        void OnResumeForm()
        {
            if (isFormVisible)
            {
                return;
            }
            isFormVisible = true;

            if (isUpdateOrderCreateStatus)
            {
                UpdateOrdersStatusIfNeeded(orderCreateStatus, orderCreateMessage, orderCreateTstamp, orderCreateOrderInfo);
            }
            if (isOrderShowFeedback)
            {
                ShowFeedbackIfNeeded();
            }
        }

        void OnStopForm()
        {
            isFormVisible = false;
        }

        /// <summary>
        /// Fills fixed texts, fonts and colours, enters the processing state and only then starts
        /// the request. Subscribing before the request starts means a status raised during Create
        /// or RestoreState already reaches this form.
        /// </summary>
        void OnCreateView()
        {
            imgCaptionBG.SetVisible(AppConfig.CaptionImageBG);
            lblCaption.Text = UtilShared.ToUpper("Отправка заказа", AppConfig.CaptionTextUpper);
            lblProcessingTitle.Text = "Подождите, идет отправка заказа…";
            lblFinishTitle.Text = "Ваш заказ успешно принят";
            lblAddressTitle.Text = "Адрес";
            lblSumTitle.Text = "Сумма заказа";
            lblSumBonusTitle.Text = "Оплачено бонусами";
            lblSumCardTitle.Text = "Оплачено картой";
            // Appends the wallet name in parentheses to the card title for Apple Pay or Google Pay
            // orders.
            if (orderRequest.IsApplePay)
            {
                lblSumCardTitle.Text += string.Format(" ({0})", "\uF8FFPay");
            }
            else if (orderRequest.IsGooglePay)
            {
                lblSumCardTitle.Text += string.Format(" ({0})", "Google Pay");
            }
            lblSumCashTitle.Text = "К оплате";
            lblPayed.Text = "Заказ оплачен";
            lblOrderIsChanged.Text = "В заказе произошли изменения. Для просмотра изменений пройдите в карточку заказа";

            btnMain.SetText("На главную".ToUpper());
            btnGoOrder.SetText("К заказу".ToUpper());
            lblBefitProgramTitle.SetText("Состав");

            Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, lblCaption);
            Util.SetTextFontBold(lblNumber);
            Util.SetTextFontBold(AppConfig.FontSizeLarge, lblSumCash);
            Util.SetTextFontBold(AppConfig.FontSizeMedium, lblSumCashTitle, lblPayed);
            Util.SetTextFont(AppConfig.FontSizeLarge, lblProcessingTitle, lblFinishTitle, lblSum, lblPayed);
            Util.SetTextFont(AppConfig.FontSizeMedium, lblAddressTitle, lblDateDelivery, lblAddress, lblSumTitle, lblSumBonus, lblSumCard, lblType, lblBefitProgramTitle, lblBefitProgram);
            Util.SetTextFont(AppConfig.FontSizeSmall, lblSumBonusTitle, lblSumCardTitle, lblComm, btnMain, btnGoOrder);
            Util.SetTextFont(AppConfig.FontSizeListItemDesc, lblDate);
            Util.SetTextFont(AppConfig.FontSizeSmall, lblOrderIsChanged);
            Util.SetTextColor(AppColor.CaptionText, lblCaption);
            Util.SetTextColor(AppColor.FormText, lblProcessingTitle, lblFinishTitle, lblNumber, lblAddressTitle, lblDate, lblType, lblAddress, lblBefitProgramTitle, lblBefitProgram, lblComm, lblSumTitle);
            Util.SetTextColor(AppColor.Price, lblSum);
            Util.SetTextColor(AppColor.Bonus, lblSumBonusTitle, lblSumBonus);
            Util.SetTextColor(AppColor.Card, lblSumCardTitle, lblSumCard);
            Util.SetTextColor(AppColor.Discount, lblSumCashTitle, lblSumCash);
            Util.SetTextColor(AppColor.WarningText, lblOrderIsChanged);

            StateToProcess();

            SubscribeEvent();

            // If Sender or its Order is null, neither call happens and no status event can arrive.
            if (isRestoreState)
            {
                AppDelegate.Sender?.Order?.RestoreState(orderRequest);
            }
            else
            {
                AppDelegate.Sender?.Order?.Create(orderRequest);
            }
        }

        /// <summary>
        /// Register returns to the processing view. Canceled and Fail hand the message back to the
        /// caller. Any other state is treated as success and fills the summary. Both final branches
        /// clear AppSettings.OrderSendSavedState; Register leaves it as it is.
        /// </summary>
        void UpdateOrderStatus(ApiDeliveryWorker.State status, string message, double? tstamp, OrderInfo orderInfo)
        {
            switch (status)
            {
                case ApiDeliveryWorker.State.Register:
                    {
                        StateToProcess();
                        break;
                    }
                case ApiDeliveryWorker.State.Canceled:
                case ApiDeliveryWorker.State.Fail:
                    {
                        AppSettings.OrderSendSavedState = null;
                        SendError(message);
                        break;
                    }
                default:
                    {
                        AppSettings.OrderSendSavedState = null;
                        OrderCreateComplete(orderInfo);
                        break;
                    }
            }

            // Only a status with a timestamp replaces the stored one, so a later status without
            // one keeps the earlier value.
            if (tstamp.HasValue)
            {
                orderCreateTstamp = tstamp;
            }
        }

        void OrderCreateComplete(OrderInfo orderInfo)
        {
            // Payment type code of the first payment item, or null if any link in the chain is
            // missing; used only for the metrics event.
            string paymentCode = orderRequest?.Order?.PaymentItems?.FirstOrDefault()?.PaymentType?.Code;
            // The send event goes to Metrica only when both the bonus system and the external
            // config flag are on.
            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListOrderSend)
            {
                Metrica.EventSendOrder(AppSettings.OwnerPhoneFull, orderInfo?.Number ?? string.Empty, orderRequest.Order.FullSum, orderRequest.Discount, orderRequest.Bonus, orderRequest.Order.IsSelfService, paymentCode, orderRequest.IsBonus);
            }

            if (orderRequest.Order.IsSelfService)
            {
                lblFinishTitle.Text = orderRequest.IsManualDeliveryDate ? AppConfig.External.CreatePrepareOrderResultSelfServiceConfirmedMessage : AppConfig.External.CreateOrderResultSelfServiceConfirmedMessage;
            }
            else
            {
                // The duration defaults to 60 minutes when orderInfo or its value is null. Traces:
                // 45 gives "45 мин"; 90 maps to 01:30 past DateTime.MinValue and gives "1 ч 30
                // мин"; 60 gives "1 ч"; 0 or less leaves the text empty.
                int minutes = orderInfo?.DurationInMinutes ?? 60;
                string time = string.Empty;
                if (minutes > 0 && minutes < 60)
                {
                    time = minutes.ToString() + " " + "мин".ToLower();
                }
                else if (minutes >= 60)
                {
                    DateTime dt = DateTime.MinValue.AddMinutes(minutes);
                    time = dt.Hour.ToString() + " " + "ч".ToLower();
                    if (dt.Minute > 0)
                    {
                        time = time + " " + dt.Minute.ToString() + " " + "мин".ToLower();
                    }
                }
                if (!orderRequest.IsManualDeliveryDate)
                {
                    // The configured message has its "{Time}" placeholder replaced by the duration
                    // text built above.
                    lblFinishTitle.Text = configExternal.CreateOrderResultConfirmedMessage.Replace("{Time}", time);
                }
                else
                {
                    // For a manually chosen date, the prepare message is used; if it is null it
                    // falls back to the self-service message.
                    lblFinishTitle.Text = UtilShared.IsNull(configExternal.CreatePrepareOrderResultConfirmedMessage) ? configExternal.CreateOrderResultSelfServiceConfirmedMessage : configExternal.CreatePrepareOrderResultConfirmedMessage;
                }
            }

            // Without orderInfo the number is empty and its label is hidden.
            string number = orderInfo != null ? orderInfo.Number : string.Empty;
            lblNumber.SetVisible(!UtilShared.IsNull(number));
            lblNumber.Text = number;
            lblDate.Text = orderRequest.Order.DateCreate.ToString("dd.MM.yyyy HH:mm");
            // Delivery orders show "Доставка". Self-service shows the configured inside text when
            // IsSelfInside is set, otherwise the fixed takeaway text.
            lblType.Text = !orderRequest.Order.IsSelfService ? "Доставка" : orderRequest.IsSelfInside ? configExternal.SelfServiceInsideText : "С собой";
            // Delivery time priority: the server's DeliveryDate, then Order.Date if it parses,
            // then the creation time. A failed TryParse resets the value, which the fallback then
            // replaces.
            DateTime orderDelTime = DateTime.MinValue;
            if (orderInfo?.DeliveryDate != null)
            {
                orderDelTime = orderInfo.DeliveryDate.Value;
            }
            else if (!DateTime.TryParse(orderRequest.Order.Date, out orderDelTime))
            {
                orderDelTime = orderRequest.Order.DateCreate;
            }
            // Produces "dd.MM.yyyy ~HH:mm" when the approximate-time option is on, and a plain
            // space instead of "~" otherwise.
            lblDateDelivery.Text = string.Format("{0} {1}{2}", orderDelTime.ToString("dd.MM.yyyy"), AppConfig.OrderSendFormDeliveryTimeApproximately ? "~" : " ", orderDelTime.ToString("HH:mm"));
            lblAddressTitle.Text = orderRequest.Order.IsSelfService ? "Точка" : "Адрес";
            // Self-service shows the restaurant name. Delivery shows the address name only if an
            // Address exists; otherwise the label keeps its layout text.
            if (orderRequest.Order.IsSelfService)
            {
                lblAddress.SetText(orderRequest.DeliveryRestaurantName);
            }
            else if (orderRequest.Order.Address != null)
            {
                lblAddress.Text = orderRequest.Order.Address.Name;
            }
            // The address title follows the visibility of the address value.
            lblAddressTitle.SetVisible(lblAddress.IsVisible());
            // Shown total is FullSum minus Discount; for example, 1000 - 100 displays 900.
            lblSum.Text = (orderRequest.Order.FullSum - orderRequest.Discount).ToCurrencyStr(withSymbol: true);
            // The bonus row and divider appear only when bonuses are used and the amount is above
            // zero.
            if (orderRequest.IsBonus && orderRequest.Bonus > 0)
            {
                lblSumBonusTitle.SetVisible(true);
                lblSumBonus.SetVisible(true);
                lblSumBonus.Text = orderRequest.Bonus.ToCurrencyStr(withSymbol: true);
                bonusDivider.SetVisible(true);
            }
            else
            {
                lblSumBonusTitle.SetVisible(false);
                lblSumBonus.SetVisible(false);
                bonusDivider.SetVisible(false);
            }
            // The card row appears only when some payment item has the online pay code and an
            // online order id is set. It sums every such item; for example, items of 300 and 200
            // show 500.
            if (orderRequest.Order.PaymentItems != null && orderRequest.Order.PaymentItems.Count > 0
                && orderRequest.Order.PaymentItems.FindIndex(x => x.PaymentType.Code == AppConfig.External.OnlinePayTypeCode) >= 0 && !UtilShared.IsNull(orderRequest.OnlinePayOrderId))
            {
                lblSumCard.Text = orderRequest.Order.PaymentItems.Where(x => x.PaymentType.Code == AppConfig.External.OnlinePayTypeCode).Sum(y => y.Sum).ToCurrencyStr(withSymbol: true);
                lblSumCardTitle.SetVisible(true);
                lblSumCard.SetVisible(true);
                cardDivider.SetVisible(true);
            }
            else
            {
                lblSumCardTitle.SetVisible(false);
                lblSumCard.SetVisible(false);
                cardDivider.SetVisible(false);
            }
            // Any positive "CASH" or "CARD" item total means money is still due. That due amount
            // is FullSum - Discount - Bonus, not the item sum; for example, 1000 - 100 - 150 shows
            // 750. Otherwise the "order paid" label replaces it.
            var sumCashCard = orderRequest.Order.PaymentItems == null ? 0m : orderRequest.Order.PaymentItems.Where(x => x.PaymentType.Code == "CASH" || x.PaymentType.Code == "CARD").Sum(y => y.Sum);
            bool isShowCash = sumCashCard > 0;
            if (isShowCash)
            {
                lblSumCash.Text = (orderRequest.Order.FullSum - orderRequest.Discount - orderRequest.Bonus).ToCurrencyStr(withSymbol: true);
            }
            lblSumCashTitle.SetVisible(isShowCash);
            lblSumCash.SetVisible(lblSumCashTitle.GetVisible());
            lblPayed.SetVisible(!lblSumCashTitle.GetVisible());
            // The program section shows only for the "befit" app type and lists the first item's
            // name.
            vBefitProgram.SetVisible(AppConfig.AppType == "befit");
            lblBefitProgram.Text = orderRequest?.Order?.Items?.FirstOrDefault()?.Name;
            lblComm.SetVisible(!UtilShared.IsNull(orderRequest.Order.CommentOriginal), false);
            lblComm.Text = orderRequest.Order.CommentOriginal;
            lblOrderIsChanged.SetHidden(true);
            lblDate.SetVisible(AppConfig.OrderSendFormShowCreateDate);

            // With no orderInfo while the bonus system is active, the result is treated as still
            // processing. The success title is hidden, the caption changes, and a non-cancelable
            // popup offers to open the order card. The local function lets -= and += refer to the
            // same delegate.
            if (orderInfo == null && AppSettings.BonusSystem.IsActive)
            {
                lblFinishTitle.SetHidden(true);
                lblCaption.SetText("Заказ обрабатывается".ToUpper());

                void popup_OkClick()
                {
                    ShowHistoryForm(btnGoOrder, null);
                }

                PopupSimpleDialog popup = new PopupSimpleDialog("Отправка заказа", "Мы пытаемся отправить Ваш заказ. Вы можете перейти в карточку заказа для отслеживания актуального статуса.\nПерейти в карточку заказа?", "Да", "Нет");
                popup.OkClick -= popup_OkClick;
                popup.OkClick += popup_OkClick;
                popup.Cancelable = false;
                popup.Show(this);
            }
            else
            {
                lblCaption.Text = UtilShared.ToUpper("Заказ отправлен", AppConfig.CaptionTextUpper);
            }

            // Both branches end in the summary state.
            StateToComplete();
        }

        /// <summary>
        /// Waits the configured number of seconds, then asks for a rating. OK opens ReviewForm, the
        /// cancel button turns off the after-order feedback setting, and the third button has no
        /// handler here.
        /// </summary>
        async void ShowFeedback()
        {
            await Task.Delay(TimeSpan.FromSeconds(configExternal.FeedbackAfterOrderSendPause));

            PopupSimpleDialog popup = new PopupSimpleDialog("Оценить приложение", "Оцените наше приложение. Нам важно ваше мнение", "Оценить", "Нет, спасибо", "Напомнить позже");
            popup.OkClick -= ShowFeedbackForm;
            popup.OkClick += ShowFeedbackForm;
            popup.CancelClick -= () => AppSettings.IsFeedbackAfterOrderSend = false;
            popup.CancelClick += () => AppSettings.IsFeedbackAfterOrderSend = false;
            popup.Show(this);
        }

        /// <summary>
        /// Any nonzero rating turns the after-order feedback setting on. Ratings of 3 or less stop
        /// there, and higher ones offer a store review. For example, 4 shows the popup and 3 does
        /// not. The store name depends on AppConstant.IsOs, and an empty update link opens nothing.
        /// </summary>
        void ShowFeedbackMarket(int rate)
        {
            AppSettings.IsFeedbackAfterOrderSend = true;

            if (rate <= 3)
            {
                return;
            }

            void popup_OkClick()
            {
                string link = UtilShared.GetUpdateLink(Util.GetAppStore(this));
                if (UtilShared.IsNull(link))
                {
                    return;
                }

                Util.OpenAppByUrl(link, this);
            }

            PopupSimpleDialog popup = new PopupSimpleDialog("Оставить отзыв", UtilShared.ToFormat("Благодарим за вашу оценку! Оставьте отзыв в {0}", new object[] { AppConstant.IsOs ? "App Store" : "Google Play" }), "Оставить отзыв", "Нет, спасибо");
            popup.OkClick -= popup_OkClick;
            popup.OkClick += popup_OkClick;
            popup.Show(this);
        }
    }
}
