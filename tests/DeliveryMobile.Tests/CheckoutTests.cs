using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Webkit;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Оформление заказа: данные получателя, оплата и бонусы, отправка заказа, онлайн-оплата
[Collection("app")]
public class CheckoutTests
{
	const string Phone = "9990001122";
	static readonly Guid Pepperoni = new("a0000000-0000-4000-8000-000000000002");

	// Пицца Пепперони (520) в корзину из меню, корзина -> "Оформить заказ"
	static void OpenCheckout(AndroidHost host)
	{
		host.Tab("GroupListActivityGroup");
		host.Tap("vCard[1]");
		host.Tap("btnPrice[1]");
		host.Tab("BasketForm");
		host.Tap("btnOrder");
		Assert.IsType<OrderCheckoutForm>(host.CurrentActivity);
	}

	// Получатель и новый адрес доставки (Заречный, Ленина, 10)
	static void FillRecipient(AndroidHost host, string phone = Phone)
	{
		host.Type("eName", "Анна");
		host.Type("ePhone", phone);
		host.Tap("btnAddress");
		host.Tap("btnNew");
		host.Tap("btnStreet");
		host.Item("lvStreet", 0);
		host.Type("eHome", "10");
		host.Tap("btnSave");
	}

	// От запуска до экрана оплаты
	static AndroidHost StartToPayment(ServerHandle server)
	{
		var host = TestApp.Start(server);
		OpenCheckout(host);
		FillRecipient(host);
		host.Tap("btnSendOrder");
		Assert.IsType<OrderCheckoutPayForm>(host.CurrentActivity);
		return host;
	}

	static string Message(AndroidHost host) => host.Find<TextView>("txtMessage")?.Text;

	static WebView PayPage(AndroidHost host) => host.Ui.Invoke(() => host.CurrentActivity?.FindViewById<WebView>(Resource.Id.wvPay));

	// Вход по коду из SMS (профиль -> "Войти")
	static void Login(ServerHandle server, AndroidHost host)
	{
		host.Tab("MenuActivityGroup");
		host.Tap("btnLogin");
		host.Type("ePhone", Phone);
		host.Tap("btnNext");
		host.Type("eCode", server.Store.GetLastSmsCode("+7" + Phone));
		Assert.True(host.WaitFor(() => host.CurrentActivity is ProfileForm && host.Find("eName") != null));
		host.Type("eName", "Анна");
		host.Tap("btnSave");
	}

	[Fact]
	public async Task Checkout_DetailsReachTheOrder()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenCheckout(host);
			FillRecipient(host);
			Assert.Equal("Заречный, Ленина, 10", host.Find<TextView>("lblAddressName").Text);
			// ко времени: завтра, 12:30
			var tomorrow = DateTime.Today.AddDays(1);
			host.Tap("btnTimeManual");
			host.Tap("btnDate");
			host.Type("DatePicker", tomorrow.ToString("yyyy-MM-dd"));
			host.Tap("ButtonOk");
			host.Tap("btnTime");
			host.Type("TimePicker", "12:30");
			host.Tap("ButtonOk");
			Assert.Equal(tomorrow.ToString("dd.MM.yyyy"), host.Find<Button>("btnDate").Text);
			Assert.Equal("12:30", host.Find<Button>("btnTime").Text);
			host.Tap("btnPlus");
			host.Type("eComm", "Домофон не работает");
			host.Tap("btnSendOrder");
			Assert.Equal("520 ₽", host.Find<TextView>("lblSumPay").Text);
			host.Tap("btnSendOrder");

			Assert.True(host.WaitFor(() => host.Find("lblNumber") != null));
			var order = Assert.Single(server.Store.Orders).Request;
			Assert.Equal("Анна", (string)order["customer"]["name"]);
			Assert.Equal("+7" + Phone, (string)order["order"]["phone"]);
			Assert.Equal("10", (string)order["order"]["address"]["home"]);
			Assert.StartsWith(tomorrow.ToString("yyyy-MM-dd") + " 12:30", (string)order["order"]["date"]);
			Assert.True((bool)order["isManualDeliveryDate"]);
			Assert.Equal(2, (int)order["order"]["personsCount"]);
			Assert.Equal("Домофон не работает", (string)order["order"]["comment"]);
			Assert.Contains(server.Store.GetRequests(), r => r.PathAndQuery.Contains("checkAddress"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Checkout_RefusesNoNameBadPhoneNoAddressEarlyTimeAndClosedHours()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenCheckout(host);
			host.Tap("btnSendOrder");
			Assert.Equal("Необходимо ввести имя получателя", host.Toasts.Last());
			host.Type("eName", "Анна");
			host.Type("ePhone", "999000112");
			host.Tap("btnSendOrder");
			Assert.Equal("Неверно введен номер телефона получателя", host.Toasts.Last());
			host.Type("ePhone", Phone);
			host.Tap("btnSendOrder");
			Assert.Equal("Необходимо ввести адрес доставки", host.Toasts.Last());
			FillRecipient(host);

			// раньше минимального времени доставки (60 мин): предложение поставить минимальное
			var early = DateTime.Now.AddMinutes(10);
			host.Tap("btnTimeManual");
			host.Tap("btnTime");
			host.Type("TimePicker", early.ToString("HH:mm"));
			host.Tap("ButtonOk");
			host.Tap("btnSendOrder");
			Assert.Equal("Минимальное время приготовления и доставки 60 мин. Установить минимальное время?", Message(host));
			host.Tap("btnOk");
			Assert.Equal(UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(60)).ToString("HH:mm"), host.Find<Button>("btnTime").Text);

			// в этот день рестораны закрыты (такое расписание пришло со списком ресторанов); оформление заново
			var terminals = DatabaseHelper.GetTerminalList();
			terminals.ForEach(t => t.OpeningHours.ForEach(h => h.Closed = true));
			DatabaseHelper.SaveTerminalList(terminals);
			host.Tap("btnClose");
			host.Tap("btnOrder");
			host.Type("eName", "Анна");
			host.Type("ePhone", Phone);
			host.Tap("btnSendOrder");
			Assert.Equal("К сожалению в указанное время заведение не работает", host.Toasts.Last());
			Assert.IsType<OrderCheckoutForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}
}
