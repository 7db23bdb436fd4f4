/*
 * Exercises the message-compose screens end to end, against the local test server or against an
 * address where nothing answers. Each test starts a fresh app, opens the messages tab, picks a
 * compose screen from the Home options menu, fills it in and presses Send. It then waits for the
 * stored Post to reach its final state and checks the server's posts.json, the uploaded file and
 * the last row of the list. The helpers poll with WaitFor because sending runs off the test
 * thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AppLib;
using Xunit;
using static institute.Tests.TestApp;

namespace institute.Tests
{
  public class ComposeTests
  {
    /// <summary>
    /// Selects the menu item on Home and takes whatever activity is now on top as the compose
    /// screen. When a path is given, it answers that screen's pick request (request code 1, Ok)
    /// with a file URI, the way a picker would, so the screen already shows the picked file when it
    /// is returned.
    /// </summary>
    static Activity Compose(Home home, int itemId, string pick = null)
    {
      home.OnOptionsItemSelected(home.OptionsMenu.FindItem(itemId));
      var compose = Host.Top;
      if (pick != null)
        Host.DeliverResult(compose, 1, Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + pick) });
      return compose;
    }

    /// <summary>
    /// Returns the child at position ChildCount - 1 as the newest row; on an empty list that index
    /// is -1.
    /// </summary>
    static View LastRow(Home home)
    {
      var list = home.FindViewById<ListView>(Resource.Id.listView);
      return list.GetChildAt(list.ChildCount - 1);
    }

    /// <summary>
    /// Polls until the first Post in the app's table has the given state. The assignment inside the
    /// condition keeps the last row read, so the caller gets the post as it was when the wait
    /// ended. Only the first row is looked at, which suits tests that send a single post.
    /// </summary>
    static Post SentPost(MainApp app, int state)
    {
      Post post = null;
      WaitFor(() => (post = app.AppState.Dal.Table<Post>().FirstOrDefault())?.State == state);
      return post;
    }

    /// <summary>
    /// Single throws unless the server has stored exactly one post.
    /// </summary>
    static JsonObject ServerPost(string folder)
    {
      return (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "posts.json"))).AsArray().Single();
    }

    /// <summary>
    /// Each call makes a new uniquely named folder, so the picked file keeps the exact name the
    /// test later checks without clashing with other runs.
    /// </summary>
    static string TempFile(string name)
    {
      var folder = Path.Combine(Path.GetTempPath(), "institute-pick-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return Path.Combine(folder, name);
    }

    [Fact]
    public void TextMessageIsSentAndEndsCompleteWithTheServersTime()
    {
      var server = StartServer();
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      var compose = Compose(home, Resource.Id.menu_new_message);
      Assert.IsType<TextMessage>(compose);
      compose.FindViewById<EditText>(Resource.Id.etMessage).Text = "Hello school";
      compose.FindViewById<Button>(Resource.Id.btnSend).PerformClick();
      // Send returns to Home at once, so the checks below wait on the stored post rather than on
      // the screen.
      Assert.Same(home, Host.Top);

      var post = SentPost(app, Global.PostState.SEND_SUCCESS);
      var sent = ServerPost(server.Folder);
      Assert.Equal("Hello school", (string)sent["txt"]);
      // The local Post takes the key the server handed back, kept as text. On an empty server that
      // key is 1, because the stub uses the largest key plus one (0 + 1).
      Assert.Equal(sent["key"].ToString(), post.Key);
      // The phone must adopt the server's postedAt. Parsing it and converting to UTC puts both
      // values in the same form for comparison.
      Assert.Equal(DateTime.Parse((string)sent["postedAt"]).ToUniversalTime(), post.PostedAt);
      // Polled because the list updates off the test thread; an upload bar set to Gone is what
      // marks a finished send in the row.
      WaitFor(() => LastRow(home).FindViewById<TextView>(Resource.Id.TxtTextView).Text == "Hello school"
        && LastRow(home).FindViewById<ProgressBar>(Resource.Id.UploadCompleteDummy).Visibility == ViewStates.Gone);
      // The row shows the stored UTC time converted to local time as HH:mm.
      Assert.Equal(post.PostedAt.ToLocalTime().ToString("HH:mm"), LastRow(home).FindViewById<TextView>(Resource.Id.TimeStampTextView).Text);

      // Refreshing after the send fetches the server's copy of the same post, and the count of 1
      // shows it is not stored a second time.
      home.OnOptionsItemSelected(home.OptionsMenu.FindItem(Resource.Id.menu_message_refresh));
      WaitFor(() => !app.AppState.IsMsgSyncCallInProgress);
      Assert.Equal(1, app.AppState.Dal.Table<Post>().Count());
      server.Listener.Stop();
    }

    [Fact]
    public void PhotoMessageIsPreviewedSentAndListedWithItsThumbnail()
    {
      var server = StartServer();
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      var compose = Compose(home, Resource.Id.menu_photo_message);
      Assert.IsType<GalleryPhotoMessage>(compose);
      // The photo screen asks for content with an image MIME filter as soon as it opens.
      Assert.Equal("image/*", Host.StartedIntents.Last(i => i.Action == Intent.ActionGetContent).Type);
      var preview = compose.FindViewById<ImageView>(Resource.Id.ivPhoto);
      var caption = compose.FindViewById<EditText>(Resource.Id.etMessage);
      // Before anything is picked, the preview shows a placeholder drawable and the caption field
      // shows its hint.
      Assert.Equal(Resource.Drawable.edit_box_photo, preview.ImageResId);
      Assert.Equal("Add a caption", caption.Hint);

      var photo = TempFile("class.png");
      // A 400-pixel-wide image lets the test tell the full-size preview apart from the
      // 200-pixel-wide list thumbnail checked further down.
      WriteImage(photo, 400, 300);
      Host.DeliverResult(compose, 1, Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + photo) });
      Assert.Equal(400, preview.Bitmap.Width);
      caption.Text = "Our class";
      compose.FindViewById<Button>(Resource.Id.btnSend).PerformClick();

      var post = SentPost(app, Global.PostState.SEND_SUCCESS);
      Assert.Equal(PostType.TypeImage, post.Type);
      // The stub server saves an upload under the post's key as its file name, so the bytes can be
      // compared directly.
      Assert.Equal(File.ReadAllBytes(photo), File.ReadAllBytes(Path.Combine(server.Folder, post.Key)));
      Assert.Equal("Our class", (string)ServerPost(server.Folder)["txt"]);
      WaitFor(() => LastRow(home).FindViewById<ImageView>(Resource.Id.ImgIV).Bitmap?.Width == 200);
      Assert.Equal("Our class", LastRow(home).FindViewById<TextView>(Resource.Id.ImgTextView).Text);
      server.Listener.Stop();
    }

    [Fact]
    public void FileMessageIsSentAndListedWithItsNameAndExtension()
    {
      var server = StartServer();
      var app = NewApp(server.Url);
      var home = OpenMessages(app);
      var file = TempFile("timetable.pdf");
      File.WriteAllBytes(file, new byte[] { 37, 80, 68, 70, 1, 2, 3 });
      // The path is passed to Compose so the pick result reaches the screen before its file name
      // is read.
      var compose = Compose(home, Resource.Id.menu_file_message, file);
      Assert.Equal("*/*", Host.StartedIntents.Last(i => i.Action == Intent.ActionGetContent).Type);
      Assert.Equal("timetable.pdf", compose.FindViewById<TextView>(Resource.Id.tvFileName).Text);
      compose.FindViewById<Button>(Resource.Id.btnSend).PerformClick();

      var post = SentPost(app, Global.PostState.SEND_SUCCESS);
      Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(server.Folder, post.Key)));
      Assert.Equal("timetable.pdf", (string)ServerPost(server.Folder)["resName"]);
      WaitFor(() => LastRow(home).FindViewById<TextView>(Resource.Id.AudioFileNameTextView).Text == "timetable.pdf");
      // The row splits the picked name: timetable.pdf appears as its name with pdf shown beside
      // it.
      Assert.Equal("pdf", LastRow(home).FindViewById<TextView>(Resource.Id.AudioFileExtTextView).Text);
      server.Listener.Stop();
    }

    [Fact]
    public void WithTheServerDownThePostFailsStaysListedAndCanBeSelected()
    {
      // The API address points at loopback port 1, where these tests expect no server, so the
      // upload fails.
      var app = NewApp("http://127.0.0.1:1/api/");
      var home = OpenMessages(app);
      var compose = Compose(home, Resource.Id.menu_new_message);
      compose.FindViewById<EditText>(Resource.Id.etMessage).Text = "Anyone there?";
      compose.FindViewById<Button>(Resource.Id.btnSend).PerformClick();

      // Only the wait matters here; it returns once the post is stored as SEND_FAIL.
      SentPost(app, Global.PostState.SEND_FAIL);
      var list = home.FindViewById<ListView>(Resource.Id.listView);
      // The adapter's first item is read as well, so the row is known to stand for the failed
      // post.
      WaitFor(() => list.ChildCount == 1 && ((MessageListAdapter)list.Adapter)[0].State == Global.PostState.SEND_FAIL);
      Assert.Equal("Anyone there?", LastRow(home).FindViewById<TextView>(Resource.Id.TxtTextView).Text);
      // A long click on the failed row must start an action mode, which shows the post can still
      // be selected.
      Host.Run(() => LastRow(home).PerformLongClick());
      Assert.NotNull(Host.ActionMode);
    }

    [Fact]
    public void NothingToSendIsNotSent()
    {
      var app = NewApp("http://127.0.0.1:1/api/");
      var home = OpenMessages(app);
      var compose = Compose(home, Resource.Id.menu_new_message);
      compose.FindViewById<EditText>(Resource.Id.etMessage).Text = "";
      compose.FindViewById<Button>(Resource.Id.btnSend).PerformClick();
      // An empty message keeps the compose screen open and shows a toast. Nothing is stored, and
      // the message service is never started.
      Assert.Same(compose, Host.Top);
      Assert.Equal("Nothing to send.", Host.LastToast);
      Assert.Empty(app.AppState.Dal.Table<Post>());
      Assert.False(Host.Services.ContainsKey(typeof(InstAppMsgService)));
    }
  }
}
