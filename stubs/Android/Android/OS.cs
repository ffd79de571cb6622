// Stand-in for Android.OS of Mono.Android (Bundle with typed values, Build, Handler/Looper on the stand-in's UI thread).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.StandIn;

namespace Android.OS
{
	/// <summary>Typed key/value bag: a getter of the wrong type answers the default, as Android does.</summary>
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> map = new Dictionary<string, object>();

		public Bundle() { }
		public Bundle(Bundle b) { if (b != null) PutAll(b); }

		internal void Put(string key, object value) => map[key] = value;
		internal IReadOnlyDictionary<string, object> Map => map;

		T Get<T>(string key, T defaultValue) => key != null && map.TryGetValue(key, out var v) && v is T t ? t : defaultValue;

		public bool IsEmpty => map.Count == 0;
		public int Size() => map.Count;
		public bool ContainsKey(string key) => map.ContainsKey(key);
		public ICollection<string> KeySet() => map.Keys.ToList();
		public void Remove(string key) => map.Remove(key);
		public void Clear() => map.Clear();
		public void PutAll(Bundle bundle) { foreach (var p in bundle.map) map[p.Key] = p.Value; }

		public Java.Lang.Object Get(string key)
		{
			if (!map.TryGetValue(key, out var v) || v == null) return null;
			// A float comes back as a double, and an unlisted type such as a string array or a
			// list comes back as its ToString text, where Android returns the stored object.
			return v switch
			{
				string s => (Java.Lang.Object)s,
				int i => i,
				long l => l,
				bool b => b,
				double d => d,
				float f => (double)f,
				Java.Lang.Object o => o,
				_ => v.ToString()
			};
		}

		public void PutString(string key, string value) => Put(key, value);
		public void PutInt(string key, int value) => Put(key, value);
		public void PutLong(string key, long value) => Put(key, value);
		public void PutBoolean(string key, bool value) => Put(key, value);
		public void PutDouble(string key, double value) => Put(key, value);
		public void PutFloat(string key, float value) => Put(key, value);
		public void PutStringArray(string key, string[] value) => Put(key, value);
		public void PutStringArrayList(string key, IList<string> value) => Put(key, value?.ToList());
		public void PutBundle(string key, Bundle value) => Put(key, value);

		public string GetString(string key) => Get<string>(key, null);
		public string GetString(string key, string defaultValue) => Get<string>(key, null) ?? defaultValue;
		public int GetInt(string key) => Get(key, 0);
		public int GetInt(string key, int defaultValue) => Get(key, defaultValue);
		public long GetLong(string key) => Get(key, 0L);
		public long GetLong(string key, long defaultValue) => Get(key, defaultValue);
		public bool GetBoolean(string key) => Get(key, false);
		public bool GetBoolean(string key, bool defaultValue) => Get(key, defaultValue);
		public double GetDouble(string key) => Get(key, 0d);
		public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
		public float GetFloat(string key) => Get(key, 0f);
		public float GetFloat(string key, float defaultValue) => Get(key, defaultValue);
		public string[] GetStringArray(string key) => Get<string[]>(key, null);
		public IList<string> GetStringArrayList(string key) => Get<List<string>>(key, null);
		public Bundle GetBundle(string key) => Get<Bundle>(key, null);

		public override string ToString() => "{" + string.Join(", ", map.Select(p => p.Key + "=" + p.Value)) + "}";
	}

	public enum BuildVersionCodes
	{
		Kitkat = 19, KitkatWatch = 20, Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25,
		O = 26, OMr1 = 27, P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34
	}

	public static class Build
	{
		public static string Model => "StandIn";
		public static string Manufacturer => "StandIn";
		public static string Brand => "StandIn";
		public static string Device => "standin";

		public static class VERSION
		{
			/// <summary>
			/// Fixed at API 34 whatever runs the code, where a device reports its own level.
			/// </summary>
			public static BuildVersionCodes SdkInt => BuildVersionCodes.UpsideDownCake;
			public static string Release => "14";
			public static int Sdk => (int)SdkInt;
		}
	}

	public sealed class Looper : Java.Lang.Object
	{
		Looper() { }
		public static Looper MainLooper { get; } = new Looper();
		public static Looper MyLooper() => AndroidHost.Current?.IsUiThread == true ? MainLooper : null;
	}

	/// <summary>Posts to the UI thread's queue (the only looper here).</summary>
	public class Handler : Java.Lang.Object
	{
		public Handler() { }
		/// <summary>
		/// The looper is ignored; every post goes to the host's UI queue.
		/// </summary>
		public Handler(Looper looper) { }

		public bool Post(Action action) { AndroidHost.Current.Ui.Post(action); return true; }
		public bool Post(Java.Lang.IRunnable runnable) => Post(runnable.Run);
		public bool PostDelayed(Action action, long delayMillis) { AndroidHost.Current.Ui.PostDelayed(action, delayMillis); return true; }
		public bool PostDelayed(Java.Lang.IRunnable runnable, long delayMillis) => PostDelayed(runnable.Run, delayMillis);
		/// <summary>
		/// Does nothing, so pending actions still run, unlike Android, which drops them.
		/// </summary>
		public void RemoveCallbacksAndMessages(Java.Lang.Object token) { }
	}

	public interface IParcelable : Android.Runtime.IJavaObject { }

	public static class Process
	{
		public static int MyPid() => Environment.ProcessId;
		/// <summary>
		/// The pid is ignored and the host's KillProcess is called instead, where Android kills the
		/// given process.
		/// </summary>
		public static void KillProcess(int pid) => AndroidHost.Current?.KillProcess();
	}
}
