/*
 * Lets the user pick a delivery address in one of three ways: from a saved list, from the point
 * under the center of a Google map (resolved to an address by the server), or by typing it into a
 * manual form. OnCreate binds the views and decides whether maps are usable, which also renumbers
 * the pages. It then starts the location listener and requests the map. The async OnCreateView
 * loads cities, builds the draft address, chooses the start page and loads streets. On every path
 * the chosen address can be checked by ConfirmAddressAsync, which sends a test delivery order per
 * department, before SelectAddress returns it as JSON in the result intent and closes the form.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Text;
using Android.Locations;
using System.Linq;

using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Runtime;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Java.Interop;
using Newtonsoft.Json;
using Application = AndroidX.Core.App.ActivityCompat;
using ContentPermission = Android.Content.PM.Permission;
using Android.Gms.Common;
using System.Threading;

namespace DeliveryMobile
{
    /// <summary>
    /// Portrait-only activity. The caller passes the confirmation and animation flags as intent
    /// extras and gets the chosen address back through SetResult.
    /// </summary>
    [Activity(Label = "Адреса", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AddressListForm : Activity, IOnMapReadyCallback
    {
        /// <summary>
        /// PAGE_LIST is fixed at 0. PAGE_MAP and PAGE_NEW are mutable because OnCreate shifts them
        /// when maps are unavailable: PAGE_NEW becomes 1 and PAGE_MAP becomes -1.
        /// </summary>
        private const int PAGE_LIST = 0;
        private int PAGE_MAP = 1;
        private int PAGE_NEW = 2;
        
        /// <summary>
        /// Assigned at the end of OnCreate. OnResume checks it before it forwards the last known
        /// location.
        /// </summary>
        public static AddressListForm self = null;

        /// <summary>
        /// Assigned in OnMapReady and null until the map fragment delivers the map, so every map
        /// operation checks it first.
        /// </summary>
        Android.Gms.Maps.GoogleMap mapView = null;

        Button btnBack;
        ToggleButton btnList;
        ToggleButton btnMaps;
        ToggleButton btnNew;

        RelativeLayout vBusy;
        ImageView pbBusy;
        
        LinearLayout vLocationSettings;
        TextView lblLocationSettings;
        Button btnLocationSettings;

        RelativeLayout vList;
        ListView lvAddress;
        TextView lblEmptyList;
        
        RelativeLayout vMaps;
        ImageView imgCitySelect;
        Button btnSelect;
        
        LinearLayout vNew;
        ScrollView svNew;
        RelativeLayout btnCity;
        RelativeLayout btnStreet;
        LinearLayout vStreet;
        LinearLayout vHome;
        LinearLayout vHousing;
        LinearLayout vAppartment;
        LinearLayout vEntrance;
        LinearLayout vFloor;
        LinearLayout vDoorphone;
        TextView lblCity;
        TextView lblCityCaption;
        TextView lblCityDetail;
        TextView lblStreet;
        TextView lblStreetCaption;
        TextView lblStreetDetail;
        TextView lblAddressCaption;
        TextView lblHome;
        TextView lblHousing;
        TextView lblAppartment;
        TextView lblEntrance;
        TextView lblFloor;
        TextView lblDoorphone;
        TextView lblCommentCaption;
        EditText eHome;
        EditText eHousing;
        EditText eAppartment;
        EditText eEntrance;
        EditText eFloor;
        EditText eDoorphone;
        EditText eComment;
        Button btnSave;

        /// <summary>
        /// Taken from the intent. It selects the slide-to-bottom exit animation in both
        /// OnBackPressed and CloseForm.
        /// </summary>
        bool isAnimateFromDown = false;
        /// <summary>
        /// Re-entry guard for list taps. It is cleared right away when confirmation fails, or one
        /// second after a tap has been handled.
        /// </summary>
        bool clickItem = false;

        ConfigExternal configExternal = null;

        List<Address> addressList = null;
        /// <summary>
        /// Draft address edited on the New page. It is created in OnCreateView after cities load,
        /// changed by the city and street pickers, and replaced when an address found from the map
        /// is accepted.
        /// </summary>
        Address newAddress = null;

        CustomLocationManager locationManager = null;
        /// <summary>
        /// Index of the visible panel, compared with 0, PAGE_MAP and PAGE_NEW, whose values depend
        /// on map availability.
        /// </summary>
        int currentPage = 0;

        private const float DEFAULT_MAP_ZOOM = 17.0f;
        /// <summary>
        /// Map zoom restored from shared preferences. A stored value below 3 (for example 0 on the
        /// first launch) falls back to 17.
        /// </summary>
        float repairZoom;

        /// <summary>
        /// True only when config allows maps and Google Play Services are available. When false,
        /// the map tab is removed.
        /// </summary>
        bool isMapsAvailable = false;
        /// <summary>
        /// Set by the first OnMapReady call. MapsCameraInit does nothing until it is true.
        /// </summary>
        bool isMapsReady = false;
        bool isMapsCamInit = false;
        /// <summary>
        /// Taken from the intent. When true, every selection path calls ConfirmAddressAsync and
        /// stops if it returns null.
        /// </summary>
        bool isConfirmNeed = false;

        List<Street> streetList = null;
        List<City> cityList = null;
        /// <summary>
        /// Token source for the pending order-check request. ConfirmAddressAsync cancels any
        /// previous source before it starts a new request and clears it afterwards.
        /// </summary>
        CancellationTokenSource ctSource = null;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.AddressForm);
            // With a light status bar colour, API levels above 23 get the light-status-bar flag.
            // Older levels get a darkened bar colour instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Android.OS.Build.VERSION.SdkInt > 23)
                {
                    this.Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    this.Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }
            Util.UtilContext = this;

            configExternal = AppConfig.External;

            // The two extras default to false when the caller omits them.
            isConfirmNeed = Intent.GetBooleanExtra("paramInIsConfirmNeed", false);
            isAnimateFromDown = Intent.GetBooleanExtra("paramInAnimateSlideFromDown", false);

            btnBack = FindViewById<Button>(Resource.Id.btnBack);

            vBusy = FindViewById<RelativeLayout>(Resource.Id.vBusy);
            pbBusy = FindViewById<ImageView>(Resource.Id.pbBusy);

            vLocationSettings = FindViewById<LinearLayout>(Resource.Id.vLocationSettings);
            lblLocationSettings = FindViewById<TextView>(Resource.Id.lblLocationSettings);
            btnLocationSettings = FindViewById<Button>(Resource.Id.btnLocationSettings);

            btnList = FindViewById<ToggleButton>(Resource.Id.btnList);
            btnMaps = FindViewById<ToggleButton>(Resource.Id.btnMaps);
            btnNew = FindViewById<ToggleButton>(Resource.Id.btnNew);

            vList = FindViewById<RelativeLayout>(Resource.Id.vList);
            lvAddress = FindViewById<ListView>(Resource.Id.lvAddress);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);

            vMaps = FindViewById<RelativeLayout>(Resource.Id.vMaps);
            btnSelect = FindViewById<Button>(Resource.Id.btnSelect);

            vNew = FindViewById<LinearLayout>(Resource.Id.vNew);
            svNew = FindViewById<ScrollView>(Resource.Id.svNew);

            var svNewContent = FindViewById<LinearLayout>(Resource.Id.svNewContent);
            lblCityCaption = FindViewById<TextView>(Resource.Id.lblCityCaption);
            lblCity = FindViewById<TextView>(Resource.Id.lblCity);
            lblCityDetail = FindViewById<TextView>(Resource.Id.lblCityDetail);
            imgCitySelect = FindViewById<ImageView>(Resource.Id.imgCitySelect);
            btnCity = FindViewById<RelativeLayout>(Resource.Id.btnCity);
            vStreet = FindViewById<LinearLayout>(Resource.Id.vStreet);
            lblStreetCaption = FindViewById<TextView>(Resource.Id.lblStreetCaption);
            lblStreet = FindViewById<TextView>(Resource.Id.lblStreet);
            lblStreetDetail = FindViewById<TextView>(Resource.Id.lblStreetDetail);
            btnStreet = FindViewById<RelativeLayout>(Resource.Id.btnStreet);
            lblAddressCaption = FindViewById<TextView>(Resource.Id.lblAddressCaption);
            vHome = FindViewById<LinearLayout>(Resource.Id.vHome);
            lblHome = FindViewById<TextView>(Resource.Id.lblHome);
            eHome = FindViewById<EditText>(Resource.Id.eHome);
            vHousing = FindViewById<LinearLayout>(Resource.Id.vHousing);
            lblHousing = FindViewById<TextView>(Resource.Id.lblHousing);
            eHousing = FindViewById<EditText>(Resource.Id.eHousing);
            vAppartment = FindViewById<LinearLayout>(Resource.Id.vAppartment);
            lblAppartment = FindViewById<TextView>(Resource.Id.lblAppartment);
            eAppartment = FindViewById<EditText>(Resource.Id.eAppartment);
            vEntrance = FindViewById<LinearLayout>(Resource.Id.vEntrance);
            lblEntrance = FindViewById<TextView>(Resource.Id.lblEntrance);
            eEntrance = FindViewById<EditText>(Resource.Id.eEntrance);
            vFloor = FindViewById<LinearLayout>(Resource.Id.vFloor);
            lblFloor = FindViewById<TextView>(Resource.Id.lblFloor);
            eFloor = FindViewById<EditText>(Resource.Id.eFloor);
            vDoorphone = FindViewById<LinearLayout>(Resource.Id.vDoorphone);
            lblDoorphone = FindViewById<TextView>(Resource.Id.lblDoorphone);
            eDoorphone = FindViewById<EditText>(Resource.Id.eDoorphone);
            lblCommentCaption = FindViewById<TextView>(Resource.Id.lblCommentCaption);
            eComment = FindViewById<EditText>(Resource.Id.eComment);
            btnSave = FindViewById<Button>(Resource.Id.btnSave);

            Util.SetTextFont(new TextView[] { lblLocationSettings, btnLocationSettings, btnSelect });
            Util.SetTextFont(new TextView[] { btnList, btnMaps, btnNew });
            Util.SetTextFont(AppConfig.FieldCaptionTextBold, new TextView[] { lblCityCaption, lblStreetCaption, lblAddressCaption, lblCommentCaption });
            Util.SetTextFont(new TextView[] { lblCityDetail, lblStreet, lblStreetDetail
                , lblHome, eHome, lblHousing, eHousing, lblAppartment, lblEntrance, eEntrance, lblFloor, eFloor, lblDoorphone, eDoorphone
                , eComment, btnSave });

            Util.SetTextFontBold(new TextView[] { lblCity });

            pbBusy.SetColor(AppColor.FormTextListView);
            if (AppConfig.CaptionImageBG)
            {
                FindViewById<ImageView>(Resource.Id.imgImage).Visibility = ViewStates.Visible;
            }

            btnBack.Text = UtilShared.ToUpper("Адреса", AppConfig.CaptionTextUpper);

            // Tapping empty space in the form hides the keyboard and removes focus from the
            // focused field.
            svNewContent.Click += new EventHandler(delegate (Object sender, EventArgs e)
            {
                Util.HideKeyboard(this);
                svNewContent.FindFocus()?.ClearFocus();
            });
            btnBack.Click += new EventHandler(delegate (Object sender, EventArgs e)
            {
                CloseForm();
            });
            // Opens this app's system details page so the user can change its location permission.
            btnLocationSettings.Click += new EventHandler(delegate (Object sender, EventArgs e)
            {
                Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings);
                intent.AddCategory(Intent.CategoryDefault);
                intent.SetData(Android.Net.Uri.Parse("package:" + this.PackageName));
                this.StartActivity(intent);
            });

            btnList.SetText("Список");
            btnMaps.SetText("Карта");
            btnNew.SetText("Новый");
            btnList.Click += new EventHandler(btnList_Click);
            btnMaps.Click += new EventHandler(btnMaps_Click);
            btnNew.Click += new EventHandler(btnNew_Click);

            lvAddress.ItemClick += new EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
            lvAddress.ItemLongClick += new EventHandler<AdapterView.ItemLongClickEventArgs>(listView_ItemLongClick);

            this.isMapsReady = false;
            this.isMapsCamInit = false;
            this.isMapsAvailable = (!configExternal.AddressOnMapDisable && Util.CheckGooglePlayServiceAvailability(this));
            if (this.isMapsAvailable)
            {
                // Requests both location permissions, with request code 1, if either one is
                // missing. The request is asynchronous, and the location manager below is created
                // without waiting for its outcome.
                if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessFineLocation) != (int)ContentPermission.Granted ||
                    ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.AccessCoarseLocation) != (int)ContentPermission.Granted)
                {
                    ActivityCompat.RequestPermissions(this, new String[]{
                        Android.Manifest.Permission.AccessFineLocation,
                        Android.Manifest.Permission.AccessCoarseLocation
                    }, 1);
                }

                repairZoom = (float)Util.GetSharedDouble("addressListMapsCameraPositionZoom");
                if (repairZoom < 3) repairZoom = DEFAULT_MAP_ZOOM;

                this.locationManager = new CustomLocationManager(this);
                // The listener is started here, stopped in OnPause and restarted in OnResume. The
                // map's location button also restarts it after a pan gesture has stopped it.
                this.locationManager?.StartListener();

                ((MapFragment)FragmentManager.FindFragmentById(Resource.Id.vMapView)).GetMapAsync(this);

                // Resolves the map point under the center of the map panel. For a 1080x1600 panel
                // the pixel (540, 800) is converted to latitude and longitude and passed to
                // GetAddressByLocation.
                btnSelect.Click += new EventHandler(async delegate (Object sender, EventArgs e)
                {
                    if (this.mapView == null) return;

                    var centerPoint = this.mapView.Projection.FromScreenLocation(new Point(vMaps.Width / 2, vMaps.Height / 2));
                    await GetAddressByLocation(new LocationInfo()
                    {
                        Longitude = centerPoint.Longitude,
                        Latitude = centerPoint.Latitude
                    });
                });
            }
            else
            {
                // Without maps the tab and the panel are hidden and the indices shift: New becomes
                // page 1 and PAGE_MAP becomes -1. After this, page 1 means the New form.
                btnMaps.SetHidden(true);
                vMaps.SetHidden(true);

                this.PAGE_NEW = this.PAGE_MAP;
                this.PAGE_MAP = -1;
            }

            // City picker. It preselects the current city's position, or -1 when
            // AppSettings.CityId is not in cityList. cityList is filled asynchronously in
            // OnCreateView and used here as loaded.
            btnCity.Click += new EventHandler(delegate (Object sender, EventArgs e)
            {
                int cityIndex = cityList.FindIndex(x => x.Id == AppSettings.CityId);

                PopupMenuListDialog dlgMenu = new PopupMenuListDialog(
                    "Выберите город",
                    cityList.Select(x => x.Alias).ToList(), cityIndex);
                dlgMenu.OnButtonClick += new PopupMenuListDialog.eOnButtonClick(async (int index) =>
                {
                    // Choosing the city that is already current changes nothing. Otherwise the
                    // app-wide city setting, the city label and the filtered address list are
                    // updated before streets are reloaded.
                    if (AppSettings.CityId != cityList[index].Id)
                    {
                        newAddress.CityId = cityList[index].Id;
                        newAddress.City = cityList[index].Name;
                        newAddress.CityAlias = cityList[index].Alias;

                        AppSettings.UpdateCity((Guid)newAddress.CityId, newAddress.City, newAddress.CityAlias);
                        UpdateCity(newAddress.CityAlias);
                        UpdateAddressList();

                        streetList = await DatabaseHelper.GetStreetListByCityAsync((Guid)newAddress.CityId);
                        // A city with exactly one street gets that street filled in automatically,
                        // and the street row is hidden if config says so. Otherwise the street
                        // labels return to the "not selected" state.
                        if (streetList != null && streetList.Count == 1)
                        {
                            newAddress.StreetId = streetList.First().Id;
                            newAddress.Street = streetList.First().Name;
                            this.UpdateStreet((Guid)newAddress.StreetId, newAddress.Street);

                            if (AppConfig.AddressStreetHidden) vStreet.SetHidden(true);
                            else SetFocusHome();
                        }
                        else
                        {
                            this.UpdateStreet();
                        }
                    }
                });
                dlgMenu.Show(this);
            });
            btnStreet.Click += new EventHandler(delegate (Object sender, EventArgs e)
            {
                // StreetListForm is started with request code 0. Its choice comes back in
                // OnActivityResult.
                StartActivityForResult(new Intent(this, typeof(StreetListForm)), 0);
                OverridePendingTransition(Resource.Animation.slide_from_bottom, Resource.Animation.window_no_anim);
            });
            btnSave.Click += new EventHandler(btnSave_Click);

            eComment.SetVisible(!AppConfig.AddressCommentHidden);
            // The comment caption follows the visibility of the comment field.
            lblCommentCaption.SetVisible(eComment.IsVisible());

            // When a house-detail field gains focus, the form scrolls so that the field's row (its
            // parent LinearLayout) sits 10 px below the top of the view. The comment field uses
            // its own Top instead.
            eHome.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown((((ss as TextView)?.Parent as LinearLayout)?.Top ?? 0) - 10); });
            eHousing.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown((((ss as TextView)?.Parent as LinearLayout)?.Top ?? 0) - 10); });
            eAppartment.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown((((ss as TextView)?.Parent as LinearLayout)?.Top ?? 0) - 10); });
            eFloor.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown((((ss as TextView)?.Parent as LinearLayout)?.Top ?? 0) - 10); });
            eEntrance.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown((((ss as TextView)?.Parent as LinearLayout)?.Top ?? 0) - 10); });
            eDoorphone.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown((((ss as TextView)?.Parent as LinearLayout)?.Top ?? 0) - 10); });
            eComment.FocusChange += new EventHandler<View.FocusChangeEventArgs>((ss, ee) => { if (ee.HasFocus) ScrollGoDown(((ss as TextView)?.Top ?? 0) - 10); });

            // OnCreateView is async void, so this call returns at its first await. Cities and
            // streets are still loading when self is assigned.
            this.OnCreateView();

            self = this;
        }

        /// <summary>
        /// Runs its setup only once, guarded by isMapsReady. It turns on zoom, compass and
        /// my-location controls, hides the map toolbar, and wires the camera and location events.
        /// </summary>
        public void OnMapReady(GoogleMap mapView)
        {
            if (this.isMapsReady)
            {
                return;
            }
            this.isMapsReady = true;

            this.mapView = mapView;
            this.mapView.MapType = GoogleMap.MapTypeNormal;
            this.mapView.UiSettings.ZoomControlsEnabled = true;
            this.mapView.UiSettings.CompassEnabled = true;
            this.mapView.UiSettings.MyLocationButtonEnabled = true;
            this.mapView.UiSettings.MapToolbarEnabled = false;

            // The my-location button restarts a stopped listener and centers on the last known fix
            // at zoom 17. It does nothing when no fix exists yet.
            this.mapView.MyLocationButtonClick += new EventHandler<GoogleMap.MyLocationButtonClickEventArgs>(delegate (Object sender, GoogleMap.MyLocationButtonClickEventArgs e)
            {
                if (this.locationManager == null) return;
                if (!this.locationManager.IsListener) this.locationManager.StartListener();

                var location = this.locationManager?.GetLastKnownLocation;
                if (location != null)
                {
                    MoveLocation(location.Latitude, location.Longitude, DEFAULT_MAP_ZOOM);
                }
            });
            // A camera move started by a user gesture stops the listener. Otherwise each
            // LocationChanged call would move the map back to the device position.
            this.mapView.CameraMoveStarted += new EventHandler<GoogleMap.CameraMoveStartedEventArgs>(delegate (Object sender, GoogleMap.CameraMoveStartedEventArgs e)
            {
                if (this.locationManager != null && this.locationManager.IsListener && e.Reason == GoogleMap.OnCameraMoveStartedListener.ReasonGesture)
                {
                    this.locationManager.StopListener();
                }
            });

            // Places the camera once, using the device fix or the organization location.
            if (!isMapsCamInit) MapsCameraInit();
        }

        /// <summary>
        /// Setter only. It works only when both the map and the location manager exist. Any
        /// exception from enabling the my-location layer is swallowed.
        /// </summary>
        private bool MyLocationButtonVisible
        {
            set
            {
                if (this.mapView != null && this.locationManager != null)
                {
                    try
                    {
                        this.mapView.MyLocationEnabled = value;
                    }
                    catch { }
                }
            }
        }
        /// <summary>
        /// Zoom precedence is the explicit argument, then the current camera zoom, then repairZoom.
        /// Tilt is reset to 0 and the camera jumps without animation.
        /// </summary>
        private void MoveLocation(double latitude, double longitude, float? zoom = null)
        {
            if (this.mapView == null) return;

            this.mapView.MoveCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition.Builder()
                .Target(new LatLng(latitude, longitude))
                .Zoom(zoom ?? this.mapView?.CameraPosition?.Zoom ?? this.repairZoom)
                .Tilt(0).Build()));
        }

        /// <summary>
        /// Список адресов
        /// </summary>
        public void UpdateAddressList()
        {
            // Clearing the adapter first means an empty stored list leaves no stale rows on
            // screen.
            lvAddress.Adapter = null;
            addressList = DatabaseHelper.GetAddressList(true);
            if (addressList.Count > 0)
            {
                lvAddress.Adapter = new AddressListAdapter(this,
                    addressList.Where(a => this.cityList != null &&
                    (a.CityId.HasValue && (this.cityList.Select(c => c.Id).Contains(a.CityId.Value) || this.cityList.Select(c => c.Name).Contains(a.City)))).ToList());
            }
            // The empty-list label shows when there is no adapter or when the city filter left no
            // rows.
            lblEmptyList.SetVisible(lvAddress.Adapter == null || lvAddress.Adapter.Count == 0);
        }

        /// <summary>
        /// Each tab handler follows the same pattern: store the page index, check only its own
        /// toggle, bold its label, and let rbSwitcher_Change show the matching panel.
        /// </summary>
        private void btnList_Click(Object sender, EventArgs e)
        {
            this.currentPage = 0;

            btnList.Checked = true;
            btnMaps.Checked = false;
            btnNew.Checked = false;

            Util.SetTextFont(true, new TextView[] { btnList });
            Util.SetTextFont(false, new TextView[] { btnMaps, btnNew });

            this.rbSwitcher_Change(this.currentPage);
        }

        private void btnMaps_Click(Object sender, EventArgs e)
        {
            this.currentPage = this.PAGE_MAP;

            btnMaps.Checked = true;
            btnList.Checked = false;
            btnNew.Checked = false;

            Util.SetTextFont(true, new TextView[] { btnMaps });
            Util.SetTextFont(false, new TextView[] { btnList, btnNew });

            this.rbSwitcher_Change(this.currentPage);
        }

        private void btnNew_Click(Object sender, EventArgs e)
        {
            this.currentPage = this.PAGE_NEW;

            btnNew.Checked = true;
            btnList.Checked = false;
            btnMaps.Checked = false;

            Util.SetTextFont(true, new TextView[] { btnNew });
            Util.SetTextFont(false, new TextView[] { btnList, btnMaps });

            this.rbSwitcher_Change(this.currentPage);
        }

        /// <summary>
        /// Async void item handler. The clickItem flag blocks a second tap while confirmation is
        /// pending. The position indexes the adapter's filtered list, not addressList.
        /// </summary>
        private async void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (clickItem) return;
            clickItem = true;

            try
            {
                var address = ((AddressListAdapter)lvAddress.Adapter)[e.Position];
                List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList = null;
                if (isConfirmNeed)
                {
                    // A null result means the address is refused. The flag is cleared at once and
                    // the form stays open, although the finally block still schedules its delayed
                    // reset.
                    terminalByDepartmentList = await ConfirmAddressAsync(address);
                    if (terminalByDepartmentList == null)
                    {
                        clickItem = false;
                        return;
                    }
                }
                
                SelectAddress(address, terminalByDepartmentList);
            }
            finally
            {
                // Clears the guard one second later on the continuation's thread, which blocks
                // taps made right after selecting.
                await Task.Delay(1000).ContinueWith(t => { clickItem = false; });
            }
        }
        /// <summary>
        /// Returns the address to the caller and finishes the form. The address is JSON-serialized
        /// under "paramAddress", and the terminal list is added only when confirmation produced
        /// one. A null address returns immediately and leaves the form open.
        /// </summary>
        private void SelectAddress(Address address, List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList = null)
        {
            if (address == null)
            {
                return;
            }

            var resultIntent = new Intent();
            // Marks which form produced the result for the receiving activity.
            resultIntent.PutExtra("ResultFromActivity", "AddressList");
            resultIntent.PutExtra("paramAddress", JsonConvert.SerializeObject(address));
            if (terminalByDepartmentList != null)
            {
                resultIntent.PutExtra("paramTerminalByDepartmentList", UtilShared.Serialized(terminalByDepartmentList));
            }

            SetResult(Result.Ok, resultIntent);
            CloseForm();
        }

        /// <summary>
        /// Long-pressing a row opens a delete dialog titled with the address name. The LocalId is
        /// read through the adapter and then looked up in the full addressList.
        /// </summary>
        private void listView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            if (this.addressList == null || this.addressList.Count == 0)
            {
                return;
            }

            var localId = ((AddressListAdapter)lvAddress.Adapter)[e.Position].LocalId;

            var dlgMenu = new PopupMenuDialog(this.addressList.Find(x => x.LocalId == localId).Name, "Удалить все");
            dlgMenu.OnRemove += new PopupMenuDialog.eOnRemove(() =>
                    {
                        // Removes every stored entry with that LocalId, saves the list and
                        // rebuilds the filtered view.
                        this.addressList.RemoveAll(x => x.LocalId == localId);
                        DatabaseHelper.SaveAddressList(this.addressList);
                        this.UpdateAddressList();
                    });
            dlgMenu.Cancelable = false;
            dlgMenu.Show(this);
        }

        /// <summary>
        /// Any OK result is treated as a street choice, because StreetListForm is the only activity
        /// started for a result here.
        /// </summary>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if ((int)resultCode == (int)Result.Ok)
            {
                // A missing street id becomes the empty Guid string, which parses to Guid.Empty,
                // so the return below ignores the result.
                Guid id = new Guid(data.GetStringExtra("paramStreetId") ?? Guid.Empty.ToString());
                string name = data.GetStringExtra("paramStreetName");

                if (id == Guid.Empty) return;

                newAddress.StreetId = id;
                newAddress.Street = name;
                this.UpdateStreet((Guid)newAddress.StreetId, newAddress.Street);

                // After a street is chosen, the keyboard opens on the house field, but only if
                // that field is visible and still empty.
                if (vHome.IsVisible() && UtilShared.IsNull(eHome.Text))
                    SetFocusHome();
            }
        }

        /// <summary>
        /// Does nothing when config hides the house field. Otherwise it opens the keyboard on eHome
        /// from the UI thread, because callers may run after an await.
        /// </summary>
        private void SetFocusHome()
        {
            if (!AppConfig.AddressHomeHidden)
            {
                this.RunOnUiThread(() => { Util.ShowKeyboard(eHome); });
            }
        }
        /// <summary>
        /// Waits 300 ms before smooth-scrolling the form to the given vertical offset.
        /// </summary>
        private void ScrollGoDown(int top)
        {
            this.svNew.PostDelayed(() =>
            {
                this.svNew.SmoothScrollTo(0, top);
            }, 300);
        }

        /// <summary>
        /// Busy overlay with spinner, shown around loading and network calls. Callers pair ShowBusy
        /// with HideBusy in finally blocks.
        /// </summary>
        private void ShowBusy()
        {
            pbBusy.StartProgressBar();
            vBusy.SetVisible();
        }

        private void HideBusy()
        {
            vBusy.SetHidden();
            pbBusy.StopProgressBar();
        }

        /// <summary>
        /// Restarts location updates, enables the my-location layer and pushes the last known fix
        /// through LocationChanged. That refreshes the settings banner and re-centers the map.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (this.locationManager != null)
            {
                this.locationManager.StartListener();
                this.MyLocationButtonVisible = true;

                if (self != null) LocationChanged(this.locationManager.GetLastKnownLocation);
            }
        }

        /// <summary>
        /// Stops location updates while the form is not in the foreground.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();

            if (this.locationManager != null)
            {
                this.locationManager.StopListener();
            }
        }

        /// <summary>
        /// Disposes the location manager. When maps are in use and the camera exists, it saves the
        /// zoom and the current center point to shared preferences. The zoom is read back in
        /// OnCreate as repairZoom.
        /// </summary>
        protected override void OnDestroy()
        {
            if (this.locationManager != null)
            {
                this.locationManager.Dispose();
                this.locationManager = null;
            }

            if (this.isMapsAvailable)
            {
                if (this.mapView?.CameraPosition != null)
                {
                    Util.SetSharedValue("addressListMapsCameraPositionZoom", this.mapView.CameraPosition.Zoom);
                    // Stores the map point under the panel center, computed the same way as the
                    // Select button does.
                    var currectPoint = this.mapView.Projection.FromScreenLocation(new Point(vMaps.Width / 2, vMaps.Height / 2));

                    var location = new LocationInfo()
                    {
                        Longitude = currectPoint.Longitude,
                        Latitude = currectPoint.Latitude
                    };
                    Util.SetSharedValue("addressListMapsLastLocation", UtilShared.Serialized(location));
                }
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Hardware back and CloseForm use the same exit animation, picked by isAnimateFromDown.
        /// </summary>
        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(0, isAnimateFromDown ? Resource.Animation.slide_to_bottom : Resource.Animation.window_exit);
        }
        /// <summary>
        /// Used by the back button and by SelectAddress. The exit animation is applied right after
        /// Finish.
        /// </summary>
        private void CloseForm()
        {
            this.Finish();
            OverridePendingTransition(0, isAnimateFromDown ? Resource.Animation.slide_to_bottom : Resource.Animation.window_exit);
        }

        /// <summary>
        /// Async void setup that continues after OnCreate returns. It sets texts and field
        /// visibility, shows the busy overlay, waits for the city list, builds the draft from the
        /// app's current city, fills the list, chooses the start page, hooks location events and
        /// loads streets.
        /// </summary>
        private async void OnCreateView()
        {
            Util.SetTextFont(AppConfig.CaptionTextFont, AppConfig.FontSizeFormTitle, AppConfig.CaptionTextBold, new TextView[] { btnBack });
            btnBack.SetText(UtilShared.ToUpper("Адреса", AppConfig.CaptionTextUpper));

            lblEmptyList.SetText("Список адресов пуст");

            Util.SetTextColor(!Util.IsTransparent(AppColor.ListViewBottomPanelText) ? AppColor.ListViewBottomPanelText : AppColor.FormTextListView, lblLocationSettings);
            lblLocationSettings.SetText("Для определения своих координат, необходимо включить определение местоположения");
            btnLocationSettings.SetText("Включить".ToUpper());

            btnSelect.SetText("Выбрать");

            lblCityCaption.SetText(UtilShared.ToUpper("Населенный пункт", AppConfig.FieldCaptionTextUpper));
            lblCityDetail.SetText("Нажмите для смены населенного пункта");

            lblAddressCaption.SetText(UtilShared.ToUpper("Адрес", AppConfig.FieldCaptionTextUpper));

            lblHome.SetText("*Дом");
            eHome.SetHint("Введите текст...");
            lblHousing.SetText("Корпус");
            eHousing.SetHint("Введите текст...");

            lblAppartment.SetText("Кв./Офис");
            eAppartment.SetHint("Введите текст...");
            lblEntrance.SetText("Подъезд");
            eEntrance.SetHint("Введите текст...");
            lblFloor.SetText("Этаж");
            eFloor.SetHint("Введите текст...");
            lblDoorphone.SetText("Домофон");
            eDoorphone.SetHint("Введите текст...");

            lblCommentCaption.SetText(UtilShared.ToUpper("Дополнительная информация", AppConfig.FieldCaptionTextUpper));
            eComment.SetHint("Введите текст...");
            btnSave.SetText("Сохранить".ToUpper());

            Util.SetTextFont(AppConfig.FontSizeButtonListCell, new TextView[] { lblLocationSettings });
            Util.SetTextFont(AppConfig.FontSizeButtonListCell, new TextView[] { btnLocationSettings });

            ShowBusy();

            vHome.SetVisible(!AppConfig.AddressHomeHidden);
            // When config hides the house field, it is preset to "1" so the required-house check
            // in btnSave_Click still passes.
            eHome.SetText(AppConfig.AddressHomeHidden ? 1.ToString() : string.Empty);
            vHousing.SetVisible(!AppConfig.AddressHousingHidden);
            eHousing.SetText(string.Empty);
            vEntrance.SetVisible(!AppConfig.AddressEntranceHidden);
            eEntrance.SetText(string.Empty);
            vFloor.SetVisible(!AppConfig.AddressFloorHidden);
            eFloor.SetText(string.Empty);
            vAppartment.SetVisible(!AppConfig.AddressAppartmentHidden);
            eAppartment.SetText(string.Empty);
            vDoorphone.SetVisible(!AppConfig.AddressDoorphoneHidden);
            eDoorphone.SetText(string.Empty);

            lblAddressCaption.SetHidden();

            // UpdateAddressList below filters by cityList, so the list is only filled after this
            // await.
            cityList = await DatabaseHelper.GetCityListAsync(AppSettings.Region);

            newAddress = new Address()
            {
                CityId = AppSettings.CityId,
                City = AppSettings.CityName,
                CityAlias = AppSettings.CityAlias
            };
            this.UpdateCity(newAddress.CityAlias);

            this.UpdateAddressList();

            // Start page rules: Auto prefers the map, then the list if saved addresses exist, then
            // New. Maps falls back to New. For example, with maps disabled and three saved
            // addresses, Auto opens the list at page 0.
            switch (configExternal.AddressListFormPageDefault)
            {
                case ConfigExternal.AddressListFormPageDefaultType.Auto:
                    if (this.isMapsAvailable)
                    {
                        this.currentPage = this.PAGE_MAP;
                    }
                    else if (this.addressList != null && this.addressList.Count > 0)
                    {
                        this.currentPage = 0;
                    }
                    else
                    {
                        this.currentPage = this.PAGE_NEW;
                    }
                    break;
                case ConfigExternal.AddressListFormPageDefaultType.List:
                    this.currentPage = 0;
                    break;
                case ConfigExternal.AddressListFormPageDefaultType.Maps:
                    if (this.isMapsAvailable)
                    {
                        this.currentPage = this.PAGE_MAP;
                    }
                    else
                    {
                        this.currentPage = this.PAGE_NEW;
                    }
                    break;
                case ConfigExternal.AddressListFormPageDefaultType.New:
                    this.currentPage = this.PAGE_NEW;
                    break;
            }
            this.ChangeSwitcher(this.currentPage);

            if (locationManager != null)
            {
                // Removing the handler before adding it keeps a single subscription even if this
                // runs again.
                locationManager.LocationChanged -= new CustomLocationManager.EventOnLocationChanged(LocationChanged);
                locationManager.LocationChanged += new CustomLocationManager.EventOnLocationChanged(LocationChanged);
            }

            streetList = await DatabaseHelper.GetStreetListByCityAsync(AppSettings.CityId);
            // Same single-street shortcut as the city picker. The house field gets focus only when
            // the New page is the one showing.
            if (streetList != null && streetList.Count == 1)
            {
                if (AppConfig.AddressStreetHidden) vStreet.SetHidden(true);

                newAddress.StreetId = streetList.First().Id;
                newAddress.Street = streetList.First().Name;
                this.UpdateStreet((Guid)newAddress.StreetId, newAddress.Street);

                if (this.currentPage == this.PAGE_NEW && vHome.IsVisible() && UtilShared.IsNull(eHome.Text))
                    SetFocusHome();
            }
            else
            {
                this.UpdateStreet();
            }
            HideBusy();
        }

        /// <summary>
        /// The city button, its hint and its arrow are active only when several cities are
        /// configured. The label always shows the alias.
        /// </summary>
        private void UpdateCity(string cityAlias)
        {
            btnCity.SetEnabled(AppSettings.IsCityMulty);
            lblCityDetail.SetVisible(AppSettings.IsCityMulty);
            imgCitySelect.SetVisible(AppSettings.IsCityMulty);
            lblCity.SetText(cityAlias);
        }
        /// <summary>
        /// When both id and name are missing, it shows the "street not selected" state with
        /// caption, warning colour and hint. Otherwise it changes only the street name and colour,
        /// and the detail text keeps its last value.
        /// </summary>
        private void UpdateStreet(Guid? streetId, string streetName)
        {
            if (streetId == null && UtilShared.IsNull(streetName))
            {
                lblStreetCaption.SetText(UtilShared.ToUpper("Улица", AppConfig.FieldCaptionTextUpper));
                lblStreet.SetText("Улица не выбрана");
                lblStreet.SetTextColor(AppColor.WarningText);
                lblStreetDetail.SetText("Нажмите для выбора улицы");
            }
            else
            {
                lblStreet.SetText(streetName);
                lblStreet.SetTextColor(AppColor.FormText);
            }
        }

        private void UpdateStreet()
        {
            this.UpdateStreet(null, null);
        }

        /// <summary>
        /// Calls the matching tab handler, so the toggles, the fonts and the panel all follow the
        /// index.
        /// </summary>
        private void ChangeSwitcher(int index)
        {
            if (index == 0) this.btnList_Click(this.btnList, null);
            if (index == this.PAGE_MAP) this.btnMaps_Click(btnMaps, null);
            if (index == this.PAGE_NEW) this.btnNew_Click(btnNew, null);
        }

        /// <summary>
        /// Shows one panel and hides the other two. It then shows the location-settings banner when
        /// a location manager exists but reports location as unavailable, and enables the
        /// my-location layer only when that banner is hidden.
        /// </summary>
        private void rbSwitcher_Change(int index)
        {
            if (index == this.PAGE_MAP)
            {
                vMaps.SetVisible();
                vList.SetHidden();
                vNew.SetHidden();
            }
            else if (index == 0)
            {
                vList.SetVisible();
                vMaps.SetHidden();
                vNew.SetHidden();
            }
            else if (index == this.PAGE_NEW)
            {
                vNew.SetVisible();
                vMaps.SetHidden();
                vList.SetHidden();
            }

            vLocationSettings.SetVisible(this.locationManager != null && !this.locationManager.IsAvailable);
            this.MyLocationButtonVisible = !vLocationSettings.IsVisible();
        }

        /// <summary>
        /// Does nothing until the map is ready. It centers on the last device fix if there is one,
        /// otherwise on the organization location, both at repairZoom. With neither, the camera
        /// stays at the map default.
        /// </summary>
        private void MapsCameraInit()
        {
            if (!this.isMapsReady) return;
            this.isMapsCamInit = true;

            if (this.locationManager?.GetLastKnownLocation != null)
            {
                MoveLocation(this.locationManager.GetLastKnownLocation.Latitude, this.locationManager.GetLastKnownLocation.Longitude, repairZoom);
                return;
            }

            var org = DatabaseHelper.GetOrganization();
            if (org.Location != null)
            {
                MoveLocation(org.Location.Latitude, org.Location.Longitude, repairZoom);
            }
        }

        /// <summary>
        /// Called for each location update. It refreshes the banner and the my-location layer, then
        /// re-centers the map on the last fix while keeping the current zoom.
        /// </summary>
        private void LocationChanged(LocationInfo location)
        {
            vLocationSettings.SetVisible(this.locationManager != null && !this.locationManager.IsAvailable);
            this.MyLocationButtonVisible = !vLocationSettings.IsVisible();

            if (this.locationManager?.GetLastKnownLocation != null)
            {
                this.MoveLocation(this.locationManager.GetLastKnownLocation.Latitude, this.locationManager.GetLastKnownLocation.Longitude);
            }
        }
        
        /// <summary>
        /// Shows the failure message. OK switches to the manual entry page, while Cancel leaves the
        /// map showing.
        /// </summary>
        private void ShowGeocodingFail(string message)
        {
            var dlg = new PopupSimpleDialog("Адрес доставки", message, "OK", "Отмена", null);
            dlg.OkClick += new PopupSimpleDialog.eOnOk(delegate ()
            {
                this.ChangeSwitcher(this.PAGE_NEW);
                this.rbSwitcher_Change(this.PAGE_NEW);
            });
            dlg.Show(this);
        }

        /// <summary>
        /// Sends the map point to the server for an address, matches its city and street by exact
        /// name against local data, reuses a saved address when one matches, and asks the user to
        /// accept the result. Failures show a dialog that leads to manual entry.
        /// </summary>
        private async Task GetAddressByLocation(LocationInfo location)
        {
            // Shared with the OK handler below. After the search it holds the saved-address
            // position, or a negative value for a new address, and that decides whether the form
            // is filled or the saved entry is selected.
            int index = -1;
            Guid? newCityId = null;
            Guid? newStreetId = null;
            string newCityAlias = string.Empty;

            Address searchAddress;

            ShowBusy();
            try
            {
                string message = "Мы не смогли распознать ваш адрес. Пожалуйста введите адрес вручную";
                var result = await ApiDeliveryWorker.GetAddressByLocation(location.Longitude, location.Latitude);
                // A null result, a missing address or an error code all count as failure. A
                // non-empty server message replaces the default text.
                if (result?.Address == null || result.ErrorCode == ApiDeliveryWorker.ErrorCode.Error)
                {
                    if (result?.DisplayMessage != null && UtilShared.IsNotNull(result.DisplayMessage))
                    {
                        message = result.DisplayMessage;
                    }
                    ShowGeocodingFail(message);
                    return;
                }

                // Loads the city list here if OnCreateView has not filled it yet.
                if (cityList == null)
                {
                    cityList = await DatabaseHelper.GetCityListAsync(AppSettings.Region);
                }
                index = cityList.FindIndex(x => x.Name == result.Address.City);
                if (index >= 0)
                {
                    newCityId = cityList[index].Id;
                    newCityAlias = cityList[index].Alias;
                }

                // An unknown city or a missing street ends the search. A street name without a
                // local match is still accepted, but StreetId stays unset.
                if (newCityId == null || UtilShared.IsNull(result.Address.Street))
                {
                    ShowGeocodingFail(message);
                    return;
                }

                // This local streetList hides the field of the same name. The field is only
                // reloaded in the OK handler when the city changes.
                var streetList = await DatabaseHelper.GetStreetListByCityAsync((Guid)newCityId);
                index = streetList.FindIndex(x => x.Name == result.Address.Street);
                if (index >= 0)
                {
                    newStreetId = streetList[index].Id;
                }

                // A saved address matches on city id, city name, street, house and housing, with a
                // null housing treated as empty.
                index = addressList.FindIndex(x => x.CityId == newCityId && x.City == result.Address.City && x.Street == result.Address.Street && x.Home == result.Address.Home && (x.Housing ?? string.Empty) == (result.Address.Housing ?? string.Empty));
                if (index < 0)
                {
                    // A new candidate gets a fresh LocalId and the map location. It is not stored
                    // until the user saves it from the form.
                    searchAddress = new Address()
                    {
                        LocalId = Guid.NewGuid(),
                        CityId = newCityId,
                        City = result.Address.City,
                        CityAlias = newCityAlias,
                        Street = result.Address.Street,
                        Home = result.Address.Home,
                        Housing = result.Address.Housing,
                        Location = location
                    };
                    if (newStreetId != null)
                    {
                        searchAddress.StreetId = newStreetId;
                    }
                    searchAddress.InitName(true);
                }
                else
                {
                    searchAddress = addressList[index];
                }
            }
            finally
            {
                HideBusy();
            }

            // Shown only after the busy overlay is hidden. The early returns inside try skip this
            // dialog.
            var dlg = new PopupSimpleDialog("Адрес доставки", searchAddress.Name, "Да", "Нет", null);
            dlg.OkClick += new PopupSimpleDialog.eOnOk(async delegate ()
            {
                this.newAddress = searchAddress;

                // Accepting an address in another city switches the app's city, refreshes the list
                // and reloads that city's streets.
                if (AppSettings.CityId != newCityId)
                {
                    AppSettings.UpdateCity((Guid)newAddress.CityId, newAddress.City, newAddress.CityAlias);
                    UpdateCity(newAddress.CityAlias);
                    UpdateAddressList();

                    streetList = await DatabaseHelper.GetStreetListByCityAsync((Guid)newAddress.CityId);
                }

                // A new address fills the form's street, house and housing and clears floor and
                // doorphone. Apartment, entrance and comment keep their earlier text, and the New
                // page opens.
                if (index < 0)
                {
                    UpdateStreet(newAddress.StreetId, newAddress.Street);
                    eHome.SetText(newAddress.Home);
                    eHousing.SetText(newAddress.Housing);
                    eFloor.SetText(string.Empty);
                    eDoorphone.SetText(string.Empty);
                    this.currentPage = this.PAGE_NEW;
                    this.ChangeSwitcher(this.currentPage);
                }
                else
                {
                    // A saved address is confirmed when required, gets the map location, is saved
                    // unless config disables saving, and is returned to the caller.
                    List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList = null;
                    if (isConfirmNeed)
                    {
                        terminalByDepartmentList = await this.ConfirmAddressAsync(newAddress);
                        if (terminalByDepartmentList == null)
                        {
                            return;
                        }
                    }
                    addressList[index].Location = location;

                    if (!AppConfig.External.SaveAddressDisable)
                    {
                        DatabaseHelper.SaveAddressList(addressList);
                    }
                    SelectAddress(newAddress, terminalByDepartmentList);
                }
            });
            dlg.Show(this);
        }

        /// <summary>
        /// Checks the draft, copies the form fields into it, optionally confirms delivery, stores
        /// it and returns it. A street name and a house number are required, and the first missing
        /// one is shown in a toast.
        /// </summary>
        private async void btnSave_Click(Object sender, EventArgs e)
        {
            string message = string.Empty;

            if (this.newAddress == null || UtilShared.IsNull(this.newAddress.Street))
            {
                message = "Необходимо выбрать улицу";
            }
            else if (string.IsNullOrEmpty(eHome.Text))
            {
                message = "Необходимо ввести № дома";
            }

            if (!string.IsNullOrEmpty(message))
            {
                Util.ToastShow(message, ToastLength.Short, this);
                return;
            }

            // The draft's LocalId is set only when it is missing or empty, so a draft keeps its id
            // if it already has one.
            if (this.newAddress.LocalId == null || this.newAddress.LocalId == Guid.Empty)
            {
                this.newAddress.LocalId = Guid.NewGuid();
            }
            this.newAddress.Home = eHome.Text;
            this.newAddress.Housing = eHousing.Text;
            this.newAddress.Apartment = eAppartment.Text;
            this.newAddress.Entrance = eEntrance.Text;
            this.newAddress.Floor = eFloor.Text;
            this.newAddress.Doorphone = eDoorphone.Text;
            this.newAddress.Comment = eComment.Text;
            // Rebuilds the display name from the updated fields before confirmation and saving.
            this.newAddress.InitName(true);

            Util.HideKeyboard(this);
            List<AppSettings.TerminalByDepartmentType> terminalByDepartmentList = null;
            if (isConfirmNeed)
            {
                terminalByDepartmentList = await this.ConfirmAddressAsync(this.newAddress);
                if (terminalByDepartmentList == null)
                {
                    return;
                }
            }

            // Saving skips duplicates. An entry with the same LocalId is replaced. Otherwise an
            // entry equal by UtilShared.Compare gives its LocalId to the draft and nothing is
            // added. Only a new address is appended.
            if (!AppConfig.External.SaveAddressDisable)
            {
                var indexEdit = this.addressList.FindIndex(x => x.LocalId == this.newAddress.LocalId);
                if (indexEdit >= 0)
                {
                    this.addressList[indexEdit] = this.newAddress;
                }
                else
                {
                    indexEdit = this.addressList.FindIndex(a => UtilShared.Compare(a, this.newAddress));
                    if (indexEdit < 0)
                    {
                        this.addressList.Add(this.newAddress);
                    }
                    else
                    {
                        this.newAddress.LocalId = this.addressList[indexEdit].LocalId;
                    }
                }
                DatabaseHelper.SaveAddressList(this.addressList);
            }

            SelectAddress(this.newAddress, terminalByDepartmentList);
        }

        /// <summary>
        /// Checks whether any department delivers to the address by sending a one-product test
        /// order per department. It returns a department-to-terminal list, or shows a dialog and
        /// returns null, which every caller treats as refusal.
        /// </summary>
        private async Task<List<AppSettings.TerminalByDepartmentType>> ConfirmAddressAsync(Address address)
        {
            var orderRequest = new OrderRequest()
            {
                RequestSource = Enum.GetName(typeof(RequestSourceEnum), RequestSourceEnum.Address),
                Order = new Order()
                {
                    OrderType = OrderType.DeliveryOrder,
                    Address = address,
                    Items = new List<OrderItem>()
                },
                Customer = new Customer()
                {
                    Phone = AppSettings.OwnerPhoneFull,
                    Name = AppSettings.OwnerName,
                    Id = AppSettings.BonusSystem.CustomerId
                }
            };
            // The order phone is copied from the customer phone.
            orderRequest.Order.Phone = orderRequest.Customer.Phone;
            var resultTerminalByDepartmentList = new List<AppSettings.TerminalByDepartmentType>();
            var resultProblem = string.Empty;

            // Departments, terminals and the stop list are loaded before the busy overlay appears.
            var departmentList = DatabaseHelper.GetDepartmentList(AppSettings.Region);
            var terminalList = await DatabaseHelper.GetTerminalListAsync(AppSettings.Region);
            var stopList = DatabaseHelper.GetStopListByTerminal();

            ShowBusy();
            try
            {
                foreach (var department in departmentList)
                {
                    // A terminal with a null DepartmentIdList counts as serving every department.
                    // Departments with no terminals are skipped.
                    var terminalDepartmentList = terminalList?
                        .Where(t => t.DepartmentIdList == null || t.DepartmentIdList.Any(d => d == department.Id))
                        .ToList();
                    if (terminalDepartmentList != null && terminalDepartmentList.Any())
                    {
                        var stopDepartmentList = stopList.Where(s => terminalDepartmentList.Any(t => t.Id == s.TerminalId)).ToList();
                        // Picks the first delivery product with a positive price that is not
                        // banned on, or stop-listed at, any of the department's terminals. A
                        // department with no such product sends no request.
                        var product = (await DatabaseHelper.GetProductListByDepatmentAsync(AppSettings.Region, department.Id, OrderTypeEnum.Delivery))?
                            .Where(p =>
                                p.Price > 0 &&
                                (p.ProhibitedToSaleOn == null ||
                                    !p.ProhibitedToSaleOn.Any(pr => terminalDepartmentList.Any(t => t.Id == pr.TerminalId))
                                ) &&
                                (stopDepartmentList == null ||
                                    !stopDepartmentList.Any(s => s.ProductId == p.Id)
                                )
                            ).FirstOrDefault();
                        if (product != null)
                        {
                            orderRequest.Order.Items.Clear();
                            // Amount 1000 with Sum set to price times 1000. For example, a price
                            // of 250 gives a Sum of 250000.
                            orderRequest.Order.Items.Add(new OrderItem()
                            {
                                Id = product.Id,
                                Amount = 1000,
                                Sum = product.Price * 1000
                            });
                            // The trace data records the department and its candidate terminals
                            // for this request.
                            orderRequest.TraceData = UtilShared.Serialized(new
                            {
                                isDepartmentTerminalList = new
                                {
                                    Id = department.Id,
                                    Name = department.Name
                                },
                                terminalList = terminalDepartmentList.Select(x => new
                                {
                                    Id = x.Id,
                                    Name = x.Name
                                })
                            });

                            // Cancels any previous check before creating a new token source.
                            if (this.ctSource != null)
                            {
                                this.ctSource.Cancel();
                                this.ctSource = null;
                            }
                            this.ctSource = new CancellationTokenSource();

                            CheckCreateOrderResult result = null;
                            // Any exception from the check counts as no result, so that department
                            // is simply not added.
                            try
                            {
                                result = await ApiDeliveryWorker.CheckCreateOrderAsync(orderRequest, this.ctSource.Token);
                            }
                            catch
                            {
                                result = null;
                            }
                            this.ctSource = null;
                            
                            // A department counts only when the response names a delivery
                            // terminal, reports no problem, and that terminal belongs to the
                            // department and supports delivery orders.
                            if (result?.DeliveryRestriction?.DeliveryTerminalId != null &&
                                UtilShared.IsNull(result.Problem) &&
                                terminalDepartmentList.Any(t => t.Id == result.DeliveryRestriction.DeliveryTerminalId && t.OrderTypeList.Any(o => o == OrderTypeEnum.Delivery)))
                            {
                                resultTerminalByDepartmentList.Add(new AppSettings.TerminalByDepartmentType()
                                {
                                    DepartmentId = department.Id,
                                    TerminalId = (Guid)result.DeliveryRestriction.DeliveryTerminalId
                                });
                            }
                            else if (UtilShared.IsNull(resultProblem))
                            {
                                // Keeps only the first non-empty problem text as the message for
                                // the user.
                                if (result?.Problem != null && UtilShared.IsNotNull(result.Problem))
                                {
                                    resultProblem = result?.Problem;
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                HideBusy();
            }

            // With no department accepted, the user sees the server's problem text, or a default
            // "no delivery to this address" message, and null is returned.
            if (!resultTerminalByDepartmentList.Any())
            {
                if (UtilShared.IsNotNull(resultProblem))
                {
                    var dlg = new PopupSimpleDialog("Адрес доставки", resultProblem, "OK", null, null);
                    dlg.Show(this);
                }
                else
                {
                    var dlg = new PopupSimpleDialog("Адрес доставки", "Доставка по данному адресу не осуществляется", "OK", null, null);
                    dlg.Show(this);
                }
                return null;
            }
            return resultTerminalByDepartmentList;
        }

    }
}
