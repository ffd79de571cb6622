// Stand-in of the delivery API written from the app's calls: bonus/... (login by code, customer, card, loyalty, transactions).
using System.Globalization;
using System.Text.Json.Nodes;
using static DeliveryServer.Protocol;

namespace DeliveryServer;

public static partial class Api
{
	static JsonObject Activation(Call c)
	{
		var phone = ServerStore.Digits(S(c.Body, "phone"));
		if (phone.Length < 11) return Fail("Неверный номер телефона");
		c.Store.NewCode(phone);
		// звонков и телеграма у замены нет: код всегда уходит по SMS
		return Ok(new JsonObject { ["type"] = "sms", ["phoneWaitCall"] = null, ["token"] = c.Store.IssueToken(phone, false), ["timeoutFlow"] = 120 });
	}

	static JsonObject CheckCode(Call c)
	{
		var phone = ServerStore.Digits(S(c.Body, "phone"));
		var password = S(c.Body, "password");
		if (string.IsNullOrEmpty(password))
			return B(c.Body, "isCall") ? Envelope(ErrorNotAuthorization, "Звонок не поступал") : Fail("Введите код");
		switch (c.Store.TakeCode(phone, password))
		{
			case false: return Fail("Неверный код");
			case null: return Fail("Код устарел, запросите новый", new JsonObject { ["isAbort"] = true });
		}
		var customer = c.Store.CustomerByPhone(phone);
		if (customer == null) c.Store.Customers[phone] = customer = new Customer { Phone = phone };
		return Encrypted(new JsonObject
		{
			["bonusSystem"] = "internal", ["isWaitCall"] = false, ["isAbort"] = false,
			["token"] = c.Store.IssueToken(phone, true), ["refreshToken"] = c.Store.IssueRefreshToken(phone)
		});
	}

	/// <summary>The customer of the caller's confirmed token, when it matches the phone asked for</summary>
	static Customer Own(Call c, string phone = null)
	{
		if (!c.Confirmed || c.Phone == null) return null;
		var p = ServerStore.Digits(phone);
		return p != "" && p != c.Phone ? null : c.Store.CustomerByPhone(c.Phone);
	}

	static JsonArray Wallets(Customer c) => new(new JsonObject
	{
		["programType"] = 0, ["code"] = "BONUS", ["holdCode"] = null, ["name"] = "Бонусы", ["sum"] = c.Balance,
		["walletList"] = new JsonArray(new JsonObject { ["walletId"] = c.Id.ToString(), ["sum"] = c.Balance })
	});

	static JsonObject GetCustomer(Call c)
	{
		var customer = Own(c, S(c.Body, "phone"));
		if (customer == null) return Encrypted(null, ErrorNotAuthorization, "Клиент не авторизован");
		return Encrypted(new JsonObject
		{
			["id"] = customer.Id.ToString(), ["name"] = customer.Name, ["phone"] = "+" + customer.Phone, ["email"] = customer.Email,
			["sex"] = customer.Sex, ["birthday"] = customer.Birthday, ["card"] = CardJson(customer), ["balance"] = customer.Balance,
			["bonusRankName"] = "Базовый", ["bonusRankPercent"] = ServerStore.AccrualPercent, ["shouldReceivePromoActionsInfo"] = customer.Promo,
			["walletBalanceList"] = Wallets(customer),
			["fcmTokenList"] = new JsonArray(c.Store.PushTokens.GetValueOrDefault(customer.Phone)?.Select(t => (JsonNode)t).ToArray() ?? [])
		});
	}

