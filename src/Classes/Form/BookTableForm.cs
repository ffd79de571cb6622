/*
 * An Android activity for reserving a table: it collects a name, a phone, a venue, a date, a time,
 * a party size, a table number and a comment, then sends them through
 * ApiDeliveryWorker.BookTableAsync and shows the result in a dialog. The venue comes back as JSON
 * from TerminalListForm, or is preset when exactly one bookable terminal exists in the region. The
 * date and the time are kept in separate fields and only combined during validation and the
 * request. A CancellationTokenSource field marks the request that is still wanted; clearing it
 * makes a finished await exit quietly. The static self points at the live instance between
 * OnCreate and CloseForm.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using static Android.Views.View;

namespace DeliveryMobile
{
    [Activity(Label = "Забронировать стол", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class BookTableForm : Activity
    {
        /// <summary>
        /// Matched in OnActivityResult to recognise the terminal picker's result.
        /// </summary>
        private const int REQUEST_CODE_TERMINALLISTFORM = 1;
        /// <summary>
        /// Set in OnCreate and reset to null by CloseForm.
        /// </summary>
        public static BookTableForm self = null;
        private TextView lblTitle;
        private TextView lblPhonePrefix;
        private TextView lblTerminalCaption;
        private TextView lblTerminalName;
        private TextView lblTerminalDetail; 
        private TextView lblDateTimeCaption;
        private TextView lblPersonCaption;
        private TextView lblPerson;
        private TextView lblTableCaption;
        private TextView lblCommentCaption;
        private Button btnDate;
        private Button btnTime;
        private Button btnMinus;
        private Button btnPlus;
        private Button btnBook;
        private RelativeLayout btnTerminal;
        private ImageButton btnClose;
        private EditText eName;
        private EditText ePhone;
        private EditText eTable;
        private EditText eComment;
        private ScrollView svMain;
        private RelativeLayout vBusy;
        private ImageView pbBusy;
        private ImageView imgTerminalSelect;
        /// <summary>
        /// Stays null until a terminal is picked or preset. CheckForm refuses to book while it is
        /// null.
        /// </summary>
        private DeliveryTerminal terminal;
        /// <summary>
        /// Holds only a calendar day, since every assignment strips the time part.
        /// </summary>
        private DateTime date;
        /// <summary>
        /// Only the Hour and Minute of this value are used. They are added to date when validating
        /// and booking.
        /// </summary>
        private DateTime time;
        /// <summary>
        /// Starts at 0. OnCreateView raises it to 1 through btnPlus_Click, and the plus and minus
        /// buttons keep it between 1 and 30.
        /// </summary>
        private int person;
        /// <summary>
        /// Loaded from the database on the first call that needs organization phones, then reused.
        /// </summary>
        private OrganizationInfo organization;
        /// <summary>
        /// Source for the request in flight. Setting it to null signals btnBook_Click to drop the
        /// response when its await finishes.
        /// </summary>
        private CancellationTokenSource tokenBookTable = null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.BookTableForm);
            self = this;

            lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
            lblPhonePrefix = FindViewById<TextView>(Resource.Id.lblPhonePrefix);
            lblTerminalCaption = FindViewById<TextView>(Resource.Id.lblTerminalCaption);
            lblTerminalName = FindViewById<TextView>(Resource.Id.lblTerminalName);
            lblTerminalDetail = FindViewById<TextView>(Resource.Id.lblTerminalDetail);
            lblDateTimeCaption = FindViewById<TextView>(Resource.Id.lblDateTimeCaption);
            lblPersonCaption = FindViewById<TextView>(Resource.Id.lblPersonCaption);
            lblPerson = FindViewById<TextView>(Resource.Id.lblPerson);
            lblTableCaption = FindViewById<TextView>(Resource.Id.lblTableCaption);
            lblCommentCaption = FindViewById<TextView>(Resource.Id.lblCommentCaption);
            btnDate = FindViewById<Button>(Resource.Id.btnDate);
            btnTime = FindViewById<Button>(Resource.Id.btnTime);
            btnMinus = FindViewById<Button>(Resource.Id.btnMinus);
            btnPlus = FindViewById<Button>(Resource.Id.btnPlus);
            btnBook = FindViewById<Button>(Resource.Id.btnBook);
            btnTerminal = FindViewById<RelativeLayout>(Resource.Id.btnTerminal);
            btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
            eName = FindViewById<EditText>(Resource.Id.eName);
            ePhone = FindViewById<EditText>(Resource.Id.ePhone);
            eTable = FindViewById<EditText>(Resource.Id.eTable);
            eComment = FindViewById<EditText>(Resource.Id.eComment);
            svMain = FindViewById<ScrollView>(Resource.Id.svMain);
            vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
            pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
            imgTerminalSelect = FindViewById<ImageView>(Resource.Id.imgTerminalSelect);

            btnClose.Click += (sender, e) => CloseForm();
            btnTerminal.Click += btnTerminal_Click;
            btnDate.Click += btnDate_Click;
            btnTime.Click += btnTime_Click;
            btnMinus.Click += btnMinus_Click;
            btnPlus.Click += btnPlus_Click;
            btnBook.Click += btnBook_Click;

            // Fills captions, defaults and prefilled fields once all views are found.
            OnCreateView();
        }
        // выбор ресторана
        private void btnTerminal_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(TerminalListForm));
            intent.PutExtra("paramCaption", "Где");
            // The flag tells TerminalListForm it is opened from this form. The chosen terminal
            // comes back in OnActivityResult.
            intent.PutExtra("paramIsFromBookingForm", true);
            StartActivityForResult(intent, REQUEST_CODE_TERMINALLISTFORM);
        }
        // выбор даты
        private void btnDate_Click(object sender, EventArgs e)
        {
            var transaction = FragmentManager.BeginTransaction();
            // The dialog opens on the current date. OK stores the new day through btnDate_Change,
            // and the clear button resets to today through btnDate_Clear. MinDate blocks earlier
            // days.
            var dialog = new PopupOrderDateDialog("Отмена", "Сейчас", date);
            dialog.OnOk -= btnDate_Change;
            dialog.OnOk += btnDate_Change;
            dialog.OnClear -= btnDate_Clear;
            dialog.OnClear += btnDate_Clear;
            dialog.MinDate = DateTime.Now;
            dialog.Show(transaction, "");
        }
        // выбор времени
        private void btnTime_Click(object sender, EventArgs e)
        {
            var transaction = FragmentManager.BeginTransaction();
            // This dialog sets no lower bound; a past time is caught later by CheckForm.
            var dialog = new PopupOrderTimeDialog("Отмена", "Сейчас", time);
            dialog.OnOk -= btnTime_Change;
            dialog.OnOk += btnTime_Change;
            dialog.OnClear -= btnTime_Clear;
            dialog.OnClear += btnTime_Clear;
            dialog.Show(transaction, "");
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (resultCode == Result.Ok)
            {
                if (requestCode == REQUEST_CODE_TERMINALLISTFORM)
                {
                    // An empty extra deserializes to null, and UpdateTerminal then ignores it.
                    // Malformed JSON throws, the empty catch absorbs it, and the current terminal
                    // stays unchanged.
                    var param = data.GetStringExtra("paramTerminal") ?? string.Empty;
                    try
                    {
                        var term = JsonConvert.DeserializeObject<DeliveryTerminal>(param);
                        UpdateTerminal(term);
                    }
                    catch { }

                }
            }
        }
        // показать/скрыть полноэкранный ProgressBar
        private void ShowBusy()
        {
            // Shown for the duration of the booking request and hidden in its finally block.
            vBusy.SetVisible(true);
            pbBusy.StartProgressBar();
        }
        private void HideBusy()
        {
            pbBusy.StopProgressBar();
            vBusy.SetHidden(true);
        }
        // закрытие формы
        public void CloseForm()
        {
            // Cleared before Finish; the exit slides down using the out_to_bottom animation.
            self = null;
            Finish();

            OverridePendingTransition(0, Resource.Animation.out_to_bottom);
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();

            // The back key uses the same slide-down exit as CloseForm.
            OverridePendingTransition(0, Resource.Animation.out_to_bottom);
        }
        private void OnCreateView()
        {
            Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, lblTitle);

            Util.SetTextFont(AppConfig.FieldCaptionTextFontSize, AppConfig.FieldCaptionTextBold,
                lblTerminalCaption,
                lblDateTimeCaption, lblPersonCaption, lblTableCaption, lblCommentCaption);

            Util.SetTextFont(AppConfig.FontSizeSmall, lblPhonePrefix, lblTerminalName, btnTime, btnDate, btnBook);

            Util.SetTextFont(AppConfig.FontSizeListItemDesc, lblTerminalDetail);

            Util.SetTextFont(AppConfig.FontSizeMedium, eName, ePhone, eTable, eComment, lblPerson);

            lblTitle.SetText("Забронировать стол".ToUpper(AppConfig.CaptionTextUpper));

            eName.SetHint("Имя*");
            lblPhonePrefix.SetText("+7");
            ePhone.SetHint("9261234567*");

            lblTerminalCaption.SetText("Где".ToUpper(AppConfig.FieldCaptionTextUpper));
            lblTerminalName.SetText("Место не выбрано");
            lblTerminalDetail.SetText("Нажмите для выбора места");

            lblDateTimeCaption.SetText("Когда".ToUpper(AppConfig.FieldCaptionTextUpper));

            btnDate.SetText("Сегодня");

            lblPersonCaption.SetText("Сколько вас".ToUpper(AppConfig.FieldCaptionTextUpper));

            lblTableCaption.SetText("№ стола".ToUpper(AppConfig.FieldCaptionTextUpper));
            eTable.SetHint("№ стола");

            lblCommentCaption.SetText("Комментарий".ToUpper(AppConfig.FieldCaptionTextUpper));

            btnBook.SetText("Забронировать".ToUpper());

            // Terminals marked IsBookProhibited are excluded. When exactly one remains it is
            // selected and the picker is disabled. A null list gives a null Count, which is not 1,
            // so the picker stays active.
            var terminals = DatabaseHelper.GetTerminalList(AppSettings.Region)?.Where(t => !t.IsBookProhibited).ToList();
            if (terminals?.Count == 1)
            {
                UpdateTerminal(terminals.First());

                lblTerminalDetail.SetHidden(true);
                imgTerminalSelect.SetHidden(true);
                btnTerminal.SetEnabled(false);
            }

            // Name and phone are prefilled from saved settings when present.
            if (AppSettings.OwnerName.IsNotNull())
            {
                eName.SetText(AppSettings.OwnerName);
            }

            if (AppSettings.OwnerPhone.IsNotNull())
            {
                ePhone.SetText(AppSettings.OwnerPhone);
            }

            // Defaults are today and the current time plus one hour.
            btnDate_Clear();
            btnTime_Clear();

            // The plus handler runs on its still-enabled button, taking person from 0 to 1 and
            // setting both button states.
            btnPlus_Click(btnPlus, null);
        }
        private void UpdateTerminal(DeliveryTerminal term)
        {
            if (term == null)
            {
                return;
            }

            terminal = term;

            // Shows the address, or the name when the address is null, or an empty string.
            lblTerminalName.SetText(term.Address.IsNull() ? (term.Name ?? term.Name ?? string.Empty) : term.Address);
            
            lblTerminalName.SetTextColor(AppColor.FormText);
            Util.SetTextColor(term == null ? AppColor.WarningText : AppColor.FormText, lblTerminalName);
        }
        private void btnDate_Clear()
        {
            date = DateTime.Now.Date;
            btnDate.SetText(string.Format("{0} ({1})", "Сегодня", date.ToString("dd.MM")));
        }
        private void btnTime_Clear()
        {
            time = DateTime.Now.AddHours(1);
            btnTime.SetText(time.ToString("HH:mm"));
        }
        /// <summary>
        /// Today's date is labelled as today with its day and month; any other date shows only day
        /// and month.
        /// </summary>
        private void btnDate_Change(DateTime newDate)
        {
            date = newDate.Date;
            if (date == DateTime.Now.Date)
            {
                btnDate.SetText(string.Format("{0} ({1})", "Сегодня", date.ToString("dd.MM")));
            }
            else
            {
                btnDate.SetText(date.ToString("dd.MM"));
            }
        }
        private void btnTime_Change(DateTime newDate)
        {
            // Only hour and minute are kept. CheckForm and the request re-anchor them to date, so
            // picking 19:30 books date + 19h + 30m.
            time = DateTime.Now.Date.AddHours(newDate.Hour).AddMinutes(newDate.Minute);
            btnTime.SetText(time.ToString("HH:mm"));
        }
        // - кол-во человек
        private void btnMinus_Click(object sender, EventArgs e)
        {
            // The IsEnabled check ignores the click at the limits. After each step, minus is
            // enabled only above 1 and plus only below 30, so at person 30 plus turns off.
            if (btnMinus.IsEnabled())
            {
                person -= 1;
                lblPerson.SetText(person.ToString());

                btnMinus.SetEnabled(person > 1);
                btnPlus.SetEnabled(person < 30);
            }
        }
        // + кол-во человек
        private void btnPlus_Click(object sender, EventArgs e)
        {
            if (btnPlus.IsEnabled())
            {
                person += 1;
                lblPerson.SetText(person.ToString());

                btnMinus.SetEnabled(person > 1);
                btnPlus.SetEnabled(person < 30);
            }
        }
        private bool CheckForm()
        {
            // Checks run in this order: connectivity, name, phone, terminal, time. The first
            // failure shows a toast and returns false.
            if (!Util.IsOnline(this))
            {
                Util.ToastShow("Отсутствует подключение", ToastLength.Short, this);
                return false;
            }

            // если не указано имя
            if (string.IsNullOrEmpty(eName.Text))
            {
                Util.ToastShow("Необходимо ввести имя получателя", ToastLength.Short, this);
                eName.SetFocus();
                return false;
            }

            // если не указан телефон
            if (string.IsNullOrEmpty(ePhone.Text))
            {
                Util.ToastShow("Необходимо ввести телефон получателя", ToastLength.Short, this);
                ePhone.SetFocus();
                return false;
            }

            // если не выбран ресторан
            if (terminal == null)
            {
                Util.ToastShow("Необходимо выбрать ресторан", ToastLength.Short, this);
                return false;
            }

            // если время раньше текущего
            if (date.Date.AddHours(time.Hour).AddMinutes(time.Minute) < DateTime.Now)
            {
                Util.ToastShow("Указано некорректное время", ToastLength.Short, this);
                return false;
            }

            return true;
        }
        // бронирование стола
        private async void btnBook_Click(object sender, EventArgs e)
        {
            if (!CheckForm())
                return;

            ShowBusy();
            try
            {
                Util.HideKeyboard(this);

                // Any earlier request's source is cancelled and replaced. The local token keeps
                // the new source for this call.
                if (tokenBookTable != null)
                {
                    tokenBookTable.Cancel();
                    tokenBookTable = null;
                }
                var token = tokenBookTable = new CancellationTokenSource();
                ApiDeliveryWorker.DeliveryResponse response;
                try
                {
                    // The phone is sent as the fixed prefix followed by the typed digits, and the
                    // booking time is date combined with time's hour and minute.
                    response = await ApiDeliveryWorker.BookTableAsync(eName.Text, lblPhonePrefix.Text + ePhone.Text, terminal.Id, date.Date.AddHours(time.Hour).AddMinutes(time.Minute), person,
                    eTable.Text, eComment.Text, token.Token);
                }
                catch
                {
                    // Any exception, including cancellation, is turned into a null response and
                    // reported as a failure.
                    response = null;
                }

                // выход по токену
                if (tokenBookTable == null)
                    return;

                // A null response or an Error code shows the server message or a fallback. The
                // second button, wired to callOrganization, offers a call only when the terminal
                // or the organization has phones.
                if (response == null || response.ErrorCode == ApiDeliveryWorker.ErrorCode.Error)
                {
                    var dialog = new PopupSimpleDialog("Забронировать стол",
                        response?.DisplayMessage ?? "Не удалось забронировать стол. Попробуйте повторить позднее",
                        "OK",
                        terminal.PhoneList != null || AppSettings.OrganizationPhone.IsNotNull() ? "Позвонить" : null,
                        null
                        );
                    dialog.CancelClick -= callOrganization;
                    dialog.CancelClick += callOrganization;
                    dialog.Show(this);
                    return;
                }

                var dialogSuccess = new PopupSimpleDialog("Забронировать стол",
                    response.DisplayMessage ?? "Спасибо! Ваша заявка на бронь стола принята",
                    "OK"
                    );
                // OK on the success dialog cancels any tracked request and closes the form.
                dialogSuccess.OkClick -= CloseFormRequestAbort;
                dialogSuccess.OkClick += CloseFormRequestAbort;
                dialogSuccess.Show(this);
            }
            finally
            {
                // Runs on every exit, including the early returns after ShowBusy.
                HideBusy();
            }
        }
        // Закрытие формы после получения ответа и с прерыванием запроса по токену
        private void CloseFormRequestAbort()
        {
            // Clearing the field also makes any btnBook_Click still awaiting return without
            // showing a dialog.
            if (tokenBookTable != null)
            {
                tokenBookTable.Cancel();
                tokenBookTable = null;
            }

            CloseForm();
        }

        private void callOrganization()
        {
			// The terminal's own phones are used when present. Otherwise the organization record
			// is loaded once and cached, and null lists are passed if it is missing.
			if(terminal.PhoneList == null) {
				if (organization == null)
				{
					organization = DatabaseHelper.GetOrganization();
				}
				Util.OpenPhoneList(organization?.PhoneList, organization?.PhoneOriginalList, this);
			} else {
				Util.OpenPhoneList(terminal.PhoneList, terminal.PhoneList, this);
			}
        }
    }
}
