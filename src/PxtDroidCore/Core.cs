/*
 * Base types shared by the apps. The activity base has virtual intent factories that return null
 * unless a subclass overrides them. The Application subclass carries an ApplicationState with
 * settings and download progress shared across screens. Also here are preference and file helpers
 * and thin wrappers over alert dialogs, progress dialogs and a broadcast receiver. Preferences are
 * kept per file name in private SharedPreferences, and ApiUrl and the user info are read from the
 * "general" file.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7.App;
using Android.Webkit;
using Android.Support.V4.Content;
using AppLib;

namespace PxtDroidCore
{
  public delegate bool ApiCallback(string api, int code, Intent intent = null);

  /// <summary>
  /// EnglishLessonText (0) has no PostType counterpart; the other members equal the PostType
  /// constants.
  /// </summary>
  public enum MessageType
  {
    EnglishLessonText = 0,
    Text = PostType.TypeText,
    Image = PostType.TypeImage,
    Audio = PostType.TypeAudio
  }

  public class Activity : AppCompatActivity
  {
    /// <summary>
    /// SchoolWebViewClient uses the result of GetDocViewerIntent directly. An activity hosting that
    /// client therefore needs to override it, because the null from the default here fails at
    /// PutExtra.
    /// </summary>
    public virtual Intent GetDocViewerIntent() { return null; }
    public virtual Intent GetTextMessageIntent() { return null; }
    public virtual Intent GetGalleryPhotoMessageIntent() { return null; }
    public virtual Intent GetFileMessageIntent() { return null; }

    public void ShowToast(string text, ToastLength length, GravityFlags gravity)
    {
      var toast = Toast.MakeText(this, text, length);
      toast.SetGravity(gravity, 0, 0);
      toast.Show();
    }
  }

  public class Application : Android.App.Application
  {
    public ApplicationState MainAppState { get; set; }

    public Application(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
    {
    }
  }

  public class Fragment : Android.Support.V4.App.Fragment
  {
  }

  public class RegisteredUserInfo
  {
    public string MobileNo { get; set; }
    public string Key { get; set; }
    public string Token { get; set; }
  }

  public class ApplicationState
  {
    public int AppInternalVersion { get; set; }
    public string InstCode { get; set; }
    public string StorageId { get; set; }
    public string PackageName { get; set; }
    public string AppUrl { get; set; }
    public string GcmId1 { get; set; }
    public string GcmId2 { get; set; }
    public string PNGeneral { get; set; }
    public string PKGcmToken { get; set; }
    public string PKInstallationId { get; set; }
    public string MainActivityName { get; set; }
    public int NotiticationIconResId { get; set; }
    public string TempStoragePath { get; set; }
    public string MessageFilesPath { get; set; }
    public string ThumbnailImagesPath { get; set; }
    public object InstDal { get; set; }

    public OnPostDownloadProgress OnPostDownloadProgress { get; set; }
    public bool IsMsgSyncCallInProgress { get; set; }
    public string BeingDownloadedPostId { get; set; }
    public int BeingDownloadedState { get; set; }
    public int LastOpenedPostCount { get; set; }

    public string ApiUrl
    {
      // A stored "ApiUrl" preference wins, and the start program can set one. Otherwise AppUrl
      // "X/" gives "X/api/", and a null AppUrl gives just "api/".
      get { return PlatformUtils.GetStringPreference("general", "ApiUrl", AppUrl + "api/"); }
    }

    public RegisteredUserInfo GetRegisteredUserInfo()
    {
      return new RegisteredUserInfo {
        MobileNo = PlatformUtils.GetStringPreference("general", "MobileNo", null),
        Key = PlatformUtils.GetStringPreference("general", "Key", null),
        Token = PlatformUtils.GetStringPreference("general", PKGcmToken, null)
      };
    }

    public virtual void InitRegisterGcmTokenToServer() { }
    public virtual void CheckAndRegisterGcmTokenToServerIfRequired() { }
  }

  public static class PlatformUtils
  {
    static ISharedPreferences GetPreferences(string file)
    {
      return Android.App.Application.Context.GetSharedPreferences(file, FileCreationMode.Private);
    }

    public static string GetStringPreference(string file, string key, string defValue)
    {
      return GetPreferences(file).GetString(key, defValue);
    }

    public static void SetStringPreference(string file, string key, string value)
    {
      // Apply updates the in-memory preferences at once and writes to disk in the background, so a
      // following Get sees the new value.
      GetPreferences(file).Edit().PutString(key, value).Apply();
    }

    public static bool GetBoolPreference(string file, string key, bool defValue)
    {
      return GetPreferences(file).GetBoolean(key, defValue);
    }

    public static void SetBoolPreference(string file, string key, bool value)
    {
      GetPreferences(file).Edit().PutBoolean(key, value).Apply();
    }

    public static void OpenFileInOtherApp(Context context, string fileName)
    {
      using (var file = new Java.IO.File(fileName))
      {
        var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(MimeTypeMap.GetFileExtensionFromUrl(fileName));
        if (string.IsNullOrEmpty(mimeType))
          mimeType = "*/*";
        var intent = new Intent(Intent.ActionView);
        // The authority must match a FileProvider declared for this package. GetUriForFile throws
        // IllegalArgumentException for a file outside that provider's configured paths.
        intent.SetDataAndType(FileProvider.GetUriForFile(context, context.PackageName + ".provider", file), mimeType);
        // NewTask lets a non-activity context start the viewer, and the grant lets the viewer read
        // the content URI.
        intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.NewTask);
        context.StartActivity(intent);
      }
    }
  }

  public static class FileUtils
  {
    public static string GetAppDataDirectoryPath()
    {
      return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
    }

    public static void CopyFile(string source, string destination, bool overwrite, bool deleteSource, bool createFolder)
    {
      if (createFolder)
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
      // With overwrite false, an existing destination makes File.Copy throw. The source is deleted
      // only after the copy succeeds, so a failed move leaves the source in place.
      File.Copy(source, destination, overwrite);
      if (deleteSource)
        File.Delete(source);
    }
  }

  public class SimpleAlertDialog
  {
    AlertDialog.Builder builder;

    public SimpleAlertDialog(Context context, int themeResId, string title, string message, View view)
    {
      builder = new AlertDialog.Builder(context, themeResId).SetTitle(title).SetMessage(message);
    }

    public void SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { builder.SetPositiveButton(text, handler); }
    public void SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { builder.SetNegativeButton(text, handler); }
    public void Display() { builder.Show(); }
  }

  public class StrictProgressIndicator
  {
    ProgressDialog dialog;

    public StrictProgressIndicator(Context context)
    {
      dialog = new ProgressDialog(context);
      // The back key and taps outside do not close the dialog; only Cancel does.
      dialog.SetCancelable(false);
    }

    public void Show(string message)
    {
      dialog.SetMessage(message);
      dialog.Show();
    }

    public void Cancel() { dialog.Cancel(); }
  }

  public class OptionalProgressIndicator : StrictProgressIndicator
  {
    public OptionalProgressIndicator(Context context, EventHandler onCancel) : base(context) { }
  }

  public class AppServiceBroadcastReceiver : BroadcastReceiver
  {
    ApiCallback callback;

    public AppServiceBroadcastReceiver(ApiCallback cb, Context context)
    {
      callback = cb;
    }

    public override void OnReceive(Context context, Intent intent)
    {
      // The intent's action is passed as the api name, and the code is always 0.
      callback(intent.Action, 0, intent);
    }
  }
}
