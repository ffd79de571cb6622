// Stand-in for Google Play services base (Android.Gms.Common, Android.Gms.Common.Apis, Android.Gms.Tasks and the Android.Gms.Extensions awaiters of Xamarin.GooglePlayServices).
using System;
using System.Runtime.CompilerServices;
using Android.Content;

namespace Android.Gms.Common
{
	public sealed class ConnectionResult : Java.Lang.Object
	{
		public const int Unknown = -1;
		public const int Success = 0;
	}

	/// <summary>Play services are present on this stand-in device (maps, messaging); Google Pay still answers not ready.</summary>
	public class GoogleApiAvailability : Java.Lang.Object
	{
		public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();

		public virtual int IsGooglePlayServicesAvailable(Context context) => ConnectionResult.Success;
	}
}

namespace Android.Gms.Common.Apis
{
	public sealed class Statuses : Java.Lang.Object
	{
		public Statuses(int statusCode, string statusMessage)
		{
			StatusCode = statusCode;
			StatusMessage = statusMessage;
		}

		public int StatusCode { get; }
		public string StatusMessage { get; }
		public bool IsSuccess => StatusCode == 0;
		public override string ToString() => $"Status{{statusCode={StatusCode}, message={StatusMessage}}}";
	}
}

namespace Android.Gms.Tasks
{
	/// <summary>A Play services task: completes once with a result or an exception.</summary>
	public class Task : Java.Lang.Object
	{
		internal Task(System.Threading.Tasks.Task<Java.Lang.Object> inner) { Inner = inner; }

		internal System.Threading.Tasks.Task<Java.Lang.Object> Inner { get; }

		public bool IsComplete => Inner.IsCompleted;
		public bool IsSuccessful => Inner.Status == System.Threading.Tasks.TaskStatus.RanToCompletion;
		public Java.Lang.Object Result => Inner.Result;
		public Java.Lang.Exception Exception => Inner.Exception?.InnerException as Java.Lang.Exception;

		internal static Task FromResult(Java.Lang.Object result) => new Task(System.Threading.Tasks.Task.FromResult(result));

		internal static Task FromException(Java.Lang.Exception e) => new Task(System.Threading.Tasks.Task.FromException<Java.Lang.Object>(e));
	}
}

namespace Android.Gms.Extensions
{
	/// <summary>Makes Play services tasks awaitable (`await FirebaseMessaging.Instance.GetToken()`).</summary>
	public static class TasksExtensions
	{
		public static TaskAwaiter<Java.Lang.Object> GetAwaiter(this Android.Gms.Tasks.Task task) => task.Inner.GetAwaiter();
	}
}
