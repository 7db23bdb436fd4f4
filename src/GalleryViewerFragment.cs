/*
 * Shows one page of the photo viewer, the image for its Position in the host GalleryViewer's
 * Fragments list, or a placeholder when the file cannot be decoded. The fragment puts itself in
 * that list entry when its view is created and clears the entry when destroyed, unless Deleted is
 * set. ResetImage stores in IsActive whether a real image loaded, and that flag then gates zooming
 * and the viewer's menu state.
 */
using System.Threading.Tasks;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AppLib;
using Path = System.IO.Path;

namespace institute
{
    public class GalleryViewerFragment : Android.Support.V4.App.Fragment
    {
        public int Position { get; set; }
        public bool Deleted { get; set; }
        public int PlaceholderPhotoResId;
        private View view;
        private PhotoView imgView;

        public GalleryViewerFragment(int placeholderPhotoResId) : base()
        {
            this.PlaceholderPhotoResId = placeholderPhotoResId;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            ((GalleryViewer)Activity).Fragments[Position].Fragment = this;
            view = inflater.Inflate(Resource.Layout.photoviewerfragment, container, false);
            imgView = view.FindViewById<PhotoView>(Resource.Id.imgView);
            // Not awaited: the view is returned at once with its progress bar, and decoding
            // finishes later.
            ResetImage(true);
            return view;
        }

        public override void OnDestroy()
        {
            // With Deleted set, the entry at Position is left untouched.
            if (!Deleted)
                ((GalleryViewer)Activity).Fragments[Position].Fragment = null;
            base.OnDestroy();
        }

        public void SetZoomable(bool flag)
        {
            if (imgView != null)
                imgView.Enabled = ((GalleryViewer)Activity).Fragments[Position].IsActive && flag;
        }

        public async Task<bool> ResetImage(bool fromCreate = false)
        {
            var viewer = (GalleryViewer)Activity;
            var fragData = viewer.Fragments[Position];
            // A file that cannot be decoded gives a null bitmap, which shows the placeholder and
            // sets IsActive false.
            using (var bm = await BitmapFactory.DecodeFileAsync(Path.Combine(viewer.ImageRootPath, fragData.LocalFileName)))
            {
                fragData.IsActive = bm != null;
                if (bm != null)
                    imgView.SetImageBitmap(bm);
                else
                    imgView.SetImageResource(PlaceholderPhotoResId);
            }
            imgView.Enabled = fragData.IsActive && viewer.IsZoomEnabled;
            view.FindViewById<ProgressBar>(Resource.Id.progBarImgView).Visibility = ViewStates.Gone;
            // The menu follows only the page currently shown.
            if (viewer.CurrentPhotoIndex == Position)
                viewer.SetMenuState(fragData.IsActive);
            return true;
        }
    }
}
