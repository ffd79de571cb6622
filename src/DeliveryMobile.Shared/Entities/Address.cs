/*
 * Holds an address that is both sent as a Request and read from JSON, and turns its parts into
 * display text. CityAlias falls back to City; GetName and GetNameForList build on it and read the
 * global switches AppSettings.IsCityMulty and AppConfig.AddressHomeHidden, so the same address can
 * render differently under other settings. Name is filled only when InitName runs.
 */
using System;
using static DeliveryMobile.ApiDeliveryWorker;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Адрес
    /// </summary>
    public class Address : Request
    {        
        /// <summary>
        /// Город
        /// </summary>
        [JsonProperty(PropertyName = "city")]
        public string City { get; set; }
        /// <summary>
        /// Private, but the attribute maps it to the JSON key cityAlias, so Json.NET still reads
        /// and writes it; other code reaches it through CityAlias.
        /// </summary>
        [JsonProperty(PropertyName = "cityAlias")]
        private string cityAlias { get; set; }
        /// <summary>
        /// Город
        /// </summary>
        public string CityAlias
        {
            get
            {
                // Falls back to City when UtilShared.IsNull treats the alias as unset, so the
                // result can still be null when City is also unset.
                if (!UtilShared.IsNull(cityAlias))
                    return cityAlias;
                return City;
            }
            set
            {
                // Stored as given; assigning a value that UtilShared.IsNull treats as unset makes
                // the getter fall back to City again.
                cityAlias = value;
            }

        }
        /// <summary>
        /// Идентификатор города
        /// </summary>
        [JsonProperty(PropertyName = "cityId")]
        public Guid? CityId { get; set; }

        /// <summary>
        /// Улица
        /// </summary>
        [JsonProperty(PropertyName = "street")]
        public string Street { get; set; }
        /// <summary>
        /// Идентификатор улицы
        /// </summary>
        [JsonProperty(PropertyName = "streetId")]
        public Guid? StreetId { get; set; }
        /// <summary>
        /// Идентификатор улицы в классификаторе
        /// </summary>
        [JsonProperty(PropertyName = "streetClassifierId")]
        public string StreetClassifierId { get; set; }

        /// <summary>
        /// Дом
        /// </summary>
        [JsonProperty(PropertyName = "home")]
        public string Home { get; set; }
        /// <summary>
        /// Корпус
        /// </summary>
        [JsonProperty(PropertyName = "housing")]
        public string Housing { get; set; }
        /// <summary>
        /// Квартира
        /// </summary>
        [JsonProperty(PropertyName = "apartment")]
        public string Apartment { get; set; }
        /// <summary>
        /// Подъезд
        /// </summary>
        [JsonProperty(PropertyName = "entrance")]
        public string Entrance { get; set; }
        /// <summary>
        /// Этаж
        /// </summary>
        [JsonProperty(PropertyName = "floor")]
        public string Floor { get; set; }
        /// <summary>
        /// Домофон
        /// </summary>
        [JsonProperty(PropertyName = "doorphone")]
        public string Doorphone { get; set; }
        /// <summary>
        /// Комментарий
        /// </summary>
        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }
        /// <summary>
        /// Идентификатор региона
        /// </summary>
        [JsonProperty(PropertyName = "regionId")]
        public Guid? RegionId { get; set; }
        [JsonProperty(PropertyName = "localId")]
        public Guid? LocalId { get; set; }

        #region Производные поля
        /// <summary>
        /// Имя адреса (Город, улица, дом, корпус, квартира)
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Координаты
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public LocationInfo Location { get; set; }

        #endregion

        #region методы
        public string GetName(bool isPrefix = true)
        {
            // Pieces are concatenated with their own separators: the city part has a trailing
            // comma, home and apartment have leading commas, and housing has a leading space.
            // Example with IsCityMulty off, Street "Lenina", Home "5", Housing "2", Apartment
            // "10": "Lenina, 5 к2, 10". With isPrefix false, the housing reads " 2". A null Street
            // formats as empty.
            return string.Format("{0}{1}{2}{3}{4}",
                //город
                AppSettings.IsCityMulty ? this.CityAlias + ", " : string.Empty
                //улица
                , this.Street
                //дом
                , UtilShared.IsNotNull(this.Home) && !AppConfig.AddressHomeHidden ? ", " + this.Home : string.Empty
                //корпус
                , UtilShared.IsNotNull(this.Housing) ? (isPrefix ? " к" : " ") + this.Housing : string.Empty
                //квартира
                , UtilShared.IsNotNull(this.Apartment) ? ", " + this.Apartment : string.Empty
                );
        }


        public string GetNameForList()
        {
            // Unlike GetName, the city alias is always included whatever IsCityMulty is, and
            // housing always gets the " к" prefix; home still obeys AddressHomeHidden.
            return this.CityAlias + ", "
                //улица
                + this.Street
                //дом
                + (UtilShared.IsNotNull(this.Home) && !AppConfig.AddressHomeHidden ? ", " + this.Home : string.Empty)
                //корпус
                + (UtilShared.IsNotNull(this.Housing) ? " к" + this.Housing : string.Empty)
                //квартира
                + (UtilShared.IsNotNull(this.Apartment) ? ", " + this.Apartment : string.Empty)
                ;

        }

        public string GetDescriptionForList()
        {
            // Each present part is appended, and Floor and Doorphone carry a leading " / ", so
            // with only Floor "3" set the text starts with " / Этаж: 3".
            if (!string.IsNullOrEmpty(this.Entrance) || !string.IsNullOrEmpty(this.Floor) || !string.IsNullOrEmpty(this.Doorphone))
                return (!string.IsNullOrEmpty(this.Entrance) ? "Подъезд: " + this.Entrance : string.Empty) + (!string.IsNullOrEmpty(this.Floor) ? " / Этаж: " + this.Floor : string.Empty) + (!string.IsNullOrEmpty(this.Doorphone) ? " / Домофон: " + this.Doorphone : string.Empty);
            // Returns an empty string, not null, when none of the three parts is set.
            return string.Empty;
        }

        /// <summary>
        /// Проставить имя адреса (Город, улица, дом, корпус, квартира)
        /// </summary>
        /// <param name="isPrefix">Есть ли приставка перед номером</param>
        public void InitName(bool isPrefix = true)
        {
            // Name is a plain settable property, so it stays stale until this runs again after the
            // parts change.
            this.Name = this.GetName(isPrefix);
        }
        #endregion
    }
}
