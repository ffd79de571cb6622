using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Util;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Newtonsoft.Json;
using Exception = System.Exception;
using HttpHeaders = System.Net.Http.Headers;
using Task = System.Threading.Tasks.Task;

namespace DeliveryMobile
{
    public static partial class ApiDeliveryWorker
    {
        public static partial class Bonus
        {
            #region Добавление карты клиента по номеру
            public partial class AddCustomerCardNewResponse
            {
                [JsonProperty("cardNumber")]
                public string CardNumber { get; set; }

                [JsonProperty("cardTrack")]
                public string CardTrack { get; set; }

                /// <summary>
                /// Returns null for empty content or unparsable JSON. No field is required, so any
                /// JSON object parses, and absent keys leave their properties null.
                /// </summary>
                public static AddCustomerCardNewResponse Create(string content)
                {
                    if (UtilShared.IsNull(content)) return null;
                    try
                    {
                        return JsonConvert.DeserializeObject<AddCustomerCardNewResponse>(content);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Only errorCode is mandatory here. The payload arrives as a single string in Data,
            /// while errorMessage and data may be absent and stay null.
            /// </summary>
            public class AddCustomerCardNewEncryptResponse
            {
                /// <summary>
                /// A body without errorCode fails deserialization. Create methods wrapped in
                /// try/catch turn that into null, and the others let the exception through.
                /// </summary>
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }


                [JsonProperty("data")]
                public string Data { get; set; }

                /// <summary>
                /// Builds the reply and verifies its signature. Returns null when an input is
                /// empty, the body does not parse, the Signature header is missing, or the
                /// signature check fails, so callers cannot tell these cases apart.
                /// </summary>
                public static ApiDeliveryWorker.Bonus.AddCustomerCardNewEncryptResponse Create(string content, string requestHeaders, HttpHeaders.HttpResponseHeaders headers)
                {
                    // All three inputs are required. If any one is empty, the result is null
                    // before parsing, even for an error reply.
                    if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                    try
                    {
                        // For the literal body "null", deserialization gives null and reading
                        // ErrorCode throws. A body without errorCode also throws, because the
                        // property is Required.Always. The catch turns both into null.
                        var response = JsonConvert.DeserializeObject<ApiDeliveryWorker.Bonus.AddCustomerCardNewEncryptResponse>(content);
                        // Only a successful reply is checked against the signature. An error reply
                        // is returned unverified, so its code and message reach the caller even
                        // without a Signature header.
                        if (response.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.Success)
                        {
                            // GetValues throws InvalidOperationException when the header is
                            // absent. That lands in the catch, so a successful reply without a
                            // Signature header yields null. Only the first Signature value is
                            // used.
                            var signature = headers?.GetValues("Signature")?.FirstOrDefault();
                            // The raw body text is passed, not the parsed object. Verification
                            // therefore runs on the body exactly as received.
                            if (!UtilShared.CheckSignature(requestHeaders, content, signature)) return null;
                        }
                        return response;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            #endregion

            #region Регистрация чека по номеру телефона
            /// <summary>
            /// Members take positions 0 to 6 in declaration order, so inserting one shifts the
            /// numeric values of those after it.
            /// </summary>
            public enum ActivationType
            {
                Dynamic,        //выяснить/сгенерировать и вернуть тип участия           
                Sms,            //активация по sms     
                IncomingCall,   //активация по отправке кода вызывающим абонентом
                OutgoingCall,   //активация по отправке кода вызываемым абонентом
                Push,           //активация по пуш
                HaveCode,        //активация при наличии кода   
                Telegram        //активация по телеграму    
            }
            /// <summary>
            /// This is the lowercase text form of each ActivationType member, one constant per
            /// member. Keep both in step when a type is added.
            /// </summary>
            public struct ActivationTypeName
            {
                public const string Dynamic = "dynamic";
                public const string Sms = "sms";
                public const string IncomingCall = "incomingcall";
                public const string OutgoingCall = "outgoingcall";
                public const string Push = "push";
                public const string HaveCode = "havecode";
                public const string Telegram = "telegram";
            }

            public class BonusInformationResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }

                /// <summary>
                /// A reply without startbalance leaves this at 0.
                /// </summary>
                [JsonProperty("startbalance")]        //Доступная сумма к оплате бонусами
                public decimal StartBalance { get; set; }//Доступная сумма к оплате бонусами

                /// <summary>
                /// Unlike the wrapped Create methods, a malformed body or a missing errorCode
                /// throws out of this method to the caller.
                /// </summary>
                public static BonusInformationResponse Create(string content)
                {
                    if (UtilShared.IsNull(content)) return null;

                    return JsonConvert.DeserializeObject<BonusInformationResponse>(content);
                }
            }


            #region Общие классы для расчета бонусов и регистрации чека
            /// <summary>
            /// Результат расчета скидок по лояльности.
            /// </summary>
            public class CalculateLoyaltyDiscountResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }

                /// <summary>
                /// Максимальная сумма чека, которую можно оплатить бонусными баллами
                /// При нулевом значении, следует использовать общую сумму чека
                /// </summary>
                [JsonProperty("maxPaymentSum")]
                public decimal MaxPaymentSum { get; set; }

                /// <summary>
                /// Детализация скидки по отдельным продуктам
                /// </summary>
                [JsonProperty("discountInfo")]
                public List<LoyaltyDiscountInfo> DiscountInfo { get; set; }

                /// <summary>
                /// Список продуктов, доступных бесплатно
                /// </summary>
                [JsonProperty("availableFreeProducts")]
                public List<Bonus.FreeProductInfo> AvailableFreeProducts { get; set; }

                /// <summary>
                /// There is no try/catch, so parse errors and a missing errorCode propagate to the
                /// caller. A missing maxPaymentSum reads as 0, which per its summary means the
                /// whole check total.
                /// </summary>
                public static CalculateLoyaltyDiscountResponse Create(string content)
                {
                    if (UtilShared.IsNull(content)) return null;

                    return JsonConvert.DeserializeObject<CalculateLoyaltyDiscountResponse>(content);
                }
            }

