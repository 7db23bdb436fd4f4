/*
 * Defines the Post table that sqlite-net stores, two lighter row shapes for partial selects, a
 * connection that opens institute.db in the app data folder, and static helpers that keep an
 * unread counter and flags in the "general" preferences file. InitializeDb creates the Post table
 * that the update statements here and in Imaging write to. A post's State is either a non-negative
 * value or one of the negative PostState codes. ResetPartiallyProcessedPostStatus turns states
 * left unfinished into retry or failure codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Net;
using PxtDroidCore;
using SQLite;

namespace AppLib
{
  public delegate void OnPostDownloadProgress(string pId, int postState);

  /// <summary>
  /// MessageType in PxtDroidCore takes its Text, Image and Audio values from these constants, so
  /// changing one also changes the matching enum member.
  /// </summary>
  public static class PostType
  {
    public const int TypeText = 1;
    public const int TypeImage = 2;
    public const int TypeAudio = 3;
    public const int TypeMoreButton = 4;
  }

  public enum PostDirection { Received = 0, Sent = 1 }

  public enum Visibility { Private = 0, Visible = 1 }

  public class Post
  {
    [PrimaryKey, AutoIncrement]
    public int ID { get; set; }
    public string Key { get; set; }
    public int Type { get; set; }
    public string Txt { get; set; }
    public int State { get; set; }
    public DateTime PostedAt { get; set; }
    public string PostedBy { get; set; }
    public string PostedByUser { get; set; }
    public string LocalImageFileName { get; set; }
    public string ResName { get; set; }
    public string FileExtension { get; set; }
    public string FileSizeText { get; set; }
    public int AudioDurationInMs { get; set; }
    public PostDirection Direction { get; set; }
    public Visibility Visibility { get; set; }
    public bool IsDeleted { get; set; }
  }

  /// <summary>
  /// Query&lt;T&gt; fills properties by column name, so a select for this shape must return columns
  /// named like Post's.
  /// </summary>
  public class PostQuickDetail
  {
    public int ID { get; set; }
    public string Key { get; set; }
    public DateTime PostedAt { get; set; }
    public string PostedByUser { get; set; }
    public int AudioDurationInMs { get; set; }
  }

  public class PostGalleryDetail
  {
    public int ID { get; set; }
    public string LocalImageFileName { get; set; }
    public DateTime PostedAt { get; set; }
    public string PostedBy { get; set; }
    public string PostedByUser { get; set; }
  }

  public class InstituteDal : SQLiteConnection
  {
    public InstituteDal() : base(Path.Combine(FileUtils.GetAppDataDirectoryPath(), "institute.db"))
    {
    }

    public void InitializeDb()
    {
      CreateTable<Post>();
    }

    public List<T> QueryRecords<T>(string sql, params object[] args) where T : new()
    {
      return Query<T>(sql, args);
    }

    public T QueryRecord<T>(string sql, object[] args) where T : new()
    {
      // When no row matches, the caller gets a new T with default values (for example ID 0)
      // instead of null.
      return Query<T>(sql, args).FirstOrDefault() ?? new T();
    }

    public T ExecuteScalerValue<T>(string sql, params object[] args)
    {
      return ExecuteScalar<T>(sql, args);
    }
  }

  public static class Global
  {
    public enum NetworkState { NoConnection, Wifi, Mobile }

    public static class PostState
    {
      /// <summary>
      /// Every code is negative, so the reset queries can tell them apart from ordinary states with
      /// State &gt;= 0.
      /// </summary>
      public const int DOWNLOAD_RETRY = -1;
      public const int SEND_SUCCESS = -2;
      public const int SEND_QUEUED = -3;
      public const int DOWNLOAD_QUEUED = -4;
      public const int SEND_FAIL = -6;
    }

    public static int GetUnreadMesageCount()
    {
      // A missing value counts as 0. A stored value that is not an integer makes int.Parse throw
      // FormatException.
      return int.Parse(PlatformUtils.GetStringPreference("general", "UnreadMessageCount", "0"));
    }

    public static void AddUnreadMessageCount(int count)
    {
      PlatformUtils.SetStringPreference("general", "UnreadMessageCount", (GetUnreadMesageCount() + count).ToString());
    }

    public static void ResetUnreadMessageCount()
    {
      PlatformUtils.SetStringPreference("general", "UnreadMessageCount", "0");
    }

    public static string GetFileSizeText(long size)
    {
      // KB values round up: 1500 bytes gives (1500 + 1023) / 1024 = 2, shown as "2 KB". The
      // largest KB text is "1024 KB", at 1048575 bytes. From 1048576 bytes on the text is in MB
      // with one decimal, so 1572864 gives "1.5 MB".
      return size < 1048576 ? (size + 1023) / 1024 + " KB" : (size / 1048576.0).ToString("0.0") + " MB";
    }

    public static bool GetSyncPending()
    {
      return PlatformUtils.GetBoolPreference("general", "SyncPending", false);
    }

    public static void SetSyncPending(bool pending)
    {
      PlatformUtils.SetBoolPreference("general", "SyncPending", pending);
    }

    public static bool IsPasscodeSet()
    {
      return !string.IsNullOrEmpty(PlatformUtils.GetStringPreference("general", "Passcode", null));
    }

    public static NetworkState GetInternetConnectionType()
    {
      var cm = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
      var info = cm.ActiveNetworkInfo;
      // ActiveNetworkInfo is null when there is no active network. That case and a network that is
      // not yet connected both give NoConnection.
      if (info == null || !info.IsConnected)
        return NetworkState.NoConnection;
      // Every connected type other than Wifi is reported as Mobile.
      return info.Type == ConnectivityType.Wifi ? NetworkState.Wifi : NetworkState.Mobile;
    }

    public static void ResetPartiallyProcessedPostStatus(InstituteDal dal)
    {
      // Received posts with a non-negative state or DOWNLOAD_QUEUED become DOWNLOAD_RETRY, while
      // the other negative codes stay. Sent posts with a non-negative state or SEND_QUEUED become
      // SEND_FAIL.
      dal.Execute("update Post set State = ? where Direction = ? and (State >= 0 or State = ?)", PostState.DOWNLOAD_RETRY, PostDirection.Received, PostState.DOWNLOAD_QUEUED);
      dal.Execute("update Post set State = ? where Direction = ? and (State >= 0 or State = ?)", PostState.SEND_FAIL, PostDirection.Sent, PostState.SEND_QUEUED);
    }
  }
}
