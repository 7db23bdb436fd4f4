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
