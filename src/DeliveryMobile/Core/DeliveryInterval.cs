/*
 * Delivery interval read from JSON as an id and its text value.
 */
using System;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Интервал доставки
    /// </summary>
    public class DeliveryInterval
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
