/*
 * Shows the user's posts from the local data store in a list and lets them sync, page in older
 * posts, act on item controls and select posts in a support action mode to copy, share or delete
 * them. OnAttach must run before OnCreateView, because the list adapter and every handler use the
 * Home activity and AppState it sets. Posts are reloaded from AppState.Dal by OnMessageUpdated and
 * ShowMorePosts, and UpdatePostProgress moves send-state changes onto the UI thread. Control taps
 * arrive in OnClick, which reads the list position from the control's Tag. Inline audio uses one
 * MediaPlayer at a time, tracked by audioIndex, with a timer that copies the playback position to
 * the row's seek bar.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Threading;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Net;
using Android.Webkit;
using Android.Text;
using Android.Support.V4.View;
using Android.Support.V4.Content;
using Android.Support.V4.Widget;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Support.V7.View;
using Android.Media;
using Timer = System.Timers.Timer;
using ActionMode = Android.Support.V7.View.ActionMode;
using ShareActionProvider = Android.Support.V7.Widget.ShareActionProvider;
using ClipboardManager = Android.Text.ClipboardManager;

using Institute = AppLib;
using PxtDroidCore;

namespace institute
{
    /// <summary>
    /// The fragment is its own click, long-click, action-mode, scan and seek-bar listener, and it
    /// passes itself to the adapter. OnClick, OnLongClick and OnStopTrackingTouch parse the row
    /// position from the control's Tag with int.Parse, so a tag that is not a numeric string
    /// throws.
    /// </summary>
    public class MessageFragment : PxtDroidCore.Fragment, View.IOnClickListener, 
        ActionMode.ICallback, View.IOnLongClickListener, MediaScannerConnection.IOnScanCompletedListener, SeekBar.IOnSeekBarChangeListener
    {
        /// <summary>
        /// Set by OnAttach with an "as" cast, so it is null when the host activity is not a Home,
        /// and the AppState lookup on the next line of OnAttach then throws.
        /// </summary>
        Home Home;
        MainState AppState;
        View FragView;

        public MessageListAdapter listViewAdapter;

        /// <summary>
        /// Non-null only while multi-select is active. Click handlers check it to choose between
        /// toggling a selection and running the control's normal action. OnDestroyActionMode sets
        /// it back to null.
        /// </summary>
        ActionMode actionMode;
        ListView listView;
        /// <summary>
        /// The share provider, its intent and the two action-mode menu items are created while the
        /// action mode is active and disposed in OnDestroyActionMode. AddRemovePostSelection relies
        /// on them, so it may only run after OnCreateActionMode.
        /// </summary>
        ShareActionProvider shareActionProvider;
        Intent shareActionIntent;
        IMenuItem shareActionMenuItem, copyActionMenuItem;

        ProgressBar pbPost;
        SwipeRefreshLayout srLayout;
        LinearLayout llStartup, llMain;

        /// <summary>
        /// Read once in OnCreateView. It is passed to every UpdatePostList call, and the first
        /// OnResume uses it to scroll to the first unread post and then sets it to 0.
        /// </summary>
        int unreadCount;
        /// <summary>
        /// Makes the scroll to the first unread post happen only on the first resume of this
        /// fragment instance.
        /// </summary>
        bool unreadCountUsed;

        /// <summary>
        /// Dim-screen wake lock held while inline audio plays. It is acquired in OnAudioBtnTapped
        /// and released on stop, on completion and in StopPlaying.
        /// </summary>
        PowerManager.WakeLock dimScreenWakeLock;

        OptionalProgressIndicator opi;
        SimpleAlertDialog prompt;

        /// <summary>
        /// State of the audio post that is playing now. These fields are the player and the seek
        /// bar, time label and button of its row. audioLength is the clip length formatted as mm:ss
        /// from the seek bar's Max.
        /// </summary>
        MediaPlayer audioPlayer;
        SeekBar audioSeekBar;
        TextView audioTimeInfo;
        ImageView audioButton;
        string audioLength;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so OnAudioTimerTick moves
        /// every view change onto the UI thread.
        /// </summary>
        Timer audioTimer;

        public override void OnAttach(Android.App.Activity activity)
        {
            base.OnAttach(activity);

            Home = activity as Home;
            AppState = (Home.Application as MainApp).AppState;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The layout is inflated with no parent, so no layout parameters from the container
            // are applied to the root.
            FragView = inflater.Inflate(Resource.Layout.MessageFragment, null);

            unreadCount = Institute.Global.GetUnreadMesageCount();

            llStartup = FragView.FindViewById<LinearLayout>(Resource.Id.llStartup);
            llMain = FragView.FindViewById<LinearLayout>(Resource.Id.llMain);
            // The startup layout is shown first. OnResume swaps it for the main layout after a
            // one-second delay.
            llStartup.Visibility = ViewStates.Visible;
            llMain.Visibility = ViewStates.Invisible;

            pbPost = FragView.FindViewById<ProgressBar>(Resource.Id.pbPost);
            pbPost.Visibility = ViewStates.Gone;

            srLayout = FragView.FindViewById<SwipeRefreshLayout>(Resource.Id.srLayout);
            srLayout.SetColorSchemeResources(Resource.Color.msgRefreshColor_1,
                Resource.Color.msgRefreshColor_2, Resource.Color.msgRefreshColor_3, Resource.Color.msgRefreshColor_4);
            // The swipe gesture is turned off. SetRefreshIndicator turns the layout on only to
            // show its spinner, so the layout serves only as a progress indicator.
            srLayout.Enabled = false;

            listView = FragView.FindViewById<ListView>(Resource.Id.listView);
            listViewAdapter = new MessageListAdapter(Home, AppState, this);
            listView.Adapter = listViewAdapter;
            // Normal transcript mode makes the list scroll to new rows at the bottom only when the
            // last row is already in view.
            listView.ChoiceMode = ChoiceMode.Multiple;
            listView.TranscriptMode = TranscriptMode.Normal;

            listView.ItemClick += (o, e) =>
            {
                // Only rows whose root view has the rlItem id are handled. Clicks on any other row
                // view are ignored.
                if (e.View.Id != Resource.Id.rlItem)
                    return;

                OnListItemClick(e.Position, e.View);
            };

            listView.ItemLongClick += (o, e) =>
            {
                if (e.View.Id != Resource.Id.rlItem)
                    return;

                OnListItemLongClick(e.Position, e.View);
            };

            return FragView;
        }

        public void InitMessageSync(bool enableIndicator = false)
        {
            // With no connection the user sees a toast and the indicator is cleared, and no sync
            // is started. Otherwise InstMsgSyncService is started with src set to "user".
            if (Institute.Global.GetInternetConnectionType() == Institute.Global.NetworkState.NoConnection)
            {
                Toast.MakeText(Home, "No Internet.", ToastLength.Short).Show();
                SetRefreshIndicator(false);
            }
            else
            {
                if (enableIndicator)
                    SetRefreshIndicator(true);

                Intent msgSyncService = new Intent(Home, typeof(Institute.InstMsgSyncService));
                msgSyncService.PutExtra("src", "user");
                Home.StartService(msgSyncService);
            }
        }

        public void SetRefreshIndicator(bool state)
        {
            // Enabled is set before Refreshing when showing and after it when hiding, so the
            // spinner is never shown while the layout is off. Exceptions are swallowed, so a call
            // made before srLayout exists does nothing.
            try
            {
                if (state)
                {
                    srLayout.Enabled = true;
                    srLayout.Refreshing = true;
                }
                else
                {
                    srLayout.Refreshing = false;
                    srLayout.Enabled = false;
                }
            }
            catch (Exception e)
            {
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            Home.AppToolbar.Visibility = ViewStates.Visible;

            // The spinner is restored to match a sync that may have started while the fragment was
            // paused.
            if (AppState.IsMsgSyncCallInProgress)
                SetRefreshIndicator(true);
            else
                SetRefreshIndicator(false);

            // The UI work is queued from a background task, so it runs after OnResume returns
            // rather than inside it.
            Task.Run(() =>
            {
                Home.RunOnUiThread(() =>
                {
                    OnMessageUpdated();

                    if (!unreadCountUsed)
                    {
                        unreadCountUsed = true;

                        // Scrolls to the first unread post. For example, 50 rows and 5 unread
                        // select row 45. With no unread posts, Count itself is passed, which
                        // SelectLatestRow accepts as the end of the list.
                        SelectLatestRow(listViewAdapter.Count - unreadCount);
                        unreadCount = 0;
                    }

                    // A sync recorded as pending is started here with the spinner shown.
                    if (Institute.Global.GetSyncPending())
                        InitMessageSync(true);
                });

                Task.Run(() =>
                {
                    // The startup layout stays up for at least one second, however quickly the
                    // list loads.
                    Thread.Sleep(1000);

                    Home.RunOnUiThread(() =>
                    {
                        llStartup.Visibility = ViewStates.Gone;
                        llMain.Visibility = ViewStates.Visible;
                    });
                });
            });
        }

        public void OnMessageUpdated()
        {
            try
            {
                // Reloads the list from the data store and keeps the unread count, so the adapter
                // can still mark unread posts.
                listViewAdapter.UpdatePostList(AppState.Dal, unreadCount);

                if (listViewAdapter.Count == 0)
                {
                    isNoPost = true;

                    FragView.FindViewById<TextView>(Resource.Id.tvNoPost).Visibility = ViewStates.Visible;

                    // The options menu may not exist yet, so each menu change checks for null.
                    // When the list is empty, the "show older posts" item and the delete item are
                    // hidden.
                    if (Home.MessageOptionMenu != null)
                        Home.MessageOptionMenu.FindItem(Resource.Id.show_older_posts).SetVisible(false);
                }
                else
                {
                    isNoPost = false;

                    FragView.FindViewById<TextView>(Resource.Id.tvNoPost).Visibility = ViewStates.Gone;

                    if (Home.MessageOptionMenu != null)
                        Home.MessageOptionMenu.FindItem(Resource.Id.show_older_posts).SetVisible(true);
                }

                if (Home.MessageOptionMenu != null)
                    Home.MessageOptionMenu.FindItem(Resource.Id.menu_message_delete).SetVisible(!isNoPost);

                // The stored unread count is reset and a collection is forced off the UI thread,
                // after the list has been rebuilt.
                Task.Run(() =>
                {
                    Institute.Global.ResetUnreadMessageCount();
                    GC.Collect();
                });
            }
            catch (Exception e)
            {
            }
        }

        public bool OnShareTargetSelected(Android.Widget.ShareActionProvider source, Intent intent)
        {
            // Returning true closes the menu after a share target is picked.
            return true;  // close menu
        }

        private void OnListItemClick(int position, View v)
        {
            // The "more posts" row loads older posts in either mode. Other rows react here only
            // while the action mode is active. Outside it, a plain row tap does nothing.
            if (listViewAdapter.GetItemViewType(position) == MessageListAdapter.TYPE_MORE_POSTS)
            {
                ShowMorePosts();
                return;
            }

            if (actionMode != null)
            {
                // The row whose audio is playing cannot be selected.
                if (audioIndex != -1 && position == audioIndex)
                    return;

                // Only posts whose state is SEND_SUCCESS or SEND_FAIL can be selected. Posts in
                // any other state, such as still sending, are skipped.
                if (listViewAdapter[position].State == Institute.Global.PostState.SEND_SUCCESS || listViewAdapter[position].State == Institute.Global.PostState.SEND_FAIL)
                {
                    if (v != null)
                    {
                        // A true result from the adapter toggle gets the grey border and false
                        // gets the plain border. Selection is therefore shown by redrawing the
                        // row's content area.
                        if (AddRemovePostSelection(listViewAdapter[position].ID))
                            v.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border_grey);
                        else
                            v.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border);
                    }
                    else
                    {
                        // With no row view given, the view is found by its offset from the first
                        // visible row. For example, first visible position 10, no headers and
                        // position 13 give child 3. Rows that are off screen are left unchanged.
                        int topRowVerticalPosition = listView.FirstVisiblePosition - listView.HeaderViewsCount;
                        int index = position - topRowVerticalPosition;

                        if (index < 0 || index >= listView.ChildCount)
                            return;

                        View vi = listView.GetChildAt(index);

                        if (AddRemovePostSelection(listViewAdapter[position].ID))
                            vi.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border_grey);
                        else
                            vi.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border);
                    }
                }
            }
        }

        public void ShowMorePosts()
        {
            // The count before loading is kept so the view can stay on the same post after older
            // posts are added.
            int oldPostCount = listViewAdapter.Count;
            
            // show more posts
            listViewAdapter.UpdatePostList(AppState.Dal, unreadCount, true);

            if (listViewAdapter.Count == 0)
            {
                isNoPost = true;

                FragView.FindViewById<TextView>(Resource.Id.tvNoPost).Visibility = ViewStates.Visible;

                if (Home.MessageOptionMenu != null)
                    Home.MessageOptionMenu.FindItem(Resource.Id.show_older_posts).SetVisible(false);
            }
            else
            {
                isNoPost = false;

                FragView.FindViewById<TextView>(Resource.Id.tvNoPost).Visibility = ViewStates.Gone;

                if (Home.MessageOptionMenu != null)
                    Home.MessageOptionMenu.FindItem(Resource.Id.show_older_posts).SetVisible(true);

                // Selects the number of rows added. For example, 20 rows before and 35 after give
                // SetSelection(15).
                listView.SetSelection(listViewAdapter.Count - oldPostCount);
            }

            // The same forced collection as in OnMessageUpdated, off the UI thread.
            Task.Run(() =>
            {
                GC.Collect();
            });
        }

        private void AcquireWakelock()
        {
            // Only the PowerManager wrapper is disposed at the end of the using block. The wake
            // lock is kept in dimScreenWakeLock until ReleaseWakelock.
            using (PowerManager powerManager = PowerManager.FromContext(Android.App.Application.Context))
            {
                dimScreenWakeLock = powerManager.NewWakeLock(WakeLockFlags.ScreenDim, "impop");
                if (dimScreenWakeLock != null)
                    dimScreenWakeLock.Acquire();
            }
        }

        private void ReleaseWakelock()
        {
            // Release, Dispose and clearing the field happen together, so further calls do nothing
            // until a new lock is acquired.
            if (dimScreenWakeLock != null)
            {
                dimScreenWakeLock.Release();
                dimScreenWakeLock.Dispose();
                dimScreenWakeLock = null;
            }
        }

        private void OnListItemLongClick(int position, View v)
        {
            // Long clicks start the action mode only. While it is active they are ignored, and
            // plain clicks toggle the selection instead.
            if(actionMode != null)
                return;

            if (listViewAdapter.GetItemViewType(position) == MessageListAdapter.TYPE_MORE_POSTS)
                return;

            if (audioIndex != -1 && audioIndex == position)
                return;

            // A long press on the audio button itself is treated as a press with no row view, so
            // the row is found by its position.
            if (v != null && v.Id == Resource.Id.ivAudioBtn)
                v = null;

            if (listViewAdapter[position].State == Institute.Global.PostState.SEND_SUCCESS || listViewAdapter[position].State == Institute.Global.PostState.SEND_FAIL)
            {
                // The action mode is started before the first selection is toggled. Starting it
                // runs OnCreateActionMode, which sets the menu items and share provider that
                // AddRemovePostSelection uses.
                actionMode = Home.StartSupportActionMode(this);

                if (v != null)
                {
                    if (AddRemovePostSelection(listViewAdapter[position].ID))
                        v.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border_grey);
                    else
                        v.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border);
                }
                else
                {
                    int topRowVerticalPosition = listView.FirstVisiblePosition - listView.HeaderViewsCount;
                    int index = position - topRowVerticalPosition;

                    if (index < 0 || index >= listView.ChildCount)
                        return;

                    View vi = listView.GetChildAt(index);

                    if (AddRemovePostSelection(listViewAdapter[position].ID))
                        vi.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border_grey);
                    else
                        vi.FindViewById<LinearLayout>(Resource.Id.content_area1).SetBackgroundResource(Resource.Drawable.post_border);
                }
            }
        }

        public void UpdatePostProgress(string pId, int postState)
        {
            // Called from outside the UI thread, so all adapter and view work is moved onto it.
            // Any exception is swallowed.
            Home.RunOnUiThread(() =>
            {
                try
                {
                    // The loop finds the item whose Key equals pId. If no item matches, i ends
                    // equal to m and the method returns, so the -10 start value is never used.
                    int i, oldPostState = -10;
                    int m = listViewAdapter.Count;
                    for (i = 0; i < m; i++)
                    {
                        if (listViewAdapter[i].Key == pId)
                        {
                            oldPostState = listViewAdapter[i].State;
                            listViewAdapter[i].State = postState;
                            break;
                        }
                    }
                    if (i == m)
                        return;

                    if (postState == Institute.Global.PostState.SEND_SUCCESS)
                    {
                        // After a successful send, the stored ID, Key, timestamps, author and
                        // audio length are copied into the list item. An ID of 0 in the query
                        // result means no matching row, and the item is then left as it is.
                        Institute.PostQuickDetail q = AppState.Dal.QueryRecord<Institute.PostQuickDetail>("Select ID, Key, PostedAt, PostedByUser, AudioDurationInMs from Post where ID = ?", new object[] {
                            listViewAdapter[i].ID });

                        if (q.ID != 0)
                        {
                            listViewAdapter[i].Key = q.Key;
                            listViewAdapter[i].PostedAt = q.PostedAt;
                            listViewAdapter[i].PostedByUser = q.PostedByUser;
                            listViewAdapter[i].AudioDurationInMs = q.AudioDurationInMs;
                        }
                    }

                    // Only a row that is on screen gets its progress views reset. Off-screen rows
                    // pick up the new state when the adapter next draws them.
                    var v = GetViewFromItemPosition(i);
                    if (v != null)
                    {
                        listViewAdapter.ResetProgressState(v, i);

                        if (postState == Institute.Global.PostState.SEND_SUCCESS ||
                            oldPostState == Institute.Global.PostState.DOWNLOAD_RETRY ||
                            oldPostState == Institute.Global.PostState.SEND_FAIL)
                        {
                            // Scrolls only when the updated post is the last row, so a newly sent
                            // or retried post stays in view.
                            if (i == listViewAdapter.Count - 1)
                                listView.SetSelection(i);
                        }
                    }
                }
                catch (Exception e)
                {
                }
            });
        }

        private bool AddRemovePostSelection(int postId)
        {
            // Toggles the post in the adapter's selection. The returned value is passed on to
            // callers to choose the row border.
            bool ret = listViewAdapter.AddRemovePostSelection(postId);

            if (listViewAdapter.SelectedItemIds.Count == 0)
            {
                // Removing the last selection ends the action mode. OnDestroyActionMode then
                // clears all selections and disposes the menu objects.
                actionMode.Finish();
            }
            else
            {
                // reset share & copy action menu state
                int postType = (int)MessageType.EnglishLessonText;
                // Both values are filled through ref by AreAllSelectedItemsSameType. The
                // EnglishLessonText start value hides both actions if the type is not replaced.
                string filename = "";

                // Share and copy are hidden for mixed types, for EnglishLessonText posts, and for
                // more than one image or audio post. Any number of Text posts still allows copy.
                if (!listViewAdapter.AreAllSelectedItemsSameType(ref postType, ref filename) ||
                    postType == (int)MessageType.EnglishLessonText ||
                    ((postType == (int)MessageType.Image || postType == (int)MessageType.Audio) && listViewAdapter.SelectedItemIds.Count > 1))
                {
                    shareActionMenuItem.SetVisible(false);
                    copyActionMenuItem.SetVisible(false);

                    if (shareActionIntent != null)
                    {
                        shareActionIntent.Dispose();
                        shareActionIntent = null;
                    }

                    if (shareActionProvider != null)
                        shareActionProvider.SetShareIntent(null);
                }
                else
                {
                    // Any type without a case here keeps whatever share and copy visibility the
                    // items already had.
                    switch (postType)
                    {
                        case (int)MessageType.Text:
                            shareActionMenuItem.SetVisible(false);
                            copyActionMenuItem.SetVisible(true);
                            break;

                        case (int)MessageType.Image:
                            shareActionMenuItem.SetVisible(true);
                            copyActionMenuItem.SetVisible(false);

                            // A single image is shared through a FileProvider content URI under
                            // the package name plus ".provider". The receiving app is given read
                            // permission on that URI.
                            shareActionIntent = new Intent(Intent.ActionSend);
                            shareActionIntent.SetType("image/*");
                            Java.IO.File f = new Java.IO.File(Path.Combine(AppState.MessageFilesPath, filename));
                            Android.Net.Uri uriToImage = FileProvider.GetUriForFile(Home, Home.ApplicationContext.PackageName + ".provider", f);
                            shareActionIntent.PutExtra(Intent.ExtraStream, uriToImage);
                            shareActionIntent.AddFlags(ActivityFlags.GrantReadUriPermission);

                            shareActionProvider.SetShareIntent(shareActionIntent);
                            f.Dispose();
                            break;

                        case (int)MessageType.Audio:
                            shareActionMenuItem.SetVisible(true);
                            copyActionMenuItem.SetVisible(false);

                            string fileName = Path.Combine(AppState.MessageFilesPath, filename);
                            string extension = MimeTypeMap.GetFileExtensionFromUrl(fileName);
                            string mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(extension);
                            if (string.IsNullOrEmpty(mimeType))
                                mimeType = "*/*";

                            using (Java.IO.File f2 = new Java.IO.File(fileName))
                            {
                                shareActionIntent = new Intent(Intent.ActionSend);
                                shareActionIntent.SetType(mimeType);
                                Android.Net.Uri uriToSoundFile = FileProvider.GetUriForFile(Home, Home.ApplicationContext.PackageName + ".provider", f2);
                                shareActionIntent.PutExtra(Intent.ExtraStream, uriToSoundFile);
                                shareActionIntent.AddFlags(ActivityFlags.GrantReadUriPermission);

                                shareActionProvider.SetShareIntent(shareActionIntent);
                            }
                            break;
                    }
                }

                // The title is the selection count, for example " 3 selected".
                actionMode.Title = " " + listViewAdapter.SelectedItemIds.Count.ToString() + " selected";
            }

            return ret;
        }

        // ActionMode.ICallback implementation
        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            // The menu items and share provider kept here are what AddRemovePostSelection later
            // shows, hides and fills.
            Home.MenuInflater.Inflate(Resource.Menu.menu_in_action_mode, menu);
            copyActionMenuItem = menu.FindItem(Resource.Id.copy_text_message);
            shareActionMenuItem = menu.FindItem(Resource.Id.action_share);

            shareActionProvider = new ShareActionProvider(Home);
            var shareProvider = MenuItemCompat.GetActionProvider(shareActionMenuItem);
            // The share provider is taken from the share menu item's action provider and cast to
            // the support ShareActionProvider type.
            shareActionProvider = shareProvider.JavaCast<ShareActionProvider>();

            // Returning true lets the action mode start.
            return true;
        }

        //ActionMode.ICallback implementation
        public void OnDestroyActionMode(ActionMode mode)
        {
            // Clears every selection and redraws the list so that the grey borders go away.
            listViewAdapter.DeselectAllItems();
            listViewAdapter.NotifyDataSetChanged();

            // Nulling actionMode makes row and control clicks act normally again.
            actionMode = null;

            if (shareActionProvider != null)
            {
                shareActionProvider.Dispose();
                shareActionProvider = null;
            }

            if (shareActionIntent != null)
            {
                shareActionIntent.Dispose();
                shareActionIntent = null;
            }

            if (shareActionMenuItem != null)
            {
                shareActionMenuItem.Dispose();
                shareActionMenuItem = null;
            }

            if (copyActionMenuItem != null)
            {
                copyActionMenuItem.Dispose();
                copyActionMenuItem = null;
            }
        }

        // ActionMode.ICallback implementation
        public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
        {
            // Returns true for any item, so every action item click counts as handled.
            string msgText;
            switch (item.ItemId)
            {
                case Resource.Id.copy_text_message:
                    // Copy uses the text-only clipboard service. The mode ends only when there was
                    // text to copy.
                    msgText = listViewAdapter.GetSelectedItemTextMessages();
                    if (!string.IsNullOrEmpty(msgText))
                    {
                        ClipboardManager clipboard = (ClipboardManager)Home.GetSystemService(Context.ClipboardService);
                        clipboard.Text = msgText;
                        Toast.MakeText(Home, "Copied to clipboard.", ToastLength.Short).Show();
                        actionMode.Finish();
                    }
                    break;

                case Resource.Id.delete_message:
                    if (listViewAdapter.SelectedItemIds.Count > 0)
                    {
                        // construct comma separated post id list
                        string postIds = string.Empty;
                        int count = 0;
                        foreach (int pid in listViewAdapter.SelectedItemIds)
                        {
                            if (count == 0)
                            {
                                postIds += pid.ToString();
                                count++;
                            }
                            else
                                postIds += ("," + pid.ToString());
                        }

                        prompt = new SimpleAlertDialog(Home, Resource.Style.AlertDialogTheme, string.Empty, "Delete selected message(s)?", null);
                        prompt.SetNegativeButton("Cancel", (s2, e2) =>
                        {
                            prompt = null;
                        });

                        // Deletion and the end of the action mode happen only after the user
                        // confirms. Cancel only drops the dialog.
                        prompt.SetPositiveButton("Delete", (s2, e2) =>
                        {
                            DeletePosts(Home, postIds);
                            actionMode.Finish();

                            prompt = null;
                        });

                        prompt.Display();
                    }
                    break;
            }

            return true;
        }

        // ActionMode.ICallback implementation
        public bool OnPrepareActionMode(ActionMode mode, IMenu menu)
        {
            // Returning false means the action-mode menu is not changed after it is created.
            return false;
        }

        public void SelectLatestRow(int position = -1)
        {
            // A negative or too-large position becomes Count, which is one past the last row. For
            // example, 30 rows with position 35 or -1 give 30.
            if (position < 0 || position > listViewAdapter.Count)
                position = listViewAdapter.Count;

            // Posting the call defers the selection until pending list layout has run.
            listView.Post(() =>
            {
                listView.SetSelection(position);
            });
        }

        /// <summary>
        /// The service is given the command "DeleteLocalPosts" and the comma-separated IDs.
        /// InitDeleteAllPosts sends the same command with no ID list.
        /// </summary>
        public void DeletePosts(Context context, string postIds)
        {
            Intent postService = new Intent(context, typeof(Institute.InstAppMsgService));
            postService.PutExtra("cmd", "DeleteLocalPosts");
            postService.PutExtra("postIds", postIds);
            Home.StartService(postService);
        }

        private void TryDisableNoPostMessage()
        {
            // Acts only while the empty-list flag is set. It shows the label while the list is
            // still empty, and otherwise hides the label and clears the flag.
            if (isNoPost)
            {
                if (listViewAdapter.Count == 0)
                    FragView.FindViewById<TextView>(Resource.Id.tvNoPost).Visibility = ViewStates.Visible;
                else
                {
                    isNoPost = false;
                    FragView.FindViewById<TextView>(Resource.Id.tvNoPost).Visibility = ViewStates.Gone;
                }
            }
        }

        private void OnAudioBtnTapped(int postPosition)
        {
            if (audioIndex == postPosition)  // pause or resume current audio
            {
                // A tap on the playing row releases the player rather than pausing it. The next
                // tap therefore plays from the seek bar's current position.
                if (audioPlayer != null)
                    DiscardAudioPlayer();

                StopAudioTimer();

                audioIndex = -1;  // resume or stop

                View v = GetViewFromItemPosition(postPosition);
                if (v != null)
                    v.FindViewById<ImageView>(Resource.Id.AudioPlayPauseBtn).SetImageResource(Resource.Drawable.voice_play);

                ReleaseWakelock();
            }
            else
            {
                // A tap on another row goes on only if that row is on screen, because its seek
                // bar, label and button are needed.
                View v = GetViewFromItemPosition(postPosition);
                if (v != null)
                {
                    if (audioPlayer != null)
                    {
                        int resetPlayBtn = audioIndex;
                        // StopPlaying sets audioIndex to -1, so the previous row's index is saved
                        // first to reset its button.
                        StopPlaying();  // stop previous data

                        if (resetPlayBtn != -1)
                        {
                            View v2 = GetViewFromItemPosition(resetPlayBtn);  // reset previous audio player controls
                            if (v2 != null)
                                v2.FindViewById<ImageView>(Resource.Id.AudioPlayPauseBtn).SetImageResource(Resource.Drawable.voice_play);
                        }
                    }

                    // Covers an index left set when no player exists. That row's button is reset
                    // to the play icon.
                    if (audioIndex != -1)
                    {
                        View v2 = GetViewFromItemPosition(audioIndex);
                        if (v2 != null)
                            v2.FindViewById<ImageView>(Resource.Id.AudioPlayPauseBtn).SetImageResource(Resource.Drawable.voice_play);

                        audioIndex = -1;
                    }

                    string fileName = Path.Combine(AppState.MessageFilesPath, listViewAdapter[postPosition].LocalImageFileName);

                    audioSeekBar = v.FindViewById<SeekBar>(Resource.Id.SeekBar);
                    audioTimeInfo = v.FindViewById<TextView>(Resource.Id.AudioDurationdTextView);
                    audioButton = v.FindViewById<ImageView>(Resource.Id.AudioPlayPauseBtn);

                    // When the file is missing or the row has no seek bar or label, nothing plays
                    // and audioIndex stays -1.
                    if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName) && audioSeekBar != null && audioTimeInfo != null)
                    {
                        audioPlayer = new MediaPlayer();

                        if (audioPlayer == null)
                        {
                            Toast.MakeText(Home, "Failed to initialize audio player.", ToastLength.Short).Show();

                            audioSeekBar = null;
                            audioTimeInfo = null;
                            audioButton = null;
                            audioIndex = -1;

                            return;
                        }

                        try
                        {
                            audioPlayer.SetDataSource(fileName);
                            audioPlayer.Prepare();
                            audioPlayer.Looping = false;
                            audioPlayer.SetVolume(1.0f, 1.0f);
                            // Playback starts where the user last dragged the seek bar, which is
                            // in milliseconds like the player's position.
                            audioPlayer.SeekTo(audioSeekBar.Progress);

                            // The seek bar Max is the clip length in milliseconds. For example,
                            // 83000 gives "01:23". mm shows only the minutes part, so hours are
                            // not shown.
                            audioLength = new TimeSpan(0, 0, 0, 0, audioSeekBar.Max).ToString("mm\\:ss");

                            // On natural completion, the timer and player are torn down and the
                            // visible seek bar and label are set back to zero. The stop icon goes
                            // back to play and the wake lock is released.
                            audioPlayer.Completion += delegate
                            {
                                StopAudioTimer();
                                DiscardAudioPlayer();

                                if (audioSeekBar != null && audioTimeInfo != null && audioSeekBar.IsShown)
                                {
                                    audioSeekBar.Progress = 0;
                                    audioTimeInfo.Text = "00:00" + " / " + audioLength;
                                }

                                if (audioButton != null)
                                    audioButton.SetImageResource(Resource.Drawable.voice_play);

                                audioIndex = -1;

                                ReleaseWakelock();
                            };

                            audioPlayer.Start();

                            // Polls the playback position every 100 ms.
                            StartAudioTimer(100);

                            // The index is set only after Start succeeds, so a failure above
                            // leaves no row marked as playing.
                            audioIndex = postPosition;
                            v.FindViewById<ImageView>(Resource.Id.AudioPlayPauseBtn).SetImageResource(Resource.Drawable.voice_stop);

                            AudioManager audioManager = (AudioManager)Home.GetSystemService(Android.Content.Context.AudioService);
                            if (audioManager.GetStreamVolume(Android.Media.Stream.Music) == 0)
                                Toast.MakeText(Home, "Please turn the volume up.", ToastLength.Short).Show();

                            AcquireWakelock();
                        }
                        catch (Exception e)
                        {
                            // Any failure while preparing or starting the player clears all audio
                            // state, including the timer and wake lock.
                            StopPlaying();
                            Toast.MakeText(Home, "Failed to initialize audio player.", ToastLength.Short).Show();
                        }
                    }
                }
            }
        }

        private void StopPlaying()
        {
            // A full teardown that also forgets the row controls. DiscardAudioPlayer, by contrast,
            // only releases the player.
            StopAudioTimer();
            DiscardAudioPlayer();

            audioSeekBar = null;
            audioTimeInfo = null;
            audioButton = null;
            audioIndex = -1;

            ReleaseWakelock();
        }

        private void DiscardAudioPlayer()
        {
            if (audioPlayer != null)
            {
                // Stop is called only while playing. Then Release frees the native player and
                // Dispose frees the managed wrapper.
                if (audioPlayer.IsPlaying)
                    audioPlayer.Stop();

                audioPlayer.Release();
                audioPlayer.Dispose();

                audioPlayer = null;
            }
        }

        private void StartAudioTimer(int interval)
        {
            // A new timer is made on every start. Elapsed repeats at the interval until
            // StopAudioTimer stops and closes it.
            audioTimer = new Timer();
            audioTimer.Interval = interval;
            audioTimer.Elapsed += (sender, e) => { OnAudioTimerTick(); };
            audioTimer.Enabled = true;
        }

        private void StopAudioTimer()
        {
            if (audioTimer != null)
            {
                try
                {
                    // Errors while stopping the timer are ignored, and the field is cleared in any
                    // case.
                    audioTimer.Stop();
                    audioTimer.Close();
                }
                catch (Exception e)
                {
                }

                audioTimer = null;
            }
        }

        private void OnAudioTimerTick()
        {
            // Runs on the timer thread. When the row's controls are gone or the seek bar is no
            // longer shown, for example after scrolling away, playback is stopped on the UI
            // thread.
            if (audioSeekBar == null || audioTimeInfo == null || !audioSeekBar.IsShown)
            {
                Home.RunOnUiThread(StopPlaying);
                return;
            }

            Home.RunOnUiThread(() =>
            {
                if (audioSeekBar != null && audioPlayer != null && audioTimeInfo != null)
                {
                    // For example, a position of 65400 ms shows "01:05 / 01:23" when the clip is
                    // 83000 ms long.
                    audioSeekBar.Progress = audioPlayer.CurrentPosition;
                    audioTimeInfo.Text = new TimeSpan(0, 0, 0, 0, audioPlayer.CurrentPosition).ToString("mm\\:ss") + " / " + audioLength;
                }
            });
        }

        public void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser)
        {
        }

        public void OnStartTrackingTouch(SeekBar seekBar)
        {
        }

        public void OnStopTrackingTouch(SeekBar seekBar)
        {
            // Updates the time label to the dragged position over the clip length. The player
            // seeks only when this row is the one playing. For other rows, OnAudioBtnTapped reads
            // the dragged position when playback starts.
            int postPosition = int.Parse(seekBar.Tag as string);

            View v = GetViewFromItemPosition(postPosition);
            TextView audioInfo = v.FindViewById<TextView>(Resource.Id.AudioDurationdTextView);
            audioInfo.Text = new TimeSpan(0, 0, 0, 0, seekBar.Progress).ToString("mm\\:ss") + " / " + new TimeSpan(0, 0, 0, 0, seekBar.Max).ToString("mm\\:ss");

            if (postPosition == audioIndex && audioPlayer != null)
                audioPlayer.SeekTo(seekBar.Progress);
        }

        public void OnClick(View v)
        {
            // Any item-control tap resets the notification count first.
            Home.ResetNotificationCount();

            int position = int.Parse(v.Tag as string);

            // While the action mode is active, a tap on any control toggles the row's selection
            // instead of running the control's action.
            if (actionMode != null)
            {
                OnListItemClick(position, null);
                return;
            }
            
            switch (v.Id)
            {
                // The download area starts FileSyncService for the post with "run". The download
                // buttons send "cancel" for the same post key.
                case Resource.Id.ImgDownloadLayout:

                    Intent downloadIntent = new Intent(Home, typeof(Institute.FileSyncService));
                    downloadIntent.PutExtra("postId", listViewAdapter[position].Key);
                    downloadIntent.PutExtra("cmd", "run");
                    Home.StartService(downloadIntent);

                    break;

                case Resource.Id.ImgDownloadBtn:
                case Resource.Id.AudioDownloadBtn:

                    Intent cancelIntent = new Intent(Home, typeof(Institute.FileSyncService));
                    cancelIntent.PutExtra("postId", listViewAdapter[position].Key);
                    cancelIntent.PutExtra("cmd", "cancel");
                    Home.StartService(cancelIntent);

                    break;

                case Resource.Id.img_layout:
                case Resource.Id.ImgIV:

                    // An image in the DOWNLOAD_RETRY state restarts its download. Otherwise
                    // GalleryViewer opens, but only when the local file exists.
                    if (listViewAdapter[position].State == Institute.Global.PostState.DOWNLOAD_RETRY)
                    {
                        Intent fileSyncIntent = new Intent(Home, typeof(Institute.FileSyncService));
                        fileSyncIntent.PutExtra("postId", listViewAdapter[position].Key);
                        fileSyncIntent.PutExtra("cmd", "run");
                        Home.StartService(fileSyncIntent);
                    }
                    else
                    {
                        if (listViewAdapter[position].Type == (int)MessageType.Image)
                        {
                            if (!string.IsNullOrEmpty(listViewAdapter[position].LocalImageFileName) && File.Exists(Path.Combine(AppState.MessageFilesPath, listViewAdapter[position].LocalImageFileName)))
                            {
                                Intent galleryIntent = new Intent(Home, typeof(GalleryViewer));
                                galleryIntent.PutExtra("postId", listViewAdapter[position].ID);
                                galleryIntent.PutExtra("localFileName", listViewAdapter[position].LocalImageFileName);
                                galleryIntent.AddFlags(ActivityFlags.NewDocument);
                                StartActivity(galleryIntent);
                            }
                        }
                    }

                    break;

                case Resource.Id.AudioPlayPauseBtnLayout:
                case Resource.Id.AudioFileLayout:

                    // Audio in the DOWNLOAD_RETRY state restarts its download. With a local file
                    // and a known duration it plays inline. With a duration of 0, the file is
                    // handed to another app instead.
                    if (listViewAdapter[position].State == Institute.Global.PostState.DOWNLOAD_RETRY)
                    {
                        Intent fileSyncIntent = new Intent(Home, typeof(Institute.FileSyncService));
                        fileSyncIntent.PutExtra("postId", listViewAdapter[position].Key);
                        fileSyncIntent.PutExtra("cmd", "run");
                        Home.StartService(fileSyncIntent);
                    }
                    else
                    {
                        if (listViewAdapter[position].Type == (int)MessageType.Audio &&
                            !string.IsNullOrEmpty(listViewAdapter[position].LocalImageFileName))
                        {
                            if (listViewAdapter[position].AudioDurationInMs != 0)
                                OnAudioBtnTapped(position);
                            else
                            {
                                string fileName = Path.Combine(AppState.MessageFilesPath, listViewAdapter[position].LocalImageFileName);
                                PlatformUtils.OpenFileInOtherApp(Home, fileName);
                            }
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Starts true and is updated each time the list is loaded. It decides whether the no-posts
        /// label and the delete menu item are shown.
        /// </summary>
        bool isNoPost = true;
        /// <summary>
        /// Maps an adapter position to its on-screen row view by subtracting the first visible
        /// position. It returns null when the row is not on screen. For example, first visible 5
        /// and position 4 give null.
        /// </summary>
        private View GetViewFromItemPosition(int position)
        {
            // time: O(position - firstVisiblePosition)
            int firstPosition = listView.FirstVisiblePosition - listView.HeaderViewsCount; // This is the same as child #0

            position = position - firstPosition;

            if (position >= 0 && position < listView.ChildCount)
                return listView.GetChildAt(position); // this is the child we are after.

            return null;
        }

        public bool OnLongClick(View v)
        {
            // Forwards to the row long-click logic with no view, so the row is found by its
            // position.
            int position = int.Parse(v.Tag as string);

            OnListItemLongClick(position, null);

            // Returning false reports the long click as not consumed.
            return false;
        }

        public void OnScanCompleted(string path, Android.Net.Uri uri)
        {
            // Opens the scanned file's content URI in an image viewer as a separate document.
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, "image/*");
            intent.AddFlags(ActivityFlags.NewDocument);
            StartActivity(intent);
        }

        /// <summary>
        /// Adapter position of the post whose audio is playing, or -1 when none is playing. Click
        /// and long-click handlers skip this row.
        /// </summary>
        int audioIndex = -1;

        public void InitDeleteAllPosts()
        {
            // After confirmation, "DeleteLocalPosts" is sent with no post IDs. The progress
            // indicator is cancelled as soon as StartService returns, because the service does its
            // work on its own.
            prompt = new SimpleAlertDialog(Home, Resource.Style.AlertDialogTheme, string.Empty, "Delete all messages ?", null);
            prompt.SetPositiveButton("Delete", (s, e) =>
            {
                opi = new OptionalProgressIndicator(Home, null);
                opi.Show("Deleting...");
                
                Intent postService = new Intent(Home, typeof(Institute.InstAppMsgService));
                postService.PutExtra("cmd", "DeleteLocalPosts");
                Home.StartService(postService);

                if (opi != null)
                {
                    opi.Cancel();
                    opi = null;
                }

                prompt = null;
            });

            prompt.SetNegativeButton("Cancel", (s, e) =>
            {
                prompt = null;
            });

            prompt.Display();
        }
    }
}
