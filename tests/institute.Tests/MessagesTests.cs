using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AppLib;
using Xunit;
using static institute.Resource;
using static institute.Tests.TestApp;
using ShareActionProvider = Android.Support.V7.Widget.ShareActionProvider;

namespace institute.Tests
{
  public class MessagesTests
  {
    /// <summary>
    /// Seeds the database before the messages screen opens, so the first load already sees the
    /// posts. The llMain check waits until that load has finished.
    /// </summary>
    static (MainApp, Home, ListView) Open(Action<MainApp> seed)
    {
      var app = NewApp();
      seed(app);
      var home = OpenMessages(app);
      WaitFor(() => home.FindViewById<View>(Id.llMain).Visibility == ViewStates.Visible);
      return (app, home, home.FindViewById<ListView>(Id.listView));
    }

    /// <summary>
    /// PNGs get a full file and a half-size thumbnail (40x30 and 20x15), so a width of 20 on screen
    /// proves the list shows the thumbnail. Any other name gets a 3-byte file whose content is
    /// never read.
    /// </summary>
    static void Files(MainApp app, string name)
    {
      if (name.EndsWith(".png"))
      {
        WriteImage(Path.Combine(app.AppState.MessageFilesPath, name), 40, 30);
        WriteImage(Path.Combine(app.AppState.ThumbnailImagesPath, name), 20, 15);
      }
      else
        File.WriteAllBytes(Path.Combine(app.AppState.MessageFilesPath, name), new byte[3]);
    }

    static string Text(ListView list, int row, int id) { return list.GetChildAt(row).FindViewById<TextView>(id).Text; }

    /// <summary>
    /// Checks the dialog text before pressing Positive. The cast fails if the shown dialog is not
    /// an AlertDialog.
    /// </summary>
    static void Confirm(string message)
    {
      Assert.Contains(message, Host.Screen());
      ((AlertDialog)Host.Dialog).GetButton((int)DialogButtonType.Positive).PerformClick();
    }

    /// <summary>
    /// Needs an open action mode whose menu has the share item.
    /// </summary>
    static Intent Share() { return ((ShareActionProvider)Host.ActionMode.Menu.FindItem(Id.action_share).ActionProvider).ShareIntent; }

    /// <summary>
    /// Collects the "key" extra of each broadcast, in the order received.
    /// </summary>
    class Keys : BroadcastReceiver
    {
      public List<string> Got = new List<string>();
      public override void OnReceive(Context context, Intent intent) { Got.Add(intent.GetStringExtra("key")); }
    }

    static bool Visible(IMenu menu, int id) { return menu.FindItem(id).IsVisible; }

    [Fact]
    public void ListShowsPostsOldestFirstWithTimeStampsAndOlderPosts()
    {
      Post text = null;
      var (_, home, list) = Open(a =>
      {
        for (int i = 0; i < 8; i++)
          AddPost(a, PostType.TypeText, txt: "old" + i);
        text = AddPost(a, PostType.TypeText, txt: "hello");
        Files(a, "pic.png");
        AddPost(a, PostType.TypeImage, file: "pic.png");
        Files(a, "voice.m4a");
        AddPost(a, PostType.TypeAudio, file: "voice.m4a", durationMs: 3000);
        Files(a, "doc.pdf");
        // A non-audio file stored as an audio post shows its file name instead of a duration.
        AddPost(a, PostType.TypeAudio, file: "doc.pdf");
      });

      // 12 posts are seeded, but only the newest 10 are listed, plus a "Show older" row at the
      // top. old0 and old1 stay hidden, so row 1 is old2.
      Assert.Equal(11, list.ChildCount);
      Assert.Contains("Show older", Host.Dump(list.GetChildAt(0)));
      Assert.Equal("old2", Text(list, 1, Id.TxtTextView));
      Assert.Equal("hello", Text(list, 7, Id.TxtTextView));
      // The time stamp is local time, formatted HH:mm.
      Assert.Equal(text.PostedAt.ToLocalTime().ToString("HH:mm"), Text(list, 7, Id.TimeStampTextView));
      Assert.Equal(20, list.GetChildAt(8).FindViewById<ImageView>(Id.ImgIV).Bitmap.Width);
      // A duration of 3000 ms shows as 00:03, with playback at 00:00.
      Assert.Equal("00:00 / 00:03", Text(list, 9, Id.AudioDurationdTextView));
      Assert.Equal("doc.pdf", Text(list, 10, Id.AudioFileNameTextView));
      Assert.Equal(ViewStates.Gone, home.FindViewById<View>(Id.tvNoPost).Visibility);
      Assert.True(Visible(home.OptionsMenu, Id.menu_message_delete));
      Assert.True(Visible(home.OptionsMenu, Id.show_older_posts));
    }

