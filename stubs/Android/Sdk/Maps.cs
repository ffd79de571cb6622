// Stand-in for Android.Gms.Maps and Android.Gms.Maps.Model (Google Maps Android API): a map kept in memory (camera, markers, info window), driven by the host.
using System;
using System.Collections.Generic;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.StandIn;
using Android.Views;

namespace Android.Gms.Maps
{
	public interface IOnMapReadyCallback : Android.Runtime.IJavaObject
	{
		void OnMapReady(GoogleMap googleMap);
	}

	/// <summary>The map fragment of a layout (&lt;fragment class="Android.Gms.Maps.MapFragment"&gt;); its map is made on first request.</summary>
	public class MapFragment : Android.App.Fragment
	{
		/// <summary>The fragment's map (null until GetMapAsync was called).</summary>
		public GoogleMap Map { get; private set; }

		public void GetMapAsync(IOnMapReadyCallback callback)
		{
			Map ??= new GoogleMap();
			var map = Map;
			AndroidHost.Current.Ui.Post(() => callback.OnMapReady(map));
		}
	}

	public sealed class GoogleMap : Java.Lang.Object
	{
		public const int MapTypeNone = 0;
		public const int MapTypeNormal = 1;

		readonly List<Marker> markers = new List<Marker>();
		IInfoWindowAdapter infoWindowAdapter;

		internal GoogleMap()
		{
			Projection = new Projection(this);
			Current = this;
		}

		/// <summary>The map made last (the one on screen).</summary>
		public static GoogleMap Current { get; private set; }

		public int MapType { get; set; }
		public bool MyLocationEnabled { get; set; }
		public UiSettings UiSettings { get; } = new UiSettings();
		public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2, 0, 0);
		public Projection Projection { get; }
		/// <summary>The markers on the map, in the order they were added.</summary>
		public IReadOnlyList<Marker> Markers => markers;
		/// <summary>The marker whose info window is open (null when none).</summary>
		public Marker InfoWindowMarker { get; private set; }
		/// <summary>The view the info-window adapter made for the open info window.</summary>
		public View InfoWindowView { get; private set; }

		public event EventHandler<MyLocationButtonClickEventArgs> MyLocationButtonClick;
		public event EventHandler<InfoWindowCloseEventArgs> InfoWindowClose;
		public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;

		public void MoveCamera(CameraUpdate update)
		{
			CameraPosition = update.Apply(CameraPosition);
		}

		public Marker AddMarker(MarkerOptions options)
		{
			var marker = new Marker(options);
			markers.Add(marker);
			return marker;
		}

		public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => infoWindowAdapter = adapter;

		/// <summary>The map has drawn its tiles: the callback runs right after the current work.</summary>
		public void SetOnMapLoadedCallback(IOnMapLoadedCallback callback)
		{
			if (callback != null)
				AndroidHost.Current.Ui.Post(callback.OnMapLoaded);
		}

		// ---- what the person does on the map (called by the host on the UI thread) ----

		/// <summary>A tap on a marker: its info window opens (the adapter's GetInfoWindow, else GetInfoContents, makes its view).</summary>
		public void TapMarker(Marker marker)
		{
			if (InfoWindowMarker != null && InfoWindowMarker != marker)
				CloseInfoWindow();
			InfoWindowMarker = marker;
			InfoWindowView = infoWindowAdapter?.GetInfoWindow(marker) ?? infoWindowAdapter?.GetInfoContents(marker);
		}

		/// <summary>A tap on the map outside the info window: it closes.</summary>
		public void CloseInfoWindow()
		{
			var marker = InfoWindowMarker;
			if (marker == null) return;
			InfoWindowMarker = null;
			InfoWindowView = null;
			InfoWindowClose?.Invoke(this, new InfoWindowCloseEventArgs(marker));
		}

		/// <summary>A drag of the map by the person so that its centre comes to the given point.</summary>
		public void DragTo(LatLng target)
		{
			CameraMoveStarted?.Invoke(this, new CameraMoveStartedEventArgs(OnCameraMoveStartedListener.ReasonGesture));
			CameraPosition = new CameraPosition(target, CameraPosition.Zoom, CameraPosition.Tilt, CameraPosition.Bearing);
		}

		/// <summary>A tap on the "my location" button.</summary>
		public void TapMyLocationButton()
		{
			var e = new MyLocationButtonClickEventArgs(false);
			MyLocationButtonClick?.Invoke(this, e);
		}

		public interface IOnMapLoadedCallback : Android.Runtime.IJavaObject
		{
			void OnMapLoaded();
		}

		public interface IInfoWindowAdapter : Android.Runtime.IJavaObject
		{
			View GetInfoContents(Marker marker);
			View GetInfoWindow(Marker marker);
		}

		public static class OnCameraMoveStartedListener
		{
			public const int ReasonGesture = 1;
			public const int ReasonApiAnimation = 2;
			public const int ReasonDeveloperAnimation = 3;
		}

		public sealed class MyLocationButtonClickEventArgs : EventArgs
		{
			public MyLocationButtonClickEventArgs(bool handled) { Handled = handled; }
			public bool Handled { get; set; }
		}

