/*
 * UI tests for order history, the order card, rating a delivered order and push notifications,
 * with each test running against its own server and app host. Login and SendOrder drive the real
 * screens to reach a logged-in user with one order on the server, and StartWithOrder chains them.
 * Tests then move the order's state or the courier location in the server store and check what the
 * history screens show. Collection("app") puts this class in one xUnit collection with the other
 * UI test classes, so they do not run in parallel with one another.
 */
using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// История заказов: список, карточка заказа, оценка доставленного заказа, уведомления
[Collection("app")]
public class HistoryTests
{
	// Вход по коду из SMS (Профиль -> Войти), имя в профиле
	internal static void Login(AndroidHost host, ServerHandle server, string phone = "9001234567")
	{
		// Also used by InfoTests. The SMS code is read from the server store after btnNext has
		// asked for it.
		host.Tab("MenuActivityGroup");
		host.Tap("btnLogin");
		host.Type("ePhone", phone);
		host.Tap("btnNext");
		host.Type("eCode", server.Store.GetLastSmsCode());
		// The profile form opens asynchronously after the code is accepted, so the name field is
		// filled only once it is current.
		host.WaitFor(() => host.CurrentActivity is ProfileForm);
		host.Type("eName", "Иван");
		host.Tap("btnSave");
	}

	// Пицца Пепперони с собой из первого ресторана (или доставкой на Ленина, 10), наличными; заказ, который получил сервер
	internal static OrderRecord SendOrder(AndroidHost host, ServerHandle server, bool delivery = false)
	{
		// vCard[1] is the first group after the promotion banner, and btnPrice[1] puts that
		// group's second product straight into the basket.
		host.Tab("GroupListActivityGroup");
		host.Tap("vCard[1]");
		host.Tap("btnPrice[1]");
		host.Tab("BasketForm");
		host.Tap("btnOrder");
		if (delivery)
		{
			// Delivery path: a new address with the first street in the list and house 10.
			host.Tap("btnAddress");
			host.Tap("btnNew");
			host.Tap("btnStreet");
			host.Item("lvStreet", 0);
			host.Type("eHome", "10");
			host.Tap("btnSave");
		}
		else
		{
			// Pickup path: the first terminal in the list.
			host.Tap("btnSelfService");
			host.Tap("btnTerminal");
			host.Item("lvTerminal", 0);
		}
		// The first btnSendOrder tap leads to the payment choice, where cash is picked; the second
		// tap sends the order.
		host.Tap("btnSendOrder");
		host.Tap("vCash");
		host.Tap("btnSendOrder");
		// The button that appears after sending marks that the order went through; tapping it
		// returns to the main screen.
		host.WaitFor(() => host.Find("btnMain") != null);
		host.Tap("btnMain");
		// Single throws unless the server holds exactly one order, which relies on each test
		// having a fresh server.
		return server.Store.Orders.Single();
	}

	/// <summary>
	/// Returns null when no such view is on screen.
	/// </summary>
	static string Text(AndroidHost host, string id) => host.Find<TextView>(id)?.Text;

	static AndroidHost StartWithOrder(ServerHandle server, out OrderRecord order, bool delivery = false)
	{
		// Logs in, places one order and leaves the host on the profile tab, where the history row
		// is.
		var host = TestApp.Start(server);
		Login(host, server);
		order = SendOrder(host, server, delivery);
		host.Tab("MenuActivityGroup");
		return host;
	}

