using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using AppLib;

namespace institute
{
    public class GalleryViewerFragment : Android.Support.V4.App.Fragment
    {
        public int Position { get; set; }
        public bool Deleted { get; set; }
        public int PlaceholderPhotoResId;

        public GalleryViewerFragment(int placeholderPhotoResId) : base()
        {
            this.PlaceholderPhotoResId = placeholderPhotoResId;
        }

        public void SetZoomable(bool flag)
        {
        }

        public async Task<bool> ResetImage(bool fromCreate = false)
        {
            return true;
        }
    }
}
