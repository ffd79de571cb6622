/*
 * Binds a list of bonus transactions to Android list rows. GetView inflates a row layout only when
 * the list supplies no recycled view, caches the row's child views in a ViewHolder kept in the
 * view's Tag, and then refills the row from its BonusTransaction: an optional wallet header with
 * income and spending totals, then the entry's name, description, signed and coloured sum, and
 * date. Because rows are reused, each show/hide state is set on every call, not only when it
 * becomes true. The adapter stores the caller's list itself rather than a copy, so changes the
 * caller makes to that list show up after NotifyDataSetChanged.
 */
using System;
using System.Collections.Generic;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// An item with a non-empty WalletName also acts as a group header: its FooterSumInc and
    /// FooterSumDec are shown above the entry itself.
    /// </summary>
    public class BonusTransactionListAdapter : BaseAdapter<BonusTransaction>
    {
        /*
            * Адаптер для вывода списка истории транзакций бонусов
            *
            * items - список записей бонусов которые нужно вывести
            * context - контекст формы где выводится список
        */

        readonly List<BonusTransaction> items;
        /// <summary>
        /// Used only for its LayoutInflater when a new row view has to be created.
        /// </summary>
        readonly Android.App.Activity context;

        public BonusTransactionListAdapter(Android.App.Activity context, List<BonusTransaction> items)
            : base()
        {
            this.context = context;
            this.items = items;
        }

        /*
            * Вернуть идентификатор элемента по индексу
            *
            * position - индекс
            *
            * Возвращает: идентификатор элемента
        */
        public override long GetItemId(int position)
        {
            // The id is just the row index, so it is not stable across changes to the list.
            return position;
        }


        /*
            * Вернуть элемент по индексу
            *
            * position - индекс
            *
            * Возвращает: элемент
        */
        public override BonusTransaction this[int position]
        {
            get { return items[position]; }
        }


        /*
            * Вернуть общее количество элементов
            *
            * Возвращает: общее количество элементов
        */
        public override int Count
        {
            get
            {
                return items.Count;
            }
        }


        /*
            * Уведомить визуальные компоненты о необходимости перезагрузить свои данные
            *
        */
        public override void NotifyDataSetChanged()
        {
            base.NotifyDataSetChanged();
        }


        /*
            * Получить объект элемента списка
            *
            * position - индекс записи
            * convertView - контрол представления элемента
            * parent - родительский элемент
            *
            * Возвращает: объект представления элемента списка
        */
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // holder ends up pointing at the child views of whichever view is returned, new or
            // recycled.
            ViewHolder holder = null;
            BonusTransaction item = items[position];

            if (convertView == null)
            {
                // Inflated with a null root, so the row gets default layout params from the list.
                convertView = context.LayoutInflater.Inflate(Resource.Layout.list_bonus_transaction_item, null);

                holder = new ViewHolder();

                holder.vHeader = convertView.FindViewById<LinearLayout>(Resource.Id.vHeader);
                holder.lblWallet = convertView.FindViewById<TextView>(Resource.Id.lblWallet);
                holder.lblHeaderIncTitle = convertView.FindViewById<TextView>(Resource.Id.lblHeaderIncTitle);
                holder.lblHeaderInc = convertView.FindViewById<TextView>(Resource.Id.lblHeaderInc);
                holder.lblHeaderDecTitle = convertView.FindViewById<TextView>(Resource.Id.lblHeaderDecTitle);
                holder.lblHeaderDec = convertView.FindViewById<TextView>(Resource.Id.lblHeaderDec);

                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                holder.lblDescription = convertView.FindViewById<TextView>(Resource.Id.lblDescription);
                holder.lblSum = convertView.FindViewById<TextView>(Resource.Id.lblSum);
                holder.lblDate = convertView.FindViewById<TextView>(Resource.Id.lblDate);

                holder.vPaddingBottom = convertView.FindViewById<TextView>(Resource.Id.vPaddingBottom);

                // Fonts and the fixed header titles are applied once per inflated row; a recycled
                // row keeps them, so they are not repeated below.
                Util.SetTextFontBold(holder.lblWallet, holder.lblHeaderIncTitle, holder.lblHeaderDecTitle, holder.lblHeaderInc, holder.lblHeaderDec);
                Util.SetTextFont(holder.lblName, holder.lblDescription, holder.lblDate);
                Util.SetTextFont(AppConfig.PriceTextBold, holder.lblSum);

                holder.lblHeaderIncTitle.SetText("Начислено".ToUpper());
                holder.lblHeaderDecTitle.SetText("Списано".ToUpper());

                // Storing the holder in Tag lets the else branch skip the FindViewById lookups on
                // reuse.
                convertView.Tag = holder;
            }
            else
            {
                holder = (ViewHolder)convertView.Tag;
            }

            //Шапка
            if (UtilShared.IsNotNull(item.WalletName))
            {
                // The header is driven by WalletName alone; its own totals may still each be
                // hidden below.
                holder.lblWallet.SetText(item.WalletName.ToUpper());

                // Trim drops the trailing space when Measure is empty; e.g. if ToCurrencyStr gives
                // "150" and Measure is "", "+150 " becomes "+150".
                holder.lblHeaderInc.SetText(string.Format("+{0} {1}", UtilShared.ToCurrencyStr(item.FooterSumInc, false), item.Measure).Trim());
                // The income total shows only when positive, and its title follows the label's
                // visibility on the next step.
                holder.lblHeaderInc.SetVisible(item.FooterSumInc > 0);

                holder.lblHeaderIncTitle.SetVisible(holder.lblHeaderInc.IsVisible());

                holder.lblHeaderDec.SetText(string.Format("{0} {1}", UtilShared.ToCurrencyStr(item.FooterSumDec, false), item.Measure).Trim());
                // The spending total shows only when negative; no sign is added here, unlike the
                // "+" on the income total.
                holder.lblHeaderDec.SetVisible(item.FooterSumDec < 0);

                holder.lblHeaderDecTitle.SetVisible(holder.lblHeaderDec.IsVisible());

                holder.vHeader.SetVisible();
            }
            else
            {
                // Hiding is needed because a recycled row may still show the header of the item it
                // displayed before.
                holder.vHeader.SetHidden();
            }

            //Данные записи
            holder.lblName.SetText(item.Name);
            holder.lblDescription.SetText(item.Description);
            // A "+" is added only for a positive sum; zero and negative sums get no prefix.
            holder.lblSum.SetText(string.Format("{0}{1} {2}", item.Sum > 0 ? "+" : "", UtilShared.ToCurrencyStr(item.Sum, false), item.Measure)?.Trim());
            // Negative sums use the warning colour, positive ones the bonus colour, and zero the
            // ordinary form text colour.
            holder.lblSum.SetTextColor(item.Sum < 0 ? AppColor.WarningText : item.Sum > 0 ? AppColor.Bonus : AppColor.FormText);

            if (item.Date != null)
            {
                // Date is nullable; the date label is shown only when it has a value.
                holder.lblDate.SetText(item.Date.Value.ToString("dd.MM.yyyy HH:mm"));
                holder.lblDate.SetVisible();
            }
            else
            {
                holder.lblDate.SetHidden();
            }

            // Visibility is set again from the same condition as the branch above, so the result
            // is the same.
            holder.lblDate.SetVisible(item.Date != null);

            //Последняя запись списка
            holder.vPaddingBottom.SetVisible(position == items.Count - 1);

            // The bottom padding view set just above is visible only on the last row, e.g. on row
            // 4 of a 5-item list.
            return convertView;
        }


        /*
            * Класс-элемент представления
        */
        public class ViewHolder : Java.Lang.Object
        {
            /// <summary>
            /// ViewHolder derives from Java.Lang.Object so it can be stored in the Android View.Tag
            /// property; its fields are filled once per inflated row.
            /// </summary>
            public LinearLayout vHeader;
            public TextView lblWallet, lblHeaderIncTitle, lblHeaderInc, lblHeaderDecTitle, lblHeaderDec, lblName, lblDescription, lblSum, lblDate;
            public TextView vPaddingBottom;
        }
    }
}
