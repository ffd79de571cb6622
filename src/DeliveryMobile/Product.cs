using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace DeliveryMobile
{
/// <summary>
/// Блюдо
/// </summary>
public class Product
{
    /// <summary>
    /// Флаг что определена цена по терминалу для модификаторов
    /// </summary>
    private bool isModifierDefaultSumByTerminalUpdate = false;

    /// <summary>
    /// Значение суммы итогового
    /// </summary>
    private decimal modifierDefaultSumByTerminalCalc;

    /// <summary>
    /// Флаг что определена цена по терминалу
    /// </summary>
    private bool isPriceByTerminalUpdate = false;

    /// <summary>
    /// Значение цены по терминалу
    /// </summary>
    private decimal priceByTerminalCalc;

    /// <summary>
    /// Идентификатор, оставлен в наследство
    /// </summary>
    [JsonProperty(PropertyName = "id")]
    public Guid Id { get; set; }

    /// <summary>
    /// Название
    /// </summary>
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    /// <summary>
    /// Артикул
    /// </summary>
    [JsonProperty(PropertyName = "code")]
    public string Code { get; set; }

    /// <summary>
    /// Описание
    /// </summary>
    [JsonProperty(PropertyName = "description")]
    public string Description { get; set; }

    /// <summary>
    /// Сортировка
    /// </summary>
    [JsonProperty(PropertyName = "order")]
    public int Order { get; set; }

    /// <summary>
    /// Идентификатор группы родитель
    /// </summary>
    [JsonProperty(PropertyName = "parentGroup")]
    public System.Guid? ParentGroup { get; set; }

    /// <summary>
    /// Изображения
    /// </summary>
    [JsonProperty(PropertyName = "images")]
    public List<ImageInfo> Images { get; set; }

    /// <summary>
    /// Картинки для стиккера
    /// </summary>
    [JsonProperty(PropertyName = "stickerImages")]
    public List<ImageInfo> StickerImages { get; set; }

    /// <summary>
    /// Идентификатор группы (null - корневая)
    /// </summary>
    [JsonProperty(PropertyName = "groupId")]
    public System.Guid? GroupId { get; set; }

    /// <summary>
    /// Цена
    /// </summary>
    [JsonProperty(PropertyName = "price")]
    public decimal Price { get; set; }

    /// <summary>
    /// Количество углеводов в блюде (в грамах)
    /// </summary>
    [JsonProperty(PropertyName = "carbohydrateAmount")]
    public decimal CarbohydrateAmount { get; set; }

    /// <summary>
    /// Количество углеводов в блюде с учётом списания (в грамах)
    /// </summary>
    [JsonProperty(PropertyName = "carbohydrateFullAmount")]
    public decimal CarbohydrateFullAmount { get; set; }

    /// <summary>
    /// Количество энергии в блюде (в килокалориях)
    /// </summary>
    [JsonProperty(PropertyName = "energyAmount")]
    public decimal EnergyAmount { get; set; }

    /// <summary>
    /// Количество энергии в блюде с учётом списания (в килокалориях)
    /// </summary>
    [JsonProperty(PropertyName = "energyFullAmount")]
    public decimal EnergyFullAmount { get; set; }

    /// <summary>
    /// Количество жиров в блюде (в грамах)
    /// </summary>
    [JsonProperty(PropertyName = "fatAmount")]
    public decimal FatAmount { get; set; }

    /// <summary>
    /// Количество жиров в блюде с учётом списания (в грамах)
    /// </summary>
    [JsonProperty(PropertyName = "fatFullAmount")]
    public decimal FatFullAmount { get; set; }

    /// <summary>
    /// Количество пищевых волокон в блюде (в грамах)
    /// </summary>
    [JsonProperty(PropertyName = "fiberAmount")]
    public decimal FiberAmount { get; set; }

    /// <summary>
    /// Количество пищевых волокон в блюде с учётом списания (в грамах)
    /// </summary>
    [JsonProperty(PropertyName = "fiberFullAmount")]
    public decimal FiberFullAmount { get; set; }

    /// <summary>
    /// Выход в граммах
    /// </summary>
    [JsonProperty(PropertyName = "weight")]
    public decimal Weight { get; set; }

    /// <summary>
    /// Блюдо включено в меню
    /// </summary>
    public bool IsIncludedInMenu { get { return !IsntIncludedInMenu; } }

    /// <summary>
    /// Блюдо не включено в меню
    /// </summary>
    [JsonProperty(PropertyName = "isntIncludedInMenu")]
    bool IsntIncludedInMenu { get; set; }

    /// <summary>
    /// Модификаторы, доступные при покупке
    /// </summary>
    [JsonProperty(PropertyName = "modifiers")]
    public List<Modifer> Modifiers { get; set; }

    /// <summary>
    /// Групповые модификаторы, доступные при покупке
    /// </summary>
    [JsonProperty(PropertyName = "groupModifiers")]
    public List<Modifer> GroupModifiers { get; set; }

    /// <summary>
    /// Запрещен к продаже в терминалах
    /// </summary>
    [JsonProperty(PropertyName = "prohibitedToSaleOn")]
    public List<ProhibitedToSaleOn> ProhibitedToSaleOn { get; set; }

    /// <summary>
    /// Иная цена в терминалах
    /// </summary>
    [JsonProperty(PropertyName = "differentPricesOn")]
    public List<CustomTerminalPriceInfo> DifferentPricesOn { get; set; }

    /// <summary>
    /// Категория для НДС
    /// </summary>
    [JsonProperty(PropertyName = "category")]
    public string Category { get; set; }

    /// <summary>
    /// Признак что блюдо только для самовывоза
    /// </summary>
    [JsonProperty(PropertyName = "isSelfServiceOnly")]
    public bool IsSelfServiceOnly { get; set; }

    /// <summary>
    /// Признак что блюдо Услуга
    /// </summary>
    [JsonProperty(PropertyName = "isDeliveryService")]
    public bool IsDeliveryService { get; set; }

    /// <summary>
    /// Минимально заказываемый вес
    /// </summary>
    [JsonProperty(PropertyName = "minWeight")]
    public decimal MinWeight { get; set; }

    /// <summary>
    /// Шаг веса
    /// </summary>
    public decimal WeightScale
    {
        // Step used for weight quantities: MinWeight when it is positive, otherwise 1. Example:
        // MinWeight 0.3 gives a step of 0.3. MinWeight 0 or negative gives 1.
        get
        {
            if (MinWeight > 0)
                return MinWeight;
            else
                return 1;
        }
    }

    /// <summary>
    /// Список промокодов, по которым видна позиция
    /// </summary>
    [JsonProperty(PropertyName = "promoCodeList")]
    public List<string> PromoCodeList { get; set; }

    /// <summary>
    /// Является переключателем модификаторов
    /// </summary>
    [JsonProperty(PropertyName = "isModifierSwitcher")]
    public bool IsModifierSwitcher { get; set; }

    /// <summary>
    /// Открывать карточку перед добавлением в корзину
    /// </summary>
    [JsonProperty(PropertyName = "openCardBeforeBasket")]
    public bool OpenCardBeforeBasket { get; set; }

    /// <summary>
    /// Код товара, на который необходимо заменить, если товар попал в корзину
    /// </summary>
    [JsonProperty(PropertyName = "changeBasketProductCodeFirst")]
    public string ChangeBasketProductFirstCodeFirst { get; set; }

    /// <summary>
    /// Код второго товара, на который необходимо заменить, если товар попал в корзину
    /// </summary>
    [JsonProperty(PropertyName = "changeBasketProductCodeSecond")]
    public string ChangeBasketProductFirstCodeSecond { get; set; }

    /// <summary>
    /// Время приготовления блюда
    /// </summary>
    [JsonProperty(PropertyName = "duration")]
    public int Duration { get; set; }

    /// <summary>
    /// Типы заказа для определения доступности, если null - доступно всегда
    /// </summary>
    [JsonProperty(PropertyName = "orderTypeList")]
    public List<OrderTypeEnum> OrderTypeList { get; set; }

    /// <summary>
    /// ЧИСЛОВОЙ код ставки ндс
    /// </summary>
    [JsonProperty(PropertyName = "vatCode")]
    public int? VatCode { get; set; }

    /// <summary>
    /// Максимальное количество в заказе
    /// </summary>
    [JsonProperty(PropertyName = "maxCountInOrder")]
    public int MaxCountInOrder { get; set; }

    /// <summary>
    /// Часы доступности продажи по времени заказа
    /// </summary>
    [JsonProperty(PropertyName = "orderTimeAvailable")]
    public List<AvailableDayTime> OrderTimeAvailable { get; set; }

    /// <summary>
    /// Доступно ли блюдо для дейта
    /// </summary>
    /// <param name="dateTime"></param>
    /// <returns></returns>
    public bool IsOrderTimeAvailable(DateTime dateTime)
    {
        // Minutes since midnight, with seconds dropped. Example: 13:45 gives 825.
        int minuteNow = dateTime.Hour * 60 + dateTime.Minute;
        // Renumbers .NET days (where Sunday is 0) as Monday 1 through Sunday 7. An entry with
        // DayOfWeek 0 matches every day.
        int dayOfWeek = dateTime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dateTime.DayOfWeek; //0 - Sunday

        // Признак что недоступно
        if ((OrderTimeAvailable != null) && (OrderTimeAvailable.Count > 0) && (!OrderTimeAvailable.Any(wt => (wt.DayOfWeek == 0 || wt.DayOfWeek == dayOfWeek) && (minuteNow >= wt.From && minuteNow <= wt.To))))
            return false;

        // Reached when OrderTimeAvailable is null or empty, or when some entry for today or for
        // every day contains the minute. Both bounds are inclusive: From 600, To 1320 allows 10:00
        // through 22:00 but not 22:01.
        return true;
    }

    /// <summary>
    /// Возвращает строку с информацией о часах раб. дня.
    /// </summary>
    /// <param name="dateTime"></param>
    /// <returns></returns>
    public string GetOrderTimeAvailableStr(DateTime dateTime)
    {
        // Lists every window for the given day, including entries with DayOfWeek 0, as "From-To"
        // pairs joined by ", " in list order. Gives an empty string when none apply. Only the day
        // is used, not the time of day.
        string res = string.Empty;
        int minuteNow = dateTime.Hour * 60 + dateTime.Minute;
        int dayOfWeek = dateTime.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dateTime.DayOfWeek; //0 - Sunday

        if ((OrderTimeAvailable != null) && (OrderTimeAvailable.Any()))
        {
            var wtList = OrderTimeAvailable.Where(wt => (wt.DayOfWeek == 0 || wt.DayOfWeek == dayOfWeek))?.ToList();
            if (wtList != null && wtList.Any())
            {
                foreach (var t in wtList)
                {
                    res += (UtilShared.IsNotNull(res) ? ", " : "") + string.Format("{0}-{1}", t.FromStr, t.ToStr);
                }
            }
        }


        return res;
    }

    /// <summary>
    /// Возвращает сообщение для для отображения если вне времени доступности
    /// </summary>
    [JsonProperty(PropertyName = "orderTimeRejectMessage")]
    public string OrderTimeRejectMessage { get; set; }

    /// <summary>
    /// Скрыть вес
    /// </summary>
    [JsonProperty(PropertyName = "weightHidden")]
    public bool WeightHidden { get; set; }

    /// <summary>
    /// Код вида маркировки товара
    /// </summary>
    [JsonProperty(PropertyName = "kodIkpu")]
    public string KodIkpu { get; set; }

    /// <summary>
    /// Код типа упаковки товара
    /// </summary>
    [JsonProperty(PropertyName = "packageCode")]
    public string PackageCode { get; set; }

    /// <summary>
    /// Является ли подакцизным
    /// </summary>
    [JsonProperty(PropertyName = "isExcise")]
    public bool IsExcise { get; set; }

    #region Indentify properties
    /// <summary>
    /// Признак что блюдо недоступно, обрабатывается в Menu
    /// </summary>
    public bool Unavailable { get; set; }

    /// <summary>
    /// Признак того, что данное блюдо является модификатором (определяется в Menu.cs)
    /// </summary>
    public bool IsModifier { get; set; }

    /// <summary>
    /// Для совместимости с выгрузкой
    /// </summary>
    public List<ModifierEx> ModifierExList { get; set; }

    /// <summary>
    /// Признак того, что модификатор по умолчанию
    /// </summary>
    public bool IsDefaultModifier { get; set; }

    /// <summary>
    /// Признак того, что модификатор с ценой
    /// </summary>
    public bool IsPriceModifier { get; set; }

    /// <summary>
    /// Значение модификаторов по умолчанию суммы по терминалу
    /// </summary>
    public decimal ModifierDefaultSumByTerminalCalc { 
        // Before ModifierDefaultSumByTerminalUpdate is called, every read recomputes the sum
        // against the current active terminals. After it, the stored value is returned, and no
        // later change of terminals or of ModifierDefaultPriceList is seen. Nothing here clears
        // the flag.
        get
        {
            if (!isModifierDefaultSumByTerminalUpdate)
            {
                return GetModifierDefaultSumByTerminal();
            }
            else
            {
                return modifierDefaultSumByTerminalCalc;
            }
        }
    }

    /// <summary>
    /// Установить значение итоговой суммы модификаторов по терминалу
    /// </summary>
    public void ModifierDefaultSumByTerminalUpdate()
    {
        // The value is stored before the flag is raised, so the getter never returns the field
        // before it holds a computed sum.
        modifierDefaultSumByTerminalCalc = GetModifierDefaultSumByTerminal();
        isModifierDefaultSumByTerminalUpdate = true;
    }

    /// <summary>
    /// Возвращает значение модификаторов по умолчанию суммы по терминалу
    /// </summary>
    /// <returns></returns>
    public decimal GetModifierDefaultSumByTerminal()
    {
        // With no default modifiers, nothing is added to the price.
        if (ModifierDefaultPriceList == null || ModifierDefaultPriceList.Count <= 0)
            return 0;

        // Each entry contributes its terminal price or base price times its Count. Example:
        // entries 30×2 and 15×1 give 75.
        return ModifierDefaultPriceList.Sum(x => x.GetModifierPriceByTerminal());
    }

    /// <summary>
    /// Список цен модификаторов по умолчанию
    /// </summary>
    public List<ModifierPrice> ModifierDefaultPriceList { get; set; }

    /// <summary>
    /// Модификаторы по умолчанию
    /// </summary>
    public string DefaultModifierStr { get; set; }

    /// <summary>
    /// WeightWithModifier
    /// </summary>
    public string WeightWithModifier { get; set; }

    /// <summary>
    /// Имя родительской группы
    /// </summary>
    public string ParentGroupName { get; set; }

    /// <summary>
    /// Сортировка родительской группы (определяется через GetCatPos по Product.ParentGroup)
    /// </summary>
    public int ParentGroupOrder { get; set; }

    /// <summary>
    /// Ключ активного элемента списка для переключения товаров
    /// </summary>
    public Guid Key { get; set; }

    /// <summary>
    /// Ключ активного элемента списка для переключения товаров
    /// </summary>
    public string KeyName { get; set; }

    /// <summary>
    /// Признак того, что он с переключателем модификаторов
    /// </summary>
    public bool WithModifierSwitcher { get; set; }

    #endregion
    #region Image properties

    /// <summary>
    /// URL главного изображения, для обратной совместимости
    /// </summary>
    [JsonIgnore]
    public string ImageUrl
    {
        // The last image in the list is treated as the main one. ImageId and UploadDate read the
        // same element, so all three describe one image.
        get
        {
            if (Images == null || Images.Count <= 0)
                return null;

            return Images[Images.Count - 1].ImageUrl;
        }
    }

    /// <summary>
    /// ИД изображения, для обратной совместимости
    /// </summary>
    [JsonIgnore]
    public Guid ImageId
    {
        get
        {
            if (Images == null || Images.Count <= 0)
                return Guid.Empty;

            return Images[Images.Count - 1].ImageId;
        }
    }

    /// <summary>
    /// Дата изображения, для обратной совместимости
    /// </summary>
    [JsonIgnore]
    public string UploadDate
    {
        get
        {
            if (Images == null || Images.Count <= 0)
                return null;

            return Images[Images.Count - 1].UploadDate;
        }
    }

    /// <summary>
    /// URL изображения для стикера
    /// </summary>
    [JsonIgnore]
    public string StickerImageUrl
    {
        get
        {
            if (StickerImages == null || StickerImages.Count <= 0)
                return null;

            // As with ImageUrl, the last sticker image is the one used.
            return StickerImages[StickerImages.Count - 1].ImageUrl;
        }
    }

    /// <summary>
    /// ИД изображения для стикера
    /// </summary>
    [JsonIgnore]
    public Guid StickerImageId
    {
        get
        {
            if (StickerImages == null || StickerImages.Count <= 0)
                return Guid.Empty;

            return StickerImages[StickerImages.Count - 1].ImageId;
        }
    }

    /// <summary>
    /// Дата изображения для стикера
    /// </summary>
    [JsonIgnore]
    public string StickerImageUploadDate
    {
        get
        {
            if (StickerImages == null || StickerImages.Count <= 0)
                return null;

            return StickerImages[StickerImages.Count - 1].UploadDate;
        }
    }
    #endregion
    #region Cost Properties

    /// <summary>
    /// Вычисляемая цена в зависимости от ВЫБРАННОГО терминала
    /// </summary>
    public decimal PriceByTerminalCalc
    {
        // Same caching rule as ModifierDefaultSumByTerminalCalc: recomputed on each read until
        // PriceByTerminalUpdate, fixed afterwards.
        get
        {
            if (isPriceByTerminalUpdate == false)
            {
                return GetPriceByTerminal();
            }
            else
            {
                return priceByTerminalCalc;
            }
        }
    }

    /// <summary>
    /// Установить значение цены по терминалу
    /// </summary>
    public void PriceByTerminalUpdate()
    {
		priceByTerminalCalc = GetPriceByTerminal();
        isPriceByTerminalUpdate = true;
    }

    /// <summary>
    /// Возвращает цену по текущему терминалу
    /// </summary>
    public decimal GetPriceByTerminal()
    {
		// Цена в терминале
		if ((DifferentPricesOn != null) && (DifferentPricesOn.Count > 0) && (AppSettings.TerminalIdActiveList != null) && (AppSettings.TerminalIdActiveList.Count > 0))
		{
			// Picks the first terminal, in DifferentPricesOn order, that is also active, because
			// Intersect keeps the order of its first sequence. Example: DifferentPricesOn T2 150,
			// T1 120 with active T1, T2 gives 150. If none is active, or either list is null or
			// empty, the base Price is used.
			var terminalIdList = DifferentPricesOn.Select(x => x.TerminalId);
			var activeTerminalIdList = terminalIdList.Intersect(AppSettings.TerminalIdActiveList);
			if (activeTerminalIdList.Any())
				return DifferentPricesOn.Find(x => x.TerminalId == activeTerminalIdList.First()).Price;
		}

		return Price;
	}

	/// <summary>
	/// Доступно ли продавать блюдо в выбранном терминале (false - не продавать)
	/// </summary>
	[JsonIgnore]
	public bool IsSaleByTerminal
	{
		// Sellable when no terminal is active, when nothing is prohibited, or when at least one
		// active terminal is not in ProhibitedToSaleOn. Example: with active T1, T2 and only T1
		// prohibited, it is sellable. With both prohibited, it is not.
		get
		{
			// Проверка на доступность блюда к продаже в терминале
			if ((AppSettings.TerminalIdActiveList != null) && (AppSettings.TerminalIdActiveList.Count > 0))
			{
				if ((ProhibitedToSaleOn != null) && (ProhibitedToSaleOn.Count > 0))
					return AppSettings.TerminalIdActiveList.Except(ProhibitedToSaleOn.Select(p => p.TerminalId)).Count() > 0;
				else
					return true;
			}
			else
				return true;
		}
	}

	/// <summary>
	/// Признак того, что позиция есть изображение для Basket
	/// </summary>
	[JsonIgnore]
	public bool IsImageExist { get { return !string.IsNullOrEmpty(ImageUrl); } }

	/// <summary>
	/// Признак того, что позиция есть изображение для стикера
	/// </summary>
	[JsonIgnore]
	public bool IsStickerImageExist { get { return !string.IsNullOrEmpty(StickerImageUrl); } }
	#endregion
    #region Modifier class
    /// <summary>
    /// Цена модификатора с количеством
    /// </summary>
    public class ModifierPrice
	{
		/// <summary>
		/// Count is the quantity of this modifier, and GetModifierPriceByTerminal multiplies the
		/// unit price by it.
		/// </summary>
		[JsonProperty(PropertyName = "count")]
		public decimal Count { get; set; }

		[JsonProperty(PropertyName = "price")]
		public decimal Price { get; set; }

        /// <summary>
        /// Иная цена в терминалах
        /// </summary>
        [JsonProperty(PropertyName = "differentPricesOn")]
		public List<CustomTerminalPriceInfo> DifferentPricesOn { get; set; }

		/// <summary>
		/// Возвращает значение модификаторов по умолчанию с ценой по терминалу
		/// </summary>
		/// <returns></returns>
		public decimal GetModifierPriceByTerminal()
		{
			// Цена в терминале
			if ((DifferentPricesOn != null) && (DifferentPricesOn.Count > 0) && (AppSettings.TerminalIdActiveList != null) && (AppSettings.TerminalIdActiveList.Count > 0))
			{
				// Same terminal choice as Product.GetPriceByTerminal, multiplied by Count.
				// Example: terminal price 30 with Count 2 gives 60. With no matching active
				// terminal, the base Price times Count is used.
				var terminalIdList = DifferentPricesOn.Select(x => x.TerminalId);
				var activeTerminalIdList = terminalIdList.Intersect(AppSettings.TerminalIdActiveList);
				if (activeTerminalIdList.Any())
					return DifferentPricesOn.Find(x => x.TerminalId == activeTerminalIdList.First()).Price * Count;
			}

			return Price * Count;
		}
	}
	#endregion
}

/// <summary>
/// Информация о запрете продажи в точках продаж
/// </summary>
public class ProhibitedToSaleOn
{
	/// <summary>
	/// Терминал где запрещено
	/// </summary>
	[JsonProperty(PropertyName = "terminalId")]
	public Guid TerminalId { get; set; }

	/// <summary>
	/// Сравнение объектов
	/// </summary>
	/// <param name="obj"></param>
	/// <returns></returns>
	public override bool Equals(object obj)
	{
		// Exact type check, so an instance of a derived class never equals a base instance, even
		// with the same TerminalId.
		if (obj == null || GetType() != obj.GetType())
			return false;

		return TerminalId == ((ProhibitedToSaleOn)obj).TerminalId;
	}

	/// <summary>
	/// Получение хеша ИД только
	/// </summary>
	/// <returns></returns>
	public override int GetHashCode()
	{
		// Hashes only TerminalId, matching Equals, so hash-based collections and Distinct treat
		// entries for the same terminal as duplicates.
		return TerminalId.GetHashCode();
	}
}

/// <summary>
/// Мини класс для цен по выбранному терминалу
/// </summary>
public class CustomTerminalPriceInfo
{
	/// <summary>
	/// Идентификатор ресторана
	/// </summary>
	[JsonProperty(PropertyName = "terminalId")]
	public Guid TerminalId { get; set; }

	/// <summary>
	/// Цена в ресторане
	/// </summary>
	[JsonProperty(PropertyName = "price")]
	public decimal Price { get; set; }

	/// <summary>
	/// Ценовая категория
	/// </summary>
	[JsonProperty(PropertyName = "priceCategory")]
	public Guid? PriceCategory { get; set; }
}
}
