// Stand-in for the Android host (Mono.Android): views, widgets, menus and the layout inflater,
// which builds view trees from the app's layout XML; state in fields, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace Android.Util
{
    public interface IAttributeSet { }

    internal class XmlAttributes : IAttributeSet
    {
        public XElement Element;
        public string this[string name] { get { return (string)Element.Attributes().FirstOrDefault(a => a.Name.LocalName == name); } }
    }
}

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
    [Flags] public enum GravityFlags { Bottom = 80 }

    public class MotionEvent : Java.Lang.Object { }

    public class View : Java.Lang.Object
    {
        public View(Context context, IAttributeSet attrs = null)
        {
            Context = context;
            var a = attrs as XmlAttributes;
            if (a?["id"] != null) Id = Host.Id(a["id"]);
            // Any visibility value other than gone, visible included, makes the view Invisible
            // here; Android gives visible, invisible and gone their own states.
            if (a?["visibility"] != null) Visibility = a["visibility"] == "gone" ? ViewStates.Gone : ViewStates.Invisible;
        }

        public Context Context { get; }
        public int Id { get; set; }
        public object Tag { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public ViewGroup Parent { get; internal set; }
        internal bool IsRoot;
        public int BackgroundResId { get; private set; }
        public float Alpha { get; set; } = 1;
        public float TranslationX { get; set; }
        public float ScaleX { get; set; } = 1;
        public float ScaleY { get; set; } = 1;
        /// <summary>
        /// Every view reports the same fixed size; Android reports the laid-out size, zero before
        /// layout.
        /// </summary>
        public int Width { get { return 1080; } }
        public int Height { get { return 1920; } }
        public Content.Res.Resources Resources { get { return Context.Resources; } }
        public bool IsShown { get { return Visibility == ViewStates.Visible && (Parent != null ? Parent.IsShown : IsRoot); } }

        public event EventHandler Click;
        IOnClickListener clickListener;
        IOnLongClickListener longClickListener;

        public void SetOnClickListener(IOnClickListener l) { clickListener = l; }
        public void SetOnLongClickListener(IOnLongClickListener l) { longClickListener = l; }
        public void SetBackgroundResource(int resId) { BackgroundResId = resId; }
        /// <summary>
        /// The colour is ignored and only the resource background is cleared; Android sets a colour
        /// background.
        /// </summary>
        public void SetBackgroundColor(Color color) { BackgroundResId = 0; }
        public bool Post(Action action) { Host.Run(action); return true; }

        public bool PerformClick()
        {
            lock (Host.Lock)
            {
                Touch();
                if (clickListener == null && Click == null) return false;
                clickListener?.OnClick(this);
                Click?.Invoke(this, EventArgs.Empty);
                return true;
            }
        }

        /// <summary>A long press: the view's listener, else the list it is a row of.</summary>
        public bool PerformLongClick()
        {
            lock (Host.Lock)
            {
                Touch();
                if (longClickListener != null) return longClickListener.OnLongClick(this);
                return Parent is Android.Widget.ListView list && list.LongPressRow(this);
            }
        }

        /// <summary>A touch on the view is first told to the activity that shows it.</summary>
        internal void Touch() { (Context as Android.App.Activity)?.OnUserInteraction(); }

        public T FindViewById<T>(int id) where T : View { return Find(id) as T; }
        internal virtual View Find(int id) { return Id == id ? this : null; }
        internal virtual string Describe() { return ""; }

        public interface IOnClickListener { void OnClick(View v); }
        public interface IOnLongClickListener { bool OnLongClick(View v); }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context, IAttributeSet attrs = null) : base(context, attrs) { }

        internal readonly List<View> Children = new List<View>();
        public int ChildCount { get { return Children.Count; } }
        public View GetChildAt(int index) { return index >= 0 && index < Children.Count ? Children[index] : null; }
        /// <summary>
        /// A child that already has a parent is moved here; Android throws IllegalStateException.
        /// </summary>
        public void AddView(View child) { child.Parent?.RemoveView(child); Children.Add(child); child.Parent = this; }
        public void RemoveView(View child) { if (Children.Remove(child)) child.Parent = null; }
        public void RemoveAllViews() { foreach (var c in Children.ToList()) RemoveView(c); }

        internal override View Find(int id)
        {
            return base.Find(id) ?? Children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }
        public static LayoutInflater From(Context context) { return new LayoutInflater(context); }

        public View Inflate(int resource, ViewGroup root) { return Inflate(resource, root, root != null); }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            lock (Host.Lock)
            {
                var view = Create(Host.Xml(resource));
                if (root == null || !attachToRoot) return view;
                root.AddView(view);
                return root;
            }
        }

        View Create(XElement e)
        {
            var name = e.Name.LocalName;
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => name.Contains('.')
                    ? a.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
                    : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(p => a.GetType(p + name)).FirstOrDefault(t => t != null))
                .First(t => t != null);
            var view = (View)Activator.CreateInstance(type, context, new XmlAttributes { Element = e });
            foreach (var child in e.Elements())
                ((ViewGroup)view).AddView(Create(child));
            return view;
        }
    }

    public interface IMenu : IDisposable
    {
        IMenuItem FindItem(int id);
    }

    public interface IMenuItem : IDisposable
    {
        int ItemId { get; }
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
        IMenuItem SetChecked(bool check);
        Java.Lang.Object ActionProvider { get; }
    }

    public class Menu : Java.Lang.Object, IMenu
    {
        public readonly List<MenuItem> Items = new List<MenuItem>();
        public IMenuItem FindItem(int id) { return Items.FirstOrDefault(i => i.ItemId == id); }
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int id, string title = null) { ItemId = id; Title = title; }
        internal Menu Menu;
        public int ItemId { get; }
        public string Title { get; }
        public bool IsVisible { get; private set; } = true;
        public bool IsChecked { get; private set; }
        public Java.Lang.Object ActionProvider { get; internal set; }
        public IMenuItem SetVisible(bool visible) { IsVisible = visible; return this; }

        public IMenuItem SetChecked(bool check)
        {
            // Checking an item unchecks every other item in its menu; Android does so only inside
            // an exclusive checkable group.
            if (check && Menu != null) foreach (var i in Menu.Items) i.IsChecked = false;
            IsChecked = check;
            return this;
        }
    }

    public class MenuInflater : Java.Lang.Object
    {
        readonly Context context;
        public MenuInflater(Context context) { this.context = context; }

        public void Inflate(int menuRes, IMenu menu)
        {
            var m = (Menu)menu;
            foreach (var e in Host.Xml(menuRes).Elements())
            {
                var a = new XmlAttributes { Element = e };
                var item = new MenuItem(Host.Id(a["id"]), a["title"]) { Menu = m };
                item.SetVisible(a["visible"] != "false");
                // Any actionProviderClass gives a ShareActionProvider; Android creates the class
                // the attribute names.
                if (a["actionProviderClass"] != null) item.ActionProvider = new Android.Support.V7.Widget.ShareActionProvider(context);
                m.Items.Add(item);
            }
        }
    }

    public class IWindowManager
    {
        public Display DefaultDisplay { get { return new Display(); } }
    }

    public class Display
    {
        /// <summary>
        /// The display size is fixed; Android reports the device's real size.
        /// </summary>
        public int Width { get { return 1080; } }
        public int Height { get { return 1920; } }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }
    public enum ChoiceMode { Multiple = 2 }
    public enum TranscriptMode { Normal = 1 }

    public class LinearLayout : ViewGroup { public LinearLayout(Context c, IAttributeSet a = null) : base(c, a) { } }
    public class FrameLayout : ViewGroup { public FrameLayout(Context c, IAttributeSet a = null) : base(c, a) { } }

    public class TextView : View
    {
        public TextView(Context c, IAttributeSet a = null) : base(c, a)
        {
            var x = a as XmlAttributes;
            Text = Host.Text(x?["text"]);
            Hint = Host.Text(x?["hint"]);
        }

        public string Text { get; set; }
        public string Hint { get; set; }
        public Java.Lang.Object TransformationMethod { get; set; }
        public void SetHint(int resId) { Hint = Host.Strings[Host.NameOf(resId)]; }
        internal override string Describe() { return (Text != null ? " \"" + Text + "\"" : "") + (Hint != null ? " hint \"" + Hint + "\"" : ""); }
    }

    public class Button : TextView { public Button(Context c, IAttributeSet a = null) : base(c, a) { } }
    public class EditText : TextView { public EditText(Context c, IAttributeSet a = null) : base(c, a) { } }

    public class ImageView : View
    {
        public ImageView(Context c, IAttributeSet a = null) : base(c, a) { }
        public int ImageResId { get; private set; }
        public Bitmap Bitmap { get; private set; }
        /// <summary>
        /// Each read gives a new empty Drawable; Android returns the drawable the view holds.
        /// </summary>
        public Android.Graphics.Drawables.Drawable Drawable { get { return Bitmap != null || ImageResId != 0 ? new Android.Graphics.Drawables.Drawable() : null; } }
        public virtual void SetImageResource(int resId) { ImageResId = resId; Bitmap = null; }
        /// <summary>
        /// The bitmap is copied, so later changes to the caller's bitmap do not show; Android keeps
        /// the caller's bitmap.
        /// </summary>
        public virtual void SetImageBitmap(Bitmap bm) { Bitmap = bm == null ? null : new Bitmap(bm.Sk.Copy()); ImageResId = 0; }
        internal override string Describe() { return Bitmap != null ? " bitmap " + Bitmap.Width + "x" + Bitmap.Height : ImageResId != 0 ? " src " + Host.NameOf(ImageResId) : ""; }
    }

    public class ImageButton : ImageView { public ImageButton(Context c, IAttributeSet a = null) : base(c, a) { } }

    public class ProgressBar : View
    {
        public ProgressBar(Context c, IAttributeSet a = null) : base(c, a) { }
        public int Max { get; set; } = 100;
        public virtual int Progress { get; set; }
        internal override string Describe() { return " " + Progress + "/" + Max; }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context c, IAttributeSet a = null) : base(c, a) { }
        IOnSeekBarChangeListener listener;
        public void SetOnSeekBarChangeListener(IOnSeekBarChangeListener l) { listener = l; }

        /// <summary>The user drags the thumb to a position and lets go.</summary>
        public void Drag(int progress)
        {
            lock (Host.Lock)
            {
                Touch();
                listener?.OnStartTrackingTouch(this);
                Progress = progress;
                listener?.OnProgressChanged(this, progress, true);
                listener?.OnStopTrackingTouch(this);
            }
        }

        public interface IOnSeekBarChangeListener
        {
            void OnProgressChanged(SeekBar seekBar, int progress, bool fromUser);
            void OnStartTrackingTouch(SeekBar seekBar);
            void OnStopTrackingTouch(SeekBar seekBar);
        }
    }

    public abstract class BaseAdapter<T> : Java.Lang.Object
    {
        internal event Action Changed;
        public abstract T this[int position] { get; }
        public abstract int Count { get; }
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual int ViewTypeCount { get { return 1; } }
        public virtual int GetItemViewType(int position) { return 0; }
        public void NotifyDataSetChanged() { lock (Host.Lock) Changed?.Invoke(); }
    }

    /// <summary>A list whose every row is a child, bound anew from the adapter on each change; a row of the
    /// same view type is handed back for recycling, the one that stood at the same position first.</summary>
    public class ListView : ViewGroup
    {
        public ListView(Context c, IAttributeSet a = null) : base(c, a) { }

        dynamic adapter;
        readonly List<int> types = new List<int>();
        public Java.Lang.Object Adapter
        {
            get { return adapter; }
            set { adapter = value; ((dynamic)value).Changed += new Action(Refresh); RemoveAllViews(); types.Clear(); Refresh(); }
        }
        public ChoiceMode ChoiceMode { get; set; }
        public TranscriptMode TranscriptMode { get; set; }
        /// <summary>
        /// Every row exists as a child, so the first visible position is always zero and
        /// SetSelection does nothing; Android builds only the rows on screen.
        /// </summary>
        public int FirstVisiblePosition { get { return 0; } }
        public int HeaderViewsCount { get { return 0; } }
        public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;
        public event EventHandler<AdapterView.ItemLongClickEventArgs> ItemLongClick;

        public void SetSelection(int position) { }

        void Refresh()
        {
            var scrap = Children.ToList();
            var scrapTypes = types.ToList();
            RemoveAllViews();
            types.Clear();
            for (int i = 0; i < (int)adapter.Count; i++)
            {
                int type = adapter.GetItemViewType(i);
                int j = i < scrap.Count && scrapTypes[i] == type ? i : scrapTypes.IndexOf(type);
                View convertView = null;
                if (type >= 0 && j >= 0)
                {
                    convertView = scrap[j];
                    scrapTypes[j] = -1;
                }
                AddView((View)adapter.GetView(i, convertView, this));
                types.Add(type);
            }
        }

        public bool PerformItemClick(View view, int position, long id)
        {
            lock (Host.Lock)
            {
                Touch();
                ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(this, view, position, id));
            }
            return true;
        }

        internal bool LongPressRow(View row)
        {
            var position = Children.IndexOf(row);
            // The position is passed as the id, where Android passes the adapter's item id, and
            // true is returned whatever the handlers do.
            ItemLongClick?.Invoke(this, new AdapterView.ItemLongClickEventArgs(this, row, position, position));
            return true;
        }
    }

    public static class AdapterView
    {
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(View parent, View view, int position, long id) { View = view; Position = position; }
            public View View { get; }
            public int Position { get; }
        }

        public class ItemLongClickEventArgs : ItemClickEventArgs
        {
            public ItemLongClickEventArgs(View parent, View view, int position, long id) : base(parent, view, position, id) { }
        }
    }

    public class ShareActionProvider : Java.Lang.Object { }

    public class Toast : Java.Lang.Object
    {
        string text;
        /// <summary>
        /// Duration and gravity are ignored; Show only records the text for Host.LastToast and
        /// draws nothing.
        /// </summary>
        public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast { text = text }; }
        public void SetGravity(GravityFlags gravity, int xOffset, int yOffset) { }
        public void Show() { lock (Host.Lock) Host.LastToast = text; }
    }
}

