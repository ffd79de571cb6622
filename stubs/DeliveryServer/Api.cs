// Stand-in of the delivery API written from the app's calls: the /api/1/... endpoints (catalog, orders, bonus card, reviews).
using System.Globalization;
using System.Text.Json.Nodes;
using static DeliveryServer.Protocol;

namespace DeliveryServer;

/// <summary>One call: body, raw query, the caller's token</summary>
public class Call
{
	public ServerStore Store;
	public JsonObject Body;
	public Dictionary<string, string> Query;
	public string Phone;          // digits of the token's phone (null for an anonymous token)
	public bool Confirmed;
	public string IdempotenceKey;
	public string Base;
}

public static partial class Api
{
	// ---------------- JSON helpers ----------------

	public static string S(JsonNode n, string k) => n?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : n?[k]?.ToString();
	public static decimal D(JsonNode n, string k) => decimal.TryParse(n?[k]?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
	public static bool B(JsonNode n, string k) => n?[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
	public static Guid? G(JsonNode n, string k) => Guid.TryParse(S(n, k), out var g) ? g : null;
	public static JsonArray A(JsonNode n, string k) => n?[k] as JsonArray ?? new JsonArray();
	static JsonNode Copy(JsonNode n) => n?.DeepClone();
	static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

	public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new(StringComparer.OrdinalIgnoreCase)
	{
		["getToken"] = GetToken,
		["getConfig"] = c => Ok(new JsonObject { ["config"] = ConfigFor(c) }),
		["getCityList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["cityList"], ["cityList"] = Copy(c.Store.Cities["cityList"]) }),
		["getStreetList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["streetList"], ["streetList"] = Copy(c.Store.Cities["streetList"]) }),
		["getNomenclature"] = c => Ok(new JsonObject
		{
			["revision"] = c.Store.Revisions["nomenclature"],
			["nomenclature"] = new JsonObject
			{
				["departmentList"] = Copy(c.Store.Nomenclature["departmentList"]), ["groupList"] = Copy(c.Store.Nomenclature["groupList"]),
				["productList"] = Copy(c.Store.Nomenclature["productList"])
			}
		}),
		["getTerminalList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["terminalList"], ["terminalList"] = Copy(c.Store.Terminals["terminalList"]) }),
		["getActionList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["actionList"], ["actionList"] = Copy(c.Store.Config["actionList"]) }),
		["getOrganizationInfo"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["organizationInfo"], ["organizationInfo"] = Copy(c.Store.Config["organizationInfo"]) }),
		["getStopList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["stopList"], ["stopList"] = Copy(c.Store.Terminals["stopList"]) }),
		["getPaymentTypeList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["paymentTypeList"], ["paymentTypeList"] = Copy(c.Store.Terminals["paymentTypeList"]) }),
		["getWorkBreakList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["workBreakList"], ["workBreakList"] = new JsonArray(), ["serverTime"] = Now }),
		["getDeliveryIntervalList"] = c => Ok(new JsonObject { ["revision"] = c.Store.Revisions["deliveryIntervalList"], ["deliveryIntervalList"] = Copy(c.Store.Terminals["deliveryIntervalList"]), ["serverTime"] = Now }),
		["checkAddress"] = CheckAddress,
		["getAddressByLocation"] = GetAddressByLocation,
		["checkCreateOrder"] = c => Ok(new JsonObject { ["checkResult"] = CheckOrder(c, c.Body).Result }),
		["createOrder"] = CreateOrder,
		["createOrder2"] = CreateOrder,
		["getOrderInfo"] = GetOrderInfo,
		["getOrderInfo2"] = GetOrderInfo,
		["getOrderList"] = GetOrderList,
		["bookTable"] = BookTable,
		["getSurveyList"] = c => FindOrder(c, c.Query.GetValueOrDefault("orderid")) == null ? Fail("Заказ не найден")
			: Ok(new JsonObject { ["surveyList"] = Copy(c.Store.Config["surveyList"]) }),
		["sendDeliveryOpinion"] = SendDeliveryOpinion,
		["sendReview"] = SendReview,
		["sendError"] = c => { c.Store.Errors.Add(c.Body); return Ok(); },
		["updatePushToken"] = UpdatePushToken,
		["bonus/activation"] = Activation,
		["bonus/checkCode"] = CheckCode,
		["bonus/getCustomer"] = GetCustomer,
		["bonus/customerUpdate"] = CustomerUpdate,
		["bonus/addCustomerCardNew"] = AddCustomerCard,
		["bonus/calculateCheckinResult"] = CalculateCheckinResult,
		["bonus/checkinOrder"] = CheckinOrder,
		["bonus/getBonusTransaction"] = GetBonusTransaction,
	};

	// ---------------- token, config ----------------

	static JsonObject GetToken(Call c)
	{
		if (string.IsNullOrEmpty(S(c.Body, "login"))) return Fail("Не указан логин");
		var refresh = S(c.Body, "refreshToken");
		var phone = c.Store.PhoneOfRefreshToken(refresh);
		return Ok(new JsonObject
		{
			["token"] = c.Store.IssueToken(phone, phone != null),
			["refreshToken"] = phone != null ? refresh : null,
			["requestTimeout"] = 60
		});
	}

	static JsonObject ConfigFor(Call c)
	{
		var config = (JsonObject)Copy(c.Store.Config["config"]);
		var rev = new JsonObject();
		foreach (var kv in c.Store.Revisions) rev[kv.Key] = kv.Value;
		config["revisionServer"] = rev;
		// почта для запасной отправки заказа: SMTP-приёмник этого сервера
		var smtp = new JsonArray(new JsonObject
		{
			["email"] = "app@delivery.example", ["user"] = "app", ["pass"] = "app-mail", ["host"] = "127.0.0.1", ["port"] = c.Store.SmtpPort, ["ssl"] = false
		});
		config["emailOrderFromEncrypt"] = Encrypt(B64(ToJson(smtp)), new string("EMAIL_ORDER_DECRYPT_KEY_PLACEHOLDER".Reverse().ToArray()));
		return config;
	}

	// ---------------- addresses ----------------

	static JsonObject CityOf(Call c, JsonNode address)
	{
		var id = G(address, "cityId");
		var name = S(address, "city");
		return c.Store.CityList.FirstOrDefault(x => G(x, "id") == id)
			?? c.Store.CityList.FirstOrDefault(x => name != null && string.Equals(S(x, "name"), name.Trim(), StringComparison.OrdinalIgnoreCase));
	}

	static JsonObject StreetOf(Call c, JsonObject city, JsonNode address)
	{
		if (city == null) return null;
		var streets = c.Store.Cities["streetList"].AsArray().FirstOrDefault(x => G(x, "cityId") == G(city, "id"))?["streetList"]?.AsArray().Cast<JsonObject>() ?? [];
		var id = G(address, "streetId");
		var name = S(address, "street")?.Trim();
		return streets.FirstOrDefault(s => id != null && G(s, "id") == id)
			?? streets.FirstOrDefault(s => name != null && string.Equals(S(s, "name"), name, StringComparison.OrdinalIgnoreCase));
	}

	static JsonObject CheckAddress(Call c)
	{
		var city = CityOf(c, c.Body);
		var ok = StreetOf(c, city, c.Body) != null && !string.IsNullOrWhiteSpace(S(c.Body, "home"));
		return Envelope(0, null, ok ? null : city == null ? "В этот город доставка не осуществляется" : "Доставка по этому адресу не осуществляется",
			new JsonObject { ["checkResult"] = ok });
	}

	const double HouseNearMeters = 300;

	/// <summary>The seed's house nearest to the point (within HouseNearMeters): its city, street and number</summary>
	static JsonObject GetAddressByLocation(Call c)
	{
		double lat = (double)D(c.Body, "latitude"), lon = (double)D(c.Body, "longitude");
		double Meters(JsonNode h) => 111_200 * Math.Sqrt(Math.Pow((double)D(h, "latitude") - lat, 2) + Math.Pow(((double)D(h, "longitude") - lon) * Math.Cos(lat * Math.PI / 180), 2));
		var (street, house) = c.Store.Cities["streetList"].AsArray().SelectMany(x => A(x, "streetList")).SelectMany(s => A(s, "houses").Select(h => (s, h)))
			.MinBy(x => Meters(x.h));
		if (house == null || Meters(house) > HouseNearMeters) return Envelope(ErrorError, "Адрес не найден");
		var city = c.Store.CityList.First(x => G(x, "id") == G(street, "cityId"));
		return Ok(new JsonObject
		{
			["address"] = new JsonObject
			{
				["city"] = S(city, "name"), ["cityId"] = S(city, "id"), ["street"] = S(street, "name"), ["streetId"] = S(street, "id"),
				["home"] = S(house, "home"), ["location"] = new JsonObject { ["latitude"] = lat, ["longitude"] = lon, ["accuracy"] = 0 }
			}
		});
	}
}
