/*
 * Renders the basket screen as one list of product rows, gift (FreeProduct) and recommendation
 * (UpSale) cards, hint lines and a totals footer, all from the ListItemBasket layout. GetView
 * inflates that layout only when no recycled view is offered. It caches the children in a
 * ViewHolder kept in the view tag and sets fixed fonts, colors, titles and click handlers there.
 * Each bind hides every section and shows only the one for the row's ItemType. Buttons carry the
 * row Id in their tag, and taps are passed on as OnChangeCount or OnAddBasketClick for the screen
 * to handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения корзины: позиции, подарки, рекомендации, подсказки и итоговый подвал
    public class BasketListAdapter : BaseAdapter<Basket>
    {
        /// <summary>
        /// Holds the child views of one ListItemBasket layout so a recycled row skips FindViewById.
        /// Every section has fields here, since any view may be reused for any item type.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public TextView lblCategory;
            // Карточка позиции
            public RelativeLayout vCard;
            public ImageView imgListViewPhoto;
            public ImageView imgListViewSticker;
            public TextView lblName;
            public TextView lblModifier;
            public TextView lblUnavailable;
            public TextView lblSum;
            public LinearLayout vCount;
            public Button btnMinus;
            public TextView lblCount;
            public Button btnPlus;
            public Button btnAddBasket;
            // Подсказка
            public TextView lblHint;
            // Подвал с итоговыми суммами
            public LinearLayout vFooter;
            public TextView lblCountFooterTitle;
            public TextView lblCountFooter;
            public TextView lblSumFooterTitle;
            public TextView lblSumFooter;
            public LinearLayout vDiscountFooter;
            public TextView lblDiscountFooterTitle;
            public TextView lblDiscountFooter;
            public LinearLayout vDiscountByPromoCodeFooter;
            public TextView lblDiscountByPromoCodeFooterTitle;
            public TextView lblDiscountByPromoCodeFooter;
            public LinearLayout vDeliveryFooter;
            public TextView lblSumDeliveryFooterTitle;
            public TextView lblSumDeliveryFooter;
            public TextView lblPayFooterTitle;
            public TextView lblPayFooter;
            public TextView lblBonusFooter;
            public TextView separator;
            public TextView vPaddingBottom;
        }

        /// <summary>
        /// Raised with the Id of a gift or recommendation row whose add button was tapped.
        /// </summary>
        public delegate void vAddBasketClick(Guid id);
        public event vAddBasketClick OnAddBasketClick;

        /// <summary>
        /// Raised with the Id of a product row, and true for minus or false for plus.
        /// </summary>
        public delegate void vChangeCount(Guid id, bool isMinus);
        public event vChangeCount OnChangeCount;

        private readonly List<Basket> items;
        private readonly Activity context;
        private readonly int imageWidth;
        private readonly int imageHeight;

        /// <summary>
        /// The image width and height are passed to ProductListAdapter.LoadImage, and the -1
        /// defaults are passed on unchanged.
        /// </summary>
        public BasketListAdapter(Activity context, List<Basket> items, int imageWidth = -1, int imageHeight = -1)
        {
            this.context = context;
            // The list is kept by reference, so the screen can change it and call
            // NotifyDataSetChanged.
            this.items = items;
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Basket this[int position]
        {
            get { return items[position]; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override void NotifyDataSetChanged()
        {
            base.NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder;

            // A fresh view gets its holder, fonts, colors, static titles and handlers once here; a
            // recycled view already has them.
            if (convertView == null)
            {
                convertView = context.LayoutInflater.Inflate(Resource.Layout.ListItemBasket, null);

                holder = new ViewHolder();
                holder.lblCategory = convertView.FindViewById<TextView>(Resource.Id.lblCategory);
                holder.vCard = convertView.FindViewById<RelativeLayout>(Resource.Id.vCard);
                holder.imgListViewPhoto = convertView.FindViewById<ImageView>(Resource.Id.imgListViewPhoto);
                holder.imgListViewSticker = convertView.FindViewById<ImageView>(Resource.Id.imgListViewSticker);
                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                holder.lblModifier = convertView.FindViewById<TextView>(Resource.Id.lblModifier);
                holder.lblUnavailable = convertView.FindViewById<TextView>(Resource.Id.lblUnavailable);
                holder.lblSum = convertView.FindViewById<TextView>(Resource.Id.lblSum);
                holder.vCount = convertView.FindViewById<LinearLayout>(Resource.Id.vCount);
                holder.btnMinus = convertView.FindViewById<Button>(Resource.Id.btnMinus);
                holder.lblCount = convertView.FindViewById<TextView>(Resource.Id.lblCount);
                holder.btnPlus = convertView.FindViewById<Button>(Resource.Id.btnPlus);
                holder.btnAddBasket = convertView.FindViewById<Button>(Resource.Id.btnAddBasket);
                holder.lblHint = convertView.FindViewById<TextView>(Resource.Id.lblHint);
                holder.vFooter = convertView.FindViewById<LinearLayout>(Resource.Id.vFooter);
                holder.lblCountFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblCountFooterTitle);
                holder.lblCountFooter = convertView.FindViewById<TextView>(Resource.Id.lblCountFooter);
                holder.lblSumFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblSumFooterTitle);
                holder.lblSumFooter = convertView.FindViewById<TextView>(Resource.Id.lblSumFooter);
                holder.vDiscountFooter = convertView.FindViewById<LinearLayout>(Resource.Id.vDiscountFooter);
                holder.lblDiscountFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblDiscountFooterTitle);
                holder.lblDiscountFooter = convertView.FindViewById<TextView>(Resource.Id.lblDiscountFooter);
                holder.vDiscountByPromoCodeFooter = convertView.FindViewById<LinearLayout>(Resource.Id.vDiscountByPromoCodeFooter);
                holder.lblDiscountByPromoCodeFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblDiscountByPromoCodeFooterTitle);
                holder.lblDiscountByPromoCodeFooter = convertView.FindViewById<TextView>(Resource.Id.lblDiscountByPromoCodeFooter);
                holder.vDeliveryFooter = convertView.FindViewById<LinearLayout>(Resource.Id.vDeliveryFooter);
                holder.lblSumDeliveryFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblSumDeliveryFooterTitle);
                holder.lblSumDeliveryFooter = convertView.FindViewById<TextView>(Resource.Id.lblSumDeliveryFooter);
                holder.lblPayFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblPayFooterTitle);
                holder.lblPayFooter = convertView.FindViewById<TextView>(Resource.Id.lblPayFooter);
                holder.lblBonusFooter = convertView.FindViewById<TextView>(Resource.Id.lblBonusFooter);
                holder.separator = convertView.FindViewById<TextView>(Resource.Id.separator);
                holder.vPaddingBottom = convertView.FindViewById<TextView>(Resource.Id.vPaddingBottom);

                Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, holder.lblName);
                Util.SetTextFont(AppConfig.ProductTextFont, AppConfig.ProductCategoryTextBold, holder.lblCategory);
                Util.SetTextFont(AppConfig.PriceTextBold, holder.lblSum);
                Util.SetTextFont(holder.lblModifier, holder.lblCount, holder.btnMinus, holder.btnPlus, holder.btnAddBasket, holder.lblHint,
                    holder.lblCountFooterTitle, holder.lblCountFooter, holder.lblSumFooterTitle, holder.lblSumFooter,
                    holder.lblDiscountFooterTitle, holder.lblDiscountFooter, holder.lblDiscountByPromoCodeFooterTitle, holder.lblDiscountByPromoCodeFooter,
                    holder.lblSumDeliveryFooterTitle, holder.lblSumDeliveryFooter, holder.lblBonusFooter);
                Util.SetTextFontBold(holder.lblUnavailable, holder.lblPayFooterTitle, holder.lblPayFooter);
                Util.SetTextColor(AppColor.ModifierText, holder.lblModifier);
                Util.SetTextColor(AppColor.Price, holder.lblSum, holder.lblPayFooterTitle, holder.lblPayFooter);
                Util.SetTextColor(AppColor.Discount, holder.lblDiscountFooterTitle, holder.lblDiscountFooter);
                Util.SetTextColor(AppColor.DiscountByPromocode, holder.lblDiscountByPromoCodeFooterTitle, holder.lblDiscountByPromoCodeFooter);
                Util.SetTextColor(AppColor.Bonus, holder.lblBonusFooter);
                Util.SetTextColor(AppColor.WarningText, holder.lblUnavailable);

                // Footer titles and the +/- labels are the same for every row, so they are set
                // only when the view is created.
                holder.lblCountFooterTitle.SetText("Всего позиций");
                holder.lblSumFooterTitle.SetText("Сумма заказа");
                holder.lblDiscountFooterTitle.SetText("Скидка");
                holder.lblDiscountByPromoCodeFooterTitle.SetText("Промокод");
                holder.lblSumDeliveryFooterTitle.SetText("Стоимость доставки");
                holder.lblPayFooterTitle.SetText("Итого к оплате");
                holder.btnMinus.SetText("-");
                holder.btnPlus.SetText("+");

                // The handlers read the row Id from the button tag at click time, so one handler
                // per button serves every row the view is later bound to.
                holder.btnMinus.Click -= btnMinus_Click;
                holder.btnMinus.Click += btnMinus_Click;
                holder.btnPlus.Click -= btnPlus_Click;
                holder.btnPlus.Click += btnPlus_Click;
                holder.btnAddBasket.Click -= btnAddBasket_Click;
                holder.btnAddBasket.Click += btnAddBasket_Click;

                // холдер в тег
                convertView.Tag = holder;
            }
            else
            {
                // This is the holder stored when the view was first inflated.
                holder = (ViewHolder)convertView.Tag;
            }

            var item = items[position];

            // Every section is hidden first because a recycled view may still show another row
            // type; the switch below shows just one.
            holder.lblCategory.SetHidden(true);
            holder.vCard.SetHidden(true);
            holder.lblHint.SetHidden(true);
            holder.vFooter.SetHidden(true);
            // When enabled, the separator shows above every row but the first. UpdateProduct and
            // UpdateFooter may hide it again.
            holder.separator.SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);
            // Only the last row gets the bottom padding view.
            holder.vPaddingBottom.SetVisible(position == items.Count - 1, true);

            switch (item.ItemType)
            {
                case BasketItemType.Hint:
                    holder.lblHint.SetVisible(true);
                    holder.lblHint.SetText(item.Hint);
                    break;

                case BasketItemType.Footer:
                    UpdateFooter(holder, item);
                    break;

                // Product, FreeProduct and UpSale rows all render as a card.
                default:
                    UpdateProduct(holder, item, position);
                    break;
            }

            return convertView;
        }

        #endregion Override

        // карточка позиции, подарка или рекомендуемого блюда
        private void UpdateProduct(ViewHolder holder, Basket item, int position)
        {
            var product = item.Product;
            // Without a product the row stays fully hidden, because GetView already hid every
            // section.
            if (product == null)
            {
                return;
            }

            // Only Product rows are basket lines with count controls; gifts and recommendations
            // are offers with an add button.
            bool isProduct = item.ItemType == BasketItemType.Product;
            // доступность блюда в выбранном заведении
            bool isSale = product.IsSaleByTerminal;

            // заголовок перед первым подарком/рекомендацией
            if (!isProduct && (position == 0 || items[position - 1].ItemType != item.ItemType))
            {
                // For rows Product, Product, FreeProduct, FreeProduct, UpSale, the header appears
                // at position 2 with the gift text and at position 4 with the recommendation text.
                // The separator is hidden under each header.
                holder.lblCategory.SetVisible(true);
                holder.lblCategory.SetText(UtilShared.ToUpper(item.ItemType == BasketItemType.FreeProduct ? "Добавь подарок в корзину" : "Рекомендуем", AppConfig.CategoryTextUpper));
                holder.separator.SetHidden(true);
            }

            holder.vCard.SetVisible(true);
            holder.vCard.SetIdentity(item.Id);
            // Products not sold in the current terminal are dimmed to half opacity; gifts and
            // recommendations stay opaque.
            holder.vCard.Alpha = isSale || !isProduct ? 1.0f : 0.5f;

            holder.lblName.SetText(AppConfig.ProductTextUpper ? product.Name?.ToUpper() : product.Name);

            var modifierText = string.Empty;
            if (item.ModifierList != null)
            {
                // Modifiers with a zero amount are left out, and amounts above 1 get a suffix:
                // Cheese 2 and Bacon 1 give "Cheese x2, Bacon".
                modifierText = string.Join(", ", item.ModifierList
                    .Where(m => m.Amount > 0)
                    .Select(m => m.Amount > 1 ? $"{m.Name} x{m.Amount:0}" : m.Name));
            }
            holder.lblModifier.SetVisible(modifierText.IsNotNull(), true);
            holder.lblModifier.SetText(modifierText);

            // The warning applies only to basket products that the terminal does not sell.
            holder.lblUnavailable.SetVisible(isProduct && !isSale, true);
            holder.lblUnavailable.SetText("Блюдо недоступно для заказа в текущем заведении");

            // фото и стикер
            holder.imgListViewPhoto.Tag = product.Name;
            // The photo is loaded only when the product has one and its file exists. Otherwise the
            // default product drawable fills the slot.
            if (product.IsImageExist && DatabaseHelper.CheckPhoto(DatabaseHelper.GetPhotoFileName(product.Id, product.ImageId, 0)))
            {
                ProductListAdapter.LoadImage(holder.imgListViewPhoto, DatabaseHelper.GetPhotoFileName(product.Id, product.ImageId, 0), imageWidth, imageHeight);
            }
            else
            {
                holder.imgListViewPhoto.SetScaleType(ImageView.ScaleType.FitCenter);
                holder.imgListViewPhoto.SetImageResource(Resource.Drawable.product_item_default);
            }

            // The sticker view shows whenever the product has a sticker, but an image is loaded
            // into it only if the sticker file is on disk.
            holder.imgListViewSticker.SetVisible(product.IsStickerImageExist, true);
            if (product.IsStickerImageExist)
            {
                var fileNameSticker = DatabaseHelper.GetPhotoFileName("stickerList", product.StickerImageId, 0);
                if (DatabaseHelper.CheckPhoto(fileNameSticker))
                {
                    ProductListAdapter.LoadSticker(holder.imgListViewSticker, fileNameSticker);
                }
            }

            if (isProduct)
            {
                // Product rows show the line sum and the current count from the basket item.
                holder.lblSum.SetText(UtilShared.ToCurrencyStr(item.Sum, true));
                holder.lblCount.SetText(item.Count.ToString());
                // Both buttons carry the basket row Id for ChangeCount. The count controls show
                // only when the product is on sale in this terminal.
                holder.btnMinus.Tag = item.Id.ToString();
                holder.btnPlus.Tag = item.Id.ToString();
                holder.vCount.SetVisible(isSale, true);
                holder.btnAddBasket.SetHidden(true);
            }
            else
            {
                // Offer cards show a unit price: the terminal price, plus the default modifier sum
                // when IsPriceModifier is set, times WeightScale. For example, (200 + 50) × 1 =
                // 250.
                var price = (product.GetPriceByTerminal() + (product.IsPriceModifier ? product.GetModifierDefaultSumByTerminal() : 0)) * product.WeightScale;
                holder.lblSum.SetText(UtilShared.ToCurrencyStr(price, true));
                holder.vCount.SetHidden(true);
                holder.btnAddBasket.SetVisible(true);
                // The tag holds the basket row Id, not the product Id, and that is what
                // OnAddBasketClick receives.
                holder.btnAddBasket.Tag = item.Id.ToString();
                // Products that need a choice first (a modifier switcher or the card opened before
                // the basket) get the select label.
                holder.btnAddBasket.SetText(product.WithModifierSwitcher || product.OpenCardBeforeBasket ? "Выбрать".ToUpper() : "В корзину".ToUpper());
            }
        }

        // подвал с количеством, суммами, скидками и доступными бонусами
        private void UpdateFooter(ViewHolder holder, Basket item)
        {
            // The footer row never shows the separator above it.
            holder.vFooter.SetVisible(true);
            holder.separator.SetHidden(true);

            holder.lblCountFooter.SetText($"{item.Count} шт");
            holder.lblSumFooter.SetText(UtilShared.ToCurrencyStr(item.Sum, true));

            // The discount and delivery rows appear only for positive amounts.
            holder.vDiscountFooter.SetVisible(item.Discount > 0, true);
            holder.lblDiscountFooter.SetText("-" + UtilShared.ToCurrencyStr(item.Discount, true));

            // скидка по промокоду - если она есть или промокод введен
            holder.vDiscountByPromoCodeFooter.SetVisible(item.DiscountByPromoCode > 0 || (item.DiscountByPromoCode != null && UtilShared.IsNotNull(AppSettings.PromoCode)), true);
            // When a promo code is entered and DiscountByPromoCode is 0, the row still shows, with
            // a zero amount. A null value counts as 0 in the text.
            holder.lblDiscountByPromoCodeFooter.SetText("-" + UtilShared.ToCurrencyStr(item.DiscountByPromoCode ?? 0, true));

            holder.vDeliveryFooter.SetVisible(item.DeliverySum > 0, true);
            holder.lblSumDeliveryFooter.SetText(UtilShared.ToCurrencyStr(item.DeliverySum, true));

            // The amount to pay is Sum − Discount − promo discount + DeliverySum, clamped at 0.
            // For example, 1000 − 100 − 50 + 150 = 1000, while 300 − 400 gives −100 and shows 0.
            var pay = item.Sum - item.Discount - (item.DiscountByPromoCode ?? 0) + item.DeliverySum;
            holder.lblPayFooter.SetText(UtilShared.ToCurrencyStr(pay < 0 ? 0 : pay, true));

            // бонусы, которыми можно оплатить заказ
            var bonusText = string.Empty;
            // While AppDelegate.Sender is still calculating loyalty, a fixed placeholder is shown
            // instead of the bonus list.
            if (AppDelegate.Sender?.CalculateOrderLoyalityStatus == AppProcessStatusType.Processing)
            {
                bonusText = "Скидки и бонусы";
            }
            else if (item.CheckinResultProblem == null && item.BonusAvailableList != null && item.BonusAvailableList.Any(b => b.Sum > 0))
            {
                // Otherwise bonuses are listed only when check-in reported no problem, and only
                // those with a positive sum.
                bonusText = "Можно оплатить: " + string.Join(", ", item.BonusAvailableList
                    .Where(b => b.Sum > 0)
                    .Select(b => $"{b.Name} {UtilShared.ToCurrencyStr(b.Sum, false)}"));
            }
            // An empty text hides the bonus line.
            holder.lblBonusFooter.SetVisible(bonusText.IsNotNull(), true);
            holder.lblBonusFooter.SetText(bonusText);
        }

        private void btnMinus_Click(object sender, EventArgs e)
        {
            // A missing tag gives a null id, which ChangeCount ignores.
            ChangeCount((sender as View)?.Tag?.ToString(), true);
        }

        private void btnPlus_Click(object sender, EventArgs e)
        {
            ChangeCount((sender as View)?.Tag?.ToString(), false);
        }

        private void ChangeCount(string id, bool isMinus)
        {
            if (UtilShared.IsNull(id))
            {
                return;
            }

            // An exception from the OnChangeCount handler is shown as a short toast, using the
            // inner exception's message when there is one.
            try
            {
                OnChangeCount?.Invoke(new Guid(id), isMinus);
            }
            catch (Exception ex)
            {
                // превышено максимальное количество и т.п.
                Util.ToastShow(ex.InnerException?.Message ?? ex.Message, ToastLength.Short, context);
            }
        }

        private void btnAddBasket_Click(object sender, EventArgs e)
        {
            var id = (sender as View)?.Tag?.ToString();
            if (UtilShared.IsNull(id))
            {
                return;
            }

            // The id comes from the button tag set in UpdateProduct, so it parses as a Guid.
            OnAddBasketClick?.Invoke(new Guid(id));
        }
    }
}
