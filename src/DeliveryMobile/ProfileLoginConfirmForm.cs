/*
 * Runs an Android screen that confirms a phone login through one of several channels: push,
 * incoming call, SMS, outgoing call, Telegram, or a code the user already has. OnCreate reads the
 * phone, starting channel and flow timeout from the intent, wires the views and calls
 * OnCreateView. OnCreateView either requests a push activation or shows the screen for the given
 * channel. Each *Force method asks the server to start a channel, and on failure
 * ActivationNextTypeForce moves on to the next channel in a fixed chain. Typed or event-delivered
 * codes are checked with Bonus.CheckCode, while the outgoing-call and Telegram flows poll the
 * server until success, error, timeout or cancellation, sharing one CancellationTokenSource with
 * the switch-button countdown.
 */
using static DeliveryMobile.ApiDeliveryWorker;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static DeliveryMobile.ApiDeliveryWorker.Bonus;
using ErrorCode = DeliveryMobile.ApiDeliveryWorker.Bonus.ErrorCode;

namespace DeliveryMobile
{
  [Activity(Label = "Авторизация", ScreenOrientation = ScreenOrientation.Portrait)]
  public class ProfileLoginConfirmForm : Activity
  {
    #region Declarations

    /// <summary>
    /// Request code for ProfileForm; OnActivityResult acts only on this value.
    /// </summary>
    private const int REQUESTCODE_LOGIN_CONFIRM = 2;
    /// <summary>
    /// Seconds the channel-switch button stays disabled, showing a countdown, before it can be
    /// pressed.
    /// </summary>
    private const int waitingPauseSec = 20;
    /// <summary>
    /// Default flow length, 5 * 60 = 300 seconds, used when the intent gives zero or no timeout.
    /// </summary>
    private const int TIMEOUT_FLOW_SEC = 5 * 60;
    /// <summary>
    /// Shared by CountDown and the callback polling loop; CancelDelayTimeout cancels, disposes and
    /// nulls it, and a null value is what makes the polling loop stop.
    /// </summary>
    private CancellationTokenSource ctsCallbackTimeout;
    private string userPhone;
    private string phoneOutgoingCall;
    private bool isCallAvailable;
    /// <summary>
    /// True when the screen was opened with the Push type; it decides whether a successful check
    /// closes the screen with events raised or opens ProfileForm, and which close animation is
    /// used.
    /// </summary>
    private bool isLoadingActivationTypePush;
    /// <summary>
    /// Set true on subscribe and on resume, false on stop; incoming codes and ShowProfileForm
    /// depend on it.
    /// </summary>
    private bool isFormVisible;
    /// <summary>
    /// Marks that a code arrived while the screen was stopped; receiveAuthConfirmCode holds it
    /// until OnResumeForm replays it.
    /// </summary>
    private bool isReceiveAuthConfirmCode;
    private string receiveAuthConfirmCode;
    /// <summary>
    /// Set once a code check begins, so the delayed autofocus and PushForce's busy hiding leave the
    /// check's own state alone.
    /// </summary>
    private bool isCheckCodeStarted;
    private ActivationType activationType;
    /// <summary>
    /// Seconds the callback polling loop may run before it gives up.
    /// </summary>
    private int timeoutFlowSec;
    /// <summary>
    /// Lets CheckCode wait until a pending push activation request has finished.
    /// </summary>
    private bool isPushForceCompleate;

    private RelativeLayout vBusy;
    private RelativeLayout rlMain;
    private ImageView pbBusy;
    private ImageView pbWaiting;
    private EditText eCode;
    private TextView lblConfirmCaption;
    private TextView lblCodeFooter;
    private TextView btnTypeSwitch;
    private TextView btnLogout;
    private Button btnNext;
    private Button btnOutgoingCall;
    #endregion

    #region Events

    /// <summary>
    /// Unsubscribing first keeps the handler from being attached twice if this runs again; marking
    /// the form visible makes received codes apply at once.
    /// </summary>
    private void SubscribeEvent()
    {
      UnSubscribeEvent();
      AppDelegate.Sender.OnReceiveAuthConfirmCode += ReceiveAuthConfirmCodeIfNeeded;
      this.isFormVisible = true;
    }

    private void UnSubscribeEvent()
    {
      AppDelegate.Sender.OnReceiveAuthConfirmCode -= ReceiveAuthConfirmCodeIfNeeded;
    }