            /// <summary>
            /// Id is a non-nullable Guid. A missing id gives Guid.Empty, and an explicit JSON null
            /// fails deserialization, unlike the Guid? ids in LoyaltyProgramResult and Upsale.
            /// </summary>
            public class LoyaltyDiscountInfo
            {
                /// <summary>
                /// Идентификатор новой акции в системе
                /// </summary>
                [JsonProperty("id")]
                public Guid Id { get; set; }

                /// <summary>
                /// Краткое описание новой акции
                /// </summary>
                [JsonProperty("name")]
                public string Name { get; set; }

                /// <summary>
                /// Детализация скидки по отдельным продуктам
                /// </summary>
                [JsonProperty("details")]
                public List<DiscountDetails> Details { get; set; }
            }

            public class DiscountDetails
            {
                /// <summary>
                /// Код продукта в iiko
                /// </summary>
                [JsonProperty("productCode")]
                public string ProductCode { get; set; }

                /// <summary>
                /// Название продукта в iiko
                /// </summary>
                [JsonProperty("productName")]
                public string ProductName { get; set; }

                /// <summary>
                /// Сумма скидки по выбранному продукту
                /// </summary>
                [JsonProperty("discountSum")]
                public decimal DiscountSum { get; set; }
            }

            public class FreeProductInfo
            {
                /// <summary>
                /// Код продукта в iiko
                /// </summary>
                [JsonProperty("productCode")]
                public string ProductCode { get; set; }
            }

            /// <summary>
            /// The lists stay null when their keys are absent, so readers must check before
            /// iterating. Missing sums read as 0.
            /// </summary>
            public class CheckinResultResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }

                /// <summary>
                /// Список кодов платежных типов оплаты, разрешенных для данных продуктов
                /// С их помощью можно узнать, какую сумму необходимо вернуть на карту оплаты.
                /// </summary>
                [JsonProperty("availablePaymentList")]
                public List<WalletCodeInfo> AvailablePaymentList { get; set; }

                /// <summary>
                /// Результат работы механики лояльности
                /// </summary>
                [JsonProperty("loyatyResult")]
                public LoyaltyResult LoyaltyResult { get; set; }

                /// <summary>
                /// Максимальная сумма чека, которую можно оплатить бонусными баллами
                /// При нулевом значении, следует использовать общую сумму чека
                /// </summary>
                [JsonProperty("maxPaymentSum")]
                public decimal MaxPaymentSum { get; set; }

                /// <summary>
                /// Суммарная скидка по чеку (включая скидку по акции)
                /// </summary>
                [JsonProperty("discountSum")]
                public decimal DiscountSum { get; set; }

                /// <summary>
                /// Суммарная скидка по акции
                /// </summary>
                [JsonProperty("discountSumByPromoCode")]
                public decimal DiscountSumByPromoCode { get; set; }

