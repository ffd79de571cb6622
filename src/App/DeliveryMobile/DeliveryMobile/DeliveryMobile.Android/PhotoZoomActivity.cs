/*
 * Full-screen photo viewer: it loads the full-size image named by the paramPhotoFileName extra
 * from local storage into a PhotoView with pinch zoom. A close button finishes the activity with a
 * slide-out animation.
 */
using System;
using Android;
using Android.App;
using Android.Content.PM;
using Android.Widget;
using Android.OS;
using ImageViews.Photo;
using ImageViews.Photo.Attacher;

namespace DeliveryMobile
{
    [Activity(Label = "Photo", ScreenOrientation = ScreenOrientation.Portrait)]
    public class PhotoZoomActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_photozoom);

            // A translucent status bar lets the photo background extend under it.
            Window.AddFlags(Android.Views.WindowManagerFlags.TranslucentStatus);

            //Тёмные значки строки состояния
            if (Util.IsLight(AppColor.PhotoFullscreenBG) == false && Build.VERSION.SdkInt > Android.OS.BuildVersionCodes.M)
            {
                // This flag is applied only on API levels above M (23), that is, 24 and later.
                Window.DecorView.SystemUiVisibility = (Android.Views.StatusBarVisibility)Android.Views.SystemUiFlags.LightStatusBar;
            }


            ImageButton btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
            PhotoView imgPhoto = FindViewById<PhotoView>(Resource.Id.imgPhoto);


            //Закрытие формы
            void btnClose_Click(object sender, EventArgs e)
            {
                // Finish comes first; the transition override then plays no enter animation (0)
                // and slides this screen out to the top.
                Finish();
                OverridePendingTransition(0, Resource.Animation.activity_slide_from_top_hide);
            }

            btnClose.Click -= new EventHandler(btnClose_Click);
            btnClose.Click += new EventHandler(btnClose_Click);

            if (Util.IsTransparent(AppColor.BackButtonProductText) == false)
            {
                btnClose.SetColor(AppColor.BackButtonProductText);
            }

            //Отобразить фотографию
            string photoFile = Intent.GetStringExtra("paramPhotoFileName") ?? null;

            // With no file name, or with no stored photo below, the activity stays open with an
            // empty view, and the close button still works.
            if (photoFile == null)
            {
                return;
            }

            // Asks for the ImageSizeFull variant, not a thumbnail.
            var photoData = DatabaseHelper.GetPhoto(photoFile, AppSettings.ImageSizeFull);

            if (photoData == null)
            {
                return;
            }

            imgPhoto.SetImageBitmap(photoData);

            // Zoom is limited to between the fitted size and four times that size.
            imgPhoto.MinimumScale = 1;
            imgPhoto.MaximumScale = 4;
        }
    }
}
