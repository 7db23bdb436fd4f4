/*
 * Background work on the local Post table and the server, each piece started from OnStartCommand
 * on a Task so the command returns at once. InstMsgSyncService fetches posts newer than the
 * highest received key and inserts the unseen ones. InstAppMsgService sends one queued outgoing
 * post or soft-deletes local posts. FileSyncService downloads attachments one at a time from a
 * queue keyed by post key. AppNotificationService fetches a GCM token and registers it. They share
 * ApplicationState (flags, folders, ApiUrl and the OnPostDownloadProgress callback) and the
 * InstituteDal, and announce changes by local broadcasts such as PostUpdated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Gms.Gcm;
using Android.Gms.Iid;
using Android.Graphics;
using Android.Support.V4.Content;
using Org.Json;
using PxtDroidCore;
using Path = System.IO.Path;

namespace AppLib
{
  [Service]
  public class InstMsgSyncService : Service
  {
    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
      var state = ((PxtDroidCore.Application)Application).MainAppState;
      // A start while a sync runs does nothing more; the flag is cleared in Sync's finally block.
      if (!state.IsMsgSyncCallInProgress)
      {
        state.IsMsgSyncCallInProgress = true;
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("SyncOperationStarted"));
        Task.Run(() => Sync(state, (InstituteDal)state.InstDal));
      }
      return StartCommandResult.NotSticky;
    }

    void Sync(ApplicationState state, InstituteDal dal)
    {
      // Preset so that a non-200 reply or an exception ends with ConnectivityProblem and marks the
      // sync as pending.
      string action = "ConnectivityProblem";
      try
      {
        // Highest numeric key among received posts. With received keys "17" and "42" the request
        // is Posts?after=42; with none it is after=0.
        int after = dal.ExecuteScalerValue<int>("select ifnull(max(cast(Key as integer)), 0) from Post where Direction = ?", PostDirection.Received);
        var call = new ApiCall(state.ApiUrl + "Posts?after=" + after);
        call.Execute(null, true, 45);
        if (call.ResultCode == 200)
        {
          var posts = new JSONArray(call.Result);
          int added = 0;
          for (int i = 0; i < posts.Length(); i++)
          {
            var p = posts.GetJSONObject(i);
            // Keys already stored are skipped and not counted as added.
            if (dal.ExecuteScalerValue<int>("select count(*) from Post where Key = ?", p.GetString("key")) > 0)
              continue;
            added++;
            // OptInt gives 0 when fileSize is absent.
            int type = p.GetInt("type"), size = p.OptInt("fileSize");
            string resName = p.OptString("resName", null), extension = null;
            if (resName != null)
              extension = Path.GetExtension(resName).TrimStart('.');
            dal.Insert(new Post
            {
              Key = p.GetString("key"), Type = type, Txt = p.OptString("txt", null),
              State = type == PostType.TypeText ? Global.PostState.SEND_SUCCESS : Global.PostState.DOWNLOAD_RETRY,
              PostedAt = DateTime.Parse(p.GetString("postedAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
              PostedBy = p.OptString("postedBy", null), PostedByUser = p.OptString("postedByUser", null),
              ResName = resName, FileExtension = extension, AudioDurationInMs = p.OptInt("audioDurationInMs"),
              FileSizeText = type == PostType.TypeText ? null : Global.GetFileSizeText(size),
              Direction = PostDirection.Received
            });
          }
          Global.AddUnreadMessageCount(added);
          // If parsing throws part-way, action stays ConnectivityProblem even though some posts
          // were inserted; finally still runs and the exception then ends the task.
          action = added > 0 ? "PostUpdated" : "NoNewAnnouncement";
        }
      }
      finally
      {
        // Pending is set only on a failed call or an exception, and cleared after any 200.
        Global.SetSyncPending(action == "ConnectivityProblem");
        state.IsMsgSyncCallInProgress = false;
        // The result broadcast always comes before SyncOperationCompleted.
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent(action));
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("SyncOperationCompleted"));
        StopSelf();
      }
    }
  }

  [Service]
  public class InstAppMsgService : Service
  {
    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
      switch (intent.GetStringExtra("cmd"))
      {
        case "DeleteLocalPosts":
          // DeleteLocalPosts starts its own Task.
          DeleteLocalPosts(intent.GetStringExtra("postIds"));
          break;
        case "SendPost":
          // A missing extra gives ID 0.
          Task.Run(() => SendPostToServer(intent.GetIntExtra("postId", 0)));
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
        // Null means every post not yet deleted. Otherwise the value is a comma list of row IDs,
        // such as "3,7", giving Find(3) and Find(7); a non-numeric part makes int.Parse throw.
        var posts = postIds == null ? dal.Table<Post>().Where(p => !p.IsDeleted).ToList() : postIds.Split(',').Select(id => dal.Find<Post>(int.Parse(id))).ToList();
        foreach (var post in posts)
        {
          // Soft delete: the row stays, with IsDeleted set.
          post.IsDeleted = true;
          dal.Update(post);
          if (!string.IsNullOrEmpty(post.LocalImageFileName))
          {
            // The attachment and its thumbnail share one file name in two folders.
            File.Delete(Path.Combine(state.MessageFilesPath, post.LocalImageFileName));
            File.Delete(Path.Combine(state.ThumbnailImagesPath, post.LocalImageFileName));
          }
          var deleted = new Intent("PostDeleted");
          // The extra carries the row ID as text, not the post's Key.
          deleted.PutExtra("key", post.ID.ToString());
          LocalBroadcastManager.GetInstance(this).SendBroadcast(deleted);
        }
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("PostUpdated"));
      });
    }

    /// <summary>
    /// Static, so sends run one at a time in the order they take the lock.
    /// </summary>
    static readonly object sendLock = new object();

    void SendPostToServer(int postId)
    {
      lock (sendLock)
      {
        var state = ((PxtDroidCore.Application)Application).MainAppState;
        var dal = (InstituteDal)state.InstDal;
        var post = dal.Find<Post>(postId);
        // Kept because Key is replaced on success; the progress callback gets the old key so a
        // listener can still match the post.
        var temporaryKey = post.Key;
        var call = new SendPost(state.ApiUrl, post, post.LocalImageFileName == null ? null : Path.Combine(state.MessageFilesPath, post.LocalImageFileName));
        call.Execute(null, true, 60);
        // Preset to failure so that any non-200 reply, including 0 for no connection, is saved as
        // SEND_FAIL.
        post.State = Global.PostState.SEND_FAIL;
        if (call.ResultCode == 200)
        {
          var answer = new JSONObject(call.Result);
          post.Key = answer.GetString("key");
          // The server time is parsed and converted to UTC.
          post.PostedAt = DateTime.Parse(answer.GetString("postedAt"), CultureInfo.InvariantCulture).ToUniversalTime();
          post.State = Global.PostState.SEND_SUCCESS;
        }
        dal.Update(post);
        // Copied to a local first so a concurrent unset cannot null it between the check and the
        // call.
        var progress = state.OnPostDownloadProgress;
        if (progress != null)
          progress(temporaryKey, post.State);
        LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("PostUpdated"));
      }
    }
  }

  [Service]
  public class FileSyncService : Service
  {
    /// <summary>
    /// Post keys waiting to download, first in first out. current is the key being fetched: ""
    /// while a worker is starting and null when idle. All of these are guarded by lock(queue).
    /// </summary>
    readonly List<string> queue = new List<string>();
    string current;
    /// <summary>
    /// The newest start ID, so that StopSelf(startId) stops the service only if no later command
    /// arrived.
    /// </summary>
    int lastStartId;
    CancellationTokenSource cancel;

    public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
    {
      var state = ((PxtDroidCore.Application)Application).MainAppState;
      // The "postId" extra holds the post's Key, not its row ID.
      string key = intent.GetStringExtra("postId");
      lock (queue)
      {
        lastStartId = startId;
        // Cancelling the running key fires its token; cancelling a queued key removes it and
        // resets its state. An unknown key changes nothing.
        if (intent.GetStringExtra("cmd") == "cancel")
        {
          if (key == current)
            cancel.Cancel();
          else if (queue.Remove(key))
            SetState(state, key, Global.PostState.DOWNLOAD_RETRY);
        }
        else if (key != current && !queue.Contains(key))
        {
          queue.Add(key);
          SetState(state, key, Global.PostState.DOWNLOAD_QUEUED);
          if (current == null)
          {
            // "" marks the worker as starting, so a second command before the first dequeue does
            // not start another Run.
            current = "";
            Task.Run(() => Run(state));
          }
        }
        // The service stops at once only when no worker is running, for example after a cancel
        // with an empty queue.
        if (current == null)
          StopSelf(startId);
      }
      return StartCommandResult.NotSticky;
    }

    void SetState(ApplicationState state, string key, int postState)
    {
      ((InstituteDal)state.InstDal).Execute("update Post set State = ? where Key = ?", postState, key);
      var progress = state.OnPostDownloadProgress;
      if (progress != null)
        progress(key, postState);
    }

    void Run(ApplicationState state)
    {
      int startId;
      while (true)
      {
        string key;
        lock (queue)
        {
          if (queue.Count == 0)
          {
            // current is cleared under the lock, so the next OnStartCommand starts a fresh worker.
            // startId is read under the same lock; if a command arrives after this,
            // StopSelf(startId) will not match and the service stays.
            current = null;
            startId = lastStartId;
            break;
          }
          current = key = queue[0];
          queue.RemoveAt(0);
          // Each download gets its own token source, so a cancel hits only the key now in current.
          cancel = new CancellationTokenSource();
        }
        try
        {
          Download(state, key, cancel.Token);
        }
        catch (Exception)
        {
          // Exceptions from Download, such as a database or thumbnail failure, put the post back
          // to DOWNLOAD_RETRY, and the loop moves on.
          SetState(state, key, Global.PostState.DOWNLOAD_RETRY);
        }
      }
      StopSelf(startId);
    }

    void Download(ApplicationState state, string key, CancellationToken token)
    {
      var dal = (InstituteDal)state.InstDal;
      var post = dal.QueryRecord<Post>("select * from Post where Key = ?", new object[] { key });
      // A random name keeps the original extension: ResName "song.mp3" gives 32 hex digits plus
      // ".mp3".
      string name = Guid.NewGuid().ToString("N") + Path.GetExtension(post.ResName);
      string file = Path.Combine(state.MessageFilesPath, name);
      // Lets other code read which post is downloading and, through BeingDownloadedState, its last
      // percent.
      state.BeingDownloadedPostId = key;
      var call = new DownloadFile(state.ApiUrl, key, file, percent =>
      {
        state.BeingDownloadedState = percent;
        var progress = state.OnPostDownloadProgress;
        if (progress != null)
          progress(key, percent);
      }) { Token = token };
      // The 600-second timeout covers the whole download, not just the connection.
      call.Execute(null, true, 600);
      state.BeingDownloadedPostId = null;
      // Non-200 includes cancellation (0); the partial or empty file is deleted.
      if (call.ResultCode != 200)
      {
        File.Delete(file);
        SetState(state, key, Global.PostState.DOWNLOAD_RETRY);
        return;
      }
      if (post.Type == PostType.TypeImage)
        using (var bitmap = BitmapFactory.DecodeFile(file))
          Imaging.SaveThumbnail(bitmap, Path.Combine(state.ThumbnailImagesPath, name));
      // The file name is stored only after success and is used for images and audio alike.
      dal.Execute("update Post set LocalImageFileName = ? where Key = ?", name, key);
      // SEND_SUCCESS also serves as the finished state for downloads.
      SetState(state, key, Global.PostState.SEND_SUCCESS);
      LocalBroadcastManager.GetInstance(this).SendBroadcast(new Intent("PostUpdated"));
    }
  }

  public static class AppNotificationService
  {
    public static void Register(Context context)
    {
      var state = ((PxtDroidCore.Application)context.ApplicationContext).MainAppState;
      Task.Run(() =>
      {
        // GetToken blocks, so it runs on the Task rather than on the caller's thread.
        string token = InstanceID.GetInstance(context).GetToken(state.GcmId1, GoogleCloudMessaging.InstanceIdScope, null);
        // An unchanged token only checks whether server registration is still needed; a new token
        // is saved and registered again.
        if (token == PlatformUtils.GetStringPreference("general", state.PKGcmToken, null))
          state.CheckAndRegisterGcmTokenToServerIfRequired();
        else
        {
          PlatformUtils.SetStringPreference("general", state.PKGcmToken, token);
          state.InitRegisterGcmTokenToServer();
        }
      });
    }
  }
}
