/*
 * Android application singleton that holds shared app state, relays events between screens, and
 * runs the long-lived order and payment workflows. Screens subscribe to its events, and the Raise
 * methods update a status field before invoking subscribers, so late subscribers can read the
 * current state. Three async workflows talk to ApiDeliveryWorker and write through DatabaseHelper:
 * refreshing stored order history, downloading the customer's order archive, and recalculating
 * basket loyalty. Each uses a status field or token source to block or replace runs that overlap.
 * OnlinePaySpace and OrderSpace poll the server for payment or order-creation progress, each with
 * an overall deadline timer and a retry delay timer. A successful order clears the basket, which
 * in turn starts a new loyalty calculation.
 */
using Android.App;
using Android.Content;
using Android.Runtime;
using Square.Picasso;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static DeliveryMobile.ApiDeliveryWorker;


namespace DeliveryMobile
{
    /// <summary>
    /// Marks this class as the process's Application, so Android constructs it before any activity
    /// runs; that construction is what fills the static Sender.
    /// </summary>
    [Application(Debuggable = false)]
    public class AppDelegate : Android.App.Application
    {
        /// <summary>
        /// Set by the JNI constructor and read through Sender; it is null only before Android has
        /// created the application object.
        /// </summary>
        private static AppDelegate sender;
        /// <summary>
        /// Kept static so any code can reach the analytics object; it is assigned from outside
        /// through the setter, and nothing in this class reads it.
        /// </summary>
        private static Firebase.Analytics.FirebaseAnalytics firebaseInstance;

        public string AccessToken;
        public int AccessTokenVersion;
        public DateTime AccessTokenExpired;
        public List<DateTime> ActivationList;

        /// <summary>
        /// Created on first read of OnlinePay and reused afterwards, so the polling state and event
        /// subscribers of the payment flow live as long as the process.
        /// </summary>
        private OnlinePaySpace onlinePay;
        /// <summary>
        /// Created on first read of Order and kept, like onlinePay, so the order-creation polling
        /// state survives between screens.
        /// </summary>
        private OrderSpace order;
        /// <summary>
        /// Status and id from the most recent RaiseEventChangeOrder call, exposed through
        /// ChangeOrderStatus and ChangeOrderId for screens that open after the event fired.
        /// </summary>
        AppProcessStatusType changeOrderStatus;
        Guid changeOrderId;
        /// <summary>
        /// Set to Processing and then Success by the history-updating Raise methods; while it is
        /// Processing, UpdateAllOrderAsync refuses to start another run.
        /// </summary>
        AppProcessStatusType changeHistoryUpdatingStatus;
        /// <summary>
        /// Guards DownloadArchiveAsync the same way: it is Processing between the start and
        /// complete events, and a second call in that window returns false.
        /// </summary>
        AppProcessStatusType archiveLoadingStatus;
        AppProcessStatusType calculateOrderLoyalityStatus;
        /// <summary>
        /// Token source of the loyalty calculation now in flight, or null when none is running; a
        /// new calculation cancels it, and so does ClearOrderLoyality.
        /// </summary>
        System.Threading.CancellationTokenSource tokenOrderLoyality;

        public static AppDelegate Sender
        {
            get { return sender; }
        }
        
        public static Firebase.Analytics.FirebaseAnalytics FirebaseInstance
        {
            get { return firebaseInstance; }
            set { firebaseInstance = value; }
        }

        /// <summary>
        /// Constructor Android calls through JNI. Storing the instance here is what makes
        /// AppDelegate.Sender usable from nested classes and other code.
        /// </summary>
        public AppDelegate(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            sender = this;
        }

        public override void OnCreate()
        {
            base.OnCreate();

            // Adds a process-wide certificate check to ServicePointManager: a server certificate
            // is accepted only when the SSL policy reports no errors. Any name mismatch, untrusted
            // chain or missing certificate fails the request.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (se, cert, chain, sslerror) =>
            {
                return sslerror == System.Net.Security.SslPolicyErrors.None;
            };
        }

        public OnlinePaySpace OnlinePay
        {
            get
            {
                if (onlinePay == null)
                {
                    onlinePay = new OnlinePaySpace();
                }

                return onlinePay;
            }
        }

        public OrderSpace Order
        {
            get
            {
                if (order == null)
                {
                    order = new OrderSpace();
                }

                return order;
            }
        }

        /// <summary>
        /// This and the event groups below are plain relays: each Raise method invokes its event,
        /// with ?. so a call with no subscribers does nothing.
        /// </summary>
        public delegate void EventUpdateImage(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName);
        public event EventUpdateImage OnUpdateImage;
        public void RaiseEventUpdateImage(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            OnUpdateImage?.Invoke(kind, id, fileName);

        }

        public delegate void EventChangeAuth();
        public event EventChangeAuth OnChangeAuth;
        public void RaiseEventChangeAuth()
        {
            OnChangeAuth?.Invoke();

        }

        public delegate void EventChangeProfile();
        public event EventChangeProfile OnChangeProfile;
        public void RaiseEventChangeProfile()
        {
            OnChangeProfile?.Invoke();

        }

        public delegate void EventChangeBasket(bool isUpdateOnlyFooter);
        public event EventChangeBasket OnChangeBasket;
        /// <summary>
        /// Starts a loyalty recalculation before notifying listeners. CalculateOrderLoyality is
        /// async void, so it runs only until its first await and does not finish before
        /// OnChangeBasket fires. A null basketList makes the calculation read the basket from the
        /// database.
        /// </summary>
        public void RaiseEventChangeBasket(List<Basket> basketList = null, bool isUpdateOnlyFooter = false)
        {
            CalculateOrderLoyality(RequestSourceEnum.Basket, basketList);
            OnChangeBasket?.Invoke(isUpdateOnlyFooter);
        }

        public delegate void EventChangeOrder(History history, AppProcessStatusType status);
        public event EventChangeOrder OnChangeOrder;
        /// <summary>
        /// Stores the history's LocalId and the status before invoking, so ChangeOrderId and
        /// ChangeOrderStatus already describe this event when subscribers run.
        /// </summary>
        public void RaiseEventChangeOrder(History history, AppProcessStatusType status)
        {
            changeOrderId = history.LocalId;
            changeOrderStatus = status;

            OnChangeOrder?.Invoke(history, status);
        }
        public AppProcessStatusType ChangeOrderStatus
        {
            get { return changeOrderStatus; }
            set { changeOrderStatus = value; }
        }

        public Guid ChangeOrderId
        {
            get { return changeOrderId; }
            set { changeOrderId = value; }
        }

        /// <summary>
        /// Start/finish pair raised around app initialisation; unlike the history and archive
        /// pairs, it keeps no status field.
        /// </summary>
        public delegate void EventAppInitStart();

        public event EventAppInitStart OnAppInitStart;

        public void RaiseEventAppInitStart()
        {
            OnAppInitStart?.Invoke();
        }

        public delegate void EventAppInitFinish();

        public event EventAppInitFinish OnAppInitFinish;

        public void RaiseEventAppInitFinish()
        {
            OnAppInitFinish?.Invoke();
        }

        public delegate void EventChangeOrderType();

        public event EventChangeOrderType OnChangeOrderType;

        public void RaiseEventChangeOrderType()
        {
            OnChangeOrderType?.Invoke();
        }

        public delegate void EventRegionChanged();

        public event EventRegionChanged OnRegionChanged;

        public void RaiseEventRegionChanged()
        {
            OnRegionChanged?.Invoke();
        }

        public delegate void EventChangeDepartment(Guid departmentId);

        public event EventChangeDepartment OnChangeDepartment;

        public void RaiseEventChangeDepartment(Guid departmentId)
        {
            OnChangeDepartment?.Invoke(departmentId);
        }

        public delegate void EventReceiveAuthConfirmCode(string code);

        public event EventReceiveAuthConfirmCode OnReceiveAuthConfirmCode;
        public void RaiseEventReceiveAuthConfirmCode(string code)
        {
            OnReceiveAuthConfirmCode?.Invoke(code);
        }

