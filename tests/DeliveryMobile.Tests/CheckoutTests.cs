/*
 * Tests the app's checkout end to end by driving its screens through an AndroidHost against a
 * local server started separately for each test. The helpers chain into one path: menu, then
 * basket, then the checkout form, the recipient and address, and finally the payment form. Each
 * test checks both the text on screen and what the server store recorded, such as orders,
 * payments, customer balances, mails and raw requests. The last test instead calls the
 * order-request builder directly with a basket written to the local database.
 */
using Android.StandIn;
using Android.Webkit;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Оформление заказа: данные получателя, оплата и бонусы, отправка заказа, онлайн-оплата
[Collection("app")]
public class CheckoutTests
{
	/// <summary>
	/// Ten digits with no country code: the order phone and the SMS lookup add "+7", while the
	/// store's customer lookup adds "7".
	/// </summary>
	const string Phone = "9990001122";
	/// <summary>
	/// Used only by the last test, both to load the product from the local database and to find its
	/// line in the built request.
	/// </summary>
	static readonly Guid Pepperoni = new("a0000000-0000-4000-8000-000000000002");

	// Пицца Пепперони (520; от двух - вторая на 20% дешевле) в корзину из меню, корзина -> "Оформить заказ"
	static void OpenCheckout(AndroidHost host, int count = 1)
	{
		// With count 2 the basket holds two pizzas, 2 × 520 = 1040, and the second one qualifies
		// for the 20% discount (104).
		host.Tab("GroupListActivityGroup");
		host.Tap("vCard[1]");
		for (var i = 0; i < count; i++)
			host.Tap("btnPrice[1]");
		host.Tab("BasketForm");
		host.Tap("btnOrder");
		// Fails right here if the basket did not open checkout, so later taps are not sent to the
		// wrong screen.
		Assert.IsType<OrderCheckoutForm>(host.CurrentActivity);
	}

	// Получатель и новый адрес доставки (Заречный, Ленина, 10)
	static void FillRecipient(AndroidHost host)
	{
		// Retypes the name and phone, so the validation test can call this after entering them by
		// hand without any conflict.
		host.Type("eName", "Анна");
		host.Type("ePhone", Phone);
		host.Tap("btnAddress");
		host.Tap("btnNew");
		host.Tap("btnStreet");
		// Chooses the first street in the list; the first test expects this to produce the address
		// name "Заречный, Ленина, 10".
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
		// On the checkout form this tap only moves to the payment form; a second tap on that form
		// actually sends the order.
		host.Tap("btnSendOrder");
		Assert.IsType<OrderCheckoutPayForm>(host.CurrentActivity);
		// The caller owns the returned host and has to stop it in its own finally.
		return host;
	}

	/// <summary>
	/// Returns null while the view is absent, so WaitFor predicates can poll it before the view
	/// appears.
	/// </summary>
	static string Message(AndroidHost host) => host.Find<TextView>("txtMessage")?.Text;

	static string Text(AndroidHost host, string id) => host.Find<TextView>(id)?.Text;

	// страница оплаты (вызывать в потоке интерфейса)
	static WebView PayPage(AndroidHost host) => host.CurrentActivity?.FindViewById<WebView>(Resource.Id.wvPay);

	// Вход по коду из SMS (профиль -> "Войти")
	static void Login(ServerHandle server, AndroidHost host)
	{
		host.Tab("MenuActivityGroup");
		host.Tap("btnLogin");
		host.Type("ePhone", Phone);
		host.Tap("btnNext");
		// The code is read from the server's SMS store under the same "+7" number that was typed
		// in, so no real SMS is needed.
		host.Type("eCode", server.Store.GetLastSmsCode("+7" + Phone));
		// Waits for the profile form and its name field before typing, because the login completes
		// asynchronously.
		Assert.True(host.WaitFor(() => host.CurrentActivity is ProfileForm && host.Find("eName") != null));
		host.Type("eName", "Анна");
		host.Tap("btnSave");
	}

