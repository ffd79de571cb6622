/*
 * ViewPager whose swiping can be switched off at run time: while paging is disabled, touches are
 * neither intercepted from children nor consumed, so they reach the child views, and page changes
 * made from code are unaffected.
 */
using Android.Content;
using Android.Util;
using Android.Views;
using AndroidX.ViewPager.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// ViewPager с отключаемым перелистыванием
    /// </summary>
    public class CustomViewPager : ViewPager
    {
        private bool isPagingEnabled = true;

        public CustomViewPager(Context context) : base(context)
        {
        }

        public CustomViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public void SetPagingEnabled(bool isEnabled)
        {
            this.isPagingEnabled = isEnabled;
        }

        public override bool OnTouchEvent(MotionEvent e)
        {
            // With paging off, the base handler is skipped and false is returned.
            return isPagingEnabled && base.OnTouchEvent(e);
        }

        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            return isPagingEnabled && base.OnInterceptTouchEvent(ev);
        }
    }
}
