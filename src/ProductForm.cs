/*
 * Drives a product detail carousel: a ViewPager adapter that inflates one page per product from a
 * JSON list passed through shared storage. Each page shows price, weight, nutrition and modifier
 * choices, and its basket button writes the chosen quantity and modifiers into the stored basket.
 * Each page keeps its widgets in a ViewHolder stored in the view Tag. UpdateHolder copies one
 * holder's widgets and product into the adapter's fields, so UpdateSumAndCount, the switcher
 * handlers and BtnToBasket_Click act on whichever page was last pointed to. SetPrimaryItem does
 * that re-pointing when the pager settles on a new page, then resets the quantity and loads that
 * product's modifiers. Closing and checkout are forwarded to the host by casting the context to
 * ProductPageForm.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Widget;
using AndroidX.ViewPager.Widget;
using Java.IO;
using Newtonsoft.Json;
using Square.Picasso;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static DeliveryMobile.TabHostForm.UpdateImageProgress;
using JavaObject = Java.Lang.Object;
using File = Java.IO.File;

namespace DeliveryMobile
{
    public class ProductForm : PagerAdapter
    {
        private readonly Activity context;
        /// <summary>
        /// Index of the page the adapter fields point at. It stays -1 until SetPrimaryItem finds a
        /// matching page, and it is the value CloseForm hands to the host.
        /// </summary>
        private int position = -1;
        private readonly List<Product> productList;
        private readonly bool isFromBasket;
        private readonly Guid basketId;
        private Product product;
        /// <summary>
        /// Quantity being edited, shared by all pages. It starts from the paramCount extra and is
        /// reset to initCount whenever another page becomes primary.
        /// </summary>
        private int count = 0;
        /// <summary>
        /// Starting quantity from the intent, kept so page changes can restore it.
        /// </summary>
        private readonly int initCount = 0;
        /// <summary>
        /// Total including checked modifiers, recomputed by UpdateSumAndCount and read by
        /// BtnToBasket_Click.
        /// </summary>
        private decimal sum;
        /// <summary>
        /// These widget fields are not owned by one page: UpdateHolder overwrites them with the
        /// current holder's widgets, and UpdateSumAndCount, the switcher code and the basket
        /// handler work through them.
        /// </summary>
        private Button btnToBasket;
        private Button btnTemplate;
        private Button btnFoodInfo;
        private TextView lblCount;
        private TextView lblSumDetail;
        private TextView lblSum;
        private TextView lblWeight;
        private TextView lblFoodBelki;
        private TextView lblFoodJiry;
        private TextView lblFoodUglevody;
        private TextView lblFoodKKal;
        private TextView lblFoodBelki100;
        private TextView lblFoodJiry100;
        private TextView lblFoodUglevody100;
        private TextView lblFoodKKal100;
        private ImageView imgPhoto;
        private ImageView imgSticker;
        private Button btnPlus;
        private Button btnMinus;
        private ListView lvModifier;
        private LinearLayout llFood;
        private LinearLayout llModifier;
        private LinearLayout vSwitcherList;
        private NestedScrollView sv;
        /// <summary>
        /// Raw modifier JSON handed over when a basket line is being edited.
        /// </summary>
        private readonly string modifierExListStr;
        /// <summary>
        /// When set, this list replaces the database modifiers for every page that
        /// LoadModifierAsync loads.
        /// </summary>
        private List<ModifierEx> basketModifierExList;
        /// <summary>
        /// Both change products are only checked for null, to decide basket button visibility in
        /// the befit app type.
        /// </summary>
        private Product changeBasketProductFirst;
        private Product changeBasketProductSecond;
        private ConfigExternal configExternal;

        /// <summary>
        /// Per-page cache of widgets and product, stored as the page view's Tag; deriving from the
        /// Java object type lets it be a Tag. Position is the pager index that SetPrimaryItem uses
        /// to find the page again.
        /// </summary>
        public class ViewHolder : JavaObject
        {
            public int Position;
            public Product product;
            public Button btnToBasket;
            public Button btnTemplate;
            public Button btnFoodInfo;
            public TextView lblCount;
            public TextView lblSumDetail;
            public TextView lblSum;
            public TextView lblWeight;
            public TextView lblFoodBelki;
            public TextView lblFoodJiry;
            public TextView lblFoodUglevody;
            public TextView lblFoodKKal;
            public TextView lblFoodBelki100;
            public TextView lblFoodJiry100;
            public TextView lblFoodUglevody100;
            public TextView lblFoodKKal100;
            public ImageView imgPhoto;
            public ImageView imgSticker;
            public Button btnPlus;
            public Button btnMinus;
            public ListView lvModifier;
            public LinearLayout llFood;
            public LinearLayout llModifier;
            public LinearLayout vSwitcherList;
            public NestedScrollView sv;
        }

        /// <summary>
        /// Reads the carousel inputs: the product list from shared storage, and the quantity,
        /// basket line id and basket flag from intent extras. A failure to parse the product list
        /// or the basket modifiers closes the form through the host.
        /// </summary>
        public ProductForm(Activity context, Intent intent) : base()
        {
            this.context = context;
            configExternal = AppConfig.External;

            try
            {
                // An empty stored string deserializes to null, which leaves Count at 0.
                productList = JsonConvert.DeserializeObject<List<Product>>(Util.GetSharedString("paramProductList", string.Empty));
            }
            catch
            {
                CloseForm();
            }
            finally
            {
                // The key is removed whether or not parsing worked, so a later opening cannot pick
                // up a stale list.
                Util.RemoveKey("paramProductList");
            }

            // A missing extra becomes an empty string, which deserializes to null.
            changeBasketProductFirst = JsonConvert.DeserializeObject<Product>(intent.GetStringExtra("paramChangeBasketProductFirst") ?? string.Empty);
            changeBasketProductSecond = JsonConvert.DeserializeObject<Product>(intent.GetStringExtra("paramChangeBasketProductSecond") ?? string.Empty);
            count = intent.GetIntExtra("paramCount", 0);
            // Kept separately from count so SetPrimaryItem can restore the starting quantity after
            // the user changes it on another page.
            initCount = intent.GetIntExtra("paramCount", 0);
            isFromBasket = intent.GetBooleanExtra("paramIsFromBasket", false);
            // Without a basket id extra the id falls back to Guid.Empty.
            basketId = new Guid(intent.GetStringExtra("paramBasketId") ?? Guid.Empty.ToString());
            if (isFromBasket)
            {
                // Only basket edits read a saved modifier selection; otherwise modifiers come from
                // the database per product.
                modifierExListStr = Util.GetSharedString("paramModifierExList", string.Empty);
                if (!string.IsNullOrEmpty(modifierExListStr))
                {
                    try
                    {
                        basketModifierExList = JsonConvert.DeserializeObject<List<ModifierEx>>(modifierExListStr);
                    }
                    catch (JsonSerializationException e)
                    {
                        // The error is reported together with the raw JSON before the form closes.
                        ApiDeliveryWorker.SendError("Ошибка десереализации List<ModifierEx>", "OnCreate", modifierExListStr, e.Message);
                        CloseForm();
                    }
                }
            }
        }

        /// <summary>
        /// Zero when the product list did not parse, so the pager shows no pages.
        /// </summary>
        public override int Count => productList?.Count ?? 0;

        // слайд карусели
        // при запуске карусели запускается 3 раза для создания переходов анимации.
        public override JavaObject InstantiateItem(ViewGroup container, int position)
        {
            // The index is recorded in the holder so SetPrimaryItem can later match this view to
            // the page being shown.
            var holder = new ViewHolder() { Position = position };

            // получаем запись из конкретной позиции
            var product = productList[position];
            // Inflated without attaching; the view is added to the container only at the end, once
            // it is fully set up.
            var view = LayoutInflater.From(context).Inflate(Resource.Layout.form_product, container, false);
            Util.UtilContext = context;

            var btnClose = view.FindViewById<ImageButton>(Resource.Id.btnProductClose);
            var lblProductName = view.FindViewById<TextView>(Resource.Id.lblProductName);
            var lblShopOnly = view.FindViewById<TextView>(Resource.Id.lblShopOnly);
            holder.lblSumDetail = view.FindViewById<TextView>(Resource.Id.lblSumDetail);
            holder.btnMinus = view.FindViewById<Button>(Resource.Id.btnMinus);
            holder.btnPlus = view.FindViewById<Button>(Resource.Id.btnPlus);
            holder.lblCount = view.FindViewById<TextView>(Resource.Id.lblCount);
            var lblSumDetailHeader = view.FindViewById<TextView>(Resource.Id.lblSumDetailHeader);
            holder.lblSum = view.FindViewById<TextView>(Resource.Id.lblSum);
            var lblProductDescription = view.FindViewById<TextView>(Resource.Id.lblProductDescription);
            holder.lblWeight = view.FindViewById<TextView>(Resource.Id.lblWeight);
            holder.btnFoodInfo = view.FindViewById<Button>(Resource.Id.btnFoodInfo);

            // The local label variables here are static captions; the holder fields are the value
            // labels that UpdateSumAndCount fills.
            var lblFoodBelki = view.FindViewById<TextView>(Resource.Id.lblFoodBelki);
            var lblFoodJiry = view.FindViewById<TextView>(Resource.Id.lblFoodJiry);
            var lblFoodUglevody = view.FindViewById<TextView>(Resource.Id.lblFoodUglevody);
            var lblFoodKKal = view.FindViewById<TextView>(Resource.Id.lblFoodKKal);
            holder.lblFoodBelki = view.FindViewById<TextView>(Resource.Id.lblValFoodBelki);
            holder.lblFoodJiry = view.FindViewById<TextView>(Resource.Id.lblValFoodJiry);
            holder.lblFoodUglevody = view.FindViewById<TextView>(Resource.Id.lblValFoodUglevody);
            holder.lblFoodKKal = view.FindViewById<TextView>(Resource.Id.lblValFoodKKal);

            var lblFood100 = view.FindViewById<TextView>(Resource.Id.lblFood100);
            holder.lblFoodBelki100 = view.FindViewById<TextView>(Resource.Id.lblValFoodBelki100);
            holder.lblFoodJiry100 = view.FindViewById<TextView>(Resource.Id.lblValFoodJiry100);
            holder.lblFoodUglevody100 = view.FindViewById<TextView>(Resource.Id.lblValFoodUglevody100);
            holder.lblFoodKKal100 = view.FindViewById<TextView>(Resource.Id.lblValFoodKKal100);

            var lbl100gr = view.FindViewById<TextView>(Resource.Id.lbl100gr);
            holder.btnToBasket = view.FindViewById<Button>(Resource.Id.btnToBasket);
            holder.imgPhoto = view.FindViewById<ImageView>(Resource.Id.product_image);
            holder.imgSticker = view.FindViewById<ImageView>(Resource.Id.product_sticker);
            holder.llFood = view.FindViewById<LinearLayout>(Resource.Id.lt_food_container);
            holder.lvModifier = view.FindViewById<ListView>(Resource.Id.lvModifier);
            holder.sv = view.FindViewById<NestedScrollView>(Resource.Id.sv);
            holder.sv.Tag = product.Name; // для плавного скрола
            holder.llModifier = view.FindViewById<LinearLayout>(Resource.Id.llModifier);
            holder.vSwitcherList = view.FindViewById<LinearLayout>(Resource.Id.vSwitcherList);
            var lt_sum = view.FindViewById<RelativeLayout>(Resource.Id.lt_sum);
            holder.btnTemplate = view.FindViewById<ToggleButton>(Resource.Id.toggleButton);

            Util.SetTextFont(AppConfig.ProductTextFont, AppConfig.ProductOnCardTextBold, lblProductName);
            Util.SetTextFont(AppConfig.WeightOnCardTextBold, holder.lblWeight);
            Util.SetTextFont(holder.lblCount, lblSumDetailHeader, lblProductDescription, lblFoodBelki, lblFoodJiry, lblFoodUglevody, lblFoodKKal, 
                holder.lblFoodBelki, holder.lblFoodJiry, holder.lblFoodUglevody, holder.lblFoodKKal, lblFood100, 
                holder.lblFoodBelki100, holder.lblFoodJiry100, holder.lblFoodUglevody100, holder.lblFoodKKal100, lbl100gr, holder.btnToBasket);
            Util.SetTextFont(holder.btnFoodInfo);
            Util.SetTextFontBold(lblShopOnly);
            Util.SetTextFont(AppConfig.PriceTextFont, AppConfig.PriceTextBold, holder.lblSum, holder.lblSumDetail);

            holder.product = productList[position];

            // A null entry in the list closes the whole form instead of showing an empty page.
            if (holder.product == null)
            {
                CloseForm();
                return null;
            }
            else
            {
                // Points the adapter fields at this page before anything below writes through
                // them, such as the per-100 label fields and UpdateSumAndCount.
                UpdateHolder(holder);
            }

            if (AppConfig.CaptionImageBG)
            {
                view.FindViewById<ImageView>(Resource.Id.liner_header2).Visibility = ViewStates.Visible;
            }

            holder.lblWeight.Text = "Вес".ToUpper();
            lblFoodBelki.Text = "Белки";
            lblFoodJiry.Text = "Жиры";
            lblFoodUglevody.Text = "Углеводы";
            lblFoodKKal.Text = "кКал";
            lblFood100.Text = "Порция";
            lbl100gr.Text = "100г";

            btnClose.Click -= BtnClose_Click;
            btnClose.Click += BtnClose_Click;

            if (!Util.IsTransparent(AppColor.BackButtonProductText))
            {
                btnClose.SetColor(AppColor.BackButtonProductText);
            }

            holder.btnFoodInfo.Click -= BtnFoodInfo_Click;
            holder.btnFoodInfo.Click += BtnFoodInfo_Click;
            // The nutrition button shows only when the nutrition panel starts collapsed. Its
            // identity holds the toggle state as text, 1 for collapsed and 0 for expanded, and
            // UpdateSumAndCount reads the same value to decide llFood visibility.
            holder.btnFoodInfo.SetVisible(AppConfig.ViewFoodIsHidden);
            holder.btnFoodInfo.SetIdentity((AppConfig.ViewFoodIsHidden ? 1 : 0).ToString());

            // The basket button shows when a basket tab is configured and the app type is not
            // befit, or, for befit, only when both change products were passed in.
            holder.btnToBasket.SetVisible(AppConfig.External.TabList.Any(t => t == "basket") && AppConfig.AppType != "befit"
                || AppConfig.AppType == "befit" && changeBasketProductFirst != null && changeBasketProductSecond != null);
            lt_sum.SetVisible(AppConfig.AppType != "befit");
            // Quantity controls only appear when both the sum row and the basket button are
            // visible.
            holder.btnMinus.SetVisible(lt_sum.IsVisible() && holder.btnToBasket.IsVisible());
            holder.btnPlus.SetVisible(lt_sum.IsVisible() && holder.btnToBasket.IsVisible());
            holder.lblCount.SetVisible(lt_sum.IsVisible() && holder.btnToBasket.IsVisible());

            // With the sum row hidden, the basket button is re-anchored to the horizontal center
            // instead of the right edge.
            if (!lt_sum.IsVisible())
            {
                var layoutParams = (RelativeLayout.LayoutParams)holder.btnToBasket.LayoutParameters;
                layoutParams.RemoveRule(LayoutRules.AlignParentRight);
                layoutParams.AddRule(LayoutRules.CenterHorizontal);
            }

            lbl100gr.SetVisible(lt_sum.IsVisible());
            // These per-100 labels are adapter fields, which refer to this page only because
            // UpdateHolder ran above.
            lblFoodJiry100.SetVisible(lt_sum.IsVisible());
            lblFoodKKal100.SetVisible(lt_sum.IsVisible());
            lblFoodBelki100.SetVisible(lt_sum.IsVisible());
            lblFoodUglevody100.SetVisible(lt_sum.IsVisible());
            lblFood100.SetVisible(lt_sum.IsVisible());

            holder.imgPhoto.Click -= ImgPhoto_Click;
            holder.imgPhoto.Click += ImgPhoto_Click;

            // The photo path is kept in the image's identity so ImgPhoto_Click can open the same
            // file full screen.
            var photoUri = DatabaseHelper.GetPhotoFileName(holder.product.Id, holder.product.ImageId, AppSettings.ImageSizeFull);
            holder.imgPhoto.SetIdentity(photoUri);
            LoadImage(holder.imgPhoto, photoUri);

            // The sticker loads only when the product reports one; otherwise the sticker view is
            // hidden.
            if (holder.product.IsStickerImageExist)
            {
                LoadSticker(holder.imgSticker, DatabaseHelper.GetPhotoFileName("stickerList", holder.product.StickerImageId, 0));
            }
            else
            {
                holder.imgSticker.SetHidden();
            }

            lblProductDescription.Text = holder.product.Description;
            lblProductDescription.SetVisible(holder.product.Description.IsNotNull());

            lblProductName.Text = (holder.product.Name ?? string.Empty).Trim().ToUpper(AppConfig.ProductTextUpper);
            lblShopOnly.SetVisible(holder.product.IsSelfServiceOnly);

            
            if (!isFromBasket)
            {
                holder.btnToBasket.Text = $"В корзину".ToUpper();
            }
            else
            {
                holder.btnToBasket.Text = $"Сохранить".ToUpper();
            }

            // Fills count, sum, weight and nutrition for this page from the shared count.
            UpdateSumAndCount();

            holder.btnPlus.Click -= BtnPlus_Click;
            holder.btnPlus.Click += BtnPlus_Click;
            holder.btnMinus.Click -= BtnMinus_Click;
            holder.btnMinus.Click += BtnMinus_Click;

            // Per-page flag captured by BtnToBasketOnce_Click to ignore repeated taps.
            var clickItem = false;
            holder.btnToBasket.Click -= BtnToBasketOnce_Click;
            holder.btnToBasket.Click += BtnToBasketOnce_Click;

            // For befit with full-width buttons, the basket button is stretched across its parent.
            if (AppConfig.AppType == "befit")
            {
                if (AppConfig.ButtonFullWidth)
                {
                    var layoutParams = (RelativeLayout.LayoutParams)holder.btnToBasket.LayoutParameters;
                    layoutParams.Width = ViewGroup.LayoutParams.MatchParent;

                    holder.btnToBasket.LayoutParameters = layoutParams;
                    holder.btnToBasket.RequestLayout();
                }
            }

            // для плавного скрола вместе с меню
            holder.sv.DescendantFocusability = DescendantFocusability.BlockDescendants;

            // The holder goes into the Tag so SetPrimaryItem and UpdateImage can recover the
            // page's product and widgets from the container's children.
            view.Tag = holder;
            container.AddView(view);
            return view;

            void BtnClose_Click(object sender, EventArgs e)
            {
                CloseForm();
            }

            // Flips the identity between 1 and 0 and shows the nutrition panel only when it is 0.
            void BtnFoodInfo_Click(object sender, EventArgs e)
            {
                holder.btnFoodInfo.SetIdentity(holder.btnFoodInfo.GetIdentity() == 1.ToString() ? 0.ToString() : 1.ToString());
                holder.llFood.SetVisible(holder.btnFoodInfo.GetIdentity() == 0.ToString());
            }

            // These handlers capture this page's holder but change the shared count and redraw
            // through the adapter fields.
            void BtnPlus_Click(object sender, EventArgs e)
            {
                // Counts up only while the button is enabled, which UpdateSumAndCount limits to
                // counts below 99.
                if (holder.btnPlus.Enabled)
                {
                    count += 1;
                    UpdateSumAndCount();
                }
            }

            void BtnMinus_Click(object sender, EventArgs e)
            {
                // The quantity never goes below 1 here. At 1, a basket edit deletes the line
                // instead, and a product opened from the catalogue does nothing.
                if (count > 1)
                {
                    count -= 1;
                    UpdateSumAndCount();
                }
                else if (isFromBasket) // удаляем из корзины
                {
                    // Removes the edited line by its basket id, saves, notifies listeners, and
                    // reports Ok with a Product marker to the calling activity before closing.
                    var tempBasket = DatabaseHelper.GetBasketList();
                    var deleteBasket = tempBasket.FindIndex(x => x.Id == basketId);
                    tempBasket.RemoveAt(deleteBasket);
                    DatabaseHelper.SaveBasket(tempBasket);
                    Extension.RaiseEventChangeBasket(context, tempBasket, false);

                    context.SetResult(Result.Ok, new Intent().PutExtra("ResultFromActivity", "Product"));

                    CloseForm();

                    Util.ToastShow($"{holder.product.Name} удален из корзины", ToastLength.Short, context);
                }
            }

            // Debounces the basket button: while clickItem is set, taps are ignored.
            // BtnToBasket_Click runs synchronously, and the flag clears 1.5 seconds after it
            // returns or throws.
            async void BtnToBasketOnce_Click(object sender, EventArgs e)
            {
                if (clickItem)
                {
                    return;
                }
                clickItem = true;
                try
                {
                    BtnToBasket_Click(sender, e);
                }
                finally
                {
                    // The delay sits in finally, so a failed or rejected save blocks taps for the
                    // same 1500 ms as a successful one.
                    await Task.Delay(1500);
                    clickItem = false;
                }
            }
        }

        /// <summary>
        /// Opens the tapped photo full screen unless fullscreen is disabled by config or no stored
        /// photo exists. The existence checks use the adapter's product field, while the file path
        /// comes from the tapped image's identity.
        /// </summary>
        private void ImgPhoto_Click(object sender, System.EventArgs e)
        {
            if (AppConfig.PhotoFullscreenDisable
                || !product.IsImageExist
                || !DatabaseHelper.CheckPhoto(product.Id.ToString(), product.ImageId))
            {
                return;
            }
            var img = (sender as ImageView);
            var uri = img.GetIdentity();
            if (uri is null)
            {
                return;
            }
            var intent = new Intent(context, typeof(PhotoZoomActivity));
            intent.PutExtra("paramPhotoFileName", uri);
            context.StartActivity(intent, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.slide_up, Resource.Animation.slide_fade_out).ToBundle());
        }

        /// <summary>
        /// Called by the pager for the page being shown. It reacts only when the index differs from
        /// the last handled one, so repeated calls for the same page neither reset the quantity nor
        /// reload modifiers.
        /// </summary>
        public override void SetPrimaryItem(ViewGroup container, int position, JavaObject @object)
        {
            base.SetPrimaryItem(container, position, @object);
            if (this.position != position && position <= productList.Count)
            {
                ViewHolder holder = null;
                // Searches the container's children for the view whose holder has this index. If
                // none is found, position is not updated and the fields stay on the previous page,
                // so a later call can retry.
                for (var i = 0; i < container.ChildCount; i++)
                {
                    if (container.GetChildAt(i).Tag is not null && container.GetChildAt(i).Tag is ViewHolder && ((ViewHolder)container.GetChildAt(i).Tag).Position == position)
                    {
                        holder = (ViewHolder)container.GetChildAt(i).Tag;
                    }
                }
                if (holder is not null)
                {
                    this.position = position;
                    UpdateHolder(holder);

                    // Each newly shown page starts from the original quantity, not from what the
                    // user set on the previous page.
                    count = initCount;
                    // Runs after UpdateHolder and the count reset, because the switcher code and
                    // the final sum update read the adapter's product, widget and count fields.
                    LoadModifierAsync(holder);
                }
            }
        }

        /// <summary>
        /// Copies one page's product and widgets into the adapter fields; every method that reads
        /// those fields then works on that page until the next call.
        /// </summary>
        private void UpdateHolder(ViewHolder holder)
        {
            product = holder.product;
            btnToBasket = holder.btnToBasket;
            btnTemplate = holder.btnTemplate;
            btnFoodInfo = holder.btnFoodInfo;
            lblCount = holder.lblCount;
            lblSumDetail = holder.lblSumDetail;
            lblSum = holder.lblSum;
            lblWeight = holder.lblWeight;
            lblFoodBelki = holder.lblFoodBelki;
            lblFoodJiry = holder.lblFoodJiry;
            lblFoodUglevody = holder.lblFoodUglevody;
            lblFoodKKal = holder.lblFoodKKal;
            lblFoodBelki100 = holder.lblFoodBelki100;
            lblFoodJiry100 = holder.lblFoodJiry100;
            lblFoodUglevody100 = holder.lblFoodUglevody100;
            lblFoodKKal100 = holder.lblFoodKKal100;
            imgPhoto = holder.imgPhoto;
            imgSticker = holder.imgSticker;
            btnPlus = holder.btnPlus;
            btnMinus = holder.btnMinus;
            lvModifier = holder.lvModifier;
            llFood = holder.llFood;
            llModifier = holder.llModifier;
            vSwitcherList = holder.vSwitcherList;
            sv = holder.sv;
        }

        // загружаем модификаторы
        private void LoadModifierAsync(ViewHolder holder)
        {
            // Runs synchronously. The panel is hidden and old switcher rows cleared first, so a
            // reload never stacks rows from a previous call.
            llModifier.SetHidden();
            vSwitcherList.RemoveAllViews();

            // The local productList holds ModifierEx items and shadows the product list field. A
            // basket selection, when present, wins over the database list.
            var productList = basketModifierExList ?? DatabaseHelper.GetModifierExList(holder.product.Id);

            if (productList is not null)
            {
                // получаем стоп-листы
                var terminalIdList = AppSettings.TerminalIdActiveList;
                // Collects the product ids of stop-list entries with no balance left; an id may
                // repeat across entries. Below, a modifier is kept if there is no terminal list,
                // no prohibition list, or at least one active terminal missing from it: with
                // active terminals A and B, a prohibition on A keeps it, a prohibition on A and B
                // drops it.
                var stopList = DatabaseHelper.GetStopListByTerminal(terminalIdList)
                    .Where(s => s.Balance <= 0)
                    .Select(s => s.ProductId)
                    .ToList();

                // удаляем дополнения из списка, запрещенные на текущем терминале
                // то есть можно будет убрать как только заработают скрипты в iiko
                productList = productList?
                    .Where(p => terminalIdList is null || p.Modifier.ProhibitedToSaleOn is null || terminalIdList.Except(p.Modifier.ProhibitedToSaleOn.Select(pt => pt.TerminalId)).Any())
                    .ToList();

                // удаляем дополнения из списка, если он в стоплисте на текущем терминале
                if (stopList is not null && stopList.Any() && terminalIdList is not null && terminalIdList.Any())
                {
                    // Runs only when both the stop list and the terminal list are non-empty. A
                    // modifier counts as stopped when its id appears at least as many times as
                    // there are active terminals: with two terminals, one entry leaves it
                    // available, two stop it. Config decides whether a stopped modifier stays
                    // visible flagged Unavailable or is removed.
                    if (AppConfig.External.ModifierInStopListVisible)
                    {
                        productList
                            .ForEach(modifierEx =>
                        {
                            if (modifierEx?.Modifier is not null)
                            {
                                if (stopList.Count(s => s == modifierEx.Modifier.Id) >= terminalIdList.Count())
                                {
                                    modifierEx.Modifier.Unavailable = true;
                                }
                            }
                        });
                    }
                    else
                    {
                        // Removal keeps only modifiers whose stop count is below the number of
                        // active terminals.
                        productList = productList?
                            .Where(p => stopList.Count(s => s == p.Modifier.Id) < terminalIdList.Count())
                            .ToList();
                    }
                }
            }

            // The filtered list replaces the product's modifiers, so later selections are stored
            // on this product object and read by UpdateSumAndCount and BtnToBasket_Click.
            holder.product.ModifierExList = productList;
            if (holder.product.ModifierExList is not null && holder.product.ModifierExList.Count > 0)
            {
                // Each modifier runs its per-terminal update before anything is displayed.
                holder.product.ModifierExList
                    .ForEach(x => x.Modifier.ModifierDefaultSumByTerminalUpdate());

                var productListSwitcher = holder.product.ModifierExList
                    .Where(x => x.Type == ModifierType.Switcher)
                    .ToList();

                // показываем свитчер
                if (productListSwitcher.Count > 0)
                {
                    // Sizes are converted from dp to pixels with the screen density: with a
                    // switcher height of 40 and density 2, buttons are 80 px tall and padding is 8
                    // px.
                    float scale = context.ApplicationContext.Resources.DisplayMetrics.Density;

                    LinearLayout llSwitch = null;
                    LinearLayout.LayoutParams layoutParams;
                    var groupId = Guid.Empty;
                    short heightToggleButton = Convert.ToInt16(AppConfig.ButtonSwitcherHeight * scale);
                    var padding = (int)(4 * scale);
                    var hiddenPrice = AppConfig.External.SwitcherModifierPriceHidden;

                    for (var i = 0; i < productListSwitcher.Count; i++)
                    {
                        // A new row starts whenever the group id differs from the previous
                        // switcher, so switchers of one group share a row only when they are
                        // adjacent in the list. The null check forces a first row even when the
                        // first group id equals the initial empty Guid.
                        if (groupId != productListSwitcher[i].GroupId || llSwitch == null)
                        {
                            var countSwitch = productListSwitcher.Count(x => x.GroupId == productListSwitcher[i].GroupId);

                            llSwitch = new LinearLayout(context)
                            {
                                Orientation = Android.Widget.Orientation.Horizontal
                            };

                            llSwitch.Background = context.Resources.GetDrawable(Resource.Drawable.btt_filter, null);
                            llSwitch.SetPadding(padding, padding, padding, padding);

                            layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                            // The bottom margin uses the switcher height without the density
                            // factor, unlike the button height.
                            layoutParams.SetMargins(0, 0, 0, Convert.ToInt16(AppConfig.ButtonSwitcherHeight));

                            llSwitch.LayoutParameters = layoutParams;
                            llSwitch.RequestLayout();

                            holder.vSwitcherList.AddView(llSwitch);

                            groupId = productListSwitcher[i].GroupId;
                        }
                        // заполняем ToggleButton
                        var btnSwitch = new ToggleButton(context);

                        // Weight 1 splits the row evenly among its buttons.
                        layoutParams = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, heightToggleButton);
                        layoutParams.Weight = 1;
                        if (llSwitch.ChildCount > 0)
                        {
                            // Every button after the first is shifted left by one dp, two pixels
                            // at density 2, so neighbouring borders overlap.
                            layoutParams.SetMargins(Convert.ToInt16(-scale), 0, 0, 0);
                        }

                        btnSwitch.LayoutParameters = layoutParams;
                        btnSwitch.RequestLayout();
                        Util.SetTextFont(AppConfig.FontSizeSmall, btnSwitch);

                        btnSwitch.Background = context.Resources.GetDrawable(Resource.Drawable.text_button_filter, null);

                        // Text colours are copied from the page's template toggle so switchers
                        // take on its styling.
                        btnSwitch.SetTextColor(holder.btnTemplate.TextColors);
                        btnSwitch.SetLines(1);
                        btnSwitch.SetSingleLine();
                        btnSwitch.SetPadding(padding, 0, padding, 0);
                        btnSwitch.Ellipsize = global::Android.Text.TextUtils.TruncateAt.Middle;

                        btnSwitch.Click -= btnSwitch_Click;
                        btnSwitch.Click += btnSwitch_Click;
                        // The modifier id in the identity is how btnSwitch_Click and
                        // RefreshSwitcherList map a button back to its ModifierEx.
                        btnSwitch.SetIdentity(productListSwitcher[i].Modifier.Id.ToString());

                        var priceStr = "";
                        var price = productListSwitcher[i].Name ?? string.Empty;
                        // A price suffix is added only when modifier sums are shown, switcher
                        // prices are not hidden and the scaled price is positive; the text then
                        // reads as the name, a dash, the formatted price and the rouble sign.
                        if (AppConfig.ModifierSumVisible && !hiddenPrice)
                        {
                            // Uses the adapter's product field, which SetPrimaryItem has already
                            // set to this holder's product.
                            var priceModifier = productListSwitcher[i].Modifier.GetPriceByTerminal() * product.WeightScale;
                            if (priceModifier > 0)
                            {
                                priceStr = $"{priceModifier.ToCurrencyStr(false)} {"₽".ToUpper()}";
                                price = $"{price} - {priceStr}";
                            }
                        }

                        // The same text is used for both states, so checking a switcher changes
                        // only its look, not its label.
                        btnSwitch.TextOn = $"{price}";
                        btnSwitch.TextOff = $"{price}";

                        llSwitch.AddView(btnSwitch);
                    }
                    holder.vSwitcherList.RequestLayout();
                    // Sets each button's checked state from the model and recalculates totals.
                    RefreshSwitcherList();

                    holder.vSwitcherList.SetVisible();
                }
                else
                {
                    holder.vSwitcherList.SetHidden();
                }

                // Non-switcher modifiers go to the list adapter, whose OnUpdateModifierSum event
                // is wired to UpdateSumAndCount so totals follow changes made in the list.
                holder.lvModifier.Adapter = new ModifierListAdapter(context, holder.product.ModifierExList.Where(x => x.Type != ModifierType.Switcher).ToList(), holder.product.WeightScale, configExternal.ProductModifierGroupHidden);

                // обновляем суммы, которые связаны с модификаторами
                ((ModifierListAdapter)holder.lvModifier.Adapter).OnUpdateModifierSum -= new ModifierListAdapter.vUpdateModifierSum(UpdateSumAndCount);
                ((ModifierListAdapter)holder.lvModifier.Adapter).OnUpdateModifierSum += new ModifierListAdapter.vUpdateModifierSum(UpdateSumAndCount);

                Util.SetListViewHeightBasedOnChildren(holder.lvModifier);
                holder.llModifier.SetVisible();
            }
            // Runs even when there are no modifiers, so the page shows base totals for the reset
            // quantity.
            UpdateSumAndCount();
        }

        /// <summary>
        /// Gives a switcher group radio behaviour: the tapped modifier becomes checked with count 1
        /// and every other modifier of the same group unchecked with count 0.
        /// </summary>
        private void btnSwitch_Click(object sender, System.EventArgs e)
        {
            if ((sender as ToggleButton).Selected)
            {
                return;
            }

            var productListSwitcher = product.ModifierExList
                    .Where(x => x.Type == ModifierType.Switcher)
                    .ToList();

            var prod = productListSwitcher.Find(x => x.Modifier.Id.ToString() == (sender as ToggleButton).GetIdentity());

            foreach (var p in productListSwitcher.Where(x => x.GroupId == prod.GroupId))
            {
                p.IsChecked = p.Modifier.Id.ToString() == (sender as ToggleButton).GetIdentity();
                p.Count = p.IsChecked ? 1 : 0;
            }

            // A ToggleButton has already toggled itself when its click handler runs, so the
            // refresh rewrites every button from the model; tapping the checked button therefore
            // leaves it checked.
            RefreshSwitcherList();
        }

        /// <summary>
        /// Walks every row of the switcher container and sets each toggle's checked state and font
        /// weight from its modifier, then refreshes totals. It relies on every toggle's identity
        /// matching a switcher in the current product's list.
        /// </summary>
        private void RefreshSwitcherList()
        {
            var productListSwitcher = product.ModifierExList
                    .Where(x => x.Type == ModifierType.Switcher)
                    .ToList();

            for (int i = 0; i < vSwitcherList.ChildCount; i++)
            {
                LinearLayout view = (LinearLayout)vSwitcherList.GetChildAt(i);
                for (int j = 0; j < view.ChildCount; j++)
                {
                    if (view.GetChildAt(j) is ToggleButton)
                    {
                        var prod = productListSwitcher.Find(x => x.Modifier.Id.ToString() == (view.GetChildAt(j) as ToggleButton).GetIdentity());
                        (view.GetChildAt(j) as ToggleButton).Checked = prod.IsChecked;
                        Util.SetTextFont(prod.IsChecked, view.GetChildAt(j) as ToggleButton);
                    }
                }
            }
            UpdateSumAndCount();
        }

        /// <summary>
        /// Sizes the image view to suit the photo, then loads the file with Picasso; a missing file
        /// or a load error shows the empty-photo background at the maximum height. Static so
        /// UpdateImage can reuse it.
        /// </summary>
        public static void LoadImage(ImageView imageView, string fileName)
        {
            var bitmap = DatabaseHelper.GetPhoto(fileName, AppSettings.ImageSizeFull);
                var aspectRatio = 0f;
                // The maximum height is the full image size divided by the configured aspect
                // divisor.
                var heightMax = AppSettings.ImageSizeFull / AppConfig.ProductFullImageMaxHeightAspect;
                // операция тяжелая
                if (bitmap is not null && bitmap.Width > 0 && bitmap.Height > 0)
                {
                    // считаем максимальную высоту
                    var width = bitmap.Width;
                    var height = bitmap.Height;

                    // Portrait photos get the maximum height. A landscape or square photo gets
                    // full size divided by its width-to-height ratio, capped: with full size 1000
                    // and divisor 2 the cap is 500, a 2000×800 photo gives 1000 / 2.5 = 400, and a
                    // square photo gives 1000, cut to 500.
                    if (height > width)
                    {
                        aspectRatio = heightMax;
                    }
                    else
                    {
                        float ratio = width / (float)height;

                        aspectRatio = AppSettings.ImageSizeFull / ratio;

                        if (aspectRatio > heightMax)
                        {
                            aspectRatio = heightMax;
                        }
                    }
                }
                else
                {
                    // Without a usable bitmap the cap is used, so the view keeps a fixed
                    // placeholder height.
                    aspectRatio = heightMax;
                }

                // устанавливаем высоту в зависимости от ширины фотографии
                var layoutParams = imageView.LayoutParameters;
                // The computed height is rounded to whole pixels and applied before loading, so
                // Picasso can resize to it.
                layoutParams.Height = (int)Math.Round(aspectRatio);
                imageView.LayoutParameters = layoutParams;
                imageView.RequestLayout();

                if (AppConfig.ProductPhotoCenterCrop)
                {
                    imageView.SetScaleType(ImageView.ScaleType.CenterCrop);
                }

                // A missing file skips Picasso and shows the placeholder directly.
                if (!DatabaseHelper.CheckPhoto(fileName))
                {
                    Exception(null);
                    return;
                }

                try
                {
                    // Picasso resizes to the full width and the computed height and fits the image
                    // inside; on success the background becomes transparent, on error the local
                    // Exception function runs.
                    using (var file = new File(fileName))
                    Picasso.Get()
                        .Load(file)
                        .Resize(AppSettings.ImageSizeFull, layoutParams.Height)
                        .CenterInside()
                        .Into(imageView, () => imageView.SetBackgroundResource(Android.Resource.Color.Transparent), Exception);
                }
                catch
                {
                    Exception(null);
                }

                // The local function named Exception paints the empty-photo colour and replaces
                // the layout params with full width and the maximum height, choosing the params
                // class that matches the parent layout.
                void Exception(Java.Lang.Exception exception)
                {
                    imageView.SetBackgroundColor(AppColor.ProductPhotoEmptyBG);
                    if (imageView.Parent is LinearLayout)
                    {
                        imageView.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)heightMax);
                    }
                    else
                    {
                        imageView.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, (int)heightMax);
                    }

                    imageView.RequestLayout();
                }
        }

        /// <summary>
        /// Loads a sticker file into a 60 by 60 center-cropped view; a null view, which
        /// FindViewById returns when a page lacks the sticker view, is ignored.
        /// </summary>
        private static void LoadSticker(ImageView imageView, string fileName)
        {
            if (imageView is null)
            {
                return;
            }

            Picasso.Get()
                .Load(new File(fileName))
                .CenterCrop()
                .Resize(60, 60)
                .Into(imageView);
        }

        /// <summary>
        /// Refreshes the photo or sticker of every attached page whose holder's product id matches.
        /// For a photo, the layout params are reset to full width and wrapped height first, undoing
        /// any fixed placeholder height, then LoadImage recomputes the size; the sticker is
        /// reloaded afterwards only when its file exists.
        /// </summary>
        public static void UpdateImage(ViewGroup vPager, Guid productId, string fileName, KindImage kind)
        {
            for (var i = 0; i < vPager.ChildCount; i++)
            {
                if (vPager.GetChildAt(i).Tag is not null && vPager.GetChildAt(i).Tag is ViewHolder)
                {
                    var holder = (ProductForm.ViewHolder)vPager.GetChildAt(i)?.Tag;

                    if (holder?.product?.Id == productId)
                    {
                        if (kind == KindImage.Sticker)
                        {
                            LoadSticker(vPager.GetChildAt(i).FindViewById<ImageView>(Resource.Id.product_sticker), DatabaseHelper.GetPhotoFileName("stickerList", ((ViewHolder)vPager.GetChildAt(i).Tag).product.StickerImageId, 0));
                        }
                        else
                        {
                            var imgPhoto = vPager.GetChildAt(i).FindViewById<ImageView>(Resource.Id.product_image);
                            imgPhoto.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                            imgPhoto.RequestLayout();

                            LoadImage(imgPhoto, fileName);

                            if (((ViewHolder)vPager.GetChildAt(i).Tag).product.IsStickerImageExist)
                            {
                                var stickerFileName = DatabaseHelper.GetPhotoFileName("stickerList", ((ViewHolder)vPager.GetChildAt(i).Tag).product.StickerImageId, 0);
                                if (DatabaseHelper.CheckPhoto(stickerFileName))
                                {
                                    // This path uses ProductListAdapter's sticker loader rather
                                    // than the local one.
                                    ProductListAdapter.LoadSticker(vPager.GetChildAt(i).FindViewById<ImageView>(Resource.Id.product_sticker), stickerFileName);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// After a successful save the form closes when configured to, and always when a basket
        /// line is being edited.
        /// </summary>
        private void ToBasketCompleate()
        {
            if (AppConfig.ProductFormCloseAfterToBasket || isFromBasket)
            {
                CloseForm();
            }
        }

        /// <summary>
        /// Forwards to the host; the cast throws if the context is not a ProductPageForm.
        /// </summary>
        private void ShowOrderCheckoutForm()
        {
            ((ProductPageForm)context).ShowOrderCheckoutForm();
        }

        /// <summary>
        /// Hands the current page index to the host, which is -1 if no page has become primary yet.
        /// </summary>
        private void CloseForm()
        {
            ((ProductPageForm)context).CloseForm(position);
        }

        /// <summary>
        /// The object passed back is the page view returned by InstantiateItem, so it is removed
        /// from the container directly.
        /// </summary>
        public override void DestroyItem(ViewGroup container, int position, JavaObject @object)
        {
            container.RemoveView(@object as View);
        }

        /// <summary>
        /// Pages are their own key objects, so reference equality matches a view to its page.
        /// </summary>
        public override bool IsViewFromObject(View view, JavaObject @object)
        {
            return view == @object;
        }

        /// <summary>
        /// Checks that every modifier group reaches its minimum count, showing a dialog for the
        /// first group that falls short. Products with no modifiers or no group modifiers pass.
        /// </summary>
        private bool CheckForm(Product product)
        {
            if (product.ModifierExList is null || !product.ModifierExList.Any())
            {
                return true;
            }

            var modifierExWithGroup = product.ModifierExList?.Where(m => m.IsGroup)?.ToList();
            if (modifierExWithGroup is null || !modifierExWithGroup.Any())
            {
                return true;
            }

            var totalGroupCount = 0M;
            var groupId = modifierExWithGroup.First().GroupId;
            var groupName = modifierExWithGroup.First().GroupName;
            var minAmount = modifierExWithGroup.First().MinAmount;
            // Group entries are expected to be consecutive: the running total resets whenever the
            // group id changes, and an empty ModifierEx is appended as a trailing marker so the
            // last group is checked too. Example: a group with minimum 1 whose two entries both
            // have count 0 totals 0, so the dialog lists both names and the method returns false.
            foreach (var modifier in modifierExWithGroup.Append(new ModifierEx()))
            {
                if (modifier.GroupId != groupId)
                {
                    if (totalGroupCount < minAmount)
                    {
                        var message = $"Минимальное количество {minAmount} шт, выберите одно из дополнений:";
                        // The message lists every modifier of the failing group taken from the
                        // full list.
                        foreach (var mod in product.ModifierExList.Where(m => m.GroupId == groupId))
                        {
                            message += "\n- " + mod.Name;
                        }

                        var dialog = new PopupSimpleDialog(groupName, message, "OK", null, null);
                        dialog.Show(context);

                        return false;
                    }
                    groupId = modifier.GroupId;
                    groupName = modifier.GroupName;
                    minAmount = modifier.MinAmount;
                    totalGroupCount = 0;
                }
                totalGroupCount += modifier.Count;
            }

            return true;
        }

        /// <summary>
        /// Turns the current page's quantity and modifier choices into a basket line: it validates
        /// group minimums, builds the order modifiers, finds a matching line or the edited one,
        /// merges or replaces it, enforces the per-order maximum, then saves and notifies.
        /// </summary>
        private void BtnToBasket_Click(object sender, EventArgs e)
        {
            // Local copies, because merging two basket lines adds to them without touching the
            // displayed count and sum.
            var count = this.count;
            var sum = this.sum;
            if (!CheckForm(product))
            {
                return;
            }
            // Stays null when nothing is checked, which is how the matching below tells lines
            // without modifiers apart.
            List<OrderItemModifier> orderItemModifierList = null;
            if (product.ModifierExList is not null && product.ModifierExList.Count > 0)
            {
                foreach (var modifier in product.ModifierExList)
                {
                    if (modifier.IsChecked)
                    {
                        var orderItem = new OrderItemModifier()
                        {
                            Id = modifier.Modifier.Id,
                            Name = modifier.Modifier.Name,
                            Code = modifier.Modifier.Code,
                            Category = modifier.Modifier.Category,
                            OrderItemId = Guid.NewGuid()
                        };

                        // Amount is the modifier count converted through double to decimal.
                        var countD = Convert.ToDouble(modifier.Count);
                        orderItem.Amount = Convert.ToDecimal(countD);

                        var modifierSum = modifier.Modifier.GetPriceByTerminal();
                        // Free modifiers leave Sum and VatCode unset; priced ones get price times
                        // amount, with no weight scale applied here.
                        if (modifierSum != 0)
                        {
                            orderItem.Sum = modifierSum * orderItem.Amount;
                            if (modifier.Modifier?.VatCode is not null)
                            {
                                orderItem.VatCode = modifier.Modifier.VatCode;
                            }
                        }

                        if (modifier.IsGroup)
                        {
                            orderItem.GroupId = new Guid(modifier.Modifier.GroupId.ToString());
                            orderItem.GroupName = modifier.GroupName;
                        }

                        // Created lazily, so the list exists only if at least one modifier is
                        // checked.
                        orderItemModifierList ??= new List<OrderItemModifier>();
                        orderItemModifierList.Add(orderItem);
                    }
                }
            }

            var basketList = DatabaseHelper.GetBasketList();
            var indexBasket = -1;
            var indexBasketBasketId = -1;
            if (isFromBasket)
            {
                // Index of the line being edited, found by its basket id.
                indexBasketBasketId = basketList.FindIndex(x => x.Id == basketId);
            }
            // Excise products never merge into an existing line; they get a new line unless a
            // basket line is being edited.
            if (!product.IsExcise)
            {
                if (orderItemModifierList is null)
                {
                    indexBasket = basketList.FindIndex(x => x.Product is not null && x.Product.Id == product.Id && x.ModifierList is null);
                }
                else
                {
                    // A line matches only with the same product and the same number of modifiers,
                    // compared position by position on amount, sum, group id, group name, id and
                    // name; the same modifiers in a different order do not match.
                    var arrayBaskets = basketList.FindAll(x =>
                        x.Product is not null && x.Product.Id == product.Id
                        && x.ModifierList is not null && x.ModifierList.Count == orderItemModifierList.Count);

                    foreach (var bas in arrayBaskets)
                    {
                        var res = true;
                        for (var i = 0; i <= bas.ModifierList.Count - 1; i++)
                        {
                            if (bas.ModifierList[i].Amount != orderItemModifierList[i].Amount ||
                                bas.ModifierList[i].Sum != orderItemModifierList[i].Sum ||
                                bas.ModifierList[i].GroupId != orderItemModifierList[i].GroupId ||
                                bas.ModifierList[i].GroupName != orderItemModifierList[i].GroupName ||
                                bas.ModifierList[i].Id != orderItemModifierList[i].Id ||
                                bas.ModifierList[i].Name != orderItemModifierList[i].Name)
                            {
                                res = false;
                                break;
                            }
                        }

                        if (res == true)
                        {
                            indexBasket = basketList.FindIndex(x => x.Id == bas.Id);
                            break;
                        }
                    }
                }
            }

            // нужно склеить базкеты, когда меняется комплект состав
            if (indexBasket >= 0 && isFromBasket && basketList[indexBasket].Id != basketId)
            {
                // When an edit makes the line equal to another existing line, that line absorbs
                // the edited one: its count and sum are added to the edited values and the edited
                // line is removed. Example: edited line at index 0 and match at index 1; removing
                // index 0 moves the match to index 0, hence the decrement.
                count += basketList[indexBasket].Count;
                sum += basketList[indexBasket].Sum;

                var indexItemForDell = basketList.FindIndex(x => x.Id == basketId);
                basketList.RemoveAt(indexItemForDell);

                if (indexBasket > indexItemForDell)
                {
                    indexBasket--;
                }
            }

            // если изменяем товар корзины
            if (indexBasket == -1 && indexBasketBasketId >= 0)
            {
                // No other line matches, so the edited line itself is updated.
                indexBasket = indexBasketBasketId;
            }

            if (indexBasket < 0)
            {
                // A new line is appended with Order equal to the current number of lines.
                var basket = new Basket
                {
                    Order = basketList.Count,
                    Product = product,
                    Count = count,
                    Sum = sum
                };
                if (orderItemModifierList is not null)
                {
                    basket.ModifierList = orderItemModifierList;
                }
                basketList.Add(basket);
            }
            else
            {
                if (count > 0)
                {
                    // Adding from the catalogue increases an existing line, while editing replaces
                    // its values; in both cases the product and modifier list are overwritten.
                    if (!isFromBasket)
                    {
                        basketList[indexBasket].Count += count;
                        basketList[indexBasket].Sum += sum;
                    }
                    else
                    {
                        basketList[indexBasket].Count = count;
                        basketList[indexBasket].Sum = sum;
                    }

                    basketList[indexBasket].Product = product;
                    basketList[indexBasket].ModifierList = orderItemModifierList;
                }
                else
                {
                    // A quantity of zero removes the line.
                    basketList.RemoveAt(indexBasket);
                }
            }

            if (count > 0)
            {
                // The maximum is checked on the updated in-memory list, summing every line of this
                // product: with a maximum of 5, 3 already in the basket and 3 added, the total 6
                // is rejected before anything is saved.
                var maxCountInOrder = product.MaxCountInOrder;
                if (maxCountInOrder > 0)
                {
                    var countInOrder = basketList
                        ?.Where(b => b.Product != null && b.Product.Id == product.Id)
                            ?.Sum(b => b.Count);
                    if (countInOrder.GetValueOrDefault() > maxCountInOrder)
                    {
                        Util.ToastShow("Максимальное количество {0} шт".ToFormat(maxCountInOrder.ToString()), ToastLength.Short, context);
                        return;
                    }
                }
            }

            // Сбер бонус
            if(AppSettings.BonusSystem.IsActive)
                if(AppConfig.External.MetricaEventListAddBasket)
                    Metrica.EventAddBasket(
                        AppSettings.OwnerPhoneFull,
                        product.Name,
                        sum
                    );

            // On a failed save the method stops before notifying listeners or closing the form.
            if (!DatabaseHelper.SaveBasket(basketList))
            {
                Util.ToastShow("Не удалось добавить товар в корзину", ToastLength.Long, context);
                return;
            }

            Extension.RaiseEventChangeBasket(context, basketList, false);

            // The toast reflects the mode: edit, addition, or removal when the quantity is zero.
            if (isFromBasket)
            {
                Util.ToastShow("Изменения сохранены", ToastLength.Short, context);
            }
            else if (count > 0)
            {
                Util.ToastShow($"{product.Name} в корзине", ToastLength.Short, context);
            }
            else
            {
                Util.ToastShow($"{product.Name} удален из корзины", ToastLength.Short, context);
            }

            ToBasketCompleate();
        }

        /// <summary>
        /// Recomputes totals for the shared count and the adapter's current product, then redraws
        /// through the adapter fields. Base price, weight and nutrition scale by weight scale and
        /// count; each checked modifier also multiplies by its own count.
        /// </summary>
        private void UpdateSumAndCount()
        {
            sum = product.GetPriceByTerminal() * count * product.WeightScale;

            // Это пересчитывает цифры
            decimal weight = product.Weight * product.WeightScale * count;
            decimal fiber = product.FiberFullAmount * product.WeightScale * count;
            decimal fat = product.FatFullAmount * product.WeightScale * count;
            decimal carbohydrate = product.CarbohydrateFullAmount * product.WeightScale * count;
            decimal energy = product.EnergyFullAmount * product.WeightScale * count;

            // Keeps the price without modifiers for the detail line.
            decimal sumTotal = sum;

            if (product.ModifierExList is not null && product.ModifierExList.Count > 0)
            {
                foreach (var m in product.ModifierExList)
                {
                    if (m.IsChecked)
                    {
                        // Example: price 300, count 2, weight scale 1 and one checked modifier of
                        // 50 with count 1 give a sum of 600 + 100 = 700.
                        var modifierSum = m.Count * m.Modifier.GetPriceByTerminal() * product.WeightScale * count;

                        var modifierWeight = m.Modifier.Weight * product.WeightScale * m.Count * count;

                        sum += modifierSum;
                        weight += modifierWeight;

                        fiber += m.Modifier.FiberFullAmount * product.WeightScale * m.Count * count;
                        fat += m.Modifier.FatFullAmount * product.WeightScale * m.Count * count;
                        carbohydrate += m.Modifier.CarbohydrateFullAmount * product.WeightScale * m.Count * count;
                        energy += m.Modifier.EnergyFullAmount * product.WeightScale * m.Count * count;
                    }
                }
            }

            // На 100 грамм
            var fiber100 = (fiber == 0 || weight == 0) ? 0 : Decimal.Round(fiber / weight / 10, 1);
            // Per-100 values divide the total by weight and then by 10, matching a weight shown in
            // kilograms: 12 units over 0.3 kg give 12 / 0.3 / 10 = 4 per 100 g. A zero total or
            // zero weight yields 0 instead of a division.
            var fat100 = (fat == 0 || weight == 0) ? 0 : Decimal.Round(fat / weight / 10, 1);
            var carbohydrate100 = (carbohydrate == 0 || weight == 0) ? 0 : Decimal.Round(carbohydrate / weight / 10, 1);
            var energy100 = (energy == 0 || weight == 0) ? 0 : Decimal.Round(energy / weight / 10, 1);

            // Это просто округление
            fiber = Decimal.Round(fiber, 1);
            fat = Decimal.Round(fat, 1);
            carbohydrate = Decimal.Round(carbohydrate, 1);
            energy = Decimal.Round(energy, 1);

            // Это отображаение цифр
            lblCount.SetText(count.ToString("0"));
            lblSum.SetText(sum.ToCurrencyStr());
            // The detail line shows the base total plus the modifier total, 600 + 100 in the
            // example above, and is hidden for free products or when modifiers add nothing.
            var sumDelta = sum - product.GetPriceByTerminal() * count * product.WeightScale;
            if (product.GetPriceByTerminal() == 0 || sumDelta == 0)
            {
                lblSumDetail.SetHidden();
            }
            else
            {
                lblSumDetail.SetVisible();
                lblSumDetail.SetText($"{sumTotal.ToCurrencyStr(false)} + {sumDelta.ToCurrencyStr(false)}");
            }

            // блокируем
            btnPlus.SetEnabled(count < 99);
            // Plus is capped at 99; minus stays enabled at 1 when editing, because the minus
            // handler then deletes the basket line.
            btnMinus.SetEnabled(count > 1 || isFromBasket);

            if (weight == 0)
            {
                lblWeight.SetHidden();
            }
            else
            {
                // Shown only if weight display is enabled and the product does not hide its
                // weight.
                lblWeight.SetVisible(AppConfig.WeightVisible && !product.WeightHidden);
                // One kilogram or more is shown in kg with up to three decimals, trailing zeros
                // and the separator trimmed and a comma turned into a dot: 1.250 becomes 1.25 and
                // 2.000 becomes 2. Smaller weights are shown in grams, 0.35 becoming 350.
                if (weight >= 1)
                {
                    lblWeight.SetText($"Вес {Math.Round(weight, 3).ToString("0.000").TrimEnd('0').TrimEnd('0').TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.')} кг");
                }
                else
                {
                    lblWeight.SetText($"Вес {Math.Round(weight * 1000).ToString("0")} г");
                }
            }

            // With no nutrition data, both the panel and its toggle button are hidden.
            if (fiber100 == 0 && fat100 == 0 && carbohydrate100 == 0 && energy100 == 0)
            {
                llFood.SetHidden();
                btnFoodInfo.SetHidden();
            }
            else
            {
                // Otherwise the panel follows the toggle's stored state, 0 meaning expanded.
                llFood.SetVisible(btnFoodInfo.GetIdentity() == 0.ToString());
                btnFoodInfo.SetVisible(AppConfig.ViewFoodIsHidden);

                // Values use one decimal with a trailing zero and separator dropped: 4.0 shows as
                // 4, while 4.5 stays 4.5.
                lblFoodBelki100.SetText(fiber100.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                lblFoodJiry100.SetText(fat100.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                lblFoodUglevody100.SetText(carbohydrate100.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                lblFoodKKal100.SetText(energy100.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));

                // Portion labels are written only for positive totals, so a zero total leaves the
                // label's previous text.
                if (fiber > 0)
                {
                    lblFoodBelki.SetText(fiber.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                }
                if (fat > 0)
                {
                    lblFoodJiry.SetText(fat.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                }
                if (carbohydrate > 0)
                {
                    lblFoodUglevody.SetText(carbohydrate.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                }
                if (energy > 0)
                {
                    lblFoodKKal.SetText(energy.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                }
            }
        }
    }
}