        /// <summary>
        /// Refreshes one order from the server, merges the result into the given History and writes
        /// it back to the stored history list. It returns false for a null history, an order with
        /// no server id, an order already Completed or Canceled, a failed fetch, or no detected
        /// change, and true otherwise. A Processing event is raised before the fetch, and the
        /// finally raises a Success event on every path that enters the try.
        /// </summary>
        public async Task<bool> UpdateOrderInfoAsync(History history, bool isShowNotification, object context = null)
        {
            if (history == null)
            {
                return false;
            }

            bool isChange = false;
            try
            {
                // Briefly holds the server OrderId (Guid.Empty when absent). The Processing event
                // at the next step replaces it with the LocalId.
                changeOrderId = history.OrderId ?? Guid.Empty;
                // Orders without a server id, or in a final state, are not polled. Because this
                // return is inside the try, the finally still raises a Success change event for
                // them.
                if (history.OrderId == null || history.OrderId == Guid.Empty
                    || history.State == ApiDeliveryWorker.State.Completed || history.State == ApiDeliveryWorker.State.Canceled)
                {
                    return false;
                }

                // Lets subscribers show progress for this order. It also overwrites changeOrderId
                // and changeOrderStatus.
                RaiseEventChangeOrder(history, AppProcessStatusType.Processing);

                ApiDeliveryWorker.GetOrderInfoResponse inArg = await ApiDeliveryWorker.GetOrderInfoAsync((Guid)history.OrderId);

                // A null response is treated as a failed fetch. The optional toast appends the
                // order number only when one is known.
                if (inArg == null)
                {
                    if (isShowNotification)
                    {
                        Util.ToastShow("Не удалось обновить статус заказа" + (string.IsNullOrEmpty(history.Number) ? "" : " " + "№" + " " + history.Number), context: context);
                    }

                    return false;
                }

                // State and Status are compared and copied independently of OrderInfo, so a
                // response without OrderInfo can still count as a change.
                if (inArg.State != history.State || inArg.Status != history.Status)
                {
                    history.State = inArg.State;
                    history.Status = inArg.Status;

                    isChange = true;
                }

                if (inArg.OrderInfo != null)
                {
                    OrderInfo inOrderInfo = inArg.OrderInfo;

                    // Number, Sum and Discount are compared directly. The item and payment lists
                    // are compared as JSON strings, so any difference in content or order counts.
                    // Courier info counts as changed when it first appears, or when its Location
                    // differs under the != operator of LocationInfo.
                    if (inOrderInfo.Number != history.Number
                        || inOrderInfo.Sum != history.Sum
                        || inOrderInfo.Discount != history.Discount
                        || Newtonsoft.Json.JsonConvert.SerializeObject(inOrderInfo.Items) != Newtonsoft.Json.JsonConvert.SerializeObject(history.OrderItemList)
                        || Newtonsoft.Json.JsonConvert.SerializeObject(inOrderInfo.Payments) != Newtonsoft.Json.JsonConvert.SerializeObject(history.PaymentItemList)
                        || ((inOrderInfo.CourierInfo != null && history.OrderInfo?.CourierInfo == null)
                            || (inOrderInfo.CourierInfo != null && history.OrderInfo?.CourierInfo != null && inOrderInfo.CourierInfo.Location != history.OrderInfo.CourierInfo.Location)))
                    {
                        // Copies the old courier location before UpdateSavedProperties replaces
                        // OrderInfo, so the last known position can be put back if the server sent
                        // none.
                        LocationInfo locationPrior = null;

                        if (history != null && history.OrderInfo != null && history.OrderInfo.CourierInfo != null
                            && history.OrderInfo.CourierInfo.Location != null)
                        {
                            locationPrior = new LocationInfo()
                            {
                                Latitude = history.OrderInfo.CourierInfo.Location.Latitude,
                                Longitude = history.OrderInfo.CourierInfo.Location.Longitude,
                                Accuracy = history.OrderInfo.CourierInfo.Location.Accuracy,
                                Date = history.OrderInfo.CourierInfo.Location.Date
                            };
                        }

                        // Writes the server's OrderInfo into the history's saved fields;
                        // history.OrderInfo is read afterwards as the merged result.
                        await history.UpdateSavedProperties(inOrderInfo);

                        // Example: the old location exists and the new CourierInfo is null. A new
                        // OrderCourierInfo is created and given the old location, so the map keeps
                        // the courier's last position.
                        if (locationPrior != null)
                        {
                            if (history.OrderInfo.CourierInfo == null || history.OrderInfo.CourierInfo.Location == null
                               || (history.OrderInfo.CourierInfo.Location.Latitude == 0 && history.OrderInfo.CourierInfo.Location.Longitude == 0))
                            {
                                if (history.OrderInfo.CourierInfo == null)
                                {
                                    history.OrderInfo.CourierInfo = new OrderCourierInfo();
                                }

                                if (history.OrderInfo.CourierInfo.Location == null)
                                {
                                    history.OrderInfo.CourierInfo.Location = locationPrior;
                                }
                            }
                        }

                        isChange = true;
                    }
                }

                // With no detected change nothing is written to storage. The caller still receives
                // a Success event from the finally.
                if (!isChange)
                {
                    return false;
                }

                // Reloads the stored list and updates the entry with the same LocalId, rather than
                // saving the passed object. If no entry matches, nothing is saved, but the method
                // still returns true.
                List<History> historyList = DatabaseHelper.GetHistoryList(isLock: true);
                int index = historyList.FindIndex(x => x.LocalId == history.LocalId);
                if (index >= 0)
                {
                    historyList[index].State = history.State;
                    historyList[index].Status = history.Status;
                    await historyList[index].UpdateSavedProperties(history.OrderInfo);

                    DatabaseHelper.SaveHistoryList(historyList);
                }
            }
            finally
            {
                // The template has spaces around its placeholder and the inserted number starts
                // with a space, so Replace collapses the resulting double space. With no number,
                // the two spaces around the empty placeholder become one.
                if (isShowNotification)
                {
                    if (isChange)
                    {
                        Util.ToastShow(string.Format("Статус заказа {0} обновлен", string.IsNullOrEmpty(history.Number) ? "" : " " + "№" + " " + history.Number).Replace("  ", " "), context: context);
                    }
                }

                // Runs after returns and exceptions alike, so subscribers always leave the
                // Processing state for this order.
                RaiseEventChangeOrder(history, AppProcessStatusType.Success);
            }

            return true;
        }

        public delegate void EventHistoryUpdatingStart();
        public delegate void EventHistoryUpdatingComplete();

        public event EventHistoryUpdatingStart OnHistoryUpdatingStart;
        public event EventHistoryUpdatingComplete OnHistoryUpdatingComplete;

        /// <summary>
        /// Sets the status field before invoking, so ChangeHistoryUpdatingStatus already reads
        /// Processing inside handlers.
        /// </summary>
        private void RaiseEventHistoryUpdatingStart()
        {
            changeHistoryUpdatingStatus = AppProcessStatusType.Processing;
            OnHistoryUpdatingStart?.Invoke();
        }

        private void RaiseEventHistoryUpdatingComplete(Type owner = null)
        {
            changeHistoryUpdatingStatus = AppProcessStatusType.Success;
            OnHistoryUpdatingComplete?.Invoke();
        }

        public AppProcessStatusType ChangeHistoryUpdatingStatus
        {
            get { return changeHistoryUpdatingStatus; }
            set { changeHistoryUpdatingStatus = value; }
        }