	[Fact]
	public async Task Checkout_DetailsReachTheOrder()
	{
		// The server is disposed when the method ends, after the finally block has already stopped
		// the host.
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenCheckout(host, 2);
			FillRecipient(host);
			Assert.Equal("Заречный, Ленина, 10", host.Find<TextView>("lblAddressName").Text);
			// ко времени: завтра, 12:30
			var tomorrow = DateTime.Today.AddDays(1);
			host.Tap("btnTimeManual");
			host.Tap("btnDate");
			// The picker accepts ISO input, and the button shows dd.MM.yyyy, which is checked a
			// few lines below.
			host.Type("DatePicker", tomorrow.ToString("yyyy-MM-dd"));
			Assert.Equal("OK", host.Find<Button>("ButtonOk").Text);
			host.Tap("ButtonOk");
			host.Tap("btnTime");
			host.Type("TimePicker", "12:30");
			Assert.Equal("OK", host.Find<Button>("ButtonOk").Text);
			host.Tap("ButtonOk");
			Assert.Equal(tomorrow.ToString("dd.MM.yyyy"), host.Find<Button>("btnDate").Text);
			Assert.Equal("12:30", host.Find<Button>("btnTime").Text);
			// Raises the persons count, which is asserted as 2 in the request.
			host.Tap("btnPlus");
			host.Type("eComm", "Домофон не работает");
			host.Tap("btnSendOrder");
			// гостю скидку никто не сообщал: сервер хранит ту сумму, что приложение показало и отправило
			Assert.Equal("1 040 ₽", Text(host, "lblSumPay"));
			host.Tap("btnSendOrder");

			Assert.True(host.WaitFor(() => host.Find("lblNumber") != null));
			var kept = Assert.Single(server.Store.Orders);
			// Checks the stored sum, the info sum and the zero discount in a single tuple: 1040,
			// 1040, 0.
			Assert.Equal((1040m, 1040m, 0m), (kept.Sum, (decimal)kept.Info["sum"], (decimal)kept.Info["discount"]));
			var order = kept.Request;
			Assert.Equal("Анна", (string)order["customer"]["name"]);
			Assert.Equal("+7" + Phone, (string)order["order"]["phone"]);
			Assert.Equal("10", (string)order["order"]["address"]["home"]);
			// Only the date and minute prefix is compared, so whatever the request appends after
			// the minutes does not matter.
			Assert.StartsWith(tomorrow.ToString("yyyy-MM-dd") + " 12:30", (string)order["order"]["date"]);
			Assert.True((bool)order["isManualDeliveryDate"]);
			Assert.Equal(2, (int)order["order"]["personsCount"]);
			Assert.Equal("Домофон не работает", (string)order["order"]["comment"]);
			// The address must have been checked on the server during checkout, not just saved on
			// the device.
			Assert.Contains(server.Store.GetRequests(), r => r.PathAndQuery.Contains("checkAddress"));
			Assert.Equal("Спасибо! Ваш заказ принят и будет доставлен к указанному времени.", host.Find<TextView>("lblFinishTitle").Text);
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
			// Checks run in a fixed order, name, then phone, then address, and each tap reports
			// only the first failure, which the last toast shows.
			host.Tap("btnSendOrder");
			Assert.Equal("Необходимо ввести имя получателя", host.Toasts.Last());
			host.Type("eName", "Анна");
			// Nine digits, one short of a valid number.
			host.Type("ePhone", "999000112");
			host.Tap("btnSendOrder");
			Assert.Equal("Неверно введен номер телефона получателя", host.Toasts.Last());
			host.Type("ePhone", Phone);
			host.Tap("btnSendOrder");
			Assert.Equal("Необходимо ввести адрес доставки", host.Toasts.Last());
			FillRecipient(host);

			// раньше минимального времени доставки (60 мин): предложение поставить минимальное
			// (за 5 минут до него: часы выбираются в дате заказа, а к 23 часам это уже завтра)
			var early = UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(60)).AddMinutes(-5);
			host.Tap("btnTimeManual");
			host.Tap("btnTime");
			// Five minutes before the rounded minimum, so the time falls under the 60-minute
			// limit.
			host.Type("TimePicker", early.ToString("HH:mm"));
			host.Tap("ButtonOk");
			host.Tap("btnSendOrder");
			Assert.Equal("Минимальное время приготовления и доставки 60 мин. Установить минимальное время?", Message(host));
			host.Tap("btnOk");
			// Accepting the prompt replaces the time with the rounded now + 60 minutes.
			Assert.Equal(UtilShared.RoundTo5Minute(DateTime.Now.AddMinutes(60)).ToString("HH:mm"), host.Find<Button>("btnTime").Text);