                /// <summary>
                /// Отфильтрованный список товаров.
                /// При наличии доступных подарков, в список будет добавлен продукт в нулевую стоимость.
                /// При обнаружении неправильного кода продукта, он будет удалён из этого списка.
                /// </summary>
                [JsonProperty("orderItemList")]
                public List<OrderItem> OrderItemList { get; set; }

                /// <summary>
                /// Фильтрованный промокод
                /// </summary>
                [JsonProperty("promoCode")]
                public string PromoCode { get; set; }

                /// <summary>
                /// Список сообщений по введенному промокоду, 
                /// в том числе причина отсутствия скидки по акции.
                /// </summary>
                [JsonProperty("hintList")]
                public List<string> HintList { get; set; }

                /// <summary>
                /// Returns null on empty content, malformed JSON or a missing errorCode.
                /// </summary>
                public static CheckinResultResponse Create(string content)
                {
                    if (UtilShared.IsNull(content)) return null;
                    try
                    {
                        return JsonConvert.DeserializeObject<CheckinResultResponse>(content);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            /// <summary>
            /// Результат работы акции
            /// </summary>
            /// <seealso cref="DeliveryMobile.ApiDeliveryWorker.Bonus.CheckinResultResponse"/>
            /// <seealso cref="DeliveryMobile.ApiDeliveryWorker.Bonus.CalculateLoyaltyDiscountResponse"/>
            public class LoyaltyResult
            {
                /// <summary>
                /// Результаты обработки в различных механиках лояльности
                /// </summary>
                [JsonProperty("programResults")]
                public List<LoyaltyProgramResult> ProgramResults { get; set; }
            }

            /// <summary>
            /// Результат работы акции
            /// </summary>
            /// <seealso cref="DeliveryMobile.ApiDeliveryWorker.Bonus.LoyaltyResult"/>
            /// <seealso href="DeliveryMobile.ApiDeliveryWorker.Bonus.CheckinResultResponse"/>
            /// <seealso href="DeliveryMobile.ApiDeliveryWorker.Bonus.CalculateLoyaltyDiscountResponse"/>
            public class LoyaltyProgramResult
            {
                /// <summary>
                /// Идентификатор механики в системе
                /// </summary>
                [JsonProperty("programId")]
                public Guid? ProgramId { get; set; }

                /// <summary>
                /// Краткое описание механики
                /// </summary>
                [JsonProperty("name")]
                public string Name { get; set; }

                /// <summary>
                /// Детализация скидки по отдельным продуктам
                /// </summary>
                [JsonProperty("discounts")]
                public List<DiscountOperation> Discounts { get; set; }

                /// <summary>
                /// Предложения по доп. продуктам
                /// </summary>
                [JsonProperty("upsales")]
                public List<Upsale> Upsales { get; set; }

                /// <summary>
                /// Список продуктов, который пользователь может получить бесплатно
                /// </summary>
                /// <seealso href="DeliveryMobile.ApiDeliveryWorker.Bonus.CheckinResultResponse"/>
                [JsonProperty("freeProducts")]
                public List<FreeProductsGroup> FreeProducts { get; set; }
            }

            /// <summary>
            /// Типовая операция начисления/списания бонусов
            /// </summary>
            /// <seealso cref="DeliveryMobile.ApiDeliveryWorker.Bonus.LoyaltyProgramResult"/>
            public class DiscountOperation
            {
                /// <summary>
                /// Ссылка на продукт, по которому произведена операция
                /// </summary>
                [JsonProperty("orderItemId")]
                public Guid? OrderItemId { get; set; }

                /// <summary>
                /// Код продукта в iiko
                /// </summary>
                [JsonProperty("productCode")]
                public string ProductCode { get; set; }

                /// <summary>
                /// Название продукта в iiko
                /// </summary>
                [JsonProperty("productName")]
                public string ProductName { get; set; }

                /// <summary>
                /// Сумма операции по выбранному продукту
                /// </summary>
                [JsonProperty("discountSum")]
                public decimal DiscountSum { get; set; }

                /// <summary>
                /// Комментарий пользователю о проведенной скидке/начислении/списании
                /// </summary>
                [JsonProperty("comment")]
                public string Comment { get; set; }
            }

            /// <summary>
            /// Информация о дополнительном предложении к покупке
            /// </summary>
            public class Upsale
            {
                /// <summary>
                /// Идентификатор акции, которая сгенерировала предложение
                /// </summary>
                [JsonProperty("sourceActionId")]
                public Guid? SourceActionId { get; set; }

                /// <summary>
                /// Текст предложения или его краткое описание
                /// </summary>
                [JsonProperty("suggestionText")]
                public string SuggestionText { get; set; }

                /// <summary>
                /// Рекомендуемые продукты
                /// </summary>
                [JsonProperty("productCodes")]
                public List<string> ProductCodes { get; set; }
            }

            /// <summary>
            /// Описывает список продуктов, который пользователь может получить бесплатно
            /// </summary>
            /// <seealso href="DeliveryMobile.ApiDeliveryWorker.Bonus.CheckinResultResponse"/>
            public class FreeProductsGroup
            {
                /// <summary>
                /// Идентификатор акции, которая сгенерировала предложение
                /// </summary>
                [JsonProperty("sourceActionId")]
                public Guid? SourceActionId { get; set; }

                /// <summary>
                /// Предложение к покупке
                /// </summary>
                [JsonProperty("descriptionForUser")]
                public string DescriptionForUser { get; set; }

                /// <summary>
                /// Список продуктов, который пользователь может получить бесплатно
                /// </summary>
                [JsonProperty("productCodes")]
                public List<string> ProductCodes { get; set; }
            }

            /// <summary>
            /// Same layout as AddCustomerCardNewEncryptResponse: a mandatory errorCode, an optional
            /// message and the payload as a string in Data.
            /// </summary>
            public class CheckinResultEncryptResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }


                [JsonProperty("data")]
                public string Data { get; set; }

                /// <summary>
                /// Follows the same rules as AddCustomerCardNewEncryptResponse.Create. Only a
                /// Success reply is checked against the first Signature header, and any failure,
                /// including an absent header, yields null.
                /// </summary>
                public static ApiDeliveryWorker.Bonus.CheckinResultEncryptResponse Create(string content, string requestHeaders, HttpHeaders.HttpResponseHeaders headers)
                {
                    if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                    try
                    {
                        var response = JsonConvert.DeserializeObject<CheckinResultEncryptResponse>(content);
                        if (response.ErrorCode == ErrorCode.Success)
                        {
                            var signature = headers?.GetValues("Signature")?.FirstOrDefault();
                            if (!UtilShared.CheckSignature(requestHeaders, content, signature)) return null;
                        }
                        return response;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public class CheckinOrderRequest : Request
            {
                [JsonProperty("phone")]
                public string Phone { get; set; }

                [JsonProperty("shortCode")]
                public string ShortCode { get; set; }
            }

            /// <summary>
            /// This reply is signed but carries its fields directly rather than in a Data string.
            /// </summary>
            public class CheckinOrderResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }

                [JsonProperty("number")]
                public string Number { get; set; }

                [JsonProperty("displayMessage")]
                public string DisplayMessage { get; set; }

                /// <summary>
                /// Follows the same verification rules as the other signed Create methods. An error
                /// reply is returned without a signature check.
                /// </summary>
                public static ApiDeliveryWorker.Bonus.CheckinOrderResponse Create(string content, string requestHeaders, HttpHeaders.HttpResponseHeaders headers)
                {
                    if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                    try
                    {
                        var response = JsonConvert.DeserializeObject<CheckinOrderResponse>(content);
                        if (response.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.Success)
                        {
                            var signature = headers?.GetValues("Signature")?.FirstOrDefault();
                            if (!UtilShared.CheckSignature(requestHeaders, content, signature)) return null;
                        }
                        return response;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            #region Транзакции
            /// <summary>
            /// BonusTransactionList is null when the key is absent.
            /// </summary>
            public class GetBonusTransactionResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }

                /// <summary>
                /// Список программ с начислениями и списанями
                /// </summary>
                [JsonProperty("bonusTransactionList")]
                public List<BonusTransaction> BonusTransactionList { get; set; }

                /// <summary>
                /// Returns null on empty content, malformed JSON or a missing errorCode.
                /// </summary>
                public static GetBonusTransactionResponse Create(string content)
                {
                    if (UtilShared.IsNull(content)) return null;
                    try
                    {
                        return JsonConvert.DeserializeObject<GetBonusTransactionResponse>(content);
                    }
                    catch
                    {
                        return null;
                    }
                }
            }

            public class GetBonusTransactionEncryptResponse
            {
                [JsonProperty("errorCode", Required = Required.Always)]
                public ErrorCode ErrorCode { get; set; }

                [JsonProperty("errorMessage")]
                public string ErrorMessage { get; set; }


                [JsonProperty("data")]
                public string Data { get; set; }

                /// <summary>
                /// Follows the same verification rules as the other signed Create methods. A
                /// successful reply without a valid Signature header yields null.
                /// </summary>
                public static ApiDeliveryWorker.Bonus.GetBonusTransactionEncryptResponse Create(string content, string requestHeaders, HttpHeaders.HttpResponseHeaders headers)
                {
                    if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                    try
                    {
                        var response = JsonConvert.DeserializeObject<GetBonusTransactionEncryptResponse>(content);
                        if (response.ErrorCode == ApiDeliveryWorker.Bonus.ErrorCode.Success)
                        {
                            var signature = headers?.GetValues("Signature")?.FirstOrDefault();
                            if (!UtilShared.CheckSignature(requestHeaders, content, signature)) return null;
                        }
                        return response;
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            #endregion

            #endregion

            /// <summary>
            /// Inside Bonus, an unqualified ErrorCode resolves to this enum, not the outer one.
            /// Values by position are Success 0, Error 1, NotAuthorization 2, AuthNeedUpdate 3, and
            /// AuthError is fixed at 9999. Inserting a member before AuthNeedUpdate shifts the
            /// numbers that integer codes map to.
            /// </summary>
            public enum ErrorCode
            {
                Success,
                Error,
                NotAuthorization,
                AuthNeedUpdate,
                AuthError = 9999,
                /// <summary>
                /// These aliases share the value 0 with Success, so comparing with any of them is
                /// the same test. Enum.ToString on 0 may return any of the four names.
                /// </summary>
                OK = Success, NoError = Success, NONE = Success
            }

            #endregion
        }

        #region Общие страницы
        /// <summary>
        /// Codes 0, 1 and 9999 match Bonus.ErrorCode. Codes 2 and 3 have no named member here.
        /// </summary>
        public enum ErrorCode
        {
            Success,
            Error,
            AuthError = 9999,
            Ok = Success
        }

        /// <summary>
        /// Numeric states map by position from Register 0 to Fail 7, so reordering or inserting
        /// members changes the meaning of stored or received numbers.
        /// </summary>
        public enum State
        {
            Register,
            New,
            Cooking,
            OnWay,
            Completed,
            Canceled,
            Processing,
            Fail
        }
        #endregion
    }

    #region Модные классы
    public class Nomenclature
    {
        /// <summary>
        /// Список департаментов
        /// </summary>
        [JsonProperty("departmentList")]
        public List<Group> DepartmentList { get; set; }

        /// <summary>
        /// Список групп продуктов
        /// </summary>
        [JsonProperty("groupList")]
        public List<Group> GroupList { get; set; }

        /// <summary>
        /// Список продуктов
        /// </summary>
        [JsonProperty("productList")]
        public List<Product> ProductList { get; set; }
    }

    public class CityStreet
    {
        [JsonProperty("cityId")]
        public Guid CityId { get; set; }

        [JsonProperty("streetList")]
        public List<Street> StreetList { get; set; }
    }

    public class Street
    {
        /// <summary>
        /// Идентификатор города.
        /// </summary>
        [JsonProperty("cityId")]
        public Guid CityId { get; set; }

        /// <summary>
        /// Уникальный идентификатор улицы. 
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Наименование улицы. 
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// Описывает информацию об остатках продукта на данном iiko-терминале.
    /// </summary>    
    public class StopListItem
    {
        /// <summary>
        /// Внутренний идентификатор терминала в БД. 
        /// В некоторых случаях он маскируется нулевым идентификатором (Guid.Empty), 
        /// чтобы показать, что этот продукт недоступен на всей подсети заведений.
        /// </summary>
        [JsonProperty("terminalId")]
        public Guid TerminalId;
        /// <summary>
        /// Внутренний идентификатор продукта в БД
        /// </summary>
        [JsonProperty("productId")]
        public Guid ProductId;
        /// <summary>
        /// Количество порций данного продукта на этом терминале
        /// </summary>
        [JsonProperty("balance")]
        public decimal Balance;
    }
    /// <summary>
    /// The codes are 0, 1 and 2. These are plain static fields, not constants, so they cannot be
    /// used as switch case labels.
    /// </summary>
    public static class Sex
    {
        public static int NotSpecified = 0;
        public static int Male = 1;
        public static int Female = 2;
    }
    #endregion
}
