using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Widget;

namespace AppLib
{
  public class DocViewerBase : PxtDroidCore.Activity
  {
    public WebView Dv;

    public void InitViewer()
    {
      Dv.LoadUrl(Intent.GetStringExtra("url"));
    }
  }

  public class FileMessageBase : PxtDroidCore.Activity
  {
    public void Init()
    {
    }
  }

  public class GalleryPhotoMessageBase : FileMessageBase
  {
    public int ImagePostPromptResId;
    public int ImgPromptResId;
  }
}
