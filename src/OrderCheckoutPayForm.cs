/*
 * Drives the payment step of order checkout: it reads the order details passed in the launching
 * intent, offers the payment methods allowed for the terminal and order kind, and sends the order
 * in one of two ways. The user picks cash (with an optional change amount), an online card
 * (possibly a saved one), Google Pay or card-to-courier, and can tick bonus wallets that lower the
 * amount to pay. The click handlers set the is* method flags and the deposit flags, and SendOrder,
 * CreateOrderConfirm and CreateOrder read them. In synchronous mode all extras are forwarded to
 * OrderSendForm. Otherwise CreateOrder builds an OrderRequest, keeps one ExternalId per identical
 * request, may check it with the server, and then opens the online-pay form or OrderSendNewForm.
 * Results come back through OnActivityResult, which also turns the send button back on.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;

using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Square.Picasso;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AndroidIntent = Android.Content.Intent;
using ActivityResultCode = Android.App.Result;

using ZXing;
using ZXing.Mobile;
using ZXing.QrCode;

using static DeliveryMobile.ApiDeliveryWorker.Bonus;

using Java.IO;
using Uri = Android.Net.Uri;

namespace DeliveryMobile;

/// <summary>
/// The screen is locked to portrait; the label is the Russian title for order checkout.
/// </summary>
[Activity(Label = "Оформление заказа", ScreenOrientation = ScreenOrientation.Portrait)]
public class OrderCheckoutPayForm : Activity
{
    /// <summary>
    /// Points at the live instance from the end of OnCreate until CloseForm clears it, so other
    /// code can reach this form while it is open.
    /// </summary>
    public static OrderCheckoutPayForm self = null;

    /// <summary>
    /// Public so other code can ask this form to close; OnResume checks it first and finishes
    /// instead of refreshing.
    /// </summary>
    public bool isCloseForm = false;
    bool IsCardAvailableOs => Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat;
 
    /// <summary>
    /// State of the save-card checkbox. It is sent onward only when the online card panel is
    /// visible and no saved card (rebill id) is in use.
    /// </summary>
    public bool isSaveCardOnline = false;

    /// <summary>
    /// Taken from the extras. The Google Pay option is added only when both this and
    /// googlePayMerchantId are non-empty.
    /// </summary>
    private String googlePayGateway;
    private String googlePayMerchantId;
             
    LinearLayout vBonusPayment;

    LinearLayout vDeposit;
    LinearLayout vPaymentType;
    LinearLayout vAgreement;

    RelativeLayout vOnlineCard;

    RelativeLayout chkDeposit;

    ImageView imgCaptionBG;
    ImageView imgDeposit;
    ImageView chkSaveCardOnline;
    
    ImageView imgCardOnlineRemove;
    ImageView btnCardOnlineRemove;

    ImageView imgPromo;

    ImageView imgMir;

    ImageView imgCard;

    Button btnBack;
    Button btnSendOrder;

    LinearLayout vGooglePay;
    LinearLayout vCard;
    LinearLayout vCash;
    LinearLayout vCardCourier;

    TextView lblGooglePay;
    TextView lblCard;
    TextView lblCash;
    TextView lblCardCourier;

    ToggleButton btnDeposit500;
    ToggleButton btnDeposit1000;
    ToggleButton btnDeposit2000;
    ToggleButton btnDeposit5000;
    ToggleButton btnDepositCustom;

    TextView lblDeposit;

    TextView lblSumPayTitle;
    TextView lblSumPay;

    TextView lblCardOnlinePan;
    TextView lblSaveCardOnline1;

    TextView lblAgreementTitle;
    TextView btnCardAgreement;
    TextView btnPrivacyPolicy;
    TextView btnContractOffer;

    EditText eDepositCustom;

    /// <summary>
    /// Type name plus a dot, used as the first field of error reports sent through
    /// ApiDeliveryWorker.SendError.
    /// </summary>
    string className;

    /// <summary>
    /// The three request codes must stay distinct, because OnActivityResult uses them alone to tell
    /// which child form answered.
    /// </summary>
    const int REQUESTCODE_ORDER_SEND = 1;
    const int REQUESTCODE_ORDER_SEND_NEW = 2;
    const int REQUESTCODE_ONLINE_PAY = 3;

    /// <summary>
    /// isFormVisible, isUpdateImage and updateImage together let an image-update event be applied
    /// now or replayed when the form returns to the foreground.
    /// </summary>
    bool isFormVisible = false;
    bool isUpdateImage = false;

    TabHostForm.UpdateImageProgress updateImage;

    string phone;
    string name;

    bool isSelfService;
    bool isSelfInside;
    Address address;

    int personCount;
    string comment;
    string commentBase;

    bool isManualDeliveryDate;
    DateTime deliveryDate;

    bool promocodeApplied;
    bool noCall;
    string contactlessDescription;
    string bookTable;
    DeliveryServiceProductInfo deliveryServiceProduct;
    CheckinResultResponse checkinResult;

    /// <summary>
    /// One entry per bonus wallet offered in bonusAvailableList, at the same index. Sum is the
    /// amount the user chose to spend and starts as the offered sum; Checked is set by the row's
    /// check image.
    /// </summary>
    public class BonusPayment
    {
        public bool Checked { get; set; }
        public decimal Sum { get; set; }
        public decimal Balance { get; set; }
    }
    /// <summary>
    /// Kept parallel to bonusAvailableList: index i of both lists describes the same wallet, and
    /// the row widgets carry i as their identity.
    /// </summary>
    List<BonusPayment> bonusPaymentList;

    OrderRequestCustomData.HowTimesPeriodTypeEnum howTimesPeriodType;
    Guid? deliveryIntervalId;
    int orderCount;
    int orderDuration;
    string customCheckFirst;
    string customCheckSecond;

    bool onlinePayTest;

    List<WalletCodeInfo> bonusAvailableList;

    /// <summary>
    /// sum is the order total from the extras. sumPay is sum minus the Sum of every checked bonus
    /// entry and drives the amount label and the send button style.
    /// </summary>
    decimal sum;
    decimal sumPay;

    DeliveryTerminal terminal;

    /// <summary>
    /// Non-null only while a stored card is offered for reuse; btnCard_Click resets it, and the
    /// remove-card dialog clears it.
    /// </summary>
    string cardOnlineRebillId;
    bool isBonusAvailable;
    int decimalPlaces;

    ConfigExternal configExternal;
    OrganizationInfo organization;

    /// <summary>
    /// The click handlers set exactly one of these to true. If none is set, ShowSendOrderForm and
    /// CreateOrder fall through to their cash branch.
    /// </summary>
    bool isCash;
    bool isCard;
    bool isCardApplePay;
    bool isCardGooglePay;
    bool isCardCourier;

    /// <summary>
    /// isDeposit is the "need change" checkbox. The five amount flags are mutually exclusive, and
    /// chkDeposit_Click turns on isDeposit500 when none is set.
    /// </summary>
    bool isDeposit;
    bool isDeposit500, isDeposit1000, isDeposit2000, isDeposit5000, isDepositCustom;

    /// <summary>
    /// Maps an ExternalId to the serialized request it was made for, with timestamps blanked, so
    /// that sending an unchanged order again reuses its id.
    /// </summary>
    Dictionary<Guid, string> orderRequestList;
    /// <summary>
    /// Built by CreateOrder and handed to OnlinePayForm or OrderSendNewForm.
    /// </summary>
    OrderRequest orderRequest;
     
    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.OrderCheckoutPayLayout);

        RelativeLayout rlClient;

        // On a light status-bar colour, API levels above 23 switch to dark status icons; older
        // levels darken the bar colour instead so the light icons stay readable.
        if (Util.IsLight(AppColor.StatusBarBG))
        {
            if ((int)Android.OS.Build.VERSION.SdkInt > 23)
            {
                this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
            }
            else
            {
                this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }
        }

        // Util keeps this activity as its current context for helpers that need one.
        Util.UtilContext = this;

        // For example "OrderCheckoutPayForm.".
        className = $"{GetType().Name}.";

        btnBack = FindViewById<Button>(Resource.Id.btnBack);
        imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);

        vPaymentType = FindViewById<LinearLayout>(Resource.Id.vPaymentType);
        vGooglePay = FindViewById<LinearLayout>(Resource.Id.vGooglePay);
        vCard = FindViewById<LinearLayout>(Resource.Id.vCard);
        vCash = FindViewById<LinearLayout>(Resource.Id.vCash);
        vCardCourier = FindViewById<LinearLayout>(Resource.Id.vCardCourier);

        lblGooglePay = FindViewById<TextView>(Resource.Id.lblGooglePay);

        imgCard = FindViewById<ImageView>(Resource.Id.imgCard);
        lblCard = FindViewById<TextView>(Resource.Id.lblCard);
        lblCash = FindViewById<TextView>(Resource.Id.lblCash);
        lblCardCourier = FindViewById<TextView>(Resource.Id.lblCardCourier);

        lblCardOnlinePan = FindViewById<TextView>(Resource.Id.lblCardOnlinePan);

        imgMir = FindViewById<ImageView>(Resource.Id.imgMir);

        lblSaveCardOnline1 = FindViewById<TextView>(Resource.Id.lblSaveCardOnline1);

        vOnlineCard = FindViewById<RelativeLayout>(Resource.Id.vOnlineCard);

        imgCardOnlineRemove = FindViewById<ImageView>(Resource.Id.imgCardOnlineRemove);
        // Uses the same resource id as imgCardOnlineRemove, so both fields refer to one widget:
        // the click handler and the show/hide calls act on the same view.
        btnCardOnlineRemove = FindViewById<ImageView>(Resource.Id.imgCardOnlineRemove);
        chkSaveCardOnline = FindViewById<ImageView>(Resource.Id.chkSaveCardOnline);

        vAgreement = FindViewById<LinearLayout>(Resource.Id.vAgreement);
        lblAgreementTitle = FindViewById<TextView>(Resource.Id.lblAgreementTitle);
        btnCardAgreement = FindViewById<TextView>(Resource.Id.btnCardAgreement);
        btnPrivacyPolicy = FindViewById<TextView>(Resource.Id.btnPrivacyPolicy);
        btnContractOffer = FindViewById<TextView>(Resource.Id.btnContractOffer);

        imgPromo = FindViewById<ImageView>(Resource.Id.imgPromo);

        lblSumPayTitle = FindViewById<TextView>(Resource.Id.lblSumPayTitle);
        lblSumPay = FindViewById<TextView>(Resource.Id.lblSumPay);

        chkDeposit = FindViewById<RelativeLayout>(Resource.Id.chkDeposit);
        imgDeposit = FindViewById<ImageView>(Resource.Id.imgDeposit);
        lblDeposit = FindViewById<TextView>(Resource.Id.lblDeposit);
        vDeposit = FindViewById<LinearLayout>(Resource.Id.vDeposit);
        btnDeposit500 = FindViewById<ToggleButton>(Resource.Id.btnDeposit500);
        btnDeposit1000 = FindViewById<ToggleButton>(Resource.Id.btnDeposit1000);
        btnDeposit2000 = FindViewById<ToggleButton>(Resource.Id.btnDeposit2000);
        btnDeposit5000 = FindViewById<ToggleButton>(Resource.Id.btnDeposit5000);
        btnDepositCustom = FindViewById<ToggleButton>(Resource.Id.btnDepositCustom);
        eDepositCustom = FindViewById<EditText>(Resource.Id.eDepositCustom);

        btnSendOrder = FindViewById<Button>(Resource.Id.btnSendOrder);

        vBonusPayment = FindViewById<LinearLayout>(Resource.Id.vBonusPayment);

        rlClient = FindViewById<RelativeLayout>(Resource.Id.rlClient);

        Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnBack);

        Util.SetTextFont(
            lblGooglePay,
            lblCard,
            lblCash,
            lblCardCourier,
            btnDeposit500,
            btnDeposit1000,
            btnDeposit2000,
            btnDeposit5000,
            btnDepositCustom,
            lblDeposit,
            btnSendOrder,
            lblCardOnlinePan,
            lblSaveCardOnline1
        );
        
        // Read once here; the rest of the form uses this copy, though a few places read
        // AppConfig.External directly.
        configExternal = AppConfig.External;

        isSelfService = Intent.GetBooleanExtra("paramIsSelfService", false);

        phone = Intent.GetStringExtra("paramPhone") ?? string.Empty;
        name = Intent.GetStringExtra("paramName") ?? string.Empty;

        // An address exists only for delivery orders; self-service orders leave address null.
        if (!isSelfService)
        {
            string strAddress = Intent.GetStringExtra("paramAddress") ?? string.Empty;
            // A bad JSON string is reported through SendError, and the fallback below still leaves
            // a non-null Address for CreateOrder.
            try
            {
                address = JsonConvert.DeserializeObject<Address>(strAddress);
            }
            catch (Exception ex)
            {
                ApiDeliveryWorker.SendError(@"Ошибка десереализации <Address> при создании заказа", new string[] { className, "OnCreate", $"str:{strAddress}", $@"ex.Message: {ex.Message}" });
            }
            if (address == null)
            {
                address = new Address();
            }
        }

        try
        {
            // An empty or unreadable extra leaves terminal null, which makes
            // InitPaymentTypeSwitcher fall back to the active terminals in AppSettings.
            terminal = JsonConvert.DeserializeObject<DeliveryTerminal>(Intent.GetStringExtra("paramTerminal") ?? string.Empty);
        }
        catch
        {
            terminal = null;
        }

        comment = Intent.GetStringExtra("paramComment");
        // Keeps the user's comment unchanged so that CreateOrderConfirm can rebuild comment from
        // it on each send instead of appending the change note twice.
        commentBase = comment;
        personCount = Intent.GetIntExtra("paramPersonsCount", 1);

        isManualDeliveryDate = Intent.GetBooleanExtra("paramIsManualDeliveryDate", false);
        // Parsed with the en-US culture so the format does not depend on the device locale. A
        // missing extra passes null, for which Convert.ToDateTime returns DateTime.MinValue.
        deliveryDate = Convert.ToDateTime(Intent.GetStringExtra("paramDeliveryDate"), CultureInfo.GetCultureInfo("en-US"));

        try
        {
            deliveryServiceProduct = JsonConvert.DeserializeObject<DeliveryServiceProductInfo>(Intent.GetStringExtra("paramDeliveryServiceProduct") ?? string.Empty);
        }
        catch
        {
            deliveryServiceProduct = null;
        }

        // The extra is a double and is converted to decimal so that all later money arithmetic is
        // decimal; sumPay starts equal to it until bonuses are ticked.
        sum = Convert.ToDecimal(Intent.GetDoubleExtra("paramSum", 0));
        sumPay = sum;

        promocodeApplied = Intent.GetBooleanExtra("paramPromocodeApplied", false);

        googlePayGateway = Intent.GetStringExtra("paramGooglePayGateway");
        googlePayMerchantId = Intent.GetStringExtra("paramGooglePayMerchantId");
        onlinePayTest = Intent.GetBooleanExtra("paramOnlinePayTest", false);

        try
        {
            checkinResult = JsonConvert.DeserializeObject<CheckinResultResponse>(Intent.GetStringExtra("paramCheckinResult") ?? string.Empty);
        }
        catch
        {
            checkinResult = null;
        }
        noCall = Intent.GetBooleanExtra("paramNoCall", false);
        isSelfInside = Intent.GetBooleanExtra("paramIsSelfInside", false);
        contactlessDescription = Intent.GetStringExtra("paramContactlessDescription");
        bookTable = Intent.GetStringExtra("paramBookTable");

        string strDeliveryIntervalId = Intent.GetStringExtra("paramDeliveryIntervalId") ?? string.Empty;

        // Only a string that passes IsNotNull is parsed; a malformed GUID leaves the interval id
        // null instead of failing.
        if (strDeliveryIntervalId.IsNotNull())
        {
            try
            {
                deliveryIntervalId = new Guid(strDeliveryIntervalId);
            }
            catch
            {
                deliveryIntervalId = null;
            }
        }
        // Defaults when the extras are absent: period type FirstFree, a duration of 5 and an order
        // count of 1.
        howTimesPeriodType = (OrderRequestCustomData.HowTimesPeriodTypeEnum)Intent.GetIntExtra("paramHowTimesPeriodType", (int)OrderRequestCustomData.HowTimesPeriodTypeEnum.FirstFree);
        orderDuration = Intent.GetIntExtra("paramOrderDuration", 5);
        customCheckFirst = Intent.GetStringExtra("paramCustomCheckFirst") ?? string.Empty;
        customCheckSecond = Intent.GetStringExtra("paramCustomCheckSecond") ?? string.Empty;
        orderCount = Intent.GetIntExtra("paramOrderCount", 1);

        // A tap on the background hides the keyboard and drops focus, for example from the custom
        // change field.
        rlClient.Click += (sender, e) =>
        {
            Util.HideKeyboard(this);
            rlClient.FindFocus()?.ClearFocus();
        };

        btnBack.Click += (sender, e) =>
        {
            CloseForm();
        };

        // Each payment-method row and deposit button is wired here. InitDepositSwitcher runs
        // before chkDeposit is wired and gives the deposit buttons their labels and initial look.
        vCash.Click += btnCash_Click;
        InitDepositSwitcher();
        chkDeposit.Click += chkDeposit_Click;
        btnDeposit500.Click += btnDeposit500_Click;
        btnDeposit1000.Click += btnDeposit1000_Click;
        btnDeposit2000.Click += btnDeposit2000_Click;
        btnDeposit5000.Click += btnDeposit5000_Click;
        btnDepositCustom.Click += btnDepositCustom_Click;
        // Limits the custom change amount to 4 characters, so at most 9999 in whole units.
        eDepositCustom.SetFilters(new Android.Text.IInputFilter[] { new Android.Text.InputFilterLengthFilter(Convert.ToInt16("4")) });

        vCard.Click += btnCard_Click;
        vGooglePay.Click += btnCardGooglePay_Click;

        btnCardAgreement.Click += btnCardAgreement_Click;
        btnPrivacyPolicy.Click += btnPrivacyPolicy_Click;
        btnContractOffer.Click += btnContractOffer_Click;

        vCardCourier.Click += btnCardCourier_Click;

        // After confirmation, forgets the saved card both in this form and in AppSettings (pan,
        // rebill id and bank), and switches the panel back to "new card" with the save checkbox
        // shown.
        btnCardOnlineRemove.Click += (sender, e) =>
        {
            var askDelete = new PopupSimpleDialog("Удаление карты", "Вы уверены что хотите удалить данные банковской карты?", "Да", "Нет");
            askDelete.OkClick += () =>
            {
                cardOnlineRebillId = null;

                AppSettings.CardOnlinePanLast = string.Empty;
                AppSettings.CardOnlineRebillIdLast = string.Empty;
                AppSettings.CardOnlineBankLast = OnlinePayType.None;

                imgCardOnlineRemove.SetHidden(true);
                lblSaveCardOnline1.SetVisible();
                chkSaveCardOnline.SetVisible();

                lblCardOnlinePan.Text = @"Новая карта";
            };
            askDelete.Show(this);
        };
        // Flips the flag only for a non-null sender; a null sender just redraws the image from the
        // current flag.
        void chkSaveCardOnline_Click(object sender, EventArgs e)
        {
            if (sender != null)
            {
                isSaveCardOnline = !isSaveCardOnline;
            }
            chkSaveCardOnline.SetImage(isSaveCardOnline ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);
        }
        chkSaveCardOnline.Click += chkSaveCardOnline_Click;
        // The stored preference comes from config. isSaveCardOnline is set to its opposite and
        // then flipped by the call below, so it ends equal to CardOnlineSave with the image drawn.
        // Example: default-disable false gives CardOnlineSave true, then false, then true again
        // with the check shown as on.
        AppSettings.CardOnlineSave = !configExternal.OnlinePaySaveCardDefaultDisable;
        isSaveCardOnline = !AppSettings.CardOnlineSave;
        chkSaveCardOnline_Click(chkSaveCardOnline, null);

        btnSendOrder.Click += btnSendOrder_Click;

        // With the full-width option the send button's layout params are widened to match its
        // parent.
        if (AppConfig.ButtonFullWidth)
        {
            RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)btnSendOrder.LayoutParameters;
            lp.Width = ViewGroup.LayoutParams.MatchParent;
            btnSendOrder.LayoutParameters = lp;
            btnSendOrder.RequestLayout();
        }

        self = this;

        // Must run last, because InitPaymentTypeSwitcher reads terminal, checkinResult,
        // isSelfService and the Google Pay fields set above.
        OnCreateView();
    }

    /// <summary>
    /// Guards against double taps: the button is disabled, SendOrder starts (its async work is not
    /// awaited), and after 2 seconds the button is enabled again. OnActivityResult also re-enables
    /// it when a child form returns.
    /// </summary>
    private async void btnSendOrder_Click(object sender, EventArgs e)
    {
        if (!btnSendOrder.IsEnabled())
        {
            return;
        }
        btnSendOrder.SetEnabled(false);
        SendOrder();
        await Task.Delay(2000);
        btnSendOrder.SetEnabled(true);
    }

    /// <summary>
    /// Labels the preset change buttons with the currency suffix. If reading Util.Currency throws,
    /// the doubled braces make the fallback text a literal "{0}" suffix. Buttons with empty text
    /// are hidden, and the first visible one is drawn as selected. This sets only the look, not
    /// isDeposit500; chkDeposit_Click sets that flag later.
    /// </summary>
    void InitDepositSwitcher()
    {
        try
        {
            btnDeposit500.SetText($"500{Util.Currency}");
        }
        catch
        {
            btnDeposit500.SetText($"500{{0}}");
        }
        try
        {
            btnDeposit1000.SetText($"1000{Util.Currency}");
        }
        catch
        {
            btnDeposit1000.SetText($"1000{{0}}");
        }
        try
        {
            btnDeposit2000.SetText($"2000{Util.Currency}");
        }
        catch
        {
            btnDeposit2000.SetText($"2000{{0}}");
        }
        try
        {
            btnDeposit5000.SetText($"5000{Util.Currency}");
        }
        catch
        {
            btnDeposit5000.SetText($"5000{{0}}");
        }
        btnDepositCustom.SetText("Другое");

        btnDeposit500.SetVisible(btnDeposit500.GetText().IsNotNull());
        btnDeposit1000.SetVisible(btnDeposit1000.GetText().IsNotNull());
        btnDeposit2000.SetVisible(btnDeposit2000.GetText().IsNotNull());
        btnDeposit5000.SetVisible(btnDeposit5000.GetText().IsNotNull());
        btnDepositCustom.SetVisible(btnDepositCustom.GetText().IsNotNull());

        if (btnDeposit500.IsVisible()) { btnDeposit500Selected(); }
        else if (btnDeposit1000.IsVisible()) { btnDeposit1000Selected(); }
        else if (btnDeposit2000.IsVisible()) { btnDeposit2000Selected(); }
        else if (btnDeposit5000.IsVisible()) { btnDeposit5000Selected(); }
        else if (btnDepositCustom.IsVisible()) { btnDepositCustomSelected(); }
    }

    /// <summary>
    /// Builds the payment-method list. It works out which codes the terminal(s) accept, filters the
    /// stored payment types by order kind, and moves the matching prebuilt rows into vPaymentType
    /// in list order, auto-selecting the first one added. It then builds one row per usable bonus
    /// wallet, with local handlers for ticking a wallet and editing its amount.
    /// </summary>
    void InitPaymentTypeSwitcher()
    {
        var paymentTypeList = DatabaseHelper.GetPaymentTypeList();

        // With no terminal information at all, every method counts as available.
        bool isCashAvailable = true;
        bool isCardAvailable = true;
        bool isCardCourierAvailable = true;

        // Reset here so OnCreateView sees true only if at least one bonus row is built below.
        isBonusAvailable = false;

        // Code of the online payment type; item codes are upper-cased before the comparison, so
        // they match only an upper-case code here.
        string mCardCode = configExternal.OnlinePayTypeCode;

        // When the passed terminal has no payment list, the decision falls back to the active
        // terminal ids in AppSettings, joined to the terminals stored in the database by Id.
        if (terminal == null || terminal.PaymentTypeList == null || terminal.PaymentTypeList.Count == 0)
        {
            var terminalIdActiveList = AppSettings.TerminalIdActiveList;
            List<DeliveryTerminal> terminalInfoList = null;

            if (terminalIdActiveList != null && terminalIdActiveList.Any())
            {
                terminalInfoList = DatabaseHelper.GetTerminalList(null).
                    Join(terminalIdActiveList, ta => ta.Id, t => t, (ta, t) => ta).ToList();
            }

            if (terminalInfoList != null)
            {
                // Restricts only when at least one active terminal has a list. A method is then
                // allowed if any terminal lists its code or has no list at all (accepts
                // everything). Example: terminals [CASH] and [] allow cash, card and courier card
                // because of the second terminal.
                if (terminalInfoList.Any(x => x.PaymentTypeList != null && x.PaymentTypeList.Count > 0))
                {
                    isCashAvailable = terminalInfoList.Any(x => x.PaymentTypeList == null || x.PaymentTypeList.Count == 0 || x.PaymentTypeList.Any(y => y == "CASH"));
                    isCardAvailable = terminalInfoList.Any(x => x.PaymentTypeList == null || x.PaymentTypeList.Count == 0 || x.PaymentTypeList.Any(y => y == mCardCode));
                    isCardCourierAvailable = terminalInfoList.Any(x => x.PaymentTypeList == null || x.PaymentTypeList.Count == 0 || x.PaymentTypeList.Any(y => y == "CARD"));
                }
            }
        }
        else
        {
            // A terminal with its own list allows exactly the codes it names.
            isCashAvailable = terminal.PaymentTypeList.Any(y => y == "CASH");
            isCardAvailable = terminal.PaymentTypeList.Any(y => y == mCardCode);
            isCardCourierAvailable = terminal.PaymentTypeList.Any(y => y == "CARD");
        }

        // Keeps the types meant for this order kind (dine-in self, self-service, delivery); a type
        // with no OrderTypeList applies to all kinds.
        if (isSelfInside)
        {
            paymentTypeList = paymentTypeList.Where(p => p.OrderTypeList == null || p.OrderTypeList.Any(o => o == "selfinside")).ToList();
        }
        else if (isSelfService)
        {
            paymentTypeList = paymentTypeList.Where(p => p.OrderTypeList == null || p.OrderTypeList.Any(o => o == "selfservice")).ToList();
        }
        else
        {
            paymentTypeList = paymentTypeList.Where(p => p.OrderTypeList == null || p.OrderTypeList.Any(o => o == "delivery")).ToList();
        }

        // The method rows from the layout are moved into this container. Only rows added here take
        // part in selection, because the *Selected helpers skip rows that are not visible.
        vPaymentType.RemoveAllViews();
        foreach (var item in paymentTypeList)
        {
            var itemCode = item.Code.ToUpper();

            // The online card row is shown only when its code matches, the terminal allows it, and
            // an online provider is configured or this is a bank review build.
            if (itemCode == mCardCode && isCardAvailable && (configExternal.OnlinePayType != OnlinePayType.None || AppConfig.IsBankReviewBuild))
            {
                // Google Pay is placed just before the card row and reuses its availability. The
                // ChildCount check selects whichever row is added first, with a null sender so the
                // handler does not scroll.
                if (googlePayGateway.IsNotNull() && googlePayMerchantId.IsNotNull())
                {
                    vPaymentType.AddView(vGooglePay);
                    lblGooglePay.SetText("Google Pay");
                    // Example: with Google Pay added first it becomes the default, and the card
                    // row, now child 2, is not auto-selected.
                    if (vPaymentType.ChildCount == 1) { btnCardGooglePay_Click(null, null); }
                }

                vPaymentType.AddView(vCard);
                lblCard.SetText(item.Name);
                if (vPaymentType.ChildCount == 1) { btnCard_Click(null, null); }
                if (configExternal.OnlinePayType == OnlinePayType.Payme)
                {
                    imgCard.SetImage(Resource.Drawable.logo_payme);
                }
                else
                {
                    imgCard.SetImage(Resource.Drawable.ic_bank_card);
                }
            }
            else if (itemCode == "CASH" && isCashAvailable)
            {
                vPaymentType.AddView(vCash);
                lblCash.SetText(item.Name);
                if (vPaymentType.ChildCount == 1) { btnCash_Click(null, null); }
            }
            else if (itemCode == "CARD" && isCardCourierAvailable)
            {
                vPaymentType.AddView(vCardCourier);
                lblCardCourier.SetText(item.Name);
                if (vPaymentType.ChildCount == 1) { btnCardCourier_Click(null, null); }
            }
        }

        // A wallet from the check-in result is usable when the terminal allows its code (or there
        // is no terminal or terminal list) and its code is among the payment types kept above.
        bonusAvailableList = checkinResult?.AvailablePaymentList?.Where(w => (terminal?.PaymentTypeList == null || terminal.PaymentTypeList.Any(pt => pt == w.Code)) && paymentTypeList.Any(pt => pt.Code == w.Code)).ToList();
        if (bonusAvailableList != null && bonusAvailableList.Any())
        {
            isBonusAvailable = true;

            // Removes rows from earlier runs until one child remains. Index 0 is removed only when
            // it carries a Tag, so an untagged first child survives.
            while (vBonusPayment.ChildCount > 1) { vBonusPayment.RemoveViewAt((vBonusPayment.GetChildAt(0)?.Tag != null) ? 0 : 1); }

            bonusPaymentList = new List<BonusPayment>();

            // Sizes are in dp converted to pixels: a 40 dp check, 5 dp gap and 90 dp minimum width
            // for the amount.
            float density = Resources.DisplayMetrics.Density;

            int buttonSize = (int)(40 * density);
            int buttonPadding = (int)(5 * density);
            int sizeSum = (int)(90 * density);

            List<WalletCodeInfo> walletBalanceList;
            // Stored wallet balances from the bonus system settings; unreadable JSON gives null,
            // so the offered sum is used as the balance.
            try
            {
                walletBalanceList = JsonConvert.DeserializeObject<List<WalletCodeInfo>>(AppSettings.BonusSystem.WalletBalanceList);
            }
            catch
            {
                walletBalanceList = null;
            }

            bonusPaymentList.Clear();

            for (int i = 0; i < bonusAvailableList.Count; i++)
            {
                // Looks up the balance by wallet code and falls back to the offered Sum when there
                // is no stored entry.
                var walletBalance = walletBalanceList?.FirstOrDefault(w => w.Code == bonusAvailableList[i].Code)?.Sum;
                var balance = walletBalance.HasValue ? walletBalance.Value : bonusAvailableList[i].Sum;
                bonusPaymentList.Add(new BonusPayment { Checked = false, Sum = bonusAvailableList[i].Sum, Balance = balance });

                LinearLayout layoutBonus = new LinearLayout(this)
                {
                    Orientation = Orientation.Horizontal,
                    Focusable = false
                };
                layoutBonus.SetGravity(GravityFlags.CenterVertical);
                LinearLayout.LayoutParams layoutParamsBonus = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                layoutBonus.LayoutParameters = layoutParamsBonus;
                layoutBonus.RequestLayout();
                // Every widget of row i carries i as its identity, which changeBonus and changeSum
                // parse back to index bonusPaymentList and bonusAvailableList.
                layoutBonus.SetIdentity(i);
                vBonusPayment.AddView(layoutBonus);

                ImageView btnBonus = new ImageView(this)
                {
                    Focusable = true
                };
                btnBonus.SetScaleType(ImageView.ScaleType.Center);
                btnBonus.SetImage(Util.ResourceCheckButtonBonusOff);
                btnBonus.SetIdentity(i);
                LinearLayout.LayoutParams layoutParamsBonusCheck = new LinearLayout.LayoutParams(buttonSize, buttonSize);
                layoutParamsBonusCheck.SetMargins(0, 0, buttonPadding, 0);
                btnBonus.LayoutParameters = layoutParamsBonusCheck;
                btnBonus.RequestLayout();
                // Removing before adding keeps at most one subscription of the local handler on
                // this widget.
                btnBonus.Click -= changeBonus;
                btnBonus.Click += changeBonus;
                layoutBonus.AddView(btnBonus);

                TextView lblBonusName = new TextView(this)
                {
                    Gravity = GravityFlags.CenterVertical,
                    Focusable = true
                };
                Util.SetTextFont(AppConfig.FontSizeMedium, lblBonusName);
                Util.SetTextColor(AppColor.Bonus, lblBonusName);
                lblBonusName.SetLines(1);
                lblBonusName.SetText(bonusAvailableList[i].Name);
                LinearLayout.LayoutParams layoutParamsBonusLabel = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent)
                {
                    Weight = 1f
                };
                lblBonusName.LayoutParameters = layoutParamsBonusLabel;
                lblBonusName.RequestLayout();
                lblBonusName.SetIdentity(i);
                lblBonusName.Click -= changeBonus;
                lblBonusName.Click += changeBonus;
                layoutBonus.AddView(lblBonusName);

                Button btnBonusSum = new Button(this)
                {
                    Gravity = GravityFlags.Center,
                    Text = bonusAvailableList[i].Sum.ToCurrencyStr(true)
                };
                btnBonusSum.SetMinHeight(0);
                btnBonusSum.SetMinimumHeight(0);
                btnBonusSum.SetMinWidth(sizeSum);
                btnBonusSum.SetMaxLines(1);
                btnBonusSum.SetBackgroundResource(Android.Resource.Color.Transparent);
                btnBonusSum.SetTextColor(AppColor.Bonus);
                Util.SetTextFont(AppConfig.FontSizeMedium, btnBonusSum);
                LinearLayout.LayoutParams layoutParamsBonusButtonSum = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                btnBonusSum.LayoutParameters = layoutParamsBonusButtonSum;
                // Padding is in raw pixels, unlike the dp-based sizes above.
                btnBonusSum.SetPadding(0, 13, 0, 13);
                btnBonusSum.RequestLayout();
                btnBonusSum.SetIdentity(i);
                btnBonusSum.Click -= changeSum;
                btnBonusSum.Click += changeSum;
                layoutBonus.AddView(btnBonusSum);
            }
        }

        // Toggles a bonus row. The sender must be one of the row's widgets inside a LinearLayout;
        // the row index comes from the parent's identity. The parent's Selected state is the
        // toggle, copied into Checked and into the check image. When amounts are editable, the
        // amount button is restyled to look active. The pay amount is recalculated last.
        void changeBonus(object sender, EventArgs e)
        {
            if (!(sender is ImageView || sender is TextView || sender is Button) || !((sender as View).Parent is LinearLayout))
            {
                return;
            }

            var layout = (sender as View).Parent as LinearLayout;

            var identity = layout.GetIdentity();
            if (identity.IsNull())
            {
                return;
            }

            if (!int.TryParse(identity, out int index))
            {
                return;
            }

            layout.Selected = !layout.Selected;
            for (int i = 0; i < layout.ChildCount; i++)
            {
                if (layout.GetChildAt(i) is ImageView && layout.GetChildAt(i).GetIdentity() == identity)
                {
                    bonusPaymentList[index].Checked = layout.Selected;
                    (layout.GetChildAt(i) as ImageView).SetImage(layout.Selected ? Util.ResourceCheckButtonBonusOn : Util.ResourceCheckButtonBonusOff);
                }
                else if (configExternal.BonusSumIsChange && layout.GetChildAt(i) is Button && layout.GetChildAt(i).GetIdentity() == identity)
                {
                    Util.SetTextFont(layout.Selected, (layout.GetChildAt(i) as Button));
                    (layout.GetChildAt(i) as Button).SetBackgroundResource(layout.Selected ? Resource.Drawable.spinner_bg_day_checked : Android.Resource.Color.Transparent);
                    (layout.GetChildAt(i) as Button).SetTextColor(Resources.GetColorStateList(layout.Selected ? Resource.Color.FormCaptionText : Resource.Color.FormBonusSumText));
                }
            }
            changeSumPay();
        }

        // A tap on a row's amount. If the row is unticked, or amounts are not editable, it acts as
        // a plain toggle through changeBonus. Otherwise it opens a dialog to change how much of
        // this wallet to spend.
        void changeSum(object sender, EventArgs e)
        {
            var identity = (sender as View).GetIdentity();
            if (identity.IsNull())
            {
                return;
            }

            if (!int.TryParse(identity, out int index))
            {
                return;
            }

            if (!bonusPaymentList[index].Checked || !configExternal.BonusSumIsChange)
            {
                changeBonus(sender, null);
                return;
            }

            // Upper limit passed to the dialog: the total minus all ticked amounts, with this
            // row's own amount added back. Example: sum 1000 with ticked 300 (this row) and 200
            // gives 1000 - 500 + 300 = 800.
            var count = sum - bonusPaymentList.Where(b => b.Checked).Sum(b => b.Sum) + bonusPaymentList[index].Sum;
            var dialog = new PopupBonusSumChangeDialog(bonusAvailableList[index].Name, bonusAvailableList[index].ProgramType, bonusAvailableList[index].Sum, count, bonusPaymentList[index], configExternal.BonusRoundSumUnit);
            // The lambda's sum is the chosen amount, not the field. It updates the entry, the
            // button text and the pay total.
            dialog.OkClick += (sum) =>
            {
                bonusPaymentList[index].Sum = sum;
                (sender as Button).SetText(sum.ToCurrencyStr(true));
                changeSumPay();
            };
            dialog.Show(this);
        }

        // Example: sum 1000 with ticked 300 and 200 gives sumPay 500. The button style is
        // refreshed because the Google Pay look and the "next" label depend on sumPay being above
        // zero.
        void changeSumPay()
        {
            sumPay = sum - bonusPaymentList.Where(b => b.Checked).Sum(b => b.Sum);
            lblSumPay.SetText(sumPay.ToCurrencyStr(true));
            UpdateButtonSendOrderStyle();
        }
    }

    /// <summary>
    /// An empty url does nothing. Otherwise the link opens through ACTION_VIEW, and any failure (no
    /// app, bad URI) only shows a short toast.
    /// </summary>
    void OpenUrl(string url)
    {
        if (url.IsNull())
        {
            return;
        }

        try
        {
            Uri uri = Uri.Parse(url);
            Intent intent = new Intent(Intent.ActionView, uri);
            StartActivity(intent);
        }
        catch
        {
            Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, this);
        }

    }

    /// <summary>
    /// Results with data are routed by request code. For both send forms, a cancel shows the
    /// returned message. For online pay, OK with a request passes it to OrderSendNewForm.Restore
    /// and returns early, leaving the send button disabled. Other online-pay results show the
    /// failure message with any details appended. All other paths re-enable the send button at the
    /// end.
    /// </summary>
    protected override void OnActivityResult(int requestCode, ActivityResultCode resultCode, AndroidIntent data)
    {
        base.OnActivityResult(requestCode, resultCode, data);

        if (data != null)
        {
            if (requestCode == REQUESTCODE_ORDER_SEND || requestCode == REQUESTCODE_ORDER_SEND_NEW)
            {
                if (resultCode == ActivityResultCode.Canceled)
                {
                    Util.ShowPopupDialog(this, "Отправка заказа", data.GetStringExtra("paramMessage"), data.GetBooleanExtra("paramIsCall", false));
                }
            }
            else if (requestCode == REQUESTCODE_ONLINE_PAY)
            {
                if (resultCode == ActivityResultCode.Ok)
                {
                    var orderRequest = JsonConvert.DeserializeObject<OrderRequest>(data.GetStringExtra("paramOrderRequest"));
                    if (orderRequest != null)
                    {
                        OrderSendNewForm.Restore(this, REQUESTCODE_ORDER_SEND_NEW, orderRequest);
                        return;
                    }
                }
                else
                {
                    var message = data.GetStringExtra("paramMessage");
                    if (message.IsNotNull())
                    {
                        // The returned detail follows the fixed "could not send order" text after
                        // a period.
                        message = $@"{"Не удалось отправить заказ"}. {message}";
                    }
                    else
                    {
                        message = "Не удалось отправить заказ";
                    }
                    Util.ShowPopupDialog(this, "Отправка заказа", message, data.GetBooleanExtra("paramIsCall", false));
                }
            }
        }

        btnSendOrder.SetEnabled(true);
    }

    /// <summary>
    /// Synchronous path: forwards every incoming extra to OrderSendForm, replaces the comment with
    /// the one that carries the change note, and clears the Google Pay extras unless Google Pay is
    /// chosen. It then sets the payment code and display name for the chosen method and adds the
    /// ticked bonus wallets and the check-in result.
    /// </summary>
    void ShowSendOrderForm()
    {
        var intent = new AndroidIntent(this, typeof(OrderSendForm));
        intent.PutExtras(Intent.Extras);

        intent.PutExtra("paramComment", comment);

        intent.PutExtra("paramGooglePayGateway", string.Empty);
        intent.PutExtra("paramGooglePayMerchantId", string.Empty);
        intent.PutExtra("paramOnlinePayTest", false);

        if (isCard)
        {
            intent.PutExtra("paramPaymentType", configExternal.OnlinePayTypeCode);
            intent.PutExtra("paramPaymentName", lblCard.Text);
            // Card saving is requested only for a new card, so a reused rebill id is never saved
            // twice. The save preference is stored only in that case as well.
            intent.PutExtra("paramSaveCardOnline", vOnlineCard.IsVisible() && isSaveCardOnline && cardOnlineRebillId.IsNull());
            intent.PutExtra("paramCardOnlineRebillId", cardOnlineRebillId);
            if (cardOnlineRebillId.IsNull())
            {
                AppSettings.CardOnlineSave = isSaveCardOnline;
            }
        }
        else if (isCardGooglePay)
        {
            intent.PutExtra("paramPaymentType", configExternal.OnlinePayTypeCode);
            intent.PutExtra("paramPaymentName", "Google Pay");
            intent.PutExtra("paramGooglePayGateway", googlePayGateway);
            intent.PutExtra("paramGooglePayMerchantId", googlePayMerchantId);
            intent.PutExtra("paramOnlinePayTest", onlinePayTest);
        }
        else if (isCardCourier)
        {
            intent.PutExtra("paramPaymentType", "CARD");
            intent.PutExtra("paramPaymentName", lblCardCourier.Text);
        }
        else
        {
            intent.PutExtra("paramPaymentType", "CASH");
            intent.PutExtra("paramPaymentName", lblCash.Text);
        }

        // Builds one WalletCodeInfo per ticked wallet, copying the offer's codes and sub-wallets
        // and using the amount the user chose.
        if (bonusPaymentList != null && bonusPaymentList.Any())
        {
            if (bonusPaymentList.Any(x => x.Checked))
            {
                var wallets = new List<WalletCodeInfo>();
                for (int i = 0; i < bonusPaymentList.Count; i++)
                {
                    if (bonusPaymentList[i].Checked)
                    {
                        var wallet = new WalletCodeInfo
                        {
                            Code = bonusAvailableList[i].Code,
                            HoldCode = bonusAvailableList[i].HoldCode,
                            Name = bonusAvailableList[i].Name,
                            ProgramType = bonusAvailableList[i].ProgramType,
                            WalletList = bonusAvailableList[i].WalletList,
                            Sum = bonusPaymentList[i].Sum
                        };

                        // When the chosen amount differs from the sum of the sub-wallets, it is
                        // spread over them in order: each takes the lesser of its own sum and what
                        // remains, and the loop stops once nothing is left. Example: sub-wallets
                        // 300 and 500 with 400 chosen give 300 and 100.
                        if (bonusAvailableList[i].WalletList != null)
                        {
                            if (wallet.Sum != bonusAvailableList[i].WalletList.Sum(w => w.Sum))
                            {
                                wallet.WalletList = new List<WalletInfo>();
                                var sum = wallet.Sum;
                                foreach (var w in bonusAvailableList[i].WalletList)
                                {
                                    var walletInfo = new WalletInfo
                                    {
                                        Sum = w.Sum,
                                        WalletId = w.WalletId
                                    };
                                    if (walletInfo.Sum <= sum)
                                    {
                                        sum -= walletInfo.Sum;
                                    }
                                    else
                                    {
                                        walletInfo.Sum = sum;
                                        sum = 0;
                                    }
                                    wallet.WalletList.Add(walletInfo);
                                    if (sum <= 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        wallets.Add(wallet);
                    }
                }

                intent.PutExtra("paramBonusPaymentList", wallets.Serialized());
            }
        }

        // Overwrites the copied extra with the re-serialized check-in result.
        intent.PutExtra("paramCheckinResult", checkinResult.Serialized());

        StartActivityForResult(intent, REQUESTCODE_ORDER_SEND);
        OverridePendingTransition(Resource.Animation.activity_forward_open_enter, Resource.Animation.activity_forward_open_exit);
    }

    /// <summary>
    /// Opens the online payment form for the request built by CreateOrder. The locals shadow the
    /// fields and default to empty or false, so only the chosen method's values are passed: save
    /// flag and rebill id for a card, gateway, merchant and test flag for Google Pay.
    /// </summary>
    public void ShowOnlinePayForm()
    {
        string googlePayGateway = string.Empty,
                googlePayMerchantId = string.Empty;
        var onlinePayTest = false;
        var cardOnlineSave = false;
        var cardOnlineRebillId = string.Empty;
        
        if (isCard)
        {
            cardOnlineSave = vOnlineCard.IsVisible() && isSaveCardOnline && this.cardOnlineRebillId.IsNull();
            cardOnlineRebillId = this.cardOnlineRebillId;
            if (this.cardOnlineRebillId.IsNull())
            {
                AppSettings.CardOnlineSave = isSaveCardOnline;
            }
        }
        else if (isCardGooglePay)
        {
            googlePayGateway = this.googlePayGateway;
            googlePayMerchantId = this.googlePayMerchantId;
            onlinePayTest = this.onlinePayTest;
        }
        OnlinePayForm.Show(this, REQUESTCODE_ONLINE_PAY, orderRequest, cardOnlineSave, cardOnlineRebillId, googlePayGateway, googlePayMerchantId, onlinePayTest);
    }

    public void ShowSendOrderNewForm()
    {
        OrderSendNewForm.Show(this, REQUESTCODE_ORDER_SEND_NEW, orderRequest);
    }

    void SetFormTitle(string title)
    {
        btnBack.SetText(title);
    }

    /// <summary>
    /// The four *Selected helpers draw one method row as selected or not. Rows not shown are
    /// skipped. Selecting one calls the others with false, and those return before recursing, so
    /// the mutual calls end after one level. Each selection then refreshes the send button, which
    /// reads the flags the click handler has already set.
    /// </summary>
    void btnCashSelected(bool isSelected = true)
    {
        if (!vCash.IsVisible())
        {
            return;
        }

        vCash.Background = isSelected ? Resources.GetDrawable(Resource.Drawable.btn_bg_selected, null) : null;
        Util.SetTextFont(isSelected, lblCash);

        if (isSelected)
        {
            btnCardSelected(false);
            btnCardGooglePaySelected(false);
            btnCardCourierSelected(false);

            UpdateButtonSendOrderStyle();
        }
    }

    void btnCardSelected(bool isSelected = true)
    {
        if (!vCard.IsVisible())
        {
            return;
        }

        vCard.Background = isSelected ? Resources.GetDrawable(Resource.Drawable.btn_bg_selected, null) : null;
        Util.SetTextFont(isSelected, lblCard);

        if (isSelected)
        {
            btnCashSelected(false);
            btnCardGooglePaySelected(false);
            btnCardCourierSelected(false);

            UpdateButtonSendOrderStyle();
        }
    }

    /// <summary>
    /// Has an empty body, so every call to it leaves the screen as it was.
    /// </summary>
    void btnCardApplePaySelected(bool isSelected = true)
    {
    }

    void btnCardGooglePaySelected(bool isSelected = true)
    {
        if (!vGooglePay.IsVisible())
        {
            return;
        }

        vGooglePay.Background = isSelected ? Resources.GetDrawable(Resource.Drawable.btn_bg_selected, null) : null;
        Util.SetTextFont(isSelected, lblGooglePay);

        if (isSelected)
        {
            btnCashSelected(false);
            btnCardSelected(false);
            btnCardCourierSelected(false);

            UpdateButtonSendOrderStyle();
        }
    }

    /// <summary>
    /// For Google Pay with something left to pay, the button shows the branded light or dark
    /// background and icon with no text. Otherwise it shows the "next" label for an online card
    /// with an amount due, or the "send" label, on the default background.
    /// </summary>
    void UpdateButtonSendOrderStyle()
    {
        if (isCardGooglePay && sumPay > 0)
        {
            btnSendOrder.SetText(string.Empty);

            btnSendOrder.Background = Resources.GetDrawable(AppConfig.AppThemeLight ? Resource.Drawable.btn_google_light : Resource.Drawable.btn_google_dark, null);
            btnSendOrder.SetCompoundDrawablesRelativeWithIntrinsicBounds(null, Resources.GetDrawable(AppConfig.AppThemeLight ? Resource.Drawable.ic_btn_google_light : Resource.Drawable.ic_btn_google_dark, null), null, null);
        }
        else
        {
            btnSendOrder.SetText((sumPay > 0 && isCard) ? "Далее".ToUpper() : "Отправить".ToUpper());

            btnSendOrder.Background = Resources.GetDrawable(Resource.Drawable.ButtonSave, null);
            btnSendOrder.SetCompoundDrawablesRelativeWithIntrinsicBounds(null, null, null, null);
        }
    }

    void btnCardCourierSelected(bool isSelected = true)
    {
        if (!vCardCourier.IsVisible())
        {
            return;
        }

        vCardCourier.Background = isSelected ? Resources.GetDrawable(Resource.Drawable.btn_bg_selected, null) : null;
        Util.SetTextFont(isSelected, lblCardCourier);

        if (isSelected)
        {
            btnCashSelected(false);
            btnCardSelected(false);
            btnCardGooglePaySelected(false);

            UpdateButtonSendOrderStyle();
        }
    }

    /// <summary>
    /// The five deposit helpers mirror the payment ones: they set the toggle's checked state and
    /// font, and selecting one unselects the rest. Selecting a preset hides the custom amount
    /// field, which only the custom toggle shows.
    /// </summary>
    void btnDeposit500Selected(bool isSelected = true)
    {
        if (!btnDeposit500.IsVisible())
        {
            return;
        }

        btnDeposit500.Checked = isSelected;
        Util.SetTextFont(isSelected, btnDeposit500);

        if (isSelected)
        {
            btnDeposit1000Selected(false);
            btnDeposit2000Selected(false);
            btnDeposit5000Selected(false);
            btnDepositCustomSelected(false);

            eDepositCustom.SetHidden(true);
        }
    }

    void btnDeposit1000Selected(bool isSelected = true)
    {
        if (!btnDeposit1000.IsVisible())
        {
            return;
        }

        btnDeposit1000.Checked = isSelected;
        Util.SetTextFont(isSelected, btnDeposit1000);

        if (isSelected)
        {
            btnDeposit500Selected(false);
            btnDeposit2000Selected(false);
            btnDeposit5000Selected(false);
            btnDepositCustomSelected(false);

            eDepositCustom.SetHidden(true);
        }
    }

    void btnDeposit2000Selected(bool isSelected = true)
    {
        if (!btnDeposit2000.IsVisible())
        {
            return;
        }

        btnDeposit2000.Checked = isSelected;
        Util.SetTextFont(isSelected, btnDeposit2000);

        if (isSelected)
        {
            btnDeposit500Selected(false);
            btnDeposit1000Selected(false);
            btnDeposit5000Selected(false);
            btnDepositCustomSelected(false);

            eDepositCustom.SetHidden(true);
        }
    }

    void btnDeposit5000Selected(bool isSelected = true)
    {
        if (!btnDeposit5000.IsVisible())
        {
            return;
        }

        btnDeposit5000.Checked = isSelected;
        Util.SetTextFont(isSelected, btnDeposit5000);

        if (isSelected)
        {
            btnDeposit500Selected(false);
            btnDeposit1000Selected(false);
            btnDeposit2000Selected(false);
            btnDepositCustomSelected(false);

            eDepositCustom.SetHidden(true);
        }
    }

    void btnDepositCustomSelected(bool isSelected = true)
    {
        if (!btnDepositCustom.IsVisible())
        {
            return;
        }

        btnDepositCustom.Checked = isSelected;
        eDepositCustom.SetVisible(isSelected);
        Util.SetTextFont(isSelected, btnDepositCustom);

        if (isSelected)
        {
            btnDeposit500Selected(false);
            btnDeposit1000Selected(false);
            btnDeposit2000Selected(false);
            btnDeposit5000Selected(false);
        }
    }

    void ScrollGoDown()
    {
    }

    /// <summary>
    /// Clears the static reference before finishing, then plays the backward close animation.
    /// </summary>
    public void CloseForm()
    {
        self = null;
        Finish();
        OverridePendingTransition(0, Resource.Animation.activity_backward_close_exit);
    }
    
    /// <summary>
    /// A form flagged for closing finishes on its next resume instead of refreshing.
    /// </summary>
    protected override void OnResume()
    {
        base.OnResume();

        if (isCloseForm)
        {
            CloseForm();
            return;
        }

        OnResumeForm();
    }

    /// <summary>
    /// Marks the form as not visible and drops any pending image update.
    /// </summary>
    protected override void OnPause()
    {
        base.OnPause();

        OnStopForm();
    }

    /// <summary>
    /// Unsubscribing here keeps the static event source from calling into a destroyed activity.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        UnSubscribeEvent();
    }

    public override void OnBackPressed()
    {
        base.OnBackPressed();
        OverridePendingTransition(0, Resource.Animation.activity_backward_close_exit);
    }

    // Изображения ======================================================================================================================
    public static void LoadImage(ImageView imageView, string fileName)
    {
        // Sizes the view from the stored bitmap before loading. The height is the image scaled to
        // ImageSizeFull width and capped at ImageSizeFull. Example: size 600 with a 300x400 bitmap
        // gives ratio 2 and 800, capped to 600. The file is then loaded with Picasso, and only
        // success makes the view visible. The failure path sets a placeholder colour at full width
        // and maximum height but leaves the view hidden, as does a missing bitmap.
        imageView.SetHidden(true);

        Bitmap bmp = DatabaseHelper.GetPhoto(fileName, AppSettings.ImageSizeFull);
        if (bmp == null)
        {
            return;
        }

        var heightMax = AppSettings.ImageSizeFull;
        float ratio = (float)AppSettings.ImageSizeFull / (float)bmp.Width;
        float height = bmp.Height * ratio;
        height = height > heightMax ? heightMax : height;
        var layoutParams = imageView.LayoutParameters;
        layoutParams.Height = (int)Math.Round(height);
        imageView.LayoutParameters = layoutParams;
        imageView.RequestLayout();

        if (!DatabaseHelper.CheckPhoto(fileName))
        {
            imageFail(null);
            return;
        }

        try
        {
            using (var file = new Java.IO.File(fileName))
            {
                Picasso.Get().Load(file).Into(imageView, success, imageFail);
            }
        }
        catch
        {
            imageFail(null);
        }

        void success()
        {
            imageView.SetVisible();
            imageView.SetBackgroundResource(Android.Resource.Color.Transparent);
        }

        void imageFail(Java.Lang.Exception exception)
        {
            imageView.SetBackgroundColor(AppColor.ProductPhotoEmptyBG);

            imageView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, heightMax);
            imageView.RequestLayout();
        }
    }
    //======================================================================================================================

    // Обновление изображений у формы
    void SubscribeEvent()
    {
        // Unsubscribing first means repeated calls leave one handler attached. The form counts as
        // visible from here on, so the first OnResume does not replay anything.
        UnSubscribeEvent();
        AppDelegate.Sender.OnUpdateImage += new AppDelegate.EventUpdateImage(UpdateImageIfNeeded);
        isFormVisible = true;
    }

    void UnSubscribeEvent()
    {
        // Removing a handler that is not attached is harmless for a C# event.
        AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
    }

    // Обновить изображения, если форма была не активная
    void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
    {
        // Only promo-image events are handled, and only while the form is visible; the update runs
        // on the UI thread because the event can arrive from another thread.
        if (isFormVisible)
        {
            if (kind == TabHostForm.UpdateImageProgress.KindImage.PaymentPromo)
            {
                if (isFormVisible)
                {
                    RunOnUiThread(() => UpdateImage(fileName));
                }
                else
                {
                    updateImage = new TabHostForm.UpdateImageProgress(kind, id, fileName);
                }
                isUpdateImage = !isFormVisible;
            }
        }
    }

    // Обновить изображения, если форма стала активной
    void OnResumeForm()
    {
        // Runs on every resume but acts only on the step from hidden to visible, replaying a
        // stored update if one was kept.
        if (isFormVisible)
        {
            return;
        }

        isFormVisible = true;

        if (isUpdateImage && updateImage != null)
        {
            UpdateImage(updateImage.FileName);
        }
    }

    // Форма перестала быть активной
    void OnStopForm()
    {
        // Runs on pause; dropping updateImage means nothing is replayed for events from before the
        // pause.
        isFormVisible = false;
        updateImage = null;
    }

    /// <summary>
    /// Fills in the static texts and fonts, shows the order total, and hides the online-card and
    /// change panels before InitPaymentTypeSwitcher. That way the auto-selected method's handler
    /// decides their final state. It then sets the agreement links and bonus panel visibility and
    /// subscribes to image updates.
    /// </summary>
    void OnCreateView()
    {
        imgCaptionBG.SetVisible(AppConfig.CaptionImageBG, true);

        SetFormTitle("Оплата".ToUpper(AppConfig.CaptionTextUpper));

        lblSumPayTitle.SetText("К ОПЛАТЕ".ToUpper());
        btnSendOrder.SetText("ОТПРАВИТЬ".ToUpper());
        lblDeposit.SetText("Сдача с...");
        lblAgreementTitle.SetText("Продолжая, Вы принимаете");
        btnCardAgreement.SetText("Соглашение об оплате");
        btnPrivacyPolicy.SetText("Политика конфиденциальности");
        btnContractOffer.SetText("Договор оферты");
        lblSaveCardOnline1.SetText("Сохранить\nкарту");

        Util.SetTextFont(AppConfig.FontSizeSmall, btnCardAgreement, btnPrivacyPolicy, btnContractOffer, lblAgreementTitle);
        Util.SetTextFontBold(AppConfig.FontSizeLarge, lblSumPayTitle, lblSumPay);

        Util.SetTextColor(AppColor.FormText, lblSumPayTitle, lblSumPay);

        lblSumPay.SetText(sum.ToCurrencyStr(true));

        // The card logo is shown only when the app locale code is "ru".
        imgMir.SetVisible(AppConfig.LocaleCode.ToLower() == "ru");

        vOnlineCard.SetHidden(true);

        vDeposit.SetHidden(true);

        InitPaymentTypeSwitcher();

        // Runs after the default method was auto-selected, so it overrides whatever that handler
        // set for this link.
        btnCardAgreement.SetHidden(true);

        btnPrivacyPolicy.SetVisible(configExternal.PrivacyPolicyUrl.IsNotNull() && configExternal.PrivacyPolicyUrlInOrderCheckout);
        btnContractOffer.SetVisible(configExternal.ContractOfferUrl.IsNotNull() && configExternal.ContractOfferUrlInOrderCheckout);

        // Must follow every change to the three link buttons, since the container is shown only
        // while at least one of them is visible.
        AgreementButtonAnalize();

        // The bonus panel needs wallet rows from InitPaymentTypeSwitcher and the bonus system to
        // be active with wallets enabled.
        vBonusPayment.SetVisible(isBonusAvailable && AppSettings.BonusSystem.IsBonusWalletAvailable && AppSettings.BonusSystem.IsActive && bonusAvailableList != null);
        decimalPlaces = configExternal.BonusDecimalPlaces;

        SubscribeEvent();
    }

    void AgreementButtonAnalize()
    {
        vAgreement.SetVisible(btnCardAgreement.IsVisible() || btnPrivacyPolicy.IsVisible() || btnContractOffer.IsVisible());
    }

    void btnCardAgreement_Click(object sender, EventArgs e)
    {
        OpenUrl(configExternal.OnlinePayAgreementUrl);
    }

    void btnPrivacyPolicy_Click(object sender, EventArgs e)
    {
        OpenUrl(configExternal.PrivacyPolicyUrl);
    }

    void btnContractOffer_Click(object sender, EventArgs e)
    {
        OpenUrl(configExternal.ContractOfferUrl);
    }

    /// <summary>
    /// Selecting cash sets the flags first, so the helpers and the send button style see the new
    /// state. It shows the change checkbox and redraws the change panel from the current isDeposit
    /// without toggling it (null sender). The cash promo image is loaded, reading the organization
    /// from the database the first time it is needed. A null sender means a programmatic selection
    /// and skips scrolling.
    /// </summary>
    void btnCash_Click(object sender, EventArgs e)
    {
        isCash = true;
        isCard = isCardApplePay = isCardGooglePay = isCardCourier = false;

        btnCashSelected();
        btnCardSelected(false);
        btnCardApplePaySelected(false);
        btnCardGooglePaySelected(false);
        btnCardCourierSelected(false);

        btnCardAgreement.SetHidden(true);
        AgreementButtonAnalize();

        chkDeposit.SetVisible();
        chkDeposit_Click(null, null);

        btnSendOrder.SetText("ОТПРАВИТЬ");
        Util.SetTextFont(AppConfig.FontSizeSmall, btnSendOrder);

        vOnlineCard.SetHidden(true);

        if (AppSettings.PaymentCashPromoImageUrl.IsNotNull())
        {
            if (organization == null)
            {
                organization = DatabaseHelper.GetOrganization();
            }
            LoadImage(imgPromo, DatabaseHelper.GetPhotoFileName("paymentCashPromoImageUrl", organization.Id, 0));
        }
        else
        {
            imgPromo.SetHidden(true);
        }

        if (sender != null)
        {
            ScrollGoDown();
        }
    }

    /// <summary>
    /// Selecting the online card shows the payment agreement link only when config enables it, a
    /// URL exists, and online payment is configured or this is a review build. The change controls
    /// are hidden, and the saved-card panel is recomputed from scratch.
    /// </summary>
    void btnCard_Click(object sender, EventArgs e)
    {
        isCard = true;
        isCash = isCardApplePay = isCardGooglePay = isCardCourier = false;

        btnCardAgreement.SetVisible(configExternal.OnlinePayAgreementInOrderCheckout && configExternal.OnlinePayAgreementUrl.IsNotNull() && (AppConfig.IsBankReviewBuild || configExternal.OnlinePayType != OnlinePayType.None));
        AgreementButtonAnalize();

        chkDeposit.SetHidden(true);
        vDeposit.SetHidden(true);

        btnCardSelected();
        btnCardApplePaySelected(false);
        btnCardGooglePaySelected(false);
        btnCashSelected(false);
        btnCardCourierSelected(false);

        btnSendOrder.SetText((sumPay > 0) ? "ДАЛЕЕ" : "ОТПРАВИТЬ");
        Util.SetTextFont((sumPay > 0) ? AppConfig.FontSizeSmall : AppConfig.FontSizeSmall, btnSendOrder);

        vOnlineCard.SetHidden(true);

        // Reset on every selection, so a saved card is offered only when the checks below pass
        // again.
        cardOnlineRebillId = null;
        string cardLast = AppSettings.CardOnlinePanLast;
        string cardRebillLast = AppSettings.CardOnlineRebillIdLast;
        var cardBankLast = AppSettings.CardOnlineBankLast;
        // The saved-card panel appears only when saving is not hidden, the bonus system is active
        // and the provider is one of the listed types.
        if (!AppConfig.External.OnlinePaySaveCardHidden)
        {
            if (AppSettings.BonusSystem.IsActive)
            {
                if (AppConfig.External.OnlinePayType == OnlinePayType.Tinkoff
                    || AppConfig.External.OnlinePayType == OnlinePayType.Bepaid
                    || AppConfig.External.OnlinePayType == OnlinePayType.Sberbank
                    || AppConfig.External.OnlinePayType == OnlinePayType.YandexKassa
                    || AppConfig.External.OnlinePayType == OnlinePayType.Ecommpay
                    || AppConfig.External.OnlinePayType == OnlinePayType.Yookassa
                    || AppConfig.External.OnlinePayType == OnlinePayType.Jetpay
                )
                {
                    vOnlineCard.SetVisible();
                    if (cardLast.IsNotNull() && cardRebillLast.IsNotNull())
                    {
                        // A stored card is reused when its bank matches the current provider or
                        // was stored with no bank. One provider value is mapped to another on both
                        // sides first, so the two values count as the same provider. Example:
                        // stored None with a pan and rebill id present means the card is reused.
                        if ((cardBankLast == OnlinePayType.YandexKassa ? OnlinePayType.Yookassa : cardBankLast) == (configExternal.OnlinePayType == OnlinePayType.YandexKassa ? OnlinePayType.Yookassa : configExternal.OnlinePayType) || cardBankLast == OnlinePayType.None)
                        {
                            imgCardOnlineRemove.SetVisible();
                            lblSaveCardOnline1.SetHidden(true);
                            chkSaveCardOnline.SetHidden(true);
                            cardOnlineRebillId = cardRebillLast;
                            lblCardOnlinePan.Text = cardLast;
                        }
                    }
                    // With no reusable card, the panel offers a new card together with the save
                    // checkbox.
                    if (cardOnlineRebillId.IsNull())
                    {
                        imgCardOnlineRemove.SetHidden(true);
                        lblSaveCardOnline1.SetVisible();
                        chkSaveCardOnline.SetVisible();
                        lblCardOnlinePan.Text = @"Новая карта";
                    }
                }
            }
        }

        if (AppSettings.PaymentCardOnlinePromoImageUrl.IsNotNull())
        {
            if (organization == null)
            {
                organization = DatabaseHelper.GetOrganization();
            }
            LoadImage(imgPromo, DatabaseHelper.GetPhotoFileName("paymentCardOnlinePromoImageUrl", organization.Id, 0));
        }
        else
        {
            imgPromo.SetHidden(true);
        }

        if (sender != null)
        {
            ScrollGoDown();
        }
    }

    void btnCardApplePay_Click(object sender, EventArgs e)
    {
        isCardApplePay = true;
        isCard = isCardGooglePay = isCardCourier = isCash = false;

        btnCardAgreement.SetVisible(configExternal.OnlinePayAgreementInOrderCheckout && configExternal.OnlinePayAgreementUrl.IsNotNull() && (AppConfig.IsBankReviewBuild || configExternal.OnlinePayType != OnlinePayType.None));
        AgreementButtonAnalize();

        chkDeposit.SetHidden(true);
        vDeposit.SetHidden(true);

        btnCardApplePaySelected();
        btnCardSelected(false);
        btnCardGooglePaySelected(false);
        btnCashSelected(false);
        btnCardCourierSelected(false);

        btnSendOrder.SetText((sumPay > 0) ? "\uF8FFPay" : "ОТПРАВИТЬ");
        Util.SetTextFont((sumPay > 0) ? AppConfig.FontSizeMedium : AppConfig.FontSizeSmall, btnSendOrder);

        vOnlineCard.SetHidden(true);
        
        if (AppSettings.PaymentCardOnlinePromoImageUrl.IsNotNull())
        {
            if (organization == null)
            {
                organization = DatabaseHelper.GetOrganization();
            }
            LoadImage(imgPromo, DatabaseHelper.GetPhotoFileName("paymentCardOnlinePromoImageUrl", organization.Id, 0));
        }
        else
        {
            imgPromo.SetHidden(true);
        }

        if (sender != null)
        {
            ScrollGoDown();
        }
    }

    /// <summary>
    /// Selecting Google Pay sets the flags before btnCardGooglePaySelected, whose call to
    /// UpdateButtonSendOrderStyle then draws the branded button. The empty text set below matches
    /// that style whenever an amount is due.
    /// </summary>
    void btnCardGooglePay_Click(object sender, EventArgs e)
    {
        isCardGooglePay = true;
        isCard = isCardApplePay = isCardCourier = isCash = false;

        btnCardAgreement.SetVisible(configExternal.OnlinePayAgreementInOrderCheckout && configExternal.OnlinePayAgreementUrl.IsNotNull() && (AppConfig.IsBankReviewBuild || configExternal.OnlinePayType != OnlinePayType.None));
        AgreementButtonAnalize();

        chkDeposit.SetHidden(true);
        vDeposit.SetHidden(true);

        btnCardGooglePaySelected();
        btnCardSelected(false);
        btnCardApplePaySelected(false);
        btnCashSelected(false);
        btnCardCourierSelected(false);

        btnSendOrder.SetText((sumPay > 0) ? string.Empty : "ОТПРАВИТЬ");

        vOnlineCard.SetHidden(true);
        
        if (AppSettings.PaymentCardOnlinePromoImageUrl.IsNotNull())
        {
            if (organization == null)
            {
                organization = DatabaseHelper.GetOrganization();
            }
            LoadImage(imgPromo, DatabaseHelper.GetPhotoFileName("paymentCardOnlinePromoImageUrl", organization.Id, 0));
        }
        else
        {
            imgPromo.SetHidden(true);
        }

        if (sender != null)
        {
            ScrollGoDown();
        }
    }

    /// <summary>
    /// Card-to-courier needs no agreement link, change or saved card; it shows its own promo image
    /// when one is configured.
    /// </summary>
    void btnCardCourier_Click(object sender, EventArgs e)
    {
        isCardCourier = true;
        isCard = isCardApplePay = isCardGooglePay = isCash = false;

        btnCardAgreement.SetHidden(true);
        AgreementButtonAnalize();

        chkDeposit.SetHidden(true);
        vDeposit.SetHidden(true);

        btnCardCourierSelected();
        btnCashSelected(false);
        btnCardSelected(false);
        btnCardApplePaySelected(false);
        btnCardGooglePaySelected(false);

        btnSendOrder.SetText("ОТПРАВИТЬ");
        Util.SetTextFont(AppConfig.FontSizeSmall, btnSendOrder);

        vOnlineCard.SetHidden(true);
        
        if (AppSettings.PaymentCardCourierPromoImageUrl.IsNotNull())
        {
            if (organization == null)
            {
                organization = DatabaseHelper.GetOrganization();
            }
            LoadImage(imgPromo, DatabaseHelper.GetPhotoFileName("paymentCardCourierPromoImageUrl", organization.Id, 0));
        }
        else
        {
            imgPromo.SetHidden(true);
        }

        if (sender != null)
        {
            ScrollGoDown();
        }
    }

    /// <summary>
    /// A real tap toggles the change checkbox; a null sender only redraws the panel and image. When
    /// change is on and no amount flag is set, the 500 flag is turned on, matching the button
    /// InitDepositSwitcher drew as selected.
    /// </summary>
    void chkDeposit_Click(object sender, EventArgs e)
    {
        if (sender != null)
        {
            isDeposit = !isDeposit;
        }

        vDeposit.SetVisible(isDeposit);
        imgDeposit.SetImage(isDeposit ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);
        if (sender != null && isDeposit)
        {
            ScrollGoDown();
        }

        if (isDeposit && !isDeposit500 && !isDeposit1000 && !isDeposit2000 && !isDeposit5000 && !isDepositCustom)
        {
            isDeposit500 = true;
        }
    }

    /// <summary>
    /// The five deposit click handlers set exactly one amount flag, which CreateOrderConfirm reads
    /// to write the change note, and redraw the toggles to match.
    /// </summary>
    void btnDeposit500_Click(object sender, EventArgs e)
    {
        isDeposit500 = true;
        isDeposit1000 = isDeposit2000 = isDeposit5000 = isDepositCustom = false;

        btnDeposit500Selected();
        btnDeposit1000Selected(false);
        btnDeposit2000Selected(false);
        btnDeposit5000Selected(false);
        btnDepositCustomSelected(false);
    }

    void btnDeposit1000_Click(object sender, EventArgs e)
    {
        isDeposit1000 = true;
        isDeposit500 = isDeposit2000 = isDeposit5000 = isDepositCustom = false;

        btnDeposit1000Selected();
        btnDeposit500Selected(false);
        btnDeposit2000Selected(false);
        btnDeposit5000Selected(false);
        btnDepositCustomSelected(false);
    }

    void btnDeposit2000_Click(object sender, EventArgs e)
    {
        isDeposit2000 = true;
        isDeposit500 = isDeposit1000 = isDeposit5000 = isDepositCustom = false;

        btnDeposit2000Selected();
        btnDeposit500Selected(false);
        btnDeposit1000Selected(false);
        btnDeposit5000Selected(false);
        btnDepositCustomSelected(false);
    }

    void btnDeposit5000_Click(object sender, EventArgs e)
    {
        isDeposit5000 = true;
        isDeposit500 = isDeposit1000 = isDeposit2000 = isDepositCustom = false;

        btnDeposit5000Selected();
        btnDeposit500Selected(false);
        btnDeposit1000Selected(false);
        btnDeposit2000Selected(false);
        btnDepositCustomSelected(false);
    }

    void btnDepositCustom_Click(object sender, EventArgs e)
    {
        isDepositCustom = true;
        isDeposit500 = isDeposit1000 = isDeposit2000 = isDeposit5000 = false;

        btnDepositCustomSelected();
        btnDeposit500Selected(false);
        btnDeposit1000Selected(false);
        btnDeposit2000Selected(false);
        btnDeposit5000Selected(false);
    }

    /// <summary>
    /// Blocks sending when a custom change amount is required but empty, moving focus to the field,
    /// and when the device reports no connection. Each failure shows a short toast.
    /// </summary>
    bool CheckForm()
    {
        if (isCash && isDeposit && isDepositCustom && string.IsNullOrEmpty(eDepositCustom.GetText()))
        {
            Util.ToastShow("Сумма сдачи указана некорректно", ToastLength.Short, this);
            eDepositCustom.SetFocus();
            return false;
        }

        if ((!Util.IsOnline(this)))
        {
            Util.ToastShow("Отсутствует подключение", ToastLength.Short, this);
            return false;
        }

        return true;
    }

    void SendOrder()
    {
        // A failed check returns before the comment or the request is touched.
        if (!CheckForm())
        {
            return;
        }

        if (string.Empty.IsNotNull() && AppSettings.StartAppWithoutInternet)
        {
            var askMessage = new PopupSimpleDialog("Оформление", string.Empty, "OK");
            askMessage.OkClick -= CreateOrderConfirm;
            askMessage.OkClick += CreateOrderConfirm;
            askMessage.Show(this);
        }
        else
        {
            CreateOrderConfirm();
        }
    }

    /// <summary>
    /// Builds the change note only for cash with change requested, naming the chosen amount or the
    /// custom text. The comment is rebuilt from commentBase each time, so repeated sends do not
    /// stack notes. Example: a base comment "Gate 4" becomes "Gate 4. " followed by the note.
    /// Without async sending the synchronous form is used; otherwise CreateOrder runs.
    /// </summary>
    void CreateOrderConfirm()
    {
        var givenChange = string.Empty;
        if (isCash && isDeposit)
        {
            if (isDeposit500)
            {
                givenChange = $"Подготовить сдачу с 500 {Util.Currency}";
            }
            else if (isDeposit1000)
            {
                givenChange = $"Подготовить сдачу с 1000 {Util.Currency}";
            }
            else if (isDeposit2000)
            {
                givenChange = $"Подготовить сдачу с 2000 {Util.Currency}";
            }
            else if (isDeposit5000)
            {
                givenChange = $"Подготовить сдачу с 5000 {Util.Currency}";
            }
            else if (isDepositCustom)
            {
                givenChange = $"Подготовить сдачу с {eDepositCustom.GetText()} {Util.Currency}";
            }
        }
        comment = commentBase;
        if (givenChange.IsNotNull())
        {
            comment = $"{comment}{(comment.IsNotNull() ? $". " : string.Empty)}{givenChange}";
        }

        if (!AppConfig.External.SendOrderAsync)
        {
            ShowSendOrderForm();
            return;
        }

        CreateOrder();
    }

    /// <summary>
    /// Asynchronous path. It picks the payment code and name from the flags, builds the ticked
    /// bonus wallets with the same splitting as ShowSendOrderForm, and asks CreateOrderHelper for
    /// the request, showing any exception text in a dialog and stopping. It then assigns a stable
    /// ExternalId, may run a server check, and opens the online-pay or send form.
    /// </summary>
    async void CreateOrder()
    {
        string paymentType;
        string paymentName;

        if (isCard)
        {
            paymentType = configExternal.OnlinePayTypeCode;
            paymentName = lblCard.Text;
        }
        else if (isCardGooglePay)
        {
            paymentType = configExternal.OnlinePayTypeCode;
            paymentName = "Google Pay";
        }
        else if (isCardApplePay)
        {
            paymentType = configExternal.OnlinePayTypeCode;
            paymentName = "Apple Pay";
        }
        else if (isCardCourier)
        {
            paymentType = "CARD";
            paymentName = lblCardCourier.Text;
        }
        else
        {
            paymentType = "CASH";
            paymentName = lblCash.Text;
        }

        List<WalletCodeInfo> bonusPaymentList = null;
        if (this.bonusPaymentList != null && this.bonusPaymentList.Any())
        {
            if (this.bonusPaymentList.Any(x => x.Checked))
            {
                bonusPaymentList = new List<WalletCodeInfo>();
                for (int i = 0; i < this.bonusPaymentList.Count; i++)
                {
                    if (this.bonusPaymentList[i].Checked)
                    {
                        var wallet = new WalletCodeInfo
                        {
                            Code = bonusAvailableList[i].Code,
                            HoldCode = bonusAvailableList[i].HoldCode,
                            Name = bonusAvailableList[i].Name,
                            ProgramType = bonusAvailableList[i].ProgramType,
                            WalletList = bonusAvailableList[i].WalletList,
                            Sum = this.bonusPaymentList[i].Sum
                        };

                        if (bonusAvailableList[i].WalletList != null)
                        {
                            if (wallet.Sum != bonusAvailableList[i].WalletList.Sum(w => w.Sum))
                            {
                                wallet.WalletList = new List<WalletInfo>();
                                var sum = wallet.Sum;
                                foreach (var w in bonusAvailableList[i].WalletList)
                                {
                                    var walletInfo = new WalletInfo
                                    {
                                        Sum = w.Sum,
                                        WalletId = w.WalletId
                                    };
                                    if (walletInfo.Sum <= sum)
                                    {
                                        sum -= walletInfo.Sum;
                                    }
                                    else
                                    {
                                        walletInfo.Sum = sum;
                                        sum = 0;
                                    }
                                    wallet.WalletList.Add(walletInfo);
                                    if (sum <= 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        bonusPaymentList.Add(wallet);
                    }
                }
            }
        }

        try
        {
            orderRequest = CreateOrderHelper.PrepareOrderRequest(phone, name, isSelfService, isSelfInside, address,
                terminal, personCount, comment, isManualDeliveryDate, deliveryDate, paymentType, paymentName,
                promocodeApplied, noCall, contactlessDescription, bookTable, deliveryServiceProduct, checkinResult,
                bonusPaymentList, howTimesPeriodType, deliveryIntervalId, orderCount, customCheckFirst, customCheckSecond, orderDuration);
        }
        catch (Exception ex)
        {
            Util.ShowPopupDialog(this, "Отправка заказа", ex.Message, false);
            orderRequest = null;
        }

        if (orderRequest == null)
        {
            return;
        }

        if (orderRequestList == null)
        {
            orderRequestList = new Dictionary<Guid, string>();
        }
        
        // The creation timestamps are blanked before serializing, so two requests that differ only
        // in time serialize the same; the saved values are restored right after.
        var dateCreate = orderRequest.Order.DateCreate;
        var clientDateNow = orderRequest.ClientDateNow;
        orderRequest.Order.DateCreate = DateTime.MinValue;
        orderRequest.ClientDateNow = null;
        var strOrderRequest = orderRequest.Serialized();
        // Example: the first send stores a new GUID with its text. Returning and sending the same
        // choices again finds that text and reuses the GUID, while any change (another payment
        // method or comment) produces a new id.
        if (orderRequestList.Count > 0)
        {
            foreach (var x in orderRequestList)
            {
                if (x.Value == strOrderRequest)
                {
                    orderRequest.Order.ExternalId = x.Key;
                    break;
                }
            }
        }
        
        if (orderRequest.Order.ExternalId == null)
        {
            orderRequest.Order.ExternalId = Guid.NewGuid();
            orderRequestList.Add((Guid)orderRequest.Order.ExternalId, strOrderRequest);
        }
        orderRequest.Order.DateCreate = dateCreate;
        orderRequest.ClientDateNow = clientDateNow;

        // With server checking on, a wait dialog covers the call, and the finally block hides it
        // whether the call returns or throws.
        if (AppConfig.External.SendOrderBiz)
        {
            var showWait = new PopupWaitDialog("Оформление");
            showWait.Show(this);

            CheckCreateOrderResult checkCreateOrderResult = null;

            try
            {
                checkCreateOrderResult = await ApiDeliveryWorker.CheckCreateOrderAsync(orderRequest);
            }
            finally
            {
                await showWait.Hide();
            }

            if (checkCreateOrderResult != null)
            {
                // A reported problem is shown, but the flow still goes on to apply the returned
                // data and open the next form.
                if (checkCreateOrderResult.Problem.IsNotNull())
                {
                    Util.ShowPopupDialog(this, "Отправка заказа", checkCreateOrderResult.Problem, false);
                }

                if (checkCreateOrderResult.Customer != null)
                {
                    orderRequest.Customer = checkCreateOrderResult.Customer;
                }

                if (checkCreateOrderResult.OrderTypeId != null)
                {
                    orderRequest.Order.OrderTypeId = checkCreateOrderResult.OrderTypeId;
                }

                // When the server names another terminal, the request is moved to it and the
                // restaurant name is taken from the stored terminal list if that terminal is
                // found.
                if (checkCreateOrderResult.DeliveryRestriction?.DeliveryTerminalId != null && checkCreateOrderResult.DeliveryRestriction.DeliveryTerminalId != orderRequest.DeliveryTerminalId)
                {
                    orderRequest.DeliveryTerminalId = checkCreateOrderResult.DeliveryRestriction.DeliveryTerminalId;

                    var terminalList = await DatabaseHelper.GetTerminalListAsync(null);
                    var terminal = terminalList?.Where(x => x.Id == orderRequest.DeliveryTerminalId);
                    if (terminal != null && terminal.Any())
                    {
                        orderRequest.DeliveryRestaurantName = terminal.First().Name;
                    }
                }
            }
        }

        // The online-pay form opens only for the online payment code when the request has payment
        // items. Otherwise the order goes straight to OrderSendNewForm, for example when bonuses
        // cover the whole amount and no items are produced.
        if (paymentType == AppConfig.External.OnlinePayTypeCode && orderRequest.Order.PaymentItems != null && orderRequest.Order.PaymentItems.Any())
        {
            // For this provider type the payment app must be available on the device; if not, a
            // dialog says the method is unavailable and nothing is sent.
            if (configExternal.OnlinePayType == OnlinePayType.Payme)
            {
                if (!Util.PaymentApplicationAvailable(configExternal.OnlinePayType, this))
                {
                    Util.ShowPopupDialog(this, "Отправка заказа", @"Выбранный тип оплаты недоступен", false);
                    return;
                }
            }
            ShowOnlinePayForm();
        }
        else
        {
            ShowSendOrderNewForm();
        }
    }

    void UpdateImage(string fileName)
    {
        // Loads the promo image only if the file name belongs to the method now selected. Example:
        // a card-courier promo file is loaded only while isCardCourier is true.
        if (fileName.IndexOf("paymentCashPromoImageUrl") >= 0 && isCash || fileName.IndexOf("paymentCardCourierPromoImageUrl") >= 0 && isCardCourier || fileName.IndexOf("paymentCardOnlinePromoImageUrl") >= 0 && isCard)
        {
            LoadImage(imgPromo, fileName);
        }
    }

}
