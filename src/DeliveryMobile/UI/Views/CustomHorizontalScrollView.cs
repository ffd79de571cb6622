/*
 * Adds to HorizontalScrollView an event with no arguments, raised on every change of the scroll
 * offset, for listeners that need to follow the scrolling.
 */
using Android.Content;
using Android.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// HorizontalScrollView с событием прокрутки
    /// </summary>
    public class CustomHorizontalScrollView : HorizontalScrollView
    {
        public delegate void eOnCustomScrollChanged();
        public event eOnCustomScrollChanged OnCustomScrollChanged;

        public CustomHorizontalScrollView(Context context) : base(context)
        {
        }

        protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
        {
            base.OnScrollChanged(l, t, oldl, oldt);
            // Fires after the base call; no offsets are passed, so handlers read ScrollX from the
            // view themselves.
            OnCustomScrollChanged?.Invoke();
        }
    }
}
