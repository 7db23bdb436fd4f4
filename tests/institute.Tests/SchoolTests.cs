/*
 * Checks how the School tab's web view treats links, and how Home picks its starting tab and page
 * from saved preferences and a targetLink extra. Links on the school's own host stay in the view,
 * outside links go out in a view intent, and document links open DocViewer. A saved passcode
 * decides whether Home is closed when the app goes to the background.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Webkit;
using Xunit;
using static institute.Tests.TestApp;

namespace institute.Tests
{
  public class SchoolTests
  {
    [Fact]
    public void TheSchoolTabKeepsWhitelistedLinksAndHandsOutTheOthers()
    {
      var app = NewApp();
      var home = Start<Home>(app);
      var web = home.FindViewById<WebView>(Resource.Id.WebView);
      Assert.Equal("file:///android_asset/content/home.html", web.Url);

      // A link on the school host loads in place, and Home stays on top.
      web.ClickLink("https://lakesideschool.example/news");
      Assert.Equal("https://lakesideschool.example/news", web.Url);
      Assert.Same(home, Host.Top);

      web.ClickLink("https://www.example.org/");
      var view = Host.StartedIntents.Last();
      Assert.Equal(Intent.ActionView, view.Action);
      Assert.Equal("https://www.example.org/", view.Data.ToString());
      // After handing out the outside link, the web view stays on the page it was showing.
      Assert.Equal("https://lakesideschool.example/news", web.Url);

      web.ClickLink("https://lakesideschool.example/files/term-dates.pdf");
      var doc = Assert.IsType<DocViewer>(Host.Top);
      Assert.Equal("https://lakesideschool.example/files/term-dates.pdf", doc.FindViewById<WebView>(Resource.Id.WebView).Url);
      // A PDF link on the school host opens DocViewer on that address and shows a loading toast.
      Assert.Equal("Document is loading...", Host.LastToast);
    }

    [Fact]
    public void ATargetLinkOpensTheSchoolTabOnIt()
    {
      var app = NewApp();
      // The saved last tab is Message, so it is the intent's targetLink that switches Home to the
      // School tab.
      PxtDroidCore.PlatformUtils.SetStringPreference("general", "LastFragment", "Message");
      var home = Start<Home>(app, new Intent(app, typeof(Home)).PutExtra("targetLink", "https://lakesideschool.example/events"));
      Assert.Equal(Resource.Id.menu_theschool, home.FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation).SelectedItemId);
      Assert.Equal("https://lakesideschool.example/events", home.FindViewById<WebView>(Resource.Id.WebView).Url);
    }

    [Fact]
    public void TheStudentZoneShowsTheSecurePageAndClosesHomeOnStopWithAPasscode()
    {
      var app = NewApp();
      PxtDroidCore.PlatformUtils.SetStringPreference("general", "LastFragment", "StudentZone");
      var home = Start<Home>(app);
      Assert.Equal(app.AppState.AppSecUrl, home.FindViewById<WebView>(Resource.Id.WebView).Url);
      // Without a passcode, Home survives going to the background.
      Host.Background();
      Assert.Contains(home, Host.Activities);

      home = Start<Home>(app);
      PxtDroidCore.PlatformUtils.SetStringPreference("general", "Passcode", "1234");
      // Once a passcode is saved, the next trip to the background removes Home.
      Host.Background();
      Assert.DoesNotContain(home, Host.Activities);
    }
  }
}