	static JsonObject CustomerUpdate(Call c)
	{
		var customer = Own(c, S(c.Body, "phone"));
		if (customer == null) return Encrypted(null, ErrorNotAuthorization, "Клиент не авторизован");
		if (B(c.Body, "isDelete"))
		{
			c.Store.Customers.Remove(customer.Phone);
			c.Store.RevokePhone(customer.Phone);
			return Encrypted(new JsonObject { ["customerId"] = customer.Id.ToString() });
		}
		var birthday = S(c.Body, "birthday");
		if (!string.IsNullOrEmpty(birthday) && !DateTime.TryParseExact(birthday, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
			return Encrypted(null, ErrorError, "Неверная дата рождения");
		customer.Name = S(c.Body, "name") ?? customer.Name;
		customer.Email = S(c.Body, "email") ?? customer.Email;
		customer.Birthday = string.IsNullOrEmpty(birthday) ? customer.Birthday : birthday;
		customer.Sex = (int)D(c.Body, "sex");
		customer.Promo = B(c.Body, "shouldReceivePromoActionsInfo");
		return Encrypted(new JsonObject { ["customerId"] = customer.Id.ToString(), ["walletBalanceList"] = Wallets(customer) });
	}

	static JsonObject AddCustomerCard(Call c)
	{
		var customer = Own(c, S(c.Body, "phone"));
		if (customer == null) return Encrypted(null, ErrorNotAuthorization, "Клиент не авторизован");
		var number = ServerStore.Digits(S(c.Body, "cardNumber"));
		if (number != "" && c.Store.Customers.Values.Any(x => x != customer && x.CardNumber == number))
			return Encrypted(new JsonObject { ["problem"] = "Карта уже привязана к другому клиенту" }, ErrorError, "Карта уже привязана к другому клиенту");
		if (number == "" && customer.CardNumber == null) number = "2" + Random.Shared.NextInt64(100000000000, 999999999999);
		if (number != "") { customer.CardNumber = number; customer.CardTrack = ";" + number + "=0000?"; }
		return Encrypted(new JsonObject { ["cardNumber"] = customer.CardNumber, ["cardTrack"] = customer.CardTrack, ["problem"] = null });
	}

	static JsonObject CalculateCheckinResult(Call c)
	{
		var items = A(c.Body?["order"], "items");
		var (sum, problem) = ItemsSum(c, items);
		if (problem != null) return Encrypted(null, ErrorError, problem);
		var customer = Own(c, S(c.Body["order"], "phone"));
		var discount = ActionDiscount(c, items);
		var action = c.Store.Config["actionList"]?[0];
		var programs = new JsonArray();
		// подарки по промокоду: блюда, у которых этот код в promoCodeList; код, которого не знает ни одно блюдо, не возвращается
		// подарок предлагается, пока его нет в корзине (бесплатна одна штука)
		var promo = S(c.Body, "promoCode")?.Trim();
		var discounts = ItemDiscounts(c, items, promo);
		var promoDiscount = discounts.Sum() - discount;
		var gifts = c.Store.Products.Where(p => HasPromo(p, promo)).ToList();
		var offered = gifts.Where(p => !items.Any(i => G(i, "id") == G(p, "id"))).ToList();
		if (offered.Count > 0)
			programs.Add(new JsonObject
			{
				["programId"] = null, ["name"] = $"Подарок по промокоду {promo}", ["discounts"] = new JsonArray(), ["upsales"] = new JsonArray(),
				["freeProducts"] = new JsonArray(new JsonObject { ["sourceActionId"] = null, ["descriptionForUser"] = $"Подарок по промокоду {promo}", ["productCodes"] = new JsonArray(offered.Select(p => (JsonNode)S(p, "code")).ToArray()) })
			});
		// рекомендации программы по правилам upsaleList: блюдо группы ifGroupId в корзине и ни одного из группы unlessGroupId
		var groups = items.Select(i => G(c.Store.Product(G(i, "id")), "parentGroup")).ToHashSet();
		var upsales = A(action, "upsaleList").Where(u => groups.Contains(G(u, "ifGroupId")) && !groups.Contains(G(u, "unlessGroupId")))
			.Select(u => (JsonNode)new JsonObject { ["sourceActionId"] = S(action, "id"), ["suggestionText"] = S(u, "suggestionText"), ["productCodes"] = new JsonArray(S(u, "productCode")) }).ToArray();
		if (discount > 0 || upsales.Length > 0)
			programs.Add(new JsonObject
			{
				["programId"] = S(action, "id"), ["name"] = S(action, "name"),
				["discounts"] = discount > 0 ? new JsonArray(new JsonObject { ["orderItemId"] = null, ["productCode"] = null, ["productName"] = S(action, "name"), ["discountSum"] = discount, ["comment"] = S(action, "description") }) : new JsonArray(),
				["upsales"] = new JsonArray(upsales), ["freeProducts"] = new JsonArray()
			});
		// скидка стоит на позициях: из них приложение берёт скидку заказа
		var list = (JsonArray)Copy(items);
		for (var k = 0; k < list.Count; k++) list[k]["discount"] = discounts[k];
		return Encrypted(new JsonObject
		{
			["availablePaymentList"] = customer == null ? new JsonArray() : Wallets(customer),
			["loyatyResult"] = new JsonObject { ["programResults"] = programs },
			["maxPaymentSum"] = customer == null ? 0 : Math.Min(customer.Balance, sum - discount - promoDiscount),
			// discountSum - без скидки по промокоду: приложение вычитает обе суммы
			["discountSum"] = discount, ["discountSumByPromoCode"] = promoDiscount,
			["orderItemList"] = list, ["promoCode"] = gifts.Count > 0 ? promo : null, ["hintList"] = new JsonArray()
		});
	}

	static JsonObject CheckinOrder(Call c)
	{
		var customer = Own(c, S(c.Body, "phone"));
		if (customer == null) return Fail("Войдите, чтобы привязать чек");
		var o = c.Store.Orders.FirstOrDefault(x => x.ShortCode == S(c.Body, "shortCode")?.Trim());
		if (o == null) return Fail("Чек с таким кодом не найден");
		if (o.Phone != customer.Phone && c.Store.CustomerByPhone(o.Phone) != null) return Fail("Чек уже привязан к другому клиенту");
		o.Phone = customer.Phone;
		c.Store.Accrue(o);
		return Envelope(0, null, $"Заказ №{o.Number} привязан к вашей карте", new JsonObject { ["number"] = o.Number });
	}

	static JsonObject GetBonusTransaction(Call c)
	{
		var customer = Own(c, c.Query.GetValueOrDefault("phone"));
		if (customer == null) return Encrypted(null, ErrorNotAuthorization, "Клиент не авторизован");
		DateTime.TryParseExact(c.Query.GetValueOrDefault("datefrom"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from);
		if (!DateTime.TryParseExact(c.Query.GetValueOrDefault("dateto"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)) to = DateTime.MaxValue.Date.AddDays(-1);
		var list = customer.Transactions.Where(t => DateTime.Parse(S(t, "date"), CultureInfo.InvariantCulture) is var d && d >= from && d < to.AddDays(1))
			.OrderByDescending(t => S(t, "date")).Select(t => (JsonNode)Copy(t)).ToArray();
		return Encrypted(new JsonObject { ["bonusTransactionList"] = new JsonArray(list) });
	}
}
