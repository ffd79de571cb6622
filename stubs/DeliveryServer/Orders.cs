// Stand-in of the delivery API written from the app's calls: order checks, orders, history, table booking, opinions, reviews, push tokens.
using System.Globalization;
using System.Text.Json.Nodes;
using static DeliveryServer.Protocol;

namespace DeliveryServer;

public static partial class Api
{
	// ResultState of CheckCreateOrderResult: 0 = OK, 1 = Custom, 2 = RejectByWorkTime, 3 = RejectByMinSum, 4 = RejectByStopList
	public const int ResultOk = 0, ResultCustom = 1, ResultWorkTime = 2, ResultMinSum = 3, ResultStopList = 4;
	const decimal ActionPercent = 20;

	public record Check(JsonObject Result, int State, decimal Sum, decimal Discount, JsonObject Terminal);

	static Check Refuse(int state, string problem) =>
		new(new JsonObject { ["problem"] = problem, ["resultState"] = state }, state, 0, 0, null);

	/// <summary>Sum of the items by the menu's prices; null + problem when an item or (when creating) a required modifier is wrong</summary>
	static (decimal Sum, string Problem) ItemsSum(Call c, JsonArray items, bool create = true)
	{
		decimal sum = 0;
		foreach (var item in items.Where(i => !B(i, "isDeliveryService")))   // услугу доставки замена не назначает
		{
			var product = c.Store.Product(G(item, "id"));
			if (product == null || B(product, "isntIncludedInMenu")) return (0, $"Товар «{S(item, "name")}» не найден в меню");
			var amount = D(item, "amount");
			if (amount <= 0) return (0, $"Неверное количество товара «{S(product, "name")}»");
			var mods = A(item, "modifiers");
			decimal price = D(product, "price");
			foreach (var m in mods)
			{
				var mp = c.Store.Product(G(m, "id"));
				if (mp == null) return (0, $"Модификатор «{S(m, "name")}» не найден");
				price += D(mp, "price") * Math.Max(1, D(m, "amount"));
			}
			foreach (var gm in create ? A(product, "groupModifiers") : [])   // проверка заказа (и адреса пробным блюдом) модификаторы не требует
			{
				var children = A(gm, "childModifiers").Select(x => G(x, "modifierId")).ToHashSet();
				var count = mods.Where(m => children.Contains(G(m, "id")) || G(m, "groupId") == G(gm, "modifierId")).Sum(m => Math.Max(1, D(m, "amount")));
				var min = B(gm, "required") ? Math.Max(1, D(gm, "minAmount")) : D(gm, "minAmount");
				if (count < min || (D(gm, "maxAmount") > 0 && count > D(gm, "maxAmount")))
					return (0, $"Выберите обязательный модификатор для «{S(product, "name")}»");
			}
			sum += price * amount;
		}
		return (sum, null);
	}

	/// <summary>Promotion of the seed, per item (in the order of items): from two units of its products the cheapest one is ActionPercent cheaper;
	/// one unit of a product whose promoCodeList holds the order's promo code is a gift</summary>
	static decimal[] ItemDiscounts(Call c, JsonArray items, string promo = null)
	{
		var ids = A(c.Store.Config["actionList"]?[0], "productIdList").Select(x => Guid.Parse(x.ToString())).ToHashSet();
		var products = items.Select(i => c.Store.Product(G(i, "id"))).ToList();
		var action = Enumerable.Range(0, items.Count).Where(k => G(items[k], "id") is Guid g && ids.Contains(g)).ToList();
		var cheapest = action.Sum(k => (int)D(items[k], "amount")) >= 2 ? action.MinBy(k => D(products[k], "price")) : -1;
		return products.Select((p, k) => (k == cheapest ? Math.Round(D(p, "price") * ActionPercent / 100, 2) : 0) + (HasPromo(p, promo) ? D(p, "price") : 0)).ToArray();
	}

	static decimal ActionDiscount(Call c, JsonArray items, string promo = null) => ItemDiscounts(c, items, promo).Sum();

	/// <summary>The product's promoCodeList holds the promo code</summary>
	static bool HasPromo(JsonNode product, string promo) =>
		promo?.Trim() is { Length: > 0 } code && A(product, "promoCodeList").Any(x => string.Equals((string)x, code, StringComparison.OrdinalIgnoreCase));