		public sealed class InfoWindowCloseEventArgs : EventArgs
		{
			public InfoWindowCloseEventArgs(Marker marker) { Marker = marker; }
			public Marker Marker { get; }
		}

		public sealed class CameraMoveStartedEventArgs : EventArgs
		{
			public CameraMoveStartedEventArgs(int reason) { Reason = reason; }
			public int Reason { get; }
		}
	}

	public sealed class UiSettings : Java.Lang.Object
	{
		public bool ZoomControlsEnabled { get; set; }
		public bool CompassEnabled { get; set; }
		public bool MyLocationButtonEnabled { get; set; }
		public bool MapToolbarEnabled { get; set; }
	}

	/// <summary>Screen points to map points. The stand-in map has no drawn surface: every point reads as the camera's centre.</summary>
	public sealed class Projection : Java.Lang.Object
	{
		readonly GoogleMap map;

		internal Projection(GoogleMap map) { this.map = map; }

		public LatLng FromScreenLocation(Point point) => map.CameraPosition.Target;
	}

	public sealed class CameraUpdate : Java.Lang.Object
	{
		readonly Func<CameraPosition, CameraPosition> apply;

		internal CameraUpdate(Func<CameraPosition, CameraPosition> apply) { this.apply = apply; }

		internal CameraPosition Apply(CameraPosition current) => apply(current);
	}

	public static class CameraUpdateFactory
	{
		public static CameraUpdate NewCameraPosition(CameraPosition position) => new CameraUpdate(_ => position);

		/// <summary>Centre of the bounds, zoomed so that the bounds fit a phone-wide map.</summary>
		public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate(current =>
		{
			double span = Math.Max(Math.Abs(bounds.Northeast.Longitude - bounds.Southwest.Longitude), Math.Abs(bounds.Northeast.Latitude - bounds.Southwest.Latitude));
			float zoom = span <= 0 ? 15 : (float)Math.Min(21, Math.Max(0, Math.Log(360 * 4 / span, 2)));
			return new CameraPosition(bounds.Center, zoom, current.Tilt, current.Bearing);
		});
	}
}

namespace Android.Gms.Maps.Model
{
	public sealed class LatLng : Java.Lang.Object
	{
		public LatLng(double latitude, double longitude)
		{
			Latitude = latitude;
			Longitude = longitude;
		}

		public double Latitude { get; }
		public double Longitude { get; }
		public override string ToString() => FormattableString.Invariant($"lat/lng: ({Latitude},{Longitude})");
	}

	public sealed class LatLngBounds : Java.Lang.Object
	{
		public LatLngBounds(LatLng southwest, LatLng northeast)
		{
			Southwest = southwest;
			Northeast = northeast;
		}

		public LatLng Southwest { get; }
		public LatLng Northeast { get; }
		public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2, (Southwest.Longitude + Northeast.Longitude) / 2);
	}

	public sealed class CameraPosition : Java.Lang.Object
	{
		public CameraPosition(LatLng target, float zoom, float tilt, float bearing)
		{
			Target = target;
			Zoom = zoom;
			Tilt = tilt;
			Bearing = bearing;
		}

		public LatLng Target { get; }
		public float Zoom { get; }
		public float Tilt { get; }
		public float Bearing { get; }

		public static Builder InvokeBuilder() => new Builder();

		public sealed class Builder : Java.Lang.Object
		{
			LatLng target = new LatLng(0, 0);
			float zoom, tilt;

			public Builder Target(LatLng location)
			{
				target = location;
				return this;
			}

			public Builder Zoom(float value)
			{
				zoom = value;
				return this;
			}

			public Builder Tilt(float value)
			{
				tilt = value;
				return this;
			}

			public CameraPosition Build() => new CameraPosition(target, zoom, tilt, 0);
		}
	}

	public sealed class BitmapDescriptor : Java.Lang.Object
	{
		internal BitmapDescriptor(int resourceId) { ResourceId = resourceId; }

		/// <summary>The drawable the marker is drawn with.</summary>
		public int ResourceId { get; }
	}

	public static class BitmapDescriptorFactory
	{
		public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor(resourceId);
	}

	public sealed class MarkerOptions : Java.Lang.Object
	{
		public LatLng Position { get; private set; }
		public string Title { get; private set; }
		public string Snippet { get; private set; }
		public BitmapDescriptor Icon { get; private set; }

		public MarkerOptions SetPosition(LatLng position)
		{
			Position = position;
			return this;
		}

		public MarkerOptions SetTitle(string title)
		{
			Title = title;
			return this;
		}

		public MarkerOptions SetSnippet(string snippet)
		{
			Snippet = snippet;
			return this;
		}

		public MarkerOptions SetIcon(BitmapDescriptor icon)
		{
			Icon = icon;
			return this;
		}
	}

	public sealed class Marker : Java.Lang.Object
	{
		internal Marker(MarkerOptions options)
		{
			Position = options.Position;
			Title = options.Title;
			Snippet = options.Snippet;
			Icon = options.Icon;
		}

		public LatLng Position { get; set; }
		public string Title { get; set; }
		public string Snippet { get; set; }
		public BitmapDescriptor Icon { get; }
	}
}
