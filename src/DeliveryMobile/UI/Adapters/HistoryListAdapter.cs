/*
 * Binds a list of History records to rows built from the ListItemHistory layout, caching each
 * row's child views in a ViewHolder kept in the row's Tag so they are looked up only once per
 * inflated row. GetView picks one of two row shapes. Footer rows show only the days left and the
 * repeat button. Other rows fill name, date, description, address, sum and status. The static
 * ChangeStatus sets the status labels and accepts null for any label, so other screens can call it
 * with their own views. A tap on repeat finds its row through the position stored in the button's
 * Tag and raises OnOrderRepeatClick with that item.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения списка заказов (история)
    public class HistoryListAdapter : BaseAdapter<History>
    {
        /// <summary>
        /// Holds the child views of one inflated row. It derives from Java.Lang.Object so it can be
        /// stored in View.Tag and taken back when the row is recycled.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public LinearLayout vOrder;
            public TextView lblName;
            public TextView lblDate;
            public TextView lblDescription;
            public TextView lblAddress;
            public TextView lblSum;
            public TextView lblFinalStatus;
            public TextView lblStatus;
            public TextView lblRefreshStatus;
            public TextView lblFooter;
            public Button btnRepeat;
            public TextView separator;
            public TextView vPaddingBottom;
        }

        public delegate void eOrderRepeatClick(History history);
        /// <summary>
        /// Raised with the History of the row whose repeat button was tapped. With no subscriber
        /// the tap does nothing.
        /// </summary>
        public event eOrderRepeatClick OnOrderRepeatClick;

        private readonly List<History> items;
        private readonly Activity context;
        private readonly ConfigExternal configExternal;

        public HistoryListAdapter(Activity context, List<History> items)
        {
            this.context = context;
            // A null list becomes an empty one, so Count and the indexer never touch null. A
            // non-null list is kept as the same instance, so later changes to it appear after
            // NotifyDataSetChanged.
            this.items = items ?? new List<History>();
            // Read once here. IsRepeatVisible treats a null config as "hide the button".
            this.configExternal = AppConfig.External;
        }

        #region Override

        /// <summary>
        /// The id is the position, so it is not stable when items are inserted or removed.
        /// </summary>
        public override long GetItemId(int position)
        {
            return position;
        }

        public override History this[int position]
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

            // Only a freshly inflated row gets lookups, fonts, colors and the click handler. A
            // recycled row reuses the holder from its Tag and is only refilled below.
            if (convertView == null)
            {
                convertView = context.LayoutInflater.Inflate(Resource.Layout.ListItemHistory, null);

                holder = new ViewHolder();
                holder.vOrder = convertView.FindViewById<LinearLayout>(Resource.Id.vOrder);
                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                holder.lblDate = convertView.FindViewById<TextView>(Resource.Id.lblDate);
                holder.lblDescription = convertView.FindViewById<TextView>(Resource.Id.lblDescription);
                holder.lblAddress = convertView.FindViewById<TextView>(Resource.Id.lblAddress);
                holder.lblSum = convertView.FindViewById<TextView>(Resource.Id.lblSum);
                holder.lblFinalStatus = convertView.FindViewById<TextView>(Resource.Id.lblFinalStatus);
                holder.lblStatus = convertView.FindViewById<TextView>(Resource.Id.lblStatus);
                holder.lblRefreshStatus = convertView.FindViewById<TextView>(Resource.Id.lblRefreshStatus);
                holder.lblFooter = convertView.FindViewById<TextView>(Resource.Id.lblFooter);
                holder.btnRepeat = convertView.FindViewById<Button>(Resource.Id.btnRepeat);
                holder.separator = convertView.FindViewById<TextView>(Resource.Id.separator);
                holder.vPaddingBottom = convertView.FindViewById<TextView>(Resource.Id.vPaddingBottom);

                Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, holder.lblName);
                Util.SetTextFont(holder.lblDate, holder.lblDescription, holder.lblAddress, holder.lblRefreshStatus, holder.lblFooter, holder.btnRepeat);
                Util.SetTextFontBold(holder.lblSum, holder.lblStatus, holder.lblFinalStatus);
                Util.SetTextColor(AppColor.DescriptionText, holder.lblDate, holder.lblDescription, holder.lblAddress, holder.lblRefreshStatus);
                Util.SetTextColor(AppColor.Price, holder.lblSum);

                holder.btnRepeat.SetText("Повторить".ToUpper());
                // Removing before adding keeps exactly one subscription on the button. The same
                // handler serves every row, because the position comes from the Tag, not from the
                // handler.
                holder.btnRepeat.Click -= btnRepeat_Click;
                holder.btnRepeat.Click += btnRepeat_Click;

                // холдер в тег
                convertView.Tag = holder;
            }
            else
            {
                holder = (ViewHolder)convertView.Tag;
            }

            var item = items[position];
            // Rewritten on every bind because a recycled row can now show another position.
            // btnRepeat_Click reads this value.
            holder.btnRepeat.Tag = position;

            // With three items the separator shows on positions 1 and 2, and the bottom padding
            // only on position 2.
            holder.separator.SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);
            holder.vPaddingBottom.SetVisible(position == items.Count - 1, true);

            // A footer row returns early with the order block hidden. The order fields keep
            // whatever a previous bind put there, but they are not visible.
            if (item.Kind == History.HistoryKind.Footer)
            {
                // подвал программы питания: срок действия и повтор программы
                holder.vOrder.SetHidden(true);
                holder.lblFooter.SetVisible(true);

                // Only dates count, not the time of day. Delivery on day D with OrderDuration 14,
                // viewed on D+10, gives 4 days left. From D+14 on, days is 0 or less and the
                // finished text is shown.
                int days = (item.DateDelivery.Date.AddDays(item.OrderDuration) - DateTime.Now.Date).Days;
                holder.lblFooter.SetText(days > 0 ? UtilShared.ToFormat("До завершения программы осталось {0} дн.", days.ToString()) : "Программа завершена");
                holder.btnRepeat.SetVisible(IsRepeatVisible(item), true);

                return convertView;
            }

            holder.vOrder.SetVisible(true);
            holder.lblFooter.SetHidden(true);

            // Local orders get the new-order title whatever their number. Otherwise an empty
            // Number gives the no-number title, and any other case shows Name.
            holder.lblName.SetText(item.IsLocal ? "Новый заказ" : (UtilShared.IsNull(item.Number) ? "Без номера" : item.Name));
            holder.lblDate.SetText(item.DateCreateStr);
            holder.lblDescription.SetVisible(UtilShared.IsNotNull(item.OrderItemString), true);
            holder.lblDescription.SetText(item.OrderItemString);

            string address = null;
            // Any exception from these property reads is swallowed and leaves the address null,
            // which hides the label.
            try
            {
                address = item.IsSelfService ? item.TerminalName : item.AddressName;
            }
            catch
            {
                address = null;
            }
            // Strips spaces and commas from both ends, so ", Main St 5, " becomes "Main St 5". An
            // address made only of those characters becomes empty and is hidden.
            address = address?.Trim(' ', ',');
            holder.lblAddress.SetVisible(UtilShared.IsNotNull(address), true);
            holder.lblAddress.SetText(address);

            holder.lblSum.SetText(UtilShared.ToCurrencyStr(item.SumWithDiscount, true));

            ChangeStatus(holder.lblFinalStatus, holder.lblStatus, holder.lblRefreshStatus, item);

            // в программах питания повтор доступен из подвала
            holder.btnRepeat.SetVisible(AppConfig.AppType != "befit" && !item.IsChildOrder && IsRepeatVisible(item), true);

            return convertView;
        }

        #endregion Override

        // Установка статуса заказа в строке списка
        public static void ChangeStatus(TextView lblFinalStatus, TextView lblStatus, TextView lblRefreshStatus, History history)
        {
            // A null history leaves all three labels as they were.
            if (history == null)
            {
                return;
            }

            // A non-empty Status from the record wins. Otherwise the text is derived from the
            // state and the self-service flag.
            var status = UtilShared.IsNotNull(history.Status) ? history.Status : History.GetStatus(history.State, history.IsSelfService);

            // выполненные и отмененные заказы больше не обновляются
            bool isFinal = history.State == ApiDeliveryWorker.State.Completed || history.State == ApiDeliveryWorker.State.Canceled;

            // Exactly one of the final and live labels is visible. Both get the same text and
            // color, so the layout can style finished orders apart from live ones.
            lblFinalStatus?.SetVisible(isFinal, true);
            lblFinalStatus?.SetText(status);
            lblFinalStatus?.SetTextColor(HistoryForm.GetColor(history.State));

            lblStatus?.SetVisible(!isFinal, true);
            lblStatus?.SetText(status);
            lblStatus?.SetTextColor(HistoryForm.GetColor(history.State));

            // заказ еще не получен сервером
            lblRefreshStatus?.SetVisible(!isFinal && history.IsLocal, true);
            lblRefreshStatus?.SetText("Ждет отправки");
        }

        private bool IsRepeatVisible(History history)
        {
            // Shown only when a config exists, does not hide the button, does not require an order
            // type, and either allows repeat for any state or the order is Completed.
            return configExternal != null && !configExternal.HistoryOrderRepeatButtonHidden && !configExternal.OrderTypeRequired &&
                (!configExternal.HistoryOrderRepeatButtonOnlyClosed || history.State == ApiDeliveryWorker.State.Completed);
        }

        private void btnRepeat_Click(object sender, EventArgs e)
        {
            // The Tag is the position set in GetView. It is parsed through ToString, and the
            // bounds check skips the tap if the list shrank after the row was bound.
            var tag = (sender as View)?.Tag;
            if (tag == null)
            {
                return;
            }

            var position = Convert.ToInt32(tag.ToString());
            if (position < 0 || position >= items.Count)
            {
                return;
            }

            OnOrderRepeatClick?.Invoke(items[position]);
        }
    }
}
