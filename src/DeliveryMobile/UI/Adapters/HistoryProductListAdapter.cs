/*
 * Binds a list of Basket lines from an order to rows of the ListItemHistoryProduct layout, showing
 * name, quantity and sum. No view holder is used. Every call looks up the child views and
 * reapplies fonts and colors, on recycled rows as well as new ones.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения блюд в заказе (карточка заказа)
    public class HistoryProductListAdapter : BaseAdapter<Basket>
    {
        private readonly List<Basket> items;
        private readonly Activity context;

        public HistoryProductListAdapter(Activity context, List<Basket> items)
        {
            this.context = context;
            // A null list becomes an empty one, so Count and GetView work on an empty adapter.
            this.items = items ?? new List<Basket>();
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
            var item = items[position];
            var view = convertView;
            if (view == null)
            {
                view = context.LayoutInflater.Inflate(Resource.Layout.ListItemHistoryProduct, null);
            }

            // Looked up on every bind, because nothing is cached in the row's Tag.
            var lblName = view.FindViewById<TextView>(Resource.Id.lblName);
            var lblCount = view.FindViewById<TextView>(Resource.Id.lblCount);
            var lblSum = view.FindViewById<TextView>(Resource.Id.lblSum);

            Util.SetTextFont(lblName, lblCount);
            Util.SetTextFont(AppConfig.PriceTextBold, lblSum);
            Util.SetTextColor(AppColor.Count, lblCount);
            Util.SetTextColor(AppColor.Price, lblSum);

            // A line without a product gets a null name.
            lblName.SetText(item.Product?.Name);

            // если некратный вес, то в поле weight записано количество
            if (item.Product != null && item.Product.Weight > 0)
            {
                // "0.###" keeps at most three decimals and drops trailing zeros, so 1.25 shows
                // "1.25 кг" and 2 shows "2 кг".
                lblCount.SetText($"{item.Product.Weight.ToString("0.###")} кг");
            }
            else
            {
                // Without a positive product weight, including when the product is null, the piece
                // count is shown.
                lblCount.SetText($"{item.Count} шт");
            }

            lblSum.SetText(UtilShared.ToCurrencyStr(item.Sum, true));

            // The separator is drawn above every row except the first.
            view.FindViewById<TextView>(Resource.Id.separator).SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);

            return view;
        }

        #endregion Override
    }
}