    /// <summary>
    /// Called from the app-wide sender, so a visible form moves the update onto the UI thread;
    /// otherwise the code is stored for OnResumeForm.
    /// </summary>
    private void ReceiveAuthConfirmCodeIfNeeded(string code)
    {
      if (this.isFormVisible)
      {
        this.RunOnUiThread(() => ReceiveAuthConfirmCode(code));
      }
      else
      {
        receiveAuthConfirmCode = code;
        // Inside this branch the form is not visible, so the flag becomes true.
        this.isReceiveAuthConfirmCode = !this.isFormVisible;
      }
    }

    /// <summary>
    /// Replays a code stored while stopped. The early return means the first resume after OnCreate
    /// does nothing, because SubscribeEvent already set the form visible.
    /// </summary>
    private void OnResumeForm()
    {
      if (this.isFormVisible) return;
      this.isFormVisible = true;
      if (this.isReceiveAuthConfirmCode)
      {
        this.ReceiveAuthConfirmCodeIfNeeded(receiveAuthConfirmCode);
      }
    }

    private void OnStopForm()
    {
      this.isFormVisible = false;
    }

    /// <summary>
    /// Runs once from OnCreate, hiding the optional controls and then starting the flow. It is not
    /// awaited, so OnCreate returns before the two-second delay ends.
    /// </summary>
    private async void OnCreateView()
    {
      lblCodeFooter.SetHidden(true);
      btnOutgoingCall.SetText("Позвонить".ToUpper());
      btnLogout.SetText("Выйти");
      pbBusy.SetColor(AppColor.FormText);
      pbWaiting.SetColor(AppColor.FormText);
      btnTypeSwitch.SetHidden(true);
      btnLogout.SetHidden(true);
      btnOutgoingCall.SetHidden(true);
      pbWaiting.SetHidden(true);

      // isCallAvailable is true only when the configured authorization list includes Call; that
      // list depends on whether the Telegram app is available. The flag steers both the channel
      // chain and the button captions.
      var methodAuthList = AppConfig.External.GetAuthorizationTypeList(Util.AppExternalTelegramAvailable(this));
      isCallAvailable = methodAuthList.Any(x => x == AuthorizationTypeEnum.Call);

      SubscribeEvent();

      // A push start always goes through a server request first; other types are shown as given,
      // with no activation request here.
      if (activationType == ActivationType.Push)
      {
        PushForce();
      }
      else
      {
        ActivationChangeState();
      }

      // After two seconds the code field gets focus, unless a check has begun or the current
      // channel hides the field.
      await Task.Delay(2000);
      if (!isCheckCodeStarted && eCode.IsVisible())
      {
        eCode.SetFocus();
      }
    }

