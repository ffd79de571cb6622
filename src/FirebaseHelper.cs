/*
 * Wraps the FirebaseMessaging singleton: GetTokenAsync returns null when the instance is missing
 * or GetToken throws, while the topic methods call straight through with no null check.
 */
using Android.Gms.Extensions;
using Firebase.Messaging;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    public static class FirebaseHelper
    {
        // Получение токена приложения
        public static async Task<string> GetTokenAsync()
        {
            if (FirebaseMessaging.Instance == null)
                return null;

            try
            {
                var pushToken = await FirebaseMessaging.Instance.GetToken();
                // The awaited GetToken result is a Java object, so ToString yields the token text.
                return pushToken.ToString();
            }
            catch
            {
                return null;
            }
        }

        // Подписка на тему
        public static void SubscribeToTopic(string topic)
        {
            FirebaseMessaging.Instance.SubscribeToTopic(topic);
        }

        // Отмена подписки на тему
        public static void UnsubscribeFromTopic(string topic)
        {
            FirebaseMessaging.Instance.UnsubscribeFromTopic(topic);
        }
    }
}
