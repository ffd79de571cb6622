/*
 * Client for the delivery backend's cloudpayments endpoints: registering a card payment form,
 * finishing a wallet authorization from encrypted payment data, and querying an order's payment
 * status. Each call fetches a bearer token from ApiDeliveryWorker, serializes an anonymous request
 * object to JSON, signs that exact body into a Signature header and posts it with
 * HttpClientCustom. A first attempt is followed by at most one retry, which reuses the same signed
 * body and, after an AuthError answer, a freshly fetched token. Responses are parsed by the nested
 * Create factories, and the posting steps catch exceptions and report failure as a null return.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public static class ApiCloudPaymentsWorker
    {
        /// <summary>
        /// Prefix put before the method name in the error reports sent by the retry paths.
        /// </summary>
        private const string ClassName = "ApiCloudPaymentsWorker";
        /// <summary>
        /// Values of the errorCode field. The retry logic treats Success and CardBad as final
        /// answers and AuthError as the cue to fetch a new token, while Error is final for register
        /// and orderStatus but becomes a null result in finishAuthorize.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0,
            Error = 1,
            CardBad = 2,
            AuthError = 9999
        }
        /// <summary>
        /// Detail code carried in actionCode of the order-status answer; when the field is absent
        /// the property keeps its default, None (0).
        /// </summary>
        public enum ActionCode
        {
            None = 0,
            Error = 1,
            CardNoMoney = 2,
            CardExpiried = 3,
            CardNumberBad = 4
        }
        /// <summary>
        /// Server-supplied settings that CloudPaymentsHelper uses to steer the payment web view:
        /// URL substrings marking the check stage and pages to keep hidden, the substrings of the
        /// success and failure return pages, and the overall flow timeout in seconds, where 0
        /// selects the helper's 300-second default.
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
            [JsonProperty("timeoutPaymentFlow")]
            public int TimeoutPaymentFlow { get; set; }
        }
        /// <summary>
        /// Answer to register: FormUrl and PostData are loaded into the web view as a POST, and
        /// Config drives the page handling that follows.
        /// </summary>
        public class RegisterResponse
        {
            [JsonProperty("errorCode")]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }
            [JsonProperty("invoiceId")]
            public string InvoiceId { get; set; }
            [JsonProperty("formUrl")]
            public string FormUrl { get; set; }
            [JsonProperty("postData")]
            public string PostData { get; set; }
            [JsonProperty("config")]
            public Config Config { get; set; }
            /// <summary>
            /// Returns null for content that UtilShared.IsNull rejects, otherwise deserializes;
            /// malformed JSON throws, and the callers make this call inside their try blocks.
            /// </summary>
            public static RegisterResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<RegisterResponse>(content);
            }
        }

        /// <summary>
        /// Answer to finishAuthorize; the shown callers read only ErrorCode, DisplayMessage and the
        /// other fields as returned.
        /// </summary>
        public class FinishAuthorizeResponse
        {
            [JsonProperty("errorCode")]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }
            [JsonProperty("invoiceId")]
            public string InvoiceId { get; set; }
            [JsonProperty("paymentUrl")]
            public string PaymentUrl { get; set; }
            [JsonProperty("config")]
            public Config Config { get; set; }
            public static FinishAuthorizeResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<FinishAuthorizeResponse>(content);
            }
        }

        /// <summary>
        /// Required.Always on errorCode makes deserialization throw when the field is missing, so
        /// such a body lands in the caller's catch instead of quietly reading as Success, the
        /// enum's 0 value.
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
            [JsonProperty("transactionId")]
            public string TransactionId { get; set; }
            [JsonProperty("actionCode")]
            public ActionCode ActionCode { get; set; }
            public static OrderStatusResponse Create(string content)
            {
                if (UtilShared.IsNull(content))
                {
                    return null;
                }
                return JsonConvert.DeserializeObject<OrderStatusResponse>(content);
            }
        }

        /// <summary>
        /// Same required-errorCode rule as the order-status answer, so a body without errorCode
        /// fails to parse.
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

        /// <summary>
        /// Registers a card payment for the phone and sum with the order attached as obj. Any
        /// parsed answer other than AuthError on the first try is returned as is, Error and CardBad
        /// included, so callers must check ErrorCode; null means no usable answer was obtained.
        /// </summary>
        public static async Task<RegisterResponse> RegisterAsync(string phone, decimal sum, OrderRequest orderRequest)
        {
            // The first attempt uses GetTokenAsync(true); the retry path calls it with false to
            // obtain a new token after AuthError, and an empty token stops the call before any
            // request.
            var token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
            {
                return null;
            }
            var url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/cloudpayments/register?login={AppConfig.Delivery.Login}";
            var param = new { phone, sum, obj = orderRequest };
            var body = JsonConvert.SerializeObject(param);
            // The signature covers this exact body string, and the one content object built from
            // it is posted on both attempts, so the body must not change after signing.
            var signed = UtilShared.SignString(UtilShared.ReverseString("SIGNING_SECRET_PLACEHOLDER"), body);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            RegisterResponse result = null;
            // One client carries the Signature header for both attempts; only the Authorization
            // header is replaced between them.
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signed);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // This source is not passed to PostAsync; it only records whether 40 seconds have
                // passed, which the catch uses to choose between retrying and giving up.
                using (var timeout = new CancellationTokenSource(40000))
                {
                    try
                    {
                        var response = await client.PostAsync(url, content);
                        result = RegisterResponse.Create(await response.Content.ReadAsStringAsync());
                    }
                    catch
                    {
                        // An exception before the 40 seconds are up, such as a network failure or
                        // unparsable JSON, leaves result null and falls through to the retry; one
                        // after that ends the call with null.
                        if (!timeout.IsCancellationRequested)
                        {
                            result = null;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                // A null result here, from an empty body or a caught exception, skips the token
                // refresh and retries with the same token.
                if (result != null)
                {
                    if (result.ErrorCode != ErrorCode.AuthError)
                    {
                        return result;
                    }
                    var needUpdToken = result.ErrorCode == ErrorCode.AuthError;
                    if (needUpdToken)
                    {
                        // On AuthError a new token is requested; if none comes back the call ends
                        // with null instead of retrying.
                        needUpdToken = UtilShared.IsNull(
                            token = await ApiDeliveryWorker.GetTokenAsync(false));
                    }
                    if (needUpdToken)
                    {
                        return null;
                    }
                }
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The retry is bounded by AppSettings.Delivery.RequestTimeout, which, like the
                // first source, is checked only inside the catch.
                using (var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout))
                {
                    try
                    {
                        var response = await client.PostAsync(url, content);
                        result = RegisterResponse.Create(await response.Content.ReadAsStringAsync());
                    }
                    catch (Exception ex)
                    {
                        // Failures are reported unless the timeout had fired, and
                        // LoggingFullEnable reports those too; the request body is read back from
                        // content as report detail, and the call then returns null.
                        if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        {
                            ApiDeliveryWorker.SendError(
                                "Ошибка при получении платежной страницы",
                                new[] { $"{ClassName}.RegisterAsync", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}" });
                        }
                        return null;
                    }
                }
                // A second AuthError is not retried again and yields null, the same as an
                // exception.
                if (result != null && result.ErrorCode != ErrorCode.AuthError)
                {
                    return result;
                }
            }
            return null;
        }


        /// <summary>
        /// Completes a payment from encrypted wallet data; the body also carries the platform name
        /// in lower case as sourcePlatform. Unlike RegisterAsync, only Success and CardBad are ever
        /// returned, and Error yields null at once without a retry.
        /// </summary>
        public static async Task<FinishAuthorizeResponse> FinishAuthorizeAsync(string encryptedPaymentData, decimal sum, OrderRequest orderRequest)
        {
            var token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
            {
                return null;
            }
            var url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/cloudpayments/finishAuthorize?login={AppConfig.Delivery.Login}";
            var param = new { encryptedPaymentData, sum, sourcePlatform = AppConstant.PlatformName.ToLower(), obj = orderRequest };
            var body = JsonConvert.SerializeObject(param);
            var signed = UtilShared.SignString(UtilShared.ReverseString("SIGNING_SECRET_PLACEHOLDER"), body);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            FinishAuthorizeResponse result = null;
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signed);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var timeout = new CancellationTokenSource(40000))
                {
                    try
                    {
                        var response = await client.PostAsync(url, content);
                        result = FinishAuthorizeResponse.Create(await response.Content.ReadAsStringAsync());
                    }
                    catch
                    {
                        if (!timeout.IsCancellationRequested)
                        {
                            result = null;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                if (result != null)
                {
                    // Error is final and mapped to null, Success and CardBad are returned, and any
                    // other code or a missing result continues to the retry.
                    if (result.ErrorCode == ErrorCode.Error)
                    {
                        return null;
                    }
                    if (result.ErrorCode == ErrorCode.Success || result.ErrorCode == ErrorCode.CardBad)
                    {
                        return result;
                    }
                }
                // Only AuthError triggers a token refresh; a null first result is retried with the
                // current token.
                var needUpdToken = result != null && result.ErrorCode == ErrorCode.AuthError;
                if (needUpdToken)
                {
                    needUpdToken = UtilShared.IsNull(
                        token = await ApiDeliveryWorker.GetTokenAsync(false));
                }
                if (needUpdToken)
                {
                    return null;
                }
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout))
                {
                    try
                    {
                        var response = await client.PostAsync(url, content);
                        result = FinishAuthorizeResponse.Create(await response.Content.ReadAsStringAsync());
                    }
                    catch (Exception ex)
                    {
                        if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        {
                            ApiDeliveryWorker.SendError(
                                "Ошибка при подтверждении платежа ApplePay",
                                new[] { $"{ClassName}.FinishAuthorizeAsync", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}" });
                        }
                        return null;
                    }
                }
                // After the retry, AuthError, Error and any other code all end in null.
                if (result != null)
                {
                    if (result.ErrorCode == ErrorCode.Success || result.ErrorCode == ErrorCode.CardBad)
                    {
                        return result;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Asks for the payment state of the order identified by orderExId; isComplete and
        /// terminalId are sent as given, null included. Here Error and Success are both final and
        /// returned, so callers tell them apart by ErrorCode, while CardBad and other codes fall
        /// through to the retry.
        /// </summary>
        public static async Task<OrderStatusResponse> OrderStatusAsync(string orderExId, bool? isComplete, Guid? terminalId)
        {
            var token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
            {
                return null;
            }
            var url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/cloudpayments/orderStatus?login={AppConfig.Delivery.Login}";
            var param = new { orderExId, isComplete, terminalId };
            var body = JsonConvert.SerializeObject(param);
            var signed = UtilShared.SignString(UtilShared.ReverseString("SIGNING_SECRET_PLACEHOLDER"), body);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            OrderStatusResponse result = null;
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signed);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var timeout = new CancellationTokenSource(40000))
                {
                    try
                    {
                        var response = await client.PostAsync(url, content);
                        result = OrderStatusResponse.Create(await response.Content.ReadAsStringAsync());
                    }
                    catch
                    {
                        if (!timeout.IsCancellationRequested)
                        {
                            result = null;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                if (result != null)
                {
                    // Error and Success end the call with the parsed answer; a missing result or
                    // any other code continues below.
                    if (result.ErrorCode == ErrorCode.Error || result.ErrorCode == ErrorCode.Success)
                    {
                        return result;
                    }
                }
                // The token is refreshed only after AuthError; a null first result retries with
                // the same token.
                var needUpdToken = result != null && result.ErrorCode == ErrorCode.AuthError;
                if (needUpdToken)
                {
                    needUpdToken = UtilShared.IsNull(
                        token = await ApiDeliveryWorker.GetTokenAsync(false));
                }
                if (needUpdToken)
                {
                    return null;
                }
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout))
                {
                    try
                    {
                        var response = await client.PostAsync(url, content);
                        result = OrderStatusResponse.Create(await response.Content.ReadAsStringAsync());
                    }
                    catch (Exception ex)
                    {
                        if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        {
                            ApiDeliveryWorker.SendError(
                                "Ошибка при получении статуса платежа",
                                new[] { $"{ClassName}.OrderStatusAsync", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}" });
                        }
                        return null;
                    }
                }
                // After the retry only Error or Success are returned; anything else gives null.
                if (result != null)
                {
                    if (result.ErrorCode == ErrorCode.Error || result.ErrorCode == ErrorCode.Success)
                    {
                        return result;
                    }
                }
            }
            return null;
        }
    }
}
