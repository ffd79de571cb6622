// Stand-in of the delivery API written from the app's calls: start (command line or in-process for tests), request pipeline, SMTP end.
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using SmtpServer;
using SmtpServer.Storage;
using static DeliveryServer.Protocol;

namespace DeliveryServer;

/// <summary>A running server: its base URL, its store (test calls) and Stop</summary>
public sealed class ServerHandle : IAsyncDisposable
{
	internal WebApplication App;
	internal CancellationTokenSource SmtpStop;
	public string BaseUrl { get; internal set; }
	public int SmtpPort { get; internal set; }
	public ServerStore Store { get; internal set; }

	public async Task StopAsync()
	{
		if (SmtpStop.IsCancellationRequested) return;
		SmtpStop.Cancel();
		await App.StopAsync();
		await App.DisposeAsync();
	}

	public ValueTask DisposeAsync() => new(StopAsync());
}

public static class ServerApp
{
	public static async Task Main(string[] args)
	{
		var h = await StartAsync(0, args);
		h.Store.Verbose = true;
		h.Store.RefuseOrders = args.Contains("--refuse-orders");
		// the brand's settings as its admin sets them: --config name=JSON value (e.g. orderTypeRequired=true)
		for (int i = 0; i < args.Length - 1; i++)
			if (args[i] == "--config" && args[i + 1].Split('=', 2) is [var name, var value])
				h.Store.Config["config"][name] = JsonNode.Parse(value);
		Console.WriteLine($"Delivery API stand-in on {h.BaseUrl}, SMTP on 127.0.0.1:{h.SmtpPort}");
		// the restaurant moves an order on, as the tests' SetOrderState does: type "state ORDER-ID new|cooking|onway|completed|canceled";
		// and reports where its courier is: "courier ORDER-ID LAT LNG" (as SetCourierLocation)
		_ = Task.Run(() =>
		{
			for (string l; (l = Console.ReadLine()) != null;)
			{
				var words = l.Trim().Split(' ');
				if (words is ["state", var id, var state] && Guid.TryParse(id, out var g))
					Console.WriteLine(h.Store.SetOrderState(g, state) ? $"order {g}: {state}" : "no such order");
				else if (words is ["courier", var cid, var lat, var lng] && Guid.TryParse(cid, out var cg)
					&& double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var la) && double.TryParse(lng, NumberStyles.Float, CultureInfo.InvariantCulture, out var ln))
					Console.WriteLine(h.Store.SetCourierLocation(cg, la, ln) ? $"order {cg}: courier at {lat} {lng}" : "no such order");
			}
		});
		await h.App.WaitForShutdownAsync();
		h.SmtpStop.Cancel();
	}

	/// <summary>Starts on 127.0.0.1:port (0 = a free port), or on the --urls given in args</summary>
	public static async Task<ServerHandle> StartAsync(int port = 0, string[] args = null)
	{
		var store = new ServerStore { SmtpPort = FreePort() };
		var builder = WebApplication.CreateSlimBuilder(args ?? []);
		builder.Logging.ClearProviders();
		if (args == null || !args.Any(a => a.StartsWith("--urls")))
			builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
		var app = builder.Build();
		Map(app, store);

		var smtpStop = new CancellationTokenSource();
		var options = new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
			.Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, store.SmtpPort)).AllowUnsecureAuthentication(true)).Build();
		var services = new SmtpServer.ComponentModel.ServiceProvider();
		services.Add(new MailStore(store));
		_ = new SmtpServer.SmtpServer(options, services).StartAsync(smtpStop.Token);

		await app.StartAsync();
		var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First().Replace("localhost", "127.0.0.1");
		return new ServerHandle { App = app, SmtpStop = smtpStop, BaseUrl = url.TrimEnd('/'), SmtpPort = store.SmtpPort, Store = store };
	}

	static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		var p = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return p;
	}

	/// <summary>Raw query pairs (keys lower case; '+' stays '+', as the app writes phones unescaped)</summary>
	static Dictionary<string, string> RawQuery(string q)
	{
		var d = new Dictionary<string, string>();
		foreach (var pair in (q ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			var i = pair.IndexOf('=');
			d[Uri.UnescapeDataString(i < 0 ? pair : pair[..i]).ToLowerInvariant()] = i < 0 ? "" : Uri.UnescapeDataString(pair[(i + 1)..]);
		}
		return d;
	}

	static void Map(WebApplication app, ServerStore store)
	{
		app.Map("/api/{ver}/{**endpoint}", async (HttpContext ctx, string endpoint) =>
		{
			var r = ctx.Request;
			var body = await new StreamReader(r.Body, Encoding.UTF8).ReadToEndAsync();
			var requestHeaders = RequestHeaders(r);
			JsonObject reply;
			lock (store.Lock)
			{
				store.Requests.Add(new ReceivedRequest(r.Method, r.Path + r.QueryString.Value, body, DateTime.Now));
				reply = Handle(store, ctx, endpoint.Trim('/'), body);
			}
			if (store.Verbose) Console.WriteLine($"{r.Method} /api/1/{endpoint} -> {reply["errorCode"]} {reply["displayMessage"] ?? reply["errorMessage"]} {reply["orderInfo"]?["orderId"]}");
			var json = ToJson(reply).Replace("{base}", Base(r));
			ctx.Response.Headers["Signature"] = SignRequest(requestHeaders, json);
			ctx.Response.ContentType = "application/json; charset=utf-8";
			await ctx.Response.WriteAsync(json, Encoding.UTF8);
		});
		app.MapGet("/images/{name}", (string name) => Results.Bytes(Api.Png(name), "image/png"));
		app.Map("/site/{**page}", async (HttpContext ctx, string page) =>
		{
			var form = ctx.Request.Method == "POST" ? await new StreamReader(ctx.Request.Body).ReadToEndAsync() : null;
			(string type, string text) res;
			lock (store.Lock) res = Api.Site(store, page ?? "", ctx.Request, form);
			return Results.Text(res.text.Replace("{base}", Base(ctx.Request)), res.type + "; charset=utf-8");
		});
		// This bank page only echoes the path and takes no card data, unlike a real payment page.
		// A payment turns paid only through the store's test calls: PayNextPayment before
		// registration, or MarkPaymentPaid afterwards.
		app.Map("/pay/{**rest}", (string rest) =>
			Results.Text($"<html><body><h1>Оплата заказа</h1><p>{WebUtility.HtmlEncode(rest)}</p></body></html>", "text/html; charset=utf-8"));
	}

	static string Base(HttpRequest r) => $"{r.Scheme}://{r.Host.Value}";

	static JsonObject Handle(ServerStore store, HttpContext ctx, string endpoint, string body)
	{
		var r = ctx.Request;
		if (!Api.Handlers.TryGetValue(endpoint, out var handler) && !Api.PaymentHandlers.TryGetValue(endpoint, out handler))
			return Fail($"Неизвестный метод {endpoint}");
		var gateway = Api.Gateways.Any(g => endpoint.StartsWith(g + "/", StringComparison.OrdinalIgnoreCase));
		if (!gateway && r.Headers["Signature"].ToString() != SignRequest(RequestHeaders(r), body))
			return Fail("Неверная подпись запроса");
		var call = new Call
		{
			Store = store, Query = RawQuery(r.QueryString.Value), Base = Base(r),
			IdempotenceKey = r.Headers["Idempotence-Key"].FirstOrDefault()
		};
		if (!endpoint.Equals("getToken", StringComparison.OrdinalIgnoreCase))
		{
			var auth = r.Headers.Authorization.ToString();
			var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : null;
			if (store.CheckToken(token) is not { } t) return Envelope(ErrorAuth, "Токен устарел или неизвестен");
			call.Phone = t.Phone;
			call.Confirmed = t.Confirm;
		}
		try { call.Body = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject; }
		catch { return Fail("Неверный формат запроса"); }
		if (call.Body == null) return Fail("Неверный формат запроса");
		try { return handler(call); }
		catch (Exception e) { Console.WriteLine($"{endpoint}: {e}"); return Fail("Ошибка сервера"); }
	}
}