namespace Android.Webkit
{
    public class WebView : View
    {
        public WebView(Context c, IAttributeSet a = null) : base(c, a) { }
        WebViewClient client;
        public string Url { get; private set; }
        public void SetWebViewClient(WebViewClient c) { client = c; }
        /// <summary>
        /// The URL is only recorded and no page is fetched; Android loads the page.
        /// </summary>
        public void LoadUrl(string url) { Url = url; }

        /// <summary>The user follows a link on the page.</summary>
        public void ClickLink(string url)
        {
            lock (Host.Lock)
                if (client == null || !client.ShouldOverrideUrlLoading(this, url)) LoadUrl(url);
        }

        internal override string Describe() { return " " + Url; }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }
    }

    public class MimeTypeMap : Java.Lang.Object
    {
        static readonly Dictionary<string, string> types = new Dictionary<string, string>
        {
            ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif",
            ["mp3"] = "audio/mpeg", ["m4a"] = "audio/mp4", ["amr"] = "audio/amr", ["wav"] = "audio/x-wav",
            ["pdf"] = "application/pdf", ["doc"] = "application/msword", ["txt"] = "text/plain", ["mp4"] = "video/mp4"
        };

        public static MimeTypeMap Singleton { get; } = new MimeTypeMap();
        /// <summary>
        /// Query and fragment stay in the URL, so "a.png?x=1" gives "png?x=1"; Android strips them
        /// first.
        /// </summary>
        public static string GetFileExtensionFromUrl(string url) { return System.IO.Path.GetExtension(url).TrimStart('.').ToLower(); }
        /// <summary>
        /// Only the extensions in the table above are known; Android's map covers many more.
        /// </summary>
        public string GetMimeTypeFromExtension(string extension) { return types.TryGetValue(extension ?? "", out var t) ? t : null; }
    }
}
