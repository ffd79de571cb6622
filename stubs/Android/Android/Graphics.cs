// Stand-in for Android.Graphics and Android.Graphics.Drawables of Mono.Android (colours, bitmaps kept as bytes, drawables as values).
using System;
using System.Globalization;
using System.IO;

namespace Android.Graphics
{
	public struct Color : IEquatable<Color>
	{
		readonly uint argb;

		public Color(int argb) { this.argb = unchecked((uint)argb); }
		public Color(int r, int g, int b) : this(r, g, b, 255) { }
		public Color(int r, int g, int b, int a)
		{
			argb = ((uint)(a & 0xFF) << 24) | ((uint)(r & 0xFF) << 16) | ((uint)(g & 0xFF) << 8) | (uint)(b & 0xFF);
		}
		public Color(byte r, byte g, byte b) : this((int)r, g, b, 255) { }
		public Color(byte r, byte g, byte b, byte a) : this((int)r, g, b, a) { }

		public byte A { get => (byte)(argb >> 24); }
		public byte R { get => (byte)(argb >> 16); }
		public byte G { get => (byte)(argb >> 8); }
		public byte B { get => (byte)argb; }

		public int ToArgb() => unchecked((int)argb);

		public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);
		public static Color Rgb(int red, int green, int blue) => new Color(red, green, blue);
		public static int GetAlphaComponent(int color) => (color >> 24) & 0xFF;
		public static int GetRedComponent(int color) => (color >> 16) & 0xFF;
		public static int GetGreenComponent(int color) => (color >> 8) & 0xFF;
		public static int GetBlueComponent(int color) => color & 0xFF;

		/// <summary>"#RRGGBB" or "#AARRGGBB" (as android.graphics.Color.parseColor) or a colour name.</summary>
		public static Color ParseColor(string colorString)
		{
			if (string.IsNullOrEmpty(colorString))
				throw new ArgumentException("Unknown color");
			if (colorString[0] == '#')
			{
				var hex = colorString.Substring(1);
				if (hex.Length != 6 && hex.Length != 8)
					throw new ArgumentException("Unknown color");
				uint value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
				if (hex.Length == 6)
					value |= 0xFF000000;
				return new Color(unchecked((int)value));
			}
			switch (colorString.ToLowerInvariant())
			{
				case "black": return Black;
				case "darkgray": return DarkGray;
				case "gray": return Gray;
				case "lightgray": return LightGray;
				case "white": return White;
				case "red": return Red;
				case "green": return Green;
				case "blue": return Blue;
				case "yellow": return Yellow;
				case "cyan": return Cyan;
				case "magenta": return Magenta;
				case "transparent": return Transparent;
			}
			throw new ArgumentException("Unknown color");
		}

		public static Color Parse(string colorString) => ParseColor(colorString);

		public static Color Transparent => new Color(0);
		public static Color Black => new Color(unchecked((int)0xFF000000));
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Gray => new Color(unchecked((int)0xFF888888));
		public static Color DarkGray => new Color(unchecked((int)0xFF444444));
		public static Color LightGray => new Color(unchecked((int)0xFFCCCCCC));
		public static Color Red => new Color(unchecked((int)0xFFFF0000));
		public static Color Green => new Color(unchecked((int)0xFF00FF00));
		public static Color Blue => new Color(unchecked((int)0xFF0000FF));
		public static Color Yellow => new Color(unchecked((int)0xFFFFFF00));
		public static Color Cyan => new Color(unchecked((int)0xFF00FFFF));
		public static Color Magenta => new Color(unchecked((int)0xFFFF00FF));

		public static implicit operator int(Color color) => color.ToArgb();

