/*
 * HttpClient over a new HttpClientHandler with a fixed timeout. The millisecond constructor turns
 * zero or negative values into 60 seconds, so 0 becomes 60000 ms.
 */
using System;
using System.Net.Http;

namespace DeliveryMobile
{
    /// <summary>
    /// HttpClient приложения с заданным таймаутом
    /// </summary>
    public class HttpClientCustom : HttpClient
    {
        public HttpClientCustom(int timeoutMs) : this(TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 60 * 1000))
        {
        }

        public HttpClientCustom(TimeSpan timeout) : base(new HttpClientHandler())
        {
            Timeout = timeout;
        }
    }
}
