/*
 * Hosts a stack of child activities inside one ActivityGroup, rooted at AboutForm, and shows the
 * top child's window as its own content. idList mirrors that stack by id. StartChildActivity
 * pushes a child, or reuses the top one when the same id is started again. FinishActivityFromChild
 * pops one level with a back animation, and FinishChildActivity unwinds to the root. OnBackPressed
 * pops while more than one child is open and otherwise forwards the key to a TabHostForm parent.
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
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeliveryMobile
{
    [Activity(Label = "О Компании", ScreenOrientation = ScreenOrientation.Portrait)]
    [Obsolete]
    public class AboutActivityGroup : ActivityGroup
    {
        #region Members Variables

        /// <summary>
        /// Ids of the open child activities, root first and the one on screen last; each push and
        /// pop updates it together with LocalActivityManager.
        /// </summary>
        List<string> idList;

        #endregion

        #region Structure

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            idList = new List<string>();
            // The type name is the LocalActivityManager id, so a given form always maps to the
            // same child slot.
            StartChildActivity(typeof(AboutForm).Name, new Intent(this, typeof(AboutForm)));
        }

        public void StartChildActivity(string id, Intent intent)
        {
            // Starting the id that is already on top reuses that instance with SingleTop and
            // leaves idList unchanged; any other id gets ClearTop and is pushed. Example: with
            // idList [AboutForm], starting AboutForm again is a repeat, while starting another
            // form makes the list two entries long.
            var repeatIntent = (idList.Count > 0) && (idList[idList.Count - 1] == id);
            if (repeatIntent)
                intent.AddFlags(ActivityFlags.SingleTop);
            else
                intent.AddFlags(ActivityFlags.ClearTop);

            // The outgoing animation plays only when a child is already shown, so the first form
            // appears without it.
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
            // With only the root open, or nothing, there is nothing to unwind.
            if ((idList?.Count ?? 0) <= 1)
                return;

            while (idList.Count > 1)
            {
                LocalActivityManager.DestroyActivity(idList[idList.Count - 1], true);
                idList.RemoveAt(idList.Count - 1);
            }

            // The root is restarted with its own earlier intent plus SingleTop, so the existing
            // instance comes back rather than a new one.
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

            // index points at the top entry; index 0 means only the root remains, so the whole
            // group finishes instead of popping.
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
            // The child now on top is restarted with the intent it was created with, which brings
            // its window back.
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
            // More than one entry means a child can be popped; at the root the key goes to the
            // parent only when that parent is a TabHostForm.
            int length = idList.Count;
            if (length > 1)
            {
                Activity childActivity = LocalActivityManager.GetActivity(idList[length - 1]);
                FinishActivityFromChild(childActivity, 0);
            }
            else if (Parent is TabHostForm)
               (Parent as TabHostForm)?.OnBackPressed();
        }

        #endregion
    }
}
