using System;
using Newtonsoft.Json;
namespace DeliveryMobile
{
    /// <summary>
    /// Информация о карте
    /// </summary>
    public class GuestCardInfo
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        [JsonProperty(PropertyName = "Id")]
        public Guid? Id { get; set; }
        /// <summary>
        /// Трэк код
        /// </summary>
        [JsonProperty(PropertyName = "Track")]
        public string Track { get; set; }
        /// <summary>
        /// Номер карты
        /// </summary>
        [JsonProperty(PropertyName = "Number")]
        public string Number { get; set; }
        /// <summary>
        /// Активирована ли карта
        /// </summary>
        [JsonProperty(PropertyName = "IsActivated")]
        public bool IsActivated { get; set; }
        /// <summary>
        /// Идентификатор организации
        /// </summary>
        [JsonProperty(PropertyName = "OrganizationId")]
        public Guid OrganizationId { get; set; }
    }
}
