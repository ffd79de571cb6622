/*
 * Wraps three signed JSON POST calls to the delivery backend (register, finish authorize, order
 * status) together with the response types their bodies deserialize into. Each call gets a token
 * with GetTokenAsync(true), serializes an anonymous payload, signs that exact JSON and posts it
 * with Signature and Bearer headers. If the first reply carries AuthError, a token is requested
 * with GetTokenAsync(false) and the same body is posted once more. Any failure, empty body or
 * second AuthError ends in null, so callers treat null as "no usable answer".
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    public static class ApiTinkoffWorker
    {
        /// <summary>
        /// Prefixed to the method name in the source argument of ApiDeliveryWorker.SendError
        /// reports.
        /// </summary>
        private const string ClassName = "ApiTinkoffWorker";

        /// <summary>
        /// Read from the "errorCode" field. Callers test ErrorCode &gt; 0 as failure, so CardBad
        /// and AuthError count as errors too, while AuthError (9999) also triggers the token
        /// refresh and resend.
        /// </summary>
        public enum ErrorCode
        {
            /// <summary>
            /// Успешное завершение запроса
            /// </summary>
            Success = 0,
            /// <summary>
            /// Неуспешное завершение запроса
            /// </summary>
            Error = 1,
            /// <summary>
            /// Неверные реквизиты карты
            /// </summary>
            CardBad = 2,
            /// <summary>
            /// Авторизация не выполнена
            /// </summary>
            AuthError = 9999,
        }

        /// <summary>
        /// Filled from "actionCode" in the order status reply. Json.NET accepts either the numeric
        /// value or the member name for it.
        /// </summary>
        public enum ActionCode
        {
            None = 0,
            Error = 1,
            CardNoMoney = 2,
            CardExpiried = 3,
            CardNumberBad = 4,
        }

        /// <summary>
        /// Server-supplied settings that drive the web view handling in TinkoffHelper: URL
        /// substrings that mark a page requiring a status check, substrings of pages kept hidden,
        /// the return and fail URL markers, and the flow timeout.
        /// </summary>
        public class Config
        {
            [JsonProperty("checkPaymentUrlList")]
            public List<string> CheckPaymentUrlList { get; set; }
            [JsonProperty("hiddenUrlList")]
            public List<string> HiddenUrlList { get; set; }
            [JsonProperty("returnUrlDM")]
            public string ReturnUrl { get; set; }
            [JsonProperty("failUrlDM")]
            public string FailUrl { get; set; }
            /// <summary>
            /// Seconds, multiplied by 1000 by the helper; 0 makes the helper use 300000 ms instead,
            /// e.g. 90 gives a 90000 ms timer.
            /// </summary>
            [JsonProperty("timeoutPaymentFlow")]
            public int TimeoutPaymentFlow { get; set; }
        }

        /// <summary>
        /// The helper loads PaymentUrl in the web view, and it treats a reply without PaymentUrl or
        /// Config as a failed registration.
        /// </summary>
        public class RegisterResponse
        {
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

            /// <summary>
            /// Empty content yields null instead of reaching Json.NET. Malformed JSON makes
            /// DeserializeObject throw, which the callers' try blocks catch the same way as a
            /// network failure.
            /// </summary>
            public static RegisterResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                    return null;
                RegisterResponse response = JsonConvert.DeserializeObject<RegisterResponse>(content);
                return response;
            }
        }

        /// <summary>
        /// Same shape as RegisterResponse. The helper reads only ErrorCode, DisplayMessage and
        /// PaymentId from it.
        /// </summary>
        public class FinishAuthorizeResponse
        {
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

            public static FinishAuthorizeResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                    return null;
                FinishAuthorizeResponse response = JsonConvert.DeserializeObject<FinishAuthorizeResponse>(content);
                return response;
            }
        }

        /// <summary>
        /// Required.Always on errorCode makes Json.NET throw when the field is absent, so such a
        /// reply goes through the catch path instead of silently defaulting to Success (0).
        /// </summary>
        public class OrderStatusResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }
            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }
            /// <summary>
            /// When RebillId and Pan are both present and the bonus system is active, the helper
            /// saves them in AppSettings as the last used card.
            /// </summary>
            [JsonProperty("rebillId")]
            public string RebillId { get; set; }
            [JsonProperty("pan")]
            public string Pan { get; set; }
            [JsonProperty("actionCode")]
            public ActionCode ActionCode { get; set; }

            public static OrderStatusResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                    return null;
                OrderStatusResponse response = JsonConvert.DeserializeObject<OrderStatusResponse>(content);
                return response;
            }
        }


        /// <summary>
        /// errorCode is required here as well, so a body without it throws during deserialization
        /// rather than reading as Success.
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
                    return null;
                RefundResponse response = JsonConvert.DeserializeObject<RefundResponse>(content);
                return response;
            }

        }



        /// <summary>
        /// A second POST happens whenever the first attempt gives no response object (an exception
        /// before the 40-second mark, or an empty body) or gives AuthError; only AuthError also
        /// fetches a new token. The result is null without a token, when both attempts fail, or
        /// when the second reply still carries AuthError.
        /// </summary>
        public static async Task<RegisterResponse> RegisterAsync(string phone, string email, string rebillId, bool isRecurrent, OrderRequest orderRequest)
        {
            // No request is sent without a token; a missing one returns null immediately.
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            var url = string.Format("{0}/api/{1}/tinkoff/register?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);
            var data = new
            {
                phone,
                email,
                rebillId,
                isRecurrent,
                orderRequest
            };
            // The signature covers exactly this JSON string, so the posted body must be this same
            // string; building the body any other way would make the header no longer match it.
            string json = JsonConvert.SerializeObject(data);
            // The key is the literal passed through UtilShared.ReverseString; the resulting
            // signature goes in the Signature header.
            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_API_SIGN_KEY"), json);
            // This single content object is posted on both attempts and read back later for the
            // error report.
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            RegisterResponse response = null;
            // The client is shared by both attempts. Signature is added once because the body
            // never changes, while Authorization is replaced before the second attempt.
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // This source is not given to PostAsync; it only serves as a 40-second clock that
                // the catch checks to see whether the failure came after that time.
                CancellationTokenSource cancelToken = new CancellationTokenSource(40000);
                try
                {
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        response = RegisterResponse.Create(await responseMessage.Content.ReadAsStringAsync());
                    }
                }
                catch
                {
                    // Once the 40 seconds have passed, the method gives up without retrying; an
                    // earlier failure leaves response null and falls through to the second attempt
                    // with the same token.
                    if (cancelToken.IsCancellationRequested)
                        return null;
                    response = null;
                }
                finally
                {
                    cancelToken?.Dispose();
                }

                // Any reply other than AuthError is returned as it is, including other nonzero
                // codes, so the caller decides how to report them.
                if (response != null)
                {
                    if (response.ErrorCode != ErrorCode.AuthError)
                        return response;
                    if (response.ErrorCode == ErrorCode.AuthError)
                    {
                        // AuthError: request a token with false; if none comes back, stop with
                        // null.
                        token = await ApiDeliveryWorker.GetTokenAsync(false);
                        if (UtilShared.IsNull(token))
                            return null;
                    }
                }
                // Reassigned even when no refresh happened, in which case the second attempt
                // carries the original token.
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                // The second attempt's clock uses AppSettings.Delivery.RequestTimeout rather than
                // the fixed 40000 ms.
                cancelToken = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        response = RegisterResponse.Create(await responseMessage.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    // The error is reported unless the clock had expired, and even then when
                    // LoggingFullEnable is set. The report includes the URL and the request body,
                    // read back synchronously from content.
                    if (!cancelToken.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        ApiDeliveryWorker.SendError("Ошибка при получении платежной страницы", ClassName + ".RegisterAsync", url, content.ReadAsStringAsync().Result, string.Format("ex: {0}", ex.Message));
                    return null;
                }
                finally
                {
                    cancelToken?.Dispose();
                }

                // A second AuthError or an empty body falls through to the final null.
                if (response != null && response.ErrorCode != ErrorCode.AuthError)
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Uses the same two-attempt flow as RegisterAsync. The payload holds the encrypted payment
        /// data, the sum, the lowercased platform name and the order.
        /// </summary>
        public static async Task<FinishAuthorizeResponse> FinishAuthorizeAsync(string encryptedPaymentData, decimal sum, OrderRequest orderRequest)
        {
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            var url = string.Format("{0}/api/{1}/tinkoff/finishAuthorize?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);
            var data = new
            {
                encryptedPaymentData,
                sum,
                platform = AppConstant.PlatformName.ToLower(),
                orderRequest
            };
            string json = JsonConvert.SerializeObject(data);
            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_API_SIGN_KEY"), json);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            FinishAuthorizeResponse response = null;
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                CancellationTokenSource cancelToken = new CancellationTokenSource(40000);
                try
                {
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        response = FinishAuthorizeResponse.Create(await responseMessage.Content.ReadAsStringAsync());
                    }
                }
                catch
                {
                    // Same outcome as in RegisterAsync: return null once 40 seconds have passed,
                    // otherwise clear the response and retry.
                    if (!cancelToken.IsCancellationRequested)
                        response = null;
                    else
                        return null;
                }
                finally
                {
                    cancelToken?.Dispose();
                }

                if (response != null)
                {
                    if (response.ErrorCode != ErrorCode.AuthError)
                        return response;
                    if (response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await ApiDeliveryWorker.GetTokenAsync(false);
                        if (UtilShared.IsNull(token))
                            return null;
                    }
                }
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                cancelToken = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        response = FinishAuthorizeResponse.Create(await responseMessage.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    if (!cancelToken.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        ApiDeliveryWorker.SendError("Ошибка при подтверждении платежа ApplePay", ClassName + ".FinishAuthorizeAsync", url, content.ReadAsStringAsync().Result, string.Format("ex: {0}", ex.Message));
                    return null;
                }
                finally
                {
                    cancelToken?.Dispose();
                }

                if (response != null && response.ErrorCode != ErrorCode.AuthError)
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Uses the same two-attempt flow as RegisterAsync. Json.NET writes isComplete and
        /// terminalId as JSON null when they have no value, so the server receives every field.
        /// </summary>
        public static async Task<OrderStatusResponse> OrderStatusAsync(string orderId, string paymentId, bool? isComplete, Guid? terminalId, bool isRecurrent)
        {
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            var url = string.Format("{0}/api/{1}/tinkoff/orderStatus?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);
            var data = new
            {
                orderId,
                paymentId,
                isComplete,
                terminalId,
                isRecurrent
            };
            string json = JsonConvert.SerializeObject(data);
            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_API_SIGN_KEY"), json);
            StringContent content = new StringContent(json, Encoding.UTF8, "application/json");

            OrderStatusResponse response = null;
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                CancellationTokenSource cancelToken = new CancellationTokenSource(40000);
                try
                {
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        response = OrderStatusResponse.Create(await responseMessage.Content.ReadAsStringAsync());
                    }
                }
                catch
                {
                    if (!cancelToken.IsCancellationRequested)
                        response = null;
                    else
                        return null;
                }
                finally
                {
                    cancelToken?.Dispose();
                }

                if (response != null)
                {
                    if (response.ErrorCode != ErrorCode.AuthError)
                        return response;
                    if (response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await ApiDeliveryWorker.GetTokenAsync(false);
                        if (UtilShared.IsNull(token))
                            return null;
                    }
                }
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                cancelToken = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        response = OrderStatusResponse.Create(await responseMessage.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception ex)
                {
                    if (!cancelToken.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        ApiDeliveryWorker.SendError("Ошибка при получении статуса платежа", ClassName + ".OrderStatusAsync", url, content.ReadAsStringAsync().Result, string.Format("ex: {0}", ex.Message));
                    return null;
                }
                finally
                {
                    cancelToken?.Dispose();
                }

                if (response != null && response.ErrorCode != ErrorCode.AuthError)
                    return response;
            }

            return null;
        }
    }
}
