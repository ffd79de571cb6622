/*
 * A popup anchored to the bottom of the screen, with a remove action, an optional clear action and
 * a cancel button for one list item. The caller builds it with a title and the clear-button text,
 * subscribes to OnRemove and OnClear, then calls Show(Activity). Both texts are kept in fields
 * that are written to the saved Bundle and read back in OnCreate, so an instance rebuilt through
 * the parameterless constructor shows the same texts. OnCreateView builds and wires the content,
 * OnActivityCreated prepares the window before the base call, and OnStart sizes it.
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
    /// Меню элемента списка: удалить элемент, удалить все, отмена
    /// </summary>
    public class PopupMenuDialog : DialogFragment
    {
        /// <summary>
        /// Raised after the popup is dismissed by the remove button; with no subscriber the tap
        /// only closes the popup.
        /// </summary>
        public delegate void eOnRemove();
        public event eOnRemove OnRemove;

        public delegate void eOnClear();
        public event eOnClear OnClear;

        private string title;
        private string clearText;

        /// <summary>
        /// A null title or clear text hides the matching label or button in OnCreateView.
        /// </summary>
        public PopupMenuDialog(string title, string clearText)
        {
            this.title = title;
            this.clearText = clearText;
        }

        /// <summary>
        /// Used when the platform recreates the fragment; the texts then come from the saved Bundle
        /// in OnCreate.
        /// </summary>
        public PopupMenuDialog()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // The Bundle is null on first creation; the keys are the field names, the same ones
            // OnSaveInstanceState writes.
            if (savedInstanceState != null)
            {
                title = savedInstanceState.GetString(nameof(title));
                clearText = savedInstanceState.GetString(nameof(clearText));
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString(nameof(title), title);
            outState.PutString(nameof(clearText), clearText);
        }

        public void Show(Activity context)
        {
            Show(context.FragmentManager.BeginTransaction(), string.Empty);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            var view = inflater.Inflate(Resource.Layout.PopupMenuDialog, container, false);

            var vMain = view.FindViewById<LinearLayout>(Resource.Id.vMain);
            var lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);
            var btnRemove = view.FindViewById<Button>(Resource.Id.btnRemove);
            var btnClear = view.FindViewById<Button>(Resource.Id.btnClear);
            var btnCancel = view.FindViewById<Button>(Resource.Id.btnCancel);

            vMain.ClipToOutline = true;

            Util.SetTextFontBold(lblTitle);
            Util.SetTextFont(btnRemove, btnClear, btnCancel);
            Util.SetTextColor(AppColor.WarningText, btnRemove, btnClear);
            Util.SetTextColor(AppColor.Link, btnCancel);

            lblTitle.SetText(title);
            // The title label and the clear button are shown only when IsNotNull holds for their
            // text.
            lblTitle.SetVisible(title.IsNotNull(), true);
            btnRemove.SetText("Удалить");
            btnClear.SetText(clearText);
            btnClear.SetVisible(clearText.IsNotNull(), true);
            btnCancel.SetText("Отмена");

            btnRemove.Click += (sender, e) =>
            {
                // The popup is dismissed first and the event is raised afterwards; cancel below
                // only dismisses and raises nothing.
                Dismiss();
                OnRemove?.Invoke();
            };
            btnClear.Click += (sender, e) =>
            {
                Dismiss();
                OnClear?.Invoke();
            };
            btnCancel.Click += (sender, e) => Dismiss();

            return view;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // Features must be requested before the base call sets the view as the dialog's
            // content, because the platform rejects a feature request once content is set.
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Bottom);
            Dialog.SetCanceledOnTouchOutside(true);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));
            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // -1 and -2 are MatchParent and WrapContent: the window spans the screen width and is
            // as tall as its content.
            Dialog.Window.SetLayout(-1, -2);
        }
    }
}
