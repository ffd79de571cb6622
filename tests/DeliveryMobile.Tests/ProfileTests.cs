/*
 * Drives the app's profile screens through an AndroidHost against a freshly started ServerApp in
 * each test, then checks the effect both on screen and in the server's ServerStore. LogIn walks
 * the phone and SMS code flow, using the code the server recorded for that phone. PlaceOrder
 * creates a pickup order through the app's own API classes and returns the record the server
 * stored for it. Count tallies server requests whose path contains a fragment, which lets a test
 * prove that a refused input sent nothing. Every test stops the host in a finally block so the
 * next test in the collection can start the app again.
 */
using Android.StandIn;
using Android.Views;
using Android.Widget;
using DeliveryServer;
using ZXing;

namespace DeliveryMobile.Tests;

// Профиль: вход по коду, личные данные, выход и удаление аккаунта, бонусы, бонусная карта и привязка чека
[Collection("app")]
public class ProfileTests
{
	/// <summary>
	/// Ten digits with no country prefix: the code adds "+7" when looking up the SMS code and "7"
	/// when looking up the server customer, so both forms come from this one constant.
	/// </summary>
	const string Phone = "9261234567";
	/// <summary>
	/// Product id passed to DatabaseHelper.GetProduct when PlaceOrder fills the basket.
	/// </summary>
	static readonly Guid Lemonade = new("a0000000-0000-4000-8000-000000000007");

	// Профиль -> Войти -> телефон -> код из SMS -> имя -> Сохранить
	static void LogIn(AndroidHost host, ServerHandle server, string phone = Phone, string name = "Анна")
	{
		host.Tab("MenuActivityGroup");
		host.Tap("btnLogin");
		host.Type("ePhone", phone);
		host.Tap("btnNext");
		// The code is looked up by the full number, so btnNext must already have made the server
		// issue an SMS. Typing the code is enough to submit it: no tap follows.
		host.Type("eCode", server.Store.GetLastSmsCode("+7" + phone));
		// WaitFor returns false on timeout, so Assert.True fails the test here instead of letting
		// it go on typing into the wrong screen.
		Assert.True(host.WaitFor(() => host.CurrentActivity is ProfileForm && host.Find("eName") != null));
		host.Type("eName", name);
		host.Tap("btnSave");
		Assert.True(host.WaitFor(() => host.Find("vProfile") != null));
	}

