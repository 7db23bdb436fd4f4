using Android.App;
using Android.OS;
using AppLib;
using Android.Content.PM;

namespace institute
{
    /// <summary>
    /// Gallery Photo Message screen
    /// </summary>
    [Activity(Label = "Gallery Photo Message", Theme = "@style/Theme.CustomDialog")]
	public class GalleryPhotoMessage : GalleryPhotoMessageBase
	{
        /// <summary>
        /// Called when the activity is starting.
        /// </summary>
        /// <param name="savedInstanceState">Saved Instance State.</param>
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
            // Both prompt resource ids are set before Init, so Init sees these values instead of
            // unset ones.
            ImagePostPromptResId = Resource.String.gallery_photo_message_hint;
            ImgPromptResId = Resource.Drawable.edit_box_photo;
            Init();
        }
    }
}
