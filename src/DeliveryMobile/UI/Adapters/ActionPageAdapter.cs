/*
 * Pager adapter for a carousel of marketing actions. InstantiateItem inflates one page per action,
 * sizes its card, image and name label, loads the stored small image or a placeholder, and tags
 * the page with the action Id. A tap reads that tag back and raises OnItemClick with the Guid.
 * Each page is narrower than the pager by the scale factor, so part of the next page shows at the
 * edge.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Views;
using Android.Widget;

using AndroidX.ViewPager.Widget;

using Square.Picasso;

using JavaObject = Java.Lang.Object;
using File = Java.IO.File;

namespace DeliveryMobile
{
    // карусель акций на главной странице меню
    public class ActionPageAdapter : PagerAdapter
    {
        public delegate void vItemClick(Guid actionId);
        public event vItemClick OnItemClick;

        private readonly Activity context;
        private readonly List<MarketingAction> items;
        private readonly float scale;

        public int ViewPhotoWidth { get; }
        public int ViewPhotoHeight { get; }

        public ActionPageAdapter(Activity context, List<MarketingAction> items, int viewPhotoWidth, int viewPhotoHeight, float scale)
        {
            this.context = context;
            // A null list becomes empty, so Count is 0 and no pages are created.
            this.items = items ?? new List<MarketingAction>();
            this.scale = scale;

            ViewPhotoWidth = viewPhotoWidth;
            ViewPhotoHeight = viewPhotoHeight;
        }

        public override int Count => items.Count;

        // ширина страницы относительно ширины карусели (видно край следующей акции)
        public override float GetPageWidth(int position)
        {
            // All pages use the same fraction; 0.85 makes each page 85% of the pager width.
            return scale;
        }

        public override JavaObject InstantiateItem(ViewGroup container, int position)
        {
            var item = items[position];
            float density = context.Resources.DisplayMetrics.Density;

            // страница: LinearLayout (Tag = Id акции) -> RelativeLayout -> ImageView
            var view = LayoutInflater.From(context).Inflate(Resource.Layout.ListItemActionPage, container, false) as LinearLayout;
            var vCard = view.FindViewById<RelativeLayout>(Resource.Id.vCard);
            var imgPhoto = view.FindViewById<ImageView>(Resource.Id.imgPhoto);
            var lblName = view.FindViewById<TextView>(Resource.Id.lblName);

            // Page_Click turns this tag back into the action Guid.
            view.Tag = item.Id.ToString();

            vCard.LayoutParameters = new LinearLayout.LayoutParams(ViewPhotoWidth, ViewPhotoHeight);
            vCard.SetBackgroundColor(AppColor.ActionCellBG);
            imgPhoto.LayoutParameters = new RelativeLayout.LayoutParams(ViewPhotoWidth, ViewPhotoHeight);

            Util.SetTextFont(AppConfig.ProductTextBold, AppConfig.ProductTextFont, lblName);
            Util.SetTextColor(AppColor.ActionNameText, lblName);
            lblName.SetVisible(AppConfig.ActionNameHeight > 0, true);
            // ActionNameHeight is in dp, so 30 on a density-2.0 screen gives a 60 px label.
            lblName.LayoutParameters = new LinearLayout.LayoutParams(ViewPhotoWidth, (int)(AppConfig.ActionNameHeight * density));
            lblName.SetText(item.Name);

            var fileName = DatabaseHelper.GetPhotoFileName(item.Id, item.SmallImageId, 0);
            // The stored file is used only when the action has a real small image id (not
            // Guid.Empty) and the file is on disk. Otherwise a centered placeholder is shown.
            if (item.SmallImageId != Guid.Empty && DatabaseHelper.CheckPhoto(fileName))
            {
                ReloadImage(imgPhoto, fileName, ViewPhotoWidth, ViewPhotoHeight);
            }
            else
            {
                imgPhoto.SetScaleType(ImageView.ScaleType.CenterInside);
                imgPhoto.SetImageResource(Resource.Drawable.img_no_photo);
            }

            // Removing the handler before adding it keeps one handler per view if the view is
            // bound again.
            view.Click -= Page_Click;
            view.Click += Page_Click;

            container.AddView(view);

            return view;
        }

        public override void DestroyItem(ViewGroup container, int position, JavaObject @object)
        {
            // This works because InstantiateItem returns the page view itself as the key object.
            container.RemoveView(@object as View);
        }

        public override bool IsViewFromObject(View view, JavaObject @object)
        {
            return view == @object;
        }

        // загрузка изображения акции (после скачивания картинки)
        public static void ReloadImage(ImageView imageView, string fileName, int width, int height)
        {
            // Public and static so that code which finishes downloading an image can refresh a
            // visible ImageView. A null view or an empty file name does nothing.
            if (imageView == null || UtilShared.IsNull(fileName))
            {
                return;
            }

            imageView.SetScaleType(ImageView.ScaleType.CenterCrop);

            // Picasso resizes the image to the card size and crops the center. A positive
            // ActionCellRound adds rounded corners on all sides.
            if (AppConfig.ActionCellRound > 0)
            {
                Picasso.Get().Load(new File(fileName)).Resize(width, height).CenterCrop().Transform(new RoundTransform(AppConfig.ActionCellRound, "all")).Into(imageView);
            }
            else
            {
                Picasso.Get().Load(new File(fileName)).Resize(width, height).CenterCrop().Into(imageView);
            }
        }

        private void Page_Click(object sender, EventArgs e)
        {
            var id = (sender as View)?.Tag?.ToString();
            if (UtilShared.IsNull(id))
            {
                return;
            }

            OnItemClick?.Invoke(new Guid(id));
        }
    }
}
