/*
 * Android-side static helpers for the forms: text fonts and colours, colour math, toasts and
 * dialogs, the soft keyboard, a connectivity probe, app-store detection and starting external apps
 * through intents. Toasts, store detection and the phone-list dialog fall back to UtilContext, the
 * activity that forms set in OnCreate/OnResume, when no usable context is passed. External
 * launches all go through StartExternal, which adds NewTask and reports failures through
 * ApiDeliveryWorker.SendError instead of throwing. Null entries in the view arrays are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace DeliveryMobile
{
    /// <summary>
    /// Android-часть утилит: шрифты и цвета текста, сообщения, клавиатура, сеть, запуск внешних приложений
    /// </summary>
    public static partial class Util
    {
        /// <summary>
        /// Source name sent along with StartExternal error reports.
        /// </summary>
        private const string className = "Util";

        /// <summary>
        /// Package names passed to IsPackageInstalled to detect installed apps.
        /// </summary>
        private const string packageTelegram = "org.telegram.messenger";
        private const string packagePayme = "uz.dida.payme";
        private const string packageHuaweiServices = "com.huawei.hwid";

        /// <summary>
        /// Текущая форма (назначается в OnCreate/OnResume форм)
        /// </summary>
        public static Activity UtilContext { get; set; }

        public static int ResourceCheckButtonOn => Resource.Drawable.btn_check_on_pressed;
        public static int ResourceCheckButtonOff => Resource.Drawable.btn_check_off_pressed;
        public static int ResourceCheckButtonBonusOn => Resource.Drawable.btn_check_on_pressed;
        public static int ResourceCheckButtonBonusOff => Resource.Drawable.btn_check_off_pressed;

        #region Шрифты и цвет текста
        /// <summary>
        /// Every SetTextFont/SetTextFontBold overload funnels into SetFont: a null font means the
        /// default typeface, and a null size keeps the view's current size.
        /// </summary>
        public static void SetTextFont(params TextView[] views)
        {
            SetFont(null, null, false, views);
        }

        public static void SetTextFont(bool isBold, params TextView[] views)
        {
            SetFont(null, null, isBold, views);
        }

        public static void SetTextFont(float size, params TextView[] views)
        {
            SetFont(null, size, false, views);
        }

        public static void SetTextFont(float size, bool isBold, params TextView[] views)
        {
            SetFont(null, size, isBold, views);
        }

        public static void SetTextFont(bool isBold, string font, params TextView[] views)
        {
            SetFont(font, null, isBold, views);
        }

        public static void SetTextFont(string font, bool isBold, params TextView[] views)
        {
            SetFont(font, null, isBold, views);
        }

        public static void SetTextFont(string font, float size, bool isBold, params TextView[] views)
        {
            SetFont(font, size, isBold, views);
        }

        public static void SetTextFontBold(params TextView[] views)
        {
            SetFont(null, null, true, views);
        }

        public static void SetTextFontBold(float size, params TextView[] views)
        {
            SetFont(null, size, true, views);
        }

        public static void SetTextColor(Color color, params TextView[] views)
        {
            foreach (var view in views.Where(x => x != null))
                view.SetTextColor(color);
        }

        /// <summary>
        /// Builds the typeface from the font asset path once per view, applies bold or normal
        /// style, and sets the size in sp only when one is given.
        /// </summary>
        private static void SetFont(string font, float? size, bool isBold, TextView[] views)
        {
            foreach (var view in views.Where(x => x != null))
            {
                var typeface = UtilShared.IsNull(font) ? Typeface.Default : Typeface.CreateFromAsset(view.Context.Assets, font);
                view.SetTypeface(typeface, isBold ? TypefaceStyle.Bold : TypefaceStyle.Normal);
                if (size.HasValue)
                    view.SetTextSize(ComplexUnitType.Sp, size.Value);
            }
        }
        #endregion

        #region Цвета
        /// <summary>
        /// Светлый цвет (по яркости)
        /// </summary>
        public static bool IsLight(Color color)
        {
            // Weighted luminance in 0..1 compared with 0.5. Examples: white gives 1.0 (light),
            // pure red gives 0.299 (dark), grey 128 gives about 0.502 (light).
            return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255 > 0.5;
        }

        /// <summary>
        /// Затемнение цвета на 20%
        /// </summary>
        public static Color DarkenColor(Color color)
        {
            // Each colour channel is scaled by 0.8 and truncated, and alpha is kept; 200 becomes
            // 160 and 255 becomes 204.
            return Color.Argb(color.A, (int)(color.R * 0.8), (int)(color.G * 0.8), (int)(color.B * 0.8));
        }

        public static bool IsTransparent(Color color)
        {
            return color.A == 0;
        }

        public static void SetGrayscale(ImageView imageView, bool isGrayscale)
        {
            if (isGrayscale)
            {
                var matrix = new ColorMatrix();
                // Zero saturation renders the image in grey; the else branch removes any colour
                // filter, not only this one.
                matrix.SetSaturation(0);
                imageView.SetColorFilter(new ColorMatrixColorFilter(matrix));
            }
            else
            {
                imageView.ClearColorFilter();
            }
        }
        #endregion

        #region Сообщения
        public static void ToastShow(string text, ToastLength length = ToastLength.Short, object context = null)
        {
            // Resolution: an Activity argument, else UtilContext; ctx is the argument if it is any
            // Context, else that activity. Nothing is shown without a context or with empty text.
            var activity = (context as Activity) ?? UtilContext;
            var ctx = (context as Context) ?? activity;
            if (ctx == null || UtilShared.IsNull(text))
                return;
            // Posting through the activity lets callers on background threads show toasts.
            if (activity != null)
                activity.RunOnUiThread(() => Toast.MakeText(ctx, text, length).Show());
            else
                Toast.MakeText(ctx, text, length).Show();
        }

        public static void ToastShow(string text, int length, object context = null)
        {
            // 0 maps to Short, and any other value to Long.
            ToastShow(text, length == 0 ? ToastLength.Short : ToastLength.Long, context);
        }

        /// <summary>
        /// Сообщение с кнопкой звонка в организацию
        /// </summary>
        public static void ShowPopupDialog(Activity activity, string title, string message, bool isCall)
        {
            // The third button label is passed only when isCall; its click dials the
            // organisation's phones through OpenPhoneList.
            var dialog = new PopupSimpleDialog(title, message, "OK", null, isCall ? "Позвонить" : null);
            dialog.OtherClick += () =>
            {
                var organization = DatabaseHelper.GetOrganization();
                OpenPhoneList(organization?.PhoneList, organization?.PhoneOriginalList, activity);
            };
            dialog.Show(activity);
        }
        #endregion

        #region Клавиатура
        public static void HideKeyboard(Activity activity)
        {
            if (activity == null)
                return;
            // Falls back to the decor view so a window token exists even when no view has focus.
            var view = activity.CurrentFocus ?? activity.Window?.DecorView;
            var imm = (InputMethodManager)activity.GetSystemService(Context.InputMethodService);
            if (view != null)
                imm?.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
        }

        public static void ShowKeyboard(Context context)
        {
            var imm = (InputMethodManager)context?.GetSystemService(Context.InputMethodService);
            // Toggles the keyboard, so a keyboard already shown is hidden instead.
            imm?.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.ImplicitOnly);
        }

        public static void ShowKeyboard(View view)
        {
            if (view == null)
                return;
            // Focus is requested first because the keyboard is shown for the focused view.
            view.RequestFocus();
            var imm = (InputMethodManager)view.Context.GetSystemService(Context.InputMethodService);
            imm?.ShowSoftInput(view, ShowFlags.Implicit);
        }
        #endregion

        #region Сеть и сервисы
        /// <summary>
        /// Есть ли доступ к сети: открывается ли соединение с сервером доставки (проверка доступа, как у Android)
        /// </summary>
        public static bool IsOnline(object context)
        {
            try
            {
                // Opens a TCP connection to the host and port of the delivery API URL, waiting up
                // to 3000 ms on the calling thread. Any exception, such as a malformed URL, a
                // lookup failure or a refused connection, yields false.
                var uri = new System.Uri(AppConfig.Delivery.ApiUrl);
                using (var client = new TcpClient())
                {
                    // Wait returns false on timeout; Connected confirms that the finished attempt
                    // actually connected.
                    return client.ConnectAsync(uri.Host, uri.Port).Wait(3000) && client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool CheckGooglePlayServiceAvailability(Activity activity)
        {
            return isGooglePlayServiceAvailability(activity, ConnectionResult.Unknown);
        }

        /// <summary>
        /// Доступны ли сервисы Google Play (connectionResult - последний известный результат проверки)
        /// </summary>
        public static bool isGooglePlayServiceAvailability(Activity activity, int connectionResult)
        {
            // Unknown forces a fresh query; any other value is trusted as the latest result and
            // compared with Success.
            if (connectionResult == ConnectionResult.Unknown)
                connectionResult = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(activity);
            return connectionResult == ConnectionResult.Success;
        }

        /// <summary>
        /// Магазин приложений устройства: Google Play при сервисах Google, иначе AppGallery при сервисах Huawei
        /// </summary>
        public static AppStoreType GetAppStore(object context)
        {
            var ctx = (context as Context) ?? UtilContext;
            if (ctx == null)
                return AppStoreType.None;
            // Play services take priority; otherwise the presence of packageHuaweiServices selects
            // AppGallery, and neither gives None.
            if (GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(ctx) == ConnectionResult.Success)
                return AppStoreType.GooglePlay;
            if (IsPackageInstalled(ctx, packageHuaweiServices))
                return AppStoreType.AppGallery;
            return AppStoreType.None;
        }

        private static bool IsPackageInstalled(Context context, string packageName)
        {
            try
            {
                // GetPackageInfo throws for a package that is not installed, so the catch turns
                // that into false.
                return context.PackageManager.GetPackageInfo(packageName, 0) != null;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Внешние приложения
        private static void StartExternal(Context context, string action, string uri)
        {
            try
            {
                var intent = new Intent(action, Android.Net.Uri.Parse(uri));
                // NewTask allows starting from a context that is not an Activity.
                intent.AddFlags(ActivityFlags.NewTask);
                context.StartActivity(intent);
            }
            catch (Exception ex)
            {
                // Failures are reported and swallowed, so callers get no signal that nothing
                // opened.
                ApiDeliveryWorker.SendError("Ошибка запуска внешнего приложения", className + ".StartExternal", uri, ex.Message);
            }
        }

        public static void OpenAppByUrl(string url, Activity activity)
        {
            if (UtilShared.IsNull(url))
                return;
            StartExternal(activity, Intent.ActionView, url);
        }

        public static void OpenMapsApp(double latitude, double longitude, Context context)
        {
            // Invariant culture keeps a dot as the decimal separator in any locale; 1.5 and 2.25
            // give "geo:1.5,2.25?q=1.5,2.25".
            string point = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1}", latitude, longitude);
            StartExternal(context, Intent.ActionView, $"geo:{point}?q={point}");
        }

        public static void OpenMapsApp(string address, Activity activity)
        {
            // The address is URL-encoded and passed as a search query in a geo URI with 0,0
            // coordinates.
            StartExternal(activity, Intent.ActionView, "geo:0,0?q=" + Android.Net.Uri.Encode(address));
        }

        /// <summary>
        /// Набор номера (isDirectCall - сразу звонить)
        /// </summary>
        public static void OpenPhoneApp(string phone, Activity activity, bool isDirectCall)
        {
            if (UtilShared.IsNull(phone))
                return;
            // ActionCall dials at once and needs the call permission; ActionDial only opens the
            // dialer with the number filled in.
            StartExternal(activity, isDirectCall ? Intent.ActionCall : Intent.ActionDial, "tel:" + phone.Trim());
        }

        /// <summary>
        /// Звонок на один из телефонов: один - сразу набор, несколько - выбор из списка
        /// </summary>
        public static void OpenPhoneList(List<string> phoneList, List<string> phoneOriginalList, Context context)
        {
            if (phoneList == null || !phoneList.Any())
            {
                ToastShow("Телефон не указан", ToastLength.Short, context);
                return;
            }
            // Numbers are dialled from phoneOriginalList by the same index as the displayed
            // phoneList; if the counts differ, the displayed list is dialled instead.
            if (phoneOriginalList == null || phoneOriginalList.Count != phoneList.Count)
                phoneOriginalList = phoneList;

            var activity = (context as Activity) ?? UtilContext;
            // A single number is dialled straight away; several open a chooser whose index picks
            // the number to dial.
            if (phoneList.Count == 1)
            {
                OpenPhoneApp(phoneOriginalList[0], activity, false);
                return;
            }
            var dialog = new PopupMenuListDialog("Позвонить", phoneList.ToList());
            dialog.OnButtonClick += index => OpenPhoneApp(phoneOriginalList[index], activity, false);
            dialog.Show(activity);
        }

        public static bool AppExternalTelegramAvailable(Activity activity)
        {
            // Telegram sign-in is offered only when this package is installed.
            return IsPackageInstalled(activity, packageTelegram);
        }

        /// <summary>
        /// Открытие бота авторизации в Telegram
        /// </summary>
        public static void AppExternalTelegramCall(string url, Activity activity)
        {
            if (UtilShared.IsNull(url))
                return;
            StartExternal(activity, Intent.ActionView, url);
        }

        /// <summary>
        /// Установлено ли приложение платежной системы
        /// </summary>
        public static bool PaymentApplicationAvailable(OnlinePayType payType, Activity activity)
        {
            // Only Payme is recognised; every other type reports false.
            switch (payType)
            {
                case OnlinePayType.Payme:
                    return IsPackageInstalled(activity, packagePayme);
                default:
                    return false;
            }
        }

        public static void PaymentApplicationCall(OnlinePayType payType, Activity activity)
        {
            switch (payType)
            {
                case OnlinePayType.Payme:
                    StartExternal(activity, Intent.ActionView, "payme://");
                    break;
            }
        }
        #endregion

        #region Списки
        /// <summary>
        /// Высота ListView по сумме высот строк (для списка внутри ScrollView)
        /// </summary>
        public static void SetListViewHeightBasedOnChildren(ListView listView)
        {
            // Lets a ListView inside a ScrollView show all rows by setting its height to the sum
            // of the rows. Each row is built fresh and measured unconstrained with Measure(0, 0).
            var adapter = listView?.Adapter;
            if (adapter == null)
                return;
            int totalHeight = 0;
            for (int i = 0; i < adapter.Count; i++)
            {
                var item = adapter.GetView(i, null, listView);
                item.Measure(0, 0);
                totalHeight += item.MeasuredHeight;
            }
            var layoutParams = listView.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, 0);
            // Dividers sit only between rows: 3 rows of 48 px with 2 px dividers give 144 + 2 * 2
            // = 148; Math.Max keeps an empty list at 0.
            layoutParams.Height = totalHeight + listView.DividerHeight * Math.Max(adapter.Count - 1, 0);
            listView.LayoutParameters = layoutParams;
            listView.RequestLayout();
        }
        #endregion
    }
}
