// Stand-in for the Android host (Mono.Android): the app, its activities, services, intents,
// broadcasts and preferences, run in plain .NET with state in fields and no threads of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName;
        public bool IsApplication { get; set; }
    }

    public interface IJavaObject : IDisposable { }

    public static class Extensions
    {
        public static T JavaCast<T>(this IJavaObject o) where T : class { return o as T; }
    }
}

namespace Java.Lang
{
    public class Object : IJavaObject
    {
        /// <summary>
        /// Empty here; on Android, Dispose releases the Java peer handle.
        /// </summary>
        public virtual void Dispose() { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Theme { get; set; }
        public Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationAttribute : Attribute { public bool Debuggable { get; set; } }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BroadcastReceiverAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions;
    }

    public enum Result { Ok = -1 }
    public enum StartCommandResult { NotSticky = 2 }
    public enum StartCommandFlags { None = 0 }

    /// <summary>What the host holds and shows: the app, its activities, services, dialogs and toasts.</summary>
    public static class Host
    {
        public static readonly object Lock = new object();
        public static Application App;
        public static List<Activity> Activities = new List<Activity>();
        public static List<Intent> StartedIntents = new List<Intent>();
        public static Dictionary<Type, Service> Services = new Dictionary<Type, Service>();
        public static List<(BroadcastReceiver Receiver, IntentFilter Filter)> Receivers = new List<(BroadcastReceiver, IntentFilter)>();
        public static Dialog Dialog;
        public static string LastToast;
        public static Android.Support.V7.View.ActionMode ActionMode;
        public static bool Online = true;
        public static int Volume = 5;
        public static string Clipboard;
        internal static Dictionary<int, (string Kind, string Name)> Names;
        internal static Dictionary<string, string> Strings;
        internal static string PackageName;

        public static Activity Top { get { lock (Lock) return Activities.LastOrDefault(); } }

        internal static void Reset(Application app)
        {
            App = app;
            Activities.Clear(); StartedIntents.Clear(); Services.Clear(); Receivers.Clear();
            Dialog = null; LastToast = null; ActionMode = null; Online = true; Volume = 5; Clipboard = null;
            var asm = app.GetType().Assembly;
            var designer = asm.GetCustomAttribute<ResourceDesignerAttribute>();
            Names = new Dictionary<int, (string, string)>();
            foreach (var kind in asm.GetType(designer.FullName).GetNestedTypes())
                foreach (var f in kind.GetFields())
                    Names[(int)f.GetRawConstantValue()] = (kind.Name, f.Name);
            Strings = Xml("values/strings.xml").Elements().ToDictionary(e => (string)e.Attribute("name"), e => e.Value);
            PackageName = (string)Xml("AndroidManifest.xml").Attribute("package");
        }

        internal static XElement Xml(string name)
        {
            using (var s = App.GetType().Assembly.GetManifestResourceStream(name))
                return XElement.Load(s);
        }

        internal static XElement Xml(int resId)
        {
            var n = Names[resId];
            return Xml(n.Kind.ToLower() + "/" + n.Name + ".xml");
        }

        internal static int Id(string reference)
        {
            var name = reference.Substring(reference.IndexOf('/') + 1);
            return Names.First(p => p.Value.Name == name && p.Value.Kind == (reference.Contains("id/") ? "Id" : "Menu")).Key;
        }

        internal static string Text(string value)
        {
            return value != null && value.StartsWith("@string/") ? Strings[value.Substring(8)] : value;
        }

        public static string NameOf(int resId) { return Names.TryGetValue(resId, out var n) ? n.Name : resId.ToString(); }

        public static void Run(Action action) { lock (Lock) action(); }

        internal static Type AppType(Intent intent)
        {
            return intent.Component != null && intent.Component.Assembly == App.GetType().Assembly ? intent.Component : null;
        }

        internal static void StartActivity(Context from, Intent intent)
        {
            lock (Lock)
            {
                StartedIntents.Add(intent);
                var type = AppType(intent);
                if (type == null || !typeof(Activity).IsAssignableFrom(type)) return;
                var caller = from as Activity ?? Top;
                var a = (Activity)Activator.CreateInstance(type);
                a.Attach(App, intent, caller);
                caller?.DoPause();
                Activities.Add(a);
                a.DoCreate();
                a.DoStart();
                a.DoResume();
                if (!(type.GetCustomAttribute<ActivityAttribute>()?.Theme ?? "").Contains("Dialog")) caller?.DoStop();
            }
        }

        /// <summary>The user leaves the app: the top activity pauses and stops.</summary>
        public static void Background()
        {
            lock (Lock) { Top?.DoPause(); Top?.DoStop(); }
        }

