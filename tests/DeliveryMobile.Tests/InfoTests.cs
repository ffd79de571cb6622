/*
 * UI tests for reviews, news, table booking, contacts, and the "about" and home tabs, with each
 * test running against its own server and app host. Some tests set tabList in the server config
 * before the start, which decides the tabs the app builds. Others check what reaches the server
 * store (Reviews, BookedTables) or which external intent the app starts: tel:, geo: or browser
 * URLs. Booking reuses HistoryTests.Login because it is done as a logged-in user.
 */
using System.Text.Json.Nodes;
using Android.StandIn;
using Android.Webkit;
using Android.Widget;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Отзывы, новости, бронь стола, контакты, вкладки "О нас" (страница) и "Домой"
[Collection("app")]
public class InfoTests
{
	/// <summary>
	/// Returns null when the view is absent.
	/// </summary>
	static string Text(AndroidHost host, string id) => host.Find<TextView>(id)?.Text;

	/// <summary>
	/// URI of the most recent external intent, or null when that intent has no data.
	/// </summary>
	static string LastExternalUrl(AndroidHost host) => host.ExternalIntents.Last().Data?.ToString();

	[Fact]
	public async Task Review_EmptyTextRefused_ThenSent()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tab("MenuActivityGroup");
			host.Tap("vFeedback");
			// Confirming with no text is refused, and nothing reaches the server.
			host.Tap("btnConfirm");
			Assert.Contains("Необходимо ввести текст отзыва", host.Toasts);
			Assert.Empty(server.Store.Reviews);

