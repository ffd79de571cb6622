namespace DeliveryMobile
{
	public struct AppConstant
	{
		public struct OnlinePay
		{
			/// <summary>
			/// These three values carry no * 1000 factor, unlike the Delivery, Bonus and provider
			/// timeouts. 10 * 60 gives 600.
			/// </summary>
			public const int TimeoutOnlinePayFlow = 10 * 60;//Таймаут при ожидании результата от сайта оплаты
			public const int TimeoutRequest = 40;//Таймаут при ожидании запроса от сервера оплаты
			public const int DelayGetPaymentInfo = 5;//Интервал запроса информации о платеже с сервера
		}

		public static class OrderCreate
		{
			public const int TimeoutOrderCreateFlow = 10 * 60;
			public const int TimeoutRequest = 40;
			public const int DelayGetOrderInfo = 5;//Интервал запроса информации о заказе с сервера
		}

		public static class Delivery
		{
			/// <summary>
			/// In milliseconds: 60 * 1000 = 60000, one minute.
			/// </summary>
			public const int RequestTimeoutDefault = 60 * 1000;//Максимальное время ожидания ответа от сервера доставки
			public const int AccessTokenLife = 30;//Время жизни токена доступа к API доставки
		}

		public static class Bonus
		{
			/// <summary>
			/// 10 * 60 * 1000 = 600000 ms, ten minutes.
			/// </summary>
			public const int LoginConfirmTimeout = 10 * 60 * 1000;
		}

		public static class Email
		{
			/// <summary>
			/// Returns a new instance on every call, so changes to it are not kept.
			/// </summary>
			public static ConfigExternal ConfigExternalDefault
			{
				get
				{
					return new ConfigExternal
					{
						EmailServiceExternal = "order.service@mail.example",
					};
				}
			}

			public static int RequestTimeout => (20 * 1000);
			public static int RequestTimeoutFull => (60 * 1000);
		}


		public static class Other
		{
			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public static int RequestTimeout => (40 * 1000);
		}

		/// <summary>
		/// Each provider waits 40 * 1000 = 40000 ms per request and 300 * 1000 = 300000 ms, five
		/// minutes, for the whole payment flow.
		/// </summary>
		public struct Bepaid
		{
			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		}

		public struct Paysera
		{

			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		}

		public struct YandexKassa
		{

			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		}

		public struct Sberbank
		{

			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		} 


		public struct CloudPayments
		{


			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		}

		public struct Tinkoff
		{


			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		} 

		public struct Ecommpay
		{

			/// <summary>
			/// Максимальное время ожидания ответа от сервера внешнего сервиса
			/// </summary>
			public const int RequestTimeout = 40 * 1000;

			/// <summary>
			/// Таймаут для ожидания конца потока оплаты
			/// </summary>
			public const int TimeoutPaymentFlow = 300 * 1000;
		}

		private const string AndroidPlatformName = "Android";
		private const string iOsPlatformName = "iOS";

		/// <summary>
		/// Always Android, so IsAndroid is always true and IsOs is always false.
		/// </summary>
		public static string PlatformName
		{
			get
			{
				return AndroidPlatformName;
			}
		}

		public static bool IsAndroid
		{
			get
			{
				return PlatformName == AndroidPlatformName;
			}
		}

		public static bool IsOs
		{
			get
			{
				return PlatformName == iOsPlatformName;
			}
		}

		/// <summary>
		/// Version code thresholds for the build-number checks; each value is a plain build number.
		/// </summary>
		public const int VersionCodeNomenclatureUpdateRequired = 1041;

		public const int VersionCodeAddressAndHistoryEncryptUpdateRequired = 1229;

		public const int VersionCodeHistoryAddStateRequired = 1470;
	}
}
