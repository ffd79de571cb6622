/*
 * Drives one card payment through a web view and reports the outcome only through events. Register
 * asks the backend for a payment page, starts a flow timer and has the UI load the page.
 * OnPageStarted and OnPageFinished then match each URL against the server config to detect return
 * or fail pages and pages after which a status check is needed. PaymentFinish queries the order
 * status and raises OnComplete or OnError. The isPaymentEnd and isCheckRequired flags, paymentId
 * and two CancellationTokenSource timers are shared by these paths; when a timer expires, the flow
 * either errors out or checks the status, depending on isCheckRequired.
 */
using System;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public class TinkoffHelper : IOnlinePayHelper
    {
        private const string className = "TinkoffHelper";

        public event OnlinePayHelperEventList.EventOnError OnError;
        public event OnlinePayHelperEventList.EventOnComplete OnComplete;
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
        /// Reset at the start of Register and FinishAuthorize, then passed to the status request in
        /// PaymentFinish.
        /// </summary>
        private string orderExId;
        private string paymentId;

        /// <summary>
        /// Set once any visited URL contains a CheckPaymentUrlList entry. After that, timer expiry
        /// triggers a status query instead of an immediate error.
        /// </summary>
        private bool isCheckRequired;
        public bool IsCheckRequired => isCheckRequired;

        private readonly string rebillId;
        private readonly bool isRecurrent;
        /// <summary>
        /// Once true, page events only stop the web view and show progress, and the timers no
        /// longer start another PaymentFinish.
        /// </summary>
        private bool isPaymentEnd;
        private readonly string orderNum;
        private readonly decimal sum;
        private OrderRequest orderRequest;
        private ApiTinkoffWorker.Config config;
        /// <summary>
        /// True between a page start and its finish. OnPageFinished uses it to skip showing the web
        /// view if a new page began during its one-second delay.
        /// </summary>
        private bool isPageLoading;
        private System.Threading.CancellationTokenSource tWebView;
        private System.Threading.CancellationTokenSource tPaymentFlow;

        public TinkoffHelper(string orderNum, decimal sum, string rebillId, bool isRecurrent, OrderRequest orderRequest)
        {
            // The order number is cut to at most 32 characters, e.g. a 40-character value keeps
            // its first 32. A null orderNum throws here.
            if (orderNum.Length > 32)
                orderNum = orderNum.Substring(0, 32);
            this.orderNum = orderNum;
            this.sum = sum;
            this.rebillId = rebillId;
            this.isRecurrent = isRecurrent;
            this.orderRequest = orderRequest;
        }

        /// <summary>
        /// As async void, Register cannot be awaited; every outcome is reported through events.
        /// </summary>
        public async void Register(string cardHash = null)
        {
            orderExId = orderRequest.Order.ExternalId.ToString();
            paymentId = null;
            isPaymentEnd = false;
            isCheckRequired = false;

            var pr = await ApiTinkoffWorker.RegisterAsync(AppSettings.OwnerPhoneFull, AppSettings.BonusSystem.Email,
                rebillId, isRecurrent, orderRequest);
            // When registration fails but a saved rebillId was given, the status check runs
            // directly instead of reporting an error.
            if (pr == null && UtilShared.IsNotNull(rebillId))
            {
                await PaymentFinish();
                return;
            }
            // ErrorCode > 0 also covers AuthError. Config must be present because the page
            // handlers and flow timer read it.
            if (pr == null || pr.ErrorCode > 0 || UtilShared.IsNull(pr.PaymentUrl) || pr.Config == null)
            {
                CancelTimerPaymentFlow();
                OnError.Invoke(pr?.DisplayMessage ?? "Платеж банковской картой невозможен", false);
                return;
            }
            paymentId = pr.PaymentId;
            config = pr.Config;

            // Started only after config is set, because the timer reads config.TimeoutPaymentFlow.
            RunTimerPaymentFlow();

            string contentType = "application/json; charset=utf-8";
            ForceWebViewLoadUrl.Invoke(pr.PaymentUrl, null, contentType);
        }

        public async Task<bool> FinishAuthorize(string encryptedPaymentData)
        {
            orderExId = orderRequest.Order.ExternalId.ToString();
            paymentId = null;
            // Set before the request so that page events and timers cannot start a competing
            // status check.
            isPaymentEnd = true;
            isCheckRequired = false;
            ForceStateToProcess.Invoke();

            var far = await ApiTinkoffWorker.FinishAuthorizeAsync(encryptedPaymentData, sum, orderRequest);

            paymentId = far?.PaymentId;

            // A null reply is not treated as a rejection; it goes on to PaymentFinish, which
            // queries by order id with paymentId null.
            if (far != null && far.ErrorCode > 0)
            {
                OnError.Invoke(far?.DisplayMessage ?? "Платеж отклонен", false);
                return false;
            }
            await PaymentFinish();
            return true;
        }

        /// <summary>
        /// Cancels both timers (CancelTimerPaymentFlow also stops the web view timer and page
        /// loading) before the status query. A null status reply raises OnComplete with false
        /// rather than OnError.
        /// </summary>
        public async Task PaymentFinish(bool? isComletePayment = null)
        {
            isPaymentEnd = true;
            isCheckRequired = false;
            ForceStateToProcess.Invoke();
            CancelTimerPaymentFlow();
            var or = await ApiTinkoffWorker.OrderStatusAsync(orderExId, paymentId, isComletePayment, orderRequest.DeliveryTerminalId, isRecurrent);
            // A paymentId already known from registration is kept; otherwise the one from the
            // status reply is used.
            if (UtilShared.IsNull(paymentId))
                paymentId = or?.PaymentId;
            if (or == null)
            {
                OnComplete.Invoke(paymentId, false);
                return;
            }
            if (or.ErrorCode > 0)
            {
                OnError.Invoke(or?.DisplayMessage ?? "Платеж отклонен", false);
                return;
            }

            if (UtilShared.IsNotNull(or.RebillId) && UtilShared.IsNotNull(or.Pan) && AppSettings.BonusSystem.IsActive)
            {
                AppSettings.CardOnlineRebillIdLast = or.RebillId;
                AppSettings.CardOnlinePanLast = or.Pan;
                AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
            }
            // For a payment with a saved rebillId, the last bank is recorded if none is set yet.
            if (UtilShared.IsNotNull(rebillId) && AppSettings.CardOnlineBankLast == CardBankType.None)
            {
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
        /// Страница начала загрузки
        /// </summary>
        /// <param name="url"></param>
        public void OnPageStarted(string url)
        {
            isPageLoading = true;
            if (isPaymentEnd)
            {
                // After the payment has ended, a new page goes straight to the finished handling,
                // which only stops loading.
                OnPageFinished(url);
                return;
            }
            // Each page start restarts the 40-second web view timer.
            RunTimerWebView();
            if (UtilShared.IsNull(url))
            {
                ForceStateToProcess.Invoke();
                return;
            }
            // Scanned only until the first match; the flag is never cleared here.
            if (!isCheckRequired && config.CheckPaymentUrlList != null)
                foreach (string checkUrl in config.CheckPaymentUrlList)
                {
                    if (url.Contains(checkUrl))
                    {
                        isCheckRequired = true;
                        break;
                    }
                }

            // Return or fail pages stop loading at once and are handled as finished, so
            // PaymentFinish starts without waiting for the page to render.
            if (url.Contains(config.ReturnUrl) || url.Contains(config.FailUrl))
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
        /// <param name="url"></param>
        public async void OnPageFinished(string url)
        {
            // Turned into an empty string so the Contains calls below do not throw.
            if (url == null)
                url = string.Empty;
            CancelTimerWebView();
            isPageLoading = false;
            if (isPaymentEnd)
            {
                ForceWebViewStopLoading.Invoke();
                ForceStateToProcess.Invoke();
                return;
            }
            if (!isCheckRequired && config.CheckPaymentUrlList != null)
                foreach (string checkUrl in config.CheckPaymentUrlList)
                {
                    if (url.Contains(checkUrl))
                    {
                        isCheckRequired = true;
                        break;
                    }
                }

            // The return page passes true and the fail page false as the isComplete flag sent in
            // the status request.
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

            bool isHidden = false;
            if (config.HiddenUrlList != null)
                foreach (string hiddenUrl in config.HiddenUrlList)
                {
                    if (url.Contains(hiddenUrl))
                    {
                        isHidden = true;
                        break;
                    }
                }
            // Hidden pages keep the progress state instead of showing the web view.
            if (isHidden)
                return;

            // Waits one second, then shows the web view only if no new page started meanwhile and
            // the payment has not ended.
            await Task.Delay(1000);
            if (!isPageLoading && !isPaymentEnd)
            {
                ForceStateToWebView();
            }
        }

        /// <summary>
        /// Cancels any pending timer first so only one 40-second watchdog runs; cancellation ends
        /// the method silently through the catch. On expiry it errors out if no check page was
        /// seen, otherwise it checks the status.
        /// </summary>
        private async void RunTimerWebView()
        {
            CancelTimerWebView();
            using (tWebView = new System.Threading.CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(40000, tWebView.Token);
                }
                catch
                {
                    return;
                }
            }
            if (!isCheckRequired)
            {
                CancelTimerPaymentFlow();
                OnError.Invoke("Платеж отклонен", false);
            }
            else
            {
                if (!isPaymentEnd)
                    await PaymentFinish();
            }
        }

        /// <summary>
        /// Cancel throws ObjectDisposedException when the timer's using block has already disposed
        /// the source; the catch swallows it and the field is cleared either way.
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
            using (tPaymentFlow = new System.Threading.CancellationTokenSource())
            {
                try
                {
                    // A TimeoutPaymentFlow of 0 means 300000 ms; a value of 90 gives 90000 ms.
                    await Task.Delay(config.TimeoutPaymentFlow == 0 ? 300000 : config.TimeoutPaymentFlow * 1000, tPaymentFlow.Token);
                }
                catch
                {
                    return;
                }
            }
            // The web view timer is stopped first so it cannot produce a second outcome.
            CancelTimerWebView();
            if (!isCheckRequired)
            {
                CancelTimerPaymentFlow();
                OnError.Invoke("Платеж отклонен", false);
            }
            else
            {
                if (!isPaymentEnd)
                    await PaymentFinish();
            }
        }

        /// <summary>
        /// Public, and it also raises ForceWebViewStopLoading each time it is called, including
        /// from PaymentFinish and error paths.
        /// </summary>
        public void CancelTimerPaymentFlow()
        {
            ForceWebViewStopLoading.Invoke();
            CancelTimerWebView();
            try
            {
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