    [Fact]
    public void SelectionCopiesSharesAndDeletes()
    {
      var (app, home, list) = Open(a =>
      {
        var old = AddPost(a, PostType.TypeText, txt: "one");
        old.PostedAt = new DateTime(2013, 5, 1);
        a.AppState.Dal.Update(old);
        AddPost(a, PostType.TypeText, state: Global.PostState.SEND_FAIL, txt: "two");
        Files(a, "pic.png");
        AddPost(a, PostType.TypeImage, file: "pic.png");
      });

      // The action mode title keeps its leading space.
      list.GetChildAt(0).PerformLongClick();
      Assert.Equal(" 1 selected", Host.ActionMode.Title);
      Assert.Equal(Drawable.post_border_grey, list.GetChildAt(0).FindViewById<View>(Id.content_area1).BackgroundResId);
      list.PerformItemClick(list.GetChildAt(1), 1, 1);
      Assert.Equal(" 2 selected", Host.ActionMode.Title);
      Assert.True(Visible(Host.ActionMode.Menu, Id.copy_text_message));
      // Two text posts are selected: copy shows and share hides.
      Assert.False(Visible(Host.ActionMode.Menu, Id.action_share));
      Host.ActionMode.PerformClick(Id.copy_text_message);
      // Copied texts are joined in list order, with a blank line (CRLF CRLF) between them. Copying
      // ends the action mode and restores the normal background.
      Assert.Equal("one\r\n\r\ntwo", Host.Clipboard);
      Assert.Equal("Copied to clipboard.", Host.LastToast);
      Assert.Null(Host.ActionMode);
      Assert.Equal(Drawable.back_state, list.GetChildAt(0).FindViewById<View>(Id.content_area1).BackgroundResId);

      // A long click on the image itself starts a selection holding only that post. The share URI
      // is the provider authority, then "/root", then the absolute file path.
      list.GetChildAt(2).FindViewById<View>(Id.ImgIV).PerformLongClick();
      Assert.Equal("image/*", Share().Type);
      Assert.Equal("content://" + home.PackageName + ".provider/root" + Path.Combine(app.AppState.MessageFilesPath, "pic.png"), Share().Extras[Intent.ExtraStream].ToString());
      // Adds the first text post to the selection, so the delete removes both it and the image.
      list.PerformItemClick(list.GetChildAt(0), 0, 0);
      Host.ActionMode.PerformClick(Id.delete_message);
      Confirm("Delete selected message(s)?");
      WaitFor(() => list.ChildCount == 1);
      Assert.Equal("two", Text(list, 0, Id.TxtTextView));
      Assert.Equal(ViewStates.Visible, list.GetChildAt(0).FindViewById<View>(Id.TimeStampTextView).Visibility);
      // Deleting an image post removes both its full file and its thumbnail.
      Assert.False(File.Exists(Path.Combine(app.AppState.MessageFilesPath, "pic.png")));
      Assert.False(File.Exists(Path.Combine(app.AppState.ThumbnailImagesPath, "pic.png")));
    }

    [Fact]
    public void DeleteAllEmptiesTheList()
    {
      var (app, home, list) = Open(a =>
      {
        AddPost(a, PostType.TypeText, txt: "one");
        AddPost(a, PostType.TypeText, txt: "two");
      });
      // The receiver is registered before deleting, so every PostDeleted broadcast is caught.
      var deleted = new Keys();
      var filter = new IntentFilter();
      filter.AddAction("PostDeleted");
      Android.Support.V4.Content.LocalBroadcastManager.GetInstance(home).RegisterReceiver(deleted, filter);

      home.OnOptionsItemSelected(home.OptionsMenu.FindItem(Id.menu_message_delete));
      Confirm("Delete all messages ?");
      WaitFor(() => list.ChildCount == 0);
      Assert.Equal(ViewStates.Visible, home.FindViewById<View>(Id.tvNoPost).Visibility);
      Assert.False(Visible(home.OptionsMenu, Id.menu_message_delete));
      // Delete all flags the rows with IsDeleted = 1 instead of removing them.
      Assert.Equal(2, app.AppState.Dal.ExecuteScalerValue<int>("select count(*) from Post where IsDeleted = 1"));
      // The broadcast keys are post IDs, which start at 1 in the fresh database.
      Assert.Equal(new[] { "1", "2" }, deleted.Got);
    }

