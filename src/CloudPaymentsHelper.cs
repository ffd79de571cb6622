/*
 * Drives a card payment inside an embedded web view through the cloudpayments backend. Register
 * fetches the payment form and server Config, starts an overall flow timer and asks the host to
 * load the form; the host then reports navigation through OnPageStarted and OnPageFinished, which
 * restart a 40-second page timer, match URLs against the Config lists and switch the host between
 * a processing state and the visible web view. Reaching the return or fail URL, or a timer
 * expiring after a check URL was seen, leads to PaymentFinish, which queries the order status and
 * raises OnComplete or OnError. The page handlers read config, so Register must succeed first.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public class CloudPaymentsHelper : IOnlinePayHelper
    {
        private const string className = "CloudPaymentsHelper";
        public event OnlinePayHelperEventList.EventOnError OnError;
        public event OnlinePayHelperEventList.EventOnComplete OnComplete;
        public event OnlinePayHelperEventList.EventForceStateToCard ForceStateToCard { add { } remove { } }
        public event OnlinePayHelperEventList.EventForceWebViewStopLoading ForceWebViewStopLoading;
        public event OnlinePayHelperEventList.EventForceWebViewLoadUrl ForceWebViewLoadUrl;
        public event OnlinePayHelperEventList.EventForceStateToProcess ForceStateToProcess;
        public event OnlinePayHelperEventList.EventForceStateToPayment ForceStateToWebView;

        private string orderExId;
        private string transactionId;
        /// <summary>
        /// Set once a visited URL contains an entry of CheckPaymentUrlList and cleared by Register
        /// and PaymentFinish; a timer expiring while it is false counts as a decline, while true
        /// leads to a status query.
        /// </summary>
        private bool isCheckRequired;
        /// <summary>
        /// Set by PaymentFinish so that later navigation only stops loading and keeps the
        /// processing state; Register resets it.
        /// </summary>
        private bool isPaymentEnd;
        private string orderNum;
        private decimal sum;
        private OrderRequest orderRequest;
        private ApiCloudPaymentsWorker.Config config;
        /// <summary>
        /// True from a page start until its finish; OnPageFinished reads it after its one-second
        /// pause to avoid showing the web view while another page is loading.
        /// </summary>
        private bool isPageLoading;
        /// <summary>
        /// Sources of the page and whole-flow delays currently awaited; each is set to null when
        /// cancelled.
        /// </summary>
        private CancellationTokenSource tWebView;
        private CancellationTokenSource tPaymentFlow;

        public bool IsCheckRequired { get { return isCheckRequired; } }

        public CloudPaymentsHelper(string orderNum, decimal sum, OrderRequest orderRequest)
        {
            // orderNum is cut to its first 32 characters, so a 40-character value keeps characters
            // 1 to 32.
            if (orderNum.Length > 32)
            {
                orderNum = orderNum.Substring(0, 32);
            }
            this.orderNum = orderNum;
            this.sum = sum;
            this.orderRequest = orderRequest;
        }

        public async void Register(string cardHash = null)
        {
            // The status query in PaymentFinish uses this id, taken from the order's ExternalId,
            // not orderNum.
            orderExId = orderRequest.Order.ExternalId.ToString();
            isPaymentEnd = false;
            isCheckRequired = false;
            var registerResult = await ApiCloudPaymentsWorker.RegisterAsync(AppSettings.OwnerPhoneFull, sum, orderRequest);
            // Any nonzero ErrorCode fails here, and so does a missing form URL or Config, because
            // the page handlers and flow timer depend on both.
            if (registerResult == null || registerResult.ErrorCode > ApiCloudPaymentsWorker.ErrorCode.Success || UtilShared.IsNull(registerResult.FormUrl) || registerResult.Config == null)
            {
                CancelTimerPaymentFlow();
                OnError(registerResult?.DisplayMessage ?? "Платеж банковской картой невозможен", false);
                return;
            }
            config = registerResult.Config;
            // The flow timer starts only after config is stored, since its delay is read from
            // config.
            RunTimerPaymentFlow();
            var postType = "application/json; charset=utf-8";
            ForceWebViewLoadUrl(registerResult.FormUrl, registerResult.PostData, postType);
        }

        public async Task<bool> FinishAuthorize(string encryptedPaymentData)
        {
            return false;
        }

        public async Task PaymentFinish(bool? isComletePayment = null)
        {
            // Setting isPaymentEnd first makes page events that arrive during the status query
            // only stop loading and keep the processing state.
            isPaymentEnd = true;
            isCheckRequired = false;
            ForceStateToProcess();
            // Cancelling here also stops the page timer and web view loading, so no pending timer
            // expires into a second PaymentFinish.
            CancelTimerPaymentFlow();
            var orderStatusResult = await ApiCloudPaymentsWorker.OrderStatusAsync(orderExId, isComletePayment, orderRequest.DeliveryTerminalId);
            // A transaction id already known is kept; otherwise the status answer supplies it, and
            // it stays null if the query failed.
            if (UtilShared.IsNull(transactionId))
            {
                transactionId = orderStatusResult?.TransactionId;
            }
            // With no status answer, completion is reported with success false rather than as an
            // error, leaving the outcome to the OnComplete handler.
            if (orderStatusResult == null)
            {
                OnComplete(transactionId, false);
                return;
            }
            if (orderStatusResult.ErrorCode > ApiCloudPaymentsWorker.ErrorCode.Success)
            {
                OnError(orderStatusResult?.DisplayMessage ?? "Платеж банковской картой невозможен", false);
                return;
            }
            OnComplete(transactionId, true);
        }

        public async Task<bool> RefundAsync(decimal sum)
        {
            return true;
        }

        public async Task AddOrderNumberAsync(string orderNumber)
        {
        }

        public void OnPageStarted(string url)
        {
            isPageLoading = true;
            // Once the payment has ended, every new page goes straight to OnPageFinished, which
            // stops loading and keeps the processing state.
            if (isPaymentEnd)
            {
                OnPageFinished(url);
                return;
            }
            // Every page start restarts the 40-second page timer; OnPageFinished cancels it.
            RunTimerWebView();
            if (UtilShared.IsNull(url))
            {
                ForceStateToProcess();
                return;
            }
            // Here the check flag only goes from false to true; matching is by substring, so an
            // entry matches any URL that contains it.
            if (!isCheckRequired)
            {
                if (config.CheckPaymentUrlList != null)
                {
                    foreach (var urlT in config.CheckPaymentUrlList)
                    {
                        if (url.Contains(urlT))
                        {
                            isCheckRequired = true;
                            break;
                        }
                    }
                }
            }
            // Return and fail pages are stopped at their start so they are never displayed, and
            // OnPageFinished then runs PaymentFinish with true or false.
            if (url.Contains(config.ReturnUrl) || url.Contains(config.FailUrl))
            {
                ForceWebViewStopLoading();
                OnPageFinished(url);
                return;
            }
            ForceStateToProcess();
        }

        public async void OnPageFinished(string url)
        {
            // A null url becomes empty so the Contains checks below can run on it.
            url = url ?? string.Empty;
            CancelTimerWebView();
            isPageLoading = false;
            if (isPaymentEnd)
            {
                ForceWebViewStopLoading();
                ForceStateToProcess();
                return;
            }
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
            // Pages matching HiddenUrlList stay behind the processing state and are never shown.
            var isHidden = false;
            if (config.HiddenUrlList != null)
            {
                foreach (var urlT in config.HiddenUrlList)
                {
                    if (url.Contains(urlT))
                    {
                        isHidden = true;
                        break;
                    }
                }
            }
            if (!isHidden)
            {
                // The one-second pause lets a redirect start the next page; the web view is shown
                // only if no page is loading and the payment is still open.
                await Task.Delay(1000);
                if (!isPageLoading && !isPaymentEnd)
                {
                    ForceStateToWebView();
                }
            }
        }

        private async void RunTimerWebView()
        {
            // Only one page timer runs at a time; starting a new one cancels the previous.
            CancelTimerWebView();
            using (tWebView = new CancellationTokenSource())
            {
                try
                {
                    // Cancellation throws here, and the method returns without acting.
                    await Task.Delay(40000, tWebView.Token);
                }
                catch
                {
                    return;
                }
            }
            // Expiry before any check URL was seen counts as a decline; after one, the status is
            // queried with isComplete left null.
            if (!isCheckRequired)
            {
                CancelTimerPaymentFlow();
                OnError("Платеж отклонен", false);
                return;
            }
            if (!isPaymentEnd)
            {
                await PaymentFinish();
            }
        }

        private void CancelTimerWebView()
        {
            // Cancel throws on a source already disposed at the end of its using block; the catch
            // absorbs that and the field is cleared either way.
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
            using (tPaymentFlow = new CancellationTokenSource())
            {
                try
                {
                    // TimeoutPaymentFlow is in seconds and 0 selects 300000 ms; for example 120
                    // gives a 120000 ms delay.
                    await Task.Delay(config.TimeoutPaymentFlow == 0 ? 300000 : config.TimeoutPaymentFlow * 1000, tPaymentFlow.Token);
                }
                catch
                {
                    return;
                }
            }
            // Expiry of the whole flow first stops the page timer, then applies the same
            // decline-or-query rule as the page timer.
            CancelTimerWebView();
            if (!isCheckRequired)
            {
                CancelTimerPaymentFlow();
                OnError("Платеж отклонен", false);
                return;
            }
            if (!isPaymentEnd)
            {
                await PaymentFinish();
            }
        }

        /// <summary>
        /// Public so the host can abort the flow: it stops web view loading and cancels both
        /// timers, whose pending delays then end silently.
        /// </summary>
        public void CancelTimerPaymentFlow()
        {
            ForceWebViewStopLoading();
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
