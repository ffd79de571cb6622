/*
 * Shows an about page in a web view inside a tab host. OnCreate styles the status bar and caption,
 * configures the web view and starts loading the configured URL while a progress indicator spins.
 * PageFinished is fed by the custom web view client, or called directly when no URL is configured;
 * it stops the indicator and reveals the web view. Back presses are passed on to the parent tab
 * host.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace DeliveryMobile
{
    [Activity(Label = "О нас", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AboutWebForm : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.frm_member_pattern);

            // A light status-bar background needs dark icons. Above API level 23 the
            // light-status-bar flag provides them; on older levels the bar colour itself is
            // darkened instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            Util.UtilContext = this;

            TextView tvCaption = this.FindViewById<TextView>(Resource.Id.tvCaption);
            wvMain = this.FindViewById<WebView>(Resource.Id.wvMain);
            pbRefresh = this.FindViewById<ImageView>(Resource.Id.pbRefresh);

            pbRefresh.SetColor(AppColor.FormText);

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, tvCaption);
            tvCaption.SetText(!UtilShared.IsNull(string.Empty) ? UtilShared.ToUpper(string.Empty, AppConfig.CaptionTextUpper) : "Northwind Cafe");

            wvMain.SetBackgroundResource(Resource.Color.transparent);
            wvMain.Settings.JavaScriptEnabled = true;
            wvMain.Settings.SetSupportMultipleWindows(false);
            wvMain.Settings.CacheMode = CacheModes.NoCache;
            wvMain.Settings.UseWideViewPort = true;
            // Together with the wide viewport, this tiny initial scale makes the page start zoomed
            // out as far as the web view allows.
            wvMain.SetInitialScale(1);
            wvCustom = new CustomWebViewClient(this.Parent) {IsTracePageStarted = false, IsTracePageFinished = true};
            wvMain.SetWebViewClient(wvCustom);
            // Unsubscribing before subscribing keeps PageFinished attached exactly once to this
            // client.
            wvCustom.PageFinished -= PageFinished;
            wvCustom.PageFinished += PageFinished;

            pbRefresh.StartProgressBar();
            // The web view stays hidden until PageFinished reveals it, so a half-loaded page is
            // not shown.
            wvMain.Visibility = ViewStates.Invisible;
            // Without a URL no page-finished event would ever arrive, so PageFinished is called
            // directly to stop the indicator and show the empty view.
            if(UtilShared.IsNotNull(AppConfig.External.AboutFormUrl))
                wvMain.LoadUrl(AppConfig.External.AboutFormUrl);
            else
                PageFinished(null);
        }

        private void PageFinished(string url)
        {
            // The reveal runs only while the indicator is visible. A later finish event, such as
            // one for a link followed inside the page, does not repeat it.
            if(pbRefresh.Visibility == ViewStates.Visible)
            {
                pbRefresh.StopProgressBar();
                wvMain.Visibility = ViewStates.Visible;
                wvCustom.IsExternalLoad = true;
            }
        }

        private ImageView pbRefresh;
        private WebView wvMain;
        private CustomWebViewClient wvCustom;

        /// <summary>
        /// Back is handed to the parent tab host. If the parent is not a TabHostForm, the press is
        /// ignored.
        /// </summary>
        public override void OnBackPressed()
        {
            (this.Parent as TabHostForm)?.OnBackPressed();
        }
    }
}