			// imgRate4 sets a rating of 4. After a successful send, the app returns to the menu
			// form.
			host.Tap("imgRate4");
			host.Type("eText", "Пицца горячая, курьер вежливый");
			host.Tap("btnConfirm");
			var review = Assert.Single(server.Store.Reviews);
			Assert.Equal("Пицца горячая, курьер вежливый", (string)review["text"]);
			Assert.Equal(4, (int)review["rate"]);
			Assert.IsType<MenuForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}

	// Отзывы с сайта; отзыв, отправленный формой сайта (sessid со страницы формы), тоже в списке
	[Fact]
	public async Task ReviewList_ShowsSiteReviews_IncludingOneSentThroughSiteForm()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			// The review is sent before the list opens, so it appears second, after the seeded
			// one.
			Assert.True(await ApiOtherWorker.SendReviewAsync("Пётр", "79001112233", 3, "Долго ждали"));
			host.Tab("MenuActivityGroup");
			host.Tap("vReviewList");
			Assert.Equal(["Анна", "Пётр"], new[] { Text(host, "itemName[0]"), Text(host, "itemName[1]") });
			Assert.Equal("Долго ждали", Text(host, "itemDescription[1]"));
			host.Tap("btnWriteReview");
			Assert.IsType<ReviewForm>(host.CurrentActivity);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task News_FromProfileRow_ListedAndOpenInBrowser()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tab("MenuActivityGroup");
			host.Tap("vNews");
			Assert.IsType<NewsListForm>(host.CurrentActivity);
			Assert.Equal("Открылся ресторан в Озёрске", Text(host, "lblName[0]"));
			Assert.Equal("Три новых ролла в разделе «Роллы».", Text(host, "lblDescription[1]"));
			Assert.NotNull(host.Ui.Invoke(() => Square.Picasso.Picasso.SourceOf(host.Find<ImageView>("imgPhoto[0]")))); // картинка новости - без обновления списка
			host.Item("lvNews", 1);
			// Tapping the second news item opens its site page, built from the server base URL.
			Assert.Equal(server.BaseUrl + "/site/news/2/", LastExternalUrl(host));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task BookTable_PastTimeRefused_ThenBookedAtChosenRestaurant()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			HistoryTests.Login(host, server);
			host.Tap("vBookTable");
			host.Tap("btnTerminal");
			// The second terminal is chosen, and the booking later carries its id.
			host.Item("lvTerminal", 1);
			Assert.Equal("Озёрск, ул. Набережная, 3", Text(host, "lblTerminalName"));
			host.Tap("btnTime");
			// The date is left as it was, so 00:00 is already past. The booking is refused and
			// nothing is stored.
			host.Type("TimePicker", "00:00");
			host.Tap("ButtonOk");
			host.Tap("btnBook");
			Assert.Contains("Указано некорректное время", host.Toasts);
			Assert.Empty(server.Store.BookedTables);

			var tomorrow = DateTime.Today.AddDays(1);
			host.Tap("btnDate");
			host.Type("DatePicker", tomorrow.ToString("yyyy-MM-dd"));
			host.Tap("ButtonOk");
			host.Tap("btnTime");
			host.Type("TimePicker", "19:30");
			host.Tap("ButtonOk");
			// One tap gives 2 persons, so the count starts at 1.
			host.Tap("btnPlus");
			host.Type("eName", "Ольга");
			// The phone is typed without a prefix and stored as "+7" followed by the ten digits.
			host.Type("ePhone", "9031112233");
			host.Tap("btnBook");
			var booked = Assert.Single(server.Store.BookedTables);
			Assert.Equal(("Ольга", "+79031112233"), ((string)booked["name"], (string)booked["phone"]));
			// Must equal the id of the second terminal in the store, the one picked at index 1.
			Assert.Equal(server.Store.TerminalList.ElementAt(1)["id"].ToString(), booked["terminalId"].ToString());
			// Worked date: tomorrow at midnight plus 19.5 hours is 19:30 tomorrow, formatted with
			// seconds.
			Assert.Equal(tomorrow.AddHours(19.5).ToString("yyyy-MM-dd HH:mm:ss"), (string)booked["date"]);
			Assert.Equal(2, (int)booked["person"]);
			Assert.StartsWith("Стол забронирован", Text(host, "txtMessage"));
		}
		finally
		{
			host.Stop();
		}
	}

	// Контакты города с сайта: вызов номера; без номера - только карта; точки самовывоза из "О нас"
	[Fact]
	public async Task Contacts_CallNumber_NoNumberOnlyMap_TerminalList()
	{
		await using var server = await ServerApp.StartAsync();
		var host = TestApp.Start(server);
		try
		{
			host.Tab("AboutActivityGroup");
			host.Tap("lblContactList");
			Assert.Equal(["Ресторан на Ленина", "Банкетный зал на Садовой"], new[] { Text(host, "lblName[0]"), Text(host, "lblName[1]") });
			// Only contacts of the current city are listed, so no third row exists.
			Assert.Null(host.Find("lblName[2]")); // ресторан другого города

			host.Item("lvContact", 0);
			host.Tap("btnPhone");
			// The phone button starts a dial intent with a tel: URI.
			Assert.Equal("tel:+70000000001", LastExternalUrl(host));
			host.Back(); // из набора номера

			// без номера: вызов не предлагается, место на карте - да
			host.Item("lvContact", 1);
			Assert.Null(host.Find("btnPhone"));
			host.Tap("btnMaps");
			// Map intent of the "geo:0,0?q=" form, which asks the map app to search for the query
			// text.
			Assert.StartsWith("geo:0,0?q=", LastExternalUrl(host));
			host.Back(); // из карты

			// Back to the about tab, then on to the list of pickup points.
			host.Back();
			host.Tap("lblTerminal");
			host.Tap("btnList");
			Assert.IsType<TerminalListForm>(host.CurrentActivity);
			Assert.Equal("Ресторан на Набережной", Text(host, "lblName[1]"));
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task AboutWebTab_ShowsAboutPage()
	{
		await using var server = await ServerApp.StartAsync();
		// Including "aboutweb" in tabList gives a tab that shows the site's about page in a
		// WebView.
		server.Store.Config["config"]["tabList"] = new JsonArray("menu", "profile", "basket", "aboutweb");
		var host = TestApp.Start(server);
		try
		{
			host.Tab("Контакты");
			Assert.IsType<AboutWebForm>(host.CurrentActivity);
			Assert.Equal(server.BaseUrl + "/site/about/", host.Find<WebView>("wvMain").Url);
		}
		finally
		{
			host.Stop();
		}
	}

	[Fact]
	public async Task HomeTab_ShowsPromotions()
	{
		await using var server = await ServerApp.StartAsync();
		// Putting "loyality" first in tabList gives a home tab that opens the promotions form.
		server.Store.Config["config"]["tabList"] = new JsonArray("loyality", "menu", "profile", "basket", "about");
		var host = TestApp.Start(server);
		try
		{
			host.Tab("Домой");
			Assert.IsType<LoyalityForm>(host.CurrentActivity);
			Assert.Equal("Вторая пицца со скидкой", Text(host, "lblName"));
		}
		finally
		{
			host.Stop();
		}
	}
}
