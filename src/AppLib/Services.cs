using System;
using Android.App;
using Android.Content;
using PxtDroidCore;

namespace AppLib
{
  [Service]
  public class InstMsgSyncService : Service
  {
  }

  [Service]
  public class InstAppMsgService : Service
  {
    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
      switch (intent.GetStringExtra("cmd"))
      {
        case "DeleteLocalPosts":
          break;
        case "SendPost":
          break;
      }
      return StartCommandResult.NotSticky;
    }
  }

  [Service]
  public class FileSyncService : Service
  {
  }

  public static class AppNotificationService
  {
    public static void Register(Context context)
    {
    }
  }
}
