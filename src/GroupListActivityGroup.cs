/*
 * Runs a stack of child activities inside one ActivityGroup through LocalActivityManager, with
 * GroupListForm as the root started in OnCreate. idList records child ids from root to top and is
 * kept in step with the manager by every push and pop. StartChildActivity pushes a child or
 * re-shows the top one, and FinishActivityFromChild (also reached from the back key) pops the top
 * child and re-shows the one beneath it. FinishChildActivity unwinds to the root. When only the
 * root is left, back goes to the parent TabHostForm, and OnActivityResult sends results, chosen by
 * request code, to whichever child is on top.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;

using Newtonsoft.Json;

namespace DeliveryMobile
{
    [Activity(Label = "Группы", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    [Obsolete]
    public class GroupListActivityGroup : ActivityGroup
    {
        /// <summary>
        /// Child ids in start order; the last entry is the child on screen, and each id is also its
        /// key in LocalActivityManager.
        /// </summary>
        List<string> idList;

        /// <summary>
        /// Request codes that OnActivityResult tells apart to pick how the top child is notified.
        /// </summary>
        public const int REQUEST_CODE_PRODUCT_FORM = 1;
        public const int REQUEST_CODE_PROFILELOGINFORM = 2;
        public const int REQUESTCODE_ORDERTYPE_ADDRESS_LIST = 3;
        public const int REQUESTCODE_ORDERTYPE_TERMINAL_LIST = 4;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            idList = new List<string>();

            // The root child's id is its type name, so it always sits at index 0.
            StartChildActivity(typeof(GroupListForm).Name, new Intent(this, typeof(GroupListForm)));
        }

        public void StartChildActivity(string id, Intent intent)
        {
            // Starting the id already on top is treated as a re-show: SingleTop reuses that
            // instance and nothing is pushed. Any other id gets ClearTop and is appended. For
            // example, with [GroupListForm, ProductListForm], starting ProductListForm again
            // leaves the list unchanged, while a new id is added as a third entry. An id lower in
            // the stack is not matched and is appended again.
            bool isBack = ((idList.Count > 0) && (idList[idList.Count - 1] == id));
            if (isBack)
            {
                intent.AddFlags(ActivityFlags.SingleTop);
            }
            else
            {
                intent.AddFlags(ActivityFlags.ClearTop);
            }

            if (idList.Count > 0)
            {
                // The outgoing child is animated only when one is already shown; the first start
                // in OnCreate has none.
                LocalActivityManager.CurrentActivity?.Window?.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.slide_in_right_a));
            }

            Window window = LocalActivityManager.StartActivity(id, intent);
            // With no window, the list and the content view stay as they were.
            if (window == null) return;
            if ((idList.Count > 0) && (window != null))
            {
                window.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.slide_in_right));
            }
            if (!isBack)
            {
                idList.Add(id);
            }
            // The group's whole content is replaced by the started child's view.
            SetContentView(window.DecorView);
        }

        public void FinishChildActivity()
        {
            int count = idList?.Count ?? 0;
            // With zero or one entry there is nothing above the root to unwind.
            if (count <= 1) return;
            // Destroys children from the top down until only the root is left, e.g. [G, P, Q]
            // destroys Q, then P, leaving [G].
            while (idList.Count > 1)
            {
                LocalActivityManager.DestroyActivity(idList[idList.Count - 1], true);
                idList.RemoveAt(idList.Count - 1);
            }

            Intent intent = LocalActivityManager.GetActivity(idList[0])?.Intent;
            if (intent == null) return;

            // The root is restarted with its own intent plus SingleTop so that the existing
            // instance is shown again.
            Window window = LocalActivityManager.StartActivity(idList[0], intent.AddFlags(ActivityFlags.SingleTop));
            if (window == null) return;
            SetContentView(window.DecorView);
        }

        /// <summary>
        /// Ignores child and requestCode and always pops the top entry. With only the root left,
        /// the whole group finishes. For example, [G, P] destroys P, leaves [G] and re-shows G with
        /// a slide-in-from-left animation.
        /// </summary>
        public override void FinishActivityFromChild(Activity child, int requestCode)
        {
            if ((idList?.Count ?? 0) <= 0) return;

            int index = idList.Count - 1;
            if (index < 1)
            {
                Finish();
                return;
            }

            LocalActivityManager.CurrentActivity?.Window?.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.slide_in_left));
            LocalActivityManager.DestroyActivity(idList[index], true);
            idList.RemoveAt(index);
            index--;
            if (idList.Count <= 0) return;

            string id = idList[index];
            // The activity beneath is re-shown with the intent it was started with; without one,
            // the popped state stands but the view is not switched.
            Intent intent = LocalActivityManager.GetActivity(id)?.Intent;
            if (intent == null) return;

            Window window = LocalActivityManager.StartActivity(id, intent);
            if (window == null) return;
            if (window != null)
            {
                window.DecorView?.StartAnimation(AnimationUtils.LoadAnimation(this, Resource.Animation.slide_in_left_a));
            }
            SetContentView(window.DecorView);
        }

        public override void OnBackPressed()
        {
            int count = idList?.Count ?? 0;
            // Back with more than one child pops the top one. Otherwise it is handed to the
            // parent, and nothing happens if the parent is not a TabHostForm.
            if (count > 1)
            {
                Activity activity = LocalActivityManager.GetActivity(idList[count - 1]);
                if (activity == null) return;
                FinishActivityFromChild(activity, 0);
            }
            else
            {
                (Parent as TabHostForm)?.OnBackPressed();
            }
        }

        public override bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            // Back is consumed on key down so the default handling never runs, and OnKeyUp runs
            // the back action once per press.
            if (keyCode == Keycode.Back)
            {
                return true;
            }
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

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // Every case reads the top child, so an empty stack ends handling.
            if ((idList?.Count ?? 0) <= 0) return;

            switch (requestCode)
            {
                case REQUEST_CODE_PRODUCT_FORM:
                    if (data == null) return;
                    // The -1 default makes a result without a position a no-op.
                    int position = data.GetIntExtra("paramPosition", -1);
                    if (position < 0) return;
                    Activity activity = LocalActivityManager.GetActivity(idList[idList.Count - 1]);
                    if (activity == null) return;
                    // The top child may be either list form, and whichever it is scrolls to the
                    // returned product position.
                    GroupListForm groupListForm = activity as GroupListForm;
                    if (groupListForm != null)
                    {
                        groupListForm?.ScrollToProductPosition(position);
                    }
                    else
                    {
                        ProductListForm productListFrom = activity as ProductListForm;
                        productListFrom?.ScrollToProductPosition(position);
                    }

                    break;
                case REQUEST_CODE_PROFILELOGINFORM:
                    // The checkout goes ahead only if authorization is not required or the bonus
                    // system became active; otherwise ShowOrderCheckoutActivity is not called.
                    if ((AppConfig.External.OrderSendAuthorizationRequired) && (!AppSettings.BonusSystem.IsActive)) break;

                    Activity profileLoginFormActivity = LocalActivityManager.GetActivity(idList[idList.Count - 1]);
                    if (profileLoginFormActivity == null) return;

                    ProductListForm productPageForm = profileLoginFormActivity as ProductListForm;
                    // Only a ProductListForm on top continues to checkout; any other top child
                    // ignores this result.
                    productPageForm?.ShowOrderCheckoutActivity(null, null);
                    break;
                case REQUESTCODE_ORDERTYPE_ADDRESS_LIST:
                    // Address and terminal picks are passed on only with an Ok result carrying
                    // data, and only to a GroupListForm on top.
                    if ((resultCode != Result.Ok) || (data == null)) return;
                    Activity addressListFormActivity = LocalActivityManager.GetActivity(idList[idList.Count - 1]);
                    if (addressListFormActivity == null) return;
                    GroupListForm addressGroupListForm = addressListFormActivity as GroupListForm;
                    addressGroupListForm?.AddressListFormCallback(data);
                    break;
                case REQUESTCODE_ORDERTYPE_TERMINAL_LIST:
                    if ((resultCode != Result.Ok) || (data == null)) return;
                    Activity terminalListFormActivity = LocalActivityManager.GetActivity(idList[idList.Count - 1]);
                    if (terminalListFormActivity == null) return;
                    GroupListForm terminalGroupListForm = terminalListFormActivity as GroupListForm;
                    terminalGroupListForm?.TerminalListFormCallback(data);
                    break;
            }
        }
    }
}
