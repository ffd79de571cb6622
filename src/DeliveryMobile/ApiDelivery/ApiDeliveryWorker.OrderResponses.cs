/*
 * Defines the JSON reply and request shapes used with the delivery API, the factories that turn a
 * raw HTTP reply into a typed object, and the bonus activation call that uses one of those
 * factories. Most Create methods follow one flow. They reject empty content, an empty
 * request-signature string or missing headers, then deserialize with Json.NET. Only when the
 * server reports success do they verify the Signature response header against the same
 * request-signature string used to sign the outgoing call. Any exception or failed check gives
 * null. Activation builds and signs a POST, parses the reply through ActivationResponse.Create and
 * caches any returned access token. It retries once with a re-signed body when the first attempt
 * ends in neither success nor a plain error.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Newtonsoft.Json;
using Android.OS;

namespace DeliveryMobile
{
    public static partial class ApiDeliveryWorker
    {
        public partial class GetPaymentTypeListResponse
        {
            /// <summary>
            /// The requestHeaders argument must be the same method, host and version text that the
            /// caller signed, because CheckSignature compares it with the body and the header
            /// value. Missing input of any of the three kinds returns null before any parsing is
            /// tried.
            /// </summary>
            public static GetPaymentTypeListResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    // A literal JSON null body deserializes to null, which makes the next line
                    // throw; the catch below turns that into a null result too.
                    var response = JsonConvert.DeserializeObject<GetPaymentTypeListResponse>(content);

                    // Only successful replies are signature-checked; error replies are returned
                    // unverified so the caller can still read their code and message.
                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        // HttpHeaders.GetValues throws when the Signature header is absent, so a
                        // success reply without the header also lands in the catch and yields
                        // null.
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        // A mismatch discards the whole parsed response rather than returning it
                        // with a flag.
                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    // Any parse failure ends here, including a reply whose errorCode key is
                    // missing, since the typed responses mark that key Required.Always and
                    // Json.NET then throws.
                    return null;
                }
            }
        }


        /// <summary>
        /// Work-break list reply. It uses the same Create validation as the payment-type reply and
        /// exposes serverTime as a parsed DateTime.
        /// </summary>
        public class GetWorkBreakListResponse
        {
            /// <summary>
            /// Required.Always makes deserialization throw when errorCode is absent, so Create
            /// returns null instead of silently defaulting the code.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public int Revision { get; set; }

            [JsonProperty("workBreakList")]
            public List<WorkBreak> WorkBreakList { get; set; }

            /// <summary>
            /// Private, but Json.NET still fills it because of the attribute; it is read only
            /// through ServerTime.
            /// </summary>
            [JsonProperty("serverTime")]
            private string ServerTimeStr { get; set; }

            /// <summary>
            /// Parses on every read, so the stored string is never cached as a DateTime.
            /// </summary>
            public DateTime ServerTime
            {
                get
                {
                    try
                    {
                        // The format must match exactly: four-digit year, two-digit fields and a
                        // single space between date and time. A value with a 'T' separator,
                        // fractional seconds or a missing field fails.
                        return DateTime.ParseExact(ServerTimeStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        // A null or malformed serverTime makes ParseExact throw, so
                        // DateTime.MinValue is what marks an absent or unparsable server time.
                        return DateTime.MinValue;
                    }
                }
            }

            /// <summary>
            /// Returns null on missing input, on a parse failure, or on a bad signature for a
            /// success reply.
            /// </summary>
            public static GetWorkBreakListResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<GetWorkBreakListResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Delivery-interval reply. Its fields and Create flow match the work-break reply except
        /// for the list it carries.
        /// </summary>
        public class GetDeliveryIntervalListListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public int Revision { get; set; }

            [JsonProperty("deliveryIntervalList")]
            public List<DeliveryInterval> DeliveryIntervalList { get; set; }

            [JsonProperty("serverTime")]
            private string ServerTimeStr { get; set; }

            public DateTime ServerTime
            {
                get
                {
                    try
                    {
                        // Invariant culture keeps the parse independent of the device locale's
                        // calendar and separators.
                        return DateTime.ParseExact(ServerTimeStr, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        return DateTime.MinValue;
                    }
                }
            }

            public static GetDeliveryIntervalListListResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<GetDeliveryIntervalListListResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Address check reply. Only errorCode is required, so CheckResult is false whenever the
        /// key is absent or the parse never reaches it.
        /// </summary>
        public class CheckAddressResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("checkResult")]
            public bool CheckResult { get; set; }

            public static CheckAddressResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<CheckAddressResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Inherits state, status and orderInfo from GetOrderStateResponse, so one JSON reply
        /// carries both the call outcome and the order's current state.
        /// </summary>
        public class CreateOrderResponse : GetOrderStateResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("ownerMessage")]
            public string OwnerMessage { get; set; }

            [JsonProperty("orderIsChanged")]
            public bool OrderIsChanged { get; set; }

            [JsonProperty("onlinePayIsVoid")]
            public bool OnlinePayIsVoid { get; set; }

            /// <summary>
            /// Has no JsonProperty attribute, so Json.NET binds it by property name, matching a
            /// config key case-insensitively.
            /// </summary>
            public ConfigType Config { get; set; }

            /// <summary>
            /// Deserializes the derived type, so the inherited order-state fields are filled from
            /// the same body in one pass.
            /// </summary>
            public static CreateOrderResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<CreateOrderResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Pre-check reply for order creation, validated through the shared Create flow.
        /// </summary>
        public class CheckCreateOrderResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            /// <summary>
            /// Unlike CheckAddressResponse, the result here is a structured CheckCreateOrderResult
            /// object rather than a bool.
            /// </summary>
            [JsonProperty("checkResult")]
            public CheckCreateOrderResult CheckResult { get; set; }

            public static CheckCreateOrderResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<CheckCreateOrderResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Plain holder pairing a bonus check-in result with an order-creation check. It has no
        /// JSON attributes and no factory, so it is filled in code.
        /// </summary>
        public class CheckinAndCheckCreateOrderResult
        {
            public ApiDeliveryWorker.Bonus.CheckinResultResponse                    CheckinResult { get; set; }
            public CheckCreateOrderResult                                           CheckCreateOrderResult { get; set; }
        }

        /// <summary>
        /// Order reply that also inherits the order-state fields, but without the owner message and
        /// change flags of CreateOrderResponse.
        /// </summary>
        public class CreateOrder2Response : GetOrderStateResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            public ConfigType Config { get; set; }

            /// <summary>
            /// Unlike the other factories, takes no request or response headers and never verifies
            /// a signature. It returns whatever deserializes, success or not, and null for empty
            /// content or a parse failure.
            /// </summary>
            public static CreateOrder2Response Create(string content)
            {
                try
                {
                    return UtilShared.IsNull(content) ? null : JsonConvert.DeserializeObject<CreateOrder2Response>(content);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Base shape for order replies and the element type of GetOrderListResponse.OrderList; it
        /// has no factory of its own.
        /// </summary>
        public class GetOrderStateResponse
        {
            /// <summary>
            /// The raw string stays private; State converts it through GetState on every read
            /// instead of storing the converted value.
            /// </summary>
            [JsonProperty("state")]
            private string state { get; set; }

            public State State
            {
                get
                {
                    return GetState(state);
                }
            }

            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("orderInfo")]
            public OrderInfo OrderInfo { get; set; }
        }

        public class GetOrderInfoResponse : GetOrderStateResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            /// <summary>
            /// Read from the utstamp key as a double.
            /// </summary>
            [JsonProperty("utstamp")]
            public double Tstamp { get; set; }

            /// <summary>
            /// Bound by name the same way as in CreateOrderResponse.
            /// </summary>
            public ConfigType Config { get; set; }

            public static GetOrderInfoResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<GetOrderInfoResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Integer settings carried in order replies; any key missing from the JSON leaves its
        /// property at 0.
        /// </summary>
        public class ConfigType
        {
            [JsonProperty("timeoutOrderCreateFlow")]
            public int TimeoutOrderCreateFlow { get; set; }

            [JsonProperty("timeoutRequest")]
            public int TimeoutRequest { get; set; }

            [JsonProperty("delayGetOrderInfo")]
            public int DelayGetOrderInfo { get; set; }
        }


        /// <summary>
        /// The signature check covers the whole list body, so one mismatch drops every order in the
        /// reply.
        /// </summary>
        public class GetOrderListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            /// <summary>
            /// Each element is a GetOrderStateResponse, so every order exposes a State computed
            /// from its own state string.
            /// </summary>
            [JsonProperty("orderList")]
            public List<GetOrderStateResponse> OrderList { get; set; }

            public static GetOrderListResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<GetOrderListResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Survey list reply, validated through the shared Create flow.
        /// </summary>
        public class GetSurveyListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("surveyList")]
            public List<SurveyItem> SurveyList { get; set; }

            public static GetSurveyListResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<GetSurveyListResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Reverse-geocoding style reply holding one Address plus the usual code and messages.
        /// </summary>
        public class GetAddressByLocationResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }

            [JsonProperty("address")]
            public Address Address { get; set; }

            public static GetAddressByLocationResponse Create(string content, string requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;

                try
                {
                    var response = JsonConvert.DeserializeObject<GetAddressByLocationResponse>(content);

                    if (response.ErrorCode == ErrorCode.Success)
                    {
                        var signature = headers?.GetValues("Signature")?.FirstOrDefault();

                        if (!UtilShared.CheckSignature(requestHeaders, content, signature))
                        {
                            return null;
                        }
                    }

                    return response;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Coordinates are serialized under the longitude and latitude keys; unset values go out as
        /// 0.
        /// </summary>
        public class GetAddressByLocationRequest : Request
        {
            [JsonProperty("longitude")]
            public double Longitude { get; set; }
            [JsonProperty("latitude")]
            public double Latitude { get; set; }
        }

        /// <summary>
        /// Date is a plain string, so its format is chosen by the caller. TerminalId is serialized
        /// by Json.NET as a Guid string.
        /// </summary>
        public class BookTableRequest : Request
        {
            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("terminalId")]
            public Guid TerminalId { get; set; }

            [JsonProperty("date")]
            public string Date { get; set; }

            [JsonProperty("person")]
            public int Person { get; set; }

            [JsonProperty("table")]
            public string Table { get; set; }

            [JsonProperty("comment")]
            public string Comment { get; set; }
        }

        /// <summary>
        /// Rate is a plain int; no range is enforced on this side.
        /// </summary>
        public class SendReviewRequest : Request
        {
            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("rate")]
            public int Rate { get; set; }

            [JsonProperty("text")]
            public string Text { get; set; }
        }

        /// <summary>
        /// Carries a token to add and a token to remove in one body, so both changes travel in a
        /// single request.
        /// </summary>
        public class UpdatePushTokenRequest : Request
        {
            [JsonProperty("phone")]
            public string Phone { get; set; }

            [JsonProperty("addToken")]
            public string AddToken { get; set; }

            [JsonProperty("removeToken")]
            public string RemoveToken { get; set; }
        }

        public static partial class Bonus
        {
            /// <summary>
            /// Used only to build the method path in the error report.
            /// </summary>
            private const string SubClassName = "Bonus";

            /// <summary>
            /// Returns null when no token is available, when the first attempt fails after the
            /// timeout period, when a refreshed token cannot be obtained, or when the retry does
            /// not succeed. An Error reply from the first attempt is returned as is.
            /// </summary>
            public static async Task<ApiDeliveryWorker.Bonus.ActivationResponse> Activation(string phone, ApiDeliveryWorker.Bonus.ActivationType activationType = ApiDeliveryWorker.Bonus.ActivationType.Dynamic)
            {
                // The true flag is used here; the auth-error path below calls GetTokenAsync with
                // false.
                var token = await GetTokenAsync(true);

                if (UtilShared.IsNull(token)) return null;

                // With the push type and an active bonus system, a synthetic success is returned
                // without any network call. It carries no access token, so the cached token is
                // left untouched.
                if (activationType == ActivationType.Push && AppSettings.BonusSystem.IsActive)
                {
                    return new ActivationResponse
                    {
                        ErrorCode = ErrorCode.Success
                    };
                }

                // The login travels in the query string, not in the signed body.
                var url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/bonus/activation?login={AppConfig.Delivery.Login}";

                var post = new ActivationRequest
                {
                    Phone = phone,
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };
                // Set after the initializer, on the same object that is serialized next, so the
                // type is part of the signed body.
                post.SetType(activationType);

                var body = UtilShared.Serialized(post);

                // The signing text is the method, the URL with its scheme stripped, and the
                // signature version, separated by newlines; an https URL therefore signs as host
                // and path only. The same string is later passed to ActivationResponse.Create to
                // verify the reply.
                var headers = $"{Web.METHOD_POST}\n{url.Replace("http://", "").Replace("https://", "")}\n{AppConfig.Delivery.SignatureVersion}";

                var content = new StringContent(body, Encoding.UTF8, "application/json");

                // The signature covers this exact body, so any change to post needs re-serializing
                // and re-signing, as is done before the retry.
                var signRequest = UtilShared.SignRequest(headers, body);

                ApiDeliveryWorker.Bonus.ActivationResponse response = null;
                // One client serves both attempts; its default headers are updated in place for
                // the retry.
                using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("SignatureVersion", AppConfig.Delivery.SignatureVersion.ToString());
                    client.DefaultRequestHeaders.Add("Signature", signRequest);

                    // Starts its own countdown of RequestTimeout; the catch reads
                    // IsCancellationRequested to tell whether a failure came after that period
                    // elapsed.
                    System.Threading.CancellationTokenSource timeout = new System.Threading.CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        var httpResponse = await client.PostAsync(url, content);
                        response = ApiDeliveryWorker.Bonus.ActivationResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch
                    {
                        // An exception before the period elapsed leaves response null and falls
                        // through to the retry. One after it ends the call with null and no retry.
                        if (!timeout.IsCancellationRequested)
                        {
                            response = null;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    // A plain server error is final and is returned without a retry.
                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return response;
                    }

                    // On success, the cached token is replaced by the reply's token with its
                    // lifetime from GetLife. If the reply has no token, the cache is cleared with
                    // a zero lifetime.
                    if (response != null && response.ErrorCode == ErrorCode.Success)
                    {
                        if (UtilShared.IsNotNull(response.AccessToken))
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(response.AccessToken, AccessTokenResponse.GetLife(response.AccessToken));
                        }
                        else
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(null, 0);
                        }

                        return response;
                    }

                    // For an auth error the token is refetched with false, and the assignment
                    // inside the condition makes the retry use the new token. If none is available
                    // the call gives up. Any other outcome, including a null response or an
                    // unlisted code, retries with the original token.
                    if (response != null && response.ErrorCode == Bonus.ErrorCode.AuthError && UtilShared.IsNull(token = await GetTokenAsync(false)))
                    {
                        return null;
                    }

                    // A fresh timestamp changes the body, so it must be serialized, signed and
                    // wrapped again; the old signature would not match the new body.
                    post.Utstamp = UtilShared.GetUnixTimeStamp();

                    body = UtilShared.Serialized(post);
                    signRequest = UtilShared.SignRequest(headers, body);
                    content = new StringContent(body, Encoding.UTF8, "application/json");
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // Removed first because DefaultRequestHeaders.Add appends rather than
                    // replaces, which would otherwise send two Signature values.
                    client.DefaultRequestHeaders.Remove("Signature");
                    client.DefaultRequestHeaders.Add("Signature", signRequest);

                    // The first source was disposed in its finally block, so a new countdown is
                    // needed for the second attempt.
                    timeout = new System.Threading.CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        var httpResponse = await client.PostAsync(url, content);
                        response = ApiDeliveryWorker.Bonus.ActivationResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception ex)
                    {
                        // Failures before the timeout elapsed are always reported; later ones only
                        // when full logging is on. Either way the call returns null.
                        if (!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                        {
                            // The content is read synchronously for the report, so the logged body
                            // is the re-signed one sent on the retry.
                            ApiDeliveryWorker.SendError("Ошибка активации клиента", new string[] { $"{ClassName}.{SubClassName}.Activation", url, content.ReadAsStringAsync().Result, $"ex: {ex.Message}" });
                        }
                        return null;
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    // Only success ends the retry with a response, updating the token cache
                    // exactly as after the first attempt.
                    if (response != null && response.ErrorCode == ErrorCode.Success)
                    {
                        if (UtilShared.IsNotNull(response.AccessToken))
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(response.AccessToken, AccessTokenResponse.GetLife(response.AccessToken));
                        }
                        else
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(null, 0);
                        }

                        return response;
                    }
                }

                // Reached when the retry gives a null or non-success response, including an Error
                // code that the first attempt would have returned.
                return null;
            }
        }
    }
}
