/*
 * Checks the test server from the app's side. The same ApiDeliveryWorker calls the app makes at
 * startup must return data that matches the server's seeded store, and a request built and signed
 * by hand is refused once its body or bearer token is altered. xUnit calls InitializeAsync before
 * each test and DisposeAsync after it, so each test gets its own server and app host.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Android.StandIn;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Замена сервера доставки: стартовые вызовы собственным кодом приложения и отказ подделанному запросу
public class ServerTests : IAsyncLifetime
{
	ServerHandle server;
	AndroidHost app;

	public async Task InitializeAsync()
	{
		server = await ServerApp.StartAsync(0);
		app = TestApp.Start(server);
	}

	public async Task DisposeAsync()
	{
		// app is null if TestApp.Start threw during initialization; the server is still stopped.
		app?.Stop();
		await server.StopAsync();
	}

	[Fact]
	public async Task StartSequence_AppGetsSignedAnswersFromSeed()
	{
		// Baseline, because the app has already made its own startup requests.
		var before = server.Store.GetRequests().Count;

		var token = await ApiDeliveryWorker.GetTokenAsync(false);
		Assert.NotNull(token);
		var config = await ApiDeliveryWorker.GetConfigAsync();
		var cities = await ApiDeliveryWorker.GetCityListAsync();
		var menu = await ApiDeliveryWorker.GetNomenclatureAsync();
		var terminals = await ApiDeliveryWorker.GetTerminalListAsync();

		Assert.Equal(new[] { "menu", "profile", "basket", "about" }, config.TabList);
		Assert.True(config.RevisionServer.Nomenclature > 0);
		// почтовый ящик запасной отправки (расшифрован кодом приложения) указывает на SMTP-приёмник замены
		Assert.Contains(config.EmailOrderFromList, s => s.Host == "127.0.0.1" && s.Port == server.SmtpPort);
		// City names must match the seed in the same order.
		Assert.Equal(server.Store.CityList.Select(c => (string)c["name"]), cities.CityList.Select(c => c.Name));
		Assert.All(cities.CityList, c => Assert.False(string.IsNullOrEmpty(c.Region)));
		Assert.Equal(2, menu.Nomenclature.DepartmentList.Count);
		Assert.Contains(menu.Nomenclature.ProductList, p => p.GroupModifiers?.Any(m => m.Required) == true);
		Assert.Equal(2, terminals.TerminalList.Count);
		Assert.All(terminals.TerminalList, t => Assert.All(t.OpeningHours, h => Assert.True(h.AllDay)));

		// сервер получил эти вызовы (приложение за это время могло сделать и свои)
		var calls = server.Store.GetRequests().Skip(before).Select(r => r.PathAndQuery.Split('?')[0]).ToList();
		// Contains rather than an exact sequence, since the app's own requests may fall between
		// these calls.
		Assert.All(new[] { "getToken", "getConfig", "getCityList", "getNomenclature", "getTerminalList" }, e => Assert.Contains("/api/1/" + e, calls));
	}

	[Fact]
	public async Task TamperedRequest_IsRefused()
	{
		var token = await ApiDeliveryWorker.GetTokenAsync(false);
		var url = $"{server.BaseUrl}/api/1/sendReview?login=alvavio";
		// The signed text is the method, the URL without its scheme, and the signature version,
		// separated by newlines.
		var headers = $"POST\n{url.Replace("http://", "")}\n1";
		var body = "{\"phone\":\"+79990001122\",\"name\":\"Анна\",\"rate\":5,\"text\":\"Вкусно\",\"utstamp\":1}";

		// Returns the errorCode field from the JSON reply, whatever the HTTP status.
		async Task<int> Send(string sentBody, string signature, string bearer)
		{
			using var client = new HttpClient();
			var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(sentBody, Encoding.UTF8, "application/json") };
			request.Headers.Add("SignatureVersion", "1");
			request.Headers.Add("Signature", signature);
			request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);
			var reply = await (await client.SendAsync(request)).Content.ReadAsStringAsync();
			return (int)JsonNode.Parse(reply)["errorCode"];
		}

		// тело подменено после подписи приложения
		Assert.Equal(1, await Send(body.Replace("\"rate\":5", "\"rate\":1"), UtilShared.SignRequest(headers, body), token));
		// подпись верна, но токен сервер не выдавал
		Assert.Equal(9999, await Send(body, UtilShared.SignRequest(headers, body), token + "x"));
		// Neither refused request stored a review.
		Assert.Empty(server.Store.Reviews);

		// The unchanged body with a matching signature and the issued token is accepted with code
		// 0, and only then is a review stored.
		Assert.Equal(0, await Send(body, UtilShared.SignRequest(headers, body), token));
		Assert.Equal("Вкусно", server.Store.Reviews.Single()["text"].ToString());
	}
}