/// <summary>Keeps what the SMTP end receives (the app's mail fallback for orders)</summary>
public class MailStore(ServerStore store) : MessageStore
{
	public override Task<SmtpServer.Protocol.SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken ct)
	{
		var text = Decode(Encoding.UTF8.GetString(buffer.ToArray()));
		lock (store.Mails) store.Mails.Add(text);
		Console.WriteLine($"Mail from {transaction.From?.User}@{transaction.From?.Host} to {string.Join(", ", transaction.To.Select(t => t.User + "@" + t.Host))}: "
			+ text.Split('\n').FirstOrDefault(l => l.StartsWith("Subject:", StringComparison.OrdinalIgnoreCase))?.Trim());
		return Task.FromResult(SmtpServer.Protocol.SmtpResponse.Ok);
	}

	/// <summary>The message as readable text: headers with encoded words decoded, base64 / quoted-printable parts decoded</summary>
	public static string Decode(string raw)
	{
		var words = new System.Text.RegularExpressions.Regex(@"=\?([^?]+)\?([BbQq])\?([^?]*)\?=");
		string Word(System.Text.RegularExpressions.Match m) => m.Groups[2].Value.ToUpperInvariant() == "B"
			? Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[3].Value)) : Qp(m.Groups[3].Value.Replace('_', ' '));
		var sb = new StringBuilder();
		foreach (var part in System.Text.RegularExpressions.Regex.Split(raw, @"\r?\n--[^\r\n]*\r?\n"))
		{
			var i = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
			var head = i < 0 ? part : part[..i];
			var body = i < 0 ? "" : part[(i + 4)..];
			var enc = head.ToLowerInvariant();
			try
			{
				if (enc.Contains("content-transfer-encoding: base64")) body = Encoding.UTF8.GetString(Convert.FromBase64String(new string(body.Where(ch => !char.IsWhiteSpace(ch)).ToArray())));
				else if (enc.Contains("content-transfer-encoding: quoted-printable")) body = Qp(body.Replace("=\r\n", ""));
			}
			catch { }
			sb.Append(words.Replace(head, Word)).Append("\r\n\r\n").Append(body).Append("\r\n");
		}
		return sb.ToString();
	}

	static string Qp(string s)
	{
		var bytes = new List<byte>();
		for (int i = 0; i < s.Length; i++)
			if (s[i] == '=' && i + 2 < s.Length && Uri.IsHexDigit(s[i + 1]) && Uri.IsHexDigit(s[i + 2])) { bytes.Add(Convert.ToByte(s.Substring(i + 1, 2), 16)); i += 2; }
			else bytes.AddRange(Encoding.UTF8.GetBytes(s[i].ToString()));
		return Encoding.UTF8.GetString(bytes.ToArray());
	}
}
