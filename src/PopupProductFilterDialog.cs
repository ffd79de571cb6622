/*
 * Dialog with a checklist of product filters plus clear and OK buttons. The filter list passed to
 * the constructor is bound to a ProductFilterListAdapter. Tapping a row flips that filter's
 * IsChecked in place and redraws the list. The list is saved as JSON in the instance-state bundle
 * and rebuilt from it on recreation. Either button dismisses the dialog and raises OnClear or
 * OnOk; reading or resetting the checked flags is left to the subscriber.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    public class PopupProductFilterDialog : DialogFragment
    {
        /// <summary>
        /// Shared with the adapter by reference, so toggles made here are what the adapter draws.
        /// Before any recreation it is the caller's own list object.
        /// </summary>
        private List<ProductFilter> filterList;

        public PopupProductFilterDialog(List<ProductFilter> filterList)
        {
            this.filterList = filterList;
        }

        /// <summary>
        /// Used by Android when recreating the fragment; filterList then comes from the bundle in
        /// OnCreate.
        /// </summary>
        public PopupProductFilterDialog()
        {
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (savedInstanceState != null)
            {
                // Deserializing creates new ProductFilter objects, so after recreation the toggles
                // change these copies rather than the objects the caller passed in.
                filterList = JsonConvert.DeserializeObject<List<ProductFilter>>(savedInstanceState.GetString(nameof(filterList)));
            }
        }

        public override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // Saves the whole list, including every IsChecked flag, so pending toggles survive
            // recreation.
            outState.PutString(nameof(filterList), JsonConvert.SerializeObject(filterList));
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            base.OnCreateView(inflater, container, savedInstanceState);

            View rootView = inflater.Inflate(Resource.Layout.frm_popup_product_filter_dialog, container, false);

            ListView lvFilter = rootView.FindViewById<ListView>(Resource.Id.lvFilter);
            Button btnClear = rootView.FindViewById<Button>(Resource.Id.btnClear);
            Button btnOk = rootView.FindViewById<Button>(Resource.Id.btnOk);

            Util.SetTextFont(btnClear, btnOk);

            // Each button dismisses first and then raises its event. Clear does not itself touch
            // the checked flags.
            btnClear.Click += delegate { this.Dismiss(); if (this.OnClear != null) { this.OnClear(); } };
            btnOk.Click += delegate { this.Dismiss(); if (this.OnOk != null) { this.OnOk(); } };

            lvFilter.Adapter = new ProductFilterListAdapter(inflater, this.filterList);
            // Toggling by position works because the adapter indexes this same list in the same
            // order. NotifyDataSetChanged makes it redraw the flipped check image.
            lvFilter.ItemClick += (sender, e) => { this.filterList[e.Position].IsChecked = !this.filterList[e.Position].IsChecked; ((ProductFilterListAdapter)lvFilter.Adapter).NotifyDataSetChanged(); };

            return rootView;
        }

        public override void OnActivityCreated(Bundle savedInstanceState)
        {
            // Requested before base.OnActivityCreated sets the dialog content, since a later
            // request is rejected.
            Dialog.Window.RequestFeature(WindowFeatures.NoTitle);
            Dialog.SetCanceledOnTouchOutside(true);
            Dialog.Window.SetBackgroundDrawable(new ColorDrawable(Color.Transparent));

            base.OnActivityCreated(savedInstanceState);
        }

        public override void OnStart()
        {
            base.OnStart();
            // After the dialog is shown, its window wraps the content in both directions.
            Dialog.Window.SetLayout(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }

        public delegate void eOnOk();
        public delegate void eOnClear();

        public event eOnOk OnOk;
        public event eOnOk OnClear;
    }

    /// <summary>
    /// Draws each ProductFilter as its name with a check image. It reads the list live, so Count
    /// and rows follow changes to it once NotifyDataSetChanged is called.
    /// </summary>
    public class ProductFilterListAdapter : BaseAdapter<ProductFilter>
    {
        private List<ProductFilter> items;
        private LayoutInflater inflater;

        public ProductFilterListAdapter(LayoutInflater inflater, List<ProductFilter> items)
        {
            this.inflater = inflater;
            this.items = items;
        }

        public override long GetItemId(int position)
        {
            // The position doubles as the row id, so ids are not stable across list changes.
            return position;
        }

        public override ProductFilter this[int position]
        {
            get { return this.items[position]; }
        }

        public override int Count
        {
            get { return this.items.Count; }
        }

        public override void NotifyDataSetChanged()
        {
            base.NotifyDataSetChanged();
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ProductFilter item = this.items[position];
            View view = convertView;
            // A recycled row is reused. That is why the text and check image below are set on
            // every call, not only when a row is inflated.
            if (view == null)
                view = inflater.Inflate(Resource.Layout.frm_product_filter_list_adapter, null);

            TextView tvFilter = view.FindViewById<TextView>(Resource.Id.tvFilter);
            ImageView ivFilter = view.FindViewById<ImageView>(Resource.Id.ivFilter);

            Util.SetTextFont(tvFilter);
            tvFilter.Text = item.Name;

            if (item.IsChecked)
            {
                // The tag mirrors the check state next to the image: 1 for checked, 0 for
                // unchecked.
                ivFilter.Tag = 1;
                ivFilter.SetImageResource(Resource.Drawable.btn_check_on_pressed);
            }
            else
            {
                ivFilter.Tag = 0;
                ivFilter.SetImageResource(Resource.Drawable.btn_check_off_pressed);
            }

            return view;
        }
    }
}
