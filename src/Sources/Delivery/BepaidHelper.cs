/*
 * Drives a bePaid card payment shown in an Android WebView. ApiBepaidWorker posts signed JSON to
 * the delivery API's bepaid register and orderStatus endpoints and retries once, with a refreshed
 * bearer token when the server answers AuthError. BepaidHelper.Register obtains a payment URL plus
 * a Config of URL patterns and timeouts, starts the overall payment timer and asks the host to
 * load the page. The host then forwards WebView page events to OnPageStarted and OnPageFinished,
 * which match URLs against the Config lists to decide when to reveal the page and when to call
 * PaymentFinish. PaymentFinish queries the order status and reports through OnComplete or OnError,
 * while two cancellable timers end a stalled flow.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DeliveryMobile
{
    /// <summary>
    /// Stateless transport layer: each call builds its own client, signs its body and returns a
    /// parsed response or null, leaving all payment state to BepaidHelper.
    /// </summary>
    public static class ApiBepaidWorker
    {
        const string ClassName = "ApiBepaidWorker";

        /// <summary>
        /// AuthError is the code that makes both request methods fetch a new token before their
        /// second attempt; Register and PaymentFinish treat any value above Success as failure.
        /// </summary>
        public enum ErrorCode
        {
            Success = 0,
            Error = 1,
            CardBad = 2,
            AuthError = 9999
        }

        public enum ActionCode
        {
            None = 0,
            Error = 1,
            CardNoMoney = 2,
            CardExpiried = 3,
            CardNumberBad = 4
        }

        /// <summary>
        /// Arrives inside RegisterResponse and is kept by BepaidHelper for the rest of the flow;
        /// each URL entry is a substring tested with Contains against page URLs.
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
            [JsonProperty("forwardUrlDM")]
            public string ForwardUrl { get; set; }
            /// <summary>
            /// Seconds; RunTimerPaymentFlow multiplies it by 1000, and 0 means 300000 ms.
            /// </summary>
            [JsonProperty("timeoutPaymentFlow")]
            public int TimeoutPaymentFlow { get; set; }
            /// <summary>
            /// Seconds; PaymentFinish uses it for the status request only when positive, otherwise
            /// 40000 ms.
            /// </summary>
            [JsonProperty("timeoutRequest")]
            public int TimeoutRequest { get; set; }
        }

        public class RegisterResponse
        {
            /// <summary>
            /// Returns null when UtilShared.IsNull rejects the body; malformed JSON throws from
            /// DeserializeObject, which the callers catch as a failed attempt.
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
            [JsonProperty("token")]
            public string Token { get; set; }
            [JsonProperty("uid")]
            public string Uid { get; set; }
            [JsonProperty("paymentUrl")]
            public string PaymentUrl { get; set; }
            [JsonProperty("config")]
            public Config Config { get; set; }
        }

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
            /// Because errorCode is required, a body without it makes Create throw, so that attempt
            /// counts as a failed request instead of reading as Success, the enum's default 0.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public ErrorCode ErrorCode { get; set; }
            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }
            [JsonProperty("recurrentToken")]
            public string RecurrentToken { get; set; }
            [JsonProperty("uid")]
            public string Uid { get; set; }
            [JsonProperty("pan")]
            public string Pan { get; set; }
            [JsonProperty("actionCode")]
            public ActionCode ActionCode { get; set; }
        }

        /// <summary>
        /// Returns the first answer whose code is not AuthError, including Error and CardBad;
        /// returns null when no token is available, when the first attempt fails after its 40000 ms
        /// source fired, when the second attempt throws, or when both attempts end without such an
        /// answer.
        /// </summary>
        public static async Task<RegisterResponse> RegisterAsync(string phone, string email, string recurrentToken, bool isRecurrent, OrderRequest orderRequest)
        {
            // The retry path calls GetTokenAsync(false) to obtain a replacement after AuthError.
            var token = await ApiDeliveryWorker.GetTokenAsync();
            if (UtilShared.IsNull(token))
            {
                return null;
            }

            var url = string.Format("{0}/api/{1}/bepaid/register?login={2}",
                AppConfig.Delivery.ApiUrl,
                AppConfig.Delivery.ApiVersion,
                AppConfig.Delivery.Login);

            var tempObj = new
            {
                phone,
                email,
                recurrentToken,
                isRecurrent,
                orderRequest
            };
            var tempJson = JsonConvert.SerializeObject(tempObj);
            // The Signature header is computed by UtilShared.SignString over the exact JSON string
            // that is posted, and both attempts post that same body.
            var hash = UtilShared.SignString(UtilShared.ReverseString("YOUR_SECRET_KEY"), tempJson);
            var content = new StringContent(tempJson, Encoding.UTF8, "application/json");

            // Shared by the client and the first cancellation source; the second attempt's source
            // uses AppSettings.Delivery.RequestTimeout instead.
            const int timeout = 40000;
            RegisterResponse response = null;
            using (var client = new HttpClientCustom(timeout))
            {
                client.DefaultRequestHeaders.Add("Signature", hash);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                using CancellationTokenSource timeoutCancel = new CancellationTokenSource(timeout);

                // The cancellation source is not handed to PostAsync; the catch only reads it to
                // tell whether 40000 ms have already passed, and in that case gives up without a
                // second attempt.
                try
                {
                    var result = await client.PostAsync(url, content);
                    response = RegisterResponse.Create(await result.Content.ReadAsStringAsync());
                }
                catch
                {
                    if (timeoutCancel.IsCancellationRequested)
                    {
                        return null;
                    }
                    else
                    {
                        // Any other failure, including a JSON error from Create, goes on to the
                        // second attempt with the unchanged token.
                        response = null;
                    }
                }

                // A null response skips this block, so the retry is sent with the original token.
                if (response != null)
                {
                    //Если ответ не требующий повтора, то выходим
                    if (response.ErrorCode != ErrorCode.AuthError)
                    {
                        return response;
                    }

                    if (response.ErrorCode == ErrorCode.AuthError)
                    {
                        token = await ApiDeliveryWorker.GetTokenAsync(false);
                    }

                    // Reached only after AuthError; an empty replacement token ends the call
                    // without a retry.
                    if (UtilShared.IsNull(token))
                    {
                        //Завешаем работу статусом ошибки
                        return null;
                    }
                }

                //Подписываем запрос новым токеном
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                //Вторая попытка запроса
                using CancellationTokenSource timeoutAgain = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                // Second and final attempt: an AuthError or null result here falls through to the
                // trailing return null.
                try
                {
                    var result = await client.PostAsync(url, content);
                    response = RegisterResponse.Create(await result.Content.ReadAsStringAsync());

                    //Если ответ не требующий повтора, то выходим
                    if (response != null && response.ErrorCode != ErrorCode.AuthError)
                    {
                        return response;
                    }
                }
                catch (Exception ex)
                {
                    // Failures are reported unless the second source had already fired; with
                    // LoggingFullEnable set, those are reported too. The logged payload leaves out
                    // recurrentToken.
                    if (!timeoutAgain.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                    {
                        ApiDeliveryWorker.SendError("Ошибка при получении платежной страницы",
                            string.Format("{0}.RegisterAsync", ClassName),
                            url,
                            JsonConvert.SerializeObject(new { phone, email, isRecurrent, orderRequest }),
                            string.Format("ex: {0}", ex.Message));
                    }

                    return null;
                }
            }

            //Завешаем работу статусом ошибки
            return null;
        }

        /// <summary>
        /// Same two-attempt pattern as RegisterAsync, but only Success and Error end it early:
        /// CardBad and AuthError both lead to a second attempt, and only AuthError refreshes the
        /// token first. timeoutRequest is in milliseconds, as PaymentFinish converts it.
        /// </summary>
        public static async Task<OrderStatusResponse> OrderStatusAsync(string paytoken, string trackingId, bool? isComplete, Guid? terminalId, bool isRecurrent, int timeoutRequest)
        {
            var token = await ApiDeliveryWorker.GetTokenAsync();
            if (UtilShared.IsNull(token))
            {
                return null;
            }

            var url = string.Format("{0}/api/{1}/bepaid/orderStatus?login={2}",
                AppConfig.Delivery.ApiUrl, AppConfig.Delivery.ApiVersion, AppConfig.Delivery.Login);

            var tempObj = new
            {
                paytoken,
                trackingId,
                isComplete,
                terminalId,
                isRecurrent
            };
            var tempJson = JsonConvert.SerializeObject(tempObj);
            var hash = UtilShared.SignString(UtilShared.ReverseString("YOUR_SECRET_KEY"), tempJson);

            var content = new StringContent(tempJson, Encoding.UTF8, "application/json");

            OrderStatusResponse response = null;
            // The client timeout and the first cancellation source both use the caller's
            // timeoutRequest.
            using (var client = new HttpClientCustom(timeoutRequest))
            {
                client.DefaultRequestHeaders.Add("Signature", hash);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                //Первая попытка запроса
                using CancellationTokenSource timeoutCancel = new CancellationTokenSource(timeoutRequest);
                try
                {
                    var result = await client.PostAsync(url, content);
                    response = OrderStatusResponse.Create(await result.Content.ReadAsStringAsync());
                }
                catch
                {
                    if (timeoutCancel.IsCancellationRequested)
                    {
                        return null;
                    }
                    else
                    {
                        response = null;
                    }
                }

                if (response != null)
                {
                    //Если ответ не требующий повтора, то выходим
                    if (response.ErrorCode == ErrorCode.Success || response.ErrorCode == ErrorCode.Error)
                    {
                        return response;
                    }
                }

                // Example: a CardBad answer keeps the current token and retries once; if the
                // second answer is CardBad again, the method returns null.
                if (response != null && response.ErrorCode == ErrorCode.AuthError)
                {
                    token = await ApiDeliveryWorker.GetTokenAsync(false);
                }

                if (UtilShared.IsNull(token))
                {
                    //Завешаем работу статусом ошибки
                    return null;
                }

                //Подписываем запрос новым токеном
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

                //Вторая попытка запроса
                using CancellationTokenSource timeoutAgain = new CancellationTokenSource(AppSettings.Delivery.RequestTimeout);
                try
                {
                    var result = await client.PostAsync(url, content);
                    response = OrderStatusResponse.Create(await result.Content.ReadAsStringAsync());

                    //Если ответ не требующий повтора, то выходим
                    if (response != null && (response.ErrorCode == ErrorCode.Success || response.ErrorCode == ErrorCode.Error))
                    {
                        return response;
                    }
                }
                catch (Exception ex)
                {
                    // Same reporting rule as in RegisterAsync; paytoken is left out of the logged
                    // payload.
                    if (!timeoutAgain.IsCancellationRequested || AppConfig.External.LoggingFullEnable)
                    {
                        ApiDeliveryWorker.SendError("Ошибка при получении статуса платежа",
                            string.Format("{0}.OrderStatusAsync", ClassName),
                            url,
                            JsonConvert.SerializeObject(new { trackingId, isComplete, terminalId, isRecurrent }),
                            string.Format("ex: {0}", ex.Message));
                    }

                    return null;
                }
            }

            //Завешаем работу статусом ошибки
            return null;
        }
    }

    /// <summary>
    /// Each instance carries one payment; Register resets the per-attempt fields so it can run
    /// again, while order data and recurrent settings are set only in the constructor.
    /// </summary>
    public class BepaidHelper : IOnlinePayHelper
    {
        const string className = "BepaidHelper";

        public event OnlinePayHelperEventList.EventOnError OnError;
        public event OnlinePayHelperEventList.EventOnComplete OnComplete;
        /// <summary>
        /// The accessors discard handlers, so subscribers to this event never receive calls from
        /// this class.
        /// </summary>
        public event OnlinePayHelperEventList.EventForceStateToCard ForceStateToCard
        {
            add { }
            remove { }
        }

        public event OnlinePayHelperEventList.EventForceWebViewStopLoading ForceWebViewStopLoading;
        public event OnlinePayHelperEventList.EventForceWebViewLoadUrl ForceWebViewLoadUrl;
        public event OnlinePayHelperEventList.EventForceStateToProcess ForceStateToProcess;
        public event OnlinePayHelperEventList.EventForceStateToPayment ForceStateToWebView;

        /// <summary>
        /// Order external id, sent with every status request.
        /// </summary>
        private string trackingId;
        /// <summary>
        /// Payment id from register, or taken from the status response when register gave none;
        /// passed to OnComplete.
        /// </summary>
        private string uid;
        /// <summary>
        /// Token from register, sent as paytoken to orderStatus; null when PaymentFinish runs after
        /// a failed recurrent register.
        /// </summary>
        private string token;
        /// <summary>
        /// Set once any page URL contains an entry of CheckPaymentUrlList and cleared only by
        /// Register or PaymentFinish; it decides whether a timeout ends in OnError or in a status
        /// check.
        /// </summary>
        private bool isCheckRequired = false;

        private readonly string recurrentToken;
        private readonly bool isRecurrent;

        /// <summary>
        /// Set by PaymentFinish; afterwards page events only keep the WebView stopped and the
        /// process state shown, and the timers do not start another status check.
        /// </summary>
        private bool isPaymentEnd = false;
        private readonly string orderNum;
        private readonly decimal sum;
        private OrderRequest orderRequest;

        /// <summary>
        /// Null until Register succeeds; the page handlers read it without a check, so they depend
        /// on Register having loaded the page first.
        /// </summary>
        private ApiBepaidWorker.Config config;

        /// <summary>
        /// True between a page start and its finish; the delayed reveal in OnPageFinished reads it
        /// to stay hidden when another page began meanwhile.
        /// </summary>
        private bool isPageLoading = false;
        /// <summary>
        /// Hang timer for a single page load, restarted on each page start.
        /// </summary>
        private CancellationTokenSource tWebView;
        /// <summary>
        /// Overall payment timer started by Register.
        /// </summary>
        private CancellationTokenSource tPaymentFlow;

        /// <summary>
        /// Завершенный проверка перед оплатой
        /// </summary>
        public bool IsCheckRequired
        {
            get
            {
                return this.isCheckRequired;
            }
        }

        /// <summary>
        /// Example: a 40-character order number keeps its first 32 characters; shorter numbers are
        /// stored unchanged.
        /// </summary>
        public BepaidHelper(string orderNum, decimal sum, string recurrentToken, bool isRecurrent, OrderRequest orderRequest)
        {
            //Ограничение bePaid на длину номера 32 символа
            if (orderNum.Length > 32)
            {
                orderNum = orderNum.Substring(0, 32);
            }

            this.orderNum = orderNum;
            this.sum = sum;
            this.recurrentToken = recurrentToken;
            this.isRecurrent = isRecurrent;
            this.orderRequest = orderRequest;
        }

        /// <summary>
        /// Returns nothing awaitable, so every outcome reaches the host through the events.
        /// cardHash is not read.
        /// </summary>
        public async void Register(string cardHash = null)
        {
            this.trackingId = orderRequest.Order.ExternalId.ToString();
            this.uid = null;
            this.token = null;
            this.isPaymentEnd = false;
            this.isCheckRequired = false;

            var response = await ApiBepaidWorker.RegisterAsync(AppSettings.OwnerPhoneFull, AppSettings.BonusSystem.Email, recurrentToken, isRecurrent, orderRequest);
            //Если готового распознанной карты
            if (response == null && UtilShared.IsNotNull(this.recurrentToken))
            {
                // A failed register with a saved recurrent token goes straight to the status
                // check, which then reports through OnComplete or OnError; config keeps its
                // previous value, null on a first call, so the status request uses 40000 ms.
                await this.PaymentFinish();
                return;
            }
            //Если не пришел токен или pay страница
            else if (response == null || response.ErrorCode > ApiBepaidWorker.ErrorCode.Success || response.Config == null || (UtilShared.IsNull(response.PaymentUrl) && UtilShared.IsNull(response.Uid)))
            {
                // Error, CardBad and AuthError codes, a missing Config, or neither a payment URL
                // nor a uid all end here; the server's DisplayMessage is preferred over the fixed
                // text.
                this.CancelTimerPaymentFlow();
                this.OnError(response?.DisplayMessage ?? "Платеж банковской картой невозможен", false);
                return;
            }

            this.token = response.Token;
            this.uid = response.Uid;
            this.config = response.Config;
            // The overall timer runs from here until PaymentFinish or CancelTimerPaymentFlow
            // cancels it.
            this.RunTimerPaymentFlow();

            //Загружаем полученные данные в WebView
            var encoding = "application/json; charset=utf-8";
            this.ForceWebViewLoadUrl(response.PaymentUrl, null, encoding);
        }

        /// <summary>
        /// This helper has no encrypted-payment step; the result is always false.
        /// </summary>
        public async Task<bool> FinishAuthorize(string encryptedPaymentData)
        {
            return false;
        }

        /// <summary>
        /// isComletePayment is true from the return URL, false from the fail URL and null from the
        /// forward URL or a timer, and is sent as isComplete. Success is reported only when a uid
        /// is known, so a Success code without any uid gives OnComplete(false).
        /// </summary>
        public async Task PaymentFinish(bool? isComletePayment = null)
        {
            this.isPaymentEnd = true;
            this.isCheckRequired = false;

            //Сетим статус ожидания
            this.ForceStateToProcess();
            //Отменяем таймер ожидания проведения платежа
            this.CancelTimerPaymentFlow();

            // Example: TimeoutRequest 15 gives 15000 ms; 0, a negative value or a null config
            // gives 40000 ms.
            var timeout = config != null && config.TimeoutRequest > 0 ? (config.TimeoutRequest * 1000) : 40000;

            //Запрашиваем статус платежа
            var response = await ApiBepaidWorker.OrderStatusAsync(this.token, this.trackingId, isComletePayment, this.orderRequest.DeliveryTerminalId, isRecurrent || UtilShared.IsNull(recurrentToken), timeout);

            //Если задобавление не вернуло uid
            if (UtilShared.IsNull(this.uid))
            {
                // Keeps the register uid when present; otherwise the status response supplies it,
                // or null when the request failed.
                this.uid = response?.Uid;
            }

            //Если ошибка сервера
            if (response == null)
            {
                //Вызываем результат
                this.OnComplete(this.uid, false);
            }
            //Если не пришел успешный ответ
            else if (response.ErrorCode > ApiBepaidWorker.ErrorCode.Success)
            {
                //Отправляем сообщение об ошибке
                this.OnError(response?.DisplayMessage ?? "Платеж отклонен", false);
            }
            else
            {
                //Обработка рекуррентного токена
                if (isRecurrent && UtilShared.IsNotNull(response.RecurrentToken) && UtilShared.IsNotNull(response.Pan) && AppSettings.BonusSystem.IsActive)
                {
                    // The card is remembered for later recurrent payments only when recurrence was
                    // requested, the server returned both RecurrentToken and Pan, and the bonus
                    // system is active.
                    AppSettings.CardOnlineRebillIdLast = response.RecurrentToken;
                    AppSettings.CardOnlinePanLast = response.Pan;
                    AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
                }

                // When paying with a saved token while the last bank is still recorded as the
                // generic Card type, the record is switched to the configured online pay type.
                if (UtilShared.IsNotNull(this.recurrentToken) && AppSettings.CardOnlineBankLast == PayType.Card)
                {
                    AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
                }

                //Вызываем результат
                this.OnComplete(this.uid, UtilShared.IsNotNull(this.uid));
            }
        }

        /// <summary>
        /// Refunds are not handled here; the result is always false.
        /// </summary>
        public async Task<bool> RefundAsync(decimal sum)
        {
            return false;
        }

        public async Task AddOrderNumberAsync(string orderNumber)
        {
            //Дополнительный запрос не нужен
        }

        /// <summary>
        /// For a return, fail or forward URL it stops the load and calls OnPageFinished at once, so
        /// the flow ends without waiting for that page to render; once the payment has ended, every
        /// start is handed to OnPageFinished.
        /// </summary>
        public void OnPageStarted(string url)
        {
            this.isPageLoading = true;

            if (this.isPaymentEnd)
            {
                this.OnPageFinished(url);
                return;
            }

            // OnPageFinished cancels this timer, so it fires only when one page hangs for 40000
            // ms.
            this.RunTimerWebView();

            if (UtilShared.IsNull(url))
            {
                this.ForceStateToProcess();
                return;
            }

            // The check flag is sticky: once a check URL has been seen, later pages do not clear
            // it.
            if (!this.isCheckRequired && this.config.CheckPaymentUrlList != null)
            {
                foreach (var checkPaymentUrl in this.config.CheckPaymentUrlList)
                {
                    if (url.Contains(checkPaymentUrl))
                    {
                        //Сетим обязательность проверки платежа
                        this.isCheckRequired = true;
                        break;
                    }
                }
            }

            //Проверяем окончание платежного процесса
            if (url.Contains(this.config.ReturnUrl) || url.Contains(this.config.FailUrl) || url.Contains(this.config.ForwardUrl))
            {
                //Выключаем загрузку страницы
                this.ForceWebViewStopLoading();

                //Принудительно выходим на завершение совершения платежа
                this.OnPageFinished(url);
            }
            else
            {
                //Сетим статус ожидания
                this.ForceStateToProcess();
            }
        }

        public async void OnPageFinished(string url)
        {
            // A null url becomes empty so Contains can run; an empty string matches a pattern only
            // when that pattern is itself empty.
            url = url ?? string.Empty;

            // The hang timer stops before any branch, even when the payment has already ended.
            this.CancelTimerWebView();
            this.isPageLoading = false;

            if (this.isPaymentEnd)
            {
                //Выключаем загрузку страницы
                this.ForceWebViewStopLoading();
                //Сетим статус ожидания
                this.ForceStateToProcess();
                return;
            }

            if (!this.isCheckRequired && this.config.CheckPaymentUrlList != null)
            {
                foreach (var checkPaymentUrl in this.config.CheckPaymentUrlList)
                {
                    if (url.Contains(checkPaymentUrl))
                    {
                        //Сетим обязательность проверки платежа
                        this.isCheckRequired = true;
                        break;
                    }
                }
            }

            //Проверяем завершение оплаты
            if (url.Contains(this.config.ReturnUrl))
            {
                // Tested first, so a URL containing both the return and fail patterns counts as a
                // completed payment.
                await PaymentFinish(true);
                return;
            }

            //Проверяем на отказ проведения платежа
            if (url.Contains(this.config.FailUrl))
            {
                await PaymentFinish(false);
                return;
            }

            //Проверяем окончание платежного процесса
            if (url.Contains(this.config.ForwardUrl))
            {
                await PaymentFinish();
                return;
            }

            // Pages matching HiddenUrlList stay behind the process state and are never revealed by
            // this handler.
            var isHideUrl = false;
            if (this.config.HiddenUrlList != null)
            {
                foreach (var hiddenUrl in this.config.HiddenUrlList)
                {
                    if (url.Contains(hiddenUrl))
                    {
                        isHideUrl = true;
                        break;
                    }
                }
            }

            //Выводим страницу с задержкой для случаев быстрой загрузки
            if (!isHideUrl)
            {
                // Example: a redirect page finishes and the next one starts within these 1000 ms,
                // so isPageLoading is true again and the WebView stays hidden until the last page
                // finishes.
                await Task.Delay(1000);
                if (!this.isPageLoading && !this.isPaymentEnd)
                {
                    this.ForceStateToWebView();
                }
            }
        }

        /// <summary>
        /// Cancelling tWebView makes Task.Delay throw and the method return quietly; only a full
        /// 40000 ms wait reaches the handling below.
        /// </summary>
        private async void RunTimerWebView()
        {
            this.CancelTimerWebView();

            const int timeout = 40000;
            using (this.tWebView = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(timeout, this.tWebView.Token);
                }
                catch
                {
                    return;
                }
            }

            //Если в процессе проверки, то зависший эквайринг не позволяет пройти успешно проверку статуса, и не дает обработать страницу на признак успешного завершения, поэтому обязательно завершаем платеж при зависании
            if (!this.isCheckRequired)
            {
                // With no check URL seen, the flow is declared rejected; cancelling the payment
                // flow also stops the page load.
                this.CancelTimerPaymentFlow();
                //Отправляем сообщение об ошибке
                this.OnError(@"Платеж отклонен", false);
            }
            //Если уже опрашивали статус, то запускам окончание платежа и опрашиваем статус
            else if (!this.isPaymentEnd)
            {
                // The isPaymentEnd guard keeps a late timer from starting a second status request.
                await this.PaymentFinish();
            }
        }

        /// <summary>
        /// Cancel on a source already disposed by the timer's using block throws
        /// ObjectDisposedException; the catch absorbs that, and the field is cleared in every case.
        /// </summary>
        private void CancelTimerWebView()
        {
            try
            {
                tWebView?.Cancel();
                tWebView?.Dispose();
            }
            catch
            {
                tWebView = null;
            }

            tWebView = null;
        }

        private async void RunTimerPaymentFlow()
        {
            //Общий таймер ожидания
            using (this.tPaymentFlow = new CancellationTokenSource())
            {
                try
                {
                    // Example: TimeoutPaymentFlow 120 waits 120000 ms; 0 waits 300000 ms.
                    await Task.Delay(config.TimeoutPaymentFlow == 0 ? 300000 : (config.TimeoutPaymentFlow * 1000), this.tPaymentFlow.Token);
                }
                catch
                {
                    return;
                }
            }

            // Expiry stops the page timer first so it cannot report a second outcome.
            this.CancelTimerWebView();

            //Если в процессе проверки, то зависший эквайринг не позволяет пройти успешно проверку статуса, и не дает обработать страницу на признак успешного завершения, поэтому обязательно завершаем платеж при зависании
            if (!this.isCheckRequired)
            {
                this.CancelTimerPaymentFlow();
                //Отправляем сообщение об ошибке
                this.OnError(@"Платеж отклонен", false);
            }
            //Если уже опрашивали статус, то запускам окончание платежа и опрашиваем статус
            else if (!this.isPaymentEnd)
            {
                await this.PaymentFinish();
            }
        }

        /// <summary>
        /// Public so the host can abort the flow; it stops the page load and both timers, and runs
        /// on the error paths of Register and the timers and at the start of PaymentFinish.
        /// </summary>
        public void CancelTimerPaymentFlow()
        {
            this.ForceWebViewStopLoading();
            this.CancelTimerWebView();

            try
            {
                // Cancelling makes RunTimerPaymentFlow's delay throw, so that method returns
                // without acting.
                tPaymentFlow?.Cancel();
                tPaymentFlow?.Dispose();
            }
            catch
            {
                tPaymentFlow = null;
            }

            tPaymentFlow = null;
        }
    }
}
