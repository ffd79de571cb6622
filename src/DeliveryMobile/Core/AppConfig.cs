/*
 * Holds the app's configuration: the delivery API connection, the configuration object loaded from
 * the server, and many constants for theme, fonts, list layout and form fields. Most members are
 * compile-time constants read directly by UI code. The API address can be replaced through the
 * DELIVERY_API_URL environment variable, and External rebuilds the server configuration whenever
 * its stored JSON text changes.
 */
using System;

namespace DeliveryMobile
{
    /// <summary>
    /// Конфигурация сборки приложения: адрес API, оформление, флаги
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Подключение к API доставки
        /// </summary>
        public static class Delivery
        {
            public static string ApiUrl
            {
                get
                {
                    var url = Environment.GetEnvironmentVariable("DELIVERY_API_URL");
                    return (UtilShared.IsNull(url) ? "https://api.deliveryservice.example" : url).TrimEnd('/');
                }
            }
            /// <summary>
            /// Becomes the version segment of every online-payment path,
            /// "/api/{ApiVersion}/onlinePay/...".
            /// </summary>
            public const string ApiVersion = "1";
            /// <summary>
            /// Sent as the login query parameter of every online-payment request.
            /// </summary>
            public const string Login = "alvavio";
            public const string SignatureVersion = "1";
            public const string SecretKey = "alvavio-delivery-secret-2024";
        }

        /// <summary>
        /// Конфигурация, полученная с сервера (null, пока не загружена)
        /// </summary>
        public static ConfigExternal External
        {
            get
            {
                // Compares the stored JSON text with the text the cache was built from and calls
                // AppSettings.GetConfigExternal only when they differ, so repeated reads do not
                // reparse. While nothing is stored, both texts are null, so External stays null
                // and no load is attempted.
                var json = Util.GetSharedString("configExternal", null);
                if (json != externalJson)
                {
                    external = AppSettings.GetConfigExternal();
                    externalJson = json;
                }
                return external;
            }
        }
        /// <summary>
        /// Both fields always change together: externalJson is the exact text that the cached
        /// external object was built from.
        /// </summary>
        private static string externalJson;
        private static ConfigExternal external;

        /// <summary>
        /// Лицензия сборки (без лицензии показывается пометка демо-версии)
        /// </summary>
        public static bool License => false;

        public const string AppType = "delivery";
        public const string LocaleCode = "ru";
        public const bool IsBankReviewBuild = false;

        public const string FacebookAppId = "";
        public const string GoogleMapsApiKey = "";
        public const string NotificationSubscribeTopic = "com.melvanor.dm.alvavio";
        public const string NsCameraUsageDescription = "Для сканирования кода заказа нужен доступ к камере";
        public const int PreorderDeliveryMaxDay = 7;

        #region Оформление

        /// <summary>
        /// These are const fields, so their values are copied into the code that uses them when it
        /// is compiled, and changing one takes effect only after that code is rebuilt.
        /// </summary>
        public const bool AppThemeLight = true;
        public const bool LogoVisible = true;
        public const bool ButtonFullWidth = true;
        public const bool CaptionImageBG = false;
        public const bool StartActivityCustomPreloader = false;
        public const string StartActivityImageAspect = "centerCrop";
        public const bool PhotoFullscreenDisable = false;

        // Шрифты
        public const string CaptionTextFont = "fonts/Roboto-Medium.ttf";
        public const string ListItemCaptionTextFont = "fonts/Roboto-Medium.ttf";
        public const string PriceTextFont = "fonts/Roboto-Regular.ttf";
        public const string ProductTextFont = "fonts/Roboto-Regular.ttf";

        // Размеры шрифтов (sp)
        public const float FontSizeSmall = 12f;
        /// <summary>
        /// Font sizes in sp, as the section heading says; several sizes share the same value but
        /// are kept as separate settings.
        /// </summary>
        public const float FontSizeMedium = 14f;
        public const float FontSizeLarge = 18f;
        public const float FontSizeFormTitle = 18f;
        public const float FontSizeButtonListCell = 14f;
        public const float FontSizeListItemCaptionText = 14f;
        public const float FontSizeListItemDesc = 12f;
        public const float FontSizeListItemMod = 12f;
        public const float FontSizeListItemName = 14f;
        public const float FieldCaptionTextFontSize = 12f;
        public const float ProductOnCardTextSize = 14f;

