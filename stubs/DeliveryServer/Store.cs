// Stand-in of the delivery API written from the app's calls: seed data and the state kept in memory from what the app sends.
using System.Text.Json.Nodes;

namespace DeliveryServer;

public record ReceivedRequest(string Method, string PathAndQuery, string Body, DateTime Time);

public class Customer
{
	public Guid Id = Guid.NewGuid();
	public string Phone, Name, Email, Birthday, CardNumber, CardTrack;
	public int Sex;
	public bool Promo = true;
	public decimal Balance;
	public List<JsonObject> Transactions = new();
}

public class OrderRecord
{
	public Guid Id;
	public string Number, State = "new", ShortCode, IdempotenceKey, Phone;
	public JsonObject Request, Info, Opinion;
	/// <summary>The courier's position the restaurant reported last (latitude, longitude, accuracy, date)</summary>
	public JsonObject Courier;
	public decimal Sum, Bonus;
	public bool Accrued;
}

public class Payment
{
	public string Id, Gateway, OrderId, ExternalId;
	public decimal Sum;
	public bool Paid, Canceled, Shown;
	public JsonObject Request;
	/// <summary>Unix ms of the last change (the app's tstamp)</summary>
	public double Changed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>State of the server; the public methods marked "test" are the in-process calls tests use</summary>
public class ServerStore
{
	public readonly object Lock = new();
	public JsonObject Config, Cities, Terminals, Nomenclature;
	public int SmtpPort;
	/// <summary>Print each call on the console (command-line start)</summary>
	public bool Verbose;
	public readonly Dictionary<string, int> Revisions = new();

	readonly Dictionary<string, (string Phone, bool Confirm, DateTime Expires)> tokens = new();
	readonly Dictionary<string, string> refreshTokens = new();
	readonly Dictionary<string, (string Code, int Fails)> codes = new();
	public readonly Dictionary<string, Customer> Customers = new();
	public readonly Dictionary<string, HashSet<string>> PushTokens = new();
	public readonly List<OrderRecord> Orders = new();
	public readonly List<Payment> Payments = new();
	public readonly List<JsonObject> Reviews = new(), BookedTables = new(), Errors = new();
	public readonly List<ReceivedRequest> Requests = new();
	public readonly List<string> Mails = new();
	public string LastSmsPhone, LastSmsCode;
	/// <summary>Test (or --refuse-orders): the restaurant's cash desk does not answer, createOrder is refused with no message for the person</summary>
	public bool RefuseOrders;
	public const int TokenLifeMinutes = 30;
	public const decimal AccrualPercent = 5;
	int orderNumber = 1000;
	bool payNext;

	public ServerStore()
	{
		Config = Load("config.json");
		Cities = Load("cities.json");
		Terminals = Load("terminals.json");
		Nomenclature = Load("nomenclature.json");
		foreach (var k in new[] { "cityList", "streetList", "nomenclature", "terminalList", "organizationInfo", "stopList", "paymentTypeList", "workBreakList", "actionList", "deliveryIntervalList" })
			Revisions[k] = 1;
	}

	static JsonObject Load(string name)
	{
		using var s = typeof(ServerStore).Assembly.GetManifestResourceStream("data/" + name);
		return (JsonObject)JsonNode.Parse(s, null, new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip });
	}

	public static string Digits(string phone) => new string((phone ?? "").Where(char.IsDigit).ToArray());

	// ---------------- tokens and login codes ----------------

	public string IssueToken(string phone, bool confirm)
	{
		var t = Protocol.MakeToken(phone == null ? null : "+" + Digits(phone), confirm, TokenLifeMinutes);
		tokens[t] = (phone == null ? null : Digits(phone), confirm, DateTime.UtcNow.AddMinutes(TokenLifeMinutes));
		return t;
	}

	/// <summary>Phone (digits) and confirmation of a live token; null when unknown or stale</summary>
	public (string Phone, bool Confirm)? CheckToken(string token) =>
		token != null && tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? (t.Phone, t.Confirm) : null;

	public string IssueRefreshToken(string phone)
	{
		var r = Guid.NewGuid().ToString("N");
		refreshTokens[r] = Digits(phone);
		return r;
	}

	public string PhoneOfRefreshToken(string r) => r != null && refreshTokens.TryGetValue(r, out var p) ? p : null;

	public void RevokePhone(string phone)
	{
		foreach (var k in tokens.Where(x => x.Value.Phone == phone).Select(x => x.Key).ToList()) tokens.Remove(k);
		foreach (var k in refreshTokens.Where(x => x.Value == phone).Select(x => x.Key).ToList()) refreshTokens.Remove(k);
	}

	public string NewCode(string phone)
	{
		var code = Random.Shared.Next(0, 10000).ToString("D4");
		codes[Digits(phone)] = (code, 0);
		LastSmsPhone = "+" + Digits(phone);
		LastSmsCode = code;
		Console.WriteLine($"SMS to {LastSmsPhone}: {code}");
		return code;
	}

	/// <summary>true = right code (spent); false = wrong; null = wrong three times, code dropped</summary>
	public bool? TakeCode(string phone, string code)
	{
		var p = Digits(phone);
		if (!codes.TryGetValue(p, out var c)) return null;
		if (c.Code == code) { codes.Remove(p); return true; }
		if (c.Fails >= 2) { codes.Remove(p); return null; }
		codes[p] = (c.Code, c.Fails + 1);
		return false;
	}