			// в этот день рестораны закрыты (такое расписание пришло со списком ресторанов); оформление заново
			var terminals = DatabaseHelper.GetTerminalList();
			// Marks every opening-hours entry of every terminal closed and saves the list, so that
			// reopening checkout reads the closed schedule.
			terminals.ForEach(t => t.OpeningHours.ForEach(h => h.Closed = true));
			DatabaseHelper.SaveTerminalList(terminals);
			host.Tap("btnClose");
			// Reopens checkout from the basket; the name and phone are typed again, but the
			// address is not.
			host.Tap("btnOrder");
			host.Type("eName", "Анна");
			host.Type("ePhone", Phone);
			host.Tap("btnSendOrder");
			Assert.Equal("К сожалению в указанное время заведение не работает", host.Toasts.Last());
			// The refusal keeps the user on the checkout form.
			Assert.IsType<OrderCheckoutForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Payment_ChangeSumAndBonusAmount()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			// A logged-in customer is needed for bonuses; the balance is set directly in the store
			// afterwards.
			Login(server, host);
			server.Store.CustomerByPhone("7" + Phone).Balance = 300;
			OpenCheckout(host, 2);
			FillRecipient(host);
			host.Tap("btnSendOrder");
			Assert.Equal(new[] { "Наличными курьеру", "Картой курьеру", "Онлайн оплата картой" },
				new[] { "lblCash", "lblCardCourier", "lblCard" }.Select(id => host.Find<TextView>(id).Text));

			// сдача с "другой" суммы без суммы
			host.Tap("chkDeposit");
			// Choosing a custom change amount while leaving the field empty makes sending fail.
			host.Tap("btnDepositCustom");
			host.Tap("btnSendOrder");
			Assert.Equal("Сумма сдачи указана некорректно", host.Toasts.Last());
			host.Type("eDepositCustom", "1000");

			// бонусы: больше доступного нельзя, 120 - можно
			host.Tap("\"Бонусы\"");
			host.Tap("\"300 ₽\"");
			host.Type("control_bonus_change_sum_eSum", "350");
			Assert.Equal("OK", host.Find<Button>("control_bonus_change_sum_btnOk").Text);
			host.Tap("control_bonus_change_sum_btnOk");
			// 350 is more than the balance of 300, so the dialog refuses it and reports the
			// maximum.
			Assert.Equal("Максимально доступная сумма к списанию 300 ₽", host.Toasts.Last());
			host.Type("control_bonus_change_sum_eSum", "120");
			host.Tap("control_bonus_change_sum_btnOk");
			Assert.Equal("816 ₽", Text(host, "lblSumPay")); // 1040 - 104 (вторая пицца) - 120 бонусов
			host.Tap("btnSendOrder");

