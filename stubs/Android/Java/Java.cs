// Stand-in for the Java.* and Javax.* bindings of Mono.Android (Java.Lang.Object and friends, Java.IO.File).
using System;
using System.Globalization;

namespace Java.Lang
{
	/// <summary>Base of every Android type; plain .NET values convert to it as Xamarin does.</summary>
	public class Object : IDisposable, Android.Runtime.IJavaObject
	{
		public Object() { }
		/// <summary>
		/// The handle and ownership arguments are ignored here, so no Java peer is wrapped, unlike
		/// Mono.Android, which binds the instance to the given JNI reference.
		/// </summary>
		public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }

		/// <summary>
		/// Always zero in this stub; in Mono.Android it is the JNI reference of the Java peer.
		/// </summary>
		public IntPtr Handle => IntPtr.Zero;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Empty here, so disposing releases nothing; Mono.Android frees the Java peer reference at
		/// this point.
		/// </summary>
		protected virtual void Dispose(bool disposing) { }

		public static implicit operator Object(string value) => value == null ? null : new JavaString(value);
		public static implicit operator Object(int value) => new Integer(value);
		public static implicit operator Object(long value) => new Long(value);
		public static implicit operator Object(bool value) => new Boolean(value);
		public static implicit operator Object(double value) => new Double(value);

		public static explicit operator bool(Object value) => value is Boolean b ? b.BooleanValue() : Convert.ToBoolean(value?.ToString(), CultureInfo.InvariantCulture);
		public static explicit operator int(Object value) => value is IConvertible c ? c.ToInt32(CultureInfo.InvariantCulture) : int.Parse(value.ToString(), CultureInfo.InvariantCulture);
		public static explicit operator long(Object value) => value is IConvertible c ? c.ToInt64(CultureInfo.InvariantCulture) : long.Parse(value.ToString(), CultureInfo.InvariantCulture);
		public static explicit operator double(Object value) => value is IConvertible c ? c.ToDouble(CultureInfo.InvariantCulture) : double.Parse(value.ToString(), CultureInfo.InvariantCulture);
		public static explicit operator string(Object value) => value?.ToString();
	}

	/// <summary>A .NET string boxed as a Java object (Tag = "header").</summary>
	internal sealed class JavaString : Object, IConvertible
	{
		readonly string value;
		public JavaString(string value) { this.value = value; }
		public override string ToString() => value;
		public override bool Equals(object obj) => obj is JavaString s ? s.value == value : obj is string t && t == value;
		public override int GetHashCode() => value.GetHashCode();
		TypeCode IConvertible.GetTypeCode() => TypeCode.String;
		bool IConvertible.ToBoolean(IFormatProvider p) => Convert.ToBoolean(value, p);
		byte IConvertible.ToByte(IFormatProvider p) => Convert.ToByte(value, p);
		char IConvertible.ToChar(IFormatProvider p) => Convert.ToChar(value, p);
		DateTime IConvertible.ToDateTime(IFormatProvider p) => Convert.ToDateTime(value, p);
		decimal IConvertible.ToDecimal(IFormatProvider p) => Convert.ToDecimal(value, p);
		double IConvertible.ToDouble(IFormatProvider p) => Convert.ToDouble(value, p);
		short IConvertible.ToInt16(IFormatProvider p) => Convert.ToInt16(value, p);
		int IConvertible.ToInt32(IFormatProvider p) => Convert.ToInt32(value, p);
		long IConvertible.ToInt64(IFormatProvider p) => Convert.ToInt64(value, p);
		sbyte IConvertible.ToSByte(IFormatProvider p) => Convert.ToSByte(value, p);
		float IConvertible.ToSingle(IFormatProvider p) => Convert.ToSingle(value, p);
		string IConvertible.ToString(IFormatProvider p) => value;
		object IConvertible.ToType(Type t, IFormatProvider p) => Convert.ChangeType(value, t, p);
		ushort IConvertible.ToUInt16(IFormatProvider p) => Convert.ToUInt16(value, p);
		uint IConvertible.ToUInt32(IFormatProvider p) => Convert.ToUInt32(value, p);
		ulong IConvertible.ToUInt64(IFormatProvider p) => Convert.ToUInt64(value, p);
	}

	/// <summary>Common part of the boxed Java numbers: IConvertible over the .NET value.</summary>
	public abstract class Number : Object, IConvertible
	{
		protected abstract IConvertible Value { get; }
		/// <summary>
		/// A Double holding 1 prints as "1" here, where Java prints "1.0".
		/// </summary>
		public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
		public override bool Equals(object obj) => obj is Number n ? Equals(n.Value, Value) : Equals(obj, Value);
		public override int GetHashCode() => Value.GetHashCode();
		public int IntValue() => Value.ToInt32(CultureInfo.InvariantCulture);
		public long LongValue() => Value.ToInt64(CultureInfo.InvariantCulture);
		public double DoubleValue() => Value.ToDouble(CultureInfo.InvariantCulture);
		TypeCode IConvertible.GetTypeCode() => Value.GetTypeCode();
		bool IConvertible.ToBoolean(IFormatProvider p) => Value.ToBoolean(p);
		byte IConvertible.ToByte(IFormatProvider p) => Value.ToByte(p);
		char IConvertible.ToChar(IFormatProvider p) => Value.ToChar(p);
		DateTime IConvertible.ToDateTime(IFormatProvider p) => Value.ToDateTime(p);
		decimal IConvertible.ToDecimal(IFormatProvider p) => Value.ToDecimal(p);
		double IConvertible.ToDouble(IFormatProvider p) => Value.ToDouble(p);
		short IConvertible.ToInt16(IFormatProvider p) => Value.ToInt16(p);
		int IConvertible.ToInt32(IFormatProvider p) => Value.ToInt32(p);
		long IConvertible.ToInt64(IFormatProvider p) => Value.ToInt64(p);
		sbyte IConvertible.ToSByte(IFormatProvider p) => Value.ToSByte(p);
		float IConvertible.ToSingle(IFormatProvider p) => Value.ToSingle(p);
		string IConvertible.ToString(IFormatProvider p) => Value.ToString(p);
		object IConvertible.ToType(Type t, IFormatProvider p) => Value.ToType(t, p);
		ushort IConvertible.ToUInt16(IFormatProvider p) => Value.ToUInt16(p);
		uint IConvertible.ToUInt32(IFormatProvider p) => Value.ToUInt32(p);
		ulong IConvertible.ToUInt64(IFormatProvider p) => Value.ToUInt64(p);
	}

	public sealed class Integer : Number
	{
		readonly int value;
		public Integer(int value) { this.value = value; }
		protected override IConvertible Value => value;
		public static Integer ValueOf(int value) => new Integer(value);
		public static implicit operator int(Integer value) => value.value;
	}

	public sealed class Long : Number
	{
		readonly long value;
		public Long(long value) { this.value = value; }
		protected override IConvertible Value => value;
		public static Long ValueOf(long value) => new Long(value);
	}

	public sealed class Double : Number
	{
		readonly double value;
		public Double(double value) { this.value = value; }
		protected override IConvertible Value => value;
	}

	/// <summary>
	/// Derives from Number in this stub, so IntValue and the IConvertible casts work on it;
	/// java.lang.Boolean does not extend Number.
	/// </summary>
	public sealed class Boolean : Number
	{
		readonly bool value;
		public Boolean(bool value) { this.value = value; }
		protected override IConvertible Value => value;
		public static readonly Boolean True = new Boolean(true);
		public static readonly Boolean False = new Boolean(false);
		public bool BooleanValue() => value;
		public override string ToString() => value ? "true" : "false";
	}

	public class Throwable : System.Exception
	{
		public Throwable() { }
		public Throwable(string message) : base(message) { }
		public Throwable(string message, System.Exception inner) : base(message, inner) { }
	}

	public class Exception : Throwable
	{
		public Exception() { }
		public Exception(string message) : base(message) { }
		public Exception(string message, System.Exception inner) : base(message, inner) { }
	}

	public class RuntimeException : Exception
	{
		public RuntimeException() { }
		public RuntimeException(string message) : base(message) { }
	}

	public interface IRunnable : Android.Runtime.IJavaObject
	{
		void Run();
	}

	public sealed class Runnable : Object, IRunnable
	{
		readonly Action action;
		public Runnable(Action action) { this.action = action; }
		public void Run() => action?.Invoke();
	}
}

