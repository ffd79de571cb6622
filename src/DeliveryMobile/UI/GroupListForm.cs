/*
 * Drives the main menu screen: a header holding a department (venue) carousel and a paged
 * marketing-action strip, followed either by a grid of group cells or, when the config hides
 * groups, by a flat product list with a sticky horizontal category bar. OnCreate binds views and
 * starts OnCreateActivity, which subscribes to AppDelegate events and calls LoadFormAsync; that
 * loads and filters departments, builds the carousel and selects one through
 * ChangeDepartmentAsync, whose LoadDataSource fetches actions, groups or products and ends in
 * SetAdapter, which builds the views. Events that arrive while the form is stopped are kept as
 * flags and a queue, and OnResumeForm replays them. Two cancellation sources drive the action
 * auto-slide and the delayed re-centring of the carousel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Views;
using Android.Widget;
using Android.Views.Animations;
using Android.Text;
using Android.Graphics;
using Android.OS;
using Android.Graphics.Drawables;

using Java.IO;

using Square.Picasso;

using AndroidX.ViewPager.Widget;

using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Portrait-only, single-task activity that can run alone or as a child of
    /// GroupListActivityGroup. Search, opening a group, changing region, the full department list
    /// and back navigation all go through that host or its TabHostForm parent.
    /// </summary>
    [Activity(Label = "Меню", Name = "com.melvanor.dm.alvavio.GroupListForm", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, LaunchMode = Android.Content.PM.LaunchMode.SingleTask)]
    public class GroupListForm : Activity
    {
        #region Constant
        /// <summary>
        /// Carousel spacing in dp. SetDepartmentAdapter multiplies these three by the screen
        /// density once, inside its first-run branch, so from then on they hold pixels.
        /// </summary>
        private float departmentHMargin = 16.0F;
        private float departmentVMargin = 10.0F;
        private float departmentItemMargin = 16.0F;
        /// <summary>
        /// Size factor for the selected carousel item: its image is this many times wider and
        /// taller than the others. For example, a 277 px item becomes 332 px when selected.
        /// </summary>
        private float departmentItemSelectScale = 1.2F;
        #endregion

        #region Field
        /// <summary>
        /// Display density and screen width in pixels, read once in OnCreate; every dp-to-pixel
        /// size calculation below uses them.
        /// </summary>
        private float density;
        private float screenWidth;    
        private TextView lblDepartment;
        private TextView lblDepartmentMarginTop;
        private TextView vBusyShadow;
        private Button btnRegion;
        private Button btnOrderType;
        private Button btnDepartment;
        private ImageView imgLogo;
        private LinearLayout vGroup;
        private LinearLayout vHeader;
        private LinearLayout vActionView;
        private LinearLayout vActionIndicator;        
        private LinearLayout svContentView;
        private LinearLayout vProductHeaderContent;
        private LinearLayout vOrderTypeContent;
        private LinearLayout vDepartmentContainer;
        private CustomViewPager vpAction;
        private RelativeLayout vTitle;
        private RelativeLayout vDepartment;
        private RelativeLayout vBusy;
        private RelativeLayout btnSearch;
        private RelativeLayout vOrderType;
        private ImageView pbBusy;
        private ScrollView svBase;        
        private ListView lvProduct;
        private HorizontalScrollView vProductHeader;
        private CustomHorizontalScrollView svDepartment;
        private GroupListActivityGroup parent;
        private Activity context;
        /// <summary>
        /// Ratio of an action page's visible width to a full cell width, handed to
        /// ActionPageAdapter. SetActionAdapter recomputes it, so 0.9 only applies before that first
        /// sizing.
        /// </summary>
        private float scale = 0.9F;
        /// <summary>
        /// Keeps repeated taps from opening a second child screen. It is set when a child screen,
        /// dialog link or product page is launched and cleared in OnResume.
        /// </summary>
        private bool isChildFormVisible;
        /// <summary>
        /// How many carousel items should fit across the screen, counting one of them at selected
        /// size; copied from config in SetDepartmentAdapter.
        /// </summary>
        private float departmentItemCount;
        private float departmentItemWidth;
        private float departmentItemHeightAspect;
        private int widthImage;
        private int heightImage;
        private int widthSelectImage;
        private int heightSelectImage;
        /// <summary>
        /// Header height taken by the carousel. The base part (title label, optional spacer,
        /// vertical margin, selected image height) is built up once; vDepartmentViewHeight is reset
        /// to it on every rebuild and then gains the first item label's height.
        /// </summary>
        private float vDepartmentViewBaseHeight;
        private float vDepartmentViewHeight;
        private LinearLayout svDepartmentContent;
        /// <summary>
        /// True while code scrolls lvProduct on purpose. It tells the list scroll handler not to
        /// move the category-bar selection while the jump is running.
        /// </summary>
        private bool isManualScroll;
        private int groupViewCount;
        private int actionPhotoWidth;
        private int actionPhotoHeight;
        /// <summary>
        /// Height of the action pager. It stays zero until SetActionAdapter has sized the pager,
        /// and SetAdapter uses that to tell a first build from a refresh.
        /// </summary>
        private int actionViewHeight;
        private int actionViewIndicatorHeight;
        private int actionMarginRight;
        /// <summary>
        /// Full height of the action block, including the indicator row or the single-action bottom
        /// space; zero when there are no actions. Together with vDepartmentViewHeight it sizes the
        /// list header spacer.
        /// </summary>
        private int vActionViewHeight;
        /// <summary>
        /// Image updates that arrive while the form is stopped. UpdateResumeImageList replays them
        /// newest first, and OnStopForm empties the queue.
        /// </summary>
        private readonly List<TabHostForm.UpdateImageProgress> updateImageList = new List<TabHostForm.UpdateImageProgress>();
        /// <summary>
        /// Set when an auth change arrives while the form is stopped; OnResumeForm replays it in
        /// the same way as the flags below.
        /// </summary>
        public bool isUpdateAuth;
        /// <summary>
        /// True from SubscribeEvent or OnResumeForm until OnStopForm. The *IfNeeded event handlers
        /// act at once only while it is set.
        /// </summary>
        private bool isFormVisible;
        /// <summary>
        /// Pending-work flags. Each is set to the negation of isFormVisible by its event handler,
        /// so it stays true only when the event came in while the form was stopped.
        /// </summary>
        private bool isAppInitFinish;
        private bool isUpdateImage;
        private bool isChangeOrderType;
        private bool isChangeDepartment;
        private bool isUpdateRegion;
        /// <summary>
        /// Header view added to lvProduct, kept so it can be removed on the next rebuild even if a
        /// lookup by its "header" tag fails.
        /// </summary>
        private View groupHeaderView;
        #endregion

        #region DataSource        
        /// <summary>
        /// Read once in OnCreate from AppConfig.External. It drives most layout and filtering
        /// choices below.
        /// </summary>
        private ConfigExternal configExternal;
        /// <summary>
        /// groupList is filled only in grid mode and productExList only when GroupListHidden is
        /// set. departmentList is replaced by every LoadFormAsync.
        /// </summary>
        private List<Group> groupList;
        private List<ProductEx> productExList;
        private List<MarketingAction> actionList;
        private List<Group> departmentList;
        /// <summary>
        /// Loaded on the first tap of the region button from the distinct regions of the city list,
        /// then kept for the life of the activity.
        /// </summary>
        private List<string> regionList;
        #endregion

        #region OnCreate
        /// <summary>
        /// Make InitHeader and the one-time part of SetDepartmentAdapter run once. isInitDepartment
        /// also limits the automatic full department list to the first load.
        /// </summary>
        private bool isInitHeader;
        private bool isInitDepartment;
        #endregion

        #region MarketingAction        
        /// <summary>
        /// Cancels the pending auto-advance delay of the action pager. RunMarketingActionSlider
        /// replaces it each time it arms a new delay.
        /// </summary>
        private CancellationTokenSource ctsMarketingAction;
        #endregion

        #region Department
        /// <summary>
        /// Seconds of carousel inactivity after which UpdateDepartmentView scrolls the selected
        /// department back into view.
        /// </summary>
        private const int departmentSlideTimeout = 2;
        private CancellationTokenSource ctsDepartmentSlide;
        #endregion

        #region OnCreateMenu
        /// <summary>
        /// Binds views, applies colours and the title-bar layout, wires the title buttons, then
        /// hands over to OnCreateActivity. Each handler is attached with -= before +=, so the same
        /// handler is never added twice.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // When hosted in an activity group, parent is that group and context is the group's
            // own parent. Dialogs, toasts and activity starts use that context; when standalone,
            // the form is its own context.
            if (this.Parent != null)
            {
                this.parent = this.Parent as GroupListActivityGroup;
                this.context = this.parent.Parent;
            }
            else
            {
                this.context = this;
            }

            SetContentView(Resource.Layout.group_list_form);
            // A light status bar needs dark icons. Above API 23 the LightStatusBar flag provides
            // them; on older versions the bar colour is darkened instead, so the default light
            // icons stay readable.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                {
                    this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                    this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            Util.UtilContext = this.context;
            this.configExternal = AppConfig.External;

            vTitle = FindViewById<RelativeLayout>(Resource.Id.vTitle);
            svBase = FindViewById<ScrollView>(Resource.Id.svBase);
            svContentView = FindViewById<LinearLayout>(Resource.Id.svContentView);
            vOrderType = FindViewById<RelativeLayout>(Resource.Id.vOrderType);
            vOrderTypeContent = FindViewById<LinearLayout>(Resource.Id.vOrderTypeContent);

            vpAction = (CustomViewPager)FindViewById(Resource.Id.action_list_viewpager);
            vHeader = FindViewById<LinearLayout>(Resource.Id.vHeader);
            vActionView = FindViewById<LinearLayout>(Resource.Id.vActionView);
            vProductHeader = FindViewById<HorizontalScrollView>(Resource.Id.vProductHeader);
            vProductHeaderContent = FindViewById<LinearLayout>(Resource.Id.vProductHeaderContent);
            vActionIndicator = FindViewById<LinearLayout>(Resource.Id.vActionIndicator);
            vGroup = FindViewById<LinearLayout>(Resource.Id.vGroup);
            lvProduct = FindViewById<ListView>(Resource.Id.lvProduct);

            imgLogo = FindViewById<ImageView>(Resource.Id.imgLogo);
            btnRegion = FindViewById<Button>(Resource.Id.btnRegion);
            btnOrderType = FindViewById<Button>(Resource.Id.btnOrderType);
            vDepartment = FindViewById<RelativeLayout>(Resource.Id.vDepartment);
            lblDepartment = FindViewById<TextView>(Resource.Id.lblDepartment);
            lblDepartmentMarginTop = FindViewById<TextView>(Resource.Id.lblDepartmentMarginTop);
            btnDepartment = FindViewById<Button>(Resource.Id.btnDepartment);
            vDepartmentContainer = FindViewById<LinearLayout>(Resource.Id.vDepartmentContainer);
            vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
            vBusyShadow = FindViewById<TextView>(Resource.Id.vBusyShadow);
            pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
            btnSearch = FindViewById<RelativeLayout>(Resource.Id.btnSearch);

            var imgActionTemp = FindViewById<ImageView>(Resource.Id.imgActionTemp);

            pbBusy.SetColor(AppColor.FormText);

            Util.SetTextFont(btnRegion);
            // GetCompoundDrawables returns left, top, right, bottom. Index 2 is the region
            // button's right-hand icon, which is tinted and set back on the right.
            var btnRegionOldIcons = this.btnRegion.GetCompoundDrawables();
            var left = btnRegionOldIcons[2];
            left.SetColor(AppColor.ButtonOnTitleText);
            this.btnRegion.SetCompoundDrawables(null, null, left, null);

            // Index 0 is the order-type button's left icon, which is tinted and put back on the
            // left.
            var btnOrdeTypeOldIcons = this.btnOrderType.GetCompoundDrawables();
            Drawable orderTypeLeft = btnOrdeTypeOldIcons[0];
            orderTypeLeft.SetColor(AppColor.ButtonOnTitleText);
            this.btnOrderType.SetCompoundDrawables(orderTypeLeft, null, null, null);

            // The caption background image is shown only when the config asks for it. Otherwise it
            // keeps its layout visibility.
            if (AppConfig.CaptionImageBG)
            {
                FindViewById<ImageView>(Resource.Id.vCaptionBG).Visibility = ViewStates.Visible;
            }

            this.density = this.ApplicationContext.Resources.DisplayMetrics.Density;
            this.screenWidth = this.ApplicationContext.Resources.DisplayMetrics.WidthPixels;

            this.vProductHeader.SetBackgroundColor(Color.Rgb(AppColor.ListItemCaptionBG.R, AppColor.ListItemCaptionBG.G, AppColor.ListItemCaptionBG.B));

            // The logo is shown only when it is enabled, when there is no multi-department
            // carousel, and when multi-region and required order type are not both on.
            imgLogo.SetVisible(AppConfig.LogoVisible && (!AppSettings.IsRegionMulty || !configExternal.OrderTypeRequired) && !AppSettings.IsDepartmentMulty);

            if (imgLogo.IsVisible())
            {
                RelativeLayout.LayoutParams lp = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.MatchParent);
                lp.RemoveRule(LayoutRules.AlignParentLeft);
                lp.RemoveRule(LayoutRules.AlignParentRight);

                // Logo placement: on the left when the order-type button is required; on the right
                // when the region button is shown; otherwise centred.
                if (configExternal.OrderTypeRequired)
                {
                    lp.AddRule(LayoutRules.AlignParentLeft);
                }
                else
                {
                    if (AppSettings.IsRegionMulty)
                        lp.AddRule(LayoutRules.AlignParentRight);
                    else
                    {
                        lp.AddRule(LayoutRules.CenterHorizontal);
                    }
                }

                imgLogo.LayoutParameters = lp;
                imgLogo.RequestLayout();
            }

            // With a single region, no order type and a department carousel, the title bar would
            // hold nothing, so it is hidden and the carousel takes the top.
            if (!AppSettings.IsRegionMulty && AppSettings.IsDepartmentMulty && !configExternal.OrderTypeRequired)
            {
                vTitle.SetHidden(true);
            }

            btnOrderType.Click -= (btnOrderType_Click);
            btnOrderType.Click += (btnOrderType_Click);
            // The order-type overlay starts hidden; ShowOrderTypeForm brings it up.
            vOrderType.SetHidden(true);

            btnRegion.Click -= ShowRegion;
            btnRegion.Click += ShowRegion;

            imgActionTemp.SetColor(Util.IsTransparent(AppColor.FloatingButtonText) ? AppColor.ButtonSelectText : AppColor.FloatingButtonText);

            btnSearch.Click -= vSearch_Click;
            btnSearch.Click += vSearch_Click;
            // Search stays hidden until StopProgress shows it after the first load, unless the
            // config hides the search button.
            btnSearch.SetHidden(true);

            void btnOrderType_Click(object sender, EventArgs e)
            {
                this.ShowOrderTypeForm();
            }

            // Opens product search inside the host activity group, ignoring the tap while another
            // child screen is already open.
            void vSearch_Click(object sender, EventArgs e)
            {
                if (this.isChildFormVisible)
                {
                    return;
                }

                this.isChildFormVisible = true;

                Intent intent = new Intent(this.context, typeof(ProductSearchForm));

                this.parent.StartChildActivity(typeof(ProductSearchForm).Name, intent);
            }

            // async void: loading goes on after OnCreate returns, and views are filled in when
            // LoadFormAsync completes.
            OnCreateActivity();
        }

        private void RegionSetVisible(bool isVisible = true)
        {
            btnRegion.SetVisible(isVisible);
        }

        private void OrderTypeSetVisible(bool isVisible = true)
        {
            btnOrderType.SetVisible(isVisible);
        }

        /// <summary>
        /// Opens the order-type overlay. It raises vOrderType above its siblings, builds a fresh
        /// OrderTypeForm on the host group and makes that view the overlay's only child.
        /// CloseOrderType empties, disposes and hides it.
        /// </summary>
        public void ShowOrderTypeForm()
        {
            this.vOrderType.BringToFront();
            this.vOrderType.SetVisible(true);

            var view = new OrderTypeForm(parent);

            view.InitView();

            view.OnClose -= CloseOrderType;
            view.OnClose += CloseOrderType;

            void CloseOrderType()
            {
                this.vOrderTypeContent.RemoveAllViews();
                view.Dispose();
                view = null;

                this.vOrderType.SetHidden(true);
            }

            view.OnSelect -= ChangeOrderType;
            view.OnSelect += ChangeOrderType;

            // Earlier OrderTypeForm children have their close and select handlers detached and are
            // removed before the new view is added.
            if(this.vOrderTypeContent.ChildCount > 0)
            {
                for(int i=0; i<this.vOrderTypeContent.ChildCount; i++)
                {
                    var orderView = this.vOrderTypeContent.GetChildAt(i) as OrderTypeForm;

                    if (orderView.OnClose != null)
                        orderView.OnClose -= CloseOrderType;

                    if (orderView.OnSelect != null)
                        orderView.OnSelect -= ChangeOrderType;
                }

                this.vOrderTypeContent.RemoveAllViews();      
            }

            this.vOrderTypeContent.AddView(view);

            // Picking an order type empties and disposes the view. The visibility of vOrderType is
            // not changed here.
            void ChangeOrderType(OrderTypeEnum orderType)
            {
                view.RemoveAllViews();
                view.Dispose();
                view = null;
            }
        }

        /// <summary>
        /// Forwards an address-list result intent to the OrderTypeForm in the overlay. Nothing
        /// happens when the overlay is empty or its first child is of another type.
        /// </summary>
        public void AddressListFormCallback(Intent data)
        {
            if (this.vOrderTypeContent.ChildCount > 0)
            {
                OrderTypeForm orderTypeForm = this.vOrderTypeContent.GetChildAt(0) as OrderTypeForm;

                if (orderTypeForm != null)
                {
                    orderTypeForm?.AddressListFormCallback(data);
                }
            }          
        }

        /// <summary>
        /// Forwards a terminal-list result intent to the open OrderTypeForm, under the same
        /// conditions as AddressListFormCallback.
        /// </summary>
        public void TerminalListFormCallback(Intent data)
        {
            if (this.vOrderTypeContent.ChildCount > 0)
            {
                OrderTypeForm orderTypeForm = this.vOrderTypeContent.GetChildAt(0) as OrderTypeForm;

                if (orderTypeForm != null)
                {
                    orderTypeForm?.TerminalListFormCallback(data);
                }
            }
        }

        /// <summary>
        /// Region picker. The list is loaded on first use and kept. The popup pre-selects the
        /// current region; setIndex is -1 when that region is not in the list. Nothing opens when
        /// no regions are found.
        /// </summary>
        private async void ShowRegion(object sender, EventArgs e)
        {
            if (this.regionList == null)
            {
                this.regionList = (await DatabaseHelper.GetCityListAsync())?.Select(x => x.Region).Distinct().ToList();
            }

            if (this.regionList == null || this.regionList.Count == 0)
            {
                return;
            }

            var setIndex = this.regionList.FindIndex(x => x == AppSettings.Region);

            var popup = new PopupMenuListDialog("Выберите регион", this.regionList, setIndex) { ShowCancel = true };

            popup.OnButtonClick -= OnButtonClick;
            popup.OnButtonClick += OnButtonClick;

            // Ignores an index past the end of the list and a pick of the region already active.
            // Otherwise it changes region directly, or asks for confirmation first when a basket
            // tab exists and the basket holds items.
            void OnButtonClick(int index)
            {                
                if (this.regionList == null || index > this.regionList.Count - 1)
                {
                    return;
                }

                if (this.regionList[index] == AppSettings.Region)
                {
                    return;
                }

                // A region change empties the basket, so the user confirms first whenever the app
                // has a basket tab and the basket count is above zero.
                if(AppConfig.External.TabList.Any(x=>x == "basket") && DatabaseHelper.GetBasketCount() > 0)
                {
                    PopupSimpleDialog alert = new PopupSimpleDialog("Выберите регион", "При смене региона корзина будет очищена. Вы хотите продолжить?", "OK", "Отмена", null);

                    alert.OkClick -= Alert_OkClick;
                    alert.OkClick += Alert_OkClick;

                    void Alert_OkClick()
                    {                     
                        ChangeRegion();
                    }

                    context.RunOnUiThread(() => alert.Show(this.context));

                    return;
                }

                ChangeRegion();

                // Closes every activity open in the tabs through TabHostForm, shows the new name
                // on the button, then ChangeRegionAsync stores the region, clears the basket and
                // raises the region-changed event, which makes this form reload through
                // LoadFormAsync.
                async void ChangeRegion()
                {
                    (this.parent.Parent as TabHostForm).FinishAllActivityByTabs(null);

                    btnRegion.SetText(this.regionList[index]);
                    await ChangeRegionAsync(this.regionList[index]);
                }
            }

            context.RunOnUiThread(() =>
                                  popup.Show(context)
            );
        }

        /// <summary>
        /// Scrolls the product list so the product at the given productExList index is at the top,
        /// below the sticky category bar. isManualScroll keeps the scroll handler from moving the
        /// category selection during the jump.
        /// </summary>
        public void ScrollToProductPosition(int position)
        {
            if (lvProduct == null || lvProduct.Adapter == null || productExList == null || position < 0 || productExList.Count < position)
                return;

            this.isManualScroll = true;

            var newPosition = position;
            var tempPosition = -1;

            // For long distances the list first jumps to within 10 rows of the target, so the
            // smooth scroll covers at most about 10 rows. For example, with the first visible row
            // at 3 and a target of 50, it jumps to 40 and then smooth-scrolls.
            if (newPosition - lvProduct.FirstVisiblePosition > 10)
                tempPosition = newPosition - 10;
            else if (lvProduct.FirstVisiblePosition - newPosition > 10)
                tempPosition = newPosition + 10;

            if (tempPosition >= 0)
                this.lvProduct.SetSelection(tempPosition);

            DeterminedScrollTo(this.lvProduct, newPosition, this.vProductHeader.Height);

            this.isManualScroll = false;
        }

        /// <summary>
        /// Smooth-scrolls and re-checks every 100 ms until the first visible position equals index,
        /// for up to 10 attempts (about one second). It aims at index + 1, the list position of
        /// that product when one header view sits at position 0, with offset pixels of space above
        /// it.
        /// </summary>
        public static void DeterminedScrollTo(ListView listView, int index, int offset, int attempts = 0)
        {
            if (listView.FirstVisiblePosition != index && attempts < 10)
            {
                attempts++;
                listView.SmoothScrollToPositionFromTop(index+1, offset, 100);

                listView.PostDelayed(() => DeterminedScrollTo(listView, index, offset, attempts), 100);
            }
            else
            {
                // When the target is the first product, SetSelection(0) brings position 0, the
                // header spacer, fully back into view at the end.
                if (index == 0)
                    listView.SetSelection(0);
            }
        }

        /// <summary>
        /// Standalone, the activity finishes itself. Hosted, the whole TabHostForm is finished; the
        /// hosted case does nothing when the grandparent is not a TabHostForm. LoadFormAsync calls
        /// this when the region has no departments.
        /// </summary>
        private void CloseForm()
        {
            if (this.parent == null)
            {
                Finish();
            }
            else
            {
                var parent = this.parent.Parent as TabHostForm;

                if (parent != null)
                {
                    parent.Finish();
                }
            }
        }

        /// <summary>
        /// Shows the busy overlay above everything. The spinner is left out while the order-type
        /// overlay is visible, the dim shadow is optional, and search is hidden during loading.
        /// </summary>
        private void StartProgress(bool isShadow = true)
        {
            this.vBusy.BringToFront();

            pbBusy.SetVisible(!vOrderType.IsVisible());

            if (pbBusy.IsVisible())
            {
                pbBusy.StartProgressBar();
            }

            this.vBusyShadow.SetVisible(isShadow);
            this.vBusy.SetVisible(true);
            this.btnSearch.SetHidden(true);
        }

        /// <summary>
        /// Hides the busy overlay, stops the spinner if it was running, and shows search again
        /// unless the config hides it.
        /// </summary>
        private void StopProgress()
        {
            this.vBusy.SetHidden(true);

            if (pbBusy.IsVisible())
            {
                pbBusy.StopProgressBar();
            }

            this.btnSearch.SetVisible(!configExternal.SearchButtonHidden);
        }
        #endregion

        #region OnHandlerEvent
        /// <summary>
        /// Restarts the logo animation and clears isChildFormVisible, because a child screen has
        /// closed when the form resumes. OnResumeForm then restarts the slider and replays pending
        /// events.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (AppConfig.LogoVisible)
                this.imgLogo.StartAnimation(AnimationUtils.LoadAnimation(this.context, Resource.Animation.anima));

            this.isChildFormVisible = false;

            OnResumeForm();
        }

        protected override void OnStop()
        {
            base.OnStop();

            OnStopForm();
        }
      
        /// <summary>
        /// Applies a finished image download to whichever view shows that item: a carousel
        /// department, an action page, a group cell or a visible product row. Items that are not on
        /// screen are skipped, since their adapters load the file when the view is built.
        /// </summary>
        public void UpdateImage(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            if (kind == TabHostForm.UpdateImageProgress.KindImage.Department)
            {
                SetDepartmentImage(id, fileName);
            }
            else if (kind == TabHostForm.UpdateImageProgress.KindImage.MarketingActionSmall)
            {
                SetActionImage(id, fileName);
            }
            else if (kind == TabHostForm.UpdateImageProgress.KindImage.Group)
            {
                // Group cells are matched by their Tag, which AddGroupView sets to the group id
                // string. The scan walks every row of vGroup and every cell in each row.
                if (this.groupList != null && this.groupList.Count > 0)
                {
                    var position = this.groupList.FindIndex(x => x.Id == id);

                    if (position >= 0)
                    {
                        if (this.vGroup.IsVisible())
                        {
                            if (this.vGroup.ChildCount > 0)
                            {
                                for (int i=0; i< this.vGroup.ChildCount; i++)
                                {
                                    for(int j=0; j< (this.vGroup.GetChildAt(i) as ViewGroup).ChildCount; j++)
                                    {
                                        if ((this.vGroup.GetChildAt(i) as ViewGroup).GetChildAt(j).Tag != null && (this.vGroup.GetChildAt(i) as ViewGroup).GetChildAt(j).Tag.ToString() == id.ToString())
                                        {
                                            ((this.vGroup.GetChildAt(i) as ViewGroup).GetChildAt(j) as GroupListCell).ReloadImage(fileName);
                                        }
                                    }
                                }                             
                            }
                        }
                    }
                }
            }
            else if (kind == TabHostForm.UpdateImageProgress.KindImage.Product || kind == TabHostForm.UpdateImageProgress.KindImage.Sticker)
            {
                // Only rows currently built by the ListView can be updated. The product's list
                // index is turned into a child index of the visible rows.
                if (this.productExList != null && this.productExList.Count > 0)
                {
                    var position = this.productExList.FindIndex(x => x.Product != null && x.Product.Id == id);

                    if (position >= 0)
                    {
                        // Child index = product index − first visible position + 1. For example,
                        // product 12 with the first visible position at 10 gives child 3. A null
                        // child means the row is off screen, and the update stops.
                        var view = this.lvProduct.GetChildAt(position - this.lvProduct.FirstVisiblePosition + 1);

                        if (view == null)
                            return;

                        // Only entries with no Group get their product image or sticker reloaded
                        // here.
                        if (this.productExList[position].Group == null)
                        {
                            if (kind == TabHostForm.UpdateImageProgress.KindImage.Sticker)
                            {
                                ProductListAdapter.LoadSticker(view.FindViewById<ImageView>(Resource.Id.lblSticker), DatabaseHelper.GetPhotoFileName("stickerList", this.productExList[position].Product.StickerImageId, 0));
                            }
                            else
                            {
                                int viewSizeX = -1, viewSizeY = -1;

                                if (AppConfig.ListItemPhotoWidthFullScreen)  //stretching in full width (if the width is lowered, this value will not work)
                                {
                                    // For example, a 1080 px screen, 16 + 16 dp margins and
                                    // density 3 give 1080 − 96 = 984 px width; with a photo aspect
                                    // of 1.5 the height is 656 px.
                                    viewSizeX = (int)(this.screenWidth - (AppConfig.ListItemMarginLeft + AppConfig.ListItemMarginRight) * this.density);
                                    viewSizeY = (int)(viewSizeX / AppConfig.ListItemPhotoAspect);
                                }

                                ProductListAdapter.LoadImage(view.FindViewById<ImageView>(Resource.Id.imgProduct), fileName, viewSizeX, viewSizeY);

                                if (this.productExList[position].Product.IsStickerImageExist)
                                {
                                    var fileNameSticker = DatabaseHelper.GetPhotoFileName("stickerList", this.productExList[position].Product.StickerImageId, 0);

                                    if (DatabaseHelper.CheckPhoto(fileNameSticker))
                                    {
                                        ProductListAdapter.LoadSticker(view.FindViewById<ImageView>(Resource.Id.lblSticker), fileNameSticker);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the AppDelegate handlers and cancels both timers before the activity is torn
        /// down, so no event or delayed callback reaches destroyed views.
        /// </summary>
        protected override void OnDestroy()
        {
            UnSubscribeEvent();

            StopMarketingActionSlider();
            CancelTimerDepartmentSlide();

            base.OnDestroy();
        }
        #endregion

        #region ActionAdapter
        /// <summary>
        /// Opens the action pager screen at the tapped action. The whole action list goes
        /// serialized in the intent with the index, and a tap on an id no longer in actionList is
        /// ignored.
        /// </summary>
        private void OnActionItemClick(Guid actionId)
        {
            if (this.isChildFormVisible)
            {
                return;
            }

            var position = actionList.FindIndex(x => x.Id == actionId);

            if (position < 0)
            {
                return;
            }

            this.isChildFormVisible = true;

            Intent intent = new Intent(this.context, typeof(ActionPageForm));
            intent.PutExtra("paramActionList", UtilShared.Serialized(actionList));
            intent.PutExtra("paramPosition", position);

            // The custom slide-down animation is passed only above API 21; otherwise the bundle
            // stays null and the default transition is used.
            Bundle bndlanimation = null;
            if ((int)Build.VERSION.SdkInt > 21)
                bndlanimation = ActivityOptions.MakeCustomAnimation(this.context, Resource.Animation.animation_in_down, Resource.Animation.animation_out_down).ToBundle();

            // When hosted, the start goes through the parent group activity, so the result
            // (request code 0) is delivered there.
            if (this.Parent != null)
                this.Parent.StartActivityForResult(intent, 0, bndlanimation);
            else
                this.context.StartActivityForResult(intent, 0, bndlanimation);
        }
        #endregion

        #region GroupAdapter
        /// <summary>
        /// Opens a group's product list inside the host group, passing the group as JSON. Groups
        /// that carry links open those links instead.
        /// </summary>
        private void OnGroupItemClick(Guid groupId)
        {
            if (this.isChildFormVisible)
            {
                return;
            }

            var group = groupList.Find(x => x.Id == groupId);

            if (group == null)
            {
                return;
            }

            this.isChildFormVisible = true;

            // isChildFormVisible is already set here, so further taps are ignored until the next
            // OnResume, even though a link may not leave the app.
            if (group.LinkList != null && group.LinkList.Any())
            {
                OpenLink(group.LinkList);

                return;
            }

            Intent intent = new Intent(this.context, typeof(ProductListForm));
            intent.PutExtra("paramGroup", JsonConvert.SerializeObject(group));

            this.parent.StartChildActivity(typeof(ProductListForm).Name, intent);
        }

        /// <summary>
        /// One link opens at once. Several links show a chooser whose labels drop the http/https
        /// prefix, and a null link appears as an empty label.
        /// </summary>
        private void OpenLink(List<string> linkList)
        {
            if (linkList == null || linkList.Count == 0)
                return;

            if (linkList.Count == 1)
            {
                this.CallUrl(linkList.First());
                return;
            }

            var popup = new PopupMenuListDialog("Открыть ссылку?", linkList.Select(x => x?.Replace("https://", "")?.Replace("http://", "") ?? string.Empty).ToList(), -1);

            popup.OnButtonClick -= OnButtonClick;
            popup.OnButtonClick += OnButtonClick;

            void OnButtonClick(int index)
            {
                // Indexes past the end of the link list, such as a cancel choice, are ignored.
                if (index >= linkList.Count)
                    return;

                this.CallUrl(linkList[index]);
            }

            popup.Show(this.context);
        }

        /// <summary>
        /// Opens the URL with an ACTION_VIEW intent. An empty URL is skipped, and any exception
        /// from parsing or starting the activity shows a short "cannot open link" toast.
        /// </summary>
        private void CallUrl(string url)
        {
            if (UtilShared.IsNull(url))
                return;

            try
            {
                Intent browserIntent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(url));
                context.StartActivity(browserIntent);
            }
            catch
            {
                Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, this.context);
            }
        }
        #endregion

        #region ProductAdapter
        /// <summary>
        /// ListView positions count the header view at 0, so the product index is position − 1. A
        /// tap on the header is clamped to 0 and opens the first product; entries without a Product
        /// are ignored.
        /// </summary>
        private void ShowProductActivity(object sender, AdapterView.ItemClickEventArgs e)
        {
            var position = e.Position - 1;

            if (position < 0)
                position = 0;

            var productEx = this.productExList[position];            

            if (productEx.Product != null)
            {
                ShowProductForm(productEx.Product, position);
            }
        }

        /// <summary>
        /// Opens the product page at the given index. Nothing happens while another child screen is
        /// open or when product is null.
        /// </summary>
        private void ShowProductForm(Product product, int position)
        {
            if (this.isChildFormVisible || product == null)
            {
                return;
            }

            this.isChildFormVisible = true;

            Intent intent = new Intent(this.context, typeof(ProductPageForm));
            // The product list goes through Util.SetSharedValue, not the intent. Select keeps one
            // entry per productExList item, so position still points at the right product even
            // when some entries have no Product.
            Util.SetSharedValue("paramProductList", UtilShared.Serialized(this.productExList.Select(x => x.Product)));
            intent.PutExtra("paramPosition", position);

            intent.PutExtra("paramName", product.Name);
            intent.PutExtra("paramCode", product.Code);

            // Defaults for a normal open from the menu: no basket line being edited, not opened
            // from the basket, quantity 1.
            intent.PutExtra("paramChangeBasketProductFirst", string.Empty);
            intent.PutExtra("paramChangeBasketProductSecond", string.Empty);
            intent.PutExtra("paramIsFromBasket", false);
            intent.PutExtra("paramCount", 1);

            Bundle bndlanimation = null;
            if ((int)Build.VERSION.SdkInt > 21)
                bndlanimation = ActivityOptions.MakeCustomAnimation(this.context, Resource.Animation.animation_in_down, Resource.Animation.animation_out_down).ToBundle();

            if (this.Parent != null)
            {
                this.Parent.StartActivityForResult(intent, GroupListActivityGroup.REQUEST_CODE_PRODUCT_FORM, bndlanimation);
            }
            else
            {
                this.context.StartActivityForResult(intent, GroupListActivityGroup.REQUEST_CODE_PRODUCT_FORM, bndlanimation);
            }
        }
        #endregion

        #region Department
        /// <summary>
        /// Prepares the shared header once. Its colour is applied only when non-transparent, and
        /// both blocks start hidden until their adapters show them. In grid mode the header moves
        /// into the scroll content at index 0 so it scrolls with the groups; in list mode it stays
        /// an overlay moved by the list scroll handler.
        /// </summary>
        private void InitHeader()
        {
            if (AppColor.ActionViewBG.A > 0)
            {
                this.vHeader.SetBackgroundColor(AppColor.ActionViewBG);
            }

            this.vDepartment.SetHidden(true);
            this.vActionView.SetHidden(true);

            if (!AppConfig.External.GroupListHidden)
            {
                (this.vHeader.Parent as ViewGroup).RemoveView(this.vHeader);
                this.svContentView.AddView(this.vHeader, 0);
            }
            else
            {
                this.vHeader.BringToFront();
            }
        }

        /// <summary>
        /// Прдготовка раздела выбора заведения
        /// </summary>
        private void SetDepartmentAdapter()
        {
            // "All" opens the full department list only while the button shows text.
            void btnDepartment_Click(object sender, EventArgs e)
            {
                if (UtilShared.IsNotNull(this.btnDepartment.GetText()))
                {
                    ShowDepartmentFullList();
                }
            }

            // The carousel exists only with several departments. The first call does the sizing
            // and builds the scroll container; every call rebuilds the items from departmentList
            // and sets the block height.
            this.vDepartment.SetVisible(AppSettings.IsDepartmentMulty);

            if (!this.vDepartment.IsVisible())
            {
                return;
            }

            if (!this.isInitDepartment)
            {
                this.btnDepartment.Click -= btnDepartment_Click;
                this.btnDepartment.Click += btnDepartment_Click;

                this.vDepartment.LayoutParameters = new LinearLayout.LayoutParams(this.vDepartment.LayoutParameters) { Height = ViewGroup.LayoutParams.WrapContent };
                this.vDepartment.RequestLayout();

                Util.SetTextFontBold(AppConfig.FontSizeLarge, lblDepartment);
                Util.SetTextColor(AppColor.CaptionText, lblDepartment, btnDepartment);

                this.lblDepartment.SetText("Рестораны");
                this.btnDepartment.SetText("все >");

                // dp-to-pixel conversion. It sits inside the isInitDepartment branch, because
                // running it twice would multiply the margins by the density again.
                departmentHMargin *= this.density;
                departmentVMargin *= this.density;
                departmentItemMargin *= this.density;

                this.departmentItemCount = configExternal.DepartmentItemCount;
                this.departmentItemHeightAspect = configExternal.DepartmentItemWidthToHeightAspect;

                // Item width leaves room for the side margins, the gaps and one selected item.
                // Example: a 1080 px screen at density 3 with 3 items gives 1080 − 48 − 48 − 96 =
                // 888, and 888 / (1.2 + 2) = 277.5 px. The row 48 + 332 + 48 + 277 + 48 + 277 + 48
                // = 1078 px then fits.
                var width = this.screenWidth - this.departmentHMargin - this.departmentHMargin - (this.departmentItemMargin * (this.departmentItemCount - 1));

                this.departmentItemWidth = width / (this.departmentItemSelectScale + (this.departmentItemCount - 1));

                //Создание контенера со скроллингом списока заведений если он не создан
                if (svDepartment == null)
                {
                    this.svDepartment = new CustomHorizontalScrollView(this.context) { LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent) };
                    this.svDepartment.RequestLayout();
                    this.svDepartment.HorizontalScrollBarEnabled = false;
                    this.svDepartment.VerticalScrollBarEnabled = false;

                    svDepartment.OnCustomScrollChanged -= OnScrollChanged;
                    svDepartment.OnCustomScrollChanged += OnScrollChanged;

                    vDepartmentContainer.AddView(svDepartment);
                }

                // Clears the horizontal scroll view before a fresh horizontal LinearLayout is
                // added as its single content child.
                while(svDepartment.ChildCount > 0)
                {
                    svDepartment.RemoveAllViews();
                }

                this.svDepartmentContent = new LinearLayout(this.svDepartment.Context) { Orientation = Orientation.Horizontal };
                this.svDepartment.AddView(this.svDepartmentContent);

                this.svDepartmentContent.SetGravity(GravityFlags.CenterVertical);

                // Normal and selected image sizes come from the item width and the width-to-height
                // aspect. With 277.5 px and an aspect of 1.5 they are 277×184 and 332×221.
                this.widthImage = (int)this.departmentItemWidth;
                this.heightImage = (int)(this.widthImage / this.departmentItemHeightAspect);

                this.widthSelectImage = (int)(this.widthImage * this.departmentItemSelectScale);
                this.heightSelectImage = (int)(this.widthSelectImage / this.departmentItemHeightAspect);

                // The base height is the title label, the spacer label, the vertical margin and
                // the tallest (selected) image. When the title bar is hidden, the spacer label is
                // shown and its measured height is added as well.
                this.lblDepartment.Measure(0, 0);
                this.vDepartmentViewBaseHeight += this.lblDepartment.MeasuredHeight + this.lblDepartmentMarginTop.MeasuredHeight + this.departmentVMargin + this.heightSelectImage;

                this.lblDepartmentMarginTop.SetVisible(!vTitle.IsVisible());

                if (this.lblDepartmentMarginTop.IsVisible())
                {
                    this.lblDepartmentMarginTop.Measure(0, 0);
                    this.vDepartmentViewBaseHeight += this.lblDepartmentMarginTop.MeasuredHeight;
                }
            }

            // If the one-time branch has never built the content row, there is nothing to fill
            // yet.
            if (this.svDepartmentContent == null)
            {
                return;
            }

            // Starts again from the base height, because AddDepartmentItemView adds the first
            // item's label height on every rebuild.
            this.vDepartmentViewHeight = this.vDepartmentViewBaseHeight;

            while (this.svDepartmentContent.ChildCount > 0)
            {
                this.svDepartmentContent.RemoveAllViews();
            }

            // The first item is built at selected size. UpdateDepartmentView later resizes the
            // items to match the department that is actually active.
            for (int i = 0; i < this.departmentList.Count; i++)
            {
                AddDepartmentItemView(this.svDepartmentContent, i == 0, i == this.departmentList.Count - 1, this.departmentList[i]);
            }

            // The block gets an explicit pixel height, so the header has a known size for the list
            // spacer and the scroll handler.
            this.vDepartment.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)this.vDepartmentViewHeight);
            this.vDepartment.RequestLayout();
        }

        /// <summary>
        /// Every carousel scroll restarts the inactivity timer, so the snap back to the selected
        /// item waits until scrolling has stopped for two seconds.
        /// </summary>
        public void OnScrollChanged()
        {
            RunTimerDepartmentSlide();
        }
        private void svDepartment_ScrollChange(object sender, View.ScrollChangeEventArgs e)
        {
            RunTimerDepartmentSlide();
        }

        /// <summary>
        /// Builds one carousel cell: a top spacer, a left spacer (the full side margin for the
        /// first item, half the item gap otherwise), the image, a right spacer (likewise), a
        /// one-line label under the image, and a transparent button over the cell. The cell, label
        /// and button carry the department id as identity; the image carries the image id.
        /// </summary>
        private View AddDepartmentItemView(ViewGroup parent, bool isFirst, bool isLast, Group department)
        {
            RelativeLayout cv = new RelativeLayout(parent.Context) { LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent) };

            parent.AddView(cv);

            cv.SetIdentity(department.Id);

            TextView emptyViewTop = new TextView(cv.Context) { Id = View.GenerateViewId(), LayoutParameters = new RelativeLayout.LayoutParams(1, (int)this.departmentVMargin) };

            cv.AddView(emptyViewTop);
            emptyViewTop.SetHidden(false);

            // Neighbouring cells each add half a gap, so two items are separated by the full item
            // margin, while the outer edges get the side margin.
            TextView emptyViewLeft = new TextView(cv.Context) { Id = View.GenerateViewId(), LayoutParameters = new RelativeLayout.LayoutParams(isFirst ? (int)this.departmentHMargin : (int)(this.departmentItemMargin / 2), 1) };

            cv.AddView(emptyViewLeft);
            emptyViewLeft.SetHidden(false);

            ImageView img = new ImageView(cv.Context) { Id = View.GenerateViewId() };

            cv.AddView(img);

            img.SetBackgroundResource(Resource.Drawable.img_department_item_selected);

            img.SetIdentity(department.ImageId);

            // Only the first item starts at selected size, matching the height built in
            // SetDepartmentAdapter.
            RelativeLayout.LayoutParams lp = new RelativeLayout.LayoutParams(isFirst ? this.widthSelectImage : this.widthImage, isFirst ? this.heightSelectImage : this.heightImage);
            lp.AddRule(LayoutRules.Below, emptyViewTop.Id);
            lp.AddRule(LayoutRules.RightOf, emptyViewLeft.Id);

            img.LayoutParameters = lp;
            img.RequestLayout();

            // The picture is always decoded at the selected size, so growing the image on
            // selection needs no reload.
            LoadDepartmentImage(img, DatabaseHelper.GetPhotoFileName(department.Id, department.ImageId, AppSettings.ImageSizeFull), this.widthSelectImage, this.heightSelectImage);

            TextView emptyViewRight = new TextView(cv.Context) { Id = View.GenerateViewId(), LayoutParameters = new RelativeLayout.LayoutParams(isLast ? (int)this.departmentHMargin : (int)(this.departmentItemMargin / 2), 1) };

            cv.AddView(emptyViewRight);

            // The right spacer's layout params are replaced so it sits right of the image; the
            // button's right edge is aligned to this spacer.
            lp = new RelativeLayout.LayoutParams(isLast ? (int)this.departmentHMargin : (int)(this.departmentItemMargin / 2), 1);
            lp.AddRule(LayoutRules.RightOf, img.Id);

            emptyViewRight.LayoutParameters = lp;
            emptyViewRight.RequestLayout();
            emptyViewRight.SetHidden(false);

            float textMarginTop = 5 * this.density;

            TextView lbl = new TextView(cv.Context) { Gravity = GravityFlags.CenterHorizontal, Id = View.GenerateViewId() };

            cv.AddView(lbl);

            lbl.SetIdentity(department.Id);
            lbl.SetMaxLines(1);
            lbl.SetSingleLine(true);

            Util.SetTextFont(AppConfig.FontSizeButtonListCell + (isFirst ? 1 : 0), isFirst, lbl);
            Util.SetTextColor(AppColor.CaptionText, lbl);
            lbl.Ellipsize = TextUtils.TruncateAt.End;

            lbl.SetText(department.Name);

            // The label padding leaves 5 dp above the text and the vertical margin below it.
            lbl.SetPadding(0, (int)textMarginTop, 0, (int)this.departmentVMargin);

            lp = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            lp.AddRule(LayoutRules.Below, img.Id);
            lp.AddRule(LayoutRules.AlignLeft, img.Id);
            lp.AddRule(LayoutRules.AlignRight, img.Id);

            lbl.LayoutParameters = lp;
            lbl.RequestLayout();

            // Only the first label is measured, so the label height is added to
            // vDepartmentViewHeight once per rebuild.
            if (isFirst)
            {
                lbl.Measure(0, 0);
                this.vDepartmentViewHeight += lbl.MeasuredHeight;
            }

            // A background-less button spans from the top of the cell to the bottom of the label
            // and to the right spacer's edge, so a tap anywhere on the item selects it.
            Button btn = new Button(cv.Context) { Background = null };

            cv.AddView(btn);

            btn.SetIdentity(department.Id);

            lp = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            lp.AddRule(LayoutRules.AlignParentTop);
            lp.AddRule(LayoutRules.AlignBottom, lbl.Id);
            lp.AddRule(LayoutRules.AlignParentLeft);
            lp.AddRule(LayoutRules.AlignRight, emptyViewRight.Id);

            // The button starts 5 dp below the top of the cell.
            lp.TopMargin = (int)(5 * this.density);

            btn.LayoutParameters = lp;
            btn.RequestLayout();

            btn.Click -= departmentItem_OnClick;
            btn.Click += departmentItem_OnClick;

            return cv;
        }

        /// <summary>
        /// Switches to the department whose id the tapped view carries. A real tap on the active
        /// department does nothing; a call with null event args skips that check.
        /// </summary>
        private async void departmentItem_OnClick(object sender, EventArgs e)
        {
            var departmentId = (sender as View).GetIdentity();

            if (e != null)
            {
                if (AppSettings.DepartmentIdActive.ToString() == departmentId)
                {
                    return;
                }
            }

            // When the config clears the basket on a department change and the basket is not
            // empty, a dialog titled with the new department's name in upper case asks first.
            // Confirming clears the basket and then switches.
            if (AppConfig.External.ClearBasketAfterChangeDepartment && DatabaseHelper.GetBasketCount() > 0)
            {
                var newDepartmnet = (await DatabaseHelper.GetDepartmentListAsync())?.Find(x => x.Id.ToString() == departmentId);

                PopupSimpleDialog alert = new PopupSimpleDialog(newDepartmnet?.Name?.ToUpper(), "При смене заведения корзина будет очищена. Вы хотите продолжить?", "Да", "Нет", null)
                {
                    Cancelable = true
                };

                alert.OkClick -= Alert_OkClick;
                alert.OkClick += Alert_OkClick;

                async void Alert_OkClick()
                {
                    DatabaseHelper.ClearBasket();

                    await this.ChangeDepartmentAsync(new Guid(departmentId));
                }

                alert.Show(this.context);

                return;
            }

            await this.ChangeDepartmentAsync(new Guid(departmentId));
        }

        /// <summary>
        /// Обновление позиции падписи заведения
        /// </summary>
        private void UpdateDepartmentView()
        {
            // Restyles the carousel for the active department and scrolls it into view; nothing
            // happens while the carousel is hidden.
            if (!this.vDepartment.IsVisible())
                return;
            Guid selectId = AppSettings.DepartmentIdActive;
            int lastScrollX = svDepartment.ScrollX;

            int offsetMoveLeft = 0;
            int offsetMoveRight = 0;

            for (int i = 0; i < this.svDepartment.ChildCount; i++)
            {
                if (this.svDepartment.GetChildAt(i) is LinearLayout vContent)
                {
                    for (int j = 0; j < vContent.ChildCount; j++)
                    {
                        if (vContent.GetChildAt(j) is RelativeLayout vItem)
                        {
                            // The selected item is fully opaque with a larger bold label, a larger
                            // image and elevation on API 21 and up. Other items are at 0.7 alpha
                            // with normal size.
                            bool isSelect = (vItem.GetIdentity() == selectId.ToString());

                            vItem.Alpha = isSelect ? 1f : 0.7f;

                            for (int k = 0; k < vItem.ChildCount; k++)
                            {
                                var child = vItem.GetChildAt(k);

                                if (!child.IsVisible())
                                    continue;

                                // Buttons are TextViews as well but carry no text, so the text
                                // check limits the font change to the department name label and
                                // skips the empty spacers.
                                if (child is TextView lbl && lbl.Text.IsNotNull())
                                {
                                    Util.SetTextFont(AppConfig.FontSizeButtonListCell + (isSelect ? 1 : 0), isSelect, lbl);
                                }

                                if (child is ImageView img)
                                {
                                    RelativeLayout.LayoutParams lp = (RelativeLayout.LayoutParams)img.LayoutParameters;

                                    lp.Width = isSelect ? this.widthSelectImage : this.widthImage;
                                    lp.Height = isSelect ? this.heightSelectImage : this.heightImage;

                                    img.LayoutParameters = lp;
                                    img.RequestLayout();

                                    // Pixel positions of the selected item's edges. Example with
                                    // 48 px margins, 277 px items, a 332 px selected item and a
                                    // 1080 px screen: index 2 gives left 650 and right −2; index 4
                                    // gives right 648. The last item uses the full content width,
                                    // which scrolls to the end.
                                    if (isSelect)
                                    {
                                        offsetMoveLeft = j == 0 ? 0 : (int)(this.departmentHMargin + ((this.widthImage + this.departmentItemMargin) * j) - this.departmentItemMargin);
                                        offsetMoveRight = j == vContent.ChildCount - 1 ? vContent.Width : (int)(this.departmentHMargin + ((this.widthImage + this.departmentItemMargin) * j) + this.widthSelectImage + this.departmentItemMargin - this.screenWidth);
                                    }

                                    if ((int)Build.VERSION.SdkInt >= 21)
                                    {
                                        img.Elevation = isSelect ? 7 * this.density : 0;
                                    }
                                }
                            }
                        }
                    }

                    // Only the first LinearLayout inside the scroll view is the content row, so
                    // the scan stops after it.
                    break;
                }
            }

            // If the selected item's left edge is left of the current scroll, the carousel scrolls
            // back to it; if its right edge is past the screen, it scrolls just far enough to show
            // it. When the carousel is not laid out yet (width 0), the scroll is posted 500 ms
            // later.
            if (offsetMoveLeft < lastScrollX)
            {
                this.svDepartment.PostDelayed(() => svDepartment.SmoothScrollTo(offsetMoveLeft, 0), this.svDepartment.Width > 0 ? 0 : 500);
            }
            else if (offsetMoveRight > lastScrollX)
            {
                this.svDepartment.PostDelayed(() => svDepartment.SmoothScrollTo(offsetMoveRight, 0), this.svDepartment.Width > 0 ? 0 : 500);
            }
        }

        /// <summary>
        /// Finds the carousel cell with this department id and reloads its first visible ImageView
        /// at selected size.
        /// </summary>
        private void SetDepartmentImage(Guid departmentId, string fileName)
        {
            if (this.svDepartment == null)
                return;

            for (int i = 0; i < this.svDepartment.ChildCount; i++)
            {
                var lp = this.svDepartment.GetChildAt(i) as LinearLayout;

                if (lp != null)
                {
                    for (int j = 0; j < lp.ChildCount; j++)
                    {
                        var cv = lp.GetChildAt(j) as RelativeLayout;

                        if (cv != null)
                        {
                            if ((cv?.GetIdentity()) == departmentId.ToString())
                            {
                                for (int k = 0; k < cv.ChildCount; k++)
                                {
                                    var img = cv.GetChildAt(k) as ImageView;

                                    if (img != null)
                                    {
                                        if (img.IsVisible())
                                        {
                                            LoadDepartmentImage(img, fileName, this.widthSelectImage, this.heightSelectImage);

                                            return;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Загрузка изображения заведения
        /// </summary>
        public void LoadDepartmentImage(ImageView imageView, string fileName, int width, int height)
        {
            // Shows a placeholder when the file is missing. Otherwise Picasso loads the file
            // resized to width × height, with rounded corners and centre-crop when ActionCellRound
            // is positive, and centre-inside when it is not.
            if (imageView == null || UtilShared.IsNull(fileName))
            {
                return;
            }

            if (!DatabaseHelper.CheckPhoto(fileName))
            {
                imageView.SetScaleType(ImageView.ScaleType.CenterInside);
                imageView.SetImageResource(Resource.Drawable.img_no_photo);
            }
            else
            {
                imageView.SetScaleType(ImageView.ScaleType.CenterCrop);

                if (AppConfig.ActionCellRound > 0)
                    Picasso.Get().Load(new File(fileName)).Resize(width, height).Transform(new RoundTransform(AppConfig.ActionCellRound, "all")).CenterCrop().Into(imageView);
                else
                    Picasso.Get().Load(new File(fileName)).Resize(width, height).CenterInside().Into(imageView);
            }
        }

        /// <summary>
        /// Opens the full department list from the host group with request code 1, passing only the
        /// department ids.
        /// </summary>
        private void ShowDepartmentFullList()
        {
            Intent intent = new Intent(this.context, typeof(DepartmentListForm));
            intent.PutExtra("paramDepartmentIdList", UtilShared.Serialized(departmentList.Select(d=>d.Id)));

            this.Parent.StartActivityForResult(intent, 1, ActivityOptions.MakeCustomAnimation(this.context, Resource.Animation.animation_in_down, Resource.Animation.animation_out_down).ToBundle());
        }
        #endregion

        #region SetAdapter
        /// <summary>
        /// Builds the group grid or product list first, then the action pager unless the config
        /// hides it. A zero actionViewHeight means the pager has not been sized yet.
        /// </summary>
        private void SetAdapter()
        {
            SetGroupProductAdapter();

            if (!this.configExternal.MarketingActionMainHidden)
            {
                if (this.actionViewHeight == 0)
                {
                    SetActionAdapter();
                }
                else
                {
                    UpdateActionAdapter();
                }
            }
        }

        /// <summary>
        /// Sizes the action pager once. The right margin is at least the cell's right margin; the
        /// page width is the screen minus left and right margins, and scale compares it to a cell
        /// with the left margin on both sides.
        /// </summary>
        private void SetActionAdapter()
        {
            if (this.actionList == null)
            {
                return;
            }

            this.actionMarginRight = (int)AppConfig.ActionMarginRight;

            if (this.actionMarginRight < AppConfig.ActionCellMarginRight)
                this.actionMarginRight = (int)AppConfig.ActionCellMarginRight;

            // Example at density 3 with a 1080 px screen, a 16 dp left margin and a 40 dp right
            // margin: cvWidth = 1080 − 96 = 984, viewWidth = 1080 − 168 = 912, scale ≈ 0.927. The
            // photo is 912 px wide, and 456 px tall with an aspect of 2.
            float cvWidth = this.screenWidth - (AppConfig.ActionCellMarginLeft + AppConfig.ActionCellMarginLeft) * this.density;
            float viewWidth = this.screenWidth - (AppConfig.ActionCellMarginLeft + this.actionMarginRight) * this.density;

            scale = viewWidth / cvWidth;

            // Convert.ToInt16 rounds to the nearest integer and throws OverflowException above
            // 32767.
            this.actionPhotoWidth = Convert.ToInt16(viewWidth);
            this.actionPhotoHeight = Convert.ToInt16(this.actionPhotoWidth / AppConfig.ActionPhotoHeightAspect);

            int textHeight = Convert.ToInt16((AppConfig.ActionNameHeight + AppConfig.ActionCellMarginTop + AppConfig.ActionCellMarginBottom) * this.density);

            this.actionViewHeight = this.actionPhotoHeight + textHeight;
            this.actionViewIndicatorHeight = (int)(AppConfig.ActionIndicatorViewHeight * this.density);

            this.vpAction.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, this.actionViewHeight);
            this.vpAction.RequestLayout();

            // The gap between pages equals the left cell margin in pixels.
            this.vpAction.PageMargin = Convert.ToInt16(AppConfig.ActionCellMarginLeft * this.density);

            UpdateActionAdapter();
        }

        /// <summary>
        /// Rebuilds the action pager content from actionList and sets the block height. Nothing is
        /// done while the list has not been loaded (null).
        /// </summary>
        private void UpdateActionAdapter()
        {
            if (this.actionList == null)
            {
                return;
            }

            this.vActionIndicator.RemoveAllViews();

            if (this.actionList.Count > 0)
            {
                this.vActionViewHeight = this.actionViewHeight;

                var adapter = new ActionPageAdapter(this, actionList, actionPhotoWidth, actionPhotoHeight, this.scale);

                adapter.OnItemClick -= OnActionItemClick;
                adapter.OnItemClick += OnActionItemClick;

                this.vpAction.Adapter = adapter;

                // Several actions get swiping, a dot per action (only when the indicator height is
                // positive) and the indicator row height. A single action gets no paging and a
                // small bottom space instead.
                if (this.actionList.Count > 1)
                {
                    this.vpAction.PageScrolled -= vAction_PageScrolled;
                    this.vpAction.PageScrolled += vAction_PageScrolled;

                    float indicatorSize = AppConfig.ActionIndicatorSize * this.density;
                    float indicatorSpacing = 8 * this.density;

                    // Dots are spaced 8 dp apart, the first with no left margin, and dot 0 starts
                    // checked.
                    for (int i = 0; i < this.actionList.Count; i++)
                    {
                        if (AppConfig.ActionIndicatorViewHeight > 0)
                            AddActionIndicatorView((int)indicatorSize, i == 0 ? 0 : (int)indicatorSpacing);
                    }

                    if (AppConfig.ActionIndicatorViewHeight > 0)
                        ActionIndicatorSelect(0);

                    this.vActionViewHeight += this.actionViewIndicatorHeight;
                    this.vActionIndicator.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, actionViewIndicatorHeight);
                    this.vpAction.SetPagingEnabled(true);
                }
                else
                {
                    this.vpAction.PageScrolled -= vAction_PageScrolled;

                    this.vActionViewHeight += (int)(AppConfig.ActionCellMarginRight * this.density);
                    this.vActionIndicator.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, LinearLayout.LayoutParams.WrapContent);
                    this.vpAction.SetPagingEnabled(false);
                }

                this.vActionIndicator.RequestLayout();

                this.vActionView.SetVisible(true);
                this.vHeader.SetVisible(true);
            }
            else
            {
                // With no active actions the block is hidden and its height set to zero, so it
                // takes no space in the header.
                this.vActionViewHeight = 0;
                this.vActionView.SetHidden(true);
                this.vActionView.Parent.RequestLayout();
            }

            this.vActionView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, this.vActionViewHeight);
            this.vActionView.RequestLayout();

            // In list mode the list header spacer must match the new header height, otherwise the
            // first rows would sit under the overlaying header or leave a gap.
            var groupHeader = this.lvProduct?.FindViewWithTag("header");

            if (groupHeader != null && this.configExternal.GroupListHidden)
            {
                var space = groupHeader.FindViewById<Space>(Resource.Id.vHiddenGroup);
                space.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)this.vDepartmentViewHeight + this.vActionViewHeight);
                space.RequestLayout();
            }

            // Arms the auto-advance; RunMarketingActionSlider itself does nothing for an empty
            // list or a zero interval.
            RunMarketingActionSlider();
        }

        /// <summary>
        /// Подготовка контента для меню
        /// </summary>
        private void SetGroupProductAdapter()
        {
            // Grid mode: hides the product list, removes the old cells (detaching their click
            // handler and disposing them) and lays the groups out in rows of GroupListColumnCount
            // cells inside svBase.
            if (!configExternal.GroupListHidden)
            {
                this.vProductHeader.SetHidden(true);
                this.lvProduct.SetHidden(true);

                int viewMarginBottom = (int)(AppConfig.ListItemGroupMarginBottom * this.density);
                int viewMarginLeft = (int)(AppConfig.ListItemGroupMarginLeft * this.density);
                int viewMarginRight = (int)(AppConfig.ListItemGroupMarginRight * this.density);

                // Cell width shares the screen after the margins. Example: 8 dp margins at density
                // 3 (24 px) and 2 columns give (1080 − 48 − 24) / 2 = 504 px; with an aspect of
                // 1.2 the height is 420 px.
                float viewPhotoWidth = ((this.screenWidth - (viewMarginLeft * configExternal.GroupListColumnCount) - viewMarginRight) / configExternal.GroupListColumnCount);
                float viewPhotoHeight = viewPhotoWidth / configExternal.GroupListItemHeightAspect;

                while (this.vGroup.ChildCount > 0)
                {
                    var vRow = (LinearLayout)this.vGroup.GetChildAt(0);

                    while (vRow.ChildCount > 0)
                    {
                        var cell = (GroupListCell)vRow.GetChildAt(0);

                        cell.OnItemClick -= OnGroupItemClick;
                        cell.Dispose();

                        vRow.RemoveViewAt(0);
                    }

                    vRow.Dispose();

                    this.vGroup.RemoveViewAt(0);
                }

                this.vGroup.RemoveAllViews();

                LinearLayout vContent = null;

                groupViewCount = 0;

                // A new row starts every GroupListColumnCount groups. For example, 5 groups in 2
                // columns give rows of 2, 2 and 1 cells.
                foreach (var group in this.groupList)
                {
                    if (vContent == null || groupViewCount % configExternal.GroupListColumnCount == 0)
                    {
                        vContent = new LinearLayout(this) { Orientation = Orientation.Horizontal };

                        LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                        lp.SetMargins(0, 0, 0, viewMarginBottom);
                        vContent.LayoutParameters = lp;
                        vContent.RequestLayout();

                        this.vGroup.AddView(vContent);
                    }

                    // Outer cells get the full side margin and inner edges half of it. In 2
                    // columns, cell 0 gets 24/12 px and cell 1 gets 12/24 px, so 24 + 504 + 12 +
                    // 12 + 504 + 24 = 1080.
                    bool isLeft = (groupViewCount % configExternal.GroupListColumnCount) == 0;
                    bool isRight = ((groupViewCount + 1) % configExternal.GroupListColumnCount) == 0;
                    vContent.AddView(AddGroupView(group, (int)viewPhotoWidth, (int)viewPhotoHeight, (int)(isLeft ? viewMarginLeft : viewMarginLeft / 2f), (int)(isRight ? viewMarginRight : viewMarginRight / 2f)));

                    groupViewCount++;
                }

                this.vGroup.RequestLayout();
                this.svBase.SetVisible(true);
            }
            else
            {
                // List mode: the group grid is hidden and the category bar shown above the list. A
                // header spacer inside the ListView reserves room for the overlaying header.
                this.svBase.SetHidden(true);

                this.vProductHeader.SetVisible(true);
                this.vProductHeader.BringToFront();

                // The header has two spaces: vHiddenGroup is sized to the carousel and action
                // heights, and vSticky marks where the category bar rests while the header is on
                // screen.
                var groupHeader = this.LayoutInflater.Inflate(Resource.Layout.group_list_cell_empty, this.lvProduct, false) as ViewGroup;
                var viewSpace = groupHeader.FindViewById<Space>(Resource.Id.vHiddenGroup);
                var stickyViewSpace = groupHeader.FindViewById<Space>(Resource.Id.vSticky);
                viewSpace.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)this.vDepartmentViewHeight + this.vActionViewHeight);
                viewSpace.RequestLayout();

                // Removes the header views from earlier builds, found by tag or by the stored
                // reference. The loop stops if neither is found, so it cannot spin.
                while (this.lvProduct.HeaderViewsCount > 0)
                {
                    var header = this.lvProduct.FindViewWithTag("header") ?? this.groupHeaderView;

                    if (header != null)
                    {
                        this.lvProduct.RemoveHeaderView(header);
                        this.groupHeaderView = null;
                    }
                    else
                    {
                        break;
                    }
                }

                groupHeader.Tag = "header";

                this.lvProduct.AddHeaderView(groupHeader);
                this.groupHeaderView = groupHeader;

                this.lvProduct.Scroll -= lvProduct_Scroll;
                this.lvProduct.Scroll += lvProduct_Scroll;

                // Because a header view is present, ListView wraps the adapter in a
                // HeaderViewListAdapter. Code that needs the ProductListAdapter therefore unwraps
                // WrappedAdapter.
                this.lvProduct.Adapter = new ProductListAdapter(this, productExList, AppConfig.AppType == "befit", true, false);

                (((lvProduct.Adapter as HeaderViewListAdapter).WrappedAdapter) as ProductListAdapter).OnBasketClick -= AddBasket;
                (((lvProduct.Adapter as HeaderViewListAdapter).WrappedAdapter) as ProductListAdapter).OnBasketClick += AddBasket;
                this.lvProduct.ItemClick -= ShowProductActivity;
                this.lvProduct.ItemClick += ShowProductActivity;

                // Moves the overlay header and the category bar with the list, and keeps the
                // category selection in step with the rows.
                void lvProduct_Scroll(object sender, AbsListView.ScrollEventArgs e)
                {
                    if (this.lvProduct.FirstVisiblePosition == 0)
                    {
                        this.vHeader.SetVisible(this.vDepartmentViewHeight + this.vActionViewHeight > 0);

                        var vItem = this.lvProduct.GetChildAt(0);
                        var firstItemTop = 0;

                        if (vItem != null)
                        {
                            firstItemTop = vItem.Top;
                        }

                        // The bar follows the sticky spacer until it reaches the top, then stays
                        // there. Example: spacer top 600 with the list scrolled to −250 puts the
                        // bar at 350; at −700 it is clamped to 0.
                        var stickyViewTop = stickyViewSpace.Top;
                        this.vProductHeader.SetY(Math.Max(0, stickyViewTop + firstItemTop));

                        if (this.vDepartmentViewHeight + this.vActionViewHeight > 0)
                        {
                            this.vHeader.SetY(firstItemTop);
                        }
                    }
                    else
                    {
                        // Once the header row has scrolled out, the header overlay is hidden (when
                        // it has visible content) and the bar is pinned at the top.
                        if (this.vActionView.IsVisible() || this.vDepartment.IsVisible())
                        {
                            this.vHeader.SetHidden(true);
                        }

                        this.vProductHeader.SetY(0);                       
                    }

                    if (!isManualScroll)
                    {
                        var adapter = ((lvProduct.Adapter as HeaderViewListAdapter).WrappedAdapter) as ProductListAdapter;

                        if (adapter != null && adapter.Count > this.lvProduct.FirstVisiblePosition)
                        {
                            // Reads the adapter item at the index equal to the first visible list
                            // position and selects the category button whose identity equals that
                            // product's Key.
                            var product = adapter[this.lvProduct.FirstVisiblePosition];

                            if (product?.Product?.Key != null)
                            {
                                string key = adapter[this.lvProduct.FirstVisiblePosition].Product.Key.ToString();

                                for (int j = 0; j <= this.vProductHeaderContent.ChildCount; j++)
                                {
                                    if (this.vProductHeaderContent?.GetChildAt(j) != null)
                                    {
                                        var child = this.vProductHeaderContent.GetChildAt(j);

                                        bool selectedNew = (key == child.GetIdentity());

                                        if (child.Selected != selectedNew)
                                        {
                                            child.Selected = selectedNew;

                                            if (selectedNew)
                                            {
                                                var scrollView = this.vProductHeaderContent.Parent as HorizontalScrollView;
                                                // Scrolls the bar just enough to show the newly
                                                // selected button. Example: a button at left 900,
                                                // 200 wide with 24 + 24 padding ends at 1148; with a
                                                // 1080 px bar at scroll 0 it scrolls to 68.
                                                var right = child.Left + child.Width + child.PaddingLeft + child.PaddingRight;

                                                if (right > scrollView.ScrollX + scrollView.Width)
                                                {
                                                    scrollView.SmoothScrollTo(right - scrollView.Width, 0);
                                                }
                                                else if (child.Left < scrollView.ScrollX)
                                                {
                                                    scrollView.SmoothScrollTo(child.Left, 0);
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }

                this.lvProduct.SetVisible(true);

                // Tracks the Key of the previous product while the category buttons are built.
                Guid groupId = Guid.Empty;

                LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
                // Selected buttons use the tab selection colour, or the button selection colour
                // when that one is transparent; unselected buttons are gray.
                var c1 = new ColorStateList(new int[][] { new int[] { Android.Resource.Attribute.StateSelected }, new int[] { } },
                                            new int[] { Util.IsTransparent(AppColor.TabBarItemSelect) ? AppColor.ButtonSelectBG : AppColor.TabBarItemSelect, AppColor.Gray });

                int marginH = (int)(8 * density);
                int marginV = (int)(6 * this.density);

                this.vProductHeaderContent.RemoveAllViews();

                // A button is added whenever the Key differs from the previous product's, so each
                // run of consecutive products sharing a Key gets one button.
                foreach (var item in this.productExList)
                {
                    if (groupId != item.Product.Key)
                    {
                        Button btn = new Button(this);

                        Util.SetTextFont(AppConfig.ListItemCaptionTextFont, AppConfig.FontSizeListItemCaptionText, AppConfig.ListItemCaptionTextBold, btn);

                        btn.SetText(item.Product.KeyName?.ToUpper(AppConfig.CategoryTextUpper));
                        btn.Background = null;

                        btn.SetTextColor(c1);

                        btn.Click -= btn_Click;
                        btn.Click += btn_Click;

                        btn.SetIdentity(item.Product.Key);

                        btn.SetMinWidth(1);// убираем минимальную ширину кнопки
                        btn.SetMinimumWidth(1);
                        btn.SetPadding(marginH, marginV, marginH, marginV);
                        btn.LayoutParameters = lp;
                        btn.RequestLayout();

                        // The first category button starts selected.
                        btn.Selected = vProductHeaderContent.ChildCount == 0;

                        vProductHeaderContent.AddView(btn);

                        groupId = item.Product.Key;
                    }
                }

                // Selects the tapped category and scrolls the list to the first product with that
                // Key, using the same jump-then-smooth-scroll approach as ScrollToProductPosition.
                void btn_Click(object sender, EventArgs on)
                {
                    var btn = sender as Button;

                    for (int i = 0; i < this.vProductHeaderContent.ChildCount; i++)
                    {
                        (this.vProductHeaderContent.GetChildAt(i) as Button).Selected = (this.vProductHeaderContent.GetChildAt(i) as Button).GetIdentity() == btn.GetIdentity();
                    }


                    var groupIdStr = btn.GetIdentity();

                    var position = this.productExList.FindIndex(x => x.Product.Key.ToString() == groupIdStr);

                    if (position >= 0)
                    {
                        this.isManualScroll = true;

                        var newPosition = position;
                        var tempPosition = -1;

                        if (newPosition - this.lvProduct.FirstVisiblePosition > 10)
                            tempPosition = newPosition - 10;
                        else if (this.lvProduct.FirstVisiblePosition - newPosition > 10)
                            tempPosition = newPosition + 10;

                        if (tempPosition >= 0)
                            this.lvProduct.SetSelection(tempPosition);

                        DeterminedScrollTo(this.lvProduct, newPosition, this.vProductHeader.Height);

                        this.isManualScroll = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one group cell. The Tag holds the group id string, which is how UpdateImage finds
        /// the cell.
        /// </summary>
        private View AddGroupView(Group group, int viewPhotoWidth, int viewPhotoHeight, int marginLeft, int marginRight)
        {
            GroupListCell cell = new GroupListCell(this);

            cell.UpdateCell(group, viewPhotoWidth, viewPhotoHeight, marginLeft, marginRight);

            cell.OnItemClick -= OnGroupItemClick;
            cell.OnItemClick += OnGroupItemClick;

            cell.Tag = group.Id.ToString();

            return cell;
        }

        /// <summary>
        /// Adds a pager dot as an empty ToggleButton whose drawable shows the checked state.
        /// </summary>
        private void AddActionIndicatorView(int size, int marginLeft)
        {
            ToggleButton idvView = new ToggleButton(this) { Text = string.Empty };
            idvView.Background = this.Resources.GetDrawable(Resource.Drawable.toggle_view_pager_custom, null);

            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(size, size);
            lp.SetMargins(marginLeft, 0, 0, 0);

            idvView.LayoutParameters = lp;
            idvView.RequestLayout();

            this.vActionIndicator.AddView(idvView);
        }

        /// <summary>
        /// Checks only the dot at position; an out-of-range position falls back to 0.
        /// </summary>
        private void ActionIndicatorSelect(int position)
        {
            if (position < 0 || position >= this.vActionIndicator.ChildCount)
            {
                position = 0;
            }

            for (int i = 0; i < this.vActionIndicator.ChildCount; i++)
            {
                (this.vActionIndicator.GetChildAt(i) as ToggleButton).Checked = (i == position);
            }
        }

        /// <summary>
        /// Moves the pager one page forward and wraps after the last page. With 3 actions it goes 0
        /// → 1 → 2 → 0.
        /// </summary>
        private void ActionViewSelectGoToNext()
        {
            if (this.vpAction == null)
            {
                return;
            }

            if (this.vpAction.CurrentItem < this.actionList.Count - 1)
            {
                this.vpAction.SetCurrentItem(this.vpAction.CurrentItem + 1, true);
            }
            else
            {
                this.vpAction.SetCurrentItem(0, true);
            }
        }

        /// <summary>
        /// Fires repeatedly while pages move, whether swiped or auto-advanced. Each call syncs the
        /// dots and restarts the slider delay, so auto-advance waits a full interval after any
        /// movement.
        /// </summary>
        private void vAction_PageScrolled(object sender, ViewPager.PageScrolledEventArgs e)
        {
            ActionIndicatorSelect(this.vpAction.CurrentItem);

            RunMarketingActionSlider();
        }

        /// <summary>
        /// Reloads the image of an action page the pager currently has built, matched by the
        /// LinearLayout tag. Pages not built at the moment are skipped.
        /// </summary>
        private void SetActionImage(Guid actionId, string fileName)
        {
            if (this.actionList == null || this.actionList.Count == 0)
            {
                return;
            }

            if (this.vpAction == null)
            {
                return;
            }

            var adapter = this.vpAction.Adapter as ActionPageAdapter;

            for (int i = 0; i < this.vpAction.ChildCount; i++)
            {
                if (this.vpAction.GetChildAt(i) is LinearLayout lr)
                {
                    if ((lr.Tag).ToString() == actionId.ToString())
                    {
                        if (lr.GetChildAt(0) is RelativeLayout rl && rl.GetChildAt(0) is ImageView imgView)
                        {
                            ActionPageAdapter.ReloadImage(imgView, fileName, adapter.ViewPhotoWidth, adapter.ViewPhotoHeight);

                        }
                    }
                }
            }
        }
        #endregion

        #region OnBackPressed
        /// <summary>
        /// Back is handled by the tab host, so the tabbed screen decides what back means.
        /// </summary>
        public override void OnBackPressed()
        {
            (this.parent.Parent as TabHostForm)?.OnBackPressed();
        }
        #endregion

        #region AppDelegate
        /// <summary>
        /// Detaches first, so repeated calls leave each handler attached once, then marks the form
        /// visible.
        /// </summary>
        private void SubscribeEvent()
        {
            UnSubscribeEvent();

            AppDelegate.Sender.OnAppInitFinish += AppInitFinishIfNeeded;
            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
            AppDelegate.Sender.OnChangeAuth += UpdateAuthIfNeeded;
            AppDelegate.Sender.OnChangeOrderType += ChangeOrderTypeIfNeeded;
            AppDelegate.Sender.OnChangeDepartment += ChangeDepartmentIfNeeded;
            AppDelegate.Sender.OnRegionChanged += ChangeRegionIfNeeded;

            this.isFormVisible = true;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnAppInitFinish -= AppInitFinishIfNeeded;
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
            AppDelegate.Sender.OnChangeAuth -= UpdateAuthIfNeeded;
            AppDelegate.Sender.OnChangeOrderType -= ChangeOrderTypeIfNeeded;
            AppDelegate.Sender.OnChangeDepartment -= ChangeDepartmentIfNeeded;
            AppDelegate.Sender.OnRegionChanged -= ChangeRegionIfNeeded;
        }

        /// <summary>
        /// This pattern repeats in the handlers below: while visible, the work runs on the UI
        /// thread at once and the flag is cleared; while stopped, the flag is set so OnResumeForm
        /// replays it.
        /// </summary>
        private void AppInitFinishIfNeeded()
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(AppInitFinish);
            }

            this.isAppInitFinish = !this.isFormVisible;
        }

        /// <summary>
        /// While stopped, image updates are queued with their data, because each one targets a
        /// different view.
        /// </summary>
        private void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(() => UpdateImage(kind, id, fileName));
            }
            else
            {
                this.updateImageList.Add(new TabHostForm.UpdateImageProgress(kind, id, fileName));
            }

            this.isUpdateImage = !this.isFormVisible;
        }

        private void UpdateAuthIfNeeded()
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(UpdateAuth);
            }

            this.isUpdateAuth = !this.isFormVisible;
        }

        private void ChangeOrderTypeIfNeeded()
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(ChangeOrderType);
            }

            this.isChangeOrderType = !this.isFormVisible;
        }

        /// <summary>
        /// When replayed from OnResumeForm, the id is the department active at resume time, not the
        /// one from the event.
        /// </summary>
        private void ChangeDepartmentIfNeeded(Guid departmentId)
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(async () => await ChangeDepartmentAsync(departmentId));
            }

            this.isChangeDepartment = !this.isFormVisible;
        }

        /// <summary>
        /// A region change reloads the whole form through LoadFormAsync.
        /// </summary>
        private void ChangeRegionIfNeeded()
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(async () => await LoadFormAsync());
            }

            this.isUpdateRegion = !this.isFormVisible;
        }

        /// <summary>
        /// Restarts the action slider whenever actions are loaded. Pending work is replayed only
        /// when the form was stopped before, because SubscribeEvent already marks it visible on
        /// first creation.
        /// </summary>
        private void OnResumeForm()
        {
            if (this.actionList != null)
            {
                RunMarketingActionSlider();
            }

            if (this.isFormVisible)
            {
                return;
            }

            this.isFormVisible = true;

            if (this.isAppInitFinish)
            {
                AppInitFinishIfNeeded();
            }

            if (this.isUpdateAuth)
            {
                UpdateAuthIfNeeded();
            }

            if (this.isUpdateImage)
            {
                UpdateResumeImageList();
            }

            if (this.isChangeOrderType)
            {
                ChangeOrderTypeIfNeeded();
            }

            if (this.isChangeDepartment)
            {
                ChangeDepartmentIfNeeded(AppSettings.DepartmentIdActive);
            }

            if (this.isUpdateRegion)
            {
                ChangeRegionIfNeeded();
            }
        }

        /// <summary>
        /// Marks the form hidden so later events are deferred, drops queued images, and cancels and
        /// disposes the action slider delay.
        /// </summary>
        private void OnStopForm()
        {
            this.isFormVisible = false;

            this.updateImageList.Clear();          

            if (this.ctsMarketingAction != null)
            {
                this.ctsMarketingAction.Cancel();
                this.ctsMarketingAction?.Dispose();
                this.ctsMarketingAction = null;
            }
        }

        /// <summary>
        /// Shows the stored region on the button once app initialization finishes; an empty region
        /// is ignored.
        /// </summary>
        private void AppInitFinish()
        {
            if (UtilShared.IsNull(AppSettings.Region))
            {
                return;
            }

            this.btnRegion.SetText(AppSettings.Region);
        }

        /// <summary>
        /// Replays queued image updates from the last to the first, removing each one. For example,
        /// with 3 entries it handles indices 2, 1, 0.
        /// </summary>
        private void UpdateResumeImageList()
        {
            if (this.updateImageList == null)
            {
                return;
            }

            var i = this.updateImageList.Count - 1;

            while (this.updateImageList.Count > 0)
            {
                this.UpdateImage(this.updateImageList[i].Kind, this.updateImageList[i].ItemId, this.updateImageList[i].FileName);
                this.updateImageList.RemoveAt(i);

                i--;
            }
        }

        /// <summary>
        /// Auth only changes the menu when private menus are enabled, so otherwise nothing is
        /// reloaded.
        /// </summary>
        private void UpdateAuth()
        {
            if (configExternal.PrivateMenuEnabled)
            {
                LoadDataSource();
            }
        }

        /// <summary>
        /// Fills the title buttons from the settings (order-type text only when an order type is
        /// active), subscribes to app events, raises a basket change, then loads departments and
        /// content.
        /// </summary>
        private async void OnCreateActivity()
        {
            Util.SetTextFont(AppConfig.FontSizeSmall, this.btnOrderType);

            if (this.configExternal.OrderTypeRequired)
            {
                OrderTypeSetVisible(AppSettings.OrderTypeActive != OrderTypeEnum.None);

                if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfService)
                {
                    this.btnOrderType.SetText("С собой");
                }
                else if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside)
                {
                    this.btnOrderType.SetText(this.configExternal.SelfServiceInsideText);
                }
                else
                {
                    this.btnOrderType.SetText("Доставка");
                }
            }
            else
            {
                OrderTypeSetVisible(false);
            }

            this.btnRegion.SetText(AppSettings.Region);

            RegionSetVisible(AppSettings.IsRegionMulty);

            SubscribeEvent();

            this.RaiseEventChangeBasket();

            await LoadFormAsync();            
        }

        /// <summary>
        /// Products with a modifier switcher or set to open their card first go to the product page
        /// instead of straight into the basket.
        /// </summary>
        private async void AddBasket(Product product, int position)
        {
            if (product.WithModifierSwitcher || product.OpenCardBeforeBasket)
            {
                this.ShowProductForm(product, position);
                return;
            }

            await AddBasketAsync(product);
        }

        /// <summary>
        /// Adds one unit. On failure it shows the inner exception message, or a generic text, and
        /// stops. On success it raises a basket change and, unless AppType has the value also
        /// passed as a flag to ProductListAdapter, shows a short confirmation.
        /// </summary>
        private async Task AddBasketAsync(Product product)
        {
            try
            {
                await BasketForm.AddBasketAsync(product, 1);
            }
            catch (Exception ex)
            {
                Util.ToastShow(ex?.InnerException?.Message ?? "Не удалось добавить товар в корзину", ToastLength.Long, this);
                return;
            }

            this.RaiseEventChangeBasket();

            if (AppConfig.AppType != "befit")
                Util.ToastShow(string.Format("{0} добавлен в корзину", product.Name), ToastLength.Short, this);
        }

        /// <summary>
        /// Does nothing for the current region. Otherwise it stores the region, empties the basket,
        /// raises a basket change, and raises the region-changed event that reloads the forms
        /// listening to it.
        /// </summary>
        private async Task ChangeRegionAsync(string region)
        {
            if (region == AppSettings.Region)
            {
                return;
            }

            await AppSettings.UpdateRegion(region);

            DatabaseHelper.ClearBasket();

            this.RaiseEventChangeBasket();

            AppDelegate.Sender?.RaiseEventRegionChanged();
        }

        /// <summary>
        /// Activates a department and reloads its content: it picks the terminal, stores and
        /// announces the department if it changed, restyles the carousel, recomputes the basket
        /// sum, reloads data and checks the order-type requirement.
        /// </summary>
        private async Task ChangeDepartmentAsync(Guid departmentId)
        {
            if (AppSettings.OrderTypeActive != OrderTypeEnum.None && AppSettings.ChkTerminalIdByDepartment != null && AppSettings.ChkTerminalIdByDepartment.Any())
            {
                // The terminal is the first mapping with no department (it applies to all) or with
                // this department. If none matches, TerminalIdActiveList becomes null, which
                // ShowPopupDialog treats as needing an order-type choice.
                var terminalId = (AppSettings.ChkTerminalIdByDepartment?.FirstOrDefault(c => c.DepartmentId == null || c.DepartmentId == departmentId))?.TerminalId;

                AppSettings.TerminalIdActiveList = terminalId.HasValue ? new List<Guid>() { terminalId.Value } : null;
            }

            // This form also listens to OnChangeDepartment, so only a real change stores and
            // raises the event; a repeat call for the same id does not raise it again.
            if (AppSettings.DepartmentIdActive != departmentId)
            {
                await AppSettings.UpdateDepartmentAsync(departmentId);

                AppDelegate.Sender?.RaiseEventChangeDepartment(departmentId);
            }
            UpdateDepartmentView();

            DatabaseHelper.UpdateBasketSum();

            this.RaiseEventChangeBasket();

            LoadDataSource();

            ShowPopupDialog();
        }

        /// <summary>
        /// Without an active order type or terminal mapping, the button is hidden and
        /// ShowPopupDialog decides whether the overlay must open. Otherwise the button text is
        /// updated and the whole form reloads.
        /// </summary>
        private async void ChangeOrderType()
        {
            if (AppSettings.OrderTypeActive == OrderTypeEnum.None ||  AppSettings.ChkTerminalIdByDepartment == null || !AppSettings.ChkTerminalIdByDepartment.Any())
            {
                OrderTypeSetVisible(false);

                ShowPopupDialog();

                return;
            }

            if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfService)
            {
                this.btnOrderType.SetText("С собой");
            }
            else if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside)
            {
                this.btnOrderType.SetText(this.configExternal.SelfServiceInsideText);
            }
            else
            {
                this.btnOrderType.SetText("Доставка");
            }

            OrderTypeSetVisible(true);

            await this.LoadFormAsync();
        }

        /// <summary>
        /// Loads the departments of the current region and selects one. With no departments the
        /// form closes, because there is nothing to show.
        /// </summary>
        private async Task LoadFormAsync()
        {            
            if (!this.isInitHeader)
            {
                InitHeader();
                this.isInitHeader = true;
            }

            this.departmentList = await DatabaseHelper.GetDepartmentListAsync(AppSettings.Region);

            if (this.departmentList == null || departmentList.Count == 0)
            {
                CloseForm();
                return;
            }

            // With several departments and a chosen order type, it drops departments whose menu
            // would be empty: no group that is in the menu, is not an action list, and has links
            // or an available product. The stop list is built from the terminals of all department
            // mappings.
            if (departmentList?.Count != 1 && this.configExternal.OrderTypeRequired && AppSettings.OrderTypeActive != OrderTypeEnum.None)
            {
                var departmentIdGroupIsEmpty = new List<Guid>();

                if (this.configExternal.OrderTypeRequired)
                {
                    List<Group> groupListByDepartment = null;

                    foreach(var department in this.departmentList)
                    {
                        groupListByDepartment = await DatabaseHelper.GetGroupListByDepartmentAsync(AppSettings.Region, department.Id, AppSettings.OrderTypeActive, this.configExternal.PrivateMenuEnabled && !AppSettings.BonusSystem.IsActive);

                        var terminalIdList = AppSettings.ChkTerminalIdByDepartment.Select(c => c.TerminalId).ToList();
                        var stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList).Where(s => s.Balance <= 0).Select(s => s.ProductId).ToList();

                        groupListByDepartment = groupListByDepartment.Where(g => g.IsIncludedInMenu && !g.IsActionList && ((g.LinkList == null) ? IsProductAvailable(g.Id, stopList, terminalIdList) : g.LinkList.Any())).ToList();

                        if (groupListByDepartment == null || !groupListByDepartment.Any())
                        {
                            departmentIdGroupIsEmpty.Add(department.Id);
                        }
                    }
                }

                // The filter is applied only if at least one department survives it and is covered
                // by a terminal mapping; otherwise the unfiltered list stays.
                if(this.departmentList.Any(d => !departmentIdGroupIsEmpty.Contains(d.Id) && AppSettings.ChkTerminalIdByDepartment.Any(c => c.DepartmentId == null || c.DepartmentId == d.Id)))
                {
                    this.departmentList = this.departmentList.Where(d => !departmentIdGroupIsEmpty.Contains(d.Id) && AppSettings.ChkTerminalIdByDepartment.Any(c => c.DepartmentId == null || c.DepartmentId == d.Id)).ToList();
                }
            }

            SetDepartmentAdapter();

            // The full department list opens automatically only on the first load, when the config
            // asks for it and there is a choice.
            if (!isInitDepartment && this.configExternal.DepartmentFullShowAtStart && departmentList.Count > 1)
            {
                ShowDepartmentFullList();
            }

            this.isInitDepartment = true;

            // Keeps the active department if it is still listed; otherwise takes the first one.
            if (this.departmentList.Count > 1)
            {
                await ChangeDepartmentAsync(this.departmentList.Any(x => x.Id == AppSettings.DepartmentIdActive) ? AppSettings.DepartmentIdActive : this.departmentList.First().Id);
            }
            else
            {
                await ChangeDepartmentAsync(this.departmentList.First().Id);
            }

            ShowPopupDialog();
        }

        /// <summary>
        /// When an order type is required but none is active or there is not exactly one active
        /// terminal, it hides the button, empties the basket and opens the order-type overlay.
        /// Otherwise the button shows only if a real order type is available.
        /// </summary>
        private void ShowPopupDialog()
        {
            if (this.configExternal.OrderTypeRequired)
            {
                if (AppSettings.OrderTypeActive == OrderTypeEnum.None || AppSettings.TerminalIdActiveList == null || AppSettings.TerminalIdActiveList.Count != 1)
                {
                    OrderTypeSetVisible(false);

                    DatabaseHelper.ClearBasket();
                    this.RaiseEventChangeBasket();

                    this.ShowOrderTypeForm();
                    return;
                }
            }

            OrderTypeSetVisible(this.configExternal.OrderTypeRequired && this.configExternal.OrderTypeListAvailable.Any(x => x != OrderTypeEnum.None));
        }

        /// <summary>
        /// async void wrapper, so synchronous callers can start a reload without awaiting it.
        /// </summary>
        private async void LoadDataSource()
        {
            await LoadDataSourceAsync();
        }

        /// <summary>
        /// Reloads actions and either groups or products for the active region, department and
        /// order type, then rebuilds the views.
        /// </summary>
        private async Task LoadDataSourceAsync()
        {
            // The dim shadow appears only on the first load (actionList still null); later reloads
            // show just the spinner.
            StartProgress(this.actionList == null);

            try
            {                             
                if (this.configExternal.MarketingActionAvailable && !this.configExternal.MarketingActionMainHidden)
                {
                    this.actionList = (await DatabaseHelper.GetActionListAsync(AppSettings.Region, AppSettings.DepartmentIdActive))?.Where(x => x.IsActive(DateTime.Now))?.ToList();  
                }

                if (!this.configExternal.GroupListHidden)
                {
                    this.groupList = await DatabaseHelper.GetGroupListByDepartmentAsync(AppSettings.Region, AppSettings.DepartmentIdActive, AppSettings.OrderTypeActive, this.configExternal.PrivateMenuEnabled && !AppSettings.BonusSystem.IsActive);

                    var stopList = DatabaseHelper.GetStopListByTerminal(AppSettings.TerminalIdActiveList).Where(x => x.Balance <= 0).Select(x => x.ProductId).ToList();

                    // Keeps groups that are in the menu and are not action lists. A group without
                    // links needs an available product; a group with links needs at least one
                    // link.
                    this.groupList = this.groupList.Where(g => g.IsIncludedInMenu && !g.IsActionList && ((g.LinkList == null) ? IsProductAvailable(g.Id, stopList, AppSettings.TerminalIdActiveList) : g.LinkList.Any())).ToList();
                }
                else
                {
                    // Only products that belong to a parent group are kept.
                    this.productExList = (await DatabaseHelper.GetProductExListByDepatmentAsync(AppSettings.Region, AppSettings.DepartmentIdActive, AppSettings.OrderTypeActive, false))?.Where(p => p.Product.ParentGroup != null && p.Product.ParentGroup != Guid.Empty)?.ToList();

                    // With no product list the method returns early. The finally block still stops
                    // the progress, but SetAdapter is skipped.
                    if (this.productExList == null)
                    {
                        return;
                    }

                    var terminalIdList = AppSettings.TerminalIdActiveList;
                    var stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList).Where(s => s.Balance <= 0).Select(s => s.ProductId).ToList();

                    // A product stays if no terminal is active, it has no prohibitions, or at
                    // least one active terminal is not among them. For example, terminals {A, B}
                    // with a prohibition on A keep it; a prohibition on both removes it.
                    this.productExList = this.productExList.Where(p => p.Product.IsIncludedInMenu && (terminalIdList == null || p.Product.ProhibitedToSaleOn == null || terminalIdList.Except(p.Product.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any())).ToList();

                    // A product counts as out of stock only when its id appears in the stop list
                    // at least as many times as there are active terminals. With 2 terminals and
                    // one stop entry it stays. Depending on config, such products are either
                    // marked unavailable or removed.
                    if (stopList != null && stopList.Any() && terminalIdList != null && terminalIdList.Any())
                    {
                        if (AppConfig.External.ProductInStopListVisible)
                        {
                            this.productExList.ForEach(productEx =>
                            {
                                if (productEx?.Product != null && stopList.Count(s => s == productEx.Product.Id) >= terminalIdList.Count)
                                {
                                    productEx.Product.Unavailable = true;
                                }
                            });
                        }
                        else
                        {
                            this.productExList = this.productExList.Where(p => stopList.Count(s => s == p.Product.Id) < terminalIdList.Count).ToList();
                        }
                    }

                    // Refreshes each product's price and default modifier sum for the active
                    // terminals before the list is built.
                    this.productExList.ForEach(productEx =>
                    {
                        if (productEx?.Product != null)
                        {
                            productEx.Product.PriceByTerminalUpdate();
                            productEx.Product.ModifierDefaultSumByTerminalUpdate();
                        }
                    });
                }
            }
            finally
            {
                this.StopProgress();
            }

            // Runs after the progress is stopped, and only when loading did not return early or
            // throw.
            this.SetAdapter();
        }

        /// <summary>
        /// Arms one auto-advance step. A zero interval or an empty list disables it. Any pending
        /// delay is cancelled first, and a cancelled delay ends quietly through the catch.
        /// </summary>
        private async void RunMarketingActionSlider()
        {
            if (this.actionList == null || !this.actionList.Any() || this.configExternal.MarketingActionSlideInterval == 0)
            {
                return;
            }

            StopMarketingActionSlider();

            this.ctsMarketingAction = new CancellationTokenSource();

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(this.configExternal.MarketingActionSlideInterval), this.ctsMarketingAction.Token);
            }
            catch
            {
                return;
            }

            // Advancing changes the page, which fires PageScrolled and re-arms this method, so the
            // slider keeps running as a chain of single steps.
            await MarketingActionGoToNext();
        }

        /// <summary>
        /// Only cancels the pending delay; OnStopForm disposes the source.
        /// </summary>
        private void StopMarketingActionSlider()
        {
            if (this.ctsMarketingAction != null)
            {
                this.ctsMarketingAction.Cancel();
            }
        }

        /// <summary>
        /// Before each advance, re-reads the actions active now. If the count or the order of ids
        /// differs, it swaps the list and rebuilds the pager (which re-arms the slider); otherwise
        /// it advances one page.
        /// </summary>
        private async Task MarketingActionGoToNext()
        {
            if (this.actionList == null || !this.actionList.Any())
            {
                return;
            }

            var actionListCheck = (await DatabaseHelper.GetActionListAsync(AppSettings.Region, AppSettings.DepartmentIdActive))?.Where(x => x.IsActive(DateTime.Now))?.ToList();

            var setUpdate = false;

            if (this.actionList.Count != actionListCheck.Count)
            {
                setUpdate = true;
            }
            else
            {
                for (int i = 0; i < this.actionList.Count; i++)
                {
                    if (this.actionList[i].Id != actionListCheck[i].Id)
                    {
                        setUpdate = true;
                        break;
                    }
                }
            }

            if (setUpdate)
            {
                this.actionList = actionListCheck;

                UpdateActionAdapter();
            }
            else
            {
                // With a single action there is no page to move to, so it simply re-arms, which
                // keeps checking for new actions at each interval.
                if (this.actionList.Count <= 1 && !setUpdate)
                {
                    RunMarketingActionSlider();
                    return;
                }

                ActionViewSelectGoToNext();
            }
        }

        /// <summary>
        /// True when at least one product of the group passes the terminal prohibition rule and is
        /// not out of stock on every active terminal. The stop list is ignored when no terminals
        /// are active, the stop list is empty, or stopped products are shown anyway; a null product
        /// list gives false.
        /// </summary>
        private bool IsProductAvailable(Guid groupId, List<Guid> stopList, List<Guid> terminalIdList)
        {
            var productList = DatabaseHelper.GetProductListByGroup(groupId);

            if (productList == null)
                return false;

            var productInStopListVisible = this.configExternal.ProductInStopListVisible;

            return productList.Where(p => (terminalIdList == null || p.ProhibitedToSaleOn == null || terminalIdList.Except(p.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any()) &&
                                          (stopList == null || productInStopListVisible || terminalIdList == null || stopList.Count == 0 || (stopList.Count(s => s == p.Id)) < terminalIdList.Count))
                              .ToList().Any();
        }

        /// <summary>
        /// Waits two seconds after the last carousel scroll and then re-snaps to the selected
        /// department on the UI thread. A newer scroll cancels the wait, which ends quietly through
        /// the catch. The using block disposes the source when the wait finishes or is cancelled.
        /// </summary>
        private async void RunTimerDepartmentSlide()
        {
            CancelTimerDepartmentSlide();

            using (this.ctsDepartmentSlide = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(departmentSlideTimeout), this.ctsDepartmentSlide.Token);
                }
                catch
                {
                    return;
                }
            }

            this.RunOnUiThread(UpdateDepartmentView);

            CancelTimerDepartmentSlide();
        }

        /// <summary>
        /// Cancels and disposes the current carousel timer. A source already disposed by the using
        /// block in RunTimerDepartmentSlide makes Cancel throw ObjectDisposedException; the catch
        /// absorbs it, and the field ends up null either way.
        /// </summary>
        private void CancelTimerDepartmentSlide()
        {
            try
            {
                if (this.ctsDepartmentSlide != null)
                {
                    this.ctsDepartmentSlide.Cancel();
                }

                if (this.ctsDepartmentSlide != null)
                {
                    this.ctsDepartmentSlide.Dispose();
                }
            }
            catch
            {
                this.ctsDepartmentSlide = null;
            }

            this.ctsDepartmentSlide = null;
        }
        #endregion
    }
}
