/*
 * Sends analytics events to up to three providers: FacebookSdk when a Facebook app id is
 * configured, AppsFlyer when a dev key is configured, and FirebaseAnalytics when its flag is on.
 * Init starts each enabled SDK with the host context. The public Event methods build a
 * string-keyed parameter dictionary and hand it with a fixed event name to CallEvent, which stamps
 * the time and forwards the event to every enabled provider. An SDK call that returns false is
 * reported through ApiDeliveryWorker.SendError, and a null AppConfig.External turns all of it off.
 */
using System;
using System.Collections.Generic;

namespace DeliveryMobile
{
    public static class Metrica
    {
        /// <summary>
        /// context is passed unchanged to each SDK's Init.
        /// </summary>
        public static void Init(object context)
        {
            var conf = AppConfig.External;
            if (conf == null)
            {
                return;
            }

            // The Facebook app id comes from AppConfig itself rather than from External, yet it is
            // still skipped when External is null because of the check above.
            if (UtilShared.IsNotNull(AppConfig.FacebookAppId))
            {
                if (!FacebookSdk.Init(context, AppConfig.FacebookAppId))
                {
                    // The id or key that failed is sent as the report detail.
                    ApiDeliveryWorker.SendError(
                        "Не удалось подключить модуль FacebookSdk",
                        new[] { AppConfig.FacebookAppId });
                }
            }
            if (UtilShared.IsNotNull(conf.AppsFlyerDevKey))
            {
                if (!AppsFlyer.Init(context, conf.AppsFlyerDevKey))
                {
                    ApiDeliveryWorker.SendError(
                        "Не удалось подключить модуль AppsFlyer",
                        new[] { conf.AppsFlyerDevKey });
                }
            }
            // Firebase is switched by a flag rather than a key, so its Init takes only the context
            // and its failure report has no detail.
            if (conf.FirebaseAnalitycs)
            {
                if (!FirebaseAnalytics.Init(context))
                {
                    ApiDeliveryWorker.SendError(
                        "Не удалось подключить модуль Firebase.Analytics",
                        new string[0]);
                }
            }
        }

        /// <summary>
        /// Events without parameters still get the dateTime entry that CallEvent adds.
        /// </summary>
        public static void EventInitApp()
        {
            CallEvent("dmEventInitApp");
        }

        public static void EventStartApp()
        {
            CallEvent("dmEventStartApp");
        }

        public static void EventLoginUser(string phoneNumber)
        {
            var param = new Dictionary<string, string>();
            // AddParameter receives the string, decimal and bool values these methods pass; how
            // each value is rendered, or whether a null one is kept, is decided in UtilShared.
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            CallEvent("dmEventLoginUser", param);
        }