		public bool Equals(Color other) => argb == other.argb;
		public override bool Equals(object obj) => obj is Color c && Equals(c);
		public override int GetHashCode() => (int)argb;
		public static bool operator ==(Color a, Color b) => a.argb == b.argb;
		public static bool operator !=(Color a, Color b) => a.argb != b.argb;
		public override string ToString() => "#" + argb.ToString("X8", CultureInfo.InvariantCulture);
	}

	/// <summary>An image kept as its encoded bytes (or pixels from a renderer) with its size.</summary>
	public class Bitmap : Java.Lang.Object
	{
		public Bitmap(int width, int height, byte[] data = null)
		{
			Width = width;
			Height = height;
			Data = data;
		}

		public int Width { get; }
		public int Height { get; }
		/// <summary>Encoded bytes the bitmap came from (file/stream/array) or raw pixels when made in memory.</summary>
		public byte[] Data { get; }
		public bool IsRecycled { get; private set; }
		/// <summary>
		/// Counts the stored encoded bytes when there are any, whereas Android reports the pixel
		/// memory, width × height × bytes per pixel.
		/// </summary>
		public int ByteCount => Data?.Length ?? Width * Height * 4;

		/// <summary>
		/// Only sets the flag here; Android frees the pixel memory.
		/// </summary>
		public void Recycle() => IsRecycled = true;

		public static Bitmap CreateBitmap(int width, int height, Config config) => new Bitmap(width, height, new byte[width * height * 4]);
		/// <summary>
		/// Keeps the source's bytes and changes only the stated size, whereas Android resamples the
		/// pixels.
		/// </summary>
		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new Bitmap(dstWidth, dstHeight, src?.Data);

		/// <summary>
		/// Ignores format and quality and writes the stored bytes as they are, while Android
		/// encodes the pixels in the chosen format.
		/// </summary>
		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			if (Data == null)
				return false;
			stream.Write(Data, 0, Data.Length);
			return true;
		}

		public sealed class Config : Java.Lang.Object
		{
			Config() { }
			public static readonly Config Argb8888 = new Config();
			public static readonly Config Rgb565 = new Config();
		}

		public sealed class CompressFormat : Java.Lang.Object
		{
			CompressFormat() { }
			public static readonly CompressFormat Png = new CompressFormat();
			public static readonly CompressFormat Jpeg = new CompressFormat();
			public static readonly CompressFormat Webp = new CompressFormat();
		}
	}

	public static class BitmapFactory
	{
		public static Bitmap DecodeFile(string pathName)
			=> File.Exists(pathName) ? DecodeByteArray(File.ReadAllBytes(pathName), 0, (int)new FileInfo(pathName).Length) : null;

		public static Bitmap DecodeStream(Stream stream)
		{
			if (stream == null)
				return null;
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				var bytes = ms.ToArray();
				return DecodeByteArray(bytes, 0, bytes.Length);
			}
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			if (data == null || length <= 0)
				return null;
			var bytes = new byte[length];
			Array.Copy(data, offset, bytes, 0, length);
			return ImageSize(bytes, out int w, out int h) ? new Bitmap(w, h, bytes) : null;
		}

		/// <summary>Reads the size from a PNG, JPEG, GIF or BMP header; false when the bytes are no image.</summary>
		static bool ImageSize(byte[] b, out int width, out int height)
		{
			width = height = 0;
			if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
			{
				width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
				height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
				return true;
			}
			if (b.Length >= 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
			{
				width = b[6] | (b[7] << 8);
				height = b[8] | (b[9] << 8);
				return true;
			}
			if (b.Length >= 26 && b[0] == 'B' && b[1] == 'M')
			{
				width = BitConverter.ToInt32(b, 18);
				height = Math.Abs(BitConverter.ToInt32(b, 22));
				return true;
			}
			if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < b.Length)
				{
					if (b[i] != 0xFF) { i++; continue; }
					int marker = b[i + 1];
					int len = (b[i + 2] << 8) | b[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
					{
						height = (b[i + 5] << 8) | b[i + 6];
						width = (b[i + 7] << 8) | b[i + 8];
						return true;
					}
					i += 2 + len;
				}
				return true;
			}
			return false;
		}
	}

	public class Point : Java.Lang.Object
	{
		public Point() { }
		public Point(int x, int y) { X = x; Y = y; }
		public int X { get; set; }
		public int Y { get; set; }
	}

	public class Rect : Java.Lang.Object
	{
		public Rect() { }
		public Rect(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public int Left { get; set; }
		public int Top { get; set; }
		public int Right { get; set; }
		public int Bottom { get; set; }
		public int Width() => Right - Left;
		public int Height() => Bottom - Top;
	}

	public class PorterDuff : Java.Lang.Object
	{
		public sealed class Mode : Java.Lang.Object
		{
			Mode() { }
			public static readonly Mode SrcIn = new Mode();
			public static readonly Mode SrcAtop = new Mode();
			public static readonly Mode Multiply = new Mode();
		}
	}

	/// <summary>Only imported with `using static`; no nested types on purpose.</summary>
	public class ColorSpace : Java.Lang.Object
	{
	}

	public class Typeface : Java.Lang.Object
	{
		public static readonly Typeface Default = new Typeface();
		public static readonly Typeface DefaultBold = new Typeface();
		/// <summary>
		/// Ignores the manager and path and never fails, whereas Android loads the font file and
		/// throws when it is missing.
		/// </summary>
		public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path) => new Typeface();
		public static Typeface Create(Typeface family, TypefaceStyle style) => new Typeface();
	}

	/// <summary>Drawing does not draw: paints and canvases keep their settings only.</summary>
	public class Paint : Java.Lang.Object
	{
		public Paint() { }
		public Paint(PaintFlags flags) { AntiAlias = flags.HasFlag(PaintFlags.AntiAlias); }
		public bool AntiAlias { get; set; }
		public Color Color { get; set; }
		public float StrokeWidth { get; set; }
		public float TextSize { get; set; }
		public Style PaintStyle { get; set; }
		public Shader Shader { get; private set; }
		public ColorFilter ColorFilter { get; private set; }
		public Shader SetShader(Shader shader) => Shader = shader;
		public ColorFilter SetColorFilter(ColorFilter filter) => ColorFilter = filter;
		public void SetStyle(Style style) => PaintStyle = style;

		public enum Style { Fill = 0, Stroke = 1, FillAndStroke = 2 }
	}

	[Flags]
	public enum PaintFlags { AntiAlias = 1, FilterBitmap = 2, Dither = 4, UnderlineText = 8, StrikeThruText = 16, FakeBoldText = 32 }

	public class Canvas : Java.Lang.Object
	{
		public Canvas() { }
		public Canvas(Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
		public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint) { }
		public void DrawRect(RectF rect, Paint paint) { }
		public void DrawRect(Rect rect, Paint paint) { }
		public void DrawCircle(float cx, float cy, float radius, Paint paint) { }
		public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) { }
		public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) { }
		public void DrawColor(Color color) { }
		public void DrawText(string text, float x, float y, Paint paint) { }
	}

	public class RectF : Java.Lang.Object
	{
		public RectF() { }
		public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
		public float Left { get; set; }
		public float Top { get; set; }
		public float Right { get; set; }
		public float Bottom { get; set; }
		public float Width() => Right - Left;
		public float Height() => Bottom - Top;
	}

	public class Shader : Java.Lang.Object
	{
		public enum TileMode { Clamp = 0, Repeat = 1, Mirror = 2 }
	}

	public class BitmapShader : Shader
	{
		public BitmapShader(Bitmap bitmap, TileMode tileX, TileMode tileY) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
	}

	public class ColorFilter : Java.Lang.Object { }

	public class ColorMatrix : Java.Lang.Object
	{
		public float Saturation { get; private set; } = 1;
		public void SetSaturation(float sat) => Saturation = sat;
	}

	public class ColorMatrixColorFilter : ColorFilter
	{
		public ColorMatrixColorFilter(ColorMatrix matrix) { Matrix = matrix; }
		public ColorMatrix Matrix { get; }
	}

	public class PorterDuffColorFilter : ColorFilter
	{
		/// <summary>
		/// The mode is dropped in this stub, while Android blends the colour with it.
		/// </summary>
		public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; }
		public Color Color { get; }
	}

	public enum TypefaceStyle { Normal = 0, Bold = 1, Italic = 2, BoldItalic = 3 }
}