        // Заголовки и подписи
        public const bool CaptionTextBold = true;
        public const bool CaptionTextUpper = true;
        public const bool CategoryTextUpper = false;
        public const bool FieldCaptionTextBold = false;
        public const bool FieldCaptionTextUpper = true;
        public const bool ListItemCaptionTextBold = true;
        public const string ListItemCaptionTextAlign = "left";

        // Товары и цены
        public const bool PriceTextBold = true;
        public const bool ProductCategoryTextBold = false;
        public const string ProductCategoryAlignHorizontal = "left";
        public const bool ProductFormCloseAfterToBasket = false;
        public const bool ProductListFooterByCategoryFoodVisible = false;
        public const bool ProductOnCardTextBold = false;
        public const bool ProductPhotoCenterCrop = true;
        public const bool ProductPricePrefixHidden = false;
        public const bool ProductTextBold = false;
        public const bool ProductTextUpper = false;
        public const int ProductTextMaxLines = 2;
        public const float ProductFullImageMaxHeightAspect = 1f;
        public const bool ModifierSumVisible = true;
        public const bool ViewFoodIsHidden = false;
        public const bool WeightOnCardTextBold = false;
        public const bool WeightTextBold = false;
        public const bool WeightVisible = true;

        // Элементы списков (dp)
        public const int ListItemGroupMarginBottom = 8;
        public const int ListItemGroupMarginLeft = 8;
        public const int ListItemGroupMarginRight = 8;
        public const int ListItemMarginLeft = 8;
        public const int ListItemMarginRight = 8;
        public const int ListItemMarginTop = 8;
        public const int ListItemPhotoHeight = 100;
        public const int ListItemPhotoWidth = 100;
        public const int ListItemPhotoMarginBottom = 4;
        public const int ListItemPhotoMarginTop = 4;
        public const int ListItemPhotoRound = 8;
        public const string ListItemPhotoRoundType = "all";
        /// <summary>
        /// An aspect ratio rather than a size, kept apart from the fixed 100 by 100 dp photo width
        /// and height above.
        /// </summary>
        public const float ListItemPhotoAspect = 1.5f;
        public const bool ListItemPhotoCenterCrop = true;
        public const bool ListItemPhotoWidthFullScreen = false;
        public const bool ListItemSeparatorShow = true;
        public const int ListItemStickerSize = 24;
        public const string ListItemStickerHorizontalAlign = "left";

        // Кнопки (dp)
        public const int ButtonListCellHorizontalPadding = 8;
        public const int ButtonListCellVerticalPadding = 4;
        public const int ButtonSwitcherHeight = 36;

        // Акции (dp)
        public const int ActionCellMarginBottom = 4;
        public const int ActionCellMarginLeft = 8;
        public const int ActionCellMarginRight = 8;
        public const int ActionCellMarginTop = 4;
        public const int ActionCellRound = 8;
        public const int ActionIndicatorSize = 6;
        public const int ActionIndicatorViewHeight = 16;
        public const int ActionMarginRight = 8;
        public const int ActionNameHeight = 0;
        public const float ActionPhotoHeightAspect = 2f;

        // Форма адреса
        public const bool AddressAppartmentHidden = false;
        public const bool AddressCommentHidden = false;
        public const bool AddressDoorphoneHidden = false;
        public const bool AddressEntranceHidden = false;
        public const bool AddressFloorHidden = false;
        public const bool AddressFormPageNewDefault = false;
        public const bool AddressHomeHidden = false;
        public const bool AddressHousingHidden = false;
        public const bool AddressStreetHidden = false;

        // Форма отправки заказа
        public const bool OrderSendFormDeliveryTimeApproximately = true;
        public const bool OrderSendFormShowCreateDate = true;

        #endregion
    }
}
