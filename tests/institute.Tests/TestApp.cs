/*
 * Test helpers that start the app in a new temporary config folder, open its activities, and act
 * on it as a user would. NewApp returns the MainApp that the other helpers take. AddPost and
 * WriteImage seed the database and the image files. WaitFor polls a condition under Host.Lock and
 * fails the test with a dump of the screen on timeout. StartServer runs the local API server on a
 * free loopback port and returns a URL that can be passed to NewApp.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Support.Design.Widget;
using AppLib;
using institute;
using SkiaSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace institute.Tests
{
  /// <summary>Starts the app as the host does, in a fresh data folder, and acts as its user.</summary>
  public static class TestApp
  {
    static TestApp()
    {
      // Runs once per process: it sets a minimum of 32 worker and 32 I/O threads, so queued
      // background work starts without waiting for the pool to add threads slowly.
      ThreadPool.SetMinThreads(32, 32);
    }

    public static MainApp NewApp(string apiUrl = null)
    {
      // Drains thread-pool work left by an earlier app, then waits another 300 ms, before the
      // config folder changes underneath it.
      WaitFor(() => ThreadPool.PendingWorkItemCount == 0);
      Thread.Sleep(300);
      var folder = Path.Combine(Path.GetTempPath(), "institute-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      // A new GUID on each call means each app gets its own empty folder as XDG_CONFIG_HOME.
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
      var app = new MainApp(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
      if (apiUrl != null)
        PxtDroidCore.PlatformUtils.SetStringPreference("general", "ApiUrl", apiUrl);
      app.OnCreate();
      return app;
    }

    public static T Start<T>(Context from, Intent intent = null) where T : Activity
    {
      from.StartActivity(intent ?? new Intent(from, typeof(T)));
      // The cast throws if the activity now on top is not a T.
      return (T)Host.Top;
    }

    public static Home OpenMessages(MainApp app)
    {
      var home = Start<Home>(app);
      home.FindViewById<BottomNavigationView>(Resource.Id.bottom_navigation).SelectedItemId = Resource.Id.menu_messages;
      return home;
    }

    public static void WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
      // The condition is checked before the deadline, so even a timeout of 0 evaluates it once;
      // the default 10000 ms allows about 500 polls 20 ms apart.
      var end = DateTime.Now.AddMilliseconds(timeoutMs);
      while (true)
      {
        lock (Host.Lock)
          if (condition()) return;
        Assert.True(DateTime.Now < end, "timed out; screen:\n" + Host.Screen());
        Thread.Sleep(20);
      }
    }

    public static Post AddPost(MainApp app, int type, int state = -2, string txt = null, string file = null, int durationMs = 0)
    {
      // The key is the first 8 hex digits of a GUID; a file of "a.png" sets both file names to
      // "a.png" and the extension to "png", and no file leaves all three null.
      var post = new Post { Key = Guid.NewGuid().ToString("N").Substring(0, 8), Type = type, State = state, Txt = txt, PostedAt = DateTime.UtcNow,
        LocalImageFileName = file, ResName = file, FileExtension = file == null ? null : Path.GetExtension(file).TrimStart('.'), AudioDurationInMs = durationMs };
      app.AppState.Dal.Insert(post);
      return post;
    }

    public static void WriteImage(string path, int width, int height)
    {
      using (var bm = new SKBitmap(width, height))
      using (var stream = File.Create(path))
        bm.Encode(stream, SKEncodedImageFormat.Png, 100);
    }

    public static (HttpListener Listener, string Folder, string Url) StartServer()
    {
      var folder = Path.Combine(Path.GetTempPath(), "institute-server-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      // Port 0 makes the OS pick a free port, which is read and released so the server can bind to
      // it.
      var port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      return (Server.Program.Start(port, folder), folder, "http://127.0.0.1:" + port + "/api/");
    }
  }
}
