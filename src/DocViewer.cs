/*
 * Hosts a web-view document viewer. It inflates its layout and hands the WebView to the base class
 * before InitViewer runs, then shows a loading toast.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using PxtDroidCore;

namespace institute
{
    /// <summary>
    /// Handling orientation and screen-size changes itself keeps the activity and its loaded page
    /// from being recreated on rotation.
    /// </summary>
    [Activity(Label = "DocumentViewer", Theme = "@style/AppTheme.NoActionBar", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class DocViewer : AppLib.DocViewerBase
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.SetContentView(Resource.Layout.DocViewer);
            this.Dv = FindViewById<WebView>(Resource.Id.WebView);
            this.InitViewer();

            Toast.MakeText(this, "Document is loading...", ToastLength.Long).Show();
        }
    }
}
