// Stand-in for Square.Picasso (Xamarin binding): loads local image files into ImageViews and records which file each view shows.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Android.Graphics;
using Android.Widget;

namespace Square.Picasso
{
	/// <summary>A bitmap transformation applied after decoding (the app's RoundTransform).</summary>
	public interface ITransformation : Android.Runtime.IJavaObject
	{
		string Key { get; }
		Bitmap Transform(Bitmap source);
	}

	public class Picasso : Java.Lang.Object
	{
		static readonly Picasso instance = new Picasso();
		static readonly ConditionalWeakTable<ImageView, string> shown = new ConditionalWeakTable<ImageView, string>();

		public static Picasso Get() => instance;

		public RequestCreator Load(Java.IO.File file) => new RequestCreator(file?.Path);

		/// <summary>Loads end inside Into, so no request of the view is ever left pending: nothing to cancel.</summary>
		public void CancelRequest(ImageView view) { }

		/// <summary>The file last loaded into the view by Picasso (null when none): what the person would see in it.</summary>
		public static string SourceOf(ImageView view) => view != null && shown.TryGetValue(view, out var path) ? path : null;

		internal static void Shown(ImageView view, string path) => shown.AddOrUpdate(view, path);
	}

	/// <summary>One load request: decoded from the file, resized and transformed, then set into the target view.</summary>
	public class RequestCreator : Java.Lang.Object
	{
		readonly string path;
		readonly List<ITransformation> transformations = new List<ITransformation>();
		int width, height;

		internal RequestCreator(string path) { this.path = path; }

		public RequestCreator Resize(int targetWidth, int targetHeight)
		{
			width = targetWidth;
			height = targetHeight;
			return this;
		}

		/// <summary>
		/// CenterCrop and CenterInside do nothing here, while Picasso crops or fits the image to
		/// the resized bounds.
		/// </summary>
		public RequestCreator CenterCrop() => this;

		public RequestCreator CenterInside() => this;

		public RequestCreator Transform(ITransformation transformation)
		{
			transformations.Add(transformation);
			return this;
		}

		public void Into(ImageView target) => Into(target, null, null);

		/// <summary>
		/// This runs synchronously here, while Picasso loads in the background and calls back
		/// later.
		/// </summary>
		public void Into(ImageView target, Action onSuccess, Action<Java.Lang.Exception> onError)
		{
			Bitmap bitmap;
			try
			{
				if (path == null || !System.IO.File.Exists(path))
					throw new Java.IO.IOException("Picasso: file not found " + path);
				bitmap = BitmapFactory.DecodeFile(path);
				if (bitmap == null)
					throw new Java.IO.IOException("Picasso: cannot decode " + path);
				if (width > 0 && height > 0)
					bitmap = Bitmap.CreateScaledBitmap(bitmap, width, height, true);
				foreach (var t in transformations)
					bitmap = t.Transform(bitmap);
			}
			catch (Java.Lang.Exception e)
			{
				onError?.Invoke(e);
				return;
			}
			catch (Exception e)
			{
				onError?.Invoke(new Java.Lang.Exception(e.Message));
				return;
			}
			target.SetImageBitmap(bitmap);
			Picasso.Shown(target, path);
			onSuccess?.Invoke();
		}
	}
}
