// Stand-in for Android.Webkit, Android.Locations and Android.Provider of Mono.Android (WebView URL recording with client callbacks, locations set by the host, settings constants).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace Android.Webkit
{
	public enum CacheModes { Default = -1, NoCache = 2, CacheElseNetwork = 1, CacheOnly = 3 }

	public class WebSettings : Java.Lang.Object
	{
		public bool JavaScriptEnabled { get; set; }
		public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
		public bool DomStorageEnabled { get; set; }
		public bool UseWideViewPort { get; set; }
		public bool LoadWithOverviewMode { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public bool DisplayZoomControls { get; set; }
		public bool AllowFileAccess { get; set; }
		public bool SupportMultipleWindows { get; private set; }
		public CacheModes CacheMode { get; set; } = CacheModes.Default;
		public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 14; StandIn)";
		public MixedContentHandling MixedContentMode { get; set; }
		public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
		public void SetSupportZoom(bool support) { }
		public void SetAppCacheEnabled(bool flag) { }
	}

	public enum MixedContentHandling { AlwaysAllow = 0, NeverAllow = 1, CompatibilityMode = 2 }

	public interface IWebResourceRequest : Android.Runtime.IJavaObject
	{
		Android.Net.Uri Url { get; }
		string Method { get; }
		bool IsForMainFrame { get; }
	}

	public class WebResourceError : Java.Lang.Object
	{
		public int ErrorCode { get; set; }
		public string Description { get; set; }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => ShouldOverrideUrlLoading(view, request.Url.ToString());
		public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
		public virtual void OnLoadResource(WebView view, string url) { }
		public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
		public virtual void OnReceivedError(WebView view, ClientError errorCode, string description, string failingUrl) { }
		public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error) { }
	}

	public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8 }

	public class SslErrorHandler : Java.Lang.Object
	{
		public void Proceed() { }
		public void Cancel() { }
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public virtual void OnProgressChanged(WebView view, int newProgress) { }
		public virtual void OnReceivedTitle(WebView view, string title) { }
	}

	/// <summary>
	/// Loads nothing: LoadUrl/PostUrl record the URL (Url, History, PostData) and report page started/finished
	/// to the client as the next UI messages; Navigate (the host's) follows a link as the page would.
	/// </summary>
	public class WebView : ViewGroup
	{
		readonly List<string> history = new List<string>();
		WebViewClient client;

		public WebView(Context context) : base(context) { }
		public WebView(Context context, Android.Util.IAttributeSet attrs) : base(context, attrs) { }
		public WebView(Context context, Android.Util.IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }

		public WebSettings Settings { get; } = new WebSettings();
		public string Url { get; private set; }
		public string OriginalUrl => history.FirstOrDefault();
		public string Title { get; private set; }
		/// <summary>Every URL loaded, in order.</summary>
		public IReadOnlyList<string> History => history;
		/// <summary>The body of the last PostUrl.</summary>
		public byte[] PostData { get; private set; }
		/// <summary>The HTML of the last LoadData/LoadDataWithBaseURL.</summary>
		public string Data { get; private set; }
		public int Progress { get; private set; }
		public WebViewClient WebViewClient => client;
		public WebChromeClient WebChromeClient { get; private set; }

		public void SetWebViewClient(WebViewClient client) => this.client = client;
		public void SetWebChromeClient(WebChromeClient client) => WebChromeClient = client;
		public void SetInitialScale(int scaleInPercent) { }
		public void AddJavascriptInterface(Java.Lang.Object obj, string name) { }
		/// <summary>
		/// EvaluateJavascript runs nothing and never calls resultCallback in this stub, whereas the
		/// Android WebView evaluates the script and passes its result to the callback.
		/// </summary>
		public void EvaluateJavascript(string script, IValueCallback resultCallback) { }

		public void LoadUrl(string url) => Load(url, null);
		/// <summary>
		/// The extra headers are dropped here, while Android sends them with the request.
		/// </summary>
		public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders) => Load(url, null);
		public void PostUrl(string url, byte[] postData) => Load(url, postData);
		public void LoadData(string data, string mimeType, string encoding) { Data = data; Load("about:blank", null); }
		public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl) { Data = data; Load(baseUrl ?? "about:blank", null); }
		public void Reload() { if (Url != null) Load(Url, null); }
		public void StopLoading() => stopped = true;
		public bool CanGoBack() => history.Count > 1;
		public void GoBack() { if (history.Count > 1) { history.RemoveAt(history.Count - 1); Load(history[history.Count - 1], null, false); } }
		public void ClearCache(bool includeDiskFiles) { }
		public void ClearHistory() => history.Clear();
		public void Destroy() { stopped = true; }
		public void OnPause() { }
		public void OnResume() { }
		bool stopped;

		void Load(string url, byte[] post, bool record = true)
		{
			stopped = false;
			Url = url;
			PostData = post;
			if (record) history.Add(url);
			var c = client;
			Post(() =>
			{
				if (stopped || c == null) return;
				c.OnPageStarted(this, url, null);
				Progress = 100;
				Post(() => { if (!stopped) c.OnPageFinished(this, url); });
			});
		}

		/// <summary>The page goes to a new URL (a link, a redirect): the client may take it over, else it loads.</summary>
		internal void Navigate(string url)
		{
			if (client != null && client.ShouldOverrideUrlLoading(this, url)) return;
			Load(url, null);
		}
	}

	public interface IValueCallback : Android.Runtime.IJavaObject { void OnReceiveValue(Java.Lang.Object value); }

	public class CookieManager : Java.Lang.Object
	{
		public static CookieManager Instance { get; } = new CookieManager();
		public void SetAcceptCookie(bool accept) { }
		public void RemoveAllCookies(IValueCallback callback) { }
		public void Flush() { }
	}
}

