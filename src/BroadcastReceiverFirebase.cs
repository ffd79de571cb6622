/*
 * Saves incoming push broadcasts: OnReceive passes the intent extras to an async void save, which
 * parses them with MyFirebaseMessagingService.GetMessageExtras and stores the result through
 * DatabaseHelper without the broadcast waiting for it.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace DeliveryMobile
{
    [BroadcastReceiver(Exported = true, Permission = "com.google.android.c2dm.permission.SEND")]
    [IntentFilter(new[] { "com.google.android.c2dm.intent.RECEIVE" })]
    public class BroadcastReceiverFirebase : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            SaveMessage(intent.Extras);
        }

        // Сохранить сообщение в БД
        private async void SaveMessage(Bundle extras)
        {
            if (extras == null)
                return;

            var message = MyFirebaseMessagingService.GetMessageExtras(extras);
            if (message != null)
                await DatabaseHelper.AddMessageAsync(message);
        }
    }
}
