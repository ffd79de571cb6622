/*
 * Keeps the app's persistent settings as static properties that read and write Util's shared-value
 * store, each bound to one string key. Personal, token and loyalty values are stored encrypted,
 * each with a matching raw reader used to migrate values written before encryption. Region, city,
 * address, department and terminal settings are linked: UpdateRegion picks a city through
 * UpdateCity, which clears the address when the city changes, and region and department changes
 * rebuild the active terminal list and the maximum delivery and self-service durations. Revision
 * numbers from the external config decide which reference lists need reloading, and saved order
 * and payment states expire thirty minutes after they are written. BonusSystem holds the loyalty
 * customer's data, and its Logout removes it together with card keys and clears owner and token
 * state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace DeliveryMobile
{
    public static partial class AppSettings
    {
        #region Encrypt Unencrypt

        /// <summary>
        /// Reads each listed value with its Unencrypt getter, which reads the same key without
        /// decryption, and writes it back through the encrypting setter, so the stored text is
        /// replaced by its encrypted form under the same key. The reads take the stored text as
        /// plain, so this belongs before any encrypted read of these values. The request timeout
        /// goes through its setter, which stores the given number multiplied by 1000.
        /// </summary>
        public static void SharedPreferencesBonusAndOwnerEncrypt()
        {
            AppSettings.Delivery.RequestTimeout = AppSettings.Delivery.RequestTimeoutUnencrypt;

            AppSettings.PushTokenLocal = AppSettings.PushTokenLocalUnencrypt;
            AppSettings.PushTokenServer = AppSettings.PushTokenServerUnencrypt;
            AppSettings.OwnerPhone = AppSettings.OwnerPhoneUnencrypt;
            AppSettings.OwnerName = AppSettings.OwnerNameUnencrypt;
            AppSettings.AddressName = AppSettings.AddressNameUnencrypt;
            AppSettings.BonusSystem.CustomerId = AppSettings.BonusSystem.CustomerIdUnencrypt;
            AppSettings.BonusSystem.UserCardNumber = AppSettings.BonusSystem.UserCardNumberUnencrypt;
            AppSettings.BonusSystem.UserCardTrack = AppSettings.BonusSystem.UserCardTrackUnencrypt;
            AppSettings.BonusSystem.Email = AppSettings.BonusSystem.EmailUnencrypt;
            AppSettings.BonusSystem.Birthday = AppSettings.BonusSystem.BirthdayUnencrypt;
            AppSettings.BonusSystem.BonusSum = AppSettings.BonusSystem.BonusSumUnencrypt;

            AppSettings.BonusSystem.BonusRankName = AppSettings.BonusSystem.BonusRankNameUnencrypt;
            AppSettings.BonusSystem.BonusRankPercent = AppSettings.BonusSystem.BonusRankPercentUnencrypt;
            AppSettings.BonusSystem.WalletBalanceList = AppSettings.BonusSystem.WalletBalanceListUnencrypt;
        }
        #endregion

        //============================================================================================================
        // Version
        //============================================================================================================

        public static string Version
        {
            get { return Util.GetSharedString("Version", string.Empty); }
            set
            {
                Util.SetSharedValue("Version", value);
            }
        }

        /// <summary>
        /// Takes the part of Version after its last dot as an integer: "2.3.41" gives 41, a string
        /// with no dot is parsed whole, and an empty Version or a non-numeric tail such as "2.3.b"
        /// gives 0. Delivery.AccessTokenCash compares this number with the version stamped on the
        /// cached access token.
        /// </summary>
        public static int VersionCode
        {
            get
            {
                string version = AppSettings.Version;

                if (UtilShared.IsNull(version)) return 0;

                int versionCode;
                // LastIndexOf returns -1 when there is no dot, so the substring then starts at
                // index 0 and covers the whole string.
                if (Int32.TryParse(version.Substring(version.LastIndexOf('.') + 1), out versionCode))
                    return versionCode;

                return 0;
            }
        }

        //============================================================================================================
        // Region
        //============================================================================================================

        public static string OrganizationPhone
        {
            get { return Util.GetSharedString("OrganizationPhone", string.Empty); }
            set { Util.SetSharedValue("OrganizationPhone", value); }
        }

        public static bool IsRegionMulty
        {
            get { return Util.GetSharedBoolean("IsRegionMulty", false); }
            set { Util.SetSharedValue("IsRegionMulty", value); }
        }

        /// <summary>
        /// The setter is private, so the region changes through UpdateRegion, which keeps the city
        /// and terminal settings in step with it.
        /// </summary>
        public static string Region
        {
            get { return Util.GetSharedString("Region", string.Empty); }
            private set { Util.SetSharedValue("Region", value); }
        }

        /// <summary>
        /// An empty region clears region, city id, name and alias and empties the terminal list;
        /// the address stays as stored because the city id is written directly rather than through
        /// UpdateCity. A non-empty region that differs from the stored one reloads its city list
        /// and picks a city. For every non-empty region, including the current one, the active
        /// order type is reset to None, the region is stored and the terminal list is rebuilt.
        /// </summary>
        public static async System.Threading.Tasks.Task UpdateRegion(string region)
        {
            if (UtilShared.IsNull(region))
            {
                AppSettings.Region = null;
                AppSettings.CityId = System.Guid.Empty;
                AppSettings.CityName = null;
                AppSettings.CityAlias = null;
                await UpdateTerminalIdActiveListAsync(region);
            }
            else
            {
                // Runs before Region is written at the end of this branch, so it sees the previous
                // region; calling again with the same region skips the city lookup but still
                // resets the order type and terminals.
                if (AppSettings.Region != region)
                {
                    var cityList = DatabaseHelper.GetCityList(region);

                    // More than one city marks the region as multi-city; a null or single-entry
                    // list clears the flag.
                    AppSettings.IsCityMulty = cityList != null && cityList.Count > 1;

                    // Keeps the current city when it is in the new region's list, refreshing its
                    // name and alias from that list; otherwise takes the first city, or Guid.Empty
                    // with null name and alias when the list is null or empty. Example: a city
                    // present in both the old and the new region stays selected, while a city only
                    // in the old region is replaced by the new region's first entry.
                    if (AppSettings.CityId != System.Guid.Empty && cityList != null && cityList.Any(x => x.Id == AppSettings.CityId))
                        AppSettings.UpdateCity(AppSettings.CityId, cityList.Where(x => x.Id == AppSettings.CityId).First()?.Name, cityList.Where(x => x.Id == AppSettings.CityId).First()?.Alias);
                    else
                        AppSettings.UpdateCity(cityList?.FirstOrDefault()?.Id ?? System.Guid.Empty, cityList?.FirstOrDefault()?.Name, cityList?.FirstOrDefault()?.Alias);
                }

                AppSettings.OrderTypeActive = OrderTypeEnum.None;
                AppSettings.Region = region;
                // Uses the argument rather than reading Region back, though both hold the same
                // value at this point.
                await UpdateTerminalIdActiveListAsync(region);
            }
        }
        #region City
        /// <summary>
        /// Stored as the Guid's default string form and parsed back with the Guid constructor,
        /// which throws FormatException if the stored text is not a Guid. The private setter is
        /// written through UpdateCity and UpdateRegion's reset.
        /// </summary>
        public static System.Guid CityId
        {
            get { 
                string str = "CityId";
                System.Guid guidEmpty = System.Guid.Empty;
                return new System.Guid(
                    Util.GetSharedString(str, guidEmpty.ToString())
                );
            }
            private set { Util.SetSharedValue("CityId", value.ToString()); }
        }
        /// <summary>
        /// Choosing a different city invalidates the delivery address, so AddressId and AddressName
        /// are reset before the new id is stored; reselecting the same id keeps the address and
        /// only refreshes name and alias. The comparison has to come before the CityId assignment
        /// below, otherwise it would always see equal ids.
        /// </summary>
        public static void UpdateCity(
            System.Guid cityId,
            string cityName,
            string cityAlias
        )
        {
            if (AppSettings.CityId != cityId)
            {
                AppSettings.AddressId = System.Guid.Empty;
                AppSettings.AddressName = string.Empty;
            }

            AppSettings.CityId = cityId;
            AppSettings.CityName = cityName;
            AppSettings.CityAlias = cityAlias;
        }


        public static bool IsCityMulty
        {
            get { return Util.GetSharedBoolean("IsCityMulty", false);  }
            set { Util.SetSharedValue("IsCityMulty", value); }
        }

        public static string CityName
        {
            get { return Util.GetSharedString("CityName", string.Empty); }
            private set { Util.SetSharedValue("CityName", value); }
        }

        /// <summary>
        /// Falls back to CityName when no alias is stored, so a city without an alias reads its
        /// name here.
        /// </summary>
        public static string CityAlias
        {
            get { 
                string alias = Util.GetSharedString("CityAlias", string.Empty);
                if (!UtilShared.IsNull(alias))
                    return alias;

                return AppSettings.CityName;
            }
            set { Util.SetSharedValue("CityAlias", value); }
        }
        #endregion City

        #region Address
        /// <summary>
        /// Same Guid string storage as CityId, but with a public setter; UpdateCity resets it to
        /// Guid.Empty when the city changes.
        /// </summary>
        public static System.Guid AddressId
        {
            get {
                string str = "AddressId";
                System.Guid guidEmpty = System.Guid.Empty;
                return new System.Guid(
                    Util.GetSharedString(str, guidEmpty.ToString())
                );
            }
            set { Util.SetSharedValue("AddressId", value.ToString()); }
        }
        public static string AddressName
        {
            get { return Util.GetSharedStringDecrypt("AddressName", string.Empty); }
            set { Util.SetSharedValueEncrypt("AddressName", value); }
        }
        /// <summary>
        /// Reads the key AddressName uses without decryption, so
        /// SharedPreferencesBonusAndOwnerEncrypt can pick up text written before encryption.
        /// </summary>
        public static string AddressNameUnencrypt
        {
            get { return Util.GetSharedString("AddressName", string.Empty); }
        }
        #endregion Address

        #region Owner

        public static bool OwnerIsInit
        {
            get { return Util.GetSharedBoolean("OwnerIsInit", false); }
            set { Util.SetSharedValue("OwnerIsInit", value); }
        }

        public static string OwnerPhone
        {
            get { return Util.GetSharedStringDecrypt("OwnerPhone", string.Empty); }
            set { Util.SetSharedValueEncrypt("OwnerPhone", value); }
        }
        public static string OwnerPhoneUnencrypt
        {
            get { return Util.GetSharedString("OwnerPhone", string.Empty); }
        }
        /// <summary>
        /// Prefixes the stored digits with the +7 country code, e.g. "9001112233" becomes
        /// "+79001112233"; an empty phone gives just "+7". BonusSystem.IsActive checks the access
        /// token against this form.
        /// </summary>
        public static string OwnerPhoneFull
        {
            get { return "+7" + AppSettings.OwnerPhone; }
        }

        public static string OwnerName
        {
            get { return Util.GetSharedStringDecrypt("OwnerName", string.Empty); }
            set { Util.SetSharedValueEncrypt("OwnerName", value); }
        }
        public static string OwnerNameUnencrypt
        {
            get { return Util.GetSharedString("OwnerName", string.Empty); }
        }
        public static string OrderComment
        {
            get { return Util.GetSharedString("orderComment", string.Empty); }
            set { Util.SetSharedValue("orderComment", value); }
        }
        public static bool OwnerIsAccepted
        {
            get { return Util.GetSharedBoolean("OwnerIsAccepted", false); }
            set { Util.SetSharedValue("OwnerIsAccepted", value); }
        }
        #endregion

        public static bool ArchiveIsload
        {
            get { return Util.GetSharedBoolean("ArchiveIsload", false); }
            set { Util.SetSharedValue("ArchiveIsload", value); }
        }
        public static bool DbIsInit
        {
            get { return Util.GetSharedBoolean("DbIsInit", false); }
            set { Util.SetSharedValue("DbIsInit", value); }
        }
        public static bool StartAppWithoutInternet
        {
            get { return Util.GetSharedBoolean("startAppWithoutInternet", false); }
            set { Util.SetSharedValue("startAppWithoutInternet", value); }
        }
        public static bool IsRefreshImage
        {
            get { return Util.GetSharedBoolean("IsRefreshImage", false); }
            set { Util.SetSharedValue("IsRefreshImage", value); }
        }

        /// <summary>
        /// Kept as a string and read through Convert.ToInt16, so only values in -32768..32767 read
        /// back even though the setter accepts any int; the defaults of the three sizes are 0, 150
        /// and 64.
        /// </summary>
        public static int ImageSizeFull
        {
            get { return System.Convert.ToInt16(Util.GetSharedString("ImageSizeFull", 0.ToString())); }
            set { Util.SetSharedValue("ImageSizeFull", value.ToString()); }
        }
        public static int ImageSizeMedium
        {
            get { return System.Convert.ToInt16(Util.GetSharedString("ImageSizeMedium", 150.ToString())); }
            set { Util.SetSharedValue("ImageSizeMedium", value.ToString()); }
        }
        public static int ImageSizeSmall
        {
            get { return System.Convert.ToInt16(Util.GetSharedString("ImageSizeSmall", 64.ToString())); }
            set { Util.SetSharedValue("ImageSizeSmall", value.ToString()); }
        }

        /// <summary>
        /// Defaults to true until something stores false.
        /// </summary>
        public static bool IsQuestionAuthorizeFirstLoad
        {
            get { return Util.GetSharedBoolean("IsQuestionAuthorizeFirstLoad", true); }
            set { Util.SetSharedValue("IsQuestionAuthorizeFirstLoad", value); }
        }
        public static string LoyalityLogoUrl
        {
            get { return Util.GetSharedString("LoyalityLogoUrl", string.Empty); }
            set { Util.SetSharedValue("LoyalityLogoUrl", value); }
        }
        public static string OrganizationLogoUrl
        {
            get { return Util.GetSharedString("OrganizationLogoUrl", string.Empty); }
            set { Util.SetSharedValue("OrganizationLogoUrl", value); }
        }
        public static bool IsMenuWithAction
        {
            get { return Util.GetSharedBoolean("IsMenuWithAction", false); }
            set { Util.SetSharedValue("IsMenuWithAction", value); }
        }

        #region Department
        /// <summary>
        /// Same Guid string storage as CityId; the private setter is written by
        /// UpdateDepartmentAsync.
        /// </summary>
        public static System.Guid DepartmentIdActive
        {
            get { 
                string str = "DepartmentIdActive";
                System.Guid guidEmpty = System.Guid.Empty;
                return new System.Guid(
                    Util.GetSharedString(str, guidEmpty.ToString())
                ); }
            private set { Util.SetSharedValue("DepartmentIdActive", value.ToString()); }
        }
        /// <summary>
        /// Does nothing when the id is unchanged. Otherwise it stores the id and, while no order
        /// type is active, rebuilds the terminal list for the stored region; once an order type is
        /// chosen the terminal list and duration maxima stay as they were.
        /// </summary>
        public static async System.Threading.Tasks.Task UpdateDepartmentAsync(System.Guid id)
        {
            if (AppSettings.DepartmentIdActive == id)
                return;

            // Stored before the rebuild because UpdateTerminalIdActiveListAsync reads
            // DepartmentIdActive to filter terminals.
            AppSettings.DepartmentIdActive = id;

            if (AppSettings.OrderTypeActive == OrderTypeEnum.None)
                await UpdateTerminalIdActiveListAsync(AppSettings.Region);
        }
        #endregion Department

        #region Terminal
        /// <summary>
        /// Rebuilds the active terminal ids and both duration maxima from the database for the
        /// given region and the current DepartmentIdActive. Terminals flagged IsOrderProhibited are
        /// dropped first; when none remain the list is cleared and both maxima are set to 0. An
        /// empty region clears the list and returns before the maxima are touched.
        /// </summary>
        private static async System.Threading.Tasks.Task UpdateTerminalIdActiveListAsync(
            string
            region
        )
        {
            if (UtilShared.IsNull(region))
            {
                AppSettings.TerminalIdActiveList = null;
                return;
            }
            var terminalList =
                (
                    await DatabaseHelper.GetTerminalListAsync(
                        region,
                        AppSettings.DepartmentIdActive
                    )
                )?.Where(t => !t.IsOrderProhibited)?.ToList();

            if (terminalList != null && terminalList.Count > 0)
            {
                AppSettings.TerminalIdActiveList =
                    terminalList.Select(t => t.Id).ToList();

                if (terminalList.Any(t => t.OpeningHours != null))
                {
                    // Largest delivery duration over all opening-hours entries of terminals that
                    // have them: terminal A with entries 30 and 45 and terminal B with one entry
                    // of 60 give 60. Terminals with null OpeningHours are skipped, and when every
                    // terminal lacks them the else branch stores 0.
                    AppSettings.DeliveryDurationInMinuteMax =
                        terminalList.Where(t => t.OpeningHours != null).Select(
                            t => t.OpeningHours.Select(o => o.DeliveryDurationInMinutes).Max()
                        ).Max();
                }
                else
                {
                    AppSettings.DeliveryDurationInMinuteMax = 0;
                }

                // Taken over every remaining terminal, with or without opening hours; terminals
                // with 15 and 20 minutes give 20.
                AppSettings.SelfServiceDurationInMinuteMax =
                    terminalList.Select(t => t.SelfServiceDurationInMinutes).Max();
            }
            else
            {
                AppSettings.TerminalIdActiveList = null;
                AppSettings.DeliveryDurationInMinuteMax = 0;
                AppSettings.SelfServiceDurationInMinuteMax = 0;
            }
        }
        /// <summary>
        /// Persisted as a JSON array of Guids. An empty stored string or text that fails to
        /// deserialize reads as null, and assigning null stores the JSON literal null, which also
        /// reads back as null. UpdateTerminalIdActiveListAsync assigns either a non-empty list or
        /// null.
        /// </summary>
        public static List<System.Guid> TerminalIdActiveList
        {
            get {
                string value = Util.GetSharedString("TerminalIdActive", string.Empty);
                if (value == string.Empty)
                    return null;

                try
                {
                    return JsonConvert.DeserializeObject<List<System.Guid>>(value);
                }
                catch
                {
                    return null;
                }
            }
            set { Util.SetSharedValue("TerminalIdActive", JsonConvert.SerializeObject(value)); }
        }

        /// <summary>
        /// Element shape of the JSON stored under TerminalIdByDepartment; DepartmentId is nullable,
        /// so an entry can hold a terminal without a department.
        /// </summary>
        public class TerminalByDepartmentType
        {
            public System.Nullable<System.Guid> DepartmentId;
            public System.Guid TerminalId;
        }

        /// <summary>
        /// Same JSON storage rules as TerminalIdActiveList: an empty or unreadable value gives
        /// null.
        /// </summary>
        public static List<TerminalByDepartmentType> ChkTerminalIdByDepartment
        {
            get
            {
                string value = Util.GetSharedString("TerminalIdByDepartment", string.Empty);
                if (value == string.Empty)
                    return null;

                try
                {
                    return JsonConvert.DeserializeObject<List<TerminalByDepartmentType>>(value);
                }
                catch
                {
                    return null;
                }
            }
            set { Util.SetSharedValue("TerminalIdByDepartment", JsonConvert.SerializeObject(value)); }
        }

        /// <summary>
        /// Stored as a decimal and truncated back to int; the private setter is written by
        /// UpdateTerminalIdActiveListAsync.
        /// </summary>
        public static int DeliveryDurationInMinuteMax
        {
            get { return (int)Util.GetSharedDecimal("deliveryDurationInMinuteMax", 0m); }
            private set { Util.SetSharedValue("deliveryDurationInMinuteMax", (decimal)value); }
        }

        public static int SelfServiceDurationInMinuteMax
        {
            get { return (int)Util.GetSharedDecimal("selfServiceDurationInMinuteMax", 0m); }
            private set { Util.SetSharedValue("selfServiceDurationInMinuteMax", (decimal)value); }
        }
        #endregion Terminal

        public static bool IsDepartmentMulty
        {
            get { return Util.GetSharedBoolean("IsDepartmentMulty", false); }
            set { Util.SetSharedValue("IsDepartmentMulty", value); }
        }

        /// <summary>
        /// When ShowUserAgreement is stored false, the flag is removed and the agreement from the
        /// external config is returned, null when that config is absent. Removing the key restores
        /// the default true, so the next read returns the stored UserAgreement text instead.
        /// Example: store the flag false, then two reads give the config text and then the stored
        /// text.
        /// </summary>
        public static string UserAgreement
        {
            get
            {
                bool showUserAgreement = Util.GetSharedBoolean("ShowUserAgreement", true);

                if (!showUserAgreement)
                {
                    Util.RemoveKey("ShowUserAgreement");
                    return AppConfig.External?.UserAgreement;
                }

                // An absent stored text reads as an empty string, never null, on this path.
                return (Util.GetSharedString("UserAgreement", null) ?? string.Empty);
            }
            set { Util.SetSharedValue("UserAgreement", value); }
        }

        /// <summary>
        /// Kept as a decimal and converted through Int16 to the enum, so an unset key reads as the
        /// enum value 0.
        /// </summary>
        public static OrderTypeEnum OrderTypeActive
        {
            get { return (OrderTypeEnum)System.Convert.ToInt16(Util.GetSharedDecimal("orderTypeActive", decimal.Zero)); }
            set { Util.SetSharedValue("orderTypeActive", (decimal)value); }
        }

        public static string Locale
        {
            get { return Util.GetSharedString("locale", "ru"); }
            set { Util.SetSharedValue("locale", value); }
        }

        /// <summary>
        /// Encrypted under pushTokenLocal; the Unencrypt property below reads the same key raw for
        /// migration, and PushTokenServer follows the same pattern.
        /// </summary>
        public static string PushTokenLocal
        {
            get { return Util.GetSharedStringDecrypt("pushTokenLocal", string.Empty); }
            set { Util.SetSharedValueEncrypt("pushTokenLocal", value); }
        }
        public static string PushTokenLocalUnencrypt
        {
            get { return Util.GetSharedString("pushTokenLocal", string.Empty); }
        }
        public static string PushTokenServer
        {
            get { return Util.GetSharedStringDecrypt("pushTokenServer", string.Empty); }
            set { Util.SetSharedValueEncrypt("pushTokenServer", value); }
        }
        public static string PushTokenServerUnencrypt
        {
            get { return Util.GetSharedString("pushTokenServer", string.Empty); }
        }

        public static string PromoCode
        {
            get { return Util.GetSharedString("promoCode", string.Empty); }
            set { Util.SetSharedValue("promoCode", value); }
        }

        public static string SplashScreenUrl
        {
            get { return Util.GetSharedString("splashScreenUrl", string.Empty); }
            set { Util.SetSharedValue("splashScreenUrl", value); }
        }

        public static string PaymentCashPromoImageUrl
        {
            get { return Util.GetSharedString("paymentCashPromoImageUrl", string.Empty); }
            set { Util.SetSharedValue("paymentCashPromoImageUrl", value); }
        }
        public static string PaymentCardCourierPromoImageUrl
        {
            get { return Util.GetSharedString("paymentCardCourierPromoImageUrl", string.Empty); }
            set { Util.SetSharedValue("paymentCardCourierPromoImageUrl", value); }
        }
        public static string PaymentCardOnlinePromoImageUrl
        {
            get { return Util.GetSharedString("paymentCardOnlinePromoImageUrl", string.Empty); }
            set { Util.SetSharedValue("paymentCardOnlinePromoImageUrl", value); }
        }

        /// <summary>
        /// Written and parsed with en-US formatting, so the stored text round-trips whatever the
        /// device culture. The default is DateTime.MinValue's short date text, and any text the
        /// en-US parse rejects reads as DateTime.MinValue.
        /// </summary>
        public static DateTime OrderListStatusLastUpdate
        {
            get
            {
                var str = Util.GetSharedString("orderListStatusLastUpdate", DateTime.MinValue.ToShortDateString());

                try { return System.Convert.ToDateTime(str, CultureInfo.GetCultureInfo("en-US")); }
                catch { return DateTime.MinValue; }
            }
            set
            {
                Util.SetSharedValue("orderListStatusLastUpdate", value.ToString(CultureInfo.GetCultureInfo("en-US")));
            }
        }

        public static bool IsDownloadNotification
        {
            get
            {
                return true;
            }
            set
            {
                Util.SetSharedValue("isDownloadNotification", value);
            }
        }

        /// <summary>
        /// True when the flag is set. Otherwise it depends on the last rejection time: none stored
        /// or unparsable gives false. With a repeat interval of N days from the external config, it
        /// is true only while fewer than N days have passed since the rejection, so N 7 gives true
        /// three days after and false ten days after. N 0 gives true, and a missing config uses
        /// int.MaxValue days.
        /// </summary>
        public static bool IsFeedbackAfterOrderSend
        {
            get
            {
                if (Util.GetSharedBoolean("isFeedbackAfterOrderSend2", false))
                    return true;

                string feedbackAfterOrderSendRejectLast = Util.GetSharedString("feedbackAfterOrderSendRejectLast", string.Empty);

                DateTime dateTime;
                if (UtilShared.IsNull(feedbackAfterOrderSendRejectLast) || !DateTime.TryParse(feedbackAfterOrderSendRejectLast, out dateTime))
                    return false;

                int feedbackAfterOrderSendRepeat = AppConfig.External?.FeedbackAfterOrderSendRepeat ?? int.MaxValue;
                if (feedbackAfterOrderSendRepeat != 0)
                    return ((DateTime.Now - dateTime).TotalDays < feedbackAfterOrderSendRepeat);

                return true;
            }
            set
            {
                // Setting false also records the rejection time in the current culture's format,
                // which DateTime.TryParse in the getter reads back under the same culture.
                Util.SetSharedValue("isFeedbackAfterOrderSend2", value);

                if (!value)
                    Util.SetSharedValue("feedbackAfterOrderSendRejectLast", DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// Any deserialization failure returns null instead of throwing.
        /// </summary>
        public static ConfigExternal GetConfigExternal()
        {

            try
            {
                return JsonConvert.DeserializeObject<ConfigExternal>(
                    Util.GetSharedString("configExternal", System.Guid.Empty.ToString()));
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Resets the failure counter and stamps the update time before storing the new config, and
        /// clears the active order type when the config does not require one. configEx must be
        /// non-null, since its OrderTypeRequired is read after storing.
        /// </summary>
        public static void UpdateConfigExternal(ConfigExternal configEx)
        {
            AppSettings.ConfigDownloadFailCount = 0;
            AppSettings.ConfigExternalLastUpdate = DateTime.Now;
            Util.SetSharedValue("configExternal", JsonConvert.SerializeObject(configEx));

            if (!configEx.OrderTypeRequired)
                AppSettings.OrderTypeActive = OrderTypeEnum.None;
        }

        public static int ConfigDownloadFailCount
        {
            // The default used when no count is stored is the configured DownloadFailMax, so a
            // fresh install reads that maximum. The default is built before the lookup on every
            // read, so AppConfig.External must be set even when a count is stored.
            get { return System.Convert.ToInt16(Util.GetSharedString("configDownloadFailCount", AppConfig.External.DownloadFailMax.ToString())); }
            set { Util.SetSharedValue("configDownloadFailCount", value.ToString()); }
        }
        /// <summary>
        /// Same en-US round trip and MinValue fallback as OrderListStatusLastUpdate; the private
        /// setter is written by UpdateConfigExternal.
        /// </summary>
        public static DateTime ConfigExternalLastUpdate
        {
            get
            {
                var str = Util.GetSharedString("configExternalLastUpdate", DateTime.MinValue.ToShortDateString());

                try { return System.Convert.ToDateTime(str, CultureInfo.GetCultureInfo("en-US")); }
                catch { return DateTime.MinValue; }
            }
            private set { Util.SetSharedValue("configExternalLastUpdate", value.ToString(CultureInfo.GetCultureInfo("en-US"))); }
        }

        /// <summary>
        /// Never returns null: an empty value, JSON that deserializes to null, or malformed JSON
        /// all give a freshly constructed RevisionState. Each read deserializes a new instance, so
        /// changes to it persist only through this setter or the Update extension.
        /// </summary>
        public static RevisionState RevisionClient
        {
            get 
            {
                try
                {
                    return JsonConvert.DeserializeObject<RevisionState>(
                        Util.GetSharedString("revisionClient", string.Empty))
                        ?? new RevisionState();
                }
                catch { return new RevisionState(); }
            }
            set { Util.SetSharedValue("revisionClient", UtilShared.Serialized(value)); }
        }

        /// <summary>
        /// A null client means an update is needed; a null server revision set means none is. For
        /// each list, a client revision of 0 always needs an update, a server revision of 0 never
        /// does, and otherwise an update is needed when the client is behind: client 5 and server 7
        /// give true, 7 and 7 give false. A type the switch does not handle falls through to true.
        /// </summary>
        public static bool IsNeedUpdate(this RevisionState revisionClient, RevisionType revisionType)
        {
            // Read before the null checks, so AppConfig.External must be set even when
            // revisionClient is null.
            RevisionState revisionServer = AppConfig.External.RevisionServer;

            if (revisionClient == null)
                return true;

            if (revisionServer == null)
                return false;

            switch (revisionType)
            {
                case RevisionType.CityList:
                    if (revisionClient.CityList == 0)
                        return true;
                    else if (revisionServer.CityList == 0)
                        return false;
                    else
                        return revisionClient.CityList < revisionServer.CityList;
                case RevisionType.StreetList:
                    if (revisionClient.StreetList == 0)
                        return true;
                    else if (revisionServer.StreetList == 0)
                        return false;
                    else
                        return revisionClient.StreetList < revisionServer.StreetList;
                case RevisionType.Nomenclature:
                    if (revisionClient.Nomenclature == 0)
                        return true;
                    else if (revisionServer.Nomenclature == 0)
                        return false;
                    else
                        return revisionClient.Nomenclature < revisionServer.Nomenclature;
                case RevisionType.TerminalList:
                    if (revisionClient.TerminalList == 0)
                        return true;
                    else if (revisionServer.TerminalList == 0)
                        return false;
                    else
                        return revisionClient.TerminalList < revisionServer.TerminalList;
                case RevisionType.OrganizationInfo:
                    if (revisionClient.OrganizationInfo == 0)
                        return true;
                    else if (revisionServer.OrganizationInfo == 0)
                        return false;
                    else
                        return revisionClient.OrganizationInfo < revisionServer.OrganizationInfo;
                case RevisionType.StopList:
                    if (revisionClient.StopList == 0)
                        return true;
                    else if (revisionServer.StopList == 0)
                        return false;
                    else
                        return revisionClient.StopList < revisionServer.StopList;
                case RevisionType.PaymentTypeList:
                    if (revisionClient.PaymentTypeList == 0)
                        return true;
                    else if (revisionServer.PaymentTypeList == 0)
                        return false;
                    else
                        return revisionClient.PaymentTypeList < revisionServer.PaymentTypeList;
                case RevisionType.WorkBreakList:
                    if (revisionClient.WorkBreakList == 0)
                        return true;
                    else if (revisionServer.WorkBreakList == 0)
                        return false;
                    else
                        return revisionClient.WorkBreakList < revisionServer.WorkBreakList;
                case RevisionType.ActionList:
                    if (revisionClient.ActionList == 0)
                        return true;
                    else if (revisionServer.ActionList == 0)
                        return false;
                    else
                        return revisionClient.ActionList < revisionServer.ActionList;
                case RevisionType.DeliveryIntervalList:
                    if (revisionClient.DeliveryIntervalList == 0)
                        return true;
                    else if (revisionServer.DeliveryIntervalList == 0)
                        return false;
                    else
                        return revisionClient.DeliveryIntervalList < revisionServer.DeliveryIntervalList;
            }

            return true;
        }

        /// <summary>
        /// Sets one revision on the instance and writes the whole state at once under
        /// revisionClient, the key RevisionClient reads, so no separate assignment to
        /// RevisionClient is needed.
        /// </summary>
        public static void Update(this RevisionState revisionClient, RevisionType revisionType, int revision)
        {

            switch (revisionType)
            {
                case RevisionType.CityList: revisionClient.CityList = revision; break;
                case RevisionType.StreetList: revisionClient.StreetList = revision; break;
                case RevisionType.Nomenclature: revisionClient.Nomenclature = revision; break;
                case RevisionType.TerminalList: revisionClient.TerminalList = revision; break;
                case RevisionType.OrganizationInfo: revisionClient.OrganizationInfo = revision; break;
                // A StopList update also writes the same number into OrganizationInfo, so after
                // Update(StopList, 9) both read 9.
                case RevisionType.StopList:
                    revisionClient.StopList = revision;
                    revisionClient.OrganizationInfo = revision;
                    break;
                case RevisionType.PaymentTypeList: revisionClient.PaymentTypeList = revision; break;
                case RevisionType.WorkBreakList: revisionClient.WorkBreakList = revision; break;
                case RevisionType.ActionList: revisionClient.ActionList = revision; break;
                case RevisionType.DeliveryIntervalList: revisionClient.DeliveryIntervalList = revision; break;
            }

            Util.SetSharedValue("revisionClient", JsonConvert.SerializeObject(revisionClient));
        }

        #region Start service

        /// <summary>
        /// Stored under startLastDateTime, with the same en-US round trip and MinValue fallback as
        /// the other timestamps.
        /// </summary>
        public static DateTime StartSuccessLastDateTime
        {
            get
            {
                var str = Util.GetSharedString("startLastDateTime", DateTime.MinValue.ToShortDateString());

                try { return System.Convert.ToDateTime(str, CultureInfo.GetCultureInfo("en-US")); }
                catch { return DateTime.MinValue; }
            }
            set
            {
                Util.SetSharedValue("startLastDateTime", value.ToString(CultureInfo.GetCultureInfo("en-US")));
            }
        }
        #endregion

        #region OnlinePay

        #region Card
        /// <summary>
        /// Migrates on read: if the older onlinePayCardHash key holds text that DecryptRijndael
        /// turns into a non-empty value, that value is re-encrypted with EncryptString under
        /// onlinePayCardHashEncrypt, the old key is removed and the value returned. Otherwise,
        /// including when the old text decrypts to nothing, the newer key is decrypted. The setter
        /// writes only the newer key.
        /// </summary>
        public static string OnlinePayCardHash
        {
            get {
                string result1c = Util.GetSharedString("onlinePayCardHash", string.Empty);
                if (UtilShared.IsNotNull(result1c)) 
                {
                    string result = AesCrypt.DecryptRijndael(result1c);
                    if (UtilShared.IsNotNull(result))
                    {
                        // The old key is removed only after a successful decrypt, so a value moves
                        // to the newer key once and later reads go straight to it.
                        Util.RemoveKey("onlinePayCardHash");
                        Util.SetSharedValue("onlinePayCardHashEncrypt", AesCrypt.EncryptString(result));
                        return result;
                    }
                }
                return AesCrypt.DecryptString(Util.GetSharedString("onlinePayCardHashEncrypt", string.Empty)
                );
            }
            set { Util.SetSharedValue("onlinePayCardHashEncrypt", AesCrypt.EncryptString(value)); }
        }

        public static bool CardOnlineSave
        {
            get { return Util.GetSharedBoolean("cardOnlineSave", true); }
            set { Util.SetSharedValue("cardOnlineSave", value); }
        }
        /// <summary>
        /// Returns null while no bank is recorded for the last card, whatever text is stored;
        /// otherwise applies the same one-time move from cardOnlinePanHashLast to
        /// cardOnlinePanEncryptLast as OnlinePayCardHash.
        /// </summary>
        public static string CardOnlinePanLast
        {
            get
            {
                if (AppSettings.CardOnlineBankLast == OnlinePayType.None)
                    return null;

                string result1c = Util.GetSharedString("cardOnlinePanHashLast", string.Empty);
                if (UtilShared.IsNotNull(result1c))
                {
                    string result = AesCrypt.DecryptRijndael(result1c);
                    if (UtilShared.IsNotNull(result))
                    {
                        Util.RemoveKey("cardOnlinePanHashLast");
                        Util.SetSharedValue("cardOnlinePanEncryptLast", AesCrypt.EncryptString(result));
                        return result;
                    }
                }
                return AesCrypt.DecryptString(Util.GetSharedString("cardOnlinePanEncryptLast", string.Empty));
            }
            set { Util.SetSharedValue("cardOnlinePanEncryptLast", AesCrypt.EncryptString(value)); }
        }
        /// <summary>
        /// Same None check and one-time move as CardOnlinePanLast, from cardOnlineRebillIdHashLast
        /// to cardOnlineRebillIdEncryptLast.
        /// </summary>
        public static string CardOnlineRebillIdLast
        {
            get
            {
                if (AppSettings.CardOnlineBankLast == OnlinePayType.None)
                    return null;

                string result1c = Util.GetSharedString("cardOnlineRebillIdHashLast", string.Empty);
                if (UtilShared.IsNotNull(result1c))
                {
                    string result = AesCrypt.DecryptRijndael(result1c);
                    if (UtilShared.IsNotNull(result))
                    {
                        Util.RemoveKey("cardOnlineRebillIdHashLast");
                        Util.SetSharedValue("cardOnlineRebillIdEncryptLast", AesCrypt.EncryptString(result));
                        return result;
                    }
                }
                return AesCrypt.DecryptString(Util.GetSharedString("cardOnlineRebillIdEncryptLast", string.Empty));
            }
            set { Util.SetSharedValue("cardOnlineRebillIdEncryptLast", AesCrypt.EncryptString(value)); }
        }
        /// <summary>
        /// Stored as an int and cast to the enum; the card PAN and rebill id getters return null
        /// while this is None.
        /// </summary>
        public static OnlinePayType CardOnlineBankLast
        {
            get { return (OnlinePayType)Util.GetSharedInt("cardOnlineBankLast"); }
            set { Util.SetSharedValue("cardOnlineBankLast", (int)value); }
        }
        #endregion

        #region OrderSendSaved
        public class OrderSendSavedStateType
        {
            public OrderRequest OrderRequest { get; set; }
        }

        /// <summary>
        /// Keeps an order request for half an hour: the getter returns null when the save stamp is
        /// missing, unparsable or more than 30 minutes old, so a state saved at 12:00 is returned
        /// at 12:29 and null at 12:31. The payload is JSON encrypted with AesCrypt, and any decrypt
        /// or deserialize failure also gives null.
        /// </summary>
        public static OrderSendSavedStateType OrderSendSavedState
        {
            get
            {
                var str = Util.GetSharedString("orderSendSavedStateChange", DateTime.MinValue.ToShortDateString());
                DateTime dateChange;

                try { dateChange = System.Convert.ToDateTime(str, CultureInfo.GetCultureInfo("en-US")); }
                catch { dateChange = DateTime.MinValue; }

                if (dateChange.AddMinutes(30) < DateTime.Now)
                    return null;


                try
                {
                    return JsonConvert.DeserializeObject<OrderSendSavedStateType>(
                        AesCrypt.DecryptString(Util.GetSharedString("orderSendSavedState", string.Empty)));
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                // Assigning null removes the payload but leaves the timestamp; a non-null value
                // rewrites both, restarting the 30-minute window.
                if (value == null)
                {
                    Util.RemoveKey("orderSendSavedState");
                }
                else
                {
                    Util.SetSharedValue("orderSendSavedState", AesCrypt.EncryptString(UtilShared.Serialized(value)));
                    Util.SetSharedValue("orderSendSavedStateChange", DateTime.Now.ToString(CultureInfo.GetCultureInfo("en-US")));
                }
            }

        }
        #endregion OrderSendSaved

        #region OnlinePaySaved
        /// <summary>
        /// Holds what is needed to resume an online payment: the order, whether to save the card,
        /// the payment key and the Apple Pay and Google Pay merchant settings.
        /// </summary>
        public class OnlinePaySavedStateType
        {
            public OrderRequest OrderRequest { get; set; }
            public bool IsSaveCard { get; set; }
            public string PaymentKey { get; set; }

            public string ApplePayMerchantIdentifier { get; set; }

            public string GooglePayGateway { get; set; }
            public string GooglePayMerchantId { get; set; }
        }

        /// <summary>
        /// Same 30-minute encrypted storage as OrderSendSavedState, under its own payload and
        /// timestamp keys, so the two expire independently.
        /// </summary>
        public static OnlinePaySavedStateType OnlinePaySavedState
        {
            get
            {
                var str = Util.GetSharedString("onlinePaySavedStateChange", DateTime.MinValue.ToShortDateString());
                DateTime dateChange;

                try { dateChange = System.Convert.ToDateTime(str, CultureInfo.GetCultureInfo("en-US")); }
                catch { dateChange = DateTime.MinValue; }

                if (dateChange.AddMinutes(30) < DateTime.Now)
                    return null;

                try
                {
                    return JsonConvert.DeserializeObject<OnlinePaySavedStateType>(
                        AesCrypt.DecryptString(Util.GetSharedString("onlinePaySavedState", string.Empty)));
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                if (value == null)
                {
                    Util.RemoveKey("onlinePaySavedState");
                }
                else
                {
                    Util.SetSharedValue("onlinePaySavedState", AesCrypt.EncryptString(UtilShared.Serialized(value)));
                    Util.SetSharedValue("onlinePaySavedStateChange", DateTime.Now.ToString(CultureInfo.GetCultureInfo("en-US")));
                }
            }
        }
        #endregion OnlinePaySaved

        #endregion OnlinePay

        #region BonusSystem
        // Plashus
        public static class BonusSystem
        {
            #region IsAvailable

            /// <summary>
            /// Needs both the locally stored flag and an external config that exists and has
            /// BonusAvailable; the setter writes only the local flag, so after setting true this
            /// still reads false while the config disallows it.
            /// </summary>
            public static bool IsBonusWalletAvailable  // Платежная система кошельке ПЛАТиУС
            {
                get { return Util.GetSharedBoolean("isPaymentTypeINET", false) && AppConfig.External != null && AppConfig.External.BonusAvailable; }
                set { Util.SetSharedValue("isPaymentTypeINET", value); }
            }

            
            #endregion IsAvailable

            #region Customer
            /// <summary>
            /// Stored encrypted as a Guid string under platiusUserId and parsed with the Guid
            /// constructor, which throws FormatException when the decrypted text is not a Guid.
            /// Guid.Empty marks no customer for IsActive, and Logout removes the key.
            /// </summary>
            public static System.Guid CustomerId // PlatiusUserId
            {
                get {
                    string str = "platiusUserId";
                    System.Guid guidEmpty = System.Guid.Empty;
                    string result1c = Util.GetSharedStringDecrypt(str, guidEmpty.ToString());
                    return new System.Guid(
                        result1c
                    );
                }
                set { Util.SetSharedValueEncrypt("platiusUserId", value.ToString()); }
            }
            /// <summary>
            /// Reads platiusUserId without decryption for SharedPreferencesBonusAndOwnerEncrypt.
            /// </summary>
            public static System.Guid CustomerIdUnencrypt // PlatiusUserId
            {
                get {
                    string str = "platiusUserId";
                    System.Guid guidEmpty = System.Guid.Empty;
                    return new System.Guid(
                        Util.GetSharedString(str, guidEmpty.ToString())); }
            }

            public static string UserCardNumber
            {
                get { return Util.GetSharedStringDecrypt("userCardNumber", string.Empty); }
                set { Util.SetSharedValueEncrypt("userCardNumber", value); }
            }

            /// <summary>
            /// When no track is stored, the default passed in is the decrypted card number;
            /// UserCardTrackUnencrypt passes the raw number the same way.
            /// </summary>
            public static string UserCardTrack
            {
                get { return Util.GetSharedStringDecrypt("userCardTrack", UserCardNumber); }
                set { Util.SetSharedValueEncrypt("userCardTrack", value); }
            }
            public static string UserCardNumberUnencrypt
            {
                get { return Util.GetSharedString("userCardNumber", string.Empty); }
            }

            public static string UserCardTrackUnencrypt
            {
                get { return Util.GetSharedString("userCardTrack", UserCardNumberUnencrypt); }
            }
            public static string Email
            {
                get { return Util.GetSharedStringDecrypt("platiusEmail", string.Empty); }
                set { Util.SetSharedValueEncrypt("platiusEmail", value); }
            }
            public static string EmailUnencrypt
            {
                get { return Util.GetSharedString("platiusEmail", string.Empty); }
            }


            /// <summary>
            /// Empty input gives null, and text the en-US parser rejects also gives null, so the
            /// birthday readers return null rather than throwing on bad stored data.
            /// </summary>
            private static DateTime? GetBirthday(string str)
            {
                if (UtilShared.IsNull(str))
                    return null;

                try { return System.Convert.ToDateTime(str, CultureInfo.GetCultureInfo("en-US")); }
                catch { return null; }
            }
            /// <summary>
            /// Setting null removes the key instead of storing an empty value; a present value is
            /// written encrypted in en-US format to match GetBirthday's parse.
            /// </summary>
            public static DateTime? Birthday
            {
                get { return GetBirthday(Util.GetSharedStringDecrypt("platiusBirthday", DateTime.MinValue.ToShortDateString())); }
                set
                {
                    if (value.HasValue)
                        Util.SetSharedValueEncrypt("platiusBirthday", value.Value.ToString(CultureInfo.GetCultureInfo("en-US")));
                    else
                        Util.RemoveKey("platiusBirthday");
                }
            }

            public static DateTime? BirthdayUnencrypt
            {
                get { return GetBirthday(Util.GetSharedString("platiusBirthday", DateTime.MinValue.ToShortDateString())); }
            }

            public static bool ShouldReceivePromoActionsInfo
            {
                get { return Util.GetSharedBoolean("shouldReceivePromoActionsInfo", false); }
                set { Util.SetSharedValue("shouldReceivePromoActionsInfo", value); }
            }

            #endregion Customer

            #region BonusSum
            /// <summary>
            /// Kept encrypted as a decimal; BonusSumUnencrypt reads the same key raw for migration,
            /// and the rank and wallet values below follow the same pairing.
            /// </summary>
            public static decimal BonusSum
            {
                get { return Util.GetSharedDecimalDecrypt("platiusBonusSum", decimal.Zero); }
                set { Util.SetSharedValueEncrypt("platiusBonusSum", value); }
            }
            public static decimal BonusSumUnencrypt
            {
                get { return Util.GetSharedDecimal("platiusBonusSum", decimal.Zero); }
            }
            #endregion BonusSum

            #region Bonus
            public static string BonusRankName
            {
                get { return Util.GetSharedStringDecrypt("bonusRankName", string.Empty); }
                set { Util.SetSharedValueEncrypt("bonusRankName", value); }
            }
            public static string BonusRankNameUnencrypt
            {
                get { return Util.GetSharedString("bonusRankName", string.Empty); }
            }

            public static decimal BonusRankPercent
            {
                get { return Util.GetSharedDecimalDecrypt("bonusRankPercent", decimal.Zero); }
                set { Util.SetSharedValueEncrypt("bonusRankPercent", value); }
            }
            public static decimal BonusRankPercentUnencrypt
            {
                get { return Util.GetSharedDecimal("bonusRankPercent", decimal.Zero); }
            }

            public static string WalletBalanceList
            {
                get { return Util.GetSharedStringDecrypt("walletBalanceList", string.Empty); }
                set { Util.SetSharedValueEncrypt("walletBalanceList", value); }
            }
            public static string WalletBalanceListUnencrypt
            {
                get { return Util.GetSharedString("walletBalanceList", string.Empty); }
            }

            //Wallet
            public static bool IsBonusRefreshRequired
            {
                // True when the last refresh stamp is missing, unparsable or more than five
                // minutes old, and false when the stamp equals DateTime.MaxValue's text. Example:
                // set false at 10:00, then reads at 10:04 give false and at 10:06 give true.
                get
                {
                    // Если дата меньше 5 минут, значит необходимости обновлять бонусы нет

                    string str = Util.GetSharedString("platiusBonusRefreshDatetime", string.Empty);
                    // Compared as text, so it matches only a stamp written by
                    // DateTime.MaxValue.ToString() under the same culture.
                    if (str == DateTime.MaxValue.ToString())
                        return false;

                    DateTime platiusBonusRefreshDatetime;
                    if (string.IsNullOrEmpty(str) || !DateTime.TryParse(str, out platiusBonusRefreshDatetime))
                        platiusBonusRefreshDatetime = DateTime.MinValue;

                    if ((DateTime.Now - platiusBonusRefreshDatetime).TotalMinutes > 5)
                        return true;

                    return false;
                }
                set
                {
                    // Setting true stores DateTime.MinValue, so the next read is true at once;
                    // setting false stamps the current time, holding refreshes off for five
                    // minutes. Both use current-culture text, matching the getter's TryParse.
                    if (value)
                        Util.SetSharedValue("platiusBonusRefreshDatetime", DateTime.MinValue.ToString());
                    else
                        Util.SetSharedValue("platiusBonusRefreshDatetime", DateTime.Now.ToString());
                }
            }

            public static bool CalculationCheckinByOrderIsError1
            {
                get { return Util.GetSharedBoolean("calculationCheckinByOrderIsError", false); }
                set { Util.SetSharedValue("calculationCheckinByOrderIsError", value); }
            }
            public static decimal BonusByOrder1
            {
                get { return Util.GetSharedDecimal("platiusBonusByOrder", decimal.Zero); }
                set { Util.SetSharedValue("platiusBonusByOrder", value); }
            }
            public static decimal DiscountByOrder1
            {
                get { return Util.GetSharedDecimal("platiusDiscountByOrder", decimal.Zero); }
                set { Util.SetSharedValue("platiusDiscountByOrder", value); }
            }
            #endregion Bonus

            /// <summary>
            /// Active only with a stored customer id and an access token that
            /// AccessTokenResponse.IsConfirm accepts for the full owner phone; AccessTokenCash
            /// gives an empty string when the cached token has expired or belongs to another app
            /// version.
            /// </summary>
            public static bool IsActive
            {
                get {
                    if (CustomerId == System.Guid.Empty)
                        return false;
                    if (!ApiDeliveryWorker.AccessTokenResponse.IsConfirm(AppSettings.OwnerPhoneFull, AppSettings.Delivery.AccessTokenCash))
                        return false;
                    return true;
                }
            }

            /// <summary>
            /// Removes the loyalty, archive and card keys, both the older and the encrypted card
            /// key names, then awaits the push token update with null. Only after that does it
            /// blank the owner phone, name and promo code, delete local history and addresses, and
            /// clear the access and refresh tokens. Being async void it cannot be awaited, so a
            /// caller may continue before the steps after the push token update have run.
            /// </summary>
            public static async void Logout()
            {
                Util.RemoveKey("platiusUserId");
                Util.RemoveKey("platiusToken");
                Util.RemoveKey("platiusEmail");
                Util.RemoveKey("platiusBirthday");
                Util.RemoveKey("platiusBonusSum");
                Util.RemoveKey("platiusBonusByOrder");
                Util.RemoveKey("platiusDiscountByOrder");
                Util.RemoveKey("platiusBonusRefreshDatetime");
                Util.RemoveKey("userCardNumber");
                Util.RemoveKey("userCardTrack");
                Util.RemoveKey("ArchiveIsload");
                Util.RemoveKey("onlinePayCardHash");
                Util.RemoveKey("cardOnlineSave");
                Util.RemoveKey("cardOnlinePanHashLast");
                Util.RemoveKey("cardOnlineRebillIdHashLast");
                Util.RemoveKey("onlinePayCardHashEncrypt");
                Util.RemoveKey("cardOnlinePanEncryptLast");
                Util.RemoveKey("cardOnlineRebillIdEncryptLast");
                Util.RemoveKey("cardOnlineBankLast");

                await FirebaseShared.UpdatePushToken(null);

                AppSettings.OwnerPhone = string.Empty;
                AppSettings.OwnerName = string.Empty;
                AppSettings.PromoCode = null;

                DatabaseHelper.DeleteHistory();
                DatabaseHelper.DeleteAddressList();

                // A null access token clears the cached token, and the null refresh token is
                // stored as the new refresh token.
                AppSettings.Delivery.UpdateCashAccessToken(null, null);
            }

        }
        #endregion BonusSystem
    }
}
