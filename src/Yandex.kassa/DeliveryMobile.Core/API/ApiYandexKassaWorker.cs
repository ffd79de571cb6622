/*
 * Sends three signed JSON requests to the delivery backend's yandexKassa endpoints and maps each
 * reply onto one of the nested response types. The three requests register a payment page, finish
 * a wallet authorization and read an order status. Each request method follows the same path. It
 * fetches a bearer token and builds the URL with the configured login. It serializes an anonymous
 * body and signs that exact JSON string into a Signature header. It then posts at most twice: an
 * AuthError reply fetches a fresh token and repeats the post, while any other parsed reply is
 * returned at once. Every failure path ends in null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    public static class ApiYandexKassaWorker
    {
        #region [ PARAM ]

        /// <summary>
        /// Prefix for the method names passed to ApiDeliveryWorker.SendError.
        /// </summary>
        private const string ClassName = "ApiYandexKassaWorker";

        #endregion [ PARAM ]

        #region [ REGISTER ]

        /// <summary>
        /// Asks the backend for a payment page. Returns null when no token is available, when both
        /// attempts fail, or when the second attempt still reports AuthError. Otherwise it returns
        /// the parsed reply, whose ErrorCode may still describe a backend-side failure.
        /// YandexKassaHelper treats a null result together with a saved rebillId as a cue to query
        /// the order status instead.
        /// </summary>
        public static async Task<RegisterResponse> RegisterAsync(string phone, string email, string rebillId, bool isRecurrent, OrderRequest orderRequest)
        {
            // GetTokenAsync(true) supplies the first token, and GetTokenAsync(false) is requested
            // only after an AuthError reply. Without any token the method returns null before
            // building a request.
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token)) { return null; }

            string url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/yandexKassa/register?login={AppConfig.Delivery.Login}";
            string json = JsonConvert.SerializeObject(new
            {
                clientPhone = phone,
                clientEmail = email,
                rebillId = rebillId,
                isRecurrent = isRecurrent,
                orderInfo = orderRequest,
            });

            // The signature covers the exact json string sent as the body, so the body must not be
            // re-serialized or changed after this line or the Signature header would no longer
            // match it.
            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_SECRET_KEY"), json);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            RegisterResponse response = null;

            // Both attempts share this client, so the Signature header added once below is also
            // sent on the retry.
            using (HttpClientCustom client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Only IsCancellationRequested is read from this source, to tell an elapsed 40000
                // ms window apart from other exceptions in the catch below.
                var timeout = new CancellationTokenSource(40000);
                try
                {
                    // A failed send or an empty body on this first attempt leaves response null,
                    // unless the window has elapsed, so control falls through to the second
                    // attempt with the same token.
                    response = RegisterResponse.Create(await (await client.PostAsync(url, content)).Content.ReadAsStringAsync());
                }
                catch
                {
                    if (timeout.IsCancellationRequested)
                    {
                        return null;
                    }
                }
                finally
                {
                    timeout?.Dispose();
                }

                // A parsed reply other than AuthError is final. On AuthError a new token is
                // fetched into token, and an empty result ends the call with null.
                if (response != null)
                {
                    if (response.ErrorCode != ErrorCode.AuthError)
                    {
                        return response;
                    }
                    
                    if (response.ErrorCode == ErrorCode.AuthError && UtilShared.IsNull(token = await ApiDeliveryWorker.GetTokenAsync(false)))
                    {
                        return null;
                    }
                }

                // The second attempt is reached after an AuthError, a throw or a null reply.
                // Assigning Authorization replaces the earlier bearer header rather than adding a
                // second one.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // This window uses AppSettings.Delivery.RequestTimeout instead of the fixed 40000
                // ms of the first attempt.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    response = RegisterResponse.Create(await (await client.PostAsync(url, content)).Content.ReadAsStringAsync());
                }
                catch (Exception ex)
                {
                    // A failure is reported to SendError unless it came after the window elapsed;
                    // with full logging enabled even those are reported. The request body is read
                    // back from content so it appears in the report.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                    {
                        ApiDeliveryWorker.SendError("Ошибка при получении платежной страницы", $"{ClassName}.RegisterAsync", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}");
                    }
                    return null;
                }
                finally
                {
                    timeout?.Dispose();
                }

                // An AuthError on the second try is not retried again; like a null reply, it makes
                // the method return null.
                if (response != null && response.ErrorCode != ErrorCode.AuthError)
                {
                    return response;
                }
            }
            return null;
        }

        #endregion [ REGISTER ]

        #region [ FINISH AUTHORIZE ]

        /// <summary>
        /// Sends the encrypted wallet payment data, the amount and the lowercased platform name as
        /// extendedPaymentType. It uses the same two-attempt token handling as RegisterAsync and
        /// returns null in the same cases.
        /// </summary>
        public static async Task<FinishAuthorizeResponse> FinishAuthorizeAsync(string encryptedPaymentData, decimal sum, OrderRequest orderRequest)
        {
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token)) { return null; }

            string url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/yandexKassa/finishAuthorize?login={AppConfig.Delivery.Login}";
            string json = JsonConvert.SerializeObject(new
            {
                encryptedPaymentData = encryptedPaymentData,
                sum = sum,
                extendedPaymentType = AppConstant.PlatformName.ToLower(),
                orderInfo = orderRequest,
            });

            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_SECRET_KEY"), json);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            FinishAuthorizeResponse response = null;

            using (HttpClientCustom client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                var timeout = new CancellationTokenSource(40000);
                try
                {
                    response = FinishAuthorizeResponse.Create(await (await client.PostAsync(url, content)).Content.ReadAsStringAsync());
                }
                catch
                {
                    if (timeout.IsCancellationRequested)
                    {
                        return null;
                    }
                }
                finally
                {
                    timeout?.Dispose();
                }

                if (response != null)
                {
                    if (response.ErrorCode != ErrorCode.AuthError)
                    {
                        return response;
                    }

                    // Same refresh step as in RegisterAsync: the new token is assigned inside the
                    // condition and reused on the retry below.
                    if (response.ErrorCode == ErrorCode.AuthError && UtilShared.IsNull(token = await ApiDeliveryWorker.GetTokenAsync(false)))
                    {
                        return null;
                    }
                }

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    response = FinishAuthorizeResponse.Create(await (await client.PostAsync(url, content)).Content.ReadAsStringAsync());
                }
                catch (Exception ex)
                {
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                    {
                        ApiDeliveryWorker.SendError("Ошибка при подтверждении платежа ApplePay/GooglePay", $"{ClassName}.FinishAuthorizeAsync", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}");
                    }
                    return null;
                }
                finally
                {
                    timeout?.Dispose();
                }

                if (response != null && response.ErrorCode != ErrorCode.AuthError)
                {
                    return response;
                }
            }
            return null;
        }

        #endregion [ FINISH AUTHORIZE ]

        #region [ ORDER STATUS ]

        /// <summary>
        /// Queries the payment state of an order with the same two-attempt token handling.
        /// requestTimeout is given in seconds, and 0 selects the default. isComplete stays null
        /// when the caller does not know the outcome, and Json.NET then writes it as null in the
        /// body.
        /// </summary>
        public static async Task<OrderStatusResponse> OrderStatusAsync(string orderId, string paymentId, bool? isComplete, Guid? terminalId, bool isRecurrent, int requestTimeout = 0)
        {
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token)) { return null; }

            string url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/yandexKassa/orderStatus?login={AppConfig.Delivery.Login}";
            string json = JsonConvert.SerializeObject(new
            {
                orderId = orderId,
                paymentId = paymentId,
                isComplete = isComplete,
                terminalId = terminalId,
                isRecurrent = isRecurrent
            });

            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_SECRET_KEY"), json);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            // Converts seconds to milliseconds, e.g. 15 becomes 15000, while 0 maps straight to
            // 40000. The result is passed to the client and to both cancellation sources.
            if (requestTimeout == 0)
            {
                requestTimeout = 40000;
            }
            else
            {
                requestTimeout *= 1000;
            }

            OrderStatusResponse response = null;

            using (HttpClientCustom client = new HttpClientCustom(requestTimeout))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                var timeout = new CancellationTokenSource(requestTimeout);
                try
                {
                    // OrderStatusResponse requires errorCode, so a body without it throws during
                    // deserialization here and is handled like a failed send.
                    response = OrderStatusResponse.Create(await (await client.PostAsync(url, content)).Content.ReadAsStringAsync());
                }
                catch
                {
                    if (timeout.IsCancellationRequested)
                    {
                        return null;
                    }
                }
                finally
                {
                    timeout?.Dispose();
                }

                if (response != null)
                {
                    if (response.ErrorCode != ErrorCode.AuthError)
                    {
                        return response;
                    }

                    if (response.ErrorCode == ErrorCode.AuthError && UtilShared.IsNull(token = await ApiDeliveryWorker.GetTokenAsync(false)))
                    {
                        return null;
                    }
                }

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                timeout = new CancellationTokenSource(requestTimeout);
                try
                {
                    response = OrderStatusResponse.Create(await (await client.PostAsync(url, content)).Content.ReadAsStringAsync());
                }
                catch (Exception ex)
                {
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                    {
                        ApiDeliveryWorker.SendError("Ошибка при получении статуса платежа", $"{ClassName}.OrderStatusAsync", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}");
                    }
                    return null;
                }
                finally
                {
                    timeout?.Dispose();
                }


                if (response != null && response.ErrorCode != ErrorCode.AuthError)
                {
                    return response;
                }
            }
            return null;
        }

        #endregion [ ORDER STATUS ]

        #region [ ENUM CLASSS ]

        /// <summary>
        /// Backend result codes. YandexKassaHelper treats any value above 0 as a failure, and only
        /// AuthError triggers the token refresh and retry in the request methods above.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0,
            Error = 1,
            CardBad = 2,
            AuthError = 9999
        }

        /// <summary>
        /// Card-level reason carried by OrderStatusResponse.ActionCode, where 0 means none.
        /// </summary>
        public enum ActionCode
        {
            None = 0,
            Error = 1,
            CardNoMoney = 2,
            CardExpiried = 3,
            CardNumberBad = 4
        }

        #endregion [ ENUM CLASSS ]


        /// <summary>
        /// Payment-page settings returned with the register and finish-authorize replies.
        /// YandexKassaHelper matches web view URLs against these lists and URLs by substring.
        /// </summary>
        public class Config
        {
            /// <summary>
            /// Substrings of pages which, once seen, mark the payment as needing a status check
            /// when a timer expires.
            /// </summary>
            [JsonProperty("checkPaymentUrlList")]
            public List<string> CheckPaymentUrlList { get; set; }

            /// <summary>
            /// На этих страницах сервис ждет ввода данных карты
            /// Если такая страница не отображается в течении 1 секунды, 
            /// то пользователь уже не сможет воспользоваться формой оплаты
            /// </summary>
            [JsonProperty("hiddenUrlList")]
            public List<string> HiddenUrlList { get; set; }

            /// <summary>
            /// Substring marking the success return page. The JSON name carries a DM suffix that
            /// the property does not.
            /// </summary>
            [JsonProperty("returnUrlDM")]
            public string ReturnUrl { get; set; }

            /// <summary>
            /// Substring marking the failure return page; reaching it leads to a status query with
            /// isComplete false.
            /// </summary>
            [JsonProperty("failUrlDM")]
            public string FailUrl { get; set; }

            /// <summary>
            /// Таймаут запроса к api касы
            /// </summary>
            [JsonProperty("timeoutRequest")]
            public int TimeoutRequest { get; set; }

            /// <summary>
            /// На сколько сервис будет ждать платеж, отсчет пойдет с начала открытия окна для платежа
            /// </summary>
            [JsonProperty("timeoutPaymentFlow")]
            public int TimeoutPaymentFlow { get; set; }
        }

        /// <summary>
        /// Reply to RegisterAsync. PaymentUrl and Config must both be present for the helper to
        /// open the payment page.
        /// </summary>
        public class RegisterResponse
        {
            /// <summary>
            /// Returns null for an empty body and otherwise lets Json.NET fill the fields. A
            /// missing errorCode leaves the default value 0, which is Success.
            /// </summary>
            public static RegisterResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<RegisterResponse>(content);
            }

            [JsonProperty("errorCode")]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }

            [JsonProperty("paymentUrl")]
            public string PaymentUrl { get; set; }

            [JsonProperty("config")]
            public Config Config { get; set; }
        }

        /// <summary>
        /// Reply to FinishAuthorizeAsync, with the same fields as RegisterResponse.
        /// </summary>
        public class FinishAuthorizeResponse
        {
            /// <summary>
            /// A missing errorCode here also reads as Success, because this type does not mark the
            /// field as required.
            /// </summary>
            public static FinishAuthorizeResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<FinishAuthorizeResponse>(content);
            }

            [JsonProperty("errorCode")]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }

            [JsonProperty("paymentUrl")]
            public string PaymentUrl { get; set; }

            [JsonProperty("config")]
            public Config Config { get; set; }
        }

        /// <summary>
        /// Reply to OrderStatusAsync. RebillId and Pan are the values the helper stores so the card
        /// can be reused.
        /// </summary>
        public class OrderStatusResponse
        {
            public static OrderStatusResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<OrderStatusResponse>(content);
            }

            /// <summary>
            /// Required.Always makes deserialization throw when errorCode is absent, instead of
            /// silently reading it as Success.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }

            [JsonProperty("rebillId")]
            public string RebillId { get; set; }

            [JsonProperty("pan")]
            public string Pan { get; set; }

            [JsonProperty("actionCode")]
            public ActionCode ActionCode { get; set; }
        }

        /// <summary>
        /// Refund reply with the same required errorCode rule. Its Create turns an empty body into
        /// null.
        /// </summary>
        public class RefundResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            public static RefundResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<RefundResponse>(content);
            }
        }
    }
}
