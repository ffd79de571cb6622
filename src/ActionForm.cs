/*
 * Shows a swipeable set of marketing actions, one page each, read from a JSON list passed in the
 * starting intent. For each page, InstantiateItem inflates a layout and collects its views into a
 * ViewHolder. UpdateHolder copies that holder into the adapter's instance fields, and OnCreateView
 * then fills the header from those fields and starts loading the action's products. SetPrimaryItem
 * points the same shared fields at the page that becomes visible. The page's product list is built
 * from the department's products, minus those prohibited on or stopped at every active terminal.
 * Taps open a product page, a fullscreen photo, a browser link or add to the basket.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.ViewPager.Widget;
using Java.Lang;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Android.Widget.AdapterView;
using Object = Java.Lang.Object;
using Uri = Android.Net.Uri;

namespace DeliveryMobile
{
    /// <summary>
    /// One page per MarketingAction in actionList. The view fields below are shared by all pages
    /// and hold whichever page's views UpdateHolder copied in last.
    /// </summary>
    public class ActionForm : PagerAdapter
    {
        /// <summary>
        /// Set to this every time OnCreateView fills a page, so it refers to the adapter instance
        /// that filled a page most recently.
        /// </summary>
        public static ActionForm self;

        /// <summary>
        /// Must be an ActionPageForm, because CloseForm casts it to that type.
        /// </summary>
        readonly Activity context;
        /// <summary>
        /// Stays null when the constructor's deserialization throws; Count then reports 0 pages.
        /// </summary>
        readonly List<MarketingAction> actionList;

        /// <summary> Имя "Акции" </summary>
        TextView lblName;

        /// <summary> Подробности"Акции" </summary>
        TextView lblDescription;

        /// <summary> Период действия "Акции" </summary>
        TextView lblDate;

        /// <summary> Цена "Акции" </summary>
        TextView lblPrice;

        /// <summary> Контейнер элемента "Цена" </summary>
        LinearLayout vPrice;

        /// <summary> Контейнер ссылок </summary>
        LinearLayout vLink;

        /// <summary> Изображение "Акции" </summary>
        ImageView imgPhoto;

        /// <summary> Текущая "Акция" </summary>
        MarketingAction action;

        /// <summary>
        /// Product list of the page bound last. OnCreateView passes this field to LoadProductList,
        /// so UpdateHolder must set it first.
        /// </summary>
        ListView listView;

        /// <summary> Все товары сети </summary>
        List<Product> productAllList;

        /// <summary> Позиция текущей страницы в ViewPager (действующая) </summary>
        int position = -1;

        /// <summary> Текущее активное представление в ViewPager (действующее) </summary>
        public class ViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// Page index that SetPrimaryItem matches against when it searches the container's
            /// children for the visible page.
            /// </summary>
            public int Position;          // Position of current item in the ViewPager
            public ListView listView;
            public MarketingAction action;

            public TextView lblName;
            public TextView lblDescription;
            public TextView lblDate;
            public TextView lblPrice;
            public LinearLayout vPrice;
            public LinearLayout vLink;
            public ImageView imgPhoto;
        }

        /// <summary>
        /// Null-safe, so a failed deserialization yields an empty pager rather than an exception.
        /// </summary>
        public override int Count { get { return actionList?.Count ?? 0; } }

        public ActionForm(Activity context, Intent intent)
        {
            this.context = context;

            try
            {
                // A missing extra is replaced by an empty string before parsing; malformed JSON
                // throws and is handled below.
                actionList = JsonConvert.DeserializeObject<List<MarketingAction>>(intent.GetStringExtra("paramActionList") ?? string.Empty);
            }
            catch
            {
                // Asks the host activity to close; actionList is left unset.
                this.CloseForm();
            }
        }

        /// <summary>
        /// Builds one page, binds it through the shared fields, adds it to the pager and returns
        /// the root view itself as the page key (see IsViewFromObject).
        /// </summary>
        public override Object InstantiateItem(ViewGroup container, int position)
        {
            void btnBack_Click(object sender, EventArgs e)
            {
                CloseForm();
            }

            ViewHolder holder = new ViewHolder { Position = position };
            // Not attached here (false), because the view is added to the pager explicitly near
            // the end of this method.
            View rootView = LayoutInflater.From(context).Inflate(Resource.Layout.action_form, container, false);

            holder.listView = rootView.FindViewById<ListView>(Resource.Id.lvProduct);

            // Кнопка назад
            ImageButton btnBack = rootView.FindViewById<ImageButton>(Resource.Id.btnBack);

            // Заполняем заголовок "Акции" 
            ViewGroup viewHeader = (ViewGroup)LayoutInflater.From(context).Inflate(Resource.Layout.action_form_frame, holder.listView, false);

            // Установка полной ширины и пересчет высоты элементов "Акции"
            LinearLayout vInfo = (LinearLayout)viewHeader.FindViewById(Resource.Id.vInfo);
            // Forces the info block to full width and content height before it becomes a list
            // header.
            ViewGroup.LayoutParams layoutParamsVInfo = vInfo.LayoutParameters;
            layoutParamsVInfo.Width = ViewGroup.LayoutParams.MatchParent;
            layoutParamsVInfo.Height = ViewGroup.LayoutParams.WrapContent;
            vInfo.RequestLayout();

            // Once a header is added, ListView wraps the adapter in a HeaderViewListAdapter. That
            // is why later code casts to it and reads WrappedAdapter, and why clicked positions
            // are shifted by one.
            holder.listView.AddHeaderView(viewHeader);

            holder.imgPhoto = viewHeader.FindViewById<ImageView>(Resource.Id.imgPhoto);
            holder.lblName = viewHeader.FindViewById<TextView>(Resource.Id.lblName);
            holder.vPrice = viewHeader.FindViewById<LinearLayout>(Resource.Id.vPrice);
            holder.lblPrice = viewHeader.FindViewById<TextView>(Resource.Id.lblPrice);
            holder.lblDate = viewHeader.FindViewById<TextView>(Resource.Id.lblDate);
            holder.lblDescription = viewHeader.FindViewById<TextView>(Resource.Id.lblDescription);
            holder.vLink = viewHeader.FindViewById<LinearLayout>(Resource.Id.vLink);

            // position comes from the pager and is below Count, so it indexes actionList directly.
            holder.action = actionList[position];   // Железное присваивание значения позиции

            // Must run before OnCreateView, which reads only the instance fields and not the
            // holder.
            UpdateHolder(holder);

            // Подложка для описания
            if (AppConfig.CaptionImageBG)
                rootView.FindViewById<ImageView>(Resource.Id.imgCaptionBG).Visibility = ViewStates.Visible;

            // Back
            btnBack.Click -= btnBack_Click;
            // The preceding unsubscribe keeps a single handler attached.
            btnBack.Click += btnBack_Click;

            // ProductForm 
            if (!Util.IsTransparent(AppColor.BackButtonProductText))
                btnBack.SetColor(AppColor.BackButtonProductText);

            // Товар
            holder.listView.Adapter = new ProductListAdapter(context, new List<ProductEx>(), false, false, false, -1, -1);
            // Unsubscribing first keeps listView_ItemClick attached once per list.
            holder.listView.ItemClick -= listView_ItemClick;
            holder.listView.ItemClick += listView_ItemClick;

            ((ProductListAdapter)((holder.listView?.Adapter as HeaderViewListAdapter).WrappedAdapter)).OnBasketClick += AddBasket;

            // Fills the header and starts the asynchronous product load for this page.
            OnCreateView();

            // Изображение "товара"
            holder.imgPhoto.Click -= imgPhoto_Click;
            holder.imgPhoto.Click += imgPhoto_Click;

            // Загрузка картинки
            string fileName = DatabaseHelper.GetPhotoFileName(holder.action.Id, holder.action.ImageId, AppSettings.ImageSizeFull);
            // Stores the file name on the view; imgPhoto_Click reads it back to open the
            // fullscreen viewer.
            holder.imgPhoto.SetIdentity(fileName);
            LoadImage(holder.imgPhoto, fileName);

            // SetPrimaryItem and UpdateImage find a page's holder through this tag.
            rootView.Tag = holder;          // Будем использовать для определения текущего View при перелистывании

            container.JavaCast<ViewPager>().AddView(rootView);

            return rootView;
        }

        /// <summary>
        /// Debounce flag shared by all pages' lists.
        /// </summary>
        private bool clickItem = false;
        protected async void listView_ItemClick(object sender, ItemClickEventArgs e)
        {
            // While the flag is set, further taps are ignored. The finally block clears it 1.5
            // seconds after the handler, including after the early return.
            if (clickItem) return;
            clickItem = true;
            try
            {
                // Row 0 is the header, so e.Position 1 maps to product 0. A header tap gives -1,
                // which passes the check below but is rejected by ShowProductForm's own guard.
                int position = e.Position - 1;          // С учетом заголовка

                // Reads the products from the adapter wrapped by the clicked list, so the tap
                // resolves against that page's data.
                List<ProductEx> productList = ((ProductListAdapter)(((ListView)sender)?.Adapter as HeaderViewListAdapter)?.WrappedAdapter)?.GetSource();
                if (productList != null && productList.Count - 1 >= position)
                    ShowProductForm(productList.Select(p => p.Product).ToList(), position);
                else
                    return;
            }

            finally
            {
                // Keeps the flag set for 1.5 seconds so rapid repeated taps open only one product
                // page.
                await Task.Delay(1500);
                clickItem = false;
            }
        }

        /// <summary> Вывод страницы товара по позиции </summary>
        void ShowProductForm(List<Product> productList, int position)
        {
            // Hides the keyboard before leaving for the product page.
            Util.HideKeyboard(context);

            // Out-of-range or negative positions do nothing.
            if (productList == null || position < 0 || productList.Count - 1 < position)
                return;

            Intent intent = new Intent(context, typeof(ProductPageForm));
            // The full list goes through shared storage under a key, while position and flags go
            // as intent extras. The product page starts with request code 1.
            Util.SetSharedValue("paramProductList", productList.Serialized());
            intent.PutExtra("paramPosition", position);
            intent.PutExtra("paramProductId", productList[position].ToString());
            intent.PutExtra("paramIsFromBasket", false);
            intent.PutExtra("paramCount", 1);
            context.StartActivityForResult(intent, 1, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.fade_in_medium, Resource.Animation.hold).ToBundle());
        }

        /// <summary> Загружает список товаров </summary>
        async void LoadProductList(ListView listView, List<Guid> productIdList)
        {
            // Если отсутствует идентификатор списка, то выходим
            if (listView == null || productIdList == null || !productIdList.Any())
                return;

            // The listView parameter, not the field, is used after the await, so the result lands
            // on the page that requested it even if the shared fields change meanwhile.
            List<Product> productListAll = await GetProductListAsync(productIdList);

            if (productListAll == null)
                return;

            // GetSource returns the adapter's own list. It is cleared and refilled in place, then
            // the adapter is notified.
            List<ProductEx> filterList = ((ProductListAdapter)((listView.Adapter as HeaderViewListAdapter).WrappedAdapter)).GetSource();
            filterList.Clear();

            if (productListAll != null && productListAll.Any())
                filterList.AddRange(productListAll.Select(p => new ProductEx(p, null)));

            ((ProductListAdapter)((listView.Adapter as HeaderViewListAdapter).WrappedAdapter)).NotifyDataSetChanged();
        }

        /// <summary>
        /// Resolves action product ids to Product objects from the department catalog, keeping the
        /// id order, skipping unknown ids and dropping products unavailable on all active
        /// terminals.
        /// </summary>
        async Task<List<Product>> GetProductListAsync(List<Guid> productIdList)
        {
            // The catalog is loaded once per adapter and reused for every page. A null result is
            // not cached, so the next call tries again.
            if (productAllList == null)
                productAllList = await DatabaseHelper.GetProductListByDepatmentAsync(AppSettings.Region, AppSettings.DepartmentIdActive, AppSettings.OrderTypeActive);

            if (productAllList == null)
                return null;

            List<Product> productList = new List<Product>();

            foreach (Guid id in productIdList)
            {
                // Find returns the catalog object itself, so the later price updates also change
                // the cached catalog entries.
                Product product = productAllList.Find(p => p.Id == id);
                if (product != null)
                    productList.Add(product);
            }

            // Example with terminals A and B: a product prohibited on A only stays, since B
            // remains after Except, and is dropped if prohibited on both. A product stopped, with
            // balance at or below zero, on A only has count 1 < 2 and stays; stopped on both gives
            // 2 and is dropped.
            var terminalIdList = AppSettings.TerminalIdActiveList;

            // Получаем список стоп-листа
            List<Guid> stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList).Where(s => s.Balance <= 0).Select(s => s.ProductId).ToList();

            // Исключаем товары с запретом продаж
            productList = productList.Where(p =>
                    (terminalIdList == null || p.ProhibitedToSaleOn == null || terminalIdList.Except(p.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any())       // Выделяем товары, которые не совпадают со списками в ProhibitedToSale
                && (terminalIdList == null || stopList == null || !stopList.Any() || stopList.Count(s => s == p.Id) < terminalIdList.Count))               // Выделяем товары, которые отсутствуют в стоп-листах всех указанных списокв
                .ToList();

            // Пересчитываем цены и модификатор по умолчанию для считанных товаров с учетом выбранного терминала
            productList.ForEach(product =>
            {
                // Recalculates price and default modifier sum for the active terminal before the
                // products are shown.
                product.PriceByTerminalUpdate();
                product.ModifierDefaultSumByTerminalUpdate();
            });

            return productList;
        }

        /// <summary> Заполнение элементов. Вывод информации о продукте на форму </summary>
        void OnCreateView()
        {
            // Установка размера и стиля шрифта 
            Util.SetTextFont(AppConfig.ProductTextFont, AppConfig.ProductOnCardTextSize, AppConfig.ProductOnCardTextBold, lblName);
            // Name is trimmed and case-converted according to AppConfig.ProductTextUpper.
            lblName.SetTextColor(AppColor.ProductText);
            lblName.SetText((action.Name ?? string.Empty).Trim().ToUpper(AppConfig.ProductTextUpper));

            // Цена товара    
            vPrice.SetVisible(action.Price > 0);
            // The price block is shown and styled only when Price is above zero.
            if (vPrice.IsVisible())
            {
                Util.SetTextFont(AppConfig.PriceTextBold, lblPrice);
                lblPrice.SetTextColor(AppColor.Price);
                lblPrice.SetText(action.Price.ToCurrencyStr());
            }

            // Даты действия акции
            lblDate.SetVisible(action.PeriodFrom.HasValue || action.PeriodTo.HasValue);
            if (lblDate.IsVisible())
            {
                Util.SetTextFont(AppConfig.FontSizeSmall, lblDate);
                lblDate.SetTextColor(AppColor.DescriptionOnCardText);

                // Example: both dates give "Период действия с 01.03.2024 по 31.03.2024"; only
                // PeriodTo gives "Период действия по 31.03.2024".
                string txtDate = string.Empty;
                if (action.PeriodFrom.HasValue)
                    txtDate += $"с {action.PeriodFrom.Value:dd.MM.yyyy} ";
                if (action.PeriodTo.HasValue)
                    txtDate += $"по {action.PeriodTo.Value:dd.MM.yyyy}";

                lblDate.SetText($"Период действия {txtDate}");
            }
            else
                lblDate.SetText(string.Empty);

            // Подробности товара
            lblDescription.SetVisible(action.Description.IsNotNull());
            if (lblDescription.IsVisible())
            {
                Util.SetTextFont(AppConfig.FontSizeSmall, lblDescription);
                lblDescription.SetTextColor(AppColor.DescriptionText);
                lblDescription.SetText(action.Description);
            }
            else
                lblDescription.SetText(string.Empty);

            // Ссылки
            vLink.SetVisible(action?.LinkList?.Any() ?? false);
            // The links block is visible only when LinkList has entries; InitLinkList rebuilds it.
            if (vLink.IsVisible())
                InitLinkList();

            // Sent each time a page is filled, so swiping back to a page that the pager re-creates
            // logs the event again.
            if (AppSettings.BonusSystem.IsActive && AppConfig.External.MetricaEventListActionSelect)
                Metrica.EventActionSelect(AppSettings.OwnerPhoneFull, action.Name);

            // Указатель действия
            self = this;

            // Uses the listView field that UpdateHolder set just before OnCreateView was called.
            if (action.ProductIdList?.Any() ?? false)
                LoadProductList(this.listView, action.ProductIdList);
        }

        /// <summary>
        /// Raised by the product list adapter's basket button; position is not used here.
        /// </summary>
        async void AddBasket(Product product, int position)
        {
            // Сразу открываем карточку
            if (product.WithModifierSwitcher || product.OpenCardBeforeBasket)
            {
                // Products needing a modifier choice or a card view open their page as a one-item
                // list instead of going straight to the basket.
                List<Product> productList = new List<Product>();
                productList.Add(product);
                ShowProductForm(productList, 0);

            }
            // Если нет формы отображения, то сразу добавляем товар в корзину
            else
                await AddBasketAsync(product);
        }

        async Task AddBasketAsync(Product product)
        {
            try
            {
                // On failure, the toast shows the inner exception's message if there is one, else
                // a generic text. The basket-changed notification is then skipped.
                await BasketForm.AddBasketAsync(product);
            }
            catch (System.Exception e)
            {
                Util.ToastShow(e.InnerException?.Message ?? "Не удалось добавить товар в корзину", ToastLength.Long, context);
                return;
            }

            // Оповещение Activity о изменении корзины
            this.context.RaiseEventChangeBasket(null);
            // The confirmation toast is suppressed for one specific AppType value.
            if (AppConfig.AppType != "befit")  // Для отдельной версии сообщение не выводится
                Util.ToastShow(string.Format("{0} добавлен в корзину", product.Name), ToastLength.Short, context);
        }

        /// <summary> Изображение нажато - открываем полноэкранный просмотр </summary>
        void imgPhoto_Click(object sender, EventArgs e)
        {
            // Checks the action held in the shared field and returns if fullscreen viewing is
            // disabled or that action has no image.
            if (AppConfig.PhotoFullscreenDisable || !action.IsImageExist)
                return;

            string fileName = (sender as ImageView).GetIdentity();
            // Opens only when the tapped view carries a file name and the full-size photo is
            // available from DatabaseHelper.
            if (fileName == null || DatabaseHelper.GetPhoto(fileName, AppSettings.ImageSizeFull) == null)
                return;

            Intent intent = new Intent(context, typeof(PhotoZoomActivity));
            intent.PutExtra("paramPhotoFileName", fileName);
            context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.bring_in3, Resource.Animation.hold).ToBundle());
        }

        /// <summary>
        /// Copies one page's views and action into the shared fields that OnCreateView,
        /// InitLinkList and the click handlers read.
        /// </summary>
        void UpdateHolder(ViewHolder holder)
        {
            action = holder.action;

            lblName = holder.lblName;
            vPrice = holder.vPrice;
            lblPrice = holder.lblPrice;
            lblDescription = holder.lblDescription;
            lblDate = holder.lblDate;
            vLink = holder.vLink;
            imgPhoto = holder.imgPhoto;
            listView = holder.listView;
        }

        public override void SetPrimaryItem(ViewGroup container, int position, Object @object)
        {
            base.SetPrimaryItem(container, position, @object);

            // Skips the work when the page is already primary. this.position starts at -1, so the
            // first call proceeds.
            if (this.position == position || position > actionList.Count)
                return;

            ViewHolder holder = null;

            for (int i = 0; i < container.ChildCount; i++)
            {
                // Scans the pager's children for the page tagged with this position; if several
                // match, the last one wins.
                if (container.GetChildAt(i).Tag != null && container.GetChildAt(i).Tag is ViewHolder && ((ViewHolder)container.GetChildAt(i).Tag).Position == position)
                    holder = (ViewHolder)container.GetChildAt(i).Tag;
            }

            // this.position is left unchanged, so a later call for the same page retries once the
            // view exists.
            if (holder == null)         // Искомый отображаемый элемент пока не создан
                return;

            this.position = position;
            UpdateHolder(holder);
        }

        /// <summary>
        /// Builds one row per URL, each with an icon and a clickable text, in the shared vLink
        /// container.
        /// </summary>
        void InitLinkList()
        {
            if (action?.LinkList == null)
                return;

            // Clears old rows so rebuilding the same container does not duplicate links.
            vLink.RemoveAllViews();

            // Converts dp to pixels; at density 2.0, 28dp becomes 56px, 3dp becomes 6px and 5dp
            // becomes 10px (fractions truncated).
            float density = context.Resources.DisplayMetrics.Density;
            LinearLayout.LayoutParams paramsImage = new LinearLayout.LayoutParams((int)(28 * density), (int)(28 * density));      // 28dp
            int dpMarginImage = (int)(3 * density);                                                                               // 3dp
            int dpMargin = (int)(5 * density);                                                                                      // 5dp на каждую сторону paddingLeft = paddingRight = paddingTop = paddingBottom = paddingVertical  

            // One LayoutParams instance each is shared by all icons and by all link texts.
            paramsImage.SetMargins(0, dpMarginImage, 0, dpMarginImage);
            paramsImage.Gravity = GravityFlags.Top;

            LinearLayout.LayoutParams paramsText = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            paramsText.SetMargins(dpMargin, 0, 0, 0);
            paramsText.Gravity = GravityFlags.CenterVertical;

            foreach (string url in action.LinkList)
            {
                LinearLayout item = new LinearLayout(context) { Orientation = Orientation.Horizontal };
                item.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                vLink.AddView(item);

                // Иконка
                ImageView imgLink = new ImageView(context);
                imgLink.SetImage(Resource.Drawable.link);
                imgLink.LayoutParameters = paramsImage;
                imgLink.RequestLayout();
                item.AddView(imgLink);

                // Ссылка
                TextView lblLink = new TextView(context);
                lblLink.LayoutParameters = paramsText;
                lblLink.RequestLayout();
                lblLink.SetPadding(dpMargin, dpMargin, dpMargin, dpMargin);
                Util.SetTextFont(AppConfig.FontSizeMedium, lblLink);
                lblLink.SetTextColor(AppColor.Link);
                lblLink.SetText(url);

                lblLink.SetBackgroundResource(Resource.Drawable.selector_transparent);
                lblLink.Gravity = GravityFlags.CenterVertical;

                lblLink.Click -= btnLink_Click;
                lblLink.Click += btnLink_Click;
                // The URL is stored on the view; btnLink_Click reads it back for CallUrl.
                lblLink.SetIdentity(url);
                item.AddView(lblLink);
            }
        }

        void btnLink_Click(object sender, System.EventArgs e)
        {
            CallUrl((sender as TextView).GetIdentity());
        }

        void CallUrl(string url)
        {
            // Null URLs are ignored. Parse or start failures, such as no app handling the link,
            // end in a short toast instead of a crash.
            if (url.IsNull())
                return;
            try
            {
                Intent browserIntent = new Intent(Intent.ActionView, Uri.Parse(url));
                context.StartActivity(browserIntent);
            }
            catch
            {
                Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, context);
            }
        }

        static void LoadImage(ImageView imageView, string fileName)
        {
            // Image loading is delegated to ProductForm.LoadImage.
            ProductForm.LoadImage(imageView, fileName);
        }

        /// <summary> Обновление изображения акции из галереии </summary>
        public static void UpdateImage(ViewGroup vPager, Guid actionId, string fileName)
        {
            // Updates the photo of the first instantiated page showing actionId; nothing happens
            // if that page is not currently in the pager.
            for (int i = 0; i < vPager.ChildCount; i++)
            {
                if (vPager.GetChildAt(i).Tag != null && vPager.GetChildAt(i).Tag is ViewHolder && ((ViewHolder)vPager.GetChildAt(i).Tag).action.Id == actionId)
                {
                    LoadImage(vPager.GetChildAt(i).FindViewById<ImageView>(Resource.Id.imgPhoto), fileName);
                    return;
                }
            }
        }

        void CloseForm()
        {
            ((ActionPageForm)context).CloseForm();
        }

        public override void DestroyItem(ViewGroup container, int position, Object @object)
        {
            // The page key is its root view (see InstantiateItem), so it can be removed directly.
            container.JavaCast<ViewPager>().RemoveView(@object as View);
        }

        public override bool IsViewFromObject(View view, Object @object)
        {
            // Matches because InstantiateItem returns the root view itself as the page object.
            return view == @object;
        }
    }
}
