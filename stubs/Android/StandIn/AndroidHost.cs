// Stand-in for the Android runtime that hosts the app: process start, data folders, resources, preferences, logs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;

namespace Android.StandIn
{
	/// <summary>
	/// One running app: its UI thread, activities, dialogs and data folder. Started by <see cref="Start"/>;
	/// the driver methods (Tap, Type, Screen …) are used by the console host and by tests.
	/// </summary>
	public sealed partial class AndroidHost
	{
		static AndroidHost current;

		/// <summary>The app running now (the last one started).</summary>
		public static AndroidHost Current => current;

		readonly Dictionary<string, FilePreferences> preferences = new Dictionary<string, FilePreferences>();
		readonly List<string> log = new List<string>();
		readonly List<Exception> errors = new List<Exception>();
		Type resourceType;

		AndroidHost(Assembly app, string dataDir)
		{
			AppAssembly = app;
			DataDir = Path.GetFullPath(dataDir);
			Directory.CreateDirectory(DataDir);
			resourceType = app.GetTypes().FirstOrDefault(t => t.Name == "Resource" && t.GetNestedType("Layout") != null)
				?? app.GetTypes().FirstOrDefault(t => t.Name == "Resource");
			ReadManifest();
			Ui = new UiLoop(ReportError);
		}

		/// <summary>The app's assembly (DeliveryMobile.dll).</summary>
		public Assembly AppAssembly { get; }
		/// <summary>The app's data folder: files/, cache/, shared_prefs/ … live under it.</summary>
		public string DataDir { get; }
		public string PackageName { get; private set; }
		public string VersionName { get; private set; } = "1.0";
		public int VersionCode { get; private set; } = 1;
		/// <summary>The running [Application] object.</summary>
		public Application Application { get; private set; }
		/// <summary>The UI thread.</summary>
		public UiLoop Ui { get; }
		public bool IsUiThread => Ui.IsUiThread;
		/// <summary>Lines written through Android.Util.Log.</summary>
		public IReadOnlyList<string> Log { get { lock (log) return log.ToList(); } }
		/// <summary>Exceptions that escaped to the UI thread (the app would have crashed on Android).</summary>
		public IReadOnlyList<Exception> Errors { get { lock (errors) return errors.ToList(); } }

		internal void AddLog(string line) { lock (log) log.Add(line); }

		void ReportError(Exception e)
		{
			lock (errors) errors.Add(e);
			AddLog("E/AndroidRuntime: " + e);
		}

		/// <summary>A folder under the data folder (created on demand).</summary>
		internal string FolderOf(string name)
		{
			var path = Path.Combine(DataDir, name);
			Directory.CreateDirectory(path);
			return path;
		}

		internal ISharedPreferences Preferences(string name)
		{
			lock (preferences)
			{
				if (!preferences.TryGetValue(name ?? "", out var p))
					preferences[name ?? ""] = p = new FilePreferences(Path.Combine(DataDir, "shared_prefs", (name ?? "default") + ".json"));
				return p;
			}
		}

		void ReadManifest()
		{
			PackageName = AppAssembly.GetName().Name.ToLowerInvariant();
			var name = AppAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("AndroidManifest.xml", StringComparison.OrdinalIgnoreCase));
			XDocument doc = null;
			if (name != null)
				using (var s = AppAssembly.GetManifestResourceStream(name))
					doc = XDocument.Load(s);
			else
			{
				var file = Path.Combine(Path.GetDirectoryName(AppAssembly.Location) ?? "", "AndroidManifest.xml");
				if (File.Exists(file))
					doc = XDocument.Load(file);
			}
			if (doc?.Root == null)
				return;
			XNamespace android = "http://schemas.android.com/apk/res/android";
			PackageName = (string)doc.Root.Attribute("package") ?? PackageName;
			VersionName = (string)doc.Root.Attribute(android + "versionName") ?? VersionName;
			if (int.TryParse((string)doc.Root.Attribute(android + "versionCode"), out var code))
				VersionCode = code;
		}

		// ---- resources: the app's generated Resource class and its embedded XML ----

		Type ResourceKind(string kind)
		{
			if (resourceType == null) return null;
			switch (kind)
			{
				case "anim": kind = "Animation"; break;
				case "dimen": kind = "Dimension"; break;
				case "attr": kind = "Attribute"; break;
			}
			return resourceType.GetNestedTypes().FirstOrDefault(t => string.Equals(t.Name, kind, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The id of a resource name ("id", "layout", "mipmap" …); 0 when unknown.</summary>
		public int ResourceId(string kind, string name)
		{
			if (kind == "id" && name.StartsWith("android:"))
				return Android.Resource.Id.ByName(name.Substring(8));
			var f = ResourceKind(kind)?.GetField(name, BindingFlags.Public | BindingFlags.Static);
			return f?.GetValue(null) is int i ? i : 0;
		}

		/// <summary>The name of a resource id (searched in Id, then the other kinds); null when unknown.</summary>
		public string ResourceName(int id, string kind = null)
		{
			if (id == 0) return null;
			var fw = Android.Resource.Id.NameOf(id);
			if (fw != null && (kind == null || kind == "id")) return "android:" + fw;
			if (resourceType == null) return null;
			var kinds = kind != null ? new[] { ResourceKind(kind) } : new[] { ResourceKind("Id") }.Concat(resourceType.GetNestedTypes());
			foreach (var k in kinds.Where(k => k != null))
				foreach (var f in k.GetFields(BindingFlags.Public | BindingFlags.Static))
					if (f.FieldType == typeof(int) && (int)f.GetValue(null) == id)
						return f.Name;
			return null;
		}

		/// <summary>An embedded resource XML of the app ("Resources/layout/StartForm.xml"), or null.</summary>
		internal XDocument ResourceXml(string logicalName)
		{
			using (var s = AppAssembly.GetManifestResourceStream(logicalName))
				return s == null ? null : XDocument.Load(s, LoadOptions.SetLineInfo);
		}

		/// <summary>The text of a string resource (values/*.xml); the name when the text cannot be found.</summary>
		internal string ResourceString(int id)
		{
			var name = ResourceName(id, "String");
			if (name == null) return "";
			foreach (var res in AppAssembly.GetManifestResourceNames().Where(n => n.Replace('\\', '/').Contains("values")))
			{
				var doc = ResourceXml(res);
				var e = doc?.Root?.Elements("string").FirstOrDefault(x => (string)x.Attribute("name") == name);
				if (e != null) return e.Value;
			}
			return name;
		}

		/// <summary>Resolves "@string/x" to its text; other values pass unchanged.</summary>
		internal string ResolveText(string value)
		{
			if (value != null && value.StartsWith("@string/"))
				return ResourceString(ResourceId("String", value.Substring(8)));
			return value;
		}
	}
}
