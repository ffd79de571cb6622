/*
 * Shows stored messages in two tabs, news and everything else, inside a MenuActivityGroup host.
 * OnCreate wires the views, loads the list through LoadMessageAsync, and then offers a link dialog
 * if the launching intent carried a message with a URL; OnNewIntent repeats the load and check for
 * each new intent. The tab handlers rebuild the adapter from the shared messageList field, which
 * the long-click dialog edits and saves back. Taps open a news link or the order's HistoryForm,
 * and closing goes back through the host group and clears the static self reference.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DeliveryMobile
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Label = "Уведомления")]
    public class MessageListForm : Activity
    {
        /// <summary>
        /// Set only after the first load in OnCreate completes and cleared in CloseForm, so it is
        /// null while loading and after closing.
        /// </summary>
        public static MessageListForm self;

        private List<Message> messageList;
        private ListView lvMessage;
        private ImageView pbRefresh;
        private TextView lblEmptyList;
        private ToggleButton btnNews;
        private ToggleButton btnNotification;
        private LinearLayout vBottomPanel;
        private Activity context;

        /// <summary>
        /// Blocks item taps while one is being handled and for a further second afterwards.
        /// </summary>
        private bool clickItem;

        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.record_list);

            if (Util.IsLight(AppColor.StatusBarBG))
            {
                // Above API 23 the light-status-bar flag darkens the icons; older systems get a
                // darker bar colour instead.
                if ((int)Build.VERSION.SdkInt > 23)
                    Window.DecorView.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LightStatusBar;
                else 
                    Window.SetStatusBarColor(Util.DarkenColor(AppColor.StatusBarBG));
            }

            // When hosted in an activity group, the parent is used for dialogs, toasts and Util.
            context = this.Parent ?? this;
            Util.UtilContext = context;

            // сообщение запуска формы
            Message promoMessage = null;
            try
            {
                // A missing extra becomes an empty string, which deserializes to null, and
                // malformed JSON is caught, so promoMessage ends up null in both cases.
                promoMessage = JsonConvert.DeserializeObject<Message>(Intent.GetStringExtra("paramMessage") ?? string.Empty);
            }
            catch
            {
                promoMessage = null;
            }

            var btnBack = FindViewById<Button>(Resource.Id.btnBack);
            btnNews = FindViewById<ToggleButton>(Resource.Id.btnNews);
            lvMessage = FindViewById<ListView>(Resource.Id.lvMessage);
            lblEmptyList = FindViewById<TextView>(Resource.Id.lblEmptyList);
            vBottomPanel = FindViewById<LinearLayout>(Resource.Id.vBottomPanel);
            btnNotification = FindViewById<ToggleButton>(Resource.Id.btnNotification);
            pbRefresh = FindViewById<ImageView>(Resource.Id.pbRefresh);
                        
            pbRefresh.SetColor(AppColor.FormTextListView);

            Util.SetTextFont(AppConfig.CaptionTextBold, AppConfig.CaptionTextFont, btnBack);
            Util.SetTextFont(lblEmptyList, btnNews, btnNotification);

            Extension.SetText(btnBack, UtilShared.ToUpper("Уведомления", AppConfig.CaptionTextUpper));
            Extension.SetText(btnNews, "Новости");
            Extension.SetText(btnNotification, "Сообщения");
            
            if (AppConfig.CaptionImageBG)
                FindViewById<ImageView>(Resource.Id.imgBack).Visibility = ViewStates.Visible;

            lblEmptyList.Text = "Список пуст";

            // Removing each handler before adding it keeps at most one subscription per event.
            btnBack.Click -= BtnBack_Click;
            btnBack.Click += BtnBack_Click;
            btnNews.Click -= btnNews_Click;
            btnNews.Click += btnNews_Click;
            btnNotification.Click -= btnNotification_Click;
            btnNotification.Click += btnNotification_Click;

            lvMessage.ItemClick -= listView_ItemClick;
            lvMessage.ItemClick += listView_ItemClick;
            lvMessage.ItemLongClick -= listView_ItemLongClick;
            lvMessage.ItemLongClick += listView_ItemLongClick;

            // The link dialog waits until the list has loaded and self is set.
            await LoadMessageAsync();

            self = this;

            if (promoMessage != null && UtilShared.IsNotNull(promoMessage.Url))
                ShowUrlDialog(context, promoMessage);
        }

        // диалог открытия ссылки в новости
        public static void ShowUrlDialog(Activity context, Message message)
        {
            // Does nothing without a URL. Confirming opens the link with ACTION_VIEW, and a
            // failure to start it, such as no app able to handle it, shows a toast instead.
            if (message == null || UtilShared.IsNull(message.Url))
                return;

            var dlg = new PopupSimpleDialog("Открыть ссылку?", message.Body, "Да", "Нет");
            dlg.OkClick += () =>
            {
                try
                {
                    Android.Net.Uri address = Android.Net.Uri.Parse(message.Url);
                    Intent openLinkIntent = new Intent(Intent.ActionView, address);
                    context.StartActivity(openLinkIntent);
                }
                catch
                {
                    Util.ToastShow("Не удается открыть ссылку", ToastLength.Short, context);
                    return;
                }
            };
            dlg.Show(context);
        }
        
        private void btnNews_Click(object sender, EventArgs e)
        {
            btnNews.Checked = true;
            btnNotification.Checked = false;

            // The news tab takes only Type "news" and the other tab takes every other type, so
            // each message appears in exactly one tab.
            lvMessage.Adapter = new MessageListAdapter(this, messageList.Where(x => x.Type == "news").ToList());
            // The list is shown only when the filtered adapter has rows, and the empty label is
            // its inverse.
            lvMessage.SetVisible(((MessageListAdapter)lvMessage.Adapter)?.Count > 0);
            lblEmptyList.SetVisible(!lvMessage.IsVisible());
            Util.SetTextFont(true, btnNews);
            Util.SetTextFont(false, btnNotification);
        }

        private void btnNotification_Click(object sender, EventArgs e)
        {
            btnNotification.Checked = true;
            btnNews.Checked = false;

            lvMessage.Adapter = new MessageListAdapter(this, messageList.Where(x => x.Type != "news").ToList());
            lvMessage.SetVisible(((MessageListAdapter)lvMessage.Adapter)?.Count > 0);
            lblEmptyList.SetVisible(!lvMessage.IsVisible());
            Util.SetTextFont(true, btnNotification);
            Util.SetTextFont(false, btnNews);
        }

        // загрузка сообщений
        private async Task LoadMessageAsync()
        {
            StartRefreshAnimation();
            try
            {
                try
                {
                    // A null result or a database error both leave an empty list, so the tab
                    // handlers can always filter messageList.
                    messageList = await DatabaseHelper.GetMessageListAsync() ?? new List<Message>();
                }
                catch
                {
                    messageList = new List<Message>();
                }
                // Rebuilds whichever tab is checked, defaulting to news; this also restores the
                // list visibility that StartRefreshAnimation hid.
                if (btnNotification.Checked)
                    btnNotification_Click(btnNotification, null);
                else
                    btnNews_Click(btnNews, null);
            }
            finally
            {
                StopRefreshAnimation();
            }
        }
        
        // по клику на сооб-е
        private async void listView_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (clickItem)
                return;
            clickItem = true;

            try
            {
                // Position indexes the current tab's filtered list, not messageList.
                if (((MessageListAdapter)lvMessage.Adapter)?.Count == 0)
                    return;

                var message = ((MessageListAdapter)lvMessage.Adapter)[e.Position];
                if (message == null)
                    return;

                // новость со ссылкой
                if (message.Type == "news" && UtilShared.IsNotNull(message.Url))
                {
                    ShowUrlDialog(context, message);
                    return;
                }

                // открытие заказ при клик на сообщение
                if (message.Type != "order" || message.OrderId == null || message.OrderId == Guid.Empty)
                    return;

                // Only order messages with a non-empty OrderId get this far. The form opens if
                // either the history record exists or the message has a URL, so history may be
                // serialized as null.
                var history = await DatabaseHelper.GetHistoryAsync((Guid)message.OrderId);
                if (history == null && UtilShared.IsNull(message.Url))
                    return;

                var intent = new Intent(this, typeof(HistoryForm));
                intent.PutExtra("paramHistory", JsonConvert.SerializeObject(history));
                intent.PutExtra("orderState", (int)message.OrderState);
                intent.PutExtra("orderStatus", message.OrderStatus);
                if (UtilShared.IsNotNull(message.Url))
                    intent.PutExtra("paramMessage", UtilShared.Serialized(message));
                // The direct cast requires the form to be hosted in a MenuActivityGroup and throws
                // otherwise.
                intent.AddFlags(ActivityFlags.ClearTop);
                ((MenuActivityGroup)Parent).StartChildActivity(typeof(HistoryForm).Name, intent);
            }
            finally
            {
                // The flag is cleared one second after any exit path, including the early returns.
                Task.Delay(1000).ContinueWith((t) =>
                {
                    clickItem = false;
                });
            }
        }

        // по долгому клику на сооб-е
        protected void listView_ItemLongClick(object sender, AdapterView.ItemLongClickEventArgs e)
        {
            if (((MessageListAdapter)lvMessage.Adapter)?.Count == 0)
                return;
            var message = ((MessageListAdapter)lvMessage.Adapter)[e.Position];
            if (message == null)
                return;

            // The index is found by Id and captured for the dialog actions; if several messages
            // share an Id, the first one is used.
            int index = messageList.FindIndex(x => x.Id == message.Id);
            if (index < 0)
                return;

            // диалог удаление сообщения
            var dlg = new PopupMenuDialog(messageList[index].Title, "Удалить все");
            // Removes one message, saves the whole list back, and rebuilds the current tab.
            dlg.OnRemove += () =>
            {
                messageList.RemoveAt(index);
                DatabaseHelper.SaveMessageList(messageList);
                if (btnNews.Checked)
                    btnNews_Click(btnNews, null);
                else
                    btnNotification_Click(btnNews, null);
            };
            // Clears the whole category of the current tab: news, or every non-news message.
            dlg.OnClear += () =>
            {
                if (btnNews.Checked)
                    messageList.RemoveAll(x => x.Type == "news");
                else
                    messageList.RemoveAll(x => x.Type != "news");
                DatabaseHelper.SaveMessageList(messageList);
                if (btnNews.Checked)
                    btnNews_Click(btnNews, null);
                else
                    btnNotification_Click(btnNews, null);
            };
            // The dialog cannot be dismissed by tapping outside it or pressing back.
            dlg.Cancelable = false;
            dlg.Show(context);
        }

        private void StartRefreshAnimation()
        {
            // Hides the list and empty label during loading; the bottom panel copies the list's
            // Invisible state.
            lblEmptyList.Visibility = ViewStates.Invisible;
            lvMessage.Visibility = ViewStates.Invisible;
            vBottomPanel.Visibility = lvMessage.Visibility;

            pbRefresh.StartProgressBar();
        }

        private void StopRefreshAnimation()
        {
            pbRefresh.StopProgressBar();

            // Only the panel is restored here; the list and empty label were already set by the
            // tab handler before this finally block runs.
            vBottomPanel.SetVisible(true);
        }

        protected override async void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // сообщение запуска формы
            await LoadMessageAsync();
            // Reads the new intent passed in, since the Activity's Intent property still holds the
            // one that launched it.
            Message promoMessage = null;
            try
            {
                promoMessage = JsonConvert.DeserializeObject<Message>(intent.GetStringExtra("paramMessage") ?? string.Empty);
            }
            catch
            {
                promoMessage = null;
            }           
            if (promoMessage != null && UtilShared.IsNotNull(promoMessage.Url))
                ShowUrlDialog(context, promoMessage);
        }
        
        public void CloseForm()
        {
            // Clearing self first marks the form as closed before the host group handles the back
            // step; OnBackPressed and the back button both go through here.
            self = null;
            (Parent as MenuActivityGroup)?.OnBackPressed();
        }

        public override void OnBackPressed()
        {
            CloseForm();
        }

        private void BtnBack_Click(object sender, EventArgs e)
        {
            CloseForm();
        }
    }
}
