// Stand-in for Firebase.Messaging (Xamarin.Firebase.Messaging): the push token comes from the host, and messages the host injects reach the app's service and receivers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.StandIn;

namespace Firebase.Messaging
{
	public sealed class FirebaseMessaging : Java.Lang.Object
	{
		static readonly FirebaseMessaging instance = new FirebaseMessaging();
		readonly HashSet<string> topics = new HashSet<string>();

		public static FirebaseMessaging Instance => instance;

		/// <summary>The topics the app is subscribed to.</summary>
		public IReadOnlyCollection<string> Topics { get { lock (topics) return topics.ToArray(); } }

		public Android.Gms.Tasks.Task GetToken() => Android.Gms.Tasks.Task.FromResult(FirebaseStandIn.Token);

		public Android.Gms.Tasks.Task SubscribeToTopic(string topic)
		{
			lock (topics) topics.Add(topic);
			return Android.Gms.Tasks.Task.FromResult(null);
		}

		public Android.Gms.Tasks.Task UnsubscribeFromTopic(string topic)
		{
			lock (topics) topics.Remove(topic);
			return Android.Gms.Tasks.Task.FromResult(null);
		}
	}

	/// <summary>The app's push service ([Service] with the com.google.firebase.MESSAGING_EVENT filter).</summary>
	public class FirebaseMessagingService : Service
	{
		public sealed override Android.OS.IBinder OnBind(Intent intent) => null;

		public virtual void OnNewToken(string token) { }

		public virtual void OnMessageReceived(RemoteMessage message) { }
	}

	public sealed class RemoteMessage : Java.Lang.Object
	{
		readonly Notification notification;

		public RemoteMessage(IDictionary<string, string> data, Notification notification)
		{
			Data = new Dictionary<string, string>(data ?? new Dictionary<string, string>());
			this.notification = notification;
		}

		public IDictionary<string, string> Data { get; }

		public Notification GetNotification() => notification;

		public sealed class Notification : Java.Lang.Object
		{
			public Notification(string title, string body, string tag = null, string icon = null, string sound = null)
			{
				Title = title;
				Body = body;
				Tag = tag;
				Icon = icon;
				Sound = sound;
			}

			public string Title { get; }
			public string Body { get; }
			public string Tag { get; }
			public string Icon { get; }
			public string Sound { get; }
		}
	}

	/// <summary>
	/// The host's side of Firebase Cloud Messaging: sets the device's push token and delivers pushes the way the
	/// Play services do — the c2dm RECEIVE broadcast to the app's receivers, then OnMessageReceived of its messaging service.
	/// </summary>
	public static class FirebaseStandIn
	{
		const string ReceiveAction = "com.google.android.c2dm.intent.RECEIVE";
		const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";
		static string token = "fcm-" + Guid.NewGuid().ToString("N");

		/// <summary>The device's push token (a fresh random one until the host sets it).</summary>
		public static string Token => token;

		/// <summary>Gives the device a new push token; the app's messaging service hears of it (OnNewToken).</summary>
		public static void SetToken(string newToken)
		{
			token = newToken;
			var service = NewService();
			service?.OnNewToken(newToken);
		}

		/// <summary>
		/// A push arrives with these data fields. Its notification part takes title/body/tag/icon/sound from the data.
		/// Receivers run on the UI thread (as broadcasts do); the service's OnMessageReceived runs on the calling thread (a worker, as in Firebase).
		/// </summary>
		public static void Deliver(IDictionary<string, string> data)
		{
			data ??= new Dictionary<string, string>();
			string Field(string key) => data.TryGetValue(key, out var v) ? v : null;

			var host = AndroidHost.Current;
			var intent = new Intent(ReceiveAction);
			foreach (var p in data)
				intent.PutExtra(p.Key, p.Value);
			foreach (var type in AppTypes(typeof(BroadcastReceiver), ReceiveAction))
			{
				var receiver = (BroadcastReceiver)Activator.CreateInstance(type);
				host.Ui.Invoke(() => receiver.OnReceive(host.Application, intent));
			}

			var message = new RemoteMessage(data, new RemoteMessage.Notification(Field("title"), Field("body"), Field("tag"), Field("icon"), Field("sound")));
			NewService()?.OnMessageReceived(message);
		}

		static FirebaseMessagingService NewService()
		{
			var type = AppTypes(typeof(FirebaseMessagingService), MessagingEvent).FirstOrDefault();
			if (type == null) return null;
			var service = (FirebaseMessagingService)Activator.CreateInstance(type);
			service.OnCreate();
			return service;
		}

		static IEnumerable<Type> AppTypes(Type baseType, string action) => AndroidHost.Current.AppAssembly.GetTypes()
			.Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract
				&& t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions?.Contains(action) == true));
	}
}
