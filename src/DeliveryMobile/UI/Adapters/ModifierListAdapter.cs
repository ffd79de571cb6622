/*
 * Shows a dish's modifiers and lets the user change them in place, writing IsChecked and Count
 * straight into the ModifierEx objects of the caller's list. Count-type rows show minus, count and
 * plus controls. Other rows show a check image. A group caption appears above the first row of
 * each group. Each click handler turns the view's Tag into an item through GetItem and applies the
 * minimum and maximum rules, either per modifier or summed over its group. On any change,
 * UpdateSum redraws the rows and then raises OnUpdateModifierSum so the owner can recompute the
 * price. weightScale multiplies every displayed modifier price.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Views;
using Android.Widget;

namespace DeliveryMobile
{
    // адаптер для отображения дополнений (модификаторов) на карточке блюда
    public class ModifierListAdapter : BaseAdapter<ModifierEx>
    {
        /// <summary>
        /// Caches one row's child views. It is stored in View.Tag, which requires a
        /// Java.Lang.Object.
        /// </summary>
        public class ViewHolder : Java.Lang.Object
        {
            public TextView lblGroup;
            public RelativeLayout vModifier;
            public ImageView imgCheck;
            public TextView lblName;
            public TextView lblPrice;
            public LinearLayout vCount;
            public Button btnMinus;
            public TextView lblCount;
            public Button btnPlus;
        }

        public delegate void vUpdateModifierSum();
        /// <summary>
        /// Raised after every accepted change to a selection or count, once the rows have been
        /// redrawn. It carries no data, so the handler reads the items itself.
        /// </summary>
        public event vUpdateModifierSum OnUpdateModifierSum;

        private readonly List<ModifierEx> items;
        private readonly Activity context;
        /// <summary>
        /// Used only for display, for example a price of 50 with scale 1.5 shows "+75".
        /// </summary>
        private readonly decimal weightScale;
        private readonly bool isGroupHidden;

        public ModifierListAdapter(Activity context, List<ModifierEx> items, decimal weightScale, bool isGroupHidden = false)
        {
            this.context = context;
            this.items = items;
            this.weightScale = weightScale;
            this.isGroupHidden = isGroupHidden;
        }

        #region Override

        public override long GetItemId(int position)
        {
            return position;
        }

        public override ModifierEx this[int position]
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

            if (convertView == null)
            {
                convertView = context.LayoutInflater.Inflate(Resource.Layout.ListItemModifier, null);

                holder = new ViewHolder();
                holder.lblGroup = convertView.FindViewById<TextView>(Resource.Id.lblGroup);
                holder.vModifier = convertView.FindViewById<RelativeLayout>(Resource.Id.vModifier);
                holder.imgCheck = convertView.FindViewById<ImageView>(Resource.Id.imgCheck);
                holder.lblName = convertView.FindViewById<TextView>(Resource.Id.lblName);
                holder.lblPrice = convertView.FindViewById<TextView>(Resource.Id.lblPrice);
                holder.vCount = convertView.FindViewById<LinearLayout>(Resource.Id.vCount);
                holder.btnMinus = convertView.FindViewById<Button>(Resource.Id.btnMinus);
                holder.lblCount = convertView.FindViewById<TextView>(Resource.Id.lblCount);
                holder.btnPlus = convertView.FindViewById<Button>(Resource.Id.btnPlus);

                Util.SetTextFontBold(holder.lblGroup);
                Util.SetTextFont(holder.lblName, holder.lblPrice, holder.lblCount, holder.btnMinus, holder.btnPlus);
                Util.SetTextColor(AppColor.ModifierText, holder.lblName);
                Util.SetTextColor(AppColor.Price, holder.lblPrice);
                holder.btnMinus.SetText("-");
                holder.btnPlus.SetText("+");

                // Each handler is attached once per inflated row. The row position is carried in
                // the Tags set on every bind.
                holder.vModifier.Click -= vModifier_Click;
                holder.vModifier.Click += vModifier_Click;
                holder.btnMinus.Click -= btnMinus_Click;
                holder.btnMinus.Click += btnMinus_Click;
                holder.btnPlus.Click -= btnPlus_Click;
                holder.btnPlus.Click += btnPlus_Click;

                // холдер в тег
                convertView.Tag = holder;
            }
            else
            {
                holder = (ViewHolder)convertView.Tag;
            }

            var item = items[position];

            // заголовок группы дополнений
            bool isGroupCaption = item.IsGroup && !isGroupHidden && (item.IsFirstInGroup || position == 0 || items[position - 1].GroupId != item.GroupId);
            holder.lblGroup.SetVisible(isGroupCaption, true);
            if (isGroupCaption)
            {
                holder.lblGroup.SetText(UtilShared.ToUpper(item.GroupName ?? string.Empty, AppConfig.CategoryTextUpper));
            }

            // Rewritten on every bind because recycled rows move to other positions. GetItem reads
            // these values.
            holder.vModifier.Tag = position;
            holder.btnMinus.Tag = position;
            holder.btnPlus.Tag = position;
            // Unavailable modifiers are dimmed to half opacity, and GetItem ignores clicks on
            // them.
            holder.vModifier.Alpha = item.Modifier?.Unavailable == true ? 0.5f : 1.0f;

            holder.lblName.SetText(item.Name ?? item.Modifier?.Name);

            // A missing modifier gives a price of 0, which hides the label through the price > 0
            // check.
            var price = (item.Modifier?.GetPriceByTerminal() ?? 0) * weightScale;
            holder.lblPrice.SetVisible(AppConfig.ModifierSumVisible && price > 0, true);
            holder.lblPrice.SetText("+" + UtilShared.ToCurrencyStr(price, true));

            bool isCount = item.Type == ModifierType.Count;
            holder.vCount.SetVisible(isCount, true);
            holder.imgCheck.SetVisible(!isCount, true);
            if (isCount)
            {
                // The "0" format shows no decimals, so a count of 2 shows "2".
                holder.lblCount.SetText(item.Count.ToString("0"));
                // Minus is disabled at the minimum, which is always 0 for grouped modifiers.
                holder.btnMinus.SetEnabled(item.Count > GetMinCount(item));
            }
            else
            {
                holder.imgCheck.SetImage(item.IsChecked ? Util.ResourceCheckButtonOn : Util.ResourceCheckButtonOff);
            }

            return convertView;
        }

        #endregion Override

        // минимальное количество для одиночного дополнения (у групповых минимум проверяется на всю группу)
        private static decimal GetMinCount(ModifierEx item)
        {
            // A single modifier with MinAmount 1 cannot be reduced below 1. Grouped modifiers can
            // go down to 0 each.
            return item.IsGroup ? 0 : item.MinAmount;
        }

        // свободное количество: для групповых - на всю группу, для одиночных - на само дополнение
        private bool IsMaxAmount(ModifierEx item)
        {
            // A MaxAmount of 0 or less means no limit.
            if (item.MaxAmount <= 0)
            {
                return false;
            }

            // A group with MaxAmount 3 and member counts 1, 2, 0 sums to 3, so every member of
            // that group is at its maximum.
            var count = item.IsGroup ? items.Where(m => m.IsGroup && m.GroupId == item.GroupId).Sum(m => m.Count) : item.Count;

            return count >= item.MaxAmount;
        }

        private ModifierEx GetItem(object sender)
        {
            // Returns null for a missing Tag, a position outside the list, or an unavailable
            // modifier, so every caller just returns.
            var tag = (sender as View)?.Tag;
            if (tag == null)
            {
                return null;
            }

            var position = Convert.ToInt32(tag.ToString());
            if (position < 0 || position >= items.Count)
            {
                return null;
            }

            var item = items[position];

            return item.Modifier?.Unavailable == true ? null : item;
        }

        private void vModifier_Click(object sender, EventArgs e)
        {
            var item = GetItem(sender);
            if (item == null)
            {
                return;
            }

            // A tap on a count row acts like plus.
            if (item.Type == ModifierType.Count)
            {
                ChangeCount(item, false);
                return;
            }

            if (item.Type == ModifierType.Radio)
            {
                // в группе выбирается только одно дополнение
                if (item.IsChecked)
                {
                    // A checked radio modifier with a positive MinAmount cannot be cleared by
                    // tapping it again.
                    if (item.MinAmount > 0)
                    {
                        return;
                    }

                    SetChecked(item, false);
                }
                else
                {
                    // Clears every other grouped modifier with the same GroupId, compared by
                    // reference, before checking this one, so at most one stays checked.
                    foreach (var m in items.Where(m => m != item && m.IsGroup && m.GroupId == item.GroupId))
                    {
                        SetChecked(m, false);
                    }

                    SetChecked(item, true);
                }
            }
            else
            {
                // Checking is blocked with a toast once the limit is reached, but unchecking is
                // always allowed.
                if (!item.IsChecked && IsMaxAmount(item))
                {
                    Util.ToastShow(UtilShared.ToFormat("Максимальное количество {0} шт", item.MaxAmount.ToString()), ToastLength.Short, context);
                    return;
                }

                SetChecked(item, !item.IsChecked);
            }

            UpdateSum();
        }

        private void btnMinus_Click(object sender, EventArgs e)
        {
            var item = GetItem(sender);
            if (item == null)
            {
                return;
            }

            ChangeCount(item, true);
        }

        private void btnPlus_Click(object sender, EventArgs e)
        {
            var item = GetItem(sender);
            if (item == null)
            {
                return;
            }

            ChangeCount(item, false);
        }

        private void ChangeCount(ModifierEx item, bool isMinus)
        {
            if (isMinus)
            {
                // Decrement stops at the minimum from GetMinCount.
                if (item.Count <= GetMinCount(item))
                {
                    return;
                }

                item.Count--;
            }
            else
            {
                // The limit is checked before incrementing, so the count can reach exactly
                // MaxAmount. With max 2 and count 2, plus is rejected.
                if (IsMaxAmount(item))
                {
                    Util.ToastShow(UtilShared.ToFormat("Максимальное количество {0} шт", item.MaxAmount.ToString()), ToastLength.Short, context);
                    return;
                }

                item.Count++;
            }

            // Going back to 0 unchecks the modifier, and any positive count checks it.
            item.IsChecked = item.Count > 0;

            UpdateSum();
        }

        private static void SetChecked(ModifierEx item, bool isChecked)
        {
            // Count is 1 when checked and 0 when not, so check-style rows add one unit each to the
            // group sums in IsMaxAmount.
            item.IsChecked = isChecked;
            item.Count = isChecked ? 1 : 0;
        }

        private void UpdateSum()
        {
            // Redraws the rows first, so the new counts, checks and minus-button states are on
            // screen before the owner reacts to the event.
            NotifyDataSetChanged();

            OnUpdateModifierSum?.Invoke();
        }
    }
}
