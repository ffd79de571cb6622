/*
 * A centered dialog that asks for a promo code: it shows a title, a text field pre-filled with the
 * given code, an apply button and an optional cancel button. The title, code and cancel text are
 * kept in fields, saved to the Bundle and restored in OnCreate, so a recreated instance shows the
 * same texts. Both buttons close the keyboard and dismiss the dialog. Apply also hands the entered
 * text to OnOk. The dialog is shown through the inherited DialogFragment.Show overloads.
 */
using System;

using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// Ввод промокода
    /// </summary>
    public class PopupPromoCodeDialog : DialogFragment
    {
        /// <summary>
        /// Receives the field's text as typed and never null; nothing here trims or checks it, so
        /// an empty code can arrive.
        /// </summary>
        public delegate void eOnOk(string promoCode);
        public event eOnOk OnOk;

        private string title;
        private string promoCode;
        private string cancelText;

        /// <summary>
        /// promoCode pre-fills the field, and null gives an empty field; a null cancelText hides
        /// the cancel button.
        /// </summary>
        public PopupPromoCodeDialog(string title, string promoCode, string cancelText)
        {
            this.title = title;
            this.promoCode = promoCode;
            this.cancelText = cancelText;
        }

        public PopupPromoCodeDialog()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Null on first creation; the three keys match those written in OnSaveInstanceState.
            if (savedInstanceState != null)
            {
                title = savedInstanceState.GetString(nameof(title));
                promoCode = savedInstanceState.GetString(nameof(promoCode));
                cancelText = savedInstanceState.GetString(nameof(cancelText));
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString(nameof(title), title);
            outState.PutString(nameof(promoCode), promoCode);
            outState.PutString(nameof(cancelText), cancelText);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            var view = inflater.Inflate(Resource.Layout.PopupPromoCodeDialog, container, false);

            var vMain = view.FindViewById<LinearLayout>(Resource.Id.vMain);
            var lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);
            var ePromoCode = view.FindViewById<EditText>(Resource.Id.ePromoCode);
            var btnOk = view.FindViewById<Button>(Resource.Id.btnOk);
            var btnCancel = view.FindViewById<Button>(Resource.Id.btnCancel);

            vMain.ClipToOutline = true;

            Util.SetTextFontBold(lblTitle);
            Util.SetTextFont(ePromoCode, btnOk, btnCancel);
            Util.SetTextColor(AppColor.FormText, lblTitle, ePromoCode);
            Util.SetTextColor(AppColor.Link, btnOk, btnCancel);

            lblTitle.SetText(title);
            ePromoCode.SetHint("Введите промокод");
            ePromoCode.SetText(promoCode ?? string.Empty);
            btnOk.SetText("Применить");
            btnCancel.SetText(cancelText);
            btnCancel.SetVisible(cancelText.IsNotNull(), true);

            btnOk.Click += (sender, e) =>
            {
                // The keyboard opened for the field is closed before the dialog goes away, on both
                // buttons.
                Util.HideKeyboard(Activity);
                Dismiss();
                // The field is read after Dismiss, since the view object still holds its text; a
                // null text becomes an empty string.
                OnOk?.Invoke(ePromoCode.Text ?? string.Empty);
            };
            btnCancel.Click += (sender, e) =>
            {
                Util.HideKeyboard(Activity);
                Dismiss();
            };

            ePromoCode.SetFocus();

            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // Called before the base call for the same reason as in the other popups: feature
            // requests must come before the content is set.
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Center);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // Full width and content height, centered by the gravity set in OnActivityCreated.
            Dialog.Window.SetLayout(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        }
    }
}
