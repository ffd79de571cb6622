/*
 * Calls a bonus HTTP API with a bearer token and a signature on each request, and defines the JSON
 * models it sends and receives. CheckinOrder and GetBonusTransactionListAsync share the same flow.
 * They build the URL and a signature string, send once, and return on OK or on Error. If the
 * server reports AuthError, they fetch a fresh token through GetTokenAsync(false). In every other
 * case except a timeout they try exactly once more. Only that second attempt reports exceptions
 * through SendError. The response models check the server's Signature header only when errorCode
 * is OK, and the "Encrypt" variants carry an encrypted Data string that is decrypted after the
 * call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using static DeliveryMobile.ApiDeliveryWorker;
using Newtonsoft.Json;

namespace DeliveryMobile
{
	public static partial class ApiDeliveryWorker
	{
		#region Bonus
		public static partial class Bonus
		{
			#region CheckinOrder - Привязка гостя к заказу

			/// <summary>
			/// Links a guest, identified by phone, to an order by its short code. Returns the
			/// parsed response only when errorCode is OK. Returns null for a missing token, an
			/// Error code, a timeout, an exception on the second attempt, or any non-OK result
			/// after the retry.
			/// </summary>
			public static async System.Threading.Tasks.Task<CheckinOrderResponse> CheckinOrder(string phone, string shortCode)
			{
				// The default call may hand back a cached token. The refresh call further down
				// passes false after an AuthError.
				var token = await GetTokenAsync();
				// Without a token no request is made, so the caller cannot tell this case from a
				// failed request.
				if (UtilShared.IsNull(token)) { return null; }

				// The login query parameter carries ProjectNumber. That parameter is part of the
				// signed string built below.
				var url = string.Format("{0}/api/{1}/bonus/checkinOrder?login={2}", Host, VersionRequest, ProjectNumber);

				// Utstamp puts the current Unix time into the signed body. This is why the body
				// and the signature are rebuilt before the retry.
				var post = new CheckinOrderRequest
				{
					Phone = phone,
					ShortCode = shortCode,
					Utstamp = UtilShared.GetUnixTimeStamp()
				};
				var postString = UtilShared.Serialized(post);

				// Joins the method name, the URL without its scheme and the signature version with
				// newlines, giving a string like "POST\nhost/api/v/bonus/checkinOrder?login=N\n"
				// followed by the version. The same string is passed to Create so the response
				// signature is checked against the request it answers.
				var headersForSignature = string.Format("{0}\n{1}\n{2}", HttpMethod.Post, url.Replace("http://", "").Replace("https://", ""), VersionSignature);
				var content = new StringContent(postString, System.Text.Encoding.UTF8, "application/json");

				// The signature covers both the header string and the exact serialized body. Any
				// change to post after this line needs a new signature.
				var signature = UtilShared.SignRequest(headersForSignature, postString);

				CheckinOrderResponse resultResponse = null;

				using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
				{
					// The headers sit on the client's defaults, so the retry below must replace
					// them rather than build a new request.
					client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
					client.DefaultRequestHeaders.Add("SignatureVersion", VersionSignature);
					client.DefaultRequestHeaders.Add("Signature", signature);

					// A CancellationTokenSource created with a delay marks itself cancelled once
					// that delay has passed. IsCancellationRequested below therefore tells whether
					// the request timeout had already elapsed when the exception arrived.
					var timeout = new System.Threading.CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
					try
					{
						var httpResponse = await client.PostAsync(url, content);
						// Reads the body and response headers so Create can compare the server's
						// Signature with headersForSignature and the body.
						resultResponse = CheckinOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headersForSignature, httpResponse.Headers);
					}
					catch
					{
						// An exception after the timeout has elapsed ends the call without a
						// retry. Any other exception leaves resultResponse null and falls through
						// to the retry.
						if (timeout.IsCancellationRequested) { return null; }

						resultResponse = null;
					}
					finally
					{
						timeout?.Dispose();
					}

					// Error is treated as final and is not retried. OK returns at once.
					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.Error) { return null; }

					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.OK) { return resultResponse; }

					// AuthError refreshes the token before the retry. A null result or any other
					// code retries with the old token.
					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.AuthError)
					{
						token = await GetTokenAsync(false);
						if (UtilShared.IsNull(token)) { return null; }
					}

					// The timestamp is renewed for the retry. The body is reserialized and
					// re-signed, while headersForSignature stays the same because the URL has not
					// changed.
					post.Utstamp = UtilShared.GetUnixTimeStamp();
					postString = UtilShared.Serialized(post);

					signature = UtilShared.SignRequest(headersForSignature, postString);
					content = new StringContent(postString, System.Text.Encoding.UTF8, "application/json");

					client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
					// Add on DefaultRequestHeaders appends a value, so the old Signature is
					// removed first to keep a single header value.
					client.DefaultRequestHeaders.Remove("Signature");
					client.DefaultRequestHeaders.Add("Signature", signature);

					// A fresh timeout source is needed because the first one was disposed in the
					// finally block above.
					timeout = new System.Threading.CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
					try
					{
						var httpResponse = await client.PostAsync(url, content);
						resultResponse = CheckinOrderResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headersForSignature, httpResponse.Headers);
					}
					catch (Exception ex)
					{
						// A timed-out retry is reported through SendError only when full logging
						// is enabled. Every other exception on the retry is always reported.
						if (timeout.IsCancellationRequested && !AppConfig.External.LoggingFullEnable) { return null; }

						ApiDeliveryWorker.SendError
						(
							"Ошибка при чек-ин'е в заказ",
							$"{ClassName}.{SubClassName}.CheckinOrder",
							url,
							$"ex: {ex.Message}"
						);
						return null;
					}
					finally
					{
						timeout?.Dispose();
					}

					// After the retry only OK counts as success. Error, AuthError and a null
					// result all end at the final return null.
					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.OK) { return resultResponse; }
				}

				return null;
			}

			#endregion CheckinOrder - Привязка гостя к заказу

			#region GetBonusTransactionList

			/// <summary>
			/// Fetches the bonus transactions of one customer for a date range. It follows the same
			/// send, refresh-on-AuthError, retry-once flow as CheckinOrder, but uses GET with no
			/// body. The server's Data field is decrypted and parsed into the returned list.
			/// </summary>
			public static async Task<List<BonusTransaction>> GetBonusTransactionListAsync(Guid customerId, string phone, DateTime dateFrom, DateTime dateTo)
			{
				var token = await GetTokenAsync();
				if (UtilShared.IsNull(token)) { return null; }

				// Dates keep only their date part as yyyy-MM-dd. The phone is URL-escaped, and a
				// null phone becomes an empty value, so the query always has the same set of
				// parameters.
				var url = string.Format("{0}/api/{1}/bonus/getBonusTransaction?login={2}&customerId={3}&phone={4}&dateFrom={5}&dateTo={6}", Host, VersionRequest, ProjectNumber, customerId.ToString(), Uri.EscapeDataString(phone ?? ""), dateFrom.ToString("yyyy-MM-dd"), dateTo.ToString("yyyy-MM-dd"));

				// The full query string, including the customer, phone and dates, goes into the
				// signed string because the URL is embedded in it.
				var headersForSignature = string.Format("{0}\n{1}\n{2}", HttpMethod.Get, url.Replace("http://", "").Replace("https://", ""), VersionSignature);

				// GET has no body, so only the header string is signed.
				var signature = UtilShared.SignRequest(headersForSignature);

				GetBonusTransactionEncryptResponse resultResponse = null;

				using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
				{
					client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
					client.DefaultRequestHeaders.Add("SignatureVersion", VersionSignature);
					client.DefaultRequestHeaders.Add("Signature", signature);

					var timeout = new System.Threading.CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
					try
					{
						var httpResponse = await client.GetAsync(url);
						resultResponse = GetBonusTransactionEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headersForSignature, httpResponse.Headers);
					}
					catch
					{
						// Same rule as the first attempt in CheckinOrder: an exception after the
						// timeout has passed returns null. Any other exception goes on to the
						// retry.
						if (timeout.IsCancellationRequested) { return null; }

						resultResponse = null;
					}
					finally
					{
						timeout?.Dispose();
					}

					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.Error) { return null; }

					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.OK)
					{
						// A missing Data field passes null on to
						// GetBonusTransactionResponse.Create instead of being decrypted. The ?.
						// then returns null when parsing yields nothing.
						var data = resultResponse.Data == null ? null : UtilShared.Decrypt(resultResponse.Data);
						return GetBonusTransactionResponse.Create(data)?.BonusTransactionList;
					}

					// AuthError refreshes the token. A null result or any other non-OK code
					// retries with the current token.
					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.AuthError)
					{
						token = await GetTokenAsync(false);
						if (UtilShared.IsNull(token)) { return null; }
					}

					// Only the Authorization header changes on the retry. The URL and signed
					// string are unchanged, so the existing Signature header is sent again as is.
					client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

					timeout = new System.Threading.CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
					try
					{
						var httpResponse = await client.GetAsync(url);
						resultResponse = GetBonusTransactionEncryptResponse.Create(await httpResponse.Content.ReadAsStringAsync(), headersForSignature, httpResponse.Headers);
					}
					catch (Exception ex)
					{
						// A timed-out retry is reported through SendError only when full logging
						// is enabled. Other exceptions are always reported before returning null.
						if (timeout.IsCancellationRequested && !AppConfig.External.LoggingFullEnable) { return null; }

						ApiDeliveryWorker.SendError
						(
							"Ошибка при получении отчета по транзакциям гостей организации за период",
							$"{ClassName}.GetBonusTransactionListAsync",
							url,
							$"ex: {ex.Message}"
						);
						return null;
					}
					finally
					{
						timeout?.Dispose();
					}

					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.Error) { return null; }

					if (!UtilShared.IsNull(resultResponse) && resultResponse.ErrorCode == ErrorCode.OK)
					{
						// Same decrypt-then-parse step as after the first attempt. A result other
						// than OK or Error after the retry falls through to return null.
						var data = resultResponse.Data == null ? null : UtilShared.Decrypt(resultResponse.Data);
						return GetBonusTransactionResponse.Create(data)?.BonusTransactionList;
					}
				}

				return null;
			}

			#endregion GetBonusTransactionList


			/// <summary>
			/// Общее тело ответа
			/// </summary>
			public class Response
			{
				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				/// <summary>
				/// Unlike the other Create methods, this one has no try block. Malformed JSON, or
				/// JSON without errorCode (marked Required.Always), throws to the caller. Null or
				/// empty content gives null.
				/// </summary>
				public static Response Create(string content)
				{
					if (UtilShared.IsNull(content)) { return null; }

					return JsonConvert.DeserializeObject<Response>(content);
				}
			}

			#region Activation - Активация клиента с помощью кода или телефонного звонка

			/// <summary>
			/// Запрос к методу Activation
			/// </summary>
			public class ActivationRequest : Request
			{
				/// <summary>
				/// Телефон гостя
				/// </summary>
				[JsonProperty("phone")]
				public string Phone { get; set; }

				/// <summary>
				/// Способ авторизации
				/// </summary>
				[JsonProperty("type")]
				public string Type { get; set; }

				/// <summary>
				/// Stores the wire string for the enum in Type, the field that is serialized.
				/// </summary>
				public void SetType(ActivationType type)
				{
					Type = GetType(type);
				}

				/// <summary>
				/// Maps each activation method to its lowercase wire string. Dynamic and any
				/// unlisted value both become "dynamic", so an unexpected enum value still yields a
				/// valid request.
				/// </summary>
				public static string GetType(ActivationType type)
				{
					var typeStr = "";
					switch (type)
					{
						case ActivationType.Sms: typeStr = "sms"; break;
						case ActivationType.IncomingCall: typeStr = "incomingcall"; break;
						case ActivationType.OutgoingCall: typeStr = "outgoingcall"; break;
						case ActivationType.Push: typeStr = "push"; break;
						case ActivationType.Telegram: typeStr = "telegram"; break;
						case ActivationType.HaveCode: typeStr = "havecode"; break;

						case ActivationType.Dynamic:
						default: typeStr = "dynamic"; break;
					}
					return typeStr;
				}
			}

			/// <summary>
			/// Ответ от метода Activation
			/// </summary>
			public class ActivationResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Сообщение, которое необходимо вывести гостю
				/// </summary>
				[JsonProperty("displayMessage")]
				public string DisplayMessage { get; set; }

				/// <summary>
				/// Способ авторизации
				/// </summary>
				[JsonProperty("type")]
				public string TypeStr { get; set; }

				/// <summary>
				/// Reads the server's type string without regard to case, so "SMS" and "sms" both
				/// give Sms. A null string, "dynamic" or any text with no case here gives Dynamic.
				/// </summary>
				public ActivationType Type
				{
					get
					{
						var type = ActivationType.Dynamic;
						switch (TypeStr?.ToLower())
						{
							case "sms": type = ActivationType.Sms; break;
							case "incomingcall": type = ActivationType.IncomingCall; break;
							case "outgoingcall": type = ActivationType.OutgoingCall; break;
							case "push": type = ActivationType.Push; break;
							case "telegram": type = ActivationType.Telegram; break;

							case "dynamic":
							default: type = ActivationType.Dynamic; break;
						}
						return type;
					}
				}

				/// <summary>
				/// Телефон, на который гость должен позвонить
				/// </summary>
				[JsonProperty("phoneWaitCall")]
				public string PhoneWaitCall { get; set; }

				/// <summary>
				/// Токен доступа
				/// </summary>
				[JsonProperty("token")]
				public string AccessToken { get; set; }

				/// <summary>
				/// Время(с.) после которого необходимо завершить ввод
				/// </summary>
				[JsonProperty("timeoutFlow")]
				public int TimeoutFlowSec { get; set; }

				/// <summary>
				/// Returns null when any input is missing, when parsing throws, or when an OK
				/// response fails the signature check. GetValues throws if the Signature header is
				/// absent, and that is caught into null. Responses with a non-OK code are returned
				/// without any signature check.
				/// </summary>
				public static ActivationResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
				{
					if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) { return null; }

					try
					{
						var result = JsonConvert.DeserializeObject<ActivationResponse>(content);

						if (result?.ErrorCode == ErrorCode.OK)
						{
							var signature = headers?.GetValues("Signature")?.FirstOrDefault();
							if (!UtilShared.CheckSignature(requestHeaders, content, signature)) { return null; }
						}
						return result;
					}
					catch { return null; }
				}
			}

			#endregion Activation - Активация клиента с помощью кода или телефонного звонка

			#region CheckCode - Проверка кода для получения токена авторизации

			/// <summary>
			/// Запрос к методу CheckCode
			/// </summary>
			public class CheckCodeRequest : Request
			{
				/// <summary>
				/// Телефон
				/// </summary>
				[JsonProperty("phone")]
				public string Phone { get; set; }

				/// <summary>
				/// Id клиента
				/// </summary>
				[JsonProperty("customerId")]
				public Guid? CustomerId { get; set; }

				/// <summary>
				/// Код верификации
				/// </summary>
				[JsonProperty("password")]
				public string Password { get; set; }

				/// <summary>
				/// Способ авторизации
				/// </summary>
				[JsonProperty("type")]
				public string Type { get; set; }

				/// <summary>
				/// Reuses ActivationRequest.GetType so both requests send the same strings for each
				/// activation method.
				/// </summary>
				public void SetType(ActivationType type)
				{
					Type = ActivationRequest.GetType(type);
				}

				/// <summary>
				/// Признак наличия звонка на линии от требуемого телефона
				/// </summary>
				[JsonProperty("isCall")]
				public bool IsCall { get; set; }
			}

			/// <summary>
			/// Ответ от метода CheckCode
			/// </summary>
			public class CheckCodeResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Сообщение, которое необходимо вывести гостю
				/// </summary>
				[JsonProperty("displayMessage")]
				public string DisplayMessage { get; set; }

				[JsonProperty("bonusSystem")]
				public string BonusSystem { get; set; }

				/// <summary>
				/// Была ли явно указана необходимость ожидания звонка
				/// </summary>
				[JsonProperty("isWaitCall")]
				public bool IsWaitCall { get; set; }

				/// <summary>
				/// Токен авторизации
				/// </summary>
				[JsonProperty("token")]
				public string AccessToken { get; set; }

				/// <summary>
				/// Токен для обновления
				/// </summary>
				[JsonProperty("refreshToken")]
				public string RefreshToken { get; set; }

				/// <summary>
				/// Авторизация отменена
				/// </summary>
				[JsonProperty("isAbort")]
				public bool IsAbort { get; set; }

				/// <summary>
				/// Parses the plain response only, with no signature check. This fits JSON that has
				/// already been decrypted from CheckCodeEncryptResponse.Data. Malformed input gives
				/// null.
				/// </summary>
				public static CheckCodeResponse Create(string content)
				{
					if (UtilShared.IsNull(content)) { return null; }

					try
					{
						return JsonConvert.DeserializeObject<CheckCodeResponse>(content);
					}
					catch { return null; }
				}
			}

			/// <summary>
			/// Ответ от метода CheckCode с зашифрованной вложенной моделью
			/// </summary>
			public class CheckCodeEncryptResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				/// <summary>
				/// Сообщение, которое необходимо вывести гостю
				/// </summary>
				[JsonProperty("displayMessage")]
				public string DisplayMessage { get; set; }

				/// <summary>
				/// Авторизация отменена?
				/// </summary>
				[JsonProperty("isAbort")]
				public bool IsAbort { get; set; }
				#endregion Базовые поля

				/// <summary>
				/// Данные
				/// </summary>
				[JsonProperty("data")]
				public string Data { get; set; }

				/// <summary>
				/// Same rules as ActivationResponse.Create: the signature is checked only when
				/// errorCode is OK, and a missing header or bad JSON gives null.
				/// </summary>
				public static CheckCodeEncryptResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
				{
					if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) { return null; }

					try
					{
						var result = JsonConvert.DeserializeObject<CheckCodeEncryptResponse>(content);
						// If the content is the JSON literal null, result is null and this access
						// throws. The catch turns that into a null return.
						if (result.ErrorCode == ErrorCode.OK)
						{
							var signature = headers?.GetValues("Signature")?.FirstOrDefault();
							if (!UtilShared.CheckSignature(requestHeaders, content, signature)) { return null; }
						}
						return result;
					}
					catch { return null; }
				}
			}

			#endregion CheckCode - Проверка кода для получения токена авторизации

			#region GetCustomer - Получение данных клиента

			/// <summary>
			/// Запрос к методу GetCustomer
			/// </summary>
			public class GetCustomerRequest : Request
			{
				/// <summary>
				/// Телефон гостя
				/// </summary>
				[JsonProperty("phone")]
				public string Phone { get; set; }

				/// <summary>
				/// Идентификатор гостя
				/// </summary>
				[JsonProperty("customerId")]
				public Guid? CustomerId { get; set; }

				/// <summary>
				/// Номер карты
				/// </summary>
				[JsonProperty("cardNumber")]
				public string CardNumber { get; set; }
			}

			/// <summary>
			/// Ответ от метода GetCustomer
			/// </summary>
			public class GetCustomerResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Уникальный идентификатор в рамках сети
				/// </summary>
				[JsonProperty("id")]
				public Guid? Id { get; set; }

				/// <summary>
				/// Имя
				/// </summary>
				[JsonProperty("name")]
				public string Name { get; set; }

				/// <summary>
				/// Телефон
				/// </summary>
				[JsonProperty("phone")]
				public string Phone { get; set; }

				/// <summary>
				/// Электронная почта
				/// </summary>
				[JsonProperty("email")]
				public string Email { get; set; }

				/// <summary>
				/// Пол. 0 – не указан, 1 – муж., 2 - жен
				/// </summary>
				[JsonProperty("sex")]
				int SexInt { get; set; }

				/// <summary>
				/// SexInt is private but still filled from "sex" through its JsonProperty
				/// attribute. This property maps 1 to Male, 2 to Women and every other number,
				/// including 0, to NotSpecified.
				/// </summary>
				[JsonIgnore]
				public Customer.SexType Sex
				{
					get
					{
						switch (SexInt)
						{
							case 1: return Customer.SexType.Male;
							case 2: return Customer.SexType.Women;

							default: return Customer.SexType.NotSpecified;
						}
					}
				}

				/// <summary>
				/// Дата рождения. Формат: YYYY-MM-DD
				/// </summary>
				[JsonIgnore]
				public DateTime? Birthday
				{
					get
					{
						// An empty or missing birthday string gives null rather than a default
						// date.
						if (UtilShared.IsNull(BirthdayStr)) { return null; }

						var birthday = DateTime.MinValue;
						// TryParse follows the current culture. Text it cannot parse gives null
						// instead of throwing.
						return DateTime.TryParse(BirthdayStr, out birthday) ? (DateTime?)birthday : null;
					}
					set
					{
						// Writing a date stores only its yyyy-MM-dd part. The time of day is lost,
						// and null clears the stored string.
						BirthdayStr = (value == null) ? null : value.Value.ToString("yyyy-MM-dd");
					}
				}

				/// <summary>
				/// Дата рождения. Формат: YYYY-MM-DD
				/// </summary>
				[JsonProperty("birthday")]
				string BirthdayStr { get; set; }

				/// <summary>
				/// Карта гостя
				/// </summary>
				[JsonProperty("card")]
				public GuestCardInfo Card { get; set; }

				/// <summary>
				/// Баланс бонусного счета гостя
				/// </summary>
				[JsonProperty("balance")]
				public decimal Balance { get; set; }

				/// <summary>
				/// Уровень скидки
				/// </summary>
				[JsonProperty("bonusRankName")]
				public string BonusRankName { get; set; }

				/// <summary>
				/// Процент скидки
				/// </summary>
				[JsonProperty("bonusRankPercent")]
				public decimal BonusRankPercent { get; set; }

				/// <summary>
				/// Включена ли подписка на акции
				/// </summary>
				[JsonProperty("shouldReceivePromoActionsInfo")]
				public bool ShouldReceivePromoActionsInfo { get; set; }

				/// <summary>
				/// Информация о бонусных счетах гостя
				/// </summary>
				[JsonProperty("walletBalanceList")]
				public List<WalletCodeInfo> WalletBalanceList { get; set; }

				/// <summary>
				/// Токены устройств клиента
				/// </summary>
				[JsonProperty("fcmTokenList")]
				public List<string> FcmTokenList { get; set; }

				/// <summary>
				/// Parses the plain customer model, typically the decrypted Data of
				/// GetCustumerEncryptResponse. Malformed JSON or a missing errorCode gives null.
				/// </summary>
				public static GetCustomerResponse Create(string content)
				{
					if (UtilShared.IsNull(content)) { return null; }

					try
					{
						return JsonConvert.DeserializeObject<GetCustomerResponse>(content);
					}
					catch { return null; }
				}
			}

			/// <summary>
			/// Информация о бонусных счетах гостя
			/// </summary>
			public class WalletCodeInfo
			{
				/// <summary>
				/// Тип программы
				/// </summary>
				[JsonProperty("programType")]
				public int ProgramType { get; set; }

				/// <summary>
				/// Тип счета
				/// </summary>
				[JsonProperty("code")]
				public string Code { get; set; }

				/// <summary>
				/// Тип холда
				/// </summary>
				[JsonProperty("holdCode")]
				public string HoldCode { get; set; }

				/// <summary>
				/// Название типа счета
				/// </summary>
				[JsonProperty("name")]
				public string Name { get; set; }

				/// <summary>
				/// Сумма
				/// </summary>
				[JsonProperty("sum")]
				public decimal Sum { get; set; }

				/// <summary>
				/// Список счетов
				/// </summary>
				[JsonProperty("walletList")]
				public List<WalletInfo> WalletList { get; set; }
			}

			/// <summary>
			/// Информация о бонусном счете гостя
			/// </summary>
			public class WalletInfo
			{
				/// <summary>
				/// Id кошелька
				/// </summary>
				[JsonProperty("walletId")]
				public string WalletId { get; set; }

				/// <summary>
				/// Сумма
				/// </summary>
				[JsonProperty("sum")]
				public decimal Sum { get; set; }
			}

			/// <summary>
			/// Ответ от метода GetCustomer с зашифрованной вложенной моделью
			/// </summary>
			public class GetCustumerEncryptResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Данные
				/// </summary>
				[JsonProperty("data")]
				public string Data { get; set; }

				/// <summary>
				/// Checks the Signature header only for OK responses. A missing header, bad JSON or
				/// a JSON null body all give null through the catch block.
				/// </summary>
				public static GetCustumerEncryptResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
				{
					if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) { return null; }

					try
					{
						var result = JsonConvert.DeserializeObject<GetCustumerEncryptResponse>(content);
						if (result.ErrorCode == ErrorCode.OK)
						{
							var signature = headers?.GetValues("Signature")?.FirstOrDefault();
							if (!UtilShared.CheckSignature(requestHeaders, content, signature)) { return null; }
						}
						return result;
					}
					catch { return null; }
				}
			}

			#endregion GetCustomer - Получение данных клиента

			#region CustomersUpdate - Обновление данных пользователя

			/// <summary>
			/// Запрос к методу CustomersUpdate
			/// </summary>
			public class CustomersUpdateRequest : Request
			{
				/// <summary>
				/// Id клиента
				/// </summary>
				[JsonProperty("customerId")]
				public Guid? CustomerId { get; set; }

				/// <summary>
				/// Телефон
				/// </summary>
				[JsonProperty("phone")]
				public string Phone { get; set; }

				/// <summary>
				/// Имя
				/// </summary>
				[JsonProperty("name")]
				public string Name { get; set; }

				/// <summary>
				/// Пол. 0 – не указан, 1 – муж., 2 - жен
				/// </summary>
				[JsonProperty("sex")]
				public int Sex { get; set; }

				/// <summary>
				/// Электронная почта
				/// </summary>
				[JsonProperty("email")]
				public string Email { get; set; }

				/// <summary>
				/// Дата рождения. Формат: YYYY-MM-DD
				/// </summary>
				[JsonProperty("birthday")]
				public string Birthday { get; set; }

				/// <summary>
				/// Включена ли подписка на акции
				/// </summary>
				[JsonProperty("shouldReceivePromoActionsInfo")]
				public bool ShouldReceivePromoActionsInfo { get; set; }

				/// <summary>
				/// Номер карты
				/// </summary>
				[JsonProperty("cardNumber")]
				public string CardNumber { get; set; }

				/// <summary>
				/// Признак что пользователь вошел в приложение
				/// </summary>
				[JsonProperty("isLogin")]
				public bool IsLogin { get; set; }

				/// <summary>
				/// Признак что пользователь удалил аккаунт в приложении
				/// </summary>
				[JsonProperty("isDelete")]
				public bool IsDelete { get; set; }
			}

			/// <summary>
			/// Ответ от метода CustomersUpdate
			/// </summary>
			public class CustomersUpdateResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Id клиента
				/// </summary>
				[JsonProperty("customerId")]
				public Guid CustomerId { get; set; }

				/// <summary>
				/// Информация о бонусных счетах гостя
				/// </summary>
				[JsonProperty("walletBalanceList")]
				public List<WalletCodeInfo> WalletBalanceList { get; set; }

				/// <summary>
				/// Parses the plain update result without a signature check. Malformed JSON gives
				/// null.
				/// </summary>
				public static CustomersUpdateResponse Create(string content)
				{
					if (UtilShared.IsNull(content)) { return null; }

					try
					{
						return JsonConvert.DeserializeObject<CustomersUpdateResponse>(content);
					}
					catch { return null; }
				}
			}

			/// <summary>
			/// Ответ от метода CustomersUpdate с зашифрованной вложенной моделью
			/// </summary>
			public class CustomersUpdateEncryptResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Данные
				/// </summary>
				[JsonProperty("data")]
				public string Data { get; set; }

				/// <summary>
				/// Same check as the other encrypted responses: OK responses must carry a Signature
				/// that matches the request string and body. Otherwise the method returns null.
				/// </summary>
				public static CustomersUpdateEncryptResponse Create(string content, string requestHeaders, HttpResponseHeaders headers)
				{
					if (UtilShared.IsNull(content) || UtilShared.IsNull(requestHeaders) || headers == null) { return null; }

					try
					{
						var result = JsonConvert.DeserializeObject<CustomersUpdateEncryptResponse>(content);
						if (result.ErrorCode == ErrorCode.OK)
						{
							var signature = headers?.GetValues("Signature")?.FirstOrDefault();
							if (!UtilShared.CheckSignature(requestHeaders, content, signature)) { return null; }
						}
						return result;
					}
					catch { return null; }
				}
			}

			#endregion CustomersUpdate - Обновление данных пользователя

			#region AddCustomerCardNew - Присоединение бонусной карты к учётной записи

			/// <summary>
			/// Запрос к методу AddCustomerCardNew
			/// </summary>
			public class AddCustomerCardRequest : Request
			{
				/// <summary>
				/// Id клиента
				/// </summary>
				[JsonProperty("customerId")]
				public Guid? CustomerId { get; set; }

				/// <summary>
				/// Телефон
				/// </summary>
				[JsonProperty("phone")]
				public string Phone { get; set; }

				/// <summary>
				/// Номер карты
				/// </summary>
				[JsonProperty("cardNumber")]
				public string CardNumber { get; set; }
			}

			/// <summary>
			/// Ответ от метода AddCustomerCardNew
			/// </summary>
			public partial class AddCustomerCardNewResponse
			{
				#region Базовые поля

				/// <summary>
				/// Код ошибки
				/// </summary>
				[JsonProperty("errorCode", Required = Required.Always)]
				public ErrorCode ErrorCode { get; set; }

				/// <summary>
				/// Текст ошибки
				/// </summary>
				[JsonProperty("errorMessage")]
				public string ErrorMessage { get; set; }

				#endregion Базовые поля

				/// <summary>
				/// Причина отказа в присоединении карты
				/// </summary>
				[JsonProperty("problem")]
				public string Problem { get; set; }
			}

			#endregion AddCustomerCardNew - Присоединение бонусной карты к учётной записи
		}
		#endregion Bonus
	}
}
