/*
 * Runs a card payment on a bank's web page through the delivery server, with one subclass per
 * gateway path segment. Register posts the order to {gateway}/register, keeps the returned
 * paymentId and config, starts a timeout timer and asks the WebView to open the payment URL.
 * OnPageStarted and OnPageFinished watch for the config's return or fail URL and call
 * PaymentFinish. PaymentFinish posts {gateway}/orderStatus and raises OnComplete or OnError. If
 * neither URL arrives in time, the timer calls PaymentFinish with no outcome. Page callbacks do
 * nothing before Register has a config or after isPaymentEnd is set.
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
    /// <summary>
    /// Оплата картой на платежной странице банка через сервер доставки:
    /// {gateway}/register - платежная страница, {gateway}/orderStatus - статус платежа (как TinkoffHelper + ApiTinkoffWorker)
    /// </summary>
    public abstract class BankPayHelper : IOnlinePayHelper
    {
        /// <summary>
        /// The screen must subscribe to these before Register, as most are invoked directly.
        /// </summary>
        public event OnlinePayHelperEventList.EventOnError OnError;
        public event OnlinePayHelperEventList.EventOnComplete OnComplete;
        /// <summary>
        /// The accessors store nothing, so handlers added here are never called.
        /// </summary>
        public event OnlinePayHelperEventList.EventForceStateToCard ForceStateToCard { add { } remove { } }
        public event OnlinePayHelperEventList.EventForceWebViewStopLoading ForceWebViewStopLoading;
        public event OnlinePayHelperEventList.EventForceWebViewLoadUrl ForceWebViewLoadUrl;
        public event OnlinePayHelperEventList.EventForceStateToProcess ForceStateToProcess;
        public event OnlinePayHelperEventList.EventForceStateToPayment ForceStateToWebView;

        /// <summary>
        /// Returned by register: the page URLs whose appearance ends the payment, and the flow
        /// timeout in seconds.
        /// </summary>
        public class Config
        {
            [JsonProperty("returnUrlDM")]
            public string ReturnUrl { get; set; }
            [JsonProperty("failUrlDM")]
            public string FailUrl { get; set; }
            [JsonProperty("timeoutPaymentFlow")]
            public int TimeoutPaymentFlow { get; set; }
        }

        public class RegisterResponse
        {
            [JsonProperty("errorCode")]
            public int ErrorCode { get; set; }
            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }
            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }
            [JsonProperty("paymentUrl")]
            public string PaymentUrl { get; set; }
            [JsonProperty("config")]
            public Config Config { get; set; }
        }

        public class OrderStatusResponse
        {
            /// <summary>
            /// A response without errorCode fails deserialization; PostAsync then logs it and
            /// returns null.
            /// </summary>
            [JsonProperty("errorCode", Required = Required.Always)]
            public int ErrorCode { get; set; }
            [JsonProperty("displayMessage")]
            public string DisplayMessage { get; set; }
            [JsonProperty("paymentId")]
            public string PaymentId { get; set; }
            [JsonProperty("rebillId")]
            public string RebillId { get; set; }
            [JsonProperty("pan")]
            public string Pan { get; set; }
        }

        private readonly string gateway;
        private readonly string className;
        private readonly string orderNum;
        private readonly decimal sum;
        private readonly string rebillId;
        private readonly bool isRecurrent;
        private readonly OrderRequest orderRequest;

        /// <summary>
        /// Per-payment state, reset by Register and updated along the flow.
        /// </summary>
        private string orderExId;
        private string paymentId;
        private bool isPaymentEnd;
        private bool isCheckRequired;
        private Config config;
        private CancellationTokenSource tPaymentFlow;

        public bool IsCheckRequired => isCheckRequired;

        protected BankPayHelper(string gateway, string orderNum, decimal sum, string rebillId, bool isRecurrent, OrderRequest orderRequest)
        {
            // The order number is cut to its first 32 characters, so a 40-character number keeps
            // characters 1 to 32. It must not be null.
            if (orderNum.Length > 32)
                orderNum = orderNum.Substring(0, 32);
            this.gateway = gateway;
            this.className = GetType().Name;
            this.orderNum = orderNum;
            this.sum = sum;
            this.rebillId = rebillId;
            this.isRecurrent = isRecurrent;
            this.orderRequest = orderRequest;
        }

        public async void Register(string cardHash = null)
        {
            // State is reset first so that a repeated Register starts a clean payment.
            orderExId = orderRequest.Order.ExternalId.ToString();
            paymentId = null;
            isPaymentEnd = false;
            isCheckRequired = false;

            // The property names of this anonymous object become the JSON field names the server
            // receives.
            var data = new { phone = AppSettings.OwnerPhoneFull, email = AppSettings.BonusSystem.Email, orderNum, sum, rebillId, isRecurrent, orderRequest };
            var pr = await PostAsync<RegisterResponse>("register", data);
            // Any missing piece aborts with the server's message or a generic one: no response, an
            // error code above 0, no payment URL or no config.
            if (pr == null || pr.ErrorCode > 0 || UtilShared.IsNull(pr.PaymentUrl) || pr.Config == null)
            {
                CancelTimerPaymentFlow();
                OnError.Invoke(pr?.DisplayMessage ?? "Платеж банковской картой невозможен", false);
                return;
            }
            paymentId = pr.PaymentId;
            config = pr.Config;
            isCheckRequired = true;

            // The timer starts before the page loads. RunTimerPaymentFlow creates its token source
            // synchronously, so CancelTimerPaymentFlow can reach it from here on.
            RunTimerPaymentFlow();
            ForceWebViewLoadUrl.Invoke(pr.PaymentUrl, null, "application/json; charset=utf-8");
        }

        public async Task<bool> FinishAuthorize(string encryptedPaymentData)
        {
            OnError.Invoke("Оплата Google Pay недоступна", false);
            return false;
        }

        public async Task PaymentFinish(bool? isComletePayment = null)
        {
            // The flags are set first so that page callbacks and the timer stop acting while the
            // status request is pending.
            isPaymentEnd = true;
            isCheckRequired = false;
            ForceStateToProcess.Invoke();
            CancelTimerPaymentFlow();
            // isComplete is true from the return page, false from the fail page, and null when the
            // timer ran out.
            var data = new { orderId = orderExId, paymentId, isComplete = isComletePayment, terminalId = orderRequest.DeliveryTerminalId, isRecurrent };
            var or = await PostAsync<OrderStatusResponse>("orderStatus", data);
            if (or == null)
            {
                // An unreachable or unreadable status is reported as an unsuccessful completion
                // with the known paymentId, not as an error.
                OnComplete.Invoke(paymentId, false);
                return;
            }
            if (or.ErrorCode > 0)
            {
                OnError.Invoke(or.DisplayMessage ?? "Платеж отклонен", false);
                return;
            }
            // The paymentId from register takes precedence; the status response fills it only if
            // register gave none.
            if (UtilShared.IsNull(paymentId))
                paymentId = or.PaymentId;
            // Card rebill data is saved for later payments only when both the rebill id and the
            // card number came back and the bonus system is active.
            if (UtilShared.IsNotNull(or.RebillId) && UtilShared.IsNotNull(or.Pan) && AppSettings.BonusSystem.IsActive)
            {
                AppSettings.CardOnlineRebillIdLast = or.RebillId;
                AppSettings.CardOnlinePanLast = or.Pan;
                AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
            }
            OnComplete.Invoke(paymentId, true);
        }

        public async Task<bool> RefundAsync(decimal sum)
        {
            return true;
        }

        public async Task AddOrderNumberAsync(string orderNumber)
        {
        }

        /// <summary>
        /// Страница начала загрузки: возврат с платежной страницы завершает платеж
        /// </summary>
        public void OnPageStarted(string url)
        {
            if (isPaymentEnd || config == null)
                return;
            // A return or fail URL stops the WebView and is handled at once instead of waiting for
            // the page to finish. Any other page shows the progress state.
            if (UtilShared.IsNotNull(url) && (url.Contains(config.ReturnUrl) || url.Contains(config.FailUrl)))
            {
                ForceWebViewStopLoading.Invoke();
                OnPageFinished(url);
                return;
            }
            ForceStateToProcess.Invoke();
        }

        /// <summary>
        /// Страница завершения загрузки
        /// </summary>
        public async void OnPageFinished(string url)
        {
            if (isPaymentEnd || config == null)
                return;
            url = url ?? string.Empty;
            // The return URL is checked first, so a URL containing both patterns counts as
            // success.
            if (url.Contains(config.ReturnUrl))
            {
                await PaymentFinish(true);
                return;
            }
            if (url.Contains(config.FailUrl))
            {
                await PaymentFinish(false);
                return;
            }
            // Any other finished page shows the WebView again.
            ForceStateToWebView.Invoke();
        }

        private async void RunTimerPaymentFlow()
        {
            using (tPaymentFlow = new CancellationTokenSource())
            {
                try
                {
                    // TimeoutPaymentFlow is in seconds, and 0 means 300000 ms; a value of 120
                    // waits 120000 ms. Cancellation throws here, and the catch exits without
                    // finishing the payment.
                    await Task.Delay(config.TimeoutPaymentFlow == 0 ? 300000 : config.TimeoutPaymentFlow * 1000, tPaymentFlow.Token);
                }
                catch
                {
                    return;
                }
            }
            // After a full wait, the payment is finished with an unknown outcome unless it has
            // already ended.
            if (!isPaymentEnd)
                await PaymentFinish();
        }

        public void CancelTimerPaymentFlow()
        {
            ForceWebViewStopLoading?.Invoke();
            try
            {
                // RunTimerPaymentFlow's using block may already have disposed the token source.
                // Cancel then throws ObjectDisposedException, which the empty catch absorbs.
                tPaymentFlow?.Cancel();
            }
            catch
            {
            }
            tPaymentFlow = null;
        }

        private async Task<T> PostAsync<T>(string method, object data) where T : class
        {
            // Without a token, no request is sent and the result is null.
            string token = await ApiDeliveryWorker.GetTokenAsync(true);
            if (UtilShared.IsNull(token))
                return null;

            // For example, gateway "sberbank" and method "register" give
            // {ApiUrl}/api/{ApiVersion}/sberbank/register?login=...
            var url = $"{AppConfig.Delivery.ApiUrl}/api/{AppConfig.Delivery.ApiVersion}/{gateway}/{method}?login={AppConfig.Delivery.Login}";
            string json = JsonConvert.SerializeObject(data);
            // The Signature header is computed over this exact JSON string, which is then sent
            // unchanged.
            string signature = UtilShared.SignString(UtilShared.ReverseString("YOUR_API_SIGN_KEY"), json);

            // Each request gets its own client with a 40-second timeout.
            using (var client = new HttpClientCustom(40000))
            {
                client.DefaultRequestHeaders.Add("Signature", signature);
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                try
                {
                    using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage responseMessage = await client.PostAsync(url, content))
                    {
                        // The body is parsed whatever the HTTP status, and an empty body gives
                        // null.
                        string result = await responseMessage.Content.ReadAsStringAsync();
                        return UtilShared.IsNull(result) ? null : JsonConvert.DeserializeObject<T>(result);
                    }
                }
                catch (Exception ex)
                {
                    // Network, timeout and JSON errors are all reported through SendError and end
                    // as null.
                    ApiDeliveryWorker.SendError("Ошибка онлайн-оплаты", className + "." + method, url, string.Format("ex: {0}", ex.Message));
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Each subclass only fixes the gateway segment of the request path.
    /// </summary>
    public class SberbankHelper : BankPayHelper
    {
        public SberbankHelper(string orderNum, decimal sum, string rebillId, bool isRecurrent, OrderRequest orderRequest)
            : base("sberbank", orderNum, sum, rebillId, isRecurrent, orderRequest)
        {
        }
    }

    public class PayseraHelper : BankPayHelper
    {
        public PayseraHelper(string orderNum, decimal sum, string rebillId, bool isRecurrent, OrderRequest orderRequest)
            : base("paysera", orderNum, sum, rebillId, isRecurrent, orderRequest)
        {
        }
    }

    public class EcommpayHelper : BankPayHelper
    {
        public EcommpayHelper(string orderNum, decimal sum, string rebillId, bool isRecurrent, OrderRequest orderRequest)
            : base("ecommpay", orderNum, sum, rebillId, isRecurrent, orderRequest)
        {
        }
    }
}
