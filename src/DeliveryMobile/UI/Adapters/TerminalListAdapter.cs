/*
 * Shows pickup points in a list. Each row gives the name, address, opening hours and an
 * availability status, plus the distance when a location is known. GetView inflates a row once and
 * caches its child views in a ViewHolder stored in the row's Tag. Later calls only rebind data
 * from the item at the given position. The status text, its colour and the card's transparency all
 * come from the item's availability flags.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения списка точек самовывоза (терминалов)
    public class TerminalListAdapter : BaseAdapter<DeliveryTerminal>
    {
        /// <summary>
        /// Holds a row's child views so recycled rows skip FindViewById. It derives from
        /// Java.Lang.Object because View.Tag takes a Java object.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public LinearLayout vCard;
            public TextView lblName;
            public TextView lblAddress;
            public TextView lblOpeningHours;
            public TextView lblStatus;
            public TextView lblDistance;
            public TextView separator;
        }

        private readonly List<DeliveryTerminal> items;
        private readonly Activity context;
        /// <summary>
        /// May be null, in which case the distance label is never shown.
        /// </summary>
        private readonly CustomLocationManager locationManager;

        public TerminalListAdapter(Activity context, List<DeliveryTerminal> items, CustomLocationManager locationManager)
        {
            this.context = context;
            // A null list becomes an empty one, so Count is 0 instead of failing.
            this.items = items ?? new List<DeliveryTerminal>();
            this.locationManager = locationManager;
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override DeliveryTerminal this[int position]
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

            // Fonts and colours are applied only when a row is first inflated, since recycled rows
            // keep them.
            if (convertView == null)
            {
                convertView = context.LayoutInflater.Inflate(Resource.Layout.ListItemTerminal, null);

                holder = new ViewHolder();
                holder.vCard = convertView.FindViewById<LinearLayout>(Resource.Id.vCard);
                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                holder.lblAddress = convertView.FindViewById<TextView>(Resource.Id.lblAddress);
                holder.lblOpeningHours = convertView.FindViewById<TextView>(Resource.Id.lblOpeningHours);
                holder.lblStatus = convertView.FindViewById<TextView>(Resource.Id.lblStatus);
                holder.lblDistance = convertView.FindViewById<TextView>(Resource.Id.lblDistance);
                holder.separator = convertView.FindViewById<TextView>(Resource.Id.separator);

                Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, holder.lblName);
                Util.SetTextFont(holder.lblAddress, holder.lblOpeningHours, holder.lblDistance);
                Util.SetTextFontBold(holder.lblStatus);
                Util.SetTextColor(AppColor.DescriptionText, holder.lblAddress, holder.lblOpeningHours, holder.lblDistance);

                // холдер в тег
                convertView.Tag = holder;
            }
            else
            {
                // A recycled row already carries the holder it was given in the first branch.
                holder = (ViewHolder)convertView.Tag;
            }

            var item = items[position];

            // The terminal id is kept as a string in the card's Tag.
            holder.vCard.SetIdentity(item.Id);
            holder.lblName.SetText(item.Name);
            holder.lblAddress.SetVisible(UtilShared.IsNotNull(item.Address), true);
            holder.lblAddress.SetText(item.Address);

            // часы работы: строкой с сервера или на сегодня
            var openingHours = item.OpeningHoursStr;
            if (UtilShared.IsNull(openingHours))
            {
                // This runs only when the server string is empty. A missing or closed day leaves
                // the value empty and the label hidden.
                var day = item.OpeningHour(DateTime.Now);
                if (day != null && !day.Closed)
                {
                    // From and To are formatted as minutes. The hour of To is wrapped with % 24 so
                    // a closing time after midnight reads correctly: From 540, To 1500 gives 09:00
                    // - 01:00.
                    openingHours = day.AllDay ? "Круглосуточно" : $"{day.From / 60:00}:{day.From % 60:00} - {day.To / 60 % 24:00}:{day.To % 60:00}";
                }
            }
            holder.lblOpeningHours.SetVisible(UtilShared.IsNotNull(openingHours), true);
            holder.lblOpeningHours.SetText(openingHours);

            // доступность точки
            bool isAvailable = item.AvailableByOrderType && item.AvailableByProduct && item.AvailableByDistance;
            // The checks run in priority order. A work break wins over being closed by work time,
            // which wins over unavailability by order type, product or distance.
            if (item.IsWorkBreak)
            {
                holder.lblStatus.SetText("Технический перерыв");
                holder.lblStatus.SetTextColor(AppColor.TerminalStatusNotAvailable);
            }
            else if (!item.AvailableByWorkTime)
            {
                holder.lblStatus.SetText("Закрыто сейчаc");
                holder.lblStatus.SetTextColor(AppColor.TerminalStatusUndefined);
            }
            else if (!isAvailable)
            {
                holder.lblStatus.SetText("Недоступно!");
                holder.lblStatus.SetTextColor(AppColor.TerminalStatusNotAvailable);
            }
            // When none of the three cases holds, the label is hidden, so stale text left on a
            // recycled row is not seen.
            holder.lblStatus.SetVisible(item.IsWorkBreak || !item.AvailableByWorkTime || !isAvailable, true);
            // A terminal that is closed by time but otherwise available keeps full opacity. Only
            // unavailable cards and cards on a work break are dimmed to 0.6.
            holder.vCard.Alpha = isAvailable && !item.IsWorkBreak ? 1.0f : 0.6f;

            // расстояние до точки, если известно местоположение
            bool isDistance = locationManager != null && locationManager.IsAvailable && item.Distance != null && UtilShared.IsNotNull(item.DistanceStr);
            // The distance needs an available location manager plus both the numeric distance and
            // its formatted text.
            holder.lblDistance.SetVisible(isDistance, true);
            holder.lblDistance.SetText(item.DistanceStr);

            // No separator is drawn above the first row.
            holder.separator.SetVisible(AppConfig.ListItemSeparatorShow && position > 0, true);

            return convertView;
        }

        #endregion Override
    }
}
