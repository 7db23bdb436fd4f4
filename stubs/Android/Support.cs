// Stand-in for the Android host (Android Support libraries): fragments, view pager, action bar,
// action mode, bottom navigation, local broadcasts and the file provider, run in plain .NET.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        public Android.Views.View View { get; internal set; }

        public virtual void OnAttach(Android.App.Activity activity) { }
        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
        public virtual void OnResume() { }
        public virtual void OnDestroy() { }
        public void StartActivity(Intent intent) { Activity.StartActivity(intent); }
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity activity;
        internal readonly List<Fragment> Fragments = new List<Fragment>();
        internal FragmentManager(FragmentActivity a) { activity = a; }

        public FragmentTransaction BeginTransaction() { return new FragmentTransaction(this); }
        internal ViewGroup FindContainer(int id) { return activity.FindViewById<ViewGroup>(id); }

        internal void Add(Fragment f, ViewGroup container)
        {
            f.Activity = activity;
            Fragments.Add(f);
            f.OnAttach(activity);
            f.OnCreate(null);
            f.View = f.OnCreateView(activity.LayoutInflater, container, null);
            if (f.View != null) container.AddView(f.View);
            if (activity.IsResumed) f.OnResume();
        }

        internal void Remove(Fragment f)
        {
            if (!Fragments.Remove(f)) return;
            f.View?.Parent?.RemoveView(f.View);
            f.OnDestroy();
            f.Activity = null;
        }
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager fm;
        readonly List<Action> ops = new List<Action>();
        internal FragmentTransaction(FragmentManager fm) { this.fm = fm; }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            ops.Add(() =>
            {
                var container = fm.FindContainer(containerViewId);
                foreach (var f in fm.Fragments.Where(f => f.View != null && f.View.Parent == container).ToList()) fm.Remove(f);
                fm.Add(fragment, container);
            });
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment) { ops.Add(() => fm.Remove(fragment)); return this; }
        /// <summary>
        /// This stub runs the operations at once inside Commit and returns 0. The support library
        /// schedules the transaction for later on the main thread and returns a negative number
        /// unless the transaction was added to the back stack.
        /// </summary>
        public int Commit() { lock (Host.Lock) foreach (var op in ops) op(); return 0; }
    }

    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager fm;
        public FragmentManager SupportFragmentManager { get { return fm ?? (fm = new FragmentManager(this)); } }
        internal List<Fragment> Fragments { get { return fm?.Fragments.ToList() ?? new List<Fragment>(); } }

        internal override void DoResume() { base.DoResume(); Fragments.ForEach(f => f.OnResume()); }
    }

    public abstract class FragmentStatePagerAdapter : Android.Support.V4.View.PagerAdapter
    {
        internal readonly FragmentManager Fm;
        protected FragmentStatePagerAdapter(FragmentManager fm) { Fm = fm; }
        public abstract Fragment GetItem(int position);
    }
}

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public const int PositionUnchanged = -1, PositionNone = -2;
        internal event Action Changed;
        public abstract int Count { get; }
        public virtual int GetItemPosition(Java.Lang.Object objectValue) { return PositionUnchanged; }
        public void NotifyDataSetChanged() { lock (Host.Lock) Changed?.Invoke(); }
    }

    /// <summary>Pages are fragments made by the adapter for the current item and its neighbours.</summary>
    public class ViewPager : ViewGroup
    {
        public ViewPager(Context context, IAttributeSet attrs = null) : base(context, attrs) { }
        public ViewPager(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(null) { }

        FragmentStatePagerAdapter adapter;
        readonly Dictionary<int, Fragment> pages = new Dictionary<int, Fragment>();
        readonly List<IOnPageChangeListener> listeners = new List<IOnPageChangeListener>();
        public int OffscreenPageLimit { get; set; } = 1;
        public int CurrentItem { get; private set; }

        public PagerAdapter Adapter
        {
            get { return adapter; }
            set { adapter = (FragmentStatePagerAdapter)value; adapter.Changed += DataSetChanged; Populate(); }
        }

        public void AddOnPageChangeListener(IOnPageChangeListener l) { listeners.Add(l); }
        /// <summary>
        /// This stub ignores the transformer, unlike the support library, which applies it to pages
        /// as they scroll.
        /// </summary>
        public void SetPageTransformer(bool reverseDrawingOrder, IPageTransformer transformer) { }
        public virtual bool OnTouchEvent(MotionEvent e) { return true; }
        public virtual bool OnInterceptTouchEvent(MotionEvent ev) { return false; }

        public void SetCurrentItem(int item, bool smoothScroll)
        {
            lock (Host.Lock)
            {
                item = Math.Max(0, Math.Min(item, adapter.Count - 1));
                var changed = item != CurrentItem;
                CurrentItem = item;
                Populate();
                if (changed) listeners.ForEach(l => l.OnPageSelected(item));
            }
        }

        void DataSetChanged()
        {
            foreach (var p in pages.ToList())
                if (adapter.GetItemPosition(p.Value) == PagerAdapter.PositionNone) { pages.Remove(p.Key); adapter.Fm.Remove(p.Value); }
            CurrentItem = Math.Max(0, Math.Min(CurrentItem, adapter.Count - 1));
            Populate();
        }

        void Populate()
        {
            foreach (var p in pages.Where(p => Math.Abs(p.Key - CurrentItem) > OffscreenPageLimit || p.Key >= adapter.Count).ToList())
            {
                pages.Remove(p.Key);
                adapter.Fm.Remove(p.Value);
            }
            for (var i = Math.Max(0, CurrentItem - OffscreenPageLimit); i <= CurrentItem + OffscreenPageLimit && i < adapter.Count; i++)
                if (!pages.ContainsKey(i))
                    adapter.Fm.Add(pages[i] = adapter.GetItem(i), this);
        }

        public interface IOnPageChangeListener { void OnPageSelected(int position); }
        public interface IPageTransformer { }

        public class SimpleOnPageChangeListener : Java.Lang.Object, IOnPageChangeListener
        {
            public virtual void OnPageSelected(int position) { }
        }
    }

    public static class MenuItemCompat
    {
        public static Java.Lang.Object GetActionProvider(IMenuItem item) { return item.ActionProvider; }
    }
}

