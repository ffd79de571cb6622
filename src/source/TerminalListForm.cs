/*
 * Shows the delivery terminals either as a list or as markers on a Google map, and hands the one
 * the user picks back to the calling activity as JSON in the result intent. OnCreate reads the
 * intent parameters, wires the buttons, starts the location listener and requests the map. It then
 * calls OnCreateView, which loads the terminals on a background thread and binds the list adapter.
 * Marker and camera setup depend on three separate events (map ready, map loaded, terminal list
 * loaded), so MapsMarkerInit and MapsCameraInit are called from several places and do nothing
 * until all of their flags are set. Later location fixes recompute distances in the background,
 * re-sort the list and refresh the adapter. The map camera is saved to shared values on destroy
 * and read back on the next create.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Java.Lang;

using AndroidX.Core.App;
using AndroidX.Core.Content;
using Newtonsoft.Json;
using Android.Net;

namespace DeliveryMobile
{
    /// <summary>
    /// The activity implements both map callbacks itself, so the same instance receives OnMapReady
    /// from GetMapAsync and OnMapLoaded from SetOnMapLoadedCallback.
    /// </summary>
    [Activity(Label = "Точки самовывоза", ScreenOrientation = ScreenOrientation.Portrait)]
    public class TerminalListForm : Activity, IOnMapReadyCallback, GoogleMap.IOnMapLoadedCallback
    {
        private ListView lvTerminal;
        private ImageView imgCaptionBG;
        private Button btnBack;
        private Button btnLocationSettings;
        private Button btnSelect;
        private ToggleButton btnList;
        private ToggleButton btnMaps;
        private TextView lblEmptyList;
        private TextView lblLocationSettings;
        private ImageView pbBusy;
        private LinearLayout vLocationSettings,
                             vList,
                             vBottomPanel;
        private RelativeLayout vMaps,
                               vBusy;
        /// <summary>
        /// Activity used to show dialogs and request permissions. When the form is hosted in
        /// AboutActivityGroup this is the group's parent, not this activity.
        /// </summary>
        private Activity context;
        private GoogleMap mapView;
        /// <summary>
        /// isAnimateFromDown picks the exit animation. clickItem blocks repeated list taps while a
        /// selection is being handled.
        /// </summary>
        private bool isAnimateFromDown,
                     clickItem;

        /// <summary>
        /// Set to null at the start of OnCreate and to this instance only at the end of
        /// OnCreateView. OnResume uses a non-null value as the sign that the terminal list is
        /// loaded before it pushes a location fix.
        /// </summary>
        public static TerminalListForm self;
        /// <summary>
        /// Assigned at the start of OnCreateView, before the list is loaded. LoadTerminalList,
        /// UpdateDistance, SelectTerminal and CheckSelect all read it.
        /// </summary>
        private ConfigExternal configExternal;
        private CustomLocationManager locationManager;
        private string btnBackCaption;
        /// <summary>
        /// Filled on a background thread by LoadTerminalList and shared by the adapter, the markers
        /// and btnSelect_Click. UpdateDistance re-sorts it in place.
        /// </summary>
        private List<DeliveryTerminal> terminalList;
        /// <summary>
        /// Location the current distances were computed from. LocationChanged compares each new fix
        /// against it to decide whether a recompute is needed.
        /// </summary>
        private LocationInfo lastLocation;
        private bool isSelfService;
        private OrderTypeEnum orderType;
        /// <summary>
        /// isMapsReady, isMapsLoaded and isTerminalListInit record that each async event has
        /// happened. isMapsCamInit and isMapsMarkerInit record that the matching one-time setup has
        /// already run.
        /// </summary>
        private bool isFromBookingForm,
                     isMapsAvailable,
                     isMapsReady,
                     isMapsLoaded,
                     isMapsCamInit,
                     isMapsMarkerInit,
                     isTerminalListInit;
        /// <summary>
        /// Camera read back from shared values. A value of -1 means nothing was saved, and a
        /// missing zoom falls back to DEFAULT_MAP_ZOOM.
        /// </summary>
        private float repairZoom;
        private double repairCameraLongitude,
                       repairCameraLatitude;
        private bool isFromAboutForm;

        /// <summary>
        /// Null when the extra is missing or cannot be parsed as a Guid. It only narrows the list
        /// on the plain ordering path of LoadTerminalList.
        /// </summary>
        private Guid? departmentId;

        /// <summary>
        /// PageEnum
        /// </summary>
        private const int PAGE_LIST = 0,
                          PAGE_MAP = 1;
        /// <summary>
        /// Zoom used when no zoom was saved and when the my-location button recentres the map.
        /// </summary>
        private const float DEFAULT_MAP_ZOOM = 13f;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            // This flag switches the whole mode of the form. Inside AboutActivityGroup, list taps
            // and marker selection are not wired, the terminals are loaded without a region
            // filter, availability checks are relaxed, and closing goes through the group.
            isFromAboutForm = Parent is AboutActivityGroup;
            base.OnCreate(savedInstanceState);

            Util.UtilContext = this;
            // Cleared so that OnResume, which can run before the async load below finishes, does
            // not call LocationChanged on a list that is not there yet.
            self = null;

            SetContentView(Resource.Layout.TerminalListForm);
            // On SDK versions above 23 a light status bar gets dark icons through the
            // LightStatusBar flag. On older versions the bar colour is darkened instead, so the
            // light icons stay readable.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Android.OS.Build.VERSION.SdkInt > 23)
                {
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }

            btnBack = FindViewById<Button>(Resource.Id.btnBack);
            imgCaptionBG = FindViewById<ImageView>(Resource.Id.imgCaptionBG);
            vLocationSettings = FindViewById<LinearLayout>(Resource.Id.vLocationSettings);
            lblLocationSettings = FindViewById<TextView>(Resource.Id.lblLocationSettings);
            btnLocationSettings = FindViewById<Button>(Resource.Id.btnLocationSettings);
            vList = FindViewById<LinearLayout>(Resource.Id.vList);
            vBottomPanel = FindViewById<LinearLayout>(Resource.Id.vBottomPanel);
            lvTerminal = FindViewById<ListView>(Resource.Id.lvTerminal);
            vMaps = FindViewById<RelativeLayout>(Resource.Id.vMaps);
            btnSelect = FindViewById<Button>(Resource.Id.btnSelect);
            btnList = FindViewById<ToggleButton>(Resource.Id.btnList);
            btnMaps = FindViewById<ToggleButton>(Resource.Id.btnMaps);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
            vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
            pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);
            pbBusy.SetColor(AppColor.FormTextListView);

            btnBackCaption = Intent.GetStringExtra("paramCaption");
            if (string.IsNullOrEmpty(btnBackCaption))
                btnBackCaption = "Где забрать";
            // Defaults to true. It is only passed to IsOpenByWorkTime when working hours are
            // checked.
            isSelfService = Intent.GetBooleanExtra("paramIsSelfService", true);
            // Defaults to Delivery. It is written back in the result intent and decides
            // AvailableByOrderType for each terminal.
            orderType = (OrderTypeEnum)Intent.GetIntExtra("paramOrderType", (int)OrderTypeEnum.Delivery);
            isFromBookingForm = Intent.GetBooleanExtra("paramIsFromBookingForm", false);
            isAnimateFromDown = Intent.GetBooleanExtra("paramInAnimateSlideFromDown", false);

            departmentId = null;
            string paramDepartmentIdStr = Intent.GetStringExtra("paramDepartmentId");
            // A malformed id is caught and treated as no department, which LoadTerminalList then
            // turns into Guid.Empty.
            if (paramDepartmentIdStr.IsNotNull())
            {
                try
                {
                    departmentId = new Guid(paramDepartmentIdStr);
                }
                catch
                {
                    departmentId = null;
                }
            }

            // Removing the handler before adding it keeps one subscription even if this setup runs
            // again on the same view.
            btnBack.Click -= new System.EventHandler(btnBack_Click);
            btnBack.Click += new System.EventHandler(btnBack_Click);
            vLocationSettings.SetBackgroundColor(AppColor.ListViewBottomPanelBG);
            // The listener starts right away, so a last-known location can already exist when
            // LoadTerminalList runs on the background thread.
            locationManager = new CustomLocationManager(this);
            if (locationManager != null)
            {
                locationManager.StartListener();
            }
            btnLocationSettings.Click -= new System.EventHandler(btnLocationSettings_Click);
            btnLocationSettings.Click += new System.EventHandler(btnLocationSettings_Click);
            // In about mode the list is view-only, so no tap handler is attached.
            if (!isFromAboutForm)
            {
                lvTerminal.ItemClick -= new System.EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
                lvTerminal.ItemClick += new System.EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
            }
            btnList.SetText("Список");
            btnMaps.SetText("Карта");
            btnList.Click -= new System.EventHandler(btnList_Click);
            btnList.Click += new System.EventHandler(btnList_Click);
            btnMaps.Click -= new System.EventHandler(btnMaps_Click);
            btnMaps.Click += new System.EventHandler(btnMaps_Click);
            // The flags and camera corners are reset before GetMapAsync, because its callback may
            // arrive at any time after the request.
            isMapsReady = false;
            isMapsLoaded = false;
            isMapsCamInit = false;
            isMapsMarkerInit = false;
            isTerminalListInit = false;
            camPosition1 = null;
            camPosition2 = null;
            // The result gates every map action: the map request, the initial map page, the bottom
            // toggle panel and saving the camera in OnDestroy.
            isMapsAvailable = Util.CheckGooglePlayServiceAvailability(this);
            if (isMapsAvailable)
            {
                // These keys must match the ones written in OnDestroy character for character.
                repairCameraLongitude = Util.GetSharedDouble("terminalListMapsCameraPositionLongitute", -1D);
                repairCameraLatitude = Util.GetSharedDouble("terminalListMapsCameraPositionLatitude", -1D);
                repairZoom = (float)Util.GetSharedDouble("terminalListMapsCameraPositionZoom", -1D);
                // Float compare against the -1 default. For example, on a first launch no zoom is
                // stored, so repairZoom becomes 13.
                if (repairZoom.Equals(-1))
                    repairZoom = DEFAULT_MAP_ZOOM;

                ((MapFragment)FragmentManager.FindFragmentById(Resource.Id.map)).GetMapAsync(this);
            }
            // The about screen opens on the map page when maps work, and every other entry opens
            // on the list. Calling the click handlers directly also sets the toggle states and
            // fonts.
            if (isFromAboutForm && isMapsAvailable)
            {
                btnMaps_Click(btnMaps, null);
            }
            else
            {
                btnList_Click(btnList, null);
            }
            // The list/map toggles are shown only when the map can actually be used.
            vBottomPanel.SetVisible(isMapsAvailable, true);
            btnSelect.Click -= new System.EventHandler(btnSelect_Click);
            btnSelect.Click += new System.EventHandler(btnSelect_Click);
            // The select button stays hidden until a marker's info window is opened.
            btnSelect.SetHidden(true);

            context = isFromAboutForm ? (Parent as AboutActivityGroup).Parent : this;

            // Both location permissions are requested, with request code 1, if either one is
            // denied.
            if (ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.AccessFineLocation) == Permission.Denied ||
                ContextCompat.CheckSelfPermission(context, Android.Manifest.Permission.AccessCoarseLocation) == Permission.Denied)
            {
                    ActivityCompat.RequestPermissions(context,
                        new string[] { Android.Manifest.Permission.AccessFineLocation,
                                       Android.Manifest.Permission.AccessCoarseLocation },
                        1);
            }

            // This is an async void method: OnCreate returns at its first await, and loading and
            // binding finish later on the UI thread.
            OnCreateView();
        }
        
        private void btnBack_Click(object sender, System.EventArgs e)
        {
            CloseForm();
        }

        private void btnLocationSettings_Click(object sender, System.EventArgs e)
        {
            // Opens this app's page in the system settings, so the user can turn location access
            // on for it.
            var intent = new Intent("android.settings.APPLICATION_DETAILS_SETTINGS");
            intent.AddCategory("android.intent.category.DEFAULT");
            intent.SetData(Android.Net.Uri.Parse("package:" + PackageName));
            StartActivity(intent);
        }

        /// <summary>
        /// Runs only once. It sets up the map UI, restores the saved camera and then adds the
        /// markers if the terminal list is already loaded. Otherwise SetAdapter adds them later.
        /// </summary>
        public void OnMapReady(GoogleMap mapView)
        {
            if (isMapsReady)
                return;
            
            isMapsReady = true;
            this.mapView = mapView;
            this.mapView.MapType = GoogleMap.MapTypeNormal;
            this.mapView.UiSettings.ZoomControlsEnabled = true;
            this.mapView.UiSettings.CompassEnabled = true;
            this.mapView.UiSettings.MyLocationButtonEnabled = true;
            this.mapView.UiSettings.MapToolbarEnabled = false;

            this.mapView.MyLocationButtonClick -= new System.EventHandler<GoogleMap.MyLocationButtonClickEventArgs>(mapView_MyLocationButtonClick);
            this.mapView.MyLocationButtonClick += new System.EventHandler<GoogleMap.MyLocationButtonClickEventArgs>(mapView_MyLocationButtonClick);
            this.mapView.SetOnMapLoadedCallback(this);

            // Both saved coordinates are needed. A coordinate of exactly -1 counts as not saved.
            if (!repairCameraLatitude.Equals(-1D) && !repairCameraLongitude.Equals(-1D))
            {
                MoveLocation(repairCameraLatitude, repairCameraLongitude, repairZoom);
            }
            if (!isMapsMarkerInit)
                MapsMarkerInit();
        }

        private void SetLocationSettingsVisible(bool isVisible)
        {
            vLocationSettings.SetVisible(isVisible, true);
        }

        // GoogleMap.IOnMapLoadedCallback
        public void OnMapLoaded()
        {
            // Runs only once. Camera framing waits for this callback, because moves based on
            // bounds with padding need the map view to be laid out.
            if (isMapsLoaded)
                return;
            
            isMapsLoaded = true;
            if (!isMapsCamInit)
                MapsCameraInit();
        }

        /// <summary>
        /// Needs the map to be ready and loaded, and camPosition1 to be set by MapsCamPositionCalc.
        /// Once it runs, its framing replaces the camera restored in OnMapReady.
        /// </summary>
        private void MapsCameraInit()
        {
            if (!isMapsReady || !isMapsLoaded || camPosition1 == null)
                return;

            isMapsCamInit = true;
            if (camPosition1 != null && camPosition2 != null)
            {
                // Frames the bounding box of all terminals with 200 px padding. For example,
                // terminals at (55.70, 37.50) and (55.80, 37.70) give the corners camPosition1
                // (55.70, 37.50) and camPosition2 (55.80, 37.70).
                mapView.MoveCamera(CameraUpdateFactory.NewLatLngBounds(new LatLngBounds(new LatLng(camPosition1.Latitude, camPosition1.Longitude), new LatLng(camPosition2.Latitude, camPosition2.Longitude)), 200));
            }
            else
            {
                // With a single terminal there is no second corner, so the map centres on it at
                // the restored zoom.
                MoveLocation(camPosition1.Latitude, camPosition1.Longitude, repairZoom);
            }
        }

        /// <summary>
        /// Needs the list to be loaded and the map to be ready. It adds one marker per terminal
        /// that has coordinates and maps each marker to its terminal id. The info-window adapter's
        /// OnSelect then shows btnSelect tagged with that id, and closing the window hides the
        /// button again.
        /// </summary>
        private void MapsMarkerInit()
        {
            if (!isTerminalListInit || !isMapsReady)
                return;

            isMapsMarkerInit = true;
            // Captured by the lambdas below, so marker lookups during later taps see the markers
            // added further down.
            Dictionary<Marker, Guid> markerList = new Dictionary<Marker,Guid>();

            var customMapView = new CustomMapView();
            if (!isFromAboutForm)
            {
                customMapView.OnSelect -= marker =>
                {
                    if (markerList == null || markerList.Count == 0)
                    {
                        btnSelect.SetHidden(true);
                        return;
                    }

                    // Linear scan by Marker.Equals. On a match the terminal id is stored on the
                    // button for btnSelect_Click.
                    foreach (KeyValuePair<Marker, Guid> item in markerList)
                    {
                        if (item.Key.Equals(marker))
                        {
                            btnSelect.SetIdentity(item.Value);
                            btnSelect.SetVisible(true, true);
                        }
                    }
                };
                customMapView.OnSelect += marker =>
                {
                    if (markerList == null || markerList.Count == 0)
                    {
                        btnSelect.SetHidden(true);
                        return;
                    }

                    foreach (KeyValuePair<Marker, Guid> item in markerList)
                    {
                        if (item.Key.Equals(marker))
                        {
                            btnSelect.SetIdentity(item.Value);
                            btnSelect.SetVisible(true, true);
                        }
                    }
                };

                mapView.InfoWindowClose -= (object sender, GoogleMap.InfoWindowCloseEventArgs e) =>
                {
                    btnSelect.SetIdentity((string)null);
                    btnSelect.SetHidden(true);
                };
                // Clears the stored id, so btnSelect_Click returns early if it is reached after
                // the window closes.
                mapView.InfoWindowClose += (object sender, GoogleMap.InfoWindowCloseEventArgs e) =>
                {
                    btnSelect.SetIdentity((string)null);
                    btnSelect.SetHidden(true);
                };
            }

            for (int i = 0; i < terminalList.Count; i++)
            {
                DeliveryTerminal terminal = terminalList[i];

                if (terminal.LocationInfo != null)
                {
                    // The snippet puts the address and opening hours on two lines. The normal icon
                    // needs product, distance and work-time availability together. Order type does
                    // not affect the icon.
                    var markerOptions = new MarkerOptions()
                        .SetTitle(terminal.Name)
                        .SetSnippet(string.Format("{0}\r\n{1}", terminal.Address, terminal.OpeningHoursStr))
                        .SetPosition(new LatLng(terminal.LocationInfo.Latitude, terminal.LocationInfo.Longitude))
                        .SetIcon(BitmapDescriptorFactory.FromResource(terminal.AvailableByProduct && terminal.AvailableByDistance && terminal.AvailableByWorkTime ? Resource.Drawable.MarkIcon : Resource.Drawable.MarkIconDisabled));

                    markerList.Add(mapView.AddMarker(markerOptions), terminal.Id);
                }
            }
            // The adapter is set after the markers exist. Its GetInfoWindow raises OnSelect.
            mapView.SetInfoWindowAdapter(customMapView);
        }

        /// <summary>
        /// Turns the map's my-location layer on or off. It is skipped before the map is ready or
        /// after the location manager is disposed, and any exception is swallowed, so a missing
        /// location permission leaves the setting unchanged.
        /// </summary>
        private bool MyLocationButtonVisible
        {
            set
            {
                if (mapView != null && locationManager != null)
                {
                    try
                    {
                        mapView.MyLocationEnabled = value;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Recentres the map on the last known location at the default zoom. When no location is
        /// known, it does nothing.
        /// </summary>
        private void mapView_MyLocationButtonClick(object sender, GoogleMap.MyLocationButtonClickEventArgs e)
        {
            LocationInfo newLocation = locationManager?.GetLastKnownLocation;
            if (newLocation != null)
            {
                MoveLocation(newLocation.Latitude, newLocation.Longitude, DEFAULT_MAP_ZOOM);
            }
        }

        /// <summary>
        /// Does nothing until OnMapReady has stored the map. The camera jumps without animation,
        /// with the tilt reset to 0.
        /// </summary>
        private void MoveLocation(double latitude, double longitude, float zoom)
        {
            if (mapView == null)
                return;

            CameraPosition.Builder builder = CameraPosition.InvokeBuilder();
            builder.Target(new LatLng(latitude, longitude));
            builder.Zoom(zoom); 
            builder.Tilt(0);
            mapView.MoveCamera(CameraUpdateFactory.NewCameraPosition(builder.Build()));
        }

        /// <summary>
        /// Makes the list page visible and bold-fonts its toggle. btnMaps_Click does the same for
        /// the map.
        /// </summary>
        private void btnList_Click(object sender, System.EventArgs e)
        {
            btnList.Checked = true;
            btnMaps.Checked = false;
            vList.SetVisible(true, true);
            vMaps.SetHidden(true);
            Util.SetTextFont(true, btnList);
            Util.SetTextFont(false, btnMaps);
        }

        private void btnMaps_Click(object sender, System.EventArgs e)
        {
            btnMaps.Checked = true;
            btnList.Checked = false;
            vMaps.SetVisible(true, true);
            vList.SetHidden(true);
            Util.SetTextFont(true, btnMaps);
            Util.SetTextFont(false, btnList);
        }

        // Обработчики для списка
        async private void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The guard stays set until 1.5 s after the handler ends, even if selection failed.
            // For example, two taps 200 ms apart select once.
            if (clickItem)
            {
                return;
            }
            clickItem = true;
            try
            {
                if (terminalList != null && terminalList.Count > 0)
                {
                    DeliveryTerminal item = (lvTerminal.Adapter as TerminalListAdapter)[e.Position];

                    // Positions index the adapter built over terminalList in SetAdapter.
                    var copy = (lvTerminal.Adapter as TerminalListAdapter)[e.Position].GetCopy();

                    SelectTerminal(copy);
                }
            }
            finally { await System.Threading.Tasks.Task.Delay(1500); clickItem = false; }
        }

        /// <summary>
        /// Returns early if CheckSelect shows a reason the terminal cannot be used. Otherwise it
        /// builds the result intent (source tag, order type, terminal JSON) and closes, either
        /// right away or after the user confirms in a dialog.
        /// </summary>
        private void SelectTerminal(DeliveryTerminal terminal)
        {
            if (!CheckSelect(terminal))
                return;

            // A confirmation is asked only when a positive max distance is configured. A null
            // setting counts as 0 here.
            if (configExternal.DeliveryAvailableMaxDistance.GetValueOrDefault() > 0)
            {
                // The question differs for table booking and for order pickup. Both name the
                // terminal and its address.
                string questionText = isFromBookingForm ? $"Вы хотите забронировать стол на точке {terminal.Name} ({terminal.Address})?" : $"Вы хотите забрать заказ на точке {terminal.Name} ({terminal.Address})?";
                var dialog = new PopupSimpleDialog(btnBackCaption, questionText, "Да", "Нет");
                dialog.OkClick -= () =>
                {
                    var data = new Intent();
                    data.PutExtra("ResultFromActivity", "TerminalList");
                    data.PutExtra("paramOrderType", (int)orderType);
                    data.PutExtra("paramTerminal", JsonConvert.SerializeObject(terminal));
                    SetResult(Result.Ok, data);

                    CloseForm();
                };
                dialog.OkClick += () =>
                {
                    var data = new Intent();
                    data.PutExtra("ResultFromActivity", "TerminalList");
                    data.PutExtra("paramOrderType", (int)orderType);
                    data.PutExtra("paramTerminal", JsonConvert.SerializeObject(terminal));
                    SetResult(Result.Ok, data);

                    CloseForm();
                };
                // Choosing the negative answer leaves the form open with no result set.
                dialog.Show(context);
            }
            else
            {
                var data = new Intent();
                data.PutExtra("ResultFromActivity", "TerminalList");
                data.PutExtra("paramOrderType", (int)orderType);
                data.PutExtra("paramTerminal", JsonConvert.SerializeObject(terminal));
                SetResult(Result.Ok, data);

                CloseForm();
            }
        }

        private void ShowMessage(string title, string message)
        {
            // Single-button dialog shown on context, so it also appears when the form sits inside
            // the about group.
            var dialog = new PopupSimpleDialog(title, message, "OK", null);
            dialog.Show(context);
        }

        private void btnSelect_Click(object sender, System.EventArgs e)
        {
            // The id is stored on the button only while an info window is open.
            if (Extension.GetIdentity(btnSelect).IsNull())
                return;

            Guid terminalId = new Guid(Extension.GetIdentity(btnSelect));
            // The lookup is by id, not by position, because UpdateDistance may have re-sorted the
            // list since the markers were added.
            int terminalIndex = terminalList.FindIndex(x => (x.Id == terminalId));
            if (terminalIndex >= 0)
            {
                SelectTerminal(terminalList[terminalIndex]);
            }
        }

        /// <summary>
        /// Runs on the UI thread after loading. It then tries marker and camera setup, covering the
        /// case where the map callbacks came first.
        /// </summary>
        private void SetAdapter()
        {
            lvTerminal.Adapter = new TerminalListAdapter(this, terminalList, locationManager);

            if (isMapsAvailable && !isMapsMarkerInit)
                MapsMarkerInit();
            if (isMapsAvailable && !isMapsCamInit)
                MapsCameraInit();
        }

        private void UpdateAdapter()
        {
            // Posted through RunOnUiThread so it can be called from any thread. It redraws rows
            // after UpdateDistance changed distances and order.
            RunOnUiThread(() =>
            {
                ((TerminalListAdapter)lvTerminal.Adapter).NotifyDataSetChanged();
            });
        }

        /// <summary>
        /// Restarts the listener that OnPause stopped and re-enables the my-location layer. It
        /// pushes the last known fix only after self shows the list is loaded.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (locationManager != null)
            {
                locationManager.StartListener();
                MyLocationButtonVisible = true;
                if (self != null)
                    LocationChanged(locationManager.GetLastKnownLocation);
            }
        }

        /// <summary>
        /// The busy overlay covers the form while LoadTerminalList runs.
        /// </summary>
        private void ShowBusy()
        {
            pbBusy.StartProgressBar();

            vBusy.SetVisible(true, true);
        }

        private void HideBusy()
        {
            vBusy.SetHidden(true);
            pbBusy.StopProgressBar();
        }

        /// <summary>
        /// Stops location updates while the form is not in the foreground.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            if (locationManager != null)
            {
                locationManager.StopListener();
            }
        }

        protected override void OnDestroy()
        {
            if (locationManager != null)
            {
                // Disposed and set to null, so the null checks elsewhere skip location work after
                // destroy.
                locationManager.Dispose();
                locationManager = null;
            }

            if (isMapsAvailable)
            {
                // The camera is saved under the same keys OnCreate reads, including the ones
                // restored on the next open.
                if (mapView?.CameraPosition != null)
                {
                    Util.SetSharedValue("terminalListMapsCameraPositionLatitude", mapView.CameraPosition.Target.Latitude);
                    Util.SetSharedValue("terminalListMapsCameraPositionLongitute", mapView.CameraPosition.Target.Longitude);
                    Util.SetSharedValue("terminalListMapsCameraPositionZoom", (double)mapView.CameraPosition.Zoom);
                }
            }

            base.OnDestroy();
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();

            // The slide-out animation is skipped inside the about group, which handles its own
            // transitions.
            if (!isFromAboutForm)
                OverridePendingTransition(0,
                                          isAnimateFromDown ? Resource.Animation.AbcSlideOutDown : Resource.Animation.AbcSlideOutCaption);
        }

        /// <summary>
        /// Inside the about group it hands the back action to the group. Otherwise it finishes with
        /// the slide-out chosen by isAnimateFromDown.
        /// </summary>
        private void CloseForm()
        {
            if (isFromAboutForm)
                ((Parent as AboutActivityGroup) as Activity)?.OnBackPressed();
            else
                Finish();

            if (!isFromAboutForm)
                OverridePendingTransition(0,
                                          isAnimateFromDown ? Resource.Animation.AbcSlideOutDown : Resource.Animation.AbcSlideOutCaption);
        }

        /// <summary>
        /// Applies texts, fonts and colours, then loads the terminals with the busy overlay shown.
        /// It binds the adapter and updates the empty label and the location banner. Finally it
        /// subscribes to location changes and publishes self.
        /// </summary>
        async private void OnCreateView()
        {
            configExternal = AppConfig.External;
            imgCaptionBG.SetVisible(AppConfig.CaptionImageBG, true);
            btnBack.SetText(btnBackCaption.ToUpper(AppConfig.CaptionTextUpper));
            lblEmptyList.SetText("Список точек пуст");
            lblLocationSettings.SetText("Для отображения доступности точек, необходимо включить определение местоположения");
            btnLocationSettings.SetText("Включить".ToUpper());
            btnSelect.SetText("Выбрать");
            Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, btnBack);
            Util.SetTextFont(AppConfig.FontSizeButtonListCell, lblLocationSettings);
            Util.SetTextFont(AppConfig.FontSizeButtonListCell, btnLocationSettings);
            Util.SetTextColor(AppColor.FormGrayListView, lblEmptyList);
            Util.SetTextColor(AppColor.CaptionText, btnBack);
            Util.SetTextColor(Util.IsTransparent(AppColor.ListViewBottomPanelText) ? AppColor.FormTextListView : AppColor.ListViewBottomPanelText, lblLocationSettings);
            SetLocationSettingsVisible(false);
            lblEmptyList.SetVisible(false, true);

            ShowBusy();
            try
            {
                // If loading throws, SetAdapter is skipped, but the finally block still hides the
                // busy overlay and updates the labels.
                await LoadTerminalListAsync();

                SetAdapter();
            }
            finally
            {
                HideBusy();

                lblEmptyList.SetVisible(terminalList == null || terminalList.Count == 0, true);
                // The banner asking to enable location shows only when location is unavailable and
                // there are terminals whose availability depends on it.
                SetLocationSettingsVisible(locationManager != null && !locationManager.IsAvailable && terminalList != null && terminalList.Count > 0);
            }
            if (locationManager != null)
            {
                // Seeded with the fix used during loading, so the first LocationChanged compares
                // against it.
                newLocation = lastLocation;
                locationManager.LocationChanged -= LocationChanged;
                locationManager.LocationChanged += LocationChanged;
            }
            // The my-location button is hidden while the banner is visible.
            MyLocationButtonVisible = !vLocationSettings.IsVisible();

            self = this;
        }

        /// <summary>
        /// Runs the database work on a thread-pool thread so the UI stays responsive. Its
        /// continuation resumes in OnCreateView.
        /// </summary>
        async public System.Threading.Tasks.Task LoadTerminalListAsync()
        {
            await System.Threading.Tasks.Task.Run(() =>
            {
                LoadTerminalList();
            });
        }

        /// <summary>
        /// Picks the source list by mode. About mode loads all regions, booking mode drops
        /// terminals where booking is prohibited, and ordering filters by region and department and
        /// drops terminals where ordering is prohibited. It then computes each terminal's
        /// availability flags, sorts the list and prepares the camera corners.
        /// </summary>
        private void LoadTerminalList()
        {
            // Получение списка
            if (isFromAboutForm)
                terminalList = DatabaseHelper.GetTerminalList(null, Guid.Empty);
            else if (isFromBookingForm)
                terminalList = DatabaseHelper.GetTerminalList(AppSettings.Region, Guid.Empty)?.Where(t => !t.IsBookProhibited)?.ToList();
            else
            {
                terminalList = DatabaseHelper.GetTerminalList(AppSettings.Region, departmentId ?? Guid.Empty)?.ToList();
                terminalList = terminalList?.Where(t => !t.IsOrderProhibited)?.ToList();
            }

            if (terminalList != null && terminalList.Count > 0)
            {
                // А теперь уже на основе полученного списка
                if (locationManager != null && locationManager.IsAvailable)
                    lastLocation = locationManager.GetLastKnownLocation;
                else
                    lastLocation = null;
                // Stop-list entries are loaded only when ordering with a non-empty basket. Only
                // entries with balance at or below zero are kept, and an empty result becomes null
                // so the checks below skip it.
                List<Basket> basketList = DatabaseHelper.GetBasketList();
                List<StopListItem> productStopList = null;
                if (!isFromBookingForm && !isFromAboutForm && basketList != null && basketList.Count > 0)
                {
                    productStopList = DatabaseHelper.GetStopListByTerminal(terminalList.Select(t => t.Id).ToList())?.Where(s => s.Balance <= decimal.Zero)?.ToList();
                    if (productStopList != null && productStopList.Count == 0)
                        productStopList = null;
                }
                foreach (DeliveryTerminal terminal in terminalList)
                {
                    if (!isFromBookingForm && !isFromAboutForm && basketList != null && basketList.Count > 0)
                    {
                        // A basket line blocks the terminal if its product is prohibited there,
                        // the product is on that terminal's stop list, or any modifier with a
                        // positive amount is on it. Each blocking line appends "\nProduct
                        // (Modifier)". For example, a prohibited product with no stopped modifier
                        // yields "Latte ()", which the Replace turns into "Latte".
                        basketList
                            ?.Where(b => b.Product != null &&
                                         ((b.Product.ProhibitedToSaleOn != null && b.Product.ProhibitedToSaleOn.Any(p => p.TerminalId == terminal.Id)) ||
                                          (productStopList != null && productStopList.Any(s => s.TerminalId == terminal.Id && s.ProductId == b.Product.Id)) ||
                                          (productStopList != null && b.ModifierList != null && b.ModifierList.Any(m => m.Amount > 0 && productStopList.Any(sm => sm.TerminalId == terminal.Id && sm.ProductId == m.Id))))
                                   ).ToList()?.ForEach(b =>
                                   {
                                       terminal.NotAvailableDescription += $"\n{b.Product?.Name ?? string.Empty} ({b.ModifierList?.Find(m => m.Amount > 0 && productStopList != null && productStopList.Any(sm => sm.TerminalId == terminal.Id && sm.ProductId == m.Id))?.Name ?? string.Empty})".Replace(" ()", "");
                                   });
                        terminal.NotAvailableDescription = terminal.NotAvailableDescription;
                        // Product availability holds only when nothing was appended, as checked by
                        // IsNull on the description.
                        terminal.AvailableByProduct = terminal.NotAvailableDescription.IsNull();
                    }
                    else
                        terminal.AvailableByProduct = true;

                    // Distance may be null. Then DistanceStr is empty and the distance check below
                    // passes.
                    terminal.Distance = lastLocation.DistanceTo(terminal.LocationInfo);
                    terminal.DistanceStr = terminal.Distance != null ? UtilShared.ToDistanceStr((float)terminal.Distance) : string.Empty;
                    // Booking, about mode or an unknown distance pass the check. Otherwise a
                    // configured max distance needs a strictly smaller distance (max 3000 and
                    // distance 3000 gives false). With no max configured, the result is the
                    // negation of DeliveryAvailableDistanceNegative.
                    terminal.AvailableByDistance =
                        isFromBookingForm || isFromAboutForm || terminal.Distance == null ? true :
                        (
                            configExternal.DeliveryAvailableMaxDistance != null ?
                                terminal.Distance < configExternal.DeliveryAvailableMaxDistance :
                                !configExternal.DeliveryAvailableDistanceNegative
                        );

                    // A work break is active while its expiry is later than the current local
                    // time.
                    terminal.IsWorkBreak = terminal.WorkBreakExpired != null && terminal.WorkBreakExpired.GetValueOrDefault() > DateTime.Now;
                    terminal.AvailableByWorkTime = terminal.IsOpenByWorkTime(DateTime.Now, isSelfService);
                    // About mode ignores order type. Otherwise the terminal must list the
                    // requested orderType.
                    terminal.AvailableByOrderType = isFromAboutForm || terminal.OrderTypeList.Any(x => x == orderType);
                }
                // The comparer's flag is true only when a max distance is configured and location
                // is available.
                terminalList.Sort(new DeliveryTerminal.AvialableComparer(configExternal.DeliveryAvailableMaxDistance != null && locationManager != null && locationManager.IsAvailable));
            }
            // The camera corners are computed before the list is marked ready, so MapsCameraInit
            // sees both once SetAdapter runs.
            if (isMapsAvailable)
                MapsCamPositionCalc();
            isTerminalListInit = true;
        }

        /// <summary>
        /// The south-west (1) and north-east (2) corners of the terminals' bounding box.
        /// camPosition2 stays null when there is at most one terminal.
        /// </summary>
        LocationInfo camPosition1,
                     camPosition2;

        /// <summary>
        /// Finds the minimum and maximum latitude and longitude over terminals that have
        /// coordinates, using -1 as "not set yet". If no terminal has coordinates, it falls back to
        /// the current location or (0, 0).
        /// </summary>
        private void MapsCamPositionCalc()
        {
            LocationInfo lastLocation = locationManager?.GetLastKnownLocation;
            if (lastLocation == null)
            {
                lastLocation = new LocationInfo();
                lastLocation.Latitude = 0;
                lastLocation.Longitude = 0;
            }

            if (terminalList != null && terminalList.Count > 0)
            {
                double latitude1 = -1,
                       latitude2 = -1,
                       longitude1 = -1,
                       longitude2 = -1;

                for (int i = 0; i < terminalList.Count; i++)
                {
                    DeliveryTerminal terminal = terminalList[i];

                    if (terminal.LocationInfo != null)
                    {
                        // Because of the sentinel, a terminal at exactly -1 is treated as if
                        // nothing had been seen yet.
                        if (latitude1.Equals(-1) || (terminal.LocationInfo.Latitude < latitude1))
                            latitude1 = terminal.LocationInfo.Latitude;

                        if (latitude2.Equals(-1) || (terminal.LocationInfo.Latitude > latitude2))
                            latitude2 = terminal.LocationInfo.Latitude;

                        if (longitude1.Equals(-1) || (terminal.LocationInfo.Longitude < longitude1))
                            longitude1 = terminal.LocationInfo.Longitude;

                        if (longitude2.Equals(-1) || (terminal.LocationInfo.Longitude > longitude2))
                            longitude2 = terminal.LocationInfo.Longitude;
                    }
                }
                
                // These only apply when no terminal had coordinates, giving a degenerate box at
                // the fallback point.
                if (latitude1.Equals(-1))
                    latitude1 = lastLocation.Latitude;
                if (latitude2.Equals(-1))
                    latitude2 = lastLocation.Latitude;

                if (longitude1.Equals(-1))
                    longitude1 = lastLocation.Longitude;
                if (longitude2.Equals(-1))
                    longitude2 = lastLocation.Longitude;

                camPosition1 = new LocationInfo { Latitude = latitude1, Longitude = longitude1 };
                // This counts all terminals, not only those with coordinates. Two terminals where
                // only one has coordinates give two equal corners.
                if (terminalList.Count > 1)
                    camPosition2 = new LocationInfo { Latitude = latitude2, Longitude = longitude2 };
            }
        }

        /// <summary>
        /// isDistanceUpdateProcess stops a second recompute from starting while one runs.
        /// newLocation keeps the newest fix received meanwhile.
        /// </summary>
        bool isDistanceUpdateProcess;
        LocationInfo newLocation;

        /// <summary>
        /// Runs the recompute on a thread-pool thread. LocationChanged awaits it before touching
        /// the adapter.
        /// </summary>
        async private System.Threading.Tasks.Task UpdateDistanceAsync(LocationInfo location)
        {
            await System.Threading.Tasks.Task.Run(() => 
            { 
                UpdateDistance(location); 
            });
        }

        /// <summary>
        /// Only runs with a configured max distance, terminals and a location. It first puts the
        /// list in Id-text order, recomputes distance and availability for each terminal, then
        /// re-sorts with the availability comparer.
        /// </summary>
        private void UpdateDistance(LocationInfo location)
        {
            if (configExternal.DeliveryAvailableMaxDistance == null ||
                terminalList == null || terminalList.Count == 0 ||
                locationManager == null || location == null)
                return;

            terminalList.Sort((x, y) => string.Compare(x.Id.ToString(), y.Id.ToString()));
            for (int i = 0; i < terminalList.Count; i++)
            {
                terminalList[i].Distance = location.DistanceTo(terminalList[i].LocationInfo);
                terminalList[i].DistanceStr = terminalList[i].Distance != null ? UtilShared.ToDistanceStr((float)terminalList[i].Distance) : string.Empty;
                // Unlike LoadTerminalList there is no booking or about exemption. For example,
                // with max 2000 a terminal 1500 away becomes available, and one with no distance
                // gets the negation of DeliveryAvailableDistanceNegative.
                terminalList[i].AvailableByDistance =
                        terminalList[i].Distance != null && configExternal.DeliveryAvailableMaxDistance != null ?
                            terminalList[i].Distance < configExternal.DeliveryAvailableMaxDistance :
                            !configExternal.DeliveryAvailableDistanceNegative;
            }
            // location is non-null past the guard, so the comparer flag is true here.
            terminalList.Sort(new DeliveryTerminal.AvialableComparer(location != null));
        }

        /// <summary>
        /// Updates the banner and button visibility, records the fix and starts a recompute unless
        /// one is running or the fix has not changed. Afterwards, a newer differing fix triggers
        /// another run; otherwise the adapter is refreshed.
        /// </summary>
        async private void LocationChanged(LocationInfo location)
        {
            SetLocationSettingsVisible(locationManager != null && !locationManager.IsAvailable && terminalList != null && terminalList.Count > 0);
            MyLocationButtonVisible = !vLocationSettings.IsVisible();

            if (terminalList == null || terminalList.Count == 0)
                return;

            newLocation = location;
            if (isDistanceUpdateProcess)
                return;
            // No change means both the stored and new location are null, or the stored one exists
            // and IsChange reports no change.
            if (lastLocation == null && location == null ||
                lastLocation != null && !lastLocation.IsChange(location))
                return;

            isDistanceUpdateProcess = true;
            await UpdateDistanceAsync(location);
            isDistanceUpdateProcess = false;

            // Set only after the recompute finishes, so the next comparison uses the location the
            // distances now reflect.
            lastLocation = location;

            // For example: A is being processed and B arrives, so newLocation becomes B. Since B
            // differs from A, the method runs again with B. The adapter is refreshed only when no
            // newer differing fix is waiting.
            if ((newLocation == null && location == null) || (newLocation != null && !newLocation.IsChange(location)))
            {
                UpdateAdapter();
            }
            else
            {
                LocationChanged(newLocation);
            }
        }

        /// <summary>
        /// Booking skips every check. Otherwise order type, product and distance are checked in
        /// that order, and the first failure shows its message and returns false. Work time is not
        /// checked here.
        /// </summary>
        private bool CheckSelect(DeliveryTerminal terminal)
        {
            if (isFromBookingForm)
                return true;

            if (!terminal.AvailableByOrderType)
            {
                ShowMessage("Недоступно!", "Приносим свои извинения!\nКафе недоступно для выбранного типа заказа.");
                return false;
            }
            if (!terminal.AvailableByProduct)
            {
                // The message lists the blocked basket lines gathered in LoadTerminalList.
                ShowMessage("Недоступно!", "Приносим свои извинения!\nНекоторые позиции (добавки) недоступны в данном кафе: {0}".ToFormat(terminal.NotAvailableDescription));
                return false;
            }

            if (!terminal.AvailableByDistance)
            {
                // The message shows the configured limit, with null shown as 0.
                ShowMessage("Недоступно!", "Приносим свои извинения!\nЗаказ можно сделать в ближайшем кафе, не более {0} от Вашего местоположения.".ToFormat(UtilShared.ToDistanceStr(configExternal.DeliveryAvailableMaxDistance.GetValueOrDefault())));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Info-window adapter for the markers. GetInfoWindow returns null so the map uses
        /// GetInfoContents inside the default frame, and it raises OnSelect each time a window is
        /// requested, which serves as the marker-selection signal.
        /// </summary>
        public class CustomMapView : Java.Lang.Object, GoogleMap.IInfoWindowAdapter
        {
            public delegate void EventOnSelect(Marker marker);
            public event EventOnSelect OnSelect;
            public Guid TerminalId { get; set; }


            public Android.Views.View GetInfoContents(Marker p0)
            {
                // Uses the application context, since the adapter holds no reference to the
                // activity.
                var context = Application.Context;

                var info = new LinearLayout(context);
                info.Orientation = Orientation.Vertical;
                info.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                info.RequestLayout();

                var title = new TextView(context);
                title.SetTextColor(Android.Graphics.Color.Black);
                title.Gravity = GravityFlags.Center;
                Util.SetTextFontBold(title);
                title.Text = p0.Title;

                var snippet = new TextView(context);
                snippet.SetTextColor(Android.Graphics.Color.Gray);
                // The \r\n in the snippet puts the address and the opening hours on separate
                // lines.
                snippet.Text = p0.Snippet;
                snippet.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
                snippet.RequestLayout();

                info.AddView(title);
                info.AddView(snippet);
                return info;
            }

            public Android.Views.View GetInfoWindow(Marker p0)
            {
                OnSelect?.Invoke(p0);

                return null;
            }
        }
    }
}
