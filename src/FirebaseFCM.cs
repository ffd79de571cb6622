/*
 * Receives Firebase pushes and turns them into system notifications or app events. OnNewToken
 * refreshes the stored push token. OnMessageReceived hands each message to SendNotification, which
 * either forwards an auth confirmation code or copies the data fields into an intent for
 * TabHostForm and posts a notification that opens it. GetMessageExtras does the reverse,
 * rebuilding a Message from such extras for the broadcast receiver to save. Any failure while
 * building the notification is reported to ApiDeliveryWorker.SendError together with the message
 * data.
 */
using Android.App;
using Android.Content;
using Android.Gms.Extensions;
using Android.OS;
using Android.Widget;
using Firebase.Messaging;
using System;
using System.Linq;

namespace DeliveryMobile
{
    [Service(Exported = false), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override async void OnNewToken(string p0)
        {
            base.OnNewToken(p0);
            if (FirebaseMessaging.Instance == null)
                return;

            await FirebaseShared.UpdatePushToken(ApplicationContext);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            SendNotification(message);
        }

        private void SendNotification(RemoteMessage message)
        {
            try
            {
                // Pushes without a notification part are dropped here, so data-only messages never
                // reach the code below.
                if (message == null || message.GetNotification() == null)
                    return;

                string pushType = string.Empty; 
                // A failed TryGetValue leaves the out value null, so it is reset to empty;
                // otherwise the ToLower call below would throw.
                if (!message.Data.TryGetValue("type", out pushType) || string.IsNullOrEmpty(pushType))
                    pushType = string.Empty;

                // An auth confirmation is turned into an event rather than shown, and it is
                // ignored when it carries no code.
                if (pushType.ToLower() == "authconfirm")
                {
                    string code = string.Empty;
                    if (!message.Data.TryGetValue("code", out code) || string.IsNullOrEmpty(code))
                        return;

                    AppDelegate.Sender?.RaiseEventReceiveAuthConfirmCode(code);
                    return;
                }

                // Title and body come from the data fields first and fall back to the notification
                // part; the other fields default to empty.
                string pushTitle = string.Empty;
                if (!message.Data.TryGetValue("title", out pushTitle) || string.IsNullOrEmpty(pushTitle))
                    pushTitle = message.GetNotification().Title;

                string pushBody = string.Empty;
                if (!message.Data.TryGetValue("body", out pushBody) || string.IsNullOrEmpty(pushBody))
                    pushBody = message.GetNotification().Body;

                string pushDate = string.Empty;
                if (!message.Data.TryGetValue("date", out pushDate) || string.IsNullOrEmpty(pushDate))
                    pushDate = string.Empty;

                string pushOrderId = string.Empty;
                if (!message.Data.TryGetValue("orderId", out pushOrderId) || string.IsNullOrEmpty(pushOrderId))
                    pushOrderId = string.Empty;

                string pushId = string.Empty;
                if (!message.Data.TryGetValue("id", out pushId) || string.IsNullOrEmpty(pushId))
                    pushId = string.Empty;

                string pushOrderState = string.Empty;
                if (!message.Data.TryGetValue("orderState", out pushOrderState) || string.IsNullOrEmpty(pushOrderState))
                    pushOrderState = string.Empty; 

                string pushOrderStatus = string.Empty;
                if (!message.Data.TryGetValue("orderStatus", out pushOrderStatus) || string.IsNullOrEmpty(pushOrderStatus))
                    pushOrderStatus = string.Empty;

                string pushUrl = string.Empty;
                if (!message.Data.TryGetValue("url", out pushUrl) || string.IsNullOrEmpty(pushUrl))
                    pushUrl = string.Empty;

                // Notify uses this tag with id 0, so a new push with the same tag, or with no tag,
                // replaces the previous one instead of stacking.
                string notificationTag = message.GetNotification().Tag;

                // ClearTop together with SingleTop reuses a running TabHostForm; the extra keys
                // match those that GetMessageExtras reads.
                var intent = new Intent(this, typeof(TabHostForm))
                    .AddFlags(ActivityFlags.ClearTop | ActivityFlags.SingleTop)
                    .PutExtra("title", pushTitle)
                    .PutExtra("body", pushBody)
                    .PutExtra("date", pushDate)
                    .PutExtra("type", pushType)
                    .PutExtra("orderId", pushOrderId)
                    .PutExtra("id", pushId)
                    .PutExtra("orderState", pushOrderState)
                    .PutExtra("orderStatus", pushOrderStatus)
                    .PutExtra("url", pushUrl);

                // With request code 0 and UpdateCurrent, the system keeps one pending intent and
                // overwrites its extras with those of the latest push.
                PendingIntentFlags pendingFlags = PendingIntentFlags.UpdateCurrent;

                // From API 31 a pending intent must declare its mutability, so Mutable is added
                // there.
                if ((int)Build.VERSION.SdkInt >= 31)
                    pendingFlags = pendingFlags | PendingIntentFlags.Mutable;

                var pendingIntent = PendingIntent.GetActivity(this, 0, intent, pendingFlags);

                var notificationManager = NotificationManager.FromContext(this);
                Notification.Builder notificationBuilder = null;
                // Channels are required from API 26; creating the channel again for each push with
                // the same id is allowed.
                if ((int)Build.VERSION.SdkInt >= 26)
                {
                    string channelId = "default";
                    var channel = new NotificationChannel(channelId, "Уведомления", NotificationImportance.Default);
                    notificationManager.CreateNotificationChannel(channel);
                    notificationBuilder = new Notification.Builder(this, channelId);
                }
                else
                    notificationBuilder = GetNotificationBuilderObsolete(message);

                notificationBuilder.SetSmallIcon(Resource.Mipmap.icon);
                notificationBuilder.SetContentTitle(pushTitle);
                notificationBuilder.SetContentText(pushBody);
                notificationBuilder.SetAutoCancel(true);
                notificationBuilder.SetContentIntent(pendingIntent);
                // A named icon is looked up among the app's mipmap resources and replaces the
                // default app icon.
                if (!string.IsNullOrEmpty(message.GetNotification().Icon))
                    notificationBuilder.SetSmallIcon(Resources.GetIdentifier(message.GetNotification().Icon, "mipmap", PackageName));

                notificationManager.Notify(notificationTag, 0, notificationBuilder.Build());
            }
            catch (Exception ex)
            {
                string dataError = string.Empty;
                // Builds "key: value" lines separated by newlines, pairing keys and values by
                // index, so that the error report shows the full payload.
                if (message?.Data?.Keys?.Count > 0)
                {
                    for (int i = 0; i < message.Data.Keys.Count; i++)
                    {
                        dataError += $"{(UtilShared.IsNotNull(dataError) ? "\n" : "")}{message.Data.Keys.ToList()[i]}: {message.Data.Values.ToList()[i]}";
                    }
                }
                ApiDeliveryWorker.SendError("Ошибка обработки push-уведомления", "SendNotification", dataError, ex.Message);
            }
        }

        // Path for systems older than API 26: the only extra setup is the default ringtone,
        // applied when the notification's sound equals "default" in any letter case.
        [Obsolete]
        private Notification.Builder GetNotificationBuilderObsolete(RemoteMessage message)
        {
            var notificationBuilder = new Notification.Builder(this);

            if (!string.IsNullOrEmpty(message.GetNotification().Sound) && message.GetNotification().Sound.ToLower() == "default".ToLower())
                notificationBuilder.SetSound(Android.Media.RingtoneManager.GetDefaultUri(Android.Media.RingtoneType.Notification));

            return notificationBuilder;
        }

        private static ApiDeliveryWorker.State GetOrderStateExtra(Bundle extras)
        {
            // Accepts the state either as a string or as an int. An empty or missing string falls
            // back to GetInt, which gives 0 when the key is absent. A string is parsed
            // case-insensitively as an enum name or number, and unparseable text yields the
            // default state.
            var value = extras.GetString("orderState");
            if (string.IsNullOrEmpty(value))
                return (ApiDeliveryWorker.State)extras.GetInt("orderState");

            ApiDeliveryWorker.State state;
            if (Enum.TryParse(value, true, out state))
                return state;

            return default(ApiDeliveryWorker.State);
        }

        // Получить сообщение из extras
        public static Message GetMessageExtras(Bundle extras)
        {
            if (extras == null)
                return null;

            // Type starts as "news" and Date as the current time; each is replaced below only when
            // the extra is present and parses, and OrderId and Id stay unset on a missing value or
            // an invalid GUID.
            var message = new Message
            {
                Type = "news",
                Date = DateTime.Now,
                Title = extras.GetString("title"),
                Body = extras.GetString("body"),
                OrderState = GetOrderStateExtra(extras),
                OrderStatus = extras.GetString("orderStatus"),
                Url = extras.GetString("url")
            };

            var obj = extras.GetString("type");
            if (UtilShared.IsNotNull(obj))
                message.Type = obj;

            obj = extras.GetString("date");
            DateTime dt;
            if (UtilShared.IsNotNull(obj) && DateTime.TryParse(obj, out dt))
                message.Date = dt;

            obj = extras.GetString("orderId");
            Guid orderId;
            if (UtilShared.IsNotNull(obj) && Guid.TryParse(obj, out orderId))
                message.OrderId = orderId;

            obj = extras.GetString("id");
            Guid id;
            if (UtilShared.IsNotNull(obj) && Guid.TryParse(obj, out id))
                message.Id = id;

            return message;
        }
    }
}
