using Android.App;
using Android.Content;
using Android.OS;
using PxtDroidCore;
using AppLib;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using Android.Support.Design.Widget;
using Android.Content.PM;
using Android.Support.V4.Content;
using Android.Appwidget;
using Android.Support.Design.Internal;
using Android.Gms.Common;
using System;
using System.Threading.Tasks;
using System.IO;

namespace institute
{
  /// <summary>
  /// Launcher screen that hosts three bottom tabs and keeps exactly one tab fragment loaded at a
  /// time.
  /// </summary>
  [Activity(Label = "LS", MainLauncher = true, Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait)]
  public class Home : PxtDroidCore.Activity
  {
    BottomNavigationView btmNavigation;
    public TextView TvNotificationBadge;
    AppBarLayout appBarLayout;
    public Android.Support.V7.Widget.Toolbar AppToolbar;

    public IMenu MessageOptionMenu;

    int selectedFrag;
    bool isBadgeVisible;

    private AppServiceBroadcastReceiver bcReceiver;

    #region Fragments

    MessageFragment MsgFrag = null;
    TheSchoolFragment TheSchoolFrag = null;
    StudentZoneFragment StudZoneFrag = null;

    #endregion
    /// <summary>
    /// True only until the first OnResume ends, so that resume skips the intent handling OnCreate
    /// has already done.
    /// </summary>
    private bool isResumeOnCreate = true;
    protected override void OnCreate(Bundle savedInstanceState)
    {
      base.OnCreate(savedInstanceState);
      SetContentView(Resource.Layout.MainHome);
      AppToolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
      SetSupportActionBar(AppToolbar);

      SupportActionBar.SetDisplayHomeAsUpEnabled(false);
      SupportActionBar.Title = ((MainApp)Application).AppState.InstTitle;

      appBarLayout = FindViewById<AppBarLayout>(Resource.Id.appbarlayout_home);

      //Bottom Nav Bar 
      btmNavigation = FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
      btmNavigation.NavigationItemSelected += (s, e) =>
      {
        // Cleared here so a later OnResume does not see the old link and force the school tab back
        // over the tab just chosen.
        Intent.PutExtra("targetLink", ""); //Clearing of Targetlink once tabs are selected/changed

        switch (e.Item.ItemId)
        {
          case Resource.Id.menu_theschool:
            // Reselecting the current tab does nothing, so its fragment is not rebuilt.
            if (selectedFrag != 1)
              LoadTheSchoolFragment();
            break;
          case Resource.Id.menu_studentzone:
            if (selectedFrag != 2)
              LoadStudentZoneFragment();
            break;
          case Resource.Id.menu_messages:
            if (selectedFrag != 3)
              LoadMessageFragment();
            break;
        }
      };

      // Relies on the bottom bar's child layout: child 0 is the menu view, and item index 2 must
      // stay the messages item or the badge lands on another tab.
      var messagesItemView = (BottomNavigationItemView)((BottomNavigationMenuView)btmNavigation.GetChildAt(0)).GetChildAt(2);
      var v = LayoutInflater.From(this).Inflate(Resource.Layout.NotitificationLayout, messagesItemView, true);
      TvNotificationBadge = v.FindViewById<TextView>(Resource.Id.messagenotificationbadge);

      //by default theschool tab selected. 
      if (!string.IsNullOrEmpty(Intent.GetStringExtra("targetLink")))
      {
        // A pending link always opens the school tab, whatever tab was last used.
        LoadTheSchoolFragment();
      }
      else if (Intent.GetStringExtra("synctorefresh") == "yes")
      {
        LoadMessageFragment();
        // Cleared once handled, so a later OnResume does not reload the messages tab again.
        Intent.PutExtra("synctorefresh", "");
      }
      else
      {
        // A missing or unknown stored value falls back to the school tab.
        var tabToLoad = PlatformUtils.GetStringPreference("general", "LastFragment", "TheSchool");
        if (tabToLoad == "TheSchool")
          LoadTheSchoolFragment();
        else if (tabToLoad == "StudentZone")
          LoadStudentZoneFragment();
        else if (tabToLoad == "Message")
          LoadMessageFragment();
        else
          LoadTheSchoolFragment();
      }

      CheckAndSetNotificationCount();

      // Empties the temp folder off the UI thread by deleting and recreating it on each launch;
      // any IO error is ignored and leaves the folder as it was.
      System.Threading.Tasks.Task.Run(() =>
      {
        try
        {
          var appTempFolder = ((MainApp)Application).AppState.TempStoragePath;
          var files = Directory.GetFiles(appTempFolder);
          Directory.Delete(appTempFolder, true);
          if (!Directory.Exists(appTempFolder))
            Directory.CreateDirectory(appTempFolder);
          files = Directory.GetFiles(appTempFolder);
        }
        catch (Exception) { }
      });
    }

    public override Intent GetDocViewerIntent()
    {
      return new Intent(this, typeof(DocViewer));
    }

    public override Intent GetTextMessageIntent()
    {
      return new Intent(this, typeof(TextMessage));
    }

