using System;
using PxtDroidCore;
using AppLib;
using Org.Json;
using System.Collections.Generic;

namespace institute
{
  /// <summary>
  /// App-specific settings on top of the shared application state. The URL whitelist starts empty.
  /// </summary>
  public class MainState : ApplicationState
  {
    public MainState()
    {
      WhiteListedUrls = new List<string>();
    }

    public String AppId { get; set; }
    public String InstTitle { get; set; }
    public String LocalUrl { get; set; }
    public String AppWwwUrl { get; set; }
    public String AppSecUrl { get; set; }

    public String AppDefDownloadFileName { get; set; }
    public String AppFileDownloadTitle { get; set; }

    public String TrackingPageId { get; set; }
    public String FacebookLink { get; set; }
    public String YouTubeLink { get; set; }
    public String TwitterLink { get; set; }

    public List<string> WhiteListedUrls { get; set; }
    public InstituteDal Dal { get; set; }

    /// <summary>
    /// The pending flag is set before the attempt, so a skipped or failed attempt is retried by
    /// CheckAndRegisterGcmTokenToServerIfRequired.
    /// </summary>
    public override void InitRegisterGcmTokenToServer()
    {
      PxtDroidCore.PlatformUtils.SetBoolPreference("general", "RegisterGcmTokenToServer", true);
      RegisterGcmTokenToServer();
    }

    public override void CheckAndRegisterGcmTokenToServerIfRequired()
    {
      if (PxtDroidCore.PlatformUtils.GetBoolPreference("general", "RegisterGcmTokenToServer", false))
        RegisterGcmTokenToServer();
    }

    public void RegisterGcmTokenToServer()
    {
      var regUser = GetRegisteredUserInfo();
      // Registration needs a mobile number that is neither empty nor the literal text "null", plus
      // a key and a token; otherwise the flag stays set.
      if (!String.IsNullOrEmpty(regUser.MobileNo) && regUser.MobileNo != "null" &&
          !String.IsNullOrEmpty(regUser.Key) && !String.IsNullOrEmpty(regUser.Token))
      {
        // Runs in the background and returns at once; callers do not learn the outcome.
        System.Threading.Tasks.Task.Run(() =>
        {
          var registerGcmToken = new RegisterGcmToken(this.ApiUrl, this.AppInternalVersion, this.InstCode) {
            In = {
              mobileNo = regUser.MobileNo, key = regUser.Key, deviceId = regUser.Token
            }
          };
          registerGcmToken.Execute(null, true, 45);
          // Only result code 200 clears the flag. Any other result leaves it set for a later
          // retry.
          if (registerGcmToken.ResultCode == 200)
            PxtDroidCore.PlatformUtils.SetBoolPreference("general", "RegisterGcmTokenToServer", false);
        });
      }
    }

    public void ResetPartiallyProcessedPostStatus()
    {
      Global.ResetPartiallyProcessedPostStatus(Dal);
    }
  }
}
