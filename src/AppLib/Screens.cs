/*
 * Base activities for viewing a document and for composing an outgoing message. FileMessageBase
 * builds the compose screen and may open a content picker. It copies the picked file into the
 * app's message folder, stores a queued Post and hands the Post's ID to InstAppMsgService to send.
 * Being a GalleryPhotoMessageBase switches the picker to images, shows a preview and a thumbnail,
 * and marks the post as an image.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Path = System.IO.Path;

namespace AppLib
{
  public class DocViewerBase : PxtDroidCore.Activity
  {
    public WebView Dv;

    public void InitViewer()
    {
      // Dv must be assigned by the subclass before this runs; the URL comes from the "url" extra.
      Dv.LoadUrl(Intent.GetStringExtra("url"));
    }
  }

  public class FileMessageBase : PxtDroidCore.Activity
  {
    /// <summary>
    /// Must be set before Init, which reads it to decide whether to open the picker.
    /// </summary>
    public bool TextOnly;
    EditText etMessage;
    TextView tvFileName;
    ImageView ivPhoto;
    Android.Net.Uri fileUri;

    public void Init()
    {
      SetContentView(institute.Resource.Layout.message_compose);
      etMessage = FindViewById<EditText>(institute.Resource.Id.etMessage);
      tvFileName = FindViewById<TextView>(institute.Resource.Id.tvFileName);
      ivPhoto = FindViewById<ImageView>(institute.Resource.Id.ivPhoto);
      FindViewById<Button>(institute.Resource.Id.btnSend).Click += (s, e) => Send();
      FindViewById<Button>(institute.Resource.Id.btnCancel).Click += (s, e) => Finish();
      // The concrete type, not a flag, chooses the image hint, the prompt picture and the
      // image-only picker.
      var photo = this as GalleryPhotoMessageBase;
      if (photo != null)
      {
        etMessage.SetHint(photo.ImagePostPromptResId);
        ivPhoto.SetImageResource(photo.ImgPromptResId);
      }
      else
        ivPhoto.Visibility = ViewStates.Gone;
      if (TextOnly)
        tvFileName.Visibility = ViewStates.Gone;
      else
        StartActivityForResult(new Intent(Intent.ActionGetContent).SetType(photo != null ? "image/*" : "*/*"), 1);
    }

    protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
    {
      // A cancelled or empty pick leaves fileUri as it was, so Send then refuses unless the
      // message is text-only.
      if (resultCode != Result.Ok || data == null || data.Data == null)
        return;
      fileUri = data.Data;
      tvFileName.Text = fileUri.LastPathSegment;
      if (this is GalleryPhotoMessageBase)
        using (var stream = ContentResolver.OpenInputStream(fileUri))
          ivPhoto.SetImageBitmap(BitmapFactory.DecodeStream(stream));
    }

    void Send()
    {
      // A file is required unless TextOnly is set with non-blank text. For example, TextOnly with
      // "  " shows the toast and sends nothing.
      if (fileUri == null && (!TextOnly || string.IsNullOrWhiteSpace(etMessage.Text)))
      {
        Toast.MakeText(this, "Nothing to send.", ToastLength.Short).Show();
        return;
      }
      var state = ((PxtDroidCore.Application)Application).MainAppState;
      // The "local-" key is temporary; SendPostToServer swaps in the server's key after a 200.
      var post = new Post { Key = "local-" + Guid.NewGuid().ToString("N"), Type = PostType.TypeText, Txt = etMessage.Text,
        State = Global.PostState.SEND_QUEUED, PostedAt = DateTime.UtcNow, Direction = PostDirection.Sent };
      if (fileUri != null)
      {
        // Any picked file that is not from the photo screen is posted as audio.
        post.Type = this is GalleryPhotoMessageBase ? PostType.TypeImage : PostType.TypeAudio;
        post.ResName = fileUri.LastPathSegment;
        post.FileExtension = Path.GetExtension(post.ResName).TrimStart('.');
        // For "notes.mp3" this gives FileExtension "mp3" and a stored name of 32 hex digits
        // followed by ".mp3"; the thumbnail uses the same name in another folder.
        post.LocalImageFileName = Guid.NewGuid().ToString("N") + Path.GetExtension(post.ResName);
        var path = Path.Combine(state.MessageFilesPath, post.LocalImageFileName);
        using (var src = ContentResolver.OpenInputStream(fileUri))
        using (var dst = File.Create(path))
          src.CopyTo(dst);
        // The size is read only after the copy has finished, from the stored copy rather than the
        // source.
        post.FileSizeText = Global.GetFileSizeText(new FileInfo(path).Length);
        if (post.Type == PostType.TypeImage)
          using (var bm = BitmapFactory.DecodeFile(path))
            Imaging.SaveThumbnail(bm, Path.Combine(state.ThumbnailImagesPath, post.LocalImageFileName));
      }
      ((InstituteDal)state.InstDal).Insert(post);
      var intent = new Intent(this, typeof(InstAppMsgService));
      intent.PutExtra("cmd", "SendPost");
      // The service looks the row up by this ID, read after Insert.
      intent.PutExtra("postId", post.ID);
      StartService(intent);
      // The screen closes at once; sending and its outcome continue in the service.
      Finish();
    }
  }

  public class GalleryPhotoMessageBase : FileMessageBase
  {
    public int ImagePostPromptResId;
    public int ImgPromptResId;
  }
}