    /// <summary>
    /// Sets up the views for the current activationType. For channels with a switch button, it runs
    /// a countdown of waitingPauseSec seconds and then labels the button with the channel
    /// ActivationNextTypeForce will try next.
    /// </summary>
    private async void ActivationChangeState()
    {
      switch (activationType)
      {
        case ActivationType.Push:
          btnNext.SetVisible(true, withAnimation: true);
          eCode.SetVisible(true, withAnimation: true);
          lblCodeFooter.SetHidden(true);
          btnOutgoingCall.SetHidden(true);
          lblConfirmCaption.SetText("Для подтверждения авторизации, введите код из Push-уведомления и нажмите \"ДАЛЕЕ\"");
          btnTypeSwitch.SetVisible(true, withAnimation: true);
          btnLogout.SetVisible(true, withAnimation: true);
          // Waits through 20 one-second steps. If CancelDelayTimeout fires first, CountDown hides
          // the button and returns, and the caption below is set on the hidden button.
          await CountDown(btnTypeSwitch, waitingPauseSec);
          // Matches the chain in ActivationNextTypeForce: Push moves to an incoming call when
          // calls are allowed, otherwise to SMS.
          if (isCallAvailable)
          {
            btnTypeSwitch.SetText("Получить код по звонку");
          }
          else
          {
            btnTypeSwitch.SetText("Получить код по СМС");
          }

          break;

        case ActivationType.IncomingCall:
          btnNext.SetVisible(true, withAnimation: true);
          eCode.SetVisible(true, withAnimation: true);
          lblCodeFooter.SetHidden(true);
          btnOutgoingCall.SetHidden(true);
          btnLogout.SetHidden(true);
          lblConfirmCaption.SetText("Для завершения авторизации, введите код полученный во входящем звонке и нажмите \"ДАЛЕЕ\"");
          btnTypeSwitch.SetVisible(true, withAnimation: true);
          await CountDown(btnTypeSwitch, waitingPauseSec);
          btnTypeSwitch.SetText("Получить код по СМС");
          break;

        case ActivationType.Sms:
          btnNext.SetVisible(true, withAnimation: true);
          eCode.SetVisible(true, withAnimation: true);
          lblCodeFooter.SetHidden(true);
          btnOutgoingCall.SetHidden(true);
          btnLogout.SetHidden(true);
          lblConfirmCaption.SetText("Для завершения авторизации, введите код из SMS и нажмите \"ДАЛЕЕ\"");
          // The switch is offered only when calls are allowed, because from SMS the chain can go
          // on only to an outgoing call.
          if (isCallAvailable)
          {
            btnTypeSwitch.SetVisible(true, withAnimation: true);
            await CountDown(btnTypeSwitch, waitingPauseSec);
            btnTypeSwitch.SetText("Не получили код?");
          }
          else
          {
            btnTypeSwitch.SetHidden(true);
          }
          break;

        // No code is typed here; the user calls the number from the server, and ShowPhoneDialer
        // starts polling for confirmation.
        case ActivationType.OutgoingCall:
          HideKeyboard();
          btnNext.SetHidden(true);
          eCode.SetHidden(true);
          lblCodeFooter.SetHidden(true);
          btnOutgoingCall.SetVisible(true, withAnimation: true);
          btnOutgoingCall.SetText("Позвонить".ToUpper());
          btnLogout.SetHidden(true);
          lblConfirmCaption.SetText(String.Format("Для завершения авторизации, необходимо осуществить бесплатный подтверждающий звонок на номер {0}.\nНажмите \"ПОЗВОНИТЬ\"", phoneOutgoingCall));
          btnTypeSwitch.SetHidden(true);
          break;

        // Identity 1 turns btnOutgoingCall into a Cancel button that closes the form, and the
        // waiting spinner is shown while TelegramForce polls.
        case ActivationType.Telegram:
          HideKeyboard();
          btnNext.SetHidden(true);
          eCode.SetHidden(true);
          lblCodeFooter.SetHidden(true);
          btnTypeSwitch.SetHidden(true);
          btnLogout.SetHidden(true);
          lblConfirmCaption.SetText($"Ожидайте подтверждения авторизации через Telegram");

          pbWaiting.SetVisible(true, withAnimation: true);
          pbWaiting.StartProgressBar();
          btnOutgoingCall.SetIdentity(1);
          btnOutgoingCall.SetText("Отмена".ToUpper());
          btnOutgoingCall.SetVisible(true, withAnimation: true);

          TelegramForce();

          break;

        // Plain code entry with no channel switching; ActivationNextTypeForce ignores this type.
        case ActivationType.HaveCode:
          btnNext.SetVisible(true, withAnimation: true);
          eCode.SetVisible(true, withAnimation: true);
          lblCodeFooter.SetHidden(true);
          btnOutgoingCall.SetHidden(true);
          btnLogout.SetHidden(true);
          lblConfirmCaption.SetText("Для завершения авторизации, введите код из SMS и нажмите \"ДАЛЕЕ\"");
          btnTypeSwitch.SetHidden(true);
          break;
      }
    }

    /// <summary>
    /// Polling starts first and returns to this method at its first await, then the external
    /// Telegram call is opened.
    /// </summary>
    private void TelegramForce()
    {
      CheckCodeCallback(ActivationType.Telegram);

      // The cached access token is split on dots. Only a three-part value leads to the call, with
      // its third part Base64-decoded and passed to Util.AppExternalTelegramCall; otherwise only
      // the polling runs.
      var f = AppSettings.Delivery.AccessTokenCash.Split('.');
      if (f.Length == 3)
        Util.AppExternalTelegramCall(UtilShared.Base64Decode(f[2]), this);
    }

    /// <summary>
    /// Moves to the next channel after a failure or a switch-button press. Push and Telegram go to
    /// an incoming call or SMS, an incoming call goes to SMS, and SMS goes to an outgoing call when
    /// calls are allowed. At the end of the chain a toast shows errorMessage or a default text.
    /// Cancelling first stops any running countdown or poll.
    /// </summary>
    private void ActivationNextTypeForce(string errorMessage = null)
    {
      CancelDelayTimeout();

      switch (activationType)
      {
        case ActivationType.Push:
          if (isCallAvailable)
          {
            IncomingCallForce();
          }
          else
          {
            SmsForce();
          }
          break;

        case ActivationType.IncomingCall:
          SmsForce();
          break;

        case ActivationType.Sms:
          if (isCallAvailable)
          {
            OutgoingCallForce();
          }
          else
          {
            Util.ToastShow(errorMessage ?? "Сервис временно недоступен", 0, this);
          }
          break;

        case ActivationType.OutgoingCall:
          Util.ToastShow(errorMessage ?? "Сервис временно недоступен", 0, this);
          break;

        case ActivationType.Telegram:
          if (isCallAvailable)
          {
            IncomingCallForce();
          }
          else
          {
            SmsForce();
          }
          break;

        case ActivationType.HaveCode:
          break;
      }
    }

