using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Дополнительные телефоны
    /// </summary>
    public class AdditionalPhones
    {
        /// <summary>
        /// Номер
        /// </summary>
        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }
    }
}
