/*
 * Shows a centered popup with an optional title, message and up to three buttons, and reports the
 * pressed button through parameterless events. The constructor stores the texts, and
 * OnSaveInstanceState and OnCreate carry them through the Bundle so that a recreated instance gets
 * them back. OnCreateView inflates the layout and picks one of two button rows depending on
 * otherText. Each button handler dismisses the dialog and then raises its event. OnActivityCreated
 * styles the dialog window before the base call, and OnStart sizes it.
 */
using System;

using Android.App;
using Android.OS;
using Android.Graphics.Drawables;
using Android.Graphics;

using Android.Widget;
using Android.Views;
using DeliveryMobile;

namespace DeliveryMobile
{
    /// <summary>
    /// Only the five strings survive recreation. Event subscriptions belong to the instance, so a
    /// recreated dialog has none until they are attached again.
    /// </summary>
    public class PopupSimpleDialog : DialogFragment
    {
        public delegate void eOnOther();
        public event eOnOther OtherClick;

        public delegate void eOnCancel();
        public event eOnCancel CancelClick;

        public delegate void eOnOk();
        public event eOnOk OkClick;

        string title;
        string message;
        string otherText;
        string cancelText;
        string okText;

        /// <summary>
        /// Every text is optional, and a null text hides the view that would show it.
        /// </summary>
        public PopupSimpleDialog(
            string title = null,
            string message = null,
            string okText = null,
            string cancelText = null,
            string otherText = null)
        {
            this.title = title;
            this.message = message;
            this.okText = okText;
            this.cancelText = cancelText;
            this.otherText = otherText;
        }

        /// <summary>
        /// Android recreates fragments through this constructor, so in that case the texts come
        /// from the Bundle read in OnCreate.
        /// </summary>
        public PopupSimpleDialog()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The Bundle is non-null only on recreation. Its keys are the field names through
            // nameof and must match the ones written in OnSaveInstanceState.
            if (savedInstanceState != null)
            {
                title = savedInstanceState.GetString(nameof(title));
                message = savedInstanceState.GetString(nameof(message));
                okText = savedInstanceState.GetString(nameof(okText));
                cancelText = savedInstanceState.GetString(nameof(cancelText));
                otherText = savedInstanceState.GetString(nameof(otherText));
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString(nameof(title), title);
            outState.PutString(nameof(message), message);
            outState.PutString(nameof(okText), okText);
            outState.PutString(nameof(cancelText), cancelText);
            outState.PutString(nameof(otherText), otherText);
        }

        public void Show(object context)
        {
            // With a null context the ?. yields null and nothing is shown. The dialog is added
            // with an empty tag.
            if (((Activity)context)?.FragmentManager != null)
            {
                Show(((Activity)context).FragmentManager.BeginTransaction(), string.Empty);
            }
        }
        
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);
            var v = inflater.Inflate(Resource.Layout.popup_simple_dialog, container, false);
           
            var llBg = v.FindViewById<LinearLayout>(Resource.Id.llBg);
            var txtTitle = v.FindViewById<TextView>(Resource.Id.txtTitle);
            var txtMessage = v.FindViewById<TextView>(Resource.Id.txtMessage);
            var llButtonOkCancel = v.FindViewById<LinearLayout>(Resource.Id.llButtonOkCancel);
            var btnCancel = v.FindViewById<Button>(Resource.Id.btnCancel);
            var btnOk = v.FindViewById<Button>(Resource.Id.btnOk);

            var llButtonOtherOkCancel = v.FindViewById<LinearLayout>(Resource.Id.llButtonOtherOkCancel);
            var vLineOther = v.FindViewById<TextView>(Resource.Id.vLineOther);
            var btnOther = v.FindViewById<Button>(Resource.Id.btnOther);
            var vLineCancel = v.FindViewById<TextView>(Resource.Id.vLineCancel);
            var btnOtherCancel = v.FindViewById<Button>(Resource.Id.btnOtherCancel);
            var btnOtherOk = v.FindViewById<Button>(Resource.Id.btnOtherOk);
            var vLineOk = v.FindViewById<TextView>(Resource.Id.vLineOk);

            Util.SetTextFontBold(txtTitle);
            Util.SetTextFont(txtMessage, btnCancel, btnOk, btnOther, btnOtherCancel, btnOtherOk);

            // Clips the children to the outline of the background, so they don't draw past its
            // shape.
            llBg.ClipToOutline = true;

            txtTitle.Text = title;
            txtMessage.Text = message;

            txtTitle.SetVisible(!title.IsNull());
            txtMessage.SetVisible(!message.IsNull());

            // Without otherText the two-button row is used. Otherwise the three-button row with
            // separator lines is used. For example, with otherText null, okText "OK" and
            // cancelText null, only the OK button of the first row appears.
            if (otherText.IsNull())
            {
                llButtonOkCancel.SetVisible(true);
                llButtonOtherOkCancel.SetHidden();

                btnCancel.Text = cancelText;
                btnOk.Text = okText;

                // Removing the handler before adding it keeps a single subscription if this code
                // runs again on the same button.
                btnCancel.Click -= btnCancel_Click;
                btnCancel.Click += btnCancel_Click;

                btnOk.Click -= btnOk_Click;
                btnOk.Click += btnOk_Click;

                btnOk.SetVisible(okText.IsNotNull());
                btnCancel.SetVisible(cancelText.IsNotNull());
            }
            else
            {
                llButtonOtherOkCancel.SetVisible(true);
                llButtonOkCancel.SetHidden();

                btnOther.Text = otherText;
                btnOtherCancel.Text = cancelText;
                btnOtherOk.Text = okText;

                btnOther.SetVisible(!otherText.IsNull());

                // Each separator line follows the visibility of its button, so no line stands next
                // to a hidden button.
                vLineOther.SetVisible(btnOther.IsVisible());
                btnOtherCancel.SetVisible(!cancelText.IsNull());
                vLineCancel.SetVisible(btnOtherCancel.IsVisible());

                btnOtherOk.SetVisible(!okText.IsNull());
                vLineOk.SetVisible(btnOtherOk.IsVisible());

                // The three-button row reuses the same cancel and OK handlers, so both rows raise
                // the same events.
                btnOtherCancel.Click -= btnCancel_Click;
                btnOtherCancel.Click += btnCancel_Click;

                btnOtherOk.Click -= btnOk_Click;
                btnOtherOk.Click += btnOk_Click;

                btnOther.Click -= btnOther_Click;
                btnOther.Click += btnOther_Click;
            }

            // These local functions capture this, so they dismiss this dialog before raising the
            // event.
            void btnCancel_Click(object sender, EventArgs t)
            {
                this.Dismiss();
                CancelClick?.Invoke();
            }

            void btnOk_Click(object sender, EventArgs v)
            {
                this.Dismiss();
                OkClick?.Invoke();
            }

            void btnOther_Click(object sender, EventArgs w)
            {
                this.Dismiss();
                OtherClick?.Invoke();
            }

            return v;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // A window feature must be requested before content is set, and base.OnActivityCreated
            // is what attaches the view to the dialog, so these calls come first.
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Center);

            Dialog.SetCanceledOnTouchOutside(true);

            // A transparent window background lets the layout's own background and clipped outline
            // show alone.
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {

            base.OnStart();
            // Set after base.OnStart, once the dialog window is shown, so the popup is sized to
            // its content.
            this.Dialog.Window.SetLayout(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }
    }
}
