/*
 * Lets the user pick a street of the current city and returns it to the calling activity. Streets
 * come first from the local database; when none are stored, they are downloaded, saved with their
 * revision and read again from the database. Typing in the search box filters the list into
 * searchList, and a tap reads the chosen street from searchList or the adapter, puts its id and
 * name into a result Intent and closes the form. The refresh button, shown only when the list ends
 * up empty, forces a fresh download.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Content;
using Android.Content.PM;

namespace DeliveryMobile
{
    [Activity(Label = "Улицы", ScreenOrientation = ScreenOrientation.Portrait)]
    public class StreetListForm : Activity
    {
        public static StreetListForm self;
        private List<Street> streetList = null;
        private List<Street> searchList = null;
        ListView lvStreet;
        TextView lblEmptyList;
        Button btnRefresh;
        EditText eSearch;
        ImageView pbRefresh;
        ImageView btnClear;
        bool clickItem = false;

        protected async override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Util.UtilContext = this;
            SetContentView(Resource.Layout.StreetListForm);
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                {
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                }
                else
                {
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
                }
            }
            var ivClose = FindViewById<ImageView>(Resource.Id.btnClose);
            lvStreet = FindViewById<ListView>(Resource.Id.lvStreet);
            eSearch = FindViewById<EditText>(Resource.Id.eSearch);
            btnRefresh = FindViewById<Button>(Resource.Id.btnRefresh);
            pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
            btnClear = FindViewById<ImageView>(Resource.Id.ivCloseButton);
            pbRefresh.SetColor(AppColor.FormTextListView);
            Util.SetTextFont(eSearch, lblEmptyList, btnRefresh);
            if (AppConfig.CaptionImageBG)
            {
                FindViewById<ImageView>(Resource.Id.ivCaptionBG).Visibility = ViewStates.Visible;
            }
            btnRefresh.Text = "Обновить".ToUpper();
            lblEmptyList.Text = "Список улиц пуст";
            // The hint is the search placeholder followed by the city alias in parentheses.
            eSearch.Hint = $"{"Поиск..."} ({AppSettings.CityAlias})";
            ivClose.Click -= ivClose_Click;
            ivClose.Click += ivClose_Click;
            eSearch.TextChanged -= eSearch_TextChanged;
            eSearch.TextChanged += eSearch_TextChanged;
            btnClear.Click -= btnClear_Click;
            btnClear.Click += btnClear_Click;
            btnRefresh.SetHidden(true);
            // Forces a network download regardless of what the local database holds.
            btnRefresh.Click += delegate
            {
                LoadStreetList(isDownload: true);
            };
            // After the list is shown, focus moves to the search box and the keyboard opens so
            // typing can start at once.
            await LoadStreetList();
            eSearch.RequestFocus();
            btnClear.Visibility = ViewStates.Gone;
            Util.ShowKeyboard(this);
            self = this;
        }
        /// <summary>
        /// Hides every control and clears the search text before loading, then shows either the
        /// list with the search box or the empty label with the refresh button.
        /// </summary>
        private async Task LoadStreetList(bool isDownload = false)
        {
            pbRefresh.StartProgressBar();
            pbRefresh.Visibility = ViewStates.Visible;
            btnRefresh.Visibility = ViewStates.Gone;
            lblEmptyList.Visibility = ViewStates.Gone;
            lvStreet.Visibility = ViewStates.Gone;
            eSearch.Visibility = ViewStates.Gone;
            btnClear.Visibility = ViewStates.Gone;
            eSearch.Text = string.Empty;
            if (isDownload)
            {
                await DownloadStreetList();
            }
            else
            {
                streetList = await DatabaseHelper.GetStreetListByCityAsync(AppSettings.CityId);
            }
            // An empty local result triggers one retry with isDownload set; the download branch
            // never recurses, so the depth is at most one.
            if (streetList == null || streetList.Count == 0)
            {
                if (!isDownload)
                {
                    await LoadStreetList(isDownload: true);
                    return;
                }
                lblEmptyList.Visibility = ViewStates.Visible;
                btnRefresh.Visibility = ViewStates.Visible;
                pbRefresh.StopProgressBar();
                pbRefresh.Visibility = ViewStates.Gone;
                lvStreet.Visibility = ViewStates.Gone;
                eSearch.Visibility = ViewStates.Gone;
                btnClear.Visibility = ViewStates.Gone;
            }
            else
            {
                lvStreet.Adapter = new StreetListAdapter(this, streetList);
                lvStreet.ItemClick -= new EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
                lvStreet.ItemClick += new EventHandler<AdapterView.ItemClickEventArgs>(listView_ItemClick);
                lvStreet.Visibility = ViewStates.Visible;
                eSearch.Visibility = ViewStates.Visible;
                btnClear.Visibility = ViewStates.Gone;
                lblEmptyList.Visibility = ViewStates.Gone;
                pbRefresh.StopProgressBar();
                pbRefresh.Visibility = ViewStates.Gone;
                btnRefresh.Visibility = ViewStates.Gone;
            }
        }
        /// <summary>
        /// The revision is stored only when saving succeeds, and the list is read from the database
        /// even when the response is null, so whatever was saved earlier is still shown.
        /// </summary>
        private async Task DownloadStreetList()
        {
            var response = await ApiDeliveryWorker.GetStreetListAsync();
            if (response != null)
            {
                if (DatabaseHelper.SaveStreetList(response.StreetList))
                {
                    AppSettings.Update(AppSettings.RevisionClient, RevisionType.StreetList, response.Revision);
                }
            }
            streetList = await DatabaseHelper.GetStreetListByCityAsync(AppSettings.CityId);
        }

        /// <summary>
        /// Same 1.5-second guard against repeated taps as the other list forms.
        /// </summary>
        protected async void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (clickItem)
            {
                return;
            }
            clickItem = true;
            try
            {
                // Once the search text has changed, searchList holds the filtered items shown by
                // the adapter; before any filtering it is null and the item comes from the
                // full-list adapter.
                var street_id = searchList == null ? ((StreetListAdapter)lvStreet.Adapter)[e.Position].Id : searchList[e.Position].Id;
                var street_name = searchList == null ? ((StreetListAdapter)lvStreet.Adapter)[e.Position].Name : searchList[e.Position].Name;
                Intent intent = new Intent();
                intent.SetClass(this, typeof(AddressListForm));
                intent.PutExtra("ResultFromActivity", "StreetList");
                intent.PutExtra("paramUpdateActivityType", "street");
                intent.PutExtra("paramStreetId", street_id.ToString());
                intent.PutExtra("paramStreetName", street_name);
                // The result carries the street id as a string and its name under fixed keys, and
                // the form then closes with the exit animation.
                SetResult(Result.Ok, intent);
                CloseForm();
            }
            finally
            {
                await Task.Delay(1500);
                clickItem = false;
            }
        }

        /// <summary>
        /// Back navigation and the close button both play no enter animation and the
        /// listproduct_exit animation for the leaving screen.
        /// </summary>
        public override void OnBackPressed()
        {
            base.OnBackPressed();
            OverridePendingTransition(0, Resource.Animation.listproduct_exit);
        }
        private void CloseForm()
        {
            Finish();
            OverridePendingTransition(0, Resource.Animation.listproduct_exit);
        }

        private void ivClose_Click(object sender, EventArgs e)
        {
            CloseForm();
        }
        /// <summary>
        /// Ignored until a list is loaded; matching is a case-insensitive substring test, so "ab"
        /// matches "Cabin" and "ABC", and empty text matches every street and hides the clear
        /// button.
        /// </summary>
        private void eSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (streetList == null)
            {
                return;
            }
            searchList = streetList.Where(x => x.Name.ToLower().Contains(eSearch.Text.ToLower())).ToList();
            lvStreet.Adapter = new StreetListAdapter(this, searchList);
            btnClear.Visibility = string.IsNullOrEmpty(eSearch.Text) ? ViewStates.Gone : ViewStates.Visible;
        }
        /// <summary>
        /// Clearing the text fires TextChanged, which restores the full list and hides the clear
        /// button.
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e)
        {
            eSearch.Text = string.Empty;
            Util.ShowKeyboard(this);
        }
    }
}
