/*
 * Hosts a stack of child activities under one ActivityGroup, rooted at MenuForm, tracked by id in
 * idList and shown through the top child's window. StartChildActivity pushes a child or reuses the
 * top one, FinishActivityFromChild pops one level with a back animation, and FinishChildActivity
 * unwinds to the root. The history and message Show methods first unwind to MenuForm and then push
 * their target form directly above it. The back key is handled on key-up, which either pops a
 * child or defers to a TabHostForm parent.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeliveryMobile
{
    [Activity(Label = "Профиль", ScreenOrientation = ScreenOrientation.Portrait)]
    [Obsolete]
    public class MenuActivityGroup : ActivityGroup
    {
        #region Members Variables

        /// <summary>
        /// Ids of the open children, root first and the visible one last; every push and pop
        /// updates it together with LocalActivityManager.
        /// </summary>
        List<string> idList;

        #endregion

        #region Structure

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            idList = new List<string>();
            StartChildActivity(typeof(MenuForm).Name, new Intent(this, typeof(MenuForm)));
        }

        public void StartChildActivity(string id, Intent intent)
        {
            // When the same id is already on top, it is reused with SingleTop and not pushed
            // again; any other id gets ClearTop and is appended.
            var repeatIntent = (idList.Count > 0) && (idList[idList.Count - 1] == id);
            if (repeatIntent)
                intent.AddFlags(ActivityFlags.SingleTop);
            else
                intent.AddFlags(ActivityFlags.ClearTop);

            if (idList.Count > 0)
                LocalActivityManager?.CurrentActivity?.Window?.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.controlform_out));

            Window window = LocalActivityManager.StartActivity(id, intent);
            if (window == null)
                return;

            if (idList.Count > 0 && window != null)
                window.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.controlform_in));

            if (!repeatIntent)
            {
                idList.Add(id);
            }

            SetContentView(window.DecorView);
        }

        public void FinishChildActivity()
        {
            if ((idList?.Count ?? 0) <= 1)
                return;

            // Destroys children from the top down to the root, removing each id right after its
            // activity.
            while (idList.Count > 1)
            {
                LocalActivityManager.DestroyActivity(idList[idList.Count - 1], true);
                idList.RemoveAt(idList.Count - 1);
            }

            var repeatIntent = LocalActivityManager.GetActivity(idList[0])?.Intent;
            if (repeatIntent == null)
                return;

            Window window = LocalActivityManager.StartActivity(idList[0], repeatIntent.AddFlags(ActivityFlags.SingleTop));
            if (window == null)
                return;

            SetContentView(window.DecorView);
        }

        public override void FinishActivityFromChild(Activity child, int requestCode)
        {
            if ((idList?.Count ?? 0) <= 0)
                return;

            // index 0 means only MenuForm remains, so the whole group finishes instead of popping.
            int index = idList.Count - 1;
            if (index < 1)
            {
                Finish();
                return;
            }

            LocalActivityManager.CurrentActivity?.Window?.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.controlform_back_out));

            LocalActivityManager.DestroyActivity(idList[index], true);
            idList.RemoveAt(index);
            index--;
            if (idList.Count <= 0)
                return;

            string id = idList[index];
            // The child now on top is restarted with its own stored intent, which brings its
            // window back.
            var intent = LocalActivityManager.GetActivity(id)?.Intent;
            if (intent == null)
                return;

            Window window = LocalActivityManager.StartActivity(id, intent);
            if (window == null)
                return;
            window?.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.controlform_back_in));

            SetContentView(window.DecorView);
        }

        public override void OnBackPressed()
        {
            // A missing top child ends the call without popping anything.
            int length = idList?.Count ?? 0;
            if (length > 1)
            {
                Activity childActivity = LocalActivityManager.GetActivity(idList[length - 1]);
                if (childActivity == null)
                    return;

                FinishActivityFromChild(childActivity, 0);
            }
            else if (Parent is TabHostForm)
              (Parent as TabHostForm)?.OnBackPressed();
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // Back is consumed on key-down and handled on key-up, so one press runs OnBackPressed
            // once, when the key is released.
            if (keyCode == Keycode.Back)
                return true;
            return base.OnKeyDown(keyCode, e);
        }

        public override bool OnKeyUp([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if (keyCode == Keycode.Back)
            {
                OnBackPressed();
                return true;
            }
            return base.OnKeyUp(keyCode, e);
        }

        #endregion

        #region Form Navigate

        public void ShowHistoryList(Message message = null)
        {
            // Unwinding first leaves MenuForm as the only child, so the list opens directly above
            // it.
            FinishChildActivity();

            var intent = new Intent(this, typeof(HistoryListForm));
            if (message != null)
                intent.PutExtra("paramMessage", UtilShared.Serialized(message));
            intent.AddFlags(ActivityFlags.ClearTop);

            StartChildActivity(typeof(HistoryListForm).Name, intent);
        }

        public void ShowHistory(History history, Message message = null)
        {
            FinishChildActivity();

            var intent = new Intent(this, typeof(HistoryForm));
            // The history travels as JSON; when a message is given, its order state (as an int)
            // and its status are added as separate extras as well.
            intent.PutExtra("paramHistory", JsonConvert.SerializeObject(history));
            if (message != null)
            {
                intent.PutExtra("paramMessage", UtilShared.Serialized(message));
                intent.PutExtra("orderState", (int)message.OrderState);
                intent.PutExtra("orderStatus", message.OrderStatus);
            }
            intent.AddFlags(ActivityFlags.ClearTop);

            StartChildActivity(typeof(HistoryForm).Name, intent);
        }

        public void ShowMessageList(Message message)
        {
            FinishChildActivity();

            var intent = new Intent(this, typeof(MessageListForm));
            if (message != null)
                intent.PutExtra("paramMessage", UtilShared.Serialized(message));

            // No flag is set here, because StartChildActivity adds ClearTop itself for any id
            // other than the one on top.
            StartChildActivity(typeof(MessageListForm).Name, intent);
        }

        public void ShowBonusInfo()
        {
            FinishChildActivity();

            // Bonus info is opened through MenuForm with this group as the argument, not through
            // StartChildActivity.
            MenuForm.ShowBonusInfo(this);
        }

        #endregion
    }
}
