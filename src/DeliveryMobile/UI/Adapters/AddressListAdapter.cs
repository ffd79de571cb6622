/*
 * List adapter for saved delivery addresses. Each row shows the address name and an optional
 * description, both taken from Address methods. Rows reuse convertView when one is offered, but
 * the labels are looked up and fonts and colors reset on every bind.
 */
using System.Collections.Generic;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения списка сохраненных адресов доставки
    public class AddressListAdapter : BaseAdapter<Address>
    {
        private readonly List<Address> items;
        private readonly Activity context;

        public AddressListAdapter(Activity context, List<Address> items)
        {
            this.context = context;
            // A null list is replaced by an empty one, so Count does not fail.
            this.items = items ?? new List<Address>();
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override Address this[int position]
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
            if (view == null)
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.ListItemAddress, null);
            }

            var lblName = view.FindViewById<TextView>(Resource.Id.lblName);
            var lblDescription = view.FindViewById<TextView>(Resource.Id.lblDescription);

            Util.SetTextFont(false, AppConfig.ProductTextFont, lblName);
            Util.SetTextFont(lblDescription);
            Util.SetTextColor(AppColor.DescriptionText, lblDescription);

            lblName.SetText(item.GetNameForList());

            var description = item.GetDescriptionForList();
            // An empty description hides its label and a non-empty one shows it, which also resets
            // a recycled row.
            lblDescription.SetVisible(UtilShared.IsNotNull(description), true);
            lblDescription.SetText(description);

            // The separator appears only above rows after the first, and only when the config
            // enables it.
            view.FindViewById<TextView>(Resource.Id.separator).SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);

            return view;
        }

        #endregion Override
    }
}
