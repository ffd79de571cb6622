using System;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Адрес клиента
    /// </summary>
    public class CustomerAddress
    {
        /// <summary>
        /// Дополнительная информация
        /// </summary>
        [JsonProperty(PropertyName = "additionalInfo")]
        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Строение
        /// </summary>
        [JsonProperty(PropertyName = "building")]
        public string Building { get; set; }

        /// <summary>
        /// Город
        /// </summary>
        [JsonProperty(PropertyName = "cityName")]
        public string CityName { get; set; }

        /// <summary>
        /// Домофон
        /// </summary>
        [JsonProperty(PropertyName = "doorphone")]
        public string Doorphone { get; set; }

        /// <summary>
        /// Подъезд
        /// </summary>
        [JsonProperty(PropertyName = "entrance")]
        public string Entrance { get; set; }

        /// <summary>
        /// Квартира
        /// </summary>
        [JsonProperty(PropertyName = "flat")]
        public string Flat { get; set; }

        /// <summary>
        /// Этаж
        /// </summary>
        [JsonProperty(PropertyName = "floor")]
        public string Floor { get; set; }

        /// <summary>
        /// Дом
        /// </summary>
        [JsonProperty(PropertyName = "house")]
        public string House { get; set; }

        /// <summary>
        /// Адрес является основным
        /// </summary>
        [JsonProperty(PropertyName = "isMain")]
        public bool IsMain { get; set; }

        /// <summary>
        /// Регион
        /// </summary>
        [JsonProperty(PropertyName = "region")]
        public string Region { get; set; }

        /// <summary>
        /// Идентификатор региона
        /// </summary>
        [JsonProperty(PropertyName = "regionId")]
        public Guid? RegionId { get; set; }

        /// <summary>
        /// Наименование региона
        /// </summary>
        [JsonProperty(PropertyName = "regionName")]
        public string RegionName { get; set; }

        /// <summary>
        /// Улица
        /// </summary>
        [JsonProperty(PropertyName = "street")]
        public string Street { get; set; }

        /// <summary>
        /// Идентификатор из КЛАДР-а для улицы
        /// </summary>
        [JsonProperty(PropertyName = "streetClassifierId")]
        public Guid? StreetClassifierId { get; set; }

        /// <summary>
        /// Идентификатор улицы
        /// </summary>
        [JsonProperty(PropertyName = "streetId")]
        public Guid? StreetId { get; set; }

        /// <summary>
        /// Наименование улицы
        /// </summary>
        [JsonProperty(PropertyName = "streetName")]
        public string StreetName { get; set; }
    }
}
