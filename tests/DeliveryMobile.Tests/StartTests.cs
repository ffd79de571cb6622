/*
 * Starts the app directly with AndroidHost and points it at a server through the DELIVERY_API_URL
 * environment variable. The tests check the first launch: the order of the data sync, the region
 * prompt, the tabs taken from the server config, and recovery when no server answers at first.
 * Tree flattens a view hierarchy, and GroupNames and Tabs read texts from it on the UI thread.
 * Unlike TestApp.Start, StartApp does not answer the startup dialogs, so the tests choose the
 * region and accept themselves.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Запуск приложения и загрузка данных (задача 1): с сервером, выбор региона, вкладки из конфигурации; без сервера - повтор
[Collection("app")]
public class StartTests
{
	/// <summary>
	/// Pre-order walk: the view itself, then each child's subtree in index order. A view that is
	/// not a group yields only itself.
	/// </summary>
	static IEnumerable<View> Tree(View view) =>
		new[] { view }.Concat(view is ViewGroup g ? Enumerable.Range(0, g.ChildCount).SelectMany(i => Tree(g.GetChildAt(i))) : []);

	// Названия групп на экране меню
	static List<string> GroupNames(AndroidHost host) => host.Ui.Invoke(() =>
		Tree(host.Find("vGroup")).OfType<GroupListCell>().Select(c => c.FindViewById<TextView>(Resource.Id.lblName).Text).ToList());

	// Подписи вкладок главного экрана
	static List<string> Tabs(AndroidHost host) => host.Ui.Invoke(() =>
		Tree(Tree(host.Activities.Last().Window.DecorView).OfType<TabHost>().Single().TabWidget).OfType<TextView>()
			.Where(t => t.Id == Resource.Id.title).Select(t => t.Text).ToList());

	static AndroidHost StartApp(string apiUrl)
	{
		// Set before AndroidHost.Start so that the app started next uses this URL.
		Environment.SetEnvironmentVariable("DELIVERY_API_URL", apiUrl);
		return AndroidHost.Start(typeof(DatabaseHelper).Assembly, Directory.CreateTempSubdirectory("dm-start-").FullName);
	}

	[Fact]
	public async Task FirstStart_SyncsData_AsksRegion_OpensConfiguredTabsWithMenuGroups()
	{
		await using var server = await ServerApp.StartAsync();
		// The config is changed before the app starts. With "profile" left out, only three tabs
		// are expected.
		server.Store.Config["config"]["tabList"] = new JsonArray("menu", "basket", "about");
		var host = StartApp(server.BaseUrl);
		try
		{
			Assert.IsType<StartForm>(host.CurrentActivity);
			// в образце два региона: приложение спрашивает, какой
			Assert.Equal("Выберите регион", host.Find<TextView>("lblTitle").Text);
			Assert.NotNull(host.Find("\"Южная область\""));
			host.Tap("\"Северная область\"");
			host.Tap("btnAccept");

			// Single proves that the start screen closed and only the tab host is left.
			Assert.IsType<TabHostForm>(host.Activities.Single());
			Assert.Equal(new[] { "Меню", "Корзина", "Контакты" }, Tabs(host));
			Assert.Equal(new[] { "Пицца", "Роллы", "Банкеты" }, GroupNames(host));
			Assert.Equal("Северная область", AppSettings.Region);
			Assert.Equal(3, (await DatabaseHelper.GetCityListAsync()).Count);
			Assert.NotEmpty(DatabaseHelper.GetTerminalList());
			Assert.NotNull(DatabaseHelper.GetOrganization());

			var calls = server.Store.Requests.Select(r => r.PathAndQuery.Split('?')[0]).ToList();
			string[] sync = ["getToken", "getConfig", "getCityList", "getNomenclature", "getTerminalList", "getActionList", "getOrganizationInfo"];
			// Only the first seven requests are compared, in exact order; any later ones are not
			// checked.
			Assert.Equal(sync.Select(s => "/api/1/" + s), calls.Take(sync.Length));
			Assert.Empty(host.Errors);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task NoServer_ShowsNoInternet_RetrySucceedsOnceServerIsUp()
	{
		// Binding to port 0 gets a free port from the system. Stopping the listener leaves nothing
		// on that port, so the app's first connection fails, and the server can later take the
		// same port.
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();

		var host = StartApp($"http://127.0.0.1:{port}");
		try
		{
			Assert.IsType<StartForm>(host.CurrentActivity);
			Assert.Equal("Отсутствует доступ к интернету", host.Find<TextView>("txtMessage").Text);
			Assert.Equal("Повторить", host.Find<Button>("btnCancel").Text);

			// The server comes up only after the error is shown, so the retry is what reaches it.
			await using var server = await ServerApp.StartAsync(port);
			// The button with this id is labelled "Повторить" here and triggers the retry.
			host.Tap("btnCancel");
			host.Tap("\"Северная область\"");
			host.Tap("btnAccept");

			Assert.IsType<TabHostForm>(host.Activities.Single());
			Assert.Equal(new[] { "Пицца", "Роллы", "Банкеты" }, GroupNames(host));
			Assert.Contains(server.Store.Requests, r => r.PathAndQuery.StartsWith("/api/1/getNomenclature"));
		}
		finally
		{
			host.Stop();
		}
	}
}
