/*
 * Collects the user's phone number and starts sign-in by one of the activation types allowed in
 * configuration: incoming call, SMS or Telegram. OnCreateView decides from methodAuthList which
 * buttons and captions appear. Every button goes through Activation. It validates and normalises
 * the number, checks connectivity and calls the bonus API behind a busy overlay. On success it
 * opens ProfileLoginConfirmForm with the server's parameters. That form's result comes back in
 * OnActivityResult. Ok closes this form with Ok too; anything else keeps the user here and may
 * show the returned message. CloseForm reports the outcome to whoever started this form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using static DeliveryMobile.ApiDeliveryWorker.Bonus;

namespace DeliveryMobile
{
    // Авторизация: ввод номера телефона, запрос кода и переход к подтверждению
    [Activity(Label = "Авторизация", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ProfileLoginForm : Activity
    {
        #region Declarations

        /// <summary>
        /// Request code that marks the confirm form's result in OnActivityResult.
        /// </summary>
        private const int REQUESTCODE_LOGIN_CONFIRM = 1;

        private RelativeLayout rlMain;
        private RelativeLayout vBusy;
        private ImageView pbBusy;
        private TextView lblPhoneCaption;
        private TextView lblPhonePrefix;
        private EditText ePhone;
        private Button btnNext;
        private Button btnNextSwitch;
        private Button btnTelegram;
        private TextView lblAgreementCaption;
        private TextView lblAgreement;

        /// <summary>
        /// Allowed activation types from external configuration; filled in OnCreateView. Whether
        /// the Telegram app is installed is passed in, so the configuration call can take it into
        /// account.
        /// </summary>
        private List<AuthorizationTypeEnum> methodAuthList;
        /// <summary>
        /// True while an activation request is in flight, so repeated taps do not send parallel
        /// requests; reset in the finally block.
        /// </summary>
        private bool isActivationStarted;

        #endregion

        #region Opens

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.ProfileLoginForm);

            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            Util.UtilContext = this;

            var btnBack = FindViewById<Button>(Resource.Id.btnBack);
            rlMain = FindViewById<RelativeLayout>(Resource.Id.rlMain);
            vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
            pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
            lblPhoneCaption = FindViewById<TextView>(Resource.Id.lblPhoneCaption);
            lblPhonePrefix = FindViewById<TextView>(Resource.Id.lblPhonePrefix);
            ePhone = FindViewById<EditText>(Resource.Id.ePhone);
            btnNext = FindViewById<Button>(Resource.Id.btnNext);
            btnNextSwitch = FindViewById<Button>(Resource.Id.btnNextSwitch);
            btnTelegram = FindViewById<Button>(Resource.Id.btnTelegram);
            lblAgreementCaption = FindViewById<TextView>(Resource.Id.lblAgreementCaption);
            lblAgreement = FindViewById<TextView>(Resource.Id.lblAgreement);

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnBack);
            Util.SetTextFont(lblPhoneCaption, lblPhonePrefix, ePhone, btnNext, btnNextSwitch, btnTelegram, lblAgreementCaption, lblAgreement);
            Util.SetTextColor(AppColor.Link, lblAgreement);
            pbBusy.SetColor(AppColor.FormText);

            if (AppConfig.CaptionImageBG)
                FindViewById<ImageView>(Resource.Id.lblCaptionBG).Visibility = ViewStates.Visible;

            btnBack.SetText(UtilShared.ToUpper(AppLocalization.ProfileLoginForm.btnBack, AppConfig.CaptionTextUpper));
            lblPhonePrefix.SetText(AppLocalization.Common.PhonePrefix);
            ePhone.SetHint(AppLocalization.Common.PhoneExample);
            btnNext.SetText(AppLocalization.ProfileLoginForm.btnNext.ToUpper());
            btnNextSwitch.SetText(AppLocalization.ProfileLoginForm.btnNextSwitch.ToUpper());
            btnTelegram.SetText(AppLocalization.ProfileLoginForm.btnTelegram.ToUpper());
            lblAgreementCaption.SetText(AppLocalization.ProfileLoginForm.lblAgreementCaption);
            lblAgreement.SetText(AppLocalization.ProfileLoginForm.lblAgreement);

            btnBack.Click -= btnBack_Click;
            btnBack.Click += btnBack_Click;
            rlMain.Click -= rlMain_Click;
            rlMain.Click += rlMain_Click;
            btnNext.Click -= btnNext_Click;
            btnNext.Click += btnNext_Click;
            btnNextSwitch.Click -= btnNextSwitch_Click;
            btnNextSwitch.Click += btnNextSwitch_Click;
            btnTelegram.Click -= btnTelegram_Click;
            btnTelegram.Click += btnTelegram_Click;
            lblAgreement.Click -= lblAgreement_Click;
            lblAgreement.Click += lblAgreement_Click;

            // The busy overlay starts hidden and is shown only during the API call.
            vBusy.SetHidden(true);

            OnCreateView();
        }

        private void OnCreateView()
        {
            // способы авторизации из настроек
            methodAuthList = AppConfig.External.GetAuthorizationTypeList(Util.AppExternalTelegramAvailable(this));

            bool isTelegram = methodAuthList.Any(x => x == AuthorizationTypeEnum.Telegram);
            bool isCall = methodAuthList.Any(x => x == AuthorizationTypeEnum.Call);
            bool isSms = methodAuthList.Any(x => x == AuthorizationTypeEnum.Sms);

            // The main button serves call or SMS. The switch button, which forces SMS, appears
            // only when both exist, because in that case the main button uses the call.
            btnTelegram.SetVisible(isTelegram, true);
            btnNext.SetVisible(isCall || isSms, true);
            btnNextSwitch.SetVisible(isCall && isSms, true);

            // Caption per combination: call and SMS, call only, SMS only, and otherwise the
            // Telegram text, since then only the Telegram button can be visible.
            if (isCall && isSms)
                lblPhoneCaption.SetText(AppLocalization.ProfileLoginForm.lblPhoneCaptionSwitch);
            else if (isCall)
                lblPhoneCaption.SetText(AppLocalization.ProfileLoginForm.lblPhoneCaptionCall);
            else if (isSms)
                lblPhoneCaption.SetText(AppLocalization.ProfileLoginForm.lblPhoneCaption);
            else
                lblPhoneCaption.SetText(AppLocalization.ProfileLoginForm.lblPhoneCaptionTelegram);

            // соглашение показываем, если задана ссылка
            bool isAgreement = UtilShared.IsNotNull(AppConfig.External.UserAgreementUrl);
            lblAgreementCaption.SetVisible(isAgreement, true);
            lblAgreement.SetVisible(isAgreement, true);

            // Pre-fills the field with the phone saved in settings, if any.
            var phone = AppSettings.OwnerPhone;
            if (UtilShared.IsNotNull(phone))
            {
                ePhone.SetText(phone);
            }

            ePhone.SetFocus();
        }

        #endregion

        #region Events

        private void btnBack_Click(object sender, EventArgs e)
        {
            CloseForm(false);
        }

        private void rlMain_Click(object sender, EventArgs e)
        {
            // Tapping the background hides the keyboard and drops focus from the phone field.
            Util.HideKeyboard(this);
            rlMain.FindFocus()?.ClearFocus();
        }

        // основной способ: звонок, если доступен, иначе СМС
        private void btnNext_Click(object sender, EventArgs e)
        {
            // Trace: {Call, Sms} gives IncomingCall, {Sms} gives Sms, and a list with neither
            // hides this button altogether.
            Activation(methodAuthList.Any(x => x == AuthorizationTypeEnum.Call) ? ActivationType.IncomingCall : ActivationType.Sms);
        }

        private void btnNextSwitch_Click(object sender, EventArgs e)
        {
            Activation(ActivationType.Sms);
        }

        private void btnTelegram_Click(object sender, EventArgs e)
        {
            Activation(ActivationType.Telegram);
        }

        private void lblAgreement_Click(object sender, EventArgs e)
        {
            var url = AppConfig.External.UserAgreementUrl;
            if (UtilShared.IsNull(url))
                return;

            // The catch covers a URL that no installed app can open; the user gets a short toast
            // instead of a crash.
            try
            {
                StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
            }
            catch
            {
                Util.ToastShow(AppLocalization.Common.WwwOpenError, ToastLength.Short, this);
            }
        }

        public override void OnBackPressed()
        {
            CloseForm(false);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Only the confirm form's result is handled here.
            if (requestCode != REQUESTCODE_LOGIN_CONFIRM)
                return;

            if (resultCode == Result.Ok)
            {
                // A successful confirmation closes this form too and passes Ok to its own caller.
                CloseForm(true);
                return;
            }

            // подтверждение не удалось: остаемся на вводе телефона
            var message = data?.GetStringExtra("paramMessage");
            if (UtilShared.IsNotNull(message))
            {
                Util.ToastShow(message, ToastLength.Long, this);
            }
        }

        #endregion

        #region Activation

        /*
         * Номер телефона без префикса, если он введен верно, иначе null
        */
        private string GetPhone()
        {
            // The prefix is reduced to its digits so it can be compared with the digits typed by
            // the user.
            var prefix = new string(AppLocalization.Common.PhonePrefix.Where(char.IsDigit).ToArray());
            var phone = new string((ePhone.Text ?? string.Empty).Where(char.IsDigit).ToArray());

            // Length limits come from localisation strings and are parsed as integers.
            int minLength = Convert.ToInt32(AppLocalization.Common.PhoneMinLength);
            int maxLength = Convert.ToInt32(AppLocalization.Common.PhoneMaxLength);

            // номер введен вместе с кодом страны
            if (phone.Length > maxLength && phone.Length - prefix.Length >= minLength && phone.StartsWith(prefix))
            {
                phone = phone.Substring(prefix.Length);
            }

            // A number still outside the limits after stripping yields null, and the caller shows
            // PhoneIsBad.
            if (phone.Length < minLength || phone.Length > maxLength)
            {
                return null;
            }

            return phone;
        }

        /// <summary>
        /// async void because it is started from click handlers. Order: in-flight guard, number
        /// check, connectivity probe, keyboard hide, busy flag, then the API call. IsOnline can
        /// block the UI thread for up to 3 seconds before the overlay appears.
        /// </summary>
        private async void Activation(ActivationType activationType)
        {
            if (isActivationStarted)
                return;

            var phone = GetPhone();
            if (phone == null)
            {
                Util.ToastShow(AppLocalization.ProfileLoginForm.PhoneIsBad, ToastLength.Short, this);
                ePhone.SetFocus();
                return;
            }

            if (!Util.IsOnline(this))
            {
                Util.ToastShow(AppLocalization.Common.IsOffline, ToastLength.Short, this);
                return;
            }

            Util.HideKeyboard(this);

            // The API and the confirm form get the localised prefix as written plus the digits,
            // e.g. "+7" + "9123456789".
            var userPhone = AppLocalization.Common.PhonePrefix + phone;

            isActivationStarted = true;
            ShowBusy();

            ActivationResponse response;
            try
            {
                response = await ApiDeliveryWorker.Bonus.Activation(userPhone, activationType);
            }
            catch
            {
                response = null;
            }
            finally
            {
                // Runs whether the call succeeded or threw, so the overlay and the in-flight flag
                // are always reset.
                HideBusy();
                isActivationStarted = false;
            }

            // null covers both a thrown exception and a null answer from the API.
            if (response == null)
            {
                Util.ToastShow(AppLocalization.ProfileLoginForm.ServiceUnavailable, ToastLength.Short, this);
                return;
            }

            if (response.ErrorCode != ApiDeliveryWorker.Bonus.ErrorCode.Success)
            {
                // The server's own message is preferred; the generic error text is used only when
                // it is missing.
                Util.ToastShow(response.DisplayMessage ?? AppLocalization.ProfileLoginForm.ServiceOtherError, ToastLength.Long, this);
                return;
            }

            // способ подтверждения мог выбрать сервер
            var confirmType = response.Type != ActivationType.Dynamic ? response.Type : activationType;

            var intent = new Intent(this, typeof(ProfileLoginConfirmForm));
            intent.PutExtra("paramUserPhone", userPhone);
            intent.PutExtra("paramActivationType", (int)confirmType);
            // An empty string stands in when the server gives no number to wait for.
            intent.PutExtra("paramPhoneOutgoingCall", response.PhoneWaitCall ?? string.Empty);
            intent.PutExtra("paramTimeoutFlowSec", response.TimeoutFlowSec);
            // The result arrives in OnActivityResult under REQUESTCODE_LOGIN_CONFIRM.
            StartActivityForResult(intent, REQUESTCODE_LOGIN_CONFIRM);
            OverridePendingTransition(Resource.Animation.righttoleft, 0);
        }

        private void ShowBusy()
        {
            vBusy.SetVisible(true, withAnimation: true);
            pbBusy.StartProgressBar();
        }

        private void HideBusy()
        {
            pbBusy.StopProgressBar();
            vBusy.SetHidden(true);
        }

        /// <summary>
        /// Ok is sent only after a confirmed login; back arrow and system back send Canceled. The
        /// keyboard is hidden before finishing and a slide-out animation is played.
        /// </summary>
        private void CloseForm(bool isSuccess)
        {
            Util.HideKeyboard(this);
            SetResult(isSuccess ? Result.Ok : Result.Canceled);
            Finish();
            OverridePendingTransition(0, Resource.Animation.fromright_to_left);
        }

        #endregion
    }
}
