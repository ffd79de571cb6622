/*
 * Binds a list of Message records to list rows. Each newly inflated row gets a ViewHolder stored
 * in its Tag, and recycled rows reuse it. The list is kept by reference, so changes to it show
 * only after NotifyDataSetChanged, and MessageListForm builds a new adapter for each tab switch.
 */
using Android.App;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace DeliveryMobile
{
    public class MessageListAdapter : BaseAdapter<Message>
    {
        private readonly List<Message> items;
        private readonly Activity context;

        public MessageListAdapter(Activity context, List<Message> items)
        {
            this.context = context;
            this.items = items;
        }

        /// <summary>
        /// Row ids are just positions, so they change whenever the list is filtered or items are
        /// removed.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override Message this[int position]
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
            ViewHolder holder = null;
            Message message = items[position];

            // convertView is null only when the ListView has no row to recycle, so inflation, view
            // lookups and font setup run once per created row, not per bind.
            if (convertView == null)
            {
                convertView = context.LayoutInflater.Inflate(Resource.Layout.record_list_item, null);
                holder = new ViewHolder();
                holder.lblDate = convertView.FindViewById<TextView>(Resource.Id.lblDate);
                holder.lblTitle = convertView.FindViewById<TextView>(Resource.Id.lblTitle);
                holder.lblBody = convertView.FindViewById<TextView>(Resource.Id.lblBody);
                holder.separator = convertView.FindViewById<TextView>(Resource.Id.separator);
                holder.vPaddingBottom = convertView.FindViewById<TextView>(Resource.Id.vPaddingBottom);

                Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, holder.lblTitle);
                Util.SetTextFont(holder.lblDate, holder.lblBody);

                convertView.Tag = holder;
            }
            else
            {
                holder = (ViewHolder)convertView.Tag;
            }

            // Shows the date as day.month.year with a 24-hour time including seconds.
            holder.lblDate.Text = message.Date.ToString("dd.MM.yyyy HH:mm:ss");
            holder.lblTitle.Text = message.Title;
            holder.lblBody.Text = message.Body;

            // Bottom padding shows only on the last row and the separator on every row after the
            // first. With three items, padding is on position 2 and separators on positions 1 and
            // 2.
            holder.vPaddingBottom.SetVisible(position == items.Count - 1);
            holder.separator.SetVisible(AppConfig.ListItemSeparatorShow && position > 0);

            return convertView;
        }

        /// <summary>
        /// Derives from Java.Lang.Object because View.Tag only stores Java objects.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public TextView lblDate;
            public TextView lblTitle;
            public TextView lblBody;
            public TextView separator;
            public TextView vPaddingBottom;
        }
    }
}
