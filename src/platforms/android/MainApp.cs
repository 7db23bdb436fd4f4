using Android.App;
using Android.Runtime;
using PxtDroidCore;
using System;
using System.IO;
using Activity = PxtDroidCore.Activity;

namespace institute  
{
  /// <summary>
  /// Builds the shared app state before any activity runs.
  /// </summary>
  [Application(Debuggable = false)]
  public class MainApp : PxtDroidCore.Application
  {
    public MainState AppState { get; set; }
    public Activity ActivityGalleryViewer;
    public Activity ActivityPhotoViewer;

    public MainApp(IntPtr javaReference, JniHandleOwnership transfer) : 
      base(javaReference, transfer)
    {
    }

    public override void OnCreate()
    {
      base.OnCreate();
      
      AppState = new MainState();
      // The same state object is also exposed through the base class.
      MainAppState = AppState;

      Init();

      // Must come after Init, which is where InstTitle gets its value.
      PlatformUtils.SetStringPreference("general", "InstTitle", AppState.InstTitle);
    }

    public void Init()
    {
      // Sent with the push token registration in RegisterGcmTokenToServer.
      AppState.AppInternalVersion = 11;

      //Change 4 values - id, school title, gcm1 & gcm2 appropriately for each app
      AppState.InstTitle = "Lakeside School";
      AppState.InstCode = "lakesideschool";
      AppState.AppId = "lakesideschool";
      AppState.StorageId = AppState.AppId;
      AppState.LocalUrl = "file:///android_asset/content/home.html";

      AppState.AppWwwUrl = "https://lakesideschool.example/";
      AppState.AppUrl = "https://lakesideschool.example/";

      AppState.AppSecUrl = "https://lakesideschool.example/";

      // With AppId "lakesideschool" this gives "net.example.lakesideschool".
      AppState.PackageName = "net.example." + AppState.AppId;

      AppState.AppDefDownloadFileName = AppState.InstTitle;
      AppState.AppFileDownloadTitle = AppState.InstTitle;

      AppState.GcmId1 = "YOUR_GCM_SENDER_ID";
      AppState.GcmId2 = AppState.AppId;

      //other static vars
      AppState.PNGeneral = "general";
      AppState.PKGcmToken = "GcmToken";
      AppState.PKInstallationId = "InstallationId";

      AppState.MainActivityName = "institute.MainActivity";
      AppState.NotiticationIconResId = Resource.Drawable.notification_template_icon_bg;

      // Entries are stored in lowercase.
      AppState.WhiteListedUrls.Add(AppState.AppUrl.ToLower());
      AppState.WhiteListedUrls.Add(AppState.AppWwwUrl.ToLower());
      AppState.WhiteListedUrls.Add(AppState.AppSecUrl.ToLower());
      AppState.WhiteListedUrls.Add(AppState.LocalUrl.ToLower());

      AppState.FacebookLink = "";
      AppState.YouTubeLink = "";
      AppState.TwitterLink = "";

      // Home wipes temp on each launch. The datastore subfolders for message files and thumbnails
      // are kept.
      var specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      AppState.TempStoragePath = Path.Combine(specialFolder, "temp");
      if (!Directory.Exists(AppState.TempStoragePath)) Directory.CreateDirectory(AppState.TempStoragePath);
      // specialFolder now points at datastore, and both paths below sit under it.
      specialFolder = Path.Combine(specialFolder, "datastore");
      if (!Directory.Exists(specialFolder)) Directory.CreateDirectory(specialFolder);

      AppState.MessageFilesPath = Path.Combine(specialFolder, "messagefiles");
      if (!Directory.Exists(AppState.MessageFilesPath)) Directory.CreateDirectory(AppState.MessageFilesPath);
      AppState.ThumbnailImagesPath = Path.Combine(specialFolder, "thumbnailfiles");
      if (!Directory.Exists(AppState.ThumbnailImagesPath)) Directory.CreateDirectory(AppState.ThumbnailImagesPath);

      AppState.InstDal = new AppLib.InstituteDal();
      // Dal is the same object as InstDal, cast to its concrete type.
      AppState.Dal = (AppLib.InstituteDal)AppState.InstDal;
      // The database must be set up before the background reset below reads it through Dal.
      AppState.Dal.InitializeDb();
      System.Threading.Tasks.Task.Run(() => {
        AppState.ResetPartiallyProcessedPostStatus();
      });
    }

    public override void OnLowMemory()
    {
      base.OnLowMemory();
      GC.Collect();
      GC.Collect();
    }

    public override void OnTrimMemory(Android.Content.TrimMemory level)
    {
      base.OnTrimMemory(level);
      GC.Collect();
      GC.Collect();
    }
  }
}
