/*
 * Activity that loads, edits and saves the customer's bonus-system profile for a phone number.
 * OnCreate binds the controls and handlers, then OnCreateView styles them and calls LoadProfile,
 * which fetches the customer through GetCustomer and fills the fields. The save button routes by
 * state: it reloads after a failed load, handles the card-number step for a customer with no Id,
 * or validates and sends CustomersUpdate through SaveProfile. SetLoadSuccess recomputes which
 * fields are visible from IsProfileLoaded, isNewCustomer, cardNumber and customerId, so those
 * fields must be set before it runs.
 */
using System;
using System.Collections.Generic;
using static DeliveryMobile.ApiDeliveryWorker.Bonus;
using static Android.Widget.CompoundButton;
using Android.App;
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using Android.OS;
using static Android.Views.View;
using Android.Content;
using Android.Graphics.Drawables;
using System.Threading.Tasks;
using Android.Graphics;

namespace DeliveryMobile
{
	// Экран Профиль
	[Activity(Label = "Профиль", ScreenOrientation = ScreenOrientation.Portrait)]
	public class ProfileForm : Activity
	{
		string userPhone;				// текущий телефон
		Boolean isFromOrderCheckout;	// признак вызова формы из Оформления Заказа
		/// <summary>
		/// True when the caller passed a phone; CloseForm then clears the cached access token
		/// unless it closes after a save.
		/// </summary>
		Boolean isLogin;				// признак входа под аккаунтом
		/// <summary>
		/// Set only after SearchByCard finds the customer by card; SaveProfile then passes the card
		/// number and track on to TabHostForm.
		/// </summary>
		Boolean isCustomerByCard;		// данные по карте
		/// <summary>
		/// Created once per form instance and sent with every CustomersUpdate it makes, so repeated
		/// saves share one key.
		/// </summary>
		Guid idempotenceKey;			// return сервера дубликатов

		/// <summary>
		/// The picked index is cast straight to Customer.SexType, so the order of this list must
		/// follow that enum's numeric values.
		/// </summary>
		readonly List<String> sexList;
		ConfigExternal config;

		/// <summary>
		/// False until a load succeeds. While false, Save reloads instead of saving, and
		/// SetLoadSuccess does not show the card step.
		/// </summary>
		Boolean IsProfileLoaded;

		// параметры
		Boolean shouldReceivePromoActionsInfo;	// получать уведомления по подпискам
		/// <summary>
		/// Set once the user chooses to create a new profile; it removes the card-number step in
		/// SetLoadSuccess.
		/// </summary>
		Boolean isNewCustomer;					// признак нового профиля
		DateTime? dtmBirthday;			// День рождения клиента
		String phone;					// Телефон
		String name;					// Имя клиента
		String cardNumber;				// Номер карты
		String cardTrack;				// Дорожка
		String email;					// email
		String bonusRankName;			// Название карты
		Customer.SexType sex;			// Пол неизвестен
		/// <summary>
		/// Null means no known customer; that is the condition for offering the card step.
		/// </summary>
		Guid? customerId;				// Customer.Id редактируемого 

		Decimal bonusSum;				// Сумма клиента в Бонусной системе
		Decimal bonusRankPercent;		// Процент карты

		// controls
		private Boolean isProfileSaving;
		TextView lblTitle, lblPhone, lblName, lblCardNumber, lblCardNumberDescription;
		TextView lblSex, lblEmail, lblBirthday, lblPush;
		ImageButton btnClose;
		Button btnBirthdayChange, btnSave;
		RelativeLayout vBusy;
		ImageView pbBusy;
		EditText ePhone, eName, eCardNumber, eSex, eEmail, eBirthday;
		ImageView chkPush;

		/// <summary>
		/// Current state of the push checkbox; only SetCheckPush writes it.
		/// </summary>
		Boolean isCheckPush = false;

		// конструктор
		public ProfileForm()
		{
			idempotenceKey = Guid.NewGuid();
			sexList = new List<String> { "Не определен", "Мужской", "Женский" };
		}

