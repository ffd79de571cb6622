/*
 * Binds a list of News items to rows inflated from list_news_item, using the row index as the id.
 * Each bind fills the name, date and description and resets the photo to the shared empty
 * placeholder. When the item has an image, the small cached file is loaded through
 * ProductListAdapter.LoadImage.
 */
using Android.App;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace DeliveryMobile
{
    public class NewsListAdapter : BaseAdapter<News>
    {
        /// <summary>
        /// Held by reference as passed in, so Count and the indexer read the caller's list
        /// directly.
        /// </summary>
        readonly List<News> items;
        Activity context;

        public NewsListAdapter(Activity context, List<News> items)
        {
            this.context = context;
            this.items = items;
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override News this[int position]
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
        /// Inflates a new row only when convertView is null. Each text, the photo and both
        /// visibilities are rewritten on every call, so a recycled row keeps nothing from its
        /// previous item.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = items[position];
            var view = convertView;
            if (view == null)
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.list_news_item, null);
            }

            var lblName = view.FindViewById<TextView>(Resource.Id.lblName);
            var lblDate = view.FindViewById<TextView>(Resource.Id.lblDate);
            var lblDescription = view.FindViewById<TextView>(Resource.Id.lblDescription);
            var imgPhoto = view.FindViewById<ImageView>(Resource.Id.imgPhoto);

            // Clears any bitmap left from a recycled row before the placeholder background is
            // applied.
            imgPhoto.SetImageBitmap(null);
            imgPhoto.SetBackgroundResource(ProductListAdapter.GetListPhotoEmptyDrawable());
            if (item.IsImageExist)
            {
                // Width and height stay at -1, so LoadImage sizes the request from the list_item
                // dimension resources.
                ProductListAdapter.LoadImage(imgPhoto, DatabaseHelper.GetPhotoFileName("news", item.ImageId.Value, AppSettings.ImageSizeSmall));
            }
            else
            {
                imgPhoto.SetBackgroundResource(ProductListAdapter.GetListPhotoEmptyDrawable());
            }

            Util.SetTextFont(false, AppConfig.ProductTextFont, lblName);
            Util.SetTextFont(lblDate, lblDescription);

            lblName.Text = item.Name;
            lblDate.Text = item.Date;
            lblDescription.Text = item.Description;
            // Only the last row shows the bottom padding. The separator shows on every row but the
            // first, when the configuration allows it.
            view.FindViewById<TextView>(Resource.Id.vPaddingBottom).SetVisible(position == (items.Count - 1), true);
            view.FindViewById<TextView>(Resource.Id.separator).SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);

            return view;
        }

        #endregion Override
    }
}
