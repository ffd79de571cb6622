using Android.StandIn;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Запуск приложения на стенде Android против сервера-заменителя, как его запускает человек
static class TestApp
{
	// Новая пустая папка данных, если не указана; соглашение при первом запуске принимается
	public static AndroidHost Start(ServerHandle server, string dataDir = null)
	{
		Environment.SetEnvironmentVariable("DELIVERY_API_URL", server?.BaseUrl ?? "http://127.0.0.1:9");
		var host = AndroidHost.Start(typeof(DatabaseHelper).Assembly, dataDir ?? Directory.CreateTempSubdirectory("dm-app-").FullName);
		if (host.Find("btnAccept") != null)
			host.Tap("btnAccept");
		return host;
	}
}
