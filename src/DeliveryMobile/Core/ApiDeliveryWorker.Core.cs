/*
 * Wraps the delivery server's HTTP API for the mobile client. Each data method gets a token from
 * GetTokenAsync and builds a URL that carries the configured login. It signs a canonical string
 * with UtilShared.SignRequest: the HTTP method, the URL without its scheme and the signature
 * version, plus the JSON body for POSTs. It then sends the request through a short-lived
 * HttpClientCustom and makes at most two attempts: a server Error code or an exception after the
 * timeout has elapsed ends the call, an AuthError forces a new token, and other failures retry
 * with a fresh timestamp. A failed second attempt is reported through SendError, which posts a
 * diagnostic record using only the cached token. GetTokenAsync lets one refresh run at a time and
 * stores the token, refresh token and server-supplied timeout in AppSettings.Delivery, which every
 * other method reads.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Android.App;

namespace DeliveryMobile
{
    /// <summary>
    /// API доставки: токен доступа, журнал ошибок, справочники, заказы, отзывы
    /// </summary>
    public static partial class ApiDeliveryWorker
    {
        /// <summary>
        /// Prefixes the method name in SendError details, giving for example
        /// "ApiDeliveryWorker.GetConfigAsync" as the first info line.
        /// </summary>
        private const string ClassName = "ApiDeliveryWorker";

        /// <summary>
        /// Версия подписи запросов
        /// </summary>
        public const string SignatureVersion = AppConfig.Delivery.SignatureVersion;

        // Те же настройки под старыми именами
        private static string Host => AppConfig.Delivery.ApiUrl;
        /// <summary>
        /// These three must be compile-time constants because they are declared const, so the
        /// AppConfig.Delivery values they copy are constants too; Host, by contrast, is a property
        /// and re-reads ApiUrl on each access.
        /// </summary>
        private const string VersionRequest = AppConfig.Delivery.ApiVersion;
        private const string ProjectNumber = AppConfig.Delivery.Login;
        private const string VersionSignature = AppConfig.Delivery.SignatureVersion;

        /// <summary>
        /// Initial and maximum count of 1 lets only one caller at a time run the token request
        /// below; the awaitable WaitAsync is used because the guarded section awaits HTTP calls,
        /// which a C# lock block cannot contain.
        /// </summary>
        private static readonly SemaphoreSlim tokenLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Токен доступа к API
        /// </summary>
        /// <param name="reset">true - взять из кэша, если он еще действителен; false - получить новый</param>
        public static async Task<string> GetTokenAsync(bool reset = true)
        {
            // The assignment inside each condition only runs when reset is true, because &&
            // short-circuits; with reset false the cache is never read and a new token is always
            // requested.
            string token;
            // Fast path that avoids the semaphore entirely when a cached token is present.
            if (reset && UtilShared.IsNotNull(token = AppSettings.Delivery.AccessTokenCash))
                return token;

            // Waits without a time limit; a caller queued behind a running refresh resumes only
            // after that refresh releases the semaphore.
            await tokenLock.WaitAsync();
            try
            {
                // пока ждали, токен мог получить другой запрос
                if (reset && UtilShared.IsNotNull(token = AppSettings.Delivery.AccessTokenCash))
                    return token;

                // The login is sent both in the query string and in the body below.
                String url = String.Format("{0}/api/{1}/getToken?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

                // The refresh token stored from the previous successful call is sent back here;
                // Utstamp is the Unix time of this attempt and is renewed before the second
                // attempt.
                AccessTokenRequest post = new AccessTokenRequest
                {
                    Login = AppConfig.Delivery.Login,
                    RefreshToken = AppSettings.Delivery.RefreshToken,
                    Version = AppSettings.VersionCode,
                    Platform = "android",
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };
                // The serialised body is both the request content and an input to the signature,
                // so the two must come from the same string.
                String postValue = UtilShared.Serialized(post);

                String requestHeaders = String.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
                StringContent content = new StringContent(postValue, System.Text.Encoding.UTF8, "application/json");
                // The signature covers the canonical string and the body, so any change to either
                // after this line requires signing again.
                String signature = UtilShared.SignRequest(requestHeaders, postValue);

                // Stays null if the request throws before Create returns; the checks below treat
                // null as a failed first attempt.
                AccessTokenResponse response = null;
                // One client is shared by both attempts, so headers set on it carry over to the
                // retry.
                using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    // DefaultRequestHeaders apply to every request this client sends, including
                    // the retry.
                    client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    // The token source starts counting at construction, so IsCancellationRequested
                    // in the catch tells whether RequestTimeout had elapsed by the time the
                    // failure surfaced.
                    CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        // The response is parsed regardless of the HTTP status code; success is
                        // judged only from the ErrorCode that Create produces.
                        var httpResponse = await client.PostAsync(url, content);
                        // Create receives the body, the same canonical string that was signed and
                        // the response headers.
                        response = AccessTokenResponse.Create(await httpResponse.Content.ReadAsStringAsync(), requestHeaders, httpResponse.Headers);
                    }
                    catch
                    {
                        // A failure after the timeout returns null with no retry and no log; a
                        // quicker failure leaves response null so the retry block below runs.
                        if (!timeout.IsCancellationRequested) response = null;
                        else return null;
                    }
                    finally { timeout?.Dispose(); }

                    // A server-side Error is final and is not retried.
                    if (response != null && response.ErrorCode == ErrorCode.Error) return null;

                    // Retries on a missing response or on any code other than Success, including
                    // AuthError, since this method has no other token source to fall back on.
                    if (response == null || response.ErrorCode != ErrorCode.Success)
                    {
                        // The body gets a new timestamp, so it is serialised and signed again;
                        // reusing the old signature would not match the new body.
                        post.Utstamp = UtilShared.GetUnixTimeStamp();
                        postValue = UtilShared.Serialized(post);
                        signature = UtilShared.SignRequest(requestHeaders, postValue);
                        content = new StringContent(postValue, System.Text.Encoding.UTF8, "application/json");

                        // Remove before Add is needed because adding a custom header name that
                        // already exists appends a second value instead of replacing it.
                        client.DefaultRequestHeaders.Remove("Signature");
                        client.DefaultRequestHeaders.Add("Signature", signature);

                        // A new token source is required because the first one was disposed in its
                        // finally block, and it restarts the timeout count for this attempt.
                        timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                        try
                        {
                            var httpResponse = await client.PostAsync(url, content);
                            response = AccessTokenResponse.Create(await httpResponse.Content.ReadAsStringAsync(), requestHeaders, httpResponse.Headers);
                        }
                        catch (Exception e)
                        {
                            // Logs when the failure came before the timeout, or always when
                            // LoggingFullEnable is true; if AppConfig.External is null, the ?.
                            // yields null, the comparison with true is false, and a timed-out
                            // failure goes unlogged.
                            if (!timeout.IsCancellationRequested || AppConfig.External?.LoggingFullEnable == true)
                                SendError("Ошибка при получении токена доступа", String.Format("{0}.GetTokenAsync", ClassName), url, String.Format("ex: {0}", e.Message));
                            // Any exception on the second attempt ends the call with null, so at
                            // most two token requests are made per call.
                            return null;
                        }
                        finally { timeout?.Dispose(); }
                    }

                    // A successful code with an empty access token is still treated as failure,
                    // and nothing is cached.
                    if (response == null || response.ErrorCode != ErrorCode.Success || UtilShared.IsNull(response.AccessToken)) return null;

                    // The server may adjust the client's request timeout; a value of 0 or less
                    // keeps the current setting.
                    if (response.RequestTimeout > 0)
                        AppSettings.Delivery.RequestTimeout = response.RequestTimeout;

                    // Caches the new access token and the rotated refresh token, with a lifetime
                    // that AccessTokenResponse.GetLife derives from the token itself, so the next
                    // GetTokenAsync(true) can return it from the fast path.
                    AppSettings.Delivery.UpdateCashAccessToken(response.AccessToken, response.RefreshToken, AccessTokenResponse.GetLife(response.AccessToken));
                    return response.AccessToken;
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so a failed
                // refresh never leaves the semaphore held.
                tokenLock.Release();
            }
        }

        /// <summary>
        /// Отправка сообщения об ошибке клиента на сервер (без ожидания результата)
        /// </summary>
        /// <param name="message">Тема ошибки</param>
        /// <param name="info">Подробности: метод, адрес, исключение и т.д.</param>
        public static async void SendError(string message, params string[] info)
        {
            // Because the method is async void, callers cannot await it or observe its exceptions;
            // this try is the only thing that contains them.
            try
            {
                // Uses the same base URL, API version and login as the data methods.
                var url = string.Format("{0}/api/{1}/sendError?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

                // Bundles device and app context from AppSettings with the error, so a report can
                // be matched to its city, region, owner and database state.
                var post = new ErrorApp
                {
                    Subject = message,
                    AppName = "DeliveryMobile",
                    PackageName = Application.Context?.PackageName,
                    AppVersion = AppSettings.Version,
                    AppPlatform = "android",
                    CityId = AppSettings.CityId,
                    CityName = AppSettings.CityName,
                    Region = AppSettings.Region,
                    DbIsInit = AppSettings.DbIsInit,
                    Login = AppConfig.Delivery.Login,
                    OwnerPhone = AppSettings.OwnerPhone,
                    OwnerName = AppSettings.OwnerName,
                    Message = info == null ? null : string.Join("\n", info),
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };
                // This string is both the body and an input to the signature below.
                var ser = UtilShared.Serialized(post);

                var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);

                // токен берется только из кэша: ошибка получения токена тоже отправляется сюда
                var token = AppSettings.Delivery.AccessTokenCash;

                // The result of the POST is ignored; the report is sent once with no retry and no
                // token refresh.
                using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    // With no cached token the report is still sent, only without an Authorization
                    // header.
                    if (UtilShared.IsNotNull(token))
                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                    // Signed over the canonical POST string and the body, the same way as the data
                    // requests.
                    client.DefaultRequestHeaders.Add("Signature", UtilShared.SignRequest(headers, ser));

                    await client.PostAsync(new Uri(url), new StringContent(ser, System.Text.Encoding.UTF8, "application/json"));
                }
            }
            catch
            {
                // журнал ошибок не должен ронять приложение
            }
        }

        /// <summary>
        /// Posts the client's configuration revision and returns the server's Config on
        /// ErrorCode.Ok, or null in every other outcome.
        /// </summary>
        public static async Task<ConfigExternal> GetConfigAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // No token means no request at all.
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getConfig?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // RevisionClient comes from AppSettings and is sent in the body.
            var post = new GetConfigRequest
            {
                RevisionClient = AppSettings.RevisionClient
            };
            // The timestamp is part of the signed body and is refreshed before the second attempt.
            post.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(post);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            // Canonical string for a POST to getConfig; it does not change between attempts
            // because the URL stays the same.
            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            GetConfigResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                // The bearer token and the two signature headers are set once on the client and
                // reused by both attempts unless replaced.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Its IsCancellationRequested is only read in the catch, where it shows whether
                // RequestTimeout had passed.
                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = GetConfigResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timed-out first attempt ends the call without retrying or logging.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // A server Error is final; only other failures get a second attempt.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response.Config;

                // On AuthError the cached token is bypassed and a new one requested; a null result
                // ends the call without a retry.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    // reset: false makes GetTokenAsync skip its cache and always call getToken,
                    // even if another request has just refreshed the token.
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // Reached on AuthError, on a null response, or on any other code, so the retry
                // happens even without a token change.
                post.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(post);
                // The headers string is unchanged, but the body has a new timestamp, so the
                // signature must be recomputed.
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                // Sets Authorization even when the token did not change; when it did, the retry
                // carries the new token.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Replaces rather than appends the Signature value, so the request carries exactly
                // one signature.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = GetConfigResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The log entry includes the serialised body, unlike the GET methods, since
                    // the body is the request's payload.
                    if (!timeout.IsCancellationRequested || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении конфигурации", new string[] { string.Format("{0}.GetConfigAsync", ClassName), url, ser, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // Only Ok on the second attempt yields a config; every other code falls through to
                // null.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response.Config;
            }

            return null;
        }

        /// <summary>
        /// Fetches the city list with a body-less GET and returns the whole response on
        /// ErrorCode.Ok, or null otherwise, using the two-attempt flow.
        /// </summary>
        public static async Task<GetCityListResponse> GetCityListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getCityList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // For a GET the canonical string alone is signed, because there is no body.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // Since the signature depends only on the method, URL and version, it stays valid for
            // the retry and is not recomputed.
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetCityListResponse response = null;
            // The client is created with the stored RequestTimeout, which GetTokenAsync may have
            // just updated.
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    // The HTTP status is not checked; ErrorCode from Create decides the outcome.
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetCityListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A failure after RequestTimeout has elapsed returns null; an earlier failure
                    // leaves response null and falls through to the retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // The server's Error result is final and skips the retry.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // AuthError gets a fresh token; a null response or an unrecognised code retries
                // with the current one.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // Only the bearer token is refreshed for the retry; the Signature header set
                // earlier is still correct for the unchanged URL.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // A new token source replaces the one disposed above and restarts the timeout
                // count.
                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetCityListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Logs fast failures always and timed-out ones only under full logging; either
                    // way the call returns null.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении списка городов", new string[] { string.Format("{0}.GetCityListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // After the second attempt only Ok returns the response; Error and any other code
                // end at the final return null.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the street list with the same signed GET and two-attempt flow as
        /// GetCityListAsync, returning the whole response on Ok and null otherwise.
        /// </summary>
        public static async Task<GetStreetListResponse> GetStreetListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getStreetList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Canonical string built from the getStreetList URL; it is the only input to the
            // signature.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetStreetListResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                // Bearer token from GetTokenAsync(true), so a cached token is normally used.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetStreetListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timed-out first attempt returns null without logging; a quicker exception
                    // leads to the retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // AuthError triggers a forced token request; if it fails, no second request is
                // made.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The retry reuses the existing signature, which covers only the method, URL and
                // version.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetStreetListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The report names the method and URL; a GET has no body to include.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении списка улиц", new string[] { string.Format("{0}.GetStreetListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                // Any second-attempt result other than Ok reaches the final null.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the nomenclature with the two-attempt signed GET, returning the full response on
        /// Ok and null on any failure.
        /// </summary>
        public static async Task<GetNomenclatureResponse> GetNomenclatureAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getNomenclature?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Signature over the getNomenclature canonical string only.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetNomenclatureResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetNomenclatureResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // If RequestTimeout has passed, the call gives up; otherwise the retry below
                    // runs with response still null.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Only AuthError changes the token before the retry.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The second attempt differs from the first only in the bearer token and the
                // restarted timeout.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetNomenclatureResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Timed-out second attempts are logged only when LoggingFullEnable is true.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении номенклатуры", new string[] { string.Format("{0}.GetNomenclatureAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the terminal list through the same GET flow, returning the response on Ok and
        /// null otherwise.
        /// </summary>
        public static async Task<GetTerminalListResponse> GetTerminalListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getTerminalList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Signed canonical string for getTerminalList.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetTerminalListResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetTerminalListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A slow failure returns null; a fast one is retried.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Forces a new token on AuthError; a null token ends the call.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The Signature header remains from the first attempt and still matches this
                // unchanged GET.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetTerminalListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The log line reports a failure to load the list of restaurants.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении списка ресторанов", new string[] { string.Format("{0}.GetTerminalListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the list of promotions with the same two-attempt GET, returning the response on
        /// Ok and null otherwise.
        /// </summary>
        public static async Task<GetActionListResponse> GetActionListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getActionList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Signed canonical string for getActionList.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetActionListResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetActionListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // Gives up once RequestTimeout has elapsed; otherwise falls through to the
                    // retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Forced token refresh on AuthError.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // Retry with the possibly renewed bearer token and the unchanged signature.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetActionListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Logs the failed second attempt unless it timed out and full logging is off.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении списка акций", new string[] { string.Format("{0}.GetActionListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the organisation info through the two-attempt GET flow, returning the response
        /// on Ok and null otherwise.
        /// </summary>
        public static async Task<GetOrganizationInfoResponse> GetOrganizationInfoAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getOrganizationInfo?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Signed canonical string for getOrganizationInfo.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetOrganizationInfoResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetOrganizationInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timed-out first attempt ends the call; other exceptions lead to the retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // A new token is requested on AuthError only.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // Updates only Authorization for the retry.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetOrganizationInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The failure is logged unless it timed out with full logging disabled.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении информации об организации", new string[] { string.Format("{0}.GetOrganizationInfoAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the stop list with the two-attempt GET and returns the response on Ok, or null
        /// otherwise.
        /// </summary>
        public static async Task<GetStopListResponse> GetStopListAsync()
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getStopList?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Signed canonical string for getStopList.
            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetStopListResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetStopListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // Returns null once RequestTimeout has passed; otherwise retries.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Forces a token refresh on AuthError.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // Second attempt with the current bearer token and the unchanged signature.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetStopListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Reports the failure, subject to the timeout and full-logging rule.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении стоп-листа", new string[] { string.Format("{0}.GetStopListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches the survey questions for one order and returns only the SurveyList from an Ok
        /// response, or null otherwise.
        /// </summary>
        public static async Task<List<SurveyItem>> GetSurveyListAsync(Guid orderId)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getSurveyList?login={2}&orderId={3}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login, orderId);

            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // Because the order id is in the URL, the signature is tied to this order.
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetSurveyListResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetSurveyListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timed-out first attempt returns null; a fast failure is retried.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                // Unlike the list methods above, this returns the inner SurveyList rather than the
                // response object.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response.SurveyList;

                // Forces a token refresh on AuthError before the retry.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The retry keeps the first signature, which still matches the same order URL.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetSurveyListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The log entry includes the URL, and so the order id.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении списка вопросов для отзыва", new string[] { string.Format("{0}.GetSurveyListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                // The second attempt also returns only SurveyList on Ok.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response.SurveyList;
            }

            return null;
        }

        /// <summary>
        /// Fetches the order history for a customer and phone, returning the response on Ok and
        /// null otherwise.
        /// </summary>
        public static async Task<GetOrderListResponse> GetOrderListAsync(Guid customerId, string phone)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getOrderList?login={2}&customerId={3}&phone={4}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login, customerId, Uri.EscapeDataString(phone ?? ""));

            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // The signed string includes customerId and the escaped phone, so both must stay
            // exactly as placed in the URL.
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetOrderListResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetOrderListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timed-out first attempt ends the call; other exceptions lead to the retry.
                    if (timeout.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Forces a token refresh on AuthError.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // The retry reuses the signature for the same escaped URL.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.GetAsync(new Uri(url));
                    response = GetOrderListResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The log entry includes the URL with the customer id and escaped phone.
                    if (!(timeout.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении архива заказов", new string[] { string.Format("{0}.GetOrderListAsync", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return null;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Fetches one order's details with its own timeout and an outer cancellation token; unlike
        /// the other GETs, it returns a response carrying ErrorCode.Error instead of null.
        /// </summary>
        public static async Task<GetOrderInfoResponse> GetOrderInfo2Async(Guid orderId, int timeoutRequest, CancellationToken timeoutOuter)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/getOrderInfo2?login={2}&orderId={3}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login, orderId);

            var headers = string.Format("{0}\n{1}\n{2}", "GET", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            var signature = UtilShared.SignRequest(headers);

            //3. Отправка
            GetOrderInfoResponse response = null;
            // timeoutRequest is in seconds and replaces the stored RequestTimeout here; 0 or a
            // negative value falls back to 40, so 15 gives 15 s and 0 gives 40 s.
            using (var client = new HttpClientCustom(TimeSpan.FromSeconds(timeoutRequest > 0 ? timeoutRequest : 40)))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                // Uses the same seconds rule as the client, so both count the same period.
                var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutRequest > 0 ? timeoutRequest : 40));

                try
                {
                    // The caller's token is passed to GetAsync, so cancelling it aborts the
                    // request in progress.
                    var httpResponse = await client.GetAsync(new Uri(url), timeoutOuter);
                    response = GetOrderInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // Ends the call if either the local timeout elapsed or the caller cancelled; a
                    // caller cancellation never leads to a retry.
                    if (timeout.IsCancellationRequested || timeoutOuter.IsCancellationRequested)
                        return null;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // The Error response is handed back so the caller can read the server's error
                // details.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return response;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;

                // Forces a new token on AuthError; a null result returns null.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return null;
                }

                // Only the bearer token changes for the retry, since the signature covers just the
                // order URL.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

                // Restarts the timeout count with the same seconds rule for the second attempt.
                timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutRequest > 0 ? timeoutRequest : 40));

                try
                {
                    // The retry honours the caller's cancellation as well.
                    var httpResponse = await client.GetAsync(new Uri(url), timeoutOuter);
                    response = GetOrderInfoResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // Skips logging when either the timeout or the caller's cancellation explains
                    // the failure, unless full logging is enabled.
                    if (!(timeout.IsCancellationRequested || timeoutOuter.IsCancellationRequested) || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при получении информации о заказе", new string[] { string.Format("{0}.GetOrderInfo2Async", ClassName), url, string.Format("ex: {0}", ex.Message) });

                    return null;
                }
                finally { timeout?.Dispose(); }

                // On the second attempt both Error and Ok return the response; other codes reach
                // null.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return response;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return response;
            }

            return null;
        }

        /// <summary>
        /// Posts the delivery opinion and returns true only when the server answers Ok on either
        /// attempt.
        /// </summary>
        public static async Task<bool> SendDeliveryOpinionAsync(DeliveryOpinion opinion)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            // Without a token the opinion is not sent and false is returned.
            if (UtilShared.IsNull(token))
                return false;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/sendDeliveryOpinion?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            var post = opinion;
            // Utstamp is set on the object passed in, then serialised; the retry stamps and
            // serialises it again.
            post.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(post);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // The POST signature covers the body, so it is recomputed whenever the body changes.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            DeliveryResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A timed-out first attempt returns false without logging or retrying.
                    if (timeout.IsCancellationRequested)
                        return false;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                // A server Error is final and returns false.
                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return false;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return true;

                // AuthError forces a new token; other non-Ok results retry with the current one.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return false;
                }

                // New timestamp before the retry, followed by re-serialisation and re-signing.
                post.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(post);
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Removes the old Signature so the retry carries only the one matching the new
                // body.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The log includes the serialised opinion.
                    if (!timeout.IsCancellationRequested || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при отправке оценки заказа", new string[] { string.Format("{0}.SendDeliveryOpinionAsync", ClassName), url, ser, string.Format("ex: {0}", ex.Message) });

                    return false;
                }
                finally { timeout?.Dispose(); }

                // Only Ok on the second attempt counts as sent; everything else returns false.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Posts a review with phone, name, rating and text, returning true only on an Ok response.
        /// </summary>
        public static async Task<bool> SendReviewAsync(string phone, string name, int rate, string text)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return false;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/sendReview?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // rate is passed through as given; this method applies no range check to it.
            var post = new SendReviewRequest
            {
                Phone = phone,
                Name = name,
                Rate = rate,
                Text = text
            };
            // The timestamp is part of the signed body.
            post.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(post);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // Signature over the canonical POST string and the serialised review.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            DeliveryResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // A slow failure returns false; a fast one goes on to the retry.
                    if (timeout.IsCancellationRequested)
                        return false;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return false;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return true;

                // A forced token refresh on AuthError; false if it yields no token.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return false;
                }

                // Restamps the review so the retry carries a fresh timestamp, which requires a new
                // signature.
                post.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(post);
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Removing first prevents a second Signature value on the shared client.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The failure report includes the serialised review body.
                    if (!timeout.IsCancellationRequested || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при отправке отзыва", new string[] { string.Format("{0}.SendReviewAsync", ClassName), url, ser, string.Format("ex: {0}", ex.Message) });

                    return false;
                }
                finally { timeout?.Dispose(); }

                // True only when the second attempt returns Ok.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Sends a push-token change for a phone, with one token to add and one to remove, and
        /// returns true only on an Ok response.
        /// </summary>
        internal static async Task<bool> UpdatePushTokenAsync(string phone, string addToken, string removeToken)
        {
            //1. Проверка токена
            var token = await GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return false;

            //2. Подготовка запроса
            var url = string.Format("{0}/api/{1}/updatePushToken?login={2}", AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            // Either token may be null; it is serialised as given, and how the server treats a
            // missing one is decided server-side.
            var post = new UpdatePushTokenRequest
            {
                Phone = phone,
                AddToken = addToken,
                RemoveToken = removeToken
            };
            // The timestamp is set before the first signature is computed.
            post.Utstamp = UtilShared.GetUnixTimeStamp();

            var ser = UtilShared.Serialized(post);

            var content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

            var headers = string.Format("{0}\n{1}\n{2}", "POST", url.Replace("http://", "").Replace("https://", ""), SignatureVersion);
            // Signed over the canonical string and the body, as in the other POSTs.
            var signature = UtilShared.SignRequest(headers, ser);

            //3. Отправка
            DeliveryResponse response = null;
            using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
            {
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                client.DefaultRequestHeaders.Add("SignatureVersion", SignatureVersion);
                client.DefaultRequestHeaders.Add("Signature", signature);

                var timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch
                {
                    // Returns false once RequestTimeout has passed; otherwise the retry runs.
                    if (timeout.IsCancellationRequested)
                        return false;
                    else
                        response = null;
                }
                finally { timeout?.Dispose(); }

                if (response != null && response.ErrorCode == ErrorCode.Error) //не игнорирем ошибку на уровне БЛА
                    return false;

                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return true;

                // AuthError forces a new token before the retry.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await GetTokenAsync(reset: false);
                    if (UtilShared.IsNull(token))
                        return false;
                }

                // The retry body gets a new timestamp, so serialisation and signing are repeated.
                post.Utstamp = UtilShared.GetUnixTimeStamp();

                ser = UtilShared.Serialized(post);
                signature = UtilShared.SignRequest(headers, ser);

                content = new StringContent(ser, System.Text.Encoding.UTF8, "application/json");

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // Replaces the Signature value so it matches the re-serialised body.
                client.DefaultRequestHeaders.Remove("Signature");
                client.DefaultRequestHeaders.Add("Signature", signature);

                timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);

                try
                {
                    var httpResponse = await client.PostAsync(new Uri(url), content);
                    response = DeliveryResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                }
                catch (Exception ex)
                {
                    // The report includes the serialised request, with both push tokens.
                    if (!timeout.IsCancellationRequested || AppConfig.External?.LoggingFullEnable == true)
                        SendError("Ошибка при обновлении push-токена", new string[] { string.Format("{0}.UpdatePushTokenAsync", ClassName), url, ser, string.Format("ex: {0}", ex.Message) });

                    return false;
                }
                finally { timeout?.Dispose(); }

                // Only an Ok response on the second attempt returns true; all other paths end in
                // false.
                if (response != null && response.ErrorCode == ErrorCode.Ok) //все ок
                    return true;
            }

            return false;
        }
    }
}
