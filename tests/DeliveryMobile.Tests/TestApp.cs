using Android.StandIn;
using DeliveryServer;

namespace DeliveryMobile.Tests;

// Запуск приложения на стенде Android против сервера-заменителя, как его запускает человек
static class TestApp
{
	// Новая пустая папка данных, если не указана; при первом запуске выбирается регион (по умолчанию - Северная область) и принимается соглашение
	public static AndroidHost Start(ServerHandle server, string dataDir = null, string region = "Северная область")
	{
		// Set before the host starts so the app sees it; a null server still gets an address.
		Environment.SetEnvironmentVariable("DELIVERY_API_URL", server?.BaseUrl ?? "http://127.0.0.1:9");
		var host = AndroidHost.Start(typeof(DatabaseHelper).Assembly, dataDir ?? Directory.CreateTempSubdirectory("dm-app-").FullName);
		// загрузка данных на заставке: ждать её окна (регион, ошибка) или главного экрана
		host.WaitFor(() => host.Dialogs.Count > 0 || host.CurrentActivity is not StartForm);
		// Region and agreement appear only on a first run, so each is tapped only if present.
		if (host.Find("\"Выберите регион\"") != null)
			host.Tap($"\"{region}\"");
		if (host.Find("btnAccept") != null)
			host.Tap("btnAccept");
		return host;
	}
}
