/*
 * Wraps one order in the order history. It holds the locally built OrderRequest and, once fetched,
 * the server's OrderInfo, and shows display values read from whichever of the two applies. Most
 * getters use the server data unless it is missing or State is New; in those cases they fall back
 * to the request. UpdateSavedProperties replaces the server data and keeps the earlier creation
 * time and customer when the new data lacks them. It also fills the city alias and rebuilds the
 * cached item and payment strings that are serialized with the object. The static GetState and
 * GetStatus convert between server status strings, the state enum and display text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Threading.Tasks;
using Android.Runtime;
using Android.Telephony;
using Java.Nio.Channels;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    public class History
    {
        [JsonIgnore]
        public HistoryKind Kind { get; set; }

        [JsonProperty("localId")]
        public Guid LocalId { get; set; }

        /// <summary>
        /// Детали загружаются с сервера
        /// </summary>
        [JsonProperty("orderInfo")]
        public OrderInfo OrderInfo { get; set; }

        /// <summary>
        /// Settable only from inside the class, through the request constructor or, because of the
        /// JsonProperty attribute, by Newtonsoft deserialization.
        /// </summary>
        [JsonProperty("orderRequest")]
        public OrderRequest OrderRequest { get; private set; }

        /// <summary>
        /// Cached text written by the constructor and UpdateSavedProperties and stored with the
        /// object, so it reflects the data at the last rebuild.
        /// </summary>
        [JsonProperty("orderItemString")]
        public string OrderItemString { get; private set; }

        [JsonProperty("paymentTypeString")]
        public string PaymentTypeString { get; private set; }

        [JsonProperty("opinion")]
        public DeliveryOpinion Opinion { get; set; }

        /// <summary>
        /// Uses the request's items while there is no server data or the order is still New. The
        /// same fallback rule drives Sum, Discount, IsSelfService, AddressName and the other paired
        /// getters below.
        /// </summary>
        [JsonIgnore]
        public List<OrderItem> OrderItemList
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.Order.Items;

                return OrderInfo.Items;
            }
        }

        [JsonIgnore]
        public List<PaymentItem> PaymentItemList
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.Order.PaymentItems;

                return OrderInfo.Payments;
            }
        }

        /// <summary>
        /// Call with freshly loaded server data. Passing null clears OrderInfo, so every getter
        /// falls back to the request and the cached strings are rebuilt from it.
        /// </summary>
        public async Task UpdateSavedProperties(OrderInfo orderInfo)
        {
            // Read before OrderInfo is replaced so the first known creation time survives: if the
            // old value was 10:00 and the server now sends 10:05, 10:00 is written back below.
            DateTime? dateCreate = OrderInfo?.CreatedTime ?? OrderRequest?.Order?.DateCreate;

            Customer oldCustomerOrderInfo = null;

            // A copy of the previous customer is kept only when the incoming data has none, so a
            // refresh without customer details keeps the earlier recipient.
            if (orderInfo?.Customer == null)
            {
                oldCustomerOrderInfo = OrderInfo?.Customer?.GetCopy();
            }

            OrderInfo = orderInfo;

            if (OrderInfo != null && dateCreate != null)
            {
                OrderInfo.CreatedTime = dateCreate;
            }

            if (OrderInfo != null && oldCustomerOrderInfo != null)
            {
                if (orderInfo?.Customer == null)
                {
                    OrderInfo.Customer = oldCustomerOrderInfo;
                }
            }

            // The alias is resolved by city id when there is one, otherwise by a case-insensitive
            // name match against the stored city list; with no match the alias stays as received.
            if (orderInfo?.Address?.CityId != null)
            {
                var city = (await DatabaseHelper.GetCityListAsync())?.Where(c => c.Id == orderInfo.Address.CityId.Value)?.FirstOrDefault();

                if (city != null)
                {
                    orderInfo.Address.CityAlias = city.Alias;
                }
            }
            else if (UtilShared.IsNotNull(orderInfo?.Address?.City))
            {
                var cityInfo = (await DatabaseHelper.GetCityListAsync())?.Where(c => c.Name?.ToLower() == orderInfo.Address.City.ToLower())?.FirstOrDefault();

                if (cityInfo != null)
                {
                    orderInfo.Address.CityAlias = cityInfo.Alias;
                }
            }

            // Must run after OrderInfo is assigned, because both builders prefer the server data
            // over the request.
            OrderItemString = GetOrderItemString();

            PaymentTypeString = GetPaymentTypeString();

            // A non-null refresh also sets a global app setting as a side effect.
            if (orderInfo != null)
                AppSettings.OwnerIsAccepted = true;
        }

        [JsonIgnore]
        public string Number
        {
            get
            {
                if (OrderInfo == null) return string.Empty;

                return OrderInfo.Number;
            }
        }

        [JsonIgnore]
        public string Name
        {
            get
            {
                // Until server data arrives there is no number, so a fixed new-order title is
                // shown instead.
                if (OrderInfo == null)
                    return "Новый заказ";

                return string.Format("{0} {1}{2}", "Заказ", "№", Number);
            }
        }


        /// <summary>
        /// For example, Sum 1500 and Discount 200 give 1300; both values come from the source
        /// chosen by the New fallback.
        /// </summary>
        [JsonIgnore]
        public decimal SumWithDiscount => Sum - Discount;//в карточке истории заказа должна быть сумма со скидкой

        [JsonIgnore]
        public decimal Sum
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.Order.FullSum;

                return OrderInfo.Sum;
            }
        }

        /// <summary>
        /// Also falls back to the request when the server data has no creation time.
        /// </summary>
        [JsonIgnore]
        public DateTime DateCreate
        {
            get
            {
                if (OrderInfo == null || State == ApiDeliveryWorker.State.New ||
                     !OrderInfo.CreatedTime.HasValue)
                    return OrderRequest.Order.DateCreate;

                return OrderInfo.CreatedTime.Value;
            }
        }

        /// <summary>
        /// DateTime.MinValue marks an unknown date and is shown as fixed text rather than a
        /// timestamp.
        /// </summary>
        [JsonIgnore]
        public string DateCreateStr
        {
            get
            {
                if (DateCreate <= DateTime.MinValue)
                    return "Не определена";

                return DateCreate.ToString("dd.MM.yyyy HH:mm:ss");
            }
        }

        /// <summary>
        /// The server delivery date wins. Otherwise the request's date string is parsed, and a
        /// failed parse leaves DateTime.MinValue, which DateDeliveryStr shows as undefined.
        /// </summary>
        [JsonIgnore]
        public DateTime DateDelivery
        {
            get
            {
                if (OrderInfo != null)
                {
                    if (OrderInfo.DeliveryDate.HasValue)
                        return OrderInfo.DeliveryDate.Value;
                    else
                    {
                        DateTime deliveryDate = DateTime.MinValue;

                        DateTime.TryParse(OrderRequest.Order.Date, out deliveryDate);

                        return deliveryDate;
                    }
                }

                DateTime deliveryDate2 = DateTime.MinValue;

                DateTime.TryParse(OrderRequest.Order.Date, out deliveryDate2);

                return deliveryDate2;
            }
        }

        [JsonIgnore]
        public string DateDeliveryStr
        {
            get
            {
                if (DateDelivery <= DateTime.MinValue)
                    return "Не определена";

                return DateDelivery.ToString("dd.MM.yyyy HH:mm");
            }
        }

        [JsonIgnore]
        public string DeliveryInteval { get; set; }


        /// <summary>
        /// Formats as the name followed by the phone in parentheses. The request path uses
        /// null-conditional access, so a missing customer yields " ()".
        /// </summary>
        [JsonIgnore]
        public string Reciepient
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New ||
                    OrderInfo.Customer == null)
                    return string.Format("{0} ({1})", OrderRequest.Customer?.Name, OrderRequest.Customer?.Phone);

                return string.Format("{0} ({1})", OrderInfo.Customer.Name, OrderInfo.Customer.Phone);
            }
        }

        /// <summary>
        /// For server data, a missing address is what marks the order as self-service.
        /// </summary>
        [JsonIgnore]
        public bool IsSelfService
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.Order.IsSelfService;

                return OrderInfo.Address == null;
            }
        }

        [JsonIgnore]
        public string AddressName
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.Order.Address.GetName(true);

                return OrderInfo.Address.GetName(true);
            }
        }

        /// <summary>
        /// Falls back to the request's restaurant name also when the server data has no delivery
        /// terminal.
        /// </summary>
        [JsonIgnore]
        public string TerminalName
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New ||
                    OrderInfo.DeliveryTerminal == null)
                    return OrderRequest.DeliveryRestaurantName;

                return OrderInfo.DeliveryTerminal.RestaurantName;
            }
        }

        [JsonIgnore]
        public string Comment => OrderRequest.Order.CommentOriginal;

        [JsonIgnore]
        public decimal Discount
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.Discount;

                return OrderInfo.Discount;
            }
        }

        [JsonIgnore]
        public bool NoCall => OrderRequest.NoCall;

        [JsonIgnore]
        public bool IsSelfInside => OrderRequest.IsSelfInside;

        [JsonIgnore]
        public OrderRequestCustomData.HowTimesPeriodTypeEnum HowTimesPeriodType
        {
            get
            {
                if (OrderInfo == null ||
                    State == ApiDeliveryWorker.State.New)
                    return OrderRequest.HowTimesPeriodType;

                return OrderInfo.HowTimesPeriodType;
            }
        }

        [JsonIgnore]
        public string HowTimesPeriodTypeStr
        {
            get
            {
                // Only EveryTwoDays has its own text; every other period type, including values
                // not in the enum, shows the daily text.
                switch (HowTimesPeriodType)
                {
                    case OrderRequestCustomData.HowTimesPeriodTypeEnum.EveryTwoDays: return "Раз в два дня";
                    default: return "Ежедневно";
                }
            }
        }

        [JsonIgnore]
        public Guid? DeliveryIntervalId => OrderInfo?.DeliveryIntervalId ?? OrderRequest?.DeliveryIntervalId;

        [JsonIgnore]
        public int OrderCount => OrderRequest?.OrderCount ?? 0;

        [JsonIgnore]
        public int OrderDuration => OrderRequest?.OrderDuration ?? 0;

        /// <summary>
        /// The server flag wins when OrderInfo exists, then the request's flag, and false when
        /// neither is present.
        /// </summary>
        [JsonIgnore]
        public bool IsChildOrder => OrderInfo?.IsChildOrder ?? OrderRequest?.IsChildOrder ?? false;

        [JsonIgnore]
        public string ParentOrderNumber => OrderRequest?.ParentOrderNumber;

        [JsonIgnore]
        public Guid? ParentOrderId => OrderRequest?.ParentOrderId;

        [JsonIgnore]
        public string CustomCheckFirst => OrderRequest?.CustomCheckFirst;

        [JsonIgnore]
        public string CustomCheckSecond => OrderRequest?.CustomCheckSecond;

        /// <summary>
        /// Tries the server sort date, then the request's sort date, then the request's creation
        /// date.
        /// </summary>
        public DateTime DateSort => OrderInfo?.DateSort ?? OrderRequest?.DateSort ?? OrderRequest.Order.DateCreate;

        [JsonIgnore]
        public bool IsLocal => OrderInfo == null;

        /// <summary>
        /// Never null, since the last fallback is the non-nullable OrderIdSaved.
        /// </summary>
        [JsonIgnore]
        public Guid? OrderId => OrderInfo?.OrderId
                             ?? OrderRequest?.Order?.ExternalId
                             ?? OrderIdSaved;

        [JsonProperty("orderId")]
        public Guid OrderIdSaved {  get; }


        [JsonProperty("state")]
        private ApiDeliveryWorker.State state { get; set; }

        /// <summary>
        /// Read by the New fallback in the getters above; GetState converts a status string to this
        /// type.
        /// </summary>
        public ApiDeliveryWorker.State State { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// Builds one line per item joined by CRLF and prefers server items over request items.
        /// Outside the befit app type, each line gets its amount with no decimals. After eight
        /// items, the ninth name is followed by "..." and the loop stops, so ten items give eight
        /// counted lines plus a ninth ending in "...". For befit, all names are listed without
        /// counts.
        /// </summary>
        private string GetOrderItemString()
        {
            string res = string.Empty;

            if (OrderInfo != null &&
                OrderInfo.Items != null
                && OrderInfo.Items.Count > 0)
            {
                var index = 0;

                foreach (var item in OrderInfo.Items)
                {
                    index++;

                    if (!string.IsNullOrEmpty(res))
                        res += "\r\n";
                        
                    res += item.Name;

                    if (AppConfig.AppType != "befit")
                    {
                        if (index <= 8)
                            res += string.Format(" ({0} {1})", item.Amount.ToString("0"), "шт");
                        else
                        {
                            res += "...";
                            break;
                        }
                    }
                }
            }
            else if (OrderRequest.Order.Items != null &&
                OrderRequest.Order.Items.Count > 0)
            {
                var index = 0;

                foreach (var item in OrderRequest.Order.Items)
                {
                    index++;

                    if (!string.IsNullOrEmpty(res))
                        res += "\r\n";

                    res += item.Name;

                    if (AppConfig.AppType != "befit")
                    {
                        if (index <= 8)
                            res += string.Format(" ({0} {1})", item.Amount.ToString("0"), "шт");
                        else
                        {
                            res += "...";
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Joins payment type names with commas and prefers server payments over request payments.
        /// A payment whose code matches the configured online pay code, compared
        /// case-insensitively, gets a wallet label in parentheses. The label comes from the same
        /// source's Apple Pay or Google Pay flag, with Apple checked first.
        /// </summary>
        private string GetPaymentTypeString()
        {
            string paymentTimeCash = AppConfig.External.OnlinePayTypeCode;

            string res = string.Empty;

            if (OrderInfo != null &&
                OrderInfo.Payments != null &&
                OrderInfo.Payments.Count > 0)
            {
                foreach (var item in OrderInfo.Payments)
                {
                    if (!string.IsNullOrEmpty(res))
                        res += ", ";

                    res += item.PaymentType.Name;

                    if (item.PaymentType?.Code?.ToLower() == paymentTimeCash?.ToLower())
                    {
                        if (OrderInfo.IsApplePay)
                            res += string.Format(" ({0})", "\uF8FFPay");
                        else if (OrderInfo.IsGooglePay)
                            res += string.Format(" ({0})", "Google Pay");
                    }
                }
            }
            else if (OrderRequest != null &&
                OrderRequest.Order.PaymentItems != null &&
                OrderRequest.Order.PaymentItems.Count > 0)
            {
                foreach (var item in OrderRequest.Order.PaymentItems)
                {
                    if (!string.IsNullOrEmpty(res))
                        res += ", ";

                    res += item.PaymentType.Name;

                    if (item.PaymentType?.Code?.ToLower() == paymentTimeCash?.ToLower())
                    {
                        if (OrderRequest.IsApplePay)
                            res += string.Format(" ({0})", "\uF8FFPay");
                        else if (OrderRequest.IsGooglePay)
                            res += string.Format(" ({0})", "Google Pay");
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Leaves both order sources unset and LocalId at its default.
        /// </summary>
        public History()
        {
            Kind = HistoryKind.Order;
        }

        /// <summary>
        /// A null request returns early with only Kind set. Otherwise LocalId reuses the order's
        /// ExternalId when present, else a new Guid. The cached strings are built from the request,
        /// since OrderInfo is still null.
        /// </summary>
        public History(OrderRequest orderRequest)
        {
            Kind = HistoryKind.Order;

            if (orderRequest == null)
                return;

            OrderRequest = orderRequest;

            LocalId = orderRequest.Order.ExternalId ?? Guid.NewGuid();

            OrderItemString = GetOrderItemString();

            PaymentTypeString = GetPaymentTypeString();
        }

        /// <summary>
        /// Matches the upper-cased status against English and Russian server values, so "on the
        /// way" becomes "ON THE WAY" and maps to OnWay. A null status throws on ToUpper, and any
        /// unrecognized value maps to Completed.
        /// </summary>
        public static ApiDeliveryWorker.State GetState(string status)
        {
            switch (status.ToUpper())
            {
                case "НЕ ОТПРАВЛЕН": return ApiDeliveryWorker.State.Fail;

                case "UNCONFIRMED":
                case "NEW":
                case "НОВАЯ":
                case "НОВЫЙ":
                case "AWAITING":
                case "AWAITING DELIVERY": return ApiDeliveryWorker.State.New;

                case "IN PROGRESS":
                case "ГОТОВИТСЯ": return ApiDeliveryWorker.State.Cooking;

                case "ЖДЕТ ОТПРАВКИ":
                case "ГОТОВО":
                case "READY":
                case "WAITING":
                case "ON_WAY":
                case "ON THE WAY": return ApiDeliveryWorker.State.OnWay;

                case "CANCELLED":
                case "CANCELED":
                case "ОТМЕНЕНА":
                case "ОТМЕНЕН": return ApiDeliveryWorker.State.Canceled;

                case "НЕ ПОДТВЕРЖДЕНА":
                case "CLOSED":
                case "ЗАКРЫТА":
                case "DELIVERED":
                case "ДОСТАВЛЕНА": return ApiDeliveryWorker.State.Completed;

                default: return ApiDeliveryWorker.State.Completed;
            }
        }

        /// <summary>
        /// OnWay and Completed have separate self-service texts, Register and New share one text,
        /// and Fail or any state not listed falls to the default text.
        /// </summary>
        public static string GetStatus(ApiDeliveryWorker.State state, bool isSelfService)
        {
            string res;
            switch (state)
            {
                case ApiDeliveryWorker.State.Register: res = "Новый"; break;
                case ApiDeliveryWorker.State.New: res = "Новый"; break;
                case ApiDeliveryWorker.State.Cooking: res = "Готовится"; break;
                case ApiDeliveryWorker.State.Processing: res = "В обработке"; break;
                case ApiDeliveryWorker.State.OnWay: res = isSelfService ? "Готов к выдаче" : "В пути"; break;
                case ApiDeliveryWorker.State.Completed: res = isSelfService ? "Выполнен" : "Доставлен"; break;
                case ApiDeliveryWorker.State.Canceled: res = "Отменен"; break;
                default:
                    res = "Не отправлен"; break;
            }

            return res;
        }

        /// <summary>
        /// HeaderAndFooter is given Order's underlying value, so the two compare equal.
        /// </summary>
        public enum HistoryKind { Order, Footer, HeaderAndFooter = Order }
    }
}
