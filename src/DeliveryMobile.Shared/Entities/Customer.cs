using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Информация о клиенте
    /// </summary>
    public class Customer
    {
        /// <summary>
        /// Идентификатор клиента
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid? Id { get; set; }
        /// <summary>
        /// Имя
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Телефон
        /// </summary>
        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }
        /// <summary>
        /// Родной язык
        /// </summary>
        [JsonProperty(PropertyName = "cultureName")]
        public string CultureName { get; set; }
        /// <summary>
        /// Любимое блюдо
        /// </summary>
        [JsonProperty(PropertyName = "favouriteDish")]
        public string FavouriteDish { get; set; }
        /// <summary>
        /// День рождения (dd.MM.yyyy)
        /// </summary>
        [JsonProperty(PropertyName = "birthday")]
        public string BirthdayStr { get; set; }
        /// <summary>
        /// День рождения
        /// </summary>
        [JsonIgnore]
        public DateTime? Birthday {
            get
            {
                if (UtilShared.IsNull(BirthdayStr))
                    return null;
                DateTime dt = DateTime.MinValue;
                // Accepts exactly "dd.MM.yyyy" or "yyyy-MM-dd" in the invariant culture. For
                // example, "05.03.1990" and "1990-03-05" both give 5 March 1990. Any other text
                // yields null rather than an exception. The property is read-only: change
                // BirthdayStr to change it.
                if (DateTime.TryParseExact(BirthdayStr, new[] { "dd.MM.yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    return dt;
                return null;
            }
        }
        /// <summary>
        /// Электронная почта
        /// </summary>
        [JsonProperty(PropertyName = "email")]
        public string Email { get; set; }
        /// <summary>
        /// Ник
        /// </summary>
        [JsonProperty(PropertyName = "nick")]
        public string Nick { get; set; }
        /// <summary>
        /// Отчество
        /// </summary>
        [JsonProperty(PropertyName = "middleName")]
        public string MiddleName { get; set; }
        /// <summary>
        /// Фамилия
        /// </summary>
        [JsonProperty(PropertyName = "surName")]
        public string SurName { get; set; }
        /// <summary>
        /// Следует получать информацию о скиках и призах
        /// </summary>
        [JsonProperty(PropertyName = "shouldReceivePromoActionsInfo")]
        public bool ShouldReceivePromoActionsInfo { get; set; }
        /// <summary>
        /// Пол (0 – не указан, 1 – мужской, 2 – женский)
        /// </summary>
        [JsonProperty(PropertyName = "sex")]
        private int SexInt { get; set; }
        /// <summary>
        /// Пол
        /// </summary>
        [JsonIgnore]
        public SexType Sex { 
            get 
            {
                // Maps the wire value: 1 is Male, 2 is Women, and 0 or any other number is
                // NotSpecified.
                switch (SexInt)
                {
                    case 1:
                        return SexType.Male;
                    case 2:
                        return SexType.Women;
                    default:
                        return SexType.NotSpecified;
                }
            }
        }

        #region Фото
        /// <summary>
        /// Идентификатор фотографии клиента
        /// </summary>
        [JsonProperty(PropertyName = "imageId")]
        public Guid? ImageId { get; set; }
        #endregion

        #region Настилки
        /// <summary>
        /// Пользовательские настройки - для внутренней реализации, строка. На нее маппим UserSettings. тут необязательное поле
        /// </summary>
        [JsonProperty(PropertyName = "customProperties")]
        public string CustomProperties { get; set; }
        /// <summary>
        /// Пользовательские настройки - для внутренней реализации, строка
        /// </summary>
        [JsonProperty(PropertyName = "publicCustomProperties")]
        public string PublicCustomProperties { get; set; }
        #endregion
        /// <summary>
        /// Баланс
        /// </summary>
        [JsonProperty(PropertyName = "balance")]
        public decimal Balance { get; set; }
        /// <summary>
        /// На клиента наложен запрет (блокировка).
        /// </summary>
        [JsonProperty(PropertyName = "isBlocked")]
        public bool IsBlocked { get; set; }

        /// <summary>
        /// Дополнительные телефоны клиента
        /// </summary>
        [JsonProperty(PropertyName = "additionalPhones")]
        public List<AdditionalPhones> AdditionalPhones { get; set; }

        /// <summary>
        /// Адреса клиента
        /// </summary>
        [JsonProperty(PropertyName = "addresses")]
        public List<CustomerAddress> Addresses { get; set; }

        /// <summary>
        /// Дисконтная карта
        /// </summary>
        [JsonProperty(PropertyName = "card")]
        public GuestCardInfo Card { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Внешний идентификатор. Только для чтения
        /// </summary>
        [JsonProperty(PropertyName = "externalId")]
        public Guid? ExternalId { get; set; }


        /// <summary>
        /// The numeric values line up with the "sex" wire codes 0, 1 and 2. Keep them in step with
        /// the mapping in Sex.
        /// </summary>
        public enum SexType
        {
            /// <summary>
            /// Unknown is only another name for 0; the two cannot be told apart at run time.
            /// </summary>
            NotSpecified = 0, Unknown = NotSpecified,
            Male,
            Women
        }

        #region Методы
        /// <summary>
        /// Сделать копию объекта
        /// </summary>
        /// <returns>Копия</returns>
        public Customer GetCopy()
        {
            // Shallow copy: AdditionalPhones, Addresses and Card are shared with the original, so
            // editing them through the copy changes both.
            Customer result = (Customer)this.MemberwiseClone();
            return result;
        }
        #endregion
    }
}