    /// <summary>
    /// Requests a push activation. If the server accepts and the bonus system is already active, it
    /// raises the auth, profile and basket change events and closes the form as successful.
    /// Otherwise it shows the push entry screen with the server's flow timeout. Any other answer,
    /// null included, falls through to the next channel.
    /// </summary>
    private async void PushForce()
    {
      lblConfirmCaption.SetText("Для подтверждения авторизации, введите код из Push-уведомления и нажмите \"ДАЛЕЕ\"");
      activationType = ActivationType.Push;
      btnTypeSwitch.SetHidden(true);
      isPushForceCompleate = false;
      ShowBusy();
      try
      {
        var activationResponse = await Bonus.Activation(userPhone, ActivationType.Push);
        if (activationResponse != null && activationResponse.ErrorCode == ErrorCode.Success)
        {
          if (AppSettings.BonusSystem.IsActive)
          {
            AppDelegate.Sender?.RaiseEventChangeAuth();
            AppDelegate.Sender?.RaiseEventChangeProfile();
            AppDelegate.Sender?.RaiseEventChangeBasket(null, false);

            CloseForm();
          }
          else
          {
            // A missing TimeoutFlowSec becomes 0 here, and a 0 makes the callback poll stop after
            // its first pass; OnCreate's default is not applied on this path.
            timeoutFlowSec = activationResponse?.TimeoutFlowSec ?? 0;
            ActivationChangeState();
          }

          return;
        }

        ActivationNextTypeForce();
      }
      finally
      {
        // Set in finally, so a thrown request still releases the wait loop in CheckCode.
        isPushForceCompleate = true;
        // While a check runs, CheckCode owns the busy overlay, so the overlay is not hidden here.
        if (!isCheckCodeStarted)
          HideBusy();
      }
    }

    /// <summary>
    /// Same pattern as SmsForce and OutgoingCallForce: set the type, show busy and request
    /// activation. On success it shows that channel; on failure it passes the server's
    /// DisplayMessage down the chain. The overlay is hidden in finally on every path.
    /// </summary>
    private async void IncomingCallForce()
    {
      activationType = ActivationType.IncomingCall;
      btnTypeSwitch.SetHidden(true);
      ShowBusy();
      try
      {
        var activationResponse = await Bonus.Activation(userPhone, ActivationType.IncomingCall);
        if (activationResponse != null && activationResponse.ErrorCode == ErrorCode.Success)
        {
          timeoutFlowSec = activationResponse?.TimeoutFlowSec ?? 0;
          ActivationChangeState();

          return;
        }

        ActivationNextTypeForce(activationResponse?.DisplayMessage);
      }
      finally
      {
        HideBusy();
      }
    }

    private async void SmsForce()
    {
      activationType = ActivationType.Sms;
      btnTypeSwitch.SetHidden(true);
      ShowBusy();
      try
      {
        var activationResponse = await Bonus.Activation(userPhone, ActivationType.Sms);
        if (activationResponse != null && activationResponse.ErrorCode == ErrorCode.Success)
        {
          timeoutFlowSec = activationResponse?.TimeoutFlowSec ?? 0;
          ActivationChangeState();

          return;
        }

        ActivationNextTypeForce(activationResponse?.DisplayMessage);
      }
      finally
      {
        HideBusy();
      }
    }

    private async void OutgoingCallForce()
    {
      activationType = ActivationType.OutgoingCall;
      btnTypeSwitch.SetHidden(true);
      // Cleared first, so a failed request leaves no old number for ShowPhoneDialer.
      phoneOutgoingCall = String.Empty;
      ShowBusy();
      try
      {
        var activationResponse = await Bonus.Activation(userPhone, ActivationType.OutgoingCall);
        // Success alone is not enough; the answer must also carry the number to call.
        if (activationResponse != null && activationResponse.ErrorCode == ErrorCode.Success && activationResponse.PhoneWaitCall.IsNotNull())
        {
          phoneOutgoingCall = activationResponse.PhoneWaitCall;
          timeoutFlowSec = activationResponse?.TimeoutFlowSec ?? 0;
          ActivationChangeState();

          return;
        }

        ActivationNextTypeForce(activationResponse?.DisplayMessage);
      }
      finally
      {
        HideBusy();
      }
    }

