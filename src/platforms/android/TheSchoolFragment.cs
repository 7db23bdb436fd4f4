/*
 * Fragments that show a WebView. The base fragment starts at a "targetLink" extra from the hosting
 * activity's intent, or at the app's LocalUrl when there is none, and StudentZoneFragment always
 * starts at AppSecUrl. SchoolWebViewClient routes each link tap: office documents open through the
 * activity's document viewer intent, white-listed prefixes load in the WebView, and anything else
 * goes to an outside app.
 */
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Webkit;

namespace institute
{
  public class TheSchoolFragment : PxtDroidCore.Fragment
  {
    protected virtual string GetStartUrl(MainState appState)
    {
      var targetLink = Activity.Intent.GetStringExtra("targetLink");
      return string.IsNullOrEmpty(targetLink) ? appState.LocalUrl : targetLink;
    }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
      var view = inflater.Inflate(Resource.Layout.DocViewer, container, false);
      var webView = view.FindViewById<WebView>(Resource.Id.WebView);
      webView.SetWebViewClient(new SchoolWebViewClient((PxtDroidCore.Activity)Activity));
      // The cast assumes that the application object is a MainApp.
      webView.LoadUrl(GetStartUrl(((MainApp)Activity.Application).AppState));
      return view;
    }
  }

  public class StudentZoneFragment : TheSchoolFragment
  {
    protected override string GetStartUrl(MainState appState)
    {
      return appState.AppSecUrl;
    }
  }

  public class SchoolWebViewClient : WebViewClient
  {
    static readonly string[] documentExtensions = { ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx" };
    PxtDroidCore.Activity activity;

    public SchoolWebViewClient(PxtDroidCore.Activity activity)
    {
      this.activity = activity;
    }

    public override bool ShouldOverrideUrlLoading(WebView view, string url)
    {
      var address = url.ToLower();
      // Matching uses a lower-cased copy without the query string, so "a.PDF?x=1" counts as
      // ".pdf". The viewer still receives the original URL.
      if (documentExtensions.Any(e => address.Split('?')[0].EndsWith(e)))
      {
        var intent = activity.GetDocViewerIntent();
        intent.PutExtra("url", url);
        activity.StartActivity(intent);
        return true;
      }
      // Returning false lets the WebView load the page itself. Prefixes are compared with the
      // lower-cased URL, so only lowercase entries can match.
      if (((MainApp)activity.Application).AppState.WhiteListedUrls.Any(w => address.StartsWith(w)))
        return false;
      activity.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(url)));
      return true;
    }
  }
}
