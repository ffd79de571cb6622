/*
 * Defines the JSON request and response shapes for the delivery API, two signed POST calls (table
 * booking and address lookup by coordinates) and a mapper from order status strings to State. Most
 * response types share one Create pattern: deserialize the body with Newtonsoft.Json, and only
 * when errorCode is Success check the server's Signature header against the request header string
 * and the body through UtilShared.CheckSignature, turning any failure into null. Each POST call
 * gets a token from GetTokenAsync, builds a "POST", scheme-less URL and SignatureVersion string,
 * and signs it together with the serialized body. It sends once and, when the result is not final,
 * resends once with a new timestamp and signature and possibly a new token. Callers therefore see
 * null for a missing token, a bad or missing signature, a transport failure or a failed second
 * attempt.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public static partial class ApiDeliveryWorker
    {
        #region Methods API

        /// <summary>
        /// Класс ответа
        /// </summary>
        public class DeliveryResponse
        {
            /// <summary>
            /// With Required.Always, Json.NET throws when errorCode is absent from the body, and
            /// Create's catch turns that into null, so a returned DeliveryResponse always carries a
            /// real error code.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }
            [JsonProperty("displayMessage")]
            public String DisplayMessage { get; set; }

            /// <summary>
            /// Returns null when the body or request header string is null or empty or headers is
            /// null, when the body is not valid JSON, or when a Success reply fails the signature
            /// check; non-Success replies are returned without any signature check. The same
            /// requestHeaders string that was signed for the request must be passed here, because
            /// CheckSignature verifies the reply against it.
            /// </summary>
            public static DeliveryResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    DeliveryResponse response = JsonConvert.DeserializeObject<DeliveryResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        // HttpHeaders.GetValues throws when the header is absent, so a Success
                        // reply without a Signature header ends in the catch and yields null, the
                        // same as a mismatched signature.
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Класс ответа зашифрованным сообщением
        /// </summary>
        public class DeliveryEncryptResponse : DeliveryResponse
        {
            /// <summary>
            /// Holds the payload of an encrypted reply as a plain string; nothing in this class
            /// decrypts it.
            /// </summary>
            [JsonProperty("data")]
            public String Data { get; set; }

            /// <summary>
            /// Unlike the other Create methods, this one takes no headers, checks no signature and
            /// has no try block, so malformed JSON throws to the caller; only null or empty content
            /// returns null.
            /// </summary>
            public static DeliveryEncryptResponse Create(String content)
            {
                if(UtilShared.IsNull(content)) return null;

                return JsonConvert.DeserializeObject<DeliveryEncryptResponse>(content);
            }
        }

        /// <summary>
        /// Базовый запрос
        /// </summary>
        public class Request
        {
            /// <summary>
            /// Unix-время формирования пакета в миллисекундах, используется для защиты от повторной отправки запроса
            /// </summary>
            [JsonProperty("utstamp")]
            public Double Utstamp { get; set; }
        }

        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Запрос на получение токена доступа
        /// </summary>
        public class AccessTokenRequest : Request
        {
            [JsonProperty("login")]
            public String Login { get; set; }
            [JsonProperty("password")]
            public String Password { get; set; }
            /// <summary>
            /// Sent in the same body as login and password; the class itself does not require
            /// either pair to be set.
            /// </summary>
            [JsonProperty("refreshToken")]
            public String RefreshToken { get; set; }

            [JsonProperty("version")]
            public Int32 Version { get; set; }
            [JsonProperty("platform")]
            public String Platform { get; set; }
            [JsonProperty("device")]
            public String Device { get; set; }
        }

        /// <summary>
        /// Ответ на запрос на получение токена доступа
        /// </summary>
        public class AccessTokenResponse
        {
            /// <summary>
            /// Same contract as DeliveryResponse.ErrorCode: a missing errorCode makes Create return
            /// null.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("token")]
            public String AccessToken { get; set; }
            [JsonProperty("refreshToken")]
            public String RefreshToken { get; set; }

            /// <summary>
            /// Read straight from the reply; nothing in this class checks its range or uses it.
            /// </summary>
            [JsonProperty("requestTimeout")]
            public Int32 RequestTimeout { get; set; }

            /// <summary>
            /// Same flow as DeliveryResponse.Create: signature is verified only on Success, and
            /// every parse or verification failure comes back as null.
            /// </summary>
            public static AccessTokenResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    AccessTokenResponse response = JsonConvert.DeserializeObject<AccessTokenResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }

            /// <summary>
            /// Reads the "life" claim from the middle dot-separated part of a token. Null or empty
            /// token gives 0; fewer than three parts, an undecodable or unparsable middle part, or
            /// a life of zero or less all give 30. Example: "a.b" has two parts and yields 30; a
            /// middle part decoding to {"life":600} yields 600; {"life":-5} yields 30.
            /// </summary>
            public static Int32 GetLife(String token)
            {
                if(UtilShared.IsNull(token)) return 0;

                // Only the part count and the second part are used; the signature part is not
                // checked here.
                String[] tokenParts = token.Split(".");
                if(tokenParts.Length < 3) return 30;

                Payload payload;
                // The decoded text is parsed as JSON; any exception from decoding or parsing
                // leaves payload null and falls back to 30.
                try { payload = JsonConvert.DeserializeObject<Payload>(UtilShared.Base64Decode(tokenParts[1])); }
                catch { payload = null; }

                if(payload == null || payload.Life <= 0) return 30;

                return payload.Life;
            }

            /// <summary>
            /// True only when the token decodes, its "phone" claim is non-empty, equals the given
            /// phone exactly (ordinal, case-sensitive, no trimming) and "isConfirm" is true.
            /// Example: claim "123" with argument "123" and isConfirm true gives true; argument "
            /// 123" gives false.
            /// </summary>
            public static Boolean IsConfirm(String phone, String token)
            {
                if(UtilShared.IsNull(token)) return false;

                String[] tokenParts = token.Split(".");
                if(tokenParts.Length < 3) return false;

                // Any decoding or JSON failure counts as not confirmed rather than throwing.
                Payload payload;
                try { payload = JsonConvert.DeserializeObject<Payload>(UtilShared.Base64Decode(tokenParts[1])); }
                catch { return false; }

                if(payload != null && UtilShared.IsNotNull(payload.Phone) && payload.Phone == phone) return payload.IsConfirm;

                return false;
            }

            /// <summary>
            /// Private view of the token payload; only these three claims are read, and any other
            /// claims in the JSON are ignored.
            /// </summary>
            private class Payload
            {
                [JsonProperty("life")]
                public Int32 Life { get; set; }
                [JsonProperty("phone")]
                public String Phone { get; set; }
                [JsonProperty("isConfirm")]
                public Boolean IsConfirm { get; set; }
            }
        }

        ///////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Запрос на получения конфигурации
        /// </summary>
        public class GetConfigRequest : Request
        {
            /// <summary>
            /// Carries the client's current revision state in the config request body.
            /// </summary>
            [JsonProperty("revisionClient")]
            public RevisionState RevisionClient { get; set; }
        }

        /// <summary>
        /// Ответ на запрос получения конфигурации
        /// </summary>
        public class GetConfigResponse
        {
            /// <summary>
            /// A missing errorCode makes Create return null, as in the other responses.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("config")]
            public ConfigExternal Config { get; set; }

            /// <summary>
            /// Same flow as DeliveryResponse.Create; a Success reply must carry a valid Signature
            /// header or the result is null.
            /// </summary>
            public static GetConfigResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetConfigResponse response = JsonConvert.DeserializeObject<GetConfigResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос получения городов
        /// </summary>
        public class GetCityListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            /// <summary>
            /// Returned alongside the list; this class only stores it.
            /// </summary>
            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("cityList")]
            public List<City> CityList { get; set; }

            /// <summary>
            /// Same validation flow as the other Create methods; an error reply comes back
            /// unverified, so its list may be null.
            /// </summary>
            public static GetCityListResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetCityListResponse response = JsonConvert.DeserializeObject<GetCityListResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос получения улиц
        /// </summary>
        public class GetStreetListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("streetList")]
            public List<CityStreet> StreetList { get; set; }

            /// <summary>
            /// Same pattern: parse, verify the signature only on Success, return null on any
            /// exception.
            /// </summary>
            public static GetStreetListResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetStreetListResponse response = JsonConvert.DeserializeObject<GetStreetListResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос номенклатуры
        /// </summary>
        public class GetNomenclatureResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("nomenclature")]
            public Nomenclature Nomenclature { get; set; }

            /// <summary>
            /// Same pattern; Nomenclature is a single object rather than a list, but it is
            /// validated the same way.
            /// </summary>
            public static GetNomenclatureResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetNomenclatureResponse response = JsonConvert.DeserializeObject<GetNomenclatureResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос терминалов
        /// </summary>
        public class GetTerminalListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("terminalList")]
            public List<DeliveryTerminal> TerminalList { get; set; }

            /// <summary>
            /// Same pattern as the other list responses.
            /// </summary>
            public static GetTerminalListResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetTerminalListResponse response = JsonConvert.DeserializeObject<GetTerminalListResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос списка акций
        /// </summary>
        public class GetActionListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("actionList")]
            public List<MarketingAction> ActionList { get; set; }

            /// <summary>
            /// Same pattern as the other list responses.
            /// </summary>
            public static GetActionListResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetActionListResponse response = JsonConvert.DeserializeObject<GetActionListResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос получения информации о организации
        /// </summary>
        public class GetOrganizationInfoResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("organizationInfo")]
            public OrganizationInfo OrganizationInfo { get; set; }

            /// <summary>
            /// Same pattern; OrganizationInfo is a single object validated like the lists.
            /// </summary>
            public static GetOrganizationInfoResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetOrganizationInfoResponse response = JsonConvert.DeserializeObject<GetOrganizationInfoResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос получения стоп-листа
        /// </summary>
        public class GetStopListResponse
        {
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("stopList")]
            public List<StopListItem> StopList { get; set; }

            /// <summary>
            /// Same pattern as the other list responses.
            /// </summary>
            public static GetStopListResponse Create(String content, String requestHeaders, System.Net.Http.Headers.HttpResponseHeaders headers)
            {
                if(UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) return null;
                 
                try
                {
                    GetStopListResponse response = JsonConvert.DeserializeObject<GetStopListResponse>(content);
                    if(response.ErrorCode == ErrorCode.Success)
                    {
                        if(!UtilShared.CheckSignature(requestHeaders, content, headers?.GetValues("Signature")?.FirstOrDefault())) return null;
                    }
                    return response;
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// Ответ на запрос списка типов платежа
        /// </summary>
        public partial class GetPaymentTypeListResponse
        {
            /// <summary>
            /// The class is declared partial; this part holds only its JSON fields.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public String ErrorMessage { get; set; }

            [JsonProperty("revision")]
            public Int32 Revision { get; set; }

            [JsonProperty("paymentTypeList")]
            public List<PaymentType> PaymentTypeList { get; set; }
        }

        #endregion

        #region Booking and geocoding

        /// <summary>
        /// Books a table with at most two signed POSTs. An Error reply to the first attempt is
        /// returned to the caller as is; Success on either attempt is returned. Null comes back
        /// when no token can be had, when the first attempt throws after the local timeout or
        /// timeoutOuter has fired, when the second attempt throws, or when the second reply is
        /// anything but Success.
        /// </summary>
        public static async Task<DeliveryResponse> BookTableAsync(String name, String phone, Guid terminalId, DateTime bookDateTime, Int32 person,
            String table, String comment, CancellationToken timeoutOuter)
        {
            // The first attempt calls GetTokenAsync(true); only the AuthError path below calls
            // GetTokenAsync(false).
            String token = await GetTokenAsync(true);
            if(UtilShared.IsNull(token)) return null;

            // The login is sent as a query parameter, so it is part of the URL that goes into the
            // signed header string.
            String url = String.Format("{0}/api/{1}/bookTable?login={2}",
                AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Date is formatted with the "yyyy-MM-dd HH:mm:ss" pattern, and Utstamp is taken now,
            // so the body records when it was built.
            BookTableRequest post = new BookTableRequest
            {
                Phone = phone,
                Name = name,
                TerminalId = terminalId,
                Date = String.Format("{0:yyyy-MM-dd HH:mm:ss}", bookDateTime),
                Person = person,
                Table = table,
                Comment = comment,
                Utstamp = UtilShared.GetUnixTimeStamp()
            };
            String postValue = UtilShared.Serialized(post);

            String requestHeaders = String.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            StringContent content = new StringContent(postValue, Encoding.UTF8, "application/json");
            // The signature covers both the header string and the exact serialized body, so it
            // must be recomputed whenever the body changes.
            String signature = UtilShared.SignRequest(requestHeaders, postValue);

            DeliveryResponse response = null;
            // One client serves both attempts, so headers set here carry over to the resend unless
            // changed.
            using(var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", ApiDeliveryWorker.SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Each attempt gets its own source; in the catch, IsCancellationRequested tells
                // whether the time limit had already passed when the failure happened.
                CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    var httpResponse = await client.PostAsync(url, content);
                    // The body is read whatever the HTTP status; Create decides the outcome from
                    // errorCode and the signature.
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), requestHeaders, httpResponse.Headers);
                }
                catch
                {
                    // A failure before either timeout fires falls through to the resend; a failure
                    // after one has fired ends the call with null.
                    if(!(timeout.IsCancellationRequested || timeoutOuter.IsCancellationRequested)) response = null;
                    else return null;
                }
                finally { timeout?.Dispose(); }

                // An Error reply is final and returned unchanged so the caller can read its
                // messages.
                if(response != null && response.ErrorCode == ErrorCode.Error) return response;

                if(response != null && response.ErrorCode == ErrorCode.Success) return response;

                // On AuthError a fresh token is requested and an empty one ends the call. A null
                // response or any other code goes straight to the resend with the existing token.
                if((response != null && response.ErrorCode == ErrorCode.AuthError) && (UtilShared.IsNull(token = await GetTokenAsync(false)))) return null;

                // The resend gets a new timestamp, so its body, signature and content all differ
                // from the first attempt and must be rebuilt in this order.
                post.Utstamp = UtilShared.GetUnixTimeStamp();
                postValue = UtilShared.Serialized(post);
                signature = UtilShared.SignRequest(requestHeaders, postValue);
                content = new StringContent(postValue, Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // Add would append a second Signature value to the existing header, so the old one
                // is removed first; SignatureVersion stays as set.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                // A new source is needed because the first one was disposed in the finally block.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    var httpResponse = await client.PostAsync(url, content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), requestHeaders, httpResponse.Headers);
                }
                catch (Exception e)
                {
                    // Failures before the timeout are always reported; failures after it are
                    // reported only when full logging is on. Either way the call returns null.
                    if(!(timeout.IsCancellationRequested || timeoutOuter.IsCancellationRequested) || AppConfig.External.LoggingFullEnable)
                    {
                        String[] errorInfos = new String[] {
                            String.Format("{0}.BookTableAsync", ClassName),
                            url,
                            String.Format("ex: {0}", e.Message)
                        };
                        SendError("Ошибка при бронировании стола", errorInfos);
                    }
                    return null;
                }
                finally { timeout?.Dispose(); }

                // Only Success counts on the resend; Error, AuthError or a null reply here all end
                // in null.
                if(response != null && response.ErrorCode == ErrorCode.Success) return response;
            }
            return null;
        }

        /// <summary>
        /// Looks up an address for a point using the same sign, send and resend-once flow as
        /// BookTableAsync. It takes no outer cancellation token, and an Error reply to the first
        /// attempt yields null instead of being returned.
        /// </summary>
        public static async Task<GetAddressByLocationResponse> GetAddressByLocation(double longitude, double latitude)
        {
            String token = await GetTokenAsync(true);
            if(UtilShared.IsNull(token)) return null;

            String url = String.Format("{0}/api/{1}/getAddressByLocation?login={2}",
                AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            GetAddressByLocationRequest post = new GetAddressByLocationRequest
            {
                Longitude = longitude,
                Latitude = latitude,
                Utstamp = UtilShared.GetUnixTimeStamp()
            };
            String postValue = UtilShared.Serialized(post);

            StringContent content = new StringContent(postValue, Encoding.UTF8, "application/json");

            String requestHeaders = String.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);

            String signature = UtilShared.SignRequest(requestHeaders, postValue);

            GetAddressByLocationResponse response = null;
            using(var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", ApiDeliveryWorker.SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Only this local source decides in the catch whether to resend or give up.
                CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    var httpResponse = await client.PostAsync(url, content);
                    response = GetAddressByLocationResponse.Create(await httpResponse.Content.ReadAsStringAsync(), requestHeaders, httpResponse.Headers);
                }
                catch
                {
                    // Before the local timeout fires, a failure leads to the resend; after it, the
                    // call returns null.
                    if(!timeout.IsCancellationRequested) response = null;
                    else return null;
                }
                finally { timeout?.Dispose(); }

                // Unlike BookTableAsync, an Error reply is turned into null, so the caller cannot
                // read its message.
                if(response != null && response.ErrorCode == ErrorCode.Error) return null;

                if(response != null && response.ErrorCode == ErrorCode.Success) return response;

                // AuthError triggers a token refresh, and an empty token ends the call; a null
                // response or any other code resends with the same token.
                if((response != null && response.ErrorCode == ErrorCode.AuthError) && (UtilShared.IsNull(token = await GetTokenAsync(false)))) return null;

                // The timestamp, body, signature and content are rebuilt in that order, because
                // each depends on the one before.
                post.Utstamp = UtilShared.GetUnixTimeStamp();
                postValue = UtilShared.Serialized(post);
                signature = UtilShared.SignRequest(requestHeaders, postValue);
                content = new StringContent(postValue, Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // The old Signature value is removed first so the header holds only the new one.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    var httpResponse = await client.PostAsync(url, content);
                    response = GetAddressByLocationResponse.Create(await httpResponse.Content.ReadAsStringAsync(), requestHeaders, httpResponse.Headers);
                }
                catch (Exception e)
                {
                    // Failures before the timeout are always reported; timeouts are reported only
                    // with full logging on.
                    if(!timeout.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                    {
                        String[] errorInfos = new String[] {
                            String.Format("{0}.GetAddressByLocation", ClassName),
                            url,
                            String.Format("ex: {0}", e.Message)
                        };
                        SendError("Ошибка при получении адреса по координатам", errorInfos);
                    }
                    return null;
                }
                finally { timeout?.Dispose(); }

                // Only a Success reply to the resend is returned; anything else falls through to
                // null.
                if(response != null && response.ErrorCode == ErrorCode.Success) return response;
            }
            return null;
        }

        #endregion

        #region Support logic

        /// <summary>
        /// Maps a status string to State case-insensitively through ToLower. Null and unknown
        /// strings fall to the default branch and give State.Fail, and "pending" maps to
        /// State.Processing. Example: "OnWay" becomes "onway" and gives State.OnWay, while "on_way"
        /// gives State.Fail.
        /// </summary>
        public static State GetState(String aState)
        {
            switch(aState?.ToLower())
            {
                case "register": return State.Register;
                case "new": return State.New;
                case "cooking": return State.Cooking;
                case "onway": return State.OnWay;
                case "completed": return State.Completed;
                case "canceled": return State.Canceled;
                case "pending": return State.Processing;
                default: return State.Fail;
            }
        }

        #endregion
    }
}
