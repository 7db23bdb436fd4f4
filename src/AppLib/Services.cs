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

  public class RegisterGcmToken
  {
    public class Input
    {
      public string mobileNo { get; set; }
      public string key { get; set; }
      public string deviceId { get; set; }
    }

    public Input In { get; } = new Input();
    public int ResultCode { get; private set; }

    public RegisterGcmToken(string apiUrl, int version, string instCode)
    {
    }

    public void Execute(ApiCallback callback, bool synchronous, int timeoutSeconds)
    {
    }
  }
}
