/*
 * Client calls for the delivery API's order endpoints: payment types, work breaks, delivery
 * intervals, order info, address checks, and order checking and creation. Each method fetches a
 * bearer token, builds its URL from AppConfig.Delivery, and signs a canonical method/URL/version
 * string (plus the JSON body for POSTs). It then sends once and inspects the parsed ErrorCode.
 * AuthError triggers a second token request with reset false; other non-final outcomes, including
 * a caught non-timeout exception, get one more attempt on the same client. Failures inside the
 * send steps come back as null, and second-attempt exceptions are logged through SendError unless
 * they look like timeouts.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public static partial class ApiDeliveryWorker
    {
        /// <summary>
        /// Returns the parsed payment type list only when the server reports Ok. An Error code on
        /// the first attempt returns null at once, and any other outcome gets exactly one more try.
        /// </summary>
        public static async Task<GetPaymentTypeListResponse> GetPaymentTypeListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // When UtilShared.IsNull reports the token as missing, null is returned without any
            // network call, the same result a failed request gives.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getPaymentTypeList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // A GET has no body, so the signature covers only the string above. It stays valid for
            // the second attempt, which is sent without re-signing.
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetPaymentTypeListResponse response = null;
            // One client serves both attempts, so the SignatureVersion and Signature default
            // headers set here carry over to the retry.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // These headers are added with Add, so each may be set only once per client. A
                // second Add for the same name would append another value rather than replace it.
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // This source is started with the same duration as the client timeout and is read
                // only in the catch. If it has fired by then, the exception is taken as a timeout.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                
                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    // Create parses the body text. The HTTP status code is not examined here, so
                    // success or failure is judged only by the ErrorCode of the parsed reply.
                    response = GetPaymentTypeListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timeout ends the call with null, with no retry and no log. Any other
                    // exception leaves response null and falls through to the second attempt.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Error is final for this endpoint: null is returned without a retry.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                //А если старя версия не поддерживает такой метод...
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Only AuthError fetches a new token. A null response or any other code retries
                // with the token already held.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The Authorization header is re-applied in every case, even when the token did
                // not change.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // A fresh source is needed for the second attempt because the first was disposed
                // in the finally above.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetPaymentTypeListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // A non-timeout exception is always reported; a timeout is reported only when
                    // LoggingFullEnable is set. Either way null is returned and there is no third
                    // attempt.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при получении списка типов оплат", new string[] { string.Format("{0}.GetPaymentTypeListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // On the second attempt only Ok is accepted. Error, AuthError or any other code
                // falls through to null.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            // Reached when the second reply is anything but Ok.
            return null;
        }

        /// <summary>
        /// Same two-attempt flow as GetPaymentTypeListAsync against getWorkBreakList: Ok returns
        /// the list, a first-attempt Error returns null, and the second attempt accepts only Ok.
        /// </summary>
        public static async Task<GetWorkBreakListResponse> GetWorkBreakListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // A missing token returns null before any request is built.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getWorkBreakList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // The GET signing string is method, scheme-less URL and SignatureVersion; it is not
            // rebuilt for the retry.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetWorkBreakListResponse response = null;
            // Both attempts share this client and its default signature headers.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // This source only classifies a caught exception as a timeout; it has the same
                // duration as the client.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetWorkBreakListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timeout on the first attempt returns null. Other exceptions proceed to the
                    // retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // A server Error is not retried for this endpoint.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;
                
                //А если старя версия не поддерживает такой метод...
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // A new token is requested only for AuthError; otherwise the retry reuses the
                // current one.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // New source for the second attempt; the previous one is already disposed.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetWorkBreakListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Timeouts are logged only when LoggingFullEnable is set; other exceptions are
                    // always logged.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при получении списка технических перерывов", new string[] { string.Format("{0}.GetWorkBreakListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // Only Ok from the retry is returned; everything else ends in null.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Delivery interval list, fetched with the same rules as the other GET lists: Ok is
        /// returned, a first Error is final, and one retry is made otherwise.
        /// </summary>
        public static async Task<GetDeliveryIntervalListListResponse> GetDeliveryIntervalListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // No request is made without a token.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getDeliveryIntervalList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // The signing string for this GET contains only method, URL without scheme and
            // SignatureVersion, so the retry reuses the signature.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetDeliveryIntervalListListResponse response = null;
            // The client's default headers persist across both attempts below.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Read only to decide whether a caught exception counts as a timeout.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetDeliveryIntervalListListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // First-attempt timeout returns null; other exceptions lead to the retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Error returns null without retrying.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                //А если старя версия не поддерживает такой метод...
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // AuthError refreshes the token; other outcomes retry with the existing token.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // The second attempt needs its own source because the first was disposed.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetDeliveryIntervalListListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The log label names the response type rather than the method; the logging
                    // rule is the same as in the other GET methods.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при получении списка интервалов доставки", new string[] { string.Format("{0}.GetDeliveryIntervalListListResponse", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // Only Ok on the retry returns the intervals.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Unlike the GET lists, a server Error is returned as a response rather than null, so the
        /// caller sees it. Only AuthError, an unrecognised code or a non-timeout exception leads to
        /// a retry.
        /// </summary>
        public static async Task<CheckAddressResponse> CheckAddressAsync(Address address)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // A missing token returns null before the address is touched.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/checkAddress?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);
            
            // The caller's address object is stamped with the current Unix time before
            // serialising. The stamp is refreshed again before the retry, so the object is
            // modified even when the call fails.
            address.Utstamp = UtilShared.GetUnixTimeStamp();

            // The serialised text is both the request body and an input to the signature, so the
            // two always match.
            var ser = UtilShared.Serialized(address);
            
            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // For POSTs the body is signed along with the method/URL/version string. Any change to
            // the serialised text, including the timestamp, requires a new signature.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            CheckAddressResponse response = null;
            // The client and its default headers are reused for the retry; only Authorization and
            // Signature are replaced there.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Used only in the catch to tell a timeout from other failures.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                
                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = CheckAddressResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timeout returns null without retrying; other exceptions fall through to
                    // the second attempt.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Both Ok and Error are final and returned to the caller.
                if (response != null && ((response.ErrorCode == ErrorCode.Error) || (response.ErrorCode == ErrorCode.Ok))) //не игнорирем ошибку на уровне БЛА
                    return response;

                // Only AuthError fetches a new token; other outcomes retry with the current one.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The retry gets a new timestamp, so ser, signature and content are recomputed in
                // that order: serialise, sign the new text, then wrap it.
                address.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(address);
                signature = UtilShared.SignRequest(headers, ser);

                // Wraps the newly serialised text so the body matches the new signature.
                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Remove before Add: Add alone would keep the old signature alongside the new one,
                // and the request would carry two Signature values.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Fresh source for the second attempt; the first was disposed in the finally.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = CheckAddressResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Non-timeout exceptions are always logged; timeouts only with
                    // LoggingFullEnable. Null is returned either way.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при проверке осуществимости доставки по указанному адресу", new string[] { string.Format("{0}.CheckAddressAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // Ok or Error from the retry is returned; AuthError or another code ends in null.
                if (response != null && ((response.ErrorCode == ErrorCode.Error) || (response.ErrorCode == ErrorCode.Ok))) //не игнорирем ошибку на уровне БЛА
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Returns the CheckResult of the parsed reply rather than the reply itself. An optional
        /// caller token can cancel the POST; when left at default, the request is sent without one.
        /// </summary>
        public static async Task<CheckCreateOrderResult> CheckCreateOrderAsync(OrderRequest orderRequest, CancellationToken timeoutOuter = default)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // No token returns null before the order request is stamped.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/checkCreateOrder?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Stamps the caller's orderRequest; it is stamped again before the retry.
            orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(orderRequest);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // The signature covers the serialised order body as well as the method/URL/version
            // string.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            CheckCreateOrderResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    HttpResponseMessage httpResponse;
                    // Comparing with default picks the overload, so only a real caller token is
                    // passed to PostAsync.
                    if (timeoutOuter == default)
                        httpResponse = await client.PostAsync(new Uri(url), content);
                    else
                        httpResponse = await client.PostAsync(new Uri(url), content, timeoutOuter);

                    response = CheckCreateOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // Cancellation of either the local source or the caller's token counts as a
                    // timeout and returns null without retrying.
                    if (timeout.IsCancellationRequested || timeoutOuter.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Every code except AuthError, Error included, is final and yields
                // response.CheckResult.
                if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                    return response.CheckResult;

                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    // Reached only on AuthError; a null response retries with the old token.
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The order is re-stamped, re-serialised and re-signed so the retried body and
                // signature agree.
                orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(orderRequest);
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // The old Signature header must be removed first, or the retry would send both
                // values.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    HttpResponseMessage httpResponse;
                    // The caller's token, when given, also governs the second attempt.
                    if (timeoutOuter == default)
                        httpResponse = await client.PostAsync(new Uri(url), content);
                    else
                        httpResponse = await client.PostAsync(new Uri(url), content, timeoutOuter);

                    response = CheckCreateOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // && binds tighter than ||, so this reads as (neither source cancelled) ||
                    // LoggingFullEnable. The log entry includes the request body read back from
                    // content.
                    if (!timeout.IsCancellationRequested && !timeoutOuter.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при проверке возможности создания заказа", new string[] { string.Format("{0}.CheckCreateOrderAsync", ClassName), url, content.ReadAsStringAsync().Result, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // Any non-AuthError reply on the retry returns its CheckResult.
                if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                    return response.CheckResult;
            }

            // Reached when the retry also reports AuthError.
            return null;
        }

        /// <summary>
        /// Returns the CreateOrderResponse for any code other than AuthError, so server-side Error
        /// replies reach the caller; null means no usable reply was obtained.
        /// </summary>
        public static async Task<CreateOrderResponse> CreateOrderAsync(OrderRequest orderRequest)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/createOrder?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Mutates the caller's orderRequest with the current Unix time; the retry refreshes
            // it.
            orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(orderRequest);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // Body and signing string are signed together, so both must be recomputed whenever the
            // body changes.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            CreateOrderResponse response = null;
            // The client, with its SignatureVersion header, is shared by both attempts.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Only used to classify a caught exception as a timeout.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = CreateOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timeout returns null without a second POST; other exceptions go on to the
                    // retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Any code except AuthError, including Error, is returned unchanged.
                if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                    return response;

                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    // New token only after AuthError; other outcomes keep the current token.
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // New timestamp, then serialise, sign and wrap in that order so the body and
                // signature match.
                orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(orderRequest);
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Remove before Add keeps exactly one Signature value on the retry.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                // New source for the second attempt; the previous one is disposed.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = CreateOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Besides the body and exception text, the log entry records the configured
                    // request timeout. Timeouts are logged only with LoggingFullEnable.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при создании/изменении заказа", new string[] { string.Format("{0}.CreateOrderAsync", ClassName), url, content.ReadAsStringAsync().Result, string.Format("ex: {0}", ex.Message), string.Format("timeout: {0}", AppSettings.Delivery.RequestTimeout) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // The retry's reply is returned unless it is again AuthError.
                if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches one order's details. orderId is formatted into the query string in Guid's
        /// default format, so it is covered by the signature through the URL.
        /// </summary>
        public static async Task<GetOrderInfoResponse> GetOrderInfoAsync(Guid orderId)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // A missing token returns null before the URL is built.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getOrderInfo?login={2}&orderId={3}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login, orderId);

            // This GET signature includes the orderId via the URL and needs no body, so the retry
            // reuses it.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetOrderInfoResponse response = null;
            // Default headers set on this client apply to both attempts.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Read only in the catch to tell timeouts from other exceptions.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetOrderInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timeout returns null without retrying; other exceptions lead to the second
                    // attempt.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Unlike the GET lists, a server Error is returned to the caller rather than
                // turned into null.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return response;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // AuthError refreshes the token; null or other codes retry with the existing one.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // The second attempt uses its own source since the first is disposed.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetOrderInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Logging follows the shared rule: always for non-timeouts, for timeouts only
                    // with LoggingFullEnable.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при получении информации о заказе", new string[] { string.Format("{0}.GetOrderInfoAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // Error and Ok from the retry are both returned; other codes end in null.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return response;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }
        
        /// <summary>
        /// Same two-attempt flow as CreateOrderAsync against the createOrder2 endpoint, but with a
        /// fixed 40-second limit and an Idempotence-Key header.
        /// </summary>
        public static async Task<CreateOrderResponse> CreateOrder2Async(OrderRequest orderRequest)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/createOrder2?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Stamps the caller's orderRequest before it is serialised and signed.
            orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(orderRequest);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // Signature over the method/URL/version string and the serialised order body.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            CreateOrderResponse response = null;
            // The client and the cancellation source both use 40 seconds here instead of
            // AppSettings.Delivery.RequestTimeout.
            using (var client = new HttpClientCustom(TimeSpan.FromSeconds(40)))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);
                // The key is orderRequest.Order.ExternalId as text, and a null Order throws here
                // before any request. It is not removed before the retry, so both attempts carry
                // the same key.
                client.DefaultRequestHeaders.Add("Idempotence-Key", orderRequest.Order.ExternalId.ToString());

                // Matches the client's 40 seconds so a fired source marks the exception as a
                // timeout.
                var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = CreateOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timeout returns null without a second POST; other exceptions go on to the
                    // retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // Every code but AuthError is final and returned as is.
                if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                    return response;

                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    // Only an AuthError reply reaches here with a non-null response; a failed
                    // first attempt retries with the old token.
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The retry gets a new timestamp, so the body is re-serialised and re-signed
                // before sending.
                orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(orderRequest);
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Only Signature is swapped; SignatureVersion and Idempotence-Key keep their first
                // values.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                // New 40-second source for the second attempt.
                timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = CreateOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Same logging rule as CreateOrderAsync: timeouts are logged only with
                    // LoggingFullEnable, and the log includes the request body.
                    if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        SendError("Ошибка при создании заказа", new string[] { string.Format("{0}.CreateOrder2Async", ClassName), url, content.ReadAsStringAsync().Result, string.Format("ex: {0}", ex.Message), string.Format("timeout: {0}", AppSettings.Delivery.RequestTimeout) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // The retry's reply is returned unless it again reports AuthError.
                if (response != null && response.ErrorCode != ErrorCode.AuthError) //результат, любой
                    return response;
            }

            // Reached when the second attempt also reports AuthError.
            return null;
        }
    }
}
