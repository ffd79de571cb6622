/*
 * A dialog that shows an agreement text with a single accept button and fills the whole screen.
 * Unlike the other popups, it does not use OnSaveInstanceState: the three-argument constructor
 * stores its texts both in fields and in Arguments. The platform keeps Arguments when it recreates
 * the fragment, so OnCreateView reads Arguments first and falls back to the fields. Accept
 * dismisses the dialog, then raises OnAccept.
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
    /// Пользовательское соглашение с кнопкой принятия
    /// </summary>
    public class PopupUserAgreementDialog : DialogFragment
    {
        public delegate void eOnAccept();
        public event eOnAccept OnAccept;

        /// <summary>
        /// Set only by the three-argument constructor; an instance recreated through the
        /// parameterless one has them null and relies on Arguments.
        /// </summary>
        private readonly string title;
        private readonly string text;
        private readonly string acceptText;

        public PopupUserAgreementDialog()
        {
        }

        public PopupUserAgreementDialog(string title, string text, string acceptText)
        {
            this.title = title;
            this.text = text;
            this.acceptText = acceptText;

            // The keys must match the ones read in OnCreateView.
            var args = new Bundle();
            args.PutString("title", title);
            args.PutString("text", text);
            args.PutString("acceptText", acceptText);
            Arguments = args;
        }

        public void Show(Activity context)
        {
            Show(context.FragmentManager.BeginTransaction(), string.Empty);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            var view = inflater.Inflate(Resource.Layout.PopupUserAgreementDialog, container, false);

            var vMain = view.FindViewById<LinearLayout>(Resource.Id.vMain);
            var lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);
            var lblText = view.FindViewById<TextView>(Resource.Id.lblText);
            var btnAccept = view.FindViewById<Button>(Resource.Id.btnAccept);

            vMain.ClipToOutline = true;

            Util.SetTextFontBold(lblTitle);
            Util.SetTextFont(lblText, btnAccept);
            Util.SetTextColor(AppColor.FormText, lblTitle, lblText);
            Util.SetTextColor(AppColor.Link, btnAccept);

            // A missing key gives null, so the field is the fallback; when both are null the label
            // gets null text.
            lblTitle.SetText(Arguments?.GetString("title") ?? title);
            lblText.SetText(Arguments?.GetString("text") ?? text);
            btnAccept.SetText(Arguments?.GetString("acceptText") ?? acceptText);

            // Cancelable keeps its default, so the back key can also close the dialog, and then
            // OnAccept is not raised.
            btnAccept.Click += (sender, e) =>
            {
                Dismiss();
                OnAccept?.Invoke();
            };

            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Center);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // MatchParent both ways, so unlike the other popups the window covers the whole
            // screen.
            Dialog.Window.SetLayout(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
        }
    }
}
