using System;
using System.Collections.Generic;
using static DeliveryMobile.ApiDeliveryWorker;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Отзыв о доставке
    /// </summary>
    public class DeliveryOpinion : Request
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="orderId">Идентификатор заказа</param>
        /// <param name="markList">Оценки по критериям</param>
        public DeliveryOpinion(Guid orderId, List<DeliveryOpinionMark> markList)
        {
            // OrderId is sent under the JSON key "deliveryId".
            this.OrderId = orderId;
            // The list is stored by reference, not copied, so later changes to the caller's list
            // show up in Marks. Rate is not derived from these marks here.
            this.Marks = markList;
        }
        /// <summary>
        /// Идентификатор заказа
        /// </summary>
        [JsonProperty(PropertyName = "deliveryId")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        [JsonProperty(PropertyName = "comment")]
        public string Comment { get; set; }

        /// <summary>
        /// Средняя оценка
        /// </summary>
        [JsonProperty(PropertyName = "rate")]
        public int Rate { get; set; }

        /// <summary>
        /// Список оценок
        /// </summary>
        [JsonProperty(PropertyName = "marks")]
        public List<DeliveryOpinionMark> Marks { get; set; }

        /// <summary>
        /// Отзыв отправленн?
        /// </summary>
        [JsonProperty(PropertyName = "isSend")]
        public bool IsSend { get; set; }

        /// <summary>
        /// Телефон оставившего отзыв
        /// </summary>
        [JsonProperty(PropertyName = "phone")]
        public string Phone { get; set; }

        /// <summary>
        /// Имя оставившего отзыв
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Номер заказа
        /// </summary>
        [JsonProperty(PropertyName = "orderNumber")]
        public string OrderNumber { get; set; }
    }

    /// <summary>
    /// Отзыв о доставке
    /// </summary>
    public class DeliveryOpinionMark
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="surveyItemId">Идентификатор</param>
        /// <param name="mark">Отметка</param>
        /// <param name="surveyItem">Вопрос, по которой можно оставить отзыв</param>
        public DeliveryOpinionMark(Guid surveyItemId, MarkType mark, SurveyItem surveyItem)
        {
            // The parameter names match the JSON keys. Because the class has no parameterless
            // constructor, this lets Json.NET bind them through this one.
            this.SurveyItemId = surveyItemId;
            this.Mark = mark;
            this.SurveyItem = surveyItem;
        }

        /// <summary>
        /// Идентификатор опроса (критерия)
        /// </summary>
        [JsonProperty(PropertyName = "surveyItemId")]
        public Guid SurveyItemId { get; set; }
        /// <summary>
        /// Оценка
        /// </summary>
        [JsonProperty(PropertyName = "mark")]
        public MarkType Mark { get; set; }

        /// <summary>
        /// Вопрос, по которой можно оставить отзыв
        /// </summary>
        [JsonProperty(PropertyName = "surveyItem")]
        public SurveyItem SurveyItem { get; set; }

        /// <summary>
        /// Отметка
        /// </summary>
        public enum MarkType
        {
            /// <summary>
            /// Only two levels exist, fixed at 100 and 0. Under Json.NET's default enum handling
            /// these numbers are what "mark" holds, so renumbering changes the payload.
            /// </summary>
            Positive = 100,
            Negative = 0
        }
    }

    /// <summary>
    /// Вопрос, по которой можно оставить отзыв
    /// </summary>
    public class SurveyItem
    {
        /// <summary>
        /// Идентификатор вопроса, critetion.id или unknownCriterion.id
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }
        /// <summary>
        /// Тип вопроса.
        /// criterion – вопрос-оценка, можно поставить как плюс, так и минус
        /// reason – вопрос-причина, можно выбрать только минус(нет работы кнопок лайк-дизлайк)
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }
        /// <summary>
        /// Вопрос
        /// </summary>
        [JsonProperty(PropertyName = "question")]
        public string Question { get; set; }
        /// <summary>
        /// Плюс выбран
        /// </summary>
        public bool Positive { get; set; }
        /// <summary>
        /// Минус выбран
        /// </summary>
        public bool Negative { get; set; }
    }
}
