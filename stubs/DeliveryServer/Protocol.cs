// Stand-in of the delivery API written from the app's calls: the wire protocol (signatures, encrypted payloads, tokens, envelope).
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeliveryServer;

public static class Protocol
{
	/// <summary>Shared secret of AppConfig.Delivery.SecretKey</summary>
	public const string Secret = "alvavio-delivery-secret-2024";

	public const int ErrorSuccess = 0, ErrorError = 1, ErrorNotAuthorization = 2, ErrorAuthNeedUpdate = 3, ErrorAuth = 9999;

	public static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	/// <summary>Base64(HMACSHA256(UTF8(key), UTF8(data))) — UtilShared.SignString</summary>
	public static string Sign(string key, string data) =>
		Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data)));

	/// <summary>UtilShared.SignRequest(requestHeaders, body)</summary>
	public static string SignRequest(string requestHeaders, string body) => Sign(Secret, requestHeaders + (body ?? ""));

	/// <summary>The signed string: METHOD\nhost+path+query\nversion</summary>
	public static string RequestHeaders(HttpRequest r) =>
		$"{r.Method}\n{r.Host.Value}{r.PathBase}{r.Path}{r.QueryString.Value}\n{r.Headers["SignatureVersion"]}";

	static byte[] AesKey(string key) => SHA256.HashData(Encoding.UTF8.GetBytes(key));

	/// <summary>Base64(IV + AES-256-CBC(PKCS7)), key = SHA256(UTF8(key)) — the counterpart of UtilShared.Decrypt</summary>
	public static string Encrypt(string plain, string key = Secret)
	{
		using var aes = Aes.Create();
		aes.Key = AesKey(key);
		aes.GenerateIV();
		var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV, PaddingMode.PKCS7);
		return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
	}

	public static string Decrypt(string data, string key = Secret)
	{
		var bytes = Convert.FromBase64String(data);
		using var aes = Aes.Create();
		aes.Key = AesKey(key);
		return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16), PaddingMode.PKCS7));
	}

	public static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

	public static string UnB64(string s)
	{
		s = s.Replace('-', '+').Replace('_', '/');
		while (s.Length % 4 != 0) s += "=";
		return Encoding.UTF8.GetString(Convert.FromBase64String(s));
	}

	/// <summary>Token a.b.c: b = base64 JSON {life (minutes, as the app's cache reads it), phone, isConfirm}, c = HMAC of a.b</summary>
	public static string MakeToken(string phone, bool isConfirm, int lifeMinutes)
	{
		var a = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}");
		var payload = new JsonObject { ["life"] = lifeMinutes, ["phone"] = phone, ["isConfirm"] = isConfirm, ["jti"] = Guid.NewGuid().ToString("N") };
		var b = B64(payload.ToJsonString(Json));
		return $"{a}.{b}.{Sign(Secret, a + "." + b)}";
	}

	/// <summary>Payload of a token signed by this server, or null</summary>
	public static JsonObject ReadToken(string token)
	{
		var parts = token?.Split('.');
		if (parts == null || parts.Length != 3 || Sign(Secret, parts[0] + "." + parts[1]) != parts[2]) return null;
		try { return JsonNode.Parse(UnB64(parts[1])) as JsonObject; } catch { return null; }
	}

	/// <summary>Envelope {errorCode, errorMessage, displayMessage, ...payload}</summary>
	public static JsonObject Envelope(int errorCode, string errorMessage = null, string displayMessage = null, JsonObject payload = null)
	{
		var o = new JsonObject { ["errorCode"] = errorCode, ["errorMessage"] = errorMessage, ["displayMessage"] = displayMessage };
		if (payload != null)
			foreach (var kv in payload.ToList()) { payload.Remove(kv.Key); o[kv.Key] = kv.Value; }
		return o;
	}

	public static JsonObject Ok(JsonObject payload = null) => Envelope(ErrorSuccess, null, null, payload);
	public static JsonObject Fail(string message, JsonObject payload = null) => Envelope(ErrorError, message, message, payload);

	/// <summary>Bonus replies: outer envelope with `data` = encrypted inner JSON (which again carries errorCode)</summary>
	public static JsonObject Encrypted(JsonObject inner, int innerError = ErrorSuccess, string innerMessage = null)
	{
		var i = Envelope(innerError, innerMessage, innerMessage, inner);
		return Ok(new JsonObject { ["data"] = Encrypt(i.ToJsonString(Json)) });
	}

	public static string ToJson(JsonNode n) => n?.ToJsonString(Json) ?? "null";
}