namespace Android.Support.V4.Widget
{
    public class SwipeRefreshLayout : ViewGroup
    {
        public SwipeRefreshLayout(Context c, IAttributeSet a = null) : base(c, a) { }
        public bool Refreshing { get; set; }
        public void SetColorSchemeResources(params int[] colorResIds) { }
        internal override string Describe() { return Refreshing ? " refreshing" : ""; }
    }
}

namespace Android.Support.V4.Content
{
    public class LocalBroadcastManager : Java.Lang.Object
    {
        /// <summary>
        /// This stub returns a new object on each call, while the support library hands out one
        /// shared instance. Every instance here still uses the same Host.Receivers list.
        /// </summary>
        public static LocalBroadcastManager GetInstance(Context context) { return new LocalBroadcastManager(); }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) { lock (Host.Lock) Host.Receivers.Add((receiver, filter)); }
        public void UnregisterReceiver(BroadcastReceiver receiver) { lock (Host.Lock) Host.Receivers.RemoveAll(r => r.Receiver == receiver); }

        /// <summary>
        /// This stub runs the matching receivers before SendBroadcast returns. The support library
        /// only queues the intent and delivers it later on the main thread.
        /// </summary>
        public bool SendBroadcast(Intent intent)
        {
            lock (Host.Lock)
            {
                var targets = Host.Receivers.Where(r => r.Filter.Actions.Contains(intent.Action)).OrderByDescending(r => r.Filter.Priority).ToList();
                foreach (var r in targets) r.Receiver.OnReceive(Host.App, intent);
                return targets.Count > 0;
            }
        }
    }

    public class FileProvider : Java.Lang.Object
    {
        /// <summary>
        /// This stub maps any file to "root" plus its absolute path and never throws. The support
        /// library maps the file through the provider's configured paths and throws
        /// IllegalArgumentException for a file outside them.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            return Android.Net.Uri.Parse("content://" + authority + "/root" + file.AbsolutePath);
        }
    }
}

