namespace DeliveryMobile
{
    /// <summary>
    /// Тип заказа
    /// </summary>
    public enum OrderTypeEnum
    {
        None = 0,
        Delivery = 1,       // Доставка курьером
        SelfService = 2,    // Самовывоз
        SelfInside = 3,     // В зале
        Express = 4         // Экспресс-доставка
    }

    /// <summary>
    /// Справочники, кэшируемые на устройстве (ревизии)
    /// </summary>
    public enum RevisionType
    {
        Nomenclature,
        CityList,
        StreetList,
        TerminalList,
        ActionList,
        OrganizationInfo,
        DeliveryIntervalList,
        PaymentTypeList,
        StopList,
        WorkBreakList
    }

    /// <summary>
    /// Состояние фонового процесса приложения
    /// </summary>
    public enum AppProcessStatusType
    {
        None = 0,
        Processing,
        Success,
        Error
    }

    /// <summary>
    /// Платежный сервис онлайн-оплаты
    /// </summary>
    public enum OnlinePayType
    {
        None = 0,
        Test,
        Tinkoff,
        Bepaid,
        Sberbank,
        YandexKassa,
        Ecommpay,
        Yookassa,
        Jetpay,
        Payme,
        CloudPayments,
        Paysera,
        Kevin
    }

    /// <summary>
    /// Откуда запрошен расчет лояльности
    /// </summary>
    public enum RequestSourceEnum
    {
        Basket,
        OrderCheckout,
        OrderSend,
        Address
    }

    /// <summary>
    /// Вид строки корзины
    /// </summary>
    public enum BasketItemType
    {
        Product = 0,
        FreeProduct,
        UpSale,
        Footer,
        Hint
    }

    /// <summary>
    /// Способ авторизации
    /// </summary>
    public enum AuthorizationTypeEnum
    {
        Sms,
        Call,
        Telegram
    }

    /// <summary>
    /// Вид штрихкода бонусной карты
    /// </summary>
    public enum BarCodeTypeEnum
    {
        QR,
        Code128
    }

    /// <summary>
    /// Результат проверки возможности создания заказа (0 - заказ можно создать)
    /// </summary>
    public enum ResultState
    {
        Success = 0,
        Custom = 1,
        RejectByWorkTime = 2,
        RejectByMinSum = 3,
        RejectByStopList = 4
    }

    /// <summary>
    /// Коды запросов StartActivityForResult (из формы типа заказа; их разбирает GroupListActivityGroup.OnActivityResult)
    /// </summary>
    public enum IntentRequestCodeEnum
    {
        AddressForm = 3,
        TerminalForm = 4
    }

    /// <summary>
    /// Магазин приложений, из которого установлено приложение
    /// </summary>
    public enum AppStoreType
    {
        None = 0,
        GooglePlay,
        AppGallery
    }

    /// <summary>
    /// Старое название BasketItemType
    /// </summary>
    public static class OrderItemType
    {
        public const BasketItemType Product = BasketItemType.Product;
    }

    /// <summary>
    /// Старое название OnlinePayType
    /// </summary>
    public static class CardBankType
    {
        public const OnlinePayType None = OnlinePayType.None;
    }

    /// <summary>
    /// Старый вид оплаты: банковская карта без привязки к сервису
    /// </summary>
    public static class PayType
    {
        public const OnlinePayType Card = OnlinePayType.None;
    }

    /// <summary>
    /// Старое название ApiDeliveryWorker.ErrorCode
    /// </summary>
    public static class ErrorCodeEnum
    {
        public const ApiDeliveryWorker.ErrorCode OK = ApiDeliveryWorker.ErrorCode.Success;
    }
}
