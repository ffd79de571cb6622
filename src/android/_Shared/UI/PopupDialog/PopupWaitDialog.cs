/*
 * Shows a modal spinner in a DialogFragment with an optional title and message. The constructor
 * stores both texts in fields and in the Arguments bundle, and OnCreateView reads them back from
 * Arguments. This lets a dialog the framework recreates through the parameterless constructor keep
 * its texts. Show attaches it through the activity's FragmentManager and Hide dismisses it.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    public class PopupWaitDialog : DialogFragment
    {
        string title;
        string message;

        /// <summary>
        /// Parameterless constructor for the framework when it recreates the fragment.
        /// </summary>
        public PopupWaitDialog()
        {
        }

        public PopupWaitDialog(string title = null, string message = null)
        {
            this.title = title;
            this.message = message;
            var args = new Bundle();
            args.PutString("title", title);
            args.PutString("message", message);
            Arguments = args;
        }

        /// <summary>
        /// Does nothing when the activity has no FragmentManager.
        /// </summary>
        public void Show(object context)
        {
            if (((Activity)context)?.FragmentManager != null)
            {
                Show(((Activity)context).FragmentManager.BeginTransaction(), string.Empty);
            }
        }

        /// <summary>
        /// Dismisses at once; the returned task adds no waiting.
        /// </summary>
        public async Task Hide()
        {
            Dismiss();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            if (Arguments != null)
            {
                title = Arguments.GetString("title");
                message = Arguments.GetString("message");
            }

            var view = inflater.Inflate(Resource.Layout.PopupWaitDialog, container, false);

            TextView lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);
            TextView lblMessage = view.FindViewById<TextView>(Resource.Id.lblMessage);
            ImageView pbMain = view.FindViewById<ImageView>(Resource.Id.pbMain);

            Cancelable = false;
            Util.SetTextFontBold(lblTitle);
            Util.SetTextFont(lblMessage);
            lblTitle.Text = title;
            lblMessage.Text = message;
            // Each label is hidden when its text is null.
            lblTitle.SetVisible(!UtilShared.IsNull(title));
            lblMessage.SetVisible(!UtilShared.IsNull(message));

            pbMain.SetColor(AppColor.FormText);
            pbMain.StartProgressBar();

            return view;
        }

        /// <summary>
        /// The no-title feature must be requested before the dialog's content is set, which
        /// base.OnActivityCreated does, so these calls come first.
        /// </summary>
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Center);
            Dialog.SetCanceledOnTouchOutside(true);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // Sizing happens in OnStart, when the dialog window is shown. Together with the
            // transparent background, it fills the screen around the spinner layout.
            Dialog.Window.SetLayout(LinearLayout.LayoutParams.MatchParent, LinearLayout.LayoutParams.MatchParent);
        }
    }
}
