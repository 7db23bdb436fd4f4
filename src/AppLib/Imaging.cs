/*
 * Rotates image files on disk with Android bitmaps and writes scaled thumbnails. RotatePostImage
 * ties this to a Post row in a fixed order: it writes the rotated image and thumbnail under a
 * fresh file name, points the row at that name, and only then deletes the old image and thumbnail.
 * PhotoView reports to its listener the rectangle a newly set image takes when fitted to the view.
 */
using System;
using System.IO;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;
using Path = System.IO.Path;

namespace AppLib
{
  public static class Imaging
  {
    public static void RotateImage(string folder, string fileName, int degrees)
    {
      // Source and destination are the same file. Decoding finishes before File.Create truncates
      // it, so the rotated image replaces the original in place.
      Rotate(Path.Combine(folder, fileName), Path.Combine(folder, fileName), degrees).Dispose();
    }

    public static void RotatePostImage(string messageFolder, string thumbnailFolder, string localFileName, int postId, int degrees, ref string newFileName, InstituteDal dal)
    {
      // The GUID name keeps the old extension, so Format picks the same compression as before.
      // Since File.Delete does not throw for a missing file, a post without a thumbnail still
      // completes.
      var name = Guid.NewGuid().ToString("N") + Path.GetExtension(localFileName);
      using (var bm = Rotate(Path.Combine(messageFolder, localFileName), Path.Combine(messageFolder, name), degrees))
        SaveThumbnail(bm, Path.Combine(thumbnailFolder, name));
      dal.Execute("update Post set LocalImageFileName = ? where ID = ?", name, postId);
      File.Delete(Path.Combine(messageFolder, localFileName));
      File.Delete(Path.Combine(thumbnailFolder, localFileName));
      newFileName = name;
    }

    public static void SaveThumbnail(Bitmap bm, string path)
    {
      // The width is capped at 200 pixels and the height keeps the aspect ratio by integer math:
      // 800x600 gives 200x150, and a 120-pixel-wide image stays 120 wide.
      var w = Math.Min(200, bm.Width);
      using (var tn = Bitmap.CreateScaledBitmap(bm, w, w * bm.Height / bm.Width, true))
      using (var stream = File.Create(path))
        tn.Compress(Format(path), 90, stream);
    }

    static Bitmap Rotate(string path, string newPath, int degrees)
    {
      using (var bm = BitmapFactory.DecodeFile(path))
      {
        var matrix = new Matrix();
        matrix.PostRotate(degrees);
        // A 90-degree rotation swaps width and height. The source bitmap is disposed on return,
        // and the caller owns the rotated one.
        var rotated = Bitmap.CreateBitmap(bm, 0, 0, bm.Width, bm.Height, matrix, true);
        using (var stream = File.Create(newPath))
          rotated.Compress(Format(newPath), 100, stream);
        return rotated;
      }
    }

    static Bitmap.CompressFormat Format(string fileName)
    {
      return fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg;
    }
  }

  public class PhotoViewAttacher
  {
    public interface IOnMatrixChangedListener
    {
      void OnMatrixChanged(RectF rect);
    }
  }

  public class PhotoView : ImageView
  {
    PhotoViewAttacher.IOnMatrixChangedListener listener;

    public PhotoView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public void SetOnMatrixChangeListener(PhotoViewAttacher.IOnMatrixChangedListener listener)
    {
      this.listener = listener;
    }

    public override void SetImageBitmap(Bitmap bm)
    {
      base.SetImageBitmap(bm);
      Changed(bm.Width, bm.Height);
    }

    public override void SetImageResource(int resId)
    {
      base.SetImageResource(resId);
      Changed(Width, Height);
    }

    void Changed(float w, float h)
    {
      // The scale fits the image inside the view while keeping its shape. For example, a 400x300
      // view and an 800x400 image give min(0.5, 0.75) = 0.5, so the rectangle is 400x200.
      var scale = Math.Min(Width / w, Height / h);
      if (listener != null)
        listener.OnMatrixChanged(new RectF(0, 0, w * scale, h * scale));
    }
  }
}