		// Вывод на экран
		async Task OnCreateView()
		{
			// текстовки и параметры Label
			Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, lblTitle);
			Util.SetTextColor(AppColor.CaptionText, lblTitle);
			lblTitle.SetText(UtilShared.ToUpper("Профиль", AppConfig.CaptionTextUpper));

			Util.SetTextFont(AppConfig.FontSizeMedium, lblPhone, lblName, lblCardNumber, lblCardNumberDescription, lblEmail, lblSex, lblBirthday, lblPush);
			Util.SetTextColor(AppColor.FormText, lblPhone, lblName, lblCardNumber, lblCardNumberDescription, lblEmail, lblSex, lblBirthday, lblPush);
			Util.SetTextColor(AppColor.Link, btnBirthdayChange);
			lblPhone.SetText("Телефон");
			lblName.SetText($"{"Имя"} *");
			lblCardNumber.SetText($"{"№ карты"} *");
			lblCardNumberDescription.SetText($"Если у вас есть карта лояльности, введите ее номер и нажмите {"Далее".ToUpper()}");
			// Fields that the external config marks as required get a trailing asterisk.
			lblEmail.SetText("Эл. адрес" + (config.UserPartsRequiredEmail ? " *" : ""));
			lblSex.SetText("Пол" + (config.UserPartsRequiredSex ? " *" : ""));
			lblBirthday.SetText("День рожд." + (config.UserPartsRequiredBirthday ? " *" : ""));
			lblPush.SetText("Получать PUSH-уведомления");
			btnBirthdayChange.SetText("Изменить");

			Util.SetTextFont(AppConfig.FontSizeLarge, ePhone);
			Util.SetTextFont(AppConfig.FontSizeMedium, eName, eCardNumber, eEmail, eSex, eBirthday);
			Util.SetTextColor(AppColor.FormText, ePhone, eName, eCardNumber, eEmail, eSex, eBirthday);
			Util.SetTextFont(AppConfig.FontSizeSmall, btnBirthdayChange);
			Util.SetTextFont(AppConfig.FontSizeSmall, btnSave);
			Util.SetTextColor(AppColor.ButtonText, btnSave);
			ePhone.SetHint("Телефон");
			eName.SetHint("Имя");
			eSex.SetHint("Пол");
			eEmail.SetHint("Эл. адрес");
			eBirthday.SetHint("День рожд.");
			btnSave.SetText("Сохранить".ToUpper());

			// запомним параметры
			customerId = AppSettings.BonusSystem.CustomerId;
			// An empty Guid in settings is treated as "no customer" and becomes null.
			if (customerId == Guid.Empty)
				customerId = null;

			// телефон
			if (UtilShared.IsNull(userPhone))
				phone = AppSettings.OwnerPhoneFull;
			else
				phone = userPhone;

			// грузим
			await LoadProfile();
		}

