// Stand-in for ZXing.Net.Mobile (ZXing.Mobile scanner, ZXing.BarcodeWriter and ZXing.Rendering.BitmapRenderer for Android) on top of the served ZXing.Net package.
using System.Text;
using System.Threading.Tasks;
using ZXing.Common;

namespace ZXing
{
	/// <summary>Writes a barcode into an Android <see cref="Android.Graphics.Bitmap"/> (the Android flavour of ZXing.Net.Mobile).</summary>
	public class BarcodeWriter : BarcodeWriter<Android.Graphics.Bitmap>
	{
	}
}

namespace ZXing.Rendering
{
	/// <summary>Renders a bit matrix as an ARGB bitmap: black modules on white.</summary>
	public class BitmapRenderer : IBarcodeRenderer<Android.Graphics.Bitmap>
	{
		public Android.Graphics.Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, null);

		public Android.Graphics.Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
		{
			int width = matrix.Width, height = matrix.Height;
			var pixels = new byte[width * height * 4];
			for (int y = 0; y < height; y++)
				for (int x = 0; x < width; x++)
				{
					int i = (y * width + x) * 4;
					byte c = matrix[x, y] ? (byte)0 : (byte)255;
					pixels[i] = 255;
					pixels[i + 1] = pixels[i + 2] = pixels[i + 3] = c;
				}
			return new Android.Graphics.Bitmap(width, height, pixels);
		}
	}
}

namespace ZXing.Mobile
{
	/// <summary>
	/// The camera scanner. No camera exists here: <see cref="Scan()"/> waits until the host supplies the text the camera
	/// would have read (<see cref="Supply"/>; null = the person cancelled the scanner).
	/// </summary>
	public class MobileBarcodeScanner
	{
		static readonly object gate = new object();
		static TaskCompletionSource<Result> scanning;
		static string next;

		public bool UseCustomOverlay { get; set; }
		public string CancelButtonText { get; set; }
		public string FlashButtonText { get; set; }

		public static void Initialize(Android.App.Application app) { }

		/// <summary>True while a scanner is open and waits for a code.</summary>
		public static bool IsScanning { get { lock (gate) return scanning != null; } }

		/// <summary>The host's camera: the open scanner reads <paramref name="text"/> (null cancels it); with none open, the next scan reads it.</summary>
		public static void Supply(string text)
		{
			TaskCompletionSource<Result> open;
			lock (gate)
			{
				open = scanning;
				scanning = null;
				if (open == null)
				{
					next = text;
					return;
				}
			}
			open.SetResult(ToResult(text));
		}

		public Task<Result> Scan()
		{
			lock (gate)
			{
				if (next != null)
				{
					var text = next;
					next = null;
					return Task.FromResult(ToResult(text));
				}
				scanning?.TrySetResult(null);
				scanning = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
				return scanning.Task;
			}
		}

		static Result ToResult(string text) => text == null ? null : new Result(text, Encoding.UTF8.GetBytes(text), null, BarcodeFormat.QR_CODE);
	}
}
