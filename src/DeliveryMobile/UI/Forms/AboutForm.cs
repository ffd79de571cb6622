/*
 * Shows the organization's profile, contacts and links to further information, as a tab screen
 * nested in an AboutActivityGroup under TabHostForm. OnCreate binds the views, styles and click
 * handlers and subscribes to app events. OnResume and the app-init event rebuild the content
 * through UpdateView. UpdateView reads the organization and terminals from the database and URLs
 * from the external config, and it shows only the rows that have data. Link taps open URIs with
 * ACTION_VIEW. The contact list and terminal taps push child forms into the parent group, guarded
 * by clickItem.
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

using Square.Picasso;

namespace DeliveryMobile
{
    // О нас: информация об организации, контакты, точки и ссылки на условия (первый экран вкладки "Контакты")
    [Activity(Label = "О нас", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AboutForm : Activity
    {
        /// <summary>
        /// The context for starting activities and showing toasts: the grandparent, else the
        /// parent, else this form.
        /// </summary>
        private Activity context;
        /// <summary>
        /// Set by UpdateView. It stays null while the database is not initialised, and the click
        /// handlers check for that.
        /// </summary>
        private OrganizationInfo organization;
        /// <summary>
        /// Set when a child form is started and reset in OnResume, so further taps are ignored
        /// until this screen comes back.
        /// </summary>
        private bool clickItem;

        private ImageView imgLogo;
        private TextView lblName;
        private TextView lblDescription;
        private TextView lblVersion;
        private TextView lblContactCaption;
        private TextView lblPhone;
        private TextView lblEmail;
        private TextView lblSite;
        private TextView lblAddress;
        private Button btnMaps;
        private TextView lblContactList;
        private TextView lblAdditionalCaption;
        private TextView lblTerminal;
        private TextView lblCardAgreement;
        private TextView lblDeliveryInfo;
        private TextView lblBonusInfo;
        private TextView lblUserAgreement;
        private TextView lblPrivacyPolicy;
        private TextView lblContractOffer;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.AboutForm);

            // When the status bar colour is light, API levels above 23 switch to dark status
            // icons, and older levels darken the bar colour instead.
            if (Util.IsLight(AppColor.StatusBarBG))
            {
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            // The form may run nested in an activity group inside the tab host, so the outermost
            // available activity is used.
            context = Parent?.Parent ?? Parent ?? this;
            // Util's shared context points to this form. OnResume sets it again because another
            // form may have replaced it in the meantime.
            Util.UtilContext = this;

            var lblTitle = FindViewById<TextView>(Resource.Id.lblTitle);
            imgLogo = FindViewById<ImageView>(Resource.Id.imgLogo);
            lblName = FindViewById<TextView>(Resource.Id.lblName);
            lblDescription = FindViewById<TextView>(Resource.Id.lblDescription);
            lblVersion = FindViewById<TextView>(Resource.Id.lblVersion);
            lblContactCaption = FindViewById<TextView>(Resource.Id.lblContactCaption);
            lblPhone = FindViewById<TextView>(Resource.Id.lblPhone);
            lblEmail = FindViewById<TextView>(Resource.Id.lblEmail);
            lblSite = FindViewById<TextView>(Resource.Id.lblSite);
            lblAddress = FindViewById<TextView>(Resource.Id.lblAddress);
            btnMaps = FindViewById<Button>(Resource.Id.btnMaps);
            lblContactList = FindViewById<TextView>(Resource.Id.lblContactList);
            lblAdditionalCaption = FindViewById<TextView>(Resource.Id.lblAdditionalCaption);
            lblTerminal = FindViewById<TextView>(Resource.Id.lblTerminal);
            lblCardAgreement = FindViewById<TextView>(Resource.Id.lblCardAgreement);
            lblDeliveryInfo = FindViewById<TextView>(Resource.Id.lblDeliveryInfo);
            lblBonusInfo = FindViewById<TextView>(Resource.Id.lblBonusInfo);
            lblUserAgreement = FindViewById<TextView>(Resource.Id.lblUserAgreement);
            lblPrivacyPolicy = FindViewById<TextView>(Resource.Id.lblPrivacyPolicy);
            lblContractOffer = FindViewById<TextView>(Resource.Id.lblContractOffer);

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, lblTitle);
            Util.SetTextFontBold(lblName);
            Util.SetTextFont(lblDescription, lblVersion);
            Util.SetTextFont(AppConfig.FieldCaptionTextBold, AppConfig.CaptionTextFont, lblContactCaption, lblAdditionalCaption);
            Util.SetTextFont(AppConfig.ProductTextFont, AppConfig.FontSizeListItemName, false, lblPhone, lblEmail, lblSite, lblAddress, lblContactList,
                lblTerminal, lblCardAgreement, lblDeliveryInfo, lblBonusInfo, lblUserAgreement, lblPrivacyPolicy, lblContractOffer);
            Util.SetTextFont(AppConfig.FontSizeButtonListCell, btnMaps);
            Util.SetTextColor(AppColor.FormTextListView, lblVersion);
            Util.SetTextColor(AppColor.FieldCaptionText, lblContactCaption, lblAdditionalCaption);

            if (AppConfig.CaptionImageBG)
                FindViewById<ImageView>(Resource.Id.imgCaptionBG).Visibility = ViewStates.Visible;

            lblTitle.SetText(UtilShared.ToUpper("О нас", AppConfig.CaptionTextUpper));
            lblContactCaption.SetText(UtilShared.ToUpper("Контакты", AppConfig.FieldCaptionTextUpper));
            lblAdditionalCaption.SetText(UtilShared.ToUpper("Дополнительно", AppConfig.FieldCaptionTextUpper));
            btnMaps.SetText("На карте".ToUpper());
            lblContactList.SetText(UtilShared.ToUpper("Контакты", AppConfig.ProductTextUpper));
            lblTerminal.SetText(UtilShared.ToUpper("Где забрать", AppConfig.ProductTextUpper));
            lblCardAgreement.SetText(UtilShared.ToUpper("Информация по оплате банковской картой", AppConfig.ProductTextUpper));
            lblDeliveryInfo.SetText(UtilShared.ToUpper("Условия доставки заказа", AppConfig.ProductTextUpper));
            lblBonusInfo.SetText(UtilShared.ToUpper("Условия бонусной системы", AppConfig.ProductTextUpper));
            lblUserAgreement.SetText(UtilShared.ToUpper("Пользовательское соглашение", AppConfig.ProductTextUpper));
            lblPrivacyPolicy.SetText(UtilShared.ToUpper("Политика конфиденциальности", AppConfig.ProductTextUpper));
            lblContractOffer.SetText(UtilShared.ToUpper("Оферта", AppConfig.ProductTextUpper));

            // Each handler is removed before it is added, so it is never attached twice.
            lblPhone.Click -= lblPhone_Click;
            lblPhone.Click += lblPhone_Click;
            lblEmail.Click -= lblEmail_Click;
            lblEmail.Click += lblEmail_Click;
            lblSite.Click -= lblSite_Click;
            lblSite.Click += lblSite_Click;
            btnMaps.Click -= btnMaps_Click;
            btnMaps.Click += btnMaps_Click;
            lblContactList.Click -= lblContactList_Click;
            lblContactList.Click += lblContactList_Click;
            lblTerminal.Click -= lblTerminal_Click;
            lblTerminal.Click += lblTerminal_Click;
            lblCardAgreement.Click -= lblCardAgreement_Click;
            lblCardAgreement.Click += lblCardAgreement_Click;
            lblDeliveryInfo.Click -= lblDeliveryInfo_Click;
            lblDeliveryInfo.Click += lblDeliveryInfo_Click;
            lblBonusInfo.Click -= lblBonusInfo_Click;
            lblBonusInfo.Click += lblBonusInfo_Click;
            lblUserAgreement.Click -= lblUserAgreement_Click;
            lblUserAgreement.Click += lblUserAgreement_Click;
            lblPrivacyPolicy.Click -= lblPrivacyPolicy_Click;
            lblPrivacyPolicy.Click += lblPrivacyPolicy_Click;
            lblContractOffer.Click -= lblContractOffer_Click;
            lblContractOffer.Click += lblContractOffer_Click;

            // The subscription to app events lasts until OnDestroy.
            SubscribeEvent();
        }

        protected override void OnResume()
        {
            base.OnResume();

            Util.UtilContext = this;
            // Allows child-form taps again after returning from a child form.
            clickItem = false;

            // The content is rebuilt on every resume so that data loaded elsewhere shows up.
            UpdateView();
        }

        protected override void OnDestroy()
        {
            // Unsubscribing stops the shared event source from calling back into a destroyed form.
            UnSubscribeEvent();

            base.OnDestroy();
        }

        /// <summary>
        /// Back is handed to the TabHostForm two levels up. If there is none, the press is ignored
        /// because the base method is not called.
        /// </summary>
        public override void OnBackPressed()
        {
            (Parent?.Parent as TabHostForm)?.OnBackPressed();
        }

        #region Events

        private void SubscribeEvent()
        {
            // Unsubscribing first keeps exactly one subscription per handler, even if this method
            // is called twice.
            UnSubscribeEvent();
            AppDelegate.Sender.OnAppInitFinish += AppInitFinishIfNeeded;
            AppDelegate.Sender.OnUpdateImage += UpdateImageIfNeeded;
        }

        private void UnSubscribeEvent()
        {
            AppDelegate.Sender.OnAppInitFinish -= AppInitFinishIfNeeded;
            AppDelegate.Sender.OnUpdateImage -= UpdateImageIfNeeded;
        }

        private void AppInitFinishIfNeeded()
        {
            // UpdateView touches views, so it is run on the UI thread.
            RunOnUiThread(UpdateView);
        }

        private void UpdateImageIfNeeded(TabHostForm.UpdateImageProgress.KindImage kind, Guid id, string fileName)
        {
            // Reacts only to a logo update for the organization being shown. The file name is
            // rebuilt from the organization id with index 0, the same way UpdateView builds it.
            if (kind == TabHostForm.UpdateImageProgress.KindImage.OrganizationLogo && organization != null && organization.Id == id)
            {
                RunOnUiThread(() => LoadLogo(DatabaseHelper.GetPhotoFileName(organization.Id.ToString(), organization.Id, 0)));
            }
        }

        #endregion

        /*
         * Заполнить форму данными организации и настройками
        */
        private void UpdateView()
        {
            // The external config may be null. Every use below goes through ?. and a null URL
            // hides its row.
            var config = AppConfig.External;

            // Without an initialised database no organization is read, and all organization rows
            // end up hidden.
            organization = AppSettings.DbIsInit ? DatabaseHelper.GetOrganization() : null;

            lblName.SetVisible(UtilShared.IsNotNull(organization?.Name), true);
            lblName.SetText(organization?.Name);
            lblDescription.SetVisible(UtilShared.IsNotNull(organization?.Description), true);
            lblDescription.SetText(organization?.Description);
            lblVersion.SetText(UtilShared.ToFormat("Версия {0}", AppSettings.Version));

            // The logo stays hidden unless LoadLogo finds the stored photo file.
            imgLogo.SetHidden(true);
            if (organization != null && UtilShared.IsNotNull(organization.LogoUrl))
            {
                LoadLogo(DatabaseHelper.GetPhotoFileName(organization.Id.ToString(), organization.Id, 0));
            }

            // контакты организации
            var phoneList = organization?.PhoneList?.Where(p => UtilShared.IsNotNull(p)).ToList();
            // Blank numbers are dropped, and if none remain the single Phone field is used. For
            // example, PhoneList ["", "123"] shows "123", and an empty list with Phone "456" shows
            // "456".
            if ((phoneList == null || phoneList.Count == 0) && UtilShared.IsNotNull(organization?.Phone))
            {
                phoneList = new List<string> { organization.Phone };
            }
            lblPhone.SetVisible(phoneList != null && phoneList.Count > 0, true);
            // Several numbers are shown one per line.
            lblPhone.SetText(phoneList != null ? string.Join("\n", phoneList) : string.Empty);

            // The organization's e-mail takes precedence over the config e-mail.
            var email = UtilShared.IsNotNull(organization?.Email) ? organization.Email : config?.OrganizationEmail;
            lblEmail.SetVisible(UtilShared.IsNotNull(email), true);
            lblEmail.SetText(email);

            lblSite.SetVisible(UtilShared.IsNotNull(organization?.HomePage), true);
            lblSite.SetText(organization?.HomePage);

            lblAddress.SetVisible(UtilShared.IsNotNull(organization?.Address), true);
            lblAddress.SetText(organization?.Address);
            // The map button depends only on a stored location, not on the address text.
            btnMaps.SetVisible(organization?.Location != null, true);

            lblContactList.SetVisible(UtilShared.IsNotNull(config?.OtherAccountContactPartUrl), true);

            // Section captions are computed after their rows, since a caption is shown only if at
            // least one row in its section is visible.
            lblContactCaption.SetVisible(lblPhone.IsVisible() || lblEmail.IsVisible() || lblSite.IsVisible() || lblAddress.IsVisible() || lblContactList.IsVisible(), true);

            // дополнительно
            var terminalList = AppSettings.DbIsInit ? DatabaseHelper.GetTerminalList(null, Guid.Empty) : null;
            // The terminal row appears when the database holds at least one terminal.
            lblTerminal.SetVisible(terminalList != null && terminalList.Count > 0, true);
            lblCardAgreement.SetVisible(UtilShared.IsNotNull(config?.OnlinePayAgreementUrl), true);
            lblDeliveryInfo.SetVisible(UtilShared.IsNotNull(config?.DeliveryInfoUrl), true);
            lblBonusInfo.SetVisible(UtilShared.IsNotNull(config?.BonusInfoUrl), true);
            lblUserAgreement.SetVisible(UtilShared.IsNotNull(config?.UserAgreementUrl), true);
            lblPrivacyPolicy.SetVisible(UtilShared.IsNotNull(config?.PrivacyPolicyUrl), true);
            lblContractOffer.SetVisible(UtilShared.IsNotNull(config?.ContractOfferUrl), true);

            // The same rule applies to the additional section.
            lblAdditionalCaption.SetVisible(lblTerminal.IsVisible() || lblCardAgreement.IsVisible() || lblDeliveryInfo.IsVisible() || lblBonusInfo.IsVisible()
                || lblUserAgreement.IsVisible() || lblPrivacyPolicy.IsVisible() || lblContractOffer.IsVisible(), true);
        }

        private void LoadLogo(string fileName)
        {
            // Returns with the logo still hidden when the name is empty or the photo file check
            // fails.
            if (UtilShared.IsNull(fileName) || !DatabaseHelper.CheckPhoto(fileName))
                return;

            imgLogo.SetVisible(true);
            // Picasso loads the local file into the view asynchronously.
            Picasso.Get().Load(new Java.IO.File(fileName)).Into(imgLogo);
        }

        #region Click

        private void lblPhone_Click(object sender, EventArgs e)
        {
            // Without an organization there are no numbers to offer.
            if (organization == null)
                return;

            // When a list is missing, the single Phone or PhoneOriginal value is wrapped as a
            // one-element list. The displayed and original lists are passed side by side.
            Util.OpenPhoneList(organization.PhoneList ?? new List<string> { organization.Phone }, organization.PhoneOriginalList ?? new List<string> { organization.PhoneOriginal }, context);
        }

        private void lblEmail_Click(object sender, EventArgs e)
        {
            // Uses the address shown on screen, which is either the organization's e-mail or the
            // config e-mail.
            OpenUrl("mailto:" + lblEmail.Text, "Не удается отправить письмо");
        }

        private void lblSite_Click(object sender, EventArgs e)
        {
            OpenUrl(organization?.HomePage);
        }

        private void btnMaps_Click(object sender, EventArgs e)
        {
            if (organization?.Location == null)
                return;

            // Any failure to open the maps app is reported as a short toast.
            try
            {
                Util.OpenMapsApp(organization.Location.Latitude, organization.Location.Longitude, context);
            }
            catch
            {
                Util.ToastShow("Не удается отобразить место на карте", ToastLength.Short, context);
            }
        }

        private void lblContactList_Click(object sender, EventArgs e)
        {
            ShowChildForm(typeof(ContactListForm), new Intent(this, typeof(ContactListForm)));
        }

        private void lblTerminal_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(TerminalListForm));
            // The caption for the terminal list is passed as an extra.
            intent.PutExtra("paramCaption", "Где забрать");
            ShowChildForm(typeof(TerminalListForm), intent);
        }

        private void lblCardAgreement_Click(object sender, EventArgs e)
        {
            OpenUrl(AppConfig.External?.OnlinePayAgreementUrl);
        }

        private void lblDeliveryInfo_Click(object sender, EventArgs e)
        {
            OpenUrl(AppConfig.External?.DeliveryInfoUrl);
        }

        private void lblBonusInfo_Click(object sender, EventArgs e)
        {
            OpenUrl(AppConfig.External?.BonusInfoUrl);
        }

        private void lblUserAgreement_Click(object sender, EventArgs e)
        {
            OpenUrl(AppConfig.External?.UserAgreementUrl);
        }

        private void lblPrivacyPolicy_Click(object sender, EventArgs e)
        {
            OpenUrl(AppConfig.External?.PrivacyPolicyUrl);
        }

        private void lblContractOffer_Click(object sender, EventArgs e)
        {
            OpenUrl(AppConfig.External?.ContractOfferUrl);
        }

        // дочерняя форма в стеке вкладки
        private void ShowChildForm(Type type, Intent intent)
        {
            // A child form already started blocks further taps until OnResume.
            if (clickItem)
                return;

            var parent = Parent as AboutActivityGroup;
            // Outside an AboutActivityGroup nothing is started, and clickItem stays false.
            if (parent == null)
                return;

            clickItem = true;
            // The type name is used as the child activity's id in the group.
            parent.StartChildActivity(type.Name, intent);
        }

        private void OpenUrl(string url, string errorMessage = "Не удается открыть ссылку")
        {
            // Empty or null URLs do nothing.
            if (UtilShared.IsNull(url))
                return;

            try
            {
                // The activity is started from the outer context. If no app handles the URI or the
                // start fails, the given error message is shown as a toast.
                context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
            }
            catch
            {
                Util.ToastShow(errorMessage, ToastLength.Short, context);
            }
        }

        #endregion
    }
}
