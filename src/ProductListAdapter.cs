/*
 * Binds ProductEx items to product_list_item rows, where each element is either a product card or
 * a category footer with nutrition totals. The constructor turns the configuration and the display
 * density into fixed pixel sizes and basket-button flags. GetView builds a ViewHolder once per
 * inflated row and applies the configuration-driven layout there. On every bind it fills the
 * holder from the item at that position. Taps on the price button and the feedback icon carry the
 * row index in the view's Tag, which BasketClick and FeedbackClick read back to raise
 * OnBasketClick or OnFeedbackClick. LoadImage and GetListPhotoEmptyDrawable are static and are
 * also used by NewsListAdapter.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Square.Picasso;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeliveryMobile
{
    public class ProductListAdapter : BaseAdapter<ProductEx>
    {
        /// <summary>
        /// Held by reference as passed in. GetSource hands back this same list, and the click
        /// handlers index it with the stored row position.
        /// </summary>
        readonly List<ProductEx> items;
        /// <summary>
        /// Target image size in pixels for photo loading. A value of -1 makes LoadImage fall back
        /// to dimension resources, and the height also decides how cardHeight is computed.
        /// </summary>
        readonly int imageWidth;
        readonly int imageHeight;
        /// <summary>
        /// Pixel height given to both the card and the selector overlay of every row, fixed at
        /// construction.
        /// </summary>
        readonly int cardHeight;
        /// <summary>
        /// When true, the price button is hidden and the per-item price, weight and take-away label
        /// are never filled in.
        /// </summary>
        readonly bool isHideBasketButtonAndInfo;
        readonly bool isPageGroupVisible;
        /// <summary>
        /// True when the external configuration hides the list basket button or its tab list has no
        /// "menu" entry. The button then stays visible but disabled and acts as a plain price
        /// label.
        /// </summary>
        readonly bool isHideBasketButton;
        readonly bool isShowFeedback;
        /// <summary>
        /// Display density used to convert configured dp sizes into pixels.
        /// </summary>
        readonly float density;

        /// <summary>
        /// Raised by BasketClick with the product and row index of the tapped price button.
        /// </summary>
        public delegate void vBasketClick(Product product, int position);
        public event vBasketClick OnBasketClick;

        public delegate void vnFeedbackClick(Product product, int position);
        /// <summary>
        /// Raised by FeedbackClick with the product and row index of the tapped feedback icon.
        /// </summary>
        public event vnFeedbackClick OnFeedbackClick;

        public ProductListAdapter(Activity context, List<ProductEx> items, bool isHideBasketButtonAndInfo = false, bool isPageGroupVisible = false, bool isShowFeedback = false,
            int imageWidth = -1, int imageHeight = -1)
        {
            this.items = items;
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;
            this.isPageGroupVisible = isPageGroupVisible;
            this.isShowFeedback = isShowFeedback;

            density = context.Resources.DisplayMetrics.Density;
            // Without an explicit image height, the card is the configured photo height plus its
            // top and bottom margins, all in dp and scaled by density. For example, 100 + 8 + 8 at
            // density 2 gives 232 px. An explicit height is already in pixels, so only the margins
            // are scaled and added.
            if (imageHeight == -1)
            {
                cardHeight = (int)((AppConfig.ListItemPhotoHeight + AppConfig.ListItemPhotoMarginTop + AppConfig.ListItemPhotoMarginBottom) * density);
            }
            else
            {
                cardHeight = imageHeight + (int)((AppConfig.ListItemPhotoMarginTop + AppConfig.ListItemPhotoMarginBottom) * density);
            }
            this.isHideBasketButtonAndInfo = isHideBasketButtonAndInfo;

            var external = AppConfig.External;

            isHideBasketButton = external.ButtonProductListToBasketHidden || !external.TabList.Any(t => t == "menu");
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override ProductEx this[int position]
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

        /// <summary>
        /// Returns the adapter's own list, not a copy, so changes made to it show in the list after
        /// NotifyDataSetChanged.
        /// </summary>
        public List<ProductEx> GetSource()
        {
            return items;
        }

        /// <summary>
        /// The first branch runs only for a freshly inflated row and applies everything that
        /// depends on configuration alone. The per-item part runs on every call and must set or
        /// reset each view it touches, because recycled rows keep the state of the item they last
        /// showed.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder holder = null;

            if (convertView == null)
            {
                holder = new ViewHolder();
                convertView = (parent.Context.GetSystemService(Context.LayoutInflaterService) as LayoutInflater).Inflate(Resource.Layout.product_list_item, null);

                holder.vCard = convertView.FindViewById<RelativeLayout>(Resource.Id.vCard);
                holder.lblCategory = convertView.FindViewById<TextView>(Resource.Id.lblCategory);
                holder.imgPhoto = convertView.FindViewById<ImageView>(Resource.Id.imgPhoto);
                holder.vSticker = convertView.FindViewById<LinearLayout>(Resource.Id.vSticker);
                holder.imgSticker = convertView.FindViewById<ImageView>(Resource.Id.imgSticker);
                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, holder.lblName);
                if (AppConfig.ProductTextMaxLines > 0)
                {
                    // The configured line limit is capped at two. Zero or below leaves the
                    // layout's own limit.
                    holder.lblName.SetMaxLines(AppConfig.ProductTextMaxLines > 2 ? 2 : AppConfig.ProductTextMaxLines);
                }

                holder.lblDescription = convertView.FindViewById<TextView>(Resource.Id.lblDescription);
                holder.lblDescription.SetTextColor(AppColor.DescriptionText);
                holder.lblWeight = convertView.FindViewById<TextView>(Resource.Id.lblWeight);
                holder.lblIsSelfServiceOnly = convertView.FindViewById<TextView>(Resource.Id.lblIsSelfServiceOnly);
                holder.lblIsSelfServiceOnly.Text = "С собой".ToUpper();
                Util.SetTextFontBold(holder.lblIsSelfServiceOnly);
                holder.btnPrice = convertView.FindViewById<Button>(Resource.Id.btnPrice);
                // Removing before adding keeps a single BasketClick subscription on the button.
                holder.btnPrice.Click -= new EventHandler(BasketClick);
                holder.btnPrice.Click += new EventHandler(BasketClick);
                holder.lblUnavailable = convertView.FindViewById<TextView>(Resource.Id.lblUnavailable);
                Extension.SetText(holder.lblUnavailable, "Нет в наличии".ToUpper());
                Util.SetTextFontBold(holder.lblUnavailable);
                holder.imgFeedback = convertView.FindViewById<ImageView>(Resource.Id.imgFeedback);
                // The icon's visibility and handler depend only on the constructor flag, so they
                // are set once here. Per item, the icon is only hidden for unavailable products.
                holder.imgFeedback.SetVisible(isShowFeedback, true);
                if (isShowFeedback)
                {
                    holder.imgFeedback.Click -= new EventHandler(FeedbackClick);
                    holder.imgFeedback.Click += new EventHandler(FeedbackClick);
                }

                // Карточка подвала по категории
                holder.lblSelector = convertView.FindViewById<TextView>(Resource.Id.lblSelector);
                holder.vCardFooterByCategory = convertView.FindViewById<LinearLayout>(Resource.Id.vCardFooterByCategory);
                holder.lblFooterTitle = convertView.FindViewById<TextView>(Resource.Id.lblFooterTitle);
                holder.lblFooterKkalTitle = convertView.FindViewById<TextView>(Resource.Id.lblFooterKkalTitle);
                holder.lblFooterKkal = convertView.FindViewById<TextView>(Resource.Id.lblFooterKkal);
                holder.lblFooterBelkiTitle = convertView.FindViewById<TextView>(Resource.Id.lblFooterBelkiTitle);
                holder.lblFooterBelki = convertView.FindViewById<TextView>(Resource.Id.lblFooterBelki);
                holder.lblFooterJiryTitle = convertView.FindViewById<TextView>(Resource.Id.lblFooterJiryTitle);
                holder.lblFooterJiry = convertView.FindViewById<TextView>(Resource.Id.lblFooterJiry);
                holder.lblFooterUglevodyTitle = convertView.FindViewById<TextView>(Resource.Id.lblFooterUglevodyTitle);
                holder.lblFooterUglevody = convertView.FindViewById<TextView>(Resource.Id.lblFooterUglevody);

                holder.vPaddingBottom = convertView.FindViewById<TextView>(Resource.Id.vPaddingBottom);
                holder.separator = convertView.FindViewById<TextView>(Resource.Id.separator);

                Util.SetTextFont(AppConfig.ProductTextFont, AppConfig.ProductCategoryTextBold, holder.lblCategory);
                Util.SetTextFont(AppConfig.PriceTextBold, holder.btnPrice);
                Util.SetTextFont(AppConfig.WeightTextBold, holder.lblWeight);
                Util.SetTextFont(holder.lblDescription);
                Util.SetTextFont(holder.lblFooterTitle, holder.lblFooterKkalTitle, holder.lblFooterKkal, holder.lblFooterBelkiTitle, holder.lblFooterBelki,
                    holder.lblFooterJiryTitle, holder.lblFooterJiry, holder.lblFooterUglevodyTitle, holder.lblFooterUglevody);

                // Full-width photo mode sizes the photo to imageWidth by imageHeight with no
                // margins. It hides the name, description, availability, weight and take-away
                // labels and the feedback icon on the new row, though per-item binding below may
                // show some of them again.
                if (AppConfig.ListItemPhotoWidthFullScreen)
                {
                    var layoutParams = new RelativeLayout.LayoutParams(imageWidth, imageHeight);
                    layoutParams.SetMargins(0, 0, 0, 0);
                    holder.imgPhoto.LayoutParameters = layoutParams;
                    holder.lblName.SetHidden(true);
                    holder.lblDescription.SetHidden(true);
                    holder.btnPrice.SetHidden(false);
                    holder.lblUnavailable.SetHidden(true);
                    holder.lblWeight.SetHidden(true);
                    holder.lblIsSelfServiceOnly.SetHidden(true);
                    holder.imgFeedback.SetHidden(true);
                }
                else
                { 
                    // When the price button is shown, a disabled one (isHideBasketButton) gets the
                    // price text color and reduced padding.
                    holder.btnPrice.SetVisible(!isHideBasketButtonAndInfo, false);
                    if (holder.btnPrice.IsVisible())
                    {
                        holder.btnPrice.SetEnabled(!isHideBasketButton);
                        if (isHideBasketButton)
                        {
                            holder.btnPrice.SetTextColor(AppColor.Price);
                        }

                        // Enabled buttons get the configured cell padding plus 5 dp. Disabled ones
                        // get no horizontal padding and 10 dp vertically. With configured paddings
                        // of 10 dp at density 2, that is 30 by 30 px versus 0 by 20 px.
                        int buttonHorizontalPadding = (int)(holder.btnPrice.IsEnabled() ? (AppConfig.ButtonListCellHorizontalPadding + 5) * density : 0);
                        int buttonVerticalPadding = (int)(holder.btnPrice.IsEnabled() ? (AppConfig.ButtonListCellVerticalPadding + 5) * density : 10 * density);
                        if (!holder.btnPrice.IsEnabled())
                        {
                            // A disabled button's minimum width shrinks by the horizontal padding
                            // it lost. For example, a 200 px minimum with 10 dp padding at density
                            // 2 becomes 200 - 30 = 170 px.
                            var width = (int)(holder.btnPrice.MinWidth - (AppConfig.ButtonListCellHorizontalPadding + 5) * density);
                            holder.btnPrice.SetMinWidth(width);
                            holder.btnPrice.SetMinimumWidth(width);
                        }
                        holder.btnPrice.SetPadding(buttonHorizontalPadding, buttonVerticalPadding, buttonHorizontalPadding, buttonVerticalPadding);
                        holder.lblWeight.SetVisible(AppConfig.WeightVisible, true);
                    }
                    else
                    {
                        // Without a price button, the availability, weight and take-away labels
                        // are hidden as well.
                        holder.lblUnavailable.SetHidden(true);
                        holder.lblWeight.SetHidden(true);
                        holder.lblIsSelfServiceOnly.SetHidden(true);
                    }
                }

                var stickerLayoutParams = (RelativeLayout.LayoutParams)holder.vSticker.LayoutParameters;
                // Only the exact string "right" aligns the sticker to the photo's right edge. Any
                // other value removes that rule.
                if (AppConfig.ListItemStickerHorizontalAlign == "right")
                {
                    stickerLayoutParams.AddRule(LayoutRules.AlignRight, holder.imgPhoto.Id);
                }
                else
                {
                    stickerLayoutParams.RemoveRule(LayoutRules.AlignRight);
                }
                holder.vSticker.LayoutParameters = stickerLayoutParams;

                // Card and selector overlay both take the fixed cardHeight, so every product card
                // has the same height.
                holder.vCard.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, cardHeight);
                holder.lblSelector.LayoutParameters = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, cardHeight);

                holder.lblSelector.RequestLayout();
                holder.imgPhoto.RequestLayout();
                holder.vCard.RequestLayout();
                holder.lblSelector.RequestLayout();

                // холдер в тег
                convertView.Tag = holder;
            }
            else
            {
                // A recycled row already carries its holder in Tag, set when it was inflated.
                holder = (ViewHolder)convertView.Tag;
            }

            var item = items[position];
            // Footer rows swap the product card for the nutrition footer and return early, so none
            // of the product code below runs for them.
            if (item.Kind == ProductEx.ItemType.FooterByCategory)
            {
                holder.vCard.SetHidden(true);
                holder.lblCategory.SetHidden(true);
                holder.vCardFooterByCategory.SetVisible(true, true);

                // Footer fonts and colors are reapplied on every bind, not at inflation.
                Util.SetTextFontBold(AppConfig.FontSizeSmall, holder.lblFooterTitle);
                Util.SetTextFont(AppConfig.FontSizeMedium, holder.lblFooterKkal, holder.lblFooterBelki, holder.lblFooterJiry, holder.lblFooterUglevody);
                Util.SetTextFont(AppConfig.FontSizeButtonListCell, holder.lblFooterKkalTitle, holder.lblFooterBelkiTitle, holder.lblFooterJiryTitle, holder.lblFooterUglevodyTitle);
                Util.SetTextColor(AppColor.ProductListFooterByCategoryFoodText,
                    holder.lblFooterTitle, holder.lblFooterKkal, holder.lblFooterKkalTitle, holder.lblFooterBelki, holder.lblFooterBelkiTitle,
                    holder.lblFooterJiry, holder.lblFooterJiryTitle, holder.lblFooterUglevody, holder.lblFooterUglevodyTitle);

                Extension.SetText(holder.lblFooterTitle, "За день");
                Extension.SetText(holder.lblFooterKkalTitle, "кКал");
                Extension.SetText(holder.lblFooterBelkiTitle, "Белки");
                Extension.SetText(holder.lblFooterJiryTitle, "Жиры");
                Extension.SetText(holder.lblFooterUglevodyTitle, "Углеводы");
                // Zero shows "-". Other amounts are rounded to one decimal, a trailing zero and
                // separator are stripped, and any comma becomes a point. For example, 12.46 gives
                // "12.5", and 10.0 under a comma culture goes "10,0" -> "10," -> "10".
                Extension.SetText(holder.lblFooterKkal, item.Product.EnergyFullAmount.Equals(decimal.Zero) ? "-" : item.Product.EnergyFullAmount.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                Extension.SetText(holder.lblFooterBelki, item.Product.FiberFullAmount.Equals(decimal.Zero) ? "-" : item.Product.FiberFullAmount.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                Extension.SetText(holder.lblFooterJiry, item.Product.FatFullAmount.Equals(decimal.Zero) ? "-" : item.Product.FatFullAmount.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));
                Extension.SetText(holder.lblFooterUglevody, item.Product.CarbohydrateFullAmount.Equals(decimal.Zero) ? "-" : item.Product.CarbohydrateFullAmount.ToString("0.0").TrimEnd('0').TrimEnd(',').TrimEnd('.').Replace(',', '.'));

                // Footers never show a separator but still get the bottom padding when they are
                // the last row.
                holder.separator.SetHidden(true);
                holder.vPaddingBottom.SetVisible(position == (items.Count - 1), true);
                return convertView;
            }

            // Restores the card and hides the footer, undoing what a footer bind may have left on
            // a recycled row.
            holder.vCard.Visibility = ViewStates.Visible;
            holder.vCardFooterByCategory.Visibility = ViewStates.Gone;
            holder.vCard.SetIdentity(item.Product.Key);
            // BasketClick reads this row index back to find the product.
            holder.btnPrice.Tag = position;
            // Products with a modifier switcher or OpenCardBeforeBasket get the choose caption
            // instead of the add-to-basket caption.
            Extension.SetText(holder.btnPrice, item.Product.WithModifierSwitcher || item.Product.OpenCardBeforeBasket ? "Выбрать".ToUpper() : "В корзину".ToUpper());
            // Unavailable products are dimmed to 70% opacity and show the out-of-stock label.
            holder.vCard.Alpha = item.Product.Unavailable ? 0.7f : 1.0f;
            holder.lblUnavailable.SetVisible(item.Product.Unavailable, true);

            if (isShowFeedback)
            {
                holder.imgFeedback.SetVisible(!item.Product.Unavailable, false);
                holder.imgFeedback.Tag = position;
            }
            // The selector overlay is shown only while the out-of-stock label is not.
            holder.lblSelector.SetVisible(!holder.lblUnavailable.IsVisible(), true);

            holder = (ViewHolder)convertView.Tag;
            holder.imgPhoto.Tag = item.Product.Name;
            // A photo is loaded only when its file exists locally. Otherwise the default product
            // drawable is shown, switched to FitCenter where center crop would otherwise apply.
            if (item.Product.IsImageExist)
            {
                var fileNamePhoto = DatabaseHelper.GetPhotoFileName(item.Product.Id, item.Product.ImageId, 0);
                if (DatabaseHelper.CheckPhoto(fileNamePhoto))
                {
                    // Passes the adapter's own size, so -1 values fall back to the dimension
                    // resources inside LoadImage.
                    LoadImage(holder.imgPhoto, fileNamePhoto, imageWidth, imageHeight);
                }
                else
                {
                    if (AppConfig.ListItemPhotoCenterCrop)
                    {
                        holder.imgPhoto.SetScaleType(ImageView.ScaleType.FitCenter);
                    }
                    holder.imgPhoto.SetImageResource(Resource.Drawable.product_item_default);
                }
            }
            else
            {
                holder.imgPhoto.SetScaleType(ImageView.ScaleType.FitCenter);
                holder.imgPhoto.SetImageResource(Resource.Drawable.product_item_default);
            }

            holder.imgSticker.SetVisible(item.Product.IsStickerImageExist, true);
            if (item.Product.IsStickerImageExist)
            {
                var fileNameSticker = DatabaseHelper.GetPhotoFileName("stickerList", item.Product.StickerImageId, 0);
                if (DatabaseHelper.CheckPhoto(fileNameSticker))
                {
                    LoadSticker(holder.imgSticker, fileNameSticker);
                }
                else
                {
                    // Cancelling stops a sticker requested for this view's previous item from
                    // arriving after the image is cleared.
                    Picasso.Get().CancelRequest(holder.imgSticker);
                    holder.imgSticker.SetImageDrawable(null);
                }

            }

            holder.lblName.Text = AppConfig.ProductTextUpper ? item.Product.Name?.ToUpper() : item.Product.Name;
            if (!string.IsNullOrEmpty(item.Product.Description))
            {
                holder.lblDescription.Visibility = ViewStates.Visible;
                holder.lblDescription.EllipsizedText(item.Product.Description);
            }
            else
                holder.lblDescription.Visibility = ViewStates.Gone;

            // The category caption appears only on the first item of a group. Center alignment
            // comes from ProductCategoryAlignHorizontal, while right or left comes from
            // ListItemCaptionTextAlign.
            if (item.IsFirstInGroup)
            {
                holder.lblCategory.Visibility = ViewStates.Visible;
                holder.lblCategory.Text = item.Product.ParentGroupName;
                if (AppConfig.CategoryTextUpper)
                {
                    holder.lblCategory.Text = holder.lblCategory.Text?.ToUpper();
                }

                if (AppConfig.ProductCategoryAlignHorizontal.ToLower() == "center")
                {
                    holder.lblCategory.Gravity = GravityFlags.CenterHorizontal;
                }
                else if (AppConfig.ListItemCaptionTextAlign.ToLower() == "right")
                {
                    holder.lblCategory.Gravity = GravityFlags.Right;
                }
                else
                    holder.lblCategory.Gravity = GravityFlags.Left;
            }
            else
                holder.lblCategory.Visibility = ViewStates.Gone;

            if (!isHideBasketButtonAndInfo)
            {
                holder.btnPrice.SetVisible(!item.Product.Unavailable, false);
                // The shown price is the base price plus the default modifiers, times WeightScale;
                // for example, (300 + 50) * 1 = 350. A prefix is added for price-modifier products
                // unless the configuration turns it off.
                var priceStr = UtilShared.ToCurrencyStr((item.Product.PriceByTerminalCalc + item.Product.ModifierDefaultSumByTerminalCalc) * item.Product.WeightScale, true);
                Extension.SetText(holder.btnPrice, (item.Product.IsPriceModifier && !AppConfig.ProductPricePrefixHidden ? "от " : string.Empty) + priceStr);

                holder.lblIsSelfServiceOnly.SetVisible(item.Product.IsSelfServiceOnly, true);
                // Weight is hidden when the take-away label shows, when there is no weight text,
                // or when the text starts with "0 ", as in "0 g". Otherwise it follows the weight
                // configuration and the product's WeightHidden flag.
                if (holder.lblIsSelfServiceOnly.IsVisible() || string.IsNullOrEmpty(item.Product.WeightWithModifier) ||
                    (item.Product.WeightWithModifier.Length >= 2 &&
                        item.Product.WeightWithModifier[0] == '0' && item.Product.WeightWithModifier[1] == ' '))
                {
                    holder.lblWeight.SetHidden(true);
                }
                else
                {
                    holder.lblWeight.SetVisible(AppConfig.WeightVisible && !item.Product.WeightHidden, true);
                    holder.lblWeight.Text = item.Product.WeightWithModifier;
                }
            }

            // Separators appear only between items of the same group and never above the first
            // row. Only the last row gets the bottom padding.
            holder.separator.SetVisible(AppConfig.ListItemSeparatorShow && !item.IsFirstInGroup && position > 0, true);

            holder.vPaddingBottom.SetVisible(position == (items.Count - 1), true);

            return convertView;
        }

        #endregion Override

        /// <summary>
        /// Maps ListItemPhotoRoundType to the matching rounded placeholder drawable. Any other
        /// value, null included, gets product_item_round_empty.
        /// </summary>
        public static int GetListPhotoEmptyDrawable()
        {
            switch (AppConfig.ListItemPhotoRoundType)
            {
                case "left":
                    return Resource.Drawable.product_item_round_empty_left;

                case "right":
                    return Resource.Drawable.product_item_round_empty_right;

                case "top":
                    return Resource.Drawable.product_item_round_empty_top;

                case "bottom":
                    return Resource.Drawable.product_item_round_empty_bottom;

                default:
                    return Resource.Drawable.product_item_round_empty;
            }
        }

        /// <summary>
        /// Loads a local photo file through Picasso, resized to width by height pixels, where -1
        /// takes the size from the round image dimension resources. Center-crop configuration picks
        /// CenterCrop over CenterInside and also sets the view's scale type. A positive
        /// ListItemPhotoRound adds a RoundTransform with the configured corner type.
        /// </summary>
        public static void LoadImage(ImageView imageView, string fileName, int width = -1, int height = -1)
        {
            if (imageView == null)
                return;

            if (width == -1)
            {
                width = (int)imageView.Context.Resources.GetDimension(Resource.Dimension.list_item_width_round_image);
            }
            if (height == -1)
            {
                height = (int)imageView.Context.Resources.GetDimension(Resource.Dimension.list_item_height_round_image);
            }

            if (AppConfig.ListItemPhotoCenterCrop)
            {
                imageView.SetScaleType(ImageView.ScaleType.CenterCrop);
            }
            if (AppConfig.ListItemPhotoRound > 0)
            {
                if (AppConfig.ListItemPhotoCenterCrop)
                {
                    Picasso.Get().Load(new Java.IO.File(fileName)).CenterCrop().Resize(width, height).Transform(new RoundTransform(AppConfig.ListItemPhotoRound, AppConfig.ListItemPhotoRoundType)).Into(imageView);
                }
                else
                {
                    Picasso.Get().Load(new Java.IO.File(fileName)).CenterInside().Resize(width, height).Transform(new RoundTransform(AppConfig.ListItemPhotoRound, AppConfig.ListItemPhotoRoundType)).Into(imageView);
                }
            }
            else
            {
                if (AppConfig.ListItemPhotoCenterCrop)
                {
                    Picasso.Get().Load(new Java.IO.File(fileName)).CenterCrop().Resize(width, height).Into(imageView);
                }
                else
                {
                    Picasso.Get().Load(new Java.IO.File(fileName)).CenterInside().Resize(width, height).Into(imageView);
                }
            }
        }

        /// <summary>
        /// Does nothing for a null view or one without a parent. Stickers are always center-cropped
        /// to 60 by 60 pixels.
        /// </summary>
        public static void LoadSticker(ImageView imageView, string fileName)
        {
            if (imageView?.Parent == null)
                return;

            Picasso.Get().Load(new Java.IO.File(fileName)).CenterCrop().Resize(60, 60).Into(imageView);
        }

        // клик по кнопке корзина
        private void BasketClick(object sender, EventArgs e)
        {
            // Reads the row index from the Tag of a Button or LinearLayout sender. Any other
            // sender leaves -1, and no event is raised.
            var position = -1;
            if (sender is Button btn)
            {
                position = Convert.ToInt16(btn.Tag);
            }
            else if (sender is LinearLayout lay)
            {
                position = Convert.ToInt16(lay.Tag);
            }
            if (position == -1)
                return;

            var item = items[position];

            OnBasketClick?.Invoke(item.Product, position);
        }

        /// <summary>
        /// Halves the button's layout width from its current width and changes its text to "+1".
        /// </summary>
        private void end(Button button)
        {
            button.LayoutParameters.Width = Convert.ToInt32(button.Width * 0.5);
            button.RequestLayout();
            button.Text = "+1";
        }

        /// <summary>
        /// Expects an ImageView sender whose Tag holds the row index set during binding.
        /// </summary>
        private void FeedbackClick(object sender, EventArgs e)
        {
            var position = -1;
            position = Convert.ToInt16(((ImageView)sender).Tag);
            if (position == -1)
                return;

            var item = items[position];

            OnFeedbackClick?.Invoke(item.Product, position);
        }

        /// <summary>
        /// Derives from Java.Lang.Object so it can be stored in a view's Tag. It caches the row's
        /// child views, so FindViewById runs only when a row is inflated.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public RelativeLayout vCard;
            public TextView lblCategory;
            public ImageView imgPhoto;
            public LinearLayout vSticker;
            public ImageView imgSticker;
            public TextView lblName;
            public TextView lblDescription;
            public TextView lblWeight;
            public TextView lblIsSelfServiceOnly;
            public Button btnPrice;
            public TextView lblUnavailable;
            public ImageView imgFeedback;
            // Карточка подвала по категории
            public LinearLayout vCardFooterByCategory;
            public TextView lblFooterTitle;
            public TextView lblFooterKkalTitle;
            public TextView lblFooterKkal;
            public TextView lblFooterBelkiTitle;
            public TextView lblFooterBelki;
            public TextView lblFooterJiryTitle;
            public TextView lblFooterJiry;
            public TextView lblFooterUglevodyTitle;
            public TextView lblFooterUglevody;

            public TextView lblSelector;
            public TextView vPaddingBottom;
            public TextView separator;
        }
    }
}
