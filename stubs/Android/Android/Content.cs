// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res of Mono.Android (Context, Intent, file-backed SharedPreferences, resources).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Android.App;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
	public enum FileCreationMode
	{
		Private = 0,
		WorldReadable = 1,
		WorldWriteable = 2,
		Append = 32768,
		MultiProcess = 4
	}

	[Flags]
	public enum ActivityFlags
	{
		ClearTop = 67108864,
		SingleTop = 536870912,
		NewTask = 268435456,
		ClearTask = 32768,
		NoHistory = 1073741824,
		NoAnimation = 65536,
		ReorderToFront = 131072,
		ExcludeFromRecents = 8388608,
		GrantReadUriPermission = 1
	}

	/// <summary>The app's environment: data folders, preferences, services, activity start.</summary>
	public class Context : Java.Lang.Object
	{
		public const string LayoutInflaterService = "layout_inflater";
		public const string LocationService = "location";
		public const string NotificationService = "notification";
		public const string InputMethodService = "input_method";
		public const string ConnectivityService = "connectivity";
		public const string TelephonyService = "phone";
		public const string ClipboardService = "clipboard";
		public const string VibratorService = "vibrator";
		public const string WindowService = "window";

		public virtual Context ApplicationContext => AndroidHost.Current?.Application ?? this;
		public virtual string PackageName => AndroidHost.Current?.PackageName;
		public virtual PM.PackageManager PackageManager => PM.PackageManager.Instance;
		public virtual Res.Resources Resources => Res.Resources.Shared;
		public virtual Res.AssetManager Assets => Res.AssetManager.Instance;
		public virtual ContentResolver ContentResolver => ContentResolver.Instance;
		public virtual Java.IO.File FilesDir => new Java.IO.File(AndroidHost.Current.FolderOf("files"));
		public virtual Java.IO.File CacheDir => new Java.IO.File(AndroidHost.Current.FolderOf("cache"));
		/// <summary>
		/// The type argument is ignored here, whereas Android returns a subfolder named after the
		/// type when one is given.
		/// </summary>
		public virtual Java.IO.File GetExternalFilesDir(string type) => new Java.IO.File(AndroidHost.Current.FolderOf("external"));
		public virtual Java.IO.File GetDatabasePath(string name) => new Java.IO.File(Path.Combine(AndroidHost.Current.FolderOf("databases"), name));
		/// <summary>
		/// Always null in this stub, whereas Android returns the context's theme.
		/// </summary>
		public virtual Res.Resources.Theme Theme => null;

		public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
			=> AndroidHost.Current.Preferences(name);

		public virtual object GetSystemService(string name) => AndroidHost.Current.SystemService(name, this);

		public virtual void StartActivity(Intent intent) => AndroidHost.Current.StartActivity(this, intent, -1, null);
		/// <summary>
		/// The options bundle is dropped in this stub, unlike Android, which applies it to the
		/// launch.
		/// </summary>
		public virtual void StartActivity(Intent intent, Bundle options) => AndroidHost.Current.StartActivity(this, intent, -1, null);

		public virtual void SendBroadcast(Intent intent) => AndroidHost.Current.RecordIntent(intent);

		public string GetString(int resId) => Resources.GetString(resId);
		/// <summary>
		/// Formats with .NET placeholders such as {0}, whereas Android uses Java String.format
		/// placeholders such as %s or %1$d.
		/// </summary>
		public string GetString(int resId, params Java.Lang.Object[] formatArgs) => string.Format(Resources.GetString(resId), formatArgs);

		/// <summary>
		/// Always Granted in this stub; Android reports the permission's actual state.
		/// </summary>
		public Android.Content.PM.Permission CheckSelfPermission(string permission) => Android.Content.PM.Permission.Granted;
	}

	public class ContextWrapper : Context
	{
		public ContextWrapper() { }
		public ContextWrapper(Context baseContext) { BaseContext = baseContext; }
		public ContextWrapper(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) { }
		public Context BaseContext { get; }
	}

	public interface IDialogInterface : Android.Runtime.IJavaObject
	{
		void Cancel();
		void Dismiss();
	}

	/// <summary>No app on the device handles the intent</summary>
	public class ActivityNotFoundException : Java.Lang.RuntimeException
	{
		public ActivityNotFoundException(string message) : base(message) { }
	}

	public class Intent : Java.Lang.Object
	{
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionPick = "android.intent.action.PICK";
		public const string ActionDial = "android.intent.action.DIAL";
		public const string ActionCall = "android.intent.action.CALL";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionSendto = "android.intent.action.SENDTO";
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraEmail = "android.intent.extra.EMAIL";

		readonly List<string> categories = new List<string>();

		public Intent() { }
		public Intent(Context packageContext, Type type) { ComponentType = type; }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Intent o)
		{
			ComponentType = o.ComponentType;
			Action = o.Action;
			Data = o.Data;
			Flags = o.Flags;
			Type = o.Type;
			categories.AddRange(o.categories);
			if (o.Extras != null)
				Extras = new Bundle(o.Extras);
		}

		/// <summary>The activity/service class the intent names (null for an external intent).</summary>
		public Type ComponentType { get; private set; }
		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string DataString => Data?.ToString();
		public ActivityFlags Flags { get; set; }
		public string Type { get; set; }
		public string Package { get; set; }
		public ICollection<string> Categories => categories;
		public Bundle Extras { get; private set; }

		public Intent SetClass(Context packageContext, Type type) { ComponentType = type; return this; }
		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
		public Intent SetType(string type) { Type = type; return this; }
		public Intent SetPackage(string package) { Package = package; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddCategory(string category) { categories.Add(category); return this; }

		Bundle Ensure() => Extras ?? (Extras = new Bundle());

		public Intent PutExtra(string name, string value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, bool value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, int value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, long value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, double value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, float value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, string[] value) { Ensure().Put(name, value); return this; }
		public Intent PutExtra(string name, Bundle value) { Ensure().Put(name, value); return this; }
		public Intent PutExtras(Bundle extras) { if (extras != null) Ensure().PutAll(extras); return this; }
		public Intent PutExtras(Intent src) { if (src?.Extras != null) Ensure().PutAll(src.Extras); return this; }
		public void RemoveExtra(string name) => Extras?.Remove(name);
		public bool HasExtra(string name) => Extras?.ContainsKey(name) ?? false;

		public string GetStringExtra(string name) => Extras?.GetString(name);
		public bool GetBooleanExtra(string name, bool defaultValue) => Extras == null ? defaultValue : Extras.GetBoolean(name, defaultValue);
		public int GetIntExtra(string name, int defaultValue) => Extras == null ? defaultValue : Extras.GetInt(name, defaultValue);
		public long GetLongExtra(string name, long defaultValue) => Extras == null ? defaultValue : Extras.GetLong(name, defaultValue);
		public double GetDoubleExtra(string name, double defaultValue) => Extras == null ? defaultValue : Extras.GetDouble(name, defaultValue);
		public float GetFloatExtra(string name, float defaultValue) => Extras == null ? defaultValue : Extras.GetFloat(name, defaultValue);
		public string[] GetStringArrayExtra(string name) => Extras?.GetStringArray(name);
		public Bundle GetBundleExtra(string name) => Extras?.GetBundle(name);

		/// <summary>
		/// Returns the target intent itself here, while Android wraps it in a new chooser intent
		/// that carries the title.
		/// </summary>
		public static Intent CreateChooser(Intent target, string title) => target;

		public override string ToString()
		{
			var parts = new List<string>();
			if (ComponentType != null) parts.Add(ComponentType.Name);
			if (Action != null) parts.Add(Action);
			if (Data != null) parts.Add(Data.ToString());
			if (Extras != null && !Extras.IsEmpty) parts.Add(Extras.ToString());
			return "Intent{" + string.Join(" ", parts) + "}";
		}
	}

	public interface ISharedPreferences : Android.Runtime.IJavaObject
	{
		IDictionary<string, object> All { get; }
		bool Contains(string key);
		ISharedPreferencesEditor Edit();
		bool GetBoolean(string key, bool defValue);
		float GetFloat(string key, float defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		string GetString(string key, string defValue);
		ICollection<string> GetStringSet(string key, ICollection<string> defValues);
	}

	public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
	{
		void Apply();
		ISharedPreferencesEditor Clear();
		bool Commit();
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
		ISharedPreferencesEditor Remove(string key);
	}

	/// <summary>Preferences of one name, kept in {data}/shared_prefs/{name}.json with the type of each value.</summary>
	internal sealed class FilePreferences : Java.Lang.Object, ISharedPreferences
	{
		readonly string file;
		readonly object gate = new object();
		readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public FilePreferences(string file)
		{
			this.file = file;
			if (!System.IO.File.Exists(file))
				return;
			using (var doc = JsonDocument.Parse(System.IO.File.ReadAllText(file)))
				foreach (var p in doc.RootElement.EnumerateObject())
				{
					var v = p.Value[1];
					switch (p.Value[0].GetString())
					{
						case "string": values[p.Name] = v.GetString(); break;
						case "boolean": values[p.Name] = v.GetBoolean(); break;
						case "int": values[p.Name] = v.GetInt32(); break;
						case "long": values[p.Name] = v.GetInt64(); break;
						case "float": values[p.Name] = v.GetSingle(); break;
						case "set": values[p.Name] = v.EnumerateArray().Select(e => e.GetString()).ToList(); break;
					}
				}
		}

		public IDictionary<string, object> All { get { lock (gate) return new Dictionary<string, object>(values); } }
		public bool Contains(string key) { lock (gate) return values.ContainsKey(key); }
		public ISharedPreferencesEditor Edit() => new Editor(this);

		T Get<T>(string key, T defValue)
		{
			// A stored value of another type gives the default here, while Android throws
			// ClassCastException.
			lock (gate)
				return values.TryGetValue(key, out var v) && v is T t ? t : defValue;
		}
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public float GetFloat(string key, float defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public long GetLong(string key, long defValue) => Get(key, defValue);
		public string GetString(string key, string defValue) => Get(key, defValue);
		public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get<List<string>>(key, null) ?? defValues;

		void Save(bool clear, Dictionary<string, object> changes)
		{
			lock (gate)
			{
				if (clear)
					values.Clear();
				foreach (var c in changes)
				{
					if (c.Value == null) values.Remove(c.Key);
					else values[c.Key] = c.Value;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				var data = values.ToDictionary(p => p.Key, p => new object[] { TypeName(p.Value), p.Value });
				System.IO.File.WriteAllText(file, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
			}
		}

		static string TypeName(object v) => v switch
		{
			string _ => "string",
			bool _ => "boolean",
			int _ => "int",
			long _ => "long",
			float _ => "float",
			_ => "set"
		};

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly FilePreferences owner;
			readonly Dictionary<string, object> changes = new Dictionary<string, object>();
			bool clear;

			public Editor(FilePreferences owner) { this.owner = owner; }

			ISharedPreferencesEditor Put(string key, object value) { changes[key] = value; return this; }
			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
			public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
			public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Put(key, values?.ToList());
			public ISharedPreferencesEditor Remove(string key) => Put(key, null);
			public ISharedPreferencesEditor Clear() { clear = true; return this; }
			public bool Commit() { owner.Save(clear, changes); return true; }
			/// <summary>
			/// Writes the file at once, just like Commit, whereas Android's Apply updates memory
			/// immediately and writes to disk in the background.
			/// </summary>
			public void Apply() => owner.Save(clear, changes);
		}
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BroadcastReceiverAttribute : Attribute
	{
		public bool Enabled { get; set; }
		public bool Exported { get; set; }
		public string Label { get; set; }
		public string Name { get; set; }
		public string Permission { get; set; }
	}

	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new ContentResolver();

		/// <summary>No content providers exist here: every query finds nothing.</summary>
		public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) => null;
	}

	/// <summary>Only imported with `using static`; no nested types on purpose.</summary>
	public class ClipData : Java.Lang.Object
	{
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	public enum ScreenOrientation
	{
		Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5,
		SensorLandscape = 6, SensorPortrait = 7, FullSensor = 10, Locked = 14
	}

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	[Flags]
	public enum ConfigChanges { Orientation = 128, ScreenSize = 1024, Keyboard = 16, KeyboardHidden = 32, Locale = 4 }

	[Flags]
	public enum PackageInfoFlags { Activities = 1, MetaData = 128 }

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; set; }
		public string VersionName { get; set; }
		public int VersionCode { get; set; }
		public long LongVersionCode => VersionCode;
	}

	/// <summary>Answers from the app's manifest (AndroidManifest.xml embedded in or beside the app).</summary>
	public class PackageManager : Java.Lang.Object
	{
		internal static readonly PackageManager Instance = new PackageManager();

		public PackageInfo GetPackageInfo(string packageName, int flags) => GetPackageInfo(packageName, (PackageInfoFlags)flags);
		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
		{
			var host = AndroidHost.Current;
			if (host == null || (packageName != null && packageName != host.PackageName))
				throw new NameNotFoundException(packageName);
			return new PackageInfo { PackageName = host.PackageName, VersionName = host.VersionName, VersionCode = host.VersionCode };
		}

		/// <summary>
		/// Always true in this stub, whatever the feature; Android answers for the actual device.
		/// </summary>
		public bool HasSystemFeature(string name) => true;

		public class NameNotFoundException : Java.Lang.Exception
		{
			public NameNotFoundException(string name) : base(name) { }
		}
	}
}