        internal static void StartService(Context from, Intent intent)
        {
            lock (Lock)
            {
                if (!Services.TryGetValue(intent.Component, out var s))
                {
                    s = (Service)Activator.CreateInstance(intent.Component);
                    s.Attach(App);
                    Services[intent.Component] = s;
                }
                s.OnStartCommand(intent, StartCommandFlags.None, ++s.LastStartId);
            }
        }

        /// <summary>A system broadcast (boot, package update): the app's receivers that name its action get it.</summary>
        public static void SendSystemBroadcast(Intent intent)
        {
            foreach (var t in App.GetType().Assembly.GetTypes())
                if (t.GetCustomAttribute<IntentFilterAttribute>()?.Actions.Contains(intent.Action) == true && typeof(BroadcastReceiver).IsAssignableFrom(t))
                    ((BroadcastReceiver)Activator.CreateInstance(t)).OnReceive(App, intent);
        }

        /// <summary>A text dump of what a view tree shows: type, id, visibility, text.</summary>
        public static string Dump(View view, string indent = "")
        {
            lock (Lock)
            {
                var line = indent + view.GetType().Name + (view.Id != 0 ? " #" + NameOf(view.Id) : "")
                    + (view.Visibility != ViewStates.Visible ? " (" + view.Visibility.ToString().ToLower() + ")" : "") + view.Describe() + "\n";
                if (view is ViewGroup g)
                    foreach (var c in g.Children) line += Dump(c, indent + "  ");
                return line;
            }
        }

        /// <summary>What is on screen: the top activity with its action bar and views, the dialog and the last toast.</summary>
        public static string Screen()
        {
            lock (Lock)
            {
                var a = Top;
                var s = "Activity " + a?.GetType().Name + "\n" + (a?.Content != null ? Dump(a.Content) : "");
                if (Dialog != null) s += "Dialog: " + Dialog.Describe() + "\n";
                if (LastToast != null) s += "Toast: " + LastToast + "\n";
                return s;
            }
        }

        /// <summary>An activity started for a result (a picker) hands it back to the activity that asked.</summary>
        public static void DeliverResult(Activity a, int requestCode, Result resultCode, Intent data)
        {
            lock (Lock) a.DeliverResult(requestCode, resultCode, data);
        }
    }

    public class Application : Context
    {
        public static Context Context { get; private set; }

        public Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
            Context = this;
            Host.Reset(this);
        }

        public virtual void OnCreate() { }
        public virtual void OnLowMemory() { }
        public virtual void OnTrimMemory(TrimMemory level) { }
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }
        public Application Application { get; private set; }
        public View Content { get; private set; }
        public IMenu OptionsMenu { get; private set; }
        public bool IsFinishing { get; private set; }
        public bool IsResumed { get; private set; }
        public bool IsStopped { get; private set; }
        Activity caller;

        internal void Attach(Application app, Intent intent, Activity from)
        {
            Application = app; Intent = intent; caller = from;
            Content = new FrameLayout(this) { IsRoot = true };
        }

        internal virtual void DoCreate() { OnCreate(null); }
        internal virtual void DoStart() { IsStopped = false; OnStart(); }
        internal virtual void DoResume()
        {
            OnResume(); IsResumed = true;
            if (OptionsMenu == null) { OptionsMenu = new Menu(); OnCreateOptionsMenu(OptionsMenu); }
        }
        internal virtual void DoPause() { if (IsResumed) { IsResumed = false; OnPause(); } }
        internal virtual void DoStop() { if (!IsStopped) { IsStopped = true; OnStop(); } }

        public override Context ApplicationContext { get { return Application; } }
        public LayoutInflater LayoutInflater { get { return LayoutInflater.From(this); } }
        public MenuInflater MenuInflater { get { return new MenuInflater(this); } }
        public IWindowManager WindowManager { get { return new IWindowManager(); } }

        public void SetContentView(int layoutResId) { ((ViewGroup)Content).RemoveAllViews(); LayoutInflater.Inflate(layoutResId, (ViewGroup)Content, true); }
        public T FindViewById<T>(int id) where T : View { return Content.FindViewById<T>(id); }
        public void RunOnUiThread(Action action) { Host.Run(action); }
        /// <summary>
        /// The request code is ignored and no result ever comes back when the started activity
        /// finishes. On Android, OnActivityResult is called then; here it runs only through
        /// Host.DeliverResult.
        /// </summary>
        public void StartActivityForResult(Intent intent, int code) { Host.StartActivity(this, intent); }

