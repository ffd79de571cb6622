/*
 * Shows products in a swipeable pager that ProductForm fills from the launching intent, starting
 * at "paramPosition". On back, it returns the page the user ended on to the caller when that page
 * differs from the starting one. Like the action pages, it listens for Product and Sticker image
 * updates: they are applied at once while visible, and while paused the latest is stored and
 * replayed on resume. It also logs a product-select metric when enabled. It routes to checkout
 * either directly or through login or confirmation forms, depending on authorization settings, and
 * reopens checkout after the login form returns.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;

using AndroidX.ViewPager.Widget;

using Newtonsoft.Json;

namespace DeliveryMobile
{
    [Activity(Label = "Продукт", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ProductPageForm : Activity
    {
        /// <summary>
        /// Static reference to the live instance, set at the end of OnCreate and cleared in
        /// CloseForm.
        /// </summary>
        public static ProductPageForm self;

        ViewPager vPager;

        int position;
        bool isFormVisible;
        bool isUpdateImage;
        TabHostForm.UpdateImageProgress updateImage;

        /// <summary>
        /// Request code for the login form; OnActivityResult uses it to resume the checkout route.
        /// </summary>
        const int REQUEST_CODE_PROFILELOGINFORM = 1;

        void SubscribeEvent()
        {
            UnSubscribeEvent();
            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
            // Visible from creation, so the first OnResumeForm returns early and early images are
            // applied directly.
            isFormVisible = true;
        }

        void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
        }

        void OnResumeForm()
        {
            if (isFormVisible) return;
            isFormVisible = true;

            if (isUpdateImage && (updateImage != null))
            {
                UpdateImage(updateImage.ItemId, updateImage.FileName, updateImage.Kind);
            }
        }

        void OnStopForm()
        {
            isFormVisible = false;
            // Only images that arrive after this pause are replayed, and each at most on one
            // resume.
            updateImage = null;
        }

        void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            // Both product and sticker images are handled, and the kind is passed on so
            // ProductForm.UpdateImage receives it with the id and file name.
            if ((kind == TabHostForm.UpdateImageProgress.KindImage.Product) || (kind == TabHostForm.UpdateImageProgress.KindImage.Sticker))
            {
                if (isFormVisible)
                {
                    RunOnUiThread(new System.Action(() =>
                    {
                        UpdateImage(id, fileName, kind);
                    }));
                }
                else
                {
                    updateImage = new TabHostForm.UpdateImageProgress(kind, id, fileName);
                }
                // True only when the image was stored for replay rather than applied.
                isUpdateImage = !isFormVisible;
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.productHostLayout);
            Window.AddFlags(WindowManagerFlags.TranslucentStatus);
            // Dark status bar icons are used only for a light photo background on API levels above
            // 23, while the bar itself is made transparent on every level.
            if (AppColor.ProductPhotoEmptyBG.IsLight() && (int)Android.OS.Build.VERSION.SdkInt > 23)
            {
                Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
            }
            Window.SetStatusBarColor(Color.Transparent);

            position = Intent.GetIntExtra("paramPosition", 0);
            // Name and code are only passed to the metric event below and may be null.
            string paramName = Intent.GetStringExtra("paramName") ?? null;
            string name = paramName ?? null;
            string paramCode = Intent.GetStringExtra("paramCode") ?? null;
            string code = paramCode ?? null;
            // A missing extra gives 0, and a negative position is clamped to the first page.
            if (position < 0) position = 0;

            vPager = FindViewById<ViewPager>(Resource.Id.productHostPager);
            // Page gap is the configured margin scaled by density, e.g. 8 at density 2.0 gives 16
            // pixels.
            vPager.PageMargin = Convert.ToInt16(AppConfig.ActionCellMarginLeft * ApplicationContext.Resources.DisplayMetrics.Density);
            vPager.Adapter = new ProductForm(this, Intent);
            vPager.SetCurrentItem(position, false);

            SubscribeEvent();

            // The product-select metric is sent only when the bonus system is active and the
            // config flag enables it.
            if ((AppSettings.BonusSystem.IsActive) && (AppConfig.External.MetricaEventListProductSelect))
            {
                Metrica.EventProductSelect(AppSettings.OwnerPhoneFull, name, code);
            }

            self = this;
        }

        /// <summary>
        /// Finds the pager child whose ViewHolder Position matches the selected page and scrolls
        /// its sv back to the top. The scroll is posted to the view's queue rather than run at
        /// once. If no child matches, nothing happens, and if several match, the last one wins.
        /// </summary>
        void VPager_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            ProductForm.ViewHolder holder = null;

            for (int i = 0; i < vPager.ChildCount; i++)
            {
                if (vPager.GetChildAt(i).Tag == null) continue;
                if (!(vPager.GetChildAt(i).Tag is ProductForm.ViewHolder)) continue;
                if (((ProductForm.ViewHolder)vPager.GetChildAt(i).Tag).Position == e.Position)
                {
                    holder = (ProductForm.ViewHolder)vPager.GetChildAt(i).Tag;
                }
            }

            if (holder == null) return;

            holder.sv.Post(new System.Action(() =>
            {
                holder.sv.ScrollTo(0, 0);
            }));
        }

        public void UpdateImage(Guid productId, string fileName, TabHostForm.UpdateImageProgress.KindImage kind)
        {
            ProductForm.UpdateImage(vPager, productId, fileName, kind);
        }

        public override void OnBackPressed()
        {
            // The current page is handed over so the caller can learn where the user stopped.
            CloseForm(vPager.CurrentItem);
        }

        public void CloseForm(int position)
        {
            self = null;

            // A result is set only when the page changed. For example, opened at 3 and closed at 5
            // returns Ok with paramPosition 5, and closing at 3 sets no result.
            if (this.position != position)
            {
                Intent resultIntent = new Intent();
                resultIntent.PutExtra("paramPosition", position);
                SetResult(Result.Ok, resultIntent);
            }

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
            UnSubscribeEvent();
            base.OnDestroy();
        }

        public void ShowOrderCheckoutForm()
        {
            Intent Intent;
            // When authorization is required and the bonus system is not active, the user goes to
            // login instead of checkout. A known customer id opens the confirmation form with the
            // owner phone and push activation. Without one, the login form is opened for a result
            // that OnActivityResult handles.
            if ((AppSettings.BonusSystem.IsActive == false) && (AppConfig.External.OrderSendAuthorizationRequired))
            {
                if (AppSettings.BonusSystem.CustomerId != Guid.Empty)
                {
                    Intent = new Intent(this, typeof(ProfileLoginConfirmForm));
                    Intent.PutExtra("paramUserPhone", AppSettings.OwnerPhoneFull);
                    Intent.PutExtra("paramActivationType", (int)ApiDeliveryWorker.Bonus.ActivationType.Push);
                    Intent.PutExtra("paramIsActivationSend", true);
                    StartActivity(Intent, Android.App.ActivityOptions.MakeCustomAnimation(this, Resource.Animation.slide_in_right, Resource.Animation.slide_in_left_a).ToBundle());
                    OverridePendingTransition(Resource.Animation.slide_in_right, 0);
                }
                else
                {
                    Intent = new Intent(this, typeof(ProfileLoginForm));
                    StartActivityForResult(Intent, REQUEST_CODE_PROFILELOGINFORM);
                }
                return;
            }

            Intent = new Intent(this, typeof(OrderCheckoutForm));
            Intent.PutExtra("paramIsSelfServiceMarker", false);
            // Checkout gets the current basket total as a double and is marked as not
            // self-service.
            Intent.PutExtra("paramSum", Convert.ToDouble(DatabaseHelper.GetBasketSum()));
            // Each change-basket product from the launching intent is forwarded, re-serialized,
            // only when it deserializes to a non-null object.
            Product changeBasketProductFirst = JsonConvert.DeserializeObject<Product>(this.Intent.GetStringExtra("paramChangeBasketProductFirst") ?? String.Empty);
            Product changeBasketProductSecond = JsonConvert.DeserializeObject<Product>(this.Intent.GetStringExtra("paramChangeBasketProductSecond") ?? String.Empty);
            if (changeBasketProductFirst != null)
            {
                Intent.PutExtra("paramChangeBasketProductFirst", JsonConvert.SerializeObject(changeBasketProductFirst));
            }
            if (changeBasketProductSecond != null)
            {
                Intent.PutExtra("paramChangeBasketProductSecond", JsonConvert.SerializeObject(changeBasketProductSecond));
            }

            // Request code 0 has no case in OnActivityResult, so the checkout's result is not
            // acted on here.
            StartActivityForResult(Intent, 0);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            switch (requestCode)
            {
                case REQUEST_CODE_PROFILELOGINFORM:
                    // After login, checkout is retried unless authorization is still required with
                    // an inactive bonus system, in which case ShowOrderCheckoutForm would only
                    // route back to login.
                    if ((AppConfig.External.OrderSendAuthorizationRequired) && (!AppSettings.BonusSystem.IsActive)) break;

                    ShowOrderCheckoutForm();
                    break;
            }
        }
    }
}
