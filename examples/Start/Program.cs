// The start: does the host's part and no more. It creates MainApp, starts Home (the MainLauncher)
// and prints the screen. Given a server address, it first points the app at it ("ApiUrl").
using System;
using Android.App;
using Android.Content;
using Android.Runtime;
using institute;

var app = new MainApp(IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
if (args.Length > 0)
  PxtDroidCore.PlatformUtils.SetStringPreference("general", "ApiUrl", args[0]);
app.OnCreate();
app.StartActivity(new Intent(app, typeof(Home)));
System.Threading.Thread.Sleep(1500);
Console.Write(Host.Screen());
