/*
 * Tests region choice, restaurant switching, order type, delivery address checks, saved addresses
 * and pickup points by driving the app's screens against a local test server. Each test starts a
 * server, may change its config before the app starts, then starts the app with TestApp.Start. It
 * taps and types by view id, or by quoted text, through the AndroidHost. It then asserts on screen
 * texts, AppSettings, DatabaseHelper and the requests the server recorded. The host is stopped in
 * finally, so a failing assertion still shuts the app down before the next test in the "app"
 * collection.
 */
using Android.Gms.Maps;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Регион, тип заказа, заведение, адреса доставки и точки самовывоза
[Collection("app")]
public class AddressTests
{
	static readonly Guid Roll = new("a0000000-0000-4000-8000-000000000003");
	static readonly Guid Latte = new("a0000000-0000-4000-8000-000000000008");
	static readonly Guid Kitchen = new("d0000000-0000-4000-8000-000000000001");
	static readonly Guid Bar = new("d0000000-0000-4000-8000-000000000002");
	static readonly Guid Lenina = new("70000000-0000-4000-8000-000000000001");

	/// <summary>
	/// Depth-first, pre-order walk: yields the view itself, then recurses into each child of a
	/// ViewGroup in index order, while a plain View yields only itself; a group with children A and
	/// B, where A holds C, gives group, A, C, B.
	/// </summary>
	static IEnumerable<View> Tree(View view) =>
		new[] { view }.Concat(view is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Tree(g.GetChildAt(i))) : []);

	// Названия групп на экране меню
	static List<string> GroupNames(AndroidHost host) => host.Ui.Invoke(() =>
		Tree(host.Find("vGroup")).OfType<GroupListCell>().Select(c => c.FindViewById<TextView>(Resource.Id.lblName).Text).ToList());

	/// <summary>
	/// The null-conditional gives null instead of throwing when Find returns null, so tests can
	/// assert that a view is absent.
	/// </summary>
	static string Text(AndroidHost host, string id) => host.Find<TextView>(id)?.Text;

	/// <summary>
	/// Puts a product into the basket directly through BasketForm and the local database, skipping
	/// the menu screens; tests await it so the basket already holds an item before the region or
	/// restaurant change is tapped.
	/// </summary>
	static Task AddBasket(Guid product) => BasketForm.AddBasketAsync(DatabaseHelper.GetProduct(product));

	// Тип заказа обязателен: форма типа заказа открыта на меню
	static async Task<ServerHandle> ServerWithOrderType()
	{
		var server = await ServerApp.StartAsync();
		// Every caller changes this config before TestApp.Start, and the existing comment above
		// describes the effect on the menu.
		server.Store.Config["config"]["orderTypeRequired"] = true;
		return server;
	}

	// Доставка -> Новый -> улица из списка -> дом -> Сохранить
	static void NewAddress(AndroidHost host, string city, string street, string home)
	{
		host.Tap("btnDelivery");
		host.Tap("btnNew");
		// The city is tapped only when the form shows a different one, so a preselected city is
		// not changed.
		if (Text(host, "lblCity") != city)
		{
			host.Tap("btnCity");
			// Quoting the name makes the host tap the item whose text matches, rather than a view
			// id.
			host.Tap($"\"{city}\"");
		}
		host.Tap("btnStreet");
		host.Type("eSearch", street);
		// Takes the first street the search leaves; for example, "Сад" leads to "Садовая", as the
		// saved address name in the order type test shows.
		host.Item("lvStreet", 0);
		host.Type("eHome", home);
		host.Tap("btnSave");
	}

	[Fact]
	public async Task Region_ChosenAtFirstStart_ChangeFromMenuClearsBasketAfterConfirm()
	{
		await using var server = await ServerApp.StartAsync();
		// The region argument makes the app pick that region at first start, which the two asserts
		// below confirm before any tap.
		var host = TestApp.Start(server, region: "Южная область");
		try
		{
			Assert.Equal("Южная область", AppSettings.Region);
			Assert.Equal("Южная область", Text(host, "btnRegion"));
			// One item in the basket is what makes the region change ask for confirmation; OK then
			// empties the basket to 0.
			await AddBasket(Roll);

			host.Tap("btnRegion");
			host.Tap("\"Северная область\"");
			Assert.Equal("При смене региона корзина будет очищена. Вы хотите продолжить?", Text(host, "txtMessage"));
			host.Tap("btnOk");

			Assert.Equal("Северная область", AppSettings.Region);
			Assert.Equal("Северная область", Text(host, "btnRegion"));
			Assert.Equal(0, DatabaseHelper.GetBasketCount());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task RegionChange_AsksOnlyWithBasket_CancelKeepsBasketAndRegion()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tap("btnRegion");
			host.Tap("\"Южная область\"");
			// With an empty basket the change goes through with no dialog, so txtMessage is
			// absent.
			Assert.Null(host.Find("txtMessage"));
			Assert.Equal("Южная область", AppSettings.Region);

			await AddBasket(Roll);
			host.Tap("btnRegion");
			host.Tap("\"Северная область\"");
			host.Tap("btnCancel");
			Assert.Equal("Южная область", AppSettings.Region);
			Assert.Equal(1, DatabaseHelper.GetBasketCount());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Restaurant_FromStripAndList_BasketClearedOnlyAfterYes()
	{
		await using var server = await ServerApp.StartAsync();
		// With this flag on, a department change asks before clearing the basket; the first switch
		// to the bar happens with an empty basket, so no dialog appears.
		server.Store.Config["config"]["clearBasketAfterChangeDepartment"] = true;
		var host = TestApp.Start(server);
		try
		{
			Assert.Equal(Kitchen, AppSettings.DepartmentIdActive);
			host.Tap("\"Бар\"");
			Assert.Equal(Bar, AppSettings.DepartmentIdActive);
			Assert.Equal(["Напитки"], GroupNames(host));

			await AddBasket(Latte);
			host.Tap("\"Кухня\"");
			Assert.Equal("При смене заведения корзина будет очищена. Вы хотите продолжить?", Text(host, "txtMessage"));
			host.Tap("btnCancel");
			Assert.Equal(Bar, AppSettings.DepartmentIdActive);
			Assert.Equal(1, DatabaseHelper.GetBasketCount());

			host.Tap("btnDepartment");
			// The first row of the department list is the kitchen, as the КУХНЯ title shows; OK
			// both switches the department and clears the latte.
			host.Item("control_list_department_lvDepartment", 0);
			Assert.Equal("КУХНЯ", Text(host, "txtTitle"));
			host.Tap("btnOk");
			Assert.Equal(Kitchen, AppSettings.DepartmentIdActive);
			Assert.Equal(0, DatabaseHelper.GetBasketCount());
			Assert.Equal(["Пицца", "Роллы", "Банкеты"], GroupNames(host));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task OrderType_DeliveryAddressCheckedPerRestaurant_ThenPickupPoint_ThenDineIn()
	{
		await using var server = await ServerWithOrderType();
		server.Store.Config["config"]["selfServiceInsideAvailable"] = true;
		var host = TestApp.Start(server);
		try
		{
			NewAddress(host, "Заречный", "Сад", "5");
			Assert.Equal(OrderTypeEnum.Delivery, AppSettings.OrderTypeActive);
			Assert.Equal("Доставка", Text(host, "btnOrderType"));
			Assert.Equal("Заречный, Садовая, 5", AppSettings.AddressName);
			// проверка адреса по каждому заведению: оба доставляет ресторан на Ленина
			Assert.Equal(2, server.Store.GetRequests().Count(r => r.PathAndQuery.Contains("/checkCreateOrder")));
			Assert.Equal([(Kitchen, Lenina), (Bar, Lenina)], AppSettings.ChkTerminalIdByDepartment.Select(x => (x.DepartmentId.Value, x.TerminalId)));

			host.Tap("btnOrderType");
			host.Tap("btnSelfService");
			Assert.IsType<TerminalListForm>(host.CurrentActivity);
			// The first row's name is read before the tap so that the chosen terminal's id can be
			// looked up by name afterwards.
			var name = Text(host, "lblName");
			host.Item("lvTerminal", 0); // без предельного расстояния - без вопроса
			Assert.Equal(OrderTypeEnum.SelfService, AppSettings.OrderTypeActive);
			Assert.Equal("С собой", Text(host, "btnOrderType"));
			Assert.Equal(DatabaseHelper.GetTerminalList().Single(t => t.Name == name).Id, AppSettings.TerminalIdActiveList.Single());

			// в зале обслуживает только ресторан на Ленина
			host.Tap("btnOrderType");
			host.Tap("btnSelfInside");
			// The second row is refused for dine-in; after OK the list stays open, so the first
			// row can be picked, and Lenina becomes the only active terminal.
			host.Item("lvTerminal", 1);
			Assert.Equal("Приносим свои извинения!\nКафе недоступно для выбранного типа заказа.", Text(host, "txtMessage"));
			host.Tap("btnOk");
			host.Item("lvTerminal", 0);
			Assert.Equal("В зале", Text(host, "btnOrderType"));
			Assert.Equal(Lenina, AppSettings.TerminalIdActiveList.Single());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task AddressCheck_AddressNoRestaurantDelivers_Refused()
	{
		await using var server = await ServerWithOrderType();
		var host = TestApp.Start(server);
		try
		{
			// Озёрск: ресторан там только на самовывоз
			NewAddress(host, "Озёрск", "Мира", "3");
			Assert.Equal("Доставка по данному адресу не осуществляется", Text(host, "txtMessage"));
			// A refused address leaves the app on the address list with no order type set.
			Assert.IsType<AddressListForm>(host.CurrentActivity);
			Assert.Equal(OrderTypeEnum.None, AppSettings.OrderTypeActive);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task SavedAddresses_HomeRequired_FromMap_KeptAcrossRestart_Deleted()
	{
		await using var server = await ServerWithOrderType();
		// A fresh folder that both app starts share, so the address saved by the first run is read
		// back by the second.
		var dataDir = Directory.CreateTempSubdirectory("dm-addr-").FullName;
		var host = TestApp.Start(server, dataDir);
		try
		{
			host.Tap("btnDelivery");
			host.Tap("btnNew");
			host.Tap("btnStreet");
			host.Item("lvStreet", 0);
			host.Tap("btnSave");
			// Saving with an empty house number is refused with a toast before any address check.
			Assert.Equal("Необходимо ввести № дома", host.Toasts.Last());

			// карта: место у дома 5 на Садовой -> ближайший дом от сервера -> форма нового адреса
			host.Tap("btnMaps");
			// Puts the map position near Садовая 5; btnSelect asks the server for the address
			// there, and the dialog shows it for confirmation.
			host.Location(56.8442, 60.6482);
			host.Tap("btnSelect");
			Assert.Equal("Заречный, Садовая, 5", Text(host, "txtMessage"));
			host.Tap("btnOk");
			Assert.Equal("Садовая", Text(host, "lblStreet"));
			host.Tap("btnSave");
			Assert.Equal("Доставка", Text(host, "btnOrderType"));
			host.Stop();

			// The reassigned host is the one the finally block stops.
			host = TestApp.Start(server, dataDir);
			host.Tap("btnDelivery");
			Assert.Equal("Заречный, Садовая, 5", Text(host, "lblName"));
			// A long press on the saved address opens the action that removes it, from the list on
			// screen and from the database.
			host.LongItem("lvAddress", 0);
			host.Tap("btnRemove");
			Assert.Null(host.Find("lblName"));
			Assert.Empty(DatabaseHelper.GetAddressList());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task PickupPoints_DistanceAndMarkers_PointLackingBasketItemRefused()
	{
		await using var server = await ServerApp.StartAsync();
		// A large maximum distance keeps both pickup points in the list, so the distance and
		// ordering can be checked.
		server.Store.Config["config"]["deliveryAvailableMaxDistance"] = 50000;
		var host = TestApp.Start(server);
		try
		{
			await AddBasket(Latte); // латте в стоп-листе ресторана на Набережной
			host.Tab("BasketForm");
			host.Tap("btnOrder");
			host.Tap("btnSelfService");
			host.Tap("btnTerminal");
			// The device position set here is what the list measures from: the Lenina restaurant
			// comes first at 107 m.
			host.Location(56.844, 60.646);
			Assert.Equal("Ресторан на Ленина", Text(host, "lblName[0]"));
			Assert.Equal("107 м", Text(host, "lblDistance[0]"));

			host.Tap("btnMaps");
			// Marker titles are sorted before comparing, so the check does not depend on the order
			// the map adds them.
			Assert.Equal(["Ресторан на Ленина", "Ресторан на Набережной"], host.Ui.Invoke(() => GoogleMap.Current.Markers.Select(m => m.Title).Order().ToList()));
			host.Tap("btnList");

			// The second row is refused because the basket's latte cannot be ordered there, and
			// the message names the dish.
			host.Item("lvTerminal", 1);
			Assert.Equal("Недоступно!", Text(host, "txtTitle"));
			Assert.Contains("недоступны в данном кафе: \nКофе латте", Text(host, "txtMessage"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task PickupPoints_NearestFirst()
	{
		await using var server = await ServerWithOrderType();
		server.Store.Config["config"]["deliveryAvailableMaxDistance"] = 50000;
		var host = TestApp.Start(server);
		try
		{
			host.Tap("btnSelfService");
			host.Location(56.899, 60.699);
			// Moving the position re-sorts the list nearest first: near one point the Набережной
			// restaurant leads, and near the other Lenina leads.
			Assert.Equal(["Ресторан на Набережной", "Ресторан на Ленина"], [Text(host, "lblName[0]"), Text(host, "lblName[1]")]);
			host.Location(56.844, 60.646);
			Assert.Equal(["Ресторан на Ленина", "Ресторан на Набережной"], [Text(host, "lblName[0]"), Text(host, "lblName[1]")]);
		}
		finally
		{
			host.Stop();
		}
	}
}