    /// <summary>
    /// Does nothing when the number is null or blank after trimming. Otherwise it opens the dialer
    /// and starts polling with the number, so the caption shows which call is awaited.
    /// </summary>
    private void ShowPhoneDialer()
    {
      var outgoingCall = phoneOutgoingCall?.Trim();
      if (outgoingCall.IsNotNull())
      {
        Util.OpenPhoneApp(outgoingCall, this, false);
        CheckCodeCallback(ActivationType.OutgoingCall, outgoingCall);
      }
    }

    /// <summary>
    /// Accepts only text that parses as a non-zero int. For example, "0427" passes as 427, while
    /// "0000" (zero) and "12a4" (not a number) show a toast and refocus the field.
    /// </summary>
    private bool CheckForm()
    {
      string e = eCode.Text.Trim();

      int q = 0;
      var b = false;
      try
      {
        b = int.TryParse(e, out q);
      }
      catch (Exception)
      {
        b = false;
        q = 0;
      }

      if (!b || q == 0)
      {
        Util.ToastShow("Неверный код авторизации", 0, this);
        eCode.SetFocus();
        return false;
      }

      return true;
    }

    /// <summary>
    /// Polls Bonus.CheckCode on a worker thread for the outgoing-call and Telegram flows. Success
    /// with IsWaitCall false finishes the login the same way CheckCode does. Any other ending
    /// closes the form with an error, unless the token source was cancelled or cleared, in which
    /// case it returns quietly.
    /// </summary>
    private async void CheckCodeCallback(ActivationType activationType, string phoneOutgoing = null)
    {
      btnOutgoingCall.SetIdentity(1.ToString());
      pbWaiting.SetVisible(true, withAnimation: true);
      pbWaiting.StartProgressBar();
      if (phoneOutgoing.IsNotNull())
      {
        btnOutgoingCall.SetText("Отменить".ToUpper());
        lblConfirmCaption.SetText($"Ожидание подтверждения исходящего звонка на номер {phoneOutgoing}");
      }

      CheckCodeResponse checkCodeResponse = await Task.Run<CheckCodeResponse>(async () =>
      {
        ctsCallbackTimeout = new CancellationTokenSource();
        // The starting value counts as still waiting, so if no request completes, the result is
        // not treated as success.
        var checkCodeResponse = new CheckCodeResponse() { IsWaitCall = true, ErrorCode = ErrorCode.NotAuthorization };

        var last = DateTime.Now;
        // MinValue makes the first pass call the server at once. After that the loop checks the
        // clock on every pass and calls again only once a second has gone by.
        var lastDT = DateTime.MinValue;
        do
        {
          if ((DateTime.Now - lastDT).TotalSeconds >= 1)
          {
            lastDT = DateTime.Now;
            try
            {
              checkCodeResponse = await Bonus.CheckCode(userPhone, null, null, activationType: activationType, timeoutOuter: ctsCallbackTimeout.Token);
            }
            catch
            {
              // A thrown request, including one cancelled through the token, counts as no answer,
              // and polling goes on.
              checkCodeResponse = null;
            }
          }

          // Stops on timeout (for example after 300 seconds with the default), when
          // CancelDelayTimeout has cleared the source, or on success. The loop condition also
          // stops it when the server returns ErrorCode.Error.
          if ((DateTime.Now - last).TotalSeconds >= timeoutFlowSec || ctsCallbackTimeout == null || (checkCodeResponse != null && checkCodeResponse.ErrorCode == ErrorCode.Success))
            break;

        } while (checkCodeResponse == null || checkCodeResponse.ErrorCode != ErrorCode.Error);

        return checkCodeResponse;
      });

      if (checkCodeResponse != null && checkCodeResponse.ErrorCode == ErrorCode.Success && !checkCodeResponse.IsWaitCall)
      {
        if (isLoadingActivationTypePush)
        {
          AppDelegate.Sender?.RaiseEventChangeAuth();
          AppDelegate.Sender?.RaiseEventChangeProfile();
          AppDelegate.Sender?.RaiseEventChangeBasket(null, false);

          CloseForm();
        }
        else
        {
          ShowProfileForm();
        }
      }
      else
      {
        // A cancelled or cleared source means another flow or the user ended the wait, so no error
        // close is made.
        if (ctsCallbackTimeout == null || ctsCallbackTimeout.IsCancellationRequested)
          return;

        CloseForm(true, checkCodeResponse?.DisplayMessage);
      }
    }

