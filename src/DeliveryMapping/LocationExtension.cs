/*
 * Converts Android Location objects to LocationInfo and compares LocationInfo values by distance
 * in metres, handling null on either side.
 */
namespace DeliveryMobile
{
	using Android.Locations;

	public static class LocationExtension
	{
		public static LocationInfo GetLocationInfo(this Android.Locations.Location location)
		{
			if (location == null)
				return null;
			return new LocationInfo { Longitude = location.Longitude, Latitude = location.Latitude };
		}

		public static float? DistanceTo(this LocationInfo location, LocationInfo dest)
		{
			if (location == null || dest == null)
				return null;

			// Temporary Location objects are built only to reuse Android's distance calculation.
			Location location1 = new Location("dummyprovider") { Longitude = location.Longitude, Latitude = location.Latitude };
			Location location2 = new Location("dummyprovider") { Longitude = dest.Longitude, Latitude = dest.Latitude };
			return location1.DistanceTo(location2);
		}

		/// <summary>
		/// Both null means no change and exactly one null means a change. Otherwise it reports a
		/// change only beyond 1 m, so a 0.5 m shift gives false.
		/// </summary>
		public static bool IsChange(this LocationInfo location, LocationInfo location2)
		{
			if (location == null && location2 == null)
				return false;
			if (location == null && location2 != null || location2 == null && location != null)
				return true;
			return location.DistanceTo(location2) > CustomLocationManager.GpsDistanceChange;
		}
	}
}
