using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DeliveryMobile
{
/// <summary>
/// Информация об организации
/// </summary>
public class OrganizationInfo
{
	/// <summary>
	/// Идентификатор
	/// </summary>
	[JsonProperty(PropertyName = "id")]
	public Guid Id { get; set; }

	/// <summary>
	/// Название
	/// </summary>
	[JsonProperty(PropertyName = "name")]
	public string Name { get; set; }

	/// <summary>
	/// E-mail для связи
	/// </summary>
	[JsonProperty(PropertyName = "email")]
	public string Email { get; set; }

	/// <summary>
	/// E-mail'ы для связи (приоритетнее атрибута email)
	/// </summary>
	[JsonProperty(PropertyName = "emailList")]
	public List<string> EmailList { get; set; }

	/// <summary>
	/// Описание
	/// </summary>
	[JsonProperty(PropertyName = "description")]
	public string Description { get; set; }

	/// <summary>
	/// Ссылка на логотип ресторана
	/// </summary>
	[JsonProperty(PropertyName = "logoUrl")]
	public string LogoUrl { get; set; }

	/// <summary>
	/// Ссылка на логотип ресторана для программы лояльности
	/// </summary>
	[JsonProperty(PropertyName = "loyalityLogoUrl")]
	public string LoyalityLogoUrl { get; set; }

	/// <summary>
	/// Домашняя страница
	/// </summary>
	[JsonProperty(PropertyName = "homePage")]
	public string HomePage { get; set; }

	/// <summary>
	/// Список домашних страниц
	/// </summary>
	[JsonProperty(PropertyName = "homePageList")]
	public List<string> HomePageList { get; set; }

	/// <summary>
	/// Адресная информация
	/// </summary>
	[JsonProperty(PropertyName = "address")]
	public string Address { get; set; }

	/// <summary>
	/// Телефон
	/// </summary>
	[JsonProperty(PropertyName = "phone")]
	public string Phone { get; set; }

	/// <summary>
	/// Список доступных для выбора телефонов
	/// </summary>
	[JsonProperty(PropertyName = "phoneList")]
	public List<string> PhoneList { get; set; }

    /// <summary>
    /// Телефон для отсылки
    /// </summary>
    [JsonProperty(PropertyName = "phoneOriginal")]
    private string phoneOriginal { get; set; }

    /// <summary>
    /// Телефон для отсылки
    /// </summary>
    [JsonIgnore]
    public string PhoneOriginal { get { return phoneOriginal != null ? phoneOriginal : Phone; } }

    /// <summary>
    /// Список доступных для выбора телефонов для отсылки
    /// </summary>
    [JsonProperty(PropertyName = "phoneOriginalList")]
    private List<string> phoneOriginalList { get; set; }

    /// <summary>
    /// Список доступных для выбора телефонов для отсылки
    /// </summary>
    [JsonIgnore]
    public List<string> PhoneOriginalList { get { return phoneOriginalList != null ? phoneOriginalList : PhoneList; } }

    /// <summary>
    /// Расположение на карте
    /// </summary>
    [JsonProperty(PropertyName = "location")]
	public LocationInfo Location { get; set; }
}
}
