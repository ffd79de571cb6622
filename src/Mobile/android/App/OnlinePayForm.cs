/*
 * Runs an online payment for one order and moves the screen between a spinner, an embedded web
 * page and a finished result, driven by status events from the shared online-pay worker. Show or
 * Restore put the order JSON and flags into the intent, and OnCreate reads them back and sets up
 * the WebView. OnCreateView then does one of three things: restores a saved payment by order id,
 * registers the order with the worker, or, when both Google Pay values are present, leaves
 * registration to the Google Pay result. Status events pass through UpdateOnlinePayStatusIfNeeded,
 * which runs them on the UI thread or holds them while the form is paused, and
 * UpdateOnlinePayStatus applies them. Page start and finish events from the WebView are raised
 * back into the same event stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Wallet;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// The form finishes with Result.Ok and the updated order JSON under paramOrderRequest, or with
    /// Result.Canceled and paramMessage plus paramIsCall.
    /// </summary>
    [Activity(Label = "Онлайн-оплата", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class OnlinePayForm : Activity
    {
        string googlePayGateway;
        string googlePayMerchantId;
        /// <summary>
        /// The Google Pay flow is chosen only when both the gateway and the merchant id came
        /// through the intent as non-null; otherwise the order is registered for the web flow.
        /// </summary>
        bool isPlatformPay => UtilShared.IsNotNull(googlePayGateway) && UtilShared.IsNotNull(googlePayMerchantId);
        /// <summary>
        /// Assigned in OnCreate, so it holds the most recently created instance; each new form
        /// overwrites it.
        /// </summary>
        public static OnlinePayForm self;
        string className;

        TextView lblCaption;
        Button btnCancel;
        RelativeLayout vProcessing;
        TextView lblProcessingTitle;
        ImageView pbRefresh;
        RelativeLayout vWebView;
        WebView wvPay;
        CustomWebViewClient wvCustom;
        PaymentsClient mPaymentsClient;
        /// <summary>
        /// Passed to AutoResolveHelper so that OnActivityResult can recognise the Google Pay
        /// outcome.
        /// </summary>
        const int REQUESTCODE_GOOGLE_PAY = 1;
        #region Параметры
        ConfigExternal configExternal;
        OrderRequest orderRequest;
        bool isSaveCard;
        string paymentKey; //Для сохранения оплаты картой по запросу.
        /// <summary>
        /// When true, OnCreateView asks the worker to restore the payment for orderId instead of
        /// registering the order again.
        /// </summary>
        bool isRestoreState;

        /// <summary>
        /// Starts a new payment. OnCreate reads these extras back under the same keys, and the
        /// caller gets the outcome in its own OnActivityResult under requestCode.
        /// </summary>
        public static void Show(Activity context, int requestCode, OrderRequest orderRequest, bool isSaveCard, string paymentKey, string googlePayGateway, string googlePayMerchantId, bool onlinePayTest)
        {
            Intent intent = new Intent(context, typeof(OnlinePayForm));
            intent.PutExtra("paramOrderRequest", UtilShared.Serialized(orderRequest));
            intent.PutExtra("paramIsSaveCard", isSaveCard);
            intent.PutExtra("paramPaymentKey", paymentKey);
            intent.PutExtra("paramGooglePayGateway", googlePayGateway);
            intent.PutExtra("paramGooglePayMerchantId", googlePayMerchantId);
            intent.PutExtra("paramOnlinePayTest", onlinePayTest);
            context.StartActivityForResult(intent, requestCode);
            context.OverridePendingTransition(Resource.Animation.animation_activity_from_bottom, Resource.Animation.animation_empty);
        }
        /// <summary>
        /// Puts only the order and the restore flag in the intent. OnCreate therefore reads null
        /// gateway, merchant id and payment key, and false flags, so isPlatformPay is false and
        /// Google Pay is not started.
        /// </summary>
        public static void Restore(Activity context, int requestCode, OrderRequest orderRequest)
        {
            Intent intent = new Intent(context, typeof(OnlinePayForm));
            intent.PutExtra("paramOrderRequest", UtilShared.Serialized(orderRequest));
            intent.PutExtra("paramIsRestoreState", true);
            context.StartActivityForResult(intent, requestCode);
            context.OverridePendingTransition(Resource.Animation.animation_activity_from_bottom, Resource.Animation.animation_empty);
        }
        #endregion
        bool onlinePayTest;

        bool isCancelable;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Used as the source prefix when reporting errors through ApiDeliveryWorker.SendError.
            className = GetType().Name + ".";
            Util.UtilContext = this;
            SetContentView(Resource.Layout.online_pay_form_layout);
            // Dark status-bar icons are set only above API level M. On M and older, a light
            // status-bar colour is darkened instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if (Android.OS.Build.VERSION.SdkInt > Android.OS.BuildVersionCodes.M)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }


            lblCaption = FindViewById<TextView>(Resource.Id.lblCaption);
            btnCancel = FindViewById<Button>(Resource.Id.btnCancel);
            vProcessing = FindViewById<RelativeLayout>(Resource.Id.vProcessing);
            lblProcessingTitle = FindViewById<TextView>(Resource.Id.lblProcessingTitle);
            pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
            vWebView = FindViewById<RelativeLayout>(Resource.Id.vWebView);
            wvPay = FindViewById<WebView>(Resource.Id.wvPay);

            pbRefresh.SetColor(AppColor.FormText);
            // Removing the handler before adding it keeps the click from being handled twice if
            // this code runs again on the same button.
            btnCancel.Click -= btnCancel_Click;
            btnCancel.Click += btnCancel_Click;

            string orderRequestJson = Intent.GetStringExtra("paramOrderRequest");
            // If the order JSON cannot be read, the error is reported and the form closes as
            // Canceled with isCall true. The return skips all WebView and worker setup.
            try
            {
                orderRequest = JsonConvert.DeserializeObject<OrderRequest>(orderRequestJson);
            }
            catch (Exception ex)
            {
                ApiDeliveryWorker.SendError("Ошибка десереализации <OrderRequest> при создании заказа", className, "OnCreate", $"str:{orderRequestJson}", $"ex.Message: {ex.Message}");
                PayError("Ошибка проведения платежа", true);
                return;
            }
            paymentKey = Intent.GetStringExtra("paramPaymentKey");
            isSaveCard = Intent.GetBooleanExtra("paramIsSaveCard", false);

            googlePayGateway = Intent.GetStringExtra("paramGooglePayGateway");
            googlePayMerchantId = Intent.GetStringExtra("paramGooglePayMerchantId");
            onlinePayTest = Intent.GetBooleanExtra("paramOnlinePayTest", false);

            isRestoreState = Intent.GetBooleanExtra("paramIsRestoreState", false);
            // The order must carry an ExternalId, because reading .Value on an empty nullable
            // throws.
            orderId = orderRequest.Order.ExternalId.Value;

            wvPay.SetBackgroundResource(Resource.Drawable.webview_background);
            wvPay.Settings.JavaScriptEnabled = true;
            wvPay.Settings.SetSupportMultipleWindows(false);
            wvPay.Settings.CacheMode = CacheModes.NoCache;
            wvPay.Settings.UseWideViewPort = false;
            wvPay.Settings.LoadWithOverviewMode = true;
            // Both trace flags start on; wvPay_StopLoading turns them off again.
            wvCustom = new CustomWebViewClient(this) { IsTracePageStarted = true, IsTracePageFinished = true };
            wvPay.SetWebViewClient(wvCustom);

            self = this;

            // Must run after orderRequest, the flags and wvCustom are set, because it subscribes
            // to wvCustom and branches on isRestoreState and isPlatformPay.
            OnCreateView();

            // Runs after OnCreateView has already shown the processing state and subscribed to
            // status events, so the Google Pay sheet opens over the spinner.
            if (isPlatformPay)
                GooglePayInit();
        }

        bool ShowPaymentApplication(string url)
        {
            return false;
        }
        void GooglePayInit()
        {
            // Set before any request is built, because this same orderRequest is later passed to
            // Register with the Google Pay token.
            orderRequest.IsGooglePay = true;
            if (mPaymentsClient == null)
                mPaymentsClient = WalletClass.GetPaymentsClient(this, new WalletClass.WalletOptions.Builder().SetEnvironment(WalletConstants.EnvironmentProduction).Build());
            var request = CreatePaymentDataRequest();
            // A null request (total of zero or less) launches nothing, so the form stays on the
            // processing view.
            if (request != null)
                AutoResolveHelper.ResolveTask(mPaymentsClient.LoadPaymentData(request), this, REQUESTCODE_GOOGLE_PAY);

        }
        PaymentDataRequest CreatePaymentDataRequest()
        {
            // For each item, the modifier sum is multiplied by Amount and added to Sum minus
            // Discount; Bonus is then subtracted from the order total. For example, Sum 300,
            // Discount 50, modifiers 20 and 30, Amount 2 gives 250 + 100 = 350.
            var total = orderRequest.Order.Items.Sum(x => (x.Sum - x.Discount) + (x.Modifiers?.Sum(m => m.Sum) ?? 0) * x.Amount) - orderRequest.Bonus;
            if (total <= 0)
                return null;

            var paymentDataRequest = PaymentDataRequest.NewBuilder()
                .SetTransactionInfo(TransactionInfo.NewBuilder()
                    .SetTotalPriceStatus(WalletConstants.TotalPriceStatusFinal)
                    .SetTotalPrice(total.ToString("0.00").Replace(",", ".").Replace(" ", "")).SetCurrencyCode("RUB").Build())
                .AddAllowedPaymentMethod(WalletConstants.PaymentMethodCard)
                .AddAllowedPaymentMethod(WalletConstants.PaymentMethodTokenizedCard)
                .SetCardRequirements(CardRequirements.NewBuilder().AddAllowedCardNetworks(new List<Java.Lang.Integer>() { new Java.Lang.Integer(WalletConstants.CardNetworkVisa), new Java.Lang.Integer(WalletConstants.CardNetworkMasterCard) }).Build())
                ;
            // The card is tokenized through the payment gateway, so the token returned is meant
            // for the gateway named here rather than holding raw card data.
            var paymentMethodTokenizationParameters = PaymentMethodTokenizationParameters.NewBuilder()
                .SetPaymentMethodTokenizationType(WalletConstants.PaymentMethodTokenizationTypePaymentGateway)
                .AddParameter("gateway", googlePayGateway)//торговая точка, которая получает платёжные реквизиты пользователя
                .AddParameter("gatewayMerchantId", googlePayMerchantId) //идентификатор «торговой точки», который GooglePay присвоил нашему приложению доставки
                .Build();

            paymentDataRequest.SetPaymentMethodTokenizationParameters(paymentMethodTokenizationParameters);

            return paymentDataRequest.Build();
        }

        /// <summary>
        /// Only the Google Pay request code is handled. A token is handed to the worker's Register,
        /// and the payment outcome then arrives as a status event. A missing intent, data or token,
        /// or a cancel, closes the form without setting a result here.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            switch (requestCode)
            {
                case REQUESTCODE_GOOGLE_PAY:
                    switch (resultCode)
                    {
                        case Result.Ok:
                            if (data == null)
                                CloseForm();
                            else
                            {
                                var paymentData = PaymentData.GetFromIntent(data);
                                if (paymentData == null || paymentData.PaymentMethodToken?.Token == null)
                                    CloseForm();
                                else
                                    AppDelegate.Sender?.OnlinePay?.Register(orderRequest, isSaveCard, paymentKey, paymentData.PaymentMethodToken.Token);
                            }
                            break;
                        case Result.Canceled:
                        // FirstUser is treated the same as a cancel.
                        case Result.FirstUser:
                            CloseForm();
                            break;
                    }
                    break;
            }
        }
        void wvPay_LoadUrl(string url, string body = null, string contentType = null)
        {
            // When a body is given, it is POSTed as UTF-8 bytes; otherwise the URL is loaded with
            // GET.
            if (body != null)
                wvPay.PostUrl(url, System.Text.Encoding.UTF8.GetBytes(body));
            else
                wvPay.LoadUrl(url);
        }
        void wvPay_StopLoading()
        {
            wvPay.StopLoading();
            wvCustom.IsTracePageStarted = false;
            wvCustom.IsTracePageFinished = false;
        }
        /// <summary>
        /// This is async void, so callers do not wait for it. If the cancel button is hidden, it
        /// appears 5 seconds after the page is shown.
        /// </summary>
        async void StateToWebView()
        {
            vWebView.SetVisible(true, true);
            vProcessing.SetVisible(false, false);
            pbRefresh.StopProgressBar();
            if (!btnCancel.IsVisible())
            {
                await Task.Delay(5000);
                btnCancel.SetVisible(true, true);
            }
        }
        void StateToProcess()
        {
            this.HideKeyboard();
            vWebView.SetVisible(false, false);
            pbRefresh.StartProgressBar();
            vProcessing.SetVisible(true, true);
            // During processing, the cancel button is shown only for Payme and only after the
            // WebView state has set isCancelable; btnCancel_Click clears that flag.
            btnCancel.SetVisible(configExternal.OnlinePayType == OnlinePayType.Payme && isCancelable, false);
        }
        protected override void OnResume()
        {
            base.OnResume();
            OnResumeForm();

        }
        protected override void OnPause()
        {
            base.OnPause();
            // Marks the form as not visible, so status events that arrive while paused are stored
            // and replayed on resume.
            OnStopForm();
        }
        void CloseForm()
        {
            Finish();
            OverridePendingTransition(0, Resource.Animation.animation_activity_to_bottom);
        }
        /// <summary>
        /// Back works only while the cancel button is visible, and then it acts as cancel.
        /// Otherwise the press is ignored and the form stays open.
        /// </summary>
        public override void OnBackPressed()
        {
            if (btnCancel.IsVisible())
                btnCancel_Click(btnCancel, null);
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Detaches from the worker's status event so this destroyed activity no longer
            // receives updates.
            UnSubscribeEvent();
        }
        void PayError(string message, bool isCall = false)
        {
            Intent resultIntent = new Intent();
            resultIntent.PutExtra("paramMessage", message);
            resultIntent.PutExtra("paramIsCall", isCall);
            // The message and the call flag go back to the caller inside a Canceled result.
            SetResult(Result.Canceled, resultIntent);
            CloseForm();
        }
        void PayComplete(string paymentId)
        {
            Intent resultIntent = new Intent();
            orderRequest.OnlinePayOrderId = paymentId;
            // For example, the comment "Leave at door" becomes "Leave at door. Онлайн-платеж 123",
            // and an empty comment becomes just the payment text.
            if (!AppConfig.External.CommentPayOnlineIdHidden)
                orderRequest.Order.Comment += (!UtilShared.IsNull(orderRequest.Order.Comment) ? ". " : string.Empty) + $"Онлайн-платеж {paymentId}";
            resultIntent.PutExtra("paramOrderRequest", UtilShared.Serialized(orderRequest));
            SetResult(Result.Ok, resultIntent);
            CloseForm();
        }
        #region Подписка и обработка событий статуса оплаты
        void SubscribeEvent()
        {
            // Unsubscribing first keeps one handler attached. Setting isFormVisible here lets
            // events that arrive before the first OnResume go straight to the UI thread.
            UnSubscribeEvent();
            if (AppDelegate.Sender.OnlinePay != null)
                AppDelegate.Sender.OnlinePay.OnOnlinePayStatusChanged += UpdateOnlinePayStatusIfNeeded;
            isFormVisible = true;
        }
        void UnSubscribeEvent()
        {
            if (AppDelegate.Sender.OnlinePay != null)
                AppDelegate.Sender.OnlinePay.OnOnlinePayStatusChanged -= UpdateOnlinePayStatusIfNeeded;
        }
        bool isUpdateOnlinePayStatus;
        bool isFormVisible;
        ApiOnlinePayWorker.State onlinePayStatus;
        string onlinePayMessage;
        string onlinePayId;
        double? onlinePayTstamp;
        double? pendingOnlinePayTstamp;
        ApiOnlinePayWorker.InfoType onlinePayInfo;
        ApiOnlinePayWorker.ConfigType onlinePayConfig;
        /// <summary>
        /// While the form is visible, the event is sent to the UI thread. While it is paused, the
        /// values are stored, and each newer event overwrites them, so only the last one is
        /// replayed. The flag records whether a replay is pending.
        /// </summary>
        void UpdateOnlinePayStatusIfNeeded(ApiOnlinePayWorker.State status, string message, string paymentId, double? tstamp, ApiOnlinePayWorker.InfoType info, ApiOnlinePayWorker.ConfigType config)
        {
            if (isFormVisible)
                RunOnUiThread(() => UpdateOnlinePayStatus(status, message, paymentId, tstamp, info, config));
            else
            {
                onlinePayStatus = status;
                onlinePayMessage = message;
                onlinePayId = paymentId;
                // The timestamp is kept apart from onlinePayTstamp, which holds the timestamp of
                // the last applied event and is used to skip repeats.
                pendingOnlinePayTstamp = tstamp;
                onlinePayInfo = info;
                onlinePayConfig = config;
            }
            isUpdateOnlinePayStatus = !isFormVisible;
        }
        void OnResumeForm()
        {
            // The first resume after OnCreateView returns here, because SubscribeEvent already
            // marked the form visible.
            if (isFormVisible)
                return;

            isFormVisible = true;
            if (isUpdateOnlinePayStatus)
                UpdateOnlinePayStatusIfNeeded(onlinePayStatus, onlinePayMessage, onlinePayId, pendingOnlinePayTstamp, onlinePayInfo, onlinePayConfig);
        }
        void OnStopForm()
        {
            isFormVisible = false;
        }
        #endregion
        Guid orderId;
        void OnCreateView()
        {
            configExternal = AppConfig.External;
            orderId = orderRequest.Order.ExternalId.Value;

            Util.SetTextFont(AppConfig.FontSizeButtonListCell, btnCancel);
            Util.SetTextFont(AppConfig.FontSizeLarge, lblProcessingTitle);

            btnCancel.SetText("Отмена".ToUpper());
            lblCaption.SetText("Оплата заказа".ToUpper(AppConfig.CaptionTextUpper));
            lblProcessingTitle.SetText("Подождите, идет обработка платежа…");

            Util.SetTextColor(AppColor.CaptionText, lblCaption);
            Util.SetTextColor(AppColor.FormText, lblProcessingTitle);

            vWebView.SetVisible(true, true);

            wvCustom.PageStarted -= OnPageStarted;
            wvCustom.PageStarted += OnPageStarted;
            wvCustom.PageFinished -= OnPageFinished;
            wvCustom.PageFinished += OnPageFinished;

            StateToProcess();

            // A restore resumes by order id. Otherwise the order is registered without a token,
            // unless Google Pay will register it later from OnActivityResult.
            if (isRestoreState)
                AppDelegate.Sender?.OnlinePay.RestoreState(orderId);
            else if (!isPlatformPay)
                AppDelegate.Sender?.OnlinePay.Register(orderRequest, isSaveCard, paymentKey, null);
            SubscribeEvent();
        }
        void btnCancel_Click(object sender, EventArgs e)
        {
            // Clearing isCancelable hides the cancel button in the StateToProcess call below while
            // the cancellation is processed.
            isCancelable = false;
            lblCaption.SetText("Отмена оплаты".ToUpper(AppConfig.CaptionTextUpper));
            StateToProcess();
            AppDelegate.Sender?.OnlinePay?.Cancel(orderId);
        }
        void OnPageStarted(string url)
        {
            // Any page navigation switches the form back to the spinner through the normal status
            // path.
            AppDelegate.Sender?.OnlinePay?.RaiseEventStatusChanged(ApiOnlinePayWorker.State.Processing, null, null, null);
        }
        async void OnPageFinished(string url)
        {
            url = url ?? string.Empty;
            // URLs containing any hidden-list entry keep the spinner. Otherwise the WebView state
            // is raised after a 1-second delay; it carries a null timestamp.
            if (onlinePayConfig?.HiddenUrlList != null)
                foreach (var str in onlinePayConfig?.HiddenUrlList)
                    if (url.Contains(str))
                    {
                        AppDelegate.Sender?.OnlinePay?.RaiseEventStatusChanged(ApiOnlinePayWorker.State.Processing, null, null, null);
                        return;
                    }
            await Task.Delay(1000);
            AppDelegate.Sender?.OnlinePay?.RaiseEventStatusChanged(ApiOnlinePayWorker.State.WebView, null, null, null);
        }
        void UpdateOnlinePayStatus(ApiOnlinePayWorker.State status, string message, string paymentId, double? tstamp, ApiOnlinePayWorker.InfoType info, ApiOnlinePayWorker.ConfigType config)
        {
            // A null config keeps the previously received one, including its HiddenUrlList.
            if (config != null)
                onlinePayConfig = config;

            switch (status)
            {
                case ApiOnlinePayWorker.State.Processing:
                    StateToProcess();
                    break;
                case ApiOnlinePayWorker.State.WebView:
                    // Repeated timestamps are skipped. Since null equals null, a WebView event
                    // with a null timestamp is also skipped until a timestamped event has set
                    // onlinePayTstamp. The return also skips the timestamp update at the end.
                    if (onlinePayTstamp == tstamp)
                        return;

                    // For Payme, the external payment application is called instead of loading the
                    // page, and the spinner is shown with cancel allowed.
                    if (configExternal.OnlinePayType == OnlinePayType.Payme)
                    {
                        Util.PaymentApplicationCall(configExternal.OnlinePayType, this);
                        isCancelable = true;
                        StateToProcess();
                        return;
                    }

                    if (!string.IsNullOrEmpty(info?.Url))
                        wvPay_LoadUrl(info.Url, info.PostData, info.ContentType);
                    StateToWebView();
                    break;
                case ApiOnlinePayWorker.State.PaymentSuccess:
                    // Any final outcome clears the saved online-pay state before the form closes.
                    AppSettings.OnlinePaySavedState = null;
                    PayComplete(paymentId);
                    break;
                case ApiOnlinePayWorker.State.PaymentFail:
                case ApiOnlinePayWorker.State.PaymentCanceled:
                case ApiOnlinePayWorker.State.RefundSuccess:
                case ApiOnlinePayWorker.State.RefundFail:
                    AppSettings.OnlinePaySavedState = null; 
                    // isCall is true only for RefundFail; a null message falls back to the default
                    // rejection text.
                    PayError(message ?? "Платеж отклонен", status == ApiOnlinePayWorker.State.RefundFail);
                    break;
            }
            // Events without a timestamp leave the last recorded value in place.
            if (tstamp.HasValue)
                this.onlinePayTstamp = tstamp;
        }
    }
}
