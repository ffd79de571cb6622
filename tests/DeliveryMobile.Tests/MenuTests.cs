/*
 * UI tests of the menu: groups and their products, the stop list, promotions, the product page
 * with modifiers and count limits, search, the filter, basket editing and sums, promo-code gifts
 * and upsale suggestions. Each test starts its own server and may edit its store or config before
 * TestApp.Start. The app is then driven by view ids, where a bracketed index picks one of several
 * repeated views. Names reads the visible product names of a list, and Login with
 * LoginWithDishInBasket reach a logged-in state with one dish in the basket. Results are checked
 * on screen, in DatabaseHelper's basket and in the server's store or request log.
 */
using System.Text.Json.Nodes;
using Android.App;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Меню: группы и блюда, акции, карточка блюда, поиск, фильтр, корзина, подарки
[Collection("app")]
public class MenuTests
{
	/// <summary>
	/// Ids of items in the seeded nomenclature.
	/// </summary>
	static readonly Guid Margarita = new("a0000000-0000-4000-8000-000000000001");
	static readonly Guid Eel = new("a0000000-0000-4000-8000-000000000005");
	static readonly Guid Size30 = new("a0000000-0000-4000-8000-000000000021");

	/// <summary>
	/// Depth-first walk. Names filters it to visible lblName views with non-empty text, so hidden
	/// or blank labels are left out.
	/// </summary>
	static IEnumerable<View> Tree(View view) =>
		new[] { view }.Concat(view is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Tree(g.GetChildAt(i))) : []);

	// Тексты lblName в списке на экране (или в диалоге)
	static List<string> Names(AndroidHost host, string listId) => host.Ui.Invoke(() =>
		Tree(host.Find(listId)).Where(v => v.Id == Resource.Id.lblName && v.Visibility == ViewStates.Visible).Select(v => ((TextView)v).Text).Where(s => s != "").ToList());

	static string Text(AndroidHost host, string id) => host.Find<TextView>(id)?.Text;

	// Меню -> группа (vCard[0] - баннер акции, дальше группы: 1 - Пицца, 2 - Роллы)
	static void OpenGroup(AndroidHost host, int card)
	{
		// Fails at once if the card did not open a product list.
		host.Tap($"vCard[{card}]");
		Assert.IsType<ProductListForm>(host.CurrentActivity);
	}

	// Вход по коду из SMS через Профиль -> Войти
	static void Login(AndroidHost host, ServerHandle server)
	{
		host.Tab("MenuActivityGroup");
		host.Tap("btnLogin");
		// Unlike HistoryTests.Login, this does not wait for the profile form before typing the
		// name.
		host.Type("ePhone", "9990001122");
		host.Tap("btnNext");
		host.Type("eCode", server.Store.LastSmsCode); // полный код отправляется сразу
		host.Type("eName", "Анна");
		host.Tap("btnSave");
	}

	// Вход, блюдо группы (по номеру в списке) в корзину, вкладка "Корзина"
	static void LoginWithDishInBasket(AndroidHost host, ServerHandle server, int card, int dish)
	{
		Login(host, server);
		host.Tab("GroupListActivityGroup");
		OpenGroup(host, card);
		// btnPrice adds the dish from the list without opening its page.
		host.Tap($"btnPrice[{dish}]");
		host.Tab("BasketForm");
	}

	[Fact]
	public async Task BrowseMenu_GroupOpensItsProductsWithPrices()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenGroup(host, 2);
			// The back button is labelled with the group name in upper case.
			Assert.Equal("РОЛЛЫ", Text(host, "btnBack"));
			Assert.Equal(new[] { "Ролл Филадельфия", "Ролл Калифорния", "Ролл с угрём" }, Names(host, "lvProduct"));
			Assert.Equal("350 ₽", host.Find<Button>("btnPrice[1]").Text);
			host.Item("lvProduct", 1);
			Assert.IsType<ProductPageForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task StopList_ProductStoppedOnEveryActiveTerminalNotOffered()
	{
		await using var server = await ServerApp.StartAsync();
		// Калифорния - на стопе в обоих ресторанах, угорь - только в одном (во втором есть)
		var stopList = server.Store.Terminals["stopList"].AsArray();
		// Zero-balance stop entries: California on both terminals, eel on the first only. The eel
		// stays listed because the second terminal still has it, while California, stopped
		// everywhere, is hidden.
		foreach (var terminal in new[] { "70000000-0000-4000-8000-000000000001", "70000000-0000-4000-8000-000000000002" })
			stopList.Add(new JsonObject { ["terminalId"] = terminal, ["productId"] = "a0000000-0000-4000-8000-000000000004", ["balance"] = 0 });
		stopList.Add(new JsonObject { ["terminalId"] = "70000000-0000-4000-8000-000000000001", ["productId"] = Eel.ToString(), ["balance"] = 0 });
		var host = TestApp.Start(server);
		try
		{
			OpenGroup(host, 2);
			Assert.Equal(new[] { "Ролл Филадельфия", "Ролл с угрём" }, Names(host, "lvProduct"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Promotion_BannerOpensActionWithItsProducts_LinkWithoutAppGivesMessage()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tap("vCard[0]");
			Assert.IsType<ActionPageForm>(host.CurrentActivity);
			Assert.Equal(new[] { "Вторая пицца со скидкой", "Пицца Маргарита", "Пицца Пепперони" }, Names(host, "lvProduct"));

			host.Tap("\"tg://resolve?domain=alvavio_delivery\"");
			Assert.Equal("Не удается открыть ссылку", host.Toasts.Last());
			host.Tap($"\"{server.BaseUrl}/site/about/\"");
			Assert.Equal($"{server.BaseUrl}/site/about/", host.ExternalIntents.Last().DataString);
		}
		finally
		{
			host.Stop();
		}
	}

	// Группа-ссылка открывает браузер поверх приложения; назад - меню снова открывает группы
	[Fact]
	public async Task GroupWithLink_OpensBrowser_BackReturnsToMenuThatOpensGroups()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			// The link group opens the browser over the app; the group cards come back only after
			// Back.
			host.Tap("\"Банкеты\"");
			Assert.StartsWith($"Opened: android.intent.action.VIEW {server.BaseUrl}/site/banquet/ ", host.Screen());
			Assert.Null(host.Find("vCard[1]"));
			host.Back();
			OpenGroup(host, 1);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task ProductPage_RequiredModifierAskedThenPizzaWithSizeAndCountInBasket()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenGroup(host, 1);
			host.Item("lvProduct", 0);
			// Adding without the required size shows the message, and after Ok the basket is still
			// empty.
			host.Tap("btnToBasket");
			Assert.StartsWith("Минимальное количество 1 шт, выберите одно из дополнений", Text(host, "txtMessage"));
			host.Tap("btnOk");
			Assert.Empty(DatabaseHelper.GetBasketList());

			host.Tap("vModifier[1]"); // 30 см, +150
			host.Tap("btnPlus");
			// Worked sum: (450 + 150) × 2 = 1200, after btnPlus raised the count to 2.
			Assert.Equal("1 200 ₽", Text(host, "lblSum"));
			host.Tap("btnToBasket");
			var line = Assert.Single(DatabaseHelper.GetBasketList());
			// The basket line stores the sum for the whole count, 1200 for two, with the single
			// chosen modifier.
			Assert.Equal((Margarita, 2, 1200m), (line.Product.Id, line.Count, line.Sum));
			Assert.Equal(Size30, Assert.Single(line.ModifierList).Id);

			// The photo opens zoomed. Two Backs return to the list, where the basket badge counts
			// the 2 pizzas.
			host.Tap("product_image");
			Assert.IsType<PhotoZoomActivity>(host.CurrentActivity);
			host.Back();
			host.Back();
			Assert.Equal("2", Text(host, "badgetCount"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task MaxCountInOrder_NoMoreFromProductPageNorBasketPlus()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			// угорь: не больше 3 в заказе
			OpenGroup(host, 2);
			host.Item("lvProduct", 2);
			// Two plus taps bring the count to 3, the limit. A second add is refused with a toast,
			// and the basket stays at 3.
			host.Tap("btnPlus[1]");
			host.Tap("btnPlus[1]");
			host.Tap("btnToBasket[1]");
			await Task.Delay(1600); // повторное нажатие кнопка принимает через 1,5 с
			host.Tap("btnToBasket[1]");
			Assert.Equal("Максимальное количество 3 шт", host.Toasts.Last());
			Assert.Equal(3, Assert.Single(DatabaseHelper.GetBasketList()).Count);

			host.Back();
			host.Tab("BasketForm");
			// The basket's plus button enforces the same limit.
			host.Tap("btnPlus");
			Assert.Equal("Максимальное количество 3 шт", host.Toasts.Last());
			Assert.Equal("3", Text(host, "lblCount"));
			Assert.Equal(3, Assert.Single(DatabaseHelper.GetBasketList()).Count);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Search_OneLetterAsksForConditions_WordFindsProducts()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tap("btnSearch");
			Assert.IsType<ProductSearchForm>(host.CurrentActivity);
			// A single letter is not searched: a hint appears instead of the list.
			host.Type("eSearch", "с");
			Assert.Equal("Определите условия поиска", Text(host, "lblEmptyList"));
			Assert.Null(host.Find("lvProduct"));

			host.Type("eSearch", "сыр"); // в описаниях двух роллов
			Assert.Equal(new[] { "Ролл Филадельфия", "Ролл с угрём" }, Names(host, "lvProduct"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Filter_CheckedCategoryNarrowsListAndClearRestoresIt()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenGroup(host, 2);
			host.Tap("btnFilter");
			Assert.Equal("С рыбой", Text(host, "tvFilter[0]"));
			// Checking the first category leaves only the rolls with fish.
			host.Item("lvFilter", 0);
			host.Tap("btnOk");
			Assert.Equal(new[] { "Ролл Филадельфия", "Ролл с угрём" }, Names(host, "lvProduct"));
			// первое блюдо отфильтрованного списка - с подписью группы
			host.Tap("btnFilter");
			// The second pass taps the first and second rows; the result holds only the California
			// roll, captioned with its group.
			host.Item("lvFilter", 0);
			host.Item("lvFilter", 1);
			host.Tap("btnOk");
			Assert.Equal(new[] { "Ролл Калифорния" }, Names(host, "lvProduct"));
			Assert.Equal("Роллы", Text(host, "lblCategory[0]"));

			host.Tap("btnFilter");
			// Clear removes the filter and all three rolls return.
			host.Tap("btnClear");
			Assert.Equal(3, Names(host, "lvProduct").Count);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Basket_PlusMinusRemoveClear_OrderAsksLoginWhenRequired()
	{
		await using var server = await ServerApp.StartAsync();
		// With authorization required for orders, btnOrder opens the login form for an anonymous
		// user.
		server.Store.Config["config"]["orderSendAuthorizationRequired"] = true;
		var host = TestApp.Start(server);
		try
		{
			OpenGroup(host, 2);
			host.Tap("btnPrice[0]"); // Филадельфия 390
			host.Tap("btnPrice[1]"); // Калифорния 350
			host.Tab("BasketForm");
			host.Tap("btnPlus[1]");
			// Worked sums: 390 + 350 × 2 = 1090; after minus, 390 + 350 = 740.
			Assert.Equal("1 090 ₽", Text(host, "lblSumFooter"));
			host.Tap("btnMinus[1]");
			Assert.Equal("740 ₽", Text(host, "lblSumFooter"));

			host.Tap("btnOrder");
			Assert.IsType<ProfileLoginForm>(host.CurrentActivity);
			host.Back();

			// The first long press removes only that line. The second long press offers Clear,
			// which empties the whole basket.
			host.LongItem("lvBasket", 0);
			host.Tap("btnRemove");
			Assert.Equal(new[] { "Ролл Калифорния" }, Names(host, "lvBasket"));
			host.LongItem("lvBasket", 0);
			host.Tap("btnClear");
			Assert.Equal("Корзина пуста", Text(host, "lblEmptyList"));
			Assert.Empty(DatabaseHelper.GetBasketList());
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task BasketSum_PlusMinusKeepPaidModifierInLineSum()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			OpenGroup(host, 1);
			host.Item("lvProduct", 0);
			host.Tap("vModifier[1]"); // 30 см: 450 + 150
			host.Tap("btnToBasket");
			host.Back();
			host.Tab("BasketForm");
			host.Tap("btnPlus");
			host.Tap("btnPlus");
			// Worked: (450 + 150) × 3 = 1800, and after one minus 600 × 2 = 1200. The line sum,
			// the footer and the stored Sum all include the paid size.
			Assert.Equal("1 800 ₽", Text(host, "lblSum"));
			host.Tap("btnMinus");
			Assert.Equal(("1 200 ₽", "1 200 ₽"), (Text(host, "lblSum"), Text(host, "lblSumFooter")));
			Assert.Equal(1200m, Assert.Single(DatabaseHelper.GetBasketList()).Sum);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Gifts_UnknownPromoCodeNotFound_KnownGivesGiftShownInMyGifts()
	{
		await using var server = await ServerApp.StartAsync();
		// Promo codes and the free-product row in the profile are switched on before the app
		// starts.
		server.Store.Config["config"]["promoCodeAvailable"] = true;
		server.Store.Config["config"]["menuFreeProductVisible"] = true;
		var host = TestApp.Start(server);
		try
		{
			LoginWithDishInBasket(host, server, 2, 0);
			host.Tap("btnPromoCode");
			host.Type("ePromoCode", "НЕТТАКОГО");
			host.Tap("btnOk");
			host.Tap("btnOrder");
			// Loyalty is calculated for the chosen terminal, so an unknown code shows its
			// not-found title and no discount line.
			host.Tap("btnSelfService"); // расчёт лояльности на оформлении - для выбранного ресторана
			host.Tap("btnTerminal");
			host.Item("lvTerminal", 0);
			Assert.Equal("промокод не найден", Text(host, "lblSumDiscountPromocodeTitle"));
			Assert.Null(host.Find("lblSumDiscountPromocode"));
			host.Tap("btnClose");
			host.Tap("btnPromoCode");
			host.Type("ePromoCode", "ПОДАРОК");
			host.Tap("btnOk");
			// The request log proves that the calculation call carried the code. The gift then
			// shows in the basket list.
			Assert.Contains(server.Store.Requests, r => r.PathAndQuery.Contains("bonus/calculateCheckinResult") && r.Body.Contains("\"promoCode\":\"ПОДАРОК\""));
			Assert.Equal(new[] { "Ролл Филадельфия", "Морс клюквенный" }, Names(host, "lvBasket"));

			host.Tab("MenuActivityGroup");
			host.Tap("vFreeProduct");
			var gifts = Assert.IsType<ProductListForm>(host.CurrentActivity);
			Assert.Same(gifts, ((ActivityGroup)gifts.Parent).LocalActivityManager.GetActivity(nameof(ProductListForm))); // под своим именем, не "HistoryListForm"
			Assert.Equal("МОИ ПОДАРКИ", Text(host, "btnBack"));
			Assert.Equal(new[] { "Морс клюквенный" }, Names(host, "lvProduct"));

			// подарок по промокоду бесплатен; в корзине он больше не предлагается, к оплате везде 390
			host.Tab("BasketForm");
			host.Tap("btnAddBasket");
			// Only the roll's 390 is payable, because the gift adds nothing; the server order sum
			// confirms this.
			Assert.Equal("390 ₽", Text(host, "lblPayFooter"));
			Assert.Null(host.Find("btnAddBasket"));
			host.Tap("btnOrder");
			host.Tap("btnSelfService");
			host.Tap("btnTerminal");
			host.Item("lvTerminal", 0);
			Assert.Equal("390 ₽", Text(host, "lblSumPay"));
			host.Tap("btnSendOrder");
			Assert.Equal("390 ₽", Text(host, "lblSumPay"));
			host.Tap("vCash");
			host.Tap("btnSendOrder");
			// WaitFor returns whether the condition was met, so the assertion fails if the order
			// screen never appears.
			Assert.True(host.WaitFor(() => host.Find("btnGoOrder") != null));
			Assert.Equal(390, Assert.Single(server.Store.Orders).Sum);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task Upsale_PizzaWithoutDrinkSuggestsMors_AddedToBasket()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			LoginWithDishInBasket(host, server, 1, 1);
			// A pizza without a drink makes the basket list a recommended drink under its own
			// heading before anything is added.
			Assert.Equal("Рекомендуем", Text(host, "lblCategory"));
			Assert.Equal(new[] { "Пицца Пепперони", "Морс клюквенный" }, Names(host, "lvBasket"));
			host.Tap("btnAddBasket");
			// After btnAddBasket, the drink is a real stored basket line, not just a suggestion.
			Assert.Equal(new[] { "Пицца Пепперони", "Морс клюквенный" }, DatabaseHelper.GetBasketList().Select(b => b.Product.Name));
			Assert.Null(host.Find("btnAddBasket")); // с напитком больше не предлагается
		}
		finally
		{
			host.Stop();
		}
	}
}
