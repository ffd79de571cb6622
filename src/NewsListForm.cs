/*
 * Shows a news list fetched from the server, opens an item's link in an external viewer on tap,
 * and then fills in missing thumbnails in the background. OnCreate wires the buttons and awaits
 * DownloadNews, which swaps the refresh button for a spinner, fetches the list, binds a
 * NewsListAdapter and hands off to LoadNewsImage. LoadNewsImage downloads uncached images one at a
 * time into DatabaseHelper under the "news" category and updates only rows that are on screen. The
 * refresh button reruns the same path, and newsList is the state shared by the adapter, the click
 * handler and the image loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using DeliveryMobile;
using Newtonsoft.Json;
using Square.Picasso;

namespace DeliveryMobile
{
    [Activity(Label = "Новости", ScreenOrientation = ScreenOrientation.Portrait)]
    public class NewsListForm : Activity
    {
        /// <summary>
        /// Set only after the first download in OnCreate finishes, so it keeps its previous value
        /// while the initial fetch is in progress.
        /// </summary>
        public static NewsListForm self;
        private List<News> newsList = null;
        ListView lvNews;
        ImageView btnRefresh;
        ImageView pbRefresh;
        ImageView pbStatus;
        TextView lblEmptyList;
        /// <summary>
        /// Guard that ignores further taps for 1.5 seconds after one is handled, so a double tap
        /// does not open the link twice.
        /// </summary>
        bool clickItem = false;

        protected async override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.NewsListForm);
            // When the status bar background is light, API levels above 23 switch to dark status
            // bar icons, while older versions darken the bar color so light icons stay readable.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                {
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }
            Util.UtilContext = this;
            var btnClose = FindViewById<Button>(Resource.Id.btnClose);
            btnRefresh = FindViewById<ImageView>(Resource.Id.btnRefresh);
            pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
            pbStatus = FindViewById<ImageView>(Resource.Id.pbStatus);
            lvNews = FindViewById<ListView>(Resource.Id.lvNews);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
            pbRefresh.SetColor(AppColor.FormTextListView);
            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnClose);
            Util.SetTextFont(lblEmptyList);
            if (AppConfig.CaptionImageBG)
            {
                FindViewById<ImageView>(Resource.Id.ivCaptionBG).Visibility = ViewStates.Visible;
            }
            btnClose.Text = UtilShared.ToUpper("Новости", AppConfig.CaptionTextUpper);
            lblEmptyList.Text = "Список новостей пуст";

            // Removing before adding keeps a single subscription even if this code runs again on
            // the same view.
            btnClose.Click -= btnClose_Click;
            btnClose.Click += btnClose_Click;

            btnRefresh.Click -= btnRefresh_Click;
            btnRefresh.Click += btnRefresh_Click;
            // The image status spinner stays hidden until LoadNewsImage starts after a successful
            // fetch.
            pbStatus.Visibility = ViewStates.Gone;
            pbStatus.StopProgressBar();
            await DownloadNews();
            self = this;
        }

        /// <summary>
        /// The finally block stops the spinner even when the fetch yields null; in that case the
        /// method returns early and LoadNewsImage is skipped.
        /// </summary>
        private async Task DownloadNews()
        {
            StartRefreshAnimation();
            try
            {
                try
                {
                    // A failed fetch is swallowed and leaves newsList at whatever it held before,
                    // so after an earlier success the list is rebuilt from the previous items.
                    newsList = await ApiOtherWorker.GetNewsListAsync();
                }
                catch
                {

                }
                if (newsList == null)
                {
                    return;
                }
                lvNews.Adapter = new NewsListAdapter(this, newsList);
                lvNews.ItemClick -= new EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
                lvNews.ItemClick += new EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
            }
            finally
            {
                StopRefreshAnimation();
            }
            // Not awaited: image loading carries on after DownloadNews returns, and the refresh
            // button stays hidden until it finishes.
            LoadNewsImage();
        }
        /// <summary>
        /// Hides both the list and the empty label while loading, so neither shows stale content
        /// under the spinner.
        /// </summary>
        private void StartRefreshAnimation()
        {
            lblEmptyList.Visibility = ViewStates.Gone;
            lvNews.Visibility = ViewStates.Gone;
            pbRefresh.StartProgressBar();
            btnRefresh.Visibility = ViewStates.Gone;
        }
        private void StopRefreshAnimation()
        {
            pbRefresh.StopProgressBar();
            btnRefresh.Visibility = ViewStates.Visible;
            // A null or empty list shows only the empty-list label; any items show only the list.
            lvNews.Visibility = (newsList == null || newsList.Count == 0) ? ViewStates.Gone : ViewStates.Visible;
            lblEmptyList.Visibility = (newsList == null || newsList.Count == 0) ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// The flag is cleared in finally, so a tap whose handling throws still unlocks after the
        /// delay.
        /// </summary>
        private async void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (clickItem)
            {
                return;
            }
            clickItem = true;
            try
            {
                var item = newsList[e.Position];
                OpenNews(item.FullUrl, item.Name);
            }
            finally
            {
                await Task.Delay(1500);
                clickItem = false;
            }
        }
        /// <summary>
        /// Null or empty URLs are ignored; a link that cannot be parsed or that no activity can
        /// view shows a short toast instead.
        /// </summary>
        private void OpenNews(string url, string name)
        {
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    Android.Net.Uri uri = Android.Net.Uri.Parse(url);
                    Intent intent = new Intent(Intent.ActionView, uri);
                    StartActivity(intent);
                }
                catch
                {
                    Util.ToastShow("Не удается открыть ссылку", 0, this);
                }
            }
        }

        /// <summary>
        /// Hides the refresh button and shows the status spinner for the whole loop, restoring both
        /// in finally even if the loop throws.
        /// </summary>
        private async void LoadNewsImage()
        {
            pbStatus.StartProgressBar();
            pbStatus.Visibility = ViewStates.Visible;
            btnRefresh.Visibility = ViewStates.Gone;
            try
            {
                for (int i = 0; i < newsList.Count; i++)
                {
                    if (newsList[i].IsImageExist)
                    {
                        // Items whose image is already in the local photo store are skipped, so
                        // only missing images are downloaded; a failed download or save moves on
                        // to the next item.
                        if (!DatabaseHelper.CheckPhoto("news", newsList[i].ImageId.Value))
                        {
                            byte[] bts;
                            try
                            {
                                bts = await UtilShared.GetImage(newsList[i].ImageUrl, newsList[i].Name);
                            }
                            catch
                            {
                                continue;
                            }
                            if (bts != null)
                            {
                                try
                                {
                                    await DatabaseHelper.AddImageAsync("news", newsList[i].ImageId.Value, newsList[i].ImageUrl, string.Empty, bts, AppSettings.ImageSizeSmall, false);
                                }
                                catch
                                {
                                    continue;
                                }
                                // ListView keeps child views only for visible rows, so the index
                                // is offset by the first visible position; with row 3 at the top,
                                // item 5 is child 2, and off-screen items get null and are not
                                // updated.
                                var v = lvNews.GetChildAt(i - lvNews.FirstVisiblePosition);
                                if (v != null)
                                {
                                    string fileName = DatabaseHelper.GetPhotoFileName("news", newsList[i].ImageId.Value, AppSettings.ImageSizeFull);
                                    ProductListAdapter.LoadImage(v.FindViewById<ImageView>(Resource.Id.imgPhoto), fileName, -1, -1);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                pbStatus.Visibility = ViewStates.Gone;
                pbStatus.StopProgressBar();
                btnRefresh.Visibility = ViewStates.Visible;
            }
            try
            {
                // Passes the ImageId of every current item that has one, as strings, to
                // DeletePhotoAsync for the "news" category; any exception is ignored.
                DatabaseHelper.DeletePhotoAsync("news", newsList.Where(n => n.ImageId.HasValue).Select(x => x.ImageId.ToString()).ToList());
            }
            catch { }
        }
        /// <summary>
        /// Downloads one image and stores it at small size under the given id, returning the Bitmap
        /// from AddImageAsync, or null when either the download or the save fails.
        /// </summary>
        private async Task<Bitmap> DownloadImageAsync(string url, Guid id)
        {
            byte[] bts;
            try
            {
                bts = await UtilShared.GetImage(url, "Изображение новости");
            }
            catch
            {
                bts = null;
            }
            if (bts != null)
            {
                try
                {
                    return (await DatabaseHelper.AddImageAsync("news", id, url, string.Empty, bts, AppSettings.ImageSizeSmall, false));
                }
                catch
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Closing defers to the hosting MenuActivityGroup's back handling; when the activity is
        /// not hosted in one, the tap does nothing.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            (Parent as MenuActivityGroup)?.OnBackPressed();
        }
        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            await DownloadNews();
        }
    }
}
