// Stand-in of the delivery API written from the app's calls: billing stand-ins (onlinePay and the gateways), site pages, images.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using static DeliveryServer.Protocol;

namespace DeliveryServer;

public static partial class Api
{
	/// <summary>Gateway calls are signed with the gateways' own keys: not verified here</summary>
	public static readonly string[] Gateways = ["tinkoff", "yandexkassa", "cloudpayments", "bepaid", "sberbank", "paysera", "ecommpay"];

	public static readonly Dictionary<string, Func<Call, JsonObject>> PaymentHandlers = new(StringComparer.OrdinalIgnoreCase)
	{
		["onlinePay/register"] = OnlinePayRegister,
		["onlinePay/getPaymentInfo"] = OnlinePayInfo,
		["onlinePay/cancel"] = OnlinePayCancel,
	};

	static Api()
	{
		foreach (var g in Gateways)
		{
			PaymentHandlers[g + "/register"] = c => GatewayRegister(c, g);
			PaymentHandlers[g + "/finishAuthorize"] = c => GatewayRegister(c, g);
			PaymentHandlers[g + "/orderStatus"] = c => GatewayStatus(c, g);
		}
	}

	/// <summary>The order a payment is for: OrderRequest (orderRequest/obj) or OrderInfo (orderInfo)</summary>
	static (string Id, string ExternalId, decimal Sum) PaymentOrder(Call c, JsonNode o)
	{
		var order = o?["order"];
		var sum = order != null && ItemsSum(c, A(order, "items")) is { Problem: null } s ? s.Sum - RequestDiscount(c, o) - D(o, "bonus") : D(o, "sum");
		return (S(order, "id") ?? S(o, "orderId"), S(order, "externalId"), sum > 0 ? sum : D(c.Body, "sum"));
	}

	static JsonObject GatewayConfig(Call c, Payment p) => new()
	{
		["checkPaymentUrlList"] = new JsonArray($"{c.Base}/pay/"), ["hiddenUrlList"] = new JsonArray(),
		["returnUrlDM"] = $"{c.Base}/pay/{p.Id}/success", ["failUrlDM"] = $"{c.Base}/pay/{p.Id}/fail", ["forwardUrlDM"] = $"{c.Base}/pay/{p.Id}/forward",
		["timeoutPaymentFlow"] = 600, ["timeoutRequest"] = 40
	};

	static JsonObject GatewayRegister(Call c, string gateway)
	{
		var (id, ext, sum) = PaymentOrder(c, c.Body["orderRequest"] ?? c.Body["obj"] ?? c.Body["orderInfo"]);
		if (id == null || sum <= 0) return Fail("Не удалось зарегистрировать платёж");
		var p = c.Store.Register(gateway, id, sum);
		p.ExternalId = ext;
		// страница банка замены отвечает сразу: отказ, если тест заранее не оплатил платёж
		var url = $"{c.Base}/pay/{p.Id}/{(p.Paid ? "success" : "fail")}";
		return Ok(new JsonObject
		{
			["paymentId"] = p.Id, ["invoiceId"] = p.Id, ["uid"] = p.Id, ["token"] = p.Id,
			["paymentUrl"] = url, ["formUrl"] = url, ["postData"] = $"invoiceId={p.Id}&amount={sum:0.00}",
			["config"] = GatewayConfig(c, p)
		});
	}

	static JsonObject GatewayStatus(Call c, string gateway)
	{
		var p = c.Store.FindPayment(S(c.Body, "paymentId"), S(c.Body, "paytoken"), S(c.Body, "orderId"), S(c.Body, "orderExId"), S(c.Body, "trackingId"));
		if (p == null) return Fail("Платёж не найден", new JsonObject { ["actionCode"] = 1 });
		if (!p.Paid || p.Canceled) return Envelope(ErrorError, "Платёж отклонён", null, new JsonObject { ["actionCode"] = 1, ["paymentId"] = p.Id });
		// Every paid payment reports the same fixed masked card number here, whereas a real
		// gateway reports the card that was actually used.
		return Ok(new JsonObject
		{
			["paymentId"] = p.Id, ["transactionId"] = p.Id, ["uid"] = p.Id, ["rebillId"] = null, ["recurrentToken"] = null,
			["pan"] = "430000******0777", ["actionCode"] = 0
		});
	}

	/// <summary>How long the bank page waits for an unpaid payment before declining it</summary>
	const int BankPageMs = 60_000;

	static JsonObject OnlinePayConfig => new() { ["timeoutOnlinePayFlow"] = 120, ["timeoutRequest"] = 40, ["delayGetPaymentInfo"] = 2 };

	static JsonObject OnlinePayRegister(Call c)
	{
		var (id, ext, sum) = PaymentOrder(c, c.Body["orderRequest"]);
		id = S(c.Body, "orderId") ?? id;
		if (id == null || sum <= 0) return Fail("Не удалось зарегистрировать платёж");
		var p = c.Store.Register("onlinePay", id, sum);
		p.ExternalId = ext;
		p.Request = (JsonObject)Copy(c.Body["orderRequest"]);
		return Ok(new JsonObject { ["config"] = OnlinePayConfig });
	}