	/// <summary>Discount of an order request: what the loyalty calculation gave the app (the request's discount), no more than the promotion allows</summary>
	static decimal RequestDiscount(Call c, JsonNode request) =>
		Math.Min(D(request, "discount"), ActionDiscount(c, A(request?["order"], "items"), S(request, "promoCode")));

	public static Check CheckOrder(Call c, JsonObject request, bool create = false)
	{
		var order = request?["order"];
		var items = A(order, "items");
		if (order == null || items.Count == 0) return Refuse(ResultCustom, "Корзина пуста");
		var (sum, problem) = ItemsSum(c, items, create);
		if (problem != null) return Refuse(ResultCustom, problem);

		var selfService = B(order, "isSelfService");
		JsonObject terminal;
		if (selfService)
		{
			terminal = c.Store.Terminal(G(request, "deliveryTerminalId"));
			if (terminal == null || !A(terminal, "orderTypeList").Any(x => x.ToString() == "selfservice")) return Refuse(ResultCustom, "Выберите ресторан для самовывоза");
		}
		else
		{
			var city = CityOf(c, order["address"]);
			if (StreetOf(c, city, order["address"]) == null) return Refuse(ResultCustom, "Доставка по данному адресу не осуществляется");
			var serving = c.Store.TerminalList.Where(t => A(t, "cityIdList").Any(x => x.ToString() == S(city, "id")) && A(t, "orderTypeList").Any(x => x.ToString() == "delivery")).ToList();
			terminal = serving.FirstOrDefault(t => G(t, "id") == G(request, "deliveryTerminalId")) ?? serving.FirstOrDefault();
			if (terminal == null) return Refuse(ResultCustom, "Доставка по данному адресу не осуществляется");
		}
		if (B(terminal, "isOrderProhibited")) return Refuse(ResultCustom, "Ресторан сейчас не принимает заказы");

		var now = DateTime.Now;
		var hours = A(terminal, "openingHours")[((int)now.DayOfWeek + 6) % 7];
		var minutes = now.Hour * 60 + now.Minute;
		if (hours == null || B(hours, "closed") || (!B(hours, "allDay") && (minutes < D(hours, "from") || minutes > D(hours, "to"))))
			return Refuse(ResultWorkTime, "Ресторан сейчас закрыт");

		foreach (var item in items)
			foreach (var id in new[] { G(item, "id") }.Concat(A(item, "modifiers").Select(m => G(m, "id"))))
				if (id is Guid g && c.Store.IsStopped(g, G(terminal, "id").Value))
					return Refuse(ResultStopList, $"«{S(c.Store.Product(g), "name")}» сейчас нет в наличии");

		var discount = RequestDiscount(c, request);
		var minSum = D(hours, "minSum");
		if (!selfService && sum - discount < minSum)
			return Refuse(ResultMinSum, $"Минимальная сумма заказа для доставки {minSum:0} ₽");

		var bonus = D(request, "bonus");
		var customer = c.Store.CustomerByPhone(S(order, "phone") ?? S(request["customer"], "phone"));
		if (bonus > 0 && (customer == null || customer.Balance < bonus)) return Refuse(ResultCustom, "Недостаточно бонусов для оплаты");
		if (bonus > sum - discount) return Refuse(ResultCustom, "Бонусами можно оплатить не больше суммы заказа");

		var duration = (int)D(hours, selfService ? "selfServiceDurationInMinutes" : "deliveryDurationInMinutes");
		return new Check(new JsonObject
		{
			["problem"] = null, ["resultState"] = ResultOk,
			["deliveryRestriction"] = new JsonObject { ["deliveryTerminalId"] = S(terminal, "id"), ["minSum"] = minSum, ["deliveryDurationInMinutes"] = duration },
			["customer"] = customer == null ? null : CustomerJson(customer),
			["onlinePayTest"] = true,
			["googlePayGateway"] = S(c.Store.Config["config"], "googlePayGateway"), ["googlePayMerchantId"] = S(c.Store.Config["config"], "googlePayMerchantId"),
			["deliveryDateTimeAllow"] = now.AddMinutes(duration).ToString("yyyy-MM-dd HH:mm:ss")
		}, ResultOk, sum, discount, terminal);
	}

	static JsonObject CustomerJson(Customer c) => new()
	{
		["id"] = c.Id.ToString(), ["name"] = c.Name, ["phone"] = "+" + c.Phone, ["email"] = c.Email, ["birthday"] = c.Birthday, ["sex"] = c.Sex,
		["shouldReceivePromoActionsInfo"] = c.Promo, ["balance"] = c.Balance, ["card"] = CardJson(c)
	};

