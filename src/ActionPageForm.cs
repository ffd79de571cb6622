/*
 * Shows marketing action pages in a swipeable pager that ActionForm fills from the launching
 * intent, opening at the "paramPosition" extra. It listens to AppDelegate.Sender.OnUpdateImage for
 * MarketingAction images. While the form is visible, an image is applied at once on the UI thread.
 * While it is paused, the latest image is stored and applied on the next resume. The event handler
 * and the lifecycle callbacks share isFormVisible, isUpdateImage and updateImage, and a static
 * self reference is set at the end of OnCreate and cleared by CloseForm.
 */
using System;

using Android.App;
using Android.OS;
using Android.Views;

using AndroidX.ViewPager.Widget;

namespace DeliveryMobile
{
    [Activity(Label = "Акция", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ActionPageForm : Activity
    {
        /// <summary>
        /// Static reference to the live instance, assigned as the last step of OnCreate and set
        /// back to null in CloseForm.
        /// </summary>
        public static ActionPageForm self;

        int position;
        ViewPager vPager;

        bool isFormVisible;
        bool isUpdateImage;
        TabHostForm.UpdateImageProgress updateImage;

        void SubscribeEvent()
        {
            // Detaching first means a repeated call leaves the handler attached only once.
            UnSubscribeEvent();
            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
            // Starting as visible lets images that arrive before the first OnResume be applied
            // directly, and makes that first OnResumeForm return early.
            isFormVisible = true;
        }

        void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
        }

        void OnResumeForm()
        {
            // Acts only on the change from paused to visible, so a resume after OnCreate does
            // nothing here.
            if (isFormVisible) return;
            isFormVisible = true;

            if (isUpdateImage && (updateImage != null))
            {
                UpdateImage(updateImage.ItemId, updateImage.FileName);
            }
        }

        void OnStopForm()
        {
            isFormVisible = false;
            // Clearing on pause means a stored image is replayed on at most one resume; only
            // images that arrive while paused are kept.
            updateImage = null;
        }

        void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            if (kind == TabHostForm.UpdateImageProgress.KindImage.MarketingAction)
            {
                if (isFormVisible)
                {
                    // UpdateImage touches the pager's views, so it is run on the UI thread.
                    RunOnUiThread(new System.Action(() =>
                    {
                        UpdateImage(id, fileName);
                    }));
                }
                else
                {
                    updateImage = new TabHostForm.UpdateImageProgress(kind, id, fileName);
                }

                // True only when the image was stored rather than applied, which is what
                // OnResumeForm checks before replaying.
                isUpdateImage = !isFormVisible;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.productHostLayout);
            Window.AddFlags(WindowManagerFlags.TranslucentStatus);
            if (AppColor.ProductPhotoEmptyBG.IsLight())
            {
                // With a light photo background, API levels above 23 get dark status bar icons;
                // older levels darken the status bar colour instead.
                if ((int)Android.OS.Build.VERSION.SdkInt > 23)
                {
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    Window.SetStatusBarColor(AppColor.StatusBarBG.DarkenColor());
                }
            }

            position = Intent.GetIntExtra("paramPosition", 0);
            // A missing extra gives 0, and a negative one is clamped to the first page.
            if (position < 0) position = 0;

            vPager = FindViewById<ViewPager>(Resource.Id.productHostPager);
            // The configured margin is scaled by screen density and rounded, e.g. 8 at density 2.0
            // gives a 16 pixel gap between pages.
            vPager.PageMargin = Convert.ToInt16(AppConfig.ActionCellMarginLeft * ApplicationContext.Resources.DisplayMetrics.Density);
            vPager.Adapter = new ActionForm(this, Intent);
            // false jumps straight to the page without a scroll animation.
            vPager.SetCurrentItem(position, false);

            SubscribeEvent();

            self = this;
        }

        public void UpdateImage(Guid actionId, string fileName)
        {
            ActionForm.UpdateImage(vPager, actionId, fileName);
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(0, Resource.Animation.slide_out_right);
        }

        public void CloseForm()
        {
            self = null;

            Finish();
            OverridePendingTransition(0, Resource.Animation.slide_out_right);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                vPager?.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnResume()
        {
            base.OnResume();
            OnResumeForm();
        }

        protected override void OnPause()
        {
            base.OnPause();
            OnStopForm();
        }

        protected override void OnDestroy()
        {
            // Removing the handler stops the event source from calling into, and holding a
            // reference to, a destroyed activity.
            UnSubscribeEvent();
            base.OnDestroy();
        }
    }
}
