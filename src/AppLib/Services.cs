using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Support.V4.Content;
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
          DeleteLocalPosts(intent.GetStringExtra("postIds"));
          break;
        case "SendPost":
          break;
      }
      return StartCommandResult.NotSticky;
    }

    void DeleteLocalPosts(string postIds)
    {
      var state = ((PxtDroidCore.Application)Application).MainAppState;
      var dal = (InstituteDal)state.InstDal;
      Task.Run(() =>
      {
        var posts = postIds == null ? dal.Table<Post>().Where(p => !p.IsDeleted).ToList() : postIds.Split(',').Select(id => dal.Find<Post>(int.Parse(id))).ToList();
        foreach (var post in posts)
        {
          post.IsDeleted = true;
          dal.Update(post);
          if (!string.IsNullOrEmpty(post.LocalImageFileName))
          {
            File.Delete(Path.Combine(state.MessageFilesPath, post.LocalImageFileName));
            File.Delete(Path.Combine(state.ThumbnailImagesPath, post.LocalImageFileName));
          }
          var deleted = new Intent("PostDeleted");
          deleted.PutExtra("key", post.ID.ToString());
          LocalBroadcastManager.GetInstance(this).SendBroadcast(deleted);
        }
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("PostUpdated"));
      });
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