        /// <summary>
        /// Refreshes every non-final order in the stored history, one at a time, using the same
        /// change detection as UpdateOrderInfoAsync. It returns false when a run is already in
        /// progress or the list is empty, and true after the loop. An exception from one request
        /// ends the loop; the finally blocks still send that order's Success event and finish the
        /// whole run.
        /// </summary>
        public async Task<bool> UpdateAllOrderAsync(bool isShowMessage, object context = null)
        {
            // Re-entry guard: a second call made while the first awaits returns false without
            // touching storage.
            if (changeHistoryUpdatingStatus == AppProcessStatusType.Processing)
            {
                return false;
            }

            // Snapshot of the history that the loop walks and merges into; saves go through a
            // fresh read further down.
            List<History> historyList = DatabaseHelper.GetHistoryList(isLock: true);
            if (historyList == null || historyList.Count == 0)
            {
                return false;
            }

            RaiseEventHistoryUpdatingStart();
            try
            {
                for (int i = 0; i < historyList.Count; i++)
                {
                    bool isChange = false;
                    // Same skip rule as in UpdateOrderInfoAsync: no server id, Completed, or
                    // Canceled.
                    if (!(historyList[i].OrderId == null || historyList[i].OrderId == Guid.Empty
                        || (historyList[i].State == ApiDeliveryWorker.State.Completed)
                        || (historyList[i].State == ApiDeliveryWorker.State.Canceled)))
                    {
                        RaiseEventChangeOrder(historyList[i], AppProcessStatusType.Processing);
                        try
                        {
                            ApiDeliveryWorker.GetOrderInfoResponse orderInfoResponse = await ApiDeliveryWorker.GetOrderInfoAsync((Guid)historyList[i].OrderId);

                            if (orderInfoResponse != null)
                            {
                                if (orderInfoResponse.State != historyList[i].State || orderInfoResponse.Status != historyList[i].Status)
                                {
                                    historyList[i].State = orderInfoResponse.State;
                                    historyList[i].Status = orderInfoResponse.Status;

                                    isChange = true;
                                }

                                if (orderInfoResponse.OrderInfo != null)
                                {
                                    OrderInfo inOrderInfo = orderInfoResponse.OrderInfo;

                                    // Same change test as in UpdateOrderInfoAsync, applied to the
                                    // snapshot entry; the prior courier location is restored in
                                    // the same way after the merge.
                                    if (inOrderInfo.Number != historyList[i].Number
                                        || inOrderInfo.Sum != historyList[i].Sum
                                        || inOrderInfo.Discount != historyList[i].Discount
                                        || Newtonsoft.Json.JsonConvert.SerializeObject(inOrderInfo.Items) != Newtonsoft.Json.JsonConvert.SerializeObject(historyList[i].OrderItemList)
                                        || Newtonsoft.Json.JsonConvert.SerializeObject(inOrderInfo.Payments) != Newtonsoft.Json.JsonConvert.SerializeObject(historyList[i].PaymentItemList)
                                        || ((inOrderInfo.CourierInfo != null && historyList[i].OrderInfo.CourierInfo == null)
                                            || (inOrderInfo.CourierInfo != null && historyList[i].OrderInfo.CourierInfo != null && inOrderInfo.CourierInfo.Location != historyList[i].OrderInfo.CourierInfo.Location)))
                                    {
                                        LocationInfo locationPrior = null;

                                        if (historyList[i].OrderInfo.CourierInfo != null && historyList[i].OrderInfo.CourierInfo.Location != null)
                                        {
                                            locationPrior = new LocationInfo()
                                            {
                                                Latitude = historyList[i].OrderInfo.CourierInfo.Location.Latitude,
                                                Longitude = historyList[i].OrderInfo.CourierInfo.Location.Longitude,
                                                Accuracy = historyList[i].OrderInfo.CourierInfo.Location.Accuracy,
                                                Date = historyList[i].OrderInfo.CourierInfo.Location.Date
                                            };
                                        }

                                        await historyList[i].UpdateSavedProperties(inOrderInfo);

                                        if (locationPrior != null)
                                        {
                                            if (historyList[i].OrderInfo.CourierInfo == null || historyList[i].OrderInfo.CourierInfo.Location == null
                                                || (historyList[i].OrderInfo.CourierInfo.Location.Latitude == 0 && historyList[i].OrderInfo.CourierInfo.Location.Longitude == 0))
                                            {
                                                if (historyList[i].OrderInfo.CourierInfo == null)
                                                {
                                                    historyList[i].OrderInfo.CourierInfo = new OrderCourierInfo();
                                                }

                                                if (historyList[i].OrderInfo.CourierInfo.Location == null)
                                                {
                                                    historyList[i].OrderInfo.CourierInfo.Location = locationPrior;
                                                }
                                            }
                                        }

                                        isChange = true;
                                        locationPrior = null;
                                    }

                                    // Saving sits inside the OrderInfo != null branch, so a
                                    // response without OrderInfo is not written to storage even
                                    // when its state changed.
                                    if (isChange)
                                    {
                                        // Re-reads the stored list before each save and patches
                                        // only the matching entry, so each write starts from what
                                        // is stored now rather than from the snapshot taken at the
                                        // start.
                                        List<History> historyListBySave = DatabaseHelper.GetHistoryList(isLock: true);
                                        int index = historyListBySave.FindIndex(x => x.LocalId == historyList[i].LocalId);
                                        if (index >= 0)
                                        {
                                            historyListBySave[index].State = historyList[index].State;
                                            historyListBySave[index].Status = historyList[index].Status;
                                            await historyListBySave[index].UpdateSavedProperties(historyList[i].OrderInfo);

                                            DatabaseHelper.SaveHistoryList(historyListBySave);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            RaiseEventChangeOrder(historyList[i], AppProcessStatusType.Success);
                        }
                    }
                }
            }
            finally
            {
                // Resets the single-order status and records when statuses were last refreshed,
                // then raises the completion event and, if asked, shows a toast.
                changeOrderStatus = AppProcessStatusType.Success;

                AppSettings.OrderListStatusLastUpdate = DateTime.Now;

                RaiseEventHistoryUpdatingComplete();

                if (isShowMessage)
                {
                    Util.ToastShow("Обновление статусов завершено", context: context);
                }
            }

            return true;
        }

        public delegate void EventArchiveLoadingStart();

        public event EventArchiveLoadingStart OnArchiveLoadingStart;

        public delegate void EventArchiveLoadingComplete();

        public event EventArchiveLoadingComplete OnArchiveLoadingComplete;

        /// <summary>
        /// Like the history pair, these set archiveLoadingStatus before invoking so the property
        /// matches what handlers are told.
        /// </summary>
        public void RaiseEventArchiveLoadingStart()
        {
            archiveLoadingStatus = AppProcessStatusType.Processing;
            OnArchiveLoadingStart?.Invoke();
        }

        public void RaiseEventArchiveLoadingComplete()
        {
            archiveLoadingStatus = AppProcessStatusType.Success;
            OnArchiveLoadingComplete?.Invoke();
        }

        public AppProcessStatusType ArchiveLoadingStatus
        {
            get { return archiveLoadingStatus; }
            set { archiveLoadingStatus = value; }
        }

        /// <summary>
        /// Downloads all orders for the current customer id and phone, merges them into the stored
        /// history by server OrderId, saves, and marks the archive as loaded. When saving addresses
        /// is not disabled in config, it then adds the delivery addresses found in history to the
        /// saved address list. It returns false if a load is running or the request throws, and
        /// true otherwise, including when the server returns no list.
        /// </summary>
        public async Task<bool> DownloadArchiveAsync()
        {
            if (archiveLoadingStatus == AppProcessStatusType.Processing)
            {
                return false;
            }

            RaiseEventArchiveLoadingStart();
            try
            {
                ApiDeliveryWorker.GetOrderListResponse getOrderList = null;
                try
                {
                    getOrderList = await ApiDeliveryWorker.GetOrderListAsync(AppSettings.BonusSystem.CustomerId, AppSettings.OwnerPhoneFull);
                }
                catch
                {
                    // Returning here still runs the outer finally, so the complete event fires and
                    // the guard is released.
                    return false;
                }

                if (getOrderList.OrderList != null)
                {
                    List<History> historyList = DatabaseHelper.GetHistoryList(isLock: true);

                    int index;
                    foreach (GetOrderStateResponse orderInfo in getOrderList.OrderList)
                    {
                        if (orderInfo.OrderInfo != null)
                        {
                            // Known orders only get their OrderInfo replaced; their State and
                            // Status stay as stored.
                            index = historyList.FindIndex(x => x.OrderId == orderInfo.OrderInfo.OrderId);

                            if (index >= 0)
                            {
                                historyList[index].OrderInfo = orderInfo.OrderInfo;
                            }
                            else
                            {
                                // Orders not yet stored are rebuilt as an OrderRequest so they can
                                // go through the History constructor. A missing Address marks the
                                // order self-service. The delivery date becomes a "dd.MM.yyyy
                                // HH:mm:ss" string (empty when absent), and a missing creation
                                // time falls back to now.
                                OrderRequest orderRequestTemp = new OrderRequest()
                                {
                                    RestaurantId = orderInfo.OrderInfo.Organization,

                                    DeliveryTerminalId = orderInfo.OrderInfo.DeliveryTerminal?.DeliveryTerminalId,
                                    DeliveryRestaurantName = orderInfo.OrderInfo.DeliveryTerminal?.RestaurantName,

                                    Customer = orderInfo.OrderInfo.Customer,
                                    Discount = orderInfo.OrderInfo.Discount,

                                    CustomCheckFirst = orderInfo.OrderInfo.CustomCheckFirst,
                                    CustomCheckSecond = orderInfo.OrderInfo.CustomCheckSecond,

                                    DeliveryIntervalId = orderInfo.OrderInfo.DeliveryIntervalId,
                                    HowTimesPeriodType = orderInfo.OrderInfo.HowTimesPeriodType,
                                    NoCall = orderInfo.OrderInfo.NoCall,

                                    IsSelfInside = orderInfo.OrderInfo.IsSelfInside,

                                    OrderCount = orderInfo.OrderInfo.OrderCount,
                                    OrderDuration = orderInfo.OrderInfo.OrderDuration,

                                    IsChildOrder = orderInfo.OrderInfo.IsChildOrder,
                                    ParentOrderNumber = orderInfo.OrderInfo.ParentOrderNumber,
                                    ParentOrderId = orderInfo.OrderInfo.ParentOrderId,

                                    IsApplePay = orderInfo.OrderInfo.IsApplePay,
                                    IsGooglePay = orderInfo.OrderInfo.IsGooglePay,

                                    Order = new Order()
                                    {
                                        FullSum = orderInfo.OrderInfo.Sum,

                                        Phone = orderInfo.OrderInfo.Customer?.Phone,

                                        Date = orderInfo.OrderInfo.DeliveryDate != null ? ((DateTime)orderInfo.OrderInfo.DeliveryDate).ToString("dd.MM.yyyy HH:mm:ss") : string.Empty,

                                        DateCreate = orderInfo.OrderInfo.CreatedTime != null ? (DateTime)orderInfo.OrderInfo.CreatedTime : DateTime.Now,

                                        Items = orderInfo.OrderInfo.Items,

                                        IsSelfService = orderInfo.OrderInfo.Address == null,

                                        OrderType = orderInfo.OrderInfo.Address == null ? OrderType.SelfServiceOrder : OrderType.DeliveryOrder,

                                        Address = orderInfo.OrderInfo.Address,
                                        AddressTemp = orderInfo.OrderInfo.Address,
                                        PaymentItems = orderInfo.OrderInfo.Payments
                                    }
                                };

                                // The server's state, status and OrderInfo are set on the new
                                // entry after construction.
                                historyList.Add(new History(orderRequestTemp)
                                {
                                    State = orderInfo.State,
                                    Status = orderInfo.Status,
                                    OrderInfo = orderInfo.OrderInfo
                                });
                            }
                        }
                    }

                    // Saved once after the whole merge, before the address pass.
                    DatabaseHelper.SaveHistoryList(historyList);

                    AppSettings.ArchiveIsload = true;

                    if (!AppConfig.External.SaveAddressDisable)
                    {
                        List<Address> newAddressList = new List<Address>();

                        foreach (History history in historyList)
                        {
                            if (history.OrderRequest != null && history.OrderRequest.Order != null && history.OrderRequest.Order.Address != null)
                            {
                                Address newAddress = history.OrderRequest.Order.Address;
                                // An address is skipped when it has no city (no CityId and no City
                                // name), no street (no StreetId and no Street name), or no house.
                                // Only usable addresses are collected.
                                if ((newAddress.CityId == null || newAddress.CityId == System.Guid.Empty) && UtilShared.IsNull(newAddress.City))
                                {
                                    continue;
                                }

                                if ((newAddress.StreetId == null || newAddress.StreetId == System.Guid.Empty) && UtilShared.IsNull(newAddress.Street))
                                {
                                    continue;
                                }

                                if (UtilShared.IsNull(newAddress.Home))
                                {
                                    continue;
                                }

                                // Duplicates within this pass are found with UtilShared.Compare;
                                // the first occurrence is kept and given a new LocalId.
                                if (!newAddressList.Any() || !newAddressList.Exists(a => UtilShared.Compare(a, newAddress)))
                                {
                                    newAddress.LocalId = Guid.NewGuid();

                                    newAddressList.Add(newAddress);
                                }
                            }
                        }

                        if (newAddressList.Any())
                        {
                            // Both the new list and the stored list go through
                            // CleanAddressListAsync; a null result for the new list skips the
                            // merge. A null stored list counts as empty.
                            newAddressList = await TabHostForm.CleanAddressListAsync(newAddressList);

                            if (newAddressList != null)
                            {
                                bool isChange = false;
                                List<Address> addressList = await TabHostForm.CleanAddressListAsync(await DatabaseHelper.GetAddressListAsync() ?? new List<Address>());

                                // With an empty stored list all new addresses are added at once.
                                // Otherwise only those without a Compare match are appended, and
                                // the list is saved only when something was added.
                                if (!addressList.Any())
                                {
                                    addressList.AddRange(newAddressList);
                                    isChange = true;
                                }
                                else
                                {
                                    foreach (Address newAddress in newAddressList)
                                    {
                                        if (!addressList.Exists(a => UtilShared.Compare(a, newAddress)))
                                        {
                                            addressList.Add(newAddress);
                                            isChange = true;
                                        }
                                    }
                                }

                                if (isChange)
                                {
                                    DatabaseHelper.SaveAddressList(addressList);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Releases the archive guard on every path, including exceptions during the merge
                // or address pass.
                RaiseEventArchiveLoadingComplete();
            }

            return true;
        }

        public AppProcessStatusType CalculateOrderLoyalityStatus
        {
            get
            {
                return calculateOrderLoyalityStatus;
            }
        }

        public delegate void EventChangeOrderLoyality(ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality);
        public event EventChangeOrderLoyality OnChangeOrderLoyality;
        /// <summary>
        /// Public overload used for the offline case: it tells subscribers there is no result but
        /// leaves calculateOrderLoyalityStatus unchanged.
        /// </summary>
        public void RaiseEventChangeOrderLoyality()
        {
            OnChangeOrderLoyality?.Invoke(null);
        }
        private void RaiseEventChangeOrderLoyality(AppProcessStatusType status)
        {
            calculateOrderLoyalityStatus = status;
            OnChangeOrderLoyality?.Invoke(null);
        }
        private void RaiseEventChangeOrderLoyality(AppProcessStatusType status, ApiDeliveryWorker.CheckinAndCheckCreateOrderResult loyality)
        {
            calculateOrderLoyalityStatus = status;
            OnChangeOrderLoyality?.Invoke(loyality);
        }
        /// <summary>
        /// Cancels any calculation in flight and resets the status to None. The cancelled call sees
        /// its token cancelled in its catch and returns without raising an event.
        /// </summary>
        public void ClearOrderLoyality()
        {
            tokenOrderLoyality?.Cancel();
            tokenOrderLoyality = null;
            calculateOrderLoyalityStatus = AppProcessStatusType.None;
        }
        /// <summary>
        /// Fire-and-forget loyalty recalculation. Each call replaces the previous one by cancelling
        /// its token source. Subscribers get a Processing event, then either Success or Error with
        /// the result. When offline, only a null-result event is raised and the status is left
        /// alone.
        /// </summary>
        public async void CalculateOrderLoyality(RequestSourceEnum requestSource = RequestSourceEnum.Basket, List<Basket> basketList = null,
            OrderTypeEnum orderType = OrderTypeEnum.None, Address address = null,
            Guid? terminalId = null, DateTime? orderTime = null, string deliveryGroupName = null)
        {
            if (!Util.IsOnline(this))
            {
                RaiseEventChangeOrderLoyality();
                return;
            }

            // Cancels the earlier calculation; its pending awaits end in an exception that its own
            // catch recognises as cancellation.
            if (tokenOrderLoyality != null)
            {
                tokenOrderLoyality.Cancel();
                tokenOrderLoyality = null;
            }

            RaiseEventChangeOrderLoyality(AppProcessStatusType.Processing);

            // The local copy keeps this call's token source even after a newer call replaces or
            // nulls the field. The catch checks it to tell being superseded (quiet return) from a
            // real failure (Error).
            System.Threading.CancellationTokenSource currentTokenOrderLoyality = tokenOrderLoyality = new System.Threading.CancellationTokenSource();

            ApiDeliveryWorker.CheckinAndCheckCreateOrderResult checkinAndCheckCreateOrderResult;
            try
            {
                checkinAndCheckCreateOrderResult = await CalculateOrderLoyalityAsync(requestSource, basketList, tokenOrderLoyality.Token,
                    orderType, address, terminalId, orderTime, deliveryGroupName);
            }
            catch
            {
                if (currentTokenOrderLoyality.IsCancellationRequested)
                {
                    return;
                }

                checkinAndCheckCreateOrderResult = null;
            }

            // Success requires a result, a checkin result whenever the bonus system is active, and
            // a check-create result. Example: an empty basket skips CheckCreateOrderAsync, leaves
            // CheckCreateOrderResult null, and so yields Error.
            AppProcessStatusType status = (checkinAndCheckCreateOrderResult != null
                && (!AppSettings.BonusSystem.IsActive || checkinAndCheckCreateOrderResult.CheckinResult != null)
                && (checkinAndCheckCreateOrderResult.CheckCreateOrderResult != null))
                ? (calculateOrderLoyalityStatus = AppProcessStatusType.Success)
                : AppProcessStatusType.Error;

            RaiseEventChangeOrderLoyality(status, checkinAndCheckCreateOrderResult);

            // Clears the field when the calculation ends, whatever the outcome.
            tokenOrderLoyality = null;
        }

        /// <summary>
        /// Builds an order request from the basket and settings, then asks the bonus system for a
        /// checkin (only when it is active) and the delivery API for a check-create (only when
        /// there are items). It may redo the checkin for the server-chosen terminal's group, saves
        /// request and result through DatabaseHelper, and returns both. Cancellation is reported by
        /// throwing a plain Exception after an await.
        /// </summary>
        private async Task<ApiDeliveryWorker.CheckinAndCheckCreateOrderResult> CalculateOrderLoyalityAsync(RequestSourceEnum requestSource,
            List<Basket> basketList, CancellationToken ct, OrderTypeEnum orderType, Address address,
            Guid? terminalId, DateTime? orderTime, string deliveryGroupName)
        {
            // A null basket means the stored basket is used.
            if (basketList == null)
            {
                basketList = DatabaseHelper.GetBasketList();
            }

            List<DeliveryTerminal> terminalList = null;

            Guid? terminalIdDef = terminalId;

            // An unspecified order type becomes the active one when config requires an order type
            // and one is set; otherwise it becomes Delivery.
            if (orderType == OrderTypeEnum.None)
            {
                orderType = (AppConfig.External.OrderTypeRequired && AppSettings.OrderTypeActive != OrderTypeEnum.None) ? AppSettings.OrderTypeActive : OrderTypeEnum.Delivery;
            }

            // When the caller gave no terminal and exactly one terminal is active, that terminal
            // becomes the default. Its delivery group, looked up in the stored terminal list,
            // replaces any deliveryGroupName passed in, even with null when the terminal is not
            // found.
            if (terminalId == null && AppSettings.TerminalIdActiveList != null && AppSettings.TerminalIdActiveList.Count == 1)
            {
                terminalIdDef = AppSettings.TerminalIdActiveList.First();

                if (terminalList == null)
                {
                    terminalList = await DatabaseHelper.GetTerminalListAsync();
                }
                deliveryGroupName = terminalList?.Find(x => x.Id == terminalIdDef)?.DeliveryGroupName;
            }

            decimal orderSum = 0;
            List<OrderItem> orderItemList = new List<OrderItem>();

            if (basketList != null)
            {
                // Only Product lines are sent. Amount is Count × WeightScale, and Sum is the
                // terminal price × Amount: 3 items with a scale of 0.5 at price 100 give Amount
                // 1.5 and Sum 150. The order total instead adds each basket line's own Sum.
                foreach (var item in basketList.Where(x => x.ItemType == BasketItemType.Product).ToList())
                {
                    OrderItem inItem = new OrderItem()
                    {
                        Id = item.Product.Id,
                        OrderItemId = item.Id,
                        Code = item.Product.Code ?? string.Empty,
                        Category = item.Product.Category ?? string.Empty,
                        Name = item.Product.Name,
                        Amount = item.Count * item.Product.WeightScale,
                        Modifiers = item.ModifierList
                    };

                    inItem.Sum = item.Product.GetPriceByTerminal() * inItem.Amount;

                    orderItemList.Add(inItem);
                    orderSum += item.Sum;
                }
            }

            // Phone is sent only with the bonus system active. Every type other than Delivery is
            // flagged self-service, while OrderType is set to DeliveryOrder in all cases.
            Order inOrder = new Order()
            {
                FullSum = orderSum,
                Phone = AppSettings.BonusSystem.IsActive ? AppSettings.OwnerPhoneFull : null,
                Items = orderItemList,
                IsSelfService = orderType != OrderTypeEnum.Delivery,
                OrderType = OrderType.DeliveryOrder
            };

            // The optional time is formatted with its UTC offset ("yyyy-MM-dd HH:mm:ss zzz").
            if (orderTime != null)
            {
                inOrder.Date = string.Format("{0:yyyy-MM-dd HH:mm:ss zzz}", orderTime);
            }

            // For delivery with no address passed, the saved address is loaded by AddressId. If it
            // is missing, a stub holding only the city name is used, and a Name that
            // UtilShared.IsNull flags is set to an empty string. Non-delivery orders carry no
            // address.
            if (orderType == OrderTypeEnum.Delivery)
            {
                if (address == null && AppSettings.AddressId != System.Guid.Empty)
                {
                    address = DatabaseHelper.GetAddress(AppSettings.AddressId);

                    if (address == null)
                    {
                        address = new Address() { City = AppSettings.CityName };
                    }

                    if (UtilShared.IsNull(address.Name))
                    {
                        address.Name = "";
                    }
                }
                inOrder.Address = address;
            }

            Customer inCustomer = new Customer()
            {
                Phone = AppSettings.BonusSystem.IsActive ? AppSettings.OwnerPhoneFull : null,
                Name = AppSettings.OwnerName,
                Id = AppSettings.BonusSystem.CustomerId
            };

            // RequestSource is sent as the enum member's name, e.g. "Basket".
            OrderRequest orderRequest = new OrderRequest()
            {
                Customer = inCustomer,
                Order = inOrder,
                IsSelfInside = orderType == OrderTypeEnum.SelfInside,
                TerminalAvailableList = AppSettings.TerminalIdActiveList,
                RequestSource = Enum.GetName(typeof(RequestSourceEnum), requestSource)
            };

            // The promo code is attached only when config enables promo codes and one is stored.
            if (AppConfig.External.PromoCodeAvailable && UtilShared.IsNotNull(AppSettings.PromoCode))
            {
                orderRequest.PromoCode = AppSettings.PromoCode;
            }

            if (terminalIdDef != null)
            {
                // && binds tighter than ||, so a delivery order gets the terminal only when
                // CheckoutOrderShowAlwaysDeliveryTerminal is set; self-service and self-inside
                // orders always get it.
                if (orderType == OrderTypeEnum.SelfService || orderType == OrderTypeEnum.SelfInside || orderType == OrderTypeEnum.Delivery && AppConfig.External.CheckoutOrderShowAlwaysDeliveryTerminal)
                {
                    orderRequest.DeliveryTerminalId = terminalIdDef;
                }
            }

            // A known delivery group is sent as the point-of-sale group of the order.
            if (UtilShared.IsNotNull(deliveryGroupName))
            {
                orderRequest.Order.PointOfSaleGroupName = deliveryGroupName;
            }

            ApiDeliveryWorker.Bonus.CheckinResultResponse checkinResultResponse;

            // The checkin runs only with the bonus system active. The token check right after
            // turns a cancellation that arrived during the call into an exception.
            if (AppSettings.BonusSystem.IsActive)
            {
                checkinResultResponse = await ApiDeliveryWorker.Bonus.CalculateCheckinResultAsync(orderRequest, true, ct);
                if (ct.IsCancellationRequested) throw new System.Exception();
            }
            else
            {
                checkinResultResponse = null;
            }

            CheckCreateOrderResult checkCreateOrderResult = null;

            // The check-create call is skipped for an empty item list. Its discount is the
            // checkin's DiscountSum, or 0 without a checkin.
            if (orderRequest.Order.Items.Any())
            {
                orderRequest.Discount = checkinResultResponse != null ? checkinResultResponse.DiscountSum : 0;

                checkCreateOrderResult = await ApiDeliveryWorker.CheckCreateOrderAsync(orderRequest, ct);
            }
            // Checked even when no request was sent, so a cancelled call never saves its result.
            if (ct.IsCancellationRequested) throw new System.Exception();

            // Вычисление терминала по умолчанию при идентификации, когда терминал пользователем не выбирался
            if (UtilShared.IsNull(deliveryGroupName) && orderType == OrderTypeEnum.Delivery
                && checkCreateOrderResult != null && checkCreateOrderResult.DeliveryRestriction?.DeliveryTerminalId != null
                && AppSettings.BonusSystem.IsActive)
            {
                // Looks at the request from the previous saved calculation. If the group of the
                // terminal the server picked differs from that request's group, the checkin is
                // redone with the new group. Otherwise the previous group is kept on the request
                // that gets saved.
                var lastOrderLoyality = DatabaseHelper.GetOrderLoyality()?.Request;
                if (lastOrderLoyality != null && lastOrderLoyality.Order != null)
                {
                    if (terminalList == null)
                    {
                        terminalList = await DatabaseHelper.GetTerminalListAsync();
                    }
                    var deliveryGroupNameNew = terminalList?.Find(x => x.Id == checkCreateOrderResult.DeliveryRestriction?.DeliveryTerminalId)?.DeliveryGroupName;
                    if (lastOrderLoyality.Order?.PointOfSaleGroupName != deliveryGroupNameNew)
                    {
                        orderRequest.Order.PointOfSaleGroupName = deliveryGroupNameNew;
                        checkinResultResponse = await ApiDeliveryWorker.Bonus.CalculateCheckinResultAsync(orderRequest, true, ct);

                        if (ct.IsCancellationRequested) throw new System.Exception();
                    }
                    else
                    {
                        // Ручной выбор
                        orderRequest.Order.PointOfSaleGroupName = lastOrderLoyality.Order?.PointOfSaleGroupName;
                    }
                }
                lastOrderLoyality = null;
            }

            // The returned pair is what CalculateOrderLoyality judges for Success or Error.
            var result = new ApiDeliveryWorker.CheckinAndCheckCreateOrderResult() { CheckinResult = checkinResultResponse, CheckCreateOrderResult = checkCreateOrderResult };

            // Saving the request here is what the next call's GetOrderLoyality reads for its group
            // comparison.
            DatabaseHelper.SaveOrderLoyality(orderRequest, result);

            return result;
        }

        /// <summary>
        /// Tracks one online card payment by polling payment info. Register, RestoreState and
        /// Cancel all end in CheckPaymentStatus, which starts an overall deadline timer, reports
        /// Processing and sends the first poll. Each poll either schedules the next one after a
        /// delay or ends the flow. tStamp, state and config hold the last reported values, so
        /// subscribers are told only about changes.
        /// </summary>
        public class OnlinePaySpace
        {
            /// <summary>
            /// Order whose payment is polled; Register and RestoreState set it, and every poll
            /// reads it.
            /// </summary>
            private Guid orderId;
            /// <summary>
            /// Timeouts and poll delay, in seconds, for the flow. They come from the register or
            /// poll responses, or from AppConstant when none arrived.
            /// </summary>
            private ApiOnlinePayWorker.ConfigType config;
            /// <summary>
            /// Start time of the current flow; each poll measures its elapsed time against
            /// TimeoutOnlinePayFlow.
            /// </summary>
            private DateTime dtmFlowStart;
            /// <summary>
            /// Last server timestamp reported to subscribers; CancelTimerPaymentFlow resets it to
            /// null.
            /// </summary>
            private double? tStamp;
            private ApiOnlinePayWorker.State state;

            /// <summary>
            /// Cancels the wait before the next poll; it is replaced on every scheduled poll.
            /// </summary>
            private CancellationTokenSource tokenGetPaymentInfoDelay = null;
            /// <summary>
            /// Cancels the overall deadline. A null value also tells GetPaymentInfo that the flow
            /// has ended.
            /// </summary>
            private CancellationTokenSource tokenOnlinePayFlow = null;

            public delegate void EventOnlinePayStatusChanged(ApiOnlinePayWorker.State status, string message = null, string paymentId = null, double? tstamp = null, ApiOnlinePayWorker.InfoType info = null, ApiOnlinePayWorker.ConfigType config = null);
            public event EventOnlinePayStatusChanged OnOnlinePayStatusChanged;

            /// <summary>
            /// Lets outside code push a payment status to the same subscribers that receive the
            /// polling events.
            /// </summary>
            public void RaiseEventStatusChanged(ApiOnlinePayWorker.State status, string message = null, string paymentId = null, double? tstamp = null, ApiOnlinePayWorker.InfoType info = null, ApiOnlinePayWorker.ConfigType config = null)
            {
                OnOnlinePayStatusChanged?.Invoke(status, message, paymentId, tstamp, info, config);
            }

            /// <summary>
            /// Registers the payment for the order's ExternalId, which must have a value for the
            /// cast to succeed. A server error ends in PaymentFail with the server's message or a
            /// fallback; a null response is not treated as an error. The request is kept in
            /// OnlinePaySavedState, and polling starts.
            /// </summary>
            public async void Register(OrderRequest orderRequest, bool isSaveCard, string paymentKey, string encryptedPaymentData = null)
            {
                orderId = (Guid)orderRequest.Order.ExternalId;

                ApiOnlinePayWorker.RegisterResponse resp = await ApiOnlinePayWorker.RegisterAsync(orderId, orderRequest, isSaveCard, paymentKey, encryptedPaymentData);

                if (resp != null && resp.ErrorCode == ApiOnlinePayWorker.ErrorCode.Error)
                {
                    if (UtilShared.IsNotNull(resp.DisplayMessage))
                    {
                        OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.PaymentFail, resp.DisplayMessage);
                    }
                    else
                    {
                        OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.PaymentFail, "Платеж банковской картой невозможен");
                    }

                    return;
                }

                // A null response leaves config null, so CheckPaymentStatus falls back to the
                // AppConstant defaults.
                config = resp?.Config;

                AppSettings.OnlinePaySavedState = new AppSettings.OnlinePaySavedStateType()
                {
                    OrderRequest = orderRequest
                };

                CheckPaymentStatus();
            }

            /// <summary>
            /// Restarts polling for a given order id without registering again; it reuses the
            /// current config, or the defaults when none is set.
            /// </summary>
            public void RestoreState(Guid orderId)
            {
                this.orderId = orderId;

                CheckPaymentStatus();
            }

            /// <summary>
            /// Requests cancellation or refund of the payment. An error reports RefundFail.
            /// Otherwise polling restarts, using the orderId field set earlier rather than this
            /// parameter.
            /// </summary>
            public async void Cancel(Guid orderId)
            {
                ApiOnlinePayWorker.CancelResponse resp = await ApiOnlinePayWorker.CancelAsync(orderId);

                if (resp != null && resp.ErrorCode == ApiOnlinePayWorker.ErrorCode.Error)
                {
                    if (UtilShared.IsNotNull(resp.DisplayMessage))
                    {
                        OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.RefundFail, resp.DisplayMessage);
                    }
                    else
                    {
                        OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.RefundFail, "Платеж банковской картой невозможен");
                    }

                    return;
                }

                CheckPaymentStatus();
            }

            /// <summary>
            /// Order matters here: RunTimerPaymentFlow assigns tokenOnlinePayFlow before its first
            /// await, so by the time GetPaymentInfo runs the token is non-null and the timeout
            /// check passes.
            /// </summary>
            private void CheckPaymentStatus()
            {
                if (config == null)
                {
                    config = new ApiOnlinePayWorker.ConfigType()
                    {
                        TimeoutOnlinePayFlow = AppConstant.OnlinePay.TimeoutOnlinePayFlow,
                        TimeoutRequest = AppConstant.OnlinePay.TimeoutRequest,
                        DelayGetPaymentInfo = AppConstant.OnlinePay.DelayGetPaymentInfo
                    };
                }

                // Each call restarts the deadline, so restoring a flow grants a full
                // TimeoutOnlinePayFlow again.
                dtmFlowStart = DateTime.Now;

                RunTimerPaymentFlow();

                OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.Processing);

                GetPaymentInfo(orderId);
            }

            private async void GetPaymentInfo(Guid orderId)
            {
                // Тайм-аут
                if (tokenOnlinePayFlow == null || (DateTime.Now - dtmFlowStart).TotalSeconds > config.TimeoutOnlinePayFlow)
                {
                    // A null token (flow already ended) or an elapsed time past the deadline ends
                    // the flow. Example: a TimeoutOnlinePayFlow of 300 with 301 s elapsed reports
                    // PaymentFail.
                    CancelTimerPaymentFlow();
                    OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.PaymentFail, "Платеж отклонен");
                    return;
                }

                // Passing the flow token ties the request to the flow, so ending the flow can cut
                // the request short.
                ApiOnlinePayWorker.GetPaymentInfoResponse resp = await ApiOnlinePayWorker.GetPaymentInfoAync(orderId, config.TimeoutRequest, tokenOnlinePayFlow.Token);

                // Ошибка ответа сервера: таймаут, ошибка сети и тд и тп.
                if (resp == null)
                {
                    // Transport failures retry after DelayGetPaymentInfo seconds while the overall
                    // deadline keeps running.
                    RunTimerGetPaymentInfoDelay();
                    return;
                }

                // Ошибка заказа, бизнес-логика сервера
                if (resp.ErrorCode == ApiOnlinePayWorker.ErrorCode.Error)
                {
                    // A server-side error stops both timers and reports PaymentFail with the
                    // server's message.
                    CancelTimerPaymentFlow();
                    OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.PaymentFail, resp.DisplayMessage);
                    return;
                }

                // Изменение статуса или tStamp
                if (resp.Tstamp != tStamp || resp.State != state || UtilShared.Serialized(resp.Config) != UtilShared.Serialized(config))
                {
                    // Subscribers are told only when the timestamp, state or serialized config
                    // differs from the last values, so repeated identical polls stay silent.
                    tStamp = resp.Tstamp;
                    state = resp.State;
                    config = resp.Config;

                    if (resp.State == ApiOnlinePayWorker.State.PaymentSuccess)
                    {
                        // A successful payment that returns both a payment key and a PAN is stored
                        // as the last card, together with the payment type from config, for later
                        // reuse.
                        if (!string.IsNullOrEmpty(resp.Info?.PaymentKey) && !string.IsNullOrEmpty(resp.Info?.Pan))
                        {
                            AppSettings.CardOnlineRebillIdLast = resp.Info.PaymentKey;
                            AppSettings.CardOnlinePanLast = resp.Info.Pan;
                            AppSettings.CardOnlineBankLast = AppConfig.External.OnlinePayType;
                        }
                    }

                    OnOnlinePayStatusChanged?.Invoke(resp.State, resp.DisplayMessage, resp.PaymentId, resp.Tstamp, resp.Info, resp.Config);
                }

                // Only Processing and WebView keep polling; every other state ends the flow.
                if (resp.State == ApiOnlinePayWorker.State.Processing || resp.State == ApiOnlinePayWorker.State.WebView)
                {
                    RunTimerGetPaymentInfoDelay();
                }
                else
                {
                    CancelTimerPaymentFlow();
                }
            }

            /// <summary>
            /// Schedules the next poll. A cancelled delay returns without polling. After the using
            /// block the field still points at the disposed source, so a later Cancel may throw
            /// ObjectDisposedException, which CancelGetPaymentInfoDelay swallows.
            /// </summary>
            private async void RunTimerGetPaymentInfoDelay()
            {
                CancelGetPaymentInfoDelay();

                using (tokenGetPaymentInfoDelay = new CancellationTokenSource())
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(config.DelayGetPaymentInfo), tokenGetPaymentInfoDelay.Token);
                    }
                    catch
                    {
                        return;
                    }
                }

                GetPaymentInfo(orderId);
            }

