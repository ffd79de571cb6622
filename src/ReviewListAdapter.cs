/*
 * Binds a list of Review objects to rows of the ReviewListRow layout, showing name, date, a
 * five-star rating and text. GetView reuses a recycled row when the ListView supplies one and
 * otherwise inflates a new one, then sets every field again so nothing from the previous item
 * remains.
 */
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using DeliveryMobile;

namespace DeliveryMobile
{
    public class ReviewListAdapter : BaseAdapter<Review>
    {
        private readonly List<Review> items;
        private readonly Activity context;

        public ReviewListAdapter(Activity context, List<Review> items) : base()
        {
            this.context = context;
            this.items = items;
        }
        /// <summary>
        /// Row ids are just positions, so they do not stay with an item when the list changes.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }
        public override Review this[int position]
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
        /// A row whose convertView is null is inflated without a parent, so its layout parameters
        /// come from the ListView when it is attached.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var item = items[position];
            View view = (convertView ?? context.LayoutInflater.Inflate(Resource.Layout.ReviewListRow, null));
            var itemName = view.FindViewById<TextView>(Resource.Id.itemName);
            var itemDate = view.FindViewById<TextView>(Resource.Id.itemDate);
            var imgRate1 = view.FindViewById<ImageView>(Resource.Id.imgRate1);
            var imgRate2 = view.FindViewById<ImageView>(Resource.Id.imgRate2);
            var imgRate3 = view.FindViewById<ImageView>(Resource.Id.imgRate3);
            var imgRate4 = view.FindViewById<ImageView>(Resource.Id.imgRate4);
            var imgRate5 = view.FindViewById<ImageView>(Resource.Id.imgRate5);
            var itemDescription = view.FindViewById<TextView>(Resource.Id.itemDescription);
            Util.SetTextFont(false, AppConfig.ProductTextFont, itemName);
            Util.SetTextFont(itemDate, itemDescription);
            itemName.Text = item.Name;
            itemDate.Text = item.Date.ToString("dd.MM.yyyy");
            // DateTime.MinValue marks a missing date; Invisible rather than Gone keeps the space,
            // so the row layout does not shift.
            itemDate.Visibility = item.Date == System.DateTime.MinValue ? ViewStates.Invisible : ViewStates.Visible;
            // Stars fill up to the rating: a Rate of 3 selects stars 1 to 3 and leaves 4 and 5
            // plain, and a Rate of 0 or less leaves all five plain.
            imgRate1.SetImageResource(item.Rate < 1 ? Resource.Drawable.ico_star : Resource.Drawable.ico_star_selected);
            imgRate2.SetImageResource(item.Rate < 2 ? Resource.Drawable.ico_star : Resource.Drawable.ico_star_selected);
            imgRate3.SetImageResource(item.Rate < 3 ? Resource.Drawable.ico_star : Resource.Drawable.ico_star_selected);
            imgRate4.SetImageResource(item.Rate < 4 ? Resource.Drawable.ico_star : Resource.Drawable.ico_star_selected);
            imgRate5.SetImageResource(item.Rate < 5 ? Resource.Drawable.ico_star : Resource.Drawable.ico_star_selected);
            itemDescription.Text = item.Text;

            // The shadow line shows only on the last row, and the separator shows on every row
            // except the first when separators are enabled in the config.
            view.FindViewById<TextView>(Resource.Id.lineShadow).SetVisible(position == (items.Count - 1), isClear: true);
            view.FindViewById<TextView>(Resource.Id.lineShopList).SetVisible(AppConfig.ListItemSeparatorShow && position > 0, isClear: true);
            return view;
        }
    }
}
