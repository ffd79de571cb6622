/*
 * Drives the app's local database through the code that reads it, with each test running against
 * its own server and app host. Server nomenclature JSON is edited before TestApp.Start so that the
 * app loads the changed data. BasketForm, DatabaseHelper and CreateOrderHelper are then called
 * directly or through the host UI. The checks cover the basket total, which menu groups are
 * visible, and order history surviving a restart that reuses the same data directory. Every host
 * is stopped in finally.
 */
using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Локальная база приложения через код, который ее читает: корзина, меню, история заказов
public class DatabaseTests
{
	/// <summary>
	/// Ids of items in the server's seeded nomenclature; the tests look these up by value.
	/// </summary>
	static readonly Guid Margarita = new("a0000000-0000-4000-8000-000000000001");
	static readonly Guid Lemonade = new("a0000000-0000-4000-8000-000000000007");
	static readonly Guid Size30 = new("a0000000-0000-4000-8000-000000000021");
	static readonly Guid PizzaGroup = new("e0000000-0000-4000-8000-000000000001");
	static readonly Guid RollGroup = new("e0000000-0000-4000-8000-000000000002");

	/// <summary>
	/// Returns the JSON object with the given id from one nomenclature list. First throws if the id
	/// is absent, and edits to the returned node change the store in place.
	/// </summary>
	static JsonObject Node(ServerStore store, string list, Guid id) =>
		store.Nomenclature[list].AsArray().Cast<JsonObject>().First(x => (string)x["id"] == id.ToString());

	/// <summary>
	/// Builds an order request from whatever is in the basket at call time, with a fixed phone and
	/// cash payment. The remaining arguments are null, false, zero or default.
	/// </summary>
	static OrderRequest PrepareOrder() =>
		CreateOrderHelper.PrepareOrderRequest("9990001122", "Анна", true, false, null, null, 1, null, false, DateTime.Now,
			"CASH", "Наличные", false, false, null, null, null, null, null, default, null, 0, null, null, 0);

	/// <summary>
	/// Depth-first pre-order walk that yields the view itself, then each child's subtree in index
	/// order.
	/// </summary>
	static IEnumerable<View> Tree(View view) =>
		new[] { view }.Concat(view is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Tree(g.GetChildAt(i))) : []);

	// Названия групп на экране меню
	static List<string> GroupNames(AndroidHost host) => host.Ui.Invoke(() =>
		Tree(host.Find("vGroup")).OfType<GroupListCell>().Select(c => c.FindViewById<TextView>(Resource.Id.lblName).Text).ToList());

	[Fact]
	public async Task BasketTotal_ProductPriceWithPaidModifierTimesCount()
	{
		// Each test starts its own server, so store edits here do not leak into other tests.
		await using var server = await ServerApp.StartAsync();
		// у пиццы по умолчанию выбран размер 30 см (+150)
		Node(server.Store, "productList", Margarita)["groupModifiers"][0]["childModifiers"].AsArray()
			.Cast<JsonObject>().First(m => (string)m["modifierId"] == Size30.ToString())["defaultAmount"] = 1;
		// The default amount is set before TestApp.Start, so the app reads the pizza with the paid
		// size already chosen.
		var host = TestApp.Start(server);
		try
		{
			await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Margarita));
			await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Lemonade), 2);
			// Adding a product that is already in the basket raises that line's count instead of
			// adding a second line.
			await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Margarita)); // та же пицца: 1 -> 2
			await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Lemonade)); // лимонад: 2 -> 3

			var order = PrepareOrder().Order;
			// Worked sum: pizza (450 + 150) × 2 = 1200, and lemonade 150 × 3 = 450, giving 1650.
			// The footer prints this with a space as the group separator.
			Assert.Equal((450 + 150) * 2 + 150 * 3, order.FullSum);
			var pizza = order.Items.Single(i => i.Id == Margarita);
			Assert.Equal(2, pizza.Amount);
			Assert.Equal(150, pizza.Modifiers.Single(m => m.Id == Size30).Sum);
			Assert.Equal(3, order.Items.Single(i => i.Id == Lemonade).Amount);

			host.Tab("BasketForm");
			Assert.Equal("1 650 ₽", host.Find<TextView>("lblSumFooter").Text);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task GroupList_ShowsGroupsOfRegionAndOrderType()
	{
		await using var server = await ServerApp.StartAsync();
		// пицца только в другом регионе, роллы - только для доставки
		Node(server.Store, "groupList", PizzaGroup)["regionList"] = new JsonArray("Южная область");
		// Pizza gets a region list naming another region, and rolls are limited to delivery. With
		// the start-up order type, only rolls and banquets remain.
		Node(server.Store, "groupList", RollGroup)["orderTypeList"] = new JsonArray((int)OrderTypeEnum.Delivery);
		var host = TestApp.Start(server);
		try
		{
			Assert.Equal(new[] { "Роллы", "Банкеты" }, GroupNames(host));

			// выбран самовывоз из первого ресторана (как его сохраняет OrderTypeForm)
			host.Ui.Invoke(() =>
			{
				// The terminal and order type are set on the UI thread, and the change event makes
				// the menu reload. WaitIdle lets that reload finish, after which the delivery-only
				// rolls are gone.
				AppSettings.ChkTerminalIdByDepartment = new() { new() { TerminalId = DatabaseHelper.GetTerminalList().First().Id } };
				AppSettings.OrderTypeActive = OrderTypeEnum.SelfService;
				AppDelegate.Sender.RaiseEventChangeOrderType();
			});
			host.WaitIdle();
			Assert.Equal(new[] { "Банкеты" }, GroupNames(host));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task History_KeptAcrossRestart()
	{
		await using var server = await ServerApp.StartAsync();
		// The same temporary directory is passed to both starts, so the database outlives the
		// first host.
		var dataDir = Directory.CreateTempSubdirectory("dm-db-").FullName;
		var host = TestApp.Start(server, dataDir);
		try
		{
			await BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(Lemonade), 2);
			// заказ в историю, как это делает форма отправки заказа
			var historyList = DatabaseHelper.GetHistoryList(true);
			historyList.Add(new History(PrepareOrder()) { State = ApiDeliveryWorker.State.New, Status = "Новый" });
			DatabaseHelper.SaveHistoryList(historyList);
		}
		finally
		{
			host.Stop();
		}

		// история хранится зашифрованной: телефона в файлах нет
		Assert.DoesNotContain(Directory.GetFiles(dataDir, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("9990001122"));

		host = TestApp.Start(server, dataDir);
		try
		{
			// The second host reads the history that the first host wrote; the row text names the
			// product and its count.
			host.Tab("MenuActivityGroup");
			host.Tap("vHistory");
			Assert.Contains("Лимонад (2 шт)", host.Screen());
		}
		finally
		{
			host.Stop();
		}
	}
}
