/*
 * Holds an image's id, URL, upload date as text and a decoded Android bitmap.
 */
using System;
using Android.Graphics;

namespace DeliveryMobile
{
    public class Picture
    {
        public Guid ImageId { get; set; }
        public string ImageUrl { get; set; }
		public string UploadDate { get; set; }
		public Bitmap Image { get; set; }
	}
}
