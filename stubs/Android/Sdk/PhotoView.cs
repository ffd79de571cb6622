// Stand-in for ImageViews.Photo (the PhotoView binding): a zoomable ImageView whose zoom limits are stored.
using Android.Content;
using Android.Util;
using Android.Widget;

namespace ImageViews.Photo
{
	public class PhotoView : ImageView
	{
		public PhotoView(Context context) : base(context) { }
		public PhotoView(Context context, IAttributeSet attrs) : base(context, attrs) { }

		public float MinimumScale { get; set; } = 1f;
		public float MaximumScale { get; set; } = 3f;
	}
}

namespace ImageViews.Photo.Attacher
{
	internal static class NamespacePlaceholder { }
}