        public virtual void Finish()
        {
            lock (Host.Lock)
            {
                if (IsFinishing) return;
                IsFinishing = true;
                DoPause();
                Host.Activities.Remove(this);
                if (caller != null && Host.Activities.Contains(caller))
                {
                    if (caller.IsStopped) caller.DoStart();
                    caller.DoResume();
                }
                DoStop();
            }
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnSaveInstanceState(Bundle outState) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnLowMemory() { }
        public virtual void OnTrimMemory(TrimMemory level) { }
        public virtual void OnBackPressed() { Finish(); }
        public virtual void OnUserInteraction() { }
        public virtual bool OnCreateOptionsMenu(IMenu menu) { return true; }
        public virtual bool OnOptionsItemSelected(IMenuItem item) { return false; }
        internal void DeliverResult(int requestCode, Result resultCode, Intent data) { OnActivityResult(requestCode, resultCode, data); }
    }

    public class Service : Context
    {
        public Application Application { get; private set; }
        internal void Attach(Application app) { Application = app; }
        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) { return StartCommandResult.NotSticky; }

        internal int LastStartId;

        public void StopSelf()
        {
            lock (Host.Lock)
                Host.Services.Remove(GetType());
        }

        public void StopSelf(int startId)
        {
            lock (Host.Lock)
                if (startId == LastStartId)
                    Host.Services.Remove(GetType());
        }
    }

    public class Dialog : Java.Lang.Object
    {
        protected string Message;
        public void Show() { lock (Host.Lock) Host.Dialog = this; }
        public void Dismiss() { lock (Host.Lock) if (Host.Dialog == this) Host.Dialog = null; }
        public void Cancel() { Dismiss(); }
        public void SetMessage(string message) { Message = message; }
        /// <summary>
        /// Ignored here, unlike Android, where false stops back and outside touches from closing
        /// the dialog.
        /// </summary>
        public void SetCancelable(bool flag) { }
        internal virtual string Describe() { return Message; }
    }

    public class ProgressDialog : Dialog
    {
        public ProgressDialog(Context context) { }
    }

    public class AlertDialog : Dialog
    {
        string title;
        readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();

        public Button GetButton(int whichButton) { return buttons.TryGetValue(whichButton, out var b) ? b : null; }
        internal override string Describe() { return title + " " + Message + " [" + string.Join("|", buttons.Values.Select(b => b.Text)) + "]"; }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();
            readonly Context context;
            public Builder(Context context, int themeResId = 0) { this.context = context; }
            public Builder SetTitle(string title) { dialog.title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(DialogButtonType.Positive, text, handler); }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { return Button(DialogButtonType.Negative, text, handler); }
            public AlertDialog Show() { dialog.Show(); return dialog; }

            Builder Button(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                var b = new Button(context) { Text = text };
                b.Click += (s, e) => { dialog.Dismiss(); handler?.Invoke(dialog, new DialogClickEventArgs()); };
                dialog.buttons[(int)which] = b;
                return this;
            }
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing in this stub; Android removes every notification the app has shown.
        /// </summary>
        public void CancelAll() { }
    }
}

