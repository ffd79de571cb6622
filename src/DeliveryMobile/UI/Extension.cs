/*
 * Extension methods for Android views that tolerate null. Every view setter returns quietly on a
 * null view, and every getter returns false or null, so callers need no checks. They cover
 * visibility, text, enabled state, a string identity kept in Tag, tinting and images, and a
 * spinner animation. They also forward keyboard hiding and basket-change events to Util and
 * AppDelegate.Sender.
 */
using System.Collections.Generic;

using Android.App;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// Расширения элементов формы: видимость, текст, доступность, идентификатор в Tag, цвет, индикатор загрузки
    /// </summary>
    public static class Extension
    {
        #region Видимость
        /// <summary>
        /// Показать/скрыть (isClear - скрытый элемент не занимает места)
        /// </summary>
        public static void SetVisible(this View view, bool isVisible = true, bool isClear = false, bool withAnimation = false)
        {
            if (view == null)
                return;
            // The fade-in plays only when a view becomes visible and animation is requested. An
            // already visible view is not animated again.
            if (isVisible && withAnimation && view.Visibility != ViewStates.Visible)
                view.StartAnimation(AnimationUtils.LoadAnimation(view.Context, Resource.Animation.fade_in));
            // When isClear is set, a hidden view becomes Gone and frees its space. Otherwise it
            // becomes Invisible and keeps its space.
            view.Visibility = isVisible ? ViewStates.Visible : (isClear ? ViewStates.Gone : ViewStates.Invisible);
        }

        public static void SetHidden(this View view, bool isHidden = true)
        {
            if (view == null)
                return;
            // Unlike SetVisible, hiding here always uses Gone.
            view.Visibility = isHidden ? ViewStates.Gone : ViewStates.Visible;
        }

        public static bool IsVisible(this View view)
        {
            // Only Visible counts as visible; Invisible and Gone both give false.
            return view != null && view.Visibility == ViewStates.Visible;
        }

        public static bool GetVisible(this View view)
        {
            return IsVisible(view);
        }
        #endregion

        #region Текст
        public static void SetText(this TextView view, string text)
        {
            if (view != null)
                view.Text = text;
        }

        public static string GetText(this TextView view)
        {
            return view?.Text;
        }

        public static void SetHint(this TextView view, string hint)
        {
            if (view != null)
                view.Hint = hint;
        }

        /// <summary>
        /// Текст с многоточием в конце, если не помещается
        /// </summary>
        public static void EllipsizedText(this TextView view, string text)
        {
            if (view == null)
                return;
            view.Ellipsize = TextUtils.TruncateAt.End;
            view.Text = text;
        }
        #endregion

        #region Доступность и фокус
        public static void SetEnabled(this View view, bool isEnabled)
        {
            if (view == null)
                return;
            view.Enabled = isEnabled;
            // Disabled views are drawn at half opacity. Enabling restores full opacity, replacing
            // any alpha set earlier.
            view.Alpha = isEnabled ? 1f : 0.5f;
        }

        public static bool IsEnabled(this View view)
        {
            return view != null && view.Enabled;
        }

        /// <summary>
        /// Фокус с курсором в конце текста
        /// </summary>
        public static void SetFocus(this EditText view)
        {
            if (view == null)
                return;
            view.RequestFocus();
            // A null text puts the cursor at 0; otherwise the cursor goes after the last
            // character.
            view.SetSelection(view.Text?.Length ?? 0);
        }
        #endregion

        #region Идентификатор в Tag
        public static void SetIdentity(this View view, object identity)
        {
            if (view != null)
                view.Tag = identity?.ToString();
        }

        public static string GetIdentity(this View view)
        {
            // Returns null when the view or its Tag is null.
            return view?.Tag?.ToString();
        }
        #endregion

        #region Цвет и изображение
        public static void SetColor(this ImageView view, Color color)
        {
            view?.SetColorFilter(color);
        }

        public static void SetColor(this Drawable drawable, Color color)
        {
            // SrcIn keeps the drawable's shape and replaces its colours with the given colour.
            drawable?.SetColorFilter(color, PorterDuff.Mode.SrcIn);
        }

        public static void SetBGColor(this View view, Color color)
        {
            view?.SetBackgroundColor(color);
        }

        public static void SetImage(this ImageView view, int resourceId)
        {
            view?.SetImageResource(resourceId);
        }

        public static void SetImage(this ImageView view, Bitmap bitmap)
        {
            view?.SetImageBitmap(bitmap);
        }

        public static bool IsLight(this Color color)
        {
            return Util.IsLight(color);
        }

        public static Color DarkenColor(this Color color)
        {
            return Util.DarkenColor(color);
        }
        #endregion

        #region Индикатор загрузки
        public static void StartProgressBar(this ImageView view)
        {
            if (view == null)
                return;
            view.Visibility = ViewStates.Visible;
            // The spinner keeps running until StopProgressBar clears the animation and sets the
            // view to Gone.
            view.StartAnimation(AnimationUtils.LoadAnimation(view.Context, Resource.Animation.spinner_loading_animation));
        }

        public static void StopProgressBar(this ImageView view)
        {
            if (view == null)
                return;
            view.ClearAnimation();
            view.Visibility = ViewStates.Gone;
        }
        #endregion

        #region Форма
        public static void HideKeyboard(this Activity activity)
        {
            Util.HideKeyboard(activity);
        }

        /// <summary>
        /// Сообщение всем формам об изменении корзины
        /// </summary>
        public static void RaiseEventChangeBasket(this Activity activity, List<Basket> basketList = null, bool isUpdateOnlyFooter = false)
        {
            // Does nothing when AppDelegate.Sender is not set. A null list is passed on as it is.
            AppDelegate.Sender?.RaiseEventChangeBasket(basketList, isUpdateOnlyFooter);
        }

        public static void RaiseEventChangeBasket(this Activity activity, bool isUpdateOnlyFooter)
        {
            // Raises the same event without a basket list.
            AppDelegate.Sender?.RaiseEventChangeBasket(null, isUpdateOnlyFooter);
        }
        #endregion
    }
}