	static JsonObject CardJson(Customer c) => c.CardNumber == null ? null : new JsonObject
	{
		["Id"] = c.Id.ToString(), ["Track"] = c.CardTrack, ["Number"] = c.CardNumber, ["IsActivated"] = true, ["OrganizationId"] = "0a000000-0000-4000-8000-000000000001"
	};

	static JsonObject OrderConfig => new() { ["timeoutOrderCreateFlow"] = 60, ["timeoutRequest"] = 40, ["delayGetOrderInfo"] = 2 };

	static JsonObject OrderState(OrderRecord o)
	{
		var info = (JsonObject)Copy(o.Info);
		// где курьер, видно у заказа в пути (место сообщает ресторан)
		if (o.State == "onway" && o.Courier != null) info["courierInfo"] = new JsonObject { ["location"] = Copy(o.Courier) };
		return new() { ["state"] = o.State, ["status"] = ServerStore.StatusText(o.State), ["orderInfo"] = info };
	}

	static JsonObject OrderReply(OrderRecord o)
	{
		var r = OrderState(o);
		r["orderIsChanged"] = false;
		r["onlinePayIsVoid"] = false;
		r["utstamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		r["config"] = OrderConfig;
		return Ok(r);
	}

	static OrderRecord FindOrder(Call c, string id) => Guid.TryParse(id, out var g) ? c.Store.Orders.FirstOrDefault(o => o.Id == g || o.IdempotenceKey == g.ToString()) : null;

	static JsonObject CreateOrder(Call c)
	{
		var order = c.Body["order"];
		var id = G(order, "id") ?? Guid.Empty;
		var key = c.IdempotenceKey ?? S(order, "externalId");
		var same = c.Store.Orders.FirstOrDefault(o => (key != null && o.IdempotenceKey == key) || (id != Guid.Empty && o.Id == id));
		if (same != null) return OrderReply(same);
		if (c.Store.RefuseOrders) return Envelope(ErrorError, "Касса ресторана не отвечает");

		var check = CheckOrder(c, c.Body, true);
		if (check.State != ResultOk) return Fail(S(check.Result, "problem"));
		var online = A(order, "paymentItems").Any(p => S(p["paymentType"], "code") == S(c.Store.Config["config"], "onlinePayTypeCode"));
		if (online && c.Store.FindPayment(S(c.Body, "onlinePayOrderId"), id.ToString()) is not { Paid: true, Canceled: false })
			return Fail("Онлайн-оплата заказа не подтверждена", new JsonObject { ["onlinePayIsVoid"] = true });

		var bonus = D(c.Body, "bonus");
		var phone = ServerStore.Digits(S(order, "phone") ?? S(c.Body["customer"], "phone"));
		var customer = c.Store.CustomerByPhone(phone);
		var terminal = check.Terminal;
		var duration = (int)D(check.Result["deliveryRestriction"], "deliveryDurationInMinutes");
		// заказ без id от приложения получает его externalId: по нему приложение находит заказ в своей истории
		var o = new OrderRecord
		{
			Id = id != Guid.Empty ? id : G(order, "externalId") ?? Guid.NewGuid(), Number = c.Store.NextOrderNumber(), IdempotenceKey = key, Phone = phone,
			ShortCode = $"{Random.Shared.Next(1000, 10000)}-{Random.Shared.Next(1000, 10000)}", Request = (JsonObject)Copy(c.Body),
			Sum = check.Sum - check.Discount, Bonus = bonus
		};
		var date = DateTime.TryParse(S(order, "date"), CultureInfo.InvariantCulture, out var d) && d > DateTime.Now ? d : DateTime.Now.AddMinutes(duration);
		var info = new JsonObject();
		foreach (var k in new[] { "deliveryRestaurantName", "onlinePayOrderId", "isOnlinePayConfirmed", "isManualDeliveryDate", "promoCode", "noCall", "isSelfInside", "deliveryIntervalId", "contactless" })
			if (c.Body[k] != null) info[k] = Copy(c.Body[k]);
		info["orderId"] = o.Id.ToString();
		info["customerId"] = customer?.Id.ToString();
		info["customer"] = customer != null ? CustomerJson(customer) : Copy(c.Body["customer"]);
		info["address"] = B(order, "isSelfService") ? null : Copy(order["address"]);
		info["organization"] = S(c.Store.Config["organizationInfo"], "id");
		info["sum"] = check.Sum;   // сумма без скидки: приложение показывает sum - discount
		info["discount"] = check.Discount;
		info["number"] = o.Number;
		info["status"] = ServerStore.StatusText(o.State);
		info["createdTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
		info["deliveryDate"] = date.ToString("yyyy-MM-ddTHH:mm:ss");
		info["comment"] = S(order, "comment");
		info["personsCount"] = (int)D(order, "personsCount");
		info["durationInMinutes"] = duration;
		info["items"] = Copy(order["items"]);
		info["payments"] = Copy(order["paymentItems"]) ?? new JsonArray();
		info["deliveryTerminal"] = new JsonObject { ["deliveryTerminalId"] = S(terminal, "id"), ["restaurantName"] = S(terminal, "name"), ["address"] = S(terminal, "address") };
		o.Info = info;
		c.Store.Orders.Add(o);
		if (c.Store.Verbose) Console.WriteLine($"Check of order {o.Number}: code {o.ShortCode}");
		if (bonus > 0) c.Store.AddTransaction(customer, -bonus, "Списание", $"Оплата заказа №{o.Number}");
		return OrderReply(o);
	}

	static JsonObject GetOrderInfo(Call c)
	{
		var o = FindOrder(c, c.Query.GetValueOrDefault("orderid"));
		return o == null ? Fail("Заказ не найден") : OrderReply(o);
	}

	static JsonObject GetOrderList(Call c)
	{
		var list = new JsonArray();
		var phone = ServerStore.Digits(c.Query.GetValueOrDefault("phone"));
		if (c.Confirmed && (phone == "" || phone == c.Phone))
			foreach (var o in c.Store.Orders.Where(o => o.Phone == c.Phone)) list.Add(OrderState(o));
		return Ok(new JsonObject { ["orderList"] = list });
	}

	static JsonObject BookTable(Call c)
	{
		var terminal = c.Store.Terminal(G(c.Body, "terminalId"));
		if (terminal == null || B(terminal, "isBookProhibited")) return Fail("В этом ресторане бронирование недоступно");
		if (string.IsNullOrWhiteSpace(S(c.Body, "name")) || ServerStore.Digits(S(c.Body, "phone")).Length < 10) return Fail("Укажите имя и телефон");
		var person = (int)D(c.Body, "person");
		if (person < 1 || person > 20) return Fail("Укажите число гостей от 1 до 20");
		if (!DateTime.TryParseExact(S(c.Body, "date"), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date < DateTime.Now.AddMinutes(-1))
			return Fail("Выберите время в будущем");
		c.Store.BookedTables.Add((JsonObject)Copy(c.Body));
		return Envelope(0, null, $"Стол забронирован: {S(terminal, "name")}, {date:dd.MM.yyyy HH:mm}, гостей: {person}");
	}

	static JsonObject SendDeliveryOpinion(Call c)
	{
		var o = FindOrder(c, S(c.Body, "deliveryId"));
		if (o == null) return Fail("Заказ не найден");
		var rate = D(c.Body, "rate");
		if (rate < 1 || rate > 5) return Fail("Поставьте оценку от 1 до 5");
		o.Opinion = (JsonObject)Copy(c.Body);
		return Ok();
	}

	static JsonObject SendReview(Call c)
	{
		var rate = D(c.Body, "rate");
		if (rate < 1 || rate > 5 || string.IsNullOrWhiteSpace(S(c.Body, "text"))) return Fail("Поставьте оценку и напишите отзыв");
		var r = (JsonObject)Copy(c.Body);
		r["date"] = DateTime.Now.ToString("dd.MM.yyyy");
		c.Store.Reviews.Add(r);
		return Ok();
	}

	static JsonObject UpdatePushToken(Call c)
	{
		var phone = ServerStore.Digits(S(c.Body, "phone"));
		if (phone == "") return Fail("Не указан телефон");
		if (!c.Store.PushTokens.TryGetValue(phone, out var set)) c.Store.PushTokens[phone] = set = new HashSet<string>();
		if (S(c.Body, "removeToken") is { Length: > 0 } rem) set.Remove(rem);
		if (S(c.Body, "addToken") is { Length: > 0 } add) set.Add(add);
		return Ok();
	}
}