		// Загрузка значений
		async Task LoadProfile()
		{
			// крутим бублик
			ShowBusy();
			// The finally hides the spinner on every path, including the early return and an
			// exception from GetCustomer.
			try
			{
				// Очистим параметры
				IsProfileLoaded = false;
				// With IsProfileLoaded false, this hides the editable fields and gives the button
				// the retry label until data arrives.
				SetLoadSuccess(false);
				eName.SetText(String.Empty);
				eEmail.SetText(String.Empty);
				eBirthday.SetText(String.Empty);

				btnBirthdayChange.SetHidden(true);
				SetBirthdayState(btnBirthdayChange.IsVisible());

				ePhone.SetText(phone);
				SetCheckPush(AppSettings.BonusSystem.ShouldReceivePromoActionsInfo);

				// Грузим данные по сети
				GetCustomerResponse responseData = await GetCustomer(phone, customerId, null);
				// On a null response the form stays in the failed state, and the next Save tap
				// calls LoadProfile again.
				if (responseData == null)
				{
					Util.ToastShow("Не удалось загрузить личные данные", ToastLength.Short, this);
					SetLoadSuccess(false);
					return;
				}

				// запомним параметры
				if (responseData.Id != null)
					customerId = (Guid)responseData.Id;
				else
					customerId = null; // не удаляй!
				// customerId was set to null above when the response had no Id; SetLoadSuccess
				// needs that null to offer the card-number step.
				name = responseData.Name?.Trim();
				// When the response has no card, the card fields keep whatever they held before.
				if (responseData?.Card != null)
				{
					cardNumber = responseData.Card?.Number;
					cardTrack = responseData.Card?.Track;
				}
				email = responseData.Email?.Trim();
				sex = responseData.Sex;
				dtmBirthday = responseData.Birthday;
				// A response without an Id takes the push default from the external config instead
				// of its own flag.
				shouldReceivePromoActionsInfo = responseData.Id != null ? responseData.ShouldReceivePromoActionsInfo : AppConfig.External.UserPushNotificationDefault;

				bonusSum = UtilShared.RoundFloor(responseData.Balance, config.BonusDecimalPlaces);
				bonusRankName = responseData.BonusRankName;
				bonusRankPercent = responseData.BonusRankPercent;

				// если имя = телефон, то очищаем
				if (name == phone)
					name = string.Empty;

				// покажем заполнение
				ePhone.SetText(phone);
				eName.SetText(name);
				eCardNumber.SetText(cardNumber);
				eEmail.SetText(email);
				// Any value other than Male or Women is shown as undetermined.
				eSex.SetText(sex == Customer.SexType.Male ? "Мужской" : sex == Customer.SexType.Women ? "Женский" : "Не определен");
				if (dtmBirthday != null)
					eBirthday.SetText(((DateTime)dtmBirthday).ToString("dd MMMM yyyy"));
				else
					eBirthday.SetText(String.Empty);

				// A birthday can be picked only while none is stored; once one is set, the change
				// button stays hidden.
				btnBirthdayChange.SetVisible(dtmBirthday == null, true);
				SetBirthdayState(btnBirthdayChange.IsVisible());

				SetCheckPush(shouldReceivePromoActionsInfo);
				btnSave.SetText("Сохранить".ToUpper());
				// IsProfileLoaded must be true before SetLoadSuccess so that it can evaluate the
				// card step.
				IsProfileLoaded = true;
				SetLoadSuccess();
			}
			finally
			{
				// все
				HideBusy();
			}
		}

		// Изменение видимости
		private void SetLoadSuccess(bool isSuccess = true)
		{
			// The card step shows only for a loaded profile with no customer Id and no card
			// number, when no new profile was chosen and the config requires a card. Example: on a
			// first login where the server returns no Id, only the card field shows and the button
			// reads the "next" label.
			bool isCardState = IsProfileLoaded && !isNewCustomer &&
				UtilShared.IsNull(cardNumber) && customerId == null && config.UserPartsRequiredCardNumber;

			lblCardNumber.SetVisible(isCardState, true);
			lblCardNumberDescription.SetVisible(lblCardNumber.IsVisible(), true);
			eCardNumber.SetVisible(isCardState, true);
			// Button label: the card step takes priority; otherwise success gives the save label
			// and failure gives the retry label that btnSave_Click handles by reloading.
			btnSave.SetText((isCardState ? "Далее" : isSuccess ? "Сохранить" : "Обновить").ToUpper());

			lblName.SetVisible(isSuccess && !isCardState, true);
			lblEmail.SetVisible(isSuccess && !isCardState, true);
			lblSex.SetVisible(isSuccess && !isCardState, true);
			lblBirthday.SetVisible(isSuccess && !isCardState, true);
			lblName.SetVisible(isSuccess && !isCardState, true);
			eName.SetVisible(isSuccess && !isCardState, true);
			eEmail.SetVisible(isSuccess && !isCardState, true);
			eSex.SetVisible(isSuccess && !isCardState, true);
			eBirthday.SetVisible(isSuccess && !isCardState, true);
			// The birthday button also requires that no birthday is stored yet.
			btnBirthdayChange.SetVisible(isSuccess && !isCardState && dtmBirthday == null, true);
			SetBirthdayState(btnBirthdayChange.IsVisible());
			chkPush.SetVisible(isSuccess && !isCardState, true);
			lblPush.SetVisible(isSuccess && !isCardState, true);
		}

