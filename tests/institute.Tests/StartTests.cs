using System.Linq;
using Android.App;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Xunit;
using static institute.Tests.TestApp;

namespace institute.Tests
{
  public class StartTests
  {
    [Fact]
    public void HomeOpensOnTheLastTabWithTheUnreadBadge()
    {
      var app = NewApp();
      Assert.True(System.IO.Directory.Exists(app.AppState.MessageFilesPath));
      var home = Start<Home>(app);
      Assert.Contains("Toolbar #toolbar \"Lakeside School\"", Host.Screen());
      Assert.Contains("WebView #WebView file:///android_asset/content/home.html", Host.Screen());
      var nav = home.FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
      Assert.Equal(Resource.Id.menu_theschool, nav.SelectedItemId);

      nav.SelectedItemId = Resource.Id.menu_messages;
      WaitFor(() => home.FindViewById<LinearLayout>(Resource.Id.llMain).Visibility == ViewStates.Visible);
      home.Finish();
      // The unread count is raised after Home has finished, so the next start shows the badge.
      AppLib.Global.AddUnreadMessageCount(3);

      var again = Start<Home>(app);
      nav = again.FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
      Assert.Equal(Resource.Id.menu_messages, nav.SelectedItemId);
      Assert.Equal(ViewStates.Visible, again.TvNotificationBadge.Visibility);
      Assert.Equal("3", again.TvNotificationBadge.Text);
      WaitFor(() => AppLib.Global.GetUnreadMesageCount() == 0);
      // The badge stays up after the count is cleared, until the messages tab is selected again.
      Assert.Equal(ViewStates.Visible, again.TvNotificationBadge.Visibility);
      nav.SelectedItemId = Resource.Id.menu_messages;
      Assert.Equal(ViewStates.Gone, again.TvNotificationBadge.Visibility);
    }

    [Fact]
    public void ANewStartResetsPostsLeftHalfDone()
    {
      var app = NewApp();
      // Arguments are type and state. After the restart, 40 and -4 become -1, while -2 is
      // untouched.
      var received = new[] { AddPost(app, 2, 40), AddPost(app, 3, -4), AddPost(app, 2, -2) };
      var sent = AddPost(app, 2, -3);
      sent.Direction = AppLib.PostDirection.Sent;
      app.AppState.Dal.Update(sent);

      // A second MainApp on the same data folder acts as a new process start.
      var again = new MainApp(System.IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
      again.OnCreate();
      // The sent post left at -3 is changed to -6.
      WaitFor(() => again.AppState.Dal.Find<AppLib.Post>(sent.ID).State == -6);
      Assert.Equal(new[] { -1, -1, -2 }, received.Select(p => again.AppState.Dal.Find<AppLib.Post>(p.ID).State));
    }
  }
}
