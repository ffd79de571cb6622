/*
 * Shows the customer's bonus information and, unless bonus history is disabled in the external
 * config, a list of bonus transactions for a chosen period. OnCreate binds the views and wires the
 * clicks, then OnCreateView fills the texts from AppConfig and AppSettings and starts the first
 * load. The two toggle buttons act as tabs that switch between the transaction pane and the info
 * pane. LoadTransactionList fetches the transactions for the months held in the period field,
 * folds them into per-wallet groups with footer totals, and binds them to the list; picking a
 * period in the popup updates that field and reloads. The static self field is cleared whenever
 * the form closes.
 */
namespace DeliveryMobile
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Android.App;
    using Android.Content;
    using Android.Net;
    using Android.OS;
    using Android.Views;
    using Android.Widget;

    [Activity(Label = "Бонусы", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BonusInfoForm : Activity
    {
        #region Members

        /// <summary>
        /// Static handle to the form, set to null by both OnBackPressed and CloseForm.
        /// </summary>
        public static BonusInfoForm self = null;
        
        private TextView lblTitle;
        private LinearLayout vBottomLayout;
        private ToggleButton rbTransaction;
        private ToggleButton rbInfo;

        private RelativeLayout vTransaction;
        private ScrollView vBonusInfo;
        private LinearLayout vLink;
        private TextView lblTransactionPeriodTitle;
        private TextView lblEmptyTransactionList;
        private Button btnTransactionPeriod;
        private ImageView pbTransactionRefresh;
        private ListView lvTransaction;
        private TextView lblSum;
        private TextView lblRankName;
        private TextView lblRankDescription;
        private TextView lblBonusDescription;
        private TextView btnBonusUrl;
        private LinearLayout vRank;

        /// <summary>
        /// periodList and periodStrList are parallel: the index the popup returns from
        /// periodStrList is used to read periodList, so both lists must keep the same order and
        /// length.
        /// </summary>
        private List<PeriodEnumType> periodList;
        private List<string> periodStrList;
        /// <summary>
        /// Current period in months; it starts at Month1 and sets both the button label and the
        /// date range of each load.
        /// </summary>
        private PeriodEnumType period;

        #endregion

        #region Properties

        #endregion

        #region Methods

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            this.SetContentView(Resource.Layout.bonusinfoform);
            // When the status bar background is light, versions above M get dark status bar icons
            // through the LightStatusBar flag, while M and older get a darkened bar color instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > (int)BuildVersionCodes.M)
                {
                    this.Window.DecorView.SystemUiVisibility = StatusBarVisibility.Visible | (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }
            Util.UtilContext = this;

            var btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
            this.lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
            this.vBottomLayout = FindViewById<LinearLayout>(Resource.Id.vBottomLayout);
            this.rbTransaction = FindViewById<ToggleButton>(Resource.Id.rbTransaction);
            this.rbInfo = FindViewById<ToggleButton>(Resource.Id.rbInfo);

            this.vTransaction = FindViewById<RelativeLayout>(Resource.Id.vTransaction);
            this.vLink = FindViewById<LinearLayout>(Resource.Id.vLink);
            this.lblTransactionPeriodTitle = FindViewById<TextView>(Resource.Id.lblTransactionPeriodTitle);
            this.btnTransactionPeriod = FindViewById<Button>(Resource.Id.btnTransactionPeriod);
            this.lblEmptyTransactionList = FindViewById<TextView>(Resource.Id.lblEmptyTransactionList);
            this.pbTransactionRefresh = FindViewById<ImageView>(Resource.Id.pbTransactionRefresh);
            this.lvTransaction = FindViewById<ListView>(Resource.Id.lvTransaction);

            this.vBonusInfo = FindViewById<ScrollView>(Resource.Id.vBonusInfo);
            this.lblSum = FindViewById<TextView>(Resource.Id.lblSum);
            this.btnBonusUrl = FindViewById<TextView>(Resource.Id.btnBonusUrl);
            this.vRank = FindViewById<LinearLayout>(Resource.Id.vRank);
            this.lblRankName = FindViewById<TextView>(Resource.Id.lblRankName);
            this.lblRankDescription = FindViewById<TextView>(Resource.Id.lblRankDescription);
            this.lblBonusDescription = FindViewById<TextView>(Resource.Id.lblBonusDescription);

            this.pbTransactionRefresh.SetColor(AppColor.FormTextListView);

            // Each handler is removed before it is added, so at most one subscription of it stays
            // on the view.
            btnClose.Click -= btnClose_Click;
            btnClose.Click += btnClose_Click;

            // With history enabled, the tabs and the transaction pane are shown and the Operations
            // tab is selected by calling its handler directly; otherwise both are hidden and only
            // the info pane remains.
            if (!AppConfig.External.BonusHistoryDisable)
            {
                this.rbTransaction.SetText("Операции");
                this.rbInfo.SetText("Информация");

                this.rbTransaction.Click -= rbTransaction_Click;
                this.rbTransaction.Click += rbTransaction_Click;
                this.rbInfo.Click -= rbInfo_Click;
                this.rbInfo.Click += rbInfo_Click;

                Util.SetTextFont(new TextView[] { this.rbTransaction, this.rbInfo });

                this.vBottomLayout.SetVisible(true, true);
                this.vTransaction.SetVisible(true, true);

                this.btnTransactionPeriod.Click -= btnTransactionPeriod_Click;
                this.btnTransactionPeriod.Click += btnTransactionPeriod_Click;
                this.rbTransaction_Click(this.rbTransaction, null);
            }
            else
            {
                this.vBottomLayout.SetHidden(true);
                this.vTransaction.SetHidden(true);
            }

            // The whole link row is the tap target; the url comes from the identity stored on
            // btnBonusUrl.
            this.vLink.Click -= btnBonusUrl_Click;
            this.vLink.Click += btnBonusUrl_Click;

            OnCreateView();
        }

        void btnClose_Click(object sender, EventArgs e)
        {
            CloseForm();
        }

        void btnBonusUrl_Click(object sender, EventArgs e)
        {
            try
            {
                // Parsing the url or starting the viewer can throw, for example when no app can
                // open it; the catch turns any failure into a short toast.
                this.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(this.btnBonusUrl.GetIdentity())));
            }
            catch
            {
                Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, this);
            }
        }

        private void rbTransaction_Click(object sender, EventArgs e)
        {
            this.rbTransaction.Checked = true;
            // The two toggles stay mutually exclusive: rbInfo is always set to the opposite of
            // rbTransaction.
            this.rbInfo.Checked = !this.rbTransaction.Checked;

            Util.SetTextFont(true, new TextView[] { this.rbTransaction });
            Util.SetTextFont(false, new TextView[] { this.rbInfo });

            this.vTransaction.SetVisible(true, true);
            // The info pane's visibility is taken from the transaction pane, so exactly one of the
            // two is shown.
            this.vBonusInfo.SetVisible(!this.vTransaction.IsVisible(), true);
        }

        private void rbInfo_Click(object sender, EventArgs e)
        {
            this.rbTransaction.Checked = false;
            this.rbInfo.Checked = !this.rbTransaction.Checked;

            Util.SetTextFont(false, new TextView[] { this.rbTransaction });
            Util.SetTextFont(true, new TextView[] { this.rbInfo });

            this.vTransaction.SetHidden(true);
            this.vBonusInfo.SetVisible(!this.vTransaction.IsVisible(), true);
        }

        /// <summary>
        /// A null list clears the adapter, so the list shows no rows.
        /// </summary>
        private void SetTransactionSource(List<BonusTransaction> transactionList)
        {
            if (transactionList != null)
                this.lvTransaction.Adapter = new BonusTransactionListAdapter(this, transactionList);
            else
                this.lvTransaction.Adapter = null;
        }

        /// <summary>
        /// While loading, the list is emptied and hidden along with the empty label;
        /// HideBusyTransaction brings back only the list, and the caller decides on the empty
        /// label.
        /// </summary>
        private void ShowBusyTransaction()
        {
            this.pbTransactionRefresh.StartProgressBar();
            this.lvTransaction.Adapter = null;
            this.lvTransaction.SetHidden(true);
            this.lblEmptyTransactionList.SetHidden(true);
        }

        private void HideBusyTransaction()
        {
            this.pbTransactionRefresh.StopProgressBar();
            this.lvTransaction.SetVisible(true, true);
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
            BonusInfoForm.self = null;
            // After closing, the leaving form plays the back-out animation with no enter
            // animation.
            this.OverridePendingTransition(0, Resource.Animation.controlform_back_out);
        }

        private void CloseForm()
        {
            BonusInfoForm.self = null;
            this.Finish();
            this.OverridePendingTransition(0, Resource.Animation.controlform_back_out);
        }

        /// <summary>
        /// async void because OnCreate calls it without awaiting. It applies fonts and texts first,
        /// then loads the current period only when history is enabled.
        /// </summary>
        private async void OnCreateView()
        {
            Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, new TextView[] { this.lblTitle });
            Util.SetTextFontBold(AppConfig.FontSizeLarge, new TextView[] { this.lblTransactionPeriodTitle, this.btnTransactionPeriod });
            Util.SetTextFont(AppConfig.FontSizeMedium, new TextView[] { this.lblEmptyTransactionList });
            Util.SetTextFontBold(AppConfig.FontSizeMedium, new TextView[] { this.btnBonusUrl, this.lblRankName });
            Util.SetTextFont(AppConfig.FontSizeMedium, new TextView[] { this.lblRankDescription, this.lblBonusDescription });
            Util.SetTextFont(AppConfig.FontSizeMedium, new TextView[] { this.lblRankDescription });

            this.lblTitle.SetText("Бонусы".ToUpper(AppConfig.CaptionTextUpper));
            this.lblTransactionPeriodTitle.SetText(string.Format("{0} ", "Операции за"));
            this.lblEmptyTransactionList.SetText("Список операций пуст");

            this.btnBonusUrl.SetText("Условия бонусной системы");
            // The bonus terms url is stored on the button as its identity and read back in
            // btnBonusUrl_Click.
            this.btnBonusUrl.SetIdentity(AppConfig.External.BonusInfoUrl);
            string rankName = AppSettings.BonusSystem.BonusRankName;
            // The percent is appended only when it is positive; a rank named X with percent 5 is
            // shown as "X - 5%".
            if (AppSettings.BonusSystem.BonusRankPercent > 0)
                rankName += string.Format(" - {0}%", AppSettings.BonusSystem.BonusRankPercent);
            this.lblRankName.SetText(rankName);
            this.lblRankDescription.SetText("Процент бонусов, который Вы получаете с каждого заказа");
            // The rank row and the link row are each shown only when IsNotNull holds for the rank
            // text or for the url.
            this.vRank.SetVisible(this.lblRankName.GetText().IsNotNull(), true);
            this.lblBonusDescription.SetText(AppConfig.External.BonusDescription);
            this.vLink.SetVisible(AppConfig.External.BonusInfoUrl.IsNotNull(), true);

            if (!AppConfig.External.BonusHistoryDisable)
            {
                // The range runs from today's midnight minus the period's month count up to
                // today's midnight; with Month3 it starts three calendar months back.
                DateTime dateFrom = DateTime.Now.Date.AddMonths(-(int)this.period);
                DateTime dateTo = DateTime.Now.Date;
                this.btnTransactionPeriod.SetText(string.Format("{0} {1}", (int)this.period, "мес"));
                await this.LoadTransactionList(dateFrom, dateTo);
            }
        }

        private async Task LoadTransactionList(DateTime dateFrom, DateTime dateTo)
        {
            // Declared outside the try so the finally block can still pick the empty label when
            // the request throws.
            List<BonusTransaction> transactionList = null;
            ShowBusyTransaction();
            try
            {
                transactionList = await ApiDeliveryWorker.Bonus.GetBonusTransactionListAsync(AppSettings.BonusSystem.CustomerId, AppSettings.OwnerPhoneFull, dateFrom, dateTo);
                // Adjacent transactions with the same WalletName form one group. The first row of
                // each group keeps the name and carries FooterSumInc and FooterSumDec, while later
                // rows have WalletName set to null. Example: A +10, A -3, B +5 gives row 0 with A,
                // 10 and -3, row 1 with no name, and row 2 with B, 5 and 0. Only adjacent rows are
                // joined, so the order returned by the API decides the groups.
                if ((transactionList != null) && transactionList.Any())
                {
                    int groupIndex = 0;
                    string groupName = transactionList[0].WalletName;
                    decimal footerSumInc = 0;
                    decimal footerSumDec = 0;
                    
                    for (int index = 0; index < transactionList.Count; index++)
                    {
                        if (groupName != transactionList[index].WalletName)
                        {
                            // On a name change, the finished group's totals go onto its first row
                            // before the counters reset for the new wallet.
                            transactionList[groupIndex].FooterSumInc = footerSumInc;
                            transactionList[groupIndex].FooterSumDec = footerSumDec;
                            footerSumInc = 0;
                            footerSumDec = 0;

                            groupIndex = index;
                            groupName = transactionList[index].WalletName;
                        }
                        else
                        {
                            // Row 0 always keeps its name as the first group's head.
                            if (index > 0) transactionList[index].WalletName = null;
                        }

                        // Zero sums are added to the decrease total.
                        if (transactionList[index].Sum > 0)
                            footerSumInc += transactionList[index].Sum;
                        else
                            footerSumDec += transactionList[index].Sum;
                    }
                    // The last group is closed after the loop, because no name change follows it.
                    transactionList[groupIndex].FooterSumInc = footerSumInc;
                    transactionList[groupIndex].FooterSumDec = footerSumDec;
                }
                this.SetTransactionSource(transactionList);
            }
            finally
            {
                // Runs even when the request throws, so the spinner always stops; the exception
                // itself is not caught here.
                this.HideBusyTransaction();
                this.lblEmptyTransactionList.SetVisible((transactionList == null) || !transactionList.Any(), true);
            }
        }

        private void btnTransactionPeriod_Click(object sender, EventArgs e)
        {
            // A new dialog is built on each click, so removing the handler before adding it
            // affects only that instance.
            var popup = new PopupMenuListDialog("Операции за", this.periodStrList, -1);
            popup.OnButtonClick -= this.popup_OnButtonClick;
            popup.OnButtonClick += this.popup_OnButtonClick;
            popup.Show(this);
        }

        /// <summary>
        /// Each value is a month count, used through an int cast for both the AddMonths offset and
        /// the label text.
        /// </summary>
        private enum PeriodEnumType : int
        {
            Month1 = 1,
            Month3 = 3,
            Month6 = 6,
            Month12 = 12,
        }

        public BonusInfoForm()
        {
            // The constructor fills the period lists before OnCreate runs, so the popup and the
            // first load can use them.
            this.periodList = new List<PeriodEnumType>() { PeriodEnumType.Month1, PeriodEnumType.Month3, PeriodEnumType.Month6, PeriodEnumType.Month12 };
            this.periodStrList = new List<string>() { string.Format("1 {0}", "мес"), 
                string.Format("3 {0}", "мес"), 
                string.Format("6 {0}", "мес"), 
                string.Format("12 {0}", "мес") };
            this.period = PeriodEnumType.Month1;
        }

        async void popup_OnButtonClick(int index)
        {
            // The popup index selects the same position in periodList that the user picked in
            // periodStrList.
            this.period = this.periodList[index];
            DateTime dateFrom = DateTime.Now.Date.AddMonths(-(int)this.period);
            DateTime dateTo = DateTime.Now.Date;
            this.btnTransactionPeriod.SetText(string.Format("{0} {1}", (int)this.periodList[index], "мес"));
            await this.LoadTransactionList(dateFrom, dateTo);
        }
        #endregion
    }
}
