/*
 * Bottom-anchored dialog that offers to open a map search, call a phone number or cancel. Its
 * texts and two targets come through the constructor and are written to the instance-state bundle.
 * OnCreate reads them back when the fragment is recreated, and OnCreateView builds the buttons
 * from them. The map and phone buttons appear only when their target is non-empty. Tapping either
 * one dismisses the dialog and then raises OnMaps or OnPhone, leaving the actual map search or
 * call to the subscriber.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    public class PopupOpenContactDialog : DialogFragment
    {
        /// <summary>
        /// Button texts and targets. Each is kept across recreation in the instance-state bundle
        /// under its own field name as the key.
        /// </summary>
        private string title;
        private string textBtnMaps;
        private string textBtnPhone;
        private string textBtnCancel;
        private string phone;
        private string mapSearch;

        public delegate void eOnMaps();
        public delegate void eOnPhone();

        /// <summary>
        /// Subscribers are not part of the saved state, so a recreated dialog starts with none and
        /// they must be attached again.
        /// </summary>
        public event eOnMaps OnMaps;
        public event eOnPhone OnPhone;

        public PopupOpenContactDialog(string title, string textBtnMaps, string textBtnPhone, string textBtnCancel, string mapSearch, string phone)
        {
            this.title = title;
            this.textBtnMaps = textBtnMaps;
            this.textBtnPhone = textBtnPhone;
            this.textBtnCancel = textBtnCancel;
            this.mapSearch = mapSearch;
            this.phone = phone;
        }

        /// <summary>
        /// Lets Android recreate the fragment, for example after rotation; the fields are then
        /// filled from the bundle in OnCreate.
        /// </summary>
        public PopupOpenContactDialog()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The bundle is null on first creation, when the constructor has already set the
            // fields.
            if (savedInstanceState != null)
            {
                title = savedInstanceState.GetString(nameof(title));
                textBtnMaps = savedInstanceState.GetString(nameof(textBtnMaps));
                textBtnPhone = savedInstanceState.GetString(nameof(textBtnPhone));
                textBtnCancel = savedInstanceState.GetString(nameof(textBtnCancel));
                phone = savedInstanceState.GetString(nameof(phone));
                mapSearch = savedInstanceState.GetString(nameof(mapSearch));
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // Keys must match the nameof keys read in OnCreate, or restored fields come back null.
            outState.PutString(nameof(title), title);
            outState.PutString(nameof(textBtnMaps), textBtnMaps);
            outState.PutString(nameof(textBtnPhone), textBtnPhone);
            outState.PutString(nameof(textBtnCancel), textBtnCancel);
            outState.PutString(nameof(phone), phone);
            outState.PutString(nameof(mapSearch), mapSearch);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            View rootView = inflater.Inflate(Resource.Layout.frm_popup_open_contact_dialog, container, false);

            TextView tvTitle = rootView.FindViewById<TextView>(Resource.Id.tvTitle);
            Button btnMaps = rootView.FindViewById<Button>(Resource.Id.btnMaps);
            Button btnPhone = rootView.FindViewById<Button>(Resource.Id.btnPhone);
            Button btnCancel = rootView.FindViewById<Button>(Resource.Id.btnCancel);

            Util.SetTextFontBold(btnCancel);
            Util.SetTextFont(tvTitle, btnMaps, btnPhone);

            tvTitle.Text = this.title;

            btnMaps.Text = this.textBtnMaps;
            // A null or empty map search hides the button together with its tvFore companion. The
            // click handler is attached only when the button is visible.
            btnMaps.Visibility = string.IsNullOrEmpty(this.mapSearch) ? ViewStates.Gone : ViewStates.Visible;
            rootView.FindViewById<TextView>(Resource.Id.tvFore).Visibility = btnMaps.Visibility;
            // Dismiss runs before the event, so the dialog is already closing when the subscriber
            // acts.
            if (btnMaps.Visibility == ViewStates.Visible)
                btnMaps.Click += delegate { this.Dismiss(); if (this.OnMaps != null) { this.OnMaps(); } };

            btnPhone.Text = this.textBtnPhone;
            // The same rule applies to the phone number and its tvFive companion.
            btnPhone.Visibility = string.IsNullOrEmpty(this.phone) ? ViewStates.Gone : ViewStates.Visible;
            rootView.FindViewById<TextView>(Resource.Id.tvFive).Visibility = btnPhone.Visibility;
            if (btnPhone.Visibility == ViewStates.Visible)
                btnPhone.Click += delegate { this.Dismiss(); if (this.OnPhone != null) { this.OnPhone(); } };

            btnCancel.Text = this.textBtnCancel;
            // Cancel only dismisses and raises no event.
            btnCancel.Click += delegate { this.Dismiss(); };

            return rootView;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // The no-title feature must be requested before base.OnActivityCreated places the view
            // in the dialog, because Android rejects feature requests once content is set.
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Bottom);
            Dialog.SetCanceledOnTouchOutside(true);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // The layout is set after base.OnStart has shown the dialog, stretching it to screen
            // width at content height.
            Dialog.Window.SetLayout(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
        }
    }
}
