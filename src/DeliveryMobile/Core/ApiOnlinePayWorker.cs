/*
 * Calls the delivery server's online-payment endpoints to register a payment for an order, read
 * its state and cancel it. Each call first gets a token from ApiDeliveryWorker and signs a text
 * made of the HTTP method, the URL without its scheme and the signature version, joined by
 * newlines. It then makes at most two attempts, fetching a token again when the server answers
 * AuthError. The nested Create methods parse bodies through JsonParse and Check, and a Success
 * answer is kept only when its Signature header verifies. As a result, callers get null for send
 * failures, unparseable bodies and unverified successes alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Онлайн-оплата через сервер доставки: регистрация платежа, статус, отмена
    /// </summary>
    public static class ApiOnlinePayWorker
    {
        /// <summary>
        /// Prefix of the method name that is reported with logged errors.
        /// </summary>
        private const string ClassName = "ApiOnlinePayWorker";

        public enum ErrorCode
        {
            Success = 0,
            Error = 1,
            /// <summary>
            /// AuthError makes both request loops fetch a token and try again; every other code is
            /// handed to the caller unchanged.
            /// </summary>
            AuthError = 9999
        }

        /// <summary>
        /// Состояние платежа
        /// </summary>
        public enum State
        {
            Processing,         // ожидание
            WebView,            // нужна страница банка (Info.Url)
            PaymentSuccess,
            PaymentFail,
            PaymentCanceled,
            RefundSuccess,
            RefundFail
        }

        /// <summary>
        /// Параметры процесса оплаты (секунды)
        /// </summary>
        public class ConfigType
        {
            /// <summary>
            /// These values arrive with Register and GetPaymentInfo responses; the summary above
            /// gives them in seconds.
            /// </summary>
            [JsonProperty("timeoutOnlinePayFlow")]
            public double TimeoutOnlinePayFlow { get; set; }

            [JsonProperty("timeoutRequest")]
            public int TimeoutRequest { get; set; }

            [JsonProperty("delayGetPaymentInfo")]
            public int DelayGetPaymentInfo { get; set; }

            [JsonProperty("hiddenUrlList")]
            public List<string> HiddenUrlList { get; set; }
        }

        /// <summary>
        /// Страница банка и данные сохраненной карты
        /// </summary>
        public class InfoType
        {
            [JsonProperty("url")]
            public string Url { get; set; }

            [JsonProperty("postData")]
            public string PostData { get; set; }

            [JsonProperty("contentType")]
            public string ContentType { get; set; }

            [JsonProperty("paymentKey")]
            public string PaymentKey { get; set; }

            [JsonProperty("pan")]
            public string Pan { get; set; }
        }

        public class RegisterResponse
        {
            /// <summary>
            /// Required.Always makes JsonConvert throw when errorCode is absent, and JsonParse
            /// turns that into null, so such a body is handled like no response.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("config")]
            public ConfigType Config { get; set; }

            /// <summary>
            /// requestHeaders is the signed request text; Check needs both it and the response
            /// headers to verify the Signature header of a Success answer.
            /// </summary>
            public static RegisterResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
            {
                return Check(JsonParse<RegisterResponse>(content), r => r.ErrorCode, content, requestHeaders, headers);
            }
        }

        public class GetPaymentInfoResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("state")]
            public State State { get; set; }

            [JsonProperty("info")]
            public InfoType Info { get; set; }

            [JsonProperty("config")]
            public ConfigType Config { get; set; }

            [JsonProperty("utstamp")]
            public double? Tstamp { get; set; }

            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }

            public static GetPaymentInfoResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
            {
                return Check(JsonParse<GetPaymentInfoResponse>(content), r => r.ErrorCode, content, requestHeaders, headers);
            }
        }

        public class CancelResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            public static CancelResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
            {
                return Check(JsonParse<CancelResponse>(content), r => r.ErrorCode, content, requestHeaders, headers);
            }
        }

        /// <summary>
        /// Inherits Utstamp from ApiDeliveryWorker.Request, and PostAsync refreshes that value
        /// before each attempt.
        /// </summary>
        private class RegisterRequest : ApiDeliveryWorker.Request
        {
            [JsonProperty("orderId")]
            public Guid OrderId { get; set; }

            [JsonProperty("orderRequest")]
            public OrderRequest OrderRequest { get; set; }

            [JsonProperty("isSaveCard")]
            public bool IsSaveCard { get; set; }

            [JsonProperty("paymentKey")]
            public string PaymentKey { get; set; }

            [JsonProperty("encryptedPaymentData")]
            public string EncryptedPaymentData { get; set; }
        }

        private class CancelRequest : ApiDeliveryWorker.Request
        {
            [JsonProperty("orderId")]
            public Guid OrderId { get; set; }
        }

        /// <summary>
        /// Регистрация платежа по заказу
        /// </summary>
        public static Task<RegisterResponse> RegisterAsync(Guid orderId, OrderRequest orderRequest, bool isSaveCard, string paymentKey, string encryptedPaymentData)
        {
            var post = new RegisterRequest
            {
                OrderId = orderId,
                OrderRequest = orderRequest,
                IsSaveCard = isSaveCard,
                PaymentKey = paymentKey,
                EncryptedPaymentData = encryptedPaymentData
            };
            // The same ErrorCode accessor is given to PostAsync for the retry decision, and Create
            // gives it to Check for signature checking.
            return PostAsync("register", post, RegisterResponse.Create, r => r.ErrorCode, "Ошибка при регистрации онлайн-платежа");
        }

        /// <summary>
        /// Отмена платежа (возврат)
        /// </summary>
        public static Task<CancelResponse> CancelAsync(Guid orderId)
        {
            return PostAsync("cancel", new CancelRequest { OrderId = orderId }, CancelResponse.Create, r => r.ErrorCode, "Ошибка при отмене онлайн-платежа");
        }

        /// <summary>
        /// Состояние платежа
        /// </summary>
        /// <param name="timeoutRequest">Тайм-аут запроса, сек</param>
        public static async Task<GetPaymentInfoResponse> GetPaymentInfoAync(Guid orderId, int timeoutRequest, CancellationToken timeoutOuter)
        {
            //1. Проверка токена
            var token = await ApiDeliveryWorker.GetTokenAsync(true);
            // Without a token no request is sent and the caller gets null.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/onlinePay/getPaymentInfo?login={2}&orderId={3}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login, orderId);

            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), ApiDeliveryWorker.SignatureVersion);
            // A GET has no body, so this signature covers only the header text and is computed
            // once for both attempts.
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            var timeoutSpan = TimeSpan.FromSeconds(timeoutRequest > 0 ? timeoutRequest : 40);
            GetPaymentInfoResponse response = null;
            // timeoutSpan is 40 seconds when timeoutRequest is zero or negative. Bearer token,
            // version and signature go into the client's default headers, so every attempt reuses
            // them.
            using (var client = new HttpClientCustom(timeoutSpan))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", ApiDeliveryWorker.SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // At most two attempts are made. The second runs only after a first-attempt
                // exception that is not a timeout, a null parse or check result, or AuthError
                // followed by a successful token fetch.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    var timeout = new CancellationTokenSource(timeoutSpan);
                    try
                    {
                        var httpResponse = await client.GetAsync(new Uri(url), timeoutOuter);
                        response = GetPaymentInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception ex)
                    {
                        // The request counts as a timeout when either the local source or the
                        // caller's timeoutOuter has been cancelled.
                        var isTimeout = timeout.IsCancellationRequested || timeoutOuter.IsCancellationRequested;
                        // Only second-attempt failures are logged; timeouts are logged only when
                        // LoggingFullEnable is true in the server configuration.
                        if (attempt > 0 && (!isTimeout || AppConfig.External?.LoggingFullEnable == true))
                            ApiDeliveryWorker.SendError("Ошибка при получении статуса онлайн-платежа", string.Format("{0}.GetPaymentInfoAync", ClassName), url, string.Format("ex: {0}", ex.Message));

                        // A timeout on the first attempt ends polling at once with null, with no
                        // retry.
                        if (attempt > 0 || isTimeout)
                            return null;
                        response = null;
                    }
                    finally { timeout?.Dispose(); }

                    // Any response other than AuthError is returned, including Error, so the
                    // caller has to inspect ErrorCode and State.
                    if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                        return response;

                    if (response != null && response.ErrorCode == ErrorCode.AuthError)
                    {
                        // Here reset is false, while the first fetch above passed true. The new
                        // token replaces the Authorization header for the second attempt.
                        token = await ApiDeliveryWorker.GetTokenAsync(reset: false);
                        if (UtilShared.IsNull(token))
                            return null;
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    }
                }
            }

            // Reached when neither attempt gave a usable response, for example when the second
            // attempt also got AuthError.
            return null;
        }

        /// <summary>
        /// Подписанный POST: токен, одна повторная попытка (новый токен при AuthError), журнал ошибки
        /// </summary>
        private static async Task<T> PostAsync<T>(string method, ApiDeliveryWorker.Request post, Func<string, string, HttpResponseHeaders, T> create, Func<T, ErrorCode> errorCode, string errorMessage) where T : class
        {
            //1. Проверка токена
            var token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/onlinePay/{3}?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login, method);
            // The method name is the last path segment, such as "register" or "cancel". The signed
            // text matches GET's layout but starts with "POST", and the body is added when signing
            // below.
            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), ApiDeliveryWorker.SignatureVersion);

            //3. Отправка
            T response = null;
            // Both the client and the per-attempt source use a fixed 40 seconds, so POST callers
            // cannot change the timeout.
            using (var client = new HttpClientCustom(TimeSpan.FromSeconds(40)))
            {
                client.DefaultRequestHeaders.Add("SignatureVersion", ApiDeliveryWorker.SignatureVersion);

                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // The timestamp and serialized body are rebuilt on every attempt, and the
                    // signature, which covers the body, is recomputed from them.
                    post.Utstamp = UtilShared.GetUnixTimeStamp();
                    var ser = UtilShared.Serialized(post);
                    var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The old Signature header is removed first; without this, the second attempt
                    // would carry two Signature values.
                    client.DefaultRequestHeaders.Remove("Signature");
                    client.DefaultRequestHeaders.Add("Signature", UtilShared.SignRequest(headers, ser));

                    var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                    try
                    {
                        var httpResponse = await client.PostAsync(new Uri(url), content);
                        response = create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception ex)
                    {
                        // Same rule as for GET: log only on the second attempt, and log timeouts
                        // only with full logging enabled.
                        if (attempt > 0 && (!timeout.IsCancellationRequested || AppConfig.External?.LoggingFullEnable == true))
                            ApiDeliveryWorker.SendError(errorMessage, string.Format("{0}.{1}", ClassName, method), url, ser, string.Format("ex: {0}", ex.Message));

                        // A timeout on the first attempt returns null without retrying.
                        if (attempt > 0 || timeout.IsCancellationRequested)
                            return null;
                        response = null;
                    }
                    finally { timeout?.Dispose(); }

                    // Any response other than AuthError goes back to the caller, whatever its
                    // code.
                    if (response != null && errorCode(response) != ErrorCode.AuthError) //результат, любой
                        return response;

                    if (response != null && errorCode(response) == ErrorCode.AuthError)
                    {
                        // The new token is put into the Authorization header at the top of the
                        // next iteration.
                        token = await ApiDeliveryWorker.GetTokenAsync(reset: false);
                        if (UtilShared.IsNull(token))
                            return null;
                    }
                }
            }

            // Both attempts failed to yield a response other than AuthError.
            return null;
        }

        private static T JsonParse<T>(string content) where T : class
        {
            // An empty body gives null without calling JsonConvert, and any deserialization
            // exception also gives null.
            if (UtilShared.IsNull(content))
                return null;
            try { return JsonConvert.DeserializeObject<T>(content); }
            catch { return null; }
        }

        /// <summary>
        /// Успешный ответ принимается только с верной подписью
        /// </summary>
        private static T Check<T>(T response, Func<T, ErrorCode> errorCode, string content, string requestHeaders, HttpResponseHeaders headers) where T : class
        {
            // A missing parse result, request text or response headers means nothing can be
            // checked, so the response is discarded.
            if (response == null || UtilShared.IsNull(requestHeaders) || headers == null)
                return null;

            // Only Success answers need a valid signature. Error and AuthError pass through
            // unsigned, which lets the loops react to AuthError.
            if (errorCode(response) == ErrorCode.Success)
            {
                // Takes the first Signature header value, or null when the header is absent, and
                // passes it to CheckSignature.
                var signature = headers.TryGetValues("Signature", out var values) ? values.FirstOrDefault() : null;
                if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                    return null;
            }
            return response;
        }
    }
}