            /// <summary>
            /// Cancels, disposes and nulls the delay source. Exceptions from an already-disposed
            /// source are swallowed, and the field ends up null either way.
            /// </summary>
            private void CancelGetPaymentInfoDelay()
            {
                try
                {
                    if (tokenGetPaymentInfoDelay != null)
                        tokenGetPaymentInfoDelay.Cancel();

                    if (tokenGetPaymentInfoDelay != null)
                        tokenGetPaymentInfoDelay.Dispose();
                }
                catch
                {
                    tokenGetPaymentInfoDelay = null;
                }

                tokenGetPaymentInfoDelay = null;
            }

            /// <summary>
            /// Overall deadline for the flow. It cancels any earlier flow timer first. If the delay
            /// runs out without cancellation, it stops polling and reports PaymentFail.
            /// </summary>
            private async void RunTimerPaymentFlow()
            {
                CancelTimerPaymentFlow();

                using (tokenOnlinePayFlow = new CancellationTokenSource())
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(config.TimeoutOnlinePayFlow), tokenOnlinePayFlow.Token);
                    }
                    catch
                    {
                        return;
                    }
                }

                CancelTimerPaymentFlow();
                OnOnlinePayStatusChanged?.Invoke(ApiOnlinePayWorker.State.PaymentFail, "Платеж отклонен");
            }

            /// <summary>
            /// Stops the pending poll delay and the deadline, then resets tStamp so the next flow
            /// reports its first timestamp again; state and config are kept.
            /// </summary>
            void CancelTimerPaymentFlow()
            {
                CancelGetPaymentInfoDelay();

                try
                {
                    if (tokenOnlinePayFlow != null)
                        tokenOnlinePayFlow.Cancel();

                    if (tokenOnlinePayFlow != null)
                        tokenOnlinePayFlow.Dispose();
                }
                catch
                {
                    tokenOnlinePayFlow = null;
                }

                tokenOnlinePayFlow = null;

                tStamp = null;
            }
        }

        /// <summary>
        /// Tracks the creation of one order with the same polling scheme as OnlinePaySpace: a
        /// deadline timer, a retry delay and events raised only on change. A final state other than
        /// Fail is written to local history, and the basket and order inputs are reset.
        /// </summary>
        public class OrderSpace
        {
            private Guid orderId;
            /// <summary>
            /// Kept so SaveOrderToHistory can build the History entry when the final state arrives.
            /// </summary>
            private OrderRequest orderRequest;
            private ApiDeliveryWorker.ConfigType config;
            private ApiDeliveryWorker.State state;
            private DateTime dtmFlowStart;
            private double? tStamp;

            private CancellationTokenSource tokenOrderCreateGetInfoDelay = null;
            private CancellationTokenSource tokenOrderCreateFlow = null;

            public delegate void EventStatusChanged(ApiDeliveryWorker.State status, string message = null, double? tstamp = null, OrderInfo orderInfo = null);
            /// <summary>
            /// Raised with Register at the start, then with server states or with Fail/Canceled
            /// plus a user message.
            /// </summary>
            public event EventStatusChanged OnStatusChanged;

            public delegate void EventShowFeedback();
            /// <summary>
            /// Asks the UI to show the feedback prompt after a successful order.
            /// </summary>
            public event EventShowFeedback OnShowFeedback;

            /// <summary>
            /// Sends the order. A server error reports Canceled with, in order of preference, the
            /// server's message, a message for an order that already has an online payment, or a
            /// generic one. Otherwise the request is kept in OrderSendSavedState and polling
            /// starts. A null response falls through with default config.
            /// </summary>
            public async void Create(OrderRequest orderRequest)
            {
                orderId = (Guid)orderRequest.Order.ExternalId;
                this.orderRequest = orderRequest;

                ApiDeliveryWorker.CreateOrderResponse resp = await ApiDeliveryWorker.CreateOrder2Async(orderRequest);

                if (resp != null && resp.ErrorCode == ApiDeliveryWorker.ErrorCode.Error)
                {
                    if (UtilShared.IsNotNull(resp.DisplayMessage))
                    {
                        OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Canceled, resp.DisplayMessage);
                    }
                    else if (UtilShared.IsNotNull(orderRequest.OnlinePayOrderId))
                    {
                        OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Canceled, "Не удалось отправить заказ. Денежные средства будут возвращены на карту");
                    }
                    else
                    {
                        OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Canceled, "Не удалось отправить заказ");
                    }

                    return;
                }

                config = resp?.Config;

                AppSettings.OrderSendSavedState = new AppSettings.OrderSendSavedStateType()
                {
                    OrderRequest = orderRequest
                };

                CheckOrderStatus();
            }

            /// <summary>
            /// Resumes polling for a saved request; the whole request is needed, not just the id,
            /// because SaveOrderToHistory builds the History entry from it.
            /// </summary>
            public void RestoreState(OrderRequest orderRequest)
            {
                orderId = (Guid)orderRequest.Order.ExternalId;
                this.orderRequest = orderRequest;

                CheckOrderStatus();
            }

            /// <summary>
            /// Same order as in CheckPaymentStatus: defaults, then the deadline timer (which sets
            /// its token before awaiting), then the Register event, then the first poll.
            /// </summary>
            private void CheckOrderStatus()
            {
                if (config == null)
                {
                    config = new ApiDeliveryWorker.ConfigType()
                    {
                        TimeoutOrderCreateFlow = AppConstant.OrderCreate.TimeoutOrderCreateFlow,
                        TimeoutRequest = AppConstant.OrderCreate.TimeoutRequest,
                        DelayGetOrderInfo = AppConstant.OrderCreate.DelayGetOrderInfo
                    };
                }

                dtmFlowStart = DateTime.Now;

                RunTimerCreateFlow();

                OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Register);

                GetOrderInfo(orderId);
            }

            private async void GetOrderInfo(Guid orderId)
            {
                // Тайм-аут
                if (tokenOrderCreateFlow == null || (DateTime.Now - dtmFlowStart).TotalSeconds > config.TimeoutOrderCreateFlow)
                {
                    // A null token or an elapsed time past TimeoutOrderCreateFlow ends the flow
                    // with Fail.
                    CancelTimerOrderCreateFlow();
                    OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Fail, "Не удалось отправить заказ");
                    return;
                }

                ApiDeliveryWorker.GetOrderInfoResponse resp = await ApiDeliveryWorker.GetOrderInfo2Async(orderId, config.TimeoutRequest, tokenOrderCreateFlow.Token);

                // Ошибка ответа сервера: таймаут, ошибка сети и тд и тп.
                if (resp == null)
                {
                    // Network failures and timeouts retry after DelayGetOrderInfo seconds until
                    // the deadline.
                    RunTimerGetOrderInfoDelay();
                    return;
                }

                // Ошибка заказа, бизнес-логика сервера
                if (resp.ErrorCode == ApiDeliveryWorker.ErrorCode.Error)
                {
                    // A server-side error ends the flow, using the server's message or the generic
                    // one.
                    CancelTimerOrderCreateFlow();
                    OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Fail, resp.DisplayMessage ?? "Не удалось отправить заказ");
                    return;
                }

                // Изменение статуса или tStamp
                if (resp.Tstamp != tStamp || resp.State != state || UtilShared.Serialized(resp.Config) != UtilShared.Serialized(config))
                {
                    // Any state other than Fail or Processing is saved. Because such a state also
                    // ends polling right after, a flow saves at most once through this path.
                    // SaveOrderToHistory is not awaited, so the status event can reach subscribers
                    // before the save finishes.
                    tStamp = resp.Tstamp;
                    config = resp.Config;
                    state = resp.State;

                    if (resp.State != ApiDeliveryWorker.State.Fail && resp.State != ApiDeliveryWorker.State.Processing)
                    {
                        SaveOrderToHistory(resp.OrderInfo, resp.State, resp.Status);
                    }

                    OnStatusChanged?.Invoke(resp.State, resp.DisplayMessage, resp.Tstamp, resp.OrderInfo);
                }

                // Only Processing keeps polling; any other state stops both timers.
                if (resp.State == ApiDeliveryWorker.State.Processing)
                {
                    RunTimerGetOrderInfoDelay();
                }
                else
                {
                    CancelTimerOrderCreateFlow();
                }
            }

            /// <summary>
            /// Turns the kept request into a History entry holding the server info. It is added to
            /// the stored list only with the bonus system active. The basket, free-product
            /// rejections (when auto-add is on), comment and promo code are then cleared. The
            /// basket event starts a loyalty recalculation on the now-empty basket, and the order
            /// type is reset when config requires one.
            /// </summary>
            private async void SaveOrderToHistory(OrderInfo orderInfo, ApiDeliveryWorker.State state, string status)
            {
                History historyEx = new History(orderRequest);
                historyEx.State = state;
                historyEx.Status = status;

                await historyEx.UpdateSavedProperties(orderInfo);

                if (AppSettings.BonusSystem.IsActive)
                {
                    List<History> historyList = DatabaseHelper.GetHistoryList(isLock: true);

                    historyList.Add(historyEx);

                    DatabaseHelper.SaveHistoryList(historyList);
                }

                ConfigExternal configValue = AppConfig.External;

                DatabaseHelper.ClearBasket();

                if (configValue.FreeProductAddBasketAuto)
                {
                    DatabaseHelper.ClearRejectFreeProduct();
                }

                AppSettings.OrderComment = string.Empty;
                AppSettings.PromoCode = string.Empty;

                AppDelegate.Sender.RaiseEventChangeBasket();

                if (configValue.OrderTypeRequired)
                {
                    AppSettings.OrderTypeActive = OrderTypeEnum.None;
                    AppDelegate.Sender?.RaiseEventChangeOrderType();
                }

                // Marks that the owner has gone through ordering at least once.
                AppSettings.OwnerIsInit = true;

                // The feedback prompt appears only with order info, a positive feedback pause in
                // config, and no feedback given yet after an order.
                if (orderInfo != null && configValue.FeedbackAfterOrderSendPause > 0 && !AppSettings.IsFeedbackAfterOrderSend)
                {
                    OnShowFeedback?.Invoke();
                }
            }

            /// <summary>
            /// Waits DelayGetOrderInfo seconds and polls again. Cancellation returns without
            /// polling, and the disposed source left in the field is handled by
            /// CancelTimerGetOrderInfoDelay's catch.
            /// </summary>
            private async void RunTimerGetOrderInfoDelay()
            {
                CancelTimerGetOrderInfoDelay();

                using (tokenOrderCreateGetInfoDelay = new CancellationTokenSource())
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(config.DelayGetOrderInfo), tokenOrderCreateGetInfoDelay.Token);
                    }
                    catch
                    {
                        return;
                    }
                }

                GetOrderInfo(orderId);
            }

            /// <summary>
            /// Cancels, disposes and nulls the retry source, swallowing errors from an
            /// already-disposed source.
            /// </summary>
            private void CancelTimerGetOrderInfoDelay()
            {
                try
                {
                    if (tokenOrderCreateGetInfoDelay != null)
                        tokenOrderCreateGetInfoDelay.Cancel();

                    if (tokenOrderCreateGetInfoDelay != null)
                        tokenOrderCreateGetInfoDelay.Dispose();
                }
                catch
                {
                    tokenOrderCreateGetInfoDelay = null;
                }

                tokenOrderCreateGetInfoDelay = null;
            }

            /// <summary>
            /// Deadline for order creation. When it runs out uncancelled, the flow is stopped and
            /// Fail is reported with the generic message.
            /// </summary>
            private async void RunTimerCreateFlow()
            {
                CancelTimerOrderCreateFlow();

                using (tokenOrderCreateFlow = new CancellationTokenSource())
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(config.TimeoutOrderCreateFlow), tokenOrderCreateFlow.Token);
                    }
                    catch
                    {
                        return;
                    }
                }

                CancelTimerOrderCreateFlow();
                OnStatusChanged?.Invoke(ApiDeliveryWorker.State.Fail, "Не удалось отправить заказ");
            }

            /// <summary>
            /// Stops the retry delay and the deadline and resets tStamp. Its null token is what
            /// makes any later GetOrderInfo call end at once.
            /// </summary>
            void CancelTimerOrderCreateFlow()
            {
                CancelTimerGetOrderInfoDelay();

                try
                {
                    if (tokenOrderCreateFlow != null)
                        tokenOrderCreateFlow.Cancel();

                    if (tokenOrderCreateFlow != null)
                        tokenOrderCreateFlow.Dispose();
                }
                catch
                {
                    tokenOrderCreateFlow = null;
                }

                tokenOrderCreateFlow = null;

                tStamp = null;
            }
        }
    }
}