	// ---------------- catalog ----------------

	public IEnumerable<JsonObject> Products => Nomenclature["productList"].AsArray().Cast<JsonObject>();
	public JsonObject Product(Guid? id) => Products.FirstOrDefault(p => Api.G(p, "id") == id);
	public IEnumerable<JsonObject> TerminalList => Terminals["terminalList"].AsArray().Cast<JsonObject>();
	public JsonObject Terminal(Guid? id) => TerminalList.FirstOrDefault(t => Api.G(t, "id") == id);
	public IEnumerable<JsonObject> CityList => Cities["cityList"].AsArray().Cast<JsonObject>();

	public bool IsStopped(Guid productId, Guid terminalId) => Terminals["stopList"].AsArray().Cast<JsonObject>()
		.Any(s => Api.G(s, "productId") == productId && (Api.G(s, "terminalId") == terminalId || Api.G(s, "terminalId") == Guid.Empty) && Api.D(s, "balance") <= 0);

	public string NextOrderNumber() => (++orderNumber).ToString();

	public Customer CustomerByPhone(string phone) => Customers.TryGetValue(Digits(phone), out var c) ? c : null;

	public void AddTransaction(Customer c, decimal sum, string name, string description)
	{
		c.Balance += sum;
		c.Transactions.Add(new JsonObject
		{
			["walletName"] = "Бонусы", ["name"] = name, ["description"] = description, ["sum"] = sum, ["measure"] = "Б",
			["date"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
		});
	}

	public static string StatusText(string state) => state switch
	{
		"new" => "Новый", "cooking" => "Готовится", "onway" => "В пути", "completed" => "Доставлен",
		"canceled" => "Отменён", "pending" => "Обрабатывается", _ => state
	};

	// ---------------- payments ----------------

	public Payment Register(string gateway, string orderId, decimal sum)
	{
		var p = new Payment { Id = Guid.NewGuid().ToString("N"), Gateway = gateway, OrderId = orderId, Sum = sum, Paid = payNext };
		payNext = false;
		Payments.Add(p);
		return p;
	}

	public Payment FindPayment(params string[] ids) =>
		Payments.LastOrDefault(p => ids.Any(i => !string.IsNullOrEmpty(i) && new[] { p.Id, p.OrderId, p.ExternalId }.Contains(i, StringComparer.OrdinalIgnoreCase)));

	// ---------------- test calls (in-process only) ----------------

	/// <summary>Test: mark the payment (by payment id or order id) paid</summary>
	public bool MarkPaymentPaid(string paymentOrOrderId)
	{
		lock (Lock)
		{
			var p = FindPayment(paymentOrOrderId);
			if (p == null) return false;
			p.Paid = true;
			p.Changed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
			return true;
		}
	}

	/// <summary>Test: the next payment registered (by any gateway or onlinePay) counts as paid</summary>
	public void PayNextPayment() { lock (Lock) payNext = true; }

	/// <summary>Test: move an order to a state (new, cooking, onway, completed, canceled); completed accrues bonuses</summary>
	public bool SetOrderState(Guid orderId, string state)
	{
		lock (Lock)
		{
			var o = Orders.FirstOrDefault(x => x.Id == orderId);
			if (o == null) return false;
			o.State = state;
			o.Info["status"] = StatusText(state);
			if (state == "completed") { o.Info["closeTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"); Accrue(o); }
			if (state == "canceled") o.Info["cancelTime"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			return true;
		}
	}

	/// <summary>Test (or "courier ORDER-ID LAT LNG" in the console): the restaurant reports where the order's courier is</summary>
	public bool SetCourierLocation(Guid orderId, double latitude, double longitude)
	{
		lock (Lock)
		{
			var o = Orders.FirstOrDefault(x => x.Id == orderId);
			if (o == null) return false;
			o.Courier = new JsonObject { ["latitude"] = latitude, ["longitude"] = longitude, ["accuracy"] = 0, ["date"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") };
			return true;
		}
	}

	internal void Accrue(OrderRecord o)
	{
		var c = CustomerByPhone(o.Phone);
		if (o.Accrued || o.State != "completed" || c == null) return;
		o.Accrued = true;
		var sum = Math.Floor((o.Sum - o.Bonus) * AccrualPercent / 100);
		if (sum > 0) AddTransaction(c, sum, "Начисление", $"Заказ №{o.Number}");
	}

	/// <summary>Test: the login code last sent (optionally for a phone)</summary>
	public string GetLastSmsCode(string phone = null)
	{
		lock (Lock) return phone == null || Digits(phone) == Digits(LastSmsPhone) ? LastSmsCode : null;
	}

	/// <summary>Test: every token issued so far turns stale (the app must get a new one)</summary>
	public void ExpireTokens() { lock (Lock) tokens.Clear(); }

	/// <summary>Test: snapshot of the requests received</summary>
	public List<ReceivedRequest> GetRequests() { lock (Lock) return Requests.ToList(); }

	/// <summary>Test: snapshot of the mails received by the SMTP end</summary>
	public List<string> GetMails() { lock (Mails) return Mails.ToList(); }

	/// <summary>Test: the order kept for an id</summary>
	public OrderRecord GetOrder(Guid orderId) { lock (Lock) return Orders.FirstOrDefault(o => o.Id == orderId); }
}