namespace Android.Net.Http
{
	public class SslError : Java.Lang.Object { }
}

namespace Android.Locations
{
	public enum Availability { OutOfService = 0, TemporarilyUnavailable = 1, Available = 2 }

	public class Location : Java.Lang.Object
	{
		public Location(string provider) { Provider = provider; Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
		/// <summary>
		/// Only provider, latitude, longitude, accuracy and time are copied, unlike Android's copy
		/// constructor, which also copies altitude, speed and bearing.
		/// </summary>
		public Location(Location l) : this(l.Provider) { Latitude = l.Latitude; Longitude = l.Longitude; Accuracy = l.Accuracy; Time = l.Time; }

		public string Provider { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public double Altitude { get; set; }
		public float Accuracy { get; set; }
		public float Speed { get; set; }
		public float Bearing { get; set; }
		public long Time { get; set; }
		public bool HasAccuracy => Accuracy > 0;

		/// <summary>Metres between the two points on the Earth (haversine, mean radius).</summary>
		public float DistanceTo(Location dest) => (float)Distance(Latitude, Longitude, dest.Latitude, dest.Longitude);

		/// <summary>
		/// Only results[0] is written, while Android also writes the initial and final bearings
		/// into results[1] and results[2] when the array is long enough.
		/// </summary>
		public static void DistanceBetween(double startLatitude, double startLongitude, double endLatitude, double endLongitude, float[] results)
			=> results[0] = (float)Distance(startLatitude, startLongitude, endLatitude, endLongitude);

		static double Distance(double lat1, double lon1, double lat2, double lon2)
		{
			const double R = 6371008.8;
			double rad = Math.PI / 180;
			double dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			return 2 * R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
		}

		public override string ToString() => FormattableString.Invariant($"Location[{Provider} {Latitude:0.######},{Longitude:0.######}]");
	}

	public interface ILocationListener : Android.Runtime.IJavaObject
	{
		void OnLocationChanged(Location location);
		void OnProviderDisabled(string provider);
		void OnProviderEnabled(string provider);
		void OnStatusChanged(string provider, [Android.Runtime.GeneratedEnum] Availability status, Bundle extras);
	}

	public class Criteria : Java.Lang.Object
	{
		public Accuracy Accuracy { get; set; }
		public Power PowerRequirement { get; set; }
	}

	public enum Accuracy { NoRequirement = 0, Fine = 1, Coarse = 2 }
	public enum Power { NoRequirement = 0, Low = 1, Medium = 2, High = 3 }

	/// <summary>Reports the location the host sets (AndroidHost.Location) to its listeners; providers are enabled.</summary>
	public class LocationManager : Java.Lang.Object
	{
		public const string GpsProvider = "gps";
		public const string NetworkProvider = "network";
		public const string PassiveProvider = "passive";

		internal LocationManager() { }

		public IList<string> AllProviders => new List<string> { GpsProvider, NetworkProvider, PassiveProvider };
		public IList<string> GetProviders(bool enabledOnly) => AllProviders;
		/// <summary>
		/// Criteria and enabledOnly are ignored and gps always comes back, whereas Android picks a
		/// provider that meets the criteria.
		/// </summary>
		public string GetBestProvider(Criteria criteria, bool enabledOnly) => GpsProvider;
		public bool IsProviderEnabled(string provider) => true;
		public Location GetLastKnownLocation(string provider) => AndroidHost.Current?.LastLocation is Location l ? new Location(l) { Provider = provider } : null;

		/// <summary>
		/// minTimeMs and minDistanceM are ignored here, while Android uses them to limit how often
		/// updates arrive.
		/// </summary>
		public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
			=> AndroidHost.Current?.AddLocationListener(provider, listener);

		public void RequestSingleUpdate(string provider, ILocationListener listener, Looper looper)
			=> AndroidHost.Current?.AddLocationListener(provider, listener);

		public void RemoveUpdates(ILocationListener listener) => AndroidHost.Current?.RemoveLocationListener(listener);
	}

	public class Address : Java.Lang.Object
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public string Locality { get; set; }
		public string Thoroughfare { get; set; }
		public string SubThoroughfare { get; set; }
		public string GetAddressLine(int index) => null;
	}

	/// <summary>No geocoding service exists here: no address is ever found.</summary>
	public class Geocoder : Java.Lang.Object
	{
		public Geocoder(Context context) { }
		public Geocoder(Context context, Java.Util.Locale locale) { }
		public static bool IsPresent => false;
		public IList<Address> GetFromLocation(double latitude, double longitude, int maxResults) => new List<Address>();
		public IList<Address> GetFromLocationName(string locationName, int maxResults) => new List<Address>();
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
		public const string ActionLocationSourceSettings = "android.settings.LOCATION_SOURCE_SETTINGS";
		public const string ActionSettings = "android.settings.SETTINGS";

		public static class Secure
		{
			public const string AndroidId = "android_id";
			/// <summary>
			/// Any name but AndroidId gives null here, and AndroidId gives one fixed string rather
			/// than the value Android keeps for each device.
			/// </summary>
			public static string GetString(ContentResolver resolver, string name) => name == AndroidId ? "standin0000000001" : null;
		}
	}

	public static class ContactsContract
	{
		public static class CommonDataKinds
		{
			public static class Phone
			{
				public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.contacts/data/phones");
				public const string Number = "data1";
				public const string DisplayName = "display_name";
			}
		}

		public static class Contacts
		{
			public static Android.Net.Uri ContentUri { get; } = Android.Net.Uri.Parse("content://com.android.contacts/contacts");
		}
	}
}