	[Fact]
	public async Task HistoryList_SentOrderListed_RepeatFillsBasket_LongPressDeletes()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartWithOrder(server, out var order);
		try
		{
			host.Tap("vHistory");
			// The history row is titled with the number the server gave the order.
			Assert.Equal("Заказ №" + order.Number, Text(host, "lblName"));
			Assert.Equal("Пицца Пепперони (1 шт)", Text(host, "lblDescription"));

			// Repeat rebuilds the basket from the order as one line of a single pizza at 520.
			host.Tap("btnRepeat");
			var line = Assert.Single(DatabaseHelper.GetBasketList());
			Assert.Equal(("Пицца Пепперони", 1, 520m), (line.Product.Name, line.Count, line.Sum));

			host.Tab("MenuActivityGroup");
			// A long press offers btnRemove. Removing the only order empties the stored history
			// and shows the empty-list label.
			host.LongItem("lvHistory", 0);
			host.Tap("btnRemove");
			Assert.Empty(DatabaseHelper.GetHistoryList());
			Assert.True(host.Find("lblEmptyList") != null);
		}
		finally
		{
			host.Stop();
		}
	}

	// Состояние, которое сервер сменил, видно в открытом списке (обновление раз в 2 с по настройке бренда)
	[Fact]
	public async Task HistoryList_ShowsStateMovedOnServer()
	{
		await using var server = await ServerApp.StartAsync();
		// The polling interval is set before the app starts, so the open list asks the server for
		// states every 2 seconds.
		server.Store.Config["config"]["orderListStatusAutoUpdateInterval"] = 2;
		var host = StartWithOrder(server, out var order);
		try
		{
			host.Tap("vHistory");
			Assert.Equal("Новый", Text(host, "lblStatus"));
			server.Store.SetOrderState(order.Id, "onway");
			// The longer wait covers several polling rounds before the new state is expected.
			host.WaitFor(() => Text(host, "lblStatus") == "В пути", 10000);
			Assert.Equal("В пути", Text(host, "lblStatus"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task HistoryList_DeleteWhileStatesSync_Refused()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartWithOrder(server, out _);
		try
		{
			// сервер отвечает на getOrderInfo, только когда тест его отпустит
			Monitor.Enter(server.Store.Lock);
			try
			{
				// The history list is opened while the lock is held, so its state sync is still
				// pending when the row is long-pressed.
				host.Tap("vHistory", 500);
				host.LongItem("lvHistory", 0, 500);
				Assert.Contains("Нельзя удалить заказ пока выполняется синхронизация", host.Toasts);
				Assert.Null(host.Find("btnRemove"));
			}
			finally
			{
				// Released in finally so that a failed assertion does not leave the server blocked
				// during host.Stop.
				Monitor.Exit(server.Store.Lock);
			}
			// After the lock is released, the pending sync finishes. The order is still stored
			// because the delete was refused.
			host.WaitIdle();
			Assert.Single(DatabaseHelper.GetHistoryList());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task OrderCard_StatusItems_CourierUnknownThenOnMap_Repeat()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartWithOrder(server, out var order, delivery: true);
		try
		{
			// The state is moved on the server before the history opens, so the card shows it
			// straight away.
			server.Store.SetOrderState(order.Id, "onway");
			host.Tap("vHistory");
			host.Item("lvHistory", 0);
			Assert.IsType<HistoryForm>(host.CurrentActivity);
			Assert.Equal("№ " + order.Number, Text(host, "lblNumber"));
			Assert.Equal("В пути", Text(host, "lblStatus"));
			Assert.Contains("Ленина", Text(host, "lblAddress"));
			Assert.Equal("Пицца Пепперони", Text(host, "lblName"));

			// The first tap finds no courier location and shows a toast. After SetCourierLocation,
			// the second tap starts a geo intent that puts the coordinates in both the path and
			// the query.
			host.Tap("btnLocationCourier");
			Assert.Contains("Не удается отследить курьера. Попробуйте повторить позднее", host.Toasts);
			// ресторан сообщил, где курьер: карта открыта на его месте
			server.Store.SetCourierLocation(order.Id, 56.845, 60.647);
			host.Tap("btnLocationCourier");
			Assert.Equal("geo:56.845,60.647?q=56.845,60.647", host.ExternalIntents.Last().DataString);
			host.Back(); // из карты

			host.Tap("btnRepeat");
			Assert.Equal("Пицца Пепперони", Assert.Single(DatabaseHelper.GetBasketList()).Product.Name);
		}
		finally
		{
			host.Stop();
		}
	}

	// Доставленный заказ: Оставить отзыв -> вопросы сервера; ответы и оценка у сервера
	[Fact]
	public async Task RateDeliveredOrder_SurveyAnswersStored()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartWithOrder(server, out var order);
		try
		{
			// Only a completed order is rated here; the survey questions come from the server.
			server.Store.SetOrderState(order.Id, "completed");
			host.Tap("vHistory");
			host.Item("lvHistory", 0);
			host.Tap("btnOpinion");
			Assert.IsType<OpinionForm>(host.CurrentActivity);
			Assert.NotNull(host.Find("\"Блюда были горячими?\""));

			// Answers two survey questions, one positive and one negative, by tapping mark images;
			// both reach the server as marks.
			host.Tap("img=img_mark_big_positive[1]");
			host.Tap("img=img_mark_big_negative[2]");
			host.Tap("imgRate4");
			host.Type("eComment", "Долго ехали");
			host.Tap("btnSend");

			// The opinion is stored on the server's order, and the local history entry is flagged
			// as sent.
			var opinion = server.Store.GetOrder(order.Id).Opinion;
			Assert.NotNull(opinion);
			Assert.Equal(4, (int)opinion["rate"]);
			Assert.Equal("Долго ехали", (string)opinion["comment"]);
			Assert.Equal(2, opinion["marks"].AsArray().Count);
			Assert.True(DatabaseHelper.GetHistoryList().Single().Opinion.IsSend);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Opinion_NoSurveyAnswer_Refused()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartWithOrder(server, out var order);
		try
		{
			server.Store.SetOrderState(order.Id, "completed");
			host.Tap("vHistory");
			host.Item("lvHistory", 0);
			host.Tap("btnOpinion");
			// Sending without answering any question is refused: a toast appears, nothing reaches
			// the server and the form stays open.
			host.Tap("btnSend");
			Assert.Contains("Необходимо ответить на один из вопросов", host.Toasts);
			Assert.Null(server.Store.GetOrder(order.Id).Opinion);
			Assert.IsType<OpinionForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}

	// Push о заказе: в списке уведомлений; уведомление открывает карточку заказа; удаление долгим нажатием
	[Fact]
	public async Task OrderPush_ListedInMessages_OpensOrderCard_LongPressDeletes()
	{
		await using var server = await ServerApp.StartAsync();
		var host = StartWithOrder(server, out var order);
		try
		{
			// The push payload carries the order id and state; "2" is stored as State.Cooking, as
			// the message list check shows.
			host.Push(new Dictionary<string, string>
			{
				["type"] = "order", ["title"] = "Заказ №" + order.Number, ["body"] = "Заказ готовится",
				["orderId"] = order.Id.ToString(), ["orderState"] = "2", ["orderStatus"] = "Готовится"
			});
			// Opening the notification shows the order card asynchronously, hence the wait for its
			// number label.
			host.OpenNotification(0);
			host.WaitFor(() => host.Find("lblNumber") != null);
			Assert.Equal("№ " + order.Number, Text(host, "lblNumber"));
			Assert.Equal(ApiDeliveryWorker.State.Cooking, Assert.Single(await DatabaseHelper.GetMessageListAsync()).OrderState);

			host.Tab("MenuActivityGroup");
			while (host.Find("vMessage") == null) host.Back();
			host.Tap("vMessage");
			host.Tap("btnNotification");
			Assert.Equal(["Новости", "Сообщения"], new[] { Text(host, "btnNews"), Text(host, "btnNotification") });
			Assert.Equal("Заказ готовится", Text(host, "lblBody"));
			host.Item("lvMessage", 0);
			Assert.Equal("№ " + order.Number, Text(host, "lblNumber"));

			// Back to the message list; the notifications tab is selected again before the long
			// press.
			host.Back();
			host.Tap("btnNotification");
			host.LongItem("lvMessage", 0);
			host.Tap("btnRemove");
			Assert.Empty(await DatabaseHelper.GetMessageListAsync());
		}
		finally
		{
			host.Stop();
		}
	}

	// Сообщение из push хранится: после перезапуска приложения оно в списке уведомлений
	[Fact]
	public async Task PushMessage_KeptAcrossRestart()
	{
		await using var server = await ServerApp.StartAsync();
		var data = Directory.CreateTempSubdirectory("dm-app-").FullName;
		// The data directory is shared by both hosts, so the message pushed before Stop is read
		// back from storage after the restart.
		var host = TestApp.Start(server, data);
		host.Push(new Dictionary<string, string> { ["type"] = "news", ["title"] = "Акция", ["body"] = "Скидка 10% на роллы" });
		host.Stop();
		host = TestApp.Start(server, data);
		try
		{
			host.Tab("MenuActivityGroup");
			host.Tap("vMessage");
			Assert.Equal("Акция", Text(host, "lblTitle"));
			Assert.Equal("Скидка 10% на роллы", Text(host, "lblBody"));
		}
		finally
		{
			host.Stop();
		}
	}

	// Push о балансе открывает бонусный счет
	[Fact]
	public async Task BalancePush_OpensBonusInfo()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			Login(host, server);
			// The balance push type opens the bonus account, which is reached after a login.
			host.Push(new Dictionary<string, string> { ["type"] = "balance", ["title"] = "Бонусы", ["body"] = "Начислено 26 бонусов" });
			host.OpenNotification(0);
			host.WaitFor(() => host.CurrentActivity is BonusInfoForm);
			Assert.IsType<BonusInfoForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}
}
