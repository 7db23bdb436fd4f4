/*
 * Tests of the gallery viewer opened from the message list and of the single-photo viewer opened
 * by intent. The helpers write real PNG files and posts, open the gallery by clicking the chosen
 * image row, and call menu handlers directly, waiting for any dialog to close. The tests check
 * that rotation rewrites the stored files with swapped sizes, that share and open start intents
 * naming the current file, and that Home closes the viewer. They also check that PostDeleted
 * broadcasts shrink or close the gallery, and that a file which cannot be decoded shows a
 * placeholder and hides Share.
 */
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Support.V4.Content;
using Android.Views;
using Android.Widget;
using AppLib;
using PxtDroidCore;
using Xunit;
using static institute.Tests.TestApp;
using Path = System.IO.Path;

namespace institute.Tests
{
  public class ViewerTests
  {
    /// <summary>
    /// Writes the full image to the message files and a half-size copy to the thumbnails: the
    /// default 40x20 gives a 20x10 thumbnail. Then it adds a type-2 post that names the file.
    /// </summary>
    static Post ImagePost(MainApp app, string file, int w = 40, int h = 20)
    {
      WriteImage(Path.Combine(app.AppState.MessageFilesPath, file), w, h);
      WriteImage(Path.Combine(app.AppState.ThumbnailImagesPath, file), w / 2, h / 2);
      return AddPost(app, 2, -2, null, file);
    }

    static string Size(string path)
    {
      // Decodes the file from disk and returns its size as "widthxheight", for example "20x40".
      using (var bm = BitmapFactory.DecodeFile(path))
        return bm.Width + "x" + bm.Height;
    }

    static GalleryViewer OpenGallery(MainApp app, int row)
    {
      var home = OpenMessages(app);
      var list = home.FindViewById<ListView>(Resource.Id.listView);
      // Waits until more than row list items contain an image view, so row 1 needs at least two.
      WaitFor(() => Enumerable.Range(0, list.ChildCount).Count(i => list.GetChildAt(i).FindViewById<ImageView>(Resource.Id.ImgIV) != null) > row);
      // Clicks the row-th item that has an image, skipping items without one, on the host's UI
      // thread.
      Host.Run(() => Enumerable.Range(0, list.ChildCount).Select(i => list.GetChildAt(i).FindViewById<ImageView>(Resource.Id.ImgIV)).Where(v => v != null).ElementAt(row).PerformClick());
      var viewer = (GalleryViewer)Host.Top;
      // The title becoming visible is taken as the sign that the viewer is ready.
      WaitFor(() => viewer.FindViewById<TextView>(Resource.Id.TitleText).Visibility == ViewStates.Visible);
      return viewer;
    }

    static IMenuItem Item(Android.App.Activity a, int id) { return a.OptionsMenu.FindItem(id); }

    static void Select(Android.App.Activity a, int id)
    {
      a.OnOptionsItemSelected(Item(a, id));
      // Waits until no dialog is showing, so any work started by the menu action is done before
      // the asserts.
      WaitFor(() => Host.Dialog == null);
    }

    [Fact]
    public void GalleryFromMessagesSwipesRotatesSharesOpensAndCloses()
    {
      var app = NewApp();
      var a = ImagePost(app, "a.png");
      var b = ImagePost(app, "b.png");
      var viewer = OpenGallery(app, 1);
      var title = viewer.FindViewById<TextView>(Resource.Id.TitleText);
      // Opening at row 1 shows the second of the two images.
      Assert.Equal("2 of 2", title.Text);
      Host.Run(() => viewer.PhotoPager.SetCurrentItem(0, true));
      Assert.Equal("1 of 2", title.Text);
      WaitFor(() => Item(viewer, Resource.Id.ActionRotateCW).IsVisible);

      // Rotating 40x20 clockwise gives 20x40. The file name is read again from the database
      // because the rotated file is stored under a new name and the old thumbnail is removed.
      Select(viewer, Resource.Id.ActionRotateCW);
      var name = app.AppState.Dal.Find<Post>(a.ID).LocalImageFileName;
      Assert.Equal("20x40", Size(Path.Combine(app.AppState.MessageFilesPath, name)));
      Assert.Equal("20x40", Size(Path.Combine(app.AppState.ThumbnailImagesPath, name)));
      Assert.False(File.Exists(Path.Combine(app.AppState.ThumbnailImagesPath, "a.png")));
      // The page on screen shows the rotated bitmap, whose height is now 40.
      Assert.Equal(40, viewer.Fragments[0].Fragment.View.FindViewById<PhotoView>(Resource.Id.imgView).Bitmap.Height);
      Select(viewer, Resource.Id.ActionRotateAntiCW);
      // Rotating anticlockwise returns it to 40x20, again under a name read from the database.
      name = app.AppState.Dal.Find<Post>(a.ID).LocalImageFileName;
      Assert.Equal("40x20", Size(Path.Combine(app.AppState.MessageFilesPath, name)));

      viewer.OnOptionsItemSelected(Item(viewer, Resource.Id.ActionShare));
      var share = Host.StartedIntents.Last();
      Assert.Equal(Intent.ActionSend, share.Action);
      // Both share and open must point to the latest file name after the two rotations.
      Assert.EndsWith(name, share.Extras[Intent.ExtraStream].ToString());
      viewer.OnOptionsItemSelected(Item(viewer, Resource.Id.ActionOpen));
      Assert.Equal(Intent.ActionView, Host.StartedIntents.Last().Action);
      Assert.EndsWith(name, Host.StartedIntents.Last().Data.ToString());
      // A menu item with the platform Home id returns to the Home activity.
      viewer.OnOptionsItemSelected(new Android.Views.MenuItem(Android.Resource.Id.Home));
      Assert.IsType<Home>(Host.Top);
    }

