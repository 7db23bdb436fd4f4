using System;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Widget;

namespace AppLib
{
  public static class Imaging
  {
    public static void RotateImage(string folder, string fileName, int degrees)
    {
    }

    public static void RotatePostImage(string messageFolder, string thumbnailFolder, string localFileName, int postId, int degrees, ref string newFileName, InstituteDal dal)
    {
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
    public PhotoView(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public void SetOnMatrixChangeListener(PhotoViewAttacher.IOnMatrixChangedListener listener)
    {
    }
  }
}
