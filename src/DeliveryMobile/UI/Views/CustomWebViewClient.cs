/*
 * Passes WebView page-start and page-finish notifications on as events, each sent only while its
 * Trace flag is set, and can send navigation to another app instead. With IsExternalLoad on, any
 * page start with a URL is stopped and the URL is handed to Util.OpenAppByUrl; the base handler
 * and PageStarted are then skipped.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Webkit;

namespace DeliveryMobile
{
    /// <summary>
    /// WebViewClient с событиями начала и окончания загрузки страницы;
    /// IsExternalLoad - дальнейшие переходы открываются во внешнем браузере
    /// </summary>
    public class CustomWebViewClient : WebViewClient
    {
        public delegate void ePageStarted(string url);
        public event ePageStarted PageStarted;

        public delegate void ePageFinished(string url);
        public event ePageFinished PageFinished;

        public bool IsTracePageStarted { get; set; }
        public bool IsTracePageFinished { get; set; }
        public bool IsExternalLoad { get; set; }

        private readonly Activity context;

        public CustomWebViewClient(Activity context)
        {
            this.context = context;
        }

        public override void OnPageStarted(WebView view, string url, Bitmap favicon)
        {
            // The flag is checked on every start, including the first page, so setting it before
            // the initial load diverts that page too.
            if (IsExternalLoad && UtilShared.IsNotNull(url))
            {
                view.StopLoading();
                // A null activity falls back to Util.UtilContext.
                Util.OpenAppByUrl(url, context ?? Util.UtilContext);
                return;
            }
            base.OnPageStarted(view, url, favicon);
            if (IsTracePageStarted)
                PageStarted?.Invoke(url);
        }

        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            if (IsTracePageFinished)
                PageFinished?.Invoke(url);
        }
    }
}