namespace Android.Content.Res
{
	public class AssetManager : Java.Lang.Object
	{
		internal static readonly AssetManager Instance = new AssetManager();

		/// <summary>
		/// Every open fails with IOException in this stub, while Android opens the packaged asset.
		/// </summary>
		public Stream Open(string fileName) => throw new Java.IO.IOException(fileName);
	}

	public class ColorStateList : Java.Lang.Object
	{
		public ColorStateList(int[][] states, int[] colors) { Colors = colors; }
		public int[] Colors { get; }
		public int DefaultColor => Colors?.FirstOrDefault() ?? 0;
		public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList(new[] { new int[0] }, new[] { color.ToArgb() });
	}

	/// <summary>Screen metrics are fixed numbers; resources are looked up in the app's generated Resource class.</summary>
	public class Resources : Java.Lang.Object
	{
		internal static readonly Resources Shared = new Resources();

		public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
		public Configuration Configuration { get; } = new Configuration();

		public Android.Graphics.Drawables.Drawable GetDrawable(int id) => new Android.Graphics.Drawables.Drawable { ResourceId = id };
		public Android.Graphics.Drawables.Drawable GetDrawable(int id, Theme theme) => GetDrawable(id);
		/// <summary>
		/// Ignores the id and gives 16 times the density, whereas Android reads the dimension
		/// resource.
		/// </summary>
		public float GetDimension(int id) => 16 * DisplayMetrics.Density;
		public int GetDimensionPixelSize(int id) => (int)GetDimension(id);
		public int GetDimensionPixelOffset(int id) => (int)GetDimension(id);
		/// <summary>
		/// Always black here, whatever the id; Android returns the colour resource.
		/// </summary>
		public Android.Graphics.Color GetColor(int id) => Android.Graphics.Color.Black;
		public Android.Graphics.Color GetColor(int id, Theme theme) => GetColor(id);
		public ColorStateList GetColorStateList(int id) => ColorStateList.ValueOf(GetColor(id));
		public ColorStateList GetColorStateList(int id, Theme theme) => GetColorStateList(id);
		public int GetIdentifier(string name, string defType, string defPackage) => AndroidHost.Current?.ResourceId(defType, name) ?? 0;
		/// <summary>
		/// An unknown id gives an empty string here, while Android throws
		/// Resources.NotFoundException.
		/// </summary>
		public string GetString(int id) => AndroidHost.Current?.ResourceString(id) ?? "";
		public string GetResourceEntryName(int id) => AndroidHost.Current?.ResourceName(id);

		public class Theme : Java.Lang.Object
		{
		}

		public class NotFoundException : Java.Lang.RuntimeException
		{
			public NotFoundException(string name) : base(name) { }
		}
	}

	public class Configuration : Java.Lang.Object
	{
		/// <summary>
		/// The locale starts as Russian here instead of following the device settings as on
		/// Android.
		/// </summary>
		public Java.Util.Locale Locale { get; set; } = new Java.Util.Locale("ru");
		public float FontScale { get; set; } = 1f;
	}
}

namespace Java.Util
{
	public class Locale : Java.Lang.Object
	{
		public Locale(string language) { Language = language; }
		public string Language { get; }
		public static Locale Default => new Locale(global::System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
	}
}
