using Android.App;
using Android.OS;
using AppLib;
using Android.Content.PM;

namespace institute
{
    /// <summary>
    /// File Message screen
    /// </summary>
    [Activity(Label = "File Message", Theme = "@style/Theme.CustomDialog")]
    public class FileMessage : FileMessageBase
    {
        /// <summary>
        /// Called when the activity is starting.
        /// </summary>
        /// <param name="savedInstanceState">Saved Instance State.</param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Init runs only after base.OnCreate, so the base activity setup is finished first.
            Init();
        }
    }
}
