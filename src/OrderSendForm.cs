/*
 * Sends the customer's order to the server and walks the customer through paying for it. OnCreate
 * reads the checkout choices from the Intent extras and loads the basket. OnCreateView then starts
 * PrepareSendOrderAsync, which builds an OrderRequest in PrepareOrderRequest and may have the
 * server check it. Cash-type orders go straight to CreateOrder. Online payments first run an
 * IOnlinePayHelper, which is wired to the WebView, the card panel and Google Pay; its OnComplete
 * then calls CreateOrder with the payment id. On success, SaveOrderToHistory fills the finish
 * panel, stores history and clears the basket. Every close path other than ShowError and CloseForm
 * goes through OnlinePayFinished, so a payment that still needs a check is finished before the
 * helper is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content;
using Android.Runtime;
using Android.Webkit;

using Newtonsoft.Json;
using System.Threading.Tasks;
using static DeliveryMobile.ApiDeliveryWorker.Bonus;
using Android.Content.PM;
using ModernHttpClient;
using Android.Text.Method;
using Android.Gms.Wallet;
using Org.Json;

namespace DeliveryMobile
{
    [Activity(Label = "Отправка заказа",
              ScreenOrientation = ScreenOrientation.Portrait
    )]
    public class OrderSendForm : Activity
    {
        /// <summary>
        /// Static reference to the running form. Within this class it is only assigned at the end
        /// of OnCreate, after every extra has been read.
        /// </summary>
        public static OrderSendForm self;
        /// <summary>
        /// The type name followed by a dot. It is used as the location prefix in error reports sent
        /// through ApiDeliveryWorker.SendError.
        /// </summary>
        private string className;
        /// <summary>
        /// OnBackPressed returns at once while this is true. StateToProcess sets it, and
        /// StateToCard, StateToWebView and StateToComplete clear it.
        /// </summary>
        private bool isBackDisabled = true;     //true - при формировании запроса на сервер, false - когда получен ответ и можно вернуться назад
        private bool isSelfService;             //true - самовывоз, false - доставка
        /// <summary>
        /// When true, OnCreate deserializes paramTerminal. PrepareOrderRequest then copies the
        /// terminal id and name into the request.
        /// </summary>
        private bool isTerminal;                //true - доставка по терминалу
        /// <summary>
        /// Only filled in delivery mode. If the JSON is bad or missing, OnCreate replaces it with
        /// an empty Address, so delivery code does not see null here.
        /// </summary>
        private Address address;                //адрес заказа
        private DeliveryTerminal terminal;      //терминал доставки
        /// <summary>
        /// Compared with AppConfig.External.OnlinePayTypeCode throughout the form to decide whether
        /// the online payment flow and WebView setup are used.
        /// </summary>
        private string paymentTypeCode;         //код вида оплаты
        private string paymentTypeName;         //наименование вида оплаты       
        private string comment;                 //комментарий к заказу
        private string number;                  //номер чека
        private string name;                    //Имя клиента
        private string phone;                   //телефон клиента
        private int personsCount;               //Количество персон
        private List<Basket> basketList;        //корзина
        /// <summary>
        /// Parsed from the extra with the en-US culture. PrepareOrderRequest formats it into
        /// Order.Date together with its UTC offset.
        /// </summary>
        private DateTime deliveryDate;          //Выбранная дата доставки
        //
        private ImageView imgCaptionBG;
        private Button btnBack;
        private TextView lblCaption;
        //
        private ScrollView vCard;
        private TextView lblCardTitle;
        private TextView lblCardNumber;
        private TextView lblCardMonth;
        private TextView lblCardYear;
        private TextView lblCardHolder;
        private TextView lblCardCvc;
        private EditText eCardNumber;
        private EditText eCardMonth;
        private EditText eCardYear;
        private EditText eCardHolder;
        private EditText eCardCvc;
        /// <summary>
        /// Used as a checkbox. Its Tag is parsed as a number holding 0 or 1, so the Tag must
        /// already hold one of those before the first click or payment.
        /// </summary>
        private Button chkCardSave;
        private Button btnCardSend;
        private ImageView pbSend;
        private ImageView imgCardSave;
        //
        private RelativeLayout vTitle;
        private RelativeLayout vProcessing;
        private RelativeLayout vFinish;
        //
        private RelativeLayout vBefitProgram;
        private TextView lblProcessingTitle;
        //
        private RelativeLayout vWebView;
        private WebView wvPay;
        /// <summary>
        /// Only created in OnCreate when the payment type is online. PrepareSendOrderAsync
        /// subscribes the pay helper to its PageStarted and PageFinished events in that same case.
        /// </summary>
        private CustomWebViewClient wvCustom;
        //
        private TextView lblFinishTitle;
        private TextView lblNumber;
        private TextView lblDate;
        private TextView lblType;
        private TextView lblDateDelivery;
        private TextView lblAddressTitle;
        private TextView lblAddress;
        //
        private TextView lblSumTitle;
        private TextView lblSum;
        private TextView lblSumBonusTitle;
        private TextView lblSumBonus;
        private TextView bonusDivider;
        private TextView lblSumCardTitle;
        private TextView lblSumCard;
        private TextView cardDivider;
        private TextView lblSumCashTitle;
        private TextView lblSumCash;
        private TextView lblPayed;
        private TextView lblOrderIsChanged;
        private TextView lblComm;
        //
        private TextView lblBefitProgramTitle;
        private TextView lblBefitProgram;
        //
        private LinearLayout llGoOrder;
        private Button btnMain;
        /// <summary>
        /// Opens the saved history entry of this order. Its row llGoOrder is only shown when the
        /// bonus system is active, which is also the only case in which SaveOrderToHistory stores
        /// the history.
        /// </summary>
        private Button btnGoOrder;

        //GooglePay
        private string googlePayGateway;
        private string googlePayMerchantId;
        /// <summary>
        /// Created lazily on the first GooglePayInit call and reused afterwards.
        /// </summary>
        private PaymentsClient mPaymentsClient;
        /// <summary>
        /// Request code handed to AutoResolveHelper, so that OnActivityResult can tell the Google
        /// Pay result apart from the feedback form result.
        /// </summary>
        private const int REQUESTCODE_GOOGLE_PAY = 1;

        private const int REQUESTCODE_FEEDBACK = 2;

        /// <summary>
        /// Re-entry guard for eCardNumber_TextChange. Assigning the reformatted text raises
        /// TextChanged again, and this flag makes that nested call skip the reformatting.
        /// </summary>
        private bool cardNumberIsManual;

        //
        private bool isStateComleate;
        private ConfigExternal configExternal;

        //Формат хранения: Номер_карты[separator]Месяц[separator]Год[separator]Владелец_карты[separator]Маска_CVC
        private const string CardMaskSeparator = "[separator]";

        //Class report to server - start
        private OrderInfo orderInfo;
        private List<WalletCodeInfo> bonusPaymentList;
        /// <summary>
        /// Check-in result carrying per-item discounts. PrepareOrderRequest matches them to order
        /// items by OrderItemId, and a missing or bad extra leaves it null, so no discount or bonus
        /// is applied.
        /// </summary>
        private CheckinResultResponse checkinResult;
        /// <summary>
        /// Optional delivery charge. When its ProductSum is above zero, PrepareOrderRequest appends
        /// it as an extra order item and adds it to the full sum.
        /// </summary>
        private DeliveryServiceProductInfo deliveryServiceProduct;
        private bool isManualDeliveryDate;
        /// <summary>
        /// Set only in the online payment branch of PrepareSendOrderAsync, and cleared by
        /// OnlinePayFinished once no payment check is pending.
        /// </summary>
        private IOnlinePayHelper payHelper;

        /// <summary>
        /// These optional request fields come from Intent extras. PrepareOrderRequest copies each
        /// one only when it differs from its default (enum Default, false, zero, null or empty).
        /// </summary>
        private OrderRequestCustomData.DepositKindType depositKind = OrderRequestCustomData.DepositKindType.Default;
        private bool noCall;
        private bool isSelfInside;
        private OrderRequestCustomData.HowTimesPeriodTypeEnum howTimesPeriodType = OrderRequestCustomData.HowTimesPeriodTypeEnum.Default;
        private Guid? deliveryIntervalId;
        private int orderCount;
        private string customCheckFirst;
        private string customCheckSecond;
        private int orderDuration;
        private string contactlessDescription;
        private string bookTable;
        private bool promocodeApplies;
        private string cardOnlineRebillId;
        private bool saveCardOnline;
        /// <summary>
        /// Selects the test or production Google Pay environment when the payments client is
        /// created.
        /// </summary>
        private bool onlinePayTest;
        //Class report to server - finish

        //Class for history - start
        private Guid orderId;
        //Class for history - finish

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // Sets up the screen and its handlers and reads every extra into fields. If the basket
            // is empty it closes the form; otherwise it ends by starting the send through
            // OnCreateView.
            base.OnCreate(savedInstanceState);

            className = GetType().Name + ".";
            // Stores this activity in Util.UtilContext for the Util helpers called later.
            Util.UtilContext = this;
            configExternal = AppConfig.External;

            // Create your application here
            SetContentView(Resource.Layout.OrderSendForm);

            // With a light status bar colour, API levels above 23 switch to the light status bar
            // flag. Older levels instead darken the bar colour itself.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                {
                    this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }

            vTitle = FindViewById<RelativeLayout>(Resource.Id.vTitle);
            imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);
            lblCaption = FindViewById<TextView>(Resource.Id.lblCaption);
            btnBack = FindViewById<Button>(Resource.Id.btnBack);
            pbSend = FindViewById<ImageView>(Resource.Id.pbSend);
            vCard = FindViewById<ScrollView>(Resource.Id.vCard);
            lblCardTitle = FindViewById<TextView>(Resource.Id.lblCardTitle);
            lblCardNumber = FindViewById<TextView>(Resource.Id.lblCardNumber);
            eCardNumber = FindViewById<EditText>(Resource.Id.eCardNumber);
            lblCardMonth = FindViewById<TextView>(Resource.Id.lblCardMonth);
            eCardMonth = FindViewById<EditText>(Resource.Id.eCardMonth);
            lblCardYear = FindViewById<TextView>(Resource.Id.lblCardYear);
            eCardYear = FindViewById<EditText>(Resource.Id.eCardYear);
            lblCardHolder = FindViewById<TextView>(Resource.Id.lblCardHolder);
            eCardHolder = FindViewById<EditText>(Resource.Id.eCardHolder);
            lblCardCvc = FindViewById<TextView>(Resource.Id.lblCardCvc);
            eCardCvc = FindViewById<EditText>(Resource.Id.eCardCvc);
            imgCardSave = FindViewById<ImageView>(Resource.Id.imgCardSave);
            chkCardSave = FindViewById<Button>(Resource.Id.chkCardSave);
            btnCardSend = FindViewById<Button>(Resource.Id.btnCardSend);
            vProcessing = FindViewById<RelativeLayout>(Resource.Id.vProcessing);
            lblProcessingTitle = FindViewById<TextView>(Resource.Id.lblProcessingTitle);
            vWebView = FindViewById<RelativeLayout>(Resource.Id.vWebView);
            wvPay = FindViewById<WebView>(Resource.Id.wvPay);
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
            //
            pbSend.SetColor(AppColor.FormText);
            //
            btnBack.Click -= CloseFormWithCheck;
            // Each handler is removed before it is added, so running this setup again still leaves
            // exactly one subscription. Back goes through CloseFormWithCheck so that an open
            // payment is handled first.
            btnBack.Click += CloseFormWithCheck;
            //
            btnMain.Click -= ShowMainActivity;
            btnMain.Click += ShowMainActivity;
            //
            btnGoOrder.Click -= ShowHistoryActivity;
            btnGoOrder.Click += ShowHistoryActivity;
            //
            btnCardSend.Click -= btnCardSend_Click;
            btnCardSend.Click += btnCardSend_Click;
            //
            //Получаем переданные из предыдущей формы параметры
            isSelfService = Intent.GetBooleanExtra("paramIsSelfService", false);
            // Missing phone or name become empty strings. PrepareOrderRequest writes them into
            // AppSettings when the bonus system is inactive.
            phone = Intent.GetStringExtra("paramPhone") ?? string.Empty;
            name = Intent.GetStringExtra("paramName") ?? string.Empty;
            //
            if (!isSelfService)     //Доставка
            {
                // A missing address extra gives an empty string, whose deserialization yields null
                // or throws. Either way the fallback below leaves an empty Address, and failures
                // are also reported to the server.
                string str = Intent.GetStringExtra("paramAddress") ?? string.Empty;
                try
                {
                    address = JsonConvert.DeserializeObject<Address>(str);
                }
                catch (Exception ex)
                {
                    ApiDeliveryWorker.SendError("Ошибка десереализации <Address> при создании заказа", new string[] { className, "OnCreate", "str:" + str, "ex.Message: " + ex.Message });
                }
                if (address == null)
                    address = new Address();
            }
            isTerminal = Intent.GetBooleanExtra("paramIsTerminal", false);
            if (isTerminal)
            {
                // Same pattern as the address: report the deserialization failure and fall back to
                // an empty DeliveryTerminal, so isTerminal code can read terminal.Id without a
                // null check.
                string str = Intent.GetStringExtra("paramTerminal") ?? string.Empty;
                try
                {
                    terminal = JsonConvert.DeserializeObject<DeliveryTerminal>(str);
                }
                catch (Exception ex)
                {
                    ApiDeliveryWorker.SendError("Ошибка десереализации <DeliveryTerminals> при создании заказа", new string[] { className, "OnCreate", "str:" + str, "ex.Message: " + ex.Message });
                }
                if (terminal == null)
                    terminal = new DeliveryTerminal();
            }
            paymentTypeCode = Intent.GetStringExtra("paramPaymentType");
            paymentTypeName = Intent.GetStringExtra("paramPaymentName");
            comment = Intent.GetStringExtra("paramComment");
            // Defaults to one person when the extra is absent.
            personsCount = Intent.GetIntExtra("paramPersonsCount", 1);
            try
            {
                // A missing or malformed extra leaves the value null. PrepareOrderRequest then
                // skips discounts and bonus payment entirely.
                checkinResult = JsonConvert.DeserializeObject<CheckinResultResponse>(Intent.GetStringExtra("paramCheckinResult"));
            }
            catch
            {
                checkinResult = null;
            }
            try
            {
                bonusPaymentList = JsonConvert.DeserializeObject<List<WalletCodeInfo>>(Intent.GetStringExtra("paramBonusPaymentList"));
            }
            catch
            {
                bonusPaymentList = null;
            }
            isManualDeliveryDate = Intent.GetBooleanExtra("paramIsManualDeliveryDate", false);
            // Convert.ToDateTime returns DateTime.MinValue for a null string. The en-US culture
            // fixes month-before-day order no matter what the device locale is.
            deliveryDate = Convert.ToDateTime(Intent.GetStringExtra("paramDeliveryDate"), System.Globalization.CultureInfo.GetCultureInfo("en-US"));
            try
            {
                deliveryServiceProduct = JsonConvert.DeserializeObject<DeliveryServiceProductInfo>(Intent.GetStringExtra("paramDeliveryServiceProduct"));
            }
            catch
            {
                deliveryServiceProduct = null;
            }
            // The extras carry enum values as ints, so absent extras map back to the Default
            // members.
            depositKind = (OrderRequestCustomData.DepositKindType)Intent.GetIntExtra("paramDepositKind", (int)OrderRequestCustomData.DepositKindType.Default);
            noCall = Intent.GetBooleanExtra("paramNoCall", false);
            isSelfInside = Intent.GetBooleanExtra("paramIsSelfInside", false);
            howTimesPeriodType = (OrderRequestCustomData.HowTimesPeriodTypeEnum)Intent.GetIntExtra("paramHowTimesPeriodType", (int)OrderRequestCustomData.HowTimesPeriodTypeEnum.Default);
            string deliveryIntervalIdStr = Intent.GetStringExtra("paramDeliveryIntervalId");
            // Only parsed when a value is present. The Guid constructor needs a well-formed Guid
            // string.
            if (UtilShared.IsNotNull(deliveryIntervalIdStr))
            {
                deliveryIntervalId = new Guid(deliveryIntervalIdStr);
            }
            orderCount = Intent.GetIntExtra("paramOrderCount", 0);
            customCheckFirst = Intent.GetStringExtra("paramCustomCheckFirst");
            customCheckSecond = Intent.GetStringExtra("paramCustomCheckSecond");
            orderDuration = Intent.GetIntExtra("paramOrderDuration", 0);
            contactlessDescription = Intent.GetStringExtra("paramContactlessDescription");
            bookTable = Intent.GetStringExtra("paramBookTable");
            promocodeApplies = Intent.GetBooleanExtra("paramPromocodeApplied", false);
            googlePayGateway = Intent.GetStringExtra("paramGooglePayGateway") ?? null;
            googlePayMerchantId = Intent.GetStringExtra("paramGooglePayMerchantId") ?? null;
            onlinePayTest = Intent.GetBooleanExtra("paramOnlinePayTest", false);
            cardOnlineRebillId = Intent.GetStringExtra("paramCardOnlineRebillId");
            saveCardOnline = Intent.GetBooleanExtra("paramSaveCardOnline", false);
            //
            //Проверяем, что корзина не пуста
            basketList = DatabaseHelper.GetBasketList();
            if (basketList == null || basketList.Count == 0)
            {
                ApiDeliveryWorker.SendError("Exception. Корзина пуста", new string[] { className + "OnCreate" });
                ShowError("Не удалось отправить заказ");
                return;
            }

            //Открывавем карточную форму и форму WebView если платеж онлайн
            if (paymentTypeCode == AppConfig.External.OnlinePayTypeCode)
            {
                // The WebView is configured only for online payment. JavaScript is enabled, extra
                // windows are refused, caching is off, and page start and finish events are traced
                // so that the pay helper can follow bank page navigation.
                wvPay.SetBackgroundResource(Resource.Drawable.webview_background);

                wvPay.Settings.JavaScriptEnabled = true;
                wvPay.Settings.SetSupportMultipleWindows(false);
                wvPay.Settings.CacheMode = CacheModes.NoCache;
                wvPay.Settings.UseWideViewPort = false;
                wvPay.Settings.LoadWithOverviewMode = true;

                wvCustom = new CustomWebViewClient(this) { IsTracePageStarted = true, IsTracePageFinished = true };
                wvPay.SetWebViewClient(wvCustom);
            }

            //Карточная форма
            eCardNumber.TextChanged -= eCardNumber_TextChange;
            // Card field handlers are attached for every payment type. They only have an effect
            // once StateToCard shows the card panel.
            eCardNumber.TextChanged += eCardNumber_TextChange;
            eCardNumber.FocusChange -= eCardNumber_FocusChange;
            eCardNumber.FocusChange += eCardNumber_FocusChange;
            eCardMonth.TextChanged -= eCardMonth_TextChange;
            eCardMonth.TextChanged += eCardMonth_TextChange;
            eCardMonth.FocusChange -= eCardMonth_FocusChange;
            eCardMonth.FocusChange += eCardMonth_FocusChange;
            eCardYear.TextChanged -= eCardYear_TextChange;
            eCardYear.TextChanged += eCardYear_TextChange;
            eCardYear.FocusChange -= eCardYear_FocusChange;
            eCardYear.FocusChange += eCardYear_FocusChange;
            eCardHolder.TextChanged -= eCardHolder_TextChange;
            eCardHolder.TextChanged += eCardHolder_TextChange;
            eCardHolder.FocusChange -= eCardHolder_FocusChange;
            eCardHolder.FocusChange += eCardHolder_FocusChange;
            eCardCvc.TextChanged -= eCardCvc_TextChange;
            eCardCvc.TextChanged += eCardCvc_TextChange;
            eCardCvc.FocusChange -= eCardCvc_FocusChange;
            eCardCvc.FocusChange += eCardCvc_FocusChange;
            chkCardSave.Click -= chkCardSave_Click;
            chkCardSave.Click += chkCardSave_Click;
            //
            self = this;
            isStateComleate = false;
            OnCreateView();
        }

        /// <summary>
        /// Creates the payments client once, choosing the environment from onlinePayTest, and
        /// builds the payment request. When the request is null nothing is launched. Otherwise
        /// ResolveTask opens the Google Pay sheet, and its result comes back to OnActivityResult
        /// under REQUESTCODE_GOOGLE_PAY.
        /// </summary>
        private void GooglePayInit(OrderRequest orderRequest)
        {
            if (mPaymentsClient == null)
                mPaymentsClient = WalletClass.GetPaymentsClient(this, new WalletClass.WalletOptions.Builder().SetEnvironment(onlinePayTest ? WalletConstants.EnvironmentTest : WalletConstants.EnvironmentProduction).Build());

            PaymentDataRequest request = CreatePaymentDataRequest(orderRequest);
            if (request != null)
            {
                AutoResolveHelper.ResolveTask(mPaymentsClient.LoadPaymentData(request), this, REQUESTCODE_GOOGLE_PAY);
            }
        }

        private PaymentDataRequest CreatePaymentDataRequest(OrderRequest orderRequest)
        {
            // Each item adds Sum minus Discount, plus the modifier sums multiplied by Amount; the
            // multiplication binds only to the modifier part. Bonus is then subtracted. Example:
            // Sum 300, Discount 30, modifiers 20 and 10, Amount 2 gives 270 + 30×2 = 330.
            decimal transactionInfoPrice = orderRequest.Order.Items.Sum(x => { return (x.Sum - x.Discount) + ((x.Modifiers != null) ? x.Modifiers.Sum(m => m.Sum) : decimal.Zero) * x.Amount; }) - orderRequest.Bonus;
            // With nothing left to pay, no Google Pay request is made.
            if (transactionInfoPrice <= decimal.Zero)
                return null;

            Android.Gms.Wallet.PaymentDataRequest.Builder builder = Android.Gms.Wallet.PaymentDataRequest.NewBuilder()
                    .SetTransactionInfo(
                            Android.Gms.Wallet.TransactionInfo
                                    .NewBuilder()
                                    .SetTotalPriceStatus(Android.Gms.Wallet.WalletConstants.TotalPriceStatusFinal)
                                    .SetTotalPrice(transactionInfoPrice.ToString("0.00").Replace(",", ".").Replace(" ", ""))
                                    .SetCurrencyCode("RUB")
                                    .Build())
                    .AddAllowedPaymentMethod(WalletConstants.PaymentMethodCard)
                    .AddAllowedPaymentMethod(WalletConstants.PaymentMethodTokenizedCard);

            // Only Mastercard and Visa are allowed. The double cast boxes each int constant into
            // the Java Integer that the Java list expects.
            builder.SetCardRequirements(
                    CardRequirements.NewBuilder()
                            .AddAllowedCardNetworks(new List<Java.Lang.Integer>()
                            {
                                (Java.Lang.Integer)(Java.Lang.Object)WalletConstants.CardNetworkMastercard,
                                (Java.Lang.Integer)(Java.Lang.Object)WalletConstants.CardNetworkVisa
                            })
                            .Build());

            // Gateway tokenization: Google Pay returns a token for the named gateway and merchant
            // id. OnActivityResult passes that token to payHelper.FinishAuthorize.
            PaymentMethodTokenizationParameters paymentMethodTokenizationParameters = Android.Gms.Wallet.PaymentMethodTokenizationParameters.NewBuilder()
                    .SetPaymentMethodTokenizationType(Android.Gms.Wallet.WalletConstants.PaymentMethodTokenizationTypePaymentGateway)
                    .AddParameter("gateway", googlePayGateway)
                    .AddParameter("gatewayMerchantId", googlePayMerchantId)
                    .Build();
            builder.SetPaymentMethodTokenizationParameters(paymentMethodTokenizationParameters);

            return builder.Build();
        }

        /// <summary>
        /// Routes results from the Google Pay sheet and the review form. The method is async void
        /// because FinishAuthorize is awaited on the UI callback.
        /// </summary>
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            switch (requestCode)
            {
                case REQUESTCODE_GOOGLE_PAY:
                    {
                        switch (resultCode)
                        {
                            // A cancelled sheet closes through OnlinePayFinished, so a payment
                            // that needs checking is finished instead of dropped.
                            case Result.Canceled:
                                //User canceled the payment
                                CloseFormWithCheck(btnBack, null);
                                break;
                            case Result.Ok:
                                if (data != null)
                                {
                                    PaymentData paymentData = PaymentData.GetFromIntent(data);
                                    // payHelper was created in PrepareSendOrderAsync before
                                    // GooglePayInit ran. Without a token there is nothing to
                                    // authorize, and the form closes without the payment check.
                                    if (paymentData != null && paymentData.PaymentMethodToken?.Token != null)
                                    {
                                        await payHelper.FinishAuthorize(paymentData.PaymentMethodToken.Token);
                                    }
                                    else
                                    {
                                        CloseForm();
                                    }
                                }
                                else
                                {
                                    CloseForm();
                                }
                                break;
                            // FirstUser carries the value that AutoResolveHelper uses for an error
                            // result. The status is read but not used before the form closes.
                            case Result.FirstUser: //AutoResolveHelper.RESULT_ERROR
                                AutoResolveHelper.GetStatusFromIntent(data);
                                CloseFormWithCheck(btnBack, null);
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                case REQUESTCODE_FEEDBACK:
                    {
                        // A non-zero rating from the review form leads to the store review prompt.
                        if (resultCode == Result.Ok && data != null && data.GetIntExtra("paramRate", 0) != 0)
                            ShowFeedbackMarket(data.GetIntExtra("paramRate", 0));
                    }
                    break;
                default:
                    // Any other request code closes the form through the payment check.
                    CloseFormWithCheck(btnBack, null);
                    break;
            }
        }

        /// <summary>
        /// Reformats the digits into groups of four separated by spaces and repositions the cursor.
        /// Example: with 1234 shown, typing 5 at position 4 gives "1234 5". There are 4/5 = 0 gaps
        /// before and (4+1)/5 = 1 after, so the cursor goes to 4+1+1−0 = 6, after the 5.
        /// </summary>
        void eCardNumber_TextChange(object sender, Android.Text.TextChangedEventArgs e)   //0000 0000 0000 0000
        {
            int texLengthDelta = e.AfterCount - e.BeforeCount;
            int position = e.Start;
            if (!cardNumberIsManual)
            {
                cardNumberIsManual = true;
                // Spaces are stripped first, so both typed and pasted text are regrouped from bare
                // digits.
                string str = eCardNumber.Text.Replace(" ", "");
                //Изменение позиции
                int posWithoutGap = position - (position / 5);
                //
                string strBuild = str;
                // Gaps are inserted at 4, 9, 14 and 19. Seventeen or more digits get a fifth
                // group, which is why a saved number of up to 23 characters (19 digits + 4 spaces)
                // is accepted in StateToCard.
                if (strBuild.Length > 4)
                    strBuild = strBuild.Insert(4, " ");
                if (strBuild.Length > 9)
                    strBuild = strBuild.Insert(9, " ");
                if (strBuild.Length > 14)
                    strBuild = strBuild.Insert(14, " ");
                if (strBuild.Length > 19)
                    strBuild = strBuild.Insert(19, " ");
                eCardNumber.Text = strBuild;
                //Установка положения курсора
                if (texLengthDelta < 1)  //Текст удалили
                {
                    // After a deletion, the cursor stays at the edit position, clamped to the new
                    // length.
                    if (eCardNumber.Text.Length < position)
                        position = eCardNumber.Text.Length;
                    eCardNumber.SetSelection(position);
                }
                else
                if (texLengthDelta == 1) //Текст добавили
                {
                    // This is position/5, the number of gaps before the edit point. It is
                    // subtracted from the gap count after the inserted character.
                    int posWithoutGapNew = position - posWithoutGap;
                    int posGap = (position + texLengthDelta) / 5;
                    int posNew = position + texLengthDelta + posGap - posWithoutGapNew;
                    if (posNew > eCardNumber.Text.Length)
                        eCardNumber.SetSelection(eCardNumber.Text.Length);
                    else
                        eCardNumber.SetSelection(posNew);
                }
                else
                {
                    // Pastes and multi-character edits move the cursor to the end.
                    eCardNumber.SetSelection(eCardNumber.Text.Length);
                }
                cardNumberIsManual = false;
            }
            //Установка фокуса
            if (eCardNumber.Text.Length == 19 && texLengthDelta >= 1 && !eCardYear.IsFocused && !eCardHolder.IsFocused && !eCardCvc.IsFocused)
            {
                eCardMonth.SetFocus();
            }
        }

        /// <summary>
        /// Keeps a single visible cursor. Gaining focus clears focus and cursor on the other four
        /// card fields, and this field's cursor follows its own focus.
        /// </summary>
        void eCardNumber_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                if (eCardMonth.IsFocused)
                {
                    eCardMonth.ClearFocus();
                    eCardMonth.SetCursorVisible(false);
                }
                if (eCardYear.IsFocused)
                {
                    eCardYear.ClearFocus();
                    eCardYear.SetCursorVisible(false);
                }
                if (eCardHolder.IsFocused)
                {
                    eCardHolder.ClearFocus();
                    eCardHolder.SetCursorVisible(false);
                }
                if (eCardCvc.IsFocused)
                {
                    eCardCvc.ClearFocus();
                    eCardCvc.SetCursorVisible(false);
                }
            }
            eCardNumber.SetCursorVisible(e.HasFocus);
        }

        void eCardMonth_TextChange(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Two month characters advance to the year, unless the change came while another field
            // already holds focus.
            if (eCardMonth.Text.Length == 2 && !eCardNumber.IsFocused && !eCardHolder.IsFocused && !eCardCvc.IsFocused)
            {
                eCardYear.SetFocus();
            }
        }

        void eCardMonth_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                if (eCardNumber.IsFocused)
                {
                    eCardNumber.ClearFocus();
                    eCardNumber.SetCursorVisible(false);
                }
                if (eCardYear.IsFocused)
                {
                    eCardYear.ClearFocus();
                    eCardYear.SetCursorVisible(false);
                }
                if (eCardHolder.IsFocused)
                {
                    eCardHolder.ClearFocus();
                    eCardHolder.SetCursorVisible(false);
                }
                if (eCardCvc.IsFocused)
                {
                    eCardCvc.ClearFocus();
                    eCardCvc.SetCursorVisible(false);
                }
            }
            // Month is normalized only once the field has lost focus and is not empty. Values
            // below 1 become 01, values above 12 become 12, and a single digit is zero-padded, so
            // 7 becomes 07. Non-numeric text is left unchanged.
            eCardMonth.SetCursorVisible(e.HasFocus);
            if (eCardMonth.IsFocused || eCardMonth.Text.Length == 0)
                return;
            else
            {
                int cardMonth;
                if (int.TryParse(eCardMonth.Text, out cardMonth))
                {
                    if (cardMonth < 1)
                        eCardMonth.Text = "01";
                    else if (cardMonth > 12)
                        eCardMonth.Text = "12";
                    else if (eCardMonth.Text.Length == 1)
                        eCardMonth.Text = "0" + eCardMonth.Text;
                }
            }
        }

        void eCardYear_TextChange(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Deleting the last year character sends the cursor back to the end of the month
            // field, so backspace can continue across fields.
            if (eCardYear.Text.Length == 0 && e.BeforeCount == 1 && e.AfterCount == 0 && !eCardNumber.IsFocused && !eCardHolder.IsFocused && !eCardCvc.IsFocused)
            {
                eCardMonth.SetFocus();
                eCardMonth.SetSelection(eCardMonth.Text.Length);
            }
            // Two year characters advance to the holder field.
            if (eCardYear.Text.Length == 2 && !eCardNumber.IsFocused && !eCardMonth.IsFocused && !eCardCvc.IsFocused)
            {
                eCardHolder.SetFocus();
            }
        }

        void eCardYear_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                if (eCardNumber.IsFocused)
                {
                    eCardNumber.ClearFocus();
                    eCardNumber.SetCursorVisible(false);
                }
                if (eCardMonth.IsFocused)
                {
                    eCardMonth.ClearFocus();
                    eCardMonth.SetCursorVisible(false);
                }
                if (eCardHolder.IsFocused)
                {
                    eCardHolder.ClearFocus();
                    eCardHolder.SetCursorVisible(false);
                }
                if (eCardCvc.IsFocused)
                {
                    eCardCvc.ClearFocus();
                    eCardCvc.SetCursorVisible(false);
                }
            }
            eCardYear.SetCursorVisible(e.HasFocus);
            if (eCardYear.IsFocused || eCardYear.Text.Length == 0)
                return;
            else
            {
                // The current two-digit year. On blur, an unparsable year or one below it is
                // replaced by this value, so expired years are not kept.
                int year = DateTime.Now.Year - 2000;
                int cardYear;
                if (int.TryParse(eCardYear.Text, out cardYear))
                {
                    if (cardYear < year)
                        eCardYear.Text = year.ToString();
                }
                else
                {
                    eCardYear.Text = year.ToString();
                }
            }
        }

        void eCardHolder_TextChange(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Holder names stop at 26 characters. Reaching that length moves on to the CVC,
            // matching the 26-character limit used when restoring saved data.
            if (eCardHolder.Text.Length == 26 && !eCardYear.IsFocused && !eCardMonth.IsFocused && !eCardNumber.IsFocused)
            {
                eCardCvc.SetFocus();
            }
        }

        void eCardHolder_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                if (eCardNumber.IsFocused)
                {
                    eCardNumber.ClearFocus();
                    eCardNumber.SetCursorVisible(false);
                }
                if (eCardMonth.IsFocused)
                {
                    eCardMonth.ClearFocus();
                    eCardMonth.SetCursorVisible(false);
                }
                if (eCardYear.IsFocused)
                {
                    eCardYear.ClearFocus();
                    eCardYear.SetCursorVisible(false);
                }
                if (eCardCvc.IsFocused)
                {
                    eCardCvc.ClearFocus();
                    eCardCvc.SetCursorVisible(false);
                }
            }
            eCardHolder.SetCursorVisible(e.HasFocus);
        }

        void eCardCvc_TextChange(object sender, Android.Text.TextChangedEventArgs e)
        {
            // Three CVC digits finish the form, so the keyboard is hidden.
            if (eCardCvc.Text.Length == 3)
            {
                Util.HideKeyboard(this);
            }
        }

        void eCardCvc_FocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                if (eCardNumber.IsFocused)
                {
                    eCardNumber.ClearFocus();
                    eCardNumber.SetCursorVisible(false);
                }
                if (eCardMonth.IsFocused)
                {
                    eCardMonth.ClearFocus();
                    eCardMonth.SetCursorVisible(false);
                }
                if (eCardYear.IsFocused)
                {
                    eCardYear.ClearFocus();
                    eCardYear.SetCursorVisible(false);
                }
                if (eCardHolder.IsFocused)
                {
                    eCardHolder.ClearFocus();
                    eCardHolder.SetCursorVisible(false);
                }
            }
            eCardCvc.SetCursorVisible(e.HasFocus);
        }

        /// <summary>
        /// Toggles the save-card choice between Tag 0 and 1 and swaps the check image.
        /// OnlinePayCardSend reads the same Tag.
        /// </summary>
        void chkCardSave_Click(object sender, EventArgs e)
        {
            Util.HideKeyboard(this);

            if (Convert.ToInt16((sender as Button).Tag.ToString()) == 0)
            {
                (sender as Button).Tag = 1;
                imgCardSave.SetImage(Util.ResourceCheckButtonOn);
            }
            else
            {
                (sender as Button).Tag = 0;
                imgCardSave.SetImage(Util.ResourceCheckButtonOff);
            }
        }

        /// <summary>
        /// Requires a formatted 16-digit number (19 characters), a two-character month and a
        /// two-character year. Holder and CVC are passed on without checks here. The spaces are
        /// stripped before the data goes to OnlinePayCardSend.
        /// </summary>
        void btnCardSend_Click(object sender, EventArgs e)
        {
            Util.HideKeyboard(this);

            if (eCardNumber.Text.Length < 19 || eCardMonth.Text.Length < 2 || eCardYear.Text.Length < 2)
            {
                Util.ToastShow("Проверьте правильность ввода карточных данных", ToastLength.Short, this);
                return;
            }

            //Подготовка
            string card = eCardNumber.Text.Replace(" ", "");
            short month = Convert.ToInt16(eCardMonth.Text);
            short year = Convert.ToInt16(eCardYear.Text);
            string holder = eCardHolder.Text;
            string cvc = eCardCvc.Text;

            //Отправка запроса            
            OnlinePayCardSend(card, month, year, holder, cvc);
        }

        /// <summary>
        /// Called by the pay helper through ForceWebViewLoadUrl. A body makes it a POST of the
        /// UTF-8 bytes; otherwise the URL is loaded with a GET.
        /// </summary>
        private void wvPay_LoadUrl(string url, string body = null, string contentType = null)
        {
            if (body != null)
            {
                wvPay.PostUrl(url, Encoding.UTF8.GetBytes(body));
            }
            else
            {
                wvPay.LoadUrl(url);
            }
        }

        /// <summary>
        /// Stops the page and turns off start and finish tracing, so the helper's page handlers get
        /// no further events.
        /// </summary>
        private void wvPay_StopLoading()
        {
            wvPay.StopLoading();
            wvCustom.IsTracePageStarted = false;
            wvCustom.IsTracePageFinished = false;
        }

        /// <summary>
        /// Shows the card panel with back enabled. Any saved card data is restored, and an optional
        /// message is shown in a popup.
        /// </summary>
        private void StateToCard(string message = null)
        {
            isBackDisabled = false;
            //
            vCard.SetVisible(true, true);
            vWebView.SetVisible(false);
            vProcessing.SetVisible(false);
            pbSend.StopProgressBar();
            vFinish.SetVisible(false);
            //
            lblCaption.SetVisible(false, true);
            btnBack.SetVisible(true, true);

            //Прочитать предыдущие введеные данные из настроек
            //Формат хранения: Маска_карточных_данных[separator]Маска_месяца[separator]Маска_года[separator]Кладелец_карты[separator]Маска_cvc
            string cardMasks = AppSettings.OnlinePayCardHash;
            if (UtilShared.IsNotNull(cardMasks))
            {
                // RemoveEmptyEntries drops empty fields, so a saved string with an empty holder
                // yields four parts and fails the count check below. In that case nothing is
                // restored.
                string[] cardParams = cardMasks.Split(new string[] { CardMaskSeparator }, StringSplitOptions.RemoveEmptyEntries);
                if (cardParams.Length == 5)
                {
                    string mask_card = cardParams[0];
                    string mask_month = cardParams[1];
                    string mask_year = cardParams[2];
                    string holder = cardParams[3];
                    string mask_cvc = cardParams[4];
                    // Length limits match the input rules: up to 23 characters for the formatted
                    // number, 2 each for month and year, 26 for the holder and 4 for the CVC mask.
                    if (mask_card.Length <= 23 && mask_month.Length <= 2 && mask_year.Length <= 2 && holder.Length <= 26 && mask_cvc.Length <= 4)
                    {
                        eCardNumber.Text = mask_card;
                        // Month is stored as an int, so 04 was saved as 4. The leading zero is
                        // restored here.
                        eCardMonth.Text = (mask_month.Length == 1 ? "0" : "") + mask_month;
                        eCardYear.Text = mask_year;
                        eCardHolder.Text = holder;
                        // Only the CVC is left to type, since it is saved as asterisks and is not
                        // filled in.
                        eCardCvc.SetFocus();
                        Util.ShowKeyboard(this);
                    }
                }
            }

            if (eCardNumber.Text.Length == 0)
                Util.ShowKeyboard(this);

            if (!UtilShared.IsNull(message))
                ShowErrorCardBad(message);
        }

        private void ShowErrorCardBad(string message)
        {
            PopupSimpleDialog popup = new PopupSimpleDialog("Оформление", message, "OK") { Cancelable = false };
            popup.Show(this);
        }

        /// <summary>
        /// Shows the bank page in the WebView with back enabled. The helper uses this for pages
        /// that need user input.
        /// </summary>
        private void StateToWebView()
        {
            isBackDisabled = false;
            //
            vCard.SetVisible(false);
            vWebView.SetVisible(true, true);
            vProcessing.SetVisible(false);
            pbSend.StopProgressBar();
            vFinish.SetVisible(false);
            //
            lblCaption.SetVisible(false, true);
            btnBack.SetVisible(true, true);
        }

        /// <summary>
        /// Shows the spinner panel and hides back. isBackDisabled blocks the hardware back button
        /// until a later state clears it.
        /// </summary>
        private void StateToProcess()
        {
            isBackDisabled = true;
            //
            vCard.SetVisible(false);
            vWebView.SetVisible(false);
            pbSend.StartProgressBar();
            vProcessing.SetVisible(true, true);
            vFinish.SetVisible(false);
            //
            lblCaption.SetVisible(true, true);
            btnBack.SetVisible(false, true);
        }

        /// <summary>
        /// Final state: the finish panel is visible and the caption is shown instead of back.
        /// OnBackPressed now goes to the main screen.
        /// </summary>
        private void StateToComplete()
        {
            isStateComleate = true;
            Util.HideKeyboard(this);
            //
            isBackDisabled = false;
            vCard.SetVisible(false);
            vWebView.SetVisible(false);
            vProcessing.SetVisible(false);
            pbSend.StopProgressBar();
            vFinish.SetVisible(true, true);
            //
            lblCaption.Text = UtilShared.ToUpper("Заказ отправлен", AppConfig.CaptionTextUpper);
            lblCaption.SetVisible(true, true);
            btnBack.SetVisible(false, true);
            //
            llGoOrder.SetVisible(AppSettings.BonusSystem.IsActive, true);
            //
        }

        private void ShowHistoryListActivity(object sender, EventArgs e)
        {
            Intent activity = new Intent(this, typeof(TabHostForm));
            activity.PutExtra("paramShowActivity", typeof(HistoryListForm).Name);
            activity.AddFlags(ActivityFlags.ClearTop);
            this.StartActivity(activity);
            CloseForm();
        }

        /// <summary>
        /// Opens the tab host on the history screen. The entry saved for orderId is passed along
        /// when found, and ClearTop drops the activities above the tab host.
        /// </summary>
        private async void ShowHistoryActivity(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(TabHostForm));
            intent.PutExtra("paramShowActivity", typeof(HistoryForm).Name);

            // Finds a record only when SaveOrderToHistory stored one, which happens only with the
            // bonus system active.
            History history = await DatabaseHelper.GetHistoryAsync(orderId);
            if (history != null)
            {
                intent.PutExtra("paramHistory", UtilShared.Serialized(history));
            }
            intent.AddFlags(ActivityFlags.ClearTop);
            //
            this.StartActivity(intent);
            CloseForm();
        }

        /// <summary>
        /// Returns to the main product list through the tab host and closes this form.
        /// </summary>
        private void ShowMainActivity(object sender, EventArgs e)
        {
            Intent activity = new Intent(this, typeof(TabHostForm));
            activity.PutExtra("paramShowActivity", typeof(GroupListActivityGroup).Name);
            activity.AddFlags(ActivityFlags.ClearTop);
            StartActivity(activity);
            CloseForm();
        }

        /// <summary>
        /// Ends the form with a Canceled result carrying the message and whether calling the
        /// operator is suggested, so the previous form can show them. An empty message gets the
        /// generic failure text.
        /// </summary>
        private void ShowError(string message = null, bool isCall = false)
        {
            if (string.IsNullOrEmpty(message))
                message = "Не удалось отправить заказ";
            Intent intent = new Intent();
            intent.PutExtra("ResultFromActivity", "OrderSend");
            intent.PutExtra("paramMessage", message);
            intent.PutExtra("paramIsCall", isCall);
            this.SetResult(Result.Canceled, intent);
            CloseForm();
        }

        /// <summary>
        /// Starts the review form for a result. Its rating comes back to OnActivityResult under
        /// REQUESTCODE_FEEDBACK.
        /// </summary>
        private void ShowFeedbackForm()
        {
            Intent intent = new Intent(this, typeof(ReviewForm));
            StartActivityForResult(intent, REQUESTCODE_FEEDBACK, ActivityOptions.MakeCustomAnimation(this, Resource.Animation.enter, Resource.Animation.exit).ToBundle());
        }

        /// <summary>
        /// Closes only when OnlinePayFinished returns true. If a payment still needs checking,
        /// PaymentFinish runs and the form stays open.
        /// </summary>
        private async void CloseFormWithCheck(object sender, EventArgs e)
        {
            bool result = await OnlinePayFinished();
            if (result)
                CloseForm();
        }

        /// <summary>
        /// Finishes with a custom exit animation, without any payment check.
        /// </summary>
        private void CloseForm()
        {
            Finish();
            OverridePendingTransition(0, Resource.Animation.abc_popup_push);
        }

        /// <summary>
        /// Ignored while processing. After a completed order it opens the main screen instead of
        /// going back, and the closing animation is applied in both cases.
        /// </summary>
        public override async void OnBackPressed()
        {
            if (isBackDisabled)
                return;
            bool result = await OnlinePayFinished();
            if (result)
            {
                if (isStateComleate)
                    ShowMainActivity(null, null);
                else
                    base.OnBackPressed();
                OverridePendingTransition(0, Resource.Animation.abc_popup_push);
            }
        }

        /// <summary>
        /// Runs the payment check even when the form was closed by CloseForm or ShowError, so the
        /// helper's timer is cancelled or its payment finished.
        /// </summary>
        protected override async void OnDestroy()
        {
            base.OnDestroy();
            await OnlinePayFinished();
        }

        /// <summary>
        /// Sets fixed texts, fonts and colours. It chooses caption or back button by payment type
        /// and then starts sending.
        /// </summary>
        private void OnCreateView()   //Создание View
        {
            imgCaptionBG.SetVisible(AppConfig.CaptionImageBG, true);
            //
            btnBack.SetText(UtilShared.ToUpper("Отправка заказа", AppConfig.CaptionTextUpper));
            lblCaption.Text = UtilShared.ToUpper("Отправка заказа", AppConfig.CaptionTextUpper);
            lblProcessingTitle.Text = "Подождите, идет отправка заказа…";
            lblFinishTitle.Text = "Ваш заказ успешно принят";
            lblAddressTitle.Text = "Адрес";
            lblSumTitle.Text = "Сумма заказа";
            lblSumBonusTitle.Text = "Оплачено бонусами";
            lblSumCardTitle.Text = "Оплачено картой";
            // The suffix only appears when both Google Pay parameters are present.
            if (UtilShared.IsNotNull(googlePayGateway) && UtilShared.IsNotNull(googlePayMerchantId))
                lblSumCardTitle.Text += string.Format(" ({0})", "Google Pay");
            lblSumCashTitle.Text = "К оплате";
            lblPayed.Text = "Заказ оплачен";
            lblOrderIsChanged.Text = "В заказе произошли изменения. Для просмотра изменений пройдите в карточку заказа";
            btnMain.SetText("На главную".ToUpper());
            btnGoOrder.SetText("К заказу".ToUpper());
            lblBefitProgramTitle.SetText("Состав");
            //
            Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, lblCaption, btnBack);
            Util.SetTextFontBold(lblNumber);
            Util.SetTextFontBold(AppConfig.FontSizeLarge, lblSumCash);
            Util.SetTextFontBold(AppConfig.FontSizeMedium, lblSumCashTitle, lblPayed);
            Util.SetTextFont(AppConfig.FontSizeLarge, lblProcessingTitle, lblFinishTitle, lblSum, lblPayed);
            Util.SetTextFont(AppConfig.FontSizeMedium, lblAddressTitle, lblDateDelivery, lblAddress, lblSumTitle, lblSumBonus, lblSumCard, lblType, lblBefitProgramTitle, lblBefitProgram);
            Util.SetTextFont(AppConfig.FontSizeSmall, lblSumBonusTitle, lblSumCardTitle, lblComm, btnMain, btnGoOrder);
            Util.SetTextFont(AppConfig.FontSizeListItemDesc, lblDate);
            Util.SetTextFont(AppConfig.FontSizeSmall, lblOrderIsChanged);
            //
            Util.SetTextColor(AppColor.CaptionText, lblCaption, btnBack);
            Util.SetTextColor(AppColor.FormText, lblProcessingTitle, lblFinishTitle, lblNumber, lblAddressTitle, lblDate, lblType,
                                            lblAddress, lblBefitProgramTitle, lblBefitProgram, lblComm, lblSumTitle);
            Util.SetTextColor(AppColor.Price, lblSum);
            Util.SetTextColor(AppColor.Bonus, lblSumBonusTitle, lblSumBonus);
            Util.SetTextColor(AppColor.Card, lblSumCardTitle, lblSumCard);
            Util.SetTextColor(AppColor.Discount, lblSumCashTitle, lblSumCash);
            Util.SetTextColor(AppColor.WarningText, lblOrderIsChanged);

            // Card panel labels and styles are skipped when the online pay type is Test.
            if (AppConfig.External.OnlinePayType != OnlinePayType.Test)
            {
                //
                lblCardNumber.Text = "Номер карты"; //Маска=0000 0000 0000 0000
                lblCardMonth.Text = "Месяц";        //Маска=00
                lblCardYear.Text = "Год";           //Маска=00
                lblCardHolder.Text = "Владелец карты";
                chkCardSave.Text = "Сохранить данные карты";
                btnCardSend.SetText("Оплатить".ToUpper());
                //
                Util.SetTextFontBold(AppConfig.FontSizeLarge, lblCardTitle);
                Util.SetTextFont(AppConfig.FontSizeSmall, lblCardNumber, lblCardMonth, lblCardYear, lblCardHolder, lblCardCvc);
                Util.SetTextFont(AppConfig.FontSizeLarge, eCardNumber, eCardMonth, eCardYear, eCardHolder, eCardCvc, chkCardSave);
                Util.SetTextFont(AppConfig.FontSizeSmall, btnCardSend);
                //
                Util.SetTextColor(AppColor.Card, lblCardTitle);
                Util.SetTextColor(AppColor.FormText, lblCardNumber, lblCardMonth, lblCardYear, lblCardHolder, lblCardCvc,
                    eCardNumber, eCardMonth, eCardYear, eCardHolder, eCardCvc, chkCardSave);
            }

            // Cash flows show the caption. Online flows show the back button, so the customer can
            // leave during payment.
            lblCaption.SetVisible(paymentTypeCode != AppConfig.External.OnlinePayTypeCode, true);
            btnBack.SetVisible(!lblCaption.GetVisible(), true);
            vWebView.SetVisible(true, true);

            // Started without awaiting, so OnCreateView returns while the request is prepared and
            // sent.
            PrepareSendOrderAsync();
        }

        /// <summary>
        /// Builds the request and lets the server check it when SendOrderBiz is on. It then either
        /// sends the order or sets up the online payment that sends it after paying.
        /// </summary>
        private async Task PrepareSendOrderAsync()
        {
            //Подготовка - начало
            StateToProcess();

            OrderRequest orderRequest = PrepareOrderRequest();
            // PrepareOrderRequest has already called ShowError in this case.
            if (orderRequest == null)
            {
                return;     //Неудачная подготовка данных для отправки заказа      
            }

            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListOrderSendPrepare)
            {
                Metrica.EventSendOrderPrepare(AppSettings.OwnerPhoneFull, string.Empty, orderRequest.Order.FullSum, orderRequest.Discount, orderRequest.Bonus, orderRequest.Order.IsSelfService, paymentTypeCode, orderRequest.IsBonus);
            }

            if (AppConfig.External.SendOrderBiz)
            {
                // Each rejection ends the flow through ShowError. The custom and stop-list cases
                // need a problem text, and the work-time case uses a fixed message.
                CheckCreateOrderResult checkCreateOrderResult = await ApiDeliveryWorker.CheckCreateOrderAsync(orderRequest);
                if (checkCreateOrderResult != null)
                {
                    if (checkCreateOrderResult.ResultState == ResultState.Custom && UtilShared.IsNotNull(checkCreateOrderResult.Problem))
                    {
                        ShowError(checkCreateOrderResult.Problem);
                        return;
                    }
                    if (checkCreateOrderResult.ResultState == ResultState.RejectByWorkTime)
                    {
                        ShowError("К сожалению заведение уже закрыто. Доставка невозможна");
                        return;
                    }
                    if (checkCreateOrderResult.ResultState == ResultState.RejectByMinSum)
                    {
                        ShowError(checkCreateOrderResult.Problem);
                        return;
                    }
                    if (checkCreateOrderResult.ResultState == ResultState.RejectByStopList && UtilShared.IsNotNull(checkCreateOrderResult.Problem))
                    {
                        ShowError(checkCreateOrderResult.Problem);
                        return;
                    }
                    // The server can replace the customer and the order type before the order is
                    // sent.
                    if (checkCreateOrderResult.Customer != null)
                    {
                        orderRequest.Customer = checkCreateOrderResult.Customer;
                    }
                    if (checkCreateOrderResult.OrderTypeId != null)
                    {
                        orderRequest.Order.OrderTypeId = checkCreateOrderResult.OrderTypeId;
                    }
                }

                // When the server assigns a different delivery terminal, the request switches to
                // it. The terminal name is looked up in the cached terminal list and left
                // unchanged if none matches.
                if (checkCreateOrderResult != null && checkCreateOrderResult.DeliveryRestriction?.DeliveryTerminalId != null &&
                    checkCreateOrderResult.DeliveryRestriction.DeliveryTerminalId != orderRequest.DeliveryTerminalId)
                {
                    orderRequest.DeliveryTerminalId = checkCreateOrderResult.DeliveryRestriction.DeliveryTerminalId;
                    IEnumerable<DeliveryTerminal> terminalList = (await DatabaseHelper.GetTerminalListAsync())?.Where(x => x.Id == orderRequest.DeliveryTerminalId);
                    if (terminalList != null && terminalList.Any())
                    {
                        orderRequest.DeliveryRestaurantName = terminalList.First().Name;
                    }
                }
            }

            // No payment items means nothing is left to pay. Example: FullSum 500, Bonus 300 and
            // Discount 200 leave 0, so even an online order is sent without a card payment.
            if (paymentTypeCode != AppConfig.External.OnlinePayTypeCode || orderRequest.Order.PaymentItems == null || orderRequest.Order.PaymentItems.Count == 0)   //Оплата наличными
            {
                CreateOrder(orderRequest);
            }
            else                                                                        //Оплата картой
            {
                //Оплата заказа
                lblCaption.Text = UtilShared.ToUpper("Оплата заказа", AppConfig.CaptionTextUpper);
                // PrepareOrderRequest adds the payment item with paymentTypeCode, so it is
                // expected here; a missing item ends the flow.
                int index = orderRequest.Order.PaymentItems.FindIndex(x => x.PaymentType.Code == paymentTypeCode);
                if (index < 0)
                {
                    ShowError();
                    return;
                }
                // Payment id: the current time in general format followed by the customer's phone.
                string id = string.Format("{0} {1}", DateTime.Now.ToString("G"), orderRequest.Customer.Phone);
                decimal paySumDec = orderRequest.Order.PaymentItems[index].Sum;
                lblCardTitle.Text = string.Format("К оплате {0}", UtilShared.ToCurrencyStr(paySumDec, true));
                // The configured online pay type chooses the helper. Every branch except
                // CloudPayments also passes the rebill id and the save-card choice; an unknown
                // type ends with an error.
                switch (AppConfig.External.OnlinePayType)
                {
                    case OnlinePayType.CloudPayments:
                        payHelper = new CloudPaymentsHelper(id, paySumDec, orderRequest);
                        break;
                    case OnlinePayType.Tinkoff:
                        payHelper = new TinkoffHelper(id, paySumDec, cardOnlineRebillId, saveCardOnline, orderRequest);
                        break;
                    case OnlinePayType.Bepaid:
                        payHelper = new BepaidHelper(id, paySumDec, cardOnlineRebillId, saveCardOnline, orderRequest);
                        break;
                    case OnlinePayType.Sberbank:
                        payHelper = new SberbankHelper(id, paySumDec, cardOnlineRebillId, saveCardOnline, orderRequest);
                        break;
                    case OnlinePayType.Paysera:
                        payHelper = new PayseraHelper(id, paySumDec, cardOnlineRebillId, saveCardOnline, orderRequest);
                        break;
                    case OnlinePayType.YandexKassa:
                        payHelper = new YandexKassaHelper(id, paySumDec, cardOnlineRebillId, saveCardOnline, orderRequest);
                        break;
                    case OnlinePayType.Ecommpay:
                        payHelper = new EcommpayHelper(id, paySumDec, cardOnlineRebillId, saveCardOnline, orderRequest);
                        break;
                    default:
                        ShowError("Платеж банковской картой невозможен");
                        return;
                }
                // Page events go to the helper, and the helper's Force events call back into this
                // form's WebView and panel methods. These links are the only way the helper drives
                // the screen.
                wvCustom.PageStarted -= payHelper.OnPageStarted;
                wvCustom.PageStarted += payHelper.OnPageStarted;
                wvCustom.PageFinished -= payHelper.OnPageFinished;
                wvCustom.PageFinished += payHelper.OnPageFinished;
                //
                payHelper.ForceWebViewStopLoading -= wvPay_StopLoading;
                payHelper.ForceWebViewStopLoading += wvPay_StopLoading;
                payHelper.ForceWebViewLoadUrl -= wvPay_LoadUrl;
                payHelper.ForceWebViewLoadUrl += wvPay_LoadUrl;
                payHelper.ForceStateToCard -= StateToCard;
                payHelper.ForceStateToCard += StateToCard;
                payHelper.ForceStateToProcess -= StateToProcess;
                payHelper.ForceStateToProcess += StateToProcess;
                payHelper.ForceStateToWebView -= StateToWebView;
                payHelper.ForceStateToWebView += StateToWebView;
                //
                //Платеж завершен - отправляем заказ с данными платежа
                void payHelper_OnComplete(string payOrderId, bool isConfirmed)
                {
                    // Runs when the helper reports a finished payment. The payment id is stored,
                    // and unless config hides it for confirmed payments, it is appended to the
                    // comment, with an explicit not-confirmed note otherwise. Then the order is
                    // sent.
                    orderRequest.OnlinePayOrderId = payOrderId;
                    orderRequest.IsOnlinePayConfirmed = isConfirmed;
                    orderRequest.IsGooglePay = UtilShared.IsNotNull(googlePayGateway) && UtilShared.IsNotNull(googlePayMerchantId);
                    if (!AppConfig.External.CommentPayOnlineIdHidden || !isConfirmed)
                    {
                        // A ". " separator is only added when a comment already exists.
                        orderRequest.Order.Comment += !UtilShared.IsNull(orderRequest.Order.Comment) ? ". " : string.Empty;
                        orderRequest.Order.Comment += string.Format(isConfirmed ? "Онлайн-платеж {0}" : "Онлайн-платеж {0} НЕ ПОДТВЕРЖДЕН!!!", payOrderId);
                    }
                    CreateOrder(orderRequest);
                }
                // Helper errors end the form through ShowError with the helper's message.
                payHelper.OnError -= ShowError;
                payHelper.OnError += ShowError;
                payHelper.OnComplete -= payHelper_OnComplete;
                payHelper.OnComplete += payHelper_OnComplete;
                //
                if (UtilShared.IsNotNull(googlePayMerchantId))
                {
                    GooglePayInit(orderRequest);    //Форма Google Pay откроется автоматически
                }
                else
                {
                    payHelper.Register();           //Открытие формы банковской карты
                }
            }
        }

        /// <summary>
        /// Encrypts the card data joined by CardMaskSeparator and passes it to the helper. It
        /// returns at once when no helper exists.
        /// </summary>
        private void OnlinePayCardSend(string card, int month, int year, string holder, string cvc)
        {
            if (payHelper == null)
                return;

            string paymentHash;
            try
            {
                paymentHash = AesCrypt.EncryptString($"{card}{CardMaskSeparator}{month}{CardMaskSeparator}{year}{CardMaskSeparator}{holder}{CardMaskSeparator}{cvc}");
            }
            catch
            {
                ShowError("Платеж банковской картой невозможен");
                return;
            }
            // When saving is chosen, the same format is stored with the CVC replaced by asterisks
            // of equal length, e.g. 123 becomes ***. Month and year are ints here, so 04 is stored
            // as 4.
            if (Convert.ToInt16(chkCardSave.Tag.ToString()) == 1)     //Данные карты сохраняются по выбору пользователя, без CVC
                AppSettings.OnlinePayCardHash = $"{card}{CardMaskSeparator}{month}{CardMaskSeparator}{year}{CardMaskSeparator}{holder}{CardMaskSeparator}{new string('*', cvc.Length)}";
            payHelper.Register(paymentHash);
        }

        /// <summary>
        /// Returns false when the helper needs a check, after awaiting PaymentFinish, so callers
        /// keep the form open. Otherwise it cancels the payment timer, drops the helper and returns
        /// true; without a helper it returns true.
        /// </summary>
        private async Task<bool> OnlinePayFinished()     //return: true - продолжать, false - произошла ошибка
        {
            if (payHelper != null)      //Произошла ошибка или пользователь прекратил обработку заказа
            {
                if (payHelper.IsCheckRequired)
                {
                    await payHelper.PaymentFinish();
                    return false;
                }
                payHelper.CancelTimerPaymentFlow();
                payHelper = null;
            }
            return true;
        }

        /// <summary>
        /// Sends the order, then decides between an error close and the finish screen. Email is
        /// used as a fallback or mandatory channel.
        /// </summary>
        private async void CreateOrder(OrderRequest orderRequest)
        {
            lblCaption.Text = UtilShared.ToUpper("Отправка заказа", AppConfig.CaptionTextUpper);
            //
            ApiDeliveryWorker.State state = ApiDeliveryWorker.State.Register;
            string status = "Не отправлен";
            bool isSendResult = false;
            ApiDeliveryWorker.CreateOrderResponse result = await ApiDeliveryWorker.CreateOrderAsync(orderRequest);

            if (result != null)
            {
                orderInfo = result.OrderInfo;
                // A server message for the owner is carried in RestoException, which also goes
                // into the email and the history.
                if (UtilShared.IsNotNull(result.OwnerMessage))
                    orderRequest.RestoException = result.OwnerMessage;
                isSendResult = result.ErrorCode == ApiDeliveryWorker.ErrorCode.Success;
                if (isSendResult)
                {
                    state = result.State;
                    status = result.Status;
                }
            }

            // A paid order that failed to send ends here. A null response leaves the money state
            // unknown and suggests calling the operator; a voided payment means the money is
            // returned.
            if (orderRequest.OnlinePayOrderId != null && !isSendResult)
            {
                if (result == null || result.OnlinePayIsVoid)
                {
                    if (result == null)
                    {
                        ShowError("Не удалось отправить заказ. Для отмены платежа и возврата денежных средств необходимо связаться с оператором", true);
                    }
                    else
                    {
                        ShowError("Не удалось отправить заказ. Денежные средства будут возвращены на карту");
                    }
                    return;
                }
            }
            // A server display message ends the flow even after a successful send.
            if (result != null && UtilShared.IsNotNull(result.DisplayMessage))
            {
                ShowError(result.DisplayMessage);
                return;
            }

            // With the mandatory email setting, the email result alone decides success. Otherwise
            // email only matters after an API failure, and either channel succeeding counts.
            // Example: API ok, email mandatory and failing gives false.
            if (!isSendResult || AppConfig.External.SendEmailAllOrderRequired)
            {
                //Отправка письма - начало
                EmailHelper emailHelper = new EmailHelper();
                bool isSendResultEmail = await emailHelper.SendOrderEmail(orderRequest, orderInfo);
                if (AppConfig.External.SendEmailAllOrderRequired)  //Обязательно отправлять e-mail
                    isSendResult = isSendResultEmail;
                else                                            //Отправка при неуспешной отправке по api или websocket
                    isSendResult |= isSendResultEmail;
                //Отправка письма - окончание
            }
            if (!isSendResult)
            {
                // The failure report includes the whole serialized request and order info.
                ApiDeliveryWorker.SendError("Не удалось отправить заказ ни в один канал!!!", new string[] { className, "CreateOrder", "orderRequest: " + JsonConvert.SerializeObject(orderRequest), "orderInfo: " + JsonConvert.SerializeObject(orderInfo) });

                // A live payment (not voided) with a failed send asks the customer to call about a
                // refund.
                if (orderRequest.OnlinePayOrderId != null && result != null && !result.OnlinePayIsVoid)
                {
                    ShowError("Не удалось отправить заказ. Для отмены платежа и возврата денежных средств необходимо связаться с оператором", true);
                }
                else
                {
                    ShowError("Не удалось отправить заказ", true);
                }

                return;
            }

            SaveOrderToHistory(orderRequest, state, status, result != null && result.OrderIsChanged);
        }

        /// <summary>
        /// Stores history, fills the finish panel from the request and the server info, then resets
        /// basket and order settings. It may also schedule the feedback prompt.
        /// </summary>
        private async void SaveOrderToHistory(OrderRequest orderRequest, ApiDeliveryWorker.State state, string status, bool orderIsChanged)
        {
            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListOrderSend)
            {
                Metrica.EventSendOrder(AppSettings.OwnerPhoneFull, orderInfo?.Number ?? string.Empty, orderRequest.Order.FullSum, orderRequest.Discount, orderRequest.Bonus, orderRequest.Order.IsSelfService, paymentTypeCode, orderRequest.IsBonus);
            }

            History history = new History(orderRequest);
            history.State = state;
            history.Status = status;
            //Каждый раз надо записывать
            await history.UpdateSavedProperties(orderInfo);
            if (AppSettings.BonusSystem.IsActive)
            {
                List<History> historyList = DatabaseHelper.GetHistoryList(true);
                historyList.Add(history);
                DatabaseHelper.SaveHistoryList(historyList);
            }

            // Register means the server did not confirm the order. The not-confirmed message gets
            // the organization phone in place of {Phone} when one is known.
            if (history.State == ApiDeliveryWorker.State.Register)
            {
                if (!string.IsNullOrEmpty(AppSettings.OrganizationPhone))
                {
                    lblFinishTitle.Text = AppConfig.External.CreateOrderResultNotConfirmedMessagePhone.Replace("{Phone}", AppSettings.OrganizationPhone);
                }
                else
                {
                    lblFinishTitle.Text = AppConfig.External.CreateOrderResultNotConfirmedMessage;
                }
            }
            else
            {
                if (orderRequest.Order.IsSelfService)
                {
                    lblFinishTitle.Text = orderRequest.IsManualDeliveryDate ? AppConfig.External.CreatePrepareOrderResultSelfServiceConfirmedMessage : AppConfig.External.CreateOrderResultSelfServiceConfirmedMessage;
                }
                else
                {
                    // Wait time comes from the server, or 60 minutes without it. Example: 45 gives
                    // "45 мин"; 90 becomes 1 h 30 min via DateTime.MinValue.AddMinutes, giving "1
                    // ч 30 мин"; zero or less leaves it empty.
                    int duration = orderInfo != null ? orderInfo.DurationInMinutes : 60;
                    string timeStr = string.Empty;
                    if (duration > 0 && duration < 60)
                    {
                        timeStr =  duration + " " + "мин".ToLower();
                    }
                    else if (duration >= 60)
                    {
                        DateTime timeInfo = DateTime.MinValue.AddMinutes(duration);
                        timeStr = timeInfo.Hour + " " + "ч".ToLower();
                        if (timeInfo.Minute > 0)
                        {
                            timeStr += " " + timeInfo.Minute + " " + "мин".ToLower();
                        }
                    }
                    // Prepared orders with a chosen date use their own message. When it is empty,
                    // the self-service confirmed message is used instead.
                    if (!orderRequest.IsManualDeliveryDate)
                    {
                        lblFinishTitle.Text = AppConfig.External.CreateOrderResultConfirmedMessage.Replace("{Time}", timeStr);
                    }
                    else
                    {
                        lblFinishTitle.Text = UtilShared.IsNull(AppConfig.External.CreatePrepareOrderResultConfirmedMessage) ? AppConfig.External.CreateOrderResultSelfServiceConfirmedMessage : AppConfig.External.CreatePrepareOrderResultConfirmedMessage;
                    }
                }
            }
            //
            number = orderInfo == null ? string.Empty : orderInfo.Number;
            lblNumber.SetVisible(!UtilShared.IsNull(number), true);
            lblNumber.Text = number;
            lblDate.Text = orderRequest.Order.DateCreate.ToString("dd.MM.yyyy HH:mm");
            lblType.Text = isSelfService ? (isSelfInside ? configExternal.SelfServiceInsideText : "С собой") : "Доставка";
            DateTime deliveryTime = DateTime.MinValue;
            // Delivery time comes from the server when given, then from Order.Date, then from the
            // creation time. The "~" marks it as approximate when configured.
            if (orderInfo != null && orderInfo.DeliveryDate != null)
            {
                deliveryTime = orderInfo.DeliveryDate.Value;
            }
            else
            if (!DateTime.TryParse(orderRequest.Order.Date, out deliveryTime))
            {
                deliveryTime = orderRequest.Order.DateCreate;
            }
            lblDateDelivery.Text = string.Format("{0} {1}{2}", deliveryTime.ToString("dd.MM.yyyy"), (AppConfig.OrderSendFormDeliveryTimeApproximately ? "~" : " "), deliveryTime.ToString("HH:mm"));
            lblAddressTitle.Text = isSelfService ? "Точка" : "Адрес";
            // Self-service shows the pickup point name instead of an address.
            if (isSelfService)
            {
                lblAddress.SetText(history.OrderRequest.DeliveryRestaurantName);
            }
            else if (orderRequest.Order.Address != null)
                lblAddress.Text = orderRequest.Order.Address.Name;
            lblAddressTitle.SetVisible(lblAddress.IsVisible(), true);
            //
            lblSum.Text = UtilShared.ToCurrencyStr(orderRequest.Order.FullSum - orderRequest.Discount, true);
            if (orderRequest.IsBonus && orderRequest.Bonus > decimal.Zero)
            {
                lblSumBonusTitle.SetVisible(true, true);
                lblSumBonus.SetVisible(true, true);
                lblSumBonus.Text = UtilShared.ToCurrencyStr(orderRequest.Bonus, true);
                bonusDivider.SetVisible(true, true);
            }
            else
            {
                lblSumBonusTitle.SetVisible(false, true);
                lblSumBonus.SetVisible(false, true);
                bonusDivider.SetVisible(false, true);
            }
            if (orderRequest.Order.PaymentItems != null && orderRequest.Order.PaymentItems.Count > 0)
            {
                // The card row needs both an online payment item and a payment id, so an unpaid
                // online item shows no card amount.
                if (orderRequest.Order.PaymentItems.FindIndex(x => x.PaymentType.Code == AppConfig.External.OnlinePayTypeCode) >= 0 &&
                    !UtilShared.IsNull(orderRequest.OnlinePayOrderId))
                {
                    lblSumCard.Text = UtilShared.ToCurrencyStr(orderRequest.Order.PaymentItems.Where(x => x.PaymentType.Code == AppConfig.External.OnlinePayTypeCode).Sum(y => y.Sum), true);
                    lblSumCardTitle.SetVisible(true, true);
                    lblSumCard.SetVisible(true, true);
                    cardDivider.SetVisible(true, true);
                }
                else
                {
                    lblSumCardTitle.SetVisible(false, true);
                    lblSumCard.SetVisible(false, true);
                    cardDivider.SetVisible(false, true);
                }
            }
            else
            {
                lblSumCardTitle.SetVisible(false, true);
                lblSumCard.SetVisible(false, true);
                cardDivider.SetVisible(false, true);
            }
            // Only CASH or CARD items mean money is still owed on receipt. The row then shows full
            // sum minus discount and bonus, and otherwise the paid label replaces it.
            decimal paySumDec = orderRequest.Order.PaymentItems == null ? 0 : orderRequest.Order.PaymentItems.Where(x => x.PaymentType.Code == "CASH" || x.PaymentType.Code == "CARD").Sum(y => y.Sum);
            if (paySumDec > 0)
            {
                lblSumCash.Text = UtilShared.ToCurrencyStr(orderRequest.Order.FullSum - orderRequest.Discount - orderRequest.Bonus, true);
            }
            lblSumCashTitle.SetVisible(paySumDec > 0, true);
            lblSumCash.SetVisible(lblSumCashTitle.GetVisible(), true);
            lblPayed.SetVisible(!lblSumCashTitle.GetVisible(), true);

            vBefitProgram.SetVisible(AppConfig.AppType == "befit", true);
            lblBefitProgram.Text = orderRequest?.Order?.Items?.First()?.Name;
            //
            lblComm.SetVisible(!UtilShared.IsNull(orderRequest.Order.CommentOriginal), false);
            lblComm.Text = orderRequest.Order.CommentOriginal;
            //
            lblOrderIsChanged.SetVisible(btnGoOrder.IsVisible() & orderIsChanged, true);

            lblDate.SetVisible(AppConfig.OrderSendFormShowCreateDate, true);

            // The panels switch only after every label is filled.
            StateToComplete();
            //
            //Очищаем корзину
            DatabaseHelper.ClearBasket();
            if (configExternal.FreeProductAddBasketAuto)
                DatabaseHelper.ClearRejectFreeProduct();
            //
            //Очещаем комментарий
            AppSettings.OrderComment = string.Empty;
            AppSettings.PromoCode = string.Empty;
            //
            //Событие об очистке корзины
            Extension.RaiseEventChangeBasket(this, null, false);

            // When an order type is required, it is reset to None, so the next order asks again.
            if (configExternal.OrderTypeRequired)
            {
                AppSettings.OrderTypeActive = OrderTypeEnum.None;
                AppDelegate.Sender?.RaiseEventChangeOrderType();
            }

            AppSettings.OwnerIsInit = true;

            // The prompt needs an order number source, a positive pause and no earlier rating.
            if (orderInfo != null && configExternal.FeedbackAfterOrderSendPause > 0 && !AppSettings.IsFeedbackAfterOrderSend)
            {
                ShowFeedback();
            }
        }

        /// <summary>
        /// Waits the configured seconds, then offers to rate the app. Ok opens the review form, and
        /// "No, thanks" sets the flag false. The third button has no handler.
        /// </summary>
        private async void ShowFeedback()
        {
            await Task.Delay(TimeSpan.FromSeconds(configExternal.FeedbackAfterOrderSendPause));

            void popupFeedback_CancelClick()
            {
                AppSettings.IsFeedbackAfterOrderSend = false;
            }

            PopupSimpleDialog popupFeedback = new PopupSimpleDialog("Оценить приложение", "Оцените наше приложение. Нам важно ваше мнение", "Оценить", "Нет, спасибо", "Напомнить позже");
            popupFeedback.OkClick -= ShowFeedbackForm;
            popupFeedback.OkClick += ShowFeedbackForm;
            popupFeedback.CancelClick -= popupFeedback_CancelClick;
            popupFeedback.CancelClick += popupFeedback_CancelClick;
            popupFeedback.Show(this);
        }

        /// <summary>
        /// Records that feedback was given. Ratings above 3 then offer the app store review page,
        /// and lower ratings end here.
        /// </summary>
        private void ShowFeedbackMarket(int rate)
        {
            AppSettings.IsFeedbackAfterOrderSend = true;

            if (rate > 3)
            {
                PopupSimpleDialog popup = new PopupSimpleDialog("Оставить отзыв", UtilShared.ToFormat("Благодарим за вашу оценку! Оставьте отзыв в {0}", AppConstant.IsOs ? "App Store" : "Google Play"), "Оставить отзыв", "Нет, спасибо");
                popup.OkClick -= popup_OkClick;
                popup.OkClick += popup_OkClick;

                void popup_OkClick()
                {
                    // The store link comes from the app store detected for this device. Nothing
                    // opens when no link is found.
                    string link = UtilShared.GetUpdateLink(Util.GetAppStore(this));
                    if (UtilShared.IsNull(link)) return;
                    Util.OpenAppByUrl(link, this);
                }
                popup.Show(this);
            }
        }

        /// <summary>
        /// Builds the OrderRequest from the fields and the basket. It returns null after ShowError
        /// when there are no items.
        /// </summary>
        private OrderRequest PrepareOrderRequest()
        {
            OrderRequest orderRequest = new OrderRequest();

            Guid? terminalId = null;
            if (!isSelfService && address != null)
            {
                // An unnamed address gets a name built from its parts before it is sent.
                if (UtilShared.IsNull(address.Name))
                {
                    address.InitName(true);
                }
                // The address id and name are kept together, so the address can be restored by
                // name when the id is not in the cache.
                if (address.LocalId.HasValue)       //Адреса в настройку запишем, после того как получим снапшот адреса с сервера
                {
                    AppSettings.AddressId = new Guid(address.LocalId.ToString());
                    AppSettings.AddressName = address.Name; //Запишем имя адреса вместе с ID, в дальнейшем это позволит восстановить адрес если ID не будет найден в кэше
                }
            }
            if (isTerminal)
            {
                terminalId = terminal.Id;
            }

            // Without the bonus system, the phone and name from the previous form are saved first.
            // The customer below then reads them back from AppSettings.
            if (!AppSettings.BonusSystem.IsActive)
            {
                AppSettings.OwnerPhone = phone;
                AppSettings.OwnerName = name;
            }

            orderRequest.Customer = new Customer { Phone = AppSettings.OwnerPhoneFull, Name = AppSettings.OwnerName, Email = AppSettings.BonusSystem.Email };

            if (AppSettings.BonusSystem.Birthday != null)
                orderRequest.Customer.BirthdayStr = string.Format("{0:yyyy-MM-dd}", AppSettings.BonusSystem.Birthday);

            if (AppSettings.BonusSystem.IsActive)
                orderRequest.Customer.Id = AppSettings.BonusSystem.CustomerId;

            if (basketList == null || basketList.Count == 0)
            {
                basketList = DatabaseHelper.GetBasketList();   //Проверяем, что корзина не пуста
            }

            decimal fullSum = 0;
            List<OrderItem> items = new List<OrderItem>();
            // Amount is count times WeightScale. Sum is the terminal price times Amount, so a
            // price of 200 with count 2 and scale 1 gives Amount 2 and Sum 400. fullSum adds the
            // basket's own item Sum instead.
            foreach (Basket item in basketList)
            {
                OrderItem product = new OrderItem
                {
                    Id = item.Product.Id,
                    OrderItemId = item.Id,
                    Code = item.Product.Code ?? string.Empty,
                    Category = item.Product.Category ?? string.Empty,
                    Name = item.Product.Name,
                    Amount = item.Count * item.Product.WeightScale,
                    Modifiers = item.ModifierList,
                };
                product.Sum = item.Product.GetPriceByTerminal() * product.Amount;   //не кладем item.Sum т.к. в один продукт могут лежать разные модификаторы
                if (item.Product?.VatCode != null)
                {
                    product.VatCode = item.Product.VatCode;
                }
                items.Add(product);
                fullSum += item.Sum;
            }
            if (items == null || items.Count == 0)
            {
                ApiDeliveryWorker.SendError("Exception. Отсутствуют блюда для отправки заказа", new string[] { className + "OnCreate" });
                ShowError("Не удалось отправить заказ");
                return null;
            }

            // A new id per build also becomes Order.ExternalId and the key for the history lookup.
            orderId = Guid.NewGuid();           //Идентификатор заказа

            Order order = new Order
            {
                ExternalId = orderId,   //Для обработки ошибок
                FullSum = fullSum,
                Phone = AppSettings.OwnerPhoneFull,
                DateCreate = DateTime.Now,
                Items = items,
                //Date заполняем ниже
                IsSelfService = isSelfService,
                OrderType = OrderType.DeliveryOrder,
                PersonsCount = personsCount,
                Comment = comment,
            };
            // The delivery charge becomes an item with Amount 1, flagged IsDeliveryService, and
            // raises the full sum by its price.
            if (deliveryServiceProduct != null && deliveryServiceProduct.ProductSum > 0)
            {
                fullSum += deliveryServiceProduct.ProductSum;
                order.FullSum = fullSum;
                order.Items.Add(new OrderItem
                {
                    Id = deliveryServiceProduct.ProductId,
                    Code = deliveryServiceProduct.ProductCode,
                    Category = deliveryServiceProduct.ProductCategory,
                    Sum = deliveryServiceProduct.ProductSum,
                    Name = deliveryServiceProduct.ProductName,
                    Amount = 1,
                    IsDeliveryService = true,
                    OrderItemId = deliveryServiceProduct.ProductId,
                });
            }
            // The zzz specifier adds the local UTC offset to the delivery date.
            order.Date = string.Format("{0:yyyy-MM-dd HH:mm:ss zzz}", deliveryDate);
            // Kept before any online payment note is appended to Comment, so the finish screen can
            // show the customer's text alone.
            order.CommentOriginal = order.Comment;
            orderRequest.Order = order;

            orderRequest.IsManualDeliveryDate = isManualDeliveryDate;

            if (isTerminal)
            {
                orderRequest.DeliveryTerminalId = terminalId;
                orderRequest.DeliveryRestaurantName = terminal.Name;
            }

            if (!isSelfService && address != null)
            {
                order.Address = address;
                order.AddressTemp = address;
            }
            else
            {
                // Self-service and missing addresses send an Address with an empty name instead of
                // null.
                order.Address = new Address { Name = "" };
            }

            if (promocodeApplies && AppConfig.External.PromoCodeAvailable)
            {
                orderRequest.PromoCode = AppSettings.PromoCode;
            }

            // Discount and bonus start at zero and are only set from a check-in result.
            orderRequest.BonusPaymentList = null;
            orderRequest.Discount = 0;
            if (checkinResult != null)
            {
                int decimalPlaces = AppConfig.External.BonusDecimalPlaces;
                decimal orderItemDiscountSumm = 0;
                if (checkinResult.OrderItemList != null)
                {
                    // Each check-in item sets the discount on the first order item with the same
                    // OrderItemId, after UtilShared.RoundFloor with BonusDecimalPlaces. The total
                    // of those discounts is orderRequest.Discount.
                    foreach (OrderItem iItem in checkinResult.OrderItemList)
                    {
                        foreach (OrderItem oItem in orderRequest.Order.Items)
                        {
                            if (oItem.OrderItemId == iItem.OrderItemId)
                            {
                                oItem.Discount = UtilShared.RoundFloor(iItem.Discount, decimalPlaces);
                                orderItemDiscountSumm += oItem.Discount;
                                break;
                            }
                        }
                    }
                }
                orderRequest.Discount = orderItemDiscountSumm;
                //
                //Группировка списка бонусных кошельков
                if (bonusPaymentList != null && bonusPaymentList.Any())
                {
                    // The bonus wallets are copied into a new list, and Bonus is their total.
                    // IsBonus below is true only when this list was built.
                    orderRequest.BonusPaymentList = new List<WalletCodeInfo>();
                    foreach (WalletCodeInfo item in bonusPaymentList)
                    {
                        orderRequest.BonusPaymentList.Add(item);
                    }
                    orderRequest.Bonus = bonusPaymentList.Sum(b => b.Sum);
                }
            }
            orderRequest.IsBonus = orderRequest.BonusPaymentList != null;
            orderRequest.Order.FullSum = fullSum;
            //
            //Формируем платежный документ
            PaymentItem paymentItem = new PaymentItem();
            // Amount left to pay. Example: 1000 − 150 bonus − 100 discount = 750. At zero or
            // below, no payment item is added, and PrepareSendOrderAsync then sends without online
            // payment.
            decimal paySumDec = orderRequest.Order.FullSum - orderRequest.Bonus - orderRequest.Discount;
            order.PaymentItems = new List<PaymentItem>();
            if (paySumDec > 0)
            {
                paymentItem.Sum = paySumDec;
                // Online payments are marked as processed externally.
                paymentItem.IsProcessedExternally = paymentTypeCode == AppConfig.External.OnlinePayTypeCode;
                paymentItem.PaymentType = new PaymentType { Code = paymentTypeCode, Name = paymentTypeName };
                paymentItem.IsPreliminary = false;
                paymentItem.IsExternal = true;
                order.PaymentItems.Add(paymentItem);
            }

            //Данные онлайн платежа - начало
            orderRequest.OnlinePayOrderId = null;
            orderRequest.IsOnlinePayConfirmed = false;      //По умолчанию считается, что платеж НЕ подтвержден        
            //Данные онлайн платежа - финиш

            orderRequest.TerminalAvailableList = AppSettings.TerminalIdActiveList;
            // The source is sent as the enum member name.
            orderRequest.RequestSource = Enum.GetName(typeof(RequestSourceEnum), RequestSourceEnum.OrderSend);

            // Optional fields are only set when they differ from their defaults, so requests
            // without them keep the OrderRequest defaults.
            if (depositKind != OrderRequestCustomData.DepositKindType.Default)
            {
                orderRequest.DepositKind = depositKind;
            }
            if (noCall)
            {
                orderRequest.NoCall = noCall;
            }
            if (isSelfInside)
            {
                orderRequest.IsSelfInside = isSelfInside;
            }
            if (howTimesPeriodType != OrderRequestCustomData.HowTimesPeriodTypeEnum.Default)
            {
                orderRequest.HowTimesPeriodType = howTimesPeriodType;
            }
            if (deliveryIntervalId != null)
            {
                orderRequest.DeliveryIntervalId = deliveryIntervalId;
            }
            if (orderCount > 0)
            {
                orderRequest.OrderCount = orderCount;
            }
            if (UtilShared.IsNotNull(customCheckFirst))
            {
                orderRequest.CustomCheckFirst = customCheckFirst;
            }
            if (UtilShared.IsNotNull(customCheckSecond))
            {
                orderRequest.CustomCheckSecond = customCheckSecond;
            }
            if (orderDuration > 0)
            {
                orderRequest.OrderDuration = orderDuration;
            }
            if (UtilShared.IsNotNull(contactlessDescription))
            {
                orderRequest.ContactlessDesc = contactlessDescription;
            }
            if (UtilShared.IsNotNull(bookTable))
            {
                orderRequest.BookTable = bookTable;
            }

            return orderRequest;
        }
    }
}
