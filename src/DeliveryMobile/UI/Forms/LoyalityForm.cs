/*
 * Shows the loyalty tab. Until the local database is initialised, it shows only an offer to
 * download data. After that it shows the organisation logo and the marketing actions that are
 * active now. OnCreate wires the views and events and starts the first load. OnResume reloads only
 * if an app-init event arrived while the form was hidden, which AppInitFinishIfNeeded records in
 * isUpdateList. Image events from AppDelegate.Sender reload the logo or redraw the list. Tapping a
 * row opens ActionPageForm, and isChildFormVisible blocks further opens until OnResume clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;

using Square.Picasso;

namespace DeliveryMobile
{
    // Вкладка "Домой": акции программы лояльности, до загрузки данных - согласие на загрузку
    [Activity(Label = "Домой", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LoyalityForm : Activity
    {
        /// <summary>
        /// Hosting activity: the parent (a tab host) when the form is embedded, otherwise this form
        /// itself; used as the global Util context, to start child forms and to show the download
        /// notification.
        /// </summary>
        private Activity context;
        private ListView lvAction;
        private ImageView imgLogo;
        private ImageView pbRefresh;
        private LinearLayout vDownload;
        private TextView lblDescription;
        private Button btnDownload;

        /// <summary>
        /// Actions from the last UpdateListAsync, already filtered to those active at load time;
        /// null after a failed or empty query. Read by the adapter, the image-event check and the
        /// row-click handler.
        /// </summary>
        private List<MarketingAction> actionList;
        /// <summary>
        /// True between OnResume and OnPause (also set when subscribing); decides whether an
        /// app-init event reloads at once or is deferred.
        /// </summary>
        private bool isFormVisible;
        /// <summary>
        /// Set when app init finished while the form was hidden, so the next OnResume does the
        /// reload.
        /// </summary>
        private bool isUpdateList;
        /// <summary>
        /// Blocks opening a second action page from quick repeated taps; reset in OnResume when
        /// this form is shown again.
        /// </summary>
        private bool isChildFormVisible;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.LoyalityForm);

            // With a light status-bar colour, SDK levels above 23 switch to dark status icons;
            // older levels instead darken the bar by 20% so the light icons stay readable.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            // Parent is non-null when the activity runs inside a tab host; falling back to this
            // keeps context usable when it is started alone.
            context = Parent ?? this;
            Util.UtilContext = context;

            var lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
            lvAction = FindViewById<ListView>(Resource.Id.lvAction);
            imgLogo = FindViewById<ImageView>(Resource.Id.imgLogo);
            pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
            vDownload = FindViewById<LinearLayout>(Resource.Id.vDownload);
            lblDescription = FindViewById<TextView>(Resource.Id.lblDescription);
            btnDownload = FindViewById<Button>(Resource.Id.btnDownload);

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, lblTitle);
            Util.SetTextFont(lblDescription, btnDownload);
            pbRefresh.SetColor(AppColor.FormTextListView);

            if (AppConfig.CaptionImageBG)
                FindViewById<ImageView>(Resource.Id.imgCaptionBG).Visibility = ViewStates.Visible;

            lblTitle.SetText(UtilShared.ToUpper("Акции", AppConfig.CaptionTextUpper));
            btnDownload.SetText(AppLocalization.LoylityForm.btnDownload.ToUpper());
            lblDescription.SetText(string.Format(AppLocalization.LoylityForm.lblDescription, AppLocalization.LoylityForm.btnDownload.ToUpper(), "Sample Bistro"));

            // Removing before adding keeps exactly one handler per event.
            btnDownload.Click -= btnDownload_Click;
            btnDownload.Click += btnDownload_Click;
            lvAction.ItemClick -= lvAction_ItemClick;
            lvAction.ItemClick += lvAction_ItemClick;

            SubscribeEvent();

            // Not awaited: the load finishes after OnCreate returns; query failures are caught
            // inside the method.
            UpdateListAsync();
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Other forms replace Util.UtilContext while they are shown, so it is restored here
            // for toasts and dialogs that rely on it.
            Util.UtilContext = context;
            isChildFormVisible = false;
            isFormVisible = true;

            if (isUpdateList)
            {
                UpdateListAsync();
            }
        }

        protected override void OnPause()
        {
            base.OnPause();

            isFormVisible = false;
        }

        protected override void OnDestroy()
        {
            // Detaches from the static AppDelegate.Sender so its events no longer reach this
            // destroyed form.
            UnSubscribeEvent();

            base.OnDestroy();
        }

        /// <summary>
        /// Back is passed to the tab host, which owns navigation between tabs; with no TabHostForm
        /// parent the press does nothing.
        /// </summary>
        public override void OnBackPressed()
        {
            (Parent as TabHostForm)?.OnBackPressed();
        }

        #region Events

        private void SubscribeEvent()
        {
            // Unsubscribing first prevents double registration if this is called again.
            UnSubscribeEvent();
            AppDelegate.Sender.OnAppInitFinish += AppInitFinishIfNeeded;
            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
            isFormVisible = true;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnAppInitFinish -= AppInitFinishIfNeeded;
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
        }

        private void AppInitFinishIfNeeded()
        {
            if (isFormVisible)
            {
                // The reload is posted to the UI thread because it changes views.
                RunOnUiThread(() => UpdateListAsync());
            }

            // Trace: event while paused, so isFormVisible is false, no reload now, isUpdateList
            // becomes true and OnResume reloads; event while visible, so reload posted and the
            // flag stays false.
            isUpdateList = !isFormVisible;
        }

        private void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            // Logo events always reload the logo. Small action-image events redraw the list only
            // when the id belongs to a loaded action, so unrelated downloads cause no redraw.
            if (kind == TabHostForm.UpdateImageProgress.KindImage.OrganizationLogo)
            {
                RunOnUiThread(LoadLogo);
            }
            else if (kind == TabHostForm.UpdateImageProgress.KindImage.MarketingActionSmall && actionList != null && actionList.Any(a => a.Id == id))
            {
                RunOnUiThread(() => (lvAction.Adapter as ActionListAdapter)?.NotifyDataSetChanged());
            }
        }

        #endregion

        /*
         * Список акций; пока данные не загружены - предложение загрузить
        */
        private async Task UpdateListAsync()
        {
            // Cleared first so any deferred reload request is consumed by this call.
            isUpdateList = false;

            bool isDbInit = AppSettings.DbIsInit;
            // The download offer is visible exactly when the database is not initialised.
            vDownload.SetVisible(!isDbInit, true);

            if (!isDbInit)
            {
                lvAction.SetHidden(true);
                return;
            }

            // The logo is loaded before the config check, so it appears even when actions are
            // hidden by configuration.
            LoadLogo();

            if (AppConfig.External.MarketingActionLoylityHidden)
            {
                lvAction.SetHidden(true);
                return;
            }

            pbRefresh.StartProgressBar();
            try
            {
                // Actions for the current region and active department, kept only if active at
                // this moment; the null-conditional operators leave actionList null when the query
                // returns null.
                actionList = (await DatabaseHelper.GetActionListAsync(AppSettings.Region, AppSettings.DepartmentIdActive))?.Where(x => x.IsActive(DateTime.Now))?.ToList();
            }
            catch
            {
                // Any failure is treated like an empty result, so the list gets hidden below.
                actionList = null;
            }
            finally
            {
                pbRefresh.StopProgressBar();
            }

            // An empty or null list detaches the adapter as well as hiding the view, so no stale
            // rows remain.
            if (actionList != null && actionList.Count > 0)
            {
                lvAction.Adapter = new ActionListAdapter(this, actionList);
                lvAction.SetVisible(true);
            }
            else
            {
                lvAction.Adapter = null;
                lvAction.SetHidden(true);
            }
        }

        /// <summary>
        /// Shows the logo only when the database is initialised, the organisation has a loyalty
        /// logo URL and the image file already exists locally; otherwise it hides it. When the file
        /// arrives later, the OrganizationLogo event calls this again.
        /// </summary>
        private void LoadLogo()
        {
            var organization = AppSettings.DbIsInit ? DatabaseHelper.GetOrganization() : null;
            if (organization == null || UtilShared.IsNull(organization.LoyalityLogoUrl))
            {
                imgLogo.SetHidden(true);
                return;
            }

            // CheckPhoto tests this local file, built from the "loyalityLogo" key, the
            // organisation id and index 0.
            var fileName = DatabaseHelper.GetPhotoFileName("loyalityLogo", organization.Id, 0);
            imgLogo.SetVisible(DatabaseHelper.CheckPhoto(fileName), true);
            if (imgLogo.IsVisible())
            {
                // Picasso loads the image from the local file rather than from the URL.
                Picasso.Get().Load(new Java.IO.File(fileName)).Into(imgLogo);
            }
        }

        private void btnDownload_Click(object sender, EventArgs e)
        {
            // согласие на загрузку данных (~10Mb)
            TabHostForm.ShowDownloadNotification(context);
        }

        private void lvAction_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Ignores taps while an action page is already open, and positions that do not index
            // into the current list.
            if (isChildFormVisible || actionList == null || e.Position < 0 || e.Position >= actionList.Count)
                return;

            isChildFormVisible = true;

            var intent = new Intent(context, typeof(ActionPageForm));
            // The whole list is serialised together with the tapped index, so the child page
            // receives all actions plus a starting position.
            intent.PutExtra("paramActionList", UtilShared.Serialized(actionList));
            intent.PutExtra("paramPosition", e.Position);

            // Started through context, i.e. the tab host when present, with request code 0 and a
            // slide-down animation pair.
            context.StartActivityForResult(intent, 0, ActivityOptions.MakeCustomAnimation(context, Resource.Animation.animation_in_down, Resource.Animation.animation_out_down).ToBundle());
        }
    }
}