    /// <summary>
    /// Checks a typed or received code. Validation and connectivity failures return before any
    /// request is made. It then waits for a pending push activation and sends the customer id only
    /// for the Push type. On success it either completes a push-opened login or opens ProfileForm.
    /// </summary>
    private async void CheckCode(string phone, string code)
    {
      if (!CheckForm())
        return;

      if (!Util.IsOnline(this))
      {
        Util.ToastShow("Отсутствует подключение", 0, this);
        return;
      }

      isCheckCodeStarted = true;
      HideKeyboard();

      // Waits in 1 ms steps until PushForce's finally has run, so the check is not sent before the
      // push activation request ends.
      while (activationType == ActivationType.Push && !isPushForceCompleate)
      {
        await Task.Delay(1);
      }

      ShowBusy();

      try
      {
        var checkCodeResponse = await Bonus.CheckCode(phone, (activationType == ActivationType.Push ? (Guid?)AppSettings.BonusSystem.CustomerId : null), code, activationType);
        if (checkCodeResponse == null)
        {
          eCode.SetFocus();
          Util.ToastShow("Произошла ошибка на сервере", 0, this);
          return;
        }

        // IsAbort ends the flow with an error result; other failures keep the screen open for
        // another try.
        if (checkCodeResponse.ErrorCode != ErrorCode.Success)
        {
          if (checkCodeResponse.IsAbort)
          {
            CloseForm(true, checkCodeResponse?.DisplayMessage ?? "Произошла ошибка на сервере");
          }
          else
          {
            eCode.SetFocus();
            Util.ToastShow(checkCodeResponse?.DisplayMessage ?? "Произошла ошибка на сервере", 0, this);
          }
          return;
        }

        // Success stops any countdown or poll, so a running poll then returns quietly instead of
        // closing the form with an error.
        CancelDelayTimeout();
      }
      finally
      {
        // The early returns above still pass through here, so the overlay is hidden on every path.
        HideBusy();
      }

      if (isLoadingActivationTypePush)
      {
        AppDelegate.Sender?.RaiseEventChangeAuth();
        AppDelegate.Sender?.RaiseEventChangeProfile();
        AppDelegate.Sender?.RaiseEventChangeBasket(null, false);

        // The push token is updated before the form closes.
        await FirebaseShared.UpdatePushToken(this);

        CloseForm();
      }
      else
      {
        ShowProfileForm();
      }
    }

    /// <summary>
    /// Can be called when nothing is running. Exceptions from cancel or dispose are swallowed, and
    /// the field always ends as null.
    /// </summary>
    private void CancelDelayTimeout()
    {
      try
      {
        ctsCallbackTimeout?.Cancel();
        ctsCallbackTimeout?.Dispose();
        ctsCallbackTimeout = null;
      }
      catch
      {
        ctsCallbackTimeout = null;
      }
    }

    /// <summary>
    /// Asks for confirmation. Picking the first item logs out and closes the form with a cancelled
    /// result; the second item only dismisses the dialog.
    /// </summary>
    private void Logout()
    {
      string mess = "Вы действительно хотите выйти из личного кабинета?";

      List<string> itemList = new List<string>();
      itemList.Add("Да");
      itemList.Add("Нет");

      var dialog = new PopupMenuListDialog(mess, itemList);
      dialog.OnButtonClick -= dialog_OnButtonClick;
      dialog.OnButtonClick += dialog_OnButtonClick;
      dialog.ShowCancel = false;
      dialog.Show(this);

      void dialog_OnButtonClick(int index)
      {
        if (index == 0)
        {
          TabHostForm.ProfileLogout();
          CloseForm(true);
        }
      }
    }
    #endregion

    #region Opens

    /// <summary>
    /// Reads the intent extras: phone, starting type (Push by default), number to call and flow
    /// timeout. It then binds the views and attaches handlers, removing each one before adding it
    /// so none is attached twice.
    /// </summary>
    protected override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);

      userPhone = Intent.GetStringExtra("paramUserPhone") ?? String.Empty;
      activationType = (ActivationType)Intent.GetIntExtra("paramActivationType", (int)ActivationType.Push);
      phoneOutgoingCall = Intent.GetStringExtra("paramPhoneOutgoingCall") ?? String.Empty;
      timeoutFlowSec = Intent.GetIntExtra("paramTimeoutFlowSec", 0);

      // For example, a missing paramTimeoutFlowSec extra gives 0, which becomes 300.
      if (timeoutFlowSec == 0)
        timeoutFlowSec = TIMEOUT_FLOW_SEC;

      SetContentView(Resource.Layout.layout_profile_login_confirm);

      if (Util.IsLight(AppColor.StatusBarBG))
      {
        if ((int)Build.VERSION.SdkInt > 23) //API 23 (Marshmallow)
          this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
        else
          Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
      }

