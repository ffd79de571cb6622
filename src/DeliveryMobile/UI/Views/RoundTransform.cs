/*
 * Picasso transformation that draws the source bitmap through a clamped shader into a new bitmap
 * as a rounded rectangle, then squares off the corners that should stay sharp. Any corners value
 * other than top, bottom, left or right rounds all four corners.
 */
using Android.Graphics;
using Square.Picasso;

namespace DeliveryMobile
{
    /// <summary>
    /// Скругление углов изображения для Picasso (corners: all, top, bottom, left, right)
    /// </summary>
    public class RoundTransform : Java.Lang.Object, ITransformation
    {
        private readonly int radius;
        private readonly string corners;

        public RoundTransform(int radius, string corners)
        {
            this.radius = radius;
            // A null value means all; lowercasing lets Top or TOP match.
            this.corners = (corners ?? "all").ToLower();
        }

        /// <summary>
        /// Picasso caches by this key, so results with different radius or corners are kept apart.
        /// </summary>
        public string Key => $"round({radius},{corners})";

        public Bitmap Transform(Bitmap source)
        {
            // A non-positive radius returns the source untouched and unrecycled, which Picasso
            // accepts because no new bitmap was made.
            if (radius <= 0)
                return source;

            int width = source.Width;
            int height = source.Height;
            var output = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);

            var paint = new Paint { AntiAlias = true };
            paint.SetShader(new BitmapShader(source, Shader.TileMode.Clamp, Shader.TileMode.Clamp));

            var canvas = new Canvas(output);
            // Example: 300×200 with radius 12 and corners top — this fills everything with all
            // corners rounded, then the rectangle from y 188 to 200 refills the bottom strip,
            // leaving only the top corners round.
            canvas.DrawRoundRect(new RectF(0, 0, width, height), radius, radius, paint);

            // углы, которые не скругляются, дорисовываются прямыми
            if (corners == "top")
                canvas.DrawRect(new RectF(0, height - radius, width, height), paint);
            else if (corners == "bottom")
                canvas.DrawRect(new RectF(0, 0, width, radius), paint);
            else if (corners == "left")
                canvas.DrawRect(new RectF(width - radius, 0, width, height), paint);
            else if (corners == "right")
                canvas.DrawRect(new RectF(0, 0, radius, height), paint);

            // Picasso expects the source to be recycled when a new bitmap is returned; past the
            // radius check, output is always new.
            if (output != source)
                source.Recycle();
            return output;
        }
    }
}