namespace Android.Graphics.Drawables
{
	using Android.Graphics;

	public class Drawable : Java.Lang.Object
	{
		public Color? ColorFilter { get; private set; }
		public int ResourceId { get; set; }
		public virtual void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color;
		public void SetColorFilter(int color, PorterDuff.Mode mode) => ColorFilter = new Color(color);
		public void ClearColorFilter() => ColorFilter = null;
		public virtual void SetBounds(int left, int top, int right, int bottom) { }
		/// <summary>
		/// Always 0 here; Android gives -1 for a drawable with no intrinsic size and the image size
		/// for a bitmap drawable.
		/// </summary>
		public int IntrinsicWidth => 0;
		public int IntrinsicHeight => 0;
		public virtual Drawable Mutate() => this;
		public int Alpha { get; set; } = 255;
		public void SetTint(int tintColor) => ColorFilter = new Color(tintColor);
	}

	public class ColorDrawable : Drawable
	{
		public ColorDrawable() { }
		public ColorDrawable(Color color) { Color = color; }
		public Color Color { get; set; }
	}

	public class GradientDrawable : Drawable
	{
		public Color Color { get; private set; }
		public void SetColor(int argb) => Color = new Color(argb);
		public void SetColor(Color color) => Color = color;
		/// <summary>
		/// Has no effect in this stub, unlike Android, which rounds the drawn corners.
		/// </summary>
		public void SetCornerRadius(float radius) { }
		public void SetStroke(int width, Color color) { }
		public void SetShape(ShapeType shape) { }
	}

	public enum ShapeType { Rectangle = 0, Oval = 1, Line = 2, Ring = 3 }

	public class BitmapDrawable : Drawable
	{
		public BitmapDrawable(Bitmap bitmap) { Bitmap = bitmap; }
		public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap) { Bitmap = bitmap; }
		public Bitmap Bitmap { get; }
	}

	public class AnimationDrawable : Drawable
	{
		public bool IsRunning { get; private set; }
		public void Start() => IsRunning = true;
		public void Stop() => IsRunning = false;
	}
}