    [Fact]
    public void AudioPlaysStopsAndSeeksAndAFileOpensInAnotherApp()
    {
      var (_, home, list) = Open(a =>
      {
        Files(a, "voice.m4a");
        AddPost(a, PostType.TypeAudio, file: "voice.m4a", durationMs: 3000);
        Files(a, "doc.pdf");
        AddPost(a, PostType.TypeAudio, file: "doc.pdf");
      });
      var row = list.GetChildAt(0);
      var seekBar = row.FindViewById<SeekBar>(Id.SeekBar);
      var time = row.FindViewById<TextView>(Id.AudioDurationdTextView);

      row.FindViewById<View>(Id.AudioPlayPauseBtnLayout).PerformClick();
      Assert.Equal(Drawable.voice_stop, row.FindViewById<ImageView>(Id.AudioPlayPauseBtn).ImageResId);
      // The play button switches to the stop icon, and progress starts moving.
      WaitFor(() => seekBar.Progress > 100 && time.Text.StartsWith("00:00 / 00:03"));
      seekBar.Drag(2000);
      // The 1 s timeout is shorter than playing from about 100 ms up to 2000 ms would take, so
      // only the drag can satisfy it.
      WaitFor(() => seekBar.Progress > 2000 && time.Text == "00:02 / 00:03", 1000);
      row.FindViewById<View>(Id.AudioPlayPauseBtnLayout).PerformClick();
      Assert.Equal(Drawable.voice_play, row.FindViewById<ImageView>(Id.AudioPlayPauseBtn).ImageResId);
      var stopped = seekBar.Progress;
      // After stop, progress must stay put for 300 ms.
      System.Threading.Thread.Sleep(300);
      Assert.Equal(stopped, seekBar.Progress);

      // A non-audio file opens through ACTION_VIEW, with the MIME type taken from its extension.
      list.GetChildAt(1).FindViewById<View>(Id.AudioFileLayout).PerformClick();
      var open = Host.StartedIntents.Last();
      Assert.Equal(Intent.ActionView, open.Action);
      Assert.Equal("application/pdf", open.Type);
      Assert.EndsWith("doc.pdf", open.Data.ToString());
    }

    [Fact]
    public void MixedSelectionHidesShareAndCopyAndOneAudioIsShared()
    {
      var (_, home, list) = Open(a =>
      {
        AddPost(a, PostType.TypeText, txt: "one");
        Files(a, "pic.png");
        AddPost(a, PostType.TypeImage, file: "pic.png");
        AddPost(a, PostType.TypeImage, file: "pic.png");
        Files(a, "voice.m4a");
        AddPost(a, PostType.TypeAudio, file: "voice.m4a", durationMs: 3000);
      });

      // With text and image selected, neither copy nor share shows.
      list.GetChildAt(0).PerformLongClick();
      list.PerformItemClick(list.GetChildAt(1), 1, 1);
      Assert.False(Visible(Host.ActionMode.Menu, Id.copy_text_message));
      Assert.False(Visible(Host.ActionMode.Menu, Id.action_share));
      list.PerformItemClick(list.GetChildAt(0), 0, 0);
      // Share shows with just one image selected, and hides again once a second image joins.
      Assert.True(Visible(Host.ActionMode.Menu, Id.action_share));
      list.PerformItemClick(list.GetChildAt(2), 2, 2);
      Assert.False(Visible(Host.ActionMode.Menu, Id.action_share));
      Host.ActionMode.Finish();

      // An .m4a file is shared as audio/mp4.
      list.GetChildAt(3).PerformLongClick();
      Assert.Equal("audio/mp4", Share().Type);
      Assert.EndsWith("voice.m4a", Share().Extras[Intent.ExtraStream].ToString());
    }

    [Fact]
    public void OlderPostsComeTenAtATime()
    {
      var (_, home, list) = Open(a =>
      {
        for (int i = 0; i < 25; i++)
          AddPost(a, PostType.TypeText, txt: "t" + i);
      });

      // Of 25 posts, the header row plus t15..t24 are shown.
      Assert.Equal(11, list.ChildCount);
      Assert.Equal("t15", Text(list, 1, Id.TxtTextView));
      home.OnOptionsItemSelected(home.OptionsMenu.FindItem(Id.show_older_posts));
      // Show older adds ten more posts, t5..t24.
      Assert.Equal(21, list.ChildCount);
      Assert.Equal("t5", Text(list, 1, Id.TxtTextView));
      // Tapping the header loads the last five. The header then disappears, so t0 sits at row 0.
      list.PerformItemClick(list.GetChildAt(0), 0, 0);
      Assert.Equal(25, list.ChildCount);
      Assert.Equal("t0", Text(list, 0, Id.TxtTextView));
    }
  }
}
