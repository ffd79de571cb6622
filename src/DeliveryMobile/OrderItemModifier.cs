using System;
using System.Collections.Generic;
using System.Linq;

namespace DeliveryMobile
{
    /// <summary>
    /// Модификатор позиции заказа
    /// </summary>
    public class OrderItemModifier
    {
        /// <summary>
        /// Идентификатор модификатора
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Название модификатора
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Введенное пользователем количество
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "amount")]
        public decimal Amount { get; set; }

        /// <summary>
        /// Сумма (цена без скидки за 1 порцию модификатора * кол-во порций).
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "sum")]
        public decimal Sum { get; set; }

        /// <summary>
        /// Идентификатор группового модификатора
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "groupId")]
        public Guid GroupId { get; set; }

        /// <summary>
        /// Название группового модификатора
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "groupName")]
        public string GroupName { get; set; }

        /// <summary>
        /// Код модификатора
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Код категории
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "category")]
        public string Category { get; set; }

        /// <summary>
        /// Числовой код ставки НДС
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "vatCode")]
        public int? VatCode { get; set; }

        /// <summary>
        /// Идентификатор позиции заказа
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "orderItemId")]
        public Guid OrderItemId { get; set; }

        /// <summary>
        /// Группировка модификаторов по типам
        /// </summary>
        /// <param name="modifierList"></param>
        /// <param name="isGroupNameVisible"></param>
        /// <returns></returns>
        public static string GetModifierStr(List<OrderItemModifier> modifierList, bool isGroupNameVisible = true)
        {
            // Builds one line per run of consecutive modifiers that share a group. A null list
            // gives an empty string. Example: Cheese (group Toppings, amount 2, sum 100), Bacon
            // (Toppings, amount 1, sum 0), Cola (no group) gives "Toppings: Cheese (2 шт), <sum as
            // currency>, Bacon", then "\r\n", then "Прочее: Cola".
            string str = string.Empty;
            // Holds the group of the previous modifier. A group is compared only with the one just
            // before it, so a group that reappears after another group starts a new line again.
            string strFirst = "string.Empty";
            if (modifierList != null)
            {
                foreach (var m in modifierList)
                {
                    var mGroupName = (!string.IsNullOrEmpty(m.GroupName)) ? m.GroupName : ("Прочее");
                    if (strFirst != mGroupName)
                    {
                        if (str != string.Empty)
                            str += ("\r\n");

                        // With group names hidden, groups are still split onto separate lines.
                        if (isGroupNameVisible)
                            str += (mGroupName + ": ");
                    }
                    else
                    {
                        if (str != string.Empty)
                            str += (", ");
                    }
                    
                    str += (m.Name);
                    // An amount of 1 or less shows no count. Larger amounts are formatted with no
                    // decimals, so a fractional part is rounded away.
                    if (m.Amount > 1)
                        str += (" (" + m.Amount.ToString("0") + " шт)");

                    // Negative sums are shown too. Only a sum of exactly zero is skipped.
                    if (m.Sum!=0)
                       str += (", " + UtilShared.ToCurrencyStr(m.Sum, true));

                    strFirst = mGroupName;
                }
            }

            return str;
        }
    }
}
