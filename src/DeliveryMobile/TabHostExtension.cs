/*
 * Extension methods that find a TabHost tab whose widget child's GetIdentity value equals a tag,
 * then select that tab.
 */
using Android.Widget;

namespace DeliveryMobile
{
    public static class TabHostExtension
    {
        /// <summary>
        /// Возвращает индекс вкладки по ее тегу.
        /// </summary>
        public static int GetTabIndexByTag(this TabHost host, string tag)
        {
            // Stays -1 when no child matches, including when the widget has no tabs.
            var returnId = -1;
            for (var i = 0; i < host.TabWidget.TabCount; i++)
            {
                if (host.TabWidget.GetChildAt(i).GetIdentity() == tag)
                {
                    returnId = i;
                    // Stopping at the first match makes duplicate tags resolve to the lowest
                    // index.
                    break;
                }
            }

            return returnId;
        }

        /// <summary>
        /// Активирует выбранную вкладку.
        /// </summary>
        public static void SelectTabByTag(this TabHost host, string tag)
        {
            var index = host.GetTabIndexByTag(tag);
            // An unmatched tag leaves the current tab unchanged.
            if (index >= 0)
            {
                host.CurrentTab = index;
            }
        }
    }
}
