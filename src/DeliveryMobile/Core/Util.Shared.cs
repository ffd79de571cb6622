/*
 * Stores app settings in one private SharedPreferences file, and adds a hex color parser and the
 * currency symbol. Setters choose the typed preference call from the runtime type of the value and
 * commit at once. Getters do not throw: they return the given default when preferences are
 * unavailable, the key is missing or the stored type differs. Decimal and double values are kept
 * as invariant-culture strings, and the Encrypt/Decrypt pairs pass those strings through AesCrypt.
 */
using System;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace DeliveryMobile
{
    /// <summary>
    /// Util: хранение настроек (SharedPreferences), цвета, валюта
    /// </summary>
    public static partial class Util
    {
        private const string SharedPreferencesName = "DeliveryMobile";

        /// <summary>
        /// Символ валюты
        /// </summary>
        public static string Currency => "₽";

        public static Color ColorFromHex(string hex)
        {
            // An unparseable color string yields Transparent instead of an exception.
            try { return Color.ParseColor(hex); }
            catch { return Color.Transparent; }
        }

        #region SharedPreferences

        private static ISharedPreferences Preferences
        {
            // Null when there is no application context. Then setters do nothing and getters
            // return their default.
            get { return Application.Context?.GetSharedPreferences(SharedPreferencesName, FileCreationMode.Private); }
        }

        /// <summary>
        /// Сохранение значения: строки, bool, int и long как есть; дробные числа строкой
        /// </summary>
        public static void SetSharedValue(string name, object value)
        {
            var prefs = Preferences;
            if (prefs == null)
                return;

            var editor = prefs.Edit();
            // Case order matters: int and long are IFormattable too, so they must be matched
            // before the IFormattable case. A decimal 12.5 lands in that case and is stored as the
            // string "12.5" whatever the device culture.
            switch (value)
            {
                // Passing null deletes the key.
                case null: editor.Remove(name); break;
                case string s: editor.PutString(name, s); break;
                case bool b: editor.PutBoolean(name, b); break;
                case int i: editor.PutInt(name, i); break;
                case long l: editor.PutLong(name, l); break;
                case IFormattable f: editor.PutString(name, f.ToString(null, CultureInfo.InvariantCulture)); break;
                default: editor.PutString(name, value.ToString()); break;
            }
            // Commit writes synchronously before returning.
            editor.Commit();
        }

        public static void SetSharedValueEncrypt(string name, string value)
        {
            SetSharedValue(name, AesCrypt.EncryptString(value));
        }

        public static void SetSharedValueEncrypt(string name, decimal value)
        {
            SetSharedValueEncrypt(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void RemoveKey(string name)
        {
            var prefs = Preferences;
            if (prefs == null)
                return;

            prefs.Edit().Remove(name).Commit();
        }

        public static string GetSharedString(string name, string defValue)
        {
            // Reading a key that was stored under another type throws on Android; the catch
            // returns the default instead.
            try { return Preferences?.GetString(name, defValue) ?? defValue; }
            catch { return defValue; }
        }

        public static bool GetSharedBoolean(string name, bool defValue)
        {
            try { return Preferences?.GetBoolean(name, defValue) ?? defValue; }
            catch { return defValue; }
        }

        public static int GetSharedInt(string name, int defValue = 0)
        {
            try { return Preferences?.GetInt(name, defValue) ?? defValue; }
            catch { return defValue; }
        }

        public static decimal GetSharedDecimal(string name, decimal defValue)
        {
            // Only string-stored values parse here, which is how SetSharedValue writes decimals. A
            // missing or malformed value gives defValue.
            return decimal.TryParse(GetSharedString(name, null), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : defValue;
        }

        public static double GetSharedDouble(string name, double defValue = 0)
        {
            return double.TryParse(GetSharedString(name, null), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defValue;
        }

        /// <summary>
        /// Чтение зашифрованной строки (значение по умолчанию, если нет или не расшифровывается)
        /// </summary>
        public static string GetSharedStringDecrypt(string name, string defValue)
        {
            // A missing key reaches DecryptString as null. A null result, whatever its cause,
            // means defValue.
            var value = AesCrypt.DecryptString(GetSharedString(name, null));
            return value ?? defValue;
        }

        public static decimal GetSharedDecimalDecrypt(string name, decimal defValue)
        {
            return decimal.TryParse(GetSharedStringDecrypt(name, null), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : defValue;
        }

        #endregion
    }
}