	static JsonObject OnlinePayInfo(Call c)
	{
		var p = c.Store.FindPayment(c.Query.GetValueOrDefault("orderid"));
		if (p == null) return Fail("Платёж не найден");
		// страница банка (WebView) ждёт человека, пока он не отменит оплату; неоплаченный за минуту платёж банк замены отклоняет
		// (Changed неоплаченного и неотменённого платежа - время его регистрации)
		var waited = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - p.Changed > BankPageMs;
		var state = p.Canceled ? (p.Paid ? "RefundSuccess" : "PaymentCanceled") : p.Paid ? "PaymentSuccess" : waited ? "PaymentFail" : "WebView";
		p.Shown = true;
		// оплаченный заказ сервер создаёт сам из заказа, переданного при регистрации платежа
		if (state == "PaymentSuccess" && p.Request != null && FindOrder(c, p.ExternalId) == null)
		{
			var body = (JsonObject)Copy(p.Request);
			body["onlinePayOrderId"] = p.Id;
			body["isOnlinePayConfirmed"] = true;
			CreateOrder(new Call { Store = c.Store, Body = body, Query = c.Query, Phone = c.Phone, Confirmed = c.Confirmed, Base = c.Base });
		}
		return Envelope(0, null, null, new JsonObject
		{
			["state"] = state, ["paymentId"] = p.Id, ["utstamp"] = p.Changed,
			["info"] = new JsonObject { ["url"] = $"{c.Base}/pay/{p.Id}", ["postData"] = null, ["contentType"] = null, ["paymentKey"] = p.Paid ? p.Id : null, ["pan"] = p.Paid ? "430000******0777" : null },
			["config"] = OnlinePayConfig
		});
	}

	static JsonObject OnlinePayCancel(Call c)
	{
		var p = c.Store.FindPayment(S(c.Body, "orderId"));
		if (p == null) return Fail("Платёж не найден");
		p.Canceled = true;
		p.Changed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		return Ok();
	}

	// ---------------- site pages (ApiOtherWorker: news, reviews, contacts) ----------------

	public static readonly HashSet<string> SessIds = new();

	public static (string ContentType, string Body) Site(ServerStore store, string page, HttpRequest r, string form)
	{
		switch (page.Trim('/').ToLowerInvariant())
		{
			case "news": return ("application/json", ToJson(store.Config["news"]));
			case "contacts": return ("application/json", ToJson(store.Config["contacts"]));
			case "reviews":
				var list = store.Config["reviews"].AsArray().Select(x => x.DeepClone()).ToList();
				list.AddRange(store.Reviews.Select(x => (JsonNode)new JsonObject
				{
					["NAME"] = S(x, "name"), ["DATE_ACTIVE_FROM"] = S(x, "date"), ["PREVIEW_TEXT"] = S(x, "text"),
					["PROPERTIES"] = new JsonObject { ["prop_mark"] = new JsonObject { ["VALUE"] = S(x, "rate") } }
				}));
				return ("application/json", ToJson(new JsonArray(list.ToArray())));
			case "reviews/add" when r.Method == "GET":
				var sess = Guid.NewGuid().ToString("N");
				SessIds.Add(sess);
				return ("text/html", $"<html><body><form method=\"post\"><input type=\"hidden\" name=\"sessid\" id=\"sessid\" value=\"{sess}\" />" +
					"<input name=\"name\"/><input name=\"phone\"/><input name=\"rate\"/><textarea name=\"text\"></textarea></form></body></html>");
			case "reviews/add":
				var f = System.Web.HttpUtility.ParseQueryString(form ?? "");
				if (f["sessid"] == null || !SessIds.Remove(f["sessid"])) return ("application/json", "{\"success\":false,\"error\":\"sessid\"}");
				if (!int.TryParse(f["rate"], out var rate) || rate < 1 || rate > 5 || string.IsNullOrWhiteSpace(f["text"]))
					return ("application/json", "{\"success\":false,\"error\":\"fields\"}");
				store.Reviews.Add(new JsonObject { ["name"] = f["name"], ["phone"] = f["phone"], ["rate"] = rate, ["text"] = f["text"], ["date"] = DateTime.Now.ToString("dd.MM.yyyy") });
				return ("application/json", "{\"success\":true}");
			default:
				return ("text/html", $"<html><body><h1>{S(store.Config["organizationInfo"], "name")}</h1><p>{page}</p></body></html>");
		}
	}

	// ---------------- images: a tiny PNG for every imageUrl handed out ----------------

	public static byte[] Png(string name)
	{
		// Each image name gets an 8 by 8 PNG filled with one colour taken from a hash of the name,
		// instead of a real picture; the same name always gives the same colour.
		var h = name.Aggregate(17, (a, ch) => a * 31 + ch);
		byte cr = (byte)(h >> 16), cg = (byte)(h >> 8), cb = (byte)h;
		const int size = 8;
		var raw = new MemoryStream();
		for (int y = 0; y < size; y++) { raw.WriteByte(0); for (int x = 0; x < size; x++) { raw.WriteByte(cr); raw.WriteByte(cg); raw.WriteByte(cb); } }
		var z = new MemoryStream();
		using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(zs);
		var png = new MemoryStream();
		png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
		Chunk(png, "IHDR", [0, 0, 0, size, 0, 0, 0, size, 8, 2, 0, 0, 0]);
		Chunk(png, "IDAT", z.ToArray());
		Chunk(png, "IEND", []);
		return png.ToArray();
	}

	static void Chunk(Stream s, string type, byte[] data)
	{
		var t = Encoding.ASCII.GetBytes(type);
		s.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(data.Length)));
		s.Write(t);
		s.Write(data);
		uint crc = 0xFFFFFFFF;
		foreach (var b in t.Concat(data))
		{
			crc ^= b;
			for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
		}
		s.Write(BitConverter.GetBytes(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(~crc)));
	}
}
