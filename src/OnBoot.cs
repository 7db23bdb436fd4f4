/*
 * Re-registers the app's notification service after the device boots or the app package is
 * replaced, by listening for those system broadcasts.
 */
using Android.App;
using Android.Content;
using AppLib;
using System;

namespace institute
{
    [BroadcastReceiver]
    [IntentFilter(new[] { Intent.ActionBootCompleted, Intent.ActionPackageReplaced, Intent.ActionMyPackageReplaced })]
    public class BootCompleted : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            string action = intent.Action;
            // Registration runs only for the three listed actions; any other action is ignored.
            if (action == Intent.ActionBootCompleted || action == Intent.ActionMyPackageReplaced || action == Intent.ActionPackageReplaced)
            {
                AppNotificationService.Register(context);
                SetResult(Result.Ok, null, null);
            }
        }
    }
}