namespace Java.IO
{
	/// <summary>A file path; nothing is opened until asked.</summary>
	public class File : Java.Lang.Object
	{
		public File(string path) { Path = path; }
		public File(string parent, string child) { Path = System.IO.Path.Combine(parent, child); }
		public File(File parent, string child) { Path = System.IO.Path.Combine(parent.Path, child); }

		public string Path { get; }
		public string AbsolutePath => System.IO.Path.GetFullPath(Path);
		public string Name => System.IO.Path.GetFileName(Path);
		public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
		public bool IsDirectory => System.IO.Directory.Exists(Path);
		public long Length() => System.IO.File.Exists(Path) ? new System.IO.FileInfo(Path).Length : 0;
		/// <summary>
		/// Only plain files are removed, so an empty directory gives false here, while Java's
		/// File.delete removes it.
		/// </summary>
		public bool Delete()
		{
			if (System.IO.File.Exists(Path)) { System.IO.File.Delete(Path); return true; }
			return false;
		}
		/// <summary>
		/// Always true here, and a failure throws; Java returns false when the directory already
		/// exists or cannot be made.
		/// </summary>
		public bool Mkdirs() { System.IO.Directory.CreateDirectory(Path); return true; }
		public override string ToString() => Path;
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}
}

// Namespaces the app only imports.
namespace Java.Security { internal static class NamespacePlaceholder { } }
namespace Java.Nio.Channels { internal static class NamespacePlaceholder { } }


namespace Javax.Crypto { internal static class NamespacePlaceholder { } }
namespace Javax.Crypto.Spec { internal static class NamespacePlaceholder { } }

namespace Java.Lang
{
	public class IllegalStateException : RuntimeException
	{
		public IllegalStateException() { }
		public IllegalStateException(string message) : base(message) { }
	}

	public class IllegalArgumentException : RuntimeException
	{
		public IllegalArgumentException() { }
		public IllegalArgumentException(string message) : base(message) { }
	}
}