        public static void EventGroupSelect(string phoneNumber, string groupName, string groupCode)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "groupName", groupName);
            UtilShared.AddParameter(param, "groupCode", groupCode);
            CallEvent("dmEventGroupSelect", param);
        }

        public static void EventActionSelect(string phoneNumber, string actionName)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "actionName", actionName);
            CallEvent("dmEventActionSelect", param);
        }

        public static void EventProductSelect(string phoneNumber, string productName, string productCode)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "productName", productName);
            UtilShared.AddParameter(param, "productCode", productCode);
            CallEvent("dmEventProductSelect", param);
        }

        public static void EventAddBasket(string phoneNumber, string productName, decimal productPrice)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "productName", productName);
            // The product price is formatted with ToCurrencyShortStr(true) before being added,
            // while the order sums in the later methods go to AddParameter as decimals.
            UtilShared.AddParameter(param, "productPrice", productPrice.ToCurrencyShortStr(true));
            CallEvent("dmEventAddBasket", param);
        }

        public static void EventCheckoutOrder(string phoneNumber, decimal orderFullSum)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "orderFullSum", orderFullSum);
            CallEvent("dmEventCheckoutOrder", param);
        }

        /// <summary>
        /// EventSendOrderPrepare and EventSendOrder send the same eight parameters and differ only
        /// in the event name.
        /// </summary>
        public static void EventSendOrderPrepare(
            string phoneNumber, string orderNumber,
            decimal orderFullSum, decimal orderDiscountSum, decimal orderBonusSum,
            bool isSelfService, string paymentTypeCode, bool isBonus)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "orderNumber", orderNumber);
            UtilShared.AddParameter(param, "orderFullSum", orderFullSum);
            UtilShared.AddParameter(param, "orderDiscountSum", orderDiscountSum);
            UtilShared.AddParameter(param, "orderBonusSum", orderBonusSum);
            UtilShared.AddParameter(param, "isSelfService", isSelfService);
            UtilShared.AddParameter(param, "paymentTypeCode", paymentTypeCode);
            UtilShared.AddParameter(param, "isBonus", isBonus);
            CallEvent("dmEventSendOrderPrepare", param);
        }

        public static void EventSendOrder(
            string phoneNumber, string orderNumber,
            decimal orderFullSum, decimal orderDiscountSum, decimal orderBonusSum,
            bool isSelfService, string paymentTypeCode, bool isBonus)
        {
            var param = new Dictionary<string, string>();
            UtilShared.AddParameter(param, "phoneNumber", phoneNumber);
            UtilShared.AddParameter(param, "orderNumber", orderNumber);
            UtilShared.AddParameter(param, "orderFullSum", orderFullSum);
            UtilShared.AddParameter(param, "orderDiscountSum", orderDiscountSum);
            UtilShared.AddParameter(param, "orderBonusSum", orderBonusSum);
            UtilShared.AddParameter(param, "isSelfService", isSelfService);
            UtilShared.AddParameter(param, "paymentTypeCode", paymentTypeCode);
            UtilShared.AddParameter(param, "isBonus", isBonus);
            CallEvent("dmEventSendOrder", param);
        }

        /// <summary>
        /// Enablement is worked out again on every call with the same tests as Init, so a provider
        /// whose Init returned false still receives events.
        /// </summary>
        private static void CallEvent(string eventName, Dictionary<string, string> param = null)
        {
            var conf = AppConfig.External;
            if (conf == null)
            {
                return;
            }
            var facebookIsOn = UtilShared.IsNotNull(AppConfig.FacebookAppId);
            var appsFlyerIsOn = UtilShared.IsNotNull(conf.AppsFlyerDevKey);
            var firebaseAnalitycs = conf.FirebaseAnalitycs;
            // With no provider enabled, the method returns before creating or changing param.
            if (!firebaseAnalitycs && !facebookIsOn && !appsFlyerIsOn)
            {
                return;
            }
            // A dictionary passed by the caller is changed in place, since the dateTime entry is
            // added to it.
            if (param == null)
            {
                param = new Dictionary<string, string>();
            }
            // Local time as zero-padded day.month.year and 24-hour hours:minutes:seconds.
            UtilShared.AddParameter(param, "dateTime", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            // str is a readable "key:value, key:value" form of param used only as error-report
            // detail; it stays empty unless LoggingFullEnable is on.
            var str = string.Empty;
            if (conf.LoggingFullEnable)
            {
                foreach (var pair in param)
                {
                    if (UtilShared.IsNotNull(str))
                    {
                        str += ", ";
                    }
                    str += $"{pair.Key}:{pair.Value}";
                }
            }
            // Each provider is tried on its own; a false result from one is reported and does not
            // stop the others.
            if (facebookIsOn)
            {
                if (!FacebookSdk.NewEvent(eventName, param))
                {
                    ApiDeliveryWorker.SendError(
                        $"Не удалось сгенерировать событие '{eventName}' FacebookSdk",
                        new[] { AppConfig.FacebookAppId, str });
                }
            }
            if (appsFlyerIsOn)
            {
                if (!AppsFlyer.NewEvent(eventName, param))
                {
                    ApiDeliveryWorker.SendError(
                        $"Не удалось сгенерировать событие '{eventName}' AppsFlyer",
                        new[] { AppConfig.External.AppsFlyerDevKey, str });
                }
            }
            if (firebaseAnalitycs)
            {
                if (!FirebaseAnalytics.NewEvent(eventName, param))
                {
                    // The Firebase report carries only the parameter text, since no key or id is
                    // configured for it.
                    ApiDeliveryWorker.SendError(
                        $"Не удалось сгенерировать событие Firebase",
                        new[] { str });
                }
            }
        }
    }
}