namespace Android.Content
{
    public enum DialogButtonType { Positive = -1, Negative = -2 }
    public enum FileCreationMode { Private = 0 }
    public enum TrimMemory { }
    public enum IntentFilterPriority { HighPriority = 1000 }
    [Flags] public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000, NewDocument = 0x80000 }

    public class DialogClickEventArgs : EventArgs { }

    public abstract class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification", ClipboardService = "clipboard", AudioService = "audio",
            ConnectivityService = "connectivity";

        public virtual Context ApplicationContext { get { return this; } }
        public string PackageName { get { return Android.App.Host.PackageName; } }
        /// <summary>
        /// A string pointing to the user's application-data folder. Android's FilesDir is a
        /// Java.IO.File for the app's private files folder.
        /// </summary>
        public string FilesDir { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
        public Res.Resources Resources { get { return new Res.Resources(); } }

        /// <summary>
        /// Starts the activity from any context without the NewTask flag that Android requires when
        /// starting from outside an activity.
        /// </summary>
        public virtual void StartActivity(Intent intent) { Android.App.Host.StartActivity(this, intent); }
        public void StartService(Intent intent) { Android.App.Host.StartService(this, intent); }

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case NotificationService: return new Android.App.NotificationManager();
                case ClipboardService: return new Android.Text.ClipboardManager();
                case AudioService: return new Android.Media.AudioManager();
                case ConnectivityService: return new Android.Net.ConnectivityManager();
            }
            return null;
        }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return new ISharedPreferences(Path.Combine(FilesDir, "shared_prefs", name + ".json"));
        }

        public ContentResolver ContentResolver { get { return new ContentResolver(); } }
    }

    /// <summary>Opens the content of a file:// URI.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public Stream OpenInputStream(Android.Net.Uri uri) { return File.OpenRead(uri.Path); }
    }

    /// <summary>Shared preferences, kept as a JSON file under the app's data folder.</summary>
    public class ISharedPreferences : Java.Lang.Object
    {
        static readonly object Gate = new object();
        readonly string path;
        internal Dictionary<string, string> Values;

        internal ISharedPreferences(string path)
        {
            this.path = path;
            lock (Gate)
                Values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public string GetString(string key, string defValue) { return Values.TryGetValue(key, out var v) ? v : defValue; }
        public bool GetBoolean(string key, bool defValue) { return Values.TryGetValue(key, out var v) ? bool.Parse(v) : defValue; }
        public ISharedPreferencesEditor Edit() { return new ISharedPreferencesEditor(this); }

        internal void Save(Dictionary<string, string> changes)
        {
            lock (Android.App.Host.Lock)
            lock (Gate)
            {
                Values = new ISharedPreferences(path).Values;
                foreach (var c in changes) Values[c.Key] = c.Value;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(Values));
            }
        }
    }

    public class ISharedPreferencesEditor : Java.Lang.Object
    {
        readonly ISharedPreferences prefs;
        readonly Dictionary<string, string> changes = new Dictionary<string, string>();
        internal ISharedPreferencesEditor(ISharedPreferences p) { prefs = p; }
        public ISharedPreferencesEditor PutString(string key, string value) { changes[key] = value; return this; }
        public ISharedPreferencesEditor PutBoolean(string key, bool value) { changes[key] = value.ToString(); return this; }
        /// <summary>
        /// Writes the file synchronously at once. Android's Apply updates memory first and writes
        /// to disk later.
        /// </summary>
        public void Apply() { prefs.Save(changes); }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW", ActionSend = "android.intent.action.SEND",
            ActionGetContent = "android.intent.action.GET_CONTENT", ActionBootCompleted = "android.intent.action.BOOT_COMPLETED",
            ActionPackageReplaced = "android.intent.action.PACKAGE_REPLACED", ActionMyPackageReplaced = "android.intent.action.MY_PACKAGE_REPLACED",
            ExtraStream = "android.intent.extra.STREAM", ExtraText = "android.intent.extra.TEXT", ExtraSubject = "android.intent.extra.SUBJECT";

        public readonly Dictionary<string, object> Extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context context, Type type) { Component = type; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }

        public string Action { get; set; }
        public Type Component { get; }
        public string Type { get; private set; }
        public Android.Net.Uri Data { get; set; }

        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, Java.Lang.Object value) { Extras[name] = value; return this; }
        public string GetStringExtra(string name) { return Extras.TryGetValue(name, out var v) ? v as string : null; }
        public int GetIntExtra(string name, int defaultValue) { return Extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        /// <summary>
        /// The flags are dropped; Android records them on the intent.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) { return this; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public readonly List<string> Actions = new List<string>();
        public int Priority { get; set; }
        public void AddAction(string action) { Actions.Add(action); }

        public class MalformedMimeTypeException : Exception { }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
        /// <summary>
        /// Empty in this stub; Android sets the result of an ordered broadcast.
        /// </summary>
        public void SetResult(Android.App.Result code, string data, Bundle extras) { }
    }
}

namespace Android
{
    public static class Resource
    {
        public static class Id { public const int Home = 0x0102002c; }
    }
}

namespace Android.Appwidget
{
    public class AppWidgetManager : Java.Lang.Object { }
}

namespace Android.Database
{
    public class ContentObserver : Java.Lang.Object { }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object { }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation { Portrait = 1 }
    [Flags] public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Honeycomb = 11, P = 28 }
    public enum WakeLockFlags { ScreenDim = 6 }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutInt(string key, int value) { values[key] = value; }
        public void PutString(string key, string value) { values[key] = value; }
        /// <summary>
        /// A value stored as another type throws InvalidCastException here, where Android logs a
        /// warning and returns 0.
        /// </summary>
        public int GetInt(string key) { return values.TryGetValue(key, out var v) ? (int)v : 0; }
        public string GetString(string key) { return values.TryGetValue(key, out var v) ? (string)v : null; }
    }

    public static class Build
    {
        /// <summary>
        /// Always P in this stub, whatever device Android would report.
        /// </summary>
        public static class VERSION { public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.P; } } }
    }

    public class PowerManager : Java.Lang.Object
    {
        public static PowerManager FromContext(Context context) { return new PowerManager(); }
        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) { return new WakeLock(); }

        public class WakeLock : Java.Lang.Object
        {
            public bool IsHeld { get; private set; }
            /// <summary>
            /// Only flips IsHeld; no wake lock is taken, so the screen and CPU are not kept awake
            /// as on Android.
            /// </summary>
            public void Acquire() { IsHeld = true; }
            public void Release() { IsHeld = false; }
        }
    }
}