		// Сохранение формы
		private async Task SaveProfile()
		{
			// проверка
			if (eName.IsVisible() && UtilShared.IsNull(eName.Text.Trim()))
			{
				// Each check returns before any network call, and only visible fields are checked,
				// so hidden card-step fields are never validated.
				Util.ToastShow("Введите имя", ToastLength.Short, this);
				return;
			}
			// Sex is checked through the field the picker sets, not through the text box.
			if (eSex.IsVisible() && config.UserPartsRequiredSex && sex == Customer.SexType.Unknown)
			{
				Util.ToastShow("Укажите пол", ToastLength.Short, this);
				return;
			}
			if (eEmail.IsVisible())
			{
				if (config.UserPartsRequiredEmail && UtilShared.IsNull(eEmail.Text.Trim()))
				{
					Util.ToastShow("Введите email", ToastLength.Short, this);
					return;
				}
				if (eEmail.Text.Trim().Length > 0)
				{
					int atSign = eEmail.Text.IndexOf("@");
					int dot = eEmail.Text.IndexOf(".");

					if (atSign <= 0 || atSign == (eEmail.Text.Length - 1) ||
						dot <= 0 || dot == (eEmail.Text.Length - 1))
					{
						Util.ToastShow("Введите email", ToastLength.Short, this);
						return;
					}
				}
			}
			if (eBirthday.IsVisible() && config.UserPartsRequiredBirthday && UtilShared.IsNull(eBirthday.Text.Trim()))
			{
				Util.ToastShow("Укажите дату рождения", ToastLength.Short, this);
				return;
			}

			// крутим бублик
			ShowBusy();
			try
			{
				Boolean isPush = GetCheckPush();

				// Выполнение регистрации
				isProfileSaving = true;
				// isProfileSaving blocks CloseForm while the request runs. When a stored email has
				// been cleared in the box, a single space is sent instead of empty text.
				CustomersUpdateResponse responseData = await CustomersUpdate(idempotenceKey, customerId, phone, eName.Text.Trim(),
					UtilShared.IsNotNull(email) && UtilShared.IsNull(eEmail.Text) ? " " : eEmail.Text.Trim(), dtmBirthday, sex, isPush, cardNumber, false, isLogin);
				isProfileSaving = false;

				// регистрация прошла успешно - не произошло дубликатов
				if (responseData != null && responseData.CustomerId != Guid.Empty)
				{
					// покажем заполнение
					if (dtmBirthday == null)
						eBirthday.SetText(String.Empty);
					btnBirthdayChange.SetVisible(dtmBirthday == null, true);
					SetBirthdayState(btnBirthdayChange.IsVisible());

					// сообщим во вкладку о нужности обновить данные в Профиле
					TabHostForm.SaveProfile(new GetCustomerResponse
					{
						Name = eName.Text,
						Email = eEmail.Text.Trim(),
						Birthday = dtmBirthday,
						ShouldReceivePromoActionsInfo = isPush,
						Card = !isCustomerByCard ? null : new GuestCardInfo()
						{
							Number = cardNumber,
							Track = cardTrack
						},
						Balance = bonusSum,
						BonusRankName = bonusRankName,
						BonusRankPercent = bonusRankPercent,
						WalletBalanceList = responseData.WalletBalanceList
					});

					// Only a login with a phone from the intent stores the new customer Id and the
					// phone without its +7 prefix, then starts the archive download.
					if (UtilShared.IsNotNull(userPhone))
					{
						AppSettings.BonusSystem.CustomerId = responseData.CustomerId;
						AppSettings.OwnerPhone = userPhone.Replace("+7", string.Empty);

						if (config.MetricaEventListLoginUser)
							Metrica.EventLoginUser(AppSettings.OwnerPhoneFull);

						AppDelegate.Sender?.DownloadArchiveAsync();
					}

					// Listeners hear about the auth, profile and basket changes before the push
					// token update and the close.
					AppDelegate.Sender?.RaiseEventChangeAuth();
					AppDelegate.Sender?.RaiseEventChangeProfile();
					AppDelegate.Sender?.RaiseEventChangeBasket(null, false);

					// Обновляем данные по устройству и чеклисту
					await FirebaseShared.UpdatePushToken(this);

					// ушли
					Util.ToastShow("Личные данные сохранены", ToastLength.Short, this);
					// isProfileSaving was cleared after the request, so CloseForm is not blocked;
					// isSave true keeps the cached access token.
					CloseForm(true);
				}

				// ошибка регистрации
				else
					Util.ToastShow("Не удалось сохранить личные данные", ToastLength.Short, this);
			}
			finally
			{
				// все
				HideBusy();
				isProfileSaving = false;
			}
		}

