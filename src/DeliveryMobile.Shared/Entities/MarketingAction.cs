using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Реклама / мероприятия компании для приложения
    /// </summary>
    public class MarketingAction
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }
        /// <summary>
        /// Наименование
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name{ get; set; }
        /// <summary>
        /// Описание
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description{ get; set; }

        /// <summary>
        /// Действует С
        /// </summary>

        [JsonProperty(PropertyName = "periodFrom")]
        private string periodFromStr { get; set; }

        /// <summary>
        /// Действует С
        /// </summary>

        [JsonIgnore()]
        public DateTime? PeriodFrom
        {
            get
            {
                if (UtilShared.IsNull(periodFromStr))
                    return null;
                DateTime dt = DateTime.MinValue;
                // DateTime.TryParse uses the current culture, so the accepted formats depend on
                // device settings. PeriodTo is parsed the same way.
                DateTime.TryParse(periodFromStr, out dt);
                return dt;
            }
        }


        /// <summary>
        /// Действует До
        /// </summary>
        [JsonProperty(PropertyName = "periodTo")]
        public string periodToStr { get; set; }

        /// <summary>
        /// Действует До
        /// </summary>

        [JsonIgnore()]
        public DateTime? PeriodTo
        {
            get
            {
                if (UtilShared.IsNull(periodToStr))
                    return null;
                DateTime dt = DateTime.MinValue;
                DateTime.TryParse(periodToStr, out dt);
                return dt;
            }
        }

        /// <summary>
        /// Ссылка на изображение (общее)
        /// </summary>
        [JsonProperty(PropertyName = "imageUrl")]
        public string ImageUrl { get; set; }

        /// <summary>
        /// Ссылка на изображение (общее)
        /// </summary>
        [JsonProperty(PropertyName = "imageId")]
        public Guid ImageId { get; set; }

        /// <summary>
        /// Ссылка на под изображение
        /// </summary>
        [JsonProperty(PropertyName = "smallImageUrl")]
        public string SmallImageUrl { get; set; }

        /// <summary>
        /// Ссылка на под изображение
        /// </summary>
        [JsonProperty(PropertyName = "smallImageId")]
        public Guid SmallImageId { get; set; }

        /// <summary>
        /// Дата обновления для загрузки новой картинки
        /// </summary>
        [JsonProperty(PropertyName = "uploadDate")]
        public string UploadDate { get; set; }

        /// <summary>
        /// Цена
        /// </summary>
        [JsonProperty(PropertyName = "price")]
        public decimal Price{ get; set; }
        /// <summary>
        /// Список городов ТТ
        /// </summary>
        [JsonProperty(PropertyName = "cityIdList")]
        public List<Guid> CityIdList{ get; set; }
        /// <summary>
        /// Список отделов ТТ
        /// </summary>
        [JsonProperty(PropertyName = "departmentIdList")]
        public List<Guid> DepartmentIdList{ get; set; }
        /// <summary>
        /// Список идентификаторов товаров
        /// </summary>
        [JsonProperty(PropertyName = "productIdList")]
        public List<Guid> ProductIdList{ get; set; }
        /// <summary>
        /// Список ссылок для открытия в браузере по нажатию
        /// </summary>
        [JsonProperty(PropertyName = "linkList")]
        public List<string> LinkList{ get; set; }
        /// <summary>
        /// Список времен доступности рекламы/мероприятия
        /// </summary>
        [JsonProperty(PropertyName = "workTimeList")]
        public List<AvailableDayTime> WorkTimeList{ get; set; }

        /// <summary>
        /// Active when the moment lies within the period bounds, both inclusive, and, if work times
        /// are given, inside at least one of them. A missing bound leaves that side open.
        /// </summary>
        public bool IsActive(DateTime dateTime)
        {
            // Minute of the day with seconds dropped, e.g. 14:30:59 gives 870.
            int minuteNow = dateTime.Hour * 60 + dateTime.Minute;
            // Converts .NET's Sunday = 0 into 7, giving Monday = 1 through Sunday = 7 to match
            // AvailableDayTime.DayOfWeek.
            var dayOfWeek = dateTime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dateTime.DayOfWeek;//воскресенье первым должно быть, а не семь
            if (dateTime < (this.PeriodFrom ?? DateTime.MinValue) || dateTime > (this.PeriodTo ?? DateTime.MaxValue))
                return false;
            // A null or empty WorkTimeList places no time limit. An entry with DayOfWeek 0 applies
            // to every day, and From and To are inclusive. Example: Sunday 14:30 matches {7, 600,
            // 1200} and {0, 870, 870}, but not {1, 600, 1200}.
            if (WorkTimeList != null && WorkTimeList.Count > 0 &&
                !WorkTimeList.Any(wt => (wt.DayOfWeek == 0 || wt.DayOfWeek == dayOfWeek) && minuteNow >= wt.From && minuteNow <= wt.To))
                        return false;
            return true;
        }

        /// <summary>
        /// Существует ли изображение по ссылке?
        /// </summary>
        [JsonIgnore()]
        public bool IsImageExist
        {
            get
            {
                // Only ImageUrl is checked; ImageId and SmallImageUrl play no part.
                return !string.IsNullOrEmpty(this.ImageUrl); 
            }
        }
    }
    

    /// <summary>
    /// One availability window for a marketing action. IsActive treats From and To as minutes since
    /// midnight, both inclusive.
    /// </summary>
    public class AvailableDayTime
    {
        /// <summary>
        /// Если 0, то все дни недели. Если > 0, то 1 - это понедельник.
        /// </summary>
        [JsonProperty(PropertyName = "dayOfWeek")]
        public int DayOfWeek { get; set; }
        /// <summary>
        /// Время доступности с, минут с 0:00
        /// </summary>
        [JsonProperty(PropertyName = "from")]
        public int From { get; set; }
        /// <summary>
        /// Время доступности до, минут с 0:00
        /// </summary>                
        [JsonProperty(PropertyName = "to")]
        public int To { get; set; }

        /// <summary>
        /// Время доступности с в формате HH:mm для индикации ошибки
        /// </summary>
        [JsonProperty(PropertyName = "fromStr")]
        public string FromStr { get; set; }
        /// <summary>
        /// Время доступности с в формате HH:mm для индикации ошибки
        /// </summary>
        [JsonProperty(PropertyName = "toStr")]
        public string ToStr { get; set; }
    }
}
