using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using static DeliveryMobile.ApiDeliveryWorker.Bonus;
using System;
using System.Collections.Generic;

namespace DeliveryMobile
{
    /// <summary>
    /// Body of the order request. The extra control fields come from OrderRequestCustomData, so all
    /// of them serialize together into one JSON object.
    /// </summary>
    public class OrderRequest : OrderRequestCustomData
    {
        public OrderRequest()
        {
            // Set once, at construction, from the device's local clock with its UTC offset
            // (pattern yyyy-MM-dd HH:mm:ss zzz, offset like +03:00). A copy made by GetCopy keeps
            // this value, because MemberwiseClone runs no constructor.
            ClientDateNow = string.Format("{0:yyyy-MM-dd HH:mm:ss zzz}", DateTime.Now);
        }

        /// <summary>
        /// Идентификатор организации
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "restaurantId")]
        public string RestaurantId { get; set; }

        /// <summary>
        /// Идентификатор терминала для доставки
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "deliveryTerminalId")]
        public Guid? DeliveryTerminalId { get; set; }

        /// <summary>
        /// Информация о покупателе
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "customer")]
        public Customer Customer { get; set; }

        /// <summary>
        /// Информация о заказе
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "order")]
        public Order Order { get; set; }

        /// <summary>
        /// Количество доступной скидки (совместу с Bonus)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "discount")]
        public decimal Discount { get; set; }

        /// <summary>
        /// Количество бонусов для использования
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "bonus")]
        public decimal Bonus { get; set; }

        /// <summary>
        /// Список для пробития бонусной скидки (npk#bonusCodeWallet#value)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "bonusPaymentList")]
        public List<WalletCodeInfo> BonusPaymentList { get; set; }

        /// <summary>
        /// Признак что заказ в бонусы
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isBonus")]
        public bool IsBonus { get; set; }

        /// <summary>
        /// Иные возможные дополнительные атрибуты для установки в заказ (в формате JSON)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "restoException")]
        public string RestoException { get; set; }

        /// <summary>
        /// Источник запроса
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "requestSource")]
        public string RequestSource { get; set; }

        /// <summary>
        /// Дата на клиенте
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "clientDateNow")]
        public string ClientDateNow { get; set; }
    }

    /// <summary>
    /// Дополнительные контрольные поля для сервера сайта
    /// </summary>
    public class OrderRequestCustomData : ApiDeliveryWorker.Request
    {
        /// <summary>
        /// Название ресторана доставки
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "deliveryRestaurantName")]
        public string DeliveryRestaurantName { get; set; }

        /// <summary>
        /// Идентификатор заказа онлайн оплаты
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "onlinePayOrderId")]
        public string OnlinePayOrderId { get; set; }

        /// <summary>
        /// Признак что онлайн оплата подтверждена
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isOnlinePayConfirmed")]
        public bool IsOnlinePayConfirmed { get; set; }

        /// <summary>
        /// Является ли дата доставки заказа указанной вручную
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isManualDeliveryDate")]
        public bool IsManualDeliveryDate { get; set; }

        /// <summary>
        /// Для сайта требуется выводить промокод, если он был в заказе
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "promoCode")]
        public string PromoCode { get; set; }

        /// <summary>
        /// Вид депозита
        /// </summary>
        public enum DepositKindType
        {
            /// <summary>
            /// Default has the same value as None, so an unset or zero depositKind reads as None.
            /// No converter is set on the property, so Newtonsoft writes the numeric value. For
            /// each other member that value equals the amount in its name.
            /// </summary>
            None = 0, Default = None,
            Rub500 = 500,
            Rub1000 = 1000,
            Rub5000 = 5000
        }

        /// <summary>
        /// Вид депозита
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "depositKind")]
        public DepositKindType DepositKind { get; set; }

        /// <summary>
        /// Признак что доставить заказ без звонка и установить его в комментарий
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "noCall")]
        public bool NoCall { get; set; }

        /// <summary>
        /// Признак самовывоза
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isSelfInside")]
        public bool IsSelfInside { get; set; }

        /// <summary>
        /// Тип периода дат, если не None то заказ периодический
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "howTimesType")]
        public HowTimesPeriodTypeEnum HowTimesPeriodType { get; set; }

        /// <summary>
        /// None and its aliases are all 0, so any of them marks a one-off order. Only a non-zero
        /// value makes the order periodic.
        /// </summary>
        public enum HowTimesPeriodTypeEnum
        {
            None = 0, Default = None, FirstFree = None, Undefined = None,
            /// <summary>
            /// Sent as the number, so renumbering these changes what the server receives.
            /// </summary>
            Everyday = 1,
            EveryTwoDays = 2
        }

        /// <summary>
        /// Идентификатор интервала доставки
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "deliveryIntervalId")]
        public Guid? DeliveryIntervalId { get; set; }

        /// <summary>
        /// Количество заказов по дефолту
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "orderCount")]
        public int OrderCount { get; set; }

        /// <summary>
        /// Количество дней заказов по дефолту
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "orderDuration")]
        public int OrderDuration { get; set; }

        /// <summary>
        /// Комментарий про бесконтактную доставку
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "contactless")]
        public string ContactlessDesc { get; set; }

        /// <summary>
        /// Заказ столика
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "bookTable")]
        public string BookTable { get; set; }

        /// <summary>
        /// Признак что заказ добавочный или исходный
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isChildOrder")]
        public bool IsChildOrder { get; set; }

        /// <summary>
        /// (Идентификатор номера родительского заказа)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "parentOrderNumber")]
        public string ParentOrderNumber { get; set; }

        /// <summary>
        /// Клиенту (сайту) требуется ид родительского заказа
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "parentOrderId")]
        public Guid? ParentOrderId { get; set; }

        /// <summary>
        /// Для строки 1 чека
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "customCheckFirst")]
        public string CustomCheckFirst { get; set; }

        /// <summary>
        /// Для строки 2 чека
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "customCheckSecond")]
        public string CustomCheckSecond { get; set; }

        /// <summary>
        /// Дата для сортировки в приложении (если null - сзаполняется сервером как на сайте)
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "dateSort")]
        public DateTime? DateSort { get; set; }

        /// <summary>
        /// Список ИД терминалов в которых возможно обработать заказ
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "terminalAvailableList")]
        public List<Guid> TerminalAvailableList { get; set; }

        /// <summary>
        /// Признак что заказ Apple Pay
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isApplePay")]
        public bool IsApplePay { get; set; }

        /// <summary>
        /// Признак что заказ Google Pay
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isGooglePay")]
        public bool IsGooglePay { get; set; }

        /// <summary>
        /// Код версии приложения с которой сделан заказ
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "verClient")]
        public int VerClient { get; set; }

        /// <summary>
        /// Данные трассировки
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "traceData")]
        public string TraceData { get; set; }

        /// <summary>
        /// Создание копии для отправки
        /// </summary>
        public OrderRequest GetCopy()
        {
            // Shallow copy: Customer, Order, BonusPaymentList, TerminalAvailableList and the other
            // references are shared with the source, so changing them through the copy changes the
            // original. The cast holds only when this object is actually an OrderRequest. On a
            // bare OrderRequestCustomData it throws InvalidCastException.
            return (OrderRequest)this.MemberwiseClone();
        }
    }
}