		/// <summary>
		/// As an event handler this is async void. It routes the tap by state: reload, card step or
		/// save.
		/// </summary>
		private async void btnSave_Click(object sender, EventArgs e)
		{
			// если личные данные еще не загрузились - то повторно грузим данные и выходим
			if (!IsProfileLoaded)
			{
				// After a failed load, the button acts as a retry.
				await LoadProfile();
				return;
			}

			// если карта не пустая И обновление базы для новых профилей
			if (eCardNumber.IsVisible() && customerId == null)
			{
				// обработаем дубликаты 
				cardNumber = eCardNumber.Text;
                // Taking the card path resets isCustomerByCard; only a successful card search sets
                // it again.
                isCustomerByCard = false;

				// если карта пустая - регистрация по телефону
				if (UtilShared.IsNull(eCardNumber.Text.Trim()))
				{
					// An empty card number skips the search and opens the new-profile fields,
					// keeping cardNumber as entered.
					SetNoSearch(true);
					return;
				}

				// иначе регистрация по карте
				SearchByCard();
				// SearchByCard is async void and is not awaited, so this handler returns while the
				// search runs.
				return;
			}

			// сохранения
			await SaveProfile();
		}

		// Переход к заполнению нового профиля без поиска по карте
		private void SetNoSearch(bool isCard)
		{
			// Hiding the card field means the next Save tap goes straight to SaveProfile.
			eCardNumber.SetHidden(true);
			// Passing false drops the entered card so it is not sent with the new profile; passing
			// true keeps it.
			if (!isCard)
				cardNumber = string.Empty;
			// isNewCustomer makes SetLoadSuccess skip the card step and show the profile fields.
			isNewCustomer = true;
			SetLoadSuccess(true);
		}

		// Поиск профиля по номеру карты
		private async void SearchByCard()
		{
			// крутим бублик
			ShowBusy();
			// Declared outside the try so the result can be used after the finally hides the
			// spinner.
			GetCustomerResponse responseData;
			try
			{
				responseData = await GetCustomer(phone, customerId, eCardNumber.Text);
			}
			finally
			{
				HideBusy();
			}

			// Null means the request failed; the form returns to the failed state and the next tap
			// reloads.
			if (responseData == null)
			{
				Util.ToastShow("Не удалось загрузить личные данные", ToastLength.Short, this);
				SetLoadSuccess(false);
				return;
			}

			// карта не найдена
			if (responseData.Id == null)
			{
				// No customer has this card: confirming creates a new profile that keeps the card
				// number. Declining leaves the card step on screen.
				PopupSimpleDialog dialogNotFound = new PopupSimpleDialog("Профиль", "Пользователь с таким № карты не найден. Создать нового пользователя?", "Да", "Нет", null);
				dialogNotFound.OkClick += CardNotFound_Ok;
				dialogNotFound.Show(this);
				return;
			}

			// карта принадлежит другому телефону
			if (responseData.Phone != phone && UtilShared.IsNotNull(responseData.Phone))
			{
				// The card belongs to a different, non-empty phone: confirming creates a new
				// profile without the card.
				PopupSimpleDialog dialogOtherPhone = new PopupSimpleDialog("Профиль", "Пользователь с таким № карты уже есть. Создать нового пользователя?", "Да", "Нет", null);
				dialogOtherPhone.OkClick += CardOtherPhone_Ok;
				dialogOtherPhone.Show(this);
				return;
			}

			// грузим найденный профиль
			customerId = responseData.Id;
			// Marks the profile as found by card and reloads with the found Id; customerId is no
			// longer null, so the card step goes away.
			isCustomerByCard = true;
			await LoadProfile();
		}

		// создать нового пользователя с картой
		private void CardNotFound_Ok()
		{
			SetNoSearch(true);
		}