      Util.UtilContext = this;

      var btnBack = FindViewById<Button>(Resource.Id.btnBack);
      var btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
      var lblCaption = FindViewById<TextView>(Resource.Id.lblCaption);
      lblConfirmCaption = FindViewById<TextView>(Resource.Id.lblConfirmCaption);
      lblCodeFooter = FindViewById<TextView>(Resource.Id.lblCodeFooter);
      eCode = FindViewById<EditText>(Resource.Id.eCode);
      btnNext = FindViewById<Button>(Resource.Id.btnNext);
      btnLogout = FindViewById<TextView>(Resource.Id.btnLogout);
      btnTypeSwitch = FindViewById<TextView>(Resource.Id.btnTypeSwitch);
      btnOutgoingCall = FindViewById<Button>(Resource.Id.btnOutgoingCall);
      pbWaiting = FindViewById<ImageView>(Resource.Id.pbWaiting);
      vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
      pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
      rlMain = FindViewById<RelativeLayout>(Resource.Id.rlMain);

      Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, new[] { btnBack, lblCaption });
      Util.SetTextFont(new[] { lblConfirmCaption, eCode, btnNext, lblCodeFooter, btnTypeSwitch, btnOutgoingCall, btnLogout });

      if (AppConfig.CaptionImageBG)
        FindViewById<ImageView>(Resource.Id.lblCaptionBG).Visibility = ViewStates.Visible;

      btnNext.SetText("Далее".ToUpper());
      rlMain.Click -= rlMain_Click;
      rlMain.Click += rlMain_Click;

      // Decided once from the starting type and not changed when the chain switches channels.
      isLoadingActivationTypePush = activationType == ActivationType.Push;
      if (isLoadingActivationTypePush)
      {
        btnBack.SetHidden(true);
        lblCaption.SetVisible(true, withAnimation: true);
        btnClose.SetVisible(true, withAnimation: true);
        lblCaption.SetText(UtilShared.ToUpper("Подтверждение", AppConfig.CaptionTextUpper));

        btnClose.Click -= btnClose_Click;
        btnClose.Click += btnClose_Click;
      }
      else
      {
        btnBack.SetVisible(true, withAnimation: true);
        lblCaption.SetHidden(true);
        btnClose.SetHidden(true);
        btnBack.SetText(UtilShared.ToUpper("Подтверждение", AppConfig.CaptionTextUpper));

        btnBack.Click -= btnBack_Click;
        btnBack.Click += btnBack_Click;
      }

      eCode.TextChanged -= eCode_TextChanged;
      eCode.TextChanged += eCode_TextChanged;

      btnNext.Click -= btnNext_Click;
      btnNext.Click += btnNext_Click;

      vBusy.SetHidden(true);

      btnTypeSwitch.Click -= btnTypeSwitch_Click;
      btnTypeSwitch.Click += btnTypeSwitch_Click;

      btnOutgoingCall.SetIdentity(0);
      btnOutgoingCall.Click -= btnOutgoingCall_Click;
      btnOutgoingCall.Click += btnOutgoingCall_Click;

      btnLogout.Click -= btnLogout_Click;
      btnLogout.Click += btnLogout_Click;

      OnCreateView();
    }

    /// <summary>
    /// Tapping the background hides the keyboard and drops focus from any field.
    /// </summary>
    private void rlMain_Click(object sender, EventArgs e)
    {
      Util.HideKeyboard(this);
      rlMain.FindFocus()?.ClearFocus();
    }

    private void btnClose_Click(object sender, EventArgs e)
    {
      CloseForm(true);
    }

    private void btnBack_Click(object sender, EventArgs e)
    {
      CloseForm(true);
    }

    /// <summary>
    /// Setting Text fires eCode_TextChanged, so a four-character code submits itself.
    /// </summary>
    private void ReceiveAuthConfirmCode(string code)
    {
      eCode.Text = code;
      eCode.SetSelection(eCode.Text.Length);
    }

    /// <summary>
    /// Submits as soon as exactly four characters are present; shorter or longer text waits for the
    /// Next button.
    /// </summary>
    private void eCode_TextChanged(object sender, Android.Text.TextChangedEventArgs e)
    {
      if ((sender as EditText).Text.Length == 4)
      {
        btnNext.PerformClick();
      }
    }

    private void btnNext_Click(object sender, EventArgs e)
    {
      CheckCode(userPhone, eCode.Text);
    }

    private void btnTypeSwitch_Click(object sender, EventArgs e)
    {
      ActivationNextTypeForce();
    }

    /// <summary>
    /// Identity "0", set in OnCreate, means dial. Any other value, set by the Telegram and polling
    /// flows, means cancel and closes the form with an error result.
    /// </summary>
    private void btnOutgoingCall_Click(object sender, EventArgs e)
    {
      if (btnOutgoingCall.GetIdentity() == 0.ToString())
        ShowPhoneDialer();
      else
        CloseForm(true);
    }

    private void btnLogout_Click(object sender, EventArgs e)
    {
      Logout();
    }

    private void HideKeyboard()
    {
      Util.HideKeyboard(this);
      eCode.FindFocus()?.ClearFocus();
    }

    /// <summary>
    /// Disables the label and shows the seconds left, updating once a second; 20 gives 20, 19 … 1
    /// and then re-enables it. Cancelling hides the label and returns normally, so callers continue
    /// either way. It replaces the shared token source, which ends any earlier countdown or poll.
    /// </summary>
    private async Task CountDown(TextView lbl, int second)
    {
      CancelDelayTimeout();

      if (lbl == null)
        return;

      ctsCallbackTimeout = new CancellationTokenSource();

      lbl?.SetEnabled(false);
      while (second > 0)
      {
        lbl?.SetText("Осталось подождать {0} сек".ToFormat(second));
        try
        {
          if (ctsCallbackTimeout == null)
            return;

          await Task.Delay(1000, ctsCallbackTimeout.Token);
        }
        catch (OperationCanceledException)
        {
          lbl?.SetHidden(true);
          return;
        }

        second--;
      }

      lbl?.SetEnabled(true);
    }

    /// <summary>
    /// Stops any countdown or polling and reports Ok or Canceled to the caller, with paramMessage
    /// when a message is given. It then finishes and animates according to how the screen was
    /// opened.
    /// </summary>
    private void CloseForm(bool isError = false, string message = null)
    {
      CancelDelayTimeout();

      if (isError)
      {
        if (UtilShared.IsNotNull(message))
        {
          var resultValue = new Intent();
          resultValue.PutExtra("paramMessage", message);
          SetResult(Result.Canceled, resultValue);
        }
        else
        {
          SetResult(Result.Canceled);
        }
      }
      else
      {
        SetResult(Result.Ok);
      }

      Finish();
      OverridePendingTransition(0, isLoadingActivationTypePush ? Resource.Animation.scale_out : Resource.Animation.fromright_to_left);
    }

    /// <summary>
    /// The base call finishes the activity, and the token is then cancelled so no countdown or poll
    /// outlives it.
    /// </summary>
    public override void OnBackPressed()
    {
      base.OnBackPressed();

      CancelDelayTimeout();
      OverridePendingTransition(0, Resource.Animation.fromright_to_left);
    }

    /// <summary>
    /// Waits in 100 ms steps until the form is visible again, so ProfileForm is not started while
    /// this screen is stopped.
    /// </summary>
    private async void ShowProfileForm()
    {
      while (!this.isFormVisible)
      {
        await Task.Delay(100);
      }

      Intent intent = new Intent(this, typeof(ProfileForm));
      intent.PutExtra("paramUserPhone", userPhone);
      StartActivityForResult(intent, REQUESTCODE_LOGIN_CONFIRM, ActivityOptions.MakeCustomAnimation(this, Resource.Animation.fromleft_to_right, Resource.Animation.no_scale).ToBundle());
    }

    /// <summary>
    /// The ProfileForm result is passed straight to this screen's caller, and this screen finishes.
    /// </summary>
    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
      base.OnActivityResult(requestCode, resultCode, data);

      if (requestCode == REQUESTCODE_LOGIN_CONFIRM)
      {
        SetResult(resultCode);
        Finish();
      }
    }

    /// <summary>
    /// Unsubscribing from the app-wide sender stops codes from being delivered to a destroyed
    /// activity.
    /// </summary>
    protected override void OnDestroy()
    {
      CancelDelayTimeout();
      UnSubscribeEvent();
      base.OnDestroy();
    }

    private void ShowBusy()
    {
      vBusy.SetVisible(true, withAnimation: true);
      pbBusy.StartProgressBar();
    }

    private void HideBusy()
    {
      vBusy.SetHidden(true);
      pbBusy.StopProgressBar();
    }

    protected override void OnResume()
    {
      base.OnResume();
      // Replays a code that arrived while the screen was stopped.
      OnResumeForm();
    }

    protected override void OnStop()
    {
      base.OnStop();
      // Marking the form invisible makes incoming codes be stored and makes ShowProfileForm wait.
      OnStopForm();
    }

    #endregion
  }
}
