/*
 * A dialog pinned to the bottom of the screen that lists strings as buttons and reports the tapped
 * index through OnButtonClick. When ShowCancel is set, a cancel entry is appended as the last row.
 * That row gets identity -1, so tapping it only dismisses. Title, items, selection and the cancel
 * flag are written to the saved-state Bundle and read back in OnCreate, so a recreated fragment
 * shows the same list. The window is made transparent, full width and wrap-height.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using static Android.Content.ClipData;
using static Android.Graphics.ColorSpace;
using static Android.Views.View;

namespace DeliveryMobile
{
    //===================================================================================================================================
    public class PopupMenuListDialog : DialogFragment
    {
        /// <summary>
        /// The index passed is the item's position in menuList; the cancel row never raises the
        /// event.
        /// </summary>
        public event eOnButtonClick OnButtonClick;
        public delegate void eOnButtonClick(int index);


        private string title;
        private List<string> menuList;
        /// <summary>
        /// The row whose index equals this value gets the true font flag in Util.SetTextFont. A
        /// value of -1 marks no row.
        /// </summary>
        private int selectIndex;

        /// <summary>
        /// Controls both the appended cancel row and whether the dialog is Cancelable.
        /// </summary>
        public bool ShowCancel { get; set; }

        //==========================================================================================================================
        public PopupMenuListDialog()
            : base()
        {
            this.menuList = new List<string>();
            this.selectIndex = -1;
            this.ShowCancel = true;
        }
        //----------------------------------------------------------------------------------------------------------------
        public PopupMenuListDialog(string title, string menu, int selectIndex = -1)
            : base()
        {
            this.title = title;

            this.menuList = new List<string>();
            this.menuList.Add(menu);

            this.selectIndex = selectIndex;
            this.ShowCancel = true;
        }
        //----------------------------------------------------------------------------------------------------------------
        public PopupMenuListDialog(string title, List<string> menuList, int selectIndex = -1)
            : base()
        {
            this.title = title;
            // The caller's list is kept by reference, so the cancel entry added in OnCreateView
            // also appears in it.
            this.menuList = menuList;

            this.selectIndex = selectIndex;
            this.ShowCancel = true;
        }
        //----------------------------------------------------------------------------------------------------------------
        public void Show(Android.App.Activity context)
        {
            Show(context.FragmentManager.BeginTransaction(), string.Empty);
        }
        //------------------------------------------------------------------------------------------------------------
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // A non-null bundle means recreation. The values written in OnSaveInstanceState
            // replace the empty defaults, with -1 and true used when a key is missing.
            if (savedInstanceState != null)
            {
                title = savedInstanceState.GetString("title");
                var list = savedInstanceState.GetStringArrayList("menuList");
                menuList = list != null ? new List<string>(list) : new List<string>();
                selectIndex = savedInstanceState.GetInt("selectIndex", -1);
                ShowCancel = savedInstanceState.GetBoolean("showCancel", true);
            }
        }
        //------------------------------------------------------------------------------------------------------------
        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString("title", title);
            outState.PutStringArrayList("menuList", menuList);
            outState.PutInt("selectIndex", selectIndex);
            outState.PutBoolean("showCancel", ShowCancel);
        }
        //------------------------------------------------------------------------------------------------------------
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            var view = inflater.Inflate(Resource.Layout.PopupOneListPanel, container, false);

            var vMain = view.FindViewById<LinearLayout>(Resource.Id.vMain);
            var lblTitle = view.FindViewById<TextView>(Resource.Id.lblTitle);

            var vMenuList = view.FindViewById<LinearLayout>(Resource.Id.vMenuList);

            var btn = view.FindViewById<Button>(Resource.Id.btn);
            var lineItem = view.FindViewById<TextView>(Resource.Id.lineItem);

            vMain.ClipToOutline = true;

            Util.SetTextFont(lblTitle);
            lblTitle.SetText(title);

            // With ShowCancel false, the back key does not dismiss the dialog and no cancel row is
            // added.
            Cancelable = ShowCancel;

            if(ShowCancel)
            {
                // The existence check stops a second OnCreateView, or a restored list that already
                // holds the entry, from adding it twice. Whatever text sits last is still treated
                // as cancel.
                if (!this.menuList.Any(x => x == "Отмена"))
                {
                    this.menuList.Add("Отмена");
                }
            }

            // Each item, the first included, is preceded by a faint separator line.
            for (var index = 0; index < menuList.Count; index++)
            {
                // разделитель
                var line = new TextView(view.Context);
                line.SetBackgroundResource(Resource.Color.form_separator);
                line.Alpha = 0.05f;

                // The hidden lineItem in the layout serves as a template, and its params and
                // margins are copied to each separator.
                var linearLayoutParams = (LinearLayout.LayoutParams)lineItem.LayoutParameters;
                var lineLayoutParams = new LinearLayout.LayoutParams(linearLayoutParams);
                lineLayoutParams.LeftMargin = linearLayoutParams.LeftMargin;
                lineLayoutParams.RightMargin = linearLayoutParams.RightMargin;
                line.LayoutParameters = lineLayoutParams;
                line.RequestLayout();
                vMenuList.AddView(line);

                // элемент списка
                var btnNew = new Button(view.Context);
                Util.SetTextFont(16, selectIndex == index, btnNew);
                // When ShowCancel is set, the last row uses the warning color; all others use the
                // link color.
                btnNew.SetTextColor((ShowCancel && index == menuList.Count - 1)
                    ? AppColor.WarningText
                    : AppColor.Link
                    );

                btnNew.Background = view.Context.Resources.GetDrawable(Resource.Drawable.btn_background_item, null); 
                btnNew.Gravity = GravityFlags.Center;

                // Button sizing is copied from the template btn view in the layout.
                btnNew.LayoutParameters = new LinearLayout.LayoutParams(btn.LayoutParameters);
                btnNew.RequestLayout(); // без этого не работало

                btnNew.SetSingleLine();

                btnNew.SetText(menuList[index]);

                // For example, three items plus cancel give identities 0, 1, 2 and -1.
                btnNew.SetIdentity((ShowCancel && index == menuList.Count - 1) ? -1 : index);

                btnNew.Click -= btnNew_Click;
                btnNew.Click += btnNew_Click;

                // элемент списка
                vMenuList.AddView(btnNew);
            }

            return view;
        }
        //-----------------------------------------------------------------------------------------------------------------
        private void btnNew_Click(object sender, EventArgs e)
        {
            Dismiss();
            // The dialog is dismissed before the index is read, and a negative identity (the
            // cancel row) raises no event.
            short index = Convert.ToInt16((sender as Button).GetIdentity());
            if(index >= 0)
            {
                OnButtonClick?.Invoke(index);
            }
        }
        //------------------------------------------------------------------------------------------------------------
        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // Window features must be requested before the content is attached, so this runs ahead
            // of base.OnActivityCreated.
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.Window.SetGravity(GravityFlags.Bottom);  // выравнивание по низу с растягиванием на всю ширину
            Dialog.SetCanceledOnTouchOutside(true);        // авто закрытие формы при нажатии вне ее
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            base.OnActivityCreated(savedInstanceState);
        }
        // подгонка под нужный размер
        public override void OnStart()
        {
            base.OnStart();
            // -1 and -2 are MatchParent and WrapContent: full screen width, with height sized to
            // the list.
            Dialog.Window.SetLayout(-1, -2);
        }
    }
    //===================================================================================================================================
}
