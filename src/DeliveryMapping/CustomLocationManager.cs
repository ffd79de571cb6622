/*
 * Subscribes to Android location updates from GPS and, unless the config restricts it to GPS, from
 * the network provider, starting as soon as it is constructed. It raises LocationChanged with a
 * LocationInfo for each fix, and with the last known location when a provider is enabled or
 * disabled. StartListener and StopListener toggle the subscription and IsListener. Dispose
 * unsubscribes and drops the manager, after which the members return null or false or do nothing.
 */
namespace DeliveryMobile
{
	using Android.Content;
	using Android.Locations;
	using Android.OS;
	using AndroidX.Core.Content;
	using Java.Lang;
	
	public class CustomLocationManager : Java.Lang.Object, ILocationListener
	{
		public delegate void EventOnLocationChanged(LocationInfo location);

		private bool isListener = false;

		public bool IsListener => isListener;

		/// <summary>
		/// Minimum movement in metres between updates for each provider; GpsDistanceChange is also
		/// the threshold used by LocationExtension.IsChange.
		/// </summary>
		public const int GpsDistanceChange = 1, NetworkDistanceChange = 10;
		
		private readonly Context context;
		private readonly bool locationOnlyGpsProvider;
		private LocationManager locationManager = null;

		public CustomLocationManager(Context context)
		{

			this.context = context;

			locationOnlyGpsProvider = AppConfig.External.LocationOnlyGpsProvider;

			locationManager = (LocationManager)context.GetSystemService(Context.LocationService);
			StartListener();
		}

		/// <summary>
		/// Updates come at most every 10 s. If either request throws, the method returns early and
		/// IsListener stays false, so it becomes true only when every requested registration
		/// succeeded.
		/// </summary>
		public void StartListener()
		{
			if (locationManager == null)
				return;
			try
			{
				locationManager.RequestLocationUpdates(LocationManager.GpsProvider, 10000, GpsDistanceChange, this);
			}
			catch
			{
				return;
			}
			try
			{
				if (!locationOnlyGpsProvider)
					locationManager.RequestLocationUpdates(LocationManager.NetworkProvider, 10000, NetworkDistanceChange, this);
			}
			catch
			{
				return;
			}
			isListener = true;
		}

		public void StopListener()
		{
			if (locationManager == null)
				return;
			// A single RemoveUpdates drops both provider registrations, because both used this
			// same listener.
			locationManager.RemoveUpdates(this);
			isListener = false;
		}

		protected override void Dispose(bool disposing)
		{

			if (locationManager != null)
			{
				StopListener();
				locationManager.Dispose();
				locationManager = null;
			}

			base.Dispose(disposing);

		}

		/// <summary>
		/// Tries GPS first and falls back to the network provider unless restricted to GPS. A
		/// thrown exception or a missing fix both count as no location and yield null.
		/// </summary>
		public LocationInfo GetLastKnownLocation
		{
			get
			{
				if (locationManager == null)
					return null;

				LocationInfo locationInfo;
				try
				{
					locationInfo = locationManager.GetLastKnownLocation(LocationManager.GpsProvider).GetLocationInfo();
				}
				catch
				{
					locationInfo = null;
				}

				if (locationInfo == null && !locationOnlyGpsProvider)
				{
					try
					{
						locationInfo = locationManager.GetLastKnownLocation(LocationManager.NetworkProvider).GetLocationInfo();
					}
					catch
					{
						locationInfo = null;
					}
				}

				return locationInfo;
			}
		}

		/// <summary>
		/// Checks only the GPS provider and the fine-location permission; the network provider's
		/// state is not considered.
		/// </summary>
		public bool IsAvailable => locationManager != null &&
			locationManager.IsProviderEnabled(LocationManager.GpsProvider) &&
			ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted;

		public event EventOnLocationChanged LocationChanged;

		public void OnLocationChanged(Android.Locations.Location location)
		{
			LocationChanged?.Invoke(location.GetLocationInfo());
		}

		public void OnProviderEnabled(string provider)
		{
			// Subscribers receive the last known location, which may be null, whenever a provider
			// is enabled or disabled.
			LocationChanged?.Invoke(GetLastKnownLocation);
		}

		public void OnProviderDisabled(string provider)
		{
			LocationChanged?.Invoke(GetLastKnownLocation);
		}

		public void OnStatusChanged(string provider, Availability status, Bundle extras)
		{
			
		}
	}
}
