using System.Threading.Tasks;

namespace DeliveryMobile
{
    /// <summary>
    /// Регистрация push-токена устройства на сервере доставки
    /// </summary>
    public static class DeliveryHelper
    {
        /// <summary>
        /// Добавить токен (и удалить старый)
        /// </summary>
        /// <param name="phone">Телефон гостя без "+"</param>
        public static Task<bool> UpdatePushTokenAsync(string phone, string token, string oldToken)
        {
            return ApiDeliveryWorker.UpdatePushTokenAsync(phone, token, UtilShared.IsNotNull(oldToken) && oldToken != token ? oldToken : null);
        }

        /// <summary>
        /// Удалить токен
        /// </summary>
        public static Task<bool> DeletePushTokenAsync(string phone, string token)
        {
            return ApiDeliveryWorker.UpdatePushTokenAsync(phone, null, token);
        }
    }
}
