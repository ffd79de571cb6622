/*
 * Drives one online card payment through a web view and the ApiYandexKassaWorker calls, reporting
 * the outcome through events. Register obtains a payment page and its Config, starts the overall
 * timer and asks the view to load the page. The view's OnPageStarted and OnPageFinished callbacks
 * then match each URL against the Config lists to decide when to show the page, when a status
 * check is needed and when the return or fail page is reached. FinishAuthorize takes the wallet
 * path without a page. Both paths end in PaymentFinish.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using static DeliveryMobile.OnlinePayHelperEventList;

namespace DeliveryMobile
{
    public class YandexKassaHelper : IOnlinePayHelper
    {
        #region [ PARAMS ]

        private const string className = "YandexKassaHelper";
        private string orderExId;
        private string paymentId;
        /// <summary>
        /// Set once a URL matches CheckPaymentUrlList. When a timer expires, it decides between
        /// querying the status and reporting the payment as declined.
        /// </summary>
        private bool isCheckRequired;
        private readonly string rebillId;
        private readonly bool isRecurrent;
        /// <summary>
        /// Once set, page callbacks only stop loading and the timers start no further status query.
        /// </summary>
        private bool isPaymentEnd;
        private readonly string orderNum;
        private readonly decimal sum;
        private readonly OrderRequest orderRequest;
        private ApiYandexKassaWorker.Config config;
        /// <summary>
        /// True between a page start and its finish. It is read after the one-second delay in
        /// OnPageFinished so that a page started meanwhile is not covered by the web view state.
        /// </summary>
        private bool isPageLoading;
        /// <summary>
        /// Per-page timer restarted by each OnPageStarted, while tPaymentFlow spans the whole
        /// payment from Register.
        /// </summary>
        private CancellationTokenSource tWebView;
        private CancellationTokenSource tPaymentFlow;

        #endregion [ PARAMS ]

        #region [ EVENTS ]

        public event EventOnError OnError;

        public event EventOnComplete OnComplete;

        /// <summary>
        /// Subscriptions to this event are discarded, so handlers attached here are never called.
        /// </summary>
        public event EventForceStateToCard ForceStateToCard
        {
            add { }
            remove { }
        }

        public event EventForceWebViewStopLoading ForceWebViewStopLoading;

        public event EventForceWebViewLoadUrl ForceWebViewLoadUrl;

        public event EventForceStateToProcess ForceStateToProcess;

        public event EventForceStateToPayment ForceStateToWebView;

        #endregion [ EVENTS ]

        #region [ PUBLIC ]

        public bool IsCheckRequired => isCheckRequired;

        /// <summary>
        /// orderNum must be non-null. Values longer than 32 characters keep only their first 32,
        /// e.g. a 40-character number loses its last 8.
        /// </summary>
        public YandexKassaHelper(string orderNum, decimal sum, string rebillId, bool isRecurrent, OrderRequest orderRequest)
        {
            if (orderNum.Length > 32)
            {
                orderNum = orderNum.Substring(0, 32);
            }
            this.orderNum = orderNum;
            this.sum = sum;
            this.rebillId = rebillId;
            this.isRecurrent = isRecurrent;
            this.orderRequest = orderRequest;
        }

        /// <summary>
        /// Resets per-attempt state and requests a payment page. With a saved rebillId, a null
        /// reply skips the page and goes straight to a status query. Otherwise a null reply, an
        /// error code above 0, an empty PaymentUrl or a missing Config ends in OnError, using the
        /// backend's DisplayMessage when present.
        /// </summary>
        public async void Register(string cardHash = null)
        {
            orderExId = orderRequest.Order.ExternalId.ToString();
            paymentId = null;
            isPaymentEnd = false;
            isCheckRequired = false;

            ApiYandexKassaWorker.RegisterResponse response = await ApiYandexKassaWorker.RegisterAsync(AppSettings.OwnerPhoneFull,
                                                                                                      AppSettings.BonusSystem.Email,
                                                                                                      rebillId,
                                                                                                      isRecurrent,
                                                                                                      orderRequest);
            if (response == null && UtilShared.IsNotNull(rebillId))
            {
                await PaymentFinish();
                return;
            }
            if (response == null || (int)response.ErrorCode > 0 || UtilShared.IsNull(response.PaymentUrl) || response.Config == null)
            {
                CancelTimerPaymentFlow();
                OnError(response?.DisplayMessage ?? "Платеж банковской картой невозможен", false);
                return;
            }

            // paymentId and config must be set before the timer starts and the page loads, since
            // the callbacks, timers and PaymentFinish read them.
            paymentId = response.PaymentId;
            config = response.Config;
            RunTimerPaymentFlow();
            
            string contentType = "application/json; charset=utf-8";
            ForceWebViewLoadUrl(response.PaymentUrl, null, contentType);
        }

        /// <summary>
        /// Completes a payment from encrypted wallet data without a page. isPaymentEnd is set first
        /// so any page callbacks only stop loading. An error code above 0 raises OnError and
        /// returns false. A null reply still goes on to PaymentFinish, which lets the status query
        /// decide, and the method then returns true.
        /// </summary>
        public async Task<bool> FinishAuthorize(string encryptedPaymentData)
        {
            orderExId = orderRequest.Order.ExternalId.ToString();
            paymentId = null;
            isPaymentEnd = true;
            isCheckRequired = false;

            ForceStateToProcess();

            ApiYandexKassaWorker.FinishAuthorizeResponse response;
            response = await ApiYandexKassaWorker.FinishAuthorizeAsync(encryptedPaymentData,
                                                                sum,
                                                                orderRequest);
            paymentId = response?.PaymentId;
            config = response?.Config;

            if (response != null && (int)response.ErrorCode > 0)
            {
                OnError(response?.DisplayMessage ?? "Платеж отклонен", false);
                return false;
            }

            await PaymentFinish();
            return true;
        }

        /// <summary>
        /// Shows the process state, stops both timers and queries the order status.
        /// isComletePayment is true from the return page, false from the fail page and null
        /// otherwise. The timeout is config.TimeoutRequest seconds, or the worker default when no
        /// config exists. A null reply reports OnComplete with false, an error code above 0 raises
        /// OnError, and anything else reports success.
        /// </summary>
        public async Task PaymentFinish(bool? isComletePayment = null)
        {
            isPaymentEnd = true;
            isCheckRequired = false;

            ForceStateToProcess();
            CancelTimerPaymentFlow();

            ApiYandexKassaWorker.OrderStatusResponse response = await ApiYandexKassaWorker.OrderStatusAsync(orderExId,
                                                                                                  paymentId,
                                                                                                  isComletePayment,
                                                                                                  orderRequest.DeliveryTerminalId,
                                                                                                  isRecurrent,
                                                                                                  config?.TimeoutRequest ?? 0);

            // The status reply supplies the payment id when none was known, as on the rebill path
            // in Register or after a null FinishAuthorize reply.
            if (UtilShared.IsNull(paymentId))
            {
                paymentId = response?.PaymentId;
            }
            if (response == null)
            {
                OnComplete(paymentId, false);
                return;
            }
            if ((int)response.ErrorCode > 0)
            {
                OnError(response?.DisplayMessage ?? "Платеж отклонен", false);
                return;
            }
            // The returned RebillId and Pan are stored, with the current pay type, only when both
            // are present and the bonus system is active.
            if (UtilShared.IsNotNull(response.RebillId) &&
                    UtilShared.IsNotNull(response.Pan) &&
                    AppSettings.BonusSystem.IsActive)
            {
                AppSettings.CardOnlineRebillIdLast = response.RebillId;
                AppSettings.CardOnlinePanLast = response.Pan;
                AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
            }

            // A payment made with a saved rebillId fills in the pay type when none is stored,
            // which the int cast reads as 0.
            if (UtilShared.IsNotNull(rebillId) && (int)AppSettings.CardOnlineBankLast == 0)
            {
                AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
            }

            OnComplete(paymentId, true);
        }

        /// <summary>
        /// Reports success without sending any request.
        /// </summary>
        public async Task<bool> RefundAsync(decimal sum)
        {
            return true;
        }

        public async Task AddOrderNumberAsync(string orderNumber)
        {
        }

        #endregion [ PUBLIC ]


        #region [ WEBVIEW EVENT ]

        /// <summary>
        /// Ресурс непрогружается, следить по таймауту.<br />
        /// Или прогрузить еще ресурс и следить по, теперь уже ресурса.<br />
        /// Но это может замедлить обработку ресурса.<br />
        /// </summary>
        /// <param name="url"></param>
        public void OnPageStarted(string url)
        {
            // config must already be set by Register, since the checks below read it. Marking the
            // page as loading first stops a pending OnPageFinished delay from switching to the web
            // view.
            isPageLoading = true;
            // After the payment has ended, each new page is handled as finished at once, which
            // stops loading.
            if (isPaymentEnd)
            {
                OnPageFinished(url);
                return;
            }

            // Each page start restarts the 40000 ms page timer, so the timer measures time since
            // the latest page start.
            RunTimerWebView();
            if (UtilShared.IsNull(url))
            {
                ForceStateToProcess();
                return;
            }

            if (isCheckRequired == false && config.CheckPaymentUrlList != null)
            {
                foreach (string urlSub in config.CheckPaymentUrlList)
                {
                    if (url.Contains(urlSub))
                    {
                        isCheckRequired = true;
                        break;
                    }
                }
            }

            // Reaching the return or fail page stops the view and handles the page as finished
            // immediately, without waiting for the load to complete.
            if (url.Contains(config.ReturnUrl) || url.Contains(config.FailUrl))
            {
                ForceWebViewStopLoading();
                OnPageFinished(url);
                return;
            }

            ForceStateToProcess();
        }

        /// <summary>
        /// A null url is treated as empty so the substring checks work. The method stops the page
        /// timer and repeats the check-list match. It sends the return page to PaymentFinish(true)
        /// and the fail page to PaymentFinish(false). A page not in HiddenUrlList is shown after
        /// one second unless another page started or the payment ended meanwhile; hidden pages keep
        /// the process state.
        /// </summary>
        public async void OnPageFinished(string url)
        {
            if (url == null)
            {
                url = string.Empty;
            }

            CancelTimerWebView();
            isPageLoading = false;
            if (isPaymentEnd)
            {
                ForceWebViewStopLoading();
                ForceStateToProcess();
                return;
            }

            if (isCheckRequired == false && config.CheckPaymentUrlList != null)
            {
                foreach (string urlSub in config.CheckPaymentUrlList)
                {
                    if (url.Contains(urlSub))
                    {
                        isCheckRequired = true;
                        break;
                    }
                }
            }

            // The return URL is checked before the fail URL, so a URL containing both counts as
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

            bool isHidden = false;
            if (config.HiddenUrlList != null)
            {
                foreach (string urlSub in config.HiddenUrlList)
                {
                    if (url.Contains(urlSub))
                    {
                        isHidden = true;
                        break;
                    }
                }
            }

            if (!isHidden)
            {
                // For example, a redirect that starts within these 1000 ms sets isPageLoading
                // again, so the intermediate page is never shown.
                await Task.Delay(1000);
                if (!isPageLoading && !isPaymentEnd)
                {
                    ForceStateToWebView();
                }
            }
        }

        #endregion [ WEBVIEW EVENT ]

        #region [ TIMER ]

        /// <summary>
        /// WebView не может пройти платеж полностью, 
        /// если пользователь хоть раз не осуществил введение данных карты
        /// </summary>
        private async void RunTimerWebView()
        {
            // Cancels any earlier page timer so that only the latest page start can expire.
            CancelTimerWebView();

            // The using block disposes the source when the delay ends, and a cancel during the
            // delay ends the method without further action.
            using (tWebView = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(40000, tWebView.Token);
                }
                catch
                {
                    // OperationCanceledException
                    return;
                }
            }

            // Expiry means 40000 ms passed with no new page event. Without a check page the
            // payment is reported declined; otherwise the status is queried unless the payment has
            // already ended.
            if (!isCheckRequired)
            {
                CancelTimerPaymentFlow();
                OnError("Платеж отклонен", false);
            }
            else
            {
                if (!isPaymentEnd)
                {
                    await PaymentFinish();
                }
            }
        }

        private void CancelTimerWebView()
        {
            try
            {
                // Cancel can throw on a source already disposed by a timer's using block. The
                // catch still leaves the field null.
                if (tWebView != null) { tWebView.Cancel(); }
                if (tWebView != null) { tWebView.Dispose(); }
            }
            catch
            {
                tWebView = null;
            }
            tWebView = null;
        }


        /// <summary>
        /// Overall payment timer started by Register. It waits TimeoutPaymentFlow seconds, or
        /// 300000 ms when that is 0; e.g. 120 gives 120000 ms. On expiry it stops the page timer
        /// and makes the same decision as the page timer.
        /// </summary>
        private async void RunTimerPaymentFlow()
        {
            using (tPaymentFlow = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay((config.TimeoutPaymentFlow == 0 ? 300000 : config.TimeoutPaymentFlow * 1000), tPaymentFlow.Token);
                }
                catch
                {
                    // OperationCanceledException
                    return;
                }
            }
            CancelTimerWebView();

            if (!isCheckRequired)
            {
                CancelTimerPaymentFlow();
                OnError("Платеж отклонен", false);
            }
            else
            {
                if (!isPaymentEnd)
                {
                    await PaymentFinish();
                }
            }
        }

        /// <summary>
        /// Stops the view's loading and both timers. PaymentFinish and the Register and timer error
        /// paths call it so that neither timer fires after the outcome.
        /// </summary>
        public void CancelTimerPaymentFlow()
        {
            ForceWebViewStopLoading();
            CancelTimerWebView();

            try
            {
                if (tPaymentFlow != null) { tPaymentFlow.Cancel(); }
                if (tPaymentFlow != null) { tPaymentFlow.Dispose(); }
            }
            catch
            {
                tPaymentFlow = null;
            }
            tPaymentFlow = null;
        }

        #endregion [ TIMER ]
    }
}
