// Stand-in for the AndroidX libraries the app uses: Core (ActivityCompat, ContextCompat, NestedScrollView) and ViewPager (ViewPager, PagerAdapter).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.Core.App
{
	public static class ActivityCompat
	{
		/// <summary>Every permission is granted on this device, so there is never a reason to explain one.</summary>
		public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;

		/// <summary>The permissions are granted already; the request has nothing to ask.</summary>
		public static void RequestPermissions(Activity activity, string[] permissions, int requestCode) { }
	}
}

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) => context.CheckSelfPermission(permission);
	}
}

namespace AndroidX.Core.Widget
{
	public class NestedScrollView : FrameLayout
	{
		public NestedScrollView(Context context) : base(context) { }
		public NestedScrollView(Context context, IAttributeSet attrs) : base(context, attrs) { }
	}
}

namespace AndroidX.ViewPager.Widget
{
	/// <summary>Supplies the pages of a ViewPager: InstantiateItem adds a page view to the container and returns its key object.</summary>
	public abstract class PagerAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }

		public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) => throw new NotSupportedException("InstantiateItem");

		public virtual void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object) => throw new NotSupportedException("DestroyItem");

		public abstract bool IsViewFromObject(View view, Java.Lang.Object @object);

		public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }

		public virtual void StartUpdate(ViewGroup container) { }

		public virtual void FinishUpdate(ViewGroup container) { }

		public virtual float GetPageWidth(int position) => 1f;
	}

	/// <summary>
	/// Pages from a PagerAdapter: the current page and one on each side are kept as children (as ViewPager's offscreen
	/// limit of 1 does); they are made on the layout pass that follows a change of adapter or current item.
	/// </summary>
	public class ViewPager : ViewGroup
	{
		const int OffscreenPages = 1;
		readonly Dictionary<int, Java.Lang.Object> pages = new Dictionary<int, Java.Lang.Object>();
		PagerAdapter adapter;
		int currentItem;
		bool layoutPending;

		public ViewPager(Context context) : base(context) { }
		public ViewPager(Context context, IAttributeSet attrs) : base(context, attrs) { }
		protected ViewPager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public int PageMargin { get; set; }

		public event EventHandler<PageScrolledEventArgs> PageScrolled;
		public event EventHandler<PageSelectedEventArgs> PageSelected;

		public PagerAdapter Adapter
		{
			get => adapter;
			set
			{
				if (adapter != null)
				{
					adapter.StartUpdate(this);
					foreach (var p in pages)
						adapter.DestroyItem(this, p.Key, p.Value);
					adapter.FinishUpdate(this);
					pages.Clear();
				}
				adapter = value;
				currentItem = 0;
				RequestPopulate();
			}
		}

		public int CurrentItem
		{
			get => currentItem;
			set => SetCurrentItem(value, true);
		}

		public void SetCurrentItem(int item, bool smoothScroll)
		{
			if (adapter == null || adapter.Count <= 0)
				return;
			item = Math.Max(0, Math.Min(item, adapter.Count - 1));
			bool selected = item != currentItem;
			currentItem = item;
			if (selected)
				PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
			RequestPopulate();
		}

		void RequestPopulate()
		{
			if (layoutPending)
				return;
			layoutPending = true;
			AndroidHost.Current.Ui.Post(Populate);
		}

		void Populate()
		{
			layoutPending = false;
			if (adapter == null)
				return;
			int count = adapter.Count;
			int first = Math.Max(0, currentItem - OffscreenPages), last = Math.Min(count - 1, currentItem + OffscreenPages);
			adapter.StartUpdate(this);
			foreach (var p in pages.Keys.Where(p => p < first || p > last).ToList())
			{
				adapter.DestroyItem(this, p, pages[p]);
				pages.Remove(p);
			}
			for (int p = first; p <= last; p++)
				if (!pages.ContainsKey(p))
					pages[p] = adapter.InstantiateItem(this, p);
			if (pages.TryGetValue(currentItem, out var primary))
				adapter.SetPrimaryItem(this, currentItem, primary);
			adapter.FinishUpdate(this);
			if (count > 0)
				PageScrolled?.Invoke(this, new PageScrolledEventArgs(currentItem, 0f, 0));
		}

		public class PageScrolledEventArgs : EventArgs
		{
			public PageScrolledEventArgs(int position, float positionOffset, int positionOffsetPixels)
			{
				Position = position;
				PositionOffset = positionOffset;
				PositionOffsetPixels = positionOffsetPixels;
			}

			public int Position { get; }
			public float PositionOffset { get; }
			public int PositionOffsetPixels { get; }
		}

		public class PageSelectedEventArgs : EventArgs
		{
			public PageSelectedEventArgs(int position) { Position = position; }

			public int Position { get; }
		}
	}
}
