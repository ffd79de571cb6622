/*
 * An Android activity that shows the user's order history from the local database, with a refresh
 * button and two spinners for archive loading and status sync. OnCreate wires the views, loads the
 * list through UpdateListAsync, and then subscribes to AppDelegate.Sender events for single-order
 * changes, history status updates and archive loading. While the form is hidden, those events are
 * only recorded in flags and changeOrderIdList, and OnResumeForm replays them. A repeat click
 * rebuilds a basket from an order's items through AddBasket, saves it and opens the basket or
 * checkout. A cancellable delay held in ctsUpdate periodically asks Sender to refresh the status
 * of all orders.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Newtonsoft.Json;
using System.Threading;

namespace DeliveryMobile
{
    /// <summary>
    /// Portrait-only activity. ShowHistoryForm casts Parent to MenuActivityGroup without a check,
    /// so that path needs the form to be hosted in such a group.
    /// </summary>
    [Activity(Label = "Мои заказов", ScreenOrientation = ScreenOrientation.Portrait)]
    public class HistoryListForm : Activity
    {
        /// <summary>
        /// Points at the live instance. It is set on every OnResume and cleared by OnDestroy and
        /// CloseForm.
        /// </summary>
        public static HistoryListForm self;

        /// <summary>
        /// Loaded by InitHistoryListAsync and handed to the adapter, so ListView positions index
        /// into this list. For one app type it also holds inserted footer entries.
        /// </summary>
        private List<History> historyList;
        private ListView lvHistory;
        private ImageView pbStatus;
        private ImageView btnRefresh;
        private ImageView pbRefresh;
        private TextView lblEmptyList;
        private Activity context;

        /// <summary>
        /// Debounce flag for item clicks. listView_ItemClick keeps it set for 1.5 seconds after
        /// each accepted click.
        /// </summary>
        private bool clickItem;
        private bool isChangeOrder;
        /// <summary>
        /// Local ids of orders changed while the form was hidden. isChangeOrder marks that there
        /// are ids waiting for OnResumeForm to redraw.
        /// </summary>
        private List<Guid> changeOrderIdList;
        /// <summary>
        /// These four flags record archive and status events that arrived while the form was
        /// hidden. Each handler sets its flag to the inverse of isFormVisible, so an event handled
        /// while visible clears it.
        /// </summary>
        private bool isChangeHistoryUpdatingStart;
        private bool isChangeHistoryUpdatingComplete;
        private bool isChangeArchiveLoadingStart;
        private bool isChangeArchiveLoadingComplete;
        /// <summary>
        /// Set by SubscribeEvent and OnResumeForm and cleared by OnStopForm. The four animation
        /// methods do nothing while it is false, and the event handlers queue their work instead of
        /// touching views.
        /// </summary>
        private bool isFormVisible;
        private Message message;
        private List<Basket> basketList;
        /// <summary>
        /// Source for the pending auto-update delay, or null when no delay is pending or it has
        /// been cancelled.
        /// </summary>
        private CancellationTokenSource ctsUpdate;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // When the form is hosted in an activity group, Parent is used as the shared UI
            // context.
            this.context = this.Parent ?? this;
            Util.UtilContext = this.context;
            SetContentView(Resource.Layout.HistoryList);

            // On a light status bar background, SDK levels above 23 get a system UI visibility
            // flag on the decor view. Older levels get a darkened status bar colour instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int) Android.OS.Build.VERSION.SdkInt > 23)
                {
                    this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility) 8192;
                }
                else
                {
                    this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }

            this.lvHistory = FindViewById<ListView>(Resource.Id.lvHistory);
            Button btnClose = FindViewById<Button>(Resource.Id.btnClose);
            this.btnRefresh = FindViewById<ImageView>(Resource.Id.btnRefresh);
            this.pbStatus = FindViewById<ImageView>(Resource.Id.pbStatus);
            this.pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
            this.lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);

            try
            {
                // A missing extra is parsed as an empty string. Any parse failure leaves message
                // null, so the URL dialog at the end of OnCreate is skipped.
                this.message = JsonConvert.DeserializeObject<Message>(Intent.GetStringExtra("paramMessage") ?? string.Empty);
            }
            catch
            {
                this.message = null;
            }

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnClose);
            if (AppConfig.CaptionImageBG)
                FindViewById<ImageView>(Resource.Id.imgTitle).Visibility = ViewStates.Visible;
            btnClose.Text = UtilShared.ToUpper("Мои заказы", AppConfig.CaptionTextUpper);

            Util.SetTextFont(this.lblEmptyList);
            this.lblEmptyList.Text = "Список заказов пуст";

            pbStatus.SetColor(AppColor.ButtonOnTitleSelectBG);
            pbRefresh.SetColor(AppColor.FormTextListView);

            // Each handler is removed before it is added, so it is attached at most once.
            this.lvHistory.ItemClick -= new System.EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
            this.lvHistory.ItemClick += new System.EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
            this.lvHistory.ItemLongClick -= new System.EventHandler<AdapterView.ItemLongClickEventArgs>(listView_ItemLongClick);
            this.lvHistory.ItemLongClick += new System.EventHandler<AdapterView.ItemLongClickEventArgs>(listView_ItemLongClick);
            btnClose.Click -= new System.EventHandler(btnClose_Click);
            btnClose.Click += new System.EventHandler(btnClose_Click);
            btnRefresh.Click -= new System.EventHandler(btnRefresh_Click);
            btnRefresh.Click += new System.EventHandler(btnRefresh_Click);

            pbStatus.SetHidden(true);

            // isFormVisible is still false here, because SubscribeEvent sets it afterwards. During
            // this first load the animation helpers called by UpdateListAsync therefore return
            // without effect, and only its direct view changes apply.
            await UpdateListAsync();

            SubscribeEvent();

            // The status refresh on open runs only when no archive load is in progress and the
            // last status update is older than a minute, as decided by
            // ChechOrderListStatusRefresh.
            if (AppConfig.External.OrderListStatusUpdateAfterOpenForm)
            {
                if (AppDelegate.Sender?.ArchiveLoadingStatus != AppProcessStatusType.Processing
                    && ChechOrderListStatusRefresh())
                {
                    await AppDelegate.Sender.UpdateAllOrderAsync(false, context);
                }
            }

            if (message?.Url != null && message.Url.IsNotNull())
            {
                MessageListForm.ShowUrlDialog(context, message);
            }
        }

        /// <summary>
        /// Starts UpdateListAsync without awaiting it, for callers such as event delegates that
        /// cannot await.
        /// </summary>
        public void UpdateList()
        {
            UpdateListAsync();
        }

        /// <summary>
        /// Rebuilds the list from the database. If Sender reports an archive load in progress, it
        /// shows the loading animation and returns with no adapter; OnArchiveLoadingComplete calls
        /// it again later. Otherwise it loads the list, attaches a new adapter with the repeat
        /// handler, and in the finally block restores the refresh button, the empty label and the
        /// status spinner.
        /// </summary>
        public async Task UpdateListAsync()
        {
            lblEmptyList.SetHidden(true);
            btnRefresh.SetHidden(true);
            pbStatus.SetHidden(true);
            pbRefresh.StartProgressBar();

            // Clears the old rows so they do not stay on screen while the list reloads.
            lvHistory.Adapter = null;

            // A null Sender counts as not processing, so the list still loads.
            if (AppDelegate.Sender?.ArchiveLoadingStatus != AppProcessStatusType.Processing)
                StopUpdateAnimation();
            else
            {
                StartUpdateAnimation();
                return;
            }

            try
            {
                await InitHistoryListAsync();

                lvHistory.Adapter = new HistoryListAdapter(this, this.historyList);
                (lvHistory.Adapter as HistoryListAdapter).OnOrderRepeatClick -= new HistoryListAdapter.eOrderRepeatClick(OnRepeatClick);
                (lvHistory.Adapter as HistoryListAdapter).OnOrderRepeatClick += new HistoryListAdapter.eOrderRepeatClick(OnRepeatClick);
            }
            finally
            {
                pbRefresh.StopProgressBar();
                btnRefresh.SetVisible(true);
                // Runs in finally, so the empty label also appears when the load throws before
                // historyList is assigned.
                lblEmptyList.SetVisible(this.historyList == null || !this.historyList.Any());

                // Reflects any status sync already running when the list finishes loading.
                if (AppDelegate.Sender?.ChangeHistoryUpdatingStatus == AppProcessStatusType.Processing)
                    StartUpdateStatusAnimation();
                else
                    StopUpdateStatusAnimation();
            }
        }

        /// <summary>
        /// For one specific AppConfig.AppType, it opens OrderCheckoutForm directly with the basket
        /// sum and the two swap products as JSON extras, and refuses with a toast when neither
        /// product is set. For every other type it opens TabHostForm and asks it to show
        /// BasketForm.
        /// </summary>
        private void ShowBasketActivity(Product changeBasketProductFirst = null, Product changeBasketProductSecond = null, bool isChangeBasketProductSecondDefault = false)
        {
            if (AppConfig.AppType == "befit")
            {
                if (changeBasketProductFirst == null && changeBasketProductSecond == null)
                {
                    Util.ToastShow("Заказ не может быть продублирован", ToastLength.Short, this);
                    return;
                }

                Intent orderCheckoutForm = new Intent(this, typeof(OrderCheckoutForm))
                    .PutExtra("paramIsSelfServiceMarker", false)
                    .PutExtra("paramSum", System.Convert.ToDouble(DatabaseHelper.GetBasketSum()));
                if (changeBasketProductFirst != null)
                    orderCheckoutForm.PutExtra("paramChangeBasketProductFirst", JsonConvert.SerializeObject(changeBasketProductFirst));
                if (changeBasketProductSecond != null)
                    orderCheckoutForm.PutExtra("paramChangeBasketProductSecond", JsonConvert.SerializeObject(changeBasketProductSecond));
                orderCheckoutForm.PutExtra("paramIsChangeBasketProductSecondDefault", isChangeBasketProductSecondDefault);
                StartActivity(orderCheckoutForm);
            }
            else
            {
                Intent intent = new Intent(this, typeof(TabHostForm));
                intent.PutExtra("paramShowActivity", typeof(BasketForm).Name);
                StartActivity(intent);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            self = this;

            // Restarts the auto-update timer and replays any events queued while the form was
            // hidden.
            OnResumeForm();
        }

        /// <summary>
        /// Redraws the row of one order in place. GetChildAt takes a position relative to the first
        /// visible row: index 12 with FirstVisiblePosition 10 gives child 2. Rows that are off
        /// screen return null and are skipped. So are entries with an empty local id or no status.
        /// </summary>
        private void RefreshOrderInfo(Guid historyId)
        {
            int index = this.historyList.FindIndex(x => x.LocalId == historyId);

            if (index >= 0 && this.historyList[index].LocalId != Guid.Empty && this.historyList[index].Status.IsNotNull())
            {
                View itemView = lvHistory.GetChildAt(index - lvHistory.FirstVisiblePosition);

                if (itemView == null)
                    return;

                TextView lblFinalStatus = itemView.FindViewById<TextView>(Resource.Id.lblFinalStatus);
                TextView lblStatus = itemView.FindViewById<TextView>(Resource.Id.lblStatus);
                TextView lblRefreshStatus = itemView.FindViewById<TextView>(Resource.Id.lblRefreshStatus);

                HistoryListAdapter.ChangeStatus(lblFinalStatus, lblStatus, lblRefreshStatus, this.historyList[index]);
            }
        }

        protected async void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // A click during the 1.5-second window after an earlier one is ignored.
            if (clickItem)
            {
                return;
            }

            clickItem = true;

            try
            {
                // Only entries of kind HeaderAndFooter that are not child orders react to a click.
                // The finally block delays even when a click is ignored.
                if (this.historyList[e.Position]?.Kind == History.HistoryKind.HeaderAndFooter
                 && !this.historyList[e.Position].IsChildOrder)
                {
                    OnItemClick(this.historyList[e.Position]);
                }
                else
                {
                    return;
                }
            }
            finally
            {
                await System.Threading.Tasks.Task.Delay(1500);

                this.clickItem = false;
            }
        }

        /// <summary>
        /// Opens the product list for the group, with the order button hidden, started for result
        /// with request code 0.
        /// </summary>
        private void ShowProductListForm(Group group)
        {
            Intent intent = new Intent(this, typeof(ProductListForm));
            intent.PutExtra("paramGroup", JsonConvert.SerializeObject(group));
            intent.PutExtra("paramIsShowOrderButton", false);
            StartActivityForResult(intent, 0);
        }

        /// <summary>
        /// Deletion is refused while the status spinner is visible, which means a status sync is
        /// running.
        /// </summary>
        protected void listView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            if (pbStatus.Visibility == ViewStates.Visible)
            {
                Util.ToastShow("Нельзя удалить заказ пока выполняется синхронизация", ToastLength.Long, this);
                return;
            }

            PopupMenuDialog dlg = new PopupMenuDialog("Новый заказ", "Удалить все");
            dlg.OnRemove -= new PopupMenuDialog.eOnRemove(delegate
            {
                // Removes the pressed row by its ListView position, saves the whole remaining
                // list, then reloads from the database.
                this.historyList.RemoveAt(e.Position);
                DatabaseHelper.SaveHistoryList(this.historyList);
                UpdateList();
            });
            dlg.OnRemove += new PopupMenuDialog.eOnRemove(delegate
            {
                this.historyList.RemoveAt(e.Position);
                DatabaseHelper.SaveHistoryList(this.historyList);
                UpdateList();
            });
            dlg.Show(this);
        }

        /// <summary>
        /// Swaps the refresh button for the running status spinner.
        /// </summary>
        private void StartUpdateStatusAnimation()
        {
            if (!this.isFormVisible)
                return;

            this.btnRefresh.SetHidden(true);
            this.pbStatus.SetVisible(true);
            this.pbStatus.StartProgressBar();
        }

        private void StopUpdateStatusAnimation()
        {
            if (!this.isFormVisible)
                return;

            this.pbStatus.StopProgressBar();
            this.pbStatus.SetHidden(true);
            this.btnRefresh.SetVisible(true);
        }

        /// <summary>
        /// Hides the empty label, the refresh button and the status spinner while the list spinner
        /// runs during archive loading.
        /// </summary>
        private void StartUpdateAnimation()
        {
            if (!this.isFormVisible)
                return;

            this.lblEmptyList.SetHidden(true);
            this.pbRefresh.StartProgressBar();
            this.btnRefresh.SetHidden(true);
            this.pbStatus.SetHidden(true);
        }

        /// <summary>
        /// Shows the refresh button only when the last status sync succeeded. Otherwise the status
        /// spinner takes its place, so one of the two is visible.
        /// </summary>
        private void StopUpdateAnimation()
        {
            if (!this.isFormVisible)
                return;

            this.pbRefresh.StopProgressBar();
            this.lblEmptyList.SetVisible(this.historyList == null || !this.historyList.Any());
            this.btnRefresh.SetVisible(AppDelegate.Sender?.ChangeHistoryUpdatingStatus == AppProcessStatusType.Success);
            this.pbStatus.SetVisible(!this.btnRefresh.IsVisible());
        }

        /// <summary>
        /// Opens the order details as a child activity of the parent group. OnStopForm then marks
        /// the form hidden and cancels the timer, so later events are queued until OnResumeForm.
        /// </summary>
        private void ShowHistoryForm(History history)
        {
            Intent intent = new Intent(this, typeof(HistoryForm));
            intent.PutExtra("paramHistory", JsonConvert.SerializeObject(history));
            ((MenuActivityGroup) this.Parent).StartChildActivity(typeof(HistoryForm).Name, intent);

            this.OnStopForm();
        }

        protected override void OnDestroy()
        {
            // Unsubscribing drops Sender's delegates to this instance once it is destroyed.
            base.OnDestroy();

            self = null;
            UnSubscribeEvent();
        }

        #region Events
        /// <summary>
        /// Cancels the pending auto-update, clears self and passes back navigation to the parent
        /// group. If Parent is not a MenuActivityGroup, nothing further happens.
        /// </summary>
        public void CloseForm()
        {
            CancelTimerUpdate();

            self = null;
            ((Activity)(this.Parent as MenuActivityGroup))?.OnBackPressed();
        }

        /// <summary>
        /// Back goes through CloseForm instead of the default activity back handling.
        /// </summary>
        public override void OnBackPressed()
        {
            CloseForm();
        }

        void btnClose_Click(object sender, System.EventArgs e)
        {
            CloseForm();
        }

        /// <summary>
        /// Clears the list and starts an archive download. The list is rebuilt by the archive
        /// loading event handlers.
        /// </summary>
        void btnRefresh_Click(object sender, System.EventArgs e)
        {
            this.lvHistory.Adapter = null;

            DownloadArchive();
        }

        /// <summary>
        /// Unsubscribes first so a second call does not attach duplicates. Removal works because
        /// delegates to the same method on the same instance compare equal. The form is marked
        /// visible once it is subscribed.
        /// </summary>
        private void SubscribeEvent()
        {
            UnSubscribeEvent();

            AppDelegate.Sender.OnChangeOrder += new AppDelegate.EventChangeOrder(ChangeOrderIfNeeded);
            AppDelegate.Sender.OnHistoryUpdatingStart += new AppDelegate.EventHistoryUpdatingStart(OnHistoryUpdatingStart);
            AppDelegate.Sender.OnHistoryUpdatingComplete += new AppDelegate.EventHistoryUpdatingComplete(OnHistoryUpdatingComplete);
            AppDelegate.Sender.OnArchiveLoadingStart += new AppDelegate.EventArchiveLoadingStart(OnArchiveLoadingStart);
            AppDelegate.Sender.OnArchiveLoadingComplete += new AppDelegate.EventArchiveLoadingComplete(OnArchiveLoadingComplete);

            this.isFormVisible = true;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnChangeOrder -= new AppDelegate.EventChangeOrder(ChangeOrderIfNeeded);
            AppDelegate.Sender.OnHistoryUpdatingStart -= new AppDelegate.EventHistoryUpdatingStart(OnHistoryUpdatingStart);
            AppDelegate.Sender.OnHistoryUpdatingComplete -= new AppDelegate.EventHistoryUpdatingComplete(OnHistoryUpdatingComplete);
            AppDelegate.Sender.OnArchiveLoadingStart -= new AppDelegate.EventArchiveLoadingStart(OnArchiveLoadingStart);
            AppDelegate.Sender.OnArchiveLoadingComplete -= new AppDelegate.EventArchiveLoadingComplete(OnArchiveLoadingComplete);
        }

        /// <summary>
        /// Ignores in-progress notifications and orders not already in the list. A known order is
        /// replaced by its new copy, matched by LocalId. The row is redrawn on the UI thread when
        /// the form is visible; otherwise the id is queued for OnResumeForm.
        /// </summary>
        private void ChangeOrderIfNeeded(History newOrder, AppProcessStatusType newHistoryStatus)
        {
            if (newHistoryStatus == AppProcessStatusType.Processing)
                return;

            int index = this.historyList.FindIndex(x => x.LocalId == newOrder.LocalId);

            if (index >= 0)
                this.historyList[index] = newOrder;
            else
                return;

            if (this.isFormVisible)
            {
                this.RunOnUiThread(delegate
                {
                    RefreshOrderInfo(newOrder.LocalId);
                });
            }
            else
            {
                if (this.changeOrderIdList == null)
                    this.changeOrderIdList = new List<Guid>();

                this.changeOrderIdList.Add(newOrder.LocalId);
            }

            this.isChangeOrder = !this.isFormVisible;
        }

        /// <summary>
        /// Returns true when more than one minute has passed since
        /// AppSettings.OrderListStatusLastUpdate, or when the stored time lies in the future. With
        /// a last update at 10:00:00, a check at 10:00:50 gives false and one at 10:01:30 gives
        /// true.
        /// </summary>
        private bool ChechOrderListStatusRefresh()
        {
            DateTime now = DateTime.Now;
            DateTime lastUpdateTime = AppSettings.OrderListStatusLastUpdate;
            if (now < lastUpdateTime || (now - lastUpdateTime).TotalMinutes > 1)
                return true;
            return false;
        }

        /// <summary>
        /// Loads the history list. For one app type it fills each entry's DeliveryInteval from the
        /// interval list, which is fetched at most once, and inserts a Footer entry after each
        /// group formed by a parent order and its following child orders.
        /// </summary>
        private async Task InitHistoryListAsync()
        {
            this.historyList = await DatabaseHelper.GetHistoryListAsync();

            if (AppConfig.AppType == "befit")
            {
                if (this.historyList != null && this.historyList.Count > 0)
                {
                    List<DeliveryInterval> deliveryIntervalList = null;
                    int i = 0;

                    OrderRequest orderRequest = this.historyList[i].OrderRequest;
                    // The bound goes one past the end so a footer is emitted after the last group,
                    // and Count grows with each insert. Example: [A, a1, B], where a1 is a child.
                    // At i=2, B closes A's group and gives [A, a1, F(A), B]. At i=4, which equals
                    // Count, the result is [A, a1, F(A), B, F(B)].
                    while (i <= this.historyList.Count)
                    {
                        if (i < this.historyList.Count && this.historyList[i]?.DeliveryIntervalId != null)
                        {
                            if (deliveryIntervalList == null)
                                deliveryIntervalList = await DatabaseHelper.GetDeliveryIntervalListAsync();

                            if (deliveryIntervalList != null)
                            {
                                int index = deliveryIntervalList.FindIndex(x => x.Id == this.historyList[i].DeliveryIntervalId);
                                if (index >= 0)
                                    this.historyList[i].DeliveryInteval = deliveryIntervalList[index].Value;
                            }
                        }

                        // A non-child entry after the first one starts a new group. The footer
                        // carries the previous group's OrderRequest, and that variable is then
                        // taken from the entry at i before the footer is inserted ahead of it.
                        if ((i == this.historyList.Count)
                         || (!this.historyList[i].IsChildOrder && i > 0))
                        {
                            History historyFooter = new History(orderRequest)
                            {
                                Kind = History.HistoryKind.Footer
                            };
                            if (i < this.historyList.Count)
                                orderRequest = this.historyList[i].OrderRequest;

                            this.historyList.Insert(i, historyFooter);
                            // Steps past the inserted footer, and the increment below steps past
                            // the entry that started the new group.
                            i++;
                        }

                        i++;
                    }

                    orderRequest = null;
                }
            }
        }

        /// <summary>
        /// Rebuilds the basket from a past order. Unknown products set isNotFind. Delivery-service
        /// items are skipped. Products with swap codes fill the swap pair, and a later item
        /// overwrites an earlier one. The basket is saved only when at least one line was added.
        /// </summary>
        private async void OnRepeatClick(History history)
        {
            this.basketList = new List<Basket>();

            bool isNotFind = false;
            Product changeBasketProductFirst = null;
            Product changeBasketProductSecond = null;
            bool isChangeBasketProductSecondDefault = false;
            foreach (OrderItem orderItem in history.OrderItemList)
            {
                Product product = DatabaseHelper.GetProduct(orderItem.Id);

                if (product != null)
                {
                    if (!product.IsDeliveryService)
                    {
                        // A product with a second swap code is the first of the pair. A product
                        // with only a first swap code is the second of the pair, which is then
                        // marked as the default choice.
                        if (UtilShared.IsNotNull(product.ChangeBasketProductFirstCodeSecond))
                        {
                            changeBasketProductFirst = product;
                            changeBasketProductSecond = await DatabaseHelper.GetProductAsync(product.ChangeBasketProductFirstCodeSecond);
                        }
                        else if (UtilShared.IsNotNull(product.ChangeBasketProductFirstCodeFirst))
                        {
                            changeBasketProductSecond = product;
                            changeBasketProductFirst = await DatabaseHelper.GetProductAsync(product.ChangeBasketProductFirstCodeFirst);
                            isChangeBasketProductSecondDefault = true;
                        }

                        // With WeightScale 1 the amount is the whole part of the ordered amount,
                        // so 2.7 gives 2. With a positive scale it is amount divided by scale, so
                        // 1.5 / 0.5 gives 3. Otherwise it is 1. The result is then capped at
                        // MaxCountInOrder.
                        int amount = 1;
                        if (product.WeightScale == decimal.One)
                            amount = (int) orderItem.Amount;
                        else if (product.WeightScale > 0)
                            amount = (int) (orderItem.Amount / product.WeightScale);
                        if (amount > product.MaxCountInOrder)
                            amount = product.MaxCountInOrder;

                        await AddBasket(product, amount);
                    }
                }
                else
                {
                    isNotFind = true;
                }
            }

            if (this.basketList.Count > 0)
            {
                // A failed save stops here before any event or navigation.
                if (!DatabaseHelper.SaveBasket(basketList))
                {
                    Util.ToastShow("Заказ не может быть продублирован", ToastLength.Long, this);
                    return;
                }

                // Notifies listeners that the basket changed before navigating to it.
                this.RaiseEventChangeBasket(this.basketList);

                if (isNotFind)
                {
                    Util.ToastShow("Заказ изменен, некоторые позиции на данный момент недоступны для заказа", ToastLength.Short, this);
                }
                ShowBasketActivity(changeBasketProductFirst, changeBasketProductSecond, isChangeBasketProductSecondDefault);
            }
            else
            {
                Util.ToastShow("Данный заказ не может быть продублирован. Ни один из товаров недоступен для заказа", ToastLength.Short, this);
            }
        }

        /// <summary>
        /// Adds a product to basketList. Each checked modifier becomes an OrderItemModifier.
        /// Non-excise products merge into an existing line that has the same product and equal
        /// modifiers. Excise products always get a new line.
        /// </summary>
        private async Task AddBasket(Product product, int count)
        {
            List<OrderItemModifier> orderItemModifierList = null;

            product.ModifierExList = await DatabaseHelper.GetModifierExListAsync(product.Id);

            if (product.ModifierExList != null && product.ModifierExList.Count > 0)
            {
                foreach (ModifierEx modifierEx in product.ModifierExList)
                {
                    if (modifierEx.IsChecked)
                    {
                        OrderItemModifier orderItemModifier = new OrderItemModifier()
                        {
                            Id = modifierEx.Modifier.Id,
                            Name = modifierEx.Modifier.Name,
                            Code = modifierEx.Modifier.Code,
                            Category = modifierEx.Modifier.Category,
                            OrderItemId = Guid.NewGuid(),
                            Amount = System.Convert.ToDecimal((double) modifierEx.Count)
                        };

                        decimal modifierPrice = modifierEx.Modifier.GetPriceByTerminal();
                        // A zero-priced modifier keeps no sum and no VAT code.
                        if (modifierPrice != decimal.Zero)
                        {
                            orderItemModifier.Sum = modifierPrice * orderItemModifier.Amount;
                            if (modifierEx.Modifier?.VatCode != null)
                            {
                                orderItemModifier.VatCode = modifierEx.Modifier.VatCode;
                            }
                        }

                        if (modifierEx.IsGroup)
                        {
                            // Converts GroupId through its string form, so that string has to
                            // parse as a Guid.
                            orderItemModifier.GroupId = new Guid(modifierEx.Modifier.GroupId.ToString());
                            orderItemModifier.GroupName = modifierEx.GroupName;
                        }

                        if (orderItemModifierList == null)
                            orderItemModifierList = new List<OrderItemModifier>();

                        orderItemModifierList.Add(orderItemModifier);
                    }
                }
            }

            int index = -1;

            // Matching lines must have the same number of modifiers, compared position by position
            // on amount, sum, group id, group name, id and name, so the modifier order has to
            // match. Code, category and VAT code are not compared.
            if (!product.IsExcise)
            {
                if (orderItemModifierList == null)
                {
                    // Without checked modifiers, only a line that also has no modifier list
                    // matches.
                    index = this.basketList.FindIndex(x => x.Product != null && x.Product.Id == product.Id
                                                                                       && x.ModifierList == null);
                }
                else
                {
                    List<Basket> findBasketList = this.basketList.FindAll(x =>
                        x.Product != null
                     && x.Product.Id == product.Id
                     && x.ModifierList != null
                     && x.ModifierList.Count == orderItemModifierList.Count);

                    foreach (Basket bas in findBasketList)
                    {
                        bool modifierIsEqual = true;
                        for (int i = 0; i <= bas.ModifierList.Count - 1; i++)
                        {
                            if (bas.ModifierList[i].Amount != orderItemModifierList[i].Amount
                             || bas.ModifierList[i].Sum != orderItemModifierList[i].Sum
                             || bas.ModifierList[i].GroupId != orderItemModifierList[i].GroupId
                             || bas.ModifierList[i].GroupName != orderItemModifierList[i].GroupName
                             || bas.ModifierList[i].Id != orderItemModifierList[i].Id
                             || bas.ModifierList[i].Name != orderItemModifierList[i].Name)
                            {
                                modifierIsEqual = false;
                                break;
                            }
                        }

                        if (modifierIsEqual)
                        {
                            index = this.basketList.FindIndex(x => x.Id == bas.Id);
                            break;
                        }
                    }
                }
            }

            // A new line takes the current line count as its Order. Its Sum is (price + default
            // modifier sum when IsPriceModifier) × count × WeightScale; for example (100 + 20) × 3
            // × 1 = 360.
            if (index < 0)
            {
                this.basketList.Add(new Basket
                {
                    Order = this.basketList.Count,
                    Product = product,
                    Count = count,
                    Sum = (product.GetPriceByTerminal()
                           + (product.IsPriceModifier ? product.GetModifierDefaultSumByTerminal() : decimal.Zero))
                          * count * product.WeightScale,
                    ModifierList = orderItemModifierList
                });
            }
            else
            {
                // A merge adds the count and recomputes Sum from the new total. It does not add to
                // the old sum.
                this.basketList[index].Count += count;
                this.basketList[index].Sum = (product.GetPriceByTerminal()
                                              + (product.IsPriceModifier ? product.GetModifierDefaultSumByTerminal() : decimal.Zero))
                                             * this.basketList[index].Count * product.WeightScale;
                this.basketList[index].ModifierList = orderItemModifierList;
            }
        }

        /// <summary>
        /// Sender events may arrive off the UI thread, so view changes go through RunOnUiThread.
        /// </summary>
        private void OnHistoryUpdatingStart()
        {
            if (this.isFormVisible)
                this.RunOnUiThread(StartUpdateStatusAnimation);

            this.isChangeHistoryUpdatingStart = !this.isFormVisible;
        }

        private void OnHistoryUpdatingComplete()
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(StopUpdateStatusAnimation);

                // When a status sync completes, a new auto-update delay starts if an interval is
                // configured.
                if (AppConfig.External.OrderListStatusAutoUpdateInterval > 0)
                    RunTimerUpdate();
            }

            this.isChangeHistoryUpdatingComplete = !this.isFormVisible;
        }

        private void OnArchiveLoadingStart()
        {
            if (this.isFormVisible)
                this.RunOnUiThread(delegate
                {
                    // UpdateList sees the load in progress and itself shows the loading animation
                    // and returns without an adapter.
                    UpdateList();

                    StartUpdateAnimation();
                });

            this.isChangeArchiveLoadingStart = !this.isFormVisible;
        }

        private void OnArchiveLoadingComplete()
        {
            if (this.isFormVisible)
            {
                this.RunOnUiThread(delegate
                {
                    // Reloads the list from the database once the archive load has finished.
                    UpdateList();

                    StopUpdateAnimation();
                });

                // A completed archive load also restarts the auto-update delay if an interval is
                // configured.
                if (AppConfig.External.OrderListStatusAutoUpdateInterval > 0)
                    RunTimerUpdate();
            }

            this.isChangeArchiveLoadingComplete = !this.isFormVisible;
        }

        /// <summary>
        /// Restarts the auto-update delay on every resume. On the first resume the form is already
        /// visible from SubscribeEvent, so there is nothing to replay. Otherwise it marks the form
        /// visible, redraws the queued rows, and replays the latest recorded stage of each process,
        /// with Complete taking precedence over Start.
        /// </summary>
        private void OnResumeForm()
        {
            if (AppConfig.External.OrderListStatusAutoUpdateInterval > 0)
                RunTimerUpdate();

            if (this.isFormVisible)
                return;

            this.isFormVisible = true;

            if (this.isChangeOrder)
            {
                foreach (Guid historyId in this.changeOrderIdList)
                {
                    RefreshOrderInfo(historyId);
                }
                this.changeOrderIdList.Clear();
                this.isChangeOrder = false;
            }

            // The replayed handler runs while isFormVisible is true, so it clears its own flag.
            if (this.isChangeHistoryUpdatingComplete)
                OnHistoryUpdatingComplete();
            else if (this.isChangeHistoryUpdatingStart)
                OnHistoryUpdatingStart();

            if (this.isChangeArchiveLoadingComplete)
                OnArchiveLoadingComplete();
            else if (this.isChangeArchiveLoadingStart)
                OnArchiveLoadingStart();
        }

        /// <summary>
        /// Marks the form hidden so events are queued, and stops the auto-update delay.
        /// </summary>
        private void OnStopForm()
        {
            this.isFormVisible = false;
            this.CancelTimerUpdate();
        }

        /// <summary>
        /// Stops the auto-update delay before the download starts. The download is not awaited, and
        /// its progress reaches the form through the archive events.
        /// </summary>
        private void DownloadArchive()
        {
            this.CancelTimerUpdate();
            AppDelegate.Sender?.DownloadArchiveAsync();
        }

        /// <summary>
        /// For a child order, it finds the parent by OrderId and the product of the parent's first
        /// item. It then opens the first group whose ChangeBasketProductCode equals that product's
        /// first swap code, or the product's own code when the swap code is absent. Any missing
        /// link returns silently. Other orders open HistoryForm.
        /// </summary>
        private void OnItemClick(History history)
        {
            if (history == null)
                return;

            if (history.IsChildOrder)
            {
                if (history?.ParentOrderId == null)
                    return;

                History parentOrder = this.historyList.Find(x => x.OrderId == history.ParentOrderId);
                if (parentOrder?.OrderItemList == null || parentOrder.OrderItemList.Count == 0)
                    return;

                Product product = DatabaseHelper.GetProduct(parentOrder.OrderItemList.First().Id);
                if (product == null)
                    return;

                List<Group> groupList = DatabaseHelper.GetGroupList().Where(x => x.ChangeBasketProductCode == (product.ChangeBasketProductFirstCodeFirst.IsNotNull() ? product.ChangeBasketProductFirstCodeFirst : product.Code)).ToList();
                if (groupList == null || groupList.Count == 0)
                    return;

                this.ShowProductListForm(groupList.First());
                return;
            }

            this.ShowHistoryForm(history);
        }

        /// <summary>
        /// Waits the configured number of seconds, then asks Sender to update all orders without
        /// awaiting it. Cancellation, or any other exception from the delay, ends it silently. If
        /// that update raises OnHistoryUpdatingComplete while the form is visible, the handler
        /// starts the next delay.
        /// </summary>
        private async void RunTimerUpdate()
        {
            CancelTimerUpdate();

            using (this.ctsUpdate = new CancellationTokenSource())
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(AppConfig.External.OrderListStatusAutoUpdateInterval), this.ctsUpdate.Token);
                }
                catch
                {
                    return;
                }
            }

            AppDelegate.Sender?.UpdateAllOrderAsync(false, this.context);
        }

        /// <summary>
        /// Cancels any pending delay, which makes RunTimerUpdate's Task.Delay throw and return
        /// early, then disposes the source. An exception from Cancel or Dispose is swallowed, for
        /// example on a source the using block in RunTimerUpdate has already disposed. The field
        /// ends up null either way.
        /// </summary>
        private void CancelTimerUpdate()
        {
            try
            {
                if (this.ctsUpdate != null)
                    this.ctsUpdate.Cancel();
                if (this.ctsUpdate != null)
                    this.ctsUpdate.Dispose();
            }
            catch
            {
                ctsUpdate = null;
            }

            this.ctsUpdate = null;
        }

        #endregion

    }
}
