/*
 * Binds a list of Street items to Android list rows by inflating the street row layout and filling
 * its name label. Row ids are simply the positions.
 */
using System.Collections.Generic;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения списка улиц города
    public class StreetListAdapter : BaseAdapter<Street>
    {
        private readonly List<Street> items;
        private readonly Activity context;

        public StreetListAdapter(Activity context, List<Street> items)
        {
            this.context = context;
            // A null list is replaced by an empty one, so Count and the indexer never see null.
            this.items = items ?? new List<Street>();
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Street this[int position]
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
            var item = items[position];
            var view = convertView;
            // Recycled rows are reused as they are. The label lookup below runs on every call
            // because no holder is cached.
            if (view == null)
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.ListItemStreet, null);
            }

            var lblName = view.FindViewById<TextView>(Resource.Id.lblName);
            Util.SetTextFont(lblName);
            lblName.SetText(item.Name);

            // The separator is hidden on the first row (position 0), and a hidden separator takes
            // no space.
            view.FindViewById<TextView>(Resource.Id.separator).SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);

            return view;
        }

        #endregion Override
    }
}
