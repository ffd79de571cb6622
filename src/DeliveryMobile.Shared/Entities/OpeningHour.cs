using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// График работы по дню недели
    /// </summary>
    public class OpeningHour
    {
        /// <summary>
        /// Закрыта (в этот день)
        /// </summary>
        [JsonProperty(PropertyName = "closed")]
        public bool Closed { get; set; }
        /// <summary>
        /// Весь день (без выходных)
        /// </summary>
        [JsonProperty(PropertyName = "allDay")]
        public bool AllDay { get; set; }
        /// <summary>
        /// От (в минутах от 00:00)
        /// </summary>
        [JsonProperty(PropertyName = "from")]
        public int From { get; set; }
        /// <summary>
        /// До (в минутах от 00:00)
        /// </summary>
        [JsonProperty(PropertyName = "to")]
        public int To { get; set; }
        /// <summary>
        /// Минимальная сумма заказа
        /// </summary>
        [JsonProperty(PropertyName = "minSum")]
        public decimal MinSum { get; set; }
        /// <summary>
        /// Время доставки
        /// </summary>
        [JsonProperty(PropertyName = "deliveryDurationInMinutes")]
        public int DeliveryDurationInMinutes { get; set; }

        /// <summary>
        /// Продолжительность посещения ТТ, в минутах
        /// </summary>
        [JsonProperty(PropertyName = "selfServiceDurationInMinutes")]
        public int SelfServiceDurationInMinutes { get; set; }
    }
}
