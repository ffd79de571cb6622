/*
 * Collects the checkout details for the current basket and hands them to OrderCheckoutPayForm:
 * recipient, order type (delivery, takeaway or eat-in), address or pickup point, time, guest count
 * and extra options. It also shows the sums from the latest loyalty calculation. OnCreate finds
 * the views and wires the handlers, then OnCreateView loads the active terminals and settings and
 * calls InitDeliveryTypeSwitcher, which picks the starting order type by calling a click handler
 * directly. Most changes to order type, address, terminal, time or promo code ask
 * AppDelegate.Sender.CalculateOrderLoyality to recompute. The answer comes back through the
 * OnChangeOrderLoyality event into UpdateLoyality, which refreshes discounts, delivery cost,
 * terminal, duration and time, and turns the Next button back on. Child forms for address, street,
 * terminal, contact and profile return through OnActivityResult, and btnNext_Click runs CheckForm
 * before packing every value into intent extras.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Gms.Common;
using Android.Gms.Maps.Model;
using Android.Gms.Wallet;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static DeliveryMobile.ApiDeliveryWorker;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Portrait-only activity; the label is the checkout caption shown by the launcher and system
    /// UI.
    /// </summary>
    [Activity(Label = "Оформление заказа", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class OrderCheckoutForm : Activity
    {
        /// <summary>
        /// Static reference to a form instance; CloseForm resets it to null before finishing the
        /// activity.
        /// </summary>
        public static OrderCheckoutForm self;
        public bool isCloseForm;

        RelativeLayout btnAddress;       //Адрес доставки
        RelativeLayout btnTerminal;       //Точка самовывоза/Где готовить
        RelativeLayout vTime;
        RelativeLayout vDeliveryType;
        RelativeLayout vContactless;
        LinearLayout llPerson;

        LinearLayout vBookTable;
        LinearLayout vAddress;
        LinearLayout vTerminal;
        LinearLayout vNoCall;
        LinearLayout vCustomCheckFirst;
        LinearLayout vCustomCheckSecond;
        ImageView imgCaptionBG;
        ImageView imgNoCall;
        ImageView imgCustomCheckFirst;
        ImageView imgCustomCheckSecond;
        ImageView imgContactless;
        ImageView imgTime;
        ImageView imgDate;
        ImageView imgAddress;
        ImageView imgTerminal;
        ImageButton btnClose;

        TextView lblTitle;
        Button btnPromoCode;
        Button btnProfile;
        Button btnUpdateLoyality;
        Button btnSendOrder;

        Button btnTime;
        Button btnDate;
        Button btnMinus;
        Button btnPlus;
        Button btnShowContactList;

        ToggleButton btnDelivery;
        ToggleButton btnSelfService;
        ToggleButton btnSelfInside;
        ToggleButton btnTimeNow;
        ToggleButton btnTimeManual;

        TextView lblIsSelfServiceOnlyMarker;
        TextView lblRecipientCaption;
        TextView lblPhonePrefix;
        TextView lblTypeCaption;
        TextView lblCustomCheckFirst;
        TextView lblCustomCheckSecond;
        TextView lblContactless;
        TextView btnDeliveryInfo;

        TextView lblPersonCaption;
        TextView lblBookTableCaption;
        TextView lblCommentCaption;
        TextView lblPerson;

        TextView lblAddressCaption;

        TextView lblAddressName;
        TextView lblAddressDetail;

        TextView lblTerminalCaption;
        TextView lblTerminalName;
        TextView lblTerminalDetail;

        TextView lblNoCall;

        TextView lblPayDivider;

        TextView lblSumTitle;
        TextView lblSum;
        TextView lblSumWithDiscount;

        TextView lblSumDiscountTitle;
        TextView lblSumDiscount;

        TextView lblSumDiscountPromocodeTitle;
        TextView lblSumDiscountPromocode;

        TextView lblSumDeliveryTitle;
        TextView lblSumDelivery;

        TextView lblSumPayTitle;
        TextView lblSumPay;

        TextView lblSumBonusTitle;
        TextView lblSumBonus;

        TextView lblCheckCreateMessage;

        EditText eName;
        EditText ePhone;
        EditText eCustomCheckFirst;
        /// <summary>
        /// Order types offered in the switcher. InitDeliveryTypeSwitcher rebuilds it; the close
        /// button and the contactless row read it to know whether delivery is offered at all.
        /// </summary>
        readonly List<OrderTypeEnum> orderTypeList = new List<OrderTypeEnum>();
        EditText eContactless;
        EditText eBookTable;
        EditText eComm;

        ScrollView svMain;
        ImageView pbUpdateLoyality;
        RelativeLayout vBusy;
        RelativeLayout vCommentCaption;
        ImageView pbBusy;

        /// <summary>
        /// Set only when the asynchronous check at the end of OnCreate finishes, so it stays false
        /// until then; ShowOrderCheckoutPayForm passes Google Pay extras only when it is true.
        /// </summary>
        bool isReadyToGooglePay;
        /// <summary>
        /// Gateway and merchant id come from the latest loyalty result; UpdateLoyality clears them
        /// at the start of every call, so they never outlive the result they came from.
        /// </summary>
        string googlePayGateway;
        string googlePayMerchantId;

        /// <summary>
        /// Guest count, kept between 1 and 30 by enabling and disabling the minus and plus buttons.
        /// </summary>
        int person = 1;
        /// <summary>
        /// Pending-update flags: set when a profile or loyalty event arrives while the form is
        /// stopped, then replayed by OnResumeForm.
        /// </summary>
        bool isUpdateProfile;
        bool isUpdateLoyality;
        /// <summary>
        /// True from SubscribeEvent until OnStop; decides whether events update the UI at once or
        /// are deferred.
        /// </summary>
        bool isFormVisible;
        bool isPromocodeAvailable;
        /// <summary>
        /// Starts from the config flag and is forced to false when no active terminal allows
        /// changing the date; in manual-time mode it decides whether the date button is enabled.
        /// </summary>
        bool orderDateIsChange;
        /// <summary>
        /// Makes sure the nomenclature revision warning is shown at most once per form instance.
        /// </summary>
        bool isShowNomenclatureRevisionWarning;

        /// <summary>
        /// Active terminals: the terminals from the database whose Id appears in
        /// AppSettings.TerminalIdActiveList; stays null when that list is null.
        /// </summary>
        List<DeliveryTerminal> terminalList;
        Address address;
        /// <summary>
        /// terminal is the kitchen used for delivery, and terminalSelfService is the point used for
        /// takeaway and eat-in. Under CheckoutOrderShowAlwaysDeliveryTerminal, UpdateTerminal
        /// writes the same object into both.
        /// </summary>
        DeliveryTerminal terminal;
        DeliveryTerminal terminalSelfService;
        string comm;
        /// <summary>
        /// Target order time. In "now" mode UpdateLoyality recomputes it as now plus
        /// orderDurationInMinutes, rounded with RoundTo5Minute; in manual mode the time and date
        /// dialogs set it.
        /// </summary>
        DateTime customOrderTime;
        int orderDurationInMinutes;     //Длительность доставки в минутах
        /// <summary>
        /// True after the manual-time toggle is tapped; decides whether customOrderTime is sent
        /// with recalculations and to the pay form.
        /// </summary>
        bool isManualDeliveryDate;
        /// <summary>
        /// When true, delivery is left out of the switcher, and btnDelivery_Click moves to takeaway
        /// or eat-in, or disables Next when neither is available.
        /// </summary>
        bool isSelfServiceOnlyMarker;
        /// <summary>
        /// Basket sum, read from the database each time a calculation finishes with Success or
        /// Error.
        /// </summary>
        decimal sum;
        Product changeBasketProductFirst;
        Product changeBasketProductSecond;
        bool isChangeBasketProductSecondDefault;
        /// <summary>
        /// Number of decimal places used when rounding the discount sums, taken from
        /// BonusDecimalPlaces.
        /// </summary>
        int decimalPlaces;
        ConfigExternal configExternal;
        List<PaymentType> paymentTypeList;
        List<Basket> basketList;

        /// <summary>
        /// isSelfService is true for both takeaway and eat-in, and isSelfInside tells eat-in apart.
        /// Handlers derive the order type as isSelfService ? (isSelfInside ? SelfInside :
        /// SelfService) : Delivery.
        /// </summary>
        bool isSelfService;
        bool isSelfInside;
        bool isNoCall;
        bool isCustomCheckFirst;
        bool isCustomCheckSecond;
        bool isContactless;
        string defTerminalCaption;
        string defTerminalName;
        string defTerminalDetail;
        ApiDeliveryWorker.Bonus.CheckinResultResponse checkinResult;
        decimal discount;
        /// <summary>
        /// Null when the check-in result carries no promo code; otherwise the rounded promo
        /// discount, which may be zero.
        /// </summary>
        decimal? discountPromocode;
        DeliveryServiceProductInfo deliveryServiceProduct;
        bool onlinePayTest;
        string promoCode;

        bool IsCardAvailableOs => (int)Build.VERSION.SdkInt >= 19;

        /// <summary>
        /// The async void lifecycle method awaits only the Google Pay check, and does it last, so
        /// the form is fully set up before that await yields.
        /// </summary>
        protected async override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.OrderCheckoutForm);
            AppDelegate.Sender.ClearOrderLoyality();

            configExternal = AppConfig.External;
            btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
            btnSendOrder = FindViewById<Button>(Resource.Id.btnSendOrder);
            svMain = FindViewById<ScrollView>(Resource.Id.svMain);
            LinearLayout llMain = FindViewById<LinearLayout>(Resource.Id.llMain);
            LinearLayout svMainContent = FindViewById<LinearLayout>(Resource.Id.svMainContent);
            // Tapping empty space outside the fields hides the keyboard and clears focus from
            // whichever field holds it.
            llMain.Click += (sender, e) =>
            {
                Util.HideKeyboard(this);
                svMainContent.FindFocus()?.ClearFocus();
            };

            imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);
            lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
            btnPromoCode = FindViewById<Button>(Resource.Id.btnPromoCode);
            btnProfile = FindViewById<Button>(Resource.Id.btnProfile);
            btnUpdateLoyality = FindViewById<Button>(Resource.Id.btnUpdateLoyality);
            lblIsSelfServiceOnlyMarker = FindViewById<TextView>(Resource.Id.lblIsSelfServiceOnlyMarker);
            lblRecipientCaption = FindViewById<TextView>(Resource.Id.lblRecipientCaption);
            eName = FindViewById<EditText>(Resource.Id.eName);
            lblPhonePrefix = FindViewById<TextView>(Resource.Id.lblPhonePrefix);
            ePhone = FindViewById<EditText>(Resource.Id.ePhone);
            // lblPhonePrefix shows the country prefix, so the field holds the 10-digit remainder;
            // reaching exactly 10 characters hides the keyboard, matching the length CheckForm
            // requires.
            ePhone.TextChanged += (sender, e) =>
            {
                if ((sender as EditText).Text.Length == Convert.ToInt16("10"))
                    Util.HideKeyboard(this);
            };
            vCustomCheckFirst = FindViewById<LinearLayout>(Resource.Id.vCustomCheckFirst);
            lblCustomCheckFirst = FindViewById<TextView>(Resource.Id.lblCustomCheckFirst);
            eCustomCheckFirst = FindViewById<EditText>(Resource.Id.eCustomCheck);
            // The scroll waits 400 ms so the keyboard can open, then scrolls to container top +
            // field top + field height. For example, a container at 800, field top 40 and height
            // 60 scrolls to 900, which shows the field's bottom edge.
            eCustomCheckFirst.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                {
                    svMain.PostDelayed(() => {
                        svMain.SmoothScrollTo(0, vCustomCheckFirst.Top + eCustomCheckFirst.Top + eCustomCheckFirst.Height);
                    }, 400);
                }
            };
            lblTypeCaption = FindViewById<TextView>(Resource.Id.lblTypeCaption);
            vDeliveryType = FindViewById<RelativeLayout>(Resource.Id.vDeliveryType);
            btnDelivery = FindViewById<ToggleButton>(Resource.Id.btnDelivery);
            btnSelfService = FindViewById<ToggleButton>(Resource.Id.btnSelfService);
            btnSelfInside = FindViewById<ToggleButton>(Resource.Id.btnSelfInside);
            vCustomCheckSecond = FindViewById<LinearLayout>(Resource.Id.vCustomCheckSecond);
            lblCustomCheckSecond = FindViewById<TextView>(Resource.Id.lblCustomCheckSecond);

            vContactless = FindViewById<RelativeLayout>(Resource.Id.vContactless);
            lblContactless = FindViewById<TextView>(Resource.Id.lblContactless);
            eContactless = FindViewById<EditText>(Resource.Id.eContactless);

            // Same delayed scroll as the first custom-check field, keeping the contactless note
            // visible above the keyboard.
            eContactless.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                {
                    svMain.PostDelayed(() => { 
                        svMain.SmoothScrollTo(0, vContactless.Top + eContactless.Top + eContactless.Height); 
                    }, 400);
                }
            };

            vTime = FindViewById<RelativeLayout>(Resource.Id.vTime);
            btnTime = FindViewById<Button>(Resource.Id.btnTime);
            btnDate = FindViewById<Button>(Resource.Id.btnDate);
            btnMinus = FindViewById<Button>(Resource.Id.btnMinus);
            btnPlus = FindViewById<Button>(Resource.Id.btnPlus);
            btnShowContactList = FindViewById<Button>(Resource.Id.btnShowContactList);
            btnTimeNow = FindViewById<ToggleButton>(Resource.Id.btnTimeNow);
            btnTimeManual = FindViewById<ToggleButton>(Resource.Id.btnTimeManual);

            lblPayDivider = FindViewById<TextView>(Resource.Id.lblPayDivider);

            llPerson = FindViewById<LinearLayout>(Resource.Id.llPerson);
            vBookTable = FindViewById<LinearLayout>(Resource.Id.vBookTable);
            vAddress = FindViewById<LinearLayout>(Resource.Id.vAddress);
            vTerminal = FindViewById<LinearLayout>(Resource.Id.vTerminal);
            btnAddress = FindViewById<RelativeLayout>(Resource.Id.btnAddress);
            btnTerminal = FindViewById<RelativeLayout>(Resource.Id.btnTerminal);
            vNoCall = FindViewById<LinearLayout>(Resource.Id.vNoCall);
            imgNoCall = FindViewById<ImageView>(Resource.Id.imgNoCall);
            imgCustomCheckFirst = FindViewById<ImageView>(Resource.Id.imgCustomCheckFirst);
            imgCustomCheckSecond = FindViewById<ImageView>(Resource.Id.imgCustomCheckSecond);
            imgContactless = FindViewById<ImageView>(Resource.Id.imgContactless);
            imgTime = FindViewById<ImageView>(Resource.Id.imgTime);
            imgDate = FindViewById<ImageView>(Resource.Id.imgDate);
            lblPersonCaption = FindViewById<TextView>(Resource.Id.lblPersonCaption);
            lblPerson = FindViewById<TextView>(Resource.Id.lblPerson);
            lblBookTableCaption = FindViewById<TextView>(Resource.Id.lblBookTableCaption);
            eBookTable = FindViewById<EditText>(Resource.Id.eBookTable);
            // Same delayed scroll, applied to the table number field.
            eBookTable.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                {
                    svMain.PostDelayed(() => {
                        svMain.SmoothScrollTo(0, vBookTable.Top + eBookTable.Top + eBookTable.Height);
                    }, 400);
                }
            };

            lblCommentCaption = FindViewById<TextView>(Resource.Id.lblCommentCaption);
            eComm = FindViewById<EditText>(Resource.Id.eComm);
            vCommentCaption = FindViewById<RelativeLayout>(Resource.Id.vCommentCaption);
            // Same delayed scroll for the comment field, measured from its caption container.
            eComm.FocusChange += (sender, e) =>
            {
                if (e.HasFocus)
                {
                    svMain.PostDelayed(() => {
                        svMain.SmoothScrollTo(0, vCommentCaption.Top + eComm.Top + eComm.Height);
                    }, 400);
                }
            };

            lblAddressCaption = FindViewById<TextView>(Resource.Id.lblAddressCaption);
            lblAddressName = FindViewById<TextView>(Resource.Id.lblAddressName);
            lblAddressDetail = FindViewById<TextView>(Resource.Id.lblAddressDetail);
            imgAddress = FindViewById<ImageView>(Resource.Id.imgAddress);
            btnDeliveryInfo = FindViewById<TextView>(Resource.Id.btnDeliveryInfo);
            lblTerminalCaption = FindViewById<TextView>(Resource.Id.lblTerminalCaption);
            lblTerminalName = FindViewById<TextView>(Resource.Id.lblTerminalName);
            lblTerminalDetail = FindViewById<TextView>(Resource.Id.lblTerminalDetail);
            imgTerminal = FindViewById<ImageView>(Resource.Id.imgTerminal);

            lblNoCall = FindViewById<TextView>(Resource.Id.lblNoCall);

            //vSum
            lblSumTitle = FindViewById<TextView>(Resource.Id.lblSumTitle);
            lblSum = FindViewById<TextView>(Resource.Id.lblSum);
            lblSumWithDiscount = FindViewById<TextView>(Resource.Id.lblSumWithDiscount);

            lblSumDiscountTitle = FindViewById<TextView>(Resource.Id.lblSumDiscountTitle);
            lblSumDiscount = FindViewById<TextView>(Resource.Id.lblSumDiscount);

            lblSumDiscountPromocodeTitle = FindViewById<TextView>(Resource.Id.lblSumDiscountPromocodeTitle);
            lblSumDiscountPromocode = FindViewById<TextView>(Resource.Id.lblSumDiscountPromocode);

            lblSumDeliveryTitle = FindViewById<TextView>(Resource.Id.lblSumDeliveryTitle);
            lblSumDelivery = FindViewById<TextView>(Resource.Id.lblSumDelivery);

            lblSumPayTitle = FindViewById<TextView>(Resource.Id.lblSumPayTitle);
            lblSumPay = FindViewById<TextView>(Resource.Id.lblSumPay);

            lblSumBonusTitle = FindViewById<TextView>(Resource.Id.lblSumBonusTitle);
            lblSumBonus = FindViewById<TextView>(Resource.Id.lblSumBonus);
            pbUpdateLoyality = FindViewById<ImageView>(Resource.Id.pbUpdateLoyality);

            pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
            vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);

            lblCheckCreateMessage = FindViewById<TextView>(Resource.Id.lblCheckCreateMessage);

            btnDeliveryInfo.Click += btnDeliveryInfo_Click;
            btnAddress.Click += btnAddress_Click;
            btnTerminal.Click += btnTerminal_Click;
            btnTime.Click += btnTime_Click;
            btnDate.Click += btnDate_Click;
            btnDelivery.Click += btnDelivery_Click;
            btnSelfService.Click += btnSelfService_Click;
            btnSelfInside.Click += btnSelfInside_Click;
            btnTimeNow.Click += btnTimeNow_Click;
            btnTimeManual.Click += btnTimeManual_Click;
            vNoCall.Click += vNoCall_Click;
            vCustomCheckFirst.Click += chkCustomCheckFirst_Click;
            vCustomCheckSecond.Click += chkCustomCheckSecond_Click;
            vContactless.Click += chkContactless_Click;
            btnShowContactList.Click += ShowContact;
            btnUpdateLoyality.Click += btnUpdateLoyality_Click;
            btnMinus.Click += btnMinus_Click;
            btnPlus.Click += btnPlus_Click;

            btnPromoCode.Click += ChangePromoCode;

            // The profile form opens with request code 2; OnActivityResult handles any code other
            // than 1 by its "ResultFromActivity" extra.
            btnProfile.Click += (sender, e) =>
            {
                Intent intent = new Intent(this, typeof(ProfileForm));
                intent.PutExtra("paramIsFromOrderCheckout", true);
                StartActivityForResult(intent, 2,
                    ActivityOptions.MakeCustomAnimation(this, Resource.Animation.slide_in_right, Resource.Animation.hold).ToBundle());
            };

            // When takeaway or eat-in is selected while delivery is offered, a recalculation with
            // OrderTypeEnum.None and no address is requested before closing; on delivery, or when
            // delivery is not offered, none is sent.
            btnClose.Click += (sender, e) =>
            {
                if (isSelfService && orderTypeList.Any(x => x == OrderTypeEnum.Delivery))
                    AppDelegate.Sender.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, OrderTypeEnum.None, null);

                CloseForm();
            };
            btnSendOrder.Click += btnNext_Click;

            // Must come after every FindViewById and handler hookup, because it fills those views
            // and calls click handlers directly through InitDeliveryTypeSwitcher.
            OnCreateView();

            // Until this await completes, isReadyToGooglePay keeps its default false.
            isReadyToGooglePay = await IsReadyToGooglePay();
        }

        //Запрос доступности Google Pay
        async Task<bool> IsReadyToGooglePay()
        {
            // Without Google Play services available, readiness is false and no wallet request is
            // made.
            if (!Util.isGooglePlayServiceAvailability(this, ConnectionResult.Unknown))
                return false;

            var walletOptions = new global::Android.Gms.Wallet.WalletClass.WalletOptions.Builder().SetEnvironment(WalletConstants.EnvironmentTest).Build();

            // Readiness is asked for both plain card and tokenized card payment methods.
            var request = IsReadyToPayRequest.NewBuilder()
                .AddAllowedPaymentMethod(WalletConstants.PaymentMethodCard)
                .AddAllowedPaymentMethod(WalletConstants.PaymentMethodTokenizedCard)
                .Build();
            
            var paymentsClient = WalletClass.GetPaymentsClient(this, walletOptions);
            // The awaited result of IsReadyToPayAsync is cast to bool and returned as the
            // readiness answer.
            var task = await paymentsClient.IsReadyToPayAsync(request);
            
            return (bool)task;
        }

        /// <summary>
        /// Opens the system phone picker with request code 1; OnActivityResult copies the picked
        /// number into the first custom-check field.
        /// </summary>
        void ShowContact(Object sender, EventArgs e)
        {
            Intent intent = new Intent(Intent.ActionPick, ContactsContract.CommonDataKinds.Phone.ContentUri);
            StartActivityForResult(intent, 1);
        }
        /// <summary>
        /// Builds orderTypeList, hides the buttons of missing types, and selects a starting type.
        /// When no type is required, it starts from the config's available types (delivery is
        /// skipped under the self-service-only marker) and drops any type that no active terminal
        /// supports. When a type is required, only AppSettings.OrderTypeActive is offered. Handlers
        /// are called with null EventArgs, so the takeaway and eat-in handlers send no
        /// recalculation for this first choice, while btnDelivery_Click can still send one.
        /// </summary>
        void InitDeliveryTypeSwitcher()
        {
            orderTypeList.Clear();
            if (!configExternal.OrderTypeRequired)
            {
                if (configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.Delivery) && !isSelfServiceOnlyMarker)
                    orderTypeList.Add(OrderTypeEnum.Delivery);
                if (configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.SelfService))
                    orderTypeList.Add(OrderTypeEnum.SelfService);
                if (configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.SelfInside))
                    orderTypeList.Add(OrderTypeEnum.SelfInside);

                if (terminalList != null)
                {
                    if (!terminalList.Any(x => x.OrderTypeList.Any(y => y == OrderTypeEnum.Delivery)))
                        orderTypeList.Remove(OrderTypeEnum.Delivery);
                    if (!terminalList.Any(x => x.OrderTypeList.Any(y => y == OrderTypeEnum.SelfService)))
                        orderTypeList.Remove(OrderTypeEnum.SelfService);
                    if (!terminalList.Any(x => x.OrderTypeList.Any(y => y == OrderTypeEnum.SelfInside)))
                        orderTypeList.Remove(OrderTypeEnum.SelfInside);
                }
            }
            else
                orderTypeList.Add(AppSettings.OrderTypeActive);
                    
            //Если нет самовывоза в зале
            if (!orderTypeList.Any(x => x == OrderTypeEnum.SelfInside))
                Extension.SetHidden(btnSelfInside);
            //Если нет самовывоза
            if (!orderTypeList.Any(x => x == OrderTypeEnum.SelfService))
                Extension.SetHidden(btnSelfService);
            //Если нет доставки
            if (!orderTypeList.Any(x => x == OrderTypeEnum.Delivery))
                Extension.SetHidden(btnDelivery);

            if (orderTypeList.Any(x => x == OrderTypeEnum.SelfInside) &&
                (configExternal.SelfServiceInsideDefaultValue ||
                 (configExternal.OrderTypeRequired && AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside)))
            {
                // Eat-in wins when it is offered and either is the config default or is the
                // required active type; otherwise delivery is preferred, and takeaway is the last
                // resort.
                btnSelfInside_Click(btnSelfInside, null);
            }
            else if (orderTypeList.Any(x => x == OrderTypeEnum.Delivery))
                btnDelivery_Click(btnDelivery, null);
            else
                btnSelfService_Click(btnSelfService, null);
                
            // The switcher is hidden only for a single delivery option or a required type. For
            // example, config [Delivery, SelfService] with terminals that only support SelfService
            // leaves [SelfService]: the delivery button is hidden, takeaway is selected, and the
            // switcher stays visible with one button.
            if (orderTypeList.Count == 1 && (orderTypeList.Any(x => x == OrderTypeEnum.Delivery) || configExternal.OrderTypeRequired))
            {
                vDeliveryType.SetHidden();
            }
        }
        /// <summary>
        /// Works like a radio group: selecting one toggle unchecks the other two. Deselecting does
        /// not recurse, so the mutual calls end. A hidden button is skipped entirely and never
        /// becomes checked.
        /// </summary>
        void btnDeliverySelected(bool isSelected = true)
        {
            if (!btnDelivery.IsVisible()) return;

            btnDelivery.Checked = isSelected;
            Util.SetTextFont(isSelected, btnDelivery);
            if (isSelected)
            {
                btnSelfServiceSelected(false);
                btnSelfInsideSelected(false);
            }
        }
        void btnSelfServiceSelected(bool isSelected = true)
        {
            if (!btnSelfService.IsVisible()) return;

            btnSelfService.Checked = isSelected;
            Util.SetTextFont(isSelected, btnSelfService);
            if (isSelected)
            {
                btnDeliverySelected(false);
                btnSelfInsideSelected(false);
            }
        }
        void btnSelfInsideSelected(bool isSelected = true)
        {
            if (!btnSelfInside.IsVisible()) return;

            btnSelfInside.Checked = isSelected;
            Util.SetTextFont(isSelected, btnSelfInside);
            if (isSelected)
            {
                btnDeliverySelected(false);
                btnSelfServiceSelected(false);
            }
        }

        /// <summary>
        /// In "now" mode the time and date buttons only display the computed time and are disabled;
        /// they stay visible unless OrderDateTimeCalcHidden. Both buttons are disabled even when
        /// called with false, so btnTimeManualSelected must call this before enabling them, and the
        /// same holds in reverse here.
        /// </summary>
        void btnTimeNowSelected(bool isSelected = true)
        {
            if (!btnTimeNow.IsVisible()) return;

            btnTimeNow.Checked = isSelected;
            if (isSelected) btnTimeManualSelected(false);
            Util.SetTextFont(isSelected, btnTimeNow);
            Util.SetTextFont(!isSelected, btnTimeManual);
            Extension.SetEnabled(btnTime, false);
            Extension.SetEnabled(btnDate, false);
            btnDate.Alpha = 1f;
            Extension.SetVisible(btnTime, !configExternal.OrderDateTimeCalcHidden);
            Extension.SetVisible(btnDate, btnTime.IsVisible());
            Extension.SetVisible(imgDate, btnTime.IsVisible());
            Extension.SetVisible(imgTime, btnTime.IsVisible());
        }
        /// <summary>
        /// Manual mode enables the time button always and the date button only when
        /// orderDateIsChange; the buttons and icons are shown regardless of
        /// OrderDateTimeCalcHidden.
        /// </summary>
        void btnTimeManualSelected(bool isSelected = true)
        {
            if (!btnTimeManual.IsVisible()) return;

            btnTimeManual.Checked = isSelected;
            if (isSelected) btnTimeNowSelected(false);
            Util.SetTextFont(isSelected, btnTimeManual);
            Util.SetTextFont(!isSelected, btnTimeNow);

            Extension.SetEnabled(btnTime, true);
            Extension.SetEnabled(btnDate, orderDateIsChange);
            Extension.SetVisible(btnTime, true);
            Extension.SetVisible(btnDate, true);
            Extension.SetVisible(imgDate, true);
            Extension.SetVisible(imgTime, true);
        }

        void SetFormTitle(string title)
        {
            Extension.SetText(lblTitle, title);
        }

        /// <summary>
        /// When saved addresses are allowed, AddressListForm opens with the current address
        /// serialized; otherwise StreetListForm opens. Both use request code 0, and the result is
        /// told apart by its "ResultFromActivity" value.
        /// </summary>
        private void btnAddress_Click(object sender, EventArgs e)
        {
            if (!AppConfig.External.SaveAddressDisable)
            {
                var intent = new Intent(this, typeof(AddressListForm));
                if (address != null)
                    intent.PutExtra("paramInAddress", UtilShared.Serialized(address));

                StartActivityForResult(intent, 0);
                OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.hold);
            }
            else
            {
                StartActivityForResult(new Intent(this, typeof(StreetListForm)), 0);
            }

            OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.hold);
        }
        /// <summary>
        /// A visible address section means delivery, so the list is captioned as the kitchen to
        /// deliver from and paramIsSelfService is false. paramOrderType is 3 for eat-in, 2 for
        /// takeaway and 1 for delivery.
        /// </summary>
        private void btnTerminal_Click(object sender, EventArgs e)
        {
            Intent intent = new Intent(this, typeof(TerminalListForm));
            if (vAddress.IsVisible())
            {
                intent.PutExtra("paramCaption", "Откуда привезти");
                intent.PutExtra("paramIsSelfService", false);
            }
            else
            {
                intent.PutExtra("paramCaption", defTerminalCaption);
                intent.PutExtra("paramIsSelfService", true);
            }
            if (isSelfInside)
                intent.PutExtra("paramOrderType", 3);
            else if (isSelfService)
                intent.PutExtra("paramOrderType", 2);
            else
                intent.PutExtra("paramOrderType", 1);
            intent.PutExtra("paramDepartmentId", AppSettings.DepartmentIdActive.ToString());
            StartActivityForResult(intent, 0);
            OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.hold);
        }
        /// <summary>
        /// Opens only in manual mode. Removing each handler before adding it keeps it attached
        /// once. The dialog's clear action resets the time to the earliest default through
        /// btnTimeOrDate_Clear.
        /// </summary>
        private void btnTime_Click(object sender, EventArgs e)
        {
            if (!isManualDeliveryDate) return;

            PopupOrderTimeDialog dialog = new PopupOrderTimeDialog("Отмена", "Сейчас", customOrderTime);
            dialog.OnOk -= btnTime_Change;
            dialog.OnOk += btnTime_Change;
            dialog.OnClear -= dialog_OnClear;
            dialog.OnClear += dialog_OnClear;
            dialog.Show(this);

            void dialog_OnClear()
            {
                btnTimeOrDate_Clear();
            }
        }
        /// <summary>
        /// Same pattern as the time dialog; the date picker cannot go below today.
        /// </summary>
        private void btnDate_Click(object sender, EventArgs e)
        {
            if (!isManualDeliveryDate) return;

            PopupOrderDateDialog dialog = new PopupOrderDateDialog("Отмена", "Сейчас", customOrderTime);
            dialog.OnOk -= btnDate_Change;
            dialog.OnOk += btnDate_Change;
            dialog.OnClear -= dialog_OnClear;
            dialog.OnClear += dialog_OnClear;
            dialog.MinDate = DateTime.Now.Date;
            dialog.Show(this);

            void dialog_OnClear()
            {
                btnTimeOrDate_Clear();
            }
        }
        /// <summary>
        /// Non-cancelable yes/no dialog; "yes" resets the time using the current
        /// orderDurationInMinutes, and "no" leaves the chosen time so the user can pick another.
        /// </summary>
        void DialogMinTimeShow(string message)
        {
            PopupSimpleDialog dialog = new PopupSimpleDialog("Оформление", message, "Да",
                "Нет", null);
            dialog.OkClick -= dialog_OkClick;
            dialog.OkClick += dialog_OkClick;
            dialog.Cancelable = false;
            dialog.Show(this);

            void dialog_OkClick()
            {
                btnTimeOrDate_Clear(orderDurationInMinutes);
            }
        }

        /// <summary>
        /// Does nothing when no info URL is configured; any exception while parsing or launching
        /// the viewer shows a toast instead of crashing.
        /// </summary>
        void btnDeliveryInfo_Click(Object sender, EventArgs e)
        {
            if (UtilShared.IsNull(AppConfig.External.DeliveryInfoUrl)) return;
            try
            {
                Android.Net.Uri uri = Android.Net.Uri.Parse(AppConfig.External.DeliveryInfoUrl);
                Intent intent = new Intent(Intent.ActionView, uri);
                StartActivity(intent);
            }
            catch
            {
                Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, this);
            }
        }

        /// <summary>
        /// Packs the validated form into intent extras for OrderCheckoutPayForm. Delivery sends the
        /// address and the delivery terminal, while takeaway and eat-in send only the pickup
        /// terminal, and paramIsTerminal says whether a terminal was attached. Optional extras are
        /// added only when their row is visible and checked or filled.
        /// </summary>
        private void ShowOrderCheckoutPayForm(object sender)
        {
            Intent intent = new Intent(this, typeof(OrderCheckoutPayForm));

            intent.PutExtra("paramIsSelfService", isSelfService);
            intent.PutExtra("paramPhone", ePhone.Text);

            intent.PutExtra("paramName", eName.Text.Trim());

            if (!isSelfService)
            {
                intent.PutExtra("paramAddress", UtilShared.Serialized(address));

                if (terminal != null)
                    intent.PutExtra("paramTerminal", UtilShared.Serialized(terminal));

                intent.PutExtra("paramIsTerminal", terminal != null);
            }
            else
            {
                if (terminalSelfService != null)
                    intent.PutExtra("paramTerminal", UtilShared.Serialized(terminalSelfService));

                intent.PutExtra("paramIsTerminal", terminalSelfService != null);
            }
            intent.PutExtra("paramComment", comm);
            intent.PutExtra("paramPersonsCount", person);

            intent.PutExtra("paramIsManualDeliveryDate", isManualDeliveryDate);
            // In "now" mode the time is recomputed at send time from the current duration, not
            // taken from the displayed value.
            DateTime dt = isManualDeliveryDate ? customOrderTime : UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(orderDurationInMinutes));
            // The en-US culture makes the date string independent of the device locale.
            intent.PutExtra("paramDeliveryDate", dt.ToString(CultureInfo.GetCultureInfo("en-US")));

            intent.PutExtra("paramDeliveryServiceProduct", JsonConvert.SerializeObject(deliveryServiceProduct));

            // Total to pay, the same formula as the on-screen total: sum 1000, discount 100, promo
            // 50 and delivery 200 give 1050; with no promo, GetValueOrDefault counts it as 0.
            intent.PutExtra("paramSum", Convert.ToDouble(sum - discount - discountPromocode.GetValueOrDefault() + (deliveryServiceProduct?.ProductSum ?? 0)));
            intent.PutExtra("paramPromocodeApplied", discountPromocode.HasValue);

            // Google Pay parameters go along only when the device is ready and the last
            // calculation supplied both a gateway and a merchant id.
            if (isReadyToGooglePay && UtilShared.IsNotNull(googlePayGateway) && UtilShared.IsNotNull(googlePayMerchantId))
            {
                intent.PutExtra("paramGooglePayGateway", googlePayGateway);
                intent.PutExtra("paramGooglePayMerchantId", googlePayMerchantId);
                intent.PutExtra("paramOnlinePayTest", onlinePayTest);
            }

            intent.PutExtra("paramCheckinResult", UtilShared.Serialized(checkinResult));

            intent.PutExtra("paramNoCall", isNoCall);
            intent.PutExtra("paramIsSelfInside", isSelfInside);

            // An empty or whitespace-only note is replaced by the default contactless delivery
            // text.
            if (vContactless.IsVisible() && isContactless)
                intent.PutExtra("paramContactlessDescription", 
                    string.IsNullOrEmpty(Extension.GetText(eContactless)?.Trim()) ? 
                        "Бесконтактная доставка" : Extension.GetText(eContactless));

            if (vBookTable.IsVisible() && UtilShared.IsNotNull(Extension.GetText(eBookTable)))
                intent.PutExtra("paramBookTable", Extension.GetText(eBookTable)?.Trim());

            if (vCustomCheckFirst.IsVisible() && isCustomCheckFirst)
                intent.PutExtra("paramCustomCheckFirst", eCustomCheckFirst.Text);
            if (vCustomCheckSecond.IsVisible() && isCustomCheckSecond)
                intent.PutExtra("paramCustomCheckSecond", isCustomCheckSecond.ToString());

            StartActivityForResult(intent, 0);
            OverridePendingTransition(Resource.Animation.slide_in_right, Resource.Animation.hold);
        }

        void ScrollGoDown()
        {
        }

        /// <summary>
        /// Handles only OK results that carry data. Request code 1 is the contact picker. Every
        /// other code is dispatched by the "ResultFromActivity" extra to the address, terminal or
        /// street handling, and unknown values are ignored.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (resultCode == Result.Ok && data != null)
            {
                //контакт из БД телефонной книги
                if (requestCode == 1)
                {
                    // The picked contact's URI is queried; the "data1" column of its first row
                    // holds the phone number for phone content rows.
                    ICursor cursor = ContentResolver.Query(data.Data, null, null, null, null);
                    if (cursor != null && cursor.Count > 0)
                    {
                        cursor.MoveToFirst();
                        var phoneNumber = cursor.GetString(cursor.GetColumnIndexOrThrow("data1"));
                        eCustomCheckFirst.Text = phoneNumber;
                        return;
                    }
                }
                else
                {
                    var result = data.GetStringExtra("ResultFromActivity");
                    switch (result)
                    {
                        case "Address" or "AddressList":
                            // A missing extra becomes an empty string; deserialization failures
                            // are swallowed, and the current address is kept.
                            var paramAddress = data.GetStringExtra("paramAddress") ?? String.Empty;
                            try
                            {
                                UpdateAddress(JsonConvert.DeserializeObject<Address>(paramAddress)); break;
                            }
                            catch
                            {
                            }
                            break;
                        case "TerminalList":
                            // If the terminal cannot be read, the method returns before scrolling,
                            // and the current terminal is kept.
                            var paramTerminal = data.GetStringExtra("paramTerminal") ?? String.Empty;
                            try
                            {
                                UpdateTerminal(JsonConvert.DeserializeObject<DeliveryTerminal>(paramTerminal)); 
                            }
                            catch
                            {
                                return;
                            }
                            // After a terminal is chosen, the form scrolls towards the bottom,
                            // where the sums and the Next button are.
                            svMain.SmoothScrollTo(0, svMain.Height);
                            break;
                        case "StreetList":
                            var paramStreetId = data.GetStringExtra("paramStreetId") ?? String.Empty;

                            // An empty street id ends handling; otherwise an address is built with
                            // the city from AppSettings and only the chosen street.
                            if (UtilShared.IsNull(paramStreetId)) return;

                            Guid streetId = new Guid(paramStreetId);
                            var paramStreetName = data.GetStringExtra("paramStreetName") ?? String.Empty;
                            try
                            {
                                UpdateAddress(new Address()
                                {
                                    CityId = AppSettings.CityId,
                                    City = AppSettings.CityName,
                                    CityAlias = AppSettings.CityAlias,
                                    StreetId = streetId,
                                    Street = paramStreetName,
                                });
                            }
                            catch
                            {
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Clears the static instance reference before finishing, with a slide-out animation.
        /// </summary>
        public void CloseForm()
        {
            self = null;
            Finish();
            OverridePendingTransition(0, Resource.Animation.slide_out_right);
        }
        /// <summary>
        /// Resume and stop drive isFormVisible, which decides whether loyalty and profile events
        /// are applied now or deferred.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            OnResumeForm();
        }
        protected override void OnStop()
        {
            base.OnStop();
            OnStopForm();
        }
        /// <summary>
        /// Saves the typed comment to AppSettings only while the basket has items; OnCreateView
        /// restores it into the comment field.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            if (eComm != null)
            {
                if (DatabaseHelper.GetBasketCount() > 0)
                    AppSettings.OrderComment = eComm.GetText();
            }
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(0, Resource.Animation.slide_out_right);
        }

        #region Промокод
        /// <summary>
        /// The dialog is prefilled with the current promoCode; the entered value is trimmed before
        /// UpdatePromoCode compares and stores it.
        /// </summary>
        void ChangePromoCode(object sender, EventArgs e)
        {
            FragmentTransaction ft = FragmentManager.BeginTransaction();
            PopupPromoCodeDialog dialog = new PopupPromoCodeDialog("Промокод", promoCode, "Отмена");
            dialog.OnOk += value =>
            {
                UpdatePromoCode(value.Trim());
            };
            dialog.Cancelable = false;
            dialog.Show(ft, "dialog fragment");
        }
        /// <summary>
        /// Runs on the UI thread, because it can be reached from event callbacks. The button is
        /// hidden unless the bonus system is active and promo codes are available; an empty text
        /// shows the upper-cased default caption.
        /// </summary>
        void SetPromoCodeButton(string text)
        {
            RunOnUiThread(() =>
            {
                if (!AppSettings.BonusSystem.IsActive || !isPromocodeAvailable)
                {
                    Extension.SetHidden(btnPromoCode);
                    return;
                }

                Extension.SetVisible(btnPromoCode, isPromocodeAvailable && AppSettings.BonusSystem.IsActive);

                Extension.SetText(btnPromoCode, text == string.Empty ? "Промокод".ToUpper() : text);
            });
        }
        #endregion

        #region Busy
        /// <summary>
        /// Starts the spinner and shows the full-screen busy overlay used around the remote address
        /// check.
        /// </summary>
        void ShowBusy()
        {
            Extension.StartProgressBar(pbBusy);
            Extension.SetVisible(vBusy, true);
        }
        void HideBusy()
        {
            Extension.SetHidden(vBusy, true);
            Extension.StopProgressBar(pbBusy);
        }
        #endregion

        #region Update
        /// <summary>
        /// Unsubscribing first keeps each handler attached once, even if this is called again; it
        /// also marks the form visible.
        /// </summary>
        void SubscribeEvent()
        {
            UnSubscribeEvent();
            AppDelegate.Sender.OnChangeOrderLoyality += UpdateLoyalityIfNeeded;
            AppDelegate.Sender.OnChangeProfile += UpdateProfileIfNeeded;
            isFormVisible = true;
        }
        void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnChangeOrderLoyality -= UpdateLoyalityIfNeeded;
            AppDelegate.Sender.OnChangeProfile -= UpdateProfileIfNeeded;
        }
        /// <summary>
        /// The event may arrive off the UI thread, so the update is posted with RunOnUiThread.
        /// While the form is hidden, only the pending flag is set, and the replay later passes null
        /// so UpdateLoyality reads the stored result.
        /// </summary>
        void UpdateLoyalityIfNeeded(CheckinAndCheckCreateOrderResult loyality)
        {
            if (isFormVisible)
                RunOnUiThread(() => { UpdateLoyality(loyality); });
            isUpdateLoyality = !isFormVisible;
        }
        /// <summary>
        /// Same deferral as loyalty: applied now when visible, otherwise remembered for
        /// OnResumeForm.
        /// </summary>
        void UpdateProfileIfNeeded()
        {
            if (isFormVisible)
                RunOnUiThread(() => { UpdateProfile(); });
            isUpdateProfile = !isFormVisible;
        }
        /// <summary>
        /// SubscribeEvent already set the flag during OnCreate, so the first resume returns at
        /// once. After a stop, it marks the form visible and replays any pending updates.
        /// </summary>
        void OnResumeForm()
        {
            if (isFormVisible) return;
            isFormVisible = true;
            if (isUpdateLoyality)
                UpdateLoyalityIfNeeded(null);
            if (isUpdateProfile)
                UpdateProfileIfNeeded();
        }
        void OnStopForm()
        {
            isFormVisible = false;
        }
        #endregion

        /// <summary>
        /// Sets up the form's content in a fixed order. Terminals and the date-change flag are
        /// loaded first because InitDeliveryTypeSwitcher reads them. Events are subscribed, texts
        /// and defaults are applied, and the duration and initial time are computed before the
        /// switcher selects a type. Locks for a required order type come after the selection, and
        /// UpdateLoyality runs last.
        /// </summary>
        void OnCreateView()
        {
            var terminals = AppSettings.TerminalIdActiveList;
            if (terminals != null)
            {
                // The join keeps database terminals whose Id is in the active list; ids with no
                // matching terminal are dropped.
                terminalList = DatabaseHelper.GetTerminalList().Join(terminals, ta => ta.Id, t => t, (ta, t) => ta).ToList();
            }

            orderDateIsChange = configExternal.OrderDateIsChange;
            if (terminalList != null)
            {
                // Changing the date needs both the config flag and at least one active terminal
                // allowing it; with no terminal list, the config value stands.
                if (!terminalList.Any(x => x.OrderDateIsChange))
                    orderDateIsChange = false;
            }

            #region OnCreate

            SubscribeEvent();

            //Оформление
            Extension.SetVisible(imgCaptionBG, AppConfig.CaptionImageBG);
            SetFormTitle("Оформление".ToUpper(AppConfig.CaptionTextUpper));

            Extension.SetText(btnPromoCode, "Промокод".ToUpper());
            Extension.SetText(btnSendOrder, "Далее".ToUpper());

            //Получатель
            Extension.SetHint(eName, string.Format("Имя*"));
            Extension.SetText(lblPhonePrefix, string.Format("+7"));
            Extension.SetHint(ePhone, $"9261234567*");
            Extension.SetText(lblIsSelfServiceOnlyMarker, "Доставка недоступна для некоторых позиций в заказе");
            //Доставка
            Extension.SetText(lblAddressCaption, "Адрес доставки".ToUpper(AppConfig.FieldCaptionTextUpper));
            Extension.SetText(btnDeliveryInfo, $"Информация о доставке");
            Extension.SetText(lblAddressName, $"Адрес не выбран");
            Extension.SetText(lblAddressDetail, $"Нажмите для выбора адреса");

            defTerminalCaption = $"Где забрать";
            Extension.SetText(lblTerminalCaption, defTerminalCaption.ToUpper(AppConfig.FieldCaptionTextUpper));
            Extension.SetText(lblTerminalName, $"Точка самовывоза не выбрана");
            // The default pickup texts are captured so btnSelfServiceAndInside can restore them
            // when no pickup point is chosen.
            defTerminalName = lblTerminalName.Text;
            Extension.SetText(lblTerminalDetail, $"Нажмите для выбора точки самовывоза");
            defTerminalDetail = lblTerminalDetail.Text;

            Extension.SetText(lblCustomCheckFirst, $"Nordbite мне порекомендовал друг");
            Extension.SetHint(eCustomCheckFirst, string.Format("Телефон*"));

            Extension.SetText(lblCustomCheckSecond, $"Мне нужен комплект столовых приборов");

            Extension.SetText(lblContactless, $"Бесконтактная доставка");
            Extension.SetHint(eContactless, $"Укажите где оставить (не обязательно)");

            Extension.SetText(btnTime, $"Сейчас");
            Extension.SetText(btnDate, $"Сегодня");
            Extension.SetText(lblPersonCaption, $"Сколько вас");
            Extension.SetText(lblBookTableCaption, "№ стола".ToUpper(AppConfig.FieldCaptionTextUpper));
            Extension.SetText(lblCommentCaption, $"Комментарий");
            Extension.SetText(lblNoCall, $"Не перезванивать");

            Extension.SetText(lblSumTitle, $"Сумма заказа");
            Extension.SetText(lblSumDiscountTitle, $"Скидка".ToLower());
            Extension.SetText(lblSumDiscountPromocodeTitle, $"Промокод".ToLower());
            Extension.SetText(lblSumDeliveryTitle, $"Стоимость доставки");
            Extension.SetText(lblSumPayTitle, $"Итого к оплате".ToUpper());

            Extension.SetText(btnUpdateLoyality, $"Обновить".ToUpper());

            Util.SetTextFont(AppConfig.FontSizeMedium, lblSumTitle, lblSumWithDiscount);
            Util.SetTextFont(AppConfig.FontSizeSmall, lblSumDeliveryTitle, lblSumDelivery);
            Util.SetTextFont(AppConfig.FontSizeListItemDesc, lblSumDiscountTitle, lblSumDiscount,
                lblSumDiscountPromocodeTitle, lblSumDiscountPromocode);
            Util.SetTextFont(AppConfig.FontSizeSmall, btnDeliveryInfo);
            Util.SetTextFontBold(AppConfig.FontSizeMedium, lblSumPayTitle, lblSumPay);

            Util.SetTextFont(AppConfig.FontSizeButtonListCell, btnUpdateLoyality, btnPromoCode);

            Util.SetTextColor(AppColor.FormText, lblSumTitle);
            Util.SetTextColor(AppColor.Discount, lblSumWithDiscount, lblSumDiscountTitle, lblSumDiscount);
            // The promo discount uses its own color unless that color is transparent, in which
            // case it falls back to the discount color.
            Util.SetTextColor(Util.IsTransparent(AppColor.DiscountByPromocode) ? AppColor.Discount : AppColor.DiscountByPromocode, lblSumDiscountPromocodeTitle, lblSumDiscountPromocode);
            Util.SetTextColor(AppColor.FormText, lblSumDeliveryTitle, lblSumDelivery, lblSumPayTitle, lblSumPay);

            // The delivery cost stays hidden until a calculation reports a positive delivery
            // charge.
            Extension.SetHidden(lblSumDelivery, true);

            Extension.SetVisible(btnDeliveryInfo, UtilShared.IsNotNull(AppConfig.External.DeliveryInfoUrl));

            // Recipient fields are prefilled from the stored owner, and the comment from the value
            // OnPause saved.
            Extension.SetText(ePhone, AppSettings.OwnerPhone);
            Extension.SetText(eName, AppSettings.OwnerName);
            Extension.SetText(eComm, AppSettings.OrderComment);

            Extension.SetVisible(vTime, !configExternal.OrderDateTimeHidden);
            Extension.SetVisible(vNoCall, !configExternal.NoCallLayoutHidden);
            // The no-call option starts from its config default; its icon is set only when the row
            // is shown.
            isNoCall = configExternal.NoCallLayoutDefault;
            if (vNoCall.IsVisible())
                Extension.SetImage(imgNoCall, isNoCall ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);

            // With no active order type, the maximum delivery duration is used; otherwise the
            // stored calculation's delivery restriction is used, falling back to the same maximum.
            orderDurationInMinutes = AppSettings.OrderTypeActive == OrderTypeEnum.None
                ? AppSettings.DeliveryDurationInMinuteMax
                : DatabaseHelper.GetOrderLoyality(true)?.Response?.CheckCreateOrderResult?.DeliveryRestriction?.DeliveryDurationInMinutes ?? AppSettings.DeliveryDurationInMinuteMax;
            // Initial order time: for example, 12:03 plus 45 minutes is 12:48, which
            // RoundTo5Minute then adjusts to a five-minute step.
            customOrderTime = UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(orderDurationInMinutes));

            // The marker is hidden first; btnDelivery_Click shows it again when the
            // self-service-only marker is set.
            lblIsSelfServiceOnlyMarker.SetHidden();
            InitDeliveryTypeSwitcher();

            // With a required order type, the address button is enabled only when no type is
            // active or no saved address exists, and the terminal button only when no type is
            // active. The arrow icons and hint texts follow those enabled states.
            if (configExternal.OrderTypeRequired)
            {
                btnAddress.SetEnabled(
                    AppSettings.OrderTypeActive == OrderTypeEnum.None ||
                    AppSettings.AddressId == Guid.Empty ||
                    UtilShared.IsNull(AppSettings.AddressName));
                btnTerminal.SetEnabled(AppSettings.OrderTypeActive == OrderTypeEnum.None);
                imgAddress.SetVisible(btnAddress.IsEnabled());
                lblAddressDetail.SetVisible(imgAddress.IsVisible(), false);
                imgTerminal.SetVisible(btnTerminal.IsEnabled());
                lblTerminalDetail.SetVisible(imgTerminal.IsVisible(), false);
            }

            Extension.SetVisible(llPerson, !configExternal.PersonCountHidden);
            // The count starts at 1, so minus starts disabled.
            Extension.SetEnabled(btnMinus, (person > 1));
            Extension.SetEnabled(btnPlus, (person < 30));

            // The first custom-check row and its field start hidden, so the contact-list button,
            // which follows the field, is hidden too.
            Extension.SetHidden(vCustomCheckFirst);
            Extension.SetHidden(eCustomCheckFirst);
            Extension.SetVisible(btnShowContactList, eCustomCheckFirst.IsVisible());
            // The cutlery row and its initial tick come from config.
            Extension.SetVisible(vCustomCheckSecond, configExternal.NeedCutleryVisible);
            isCustomCheckSecond = configExternal.NeedCutleryDefault;

            if (vCustomCheckFirst.IsVisible())
                Extension.SetImage(imgCustomCheckFirst, Util.ResourceCheckButtonOff);
            if (vCustomCheckSecond.IsVisible())
                Extension.SetImage(imgCustomCheckSecond, isCustomCheckSecond ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);

            // The contactless row appears only when delivery is among the offered types and config
            // does not hide it; the note field opens only after ticking.
            Extension.SetVisible(vContactless, orderTypeList.Any(x => x == OrderTypeEnum.Delivery) && !configExternal.ContactlessDeliveryHidden);
            Extension.SetHidden(eContactless);

            decimalPlaces = configExternal.BonusDecimalPlaces;
            // The first refresh, with no result passed in, reads the status from
            // AppDelegate.Sender and the stored result from the database.
            UpdateLoyality();
            #endregion

            // Sends the checkout metric with the sum as left by the UpdateLoyality call above: the
            // basket sum after a finished calculation, otherwise 0.
            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListCheckoutOrder)
                Metrica.EventCheckoutOrder(AppSettings.OwnerPhoneFull, sum);
        }
        /// <summary>
        /// Switches to delivery: shows the address section, restores the saved address if none is
        /// set, and arranges the terminal section. A recalculation is requested only when coming
        /// from takeaway or eat-in, or when a saved address was restored.
        /// </summary>
        void btnDelivery_Click(object sender, EventArgs e)
        {
            bool isNeedUpdateOrderLoyality = isSelfService;
            isSelfService = false;
            isSelfInside = false;

            btnDeliverySelected(true);
            btnSelfServiceSelected(false);
            btnSelfInsideSelected(false);
            Extension.SetVisible(vAddress, true);
            // The saved address is restored with isUpdateLoyality false, so the single request
            // below covers both the type change and the address.
            if (address == null && AppSettings.AddressId != Guid.Empty && !UtilShared.IsNull(AppSettings.AddressName))
            {
                var addr = DatabaseHelper.GetAddress(AppSettings.AddressId);
                if (addr != null)
                {
                    UpdateAddress(addr, isUpdateLoyality: false);
                    isNeedUpdateOrderLoyality = true;
                }
            }
            Util.SetTextColor(address == null ? AppColor.WarningText : AppColor.FormText, lblAddressName);

            // With the always-terminal option, delivery also shows the kitchen picker, with
            // warning-colored texts while no kitchen is chosen; otherwise the terminal section is
            // hidden.
            if (configExternal.CheckoutOrderShowAlwaysDeliveryTerminal)
            {
                Extension.SetVisible(vTerminal, true);
                Extension.SetText(lblTerminalCaption, "Откуда привезти".ToUpper(AppConfig.FieldCaptionTextUpper));
                if (terminal == null)
                {
                    Extension.SetText(lblTerminalName, $"Место приготовления не выбрано");
                    Extension.SetText(lblTerminalDetail, $"Нажмите для выбора места приготовления");
                }
                Util.SetTextColor(terminal == null ? AppColor.WarningText : AppColor.FormText, lblTerminalName);
            }
            else
            {
                Extension.SetHidden(vTerminal, true);
            }

            // Under the self-service-only marker, delivery is left at once for eat-in or takeaway;
            // those calls pass null EventArgs, so they send no request themselves. With no
            // takeaway type at all, delivery is unchecked and Next is disabled.
            if (isSelfServiceOnlyMarker)
                if (configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.SelfService))
                {
                    if (configExternal.SelfServiceInsideAvailable && configExternal.SelfServiceInsideDefaultValue)
                        btnSelfInside_Click(null, null);
                    else
                        btnSelfService_Click(null, null);
                }
                else
                {
                    btnDeliverySelected(false);
                    Extension.SetEnabled(btnSendOrder, false);
                }

            Extension.SetVisible(lblIsSelfServiceOnlyMarker, isSelfServiceOnlyMarker);

            Extension.SetHidden(vBookTable);
            //Обновить данные
            if (isNeedUpdateOrderLoyality)
            {
                // The type is derived after any redirect above, so a redirected call requests
                // takeaway or eat-in, while still passing the delivery address and terminal.
                OrderTypeEnum orderType =
                    isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
                if (!isManualDeliveryDate)
                {
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, this.address, terminal?.Id, null, terminal?.DeliveryGroupName);
                }
                else
                {
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, this.address, terminal?.Id, customOrderTime, terminal?.DeliveryGroupName);
                }
            }

            // Recomputed here because the takeaway and eat-in handlers hide the contactless row.
            Extension.SetVisible(vContactless, orderTypeList.Any(x => x == OrderTypeEnum.Delivery) && !AppConfig.External.ContactlessDeliveryHidden);
        }
        /// <summary>
        /// A recalculation is needed when coming from delivery or eat-in; programmatic calls with
        /// null EventArgs skip it. No address is sent for takeaway.
        /// </summary>
        void btnSelfService_Click(object sender, EventArgs e)
        {
            bool isNeedUpdateOrderLoyality = !isSelfService || isSelfInside;

            isSelfInside = false;
            btnSelfServiceSelected(true);
            btnDeliverySelected(false);
            btnSelfInsideSelected(false);
            btnSelfServiceAndInside();
            Extension.SetHidden(vBookTable);

            //Обновить данные
            OrderTypeEnum orderType =
                isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
            // e is null only for calls made from code, such as InitDeliveryTypeSwitcher and
            // btnDelivery_Click, which handle recalculation themselves or leave it out.
            if (isNeedUpdateOrderLoyality && e != null)
            {
                if (!isManualDeliveryDate)
                {
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null,
                        terminalSelfService?.Id, null, 
                        terminalSelfService?.DeliveryGroupName);
                }
                else
                {
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null, terminalSelfService?.Id,
                        customOrderTime, 
                        terminalSelfService?.DeliveryGroupName);
                }
            }

            Extension.SetHidden(vContactless);
        }

        /// <summary>
        /// A recalculation is needed when coming from delivery or takeaway, but not when eat-in is
        /// already selected. The table-number row appears when the pickup terminal allows table
        /// booking, or by the config default when no terminal is chosen.
        /// </summary>
        void btnSelfInside_Click(object sender, EventArgs e)
        {
            bool isNeedUpdateOrderLoyality = !isSelfService || !isSelfInside;

            isSelfInside = true;
            btnSelfInsideSelected(true);
            btnDeliverySelected(false);
            btnSelfServiceSelected(false);
            btnSelfServiceAndInside();
            Extension.SetVisible(vBookTable, isSelfInside && (terminalSelfService?.IsSelfInsideBookTable ?? configExternal.SelfInsideBookTableVisible));

            //Обновить данные
            OrderTypeEnum orderType =
                isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
            if (isNeedUpdateOrderLoyality && e != null)
            {
                if (!isManualDeliveryDate)
                {
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null,
                        terminalSelfService?.Id, null,
                        terminalSelfService?.DeliveryGroupName);
                }
                else
                {
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null,
                        terminalSelfService?.Id, customOrderTime,
                        terminalSelfService?.DeliveryGroupName);
                }
            }

            Extension.SetHidden(vContactless);
        }

        /// <summary>
        /// Shared by takeaway and eat-in: marks self service, unchecks delivery, and swaps the
        /// address section for the terminal section. With a required pickup or eat-in type, the
        /// first active terminal is applied through UpdateTerminal, which sends its own
        /// recalculation.
        /// </summary>
        void btnSelfServiceAndInside()
        {
            isSelfService = true;
            btnDeliverySelected(false);
            Extension.SetVisible(vTerminal, true);
            Extension.SetHidden(vAddress);

            if (configExternal.OrderTypeRequired)
            {
                if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfService || AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside)
                    UpdateTerminal(terminalList?.First());
            }
            // Eat-in uses the configured eat-in caption, and takeaway the default pickup caption.
            Extension.SetText(lblTerminalCaption, (isSelfInside ? configExternal.SelfServiceInsideText : defTerminalCaption)?.ToUpper(AppConfig.FieldCaptionTextUpper));
            if (terminalSelfService == null)
            {
                Extension.SetText(lblTerminalName, defTerminalName);
                Extension.SetText(lblTerminalDetail, defTerminalDetail);
            }
            // The terminal name turns to the warning color while no pickup point is chosen.
            Util.SetTextColor(terminalSelfService == null ? AppColor.WarningText : AppColor.FormText, lblTerminalName);
        }

        /// <summary>
        /// Going back to "now" recalculates only when leaving manual mode through a real click, and
        /// sends no time, so the server uses the earliest time.
        /// </summary>
        void btnTimeNow_Click(object sender, EventArgs e)
        {
            bool isNeedUpdateOrderLoyality = isManualDeliveryDate;

            isManualDeliveryDate = false;
            btnTimeNowSelected(true);

            //Обновить данные
            if (!isNeedUpdateOrderLoyality || e == null) return;

            OrderTypeEnum orderType =
                isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
            if (isSelfService)
                AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminalSelfService?.Id, null, terminalSelfService?.DeliveryGroupName);
            else
                AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminal?.Id, null, terminal?.DeliveryGroupName);
        }
        /// <summary>
        /// Entering manual mode sends nothing; a recalculation follows once a time or date is
        /// actually picked.
        /// </summary>
        void btnTimeManual_Click(object sender, EventArgs e)
        {
            isManualDeliveryDate = true;
            btnTimeManualSelected(true);
        }
        /// <summary>
        /// Ignores null. It stores the address and writes its id and name to AppSettings, which
        /// lets btnDelivery_Click restore it later; without a LocalId, a new random Guid is stored.
        /// It recalculates unless told not to, adding customOrderTime only in manual mode.
        /// </summary>
        void UpdateAddress(Address addr, bool isScroll = true, bool isUpdateLoyality = true)
        {
            if (addr == null) return;

            address = addr;
            Extension.SetText(lblAddressName, address.Name);
            Util.SetTextColor(address == null ? AppColor.WarningText : AppColor.FormText, lblAddressName);

            Guid addressId = addr.LocalId != null ? new Guid(addr.LocalId.ToString()) : Guid.NewGuid();
            AppSettings.AddressId = addressId;
            AppSettings.AddressName = addr.Name;

            if (isScroll) ScrollGoDown();

            OrderTypeEnum orderType =
                isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
            if (isUpdateLoyality)
                if (!isManualDeliveryDate)
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminal?.Id, null, terminal?.DeliveryGroupName);
                else
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminal?.Id, customOrderTime, terminal?.DeliveryGroupName);
        }
        void UpdateTerminal(DeliveryTerminal term, bool isScroll = true)
        {
            if (term == null) return;

            if (configExternal.CheckoutOrderShowAlwaysDeliveryTerminal)
            {
                // With the always-terminal option, one choice serves both delivery and pickup;
                // otherwise the choice goes to the slot of the current mode.
                terminal = terminalSelfService = term;
            }
            else
            {
                if (isSelfService)
                    terminalSelfService = term;
                else
                    terminal = term;
            }

            // The terminal's address is shown when present, otherwise its name.
            Extension.SetText(lblTerminalName, UtilShared.IsNull(term.Address) ? (term.Name ?? term.Name ?? string.Empty) : term.Address);
            Util.SetTextColor(term == null ? AppColor.WarningText : AppColor.FormText, lblTerminalName);

            Extension.SetVisible(vBookTable, isSelfInside && (term?.IsSelfInsideBookTable ?? configExternal.SelfInsideBookTableVisible));
            if (isScroll) ScrollGoDown();

            OrderTypeEnum orderType =
                isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
            // Every terminal change recalculates; the delivery address is included only in
            // delivery mode.
            if (!isManualDeliveryDate)
                AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, !isSelfService ? address : null, term?.Id, null, term?.DeliveryGroupName);
            else
                AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, !isSelfService ? address : null, term?.Id, customOrderTime, term?.DeliveryGroupName);
        }
        /// <summary>
        /// Keeps the current date and takes the new hour and minute. A result earlier than now
        /// rolls to the next day, with a warning.
        /// </summary>
        void btnTime_Change(DateTime newDate)
        {
            // For example, at 23:10 today, picking 00:30 gives today 00:30, which is in the past,
            // so it becomes tomorrow 00:30 and the date label shows tomorrow's date.
            newDate = customOrderTime.Date.AddHours(newDate.Hour).AddMinutes(newDate.Minute);
            //Если время заказа меньше текущего, то это следующий день
            if (newDate < DateTime.Now)
            {
                newDate = newDate.AddDays(1);
                PopupSimpleDialog dialog = new PopupSimpleDialog("Оформление",
                    "Внимание! Изменилась дата вашего заказа", "OK",
                    null, null);
                dialog.Show(this);
                // The date label changes only on a rollover; otherwise it keeps showing the
                // unchanged date.
                Extension.SetText(btnDate, newDate.Date > DateTime.Now.Date ? newDate.Date.ToString("dd.MM.yyyy") : "Сегодня");
            }
            Extension.SetText(btnTime, newDate.ToString("HH:mm"));

            // A recalculation goes out only when the time really changed; takeaway and eat-in send
            // the pickup terminal and no address.
            if (customOrderTime != newDate)
            {
                customOrderTime = newDate;

                OrderTypeEnum orderType =
                    isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
                if (isSelfService)
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null, terminalSelfService?.Id, customOrderTime, terminalSelfService?.DeliveryGroupName);
                else
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminal?.Id, customOrderTime, terminal?.DeliveryGroupName);
            }
        }
        /// <summary>
        /// Resets the time to the earliest possible time. Without an explicit duration, the
        /// per-type maximum is used: takeaway or eat-in take SelfServiceDurationInMinuteMax. The
        /// resulting recalculation carries no explicit time.
        /// </summary>
        void btnTimeOrDate_Clear(int? duration = null)
        {
            orderDurationInMinutes = duration ?? (isSelfService ? AppSettings.SelfServiceDurationInMinuteMax : AppSettings.DeliveryDurationInMinuteMax);
            var newDate = UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(orderDurationInMinutes));

            Extension.SetText(btnTime, newDate.ToString("HH:mm"));
            Extension.SetText(btnDate, newDate.Date > DateTime.Now.Date ? newDate.Date.ToString("dd.MM.yyyy") : "Сегодня");

            if (customOrderTime != newDate)
            {
                customOrderTime = newDate;
                OrderTypeEnum orderType =
                    isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
                if (isSelfService)
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null, terminalSelfService?.Id, null, terminalSelfService?.DeliveryGroupName);
                else
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminal?.Id, null, terminal?.DeliveryGroupName);
            }
        }
        /// <summary>
        /// Keeps the current hour and minute and takes the new date; a result earlier than now
        /// rolls forward one day, with the same warning as the time change.
        /// </summary>
        void btnDate_Change(DateTime newDate)
        {
            newDate = newDate.Date.AddHours(customOrderTime.Hour).AddMinutes(customOrderTime.Minute);
            //Если время заказа меньше текущего, то это следующий день
            if (newDate < DateTime.Now)
            {
                newDate = newDate.AddDays(1);
                PopupSimpleDialog dialog = new PopupSimpleDialog("Оформление",
                    "Внимание! Изменилась дата вашего заказа", "OK",
                    null, null);
                dialog.Show(this);
            }
            Extension.SetText(btnTime, newDate.ToString("HH:mm"));
            Extension.SetText(btnDate, newDate.Date > DateTime.Now.Date ? newDate.Date.ToString("dd.MM.yyyy") : "Сегодня");

            if (customOrderTime != newDate)
            {
                customOrderTime = newDate;
                OrderTypeEnum orderType =
                    isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
                if (isSelfService)
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, null, terminalSelfService?.Id, customOrderTime, terminalSelfService?.DeliveryGroupName);
                else
                    AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, address, terminal?.Id, customOrderTime, terminal?.DeliveryGroupName);
            }
        }

        /// <summary>
        /// A null sender re-applies the current state without toggling. When ticked, the phone
        /// field and contact-list button show; when unticked, the keyboard is hidden.
        /// </summary>
        void chkCustomCheckFirst_Click(object sender, EventArgs e)
        {
            if (sender != null)
                isCustomCheckFirst = !isCustomCheckFirst;
            Extension.SetImage(imgCustomCheckFirst, isCustomCheckFirst ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);
            Extension.SetVisible(eCustomCheckFirst, isCustomCheckFirst);
            Extension.SetVisible(btnShowContactList, eCustomCheckFirst.IsVisible());
            if (!isCustomCheckFirst)
                Util.HideKeyboard(this);
        }
        /// <summary>
        /// Toggles the cutlery choice on a real click; a null sender only redraws the icon.
        /// </summary>
        void chkCustomCheckSecond_Click(object sender, EventArgs e)
        {
            if (sender != null)
                isCustomCheckSecond = !isCustomCheckSecond;
            Extension.SetImage(imgCustomCheckSecond, isCustomCheckSecond ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);
        }

        #region Бесконтактная доставка
        /// <summary>
        /// Same toggle pattern as the first custom check, showing the optional note field only when
        /// ticked.
        /// </summary>
        void chkContactless_Click(object sender, EventArgs e)
        {
            if (sender != null)
                isContactless = !isContactless;
            Extension.SetImage(imgContactless, isContactless ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);
            Extension.SetVisible(eContactless, isContactless);
            if (!isContactless)
                Util.HideKeyboard(this);
        }

        /// <summary>
        /// Always toggles, whatever the sender; the choice is appended to the comment in
        /// btnNext_Click.
        /// </summary>
        void vNoCall_Click(object sender, EventArgs e)
        {
            isNoCall = !isNoCall;
            Extension.SetImage(imgNoCall, !isNoCall ? Util.ResourceCheckButtonOff : Util.ResourceCheckButtonOn);
        }

        /// <summary>
        /// Full recalculation using the current mode's terminal: the delivery address with the
        /// delivery kitchen, or no address with the pickup point. UpdatePromoCode also calls it
        /// after a promo change.
        /// </summary>
        void btnUpdateLoyality_Click(object sender, EventArgs e)
        {
            OrderTypeEnum orderType =
                isSelfService ? (isSelfInside ? OrderTypeEnum.SelfInside : OrderTypeEnum.SelfService) : OrderTypeEnum.Delivery;
            if (!isManualDeliveryDate)
                AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, !isSelfService ? address : null, isSelfService ? terminalSelfService?.Id : terminal?.Id, null, isSelfService ? terminalSelfService?.DeliveryGroupName : terminal?.DeliveryGroupName);
            else
                AppDelegate.Sender?.CalculateOrderLoyality(RequestSourceEnum.OrderCheckout, null, orderType, !isSelfService ? address : null, isSelfService ? terminalSelfService?.Id : terminal?.Id, customOrderTime, isSelfService ? terminalSelfService?.DeliveryGroupName : terminal?.DeliveryGroupName);
        }

        #endregion

        /// <summary>
        /// Guarded by the button's enabled state, so the count stays within 1..30: for example,
        /// plus at 29 gives 30 and disables plus.
        /// </summary>
        void btnMinus_Click(object sender, EventArgs e)
        {
            if (btnMinus.IsEnabled())
            {
                person--;
                Extension.SetText(lblPerson, person.ToString());
                Extension.SetEnabled(btnMinus, (person > 1));
                Extension.SetEnabled(btnPlus, (person < 30));
            }
        }
        void btnPlus_Click(object sender, EventArgs e)
        {
            if (btnPlus.IsEnabled())
            {
                person++;
                Extension.SetText(lblPerson, person.ToString());
                Extension.SetEnabled(btnMinus, (person > 1));
                Extension.SetEnabled(btnPlus, (person < 30));
            }
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first failure, which shows a toast or dialog
        /// and returns false. The order is recipient, address, terminal, table number, payment
        /// types, manual-time limits, working hours, friend's phone, problems from the stored
        /// calculation, per-product time windows, and finally the remote address check, which is
        /// the only awaited step.
        /// </summary>
        async Task<bool> CheckForm()
        {
            //Имя
            if (string.IsNullOrEmpty(eName.Text))
            {
                Util.ToastShow("Необходимо ввести имя получателя", ToastLength.Short, this);
                Extension.SetFocus(eName);
                return false;
            }
            //Телефон
            if (string.IsNullOrEmpty(ePhone.Text))
            {
                Util.ToastShow("Необходимо ввести телефон получателя", ToastLength.Short, this);
                Extension.SetFocus(ePhone);
                return false;
            }
            //Проверка телефона
            if (ePhone.Text.Length < Convert.ToInt16("10") || ePhone.Text.Length > Convert.ToInt16("10"))
            {
                // The number must be exactly 10 characters, since the prefix is shown separately.
                Util.ToastShow("Неверно введен номер телефона получателя", ToastLength.Short, this);
                Extension.SetFocus(ePhone);
                return false;
            }
            //Адрес
            if (!isSelfService && (address == null || address.CityId == null || address.CityId == Guid.Empty))
            {
                // Delivery needs an address with a non-empty CityId; addresses built from a street
                // pick get theirs from AppSettings.
                Util.ToastShow("Необходимо ввести адрес доставки", ToastLength.Short, this);
                return false;
            }
            //Терминал
            if (isSelfService ? terminalSelfService == null : (configExternal.CheckoutOrderShowAlwaysDeliveryTerminal && terminal == null))
            {
                // Takeaway and eat-in always need a pickup point; delivery needs a kitchen only
                // under the always-terminal option.
                Util.ToastShow(isSelfService ? "Необходимо выбрать точку для самовывоза" : "Необходимо выбрать место приготовления", ToastLength.Short, this);
                return false;
            }
            // The table number is required whenever its row is visible.
            if (vBookTable.IsVisible() && UtilShared.IsNull(Extension.GetText(eBookTable)))
            {
                Util.ToastShow("Необходимо указать № стола", ToastLength.Short, this);
                return false;
            }

            //проверяем что доступен способ оплаты. если нет ни одного способа оплаты - то выдает сообщение что доступны только типы заказа
            paymentTypeList ??= DatabaseHelper.GetPaymentTypeList();
            // Payment types are loaded from the database on the first check and kept for later
            // ones.
            if (paymentTypeList == null || paymentTypeList.Count == 0)
            {
                Util.ToastShow("Отсутствуют доступные типы оплаты. Выберите другой тип заказа", ToastLength.Short,
                    this);
                return false;
            }

            // A payment type fits if it is not a bonus wallet and either has no order-type list
            // (meaning every type) or lists the current mode's lowercase code. For example, a type
            // limited to "delivery" does not count for eat-in.
            bool isPaymentAvailable = false;
            if (isSelfInside)
            {
                isPaymentAvailable = paymentTypeList.Any(p =>
                    !p.IsBonusWallet && (p.OrderTypeList == null ||
                                         p.OrderTypeList.Any(o => o == "selfinside")));
            }
            else if (isSelfService)
            {
                isPaymentAvailable = paymentTypeList.Any(p =>
                    !p.IsBonusWallet && (p.OrderTypeList == null ||
                                        p.OrderTypeList.Any(o => o == "selfservice")));
            }
            else if (!isSelfService)
            {
                isPaymentAvailable = paymentTypeList.Any(p =>
                    !p.IsBonusWallet && (p.OrderTypeList == null ||
                                         p.OrderTypeList.Any(o => o == "delivery")));
            }

            if (!isPaymentAvailable)
            {
                Util.ToastShow("Отсутствуют доступные типы оплаты. Выберите другой тип заказа", ToastLength.Short,
                    this);
                return false;
            }

            //Проверка выбранного типа заказа
            if (isManualDeliveryDate)
            {
                // A manual time earlier than now plus the duration, rounded, is refused, and the
                // user is offered to reset it to the minimum.
                var minOrderTime = UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(orderDurationInMinutes));
                if (customOrderTime < minOrderTime)
                {
                    var durationMinute = $"{orderDurationInMinutes} " + "мин";
                    DialogMinTimeShow(isSelfService
                        ? $"Минимальное время приготовления {durationMinute}. Установить минимальное время?"
                        : $"Минимальное время приготовления и доставки {durationMinute}. Установить минимальное время?");
                    return false;
                }

                // For example, with a 7-day limit and today the 1st, maxOrderDay is the 8th at
                // 00:00 and the bound is the 9th at 00:00, so anything later than that is refused.
                var maxOrderDay = DateTime.Now.Date.AddDays(configExternal.PreorderDeliveryMaxDay);
                if (customOrderTime > maxOrderDay.AddDays(1))
                {
                    Util.ToastShow($"Заказ можно оформить максимум за {configExternal.PreorderDeliveryMaxDay} дн от текущей даты", ToastLength.Short, this);
                    return false;
                }
            }

            if (configExternal.CheckWorkTimeBeforeSend)
            {
                // Opening hours come from the mode's chosen terminal for the order time; if there
                // is none, or it gives none, the average of the active terminals is used, and a
                // null result skips the hours check.
                var openHour = (isSelfService ? terminalSelfService : terminal)?.OpeningHour(customOrderTime);
                if (openHour == null || (isSelfService ? terminalSelfService : terminal) == null)
                    openHour = DeliveryTerminal.GetOpenHourAverage(terminalList, customOrderTime);

                if (openHour != null)
                {
                    if (openHour.Closed)
                    {
                        Util.ToastShow("К сожалению в указанное время заведение не работает", ToastLength.Short, this);
                        return false;
                    }

                    if (!openHour.AllDay)
                    {
                        var fromTime = openHour.From;
                        var toTime = openHour.To;

                        // The order time is taken in minutes since midnight. The second test adds
                        // 1440 to cover hours that run past midnight: with From 600 and To 1560,
                        // an order at 01:00 is 60 and fails the first test, but 1500 passes the
                        // second.
                        var orderMinute = (customOrderTime - customOrderTime.Date).TotalMinutes;
                        if (!(orderMinute >= fromTime && orderMinute <= toTime))
                        {
                            if (!(orderMinute + 1440 >= fromTime && orderMinute + 1440 <= toTime))
                            {
                                Util.ToastShow("К сожалению в указанное время заведение не работает", ToastLength.Short, this);
                                return false;
                            }
                        }
                    }
                }
            }
            //Проверка телефона друга
            if (isCustomCheckFirst && UtilShared.IsNull(eCustomCheckFirst.Text))
            {
                // When the recommendation option is ticked, the friend's phone must be filled.
                Util.ToastShow("Необходимо заполнить номер телефона друга, порекомендовавшего Вам Nordbite", ToastLength.Short, this);
                Extension.SetFocus(eCustomCheckFirst);
                return false;
            }

            //После завершения запроса проверим расчет заказа
            {
                // A problem text in the stored calculation result blocks sending and is shown in a
                // non-cancelable dialog.
                CheckCreateOrderResult orderInfo = DatabaseHelper.GetOrderLoyality(true)?.Response?.CheckCreateOrderResult;
                if (orderInfo?.Problem != null && UtilShared.IsNotNull(orderInfo.Problem))
                {
                    OrderSendMessageShow(orderInfo?.Problem);
                    return false;
                }
            }

            // время доставки конкретных товаров
            basketList ??= DatabaseHelper.GetBasketList();
            // Keeps only product lines with time windows and sorts them by reject message, so
            // products sharing a message sit next to each other. The filtered list replaces the
            // cached basketList.
            basketList = basketList?
                .Where(b => b.ItemType == OrderItemType.Product && b.Product?.OrderTimeAvailable?.Any() == true)
                .OrderBy(b => b.Product.OrderTimeRejectMessage)
                .ToList();
            if (basketList?.Any() == true)
            {
                var message = string.Empty;
                var prevMessage = string.Empty;
                var isNeedBreak = false;
                foreach (var basket in basketList)
                {
                    // Only products not orderable at customOrderTime are reported.
                    if (basket.ItemType == OrderItemType.Product 
                        && basket.Product?.OrderTimeAvailable?.Any() == true && !basket.Product.IsOrderTimeAvailable(customOrderTime))
                    {
                        var orderTimeRejectMessage = basket.Product.OrderTimeRejectMessage;
                        // A message containing "{0}" is filled with the product's available-time
                        // text; if formatting throws, the raw message is used.
                        if (UtilShared.IsNotNull(basket.Product.OrderTimeRejectMessage) && basket.Product.OrderTimeRejectMessage.Contains("{0}"))
                        {
                            try
                            {
                                orderTimeRejectMessage = UtilShared.ToFormat(basket.Product.OrderTimeRejectMessage, basket.Product.GetOrderTimeAvailableStr(customOrderTime));
                            }
                            catch
                            {
                                orderTimeRejectMessage = basket.Product.OrderTimeRejectMessage;
                            }
                        }

                        // Products are grouped under their message, with names in parentheses. For
                        // example, A and B with message M, then C with N, give "M\n(A,
                        // B)\n\nN\n(C)": each new message closes the previous group, and the final
                        // parenthesis is added after the loop.
                        isNeedBreak = orderTimeRejectMessage != prevMessage;
                        if (isNeedBreak)
                        {
                            message += $"{(UtilShared.IsNotNull(message) ? ")\n\n" : "")}{orderTimeRejectMessage}\n";
                            prevMessage = orderTimeRejectMessage;
                        }

                        message += $"{(isNeedBreak ? "(" : ", ")}{basket.Product.Name}";
                    }
                }

                if (UtilShared.IsNotNull(message))
                {
                    message += ")";
                    OrderSendMessageShow(message);
                    return false;
                }
            }

            //Проверить адрес
            if (configExternal.CheckOrderAddressBeforeSend && !isSelfService && address != null)
            {
                // Runs only for delivery with the config check on. The busy overlay is hidden in
                // finally, even if the request throws. A null response passes, while a non-OK
                // error code or a false CheckResult shows the server's message or a default one.
                try
                {
                    ShowBusy();
                    CheckAddressResponse response = await ApiDeliveryWorker.CheckAddressAsync(address);
                    if (response != null && (response.ErrorCode != ErrorCodeEnum.OK || !response.CheckResult))
                    {
                        OrderSendMessageShow(UtilShared.IsNotNull(response.DisplayMessage)
                            ? response.DisplayMessage
                            : "Заказ не может быть доставлен по указанному адресу");
                        return false;
                    }
                }
                finally
                {
                    HideBusy();
                }
            }
            return true;
        }

        /// <summary>
        /// Empty messages are ignored; the dialog cannot be dismissed without pressing OK.
        /// </summary>
        void OrderSendMessageShow(string message)
        {
            if (UtilShared.IsNull(message)) return;
            PopupSimpleDialog popupSimple = new PopupSimpleDialog("Отправка заказа",
                message, "OK", null, null);
            popupSimple.Cancelable = false;
            popupSimple.Show(this);
        }

        /// <summary>
        /// Requires a connection, then CheckForm. It builds the order comment by appending each
        /// active option after the typed text, joined with ". ". For example, a typed "Ring twice"
        /// with no-call ticked becomes "Ring twice. " followed by the no-call label text.
        /// </summary>
        async void btnNext_Click(object sender, EventArgs e)
        {
            if (!Util.IsOnline(this))
            {
                Util.ToastShow("Отсутствует подключение", ToastLength.Short, this);
                return;
            }
            if (!await CheckForm()) return;

            comm = eComm.Text.Trim();
            if (isNoCall) comm = comm + (UtilShared.IsNotNull(comm) ? ". " : "") + Extension.GetText(lblNoCall);
            // Eat-in appends the configured eat-in text to the comment.
            if (isSelfService && isSelfInside)
                comm = comm + (UtilShared.IsNotNull(comm) ? ". " : "") +
                       (isSelfInside ? configExternal.SelfServiceInsideText : "С собой");
            if (vCustomCheckFirst.IsVisible() && isCustomCheckFirst)
                comm = comm + (UtilShared.IsNotNull(comm) ? ". " : "") +
                       Extension.GetText(lblCustomCheckFirst) + " " + eCustomCheckFirst.Text;
            if (vCustomCheckSecond.IsVisible() && isCustomCheckSecond)
                comm = comm + (UtilShared.IsNotNull(comm) ? ". " : "") +
                       Extension.GetText(lblCustomCheckSecond);
            if (vContactless.IsVisible() && isContactless)
                comm = comm + (UtilShared.IsNotNull(comm) ? ". " : "") +
                       (string.IsNullOrEmpty(Extension.GetText(eContactless)?.Trim()) ? "Бесконтактная доставка" : Extension.GetText(eContactless));
            if (vBookTable.IsVisible() && UtilShared.IsNotNull(Extension.GetText(eBookTable)))
                comm = comm + (UtilShared.IsNotNull(comm) ? ". " : "") +
                       $"№ стола {Extension.GetText(eBookTable)?.Trim()}";

            // When the nomenclature revision needs updating and a warning text is configured, the
            // warning is shown once per form instance, and the pay form opens only after its OK.
            if (!isShowNomenclatureRevisionWarning && UtilShared.IsNotNull(configExternal.NomenclatureRevisionWarning) &&
                AppSettings.IsNeedUpdate(AppSettings.RevisionClient, RevisionType.Nomenclature))
            {
                isShowNomenclatureRevisionWarning = true;

                PopupSimpleDialog dialog = new PopupSimpleDialog("Обновление", configExternal.NomenclatureRevisionWarning, "OK",null, null);
                dialog.OkClick += () => ShowOrderCheckoutPayForm(sender);
                dialog.Cancelable = false;
                dialog.Show(this);
                return;
            }
            ShowOrderCheckoutPayForm(sender);
        }

        #region Update

        /// <summary>
        /// Resets all derived values and hides the sum rows, then redraws from the calculation
        /// status. Processing shows the spinner and disables Next at half opacity. Error and
        /// Success read the basket sum and the result (passed in, or stored), then fill in
        /// discounts, delivery cost, terminal, duration, time and total, and re-enable Next. With
        /// no status, only the resets apply.
        /// </summary>
        void UpdateLoyality(CheckinAndCheckCreateOrderResult loyality = null)
        {
            bool isBonusOrderVisible = AppSettings.BonusSystem.IsBonusWalletAvailable && AppSettings.BonusSystem.IsActive;
            var loyalityStatus = AppDelegate.Sender?.CalculateOrderLoyalityStatus;

            //Сменить изображение-синхронизации и текст сумм
            lblSumTitle.SetHidden();
            lblSum.SetHidden();
            lblSumWithDiscount.SetHidden();

            lblSumDeliveryTitle.SetHidden();
            lblSumDelivery.SetHidden();

            lblSumDiscountTitle.SetHidden();
            lblSumDiscount.SetHidden();

            lblSumDiscountPromocodeTitle.SetHidden();
            lblSumDiscountPromocode.SetHidden();

            lblSumPayTitle.SetVisible();

            googlePayGateway = null;
            googlePayMerchantId = null;

            #region OrderLoyality Calculation
            // The promo code is re-read from AppSettings on every refresh, so the button reflects
            // the stored value.
            promoCode = AppSettings.PromoCode;

            btnPromoCode.SetHidden();

            // Clearing these first keeps values from an earlier result out of the totals and out
            // of the pay-form extras when the new result lacks them.
            checkinResult = null;
            discount = decimal.Zero;
            deliveryServiceProduct = null;
            discountPromocode = null;

            if (loyalityStatus != null)
            {
                switch (loyalityStatus)
                {
                    case AppProcessStatusType.Processing:
                        //Расчет
                        pbUpdateLoyality.SetColor(AppColor.FormText);
                        Extension.StartProgressBar(pbUpdateLoyality);
                        Extension.SetVisible(pbUpdateLoyality, true);
                        lblSumPay.SetHidden();
                        btnUpdateLoyality.SetHidden();
                        Extension.SetVisible(pbUpdateLoyality, true);
                        btnSendOrder.Alpha = 0.5f;
                        btnSendOrder.SetEnabled(false);
                        break;
                    case AppProcessStatusType.Error:
                    case AppProcessStatusType.Success:
                        Extension.StopProgressBar(pbUpdateLoyality);
                        pbUpdateLoyality.SetHidden();
                        sum = DatabaseHelper.GetBasketSum();

                        // With no result passed in, the stored calculation response is read from
                        // the database.
                        loyality ??= DatabaseHelper.GetOrderLoyality(true)?.Response;

                        //скидка
                        if (loyality != null && loyality.CheckinResult != null)
                        {
                            // Both discounts are rounded with RoundFloor to decimalPlaces; the
                            // promo discount stays null when the check-in result has no promo
                            // code.
                            discount = UtilShared.RoundFloor(loyality.CheckinResult.DiscountSum, decimalPlaces);
                            discountPromocode = UtilShared.IsNotNull(loyality.CheckinResult.PromoCode) ? UtilShared.RoundFloor(loyality.CheckinResult.DiscountSumByPromoCode, decimalPlaces) : null;

                            checkinResult = loyality.CheckinResult;

                            lblSumDiscount.SetVisible(discount > decimal.Zero);
                            lblSumDiscount.SetText($"-{UtilShared.ToCurrencyStr(discount)}");
                            lblSumDiscountTitle.SetVisible(lblSumDiscount.IsVisible());

                            // Three states: a promo code applied, with its amount; a code entered
                            // but not found in the result; or no code, with both promo rows
                            // hidden.
                            if (UtilShared.IsNotNull(AppSettings.PromoCode))
                            {
                                if (discountPromocode != null)
                                {
                                    lblSumDiscountPromocodeTitle.SetVisible();
                                    lblSumDiscountPromocodeTitle.SetText("Промокод".ToLower());
                                    lblSumDiscountPromocode.SetVisible(lblSumDiscountPromocodeTitle.IsVisible());
                                    lblSumDiscountPromocode.SetText($"{(discountPromocode > decimal.Zero ? "-" : "")}{UtilShared.ToCurrencyStr(discountPromocode.GetValueOrDefault())}");
                                }
                                else
                                {
                                    lblSumDiscountPromocodeTitle.SetVisible();
                                    lblSumDiscountPromocodeTitle.SetText("Промокод не найден".ToLower());
                                    lblSumDiscountPromocode.SetHidden();
                                }
                            }
                            else
                            {
                                lblSumDiscountPromocodeTitle.SetHidden();
                                lblSumDiscountPromocode.SetHidden();
                            }
                        }

                        //Стоимость доставки
                        if (loyality?.CheckCreateOrderResult?.DeliveryServiceProductInfo != null && loyality.CheckCreateOrderResult.DeliveryServiceProductInfo.ProductSum > decimal.Zero)
                        {
                            // Delivery cost is kept and shown only when positive; otherwise
                            // deliveryServiceProduct stays null from the reset.
                            deliveryServiceProduct = loyality.CheckCreateOrderResult.DeliveryServiceProductInfo;
                            lblSumDelivery.SetVisible(deliveryServiceProduct.ProductSum > decimal.Zero);
                            lblSumDeliveryTitle.SetVisible(lblSumDelivery.IsVisible());
                            lblSumDelivery.SetText(UtilShared.ToCurrencyStr(deliveryServiceProduct.ProductSum));
                        }

                        //Изменение ТТ
                        if (loyality?.CheckCreateOrderResult?.DeliveryRestriction?.DeliveryTerminalId != null)
                        {
                            // In delivery mode, the kitchen follows the calculation: it is the
                            // terminal matching DeliveryTerminalId (null if none of the active
                            // terminals match), otherwise the pickup terminal under the
                            // always-terminal option, otherwise null. Takeaway and eat-in keep
                            // their terminal.
                            if (!isSelfService)
                                terminal = terminalList?.Find(x => x.Id == loyality.CheckCreateOrderResult.DeliveryRestriction.DeliveryTerminalId);
                        }
                        else
                        {
                            if (!isSelfService)
                                terminal = configExternal.CheckoutOrderShowAlwaysDeliveryTerminal ? terminalSelfService : null;
                        }

                        if (loyality?.CheckCreateOrderResult?.DeliveryRestriction != null)
                        {
                            // The duration comes from the delivery restriction when present,
                            // otherwise from the per-type maximum.
                            orderDurationInMinutes = loyality.CheckCreateOrderResult.DeliveryRestriction.DeliveryDurationInMinutes;
                        }
                        else
                        {
                            orderDurationInMinutes = (isSelfService ? AppSettings.SelfServiceDurationInMinuteMax : AppSettings.DeliveryDurationInMinuteMax);
                        }

                        lblCheckCreateMessage.SetHidden();

                        // Google Pay parameters and the test flag are refreshed from the result;
                        // OnlinePayTest defaults to false.
                        googlePayGateway = loyality?.CheckCreateOrderResult?.GooglePayGateway;
                        googlePayMerchantId = loyality?.CheckCreateOrderResult?.GooglePayMerchantId;
                        onlinePayTest = loyality?.CheckCreateOrderResult?.OnlinePayTest ?? false;

                        if (!isManualDeliveryDate)
                        {
                            // In "now" mode, the displayed time and customOrderTime follow the new
                            // duration; a time past midnight shows its date instead of today.
                            var newDate = UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(orderDurationInMinutes));
                            Extension.SetText(btnDate, newDate.Date > DateTime.Now.Date ? newDate.Date.ToString("dd.MM.yyyy") : "Сегодня");
                            Extension.SetText(btnTime, newDate.ToString("HH:mm"));
                            customOrderTime = newDate;
                        }

                        //Что-то изменилось (скидка, бонус или стоимость доставки)
                        lblSumWithDiscount.SetVisible(discount > decimal.Zero || lblSumDiscountPromocodeTitle.IsVisible() || (deliveryServiceProduct != null && deliveryServiceProduct.ProductSum > decimal.Zero));
                        lblSumWithDiscount.SetText(UtilShared.ToCurrencyStr(sum));
                        Util.SetTextColor(AppColor.Gray, lblSumTitle, lblSumWithDiscount);
                        lblSumTitle.SetVisible(lblSumWithDiscount.IsVisible());

                        lblSum.SetHidden();

                        lblSumPay.SetVisible();
                        // Total = sum − discount − promo discount + delivery cost, the same
                        // formula sent to the pay form.
                        lblSumPay.SetText(UtilShared.ToCurrencyStr(sum - discount - discountPromocode.GetValueOrDefault() +
                                                                   (deliveryServiceProduct?.ProductSum ?? 0)));

                        // The manual refresh button appears only after a failed calculation.
                        btnUpdateLoyality.SetVisible(loyalityStatus == AppProcessStatusType.Error);
                        btnSendOrder.Alpha = 1f;
                        btnSendOrder.SetEnabled(true);
                        break;
                }
            }

            #endregion

            // The promo button is refreshed last, from the code re-read above.
            SetPromoCodeButton(promoCode);
        }

        /// <summary>
        /// Refreshes the recipient name from the stored owner; the profile button shows only while
        /// the bonus system is active.
        /// </summary>
        void UpdateProfile()
        {
            Extension.SetText(eName, AppSettings.OwnerName);
            Extension.SetVisible(btnProfile, AppSettings.BonusSystem.IsActive);
        }
        #endregion

        #region IsSelfService

        /// <summary>
        /// An unchanged code is ignored. Otherwise it is stored, even when empty, and a full
        /// recalculation is requested through the refresh handler.
        /// </summary>
        void UpdatePromoCode(string text)
        {
            if (text == promoCode) return;
            promoCode = text;

            SetPromoCodeButton(text);
            AppSettings.PromoCode = promoCode;

            btnUpdateLoyality_Click(btnUpdateLoyality, null);
        }
        #endregion
    }
}