		// создать нового пользователя без карты
		private void CardOtherPhone_Ok()
		{
			SetNoSearch(false);
		}

		// Установка даты дня рождения
		private void eBirthday_Change(DateTime newDate)
		{
			// The picked date is kept in dtmBirthday and sent with the next save.
			dtmBirthday = newDate;
			eBirthday.SetText(newDate.ToString("dd MMMM yyyy"));
		}

		// событие после создания формы
		protected override async void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// A missing extra becomes an empty string, so isLogin is true only when the caller
			// passed a phone.
			userPhone = Intent.GetStringExtra("paramUserPhone") ?? String.Empty;
			isLogin = UtilShared.IsNotNull(userPhone);

			// создание формы
			SetContentView(Resource.Layout.ProfileForm);
			if (Util.IsLight(AppColor.StatusBarBG))
			{
				// Above SDK 23 the status bar gets dark icons on its light color; on older
				// versions the bar color is darkened instead.
				if (((int)Build.VERSION.SdkInt) > 23) // M = 23
					Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
				else
					Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
			}
			Util.UtilContext = this;
			// config must be set before OnCreateView and SetLoadSuccess run, because both read its
			// required-field flags.
			config = AppConfig.External;

			// сопоставим с элементами на экране
			btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
			lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);

			ScrollView svMain = FindViewById<ScrollView>(Resource.Id.svMain);
			pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
			lblPhone = FindViewById<TextView>(Resource.Id.lblPhone);
			ePhone = FindViewById<EditText>(Resource.Id.ePhone);
			lblName = FindViewById<TextView>(Resource.Id.lblName);
			eName = FindViewById<EditText>(Resource.Id.eName);
			lblCardNumber = FindViewById<TextView>(Resource.Id.lblCardNumber);
			lblCardNumberDescription = FindViewById<TextView>(Resource.Id.lblCardNumberDescription);
			eCardNumber = FindViewById<EditText>(Resource.Id.eCardNumber);
			lblSex = FindViewById<TextView>(Resource.Id.lblSex);
			eSex = FindViewById<EditText>(Resource.Id.eSex);
			lblEmail = FindViewById<TextView>(Resource.Id.lblEmail);
			eEmail = FindViewById<EditText>(Resource.Id.eEmail);
			lblBirthday = FindViewById<TextView>(Resource.Id.lblBirthday);
			eBirthday = FindViewById<EditText>(Resource.Id.eBirthday);
			btnBirthdayChange = FindViewById<Button>(Resource.Id.btnBirthdayChange);
			lblPush = FindViewById<TextView>(Resource.Id.lblPush);
			chkPush = FindViewById<ImageView>(Resource.Id.chkPush);
			btnSave = FindViewById<Button>(Resource.Id.btnSave);
			vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
			LinearLayout svMainContent = FindViewById<LinearLayout>(Resource.Id.svMainContent);

			// изображения
			pbBusy.SetColor(AppColor.FormText);

			// параметры
			isFromOrderCheckout = Intent.GetBooleanExtra("paramIsFromOrderCheckout", false);

			// события нажатий кнопок
			if (AppConfig.CaptionImageBG)
				FindViewById<ImageView>(Resource.Id.vCaptionImageBG).Visibility = ViewStates.Visible;
			// Tapping empty content hides the keyboard and clears focus.
			svMainContent.Click += delegate
			{
				Util.HideKeyboard(this);
				svMainContent.FindFocus()?.ClearFocus();
			};
			btnClose.Click += delegate
			{
				CloseForm();
			};
			// Each focus handler waits 300 ms and then scrolls to y 10000, which ScrollView clamps
			// to the bottom.
			ePhone.FocusChange += delegate (object sender, FocusChangeEventArgs e)
			{
				// при фокусировке на Телефон скролим вниз
				if ((sender as EditText).HasFocus)
					svMain.PostDelayed(() => { svMain.SmoothScrollTo(0, 10000); }, 300);
			};
			eName.FocusChange += delegate (object sender, FocusChangeEventArgs e)
			{
				// при фокусировке на Имя скролим вниз
				if ((sender as EditText).HasFocus)
					svMain.PostDelayed(() => { svMain.SmoothScrollTo(0, 10000); }, 300);
			};
			eCardNumber.Hint = "№ карты";
			eCardNumber.FocusChange += delegate (object sender, FocusChangeEventArgs e)
			{
				// при фокусировке на Карта скролим вниз
				if ((sender as EditText).HasFocus)
					svMain.PostDelayed(() => { svMain.SmoothScrollTo(0, 10000); }, 300);
			};
			eEmail.FocusChange += delegate (object sender, FocusChangeEventArgs e)
			{
				// при фокусировке на Эл. почта скролим вниз
				if ((sender as EditText).HasFocus)
					svMain.PostDelayed(() => { svMain.SmoothScrollTo(0, 10000); }, 300);
			};
			eSex.Click += delegate
			{
				// выбор пола
				PopupPickerViewDialog popupPickerViewDialog = new PopupPickerViewDialog("Пол", sexList);
				// The picked index sets both the shown text and the enum value, through a direct
				// cast.
				popupPickerViewDialog.OnSelect += indexSex =>
				{
					eSex.SetText(sexList[indexSex]);
					sex = (Customer.SexType)indexSex;
				};
				popupPickerViewDialog.Cancelable = true;
				popupPickerViewDialog.Show(this);
			};
			btnBirthdayChange.Click += delegate
			{
				// ловим дату
				DateTime? newDate = DateTime.Now.Date.AddYears(-4);
				// The latest selectable date is four years before today; it is also the starting
				// date when no birthday is stored.
				PopupOrderDateDialog popupOrderDateDialog = new PopupOrderDateDialog("Отмена", "Сейчас", (DateTime)(dtmBirthday == null ? newDate : dtmBirthday))
				{
					MinDate = new DateTime(1900, 1, 1),
					MaxDate = (DateTime)newDate
				};
				// выбралась дата
				popupOrderDateDialog.OnOk += new PopupOrderDateDialog.eOnOk(eBirthday_Change);
				// выводим на экран
				popupOrderDateDialog.Show(this);
			};
			chkPush.Click += delegate
			{
				// Изменение состояния Получать уведомления
				SetCheckPush(!isCheckPush);
			};
			// The load is awaited only after every handler has been attached.
			btnSave.Click += btnSave_Click;

			// загрузка
			await OnCreateView();
		}

		/// <summary>
		/// Режим изменения кнопки Др 
		/// </summary>
		private void SetBirthdayState(bool isReadOnly) { }

		// Показать крутить пупочки
		private void ShowBusy()
		{
			pbBusy.StartProgressBar();
			vBusy.SetVisible(true, true);
		}

		// Спрятать крутить пупочки
		private void HideBusy()
		{
			vBusy.SetHidden(true);
			pbBusy.StopProgressBar();
		}

		// Закрытие формы
		private void CloseForm(bool isSave = false)
		{
			// Closing is ignored while a save request is running, for both Back and the close
			// button.
			if (isProfileSaving)
				return;

			// если мы не сохраняем профиль а только заходим в него как гость - то сбрасываем accesToken после перезайдем 
			if (isLogin && !isSave)
				AppSettings.Delivery.UpdateCashAccessToken(null, null);

			// Every close reports Ok, whether or not anything was saved.
			SetResult(Result.Ok);
			Finish();
			// The form slides out to the right, with no enter animation.
			OverridePendingTransition(0, Resource.Animation.slide_out_right);
		}

		/// <summary>
		/// Изменение состояние Получать уведомления
		/// </summary>
		/// <param name="isCheck">да - заполнено</param>
		private void SetCheckPush(Boolean isCheck)
		{
			// подсветим иконку
			isCheckPush = isCheck;
			chkPush.SetImage(!isCheck ? Util.ResourceCheckButtonOff : Util.ResourceCheckButtonOn);
		}

		/// <summary>
		/// Значение пункта Получать уведомления
		/// </summary>
		private Boolean GetCheckPush()
		{
			return isCheckPush;
		}

		// переход назад
		public override void OnBackPressed()
		{
			// Back takes the same close path, so it also respects the saving lock and the token
			// reset.
			CloseForm();
		}
	}
}
