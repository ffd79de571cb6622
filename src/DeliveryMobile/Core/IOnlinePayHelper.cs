/*
 * Contract for an online payment helper driven by a WebView screen. The screen calls Register,
 * forwards page start and finish events, and reacts to the events that ask it to switch state,
 * load a URL or stop loading. Results come through OnComplete or OnError, not through return
 * values of the void methods.
 */
using System.Threading.Tasks;

namespace DeliveryMobile
{
    /// <summary>
    /// Помощник онлайн-оплаты через платежный сервис (веб-форма банка)
    /// </summary>
    public interface IOnlinePayHelper
    {
        /// <summary>
        /// Требуется ли проверка статуса платежа
        /// </summary>
        bool IsCheckRequired { get; }

        void Register(string cardHash = null);
        Task<bool> FinishAuthorize(string encryptedPaymentData);
        Task PaymentFinish(bool? isComletePayment = null);
        Task<bool> RefundAsync(decimal sum);
        Task AddOrderNumberAsync(string orderNumber);
        void OnPageStarted(string url);
        void OnPageFinished(string url);
        void CancelTimerPaymentFlow();

        /// <summary>
        /// BankPayHelper, for one, keeps no ForceStateToCard subscribers, so implementations need
        /// not raise every event.
        /// </summary>
        event OnlinePayHelperEventList.EventOnComplete OnComplete;
        event OnlinePayHelperEventList.EventOnError OnError;
        event OnlinePayHelperEventList.EventForceStateToCard ForceStateToCard;
        event OnlinePayHelperEventList.EventForceStateToProcess ForceStateToProcess;
        event OnlinePayHelperEventList.EventForceStateToPayment ForceStateToWebView;
        event OnlinePayHelperEventList.EventForceWebViewLoadUrl ForceWebViewLoadUrl;
        event OnlinePayHelperEventList.EventForceWebViewStopLoading ForceWebViewStopLoading;
    }
}
