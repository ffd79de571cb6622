/*
 * Builds a tile for one menu group on the main page. The constructor inflates the layout and
 * styles the caption once from AppConfig and AppColor. UpdateCell binds a group, sizes the tile
 * and photo, and chooses between the stored photo file and a placeholder. ReloadImage can be
 * called again later, for example once the photo has been downloaded. The bound id and the photo
 * size are kept in fields, so a tap raises OnItemClick with the id of the last bound group.
 */
using System;

using Android.App;
using Android.Views;
using Android.Widget;

using Square.Picasso;

using File = Java.IO.File;

namespace DeliveryMobile
{
    public class GroupListCell : LinearLayout
    {
        /*
         * Плитка группы меню (категории) на главной странице
         *
         * context - контекст интерфейса
        */
        public delegate void vItemClick(Guid groupId);
        public event vItemClick OnItemClick;

        private readonly Activity context;
        private readonly RelativeLayout vCard;
        private readonly ImageView imgPhoto;
        private readonly TextView lblName;

        /// <summary>
        /// Guid.Empty until UpdateCell runs, so a tap before binding reports an empty id.
        /// </summary>
        private Guid groupId;
        /// <summary>
        /// Set by UpdateCell and read by ReloadImage; both stay 0 before the first bind, and
        /// Picasso rejects Resize(0, 0), so UpdateCell must come first.
        /// </summary>
        private int photoWidth;
        private int photoHeight;

        public GroupListCell(Activity context) : base(context)
        {
            this.context = context;

            // Inflating with a null root drops the layout parameters of the XML root; UpdateCell
            // sets the sizes explicitly instead.
            AddView(LayoutInflater.From(context).Inflate(Resource.Layout.GroupListCell, null));

            vCard = FindViewById<RelativeLayout>(Resource.Id.vCard);
            imgPhoto = FindViewById<ImageView>(Resource.Id.imgPhoto);
            lblName = FindViewById<TextView>(Resource.Id.lblName);

            Util.SetTextFont(AppConfig.ListItemCaptionTextFont, AppConfig.FontSizeListItemCaptionText, AppConfig.ListItemCaptionTextBold, lblName);
            Util.SetTextColor(AppColor.ListItemCaptionText, lblName);
            lblName.SetBackgroundColor(AppColor.ListItemCaptionBG);
            vCard.SetBackgroundColor(AppColor.ListItemGroupBG);

            // Matched case-insensitively; any value other than center or right, including left or
            // an unknown word, aligns the caption left.
            if (AppConfig.ListItemCaptionTextAlign.ToLower() == "center")
            {
                lblName.Gravity = GravityFlags.CenterHorizontal;
            }
            else if (AppConfig.ListItemCaptionTextAlign.ToLower() == "right")
            {
                lblName.Gravity = GravityFlags.Right;
            }
            else
            {
                lblName.Gravity = GravityFlags.Left;
            }

            // Removing the handler first is a no-op here but keeps exactly one Cell_Click
            // subscription.
            Click -= Cell_Click;
            Click += Cell_Click;
        }

        /*
         * Заполнить плитку
         *
         * group - группа меню
         * width, height - размер изображения
         * marginLeft, marginRight - отступы плитки
        */
        public void UpdateCell(Group group, int width, int height, int marginLeft, int marginRight)
        {
            groupId = group.Id;
            photoWidth = width;
            photoHeight = height;

            // The tile is as wide as the photo, and its height wraps the card plus the caption;
            // margins are horizontal only, e.g. width 300 with margins 8 and 8 takes 316 px of the
            // row.
            var lp = new LinearLayout.LayoutParams(width, ViewGroup.LayoutParams.WrapContent);
            lp.SetMargins(marginLeft, 0, marginRight, 0);
            LayoutParameters = lp;

            // Card and photo get exactly width × height, so the image fills the card.
            vCard.LayoutParameters = new LinearLayout.LayoutParams(width, height);
            imgPhoto.LayoutParameters = new RelativeLayout.LayoutParams(width, height);

            // A null name stays null when upper-casing is on; ToUpper follows the current culture.
            lblName.SetText(AppConfig.CategoryTextUpper ? group.Name?.ToUpper() : group.Name);

            var fileName = DatabaseHelper.GetPhotoFileName(group.Id, group.ImageId, 0);
            // The photo is used only if the group reports an image and the file check passes;
            // otherwise CenterInside shows the placeholder without enlarging it.
            if (group.IsImageExist && DatabaseHelper.CheckPhoto(fileName))
            {
                ReloadImage(fileName);
            }
            else
            {
                imgPhoto.SetScaleType(ImageView.ScaleType.CenterInside);
                imgPhoto.SetImageResource(Resource.Drawable.img_no_photo);
            }

            RequestLayout();
        }

        // загрузка изображения группы (в т.ч. после скачивания картинки)
        public void ReloadImage(string fileName)
        {
            // When UtilShared.IsNull is true for the name, the current image is left unchanged.
            if (UtilShared.IsNull(fileName))
            {
                return;
            }

            imgPhoto.SetScaleType(ImageView.ScaleType.CenterCrop);

            // Rounding applies only for a positive radius; the transform's key makes Picasso cache
            // rounded and plain results separately.
            if (AppConfig.ListItemPhotoRound > 0)
            {
                // Decodes straight to photoWidth × photoHeight and crops to fill, matching the
                // CenterCrop scale type set above.
                Picasso.Get().Load(new File(fileName)).Resize(photoWidth, photoHeight).CenterCrop()
                    .Transform(new RoundTransform(AppConfig.ListItemPhotoRound, AppConfig.ListItemPhotoRoundType)).Into(imgPhoto);
            }
            else
            {
                Picasso.Get().Load(new File(fileName)).Resize(photoWidth, photoHeight).CenterCrop().Into(imgPhoto);
            }
        }

        private void Cell_Click(object sender, EventArgs e)
        {
            OnItemClick?.Invoke(groupId);
        }
    }
}
