// Stand-in for Android.Util and Android.Net of Mono.Android (Log, DisplayMetrics, attribute sets, Uri).
using System;
using System.Collections.Generic;
using Android.StandIn;

namespace Android.Util
{
	/// <summary>logcat: lines are kept by the host (AndroidHost.Log).</summary>
	public static class Log
	{
		/// <summary>
		/// Every level returns 0 here, whereas Android's Log methods return the number of bytes
		/// written. The line goes to the current host as "level/tag: message" and is dropped when
		/// there is no current host.
		/// </summary>
		static int Write(string level, string tag, string msg)
		{
			AndroidHost.Current?.AddLog(level + "/" + tag + ": " + msg);
			return 0;
		}
		public static int Debug(string tag, string msg) => Write("D", tag, msg);
		public static int Info(string tag, string msg) => Write("I", tag, msg);
		public static int Warn(string tag, string msg) => Write("W", tag, msg);
		public static int Error(string tag, string msg) => Write("E", tag, msg);
		public static int Verbose(string tag, string msg) => Write("V", tag, msg);
		public static int Wtf(string tag, string msg) => Write("F", tag, msg);
		public static int Error(string tag, Java.Lang.Throwable tr, string msg) => Write("E", tag, msg + " " + tr?.Message);
	}

	/// <summary>A fixed phone screen (1080x1920, xxhdpi).</summary>
	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density { get; set; } = 3f;
		public float ScaledDensity { get; set; } = 3f;
		public int WidthPixels { get; set; } = 1080;
		public int HeightPixels { get; set; } = 1920;
		public int DensityDpi { get; set; } = 480;
		public float Xdpi { get; set; } = 480f;
		public float Ydpi { get; set; } = 480f;
	}

	/// <summary>The XML attributes of an inflated element (android:* and app:* by local name).</summary>
	public interface IAttributeSet : Android.Runtime.IJavaObject
	{
		int AttributeCount { get; }
		string GetAttributeName(int index);
		string GetAttributeValue(int index);
		string GetAttributeValue(string namespaceUri, string name);
	}

	public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2, Pt = 3, In = 4, Mm = 5 }

	public static class TypedValue
	{
		/// <summary>
		/// Only Dip and Sp are scaled here, so 10 dip with the default density of 3 gives 30. Pt,
		/// In and Mm come back unchanged, whereas Android converts them through Xdpi; for example,
		/// 1 in would give 480.
		/// </summary>
		public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics)
			=> unit == ComplexUnitType.Dip ? value * metrics.Density : unit == ComplexUnitType.Sp ? value * metrics.ScaledDensity : value;
	}
}

namespace Android.Net
{
	/// <summary>A parsed URI string (http, tel, geo, content …).</summary>
	public class Uri : Java.Lang.Object
	{
		readonly string text;

		Uri(string text) { this.text = text; }

		public static Uri Parse(string uriString) => new Uri(uriString);
		public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
		public static string Encode(string s) => System.Uri.EscapeDataString(s ?? "");
		public static string Decode(string s) => System.Uri.UnescapeDataString(s ?? "");

		public string Scheme { get { int i = text.IndexOf(':'); return i > 0 ? text.Substring(0, i) : null; } }
		System.Uri Sys => System.Uri.TryCreate(text, UriKind.Absolute, out var u) ? u : null;
		public string Host => Sys?.Host;
		public string Path => Sys?.AbsolutePath;
		public string Query => Sys?.Query.TrimStart('?');
		public string LastPathSegment => Sys?.Segments.Length > 0 ? Sys.Segments[Sys.Segments.Length - 1].Trim('/') : null;
		public string SchemeSpecificPart { get { int i = text.IndexOf(':'); return i >= 0 ? text.Substring(i + 1) : text; } }

		public string GetQueryParameter(string key)
		{
			var q = Query;
			if (string.IsNullOrEmpty(q)) return null;
			foreach (var part in q.Split('&'))
			{
				var kv = part.Split(new[] { '=' }, 2);
				if (Decode(kv[0]) == key)
					return kv.Length > 1 ? Decode(kv[1].Replace('+', ' ')) : "";
			}
			return null;
		}

		public override string ToString() => text;
		public override bool Equals(object obj) => obj is Uri u && u.text == text;
		public override int GetHashCode() => text.GetHashCode();
	}
}

namespace Android.Database
{
	/// <summary>Rows of a content query (none are ever produced here).</summary>
	public interface ICursor : Android.Runtime.IJavaObject
	{
		int Count { get; }
		bool MoveToFirst();
		bool MoveToNext();
		string GetString(int columnIndex);
		int GetColumnIndex(string columnName);
		int GetColumnIndexOrThrow(string columnName);
		void Close();
	}
}
