namespace DeliveryMobile
{
    /// <summary>
    /// Оплата
    /// </summary>
    public class PaymentItem
    {
        /// <summary>
        /// Сумма оплаты
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "sum")]
        public decimal Sum { get; set; }

        /// <summary>
        /// Тип оплаты
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "paymentType")]
        public PaymentType PaymentType { get; set; }

        /// <summary>
        /// Признак что проведен онлайн платеж
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isProcessedExternally")]
        public bool IsProcessedExternally { get; set; }

        /// <summary>
        /// Признак что это предварительное средство платежа
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isPreliminary")]
        public bool IsPreliminary { get; set; }

        /// <summary>
        /// Признак что позиция добавлена во внешних учетных системах
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "isExternal")]
        public bool IsExternal { get; set; }

        /// <summary>
        /// Иные дополнительные данные
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "additionalData")]
        public string AdditionalData { get; set; }
    }
}
