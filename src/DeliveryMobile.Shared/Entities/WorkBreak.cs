using System;
using System.Globalization;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Перерыв в работе торговой точки
    /// </summary>
    public class WorkBreak
    {
        /// <summary>
        /// Идентификатор ТТ
        /// </summary>
        [JsonProperty(PropertyName = "terminalId")]
        public Guid TerminalId { get; set; }

        /// <summary>
        /// Начало перерыва
        /// </summary>
        [JsonProperty(PropertyName = "serverBreakStart")]
        private string ServerBreakStartStr { get; set; }

        /// <summary>
        /// Начало перерыва
        /// </summary>
        public DateTime ServerBreakStart
        {
            get
            {
                try
                {
                    // Expects exactly "yyyy-MM-dd HH:mm:ss" in the invariant culture. A null or
                    // differently formatted value yields DateTime.MinValue instead of throwing.
                    // The result carries no time zone (Kind is Unspecified).
                    return DateTime.ParseExact(this.ServerBreakStartStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Длительность перерыва в минутах
        /// </summary>
        [JsonProperty(PropertyName = "pause")]
        public double Pause { get; set; }
    }
}
