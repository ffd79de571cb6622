namespace DeliveryMobile
{
    /// <summary>
    /// Holds only nested delegate types with no state, so handlers are typed as
    /// OnlinePayHelperEventList.EventOnError and so on. The optional parameters (isCall, message,
    /// body, contentType) let callers omit them, and their defaults are compiled into each call
    /// site, so changing a default takes effect only after callers are recompiled.
    /// </summary>
    public class OnlinePayHelperEventList
    {
        /// <summary>
        /// Событие завершения получения статуса успешной проверки платежа
        /// </summary>
        public delegate void EventOnComplete(string payId, bool isConfirmed);

        /// <summary>
        /// Событие ошибки в процессе взаимодействия с хоп.Деньги
        /// </summary>
        /// <param name="message">Сообщение об ошибке</param>
        public delegate void EventOnError(string message, bool isCall = false);

        /// <summary>
        /// Событие необходимости перейти на страницу привязки карт
        /// </summary>
        /// <param name="message">Сообщение для пользователя</param>
        public delegate void EventForceStateToCard(string message = null);  //onCard

        /// <summary>
        /// Событие необходимости перейти на страницу платежа
        /// </summary>
        public delegate void EventForceStateToPayment();    //onPayment

        /// <summary>
        /// Событие необходимости перейти на страницу проверки статуса платежа
        /// </summary>
        public delegate void EventForceStateToProcess();  //onProcess

        /// <summary>
        /// Событие необходимости загрузки url в WebView
        /// </summary>
        /// <param name="url">Адрес ресурса</param>
        /// <param name="body">Доп.информация</param>
        public delegate void EventForceWebViewLoadUrl(string url, string body = null, string contentType = null);

        /// <summary>
        /// Событие необходимости остановки загрузки в WebView
        /// </summary>
        public delegate void EventForceWebViewStopLoading();
    }
}
