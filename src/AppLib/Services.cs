using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Support.V4.Content;
using Org.Json;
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
          Task.Run(() => SendPostToServer(intent.GetIntExtra("postId", 0)));
          break;
      }
      return StartCommandResult.NotSticky;
    }

    static readonly object sendLock = new object();

    void SendPostToServer(int postId)
    {
      lock (sendLock)
      {
        var state = ((PxtDroidCore.Application)Application).MainAppState;
        var dal = (InstituteDal)state.InstDal;
        var post = dal.Find<Post>(postId);
        var temporaryKey = post.Key;
        var call = new SendPost(state.ApiUrl, post, post.LocalImageFileName == null ? null : Path.Combine(state.MessageFilesPath, post.LocalImageFileName));
        call.Execute(null, true, 60);
        post.State = Global.PostState.SEND_FAIL;
        if (call.ResultCode == 200)
        {
          var answer = new JSONObject(call.Result);
          post.Key = answer.GetString("key");
          post.PostedAt = DateTime.Parse(answer.GetString("postedAt")).ToUniversalTime();
          post.State = Global.PostState.SEND_SUCCESS;
        }
        dal.Update(post);
        state.OnPostDownloadProgress?.Invoke(temporaryKey, post.State);
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("PostUpdated"));
      }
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
