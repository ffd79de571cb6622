using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DeliveryMobile
{
/// <summary>
/// Тип платежа
/// </summary>
public class PaymentType
{
	/// <summary>
	/// Идентификатор типа платежа
	/// </summary>
	[JsonProperty(PropertyName = "id")]
	public Guid? Id { get; set; }

	/// <summary>
	/// 	Код типа платежа
	/// </summary>
	[JsonProperty(PropertyName = "code")]
	public string Code { get; set; }

	/// <summary>
	/// 	Наименование типа платежа
	/// </summary>
	[JsonProperty(PropertyName = "name")]
	public string Name { get; set; }

	/// <summary>
	/// Описание средства расчета
	/// </summary>
	[JsonProperty(PropertyName = "comment")]
	public string Comment { get; set; }

	/// <summary>
	/// Комбинируемый ли тип платежа
	/// </summary>
	[JsonProperty(PropertyName = "combinable")]
	public bool Combinable { get; set; }

	/// <summary>
	/// Применимые маркетинг-кампании (определение доступности)
	/// </summary>
	[JsonProperty(PropertyName = "applicableMarketingCampaigns")]
	private List<Guid> ApplicableMarketingCampaigns { get; set; }

	/// <summary>
	/// Типы заказа для определения доступности, если null - доступно всегда
	/// </summary>
	[JsonProperty(PropertyName = "orderTypeList")]
	public List<string> OrderTypeList { get; set; }

	/// <summary>
	/// Признак того, что оплата спишется с кошелька бонусного
	/// </summary>
	[JsonProperty(PropertyName = "isBonusWallet")]
	public bool IsBonusWallet { get; set; }
}
}
