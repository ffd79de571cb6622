/*
 * Shows an overlay on which the user picks how an order is fulfilled: delivery to an address,
 * takeaway from a terminal, or eating in at a terminal. After the constructor, InitView must be
 * called; it looks up the child views, wires the buttons, styles the form from AppSettings and
 * AppConfig.External, and fades it in. A choice first goes through ShowOrderTypeForm, which asks
 * before clearing a non-empty basket, then starts AddressListForm or TerminalListForm for a
 * result. That result Intent is handled by AddressListFormCallback or TerminalListFormCallback,
 * which parse it and call UpdateOrderType to write AppSettings, close the form through OnClose and
 * raise the order-type change event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;


namespace DeliveryMobile
{
    public class OrderTypeForm : LinearLayout
    {
        /*
         * Форма выбора типа заказа
         * 
         * context - контекст интерфейса
        */
        RelativeLayout vBase, btnClose;
        /// <summary>
        /// All view fields stay null until InitView runs, so OnCreateForm, the callbacks and
        /// UpdateOrderType depend on InitView having been called first.
        /// </summary>
        TextView lblTitle, lblDelivery, lblDeliveryDescription, lblSelfService, lblSelfServiceDescription, lblSelfInside, lblSelfInsideDescription;
        LinearLayout vDelivery, vSelfService, vSelfInside;
        RelativeLayout btnDelivery, btnSelfService, btnSelfInside;

        /// <summary>
        /// This activity inflates the layout, starts the address and terminal forms for a result,
        /// loads the animation and hosts the confirmation dialog.
        /// </summary>
        private readonly Activity context;
        /// <summary>
        /// This is a shared lock for all three choice buttons, so a click on any one of them
        /// ignores clicks on every one of them for about 1.5 s.
        /// </summary>
        private bool clickItem = false;
        /// <summary>
        /// Filled in InitView and read by OnCreateForm for the list of available order types and
        /// the eat-in caption.
        /// </summary>
        private ConfigExternal configExternal;

        /// <summary>
        /// Each colour below falls back to a general theme colour when its own setting has alpha 0,
        /// that is, when it is fully transparent; e.g. an OrderTypeFormBG with A = 0 gives PopupBG
        /// whatever its RGB values are.
        /// </summary>
        private readonly Color orderTypeFormBG = AppColor.OrderTypeFormBG.A.Equals(0) ? AppColor.PopupBG : AppColor.OrderTypeFormBG;
        private readonly Color orderTypeFormText = AppColor.OrderTypeFormText.A.Equals(0) ? AppColor.FormText : AppColor.OrderTypeFormText;
        private readonly Color orderTypeFormItemBG = AppColor.OrderTypeFormItemBG.A.Equals(0) ? AppColor.PopupBG : AppColor.OrderTypeFormItemBG;
        private readonly Color orderTypeFormItemText = AppColor.OrderTypeFormItemText.A.Equals(0) ? AppColor.FormText : AppColor.OrderTypeFormItemText;
        /// <summary>
        /// The fallback selection tint is FormText at alpha 25 of 255, roughly 10% opaque, so it
        /// follows the text colour of the theme.
        /// </summary>
        private readonly Color orderTypeFormItemSelectBG = AppColor.OrderTypeFormItemSelectBG.A.Equals(0) ? Color.Argb(25, AppColor.FormText.R, AppColor.FormText.G, AppColor.FormText.B) : AppColor.OrderTypeFormItemSelectBG;
        private readonly Color orderTypeFormItemSelectText = AppColor.OrderTypeFormItemSelectText.A.Equals(0) ? AppColor.FormText : AppColor.OrderTypeFormItemSelectText;
        private readonly Color orderTypeFormItemSelectDescription = AppColor.OrderTypeFormItemSelectDescription.A.Equals(0) ? AppColor.ButtonSelectBG : AppColor.OrderTypeFormItemSelectDescription;

        /// <summary>
        /// Invoked by CloseForm, both from the close button and after a successful UpdateOrderType.
        /// </summary>
        public Action OnClose;
        public Action<OrderTypeEnum> OnSelect;

        /// <summary>
        /// Only inflates the layout; no styling or wiring happens until InitView.
        /// </summary>
        public OrderTypeForm(Activity context) : base(context)
        {
            this.context = context;

            // Inflating with a null root drops the layout params of the XML root, which is why
            // InitView sets MatchParent sizes explicitly.
            AddView(LayoutInflater.From(context).Inflate(Resource.Layout.view_order_type_layout, null));
        }

        /*
         * Инициализировать представление
        */
        public void InitView()
        {
            configExternal = AppConfig.External;

            SetGravity(GravityFlags.Center);
            LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            RequestLayout();

            // This local LinearLayout (id vBase) is separate from the vBase field, which is
            // assigned just below from vFormBase and is the view that gets coloured and animated.
            var vBase = FindViewById<LinearLayout>(Resource.Id.vBase);
            vBase.LayoutParameters = new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
            vBase.RequestLayout();

            this.vBase = FindViewById<RelativeLayout>(Resource.Id.vFormBase);
            btnClose = FindViewById<RelativeLayout>(Resource.Id.btnClose);

            var imgClose = FindViewById<ImageView>(Resource.Id.imgClose);

            lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);

            lblDelivery = FindViewById<TextView>(Resource.Id.lblDelivery);
            lblDeliveryDescription = FindViewById<TextView>(Resource.Id.lblDeliveryDescription);

            lblSelfService = FindViewById<TextView>(Resource.Id.lblSelfService);
            lblSelfServiceDescription = FindViewById<TextView>(Resource.Id.lblSelfServiceDescription);

            lblSelfInside = FindViewById<TextView>(Resource.Id.lblSelfInside);
            lblSelfInsideDescription = FindViewById<TextView>(Resource.Id.lblSelfInsideDescription);

            vDelivery = FindViewById<LinearLayout>(Resource.Id.vDelivery);
            vSelfService = FindViewById<LinearLayout>(Resource.Id.vSelfService);
            vSelfInside = FindViewById<LinearLayout>(Resource.Id.vSelfInside);

            btnDelivery = FindViewById<RelativeLayout>(Resource.Id.btnDelivery);
            btnSelfService = FindViewById<RelativeLayout>(Resource.Id.btnSelfService);
            btnSelfInside = FindViewById<RelativeLayout>(Resource.Id.btnSelfInside);

            //Закрытие формы
            void btnClose_Click(object sender, EventArgs e)
            {
                CloseForm();
            }

            btnClose.Click -= new EventHandler(btnClose_Click);
            btnClose.Click += new EventHandler(btnClose_Click);

            // The close icon is tinted only when BackButtonProductText is not transparent;
            // otherwise the icon keeps the drawable's own colour.
            if (Util.IsTransparent(AppColor.BackButtonProductText) == false)
            {
                imgClose.SetColor(AppColor.BackButtonProductText);
            }

            //Выбор типа заказа
            btnDelivery.Click -= new EventHandler(btnDelivery_Click);
            // Removing before adding keeps a repeated InitView call from attaching a second
            // handler to these buttons.
            btnDelivery.Click += new EventHandler(btnDelivery_Click);

            btnSelfService.Click -= new EventHandler(btnSelfService_Click);
            btnSelfService.Click += new EventHandler(btnSelfService_Click);

            btnSelfInside.Click -= new EventHandler(btnSelfInside_Click);
            btnSelfInside.Click += new EventHandler(btnSelfInside_Click);

            // OnCreateForm needs the views looked up above and configExternal, so it must run
            // after them; the fade-in then starts on the styled field vBase.
            OnCreateForm();
            ViewInitAnimate();
        }

        /*
         * Выделить кнопку выбранного типа заказа
        */
        private void buttonSelect(RelativeLayout button, TextView label)
        {
            // SrcIn paints the background with the given colour while keeping the shape and
            // transparency of the existing drawable.
            button.Background.SetColorFilter(orderTypeFormItemSelectBG, PorterDuff.Mode.SrcIn);
            label.SetTextColor(orderTypeFormItemSelectText);
        }


        /*
         * Снять выделение с кнопки типа заказа
        */
        private void buttonUnSelect(RelativeLayout button)
        {
            // Only the background is reset; label colours are set by OnCreateForm before one
            // button is selected.
            button.Background.SetColorFilter(orderTypeFormItemBG, PorterDuff.Mode.SrcIn);
        }


        /*
         * Нажатие кнопки выбора типа заказа: доставка
         * sender - контрол источник вызова события
         * e - событие
        */
        private async void btnDelivery_Click(object sender, EventArgs e)
        {
            if (clickItem)
            {
                return;
            }

            clickItem = true;

            try
            {
                // When the basket is not empty this only opens a dialog and returns, so the 1.5 s
                // lock counts from the click, not from the user's answer.
                ShowOrderTypeForm(ShowAddressListForm);
            }
            finally
            {
                // The delay sits in finally, so the lock is released after 1.5 s even if
                // ShowOrderTypeForm throws.
                await Task.Delay(1500);
                clickItem = false;
            }
        }


        /*
         * Нажатие кнопки выбора типа заказа: Самовывоз (с собой)
         * sender - контрол источник вызова события
         * e - событие
        */
        private async void btnSelfService_Click(object sender, EventArgs e)
        {
            if (clickItem)
            {
                return;
            }

            clickItem = true;

            try
            {
                ShowOrderTypeForm(() =>
                {
                    // isSelfInside chooses the order type that TerminalListForm receives and later
                    // returns with its result.
                    ShowTerminalListForm(isSelfInside: false);
                });
            }
            finally
            {
                await Task.Delay(1500);
                clickItem = false;
            }
        }


        /*
         * Нажатие кнопки выбора типа заказа: Самовывоз (средни столов)
         * sender - контрол источник вызова события
         * e - событие
        */
        private async void btnSelfInside_Click(object sender, EventArgs e)
        {
            if (clickItem)
            {
                return;
            }

            clickItem = true;

            try
            {
                ShowOrderTypeForm(() =>
                {
                    ShowTerminalListForm(isSelfInside: true);
                });
            }
            finally
            {
                await Task.Delay(1500);
                clickItem = false;
            }
        }


        /*
         * Отобразить список адресов доставки
        */
        private void ShowAddressListForm()
        {
            var _intent = new Intent(context, typeof(AddressListForm));

            // Guid.Empty means no saved address; otherwise the saved address is passed so the list
            // can start from it.
            if (AppSettings.AddressId != Guid.Empty)
            {
                _intent.PutExtra("paramInAddress", DatabaseHelper.GetAddress(AppSettings.AddressId).Serialized());
            }

            _intent.PutExtra("paramInIsConfirmNeed", true);
            _intent.PutExtra("paramInAnimateSlideFromDown", true);
            // The AddressForm request code tags the result that AddressListFormCallback handles;
            // the options slide the new activity in from the bottom.
            context.StartActivityForResult(_intent, (int)IntentRequestCodeEnum.AddressForm, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.activity_slide_from_bottom_show, Resource.Animation.activity_slide_from_bottom_hide).ToBundle());
        }


        /*
         * Обработать возвращенный из формы адреса результат
         * 
         * data - переданные в форму параметры при её закрытии
        */
        public void AddressListFormCallback(Intent data)
        {
            // Each missing or unparsable extra ends the method quietly, leaving AppSettings and
            // the form as they were; both an address and a terminal list must be present to change
            // the order type.
            if (data == null)
            {
                return;
            }

            string paramAddress = data.GetStringExtra("paramAddress");

            if (paramAddress.IsNull())
            {
                return;
            }

            Address address;

            try
            {
                // Any JSON error is turned into null by the catch and handled by the same null
                // check as a missing value.
                address = JsonConvert.DeserializeObject<Address>(paramAddress);
            }
            catch
            {
                address = null;
            }

            if (address == null)
            {
                return;
            }

            string paramTerminalByDepartmentList = data.GetStringExtra("paramTerminalByDepartmentList");

            if (paramTerminalByDepartmentList.IsNull())
            {
                return;
            }

            List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList;

            try
            {
                // An empty JSON array gives an empty list, which still passes the null check;
                // UpdateOrderType then resets the order type to None.
                terminalByDepartmentList = JsonConvert.DeserializeObject<List<AppSettings.TerminalByDepartmentType>>(paramTerminalByDepartmentList);
            }
            catch
            {
                terminalByDepartmentList = null;
            }

            if (terminalByDepartmentList == null)
            {
                return;
            }

            UpdateOrderType(terminalByDepartmentList, OrderTypeEnum.Delivery, address);
        }


        /*
         * Отобразить список терминалов самообслуживания
         * 
         * isSelfInside - Самовывоз из зала, иначе с собой
        */
        private void ShowTerminalListForm(bool isSelfInside)
        {
            var _intent = new Intent(context, typeof(TerminalListForm));
            _intent.PutExtra("paramIsSelfService", true);

            if (isSelfInside)
            {
                _intent.PutExtra("paramOrderType", (int)OrderTypeEnum.SelfInside);
            }
            else
            {
                _intent.PutExtra("paramOrderType", (int)OrderTypeEnum.SelfService);
            }

            _intent.PutExtra("paramInAnimateSlideFromDown", true);
            // Uses the TerminalForm request code; TerminalListFormCallback reads the
            // "paramOrderType" extra from the result.
            context.StartActivityForResult(_intent, (int)IntentRequestCodeEnum.TerminalForm, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.activity_slide_from_bottom_show, Resource.Animation.activity_slide_from_bottom_hide).ToBundle());
        }


        /*
         * Обработать возвращенный из формы филиалов результат
         * 
         * data - переданные в форму параметры при её закрытии
        */
        public void TerminalListFormCallback(Intent data)
        {
            if (data == null)
            {
                return;
            }

            string paramTerminal = data.GetStringExtra("paramTerminal");

            if (paramTerminal.IsNull())
            {
                return;
            }

            DeliveryTerminal terminal;

            try
            {
                terminal = JsonConvert.DeserializeObject<DeliveryTerminal>(paramTerminal);
            }
            catch
            {
                terminal = null;
            }

            if (terminal == null)
            {
                return;
            }

            // If the result has no order type extra, SelfService is used.
            OrderTypeEnum orderType = (OrderTypeEnum)data.GetIntExtra("paramOrderType", (int)OrderTypeEnum.SelfService);

            //Изменить тип заказа
            List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList = new List<AppSettings.TerminalByDepartmentType>
            {
                new AppSettings.TerminalByDepartmentType { DepartmentId = null, TerminalId = terminal.Id }
            };

            // The chosen terminal becomes the only entry, with no department, so any earlier
            // per-department terminal list is replaced.
            UpdateOrderType(terminalByDepartmentList, orderType);
        }


        /*
         * Старт анимации для отображения формы
         * 
        */
        private void ViewInitAnimate()
        {
            // Animates the field vBase (the vFormBase view), not the outer container.
            vBase.StartAnimation(AnimationUtils.LoadAnimation(context, Resource.Animation.fadein));
        }


        /*
         * Закрытие формы
        */
        private void CloseForm()
        {
            OnClose?.Invoke();
        }


        /*
         * Создание формы
        */
        private void OnCreateForm()
        {
            //Внешний вид формы
            Util.SetTextFont(AppConfig.FontSizeSmall, lblDeliveryDescription, lblSelfServiceDescription, lblSelfInsideDescription);
            // The bool argument is true only for the label of the currently active order type, so
            // that label's font differs from the others.
            Util.SetTextFont(AppConfig.FontSizeSmall, (AppSettings.OrderTypeActive == OrderTypeEnum.Delivery), lblDelivery);
            Util.SetTextFont(AppConfig.FontSizeSmall, (AppSettings.OrderTypeActive == OrderTypeEnum.SelfService), lblSelfService);
            Util.SetTextFont(AppConfig.FontSizeSmall, (AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside), lblSelfInside);

            vBase.SetBGColor(orderTypeFormBG);
            btnClose.SetBGColor(AppColor.BackButtonProductBG);

            Util.SetTextColor(orderTypeFormText, lblTitle);

            Util.SetTextColor(orderTypeFormItemText, lblDelivery, lblSelfService, lblSelfInside);
            Util.SetTextColor(orderTypeFormItemSelectDescription, lblDeliveryDescription, lblSelfServiceDescription, lblSelfInsideDescription);

            buttonUnSelect(btnDelivery);
            buttonUnSelect(btnSelfService);
            buttonUnSelect(btnSelfInside);

            // At most one button is highlighted; with OrderTypeActive None all three stay
            // unselected.
            if (AppSettings.OrderTypeActive == OrderTypeEnum.Delivery)
            {
                buttonSelect(btnDelivery, lblDelivery);
            }
            else
            if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfService)
            {
                buttonSelect(btnSelfService, lblSelfService);
            }
            else
            if (AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside)
            {
                buttonSelect(btnSelfInside, lblSelfInside);
            }

            lblDelivery.SetText("Доставка".ToUpper());
            lblSelfService.SetText("С собой".ToUpper());
            lblSelfInside.SetText(configExternal.SelfServiceInsideText.ToUpper());


            //Доставка
            vDelivery.SetVisible(configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.Delivery));
            // An option's row is shown only if configExternal lists that order type; its
            // description line is shown only for the active type.
            lblDeliveryDescription.SetVisible(AppSettings.OrderTypeActive == OrderTypeEnum.Delivery);

            if (vDelivery.IsVisible())
            {
                lblDeliveryDescription.SetText(AppSettings.AddressName);
            }

            //Самообслуживание
            List<DeliveryTerminal> terminalList = DatabaseHelper.GetTerminalList();


            //Самовывоз
            vSelfService.SetVisible(configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.SelfService));
            lblSelfServiceDescription.SetVisible(AppSettings.OrderTypeActive == OrderTypeEnum.SelfService);

            if (vSelfService.IsVisible())
            {
                // Both self-pickup descriptions show the name of the locally stored terminal whose
                // Id matches the first active terminal id; if the terminal list is null or nothing
                // matches, the text is set to null.
                lblSelfServiceDescription.SetText(terminalList?.Find(x => x.Id == AppSettings.TerminalIdActiveList?.First())?.Name);
            }


            //Самовывоз в зале
            vSelfInside.SetVisible(configExternal.OrderTypeListAvailable.Any(x => x == OrderTypeEnum.SelfInside));
            lblSelfInsideDescription.SetVisible(AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside);

            if (vSelfInside.IsVisible())
            {
                lblSelfInsideDescription.SetText(terminalList?.Find(x => x.Id == AppSettings.TerminalIdActiveList?.First())?.Name);
            }

            // With no active order type the close button is hidden, so the form can only be left
            // by making a choice.
            btnClose.SetVisible(AppSettings.OrderTypeActive != OrderTypeEnum.None);
        }


        /*
         * Подтвердить смену типа заказа (при непустой корзине она очищается)
         * 
         * callback - функция открытия соответствующей формы
        */
        private void ShowOrderTypeForm(Action callback)
        {
            // With an empty basket the next form opens at once; otherwise it opens only after the
            // user confirms, and Cancel changes nothing.
            if (DatabaseHelper.GetBasketCount() == 0)
            {
                callback?.Invoke();
            }
            else
            {
                var myAlert = new PopupSimpleDialog("Тип заказа", "При смене типа заказа или изменении адреса корзина будет очищена. Вы хотите продолжить?", "OK", "Отмена");
                myAlert.OkClick += delegate
                {
                    // The basket is cleared and the change is announced before the next form
                    // opens, so that form already sees an empty basket.
                    DatabaseHelper.ClearBasket();
                    AppDelegate.Sender?.RaiseEventChangeBasket(null, false);
                    callback?.Invoke();
                };
                myAlert.Show(context);
            }
        }

        /*
         * Изменить тип заказа
         * 
         * terminalByDepartmentList - Список терминалов по филиалам
         * orderType - Тип выбранного заказа
         * address - Адрес
        */
        private void UpdateOrderType(List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList, OrderTypeEnum orderType, Address address = null)
        {
            // Both callbacks return early on a null list, so for them this branch always runs.
            if (terminalByDepartmentList != null)
            {
                AppSettings.ChkTerminalIdByDepartment = terminalByDepartmentList;
                AppSettings.OrderTypeActive = orderType;

                if (address != null)
                {
                    // An address without LocalId gets a new Guid, so AddressId is no longer
                    // Guid.Empty after a delivery choice.
                    AppSettings.AddressId = address.LocalId ?? Guid.NewGuid();
                    AppSettings.AddressName = address.Name;
                }

                // The form is closed before the change event is raised, and listeners of that
                // event run before the None reset below.
                CloseForm();
                AppDelegate.Sender?.RaiseEventChangeOrderType();
            }

            //Сброс типа заказа
            if (AppSettings.ChkTerminalIdByDepartment == null || AppSettings.ChkTerminalIdByDepartment.Any() == false)
            {
                // E.g. a delivery result with an empty terminal list is saved above as Delivery
                // and then turned back into None here.
                AppSettings.OrderTypeActive = OrderTypeEnum.None;
            }

            // Refreshes the three label fonts so they match the order type that is now active.
            Util.SetTextFont((AppSettings.OrderTypeActive == OrderTypeEnum.Delivery), lblDelivery);
            Util.SetTextFont((AppSettings.OrderTypeActive == OrderTypeEnum.SelfService), lblSelfService);
            Util.SetTextFont((AppSettings.OrderTypeActive == OrderTypeEnum.SelfInside), lblSelfInside);
        }
    }
}
