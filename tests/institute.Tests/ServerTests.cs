/*
 * Tests message sync and file downloads against the stub server. Each test writes the server's
 * posts.json and its key-named files directly, then refreshes Home. It waits on the list rows, the
 * Post states stored in the database and the files under MessageFilesPath. Some clicks are made
 * while holding Host.Lock, so that several downloads are requested, or a cancel arrives, before
 * the checks that follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V4.Widget;
using Android.Views;
using Android.Widget;
using AppLib;
using PxtDroidCore;
using SkiaSharp;
using Xunit;
using static institute.Tests.TestApp;

namespace institute.Tests
{
  public class ServerTests
  {
    /// <summary>
    /// Builds one post as JSON text by string formatting, so txt and resName must not hold quotes
    /// or backslashes. The key also fills the day of postedAt, and size is in bytes.
    /// </summary>
    static string Post(int key, int type, string txt, string resName = "", int size = 0) =>
      $"{{\"key\":{key},\"type\":{type},\"txt\":\"{txt}\",\"postedAt\":\"2026-03-0{key}T08:00:00Z\",\"postedBy\":\"Office\",\"postedByUser\":\"Ann\",\"resName\":\"{resName}\",\"fileSize\":{size},\"audioDurationInMs\":0}}";

    /// <summary>
    /// Replaces the server's whole posts.json, so a later call drops posts written by earlier ones;
    /// the stub reads the file again on every request.
    /// </summary>
    static void WritePosts(string folder, params string[] posts) => File.WriteAllText(Path.Combine(folder, "posts.json"), "[" + string.Join(",", posts) + "]");

    static void Refresh(Home home) => home.OnOptionsItemSelected(home.OptionsMenu.FindItem(Resource.Id.menu_message_refresh));

    static ListView List(Home home) => home.FindViewById<ListView>(Resource.Id.listView);

    /// <summary>
    /// Row positions are child positions of the ListView, which these tests treat as post order.
    /// </summary>
    static View Row(Home home, int position, int id) => List(home).GetChildAt(position).FindViewById<View>(id);

    /// <summary>
    /// Reads the post's state fresh from the database by its id on every call.
    /// </summary>
    static int State(MainApp app, int id) => app.AppState.Dal.Find<Post>(id).State;

    [Fact]
    public void RefreshListsNewPostsAndBadgesThemOnAnotherTab()
    {
      var server = StartServer();
      WritePosts(server.Folder, Post(1, 1, "Sports day on Friday"), Post(2, 2, "Team photo", "team.png", 12000));
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      var indicator = home.FindViewById<SwipeRefreshLayout>(Resource.Id.srLayout);
      // Refresh and the check run in one Host.Run, so the indicator is seen just as the sync
      // starts.
      Host.Run(() => { Refresh(home); Assert.True(indicator.Refreshing); });
      WaitFor(() => !indicator.Refreshing && List(home).ChildCount == 2);
      Assert.Contains("\"Sports day on Friday\"", Host.Screen());
      // A file of 12000 bytes is listed as 12 KB.
      Assert.Contains("\"12 KB\"", Host.Screen());
      WaitFor(() => Global.GetUnreadMesageCount() == 0);

      // Post 2 is dropped from the server, yet the app keeps it: by the end the list still holds
      // all four posts.
      WritePosts(server.Folder, Post(1, 1, "Sports day on Friday"), Post(3, 1, "Bring a hat"));
      var nav = home.FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation);
      // Switching tabs in the same Host.Run makes the new post arrive while Messages is not shown,
      // so the badge counts it as 1.
      Host.Run(() => { Refresh(home); nav.SelectedItemId = Resource.Id.menu_theschool; });
      WaitFor(() => home.TvNotificationBadge.Visibility == ViewStates.Visible);
      Assert.Equal("1", home.TvNotificationBadge.Text);

      nav.SelectedItemId = Resource.Id.menu_messages;
      Host.Online = false;
      // While offline, refresh stops at once with a toast.
      Refresh(home);
      Assert.Equal("No Internet.", Host.LastToast);
      Host.Online = true;

      server.Listener.Stop();
      WritePosts(server.Folder, Post(4, 1, "Gates open at 8"));
      Refresh(home);
      WaitFor(() => Host.LastToast == "Connectivity problem!");
      // With the listener stopped the sync fails; a new server on the same port and folder then
      // serves post 4 when the Messages tab is shown again.
      var again = Server.Program.Start(new Uri(server.Url).Port, server.Folder);
      nav.SelectedItemId = Resource.Id.menu_theschool;
      nav.SelectedItemId = Resource.Id.menu_messages;
      WaitFor(() => List(home).ChildCount == 4);
      Assert.Contains("\"Gates open at 8\"", Host.Screen());
      again.Stop();
    }

    [Fact]
    public void DownloadShowsProgressAndTheThumbnail_CancelLeavesThePostToDownload()
    {
      var server = StartServer();
      var rnd = new Random(1);
      // A 700 by 700 image of random opaque pixels (490000 of them) compresses poorly, so its PNG
      // is large enough to give many progress steps. The fixed seed makes it the same on every
      // run.
      using (var noise = new SKBitmap(700, 700) { Pixels = Enumerable.Range(0, 490000).Select(i => new SKColor((uint)rnd.Next() | 0xFF000000)).ToArray() })
      using (var stream = File.Create(Path.Combine(server.Folder, "1")))
        noise.Encode(stream, SKEncodedImageFormat.Png, 100);
      // Post 2 gets the same image under its own key name.
      File.Copy(Path.Combine(server.Folder, "1"), Path.Combine(server.Folder, "2"));
      WritePosts(server.Folder, Post(1, 2, "Prize giving", "prize.png", 1500000), Post(2, 2, "Choir", "choir.png", 1500000));
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      Refresh(home);
      WaitFor(() => List(home).ChildCount == 2);

      var shown = new List<int>();
      var show = app.AppState.OnPostDownloadProgress;
      // Wraps the app's progress callback, still calling the original first, and records the bar's
      // value each time post 1's bar is visible.
      app.AppState.OnPostDownloadProgress = (key, state) => Host.Run(() =>
      {
        show(key, state);
        var bar = (ProgressBar)Row(home, 0, Resource.Id.ImgDownloadProgressBar);
        if (key == "1" && bar.Visibility == ViewStates.Visible)
          shown.Add(bar.Progress);
      });
      Row(home, 0, Resource.Id.ImgDownloadLayout).PerformClick();
      WaitFor(() => ((ImageView)Row(home, 0, Resource.Id.ImgIV)).Bitmap?.Width == 200);
      // More than five readings ending at 100 show that progress was reported during the transfer,
      // not only at its end.
      Assert.True(shown.Count > 5 && shown.Last() == 100, string.Join(",", shown));
      var post = app.AppState.Dal.Find<Post>(1);
      Assert.Equal(-2, post.State);
      Assert.EndsWith(".png", post.LocalImageFileName);
      Assert.True(File.Exists(Path.Combine(app.AppState.MessageFilesPath, post.LocalImageFileName)));

      // Post 2's download is started, and cancelled as soon as the app reports it below 100, all
      // while holding Host.Lock.
      lock (Host.Lock)
      {
        Row(home, 1, Resource.Id.ImgDownloadLayout).PerformClick();
        WaitFor(() => app.AppState.BeingDownloadedPostId == "2" && app.AppState.BeingDownloadedState < 100);
        Row(home, 1, Resource.Id.ImgDownloadBtn).PerformClick();
      }
      WaitFor(() => State(app, 2) == -1 && Row(home, 1, Resource.Id.ImgDownloadLayout).Visibility == ViewStates.Visible);
      // Only post 1's image is left in the folder, so the cancelled download leaves no file
      // behind.
      Assert.Single(Directory.GetFiles(app.AppState.MessageFilesPath));
      server.Listener.Stop();
    }

    [Fact]
    public void PushTokenIsRegisteredOnFirstResumeAndAfterBoot()
    {
      var server = StartServer();
      var app = NewApp(server.Url);
      // Mobile number and key are set in advance because the stub answers 400 when mobileNo, key
      // or deviceId is missing or empty.
      PlatformUtils.SetStringPreference("general", "MobileNo", "5550100");
      PlatformUtils.SetStringPreference("general", "Key", "k1");
      var tokens = Path.Combine(server.Folder, "tokens.json");
      Start<Home>(app);
      WaitFor(() => File.Exists(tokens) && File.ReadAllText(tokens).Contains("\"mobileNo\":\"5550100\""));
      var token = PlatformUtils.GetStringPreference("general", app.AppState.PKGcmToken, null);
      Assert.Contains("\"deviceId\":\"" + token + "\"", File.ReadAllText(tokens));

      File.Delete(tokens);
      // The stored token is changed to old before the boot broadcast, and the tokens file then
      // gets the original token again as deviceId.
      PlatformUtils.SetStringPreference("general", app.AppState.PKGcmToken, "old");
      Host.SendSystemBroadcast(new Intent(Intent.ActionBootCompleted));
      WaitFor(() => File.Exists(tokens) && File.ReadAllText(tokens).Contains("\"deviceId\":\"" + token + "\""));
      server.Listener.Stop();
    }

    [Fact]
    public void DownloadsQueue_AMissingFileOrACancelInTheQueueLeavesThePostToDownload()
    {
      var server = StartServer();
      // Files exist only for posts 1 and 3, so the stub answers 404 for post 2.
      WriteImage(Path.Combine(server.Folder, "1"), 300, 100);
      WriteImage(Path.Combine(server.Folder, "3"), 300, 100);
      WritePosts(server.Folder, Post(1, 2, "", "a.jpg", 900), Post(2, 2, "", "b.jpg", 900), Post(3, 2, "", "c.jpg", 900));
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      Refresh(home);
      WaitFor(() => List(home).ChildCount == 3);
      lock (Host.Lock)
      {
        for (int i = 0; i < 3; i++)
          Row(home, i, Resource.Id.ImgDownloadLayout).PerformClick();
        // Right after the three clicks, all three posts show -4.
        Assert.Equal(new[] { -4, -4, -4 }, new[] { 1, 2, 3 }.Select(id => State(app, id)));
        // Cancels row 3 before its download has finished.
        Row(home, 2, Resource.Id.ImgDownloadBtn).PerformClick();
      }
      WaitFor(() => State(app, 1) == -2 && State(app, 2) == -1 && Row(home, 1, Resource.Id.ImgDownloadLayout).Visibility == ViewStates.Visible);
      Assert.Equal(-1, State(app, 3));
      Assert.Equal(new[] { app.AppState.Dal.Find<Post>(1).LocalImageFileName }, Directory.GetFiles(app.AppState.MessageFilesPath).Select(Path.GetFileName));
      Assert.Equal(200, ((ImageView)Row(home, 0, Resource.Id.ImgIV)).Bitmap.Width);

      // Three zero bytes are not an image, so post 2 fails again while post 3, queued behind it,
      // still downloads.
      File.WriteAllBytes(Path.Combine(server.Folder, "2"), new byte[3]);
      lock (Host.Lock)
      {
        Row(home, 1, Resource.Id.ImgDownloadLayout).PerformClick();
        Row(home, 2, Resource.Id.ImgDownloadLayout).PerformClick();
      }
      WaitFor(() => State(app, 3) == -2);
      Assert.Equal(-1, State(app, 2));

      // A raw socket server replies with no Content-Length and then closes, so the download has to
      // read to the end of the stream without a known size. Whatever is asked for, it sends post
      // 1's image.
      var unsized = new TcpListener(IPAddress.Loopback, 0);
      unsized.Start();
      Task.Run(() =>
      {
        using (var client = unsized.AcceptTcpClient())
        using (var stream = client.GetStream())
        {
          var request = new StreamReader(stream);
          // Skips request lines up to the blank line that ends the headers.
          while (request.ReadLine() != "") { }
          stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n"));
          stream.Write(File.ReadAllBytes(Path.Combine(server.Folder, "1")));
        }
      });
      // Pointing ApiUrl at that socket makes the next download come from it.
      PlatformUtils.SetStringPreference("general", "ApiUrl", "http://127.0.0.1:" + ((IPEndPoint)unsized.LocalEndpoint).Port + "/api/");
      Row(home, 1, Resource.Id.ImgDownloadLayout).PerformClick();
      WaitFor(() => State(app, 2) == -2);
      unsized.Stop();
      server.Listener.Stop();
    }

    [Fact]
    public void ASecondSyncWhileOneRunsAddsNothingTwice()
    {
      var server = StartServer();
      WritePosts(server.Folder, Post(1, 1, "One"), Post(2, 1, "Two"), Post(3, 1, "Three"));
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      // Two refreshes back to back in one Host.Run start a second sync while the first is running;
      // the list must still end with three rows.
      Host.Run(() => { Refresh(home); Refresh(home); });
      WaitFor(() => !app.AppState.IsMsgSyncCallInProgress && List(home).ChildCount == 3);
      Refresh(home);
      WaitFor(() => !app.AppState.IsMsgSyncCallInProgress);
      Assert.Equal(3, app.AppState.Dal.Table<Post>().Count());
      Assert.False(Global.GetSyncPending());

      // A post holding only a key makes the sync fail with the connectivity toast; once the full
      // post is written, the next refresh adds it.
      WritePosts(server.Folder, "{\"key\":4}");
      Refresh(home);
      WaitFor(() => !app.AppState.IsMsgSyncCallInProgress);
      Assert.Equal("Connectivity problem!", Host.LastToast);
      WritePosts(server.Folder, Post(4, 1, "Four"));
      Refresh(home);
      WaitFor(() => List(home).ChildCount == 4);
      server.Listener.Stop();
    }
  }
}