    public override Intent GetGalleryPhotoMessageIntent()
    {
      return new Intent(this, typeof(GalleryPhotoMessage));
    }

    public override Intent GetFileMessageIntent()
    {
      return new Intent(this, typeof(FileMessage));
    }

    /// <summary>
    /// A new receiver is registered on every resume; OnPause and OnStop unregister it.
    /// </summary>
    protected override void OnResume()
    {
      base.OnResume();

      //Initializing the BROADCAST RECEIVER for FireBase Notification Service
      bcReceiver = new AppServiceBroadcastReceiver(OnEventReceived, this);
      try
      {
        var intentFilter = new IntentFilter();
        intentFilter.Priority = (int)IntentFilterPriority.HighPriority;
        intentFilter.AddAction("NewPostReceived");
        intentFilter.AddAction("PostDeleted");
        intentFilter.AddAction("NoNewAnnouncement");
        intentFilter.AddAction("PostUpdated");
        intentFilter.AddAction("SyncOperationStarted");
        intentFilter.AddAction("SyncOperationCompleted");
        intentFilter.AddAction("ConnectivityProblem");
        LocalBroadcastManager.GetInstance(this).RegisterReceiver(bcReceiver, intentFilter);
      }
      catch (Android.Content.IntentFilter.MalformedMimeTypeException) { }

      // The first resume registers for push only when Play Services is present. Later resumes
      // re-check the intent extras instead, because OnCreate does not run again.
      if (isResumeOnCreate)
      {
        if (IsPlayServicesAvailable())
        {
          AppNotificationService.Register(this);
        }
      }
      else
      {
        if (!string.IsNullOrEmpty(Intent.GetStringExtra("targetLink")))
        {
          LoadTheSchoolFragment();
        }
        else if (Intent.GetStringExtra("synctorefresh") == "yes")
        {
          LoadMessageFragment();
          Intent.PutExtra("synctorefresh", "");
        }
      }

      // Any posted notifications are cleared whenever this screen comes to the front.
      RemoveAllNotifications();

      isResumeOnCreate = false;
    }

    protected override void OnPause()
    {
      base.OnPause();

      // The null check makes unregistering happen once, since OnStop repeats it.
      if (bcReceiver != null)
      {
        LocalBroadcastManager.GetInstance(this).UnregisterReceiver(bcReceiver);
        bcReceiver = null;
      }
    }

    /// <summary>
    /// A count of zero or less hides the badge; isBadgeVisible mirrors the badge state for
    /// OnUserInteraction.
    /// </summary>
    public void CheckAndSetNotificationCount()
    {
      int count = Global.GetUnreadMesageCount();
      if (count > 0)
      {
        TvNotificationBadge.Text = count.ToString();
        TvNotificationBadge.Visibility = ViewStates.Visible;
        isBadgeVisible = true;
      }
      else
      {
        TvNotificationBadge.Visibility = ViewStates.Gone;
        isBadgeVisible = false;
      }
    }

    /// <summary>
    /// Hides the badge without reading the unread count again.
    /// </summary>
    public void ResetNotificationCount()
    {
      if (TvNotificationBadge.Visibility == ViewStates.Visible)
      {
        TvNotificationBadge.Visibility = ViewStates.Gone;
        isBadgeVisible = false;
      }
    }

    /// <summary>
    /// A null fragment is ignored, so callers can pass a tab that was never created.
    /// </summary>
    protected void LoadFragment(Android.Support.V4.App.Fragment fragment)
    {
      if (fragment == null)
        return;

      SupportFragmentManager
          .BeginTransaction()
          .Replace(Resource.Id.content_container, fragment)
          .Commit();
    }

    protected void UnloadFragment(Android.Support.V4.App.Fragment fragment)
    {
      if (fragment == null)
        return;

      SupportFragmentManager
          .BeginTransaction()
          .Remove(fragment)
          .Commit();
    }

    /// <summary>
    /// Removes and nulls the other tab fragments, so a non-null tab field always means that tab is
    /// showing. The progress callback is dropped so downloads stop calling the messages fragment.
    /// </summary>
    protected void LoadTheSchoolFragment()
    {
      UnloadFragment(MsgFrag);
      MsgFrag = null;
      UnloadFragment(StudZoneFrag);
      StudZoneFrag = null;
      ((MainApp)Application).AppState.OnPostDownloadProgress = null;

      PlatformUtils.SetStringPreference("general", "LastFragment", "TheSchool");
      btmNavigation.Menu.FindItem(Resource.Id.menu_theschool).SetChecked(true);

      selectedFrag = 1;
      TheSchoolFrag = new TheSchoolFragment();
      LoadFragment(TheSchoolFrag);
      CheckAndSetNotificationCount();
    }

    protected void LoadStudentZoneFragment()
    {
      UnloadFragment(TheSchoolFrag);
      TheSchoolFrag = null;
      UnloadFragment(MsgFrag);
      MsgFrag = null;
      ((MainApp)Application).AppState.OnPostDownloadProgress = null;

      PlatformUtils.SetStringPreference("general", "LastFragment", "StudentZone");
      btmNavigation.Menu.FindItem(Resource.Id.menu_studentzone).SetChecked(true);

      selectedFrag = 2;
      StudZoneFrag = new StudentZoneFragment();
      LoadFragment(StudZoneFrag);
      CheckAndSetNotificationCount();
    }

