using System;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Транзакция бонусного кошелька (начисление или списание)
    /// </summary>
    public class BonusTransaction
    {
        [JsonProperty("date")]
        public DateTime? Date { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("walletName")]
        public string WalletName { get; set; }

        [JsonProperty("measure")]
        public string Measure { get; set; }

        /// <summary>
        /// Итоги начислений и списаний группы (строка-итог списка)
        /// </summary>
        [JsonIgnore]
        public decimal FooterSumInc { get; set; }

        [JsonIgnore]
        public decimal FooterSumDec { get; set; }
    }
}
