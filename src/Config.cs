/*
 * Holds the app's remote settings, which Newtonsoft.Json fills from a JSON object with camelCase
 * keys, and turns the raw values into ready-to-use defaults, enums, lists and flags. Raw values
 * sit in properties tagged with JsonProperty, some of them private, and a separate getter reads
 * each one on demand. None of these getters caches its result, so each read rebuilds lists and
 * re-parses strings. Several getters also read AppConfig, AppSettings, UtilShared or AesCrypt, so
 * their result depends on the state of those at call time. The object has to be deserialized
 * before any getter is read; otherwise each getter falls back to its default.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace DeliveryMobile
{
    /// <summary>
    /// Settings object for the mobile client. A bool key missing from the JSON leaves false, and a
    /// missing int leaves 0. The getters below give non-zero defaults only where they are coded
    /// explicitly.
    /// </summary>
    public class ConfigExternal
    {
        /// <summary>
        /// Tab identifiers are all lowercase because TabList lowercases every configured entry
        /// before callers compare it with these constants.
        /// </summary>
        public static class TabListEnum
        {
            public const string Loyality = "loyality";
            public const string Menu = "menu";
            public const string Profile = "profile";
            public const string Basket = "basket";
            public const string About = "about";
            public const string AboutWeb = "aboutweb";
            public const string Search = "search";
        }

        #region Отображение закладок

        [JsonProperty("orderTypeRequired")]
        public bool OrderTypeRequired { get; set; }

        /// <summary>
        /// Raw tab names as sent by the server. The property is private, but Newtonsoft.Json still
        /// fills it because of the JsonProperty attribute. Read it only through TabList, which
        /// cleans it up.
        /// </summary>
        [JsonProperty("tabList")]
        private List<string> tabList { get; set; }

        /// <summary>
        /// Builds the bottom-menu tab order anew on every read. The server's order and any
        /// duplicates are kept, and the raw list is never modified.
        /// </summary>
        public List<string> TabList
        {
            // Меню внизу главной формы
            get
            {
                // The default four tabs apply only when the key is absent or null. An empty JSON
                // array is not null, so it yields an empty tab list instead of the defaults.
                if (tabList == null)
                    return new List<string>() { TabListEnum.Menu, TabListEnum.Profile, TabListEnum.Basket, TabListEnum.About };

                // Where(...).ToList() copies into a new list, so the lowercasing below does not
                // touch tabList. Entries that UtilShared.IsNotNull rejects are dropped here,
                // before ToLower is called on them.
                var resList = tabList.Where(x => UtilShared.IsNotNull(x)).ToList();
                // Lowercasing lets mixed-case server values match the TabListEnum constants. For
                // example, ["Menu", "BASKET"] becomes ["menu", "basket"].
                for (int i = 0; i < resList.Count; i++)
                    resList[i] = resList[i].ToLower();

                return resList;
            }
        }

        [JsonProperty("organizationEmail")]
        public string OrganizationEmail { get; set; }
        [JsonProperty("userAgreement")]
        public string UserAgreement { get; set; }
        [JsonProperty("nomenclatureRevisionWarning")]
        public string NomenclatureRevisionWarning { get; set; }
        /// <summary>
        /// Social page links are passed through unchanged and are not checked. An absent key leaves
        /// null.
        /// </summary>
        [JsonProperty("facebookPageUrl")]
        public string FacebookPageUrl { get; set; }
        [JsonProperty("instagramPageUrl")]
        public string InstagramPageUrl { get; set; }
        [JsonProperty("telegramPageUrl")]
        public string TelegramPageUrl { get; set; }
        [JsonProperty("tiktokPageUrl")]
        public string TiktokPageUrl { get; set; }
        [JsonProperty("vkPageUrl")]
        public string VkPageUrl { get; set; }
        [JsonProperty("whatsappPageUrl")]
        public string WhatsappPageUrl { get; set; }
        [JsonProperty("youtubePageUrl")]
        public string YoutubePageUrl { get; set; }
        /// <summary>
        /// Stop-list visibility and modifier sorting/hiding flags are plain passthroughs and
        /// default to false when the server omits them.
        /// </summary>
        [JsonProperty("productInStopListVisible")]
        public bool ProductInStopListVisible { get; set; }
        [JsonProperty("modifierInStopListVisible")]
        public bool ModifierInStopListVisible { get; set; }
        [JsonProperty("groupModifierSortAZ")]
        public bool GroupModifierSortAZ { get; set; }
        [JsonProperty("modifierSortAZ")]
        public bool ModifierSortAZ { get; set; }
        [JsonProperty("switcherModifierPriceHidden")]
        public bool SwitcherModifierPriceHidden { get; set; }
        [JsonProperty("productModifierGroupHidden")]
        public bool ProductModifierGroupHidden { get; set; }

        #region Evotor Инет Торгии

        [JsonProperty("deliveryInfoUrl")]
        public string DeliveryInfoUrl { get; set; }

        [JsonProperty("userAgreementUrl")]
        public string UserAgreementUrl { get; set; }

        [JsonProperty("privacyPolicyUrl")]
        public string PrivacyPolicyUrl { get; set; }

        [JsonProperty("contractOfferUrl")]
        public string ContractOfferUrl { get; set; }

        /// <summary>
        /// No fallback is applied here, so a config without this key yields 0 minutes.
        /// </summary>
        [JsonProperty("defaultSelfServiceDurationInMinutes")]
        public int DefaultSelfServiceDurationInMinutes { get; set; }

        [JsonProperty("privateMenuEnabled")]
        public bool PrivateMenuEnabled { get; set; }

        /// <summary>
        /// Raw server switch for marketing actions. Callers should read MarketingActionAvailable,
        /// which also takes the two hide flags into account.
        /// </summary>
        [JsonProperty("marketingActionAvailable")]
        private bool marketingActionAvailable { get; set; }

        /// <summary>
        /// Marketing actions count as available only when the server enables them and they can
        /// appear in at least one place. Example: enabled=true, MainHidden=true and
        /// LoylityHidden=true give false; if either flag is false, the result is true.
        /// </summary>
        public bool MarketingActionAvailable
        {
            get
            {
                return marketingActionAvailable && (!MarketingActionMainHidden || !MarketingActionLoylityHidden);
            }
        }

        /// <summary>
        /// Slide interval with a fallback of 5. The fallback applies only when the key is missing
        /// or null; an explicit 0 from the server is returned as 0.
        /// </summary>
        public int MarketingActionSlideInterval
        {
            get { return marketingActionSlideInterval ?? 5; }
        }

        /// <summary>
        /// Nullable, so that an absent key can be told apart from an explicit 0 in
        /// MarketingActionSlideInterval.
        /// </summary>
        [JsonProperty("marketingActionSlideInterval")]
        private int? marketingActionSlideInterval { get; set; }

        [JsonProperty("marketingActionMainHidden")]
        public bool MarketingActionMainHidden { get; set; }

        [JsonProperty("marketingActionLoylityHidden")]
        public bool MarketingActionLoylityHidden { get; set; }

        /// <summary>
        /// Raw authorization method names, matched case-insensitively by GetAuthorizationTypeList.
        /// </summary>
        [JsonProperty("authorizationType")]
        private List<string> AuthorizationTypeStr { get; set; }

        /// <summary>
        /// Builds the login methods to offer, always in the order Telegram, Call, Sms. Each method
        /// is added at most once however often it repeats in the config. The result is never empty,
        /// because the last step fills in Call and Sms.
        /// </summary>
        public List<AuthorizationTypeEnum> GetAuthorizationTypeList(bool isTelegramAvailable)
        {
            List<AuthorizationTypeEnum> resList = new List<AuthorizationTypeEnum>();
            // Telegram is taken only when the caller reports it usable. A "telegram" entry is
            // skipped silently when isTelegramAvailable is false.
            if (isTelegramAvailable && AuthorizationTypeStr != null)
            {
                if (AuthorizationTypeStr.Any(x => UtilShared.IsNotNull(x) && x.ToLower() == "telegram"))
                    resList.Add(AuthorizationTypeEnum.Telegram);
            }
            // Call and Sms are read from the primary list whatever the value of
            // isTelegramAvailable.
            if (AuthorizationTypeStr != null)
            {
                if (AuthorizationTypeStr.Any(x => UtilShared.IsNotNull(x) && x.ToLower() == "call"))
                    resList.Add(AuthorizationTypeEnum.Call);
            }
            if (AuthorizationTypeStr != null)
            {
                if (AuthorizationTypeStr.Any(x => UtilShared.IsNotNull(x) && x.ToLower() == "sms"))
                    resList.Add(AuthorizationTypeEnum.Sms);
            }
            // The reserve list is used only when Telegram is unusable and the primary list
            // produced nothing. Example: authorizationType ["telegram"],
            // isTelegramAvailable=false, reserve ["sms"] gives [Sms]. Any "telegram" entry in the
            // reserve list is ignored.
            if (!isTelegramAvailable && !resList.Any())
            {
                if (AuthorizationTypeTelegramReserveStr != null)
                {
                    if (AuthorizationTypeTelegramReserveStr.Any(x => UtilShared.IsNotNull(x) && x.ToLower() == "call"))
                        resList.Add(AuthorizationTypeEnum.Call);
                }
                if (AuthorizationTypeTelegramReserveStr != null)
                {
                    if (AuthorizationTypeTelegramReserveStr.Any(x => UtilShared.IsNotNull(x) && x.ToLower() == "sms"))
                        resList.Add(AuthorizationTypeEnum.Sms);
                }
            }

            // Final fallback, reached when both lists are null or hold no recognized names.
            // Example: authorizationType ["email"] and no reserve list give [Call, Sms].
            if (resList.Count() == 0)
            {
                resList.Add(AuthorizationTypeEnum.Call);
                resList.Add(AuthorizationTypeEnum.Sms);
            }

            return resList;
        }


        /// <summary>
        /// Fallback authorization names. They are read only by the branch in
        /// GetAuthorizationTypeList that runs when Telegram is unusable and the primary list
        /// matched nothing.
        /// </summary>
        [JsonProperty("authorizationTypeTelegramReserve")]
        private List<string> AuthorizationTypeTelegramReserveStr { get; set; }

        [JsonProperty("phoneNumberOnlyAuth")]
        public bool PhoneNumberOnlyAuth { get; set; }

        [JsonProperty("saveAddressDisable")]
        public bool SaveAddressDisable { get; set; }

        [JsonProperty("promoCodeAvailable")]
        public bool PromoCodeAvailable { get; set; }

        /// <summary>
        /// Raw list of profile fields the user must fill in. The four getters below test it for
        /// particular names.
        /// </summary>
        [JsonProperty("userPartsRequired")]
        public List<string> UserPartsRequired { get; set; }

        /// <summary>
        /// True only if the list contains exactly "sex". The comparison is case-sensitive, so "Sex"
        /// does not match. A null list gives false.
        /// </summary>
        public bool UserPartsRequiredSex
        {
            get
            {
                if (UserPartsRequired != null)
                    return UserPartsRequired.Any(x => x == "sex");
                return false;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on "email". A null list gives false.
        /// </summary>
        public bool UserPartsRequiredEmail
        {
            get
            {
                if (UserPartsRequired != null)
                    return UserPartsRequired.Any(x => x == "email");
                return false;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on "birthday". A null list gives false.
        /// </summary>
        public bool UserPartsRequiredBirthday
        {
            get
            {
                if (UserPartsRequired != null)
                    return UserPartsRequired.Any(x => x == "birthday");
                return false;
            }
        }

        /// <summary>
        /// Unlike the three getters above, this match is case-insensitive and skips null entries
        /// through ?. so "CardNumber" and "cardnumber" both count.
        /// </summary>
        public bool UserPartsRequiredCardNumber
        {
            get
            {
                if (UserPartsRequired != null)
                    return UserPartsRequired.Any(x => x?.ToLower() == "cardnumber");
                return false;
            }
        }

        /// <summary>
        /// Order-sending, push-notification and customer-card settings are passthroughs without
        /// defaults. Missing ints read as 0 and missing strings as null.
        /// </summary>
        [JsonProperty("orderSendAuthorizationRequired")]
        public bool OrderSendAuthorizationRequired { get; set; }

        [JsonProperty("userPushNotificationDefault")]
        public bool UserPushNotificationDefault { get; set; }

        [JsonProperty("customerCardDynamic")]
        public bool CustomerCardDynamic { get; set; }


        [JsonProperty("customerCardTimeout")]
        public int CustomerCardTimeout { get; set; }


        [JsonProperty("customerCardEncryptKey")]
        public string CustomerCardEncryptKey { get; set; }

        /// <summary>
        /// Raw list of analytics event names. Each MetricaEventList... getter below checks it for
        /// one lowercase name.
        /// </summary>
        [JsonProperty("metricaEventList")]
        public List<string> MetricaEventList { get; set; }

        /// <summary>
        /// Each Metrica getter lowercases every entry and compares it to one name for equality.
        /// "Init" and "INIT" both enable this event, and a null list gives false.
        /// </summary>
        public bool MetricaEventListInitApp
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "init");
                return false;
            }
        }

        public bool MetricaEventListStartApp
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "start");
                return false;
            }
        }

        public bool MetricaEventListLoginUser
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "login");
                return false;
            }
        }

        public bool MetricaEventListGroupSelect
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "group");
                return false;
            }
        }

        public bool MetricaEventListActionSelect
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "action");
                return false;
            }
        }

        public bool MetricaEventListProductSelect
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "product");
                return false;
            }
        }

        public bool MetricaEventListAddBasket
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "basket");
                return false;
            }
        }

        public bool MetricaEventListCheckoutOrder
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "checkout");
                return false;
            }
        }

        /// <summary>
        /// Equality rather than a prefix test keeps this separate from MetricaEventListOrderSend:
        /// "ordersendprepare" does not turn on the "ordersend" event, and the reverse holds too.
        /// </summary>
        public bool MetricaEventListOrderSendPrepare
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "ordersendprepare");
                return false;
            }
        }

        /// <summary>
        /// Matches only the exact lowercase name "ordersend".
        /// </summary>
        public bool MetricaEventListOrderSend
        {
            get
            {
                if (MetricaEventList != null)
                    return MetricaEventList.Any(x => x.ToLower() == "ordersend");
                return false;
            }
        }

        /// <summary>
        /// Check-in flags also feed MenuBarCodeVisible further down, so turning check-in off can
        /// hide the barcode button.
        /// </summary>
        [JsonProperty("checkinOrderAvailable")]
        public bool CheckinOrderAvailable { get; set; }

        [JsonProperty("checkinOrderCameraHidden")]
        public bool CheckinOrderCameraHidden { get; set; }

        #endregion

        #endregion
        #region Закладка меню

        #region Группы товаров

        [JsonProperty("groupListHidden")]
        public bool GroupListHidden { get; set; }

        /// <summary>
        /// Количество колонок у списка групп-категорий
        /// Значение по умолчанию == 1
        /// </summary>
        [JsonProperty("groupListColumnCount")]
        private int groupListColumnCount { get; set; }

        /// <summary>
        /// Column count for the group list. Zero or negative values, including an absent key, fall
        /// back to 1. Example: -2 gives 1 and 3 gives 3.
        /// </summary>
        public int GroupListColumnCount
        {
            get
            {
                if (groupListColumnCount > 0)
                    return groupListColumnCount;
                return 1;
            }
        }

        [JsonProperty("groupListItemHeightAspect")]
        private float groupListItemHeightAspect { get; set; }

        /// <summary>
        /// Height aspect of group items. Any value ≤ 0, including an absent key, becomes 2.4f.
        /// </summary>
        public float GroupListItemHeightAspect
        {
            get
            {
                if (groupListItemHeightAspect <= 0)
                    return 2.4f;
                return groupListItemHeightAspect;
            }
        }

        #endregion

        #region Товары

        [JsonProperty("buttonProductListToBasketHidden")]
        public bool ButtonProductListToBasketHidden { get; set; }

        [JsonProperty("searchButtonHidden")]
        public bool SearchButtonHidden { get; set; }


        /// <summary>
        /// Открыть выбор филиала сразу после аутентификации
        /// </summary>
        [JsonProperty("regionSelectAfterStart")]
        public bool RegionSelectAfterStart { get; set; }

        /// <summary>
        /// Raw item count for the department list. It is a float, so fractional counts can arrive
        /// from the server.
        /// </summary>
        [JsonProperty("departmentItemCount")]
        private float departmentItemCount { get; set; }

        /// <summary>
        /// Only an exact 0, which is also what an absent key leaves, is replaced with 3.3f. A
        /// negative value is passed through unchanged, unlike GroupListColumnCount.
        /// </summary>
        public float DepartmentItemCount
        {
            get
            {
                if (departmentItemCount.Equals(0))
                    return 3.3f;
                return departmentItemCount;
            }
        }

        [JsonProperty("departmentItemWidthToHeightAspect")]
        private float departmentItemWidthToHeightAspect { get; set; }

        /// <summary>
        /// Width-to-height aspect of department items. Only an exact 0 falls back to 1.3f; other
        /// values, negative ones included, are returned as sent.
        /// </summary>
        public float DepartmentItemWidthToHeightAspect
        {
            get
            {
                if (departmentItemWidthToHeightAspect.Equals(0))
                    return 1.3f;
                return departmentItemWidthToHeightAspect;
            }
        }

        [JsonProperty("departmentFullShowAtStart")]
        public bool DepartmentFullShowAtStart { get; set; }

        [JsonProperty("departmentNameHidden")]
        public bool DepartmentNameHidden { get; set; }

        [JsonProperty("barcodeCardAvailable")]
        public bool BarcodeCardAvailable { get; set; }


        [JsonProperty("barcodeCardShowNumber")]
        public bool BarcodeCardShowNumber { get; set; }



        [JsonProperty("workBreakPluginEnable")]
        public bool WorkBreakPluginEnable { get; set; }

        /// <summary>
        /// Скрывать стоимость доставки в корзине
        /// </summary>
        [JsonProperty("deliveryServiceOnBasketHidden")]
        public bool DeliveryServiceOnBasketHidden { get; set; }

        /// <summary>
        /// Автоматически добавлять бесплатный товар в корзину
        /// </summary>
        [JsonProperty("freeProductAddBasketAuto")]
        public bool FreeProductAddBasketAuto { get; set; }

        /// <summary>
        /// Текст уведомлением в корзине с клиентским описанием
        /// </summary>
        [JsonProperty("textStaticBasketNotification")]
        public string TextStaticBasketNotification { get; set; }

        #endregion

        #endregion

        #region Закладка корзина

        /// <summary>
        /// Raw order type choice as one string, not a list, so only one of "delivery" or
        /// "selfservice" can be singled out.
        /// </summary>
        [JsonProperty("orderTypeAvailable")]
        private string OrderTypeAvailableStr { get; set; }

        /// <summary>
        /// Доступные типы заказа
        /// Предварительно заполнены типы: Доставка и самовывоз
        /// </summary>
        public List<OrderTypeEnum> OrderTypeListAvailable
        {
            // Rebuilds the list on every read. The getter first picks delivery, self-service or
            // both, then may append dine-in.
            get
            {
                List<OrderTypeEnum> resList = new List<OrderTypeEnum>();

                // The match is case-insensitive. A null string reaches the default branch because
                // null?.ToLower() is null.
                switch (OrderTypeAvailableStr?.ToLower())
                {
                    case "delivery":
                        resList.Add(OrderTypeEnum.Delivery);
                        break;
                    case "selfservice":
                        resList.Add(OrderTypeEnum.SelfService);
                        break;
                    // Any other value, including null or an unknown word such as "pickup", offers
                    // both Delivery and SelfService.
                    default:
                        resList.Add(OrderTypeEnum.Delivery);
                        resList.Add(OrderTypeEnum.SelfService);
                        break;
                }

                // Dine-in is appended regardless of the string above. Example: "SelfService"
                // together with SelfServiceInsideAvailable=true gives [SelfService, SelfInside].
                if(SelfServiceInsideAvailable)
                {
                    resList.Add(OrderTypeEnum.SelfInside);
                }

                return resList;
            }
        }

        [JsonProperty("checkoutOrderShowAlwaysDeliveryTerminal")]
        public bool CheckoutOrderShowAlwaysDeliveryTerminal { get; set; }

        [JsonProperty("deliveryPaymentCashVisible")]
        public bool DeliveryPaymentCashVisible { get; set; }

        /// <summary>
        /// Доступен заказ в заведении
        /// </summary>
        [JsonProperty("selfServiceInsideAvailable")]
        public bool SelfServiceInsideAvailable { get; set; }

        /// <summary>
        /// Текст заказа в заведении
        /// </summary>
        [JsonProperty("selfServiceInsideText")]
        public string SelfServiceInsideText { get; set; }

        /// <summary>
        /// Passthrough. Its use depends on SelfServiceInsideAvailable as read elsewhere; this class
        /// does not link the two.
        /// </summary>
        [JsonProperty("selfServiceInsideDefaultValue")]
        public bool SelfServiceInsideDefaultValue { get; set; }

        /// <summary>
        /// Доступен заказ столика заведении
        /// </summary>
        [JsonProperty("selfInsideBookTableVisible")]
        public bool SelfInsideBookTableVisible { get; set; }

        /// <summary>
        /// Скрывать дату и время заказа
        /// </summary>
        [JsonProperty("orderDateTimeHidden")]
        public bool OrderDateTimeHidden { get; set; }

        [JsonProperty("orderDateIsChange")]
        public bool OrderDateIsChange { get; set; }

        /// <summary>
        /// Скрывать время заказа
        /// </summary>
        [JsonProperty("orderTimeHidden")]
        public bool OrderTimeHidden { get; set; }


        /// <summary>
        /// Заказать к определенному времени, через расчет от кухни        
        /// </summary>
        [JsonProperty("orderDateTimeCalcHidden")]
        public bool OrderDateTimeCalcHidden { get; set; }

        /// <summary>
        /// Скрывать количество персон
        /// </summary>
        [JsonProperty("personCountHidden")]
        public bool PersonCountHidden { get; set; }

        /// <summary>
        /// Скрывать Id онлайн оплаты в комментариях
        /// </summary>
        [JsonProperty("commentPayOnlineIdHidden")]
        public bool CommentPayOnlineIdHidden { get; set; }


        #region Параметры отправки заказа на кассу

        /// <summary>
        /// Очищать корзину после смены филиала
        /// </summary>
        [JsonProperty("clearBasketAfterChangeDepartment")]
        public bool ClearBasketAfterChangeDepartment { get; set; }

        /// <summary>
        /// Raw server flag. SendOrderBiz combines it with the build-type check below, so read
        /// SendOrderBiz instead of this one.
        /// </summary>
        [JsonProperty("sendOrderBiz")]
        private bool SendOrderBizExternal { get; set; }

        /// <summary>
        /// Отправка заказа в биз сервер
        /// Значение по умолчанию == false
        /// </summary>
        [JsonIgnore]
        public bool SendOrderBiz => !AppConfig.IsBankReviewBuild && SendOrderBizExternal;

        /// <summary>
        /// Отправка заказа на кассу 
        /// </summary>
        [JsonProperty("sendOrderAsync")]
        public bool SendOrderAsync { get; set; }

        /// <summary>
        /// Сохранить форму заказа в сончае если программа крашнулась при отправке заказа        
        /// </summary>
        [JsonProperty("orderSendCrashRestore")]
        public bool OrderSendCrashRestore { get; set; }

        /// <summary>
        /// Проверять адрес доставки по бэку на инит форме клиента и при ошибке просить перевыбрать адрес
        /// </summary>
        [JsonProperty("checkOrderAddressBeforeSend")]
        public bool CheckOrderAddressBeforeSend { get; set; }

        /// <summary>
        /// Проверять время работы точки и доступность ед для времени проверки. 
        /// </summary>
        [JsonProperty("checkWorkTimeBeforeSend")]
        public bool CheckWorkTimeBeforeSend { get; set; }

        #endregion

        #region Отправка заказа по почте

        /// <summary>
        /// Отправлять весь заказ на заведение при таймауте или ошибке сервера 
        /// Значение по умолчанию == false
        /// </summary>
        [JsonProperty("sendEmailAllOrder")]
        public bool SendEmailAllOrder { get; set; }

        /// <summary>
        /// Принудительная отправка всего заказа по email
        /// Значение по умолчанию == false
        /// </summary>
        [JsonProperty("sendEmailAllOrderRequired")]
        public bool SendEmailAllOrderRequired { get; set; }        
        
        #endregion

        #region Тексты сообщения при ответе с сервера

        /// <summary> 
        /// Сообщение "Заказ не подтвержден"
        /// Требуется заполнить телефон заведения 
        /// </summary>
        [JsonProperty("createOrderResultNotConfirmedMessagePhone")]
        public string CreateOrderResultNotConfirmedMessagePhone { get; set; }

        /// <summary> 
        /// Сообщение "Заказ не подтвержден"
        /// </summary>            
        [JsonProperty("createOrderResultNotConfirmedMessage")]
        public string CreateOrderResultNotConfirmedMessage { get; set; }

        /// <summary> 
        /// Сообщение "Заказ Успешно создан!"
        /// </summary>
        [JsonProperty("createOrderResultConfirmedMessage")]
        public string CreateOrderResultConfirmedMessage { get; set; }

        /// <summary> 
        /// Сообщение "Заказ Успешно создан!" видит клиент при самовывозе
        /// </summary>
        [JsonProperty("createOrderResultSelfServiceConfirmedMessage")]
        public string CreateOrderResultSelfServiceConfirmedMessage { get; set; }

        /// <summary> 
        /// Сообщение "Инициализация онлйан платежа"
        /// </summary>
        [JsonProperty("createPrepareOrderResultConfirmedMessage")]
        public string CreatePrepareOrderResultConfirmedMessage { get; set; }

        /// <summary> 
        /// Сообщение "Инициализация онлйан платежа" видит клиент при самовывозе
        /// </summary>
        [JsonProperty("createPrepareOrderResultSelfServiceConfirmedMessage")]
        public string CreatePrepareOrderResultSelfServiceConfirmedMessage { get; set; }

        #endregion
        #region Дополнительные доступные параметры

        /// <summary>
        /// Скрывать признак "Без звонка"
        /// </summary>
        [JsonProperty("noCallLayoutHidden")]
        public bool NoCallLayoutHidden { get; set; }

        /// <summary>
        /// Значение "Без звонка" по умолчанию
        /// </summary>
        [JsonProperty("noCallLayoutDefault")]
        public bool NoCallLayoutDefault { get; set; }

        /// <summary>
        /// Отображать выбор нужно приборов
        /// </summary>
        [JsonProperty("needCutleryVisible")]
        public bool NeedCutleryVisible { get; set; }

        /// <summary>
        /// Отображать по умолчанию нужно приборов
        /// </summary>
        [JsonProperty("needCutleryDefault")]
        public bool NeedCutleryDefault { get; set; }

        /// <summary>
        /// Скрывать признак "Бесконтактная доставка"
        /// </summary>
        [JsonProperty("contactlessDeliveryHidden")]
        public bool ContactlessDeliveryHidden { get; set; }

        /// <summary>
        /// Raw nullable preorder limit. It is public, so callers can read it directly, but
        /// PreorderDeliveryMaxDay applies the app-wide default.
        /// </summary>
        [JsonProperty("preorderDeliveryMaxDay")]
        public int? preorderDeliveryMaxDay { get; set; }
        /// <summary>
        /// Preorder horizon in days. When the key is absent or null it falls back to
        /// AppConfig.PreorderDeliveryMaxDay; an explicit 0 from the server is kept.
        /// </summary>
        public int PreorderDeliveryMaxDay
        {
            get
            {
                return preorderDeliveryMaxDay ?? AppConfig.PreorderDeliveryMaxDay;
            }
        }

        #endregion
        #region "Условия work by Платиус"

        /// <summary> 
        /// Отображать ссылку "Ознакомтесь с Политикой конфиденциальности"
        /// внизу формы заказа
        /// </summary>
        [JsonProperty("privacyPolicyUrlInOrderCheckout")]
        public bool PrivacyPolicyUrlInOrderCheckout { get; set; }

        /// <summary> 
        /// Отображать ссылку "Ознакомтесь c Договором-офертой"
        /// внизу формы заказа
        /// </summary>
        [JsonProperty("contractOfferUrlInOrderCheckout")]
        public bool ContractOfferUrlInOrderCheckout { get; set; }

        #endregion
        #endregion

        #region Закладка Адреса

        /// <summary>
        /// Raw name of the page that opens first in the address form, converted by
        /// AddressListFormPageDefault.
        /// </summary>
        [JsonProperty("addressListFormPageDefault")]
        private string addressListFormPageDefault { get; set; }

        /// <summary>
        /// Pages the address form can open on. Auto is what unknown values map to.
        /// </summary>
        public enum AddressListFormPageDefaultType
        {
            Auto,
            List,
            Maps,
            New
        }

        /// <summary>
        /// Converts the raw page name case-insensitively on every read.
        /// </summary>
        public AddressListFormPageDefaultType AddressListFormPageDefault
        {
            get
            {
                switch (addressListFormPageDefault?.ToLower())
                {
                    case "list":
                        return AddressListFormPageDefaultType.List;
                    case "maps":
                        return AddressListFormPageDefaultType.Maps;
                    case "new":
                        return AddressListFormPageDefaultType.New;
                    // An absent key is the only case in which the app-wide
                    // AppConfig.AddressFormPageNewDefault can choose New. Example: key missing and
                    // the flag true give New; key missing and the flag false give Auto.
                    case null:

                        if (AppConfig.AddressFormPageNewDefault)
                            return AddressListFormPageDefaultType.New;

                        return AddressListFormPageDefaultType.Auto;
                    // Any unrecognized non-null text, including "auto" itself, maps to Auto and is
                    // not affected by the AppConfig flag.
                    default:
                        return AddressListFormPageDefaultType.Auto;
                }
            }
        }

        /// <summary>
        /// Map and location-button flags are passthroughs and default to false.
        /// </summary>
        [JsonProperty("addressOnMapDisable")]
        public bool AddressOnMapDisable { get; set; }

        /// <summary> 
        /// Отображать кнопку с местоположением пользователя
        /// </summary>
        [JsonProperty("courierLocationButtonVisible")]
        public bool CourierLocationButtonVisible { get; set; }

        #endregion
        #region Закладка Профиль (Личный кабинет)

        [JsonProperty("feedbackButtonHidden")]
        public bool FeedbackButtonHidden { get; set; }

        [JsonProperty("orderStatusUpdateAfterOpenForm")]
        public bool OrderStatusUpdateAfterOpenForm { get; set; }

        [JsonProperty("orderListStatusUpdateAfterOpenForm")]
        public bool OrderListStatusUpdateAfterOpenForm { get; set; }

        /// <summary>
        /// Auto-update intervals have no fallback here, so an absent key reads as 0. The unit is
        /// decided by the callers.
        /// </summary>
        [JsonProperty("orderListStatusAutoUpdateInterval")]
        public int OrderListStatusAutoUpdateInterval { get; set; }

        [JsonProperty("orderStatusAutoUpdateInterval")]
        public int OrderStatusAutoUpdateInterval { get; set; }

        [JsonProperty("historyOrderRepeatButtonHidden")]
        public bool HistoryOrderRepeatButtonHidden { get; set; }

        [JsonProperty("historyOrderRepeatButtonOnlyClosed")]
        public bool HistoryOrderRepeatButtonOnlyClosed { get; set; }

        #endregion

        #region Сплэш скрин

        /// <summary>
        /// Backing field for the splash image link. The public setter below writes here, so a value
        /// set in code is serialized under the same key.
        /// </summary>
        [JsonProperty("splashScreenUrl")]
        private string splashScreenUrl { get; set; }

        /// <summary>
        /// Never returns null: a missing link reads as string.Empty, so callers can test length
        /// instead of null.
        /// </summary>
        public string SplashScreenUrl
        {
            get
            {
                return splashScreenUrl ?? string.Empty;
            }
            // Stores the value as given. A null assigned here still reads back as string.Empty.
            set
            {
                splashScreenUrl = value;
            }
        }

        [JsonProperty("groupNameHidden")]
        public bool GroupNameHidden { get; set; }

        #endregion

        #region Вывод информации о доставке

        [JsonProperty("deliveryDurationHidden")]
        public bool DeliveryDurationHidden { get; set; }

        /// <summary>
        /// Nullable, so null means the server sent no distance limit; 0 is a separate value.
        /// </summary>
        [JsonProperty("deliveryAvailableMaxDistance")]
        public int? DeliveryAvailableMaxDistance { get; set; }

        [JsonProperty("deliveryAvailableDistanceNegative")]
        public bool DeliveryAvailableDistanceNegative { get; set; }

        #endregion
        #region Определения местоположения

        /// <summary>
        /// По умолчанию в настройках должно быть false.
        /// true - GPS спутники, 
        /// false - любой доступный(точнее из тех, что прошли пороговый критерий)  с учетом выбранных в моб устройстве методов определения местоположения.
        /// Нужен для значений большинства методов определения местоположений Андроид с Huawei Mobile Services, если они отличаются от metro и реальных адресов доставки
        /// </summary>
        [JsonProperty("locationOnlyGpsProvider")]
        public bool LocationOnlyGpsProvider { get; set; }

        #endregion
        #region Онлайн оплата

        [JsonProperty("platiusAgreementUrl")]
        public string PlatiusAgreementUrl { get; set; }

        /// <summary>
        /// Raw payment provider name. It is public and serialized, and OnlinePayType is its parsed
        /// form.
        /// </summary>
        [JsonProperty("onlinePayType")]
        public string OnlinePayTypeStr { get; set; }

        /// <summary>
        /// Parsed payment provider. JsonIgnore keeps it out of the JSON, so only OnlinePayTypeStr
        /// round-trips.
        /// </summary>
        [JsonIgnore]
        public OnlinePayType OnlinePayType
        {
            get
            {
                // Matches case-insensitively, so "CloudPayments" and "cloudpayments" map the same
                // way. A null string falls through to the default.
                switch (OnlinePayTypeStr?.ToLower())
                {
                    case "cloudpayments":
                        return OnlinePayType.CloudPayments;
                    case "tinkoff":
                        return OnlinePayType.Tinkoff;
                    case "bepaid":
                        return OnlinePayType.Bepaid;
                    case "sberbank":
                        return OnlinePayType.Sberbank;
                    case "paysera":
                        return OnlinePayType.Paysera;
                    case "yandexkassa":                    
                        return OnlinePayType.YandexKassa;
                    case "ecommpay":
                        return OnlinePayType.Ecommpay;
                    case "yookassa":
                        return OnlinePayType.Yookassa;
                    case "payme":
                        return OnlinePayType.Payme;
                    case "jetpay":
                        return OnlinePayType.Jetpay;
                    case "kevin":
                        return OnlinePayType.Kevin;
                    // Unknown or missing provider names give OnlinePayType.None rather than an
                    // error.
                    default:
                        return OnlinePayType.None;
                }
            }
        }

        [JsonProperty("onlinePayTypeCode")]
        public string OnlinePayTypeCode { get; set; }

        [JsonProperty("onlinePaySaveCardHidden")]
        public bool OnlinePaySaveCardHidden { get; set; }

        [JsonProperty("onlinePaySaveCardDefaultDisable")]
        public bool OnlinePaySaveCardDefaultDisable { get; set; }

        [JsonProperty("onlinePayAgreementUrl")]
        public string OnlinePayAgreementUrl { get; set; }

        [JsonProperty("onlinePayAgreementInOrderCheckout")]
        public bool OnlinePayAgreementInOrderCheckout { get; set; }

        [JsonProperty("onlinePayOnlyTerminal")]
        public bool OnlinePayOnlyTerminal { get; set; }

        [JsonProperty("paymentCashPromoImageUrl")]
        public string PaymentCashPromoImageUrl { get; set; }

        [JsonProperty("paymentCardCourierPromoImageUrl")]
        public string PaymentCardCourierPromoImageUrl { get; set; }

        [JsonProperty("paymentCardOnlinePromoImageUrl")]
        public string PaymentCardOnlinePromoImageUrl { get; set; }

        #endregion
        #region Бонусная программа

        [JsonProperty("bonusInfoUrl")]
        public string BonusInfoUrl { get; set; }

        [JsonProperty("bonusDescription")]
        public string BonusDescription { get; set; }

        [JsonProperty("bonusAvailable")]
        public bool BonusAvailable { get; set; }

        /// <summary>
        /// Bonus display precision. An absent key gives 0 decimal places because no fallback
        /// exists.
        /// </summary>
        [JsonProperty("bonusDecimalPlaces")]
        public int BonusDecimalPlaces { get; set; }

        [JsonProperty("bonusSumIsChange")]
        public bool BonusSumIsChange { get; set; }

        /// <summary>
        /// Nullable, so an absent rounding unit can be told apart from an explicit 0.
        /// </summary>
        [JsonProperty("bonusRoundSumUnit")]
        private int? bonusRoundSumUnit { get; set; }

        /// <summary>
        /// Rounding unit for bonus sums. When the key is missing the result is 100, parsed as a
        /// short and widened to int; an explicit 0 from the server is kept as 0.
        /// </summary>
        public int BonusRoundSumUnit
        {
            get
            {
                return bonusRoundSumUnit ?? Convert.ToInt16("100");
            }
        }

        [JsonProperty("bonusHistoryDisable")]
        public bool BonusHistoryDisable { get; set; }

        #endregion
        #region Других разделов

        [JsonProperty("aboutFormUrl")]
        public string AboutFormUrl { get; set; }

        #endregion

        #region API для раздела о нас

        [JsonProperty("otherAccountApiUrl")]
        public string OtherAccountApiUrl { get; set; }

        [JsonProperty("otherAccountNewsPartUrl")]
        public string OtherAccountNewsPartUrl { get; set; }

        [JsonProperty("otherAccountReviewPartUrl")]
        public string OtherAccountReviewPartUrl { get; set; }

        [JsonProperty("otherAccountSendReviewPartUrl")]
        public string OtherAccountSendReviewPartUrl { get; set; }

        [JsonProperty("otherAccountContactPartUrl")]
        public string OtherAccountContactPartUrl { get; set; }

        #endregion
        #region Уведомления на главой форме меню


        [JsonProperty("menuNotificationVisible")]
        public bool MenuNotificationVisible { get; set; }

        #endregion

        #region Считыватель ШК

        /// <summary>
        /// Raw switch for the barcode button in the menu. It is always combined with the two
        /// features below.
        /// </summary>
        [JsonProperty("menuBarCodeVisible")]
        private bool menuBarCodeVisible { get; set; }

        /// <summary>
        /// The barcode button is shown only if the server enables it and at least one feature that
        /// scans or shows codes is on. Example: enabled=true, CheckinOrderAvailable=false and
        /// BarcodeCardAvailable=false give false.
        /// </summary>
        public bool MenuBarCodeVisible
        {
            get
            {
                return menuBarCodeVisible && (CheckinOrderAvailable || BarcodeCardAvailable);
            }
        }

        [JsonProperty("menuBookTableVisible")]
        public bool MenuBookTableVisible { get; set; }

        /// <summary>
        /// Тип формируемого БШК
        /// </summary>
        [JsonProperty("barCodeType")]
        public string BarCodeTypeStr { get; set; }

        /// <summary>
        /// Type of barcode to generate, chosen from BarCodeTypeStr on every read.
        /// </summary>
        public BarCodeTypeEnum BarCodeType
        {
            get
            {
                // The match is case-sensitive and has no ToLower, so only "qr" gives QR. "QR",
                // null and any other value give Code128.
                switch (BarCodeTypeStr)
                {
                    case "qr":
                        return BarCodeTypeEnum.QR;
                    default:
                        return BarCodeTypeEnum.Code128;
                }
            }
        }

        #endregion

        #region Кнопка - Отзыв или Бота в меню на главной форме


        [JsonProperty("menuFeedbackUrl")]
        public string MenuFeedbackUrl { get; set; }

        [JsonProperty("menuFeedbackType")]
        public string MenuFeedbackType { get; set; }


        /// <summary>
        /// Feedback prompt settings are passthroughs. An absent key reads as 0, and the class
        /// applies no fallback or unit.
        /// </summary>
        [JsonProperty("feedbackRankDefault")]
        public int FeedbackRankDefault { get; set; }

        [JsonProperty("feedbackAfterOrderSendPause")]
        public int FeedbackAfterOrderSendPause { get; set; }

        [JsonProperty("feedbackAfterOrderSendRepeat")]
        public int FeedbackAfterOrderSendRepeat { get; set; }

        #endregion

        #region Кнопка - Обмен меню на главной форме

        /// <summary>
        /// Отображать кнопу обмена меню на главной форме
        /// </summary>        
        [JsonProperty("menuExternalUrl")]
        public string MenuExternalUrl { get; set; }

        /// <summary>
        /// Заголовок диалога при обмене
        /// </summary>            
        [JsonProperty("menuExternalTitle")]
        public string MenuExternalTitle { get; set; }

        /// <summary>
        /// Описание диалога при обмене
        /// </summary>        
        [JsonProperty("menuExternalDescription")]
        public string MenuExternalDescription { get; set; }

        #endregion

        #region Кнопка - Подарок

        /// <summary>
        /// Показывать подарок в групелиста для товаров только флаг FreeForLoyalty
        /// </summary>
        [JsonProperty("menuFreeProductVisible")]
        public bool MenuFreeProductVisible { get; set; }

        #endregion
        #region Фоновые задачи

        /// <summary>
        /// Интервал времени в секундах проверки необходимости обновления номенклатуры
        /// </summary>    
        [JsonProperty("nomenclatureDownloadGap")]
        public int NomenclatureDownloadGap { get; set; }

        /// <summary>
        /// Config refresh gap with no fallback here; a missing key reads as 0.
        /// </summary>
        [JsonProperty("configDownloadGap")]
        public int ConfigDownloadGap { get; set; }

        /// <summary>
        /// Количество попыток скачать конфиг и номенклатуру перед полной блокировкой приложения
        /// </summary>
        [JsonProperty("configDownloadFailMax")]
        public int DownloadFailMax { get; set; }

        #endregion

        #region Логирование
        /// <summary>
        /// Passthrough flag read by the logging code elsewhere. It defaults to false.
        /// </summary>
        [JsonProperty("loggingFullEnable")]
        public bool LoggingFullEnable { get; set; }

        #endregion
        #region Отображение необходимости обновления

        // По умолчанию брать 0


        [JsonProperty("updateMinBuildAndroid")]
        public int UpdateMinBuildGooglePlay { get; set; }

        /// <summary>
        /// Recommended build numbers sit beside the minimum ones for each store, and absent keys
        /// read as 0, as the comment above notes.
        /// </summary>
        [JsonProperty("updateMinBuildAndroidRecommended")]
        public int UpdateMinBuildGooglePlayRecommended { get; set; }

        [JsonProperty("updateMinBuildAppGallery")]
        public int UpdateMinBuildAppGallery { get; set; }

        [JsonProperty("updateMinBuildAppGalleryRecommended")]
        public int UpdateMinBuildAppGalleryRecommended { get; set; }


        [JsonProperty("updateMinBuildIos")]
        public int UpdateMinBuildIos { get; set; }

        [JsonProperty("updateMinBuildIosRecommended")]
        public int UpdateMinBuildIosRecommended { get; set; }


        /// <summary>
        /// Store links are plain strings and null when absent. The JSON key "updateLinkAndroid"
        /// maps to the GooglePlay property name.
        /// </summary>
        [JsonProperty("updateLinkAndroid")]
        public string UpdateLinkGooglePlay { get; set; }

        [JsonProperty("updateLinkAppGallery")]
        public string UpdateLinkAppGallery { get; set; }

        [JsonProperty("updateLinkIos")]
        public string UpdateLinkIos { get; set; }

        [JsonProperty("updateNotification")]
        public string UpdateNotification { get; set; }

        #endregion

        #region Firebase 

        [JsonProperty("firebaseAnalitycs")]
        public bool FirebaseAnalitycs { get; set; }

        #endregion

        #region AppsFlyer

        /// <summary>
        /// Raw AppsFlyer key from the server, exposed only through AppsFlyerDevKey.
        /// </summary>
        [JsonProperty("appsFlyerDevKey")]
        private string appsFlyerDevKey { get; set; }

        /// <summary>
        /// Returns the raw key unless UtilShared.IsNull treats it as empty, in which case callers
        /// get null and not an empty value.
        /// </summary>
        public string AppsFlyerDevKey
        {
            get
            {
                if (!UtilShared.IsNull(appsFlyerDevKey))
                    return appsFlyerDevKey;
                return null;
            }
        }

        #endregion

        #region IOS first party

        [JsonProperty("appleAppId")]
        public string AppleAppId { get; set; }

        #endregion

        #region GoogleMapsApiKey


        /// <summary>
        /// Server-side Maps key. It takes priority over the app-wide key when present.
        /// </summary>
        [JsonProperty("googleMapsApiKey")]
        private string GoogleMapsApiKeyExternal { get; set; }

        public string GoogleMapsApiKey
        {
            // https://developers.google.com/maps/gmp-get-started
            get
            {
                // Falls back to AppConfig.GoogleMapsApiKey whenever UtilShared.IsNull flags the
                // server value, so the server can override the built-in key without having to
                // supply one.
                if (!UtilShared.IsNull(GoogleMapsApiKeyExternal))
                    return GoogleMapsApiKeyExternal;
                return AppConfig.GoogleMapsApiKey;
            }
        }

        #endregion

        #region EmailService

        [JsonProperty("emailService")]
        public string EmailService { get; set; }

        [JsonProperty("emailServiceExternal")]
        public string EmailServiceExternal { get; set; }

        /// <summary>
        /// Encoded SMTP settings for sending orders by email. They are decoded only through
        /// EmailOrderFromList.
        /// </summary>
        [JsonProperty("emailOrderFromEncrypt")]
        private string EmailOrderFromEncrypt { get; set; }

        /// <summary>
        /// Decodes the settings on every read: AES decryption, then Base64 decoding, then UTF-8
        /// text, then a JSON list of SmtpSettings. Each step that produces an empty value returns
        /// null, so null means "no email senders". Results are not cached, so repeated reads repeat
        /// the decryption.
        /// </summary>
        public List<SmtpSettings> EmailOrderFromList
        {
            get
            {
                // Stops before any decryption when the server sent nothing.
                if (UtilShared.IsNull(EmailOrderFromEncrypt))
                    return null;

                // The decryption key is whatever UtilShared.ReverseString returns for the literal;
                // the literal is never used as the key directly. The decrypted text is expected to
                // be Base64.
                string changeValue = AesCrypt.DecryptString(EmailOrderFromEncrypt, UtilShared.ReverseString(new string(@"EMAIL_ORDER_DECRYPT_KEY_PLACEHOLDER".ToCharArray())));
                if (UtilShared.IsNull(changeValue))
                    return null;

                // Convert.FromBase64String throws FormatException on text that is not valid
                // Base64, and this getter does not catch it. Only the JSON step below sits inside
                // the try.
                var base64EncodedBytes = Convert.FromBase64String(changeValue);
                if (base64EncodedBytes == null)
                    return null;

                // The Base64 bytes are read as UTF-8 JSON text.
                changeValue = System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
                if (UtilShared.IsNull(changeValue))
                    return null;

                // A malformed JSON payload is swallowed and reported as null, the same result as a
                // missing value.
                try
                {
                    return JsonConvert.DeserializeObject<List<SmtpSettings>>(changeValue);
                }
                catch { }

                return null;
            }
        }

        #endregion
        #region Команды отдаваемые с сервера

        /// <summary>
        /// Полностью заблокировать доступ к приложению
        /// </summary>
        [JsonProperty("isLockAppTask")]
        public bool IsLockAppTask { get; set; }

        /// <summary>
        /// Текст полной блокировке при крашах или если невозможно получить с сервера конфиг или номенклатуру
        /// </summary>
        [JsonProperty("lockAppText")]
        public string LockAppText { get; set; }

        /// <summary>
        /// Удалить все фото
        /// </summary>
        [JsonIgnore]
        public bool IsDeleteAllPhotoTask
        {
            // True only when the server's task moment is later than the last successful app start
            // recorded in AppSettings, so each server-side task fires once per new timestamp and
            // not on every launch.
            get
            {
                // The TryParse result is ignored. On a null or unparseable string dt stays
                // DateTime.MinValue, which makes the comparison false, so no task runs. Parsing
                // follows the current culture.
                DateTime.TryParse(DeleteAllPhotoTaskStr, out var dt);
                return AppSettings.StartSuccessLastDateTime < dt;
            }
        }

        /// <summary>
        /// Raw task timestamp from the server. A later value asks the app to delete all photos
        /// once.
        /// </summary>
        [JsonProperty("deleteAllPhotoTask")]
        private string DeleteAllPhotoTaskStr { get; set; }

        /// <summary>
        /// Удалить все адреса
        /// </summary>
        [JsonIgnore]
        public bool IsDeleteAllAddressTask
        {
            // Same rule as IsDeleteAllPhotoTask: a timestamp later than the last successful start
            // triggers deletion of saved addresses, and missing or unparseable text never does.
            get
            {
                DateTime.TryParse(DeleteAllAddressTaskStr, out var dt);
                return AppSettings.StartSuccessLastDateTime < dt;
            }
        }

        [JsonProperty("deleteAllAddressTask")]
        private string DeleteAllAddressTaskStr { get; set; }

        /// <summary>
        /// Server revision data passed through as a RevisionState object. It is null when the key
        /// is absent.
        /// </summary>
        [JsonProperty("revisionServer")]
        public RevisionState RevisionServer { get; set; }

        /// <summary>
        /// Принудительная обновлении номенклатуры
        /// </summary>
        [JsonIgnore]
        public bool IsUpdateNomenclatureTask
        {
            // Forces a menu data reload when the server's timestamp is newer than the last
            // successful start. Missing or unparseable text keeps this false.
            get
            {
                DateTime.TryParse(UpdateNomenclatureTaskStr, out var dt);
                return AppSettings.StartSuccessLastDateTime < dt;
            }
        }

        [JsonProperty("updateNomenclatureTask")]
        private string UpdateNomenclatureTaskStr { get; set; }

        #endregion
    }
}