    /// <summary>
    /// Unlike the other tabs, this one does not refresh the badge here.
    /// </summary>
    protected void LoadMessageFragment()
    {
      UnloadFragment(TheSchoolFrag);
      TheSchoolFrag = null;
      UnloadFragment(StudZoneFrag);
      StudZoneFrag = null;

      PlatformUtils.SetStringPreference("general", "LastFragment", "Message");
      btmNavigation.Menu.FindItem(Resource.Id.menu_messages).SetChecked(true);

      selectedFrag = 3;
      MsgFrag = new MessageFragment();
      // The progress callback is set only after the new fragment exists and has been loaded.
      LoadFragment(MsgFrag);

      ((MainApp)Application).AppState.OnPostDownloadProgress = new OnPostDownloadProgress(MsgFrag.UpdatePostProgress);
    }

    public bool IsPlayServicesAvailable()
    {
      int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
      if (resultCode != ConnectionResult.Success)
      {
        return false;
      }
      return true;
    }

    public void RemoveAllNotifications()
    {
      try
      {
        using (var notificationManager = GetSystemService(Context.NotificationService) as NotificationManager)
        {
          notificationManager.CancelAll();
        }
      }
      catch (Exception) { }
    }

    protected override void OnStop()
    {
      base.OnStop();
      if (bcReceiver != null)
      {
        Android.Support.V4.Content.LocalBroadcastManager.GetInstance(this).UnregisterReceiver(bcReceiver);
        bcReceiver = null;
      }
      // Leaving the app with the student zone open while a passcode is set closes this activity,
      // so the next visit starts from launch again.
      if(this.StudZoneFrag!=null && Global.IsPasscodeSet() == true)
      {
        this.Finish();
      }
    }

    /// <summary>
    /// Always returns true. NewPostReceived, PostDeleted and NoNewAnnouncement are registered but
    /// fall through unhandled.
    /// </summary>
    public bool OnEventReceived(string api, int code, Intent intent = null)
    {
      switch (api)
      {
        case "SyncOperationCompleted":
          if (MsgFrag != null)
            MsgFrag.SetRefreshIndicator(false);
          break;
        case "SyncOperationStarted":
          if (MsgFrag != null)
            MsgFrag.SetRefreshIndicator(true);
          break;
        case "PostUpdated":
          // With another tab showing, only the badge count is refreshed.
          if (MsgFrag != null)
            MsgFrag.OnMessageUpdated();
          else
            CheckAndSetNotificationCount();
          break;
        case "ConnectivityProblem":
          this.ShowToast("Connectivity problem!", ToastLength.Short, GravityFlags.Bottom);
          break;
      }

      return true;
    }

    #region TopBar MenuInflater
    public override bool OnCreateOptionsMenu(IMenu menu)
    {
      this.MenuInflater.Inflate(Resource.Menu.main_menu, menu);
      MessageOptionMenu = menu;
      // With no messages tab or no adapter, the delete item keeps the visibility set in the menu
      // resource.
      if (MsgFrag != null && MsgFrag.listViewAdapter != null)
      {
        if (MsgFrag.listViewAdapter.Count == 0)
        {
          menu.FindItem(Resource.Id.menu_message_delete).SetVisible(false);
        }
        else
        {
          menu.FindItem(Resource.Id.menu_message_delete).SetVisible(true);
        }
      }
      return true;
    }

    /// <summary>
    /// Returns true for every item, unknown ones included.
    /// </summary>
    public override bool OnOptionsItemSelected(IMenuItem item)
    {
      switch (item.ItemId)
      {
        case Resource.Id.menu_message_delete:
          if (MsgFrag != null)
            MsgFrag.InitDeleteAllPosts();
          return true;
        case Resource.Id.menu_message_refresh:
          if (MsgFrag != null)
            MsgFrag.InitMessageSync(true);
          return true;
        case Resource.Id.show_older_posts:
          if (MsgFrag != null)
            MsgFrag.ShowMorePosts();
          return true;
        case Resource.Id.menu_new_message:
          StartActivity(GetTextMessageIntent());
          return true;
        case Resource.Id.menu_photo_message:
          StartActivity(GetGalleryPhotoMessageIntent());
          return true;
        case Resource.Id.menu_file_message:
          StartActivity(GetFileMessageIntent());
          return true;
      }
      return true;
    }
    #endregion

    /// <summary>
    /// Any touch while the messages tab and badge are both showing re-reads the count, so the badge
    /// goes away once nothing is unread.
    /// </summary>
    public override void OnUserInteraction()
    {
      base.OnUserInteraction();
      if (MsgFrag != null)
      {
        if (isBadgeVisible == true)
        {
          CheckAndSetNotificationCount();
        }
      }
    }
  }
}
