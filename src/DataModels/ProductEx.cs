/*
 * Pairs a product with its group, an optional loaded bitmap and list-layout flags, and reports
 * whether the product has any images.
 */
using System;

using Android.Graphics;
using Android.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// Продукт с иконкой
    /// </summary>
    public class ProductEx
    {
        public Product Product { get; set; }
        public Group Group { get; set; }

		/// <summary>
		/// True only when Product is set and has at least one image. This does not depend on
		/// whether the Picture bitmap has been loaded.
		/// </summary>
		public bool IsExistPicture {
			get {
				if (Product == null || Product.Images == null || Product.Images.Count <= 0)
					return false;
				else
					return true;
			}
		}

        public Bitmap Picture { get; set; }

        public bool IsFirstInGroup { get; set; }

        public ItemType Kind { get; set; }

        /// <summary>
        /// The picture is optional; IsFirstInGroup and Kind keep their defaults, so Kind starts as
        /// Product.
        /// </summary>
        public ProductEx(Product product, Bitmap picture = null)
        {
            Product = product;
            Picture = picture;
        }

        public enum ItemType { Product, FooterByCategory }
    }
}