namespace Android.Support.V7.App
{
    public class AppCompatActivity : FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) { SupportActionBar = new ActionBar(toolbar); }

        /// <summary>
        /// This stub ignores the callbacks' results, so the mode always starts. In the support
        /// library, a false from OnCreateActionMode cancels the mode and null is returned.
        /// </summary>
        public Android.Support.V7.View.ActionMode StartSupportActionMode(Android.Support.V7.View.ActionMode.ICallback callback)
        {
            lock (Host.Lock)
            {
                var mode = new Android.Support.V7.View.ActionMode(callback);
                callback.OnCreateActionMode(mode, mode.Menu);
                callback.OnPrepareActionMode(mode, mode.Menu);
                return Host.ActionMode = mode;
            }
        }
    }

    public class ActionBar : Java.Lang.Object
    {
        readonly Android.Support.V7.Widget.Toolbar toolbar;
        internal ActionBar(Android.Support.V7.Widget.Toolbar t) { toolbar = t; }
        public string Title { get { return toolbar.Title; } set { toolbar.Title = value; } }
        public string Subtitle { get { return toolbar.Subtitle; } set { toolbar.Subtitle = value; } }
        /// <summary>
        /// This stub ignores these three flags, while the support library changes what the action
        /// bar shows.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool enabled) { }
        public void SetDisplayShowTitleEnabled(bool enabled) { }
        public void SetDisplayShowCustomEnabled(bool enabled) { }
        public void SetCustomView(int resId) { LayoutInflater.From(toolbar.Context).Inflate(resId, toolbar, true); }
    }
}

namespace Android.Support.V7.View
{
    public class ActionMode : Java.Lang.Object
    {
        readonly ICallback callback;
        internal ActionMode(ICallback callback) { this.callback = callback; Menu = new Menu(); }
        public IMenu Menu { get; }
        public string Title { get; set; }

        /// <summary>The user taps an item of the action bar's menu.</summary>
        public bool PerformClick(int itemId) { lock (Host.Lock) return callback.OnActionItemClicked(this, Menu.FindItem(itemId)); }

        public void Finish()
        {
            lock (Host.Lock)
            {
                if (Host.ActionMode == this) Host.ActionMode = null;
                callback.OnDestroyActionMode(this);
            }
        }

        public interface ICallback
        {
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            void OnDestroyActionMode(ActionMode mode);
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class Toolbar : ViewGroup
    {
        public Toolbar(Context c, IAttributeSet a = null) : base(c, a) { }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        internal override string Describe() { return (Title != null ? " \"" + Title + "\"" : "") + (Subtitle != null ? " \"" + Subtitle + "\"" : ""); }
    }

    public class ShareActionProvider : Java.Lang.Object
    {
        public ShareActionProvider(Context context) { }
        public Intent ShareIntent { get; private set; }
        public void SetShareIntent(Intent intent) { ShareIntent = intent; }
    }
}

namespace Android.Support.Design.Widget
{
    public class AppBarLayout : LinearLayout { public AppBarLayout(Context c, IAttributeSet a = null) : base(c, a) { } }

    /// <summary>Its menu (app:menu) makes one item view per item; selecting an item raises NavigationItemSelected.</summary>
    public class BottomNavigationView : FrameLayout
    {
        public BottomNavigationView(Context c, IAttributeSet a = null) : base(c, a)
        {
            Menu = new Menu();
            new MenuInflater(c).Inflate(Host.Id(((XmlAttributes)a)["menu"]), Menu);
            var menuView = new Android.Support.Design.Internal.BottomNavigationMenuView(c);
            foreach (var item in ((Menu)Menu).Items)
                menuView.AddView(new Android.Support.Design.Internal.BottomNavigationItemView(c) { Id = item.ItemId, Title = item.Title });
            AddView(menuView);
        }

        public IMenu Menu { get; }
        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public int SelectedItemId
        {
            get { return ((Menu)Menu).Items.FirstOrDefault(i => i.IsChecked)?.ItemId ?? 0; }
            set
            {
                lock (Host.Lock)
                {
                    Touch();
                    NavigationItemSelected?.Invoke(this, new NavigationItemSelectedEventArgs(Menu.FindItem(value).SetChecked(true)));
                }
            }
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(IMenuItem item) { Item = item; }
            public IMenuItem Item { get; }
        }
    }
}

namespace Android.Support.Design.Internal
{
    public class BottomNavigationMenuView : LinearLayout { public BottomNavigationMenuView(Context c, IAttributeSet a = null) : base(c, a) { } }

    public class BottomNavigationItemView : FrameLayout
    {
        public BottomNavigationItemView(Context c, IAttributeSet a = null) : base(c, a) { }
        public string Title { get; set; }
        internal override string Describe() { return " \"" + Title + "\""; }
    }
}
