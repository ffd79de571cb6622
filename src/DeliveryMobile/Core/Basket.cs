using System;
using System.Collections.Generic;

namespace DeliveryMobile
{
    /// <summary>
    /// Строка корзины (товар, подарок, предложение, итог или подсказка)
    /// </summary>
    public class Basket
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Product Product { get; set; }
        public List<OrderItemModifier> ModifierList { get; set; }
        public int Count { get; set; }
        public decimal Sum { get; set; }
        public BasketItemType ItemType { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Текст строки-подсказки
        /// </summary>
        public string Hint { get; set; }

        /// <summary>
        /// Добавлен автоматически (подарок по акции)
        /// </summary>
        public bool IsAutoAdd { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsSaleByTerminal { get { return Product?.IsSaleByTerminal ?? true; } }
        public decimal Discount { get; set; }
        public decimal? DiscountByPromoCode { get; set; }
        public decimal DeliverySum { get; set; }
        public List<ApiDeliveryWorker.Bonus.WalletCodeInfo> BonusAvailableList { get; set; }
        public string CheckCreateOrderProblem { get; set; }
        public string CheckinResultProblem { get; set; }

        /// <summary>
        /// Программа лояльности и акция, по которым добавлен подарок/предложение
        /// </summary>
        public Guid? ProgramId { get; set; }
        public Guid? SourceActionId { get; set; }
    }
}
