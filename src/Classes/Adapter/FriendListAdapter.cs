/*
 * Shows a list of MarketingAction items as fixed-height cards with a photo, a date range, a name
 * and an optional description. Each row is inflated once from ListItemActions. Its child views are
 * cached in a ViewHolder kept in the row's Tag, so recycled rows skip the lookups. The constructor
 * computes one card height in pixels that every row shares. GetView binds an item to a row and
 * hands photo loading to the static LoadImage. LoadImage builds a Picasso request whose crop mode
 * and corner rounding come from AppConfig.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Square.Picasso;
using System;
using System.Collections.Generic;
using System.IO;

namespace DeliveryMobile
{
    // адаптер для отображения списка акций

    //==============================================================================================================
    public class ActionListAdapter : BaseAdapter<MarketingAction>
    {
        /// <summary>
        /// Derives from Java.Lang.Object because Android's View.Tag only accepts Java objects, and
        /// the holder is stored there.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public RelativeLayout vCard;
            public ImageView imgPhoto;
            public TextView lblDate;
            public TextView lblName;
            public TextView lblDescription;
            public TextView lblSelector;
            public TextView vPaddingBottom;
            public TextView separator;
        }

        /// <summary>
        /// The caller's list is kept by reference and read on every Count, indexer and GetView
        /// call, so changes to it need NotifyDataSetChanged.
        /// </summary>
        private List<MarketingAction> items;
        private readonly Android.App.Activity context;
        /// <summary>
        /// A value of -1 means "not given". LoadImage then falls back to dimension resources, and
        /// for imageHeight the constructor uses the configured photo height instead.
        /// </summary>
        private readonly int imageWidth;
        private readonly int imageHeight;
        /// <summary>
        /// Card height in pixels, applied to both the card and the selector overlay of every row.
        /// </summary>
        private readonly int cardHeight;

        //==========================================================================================================
        public ActionListAdapter(Android.App.Activity context, List<MarketingAction> items, int imageWidth = -1, int imageHeight = -1)
        {
            this.context = context;
            this.items = items;
            this.imageWidth = imageWidth;
            this.imageHeight = imageHeight;

            // Density converts the dp-based AppConfig sizes into pixels.
            float density = context.Resources.DisplayMetrics.Density;
            if (imageHeight == -1)
            {
                // Photo height and both margins are all in dp here. For example, a height of 100
                // with margins of 8 and 8 at density 2 gives (100+8+8)*2 = 232 px.
                cardHeight = (int)((AppConfig.ListItemPhotoHeight + AppConfig.ListItemPhotoMarginTop + AppConfig.ListItemPhotoMarginBottom) * density);
            }
            else
            {
                // A caller-supplied imageHeight is taken as pixels already, so only the margins
                // are scaled. For example, 300 with margins 8+8 at density 1.5 gives 300+24 = 324
                // px.
                cardHeight = imageHeight + (int)((AppConfig.ListItemPhotoMarginTop + AppConfig.ListItemPhotoMarginBottom) * density);
            }
        }
        //==========================================================================================================
        public override long GetItemId(int position)
        {
            // The position doubles as the id, so ids change when items are inserted or removed.
            return position;
        }
        //==========================================================================================================
        public override MarketingAction this[int position]
        {
            get { return items[position]; }
        }
        //==========================================================================================================
        public override int Count
        {
            get { return items.Count; }
        }
        //==========================================================================================================
        public override void NotifyDataSetChanged()
        {
            base.NotifyDataSetChanged();
        }
        //==========================================================================================================
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ViewHolder vh = null;

            if (convertView == null)
            {
                // Inflating with a null root drops the layout params of the XML root, which is why
                // explicit params are assigned to the card below.
                convertView = context.LayoutInflater.Inflate(Resource.Layout.ListItemActions, null);

                vh = new ViewHolder();

                vh.vCard = convertView.FindViewById<RelativeLayout>(Resource.Id.vCard);
                vh.imgPhoto = convertView.FindViewById<ImageView>(Resource.Id.imgPhoto);
                // The center-crop scale type is set once at creation. The placeholder branch may
                // switch it to FitCenter, and LoadImage switches it back when the view is reused.
                if (AppConfig.ListItemPhotoCenterCrop)
                {
                    vh.imgPhoto.SetScaleType(ImageView.ScaleType.CenterCrop);
                }
                vh.lblDate = convertView.FindViewById<TextView>(Resource.Id.lblDate);
                Util.SetTextFont(vh.lblDate);
                vh.lblDate.SetTextColor(AppColor.DescriptionText);
                vh.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, vh.lblName);
                vh.lblDescription = convertView.FindViewById<TextView>(Resource.Id.lblDescription);
                Util.SetTextFont(vh.lblDescription);
                vh.lblSelector = convertView.FindViewById<TextView>(Resource.Id.lblSelector);
                vh.vPaddingBottom = convertView.FindViewById<TextView>(Resource.Id.vPaddingBottom);
                vh.separator = convertView.FindViewById<TextView>(Resource.Id.separator);

                // The card and the selector overlay get the same cardHeight so the selector covers
                // the whole card.
                vh.vCard.LayoutParameters = new LinearLayout.LayoutParams(
                    LinearLayout.LayoutParams.MatchParent, cardHeight);

                vh.lblSelector.LayoutParameters = new RelativeLayout.LayoutParams(
                    RelativeLayout.LayoutParams.MatchParent, cardHeight);
                vh.lblSelector.RequestLayout(); // без этого не работало

                vh.imgPhoto.RequestLayout(); // без этого не работало
                vh.vCard.RequestLayout();
                vh.lblSelector.RequestLayout();
                // Storing the holder lets a recycled convertView skip the FindViewById calls in
                // the else branch.
                convertView.Tag = vh;
            }
            else
            {
                vh = (ViewHolder)convertView.Tag;
            }
            var item = items[position];
            vh.vCard.Visibility = ViewStates.Visible;

            vh.vCard.SetIdentity(item.Id);

            vh = (ViewHolder)convertView.Tag;

            vh.imgPhoto.Tag = item.Name;

            // There are three photo cases: a stored file is loaded through Picasso, a missing file
            // shows the no_photo placeholder, and an item without an image gets an empty view.
            if (item.IsImageExist)
            {
                var fileName = DatabaseHelper.GetPhotoFileName(item.Id, item.SmallImageId, 0);
                if (DatabaseHelper.CheckPhoto(fileName))
                {
                    var width = imageWidth;
                    var height = imageHeight;

                    LoadImage(vh.imgPhoto, fileName, width, height);
                }
                else
                {
                    if (AppConfig.ListItemPhotoCenterCrop)
                    {
                        // FitCenter keeps the placeholder from being cropped. A later LoadImage on
                        // this recycled view restores CenterCrop.
                        vh.imgPhoto.SetScaleType(ImageView.ScaleType.FitCenter);
                    }
                    vh.imgPhoto.SetImageResource(Resource.Drawable.no_photo);
                }
            }
            else
            {
                // Cancelling the pending Picasso request stops a load started for a previous item
                // from filling this recycled view after it is cleared.
                Picasso.Get().CancelRequest(vh.imgPhoto);
                vh.imgPhoto.SetImageDrawable(null);
            }

            // The label ends up as "from - to" when both bounds exist, or as just the one bound
            // that is set.
            var sDate = string.Empty;

            if (item.PeriodFrom != null)
            {
                sDate += ((DateTime)item.PeriodFrom).ToString("dd.MM.yyyy");
            }

            if (item.PeriodTo != null)
            {
                sDate = (sDate.IsNotNull() ? sDate + " - " : string.Empty) + ((DateTime)item.PeriodTo).ToString("dd.MM.yyyy");
            }

            // The label is hidden when sDate fails IsNotNull, the same check that decides whether
            // the " - " joiner is added.
            vh.lblDate.SetVisible(sDate.IsNotNull());
            vh.lblDate.SetText(sDate);

            // With a description, the name is capped at two lines and the description is shown.
            // Without one, the name alone is ellipsized and the description is collapsed. A null
            // name stays null through ?.ToUpper().
            if (!string.IsNullOrEmpty(item.Description))
            {
                vh.lblName.SetMaxLines(2);
                vh.lblName.SetText(AppConfig.ProductTextUpper ? item.Name?.ToUpper() : item.Name);

                vh.lblDescription.Visibility = ViewStates.Visible;
                vh.lblDescription.EllipsizedText(item.Description);
            }
            else
            {

                vh.lblName.EllipsizedText(AppConfig.ProductTextUpper ? item.Name?.ToUpper() : item.Name);

                vh.lblDescription.Visibility = ViewStates.Gone;
            };

            // Bottom padding appears only on the last row. A separator appears on every row except
            // the first, and only when the config enables separators.
            vh.vPaddingBottom.SetVisible(position == items.Count - 1);
            vh.separator.SetVisible(AppConfig.ListItemSeparatorShow && position > 0);

            return convertView;
        }
        /// <summary>
        /// Loads a local file into imageView with Picasso. A null view returns at once. A width or
        /// height of -1 is replaced by a dimension resource, which GetDimension returns in pixels
        /// and the cast truncates. The remaining four branches differ only in crop mode and
        /// rounding.
        /// </summary>
        public static void LoadImage(ImageView imageView, string fileName, int width = -1, int height = -1)
        {
            if (imageView == null)
            {
                return;
            }

            if (width == -1)
            {
                width = (int)imageView.Context.Resources.GetDimension(Resource.Dimension.size_photo_action_list_width);
            }
            if (height == -1)
            {
                height = (int)imageView.Context.Resources.GetDimension(Resource.Dimension.size_photo_action_list_height);
            }

            // This puts CenterCrop back on a view that an earlier placeholder switched to
            // FitCenter.
            if (AppConfig.ListItemPhotoCenterCrop)
            {
                imageView.SetScaleType(ImageView.ScaleType.CenterCrop);
            }

            // Rounding is added only for a positive radius. Picasso runs the transform after
            // resize and crop, so the corners follow the final bitmap size.
            if (AppConfig.ListItemPhotoRound > 0)
            {
                if (AppConfig.ListItemPhotoCenterCrop)
                {
                    // Picasso requires Resize before CenterCrop or CenterInside, so every chain
                    // sets the target size first.
                    Picasso.Get()
                        .Load(new Java.IO.File(fileName))
                        .CenterCrop()
                        .Resize(width, height)
                        .Transform(new RoundTransform(AppConfig.ListItemPhotoRound, AppConfig.ListItemPhotoRoundType))
                        .Into(imageView);
                }
                else
                {
                    Picasso.Get()
                        .Load(new Java.IO.File(fileName))
                        .CenterInside()
                        .Resize(width, height)
                        .Transform(new RoundTransform(AppConfig.ListItemPhotoRound, AppConfig.ListItemPhotoRoundType))
                        .Into(imageView);
                }
            }
            else
            {
                if (AppConfig.ListItemPhotoCenterCrop)
                {
                    Picasso.Get()
                        .Load(new Java.IO.File(fileName))
                        .CenterCrop()
                        .Resize(width, height)
                        .Into(imageView);
                }
                else
                {
                    Picasso.Get()
                        .Load(new Java.IO.File(fileName))
                        .CenterInside()
                        .Resize(width, height)
                        .Into(imageView);
                }
            }
        }
    }
}
