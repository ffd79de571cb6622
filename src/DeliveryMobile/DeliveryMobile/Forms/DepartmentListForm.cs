/*
 * Shows a list of departments (Group items) in a portrait activity and lets the user pick one.
 * OnCreate reads an optional JSON list of available ids from the intent and sizes photos from the
 * screen width and a configured aspect ratio. It then loads the departments asynchronously, marks
 * and reorders those found in the id list, and binds them to DepartmentListAdapter, which renders
 * each row with a cached ViewHolder. While the form is subscribed to
 * AppDelegate.Sender.OnUpdateImage, department photo updates either refresh a visible row at once
 * or are queued while the form is paused and replayed on resume. Choosing an included department
 * clears the basket, after a confirmation if it holds items, then saves the choice, raises a
 * change event and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using Square.Picasso;
using File = Java.IO.File;
using Group = DeliveryMobile.Group;

namespace DeliveryMobile
{
    /// <summary>
    /// Binds a list of Group items to rows inflated from control_list_item_department. The list
    /// reference is kept as passed, so it holds the same object as the form's departmentList.
    /// </summary>
    public class DepartmentListAdapter : BaseAdapter<Group>
    {
        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in View.Tag, which lets a recycled row
        /// reuse its looked-up child views instead of calling FindViewById again.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public LinearLayout vCard;
            public ImageView imgPhoto;
            public TextView lblName;
            public TextView lblDescription;
        }
        
        readonly List<Group> items;
        /// <summary>
        /// Top padding for the first row only, equal to the status bar height, because the form
        /// makes the status bar translucent and content starts at the top edge. It stays 0 if the
        /// dimension cannot be resolved.
        /// </summary>
        readonly int vTopPadding;
        /// <summary>
        /// Target photo size for Picasso. The height is also forced onto each newly inflated image
        /// view.
        /// </summary>
        public int imageWidth;
        public int imageHeight;
        
        public DepartmentListAdapter(Activity context, List<Group> items, int imageWidth, int imageHeight)
        {
            this.items = items;
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;
            
            vTopPadding = 0;
            // GetIdentifier returns 0 when no such resource exists, so both the id and the
            // resolved pixel size are checked before use.
            int resourceId = context.Resources.GetIdentifier("status_bar_height", "dimen", "android");
            if (resourceId > 0)
            {
                int value = context.Resources.GetDimensionPixelSize(resourceId);
                if (value > 0)
                {
                    vTopPadding = value;
                }
            }
        }

        public override long GetItemId(int position)
        {
            // The position serves as the id, so ids follow the current order of the list rather
            // than the department identity.
            return position;
        }

        public override Group this[int position] => items[position];

        public override int Count => items.Count;

        public override void NotifyDataSetChanged()
        {
            base.NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder;
            if (convertView == null)
            {
                holder = new ViewHolder();
                
                convertView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.control_list_item_department, null);
                
                holder.vCard = convertView.FindViewById<LinearLayout>(Resource.Id.control_list_item_department_vCard);
                holder.imgPhoto = convertView.FindViewById<ImageView>(Resource.Id.control_list_item_department_imgPhoto);
                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.control_list_item_department_lblName);
                holder.lblDescription = convertView.FindViewById<TextView>(Resource.Id.control_list_item_department_lblDescription);

                // Copies the existing layout params and overrides only Height, so every photo gets
                // the aspect-based height from the form. This runs only on inflation because
                // recycled views keep it.
                holder.imgPhoto.LayoutParameters = new LinearLayout.LayoutParams(holder.imgPhoto.LayoutParameters) { Height = imageHeight };
                holder.imgPhoto.RequestLayout();
                
                Util.SetTextFont(AppConfig.CaptionTextFont, true, holder.lblName);
                Util.SetTextFont(holder.lblDescription);
                
                // The name is hidden only when a row is inflated. That is enough because the flag
                // comes from global config and is the same for every row.
                if (AppConfig.External.DepartmentNameHidden)
                {
                    holder.lblName.SetHidden(true);
                }
                
                convertView.Tag = holder;
            }
            else
            {
                holder = (ViewHolder)convertView.Tag;
            }

            // Every field below is rebound on each call because convertView may be a recycled row
            // that last showed another item.
            var item = items[position];
            
            var isImageExist = false;
            if (item.IsImageExist)
            {
                var fileName = DatabaseHelper.GetPhotoFileName(item.Id, item.ImageId);
                if (fileName != null && DatabaseHelper.CheckPhoto(fileName))
                {
                    LoadImage(holder.imgPhoto, fileName, imageWidth, imageHeight);
                    isImageExist = true;
                }
            }
            // Falls back to the ic_bus drawable when the item has no image flag, no file name, or
            // CheckPhoto fails. Scale type is reset to FitCenter because a recycled view may still
            // have CenterCrop from LoadImage.
            if (!isImageExist)
            {
                holder.imgPhoto.SetScaleType(ImageView.ScaleType.FitCenter);
                holder.imgPhoto.SetImageResource(Resource.Drawable.ic_bus);
            }

            holder.lblName.Text = item.Name;
            holder.lblDescription.Text = item.Description;
            
            // Departments not included in the menu are drawn grayscale at half opacity. Both
            // states are set explicitly so recycled rows are reset.
            Util.SetGrayscale(holder.imgPhoto, !item.IsIncludedInMenu);
            holder.vCard.Alpha = !item.IsIncludedInMenu ? 0.5f : 1.0f;
            // Only position 0 gets vTopPadding. Other rows are set back to 0 because a recycled
            // view may previously have been the first row.
            holder.vCard.SetPadding(0, position == 0 ? vTopPadding : 0, 0, 0);
            
            return convertView;
        }

        /// <summary>
        /// Shared by GetView and the form's UpdateImage. A null view is ignored, and -1 for width
        /// or height falls back to the sizeMarketItemPhoto dimensions. Picasso loads the local
        /// file, center-crops it to exactly width by height and applies RoundTransform before
        /// displaying it.
        /// </summary>
        public static void LoadImage(ImageView imageView, string fileName, int width = -1, int height = -1)
        {
            if (imageView == null)
            {
                return;
            }
            if (width == -1)
            {
                width = (int)imageView.Context.Resources.GetDimension(Resource.Dimension.sizeMarketItemPhotoWidth);
            }
            if (height == -1)
            {
                height = (int)imageView.Context.Resources.GetDimension(Resource.Dimension.sizeMarketItemPhotoHeight);
            }

            imageView.SetScaleType(ImageView.ScaleType.CenterCrop);
            Picasso.Get()
                .Load(new File(fileName))
                .CenterCrop()
                .Resize(width, height)
                .Transform(new RoundTransform(AppConfig.ActionCellRound, "all"))
                .Into(imageView);
        }
    }
    
    [Activity(Label = "Рестораны", ScreenOrientation = ScreenOrientation.Portrait)]
    public class DepartmentListForm : Activity
    {
        /// <summary>
        /// Computed once in OnCreate from the screen width. Passed both to the adapter and to
        /// LoadImage in UpdateImage, so refreshed photos match the size of bound ones.
        /// </summary>
        int imageWidth;
        int imageHeight;
        
        private ListView lvDepartment;
        private ImageView pbRefresh;

        /// <summary>
        /// Debounce flag that makes item taps ignored until one second after the previous tap was
        /// handled.
        /// </summary>
        private bool clickItem;
        
        /// <summary>
        /// Static reference to the live form, set at the end of OnCreate and cleared in CloseForm.
        /// </summary>
        public static DepartmentListForm self = null;
        
        #region Update Image

        private bool isFormVisible = false;
        private bool isUpdateImage = false;
        /// <summary>
        /// Department image updates received while the form is paused, replayed by
        /// UpdateResumeImageList on resume.
        /// </summary>
        private List<TabHostForm.UpdateImageProgress> updateImageList = new List<TabHostForm.UpdateImageProgress>();

        #endregion

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.control_list_department);
            
            // Прозрачный статус бар (контент прижимается к верхней границе)
            Window.AddFlags(WindowManagerFlags.TranslucentStatus);            
            
            // Иконки статус бара делаем темными, если BG фона Product Photo светлый
            if (Util.IsLight(AppColor.ProductPhotoEmptyBG) && (int)Android.OS.Build.VERSION.SdkInt > 23)
            {
                // The light status bar flag is applied only on SDK levels above 23, and only when
                // the empty photo background colour is light.
                Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
            }
            
            Window.SetStatusBarColor(Android.Graphics.Color.Transparent);
        
            try
            {
                // The extra is expected to be a JSON array of Guids. A missing extra or a parse
                // failure leaves the list null or empty, and LoadDepartmentList then skips the
                // menu marking and reordering.
                departmenAvalableIdList = JsonConvert.DeserializeObject<List<Guid>>(Intent.GetStringExtra("paramDepartmentIdList") ?? string.Empty);
            }
            catch
            {
                departmenAvalableIdList = null;
            }
            
            #region FindViewById

            var btnBack = FindViewById<ImageButton>(Resource.Id.control_list_department_btnBack);
            lvDepartment = FindViewById<ListView>(Resource.Id.control_list_department_lvDepartment);
            pbRefresh = FindViewById<ImageView>(Resource.Id.control_list_department_pbRefresh);
            
            #endregion

            #region Events
            
            void btnBack_Click(object sender, EventArgs e) { CloseForm(); }
            // Removing before adding keeps exactly one subscription. Delegates made from the same
            // local function compare equal.
            btnBack.Click -= btnBack_Click; btnBack.Click += btnBack_Click;
            
            #endregion
            
            #region Colors
            
            if (!Util.IsTransparent(AppColor.BackButtonProductText))
            {
                btnBack.SetColor(AppColor.BackButtonProductText);
            }
            pbRefresh.SetColor(AppColor.FormTextListView);
            
            #endregion
            
            // Image LayoutParams
            float scale = Resources.DisplayMetrics.Density;
            // Example: density 3 and a width of 1080 px give 90 px of padding, so imageWidth is
            // 990. An aspect ratio of 2 then gives imageHeight 495.
            float deviceWidth = ApplicationContext.Resources.DisplayMetrics.WidthPixels;
            var actionCellPadding = 30.0f * scale;
            var widthScreenWithoutPadding = deviceWidth - actionCellPadding;
            imageWidth = (int)widthScreenWithoutPadding;
            imageHeight = (int)(widthScreenWithoutPadding / Convert.ToSingle(AppConfig.External.DepartmentItemWidthToHeightAspect));

            // Starts the asynchronous list load and subscribes to image updates. The adapter is
            // attached only once loading completes.
            OnCreateActivity();
            
            self = this;
        }

        private void CloseForm()
        {
            self = null;
            Finish();
            
            // Called after Finish so the slide-out animation replaces the default exit transition.
            OverridePendingTransition(0, Resource.Animation.slide_end_bottom_out);
        }

        private void SetAdapter()
        {
            // A new adapter is created on each load. ItemClick is removed and re-added so repeated
            // calls leave a single handler.
            lvDepartment.Adapter = new DepartmentListAdapter(this, departmentList, imageWidth, imageHeight);

            lvDepartment.ItemClick -= lvDepartment_ItemClick;
            lvDepartment.ItemClick += lvDepartment_ItemClick;
        }
        
        /// <summary>
        /// Logic runs synchronously. The finally block clears clickItem one second later even if
        /// Logic throws, so taps during that second are ignored.
        /// </summary>
        private async void lvDepartment_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (clickItem)
            {
                return;
            }
            clickItem = true;
            
            void Logic()
            {
                // e.Position indexes departmentList directly, which matches the rows because the
                // adapter holds the same list object in the same order.
                var department = departmentList[e.Position];
                if (department == null)
                {
                    return;
                }

                DepartmentSelect(department);
            }
            
            try
            {
                Logic();
            }
            finally
            {
                await System.Threading.Tasks.Task.Delay(1000).ContinueWith(t => { clickItem = false; });
            }
        }
        
        /// <summary>
        /// Maps a department id to its on-screen row. Example: item index 7 with
        /// FirstVisiblePosition 5 gives child 2. Rows off screen make GetChildAt return null and
        /// are skipped; they load the photo from disk when next bound.
        /// </summary>
        private void UpdateImage(Guid departmentId, string fileName)
        {
            if (departmentList == null || !departmentList.Any())
            {
                return;
            }

            var indexItem = departmentList.FindIndex(x => x.Id == departmentId);
            if (indexItem >= 0)
            {
                var view = lvDepartment.GetChildAt(indexItem - lvDepartment.FirstVisiblePosition);
                if (view == null)
                {
                    return;
                }
                
                var imageView = view.FindViewById<ImageView>(Resource.Id.control_list_item_department_imgPhoto);
                DepartmentListAdapter.LoadImage(imageView, fileName, imageWidth, imageHeight);
            }
        }

        private void ShowBusy()
        {
            pbRefresh.StartProgressBar();
        }

        private void HideBusy()
        {
            pbRefresh.StopProgressBar();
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
            base.OnDestroy();
            
            UnSubscribeEvent();
        }
        
        #region Subscribe/UnSubscribe Events

        private void SubscribeEvent()
        {
            // Unsubscribing first prevents a double subscription. isFormVisible is set true here,
            // so the first OnResume after creation does not replay anything.
            UnSubscribeEvent();

            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
            
            isFormVisible = true;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
        }
        
        /// <summary>
        /// Only Department images are handled. When visible, the update is marshalled to the UI
        /// thread; otherwise it is queued. isUpdateImage reflects only the most recent department
        /// event.
        /// </summary>
        private void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            if (kind == TabHostForm.UpdateImageProgress.KindImage.Department)
            {
                if (isFormVisible)
                {
                    RunOnUiThread(() =>
                    {
                        UpdateImage(id, fileName);
                    });
                }
                else
                {
                    updateImageList.Add(new TabHostForm.UpdateImageProgress(kind, id, fileName));
                }
                isUpdateImage = !isFormVisible;
            }
        }
        
        // После активации формы, заменяем все картинки, котоыре небыли загружены в случае, когда форма была не активна.
        private void UpdateResumeImageList()
        {
            if (updateImageList == null)
            {
                return;
            }
            // Replays from the newest entry to the oldest. index always points at the last
            // element, which is then removed, so the loop ends with an empty list.
            var index = updateImageList.Count - 1;
            while (updateImageList.Count > 0)
            {
                UpdateImage(updateImageList[index].ItemId, updateImageList[index].FileName);
                updateImageList.RemoveAt(index);
                index--;
            }
        }
        
        private void OnResumeForm()
        {
            // The guard keeps the replay from running when the form is already visible, for
            // example on the first resume after SubscribeEvent.
            if (!isFormVisible)
            {
                isFormVisible = true;
                
                if (isUpdateImage)
                {
                    UpdateResumeImageList();   
                }
            }
        }
        
        private void OnStopForm()
        {
            isFormVisible = false;
            // The queue is cleared on each pause, so only updates that arrive after the latest
            // pause are replayed.
            updateImageList.Clear();
        }

        #endregion

        private void OnCreateActivity()
        {
            LoadDepartmentList();
            
            SubscribeEvent();
        }

        private List<Group> departmentList;
        private List<Guid> departmenAvalableIdList;
        
        /// <summary>
        /// Shows the busy indicator, awaits the list and hides the indicator in finally. SetAdapter
        /// runs only when loading succeeds.
        /// </summary>
        private async void LoadDepartmentList(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality = null)
        {
            ShowBusy();
            try
            {
                departmentList = await DatabaseHelper.GetDepartmentListAsync();

                // Сравниваем элементы с departmentIdList и выставляем признак включения в Menu
                if (departmenAvalableIdList?.Any() == true)
                {
                    // Included items keep their index as Order and the others get index + 1000, so
                    // included items come first in their original order. Example: orders 0, 1001,
                    // 2 sort to 0, 2, 1001.
                    for (int index = 0; index < departmentList.Count; index++)
                    {
                        departmentList[index].IsIncludedInMenu = departmenAvalableIdList.Contains(departmentList[index].Id);
                        departmentList[index].Order = departmentList[index].IsIncludedInMenu ? index : index + 1000; // сортируем, выбранные элемпты в начале
                    }
                    
                    // сортируем 
                    departmentList = departmentList.OrderBy(d => d.Order).ToList();
                }
            }
            finally
            {
                HideBusy();
            }

            SetAdapter();
        }
        
        private void DepartmentSelect(Group department)
        {
            // Clears the basket, awaits saving the department id, raises the change event, then
            // closes the form. The name hides Activity.Finish only inside this method; CloseForm
            // still calls the activity's Finish.
            async void Finish()
            {
                DatabaseHelper.ClearBasket();
                
                await AppSettings.UpdateDepartmentAsync(department.Id);
                
                // выводим экран с товарами
                AppDelegate.Sender?.RaiseEventChangeDepartment(department.Id);
                CloseForm();
            }
            
            // Departments outside the menu do nothing when tapped.
            if (!department.IsIncludedInMenu)
            {
                return; // недоступно для выбранной
            }
            
            if (!department.IsIncludedInMenu && AppSettings.OrderTypeActive != OrderTypeEnum.Express)
            {
                var textMessage = AppSettings.OrderTypeActive == OrderTypeEnum.Delivery ? "Недоступно для выбранного адреса" : "Недоступно для выбранной точки";
                
                new PopupSimpleDialog("Рестораны", textMessage, "OK").Show(this);
            }
            else
            {
                // A non-empty basket asks for confirmation first, and Finish runs only on the OK
                // button. With an empty basket it runs at once.
                if (DatabaseHelper.GetBasketCount() > 0)
                {
                    var popup = new PopupSimpleDialog(department?.Name?.ToUpper(), "При смене заведения корзина будет очищена. Вы хотите продолжить?", "Да", "Нет");
                    popup.OkClick -= delegate { Finish(); };
                    popup.OkClick += delegate { Finish(); };
                    popup.Cancelable = true;
                    popup.Show(this);
                }
                else
                {
                    Finish();
                }
            }
        }
    }
}
