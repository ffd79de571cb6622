/*
 * Shared helpers for the rest of the app: blank checks, money and distance formatting with a space
 * for thousands and a comma for decimals, time rounding, and HMAC-SHA256 signing and checking of
 * API traffic keyed by AppConfig.Delivery.SecretKey. Most methods are stateless extension or
 * static helpers; the only shared state is the read-only moneyFormat. GetImage and the update-link
 * helpers read AppConfig and AppSettings on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Общие (платформонезависимые) утилиты: строки, деньги, JSON, подпись запросов, время
    /// </summary>
    public static class UtilShared
    {
        #region Проверки на пустоту

        /// <summary>
        /// Blank means null, empty or whitespace only, so "  " also counts as null.
        /// </summary>
        public static bool IsNull(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNull(this object value)
        {
            // A string boxed as object still gets the whitespace check, so a blank string passed
            // as object is null here too. Any other object is null only when it is a null
            // reference.
            if (value is string str)
                return IsNull(str);
            return value == null;
        }

        public static bool IsNotNull(this string value)
        {
            return !IsNull(value);
        }

        public static bool IsNotNull(this object value)
        {
            return !IsNull(value);
        }

        #endregion

        #region Форматирование

        /// <summary>
        /// Converts with the current culture only when upper is true; a null text stays null either
        /// way.
        /// </summary>
        public static string ToUpper(this string text, bool upper)
        {
            return upper ? text?.ToUpper() : text;
        }

        /// <summary>
        /// A null format gives null rather than the exception that string.Format would throw.
        /// </summary>
        public static string ToFormat(this string format, params object[] args)
        {
            if (format == null)
                return null;
            return string.Format(format, args);
        }

        /// <summary>
        /// Both money and distance strings use this format: thousands grouped with a space,
        /// decimals after a comma.
        /// </summary>
        private static readonly NumberFormatInfo moneyFormat = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = "," };

        /// <summary>
        /// Сумма в виде "1 250 ₽" (копейки только если есть)
        /// </summary>
        public static string ToCurrencyStr(this decimal value, bool withSymbol = true)
        {
            // Whole amounts drop the fraction: 1250m gives "1 250". Any fraction shows two digits:
            // 1250.5m gives "1 250,50". The currency symbol from Util.Currency follows after a
            // space.
            var str = value.ToString(value == decimal.Truncate(value) ? "#,0" : "#,0.00", moneyFormat);
            return withSymbol ? $"{str} {Util.Currency}" : str;
        }

        /// <summary>
        /// Сумма без копеек
        /// </summary>
        public static string ToCurrencyShortStr(this decimal value, bool withSymbol = true)
        {
            // decimal.Round with no mode rounds halves to even, so 1250.5 gives "1 250" and 1251.5
            // gives "1 252".
            var str = decimal.Round(value).ToString("#,0", moneyFormat);
            return withSymbol ? $"{str} {Util.Currency}" : str;
        }

        /// <summary>
        /// Расстояние в метрах в виде "350 м" / "1,2 км"
        /// </summary>
        public static string ToDistanceStr(float meters)
        {
            // The check uses the unrounded value, so 999.6 becomes "1000 м", not "1,0 км". At 1000
            // and above one decimal is kept: 1234 gives "1,2 км".
            if (meters < 1000)
                return $"{Math.Round(meters)} м";
            return $"{(meters / 1000).ToString("0.0", moneyFormat)} км";
        }

        #endregion

        #region JSON

        public static string Serialized(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        #endregion

        #region Время и вычисления

        /// <summary>
        /// Округление времени вверх до 5 минут
        /// </summary>
        public static DateTime RoundTo5Minute(this DateTime dateTime)
        {
            // Seconds and finer parts are dropped, and Kind is kept so local and UTC values stay
            // as they were.
            var time = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, dateTime.Kind);
            // Any leftover seconds push the time to the next minute. Example: 10:07:30 becomes
            // 10:08, then rest 3 adds 2 minutes, giving 10:10. An exact 10:05:00 is returned
            // unchanged.
            if (time < dateTime)
                time = time.AddMinutes(1);
            var rest = time.Minute % 5;
            return rest == 0 ? time : time.AddMinutes(5 - rest);
        }

        /// <summary>
        /// Округление вниз до заданного количества знаков
        /// </summary>
        public static decimal RoundFloor(decimal value, int decimals)
        {
            // A negative decimals value is treated as 0, so the result is floored to a whole
            // number.
            if (decimals < 0)
                decimals = 0;
            var factor = (decimal)Math.Pow(10, decimals);
            // Math.Floor goes toward negative infinity: 1.239 with 2 decimals gives floor(123.9) /
            // 100 = 1.23, while -1.231 gives -1.24. If value * factor is out of the decimal range,
            // it throws OverflowException.
            return Math.Floor(value * factor) / factor;
        }

        /// <summary>
        /// Unix-время в миллисекундах
        /// </summary>
        public static double GetUnixTimeStamp()
        {
            // Returns the long millisecond count widened to double.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Номер дня недели, начиная с понедельника (0 - понедельник, 6 - воскресенье)
        /// </summary>
        public static int Number(DayOfWeek dayOfWeek)
        {
            // DayOfWeek counts Sunday as 0, so Sunday goes to 6 and every other day shifts down by
            // one: Monday 1 becomes 0, Saturday 6 becomes 5.
            return dayOfWeek == DayOfWeek.Sunday ? 6 : (int)dayOfWeek - 1;
        }

        #endregion

        #region Подпись и шифрование

        /// <summary>
        /// Подпись запроса: Base64(HMACSHA256(секрет, заголовки + тело))
        /// </summary>
        public static string SignRequest(string headers, string body = null)
        {
            // A null headers or body counts as empty, so a request with no body is signed over its
            // headers alone.
            return SignString(AppConfig.Delivery.SecretKey, (headers ?? string.Empty) + (body ?? string.Empty));
        }

        public static string SignString(string key, string data)
        {
            // Key and data are both taken as UTF-8 bytes; a null key gives an empty HMAC key.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? string.Empty)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty)));
            }
        }

        /// <summary>
        /// Проверка подписи ответа сервера
        /// </summary>
        public static bool CheckSignature(string requestHeaders, string content, string signature)
        {
            // A blank or missing signature fails at once. Otherwise the signature is recomputed
            // over the headers of the request that was sent plus the response content, and the
            // Base64 strings are compared as ordinal text.
            if (IsNull(signature))
                return false;
            return SignRequest(requestHeaders, content) == signature;
        }

        public static string ReverseString(string value)
        {
            if (value == null)
                return null;
            var chars = value.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Расшифровка данных сервера: Base64(IV[16] + AES-256-CBC), ключ SHA256(секрет)
        /// </summary>
        public static string Decrypt(string value)
        {
            return AesCrypt.DecryptString(value, AppConfig.Delivery.SecretKey);
        }

        /// <summary>
        /// Base64 -> UTF8 (допускается отсутствие выравнивания и base64url)
        /// </summary>
        public static string Base64Decode(string value)
        {
            if (value == null)
                return null;
            // Base64url characters are mapped back to the standard alphabet before padding is
            // restored.
            var str = value.Replace('-', '+').Replace('_', '/');
            // A length that leaves 2 over gets "==" and one that leaves 3 gets "=", so 6
            // characters become 8. A length that leaves 1 over can't be valid Base64, and
            // FromBase64String then throws FormatException.
            switch (str.Length % 4)
            {
                case 2: str += "=="; break;
                case 3: str += "="; break;
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(str));
        }

        #endregion

        #region Прочее

        /// <summary>
        /// Загрузка изображения по адресу
        /// </summary>
        /// <param name="url">Адрес изображения</param>
        /// <param name="what">Что загружаем (для журнала ошибок)</param>
        public static async Task<byte[]> GetImage(string url, string what)
        {
            // A blank url returns null without any network call. A non-success status returns null
            // too, so callers see only null for every failure.
            if (IsNull(url))
                return null;

            try
            {
                // A new client is made and disposed for each image, with the configured request
                // timeout.
                using (var client = new HttpClientCustom(AppSettings.Delivery.RequestTimeout))
                {
                    var httpResponse = await client.GetAsync(url);
                    if (!httpResponse.IsSuccessStatusCode)
                        return null;
                    return await httpResponse.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception ex)
            {
                // Errors are reported to the server only when full logging is switched on in the
                // external config; the method returns null either way.
                if (AppConfig.External?.LoggingFullEnable == true)
                    ApiDeliveryWorker.SendError("Ошибка загрузки изображения", new string[] { "UtilShared.GetImage", what, url, $"ex: {ex.Message}" });
                return null;
            }
        }

        public static void AddParameter(Dictionary<string, string> paramList, string key, object value)
        {
            // Nothing is added for a null list, a blank key, or a null or blank-string value. An
            // existing key is overwritten.
            if (paramList == null || IsNull(key) || IsNull(value))
                return;
            // The invariant culture writes numbers with a dot as the decimal separator, whatever
            // the device locale.
            paramList[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Совпадают ли адреса
        /// </summary>
        public static bool Compare(Address a, Address b)
        {
            // Two null addresses are equal; a single null one is not.
            if (a == null || b == null)
                return a == b;

            // Text parts are compared after trimming, ignoring case, with null counted as empty.
            bool eq(string x, string y) => string.Equals((x ?? string.Empty).Trim(), (y ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

            // City and street match either by equal id or by equal name, so a picked street and a
            // typed one can still match. House, building and apartment must match as text.
            return (a.CityId == b.CityId || eq(a.City, b.City))
                && (a.StreetId == b.StreetId || eq(a.Street, b.Street))
                && eq(a.Home, b.Home)
                && eq(a.Housing, b.Housing)
                && eq(a.Apartment, b.Apartment);
        }

        /// <summary>
        /// AppStoreType.None, or a missing external config, gives null.
        /// </summary>
        public static string GetUpdateLink(AppStoreType storeType)
        {
            switch (storeType)
            {
                case AppStoreType.GooglePlay: return AppConfig.External?.UpdateLinkGooglePlay;
                case AppStoreType.AppGallery: return AppConfig.External?.UpdateLinkAppGallery;
                default: return null;
            }
        }

        public static int GetUpdateMinBuild(AppStoreType storeType)
        {
            switch (storeType)
            {
                // A missing external config, or a store outside the two known ones, gives 0.
                case AppStoreType.GooglePlay: return AppConfig.External?.UpdateMinBuildGooglePlay ?? 0;
                case AppStoreType.AppGallery: return AppConfig.External?.UpdateMinBuildAppGallery ?? 0;
                default: return 0;
            }
        }

        public static int GetUpdateMinBuildRecommended(AppStoreType storeType)
        {
            switch (storeType)
            {
                case AppStoreType.GooglePlay: return AppConfig.External?.UpdateMinBuildGooglePlayRecommended ?? 0;
                case AppStoreType.AppGallery: return AppConfig.External?.UpdateMinBuildAppGalleryRecommended ?? 0;
                default: return 0;
            }
        }

        #endregion
    }
}
