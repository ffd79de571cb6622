/*
 * Bottom-aligned dialog for entering how much of a bonus balance to spend on an order. The
 * constructor takes the wallet, program type, maximum spendable sum, order sum, current
 * BonusPayment and a rounding unit, and derives roundSum from them. These values survive
 * recreation by being written as strings and JSON in OnSaveInstanceState and read back in
 * OnCreate. OnCreateView fills the labels, recalculates the amount to pay on every edit, and lets
 * two shortcut rows prefill the full or the rounding sum. OK parses the amount, rejects values
 * above maxSum with a toast, raises OkClick with it and dismisses.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.Res;
using Android.Text;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    public class PopupBonusSumChangeDialog : DialogFragment
    {
        /// <summary>
        /// OkClick receives the parsed amount, which never exceeds maxSum.
        /// </summary>
        public delegate void eOnOk(decimal sum);
        public event eOnOk OkClick;

        private string wallet;
        private int programType;
        private decimal maxSum;
        private decimal sumOrder;
        private OrderCheckoutPayForm.BonusPayment bonusPayment;
        /// <summary>
        /// Remainder of the order sum over the rounding unit. It stays 0 when the unit is not
        /// positive or the sum is already a whole multiple of it.
        /// </summary>
        private decimal roundSum = 0;
        
        private EditText eSum;
        private RelativeLayout vFullSum;
        private RelativeLayout vRoundSum;
        private TextView lblFullSumTitle;
        private TextView lblFullSum;
        private TextView lblFullSumDetail;
        private TextView lblRoundSumTitle;
        private TextView lblRoundSum;
        private TextView lblRoundSumDetail;
        private TextView lblTotalSum;
        
        public PopupBonusSumChangeDialog(string wallet, int programType, decimal maxSum, decimal sumOrder, OrderCheckoutPayForm.BonusPayment bonusPayment, decimal bonusRoundSumUnit)
        {
            this.wallet = wallet;
            this.programType = programType;
            this.maxSum = maxSum;
            this.sumOrder = sumOrder;
            this.bonusPayment = bonusPayment;

            // Example: sumOrder 1234.50 and unit 100 give 1234.50 / 100 = 12.345, which truncates
            // to 12, times 100 is 1200, so roundSum is 34.50 and the detail reads rounding to
            // 1200.
            if (bonusRoundSumUnit > 0)
            {
                // сумма округления, которую покажем и рассчитаем (округление остатка от деления на unit)
                roundSum = sumOrder - (Math.Truncate(sumOrder / bonusRoundSumUnit) * bonusRoundSumUnit);
            }
        }

        /// <summary>
        /// Parameterless constructor used when the system recreates the fragment. The fields are
        /// then restored from the bundle in OnCreate.
        /// </summary>
        public PopupBonusSumChangeDialog()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Decimals are stored as invariant-culture strings because Bundle has no decimal type.
            // The keys come from nameof and must match those written in OnSaveInstanceState.
            if (savedInstanceState != null)
            {
                wallet = savedInstanceState.GetString(nameof(wallet));
                programType = savedInstanceState.GetInt(nameof(programType));
                maxSum = decimal.Parse(savedInstanceState.GetString(nameof(maxSum)), CultureInfo.InvariantCulture);
                sumOrder = decimal.Parse(savedInstanceState.GetString(nameof(sumOrder)), CultureInfo.InvariantCulture);
                roundSum = decimal.Parse(savedInstanceState.GetString(nameof(roundSum)), CultureInfo.InvariantCulture);
                bonusPayment = JsonConvert.DeserializeObject<OrderCheckoutPayForm.BonusPayment>(savedInstanceState.GetString(nameof(bonusPayment)));
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString(nameof(wallet), wallet);
            outState.PutInt(nameof(programType), programType);
            outState.PutString(nameof(maxSum), maxSum.ToString(CultureInfo.InvariantCulture));
            outState.PutString(nameof(sumOrder), sumOrder.ToString(CultureInfo.InvariantCulture));
            outState.PutString(nameof(roundSum), roundSum.ToString(CultureInfo.InvariantCulture));
            outState.PutString(nameof(bonusPayment), JsonConvert.SerializeObject(bonusPayment));
        }

        /// <summary>
        /// Requires an Activity: any other object fails the cast, while null yields no
        /// FragmentManager and nothing is shown.
        /// </summary>
        public void Show(object context)
        {
            var fragmentManager = ((Activity)context)?.FragmentManager;
            if (fragmentManager != null)
            {
                Show(fragmentManager.BeginTransaction(), string.Empty);
            }
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            
            View view = inflater.Inflate(Resource.Layout.control_bonus_change_sum, container, false);

            #region FindViewById

            TextView pnlWallet = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblWallet);
            TextView pnlAccount = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblAccount);
            eSum = view.FindViewById<EditText>(Resource.Id.control_bonus_change_sum_eSum);
            vFullSum = view.FindViewById<RelativeLayout>(Resource.Id.control_bonus_change_sum_vFullSum);
            lblFullSumTitle = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblFullSumTitle);
            lblFullSum = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblFullSum);
            lblFullSumDetail = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblFullSumDetail);
            vRoundSum = view.FindViewById<RelativeLayout>(Resource.Id.control_bonus_change_sum_vRoundSum);
            lblRoundSumTitle = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblRoundSumTitle);
            lblRoundSum = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblRoundSum);
            lblRoundSumDetail = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblRoundSumDetail);
            lblTotalSum = view.FindViewById<TextView>(Resource.Id.control_bonus_change_sum_lblTotalSum);
            Button btnOk = view.FindViewById<Button>(Resource.Id.control_bonus_change_sum_btnOk);
            ImageButton btnBack = view.FindViewById<ImageButton>(Resource.Id.control_bonus_change_sum_btnBack);
                
            #endregion

            #region Util

            Util.SetTextFontBold(pnlWallet, pnlAccount, lblFullSum, lblRoundSum);
            Util.SetTextFont(eSum, lblFullSumTitle, lblRoundSumTitle, lblFullSumDetail, lblRoundSumDetail, btnOk);

            pnlWallet.SetText($"«{wallet}»");
            pnlAccount.SetText(UtilShared.ToFormat("Баланс {0}", UtilShared.ToCurrencyStr(bonusPayment.Balance, true)));
            pnlAccount.SetVisible(programType == 1);   // только для кошелька „Счет“
            eSum.SetText(UtilShared.ToCurrencyStr(bonusPayment.Sum, false));
            eSum.SetHint("Введите сумму списания");
            
            lblFullSumTitle.SetText("Доступно к списанию");
            lblFullSumDetail.SetText("Максимально доступная сумма к списанию");
            lblFullSum.SetText(UtilShared.ToCurrencyStr(maxSum, true));
            
            // The rounding row is shown only when roundSum is positive. The IsVisible check reads
            // the state just set on this line.
            vRoundSum.SetVisible(roundSum > 0);
            if (vRoundSum.IsVisible()) // Показываем округление, если > 0
            {
                lblRoundSumTitle.SetText("Округлить сумму оплаты");
                lblRoundSumDetail.SetText(UtilShared.ToFormat("Округлить сумму оплаты до {0}", UtilShared.ToCurrencyStr(sumOrder - roundSum, true)));
                lblRoundSum.SetText(UtilShared.ToCurrencyStr(roundSum, true));
            }
            
            #endregion
            
            #region Events

            // The decimal flag is added only when BonusDecimalPlaces is positive, so integer-only
            // setups get a plain number keyboard.
            eSum.InputType = AppConfig.External.BonusDecimalPlaces <= 0 ? InputTypes.ClassNumber : InputTypes.ClassNumber | InputTypes.NumberFlagDecimal;

            // Both '.' and ',' are replaced with the current culture's separator so either typed
            // separator parses. Unparsable text counts as 0. The amount to pay is clamped at 0,
            // for example sumOrder 500 with 600 entered shows 0.
            void eSum_TextChanged(object sender, TextChangedEventArgs i)
            {
                if (!decimal.TryParse(eSum.Text.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out var value))
                {
                    value = 0;
                }
                
                // Оплатить всего
                var sumPayment = sumOrder - value;
                if (sumPayment < 0) { sumPayment = 0; }
                
                lblTotalSum.SetText($"{"К оплате".ToUpper()} {UtilShared.ToCurrencyStr(sumPayment, true)}");
            } 
            eSum.TextChanged -= eSum_TextChanged;
            eSum.TextChanged += eSum_TextChanged;
            // Called once directly to fill the total before any edit; the handler ignores its
            // arguments, so null is accepted.
            eSum_TextChanged(eSum, null);
            
            // Prefills maxSum without the currency sign and moves the cursor to the end. vRoundSum
            // does the same with roundSum.
            void vFullSum_Click(object sender, EventArgs l)
            {
                eSum.SetText(UtilShared.ToCurrencyStr(maxSum, false));
                eSum.SetSelection(eSum.Text.Length);
            } 
            vFullSum.Click -= vFullSum_Click;
            vFullSum.Click += vFullSum_Click;

            void vRoundSum_Click(object sender, EventArgs m)
            {
                eSum.SetText(UtilShared.ToCurrencyStr(roundSum, false));
                eSum.SetSelection(eSum.Text.Length);
            } 
            vRoundSum.Click -= vRoundSum_Click;
            vRoundSum.Click += vRoundSum_Click;
            
            // Unparsable text is ignored and leaves the dialog open. A sum above maxSum shows a
            // toast instead of closing. OkClick is raised before Dismiss.
            void btnOk_Click(object sender, EventArgs o)
            {
                if (!decimal.TryParse(eSum.Text.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out var sum))
                {
                    return;
                }
                if (sum > maxSum)
                {
                    Util.ToastShow($"{"Максимально доступная сумма к списанию"} {UtilShared.ToCurrencyStr(maxSum, true)}", ToastLength.Short, this);
                    return;
                }
                OkClick?.Invoke(sum);
                Dismiss();
            } 
            btnOk.Click -= btnOk_Click;
            btnOk.Click += btnOk_Click;

            void btnBack_Click(object sender, EventArgs p) { Dismiss(); } btnBack.Click -= btnBack_Click; btnBack.Click += btnBack_Click;
            
            #endregion
            
            #region Colors

            if (!Util.IsTransparent(AppColor.BackButtonProductText))
            {
                btnBack.SetColor(AppColor.BackButtonProductText);
            }

            #endregion
            
            return view;
        }
        
        /// <summary>
        /// RequestFeature must run before the dialog content is set, which happens in
        /// base.OnActivityCreated, so the window setup comes first.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState) 
        {
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Bottom);
            Dialog.SetCanceledOnTouchOutside(true);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // Stretches the dialog to full width with a transparent background, after base.OnStart
            // has shown it.
            Dialog.Window.SetLayout(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            Dialog.Window.SetBackgroundDrawableResource(Android.Resource.Color.Transparent);

            // Runs 50 ms later on the UI thread, then focuses eSum, puts the cursor at the end and
            // opens the keyboard.
            eSum.PostDelayed(delegate
                {
                    eSum.RequestFocus();
                    eSum.SetSelection(eSum.Text.Length);
                    Util.ShowKeyboard(Dialog.Context);
                }, 50);
        }
    }
}
