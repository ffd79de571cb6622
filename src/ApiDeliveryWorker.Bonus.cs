/*
 * Calls the delivery server's bonus endpoints to check an activation code, fetch a customer, add a
 * customer card, update a customer and calculate an order's loyalty result. Each method gets a
 * bearer token, builds a request stamped with the current Unix time, signs a canonical string plus
 * the JSON body, and posts it through a short-lived HttpClientCustom. The encrypted reply is
 * wrapped by an *EncryptResponse type; OK replies have their Data decrypted and parsed, and Error
 * replies become error-only results. Any other outcome leads to exactly one retry, with a fresh
 * token after AuthError. Failures that are not answered by the server end in null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public static partial class ApiDeliveryWorker
    {
        public static partial class Bonus
        {
            /// <summary>
            /// Подтверждением кода активации+, логина, пароля
            /// </summary>
            /// <param name="password"> код активации/восстановления </param>
            public static async Task<CheckCodeResponse> CheckCode(string phone, Guid? customerId, string password, Bonus.ActivationType activationType, CancellationToken timeoutOuter = default(CancellationToken))
            {
                // Passing true asks GetTokenAsync for the usual token. The retry below passes
                // false to get a replacement once the server reports AuthError. Without a token no
                // request is made and the caller gets null.
                string token = await GetTokenAsync(true);
                if (UtilShared.IsNull(token)) return null;

                // The login travels in the query string, so it is part of the URL that is embedded
                // in the signed canonical string below.
                string url =
                    $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/bonus/checkCode?login={AppConfig.Delivery.Login}";

                // Utstamp is set to the current Unix time. It is set again before the retry, so
                // each attempt carries its own time inside the signed body.
                var post = new CheckCodeRequest
                {
                    Phone = phone,
                    Password = password,
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };
                // SetType puts the activation type into the request instead of assigning a
                // property directly.
                post.SetType(activationType);

                // A null customerId leaves CustomerId at the request's default, so the server gets
                // only the phone and code.
                if (customerId != null)
                {
                    post.CustomerId = customerId;
                }

                // The exact serialized string is both signed and sent as the body. If it were
                // serialized twice or changed after signing, the Signature header would no longer
                // match the body.
                string postJson = UtilShared.Serialized(post);
                string headers = $"{WebRequestMethods.Http.Post}\n{url.Replace("http://", "").Replace("https://", "")}\n2";
                StringContent content = new StringContent(postJson, Encoding.UTF8, "application/json");
                // The signature covers both the canonical string and the body, so a change to the
                // URL, the version or any field means it must be computed again.
                string signature = UtilShared.SignRequest(headers, postJson);
 
                CheckCodeEncryptResponse response = null;
                // The client lives only for this call and both attempts, so headers added to
                // DefaultRequestHeaders apply to the first request and the retry alike.
                using (HttpClientCustom client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // SignatureVersion is added once and is not touched before the retry. It must
                    // stay "2" to agree with the trailing "2" in the canonical string.
                    client.DefaultRequestHeaders.Add("SignatureVersion", "2");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    // This source cancels itself after RequestTimeout. It is never passed to
                    // PostAsync; the catch only reads whether it has fired, to tell a slow failure
                    // from a quick one.
                    CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse;
                        // A default outer token calls the overload without a token. Any other
                        // token is passed through, so the caller can abort the post.
                        if (timeoutOuter == default(CancellationToken))
                        {
                            httpResponse = await client.PostAsync(url, content);
                        }
                        else
                        {
                            httpResponse = await client.PostAsync(url, content, timeoutOuter);
                        }

                        // Reading and parsing the body are inside the try, so a malformed reply is
                        // handled by the same catch as a network failure.
                        response = CheckCodeEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch
                    {
                        // If the failure came before RequestTimeout elapsed and the outer token is
                        // not cancelled, response is cleared and the method goes on to its single
                        // retry. A timed-out or cancelled call ends at once with null and logs
                        // nothing.
                        if (timeout.IsCancellationRequested == false && timeoutOuter.IsCancellationRequested == false)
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

                    // An explicit Error is returned as a result that carries only error details,
                    // including DisplayMessage and IsAbort, and is not retried. The else-if chain
                    // below handles OK.
                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return new CheckCodeResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorMessage = response.ErrorMessage,
                            DisplayMessage = response.DisplayMessage,
                            IsAbort = response.IsAbort
                        };
                    }
                    else

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        // Data is decrypted only when present. A null Data is passed to
                        // CheckCodeResponse.Create as null.
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        var successCheckCodeResponse = CheckCodeResponse.Create(data);

                        // A successful check either stores the returned token pair, with a
                        // lifetime taken from the access token by GetLife, or clears the cached
                        // token with (null, 0). After an OK reply the cache always reflects this
                        // answer.
                        if (UtilShared.IsNotNull(successCheckCodeResponse.AccessToken))
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(
                                successCheckCodeResponse.AccessToken, successCheckCodeResponse.RefreshToken,
                                AccessTokenResponse.GetLife(successCheckCodeResponse.AccessToken)
                            );
                        }
                        else
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(null, 0);
                        }

                        return successCheckCodeResponse;
                    }

                    // AuthError is the only code that swaps the token. A null response, or a code
                    // other than Error, OK or AuthError, falls through and retries with the same
                    // token.
                    if (response != null && response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await GetTokenAsync(false); // токен устарел, нужно другой получить
                        if (UtilShared.IsNull(token))
                        {
                            return null;
                        }
                    }

                    // The request gets a new Utstamp, and is serialized, signed and wrapped again.
                    // The old StringContent was already consumed by the first post and its
                    // signature covered the old time.
                    post.Utstamp = UtilShared.GetUnixTimeStamp();
                    postJson = UtilShared.Serialized(post);
                    signature = UtilShared.SignRequest(headers, postJson);
                    content = new StringContent(postJson, Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // Remove comes before Add because Add on DefaultRequestHeaders appends a value
                    // and would leave two Signature values. Authorization is a single property and
                    // is simply overwritten.
                    client.DefaultRequestHeaders.Remove("Signature");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    // A new timeout source is needed because the first one was disposed in its
                    // finally block.
                    timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse;
                        if (timeoutOuter == default(CancellationToken))
                        {
                            httpResponse = await client.PostAsync(url, content);
                        }
                        else
                        {
                            httpResponse = await client.PostAsync(url, content, timeoutOuter);
                        }

                        response = CheckCodeEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception e)
                    {
                        // Second-attempt failures always end in null. They are reported through
                        // SendError when the failure was not a timeout or outer cancellation, or
                        // in every case when full logging is enabled.
                        if ((!timeout.IsCancellationRequested && !timeoutOuter.IsCancellationRequested) ||
                            AppConfig.External.LoggingFullEnable)
                        {
                            // The report holds the method path, the URL, the request body read
                            // back from content, and the exception message.
                            string[] errors =
                            {
                        $"{ClassName}.{SubClassName}.CheckCode",
                        url,
                        content.ReadAsStringAsync()?.Result,
                        $"ex: {e.Message}"
                    };

                            SendError("Ошибка активации клиента", errors);
                        }

                        return null;
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    // Once the retry is answered, Error and OK are handled as after the first
                    // attempt, including the token cache update. Any other code, including a
                    // second AuthError, reaches the final return null.
                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return new CheckCodeResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorMessage = response.ErrorMessage,
                            DisplayMessage = response.DisplayMessage,
                            IsAbort = response.IsAbort
                        };
                    }
                    else

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        var successCheckCodeResponse = CheckCodeResponse.Create(data);

                        if (UtilShared.IsNotNull(successCheckCodeResponse.AccessToken))
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(
                                successCheckCodeResponse.AccessToken,
                                successCheckCodeResponse.RefreshToken,
                                AccessTokenResponse.GetLife(successCheckCodeResponse.AccessToken)
                            );
                        }
                        else
                        {
                            AppSettings.Delivery.UpdateCashAccessToken(null, 0);
                        }

                        return successCheckCodeResponse;
                    }
                }

                // Reached only when the retry was answered with neither Error nor OK.
                return null;
            }

            /// <summary>
            /// Works like CheckCode with the same token, signing and single-retry flow, but takes
            /// no outer cancellation token and does not touch the token cache. Phone, customer id
            /// and card number are all sent to the server as given.
            /// </summary>
            public static async Task<GetCustomerResponse> GetCustomer(string phone, Guid? customerId = null, string cardNumber = null)
            {
                string token = await GetTokenAsync(true); // токен всегда проверяется
                if (UtilShared.IsNull(token)) return null;

                // Guid.Empty is treated as "no customer id" and becomes null, so an empty id is
                // never sent. The same check in the initializer below is then always false and
                // changes nothing.
                if (customerId == Guid.Empty) customerId = null;

                string url =
                    $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/bonus/getCustomer?login={AppConfig.Delivery.Login}";

                var post = new GetCustomerRequest
                {
                    Phone = phone,
                    CustomerId = customerId == Guid.Empty ? null : customerId,
                    CardNumber = cardNumber,
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };

                string postJson = UtilShared.Serialized(post);
                string headers = $"{WebRequestMethods.Http.Post}\n{url.Replace("http://", "").Replace("https://", "")}\n2";
                StringContent content = new StringContent(postJson, Encoding.UTF8, "application/json");
                string signature = UtilShared.SignRequest(headers, postJson);

                GetCustumerEncryptResponse response = null;
                using (HttpClientCustom client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("SignatureVersion", "2");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        // The post has no cancellation token. In the catch, only the local timeout
                        // source decides between a retry and an immediate null.
                        HttpResponseMessage httpResponse = await client.PostAsync(url, content);

                        response = GetCustumerEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch
                    {
                        // A failure before RequestTimeout has elapsed clears response so the
                        // method retries. A failure after that ends the call with null.
                        if (timeout.IsCancellationRequested == false)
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

                    // Both Error and AuthNeedUpdate are returned to the caller with only ErrorCode
                    // and ErrorMessage set, and neither is retried.
                    if (response != null)
                    {
                        // Новой версии приложениия нет, но сервер потребовал получить обновление
                        // если варинат должен быть добавлен, то в клиент, вместе с обновлением
                        // должено появится поддержка и данного варианта
                        // иначе не будет соблюден условие обязательных(принудительных) обновлений
                        if (response.ErrorCode == ErrorCode.Error ||
                            response.ErrorCode == ErrorCode.AuthNeedUpdate)
                        {
                            return new GetCustomerResponse
                            {
                                ErrorCode = response.ErrorCode,
                                ErrorMessage = response.ErrorMessage
                            };
                        }
                    }

                    // On OK the decrypted Data, which may be null if the reply had none, is parsed
                    // into the result.
                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return GetCustomerResponse.Create(data);
                    }

                    // Only AuthError fetches a replacement token. Other unhandled codes and a null
                    // response retry with the token already in the header.
                    if (response != null && response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await GetTokenAsync(false); // токен устарел, нужно другой получить
                        if (UtilShared.IsNull(token))
                        {
                            return null;
                        }
                    }

                    // The request is rebuilt and signed again with a new Utstamp. The canonical
                    // string from the first attempt is reused, since the URL has not changed.
                    post.Utstamp = UtilShared.GetUnixTimeStamp();
                    postJson = UtilShared.Serialized(post);
                    signature = UtilShared.SignRequest(headers, postJson);
                    content = new StringContent(postJson, Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    // Removing the old Signature first keeps exactly one value in the header for
                    // the retry.
                    client.DefaultRequestHeaders.Remove("Signature");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse = await client.PostAsync(url, content);

                        response = GetCustumerEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception e)
                    {
                        // The retry's exception is logged with the method path, URL and message
                        // when the local timeout had not fired, or when full logging is on. The
                        // method then returns null in every case.
                        if (timeout.IsCancellationRequested == false ||
                            AppConfig.External.LoggingFullEnable)
                        {
                            string[] errors =
                            {
                        $"{ClassName}.{SubClassName}.GetCustomer",
                        url,
                        $"ex: {e.Message}"
                    };

                            SendError("Ошибка при получении информации о пользователе", errors);
                        }

                        return null;
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    // Answers to the retry are mapped like the first: Error and AuthNeedUpdate
                    // become error results, and OK is decrypted and parsed.
                    if (response != null)
                    {
                        if (response.ErrorCode == ErrorCode.Error ||
                            response.ErrorCode == ErrorCode.AuthNeedUpdate)
                        {
                            return new GetCustomerResponse
                            {
                                ErrorCode = response.ErrorCode,
                                ErrorMessage = response.ErrorMessage
                            };
                        }
                    }

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return GetCustomerResponse.Create(data);
                    }
                }
                // Reached when the retry's reply was missing or carried an unhandled code.
                return null;
            }

            /// <summary>
            /// Новая карта для гостя из списка существующих
            /// </summary>
            /// <param name="customerId"> Id гостя </param>
            /// <param name="phone"> номер телефона с которым планируется завершать заказ </param>
            /// <param name="idempotenceKey"> Новый уникальный ключ запроса </param>
            public static async Task<AddCustomerCardNewResponse> AddCustomerCard(Guid customerId, string phone, Guid idempotenceKey)
            {
                // The token is fetched as in the other methods; without one no card request is
                // posted and null is returned.
                string token = await GetTokenAsync(true); // токен всегда проверяется
                if (UtilShared.IsNull(token)) return null;

                string url =
                    $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/bonus/addCustomerCardNew?login={AppConfig.Delivery.Login}";

                var post = new AddCustomerCardRequest
                {
                    CustomerId = customerId,
                    Phone = phone,
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };

                string postJson = UtilShared.Serialized(post);
                StringContent content = new StringContent(postJson, Encoding.UTF8, "application/json");
                string headers = $"{WebRequestMethods.Http.Post}\n{url.Replace("http://", "").Replace("https://", "")}\n2";
                string signature = UtilShared.SignRequest(headers, postJson);

                AddCustomerCardNewEncryptResponse response = null;
                using (HttpClientCustom client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("SignatureVersion", "2");
                    client.DefaultRequestHeaders.Add("Signature", signature);
                    // The caller's idempotenceKey is sent as the Idempotence-Key header. It is
                    // added once and kept unchanged for the retry, so both attempts carry the same
                    // key even though the body and signature differ.
                    client.DefaultRequestHeaders.Add("Idempotence-Key", idempotenceKey.ToString());

                    CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse = await client.PostAsync(url, content);

                        response = AddCustomerCardNewEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch
                    {
                        if (timeout.IsCancellationRequested == false)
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

                    // Error comes back as ErrorCode and ErrorMessage only. Unlike CheckCode, no
                    // DisplayMessage or IsAbort is copied.
                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return new AddCustomerCardNewResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorMessage = response.ErrorMessage
                        };
                    }

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return AddCustomerCardNewResponse.Create(data);
                    }

                    // AuthError replaces the token; if no new token can be obtained the method
                    // gives up with null before retrying.
                    if (response != null && response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await GetTokenAsync(false); // токен устарел, нужно другой получить
                        if (UtilShared.IsNull(token))
                        {
                            return null;
                        }
                    }

                    // Only Utstamp changes in the body. CustomerId and Phone stay as sent, and the
                    // signature is recomputed over the new JSON.
                    post.Utstamp = UtilShared.GetUnixTimeStamp();
                    postJson = UtilShared.Serialized(post);
                    signature = UtilShared.SignRequest(headers, postJson);
                    content = new StringContent(postJson, Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Remove("Signature");
                    // Authorization and Signature are refreshed before the retry, while
                    // Idempotence-Key and SignatureVersion stay as they were.
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse = await client.PostAsync(url, content);

                        response = AddCustomerCardNewEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception e)
                    {
                        // A failed retry is reported unless it was a timeout, or always when full
                        // logging is enabled, and the method then returns null.
                        if (timeout.IsCancellationRequested == false ||
                            AppConfig.External.LoggingFullEnable)
                        {
                            string[] errors =
                            {
                        $"{ClassName}.{SubClassName}.AddCustomerCard",
                        url,
                        $"ex: {e.Message}"
                    };

                            SendError("Ошибка при создании новой карты гостя", errors);
                        }
                        return null;
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return new AddCustomerCardNewResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorMessage = response.ErrorMessage
                        };
                    }

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return AddCustomerCardNewResponse.Create(data);
                    }
                }
                // Reached when the retry produced neither Error nor OK.
                return null;
            }

            /// <summary>
            /// Sends a customer create or update with the same token, signing and single-retry flow
            /// as AddCustomerCard, including a caller-supplied Idempotence-Key. The optional
            /// arguments default to no email, birthday or card number, an unspecified sex, opting
            /// in to promo information, and neither delete nor login.
            /// </summary>
            public static async Task<CustomersUpdateResponse> CustomersUpdate(Guid idempotenceKey, Guid? customerId, string phone,
                string name, string email = null, DateTime? birthday = null, Customer.SexType sex = Customer.SexType.NotSpecified, bool shouldReceivePromoActionsInfo = true,
                string cardNumber = null, bool isDelete = false, bool isLogin = false)
            {
                string token = await GetTokenAsync(true); // токен всегда проверяется
                if (UtilShared.IsNull(token)) return null;

                string url =
                    $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/bonus/customerUpdate?login={AppConfig.Delivery.Login}";

                // Sex is sent as the enum's integer value. A given birthday is formatted as
                // yyyy-MM-dd, for example 1990-03-07, and a null birthday is sent as null.
                var post = new CustomersUpdateRequest
                {
                    CustomerId = customerId,
                    Phone = phone,
                    Name = name,
                    Sex = (int)sex,
                    Email = email,
                    Birthday = birthday != null ? $"{birthday:yyyy-MM-dd}" : null,
                    ShouldReceivePromoActionsInfo = shouldReceivePromoActionsInfo,
                    CardNumber = cardNumber,
                    Utstamp = UtilShared.GetUnixTimeStamp()
                };

                // IsDelete and IsLogin are exclusive in the request. When both flags are true only
                // IsDelete is set, and when both are false neither property is assigned.
                if (isDelete)
                {
                    post.IsDelete = isDelete;
                }
                else if (isLogin)
                {
                    post.IsLogin = isLogin;
                }

                string postJson = UtilShared.Serialized(post);
                string headers = $"{WebRequestMethods.Http.Post}\n{url.Replace("http://", "").Replace("https://", "")}\n2";
                StringContent content = new StringContent(postJson, Encoding.UTF8, "application/json");
                string signature = UtilShared.SignRequest(headers, postJson);

                CustomersUpdateEncryptResponse response = null;
                using (HttpClientCustom client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("SignatureVersion", "2");
                    client.DefaultRequestHeaders.Add("Signature", signature);
                    // The idempotence key is set once and not changed before the retry, so a
                    // repeated update carries the same key.
                    client.DefaultRequestHeaders.Add("Idempotence-Key", idempotenceKey.ToString());

                    CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse = await client.PostAsync(url, content);

                        response = CustomersUpdateEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch
                    {
                        // The catch chooses between a retry and an immediate null using only the
                        // local timeout source, since this post takes no outer token.
                        if (timeout.IsCancellationRequested == false)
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

                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return new CustomersUpdateResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorMessage = response.ErrorMessage
                        };
                    }

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return CustomersUpdateResponse.Create(data);
                    }

                    // AuthError leads to a fresh token for the retry. Other unhandled codes retry
                    // with the current token.
                    if (response != null && response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await GetTokenAsync(false); // токен устарел, нужно другой получить
                        if (UtilShared.IsNull(token))
                        {
                            return null;
                        }
                    }

                    // The body is stamped, serialized and signed again, with the same field values
                    // plus a new Utstamp.
                    post.Utstamp = UtilShared.GetUnixTimeStamp();
                    postJson = UtilShared.Serialized(post);
                    signature = UtilShared.SignRequest(headers, postJson);
                    content = new StringContent(postJson, Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Remove("Signature");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse = await client.PostAsync(url, content);

                        response = CustomersUpdateEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception e)
                    {
                        // The retry's exception is logged with the method path, URL and message
                        // unless it came after the timeout elapsed, unless full logging is on. The
                        // method returns null either way.
                        if (timeout.IsCancellationRequested == false ||
                            AppConfig.External.LoggingFullEnable)
                        {
                            string[] errors =
                            {
                        $"{ClassName}.{SubClassName}.CustomersUpdate",
                        url,
                        $"ex: {e.Message}"
                    };

                            SendError("Ошибка при обновлении информации о госте", errors);
                        }

                        return null;
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return new CustomersUpdateResponse
                        {
                            ErrorCode = response.ErrorCode,
                            ErrorMessage = response.ErrorMessage
                        };
                    }

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return CustomersUpdateResponse.Create(data);
                    }
                }
                // Reached when the retry produced neither Error nor OK.
                return null;
            }

            /// <summary>
            /// Posts an order for loyalty calculation, with the same signing and retry flow and an
            /// outer token as in CheckCode. Unlike the other methods, an Error reply yields null
            /// rather than an error result. The caller's OrderRequest is changed, because its
            /// Utstamp is overwritten before each attempt.
            /// </summary>
            public static async Task<CheckinResultResponse> CalculateCheckinResultAsync(OrderRequest orderRequest, bool isRecalculateWithDiscount, CancellationToken timeoutOuter)
            {
                string token = await GetTokenAsync(true); // токен всегда проверяется
                if (UtilShared.IsNull(token)) return null;

                // When isRecalculateWithDiscount is true the query ends with
                // "&isRecalculateWithDiscount", a flag with no value; otherwise it ends with a
                // bare "&". Either form is part of the signed URL.
                string url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/bonus/calculateCheckinResult?login={AppConfig.Delivery.Login}&{(isRecalculateWithDiscount ? "isRecalculateWithDiscount" : string.Empty)}";

                // The stamp is written onto the caller's object before serializing, so after the
                // call orderRequest.Utstamp holds the time of the last attempt.
                orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();

                string postJson = UtilShared.Serialized(orderRequest);
                string headers = $"{WebRequestMethods.Http.Post}\n{url.Replace("http://", "").Replace("https://", "")}\n2";
                StringContent content = new StringContent(postJson, Encoding.UTF8, "application/json");
                string signature = UtilShared.SignRequest(headers, postJson);

                CheckinResultEncryptResponse response = null;
                using (HttpClientCustom client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Add("SignatureVersion", "2");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    CancellationTokenSource timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse;
                        // With a default outer token the post runs without one. Otherwise the
                        // caller's token can cancel it, and a cancelled token then makes the catch
                        // return null instead of retrying.
                        if (timeoutOuter == default(CancellationToken))
                        {
                            httpResponse = await client.PostAsync(url, content);
                        }
                        else
                        {
                            httpResponse = await client.PostAsync(url, content, timeoutOuter);
                        }

                        response = CheckinResultEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch
                    {
                        if (timeout.IsCancellationRequested == false && timeoutOuter.IsCancellationRequested == false)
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

                    // An Error reply ends the calculation with null, so the caller cannot tell it
                    // apart from a network failure.
                    if (response != null && response.ErrorCode == ErrorCode.Error)
                    {
                        return null;
                    }

                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return CheckinResultResponse.Create(data);
                    }

                    // AuthError replaces the token before the single retry. A null reply or any
                    // other code retries with the current token.
                    if (response != null && response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await GetTokenAsync(false); // токен устарел, нужно другой получить
                        if (UtilShared.IsNull(token))
                        {
                            return null;
                        }
                    }

                    // The caller's order is stamped again and re-serialized, so the retry's body
                    // and signature reflect its state at this moment.
                    orderRequest.Utstamp = UtilShared.GetUnixTimeStamp();
                    postJson = UtilShared.Serialized(orderRequest);
                    signature = UtilShared.SignRequest(headers, postJson);
                    content = new StringContent(postJson, Encoding.UTF8, "application/json");

                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    client.DefaultRequestHeaders.Remove("Signature");
                    client.DefaultRequestHeaders.Add("Signature", signature);

                    timeout = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                    try
                    {
                        HttpResponseMessage httpResponse;
                        if (timeoutOuter == default(CancellationToken))
                        {
                            httpResponse = await client.PostAsync(url, content);
                        }
                        else
                        {
                            httpResponse = await client.PostAsync(url, content, timeoutOuter);
                        }

                        response = CheckinResultEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headers, httpResponse.Headers);
                    }
                    catch (Exception e)
                    {
                        if ((timeout.IsCancellationRequested == false && timeoutOuter.IsCancellationRequested == false) ||
                            AppConfig.External.LoggingFullEnable)
                        {
                            string[] errors =
                            {
                        $"{ClassName}.{SubClassName}.CalculateCheckinResult",
                        url,
                        $"ex: {e.Message}"
                    };

                            SendError("Ошибка при рассчете программы лояльности для заказа", errors);
                        }
                        return null;
                    }
                    finally
                    {
                        timeout?.Dispose();
                    }

                    // After the retry only OK returns a result. Error, AuthError or any other
                    // reply falls through to null.
                    if (response != null && response.ErrorCode == ErrorCode.OK)
                    {
                        var data = response.Data == null ? null : UtilShared.Decrypt(response.Data);
                        return CheckinResultResponse.Create(data);
                    }
                }
                // Reached when the retried reply is missing or is not OK.
                return null;
            }
        }
    }
}