			Assert.True(host.WaitFor(() => host.Find("btnGoOrder") != null));
			// 1040 − 104 = 936 after the discount; of that, 120 is paid by bonus and 816 in cash.
			Assert.Equal(("936 ₽", "120 ₽", "816 ₽"), (Text(host, "lblSum"), Text(host, "lblSumBonus"), Text(host, "lblSumCash")));
			var order = Assert.Single(server.Store.Orders);
			Assert.Equal(120, order.Bonus);
			Assert.Equal(104, (decimal)order.Request["discount"]);
			// The server debits the bonus: 300 − 120 = 180.
			Assert.Equal(180, server.Store.CustomerByPhone("7" + Phone).Balance);
			var cash = Assert.Single(order.Request["order"]["paymentItems"].AsArray());
			Assert.Equal(816, (decimal)cash["sum"]);
			// The change note is appended to the end of the order comment.
			Assert.EndsWith("Подготовить сдачу с 1000 ₽", (string)order.Request["order"]["comment"]);
			Assert.Contains(server.Store.GetRequests(), r => r.PathAndQuery.Contains("checkCreateOrder") && r.Body.Contains("\"bonus\":120"));
			// заказ в истории, корзина пуста; "К заказу" открывает его
			Assert.Single(DatabaseHelper.GetHistoryList());
			Assert.Equal(0, DatabaseHelper.GetBasketCount());
			// Once the order is cooking, history shows the server's sums: 1040 before the discount
			// and 936 after it.
			server.Store.SetOrderState(order.Id, "cooking"); // дальше суммы берутся из сведений сервера о заказе
			host.Tap("btnGoOrder");
			Assert.IsType<HistoryForm>(host.CurrentActivity);
			Assert.Equal("№ " + order.Number, host.Find<TextView>("lblNumber").Text);
			Assert.True(host.WaitFor(() => Text(host, "lblStatus") == "Готовится"));
			Assert.Equal(("1 040 ₽", "936 ₽"), (Text(host, "lblSumWithoutDiscount"), Text(host, "lblSum")));
			host.Tab("MenuActivityGroup");
			host.Tap("vHistory");
			Assert.Equal("936 ₽", Text(host, "lblSum"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task SendOrder_Sync_MailWhenServerRefuses()
	{
		await using var server = await ServerApp.StartAsync();
		// Sends synchronously and makes the server refuse, so the order goes out by mail only.
		server.Store.Config["config"]["sendOrderAsync"] = false;
		server.Store.RefuseOrders = true;
		var host = StartToPayment(server);
		try
		{
			host.Tap("btnSendOrder");
			Assert.IsType<OrderSendForm>(host.CurrentActivity);
			Assert.True(host.WaitFor(() => host.Find("btnMain") != null));
			Assert.Equal("ЗАКАЗ ОТПРАВЛЕН", host.Find<TextView>("lblCaption").Text);
			// заказ ушёл только по почте: не подтверждён
			Assert.Equal("Заказ не подтверждён. Позвоните нам, пожалуйста: +70000000001", Text(host, "lblFinishTitle"));
			// The createOrder request was made but no order was stored, yet the basket is still
			// cleared.
			Assert.Empty(server.Store.Orders);
			Assert.Contains(server.Store.GetRequests(), r => r.PathAndQuery.Contains("/createOrder?"));
			var mail = Assert.Single(server.Store.GetMails());
			Assert.Contains("Пицца Пепперони x 1 = 520 ₽", mail);
			Assert.Contains("Адрес: Заречный, Ленина, 10", mail);
			Assert.Equal(0, DatabaseHelper.GetBasketCount());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task OnlinePay_CanceledOnBankPage_Declined_NoOrder()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartToPayment(server);
		try
		{
			// Google Pay сервер предлагает, но устройство отвечает "не готов": только карта
			Assert.Null(host.Find("vGooglePay"));
			host.Tap("vCard");
			host.Tap("btnSendOrder");
			// страница банка ждёт: человек нажимает "Отмена" (она видна через 5 с)
			Assert.True(host.WaitFor(() => host.Find("btnCancel") != null, 10000));
			host.Tap("btnCancel");
			Assert.True(host.WaitFor(() => Message(host) != null));
			Assert.Equal("Не удалось отправить заказ. Платеж отклонен", Message(host));
			var payment = Assert.Single(server.Store.Payments);
			Assert.True(payment.Canceled);
			Assert.False(payment.Paid);
			Assert.Empty(server.Store.Orders);
			// A declined payment leaves the basket untouched: one item.
			Assert.Equal(1, DatabaseHelper.GetBasketCount());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task OnlinePay_PaidOnBankPage_OrderCompleted()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartToPayment(server);
		try
		{
			host.Tap("chkDeposit");
			// An empty custom change amount does not block a card payment.
			host.Tap("btnDepositCustom"); // сдача с пустой "другой" суммы не мешает оплате картой
			host.Tap("vCard");
			host.Tap("btnSendOrder");
			// страница банка открыта в приложении; платеж проходит
			var payment = Assert.Single(server.Store.Payments);
			// PayPage must run on the UI thread, which is why it goes through Ui.Invoke.
			Assert.Equal($"{server.BaseUrl}/pay/{payment.Id}", host.Ui.Invoke(() => PayPage(host)?.Url));
			// Marking the payment paid on the server is what lets the app go on to finish the
			// order.
			Assert.True(server.Store.MarkPaymentPaid(payment.Id));

			Assert.True(host.WaitFor(() => host.Find("lblNumber") != null));
			Assert.IsType<OrderSendNewForm>(host.CurrentActivity);
			var order = Assert.Single(server.Store.Orders);
			Assert.Equal(order.Number, host.Find<TextView>("lblNumber").Text);
			// The order carries the id of the payment that paid for it.
			Assert.Equal(payment.Id, (string)order.Request["onlinePayOrderId"]);
			Assert.Equal("ONLINE", (string)order.Request["order"]["paymentItems"][0]["paymentType"]["code"]);
			Assert.Equal(0, DatabaseHelper.GetBasketCount());
		}
		finally
		{
			host.Stop();
		}
	}

	[Theory]
	[InlineData("tinkoff")]
	[InlineData("yandexkassa")]
	[InlineData("cloudpayments")]
	[InlineData("bepaid")]
	[InlineData("sberbank")]
	[InlineData("paysera")]
	[InlineData("ecommpay")]
	public async Task OnlinePay_SyncGateway_PaidOrderCreated(string gateway)
	{
		await using var server = await ServerApp.StartAsync();
		server.Store.Config["config"]["sendOrderAsync"] = false;
		server.Store.Config["config"]["onlinePayType"] = gateway;
		server.Store.Config["config"]["sendEmailAllOrderRequired"] = true;
		var host = StartToPayment(server);
		try
		{
			host.Tap("vCard");
			// Called before sending; the payment is only asserted after the flow has finished.
			server.Store.PayNextPayment();
			host.Tap("btnSendOrder");
			Assert.True(host.WaitFor(() => host.Find("btnMain") != null));
			var payment = Assert.Single(server.Store.Payments);
			Assert.Equal(gateway, payment.Gateway, ignoreCase: true);
			// Checks the WebView history rather than its Url, since the page may already have
			// moved on.
			Assert.Contains("/pay/" + payment.Id, host.Ui.Invoke(() => string.Join(" ", PayPage(host).History)));
			var order = Assert.Single(server.Store.Orders).Request;
			Assert.True((bool)order["isOnlinePayConfirmed"]);
			Assert.Equal(520, (decimal)order["order"]["paymentItems"][0]["sum"]);
			// принятый заказ обязательно уходит и по почте
			Assert.Contains("Пицца Пепперони x 1 = 520 ₽", Assert.Single(server.Store.GetMails()));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task OrderRequest_SumsDiscountBonusAndDeliveryProduct()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Pepperoni), 2);
			var line = DatabaseHelper.GetBasketList().Single();
			// Gives the basket line a discount of 104.4, which the request reports as 104.
			var checkin = new ApiDeliveryWorker.Bonus.CheckinResultResponse
			{
				OrderItemList = new() { new OrderItem { OrderItemId = line.Id, Discount = 104.4m } }
			};
			var bonus = new List<ApiDeliveryWorker.Bonus.WalletCodeInfo> { new() { Code = "BONUS", Sum = 100 } };
			var delivery = new DeliveryServiceProductInfo { ProductId = Guid.NewGuid(), ProductName = "Доставка", ProductSum = 99 };

			// Most positional arguments are neutral; this test depends only on the phone, name,
			// payment code, delivery product, check-in discount and bonus.
			var request = CreateOrderHelper.PrepareOrderRequest(Phone, "Анна", false, false, null, null, 1, null, false, DateTime.Now,
				"CASH", "Наличные", false, false, null, null, delivery, checkin, bonus, default, null, 0, null, null, 0);

			// The full sum includes the delivery product: 1040 + 99 = 1139.
			Assert.Equal(1040 + 99, request.Order.FullSum);
			Assert.Equal(104, request.Discount);
			Assert.Equal(104, request.Order.Items.Single(i => i.Id == Pepperoni).Discount);
			Assert.Equal(100, request.Bonus);
			Assert.True(request.IsBonus);
			var deliveryItem = request.Order.Items.Single(i => i.IsDeliveryService == true);
			Assert.Equal(99, deliveryItem.Sum);
			var cash = Assert.Single(request.Order.PaymentItems);
			// Cash covers the rest: 1139 − 104 − 100 = 935.
			Assert.Equal(1040 + 99 - 104 - 100, cash.Sum);
			Assert.Equal("CASH", cash.PaymentType.Code);
		}
		finally
		{
			host.Stop();
		}
	}
}
