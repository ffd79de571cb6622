/*
 * Shows a portrait screen where the user picks a one-to-five star rating and types feedback text,
 * then sends both to the delivery API. OnCreate reads an optional title and description from the
 * launching intent, wires the controls, applies the configured default rating and opens the
 * keyboard. The star handlers and SetRate share the rate field: handlers change it and SetRate
 * redraws the stars from it. On send, the text is checked, connectivity is checked and the busy
 * overlay is shown around the async API call. A successful send returns Result.Ok with the chosen
 * rate to the caller and closes the screen.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    [Activity(Label = "Оставить отзыв", ScreenOrientation = ScreenOrientation.Portrait)]
    public class ReviewForm : Activity
    {
        #region Controls

        private RelativeLayout vBusy = null;
        private ImageView pbBusy = null;
        private LinearLayout svBaseContent = null;
        private EditText eText = null;

        private ImageView imgRate1 = null;
        private ImageView imgRate2 = null;
        private ImageView imgRate3 = null;
        private ImageView imgRate4 = null;
        private ImageView imgRate5 = null;

        #endregion

        #region Params

        /// <summary>
        /// Optional text from the intent's paramDescription extra; when non-empty it is shown above
        /// the form and prefixed to the review text on send.
        /// </summary>
        private string description = string.Empty;
        /// <summary>
        /// Current star count; the star handlers keep it within 0 to 5, but the configured default
        /// is assigned as-is.
        /// </summary>
        private int rate = 0;

        #endregion

        #region Base

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.dlg_review);

            if (Util.IsLight(AppColor.StatusBarBG))
            {
                // Above API 23 the light status bar flag makes the system icons dark so they stay
                // readable on a light background; on older versions the background colour itself
                // is darkened instead.
                if ((int)Android.OS.Build.VERSION.SdkInt > 23)
                {
                    this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.LightStatusBar);
                }    
                else
                {
                     this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }

            // Util's shared context is pointed at this activity before the Util calls below.
            Util.UtilContext = this;

            string paramTitle = string.Empty;
            // A missing extra or a read failure both fall back to an empty string, so the IsNull
            // check below can supply the default caption.
            try
            {
                paramTitle = this.Intent.GetStringExtra("paramTitle") ?? string.Empty;
            }
            catch
            {
                paramTitle = string.Empty;
            };

            if (UtilShared.IsNull(paramTitle))
            {
                paramTitle = UtilShared.ToUpper("Оставить отзыв", AppConfig.CaptionTextUpper);
            };


            this.description = string.Empty;
            try
            {
                this.description = this.Intent.GetStringExtra("paramDescription") ?? string.Empty;
            }
            catch
            {
                this.description = string.Empty;
            };


            var btnClose = FindViewById<ImageButton>(Resource.Id.btnClose);
            var tvCaption = FindViewById<TextView>(Resource.Id.tvCaption);
            var tvDescription = FindViewById<TextView>(Resource.Id.tvDescription);
            this.eText = FindViewById<EditText>(Resource.Id.eText);
            var lblRate = FindViewById<TextView>(Resource.Id.lblRate);
            this.imgRate1 = FindViewById<ImageView>(Resource.Id.imgRate1);
            this.imgRate2 = FindViewById<ImageView>(Resource.Id.imgRate2);
            this.imgRate3 = FindViewById<ImageView>(Resource.Id.imgRate3);
            this.imgRate4 = FindViewById<ImageView>(Resource.Id.imgRate4);
            this.imgRate5 = FindViewById<ImageView>(Resource.Id.imgRate5);

            var tvLabel = FindViewById<TextView>(Resource.Id.tvLabel);
            this.vBusy = FindViewById<RelativeLayout>(Resource.Id.pBusy);
            this.pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);

            var btnConfirm = FindViewById<Button>(Resource.Id.btnConfirm);

            this.svBaseContent = FindViewById<LinearLayout>(Resource.Id.svBaseContent);

            this.pbBusy.SetColor(AppColor.FormText);

            this.svBaseContent.Click -= delegate
            {
                Util.HideKeyboard(this);
                if (this.svBaseContent.FindFocus() != null)
                    this.svBaseContent.FindFocus().ClearFocus();
            };
            this.svBaseContent.Click += delegate
            {
                Util.HideKeyboard(this);
                if (this.svBaseContent.FindFocus() != null)
                    this.svBaseContent.FindFocus().ClearFocus();
            };
            btnClose.Click -= delegate
            {
                this.Finish();
            };
            btnClose.Click += delegate
            {
                this.Finish();
            };

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, tvCaption);
            Util.SetTextFontBold(lblRate);
            Util.SetTextFont(AppConfig.FieldCaptionTextBold, tvLabel);
            Util.SetTextFont(this.eText, btnConfirm);

            // Clicking star n sets the rating to n, except that clicking the star that is already
            // the top filled one lowers it by one. Example: with rate 3, clicking star 3 gives 2
            // and clicking star 5 gives 5; with rate 1, clicking star 1 clears all stars.
            this.imgRate1.Click += delegate (object a, EventArgs b)
            {
                this.rate = this.rate == 1 ? 0 : 1;
                this.SetRate();
            };

            this.imgRate2.Click += delegate (object a, EventArgs b)
            {
                this.rate = this.rate == 2 ? 1 : 2;
                this.SetRate();
            };

            this.imgRate3.Click += delegate (object a, EventArgs b)
            {
                this.rate = this.rate == 3 ? 2 : 3;
                this.SetRate();
            };

            this.imgRate4.Click += delegate (object a, EventArgs b)
            {
                this.rate = this.rate == 4 ? 3 : 4;
                this.SetRate();
            };

            this.imgRate5.Click += delegate (object a, EventArgs b)
            {
                this.rate = this.rate == 5 ? 4 : 5;
                this.SetRate();
            };


            tvCaption.SetText(paramTitle);
            lblRate.Text = "Оценка";
            tvLabel.Text = UtilShared.ToUpper("Текст отзыва", AppConfig.FieldCaptionTextUpper);
            this.eText.Hint = "Текст...";
            btnConfirm.Text = "Отправить".ToUpper();

            // The description view is shown only when a description was passed in.
            tvDescription.SetVisible(UtilShared.IsNotNull(description));
            tvDescription.SetText(this.description);

            // Removing the handler before adding it keeps this code from subscribing btnSend_Click
            // more than once to the same button.
            btnConfirm.Click -= btnSend_Click;
            btnConfirm.Click += btnSend_Click;

            // The starting rating comes from configuration and is drawn straight away; a value
            // above 5 fills every star and 0 or below leaves them all empty.
            this.rate = AppConfig.External.FeedbackRankDefault;
            this.SetRate();

            // show keyboard
            this.eText.RequestFocus();
            Util.ShowKeyboard(this);

            // The overlay is hidden here so the form starts interactive.
            this.HideBusy();
        }


        async void btnSend_Click(object sender, EventArgs e)
        {
            // Whitespace-only text counts as empty: the user is told and focus goes back to the
            // text field, and nothing is sent.
            if (string.IsNullOrEmpty(this.eText.Text.Trim()))
            {
                Util.ToastShow("Необходимо ввести текст отзыва", 0, this);
                this.eText.RequestFocus();
                return;
            };
            if (!Util.IsOnline(this))
            {
                Util.ToastShow("Отсутствует подключение", 0, this);
                return;
            }
            // The overlay is shown before the call, and the finally block always hides it,
            // including after the success return.
            this.ShowBusy();
            try
            {
                Util.HideKeyboard(this);
                // The sent text combines description and review. Example: description "Order 12"
                // and text "All fine" become "Order 12. All fine".
                string tags = this.eText.Text;
                if (UtilShared.IsNotNull(this.description))
                {
                    tags = string.Format("{0}. {1}", this.description, tags);
                };
                bool success = true;
                // Any exception from the API call is treated the same as a false result, so the
                // user sees the failure message instead of a crash.
                try
                {
                    success = await ApiDeliveryWorker.SendReviewAsync
                    (
                         AppSettings.OwnerPhoneFull,
                         AppSettings.OwnerName,
                         this.rate,
                         tags
                    );
                }
                catch
                {
                    success = false;
                };
                if (success)
                {
                    Util.ToastShow("Ваш отзыв принят. Спасибо", 0, this);
                    // The caller receives the submitted rating in the paramRate extra along with
                    // Result.Ok.
                    SetResult(Result.Ok, new Intent().PutExtra("paramRate", rate));
                    this.Finish();
                    return;
                }
                else
                {
                    // On failure the form stays open with the text and rating kept, so the user
                    // can try sending again.
                    Util.ToastShow("Не удалось отправить отзыв. Попробуйте повторить позднее", 0, this);
                };
            }
            finally
            {
                this.HideBusy();
            };
        }


        /// <summary>
        /// Star i shows as full when rate is at least i and as empty otherwise. Example: rate 3
        /// fills stars 1 to 3 and leaves stars 4 and 5 empty.
        /// </summary>
        private void SetRate()
        {
            this.imgRate1.SetImageResource(this.rate < 1 ? Resource.Drawable.rate_empty_64 : Resource.Drawable.rate_full_64);
            this.imgRate2.SetImageResource(this.rate < 2 ? Resource.Drawable.rate_empty_64 : Resource.Drawable.rate_full_64);
            this.imgRate3.SetImageResource(this.rate < 3 ? Resource.Drawable.rate_empty_64 : Resource.Drawable.rate_full_64);
            this.imgRate4.SetImageResource(this.rate < 4 ? Resource.Drawable.rate_empty_64 : Resource.Drawable.rate_full_64);
            this.imgRate5.SetImageResource(this.rate < 5 ? Resource.Drawable.rate_empty_64 : Resource.Drawable.rate_full_64);
        }


        /// <summary>
        /// Shows the overlay and starts the animation on its indicator image; HideBusy reverses
        /// both steps in the opposite order.
        /// </summary>
        private void ShowBusy()
        {
            this.vBusy.SetVisible(true);
            this.pbBusy.StartProgressBar();
        }
        private void HideBusy()
        {
            this.pbBusy.StopProgressBar();
            this.vBusy.SetHidden();
        }

        /// <summary>
        /// Finishes the activity with no enter animation and a fade-out on exit.
        /// </summary>
        private void CloseForm()
        {
            this.Finish();
            OverridePendingTransition(0, Resource.Animation.abc_fade_out);
        }

        /// <summary>
        /// The back button closes the screen with the same fade-out as CloseForm.
        /// </summary>
        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(0, Resource.Animation.abc_fade_out);
        }
        #endregion
    }
}
