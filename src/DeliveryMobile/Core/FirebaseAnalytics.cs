/*
 * Wraps Firebase Analytics. Init stores the Firebase instance in AppDelegate.FirebaseInstance, and
 * NewEvent logs through that shared instance, so Init must run first or NewEvent returns false.
 * Both methods report failure by returning false instead of throwing.
 */
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace DeliveryMobile
{
    /// <summary>
    /// Аналитика Firebase
    /// </summary>
    public static class FirebaseAnalytics
    {
        // Инициализатор: экземпляр аналитики хранится в приложении
        public static bool Init(object context)
        {
            if (context == null)
                return false;

            try
            {
                // A context that is not an Android Context fails the cast. The catch turns that,
                // like any GetInstance error, into false.
                AppDelegate.FirebaseInstance = Firebase.Analytics.FirebaseAnalytics.GetInstance((Context)context);
            }
            catch
            {
                return false;
            }

            return AppDelegate.FirebaseInstance != null;
        }

        // Создать событие
        public static bool NewEvent(string eventName, Dictionary<string, string> paramList = null)
        {
            if (eventName == null || AppDelegate.FirebaseInstance == null)
                return false;

            // Every parameter is added as a string. With no list, the event is logged with an
            // empty bundle.
            Bundle parameters = new Bundle();
            if (paramList != null)
                foreach (var param in paramList)
                    parameters.PutString(param.Key, param.Value);

            try
            {
                AppDelegate.FirebaseInstance.LogEvent(eventName, parameters);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
