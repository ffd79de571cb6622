using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.Core.App;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// This is one line of an order as exchanged in JSON. Guid fields absent from the JSON stay
    /// Guid.Empty. IsDeliveryService and VatCode are nullable, so an absent value can be told apart
    /// from false or zero.
    /// </summary>
    public class OrderItem
    {
        /// <summary>
        /// Уникальный идентификатор позиции
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Артикул
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }

        /// <summary>
        /// Код эл. системы маркировки товаров
        /// </summary>
        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>
        /// Название
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Сумма
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        /// <summary>
        /// Скидка
        /// </summary>
        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        /// <summary>
        /// Модификаторы
        /// </summary>
        [JsonProperty("modifiers")]
        public List<OrderItemModifier> Modifiers { get; set; }

        /// <summary>
        /// Идентификатор гостя
        /// </summary>
        [JsonProperty("guestId")]
        public Guid GuestId { get; set; }

        /// <summary>
        /// Доставка?
        /// </summary>
        [JsonProperty("isDeliveryService")]
        public bool? IsDeliveryService { get; set; }

        /// <summary>
        /// Глобальный идентификатор позиции
        /// </summary>
        [JsonProperty("orderItemId")]
        public Guid OrderItemId { get; set; }

        /// <summary>
        /// Код ставки НДС
        /// </summary>
        [JsonProperty("vatCode")]
        public int? VatCode { get; set; }

        /// <summary>
        /// IKPU code for Uzbekistan
        /// </summary>
        [JsonProperty("kodIkpu")]
        public string KodIkpu { get; set; }

        /// <summary>
        /// Package code for Uzbekistan 
        /// </summary>
        [JsonProperty("packageCode")]
        public string PackageCode { get; set; }

        /// <summary>
        /// This returns a new object with the same field values. See the note inside about the
        /// shared Modifiers list.
        /// </summary>
        public OrderItem GetCopy()
        {
            // MemberwiseClone makes a shallow copy. Value fields and strings become independent,
            // but the copy and the original share the same Modifiers list. Adding or removing a
            // modifier on one therefore shows up in the other.
            return (OrderItem)MemberwiseClone();
        }
    }

    /// <summary>
    /// This class derives from OrderRequestCustomData and also carries a separate CustomData of the
    /// same type. The inherited members and CustomData are distinct storage, and filling one does
    /// not fill the other.
    /// </summary>
    public class OrderInfo : OrderRequestCustomData
    {
        /// <summary>
        /// Уникальный идентификатор заказа
        /// </summary>
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Id клиента
        /// </summary>
        [JsonProperty("customerId")]
        public Guid? CustomerId { get; set; }

        /// <summary>
        /// Клиент
        /// </summary>
        [JsonProperty("customer")]
        public Customer Customer { get; set; }

        /// <summary>
        /// Адрес
        /// </summary>
        [JsonProperty("address")]
        public Address Address { get; set; }

        /// <summary>
        /// Организация, которая принимает заказ
        /// </summary>
        [JsonProperty("organization")]
        public string Organization { get; set; }

        /// <summary>
        /// Сумма заказа
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        /// <summary>
        /// Скидка
        /// </summary>
        [JsonProperty("discount")]
        public decimal Discount { get; set; }

        /// <summary>
        /// Уникальный номер заказа в синтегратора
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Состояние заказа 
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Причина отмены заказа
        /// </summary>
        [JsonProperty("deliveryCancelCause")]
        public DeliveryCancelCauseInfo DeliveryCancelCause { get; set; }

        /// <summary>
        /// Информация о курьере
        /// </summary>
        [JsonProperty("courierInfo")]
        public OrderCourierInfo CourierInfo { get; set; }

        /// <summary>
        /// Координаты ресторана, откуда будет выполняться заказ
        /// </summary>
        [JsonProperty("orderLocationInfo")]
        public CoordinatesInfo OrderLocationInfo { get; set; }

        /// <summary>
        /// Желаемое время доставки
        /// </summary>
        [JsonProperty("deliveryDate")]
        public DateTime? DeliveryDate { get; set; }

        /// <summary>
        /// Фактическое время доставки
        /// </summary>
        [JsonProperty("actualTime")]
        public DateTime? ActualTime { get; set; }

        /// <summary>
        /// Время создания счета
        /// </summary>
        [JsonProperty("billTime")]
        public DateTime? BillTime { get; set; }

        /// <summary>
        /// Время отмены заказа
        /// </summary>
        [JsonProperty("cancelTime")]
        public DateTime? CancelTime { get; set; }

        /// <summary>
        /// Время закрытия заказа
        /// </summary>
        [JsonProperty("closeTime")]
        public DateTime? CloseTime { get; set; }

        /// <summary>
        /// Время перевода заказа в состояние «Подтвержден»
        /// </summary>
        [JsonProperty("confirmTime")]
        public DateTime? ConfirmTime { get; set; }

        /// <summary>
        /// Время создания заказа
        /// </summary>
        [JsonProperty("createdTime")]
        public DateTime? CreatedTime { get; set; }

        /// <summary>
        /// Время первой печати заказа на кухне
        /// </summary>
        [JsonProperty("printTime")]
        public DateTime? PrintTime { get; set; }

        /// <summary>
        /// Время отправки заказа на кухню/бар
        /// </summary>
        [JsonProperty("sendTime")]
        public DateTime? SendTime { get; set; }

        /// <summary>
        /// Комментарий (пожелания к заказу)
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Проблема с заказом
        /// </summary>
        [JsonProperty("problem")]
        public DeliveryProblemInfo Problem { get; set; }

        /// <summary>
        /// Оператор доставки, создавший заказ
        /// </summary>
        [JsonProperty("operator")]
        public OrganizationUser Operator { get; set; }

        /// <summary>
        /// Концепция
        /// </summary>
        [JsonProperty("conception")]
        public ConceptionInfo Conception { get; set; }

        /// <summary>
        /// Источник рекламы
        /// </summary>
        [JsonProperty("marketingSource")]
        public MarketingSourceInfo MarketingSource { get; set; }

        /// <summary>
        /// Продолжительность доставки в минутах
        /// </summary>
        [JsonProperty("durationInMinutes")]
        public int DurationInMinutes { get; set; }

        /// <summary>
        /// Количество персон
        /// </summary>
        [JsonProperty("personsCount")]
        public int PersonsCount { get; set; }

        /// <summary>
        /// Делить ли на персоны, чеки для фискализации
        /// </summary>
        [JsonProperty("splitBetweenPersons")]
        public bool SplitBetweenPersons { get; set; }

        /// <summary>
        /// Позиции заказа
        /// </summary>
        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; }

        /// <summary>
        /// Гости
        /// </summary>
        [JsonProperty("guests")]
        public List<DeliveryOrderGuest> Guests { get; set; }

        /// <summary>
        /// Оплаты
        /// </summary>
        [JsonProperty("payments")]
        public List<PaymentItem> Payments { get; set; }

        /// <summary>
        /// Информация о доставке
        /// </summary>
        [JsonProperty("deliveryTerminal")]
        public DeliveryTerminalInfo DeliveryTerminal { get; set; }

        /// <summary>
        /// Скидки\надбавки в заказе и его позициях
        /// </summary>
        [JsonProperty("discounts")]
        public List<DiscountInfo> Discounts { get; set; }

        /// <summary>
        /// Кастомная информация заказе
        /// </summary>
        [JsonProperty("customData")]
        public OrderRequestCustomData CustomData { get; set; }

        public bool IsCorrect()
        {
            // Only the order id is checked. A response without orderId leaves the default
            // Guid.Empty and is rejected here. Every other field may still be null or zero when
            // this returns true.
            return OrderId != Guid.Empty;
        }
    }

    public class DeliveryCancelCauseInfo
    {
        /// <summary>
        /// Идентификатор причины
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Название причины
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Location may be absent in the JSON and then stays null. CourierId falls back to Guid.Empty
    /// in the same case.
    /// </summary>
    public class OrderCourierInfo
    {
        /// <summary>
        /// Идентификатор курьера
        /// </summary>
        [JsonProperty("courierId")]
        public Guid CourierId { get; set; }

        /// <summary>
        /// Текущее местоположение курьера
        /// </summary>
        [JsonProperty("location")]
        public LocationInfo Location { get; set; }
    }

    /// <summary>
    /// These coordinates are decimal, while LocationInfo uses double. Moving values between the two
    /// needs an explicit conversion. Converting a double NaN or infinity to decimal throws
    /// OverflowException.
    /// </summary>
    public class CoordinatesInfo
    {
        /// <summary>
        /// Широта
        /// </summary>
        [JsonProperty("latitude")]
        public decimal Latitude { get; set; }

        /// <summary>
        /// Долгота
        /// </summary>
        [JsonProperty("longitude")]
        public decimal Longitude { get; set; }
    }

    public class DeliveryProblemInfo
    {
        /// <summary>
        /// Есть ли проблемы с заказом? 
        /// </summary>
        [JsonProperty("hasProblem")]
        public bool HasProblem { get; set; }

        /// <summary>
        /// Проблема, с которой не удалось доставить заказ
        /// </summary>
        [JsonProperty("problem")]
        public string Problem { get; set; }
    }

    public class OrganizationUser
    {
        /// <summary>
        /// Id сотрудника
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Имя сотрудника
        /// </summary>
        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        /// <summary>
        /// Отчество сотрудника
        /// </summary>
        [JsonProperty("middleName")]
        public string MiddleName { get; set; }

        /// <summary>
        /// Фамилия сотрудника
        /// </summary>
        [JsonProperty("lastName")]
        public string LastName { get; set; }

        /// <summary>
        /// Имя на отображение
        /// </summary>
        [JsonProperty("displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Телефон
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Мобильный телефон
        /// </summary>
        [JsonProperty("cellPhone")]
        public string CellPhone { get; set; }

        /// <summary>
        /// Электронная почта
        /// </summary>
        [JsonProperty("email")]
        public string Email { get; set; }
    }

    public class ConceptionInfo
    {
        /// <summary>
        /// Id концепции: действительна только при вызове методов работы с заказами
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Название выделенной концепции
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Код выделенной концепции
        /// </summary>
        [JsonProperty("code")]
        public string Code { get; set; }
    }

    public class MarketingSourceInfo
    {
        /// <summary>
        /// Id источника рекламы: действителен только для возврата
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Название источника рекламы: действительно только для ввода 
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Присоединенные источники
        /// </summary>
        [JsonProperty("attachedSources")]
        public List<string> AttachedSources { get; set; }
    }

    public class DeliveryOrderGuest
    {
        /// <summary>
        /// Id гостя
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Имя гостя заказа
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Accuracy is a plain int, so a missing value reads as zero and cannot be told apart from a
    /// reported zero. Date is nullable and stays null when absent.
    /// </summary>
    public class LocationInfo
    {
        /// <summary>
        /// Широта
        /// </summary>
        [JsonProperty("latitude")]
        public double Latitude { get; set; }

        /// <summary>
        /// Долгота
        /// </summary>
        [JsonProperty("longitude")]
        public double Longitude { get; set; }

        /// <summary>
        /// Точность
        /// </summary>
        [JsonProperty("accuracy")]
        public int Accuracy { get; set; }

        /// <summary>
        /// Дата/время получения координат
        /// </summary>
        [JsonProperty("date")]
        public DateTime? Date { get; set; }
    }

    public class DeliveryTerminalInfo
    {
        /// <summary>
        /// Идентификатор терминала доставки
        /// </summary>
        [JsonProperty("deliveryTerminalId")]
        public Guid DeliveryTerminalId { get; set; }

        /// <summary>
        /// Название ресторана
        /// </summary>
        [JsonProperty("restaurantName")]
        public string RestaurantName { get; set; }

        /// <summary>
        /// Адрес ресторана
        /// </summary>
        [JsonProperty("address")]
        public string Address { get; set; }
    }

    public class DiscountInfo
    {
        /// <summary>
        /// Идентификатор типа скидочной карты
        /// </summary>
        [JsonProperty("discountCardTypeId")]
        public Guid DiscountCardTypeId { get; set; }

        /// <summary>
        /// Идентификатор скидочной карты
        /// </summary>
        [JsonProperty("discountCardSlip")]
        public string DiscountCardSlip { get; set; }

        /// <summary>
        /// Размер наценки или скидки
        /// </summary>
        [JsonProperty("discountOrIncreaseSum")]
        public decimal DiscountOrIncreaseSum { get; set; }
    }

    /// <summary>
    /// This is the server reply to an order check. Problem holds the server's error text when there
    /// is one. Nested objects the server leaves out stay null, so each must be checked before use.
    /// </summary>
    public class CheckCreateOrderResult
    {
        /// <summary>
        /// Если есть ошибки, то это сообщение, полученное с сервера iiko
        /// </summary>
        [JsonProperty("problem")]
        public string Problem { get; set; }

        /// <summary>
        /// This property is private, but Newtonsoft still reads and writes it because of the
        /// JsonProperty attribute. ResultState below is only a typed view over this integer.
        /// </summary>
        [JsonProperty("resultState")]
        int resultState { get; set; }

        /// <summary>
        /// Результат выполнения операции:
        /// </summary>
        public ResultState ResultState
        {
            get
            {
                // This cast is unchecked. Any integer sent by the server converts without error,
                // including one that matches no ResultState member, so code switching on the
                // result has to handle values outside the enum.
                return (ResultState)resultState;
            }
            set
            {
                resultState = (int)value;
            }
        }

        /// <summary>
        /// Информация о продукте для доставки, устанавливается поваром
        /// </summary>
        [JsonProperty("deliveryServiceProductInfo")]
        public DeliveryServiceProductInfo DeliveryServiceProductInfo { get; set; }

        /// <summary>
        /// Информация для согласования типа заказа на клиенте
        /// </summary>
        [JsonProperty("deliveryRestriction")]
        public DeliveryRestrictionItem DeliveryRestriction { get; set; }

        /// <summary>
        /// Информация о клиенте
        /// </summary>
        [JsonProperty("customer")]
        public Customer Customer { get; set; }

        /// <summary>
        /// Идентификатор торговца обработки apple оплат
        /// </summary>
        [JsonProperty("applePayMerchantIdentifier")]
        public string ApplePayMerchantIdentifier { get; set; }

        [JsonProperty("googlePayGateway")]
        public string GooglePayGateway { get; set; }

        [JsonProperty("googlePayMerchantId")]
        public string GooglePayMerchantId { get; set; }

        /// <summary>
        /// Признак тестового режима оплаты
        /// </summary>
        [JsonProperty("onlinePayTest")]
        public bool OnlinePayTest { get; set; }

        /// <summary>
        /// Идентификатор типа заказа по умолчанию
        /// </summary>
        [JsonProperty("orderTypeId")]
        public Guid? OrderTypeId { get; set; }

        /// <summary>
        /// The value is held as raw text, so a malformed date from the server cannot fail
        /// deserialization of the whole result. Such a date only makes DeliveryDateTimeAllow return
        /// null.
        /// </summary>
        [JsonProperty("deliveryDateTimeAllow")]
        string DeliveryDateTimeAllowStr { get; set; }

        /// <summary>
        /// Время, в которое разрешена доставка
        /// </summary>
        [JsonIgnore]
        public DateTime? DeliveryDateTimeAllow
        {
            get
            {
                DateTime value;
                // The text is parsed again on every read and uses the current culture. The same
                // text can therefore give different dates, or null, on devices with different
                // regional settings. A string that carries an offset or a trailing Z is converted
                // to local time.
                if (DateTime.TryParse(DeliveryDateTimeAllowStr, out value))
                {
                    return value;
                }
                // Null, empty or unparseable text all end here. There is no setter, so this
                // property only reflects what the server sent.
                return null;
            }
        }
    }

    /// <summary>
    /// MinSum and DeliveryDurationInMinutes are not nullable, so a missing value reads as zero. A
    /// MinSum of zero cannot be told apart from an absent one.
    /// </summary>
    public class DeliveryRestrictionItem
    {
        /// <summary>
        /// Идентификатор ресторана для доставки
        /// </summary>
        [JsonProperty("deliveryTerminalId")]
        public Guid? DeliveryTerminalId { get; set; }

        /// <summary>
        /// Минимальная сумма заказа, при которой можно делать доставку. Единица измерения - деньги IIko
        /// </summary>
        [JsonProperty("minSum")]
        public decimal MinSum { get; set; }

        /// <summary>
        /// Время доставки  в минутах
        /// </summary>
        [JsonProperty("deliveryDurationInMinutes")]
        public int DeliveryDurationInMinutes { get; set; }
    }

    public class DeliveryServiceProductInfo
    {
        /// <summary>
        /// Идентификатор продукта
        /// </summary>
        [JsonProperty("productId")]
        public Guid ProductId { get; set; }

        /// <summary>
        /// Сумма доставки
        /// </summary>
        [JsonProperty("productSum")]
        public decimal ProductSum { get; set; }

        /// <summary>
        /// Имя продукта для доставки
        /// </summary>
        [JsonProperty("productName")]
        public string ProductName { get; set; }

        /// <summary>
        /// Артикул продукта для доставки
        /// </summary>
        [JsonProperty("productCode")]
        public string ProductCode { get; set; }

        [JsonProperty("productCategory")]
        public string ProductCategory { get; set; }
    }

    /// <summary>
    /// Several fields here, such as CustomProperties, AdditionalPhones, Addresses and Cards, are
    /// plain strings rather than structured objects. Date is also text. DateCreate is a
    /// non-nullable DateTime, so a missing value becomes DateTime.MinValue instead of null.
    /// </summary>
    public class Order
    {
        /// <summary>
        /// Id
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Id из внешней учетной системы
        /// </summary>
        [JsonProperty("externalId")]
        public Guid? ExternalId { get; set; }

        /// <summary>
        /// Полная сумма
        /// </summary>
        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }

        /// <summary>
        /// Телефон
        /// </summary>
        [JsonProperty("phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Самообслуживание
        /// </summary>
        [JsonProperty("isSelfService")]
        public bool IsSelfService { get; set; }

        /// <summary>
        /// Адрес доставки
        /// </summary>
        [JsonProperty("address")]
        public Address Address { get; set; }

        /// <summary>
        /// Дата доставки
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        /// <summary>
        /// Концепция
        /// </summary>
        [JsonProperty("conception")]
        public string Conception { get; set; }

        /// <summary>
        /// Позиции заказа
        /// </summary>
        [JsonProperty("items")]
        public List<OrderItem> Items { get; set; }

        /// <summary>
        /// Платежи
        /// </summary>
        [JsonProperty("paymentItems")]
        public List<PaymentItem> PaymentItems { get; set; }

        /// <summary>
        /// Комментарий (пожелания к заказу)
        /// </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Неизмененный комментарий (пожелания к заказу)
        /// </summary>
        [JsonProperty("commentOriginal")]
        public string CommentOriginal { get; set; }

        /// <summary>
        /// Источник рекламы
        /// </summary>
        [JsonProperty("marketingSource")]
        public string MarketingSource { get; set; }

        /// <summary>
        /// Имя официанта
        /// </summary>
        [JsonProperty("waiterName")]
        public string WaiterName { get; set; }

        /// <summary>
        /// Тип варианта.
        /// Название типа дорогостоящие на той стороне, поэтому используя число.
        /// 0-DeliveryOnCallCenter
        /// 1-DeliverByCourier
        /// </summary>
        [JsonProperty("orderType")]
        public int OrderType { get; set; }

        /// <summary>
        /// преобразованное в строку json свойств клиента
        /// </summary>
        [JsonProperty("customProperties")]
        public string CustomProperties { get; set; }

        /// <summary>
        /// Преобразованная в строку с разделителями-запятыми информация о свойствах,
        /// которая может отображаться без аутентификации
        /// </summary>
        [JsonProperty("publicCustomProperties")]
        public string PublicCustomProperties { get; set; }

        /// <summary>
        /// Баланс
        /// </summary>
        [JsonProperty("balance")]
        public decimal Balance { get; set; }

        /// <summary>
        /// Клиент заблокирован?
        /// </summary>
        [JsonProperty("isBlocked")]
        public bool IsBlocked { get; set; }

        /// <summary>
        /// Дополнительные телефоны
        /// </summary>
        [JsonProperty("additionalPhones")]
        public string AdditionalPhones { get; set; }

        /// <summary>
        /// Адреса
        /// </summary>
        [JsonProperty("addresses")]
        public string Addresses { get; set; }

        /// <summary>
        /// Карты
        /// </summary>
        [JsonProperty("cards")]
        public string Cards { get; set; }

        /// <summary>
        /// Количество персон
        /// </summary>
        [JsonProperty("personsCount")]
        public int PersonsCount { get; set; }

        /// <summary>
        /// Размер наценки или скидки
        /// </summary>
        [JsonProperty("discountOrIncreaseSum")]
        public decimal DiscountOrIncreaseSum { get; set; }

        /// <summary>
        /// Дата создания заказа
        /// </summary>
        [JsonProperty("dateCreate")]
        public DateTime DateCreate { get; set; }

        /// <summary>
        /// Id типа заказа
        /// </summary>
        [JsonProperty("orderTypeId")]
        public Guid? OrderTypeId { get; set; }

        /// <summary>
        /// Группа заведений на которых предоставляется заказ
        /// </summary>
        [JsonProperty("pointOfSaleGroupName")]
        public string PointOfSaleGroupName { get; set; }

        /// <summary>
        /// Для дополнительного адреса, чтобы в него записать введенный адрес
        /// </summary>
        public Address AddressTemp { get; set; }
    }

    /// <summary>
    /// ChildModifiers makes this a tree, and any level may have a null list, so code walking it
    /// must stop on null. MinAmount and MaxAmount default to zero when absent. DefaultAmount is
    /// nullable, so a missing default is distinct from zero.
    /// </summary>
    public class Modifer
    {
        /// <summary>
        /// Id модификатора
        /// </summary>
        [JsonProperty("modifierId")]
        public Guid ModifierId { get; set; }

        /// <summary>
        /// Макимальное кол-во добавления
        /// </summary>
        [JsonProperty("maxAmount")]
        public int MaxAmount { get; set; }

        /// <summary>
        /// Минимальное кол-во добавления
        /// </summary>
        [JsonProperty("minAmount")]
        public int MinAmount { get; set; }

        /// <summary>
        /// Кол-во по умолчанию
        /// </summary>
        [JsonProperty("defaultAmount")]
        public int? DefaultAmount { get; set; }

        /// <summary>
        /// Скрывать, если кол-во такое, как по умолчанию
        /// </summary>
        [JsonProperty("hideIfDefaultAmount")]
        public bool HideIfDefaultAmount { get; set; }

        /// <summary>
        /// Применять ограничения min,max по отношению к дочерним модификаторам
        /// </summary>
        [JsonProperty("childModifiersHaveMinMaxRestrictions")]
        public bool ChildModifiersHaveMinMaxRestrictions { get; set; }

        /// <summary>
        /// Является ли выбор модификатора обязательным
        /// </summary>
        [JsonProperty("required")]
        public bool Required { get; set; }

        /// <summary>
        /// Дочерние модификаторы
        /// </summary>
        [JsonProperty("childModifiers")]
        public List<Modifer> ChildModifiers { get; set; }
    }

    public class ImageInfo
    {
        [JsonProperty("imageId")]
        public Guid ImageId { get; set; }

        [JsonProperty("imageUrl")]
        public string ImageUrl { get; set; }

        [JsonProperty("uploadDate")]
        public string UploadDate { get; set; }

        /// <summary>
        /// This class has no parameterless constructor, so Newtonsoft passes the JSON values to
        /// this one by matching each parameter name to a JSON key. Keep the parameter names equal
        /// to the keys. A key missing from the JSON arrives here as null or as Guid.Empty.
        /// </summary>
        public ImageInfo(Guid imageId, string imageUrl, string uploadDate)
        {
            ImageId = imageId;
            ImageUrl = imageUrl;
            UploadDate = uploadDate;
        }
    }

    /// <summary>
    /// This is a menu group as received in JSON. The derived image properties below all read the
    /// last element of Images, so they always describe the same picture as long as the list is not
    /// changed between reads.
    /// </summary>
    public class Group
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("order")]
        public int Order { get; set; }

        [JsonProperty("parentGroup")]
        public Guid? ParentGroup { get; set; }

        [JsonProperty("images")]
        public List<ImageInfo> Images { get; set; }

        /// <summary>
        /// This property exposes the inverse of the private isntIncludedInMenu flag. When the JSON
        /// omits that key, the flag stays false, so a group counts as included in the menu by
        /// default.
        /// </summary>
        public bool IsIncludedInMenu
        {
            get
            {
                return !IsntIncludedInMenu;
            }
            set
            {
                IsntIncludedInMenu = !value;
            }
        }

        [JsonProperty("isntIncludedInMenu")]
        bool IsntIncludedInMenu { get; set; }

        [JsonProperty("isActionList")]
        public bool IsActionList { get; set; }

        [JsonProperty("isRootGroup")]
        public bool IsRootGroup { get; set; }

        [JsonProperty("isPublicMenu")]
        public bool IsPublicMenu { get; set; }

        [JsonProperty("changeBasketProductCode")]
        public string ChangeBasketProductCode { get; set; }

        /// <summary>
        /// Without a converter attribute, Newtonsoft accepts enum values either as integers or as
        /// member names. An unknown name fails deserialization of the whole group, while an unknown
        /// integer is stored as it is.
        /// </summary>
        [JsonProperty("orderTypeList")]
        public List<OrderTypeEnum> OrderTypeList { get; set; }

        [JsonProperty("regionList")]
        public List<string> RegionList { get; set; }

        [JsonProperty("linkList")]
        public List<string> LinkList { get; set; }

        /// <summary>
        /// The last entry of Images is taken as the current image, so the order of the list as
        /// received decides which picture is used. A null or empty list gives null.
        /// </summary>
        [JsonIgnore]
        public string ImageUrl
        {
            get
            {
                // The null test must come first: the && short-circuit keeps Count from being read
                // on a null list.
                if (Images != null && Images.Count > 0)
                {
                    return Images[Images.Count - 1].ImageUrl;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// This follows the same last-entry rule as ImageUrl. Without images it returns Guid.Empty
        /// rather than null, so callers have to compare against Guid.Empty or check IsImageExist.
        /// </summary>
        [JsonIgnore]
        public Guid ImageId
        {
            get
            {
                if (Images != null && Images.Count > 0)
                {
                    return Images[Images.Count - 1].ImageId;
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// This follows the same last-entry rule. It is null when there are no images and is kept
        /// as the text the server sent.
        /// </summary>
        [JsonIgnore]
        public string UploadDate
        {
            get
            {
                if (Images != null && Images.Count > 0)
                {
                    return Images[Images.Count - 1].UploadDate;
                }
                else
                {
                    return null;
                }
            }

        }

        [JsonIgnore]
        public bool IsImageExist
        {
            get
            {
                // This is true only when the last image has a non-empty URL. An earlier image with
                // a URL does not count, and a last image with an id but no URL counts as missing.
                return !string.IsNullOrEmpty(ImageUrl);
            }
        }
    }
}