    [Fact]
    public void PhotoViewerByIntentShowsTitlesRotatesSharesOpensAndCloses()
    {
      var app = NewApp();
      var folder = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "LocalData", "box");
      Directory.CreateDirectory(folder);
      WriteImage(Path.Combine(folder, "p.png"), 30, 10);
      // The image lives in LocalData/box and is found from the container and file-name extras;
      // title1 to title3 and shareTitle set the texts the asserts check.
      var viewer = Start<PhotoViewer>(app, new Intent(app, typeof(PhotoViewer)).PutExtra("container", "box").PutExtra("resFileName", "p.png")
        .PutExtra("resExtension", "png").PutExtra("shareTitle", "Trip").PutExtra("title1", "One").PutExtra("title2", "Two").PutExtra("title3", "Three"));
      var screen = Host.Screen();
      Assert.Contains("Toolbar #toolbar \"One\" \"Two\"", screen);
      Assert.Contains("TextView #tvTitle \"Three\"", screen);
      Assert.Contains("#tvContent (gone)", screen);
      WaitFor(() => Item(viewer, Resource.Id.miRotateRight).IsVisible);

      Select(viewer, Resource.Id.miRotateRight);
      // Here rotation rewrites the file in place: 30x10 becomes 10x30 under the same name.
      Assert.Equal("10x30", Size(Path.Combine(folder, "p.png")));
      viewer.OnOptionsItemSelected(Item(viewer, Resource.Id.miShare));
      var share = Host.StartedIntents.Last();
      Assert.Equal("Trip", share.GetStringExtra(Intent.ExtraText));
      // The share text comes from shareTitle, and the shared stream is a copy under temp storage
      // once any "/root" prefix is removed; open, below, still uses the original box/p.png.
      Assert.StartsWith(app.AppState.TempStoragePath, ((Android.Net.Uri)share.Extras[Intent.ExtraStream]).Path.Replace("/root", ""));
      viewer.OnOptionsItemSelected(Item(viewer, Resource.Id.miOpen));
      Assert.EndsWith("box/p.png", Host.StartedIntents.Last().Data.ToString());
      viewer.OnOptionsItemSelected(new Android.Views.MenuItem(Android.Resource.Id.Home));
      Assert.True(viewer.IsFinishing);
    }

    [Fact]
    public void DeletedPostsLeaveTheGalleryAndNonImagesShowThePlaceholder()
    {
      var app = NewApp();
      // b.png holds text rather than image data and has no thumbnail, so it cannot be decoded.
      File.WriteAllText(Path.Combine(app.AppState.MessageFilesPath, "b.png"), "text");
      var b = AddPost(app, 2, -2, null, "b.png");
      var a = ImagePost(app, "a.png");
      var c = ImagePost(app, "c.png");
      var viewer = OpenGallery(app, 0);
      // The first page shows the placeholder resource, and Share stays hidden while that page is
      // shown.
      WaitFor(() => viewer.Fragments[0].Fragment.View.FindViewById<PhotoView>(Resource.Id.imgView).ImageResId == Resource.Animation.abc_fade_in);
      Assert.False(Item(viewer, Resource.Id.ActionShare).IsVisible);

      var broadcasts = LocalBroadcastManager.GetInstance(app);
      // The broadcast carries the post's ID as a string, not its Key; removing c leaves b and a,
      // so the title reads "1 of 2".
      broadcasts.SendBroadcast(new Intent("PostDeleted").PutExtra("key", c.ID.ToString()));
      Assert.Equal("1 of 2", viewer.FindViewById<TextView>(Resource.Id.TitleText).Text);
      broadcasts.SendBroadcast(new Intent("PostDeleted").PutExtra("key", b.ID.ToString()));
      Assert.Equal("1 of 1", viewer.FindViewById<TextView>(Resource.Id.TitleText).Text);
      // Once b is removed only the real image a remains, so Share shows again; removing a as well
      // empties the gallery, which closes back to Home.
      WaitFor(() => Item(viewer, Resource.Id.ActionShare).IsVisible);
      broadcasts.SendBroadcast(new Intent("PostDeleted").PutExtra("key", a.ID.ToString()));
      Assert.IsType<Home>(Host.Top);

      var folder = Path.Combine(FileUtils.GetAppDataDirectoryPath(), "LocalData", "box");
      Directory.CreateDirectory(folder);
      File.WriteAllText(Path.Combine(folder, "x.png"), "text");
      // With no resExtension extra, a text file in the box folder also shows the placeholder and
      // hides Share in PhotoViewer.
      var photo = Start<PhotoViewer>(app, new Intent(app, typeof(PhotoViewer)).PutExtra("container", "box").PutExtra("resFileName", "x.png"));
      WaitFor(() => photo.Fragments[0].Fragment.imgView.ImageResId == Resource.Animation.abc_fade_in);
      Assert.False(Item(photo, Resource.Id.miShare).IsVisible);
    }
  }
}
