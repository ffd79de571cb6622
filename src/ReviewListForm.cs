/*
 * Shows the server's review list and offers a button that opens ReviewForm for writing a review.
 * OnCreate wires the buttons and awaits DownloadReview, which replaces the refresh button with a
 * spinner, fetches the list, rebinds a ReviewListAdapter and restores the buttons in a finally
 * block. The refresh button reruns DownloadReview, and reviewList decides whether the list or the
 * empty label is shown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using DeliveryMobile;

namespace DeliveryMobile
{
    [Activity(Label = "Отзывы", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ReviewListForm : Activity
    {
        public static ReviewListForm self;
        private List<Review> reviewList = null;
        ListView lvReview;
        ImageView btnRefresh;
        ImageView pbRefresh;
        TextView lblEmptyList;

        protected async override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.ReviewListForm);
            // Light status bar backgrounds get dark icons above API 23 and a darkened bar color on
            // older versions.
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
            lvReview = FindViewById<ListView>(Resource.Id.lvReview);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
            var btnWriteReview = FindViewById<Button>(Resource.Id.btnWriteReview);
            pbRefresh.SetColor(AppColor.FormTextListView);
            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnClose);
            Util.SetTextFont(btnWriteReview, lblEmptyList);
            if (AppConfig.CaptionImageBG)
            {
                FindViewById<ImageView>(Resource.Id.ivCaptionBG).Visibility = ViewStates.Visible;
            }
            btnClose.Text = UtilShared.ToUpper("Отзывы", AppConfig.CaptionTextUpper);
            lblEmptyList.Text = "Список отзывов пуст";
            btnWriteReview.Text = "Оставить отзыв".ToUpper();

            btnClose.Click -= btnClose_Click;
            btnClose.Click += btnClose_Click;

            btnRefresh.Click -= btnRefresh_Click;
            btnRefresh.Click += btnRefresh_Click;
            // Added without a prior removal, unlike the other handlers; each tap starts a new
            // ReviewForm on top of this activity.
            btnWriteReview.Click += (sender, e) => StartActivity(new Intent(this, typeof(ReviewForm)));
            await DownloadReview();
            // self is assigned only once the first download has completed.
            self = this;
        }

        /// <summary>
        /// A failed fetch resets reviewList to null, and the adapter is cleared before the check,
        /// so a failed refresh shows the empty label rather than the old reviews.
        /// </summary>
        private async Task DownloadReview()
        {
            StartRefreshAnimation();
            try
            {
                try
                {
                    reviewList = await ApiOtherWorker.GetReviewListAsync();
                }
                catch
                {
                    reviewList = null;
                }
                lvReview.Adapter = null;
                if (reviewList == null)
                {
                    return;
                }
                lvReview.Adapter = new ReviewListAdapter(this, reviewList);
            }
            finally
            {
                StopRefreshAnimation();
            }
        }
        private void StartRefreshAnimation()
        {
            lblEmptyList.Visibility = ViewStates.Gone;
            lvReview.Visibility = ViewStates.Gone;
            btnRefresh.Visibility = ViewStates.Gone;
            pbRefresh.StartProgressBar();
            pbRefresh.Visibility = ViewStates.Visible;
        }
        /// <summary>
        /// Chooses between the list and the empty label from reviewList, so it must run after
        /// reviewList has been updated.
        /// </summary>
        public void StopRefreshAnimation()
        {
            pbRefresh.Visibility = ViewStates.Gone;
            pbRefresh.StopProgressBar();
            btnRefresh.Visibility = ViewStates.Visible;
            lvReview.Visibility = (reviewList == null || reviewList.Count == 0) ? ViewStates.Gone : ViewStates.Visible;
            lblEmptyList.Visibility = (reviewList == null || reviewList.Count == 0) ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Closing defers to the hosting MenuActivityGroup's back handling and does nothing when
        /// the activity has no such parent.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            (Parent as MenuActivityGroup)?.OnBackPressed();
        }
        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            await DownloadReview();
        }
    }
}
