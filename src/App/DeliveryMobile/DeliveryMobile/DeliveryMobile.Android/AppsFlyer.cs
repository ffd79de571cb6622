using Com.Appsflyer;
using Org.Json;
using System;
using System.Collections.Generic;

namespace DeliveryMobile
{
    public static class AppsFlyer
    {
        /*
        * Инициализация СДК AppsFlyer для аналитики
        * 
        * context - контекст приложения
        * devKey - ключ разработчика appsflyer
        * 
        * Возвращает: true - инициация выполнена успешно и false - не выполнена
        */
        public static bool Init(object context, string devKey)
        {
            // A null context or key returns false before the SDK instance is touched.
            if (context == null || devKey == null)
            {
                return false;
            }

            // The context must be the Android Application object, because both Init and Start take
            // it.
            Android.App.Application application = (Android.App.Application)context;

            AppsFlyerLib appsFlyerLib = AppsFlyerLib.Instance;

            try
            {
                appsFlyerLib.Init(devKey, null, application);
                // Anonymization is switched on before Start, so tracking begins with it already in
                // effect.
                appsFlyerLib.AnonymizeUser(true);
                appsFlyerLib.Start(application, devKey);

                // A push token saved locally on an earlier run is passed to the SDK once tracking
                // has started.
                if (AppSettings.PushTokenLocal.IsNotNull())
                {
                    UpdateToken(application, AppSettings.PushTokenLocal);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }


        /*
        * Обновление push-токена
        * 
        * context - контекст приложения
        * token - push-токен
        */
        public static void UpdateToken(object context, string token)
        {
            try
            {
                AppsFlyerLib appsFlyerLib = AppsFlyerLib.Instance;
                // A null context falls back to the application context of AppDelegate.Sender. All
                // errors are swallowed, so refreshing the token never throws to the caller.
                appsFlyerLib.UpdateServerUninstallToken((Android.App.Application)context ?? AppDelegate.Sender?.ApplicationContext, token);
            }
            catch
            {
                //Oшибка обновления устройства
            }
        }


        /*
        * Событие аналитики AppsFlyer
        * 
        * eventName - Название собитый, список констант можно посмотреть тут https://kdoc.io/appsflyer/appsflyer-android-sdk/com.appsflyer.af
        * paramList - Список необходимых полей
        * 
        * Возвращает: true - событие плучено AppsFlyr и false - не событие не поулчено
        */
        public static bool NewEvent(string eventName, Dictionary<string, string> paramList)
        {
            if (eventName == null)
            {
                return false;
            }

            Dictionary<string, Java.Lang.Object> eventValues = new Dictionary<string, Java.Lang.Object>();

            foreach (KeyValuePair<string, string> pair in paramList)
            {
                // Each string value is wrapped as a Java.Lang.Object for the SDK. Keys cannot
                // repeat because the source is a dictionary.
                eventValues.Add(pair.Key, pair.Value);
            }

            try
            {
                AppsFlyerLib appsFlyerLib = AppsFlyerLib.Instance;
                // True only means LogEvent did not throw, not that the event reached the server.
                appsFlyerLib.LogEvent(AppDelegate.Sender, eventName, eventValues);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
