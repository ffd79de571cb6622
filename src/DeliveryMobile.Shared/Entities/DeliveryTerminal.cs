using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Торговая точка
    /// </summary>
    public class DeliveryTerminal
    {
        /// <summary>
        /// Имя
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Id
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }
        /// <summary>
        /// Адрес
        /// </summary>
        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }
        /// <summary>
        /// Часы работы по дням недели
        /// </summary>
        [JsonProperty(PropertyName = "openingHours")]
        public List<OpeningHour> OpeningHours { get; set; }
        /// <summary>
        /// Координаты
        /// </summary>
        [JsonProperty(PropertyName = "location")]
        public LocationInfo LocationInfo { get; set; }
        /// <summary>
        /// Список городов ТТ
        /// </summary>
        [JsonProperty(PropertyName = "cityIdList")]
        public List<Guid> CityIdList { get; set; }
        /// <summary>
        /// Список отделов ТТ
        /// </summary>
        [JsonProperty(PropertyName = "departmentIdList")]
        public List<Guid> DepartmentIdList { get; set; }
        /// <summary>
        /// Часы работы ТТ строкой (распарсен на сервере)
        /// Формат: Сегодня: <Время> / Завтра: <Время>
        /// </summary>
        [JsonProperty(PropertyName = "openingHoursStr")]
        public string OpeningHoursStr { get; set; }
        /// <summary>
        /// Перерыв в работе, оставшееся время (c УДТ пришло)
        /// </summary>
        [JsonProperty(PropertyName = "workBreakExpired")]
        public DateTime? WorkBreakExpired { get; set; }
        /// <summary>
        /// Продолжительность посещения ТТ, кастомная, в минутах, вычисленная исходя из планового ожидания от планшетов
        /// </summary>
        [JsonProperty(PropertyName = "selfServiceDurationInMinutes")]
        public int SelfServiceDurationInMinutes { get; set; }
        /// <summary>
        /// Продолжительность посещения ТТ, кастомная, в минутах, вычисленная исходя из планового ожидания
        /// </summary>
        [JsonProperty(PropertyName = "selfServiceDurationInMinutesOriginal")]
        public int? SelfServiceDurationInMinutesOriginal { get; set; }

        /// <summary>
        /// ТТ скрыта для показа на сайте (вычисляется по расписанию)
        /// </summary>
        [JsonProperty(PropertyName = "isHide")]
        public bool IsHide { get; set; }
        /// <summary>
        /// Запрет бронирования на сайте, например, ТТ закрыта
        /// </summary>
        [JsonProperty(PropertyName = "isBookProhibited")]
        public bool IsBookProhibited { get; set; }
        /// <summary>
        /// Запрет заказов на сайте, например, в ресторанах полностью зал закрыт
        /// </summary>
        [JsonProperty(PropertyName = "isOrderProhibited")]
        public bool IsOrderProhibited { get; set; }
        /// <summary>
        /// Время ожидания заказа кастомное
        /// </summary>
        public bool IsCustomSelfServiceDuration
        {
            get
            {
                // True whenever the server sent an original duration, even if it equals
                // SelfServiceDurationInMinutes.
                return this.SelfServiceDurationInMinutesOriginal.HasValue;
            }
        }

        /// <summary>
        /// Список дотсупных типов обработки заказа
        /// </summary>
        [JsonProperty(PropertyName = "orderTypeList")]
        private List<String> OrderTypeListStr { get; set; }

        /// <summary>
        /// Список доступных типов оплаты
        /// </summary>
        [JsonProperty(PropertyName = "paymentTypeList")]
        public List<string> PaymentTypeList { get; set; }
        /// <summary>
        /// Дата доставки или брони можно ли поставить предзаказ или нет
        /// </summary>
        [JsonProperty(PropertyName = "orderDateIsChange")]
        public bool OrderDateIsChange { get; set; }
        /// <summary>
        /// Телефоны ТТ
        /// </summary>
        [JsonProperty(PropertyName = "phoneList")]
        public List<string> PhoneList { get; set; }
        /// <summary>
        /// Наименование группы доставки
        /// </summary>
        [JsonProperty(PropertyName = "deliveryGroupName")]
        public string DeliveryGroupName { get; set; }
        /// <summary>
        /// Если type=selfinside, то есть такой вид обработки заказов
        /// </summary>
        [JsonProperty(PropertyName = "isSelfInsideBookTable")]
        public bool IsSelfInsideBookTable { get; set; }

        #region вычисляемые
        /// <summary>
        /// Причина, почему ТТ не доступна
        /// </summary>
        [JsonIgnore]
        public string NotAvailableDescription { get; set; }
        /// <summary>
        /// Доступна по товарам?
        /// </summary>
        [JsonIgnore]
        public bool AvailableByProduct { get; set; }
        /// <summary>
        /// Доступна по расположенности?
        /// </summary>
        [JsonIgnore]
        public bool AvailableByDistance { get; set; }
        /// <summary>
        /// Доступность по времени работы?
        /// </summary>
        [JsonIgnore]
        public bool AvailableByWorkTime { get; set; }
        /// <summary>
        /// Доступна по типу заказа?
        /// </summary>
        [JsonIgnore]
        public bool AvailableByOrderType { get; set; }
        /// <summary>
        /// Находится ли в перерыве от работы?
        /// </summary>
        [JsonIgnore]
        public bool IsWorkBreak { get; set; }
        /// <summary>
        /// Расстояние до точки
        /// </summary>
        [JsonIgnore]
        public float? Distance { get; set; }
        /// <summary>
        /// Расстояние до точки (отформатированное)
        /// </summary>
        [JsonIgnore]
        public string DistanceStr { get; set; }

        #endregion
        #region методы
        /// <summary>
        /// Список типов обработки заказа
        /// </summary>
        public List<OrderTypeEnum> OrderTypeList
        {
            get
            {
                // A new list is built on every read, so changes made to the returned list are not
                // kept.
                List<OrderTypeEnum> result = new List<OrderTypeEnum>();

                // Matching is case-insensitive via ToLower, and unknown strings are ignored. The
                // output order is always Delivery, SelfService, SelfInside whatever the input
                // order, and duplicates collapse.
                if (OrderTypeListStr != null && OrderTypeListStr.Count > 0)
                {
                    //заказ на доставку
                    if (OrderTypeListStr.Any(x => x.ToLower() == "delivery"))
                        result.Add(OrderTypeEnum.Delivery);
                    //заказ НЕ на доставку
                    if (OrderTypeListStr.Any(x => x.ToLower() == "selfservice"))
                        result.Add(OrderTypeEnum.SelfService);
                    //заказ НЕ на доставку в зале
                    if (OrderTypeListStr.Any(x => x.ToLower() == "selfinside"))
                        result.Add(OrderTypeEnum.SelfInside);
                }
                // A null, empty or wholly unrecognized list means no restriction: all three types
                // are allowed.
                if (result.Count == 0)
                {
                    result.Add(OrderTypeEnum.Delivery);
                    result.Add(OrderTypeEnum.SelfService);
                    result.Add(OrderTypeEnum.SelfInside);
                }

                return result;
            }
        }
        /// <summary>
        /// Сравниение объектов
        /// </summary>
        /// <param name="obj">Объект</param>
        /// <returns>Истина - объекты одинаковы, ложь - объекты разные</returns>
        public override bool Equals(System.Object obj)
        {
            //Если параметр объекта является нулевой ссылкой, вернуть false.
            if (obj == null || GetType() != obj.GetType())
            {
                // The exact-type check means an instance of a derived type is never equal to a
                // DeliveryTerminal with the same Id.
                return false;
            }

            // Identity is the Id alone. GetHashCode uses the same field, so the two must change
            // together for dictionaries and Distinct.
            return this.Id == ((DeliveryTerminal)obj).Id;
        }
        /// <summary>
        /// Получить хэш код объекта
        /// </summary>
        /// <returns>Хэш код</returns>
        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }

        /// <summary>
        /// Получить часы работы ТТ по дате
        /// </summary>
        /// <param name="date">Дата</param>
        /// <returns>График работы</returns>
        public OpeningHour OpeningHour(DateTime date)
        {
            // OpeningHours is read by position using the index from UtilShared.Number, so the list
            // order must follow that numbering.
            int day = UtilShared.Number(date.DayOfWeek);
            // A missing or too short schedule gives null. IsOpenByWorkTime treats this as closed,
            // and GetOpenHourAverage skips the terminal.
            if (OpeningHours == null || OpeningHours.Count <= day)
                return null;

            return OpeningHours[day];
        }

        /// <summary>
        /// Проверка времени работы
        /// </summary>
        /// <param name="dateTime">Дата проверки</param>
        /// <param name="isSelfService">Заказ самовывоз</param>
        /// <returns>Доступна ТТ?</returns>
        public bool IsOpenByWorkTime(DateTime dateTime, bool isSelfService)
        {
            OpeningHour day = this.OpeningHour(dateTime);
            if (day == null || day.Closed)
                return false;
            // AllDay takes precedence; From and To are not checked.
            if (day.AllDay)
                return true;

            // Minutes since midnight, with seconds as a fraction, e.g. 13:30:30 is 810.5.
            double currentMinutes = (dateTime - dateTime.Date).TotalMinutes;
            // To may exceed 1440 for a shift running past midnight, and the shifted value lets
            // early-morning times match it. Example: From 600, To 1560 (10:00 to 02:00); at 01:00
            // currentMinutes is 60 and currentMinutes2 is 1500, so the terminal is open. Both
            // bounds are inclusive.
            double currentMinutes2 = currentMinutes + 1440;
            return (currentMinutes >= day.From && currentMinutes <= day.To)
                || (currentMinutes2 >= day.From && currentMinutes2 <= day.To); //все равно попали в предыдущий интервал
        }

        /// <summary>
        /// Найти самый долгий вариант
        /// </summary>
        /// <param name="terminalList">Список ТТ</param>
        /// <param name="date">Дата</param>
        /// <returns>Среднее время</returns>
        public static OpeningHour GetOpenHourAverage(List<DeliveryTerminal> terminalList, DateTime date)
        {
            // Seeded with an empty window (From 1440, To 0) so the first open day replaces both
            // bounds. Durations start at 60 and 30, so the result never drops below them.
            OpeningHour smallDayHours = new OpeningHour()
            {
                Closed = false,
                AllDay = false,
                From = 24 * 60 //конец суток
            ,
                To = 0,
                MinSum = 0,
                DeliveryDurationInMinutes = 60,
                SelfServiceDurationInMinutes = 30
            };
            // With no terminals the result is not closed, but its window is empty.
            if (terminalList == null || terminalList.Count == 0)
                return smallDayHours;

            // Closed stays true only if every terminal with a schedule for the date is closed.
            // Terminals without one are skipped, so if all are skipped the result is closed.
            smallDayHours.Closed = true;
            foreach (DeliveryTerminal terminal in terminalList)
            {
                OpeningHour day = terminal.OpeningHour(date);
                if (day != null)
                {
                    // The result is AllDay if any terminal is open all day; from then on From and
                    // To stop widening.
                    smallDayHours.AllDay = smallDayHours.AllDay || day.AllDay;
                    smallDayHours.Closed = smallDayHours.Closed && day.Closed;
                    // The window is the span of the open terminals: earliest From and latest To.
                    // For example, 540–1200 and 600–1320 give 540–1320.
                    if (!smallDayHours.AllDay && !day.Closed)
                    {
                        if (day.From < smallDayHours.From)
                            smallDayHours.From = day.From;
                        if (day.To > smallDayHours.To)
                            smallDayHours.To = day.To;
                    }

                    // MinSum and both durations take the maximum over every terminal with a
                    // schedule, closed ones included.
                    if (day.MinSum > smallDayHours.MinSum)
                        smallDayHours.MinSum = day.MinSum;

                    if (day.DeliveryDurationInMinutes > smallDayHours.DeliveryDurationInMinutes)
                        smallDayHours.DeliveryDurationInMinutes = day.DeliveryDurationInMinutes;
                    if (day.SelfServiceDurationInMinutes > smallDayHours.SelfServiceDurationInMinutes)
                        smallDayHours.SelfServiceDurationInMinutes = day.SelfServiceDurationInMinutes;
                }
            }
            return smallDayHours;
        }
        /// <summary>
        /// Часы работы торговой точки
        /// </summary>
        /// <param name="terminal">Торговая точка</param>
        /// <param name="date">Дата</param>
        /// <returns>График работы</returns>
        public static OpeningHour GetOpenHour(DeliveryTerminal terminal, DateTime date)
        {
            // Same rules as the list case, so a single terminal still gets the 60 and 30 minute
            // floors and is closed when it has no schedule.
            List<DeliveryTerminal> terminalList = new List<DeliveryTerminal>();
            terminalList.Add(terminal);
            return GetOpenHourAverage(terminalList, date);
        }

        /// <summary>
        /// Сделать копию объекта
        /// </summary>
        /// <returns>Копия</returns>
        public DeliveryTerminal GetCopy()
        {
            // Shallow copy: OpeningHours, the other lists and LocationInfo are shared with the
            // original.
            DeliveryTerminal result = (DeliveryTerminal)this.MemberwiseClone();

            return result;
        }
        #endregion

        /// <summary>
        /// Сравнение для доступности
        /// </summary>
        public class AvialableComparer : IComparer<DeliveryTerminal>
        {
            private readonly bool isCompareDistance;
            public AvialableComparer(bool isCompareDistance)
            {
                this.isCompareDistance = isCompareDistance;
            }
            /// <summary>
            /// Сравнить
            /// </summary>
            /// <param name="x">Первый объект сравнения</param>
            /// <param name="y">Второй объект сравнения</param>
            /// <returns>Результат сравнения</returns>
            public int Compare(DeliveryTerminal x, DeliveryTerminal y)
            {
                // Nulls sort before any terminal.
                if (x == null)
                {
                    if (y == null)
                        return 0;
                    else
                        return -1;
                }
                if (y == null)
                {
                    return 1;
                }

                // Terminals available by order type come first, since y is compared to x. This
                // outranks every other criterion.
                int compare = y.AvailableByOrderType.CompareTo(x.AvailableByOrderType);
                if (compare != 0)
                    return compare;

                // The first tier is product, distance and no work break together; only when that
                // tier ties does work time decide. Remaining ties go by ascending Distance, with
                // an unknown distance sorting last.
                if (this.isCompareDistance)
                {
                    //по всему кроме расстояния
                    int xAvilable = (x.AvailableByProduct && x.AvailableByDistance && !x.IsWorkBreak) ? -1 : 1;
                    int yAvilable = (y.AvailableByProduct && y.AvailableByDistance && !y.IsWorkBreak) ? -1 : 1;
                    if (xAvilable == yAvilable)
                    {
                        //по работе
                        xAvilable = x.AvailableByWorkTime ? -1 : 1;
                        yAvilable = y.AvailableByWorkTime ? -1 : 1;
                    }
                    if (xAvilable != yAvilable)
                        return xAvilable.CompareTo(yAvilable);

                    //расстоянию
                    return x.Distance.GetValueOrDefault(float.MaxValue).CompareTo(y.Distance.GetValueOrDefault(float.MaxValue));
                }
                else
                {
                    //по всему
                    int xAvilable = (x.AvailableByProduct && !x.IsWorkBreak) ? -1 : 1;
                    int yAvilable = (y.AvailableByProduct && !y.IsWorkBreak) ? -1 : 1;
                    if (xAvilable == yAvilable)
                    {
                        //по работе
                        xAvilable = x.AvailableByWorkTime ? -1 : 1;
                        yAvilable = y.AvailableByWorkTime ? -1 : 1;
                    }
                    // Without distance ordering, terminals equal on product, break and work time
                    // compare as equal, so the sort algorithm decides their relative order.
                    if (xAvilable == yAvilable)
                        return 0;
                    return xAvilable.CompareTo(yAvilable);
                }
            }
        }
    }
}
