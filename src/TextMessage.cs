using Android.App;
using Android.OS;
using AppLib;

namespace institute
{
    /// <summary>
    /// Text Message screen
    /// </summary>
    [Activity(Label = "Text Message", Theme = "@style/Theme.CustomDialog")]
    public class TextMessage : FileMessageBase
    {
        /// <summary>
        /// Called when the activity is starting.
        /// </summary>
        /// <param name="savedInstanceState">Saved Instance State.</param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Must be set before Init, which runs after the base activity setup and reads this
            // flag.
            TextOnly = true;
            Init();
        }
    }
}