	// Заказ самовывозом (лимонад) через API приложения; возвращает заказ, как его хранит сервер
	static async Task<OrderRecord> PlaceOrder(ServerHandle server, string phone)
	{
		// Four items go into the basket through the app's own basket code, so the order total
		// comes from the app's pricing.
		await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Lemonade), 4);
		// The arguments are positional and follow PrepareOrderRequest's parameter order. The first
		// terminal is taken from the local list, so terminals must already have been synced at
		// startup.
		var request = CreateOrderHelper.PrepareOrderRequest(phone, "Гость", true, false, null, DatabaseHelper.GetTerminalList(null).First(), 1, null, false,
			DateTime.Now, "CASH", "Наличные", false, false, null, null, null, null, null, default, null, 0, null, null, 0);
		var response = await ApiDeliveryWorker.CreateOrderAsync(request);
		Assert.Equal(ApiDeliveryWorker.ErrorCode.Success, response.ErrorCode);
		// Last is the order just created only because tests run one at a time and nothing else
		// places orders meanwhile.
		return server.Store.Orders.Last();
	}

	/// <summary>
	/// Substring match on path and query, counted over every request since this server started, so
	/// callers compare against a baseline or against zero.
	/// </summary>
	static int Count(ServerHandle server, string path) => server.Store.GetRequests().Count(r => r.PathAndQuery.Contains(path));

	[Fact]
	public async Task Login_CodeFromSms_OrPush_LogsIn_WrongCodeRefused()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tab("MenuActivityGroup");
			host.Tap("btnLogin");
			host.Type("ePhone", Phone);
			host.Tap("btnNext");
			Assert.IsType<ProfileLoginConfirmForm>(host.CurrentActivity);
			var code = server.Store.GetLastSmsCode("+7" + Phone);

			// A non-numeric code is refused inside the app: the zero checkCode count below proves
			// no request went out.
			host.Type("eCode", "abcd");
			Assert.Equal("Неверный код авторизации", host.Toasts.Last());
			Assert.Equal(0, Count(server, "bonus/checkCode"));
			// Always a different four-digit code, e.g. "9999" gives 10000 % 10000 = 0, shown as
			// "0000", and "0041" gives "0042". The server refuses it, which yields a different
			// toast from the format error.
			host.Type("eCode", ((int.Parse(code) + 1) % 10000).ToString("D4"));
			Assert.Equal("Неверный код", host.Toasts.Last());
			Assert.IsType<ProfileLoginConfirmForm>(host.CurrentActivity);

			// код пришел push-уведомлением: поле заполняется само и вход выполняется
			host.Push(new Dictionary<string, string> { ["type"] = "authconfirm", ["code"] = code });
			Assert.True(host.WaitFor(() => host.CurrentActivity is ProfileForm && host.Find("eName") != null));
			Assert.Equal("+7" + Phone, host.Find<EditText>("ePhone").Text);
			host.Type("eName", "Анна");
			host.Tap("btnSave");
			Assert.True(host.WaitFor(() => host.Find("vProfile") != null));
			Assert.Equal("Анна", host.Find<TextView>("lblName").Text);
			Assert.True(AppSettings.BonusSystem.IsActive);
			// после входа загружен архив заказов
			Assert.True(host.WaitFor(() => Count(server, "getOrderList") > 0));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task TokenRule_LoginSurvivesRestart_LogoutDoesNot()
	{
		await using var server = await ServerApp.StartAsync();
		// One data directory is shared by all three starts, so whatever the app persists carries
		// over between them.
		var dataDir = Directory.CreateTempSubdirectory("dm-profile-").FullName;
		var host = TestApp.Start(server, dataDir);
		try { LogIn(host, server); }
		finally { host.Stop(); }

		// токен доступа живет в памяти: после перезапуска вход держится на токене обновления из checkCode
		host = TestApp.Start(server, dataDir);
		try
		{
			host.Tab("MenuActivityGroup");
			Assert.NotNull(host.Find("vProfile"));
			Assert.Equal("Анна", host.Find<TextView>("lblName").Text);
			// This logout is answered "Да", so the third start below shows whether the persisted
			// login was removed.
			host.Tap("btnLogout");
			// A quoted argument finds a control by its visible text instead of by its id.
			host.Tap("\"Да\"");
			Assert.NotNull(host.Find("vNoProfile"));
		}
		finally { host.Stop(); }

		host = TestApp.Start(server, dataDir);
		try
		{
			host.Tab("MenuActivityGroup");
			Assert.NotNull(host.Find("vNoProfile"));
			Assert.False(AppSettings.BonusSystem.IsActive);
		}
		finally { host.Stop(); }
	}

	[Fact]
	public async Task EditProfile_SavedOnServer_ReadBack()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			LogIn(host, server);
			host.Tap("btnProfileEdit");
			host.Type("eName", "Анна Петрова");
			host.Type("eEmail", "anna@mail.ru");
			host.Tap("eSex");
			// Index 2 in the picker is stored on the server as Sex 2 and shown as "Женский" when
			// the form is reopened.
			host.Item("lvPickerView", 2);
			host.Tap("btnBirthdayChange");
			// The DatePicker is changed through Ui.Invoke so that its value is set on the UI
			// thread.
			host.Ui.Invoke(() => host.Find<DatePicker>("DatePicker").DateTime = new DateTime(1990, 5, 12));
			host.Tap("ButtonOk");
			host.Tap("btnSave");
			Assert.Equal("Личные данные сохранены", host.Toasts.Last());
			Assert.Equal("anna@mail.ru", AppSettings.BonusSystem.Email);

			// The server keys customers by "7" plus the ten digits, without the "+".
			var customer = server.Store.CustomerByPhone("7" + Phone);
			Assert.Equal(("Анна Петрова", "anna@mail.ru", 2, "1990-05-12"), (customer.Name, customer.Email, customer.Sex, customer.Birthday));
			Assert.Equal("Анна Петрова", host.Find<TextView>("lblName").Text);

			// данные формы - из bonus/getCustomer
			customer.Name = "Анна П.";
			// The server record was changed directly, so seeing the new name here proves the form
			// reloads from the server and not from local state.
			host.Tap("btnProfileEdit");
			Assert.Equal("Анна П.", host.Find<EditText>("eName").Text);
			Assert.Equal("Женский", host.Find<EditText>("eSex").Text);
			Assert.Equal("anna@mail.ru", host.Find<EditText>("eEmail").Text);
			Assert.Equal("12 мая 1990", host.Find<EditText>("eBirthday").Text); // телефон - на русском
			Assert.Null(host.Find("btnBirthdayChange")); // день рождения задается один раз
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task ProfileRule_EmptyNameOrBadEmail_NotSent()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			LogIn(host, server);
			// Baseline taken after LogIn, because its name save already sent one customerUpdate.
			var sent = Count(server, "bonus/customerUpdate");
			host.Tap("btnProfileEdit");
			// A whitespace-only name counts as empty.
			host.Type("eName", "  ");
			host.Tap("btnSave");
			Assert.Equal("Введите имя", host.Toasts.Last());
			host.Type("eName", "Анна");
			// Each address lacks one part: the at sign with the domain, the local part, the
			// domain, or the part after the final dot. Every one of them must be refused.
			foreach (var email in new[] { "anna", "@mail.ru", "anna@", "anna@mail." })
			{
				host.Type("eEmail", email);
				host.Tap("btnSave");
				Assert.Equal("Введите email", host.Toasts.Last());
			}
			Assert.Equal(sent, Count(server, "bonus/customerUpdate"));
			Assert.IsType<ProfileForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task LogoutAndDelete_NoKeepsAll_YesClearsLoginAndHistory()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			// заказ, сделанный до входа, приходит в историю с архивом после входа
			var order = await PlaceOrder(server, Phone);
			LogIn(host, server);
			Assert.True(host.WaitFor(() => DatabaseHelper.GetHistoryList().Any(h => h.OrderId == order.Id)));

			// Both prompts are answered "Нет": the checks below show that the profile, the history
			// and the server calls are unchanged.
			host.Tap("btnLogout");
			host.Tap("\"Нет\"");
			host.Tap("btnDeleteAccount");
			host.Tap("\"Нет\"");
			Assert.NotNull(host.Find("vProfile"));
			Assert.Single(DatabaseHelper.GetHistoryList());
			Assert.Equal(1, Count(server, "bonus/customerUpdate")); // только сохранение имени при входе

			host.Tap("btnLogout");
			host.Tap("\"Да\"");
			Assert.NotNull(host.Find("vNoProfile"));
			Assert.Null(host.Find("btnLogout") ?? host.Find("btnDeleteAccount")); // гостю выходить неоткуда
			// Logout clears the local order history but leaves the customer on the server, as the
			// next check shows.
			Assert.Empty(DatabaseHelper.GetHistoryList());
			Assert.NotNull(server.Store.CustomerByPhone("7" + Phone));

			LogIn(host, server);
			host.Tap("btnDeleteAccount");
			host.Tap("\"Да\"");
			Assert.True(host.WaitFor(() => host.Find("vNoProfile") != null));
			// Deleting the account, unlike logging out, removes the customer record from the
			// server.
			Assert.Null(server.Store.CustomerByPhone("7" + Phone));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Bonus_CompletedOrderAccrues_BalanceAndTransactionShown()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			LogIn(host, server);
			Assert.Equal(UtilShared.ToCurrencyStr(0, false), BonusValue(host));
			var order = await PlaceOrder(server, Phone);
			// Marking the order completed on the server is what creates the accrual.
			server.Store.SetOrderState(order.Id, "completed");
			// For example, a sum of 1000 at 5 percent accrues 50. Floor drops any fraction, so a
			// small sum can give 0.
			var accrued = Math.Floor(order.Sum * ServerStore.AccrualPercent / 100);
			// A zero accrual would let the balance check below pass against the starting balance
			// of 0.
			Assert.True(accrued > 0);

			// The shown balance changes only after an explicit refresh.
			host.Tap("btnBonusRefresh");
			Assert.Equal(UtilShared.ToCurrencyStr(accrued, false), BonusValue(host));
			host.Tap("btnBonusInfo");
			Assert.IsType<BonusInfoForm>(host.CurrentActivity);
			// The empty-list label is absent only when there are transactions.
			Assert.Null(host.Find("lblEmptyTransactionList"));
			var screen = host.Screen();
			Assert.Contains("Начисление", screen);
			Assert.Contains($"Заказ №{order.Number}", screen);
		}
		finally
		{
			host.Stop();
		}
	}

	// Сумма первого кошелька в блоке бонусов профиля
	static string BonusValue(AndroidHost host) => host.Ui.Invoke(() =>
		((TextView)((ViewGroup)host.Find<LinearLayout>("vBonus").GetChildAt(0)).GetChildAt(0)).Text);

	[Fact]
	public async Task BarCode_CardCodeShown_CheckinByTypedOrScannedCode()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			// чек гостя без входа; затем вход и привязка чека по коду
			var guestOrder = await PlaceOrder(server, "9990001122");
			LogIn(host, server);
			host.Tap("vBarCode");
			var customer = server.Store.CustomerByPhone("7" + Phone);
			// The card is issued when the bar code screen is opened.
			Assert.NotNull(customer.CardNumber); // карта выпущена bonus/addCustomerCardNew
			Assert.Equal(customer.CardNumber, host.Find<TextView>("lblBarCode").Text);
			var bitmap = host.Find<ImageView>("imgCode128").ImageBitmap;
			// The bitmap shown on screen is decoded with ZXing. The bar code must be CODE_128 and
			// carry CardTrack, while the label shows CardNumber.
			var read = new BarcodeReaderGeneric().Decode(new RGBLuminanceSource(bitmap.Data, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.ARGB32));
			Assert.Equal((BarcodeFormat.CODE_128, customer.CardTrack), (read.BarcodeFormat, read.Text));

			// ShortCode has the form digits-dash-digits. Its two halves go into e1 and e2, and
			// filling the second submits the check-in without a tap.
			var parts = guestOrder.ShortCode.Split('-');
			host.Type("e1", parts[0]);
			host.Type("e2", parts[1]);
			Assert.Contains($"Заказ №{guestOrder.Number} привязан к вашей карте", host.Screen());
			// guestOrder is the server's stored record, so after the check-in its phone now holds
			// the logged-in customer's number.
			Assert.Equal("7" + Phone, guestOrder.Phone);
			host.Tap("btnOk");

			var scanned = await PlaceOrder(server, "9990003344");
			host.Tap("btnCamera");
			// The scanner gets the whole code, dash included.
			host.Scan(scanned.ShortCode);
			Assert.Contains($"Заказ №{scanned.Number} привязан к вашей карте", host.Screen());
			Assert.Equal("7" + Phone, scanned.Phone);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task CheckinRule_CodeNotNNNNdashNNNN_NotSent()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			LogIn(host, server);
			host.Tap("vBarCode");
			// The first half has only two digits, so the code must be refused before any request
			// is made.
			host.Type("e1", "12");
			host.Type("e2", "3456");
			host.Tap("btnCheckinOrder");
			Assert.Contains("Ваш код неверный", host.Screen());
			host.Tap("btnOk");
			host.Tap("btnCamera");
			// Seven digits with no dash are refused in the same way.
			host.Scan("1234567");
			Assert.Contains("Ваш код неверный", host.Screen());
			Assert.Equal(0, Count(server, "bonus/checkinOrder"));
		}
		finally
		{
			host.Stop();
		}
	}
}
