/*
 * Shows sent photo posts in a swipeable full-screen pager. The activity starts with the post named
 * in the intent. A background task then loads every matching image post, and the UI thread swaps
 * that list into Fragments and moves the pager to the requested post. GalleryPagerAdapter counts
 * pages from the shared Fragments list, and GalleryViewerOnPageChangeListener reports swipes to
 * OnPhotoChanged, which keeps the title, current index and menu in step. A local PostDeleted
 * broadcast removes the matching entry and realigns fragment positions. Menu actions open, share
 * or rotate the current photo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using AppLib;
using PxtDroidCore;
using Exception = System.Exception;
using Path = System.IO.Path;
using Android.Support.V4.Content;

namespace institute
{
    /// <summary>
    /// Pager adapter whose page count mirrors the viewer's Fragments list; Viewer must be set
    /// before the pager first asks for Count.
    /// </summary>
    public class GalleryPagerAdapter: FragmentStatePagerAdapter
    {
        public GalleryPagerAdapter(Android.Support.V4.App.FragmentManager fm) : base(fm) { }

        public GalleryViewer Viewer { get; set; }

        public override int Count
        {
            get { return Viewer.Fragments.Count; }
        }

        public override Android.Support.V4.App.Fragment GetItem(int position)
        {
            // Each request creates a new fragment that carries only its index into Fragments and a
            // fade-in animation resource.
            return new GalleryViewerFragment(Resource.Animation.abc_fade_in) { Position = position };
        }

        /// <summary>
        /// Returning PositionNone for every page makes the pager recreate all pages on
        /// NotifyDataSetChanged, which lets the full list load or a deletion replace what is shown.
        /// </summary>
        public override int GetItemPosition(Java.Lang.Object objectValue)
        {
            //refreshing all the fragments in adapter
            return PositionNone;
        }
    }

    /// <summary>
    /// Per-page record with the post identity, the image file name under ImageRootPath, poster
    /// details and the fragment showing it; callers check Fragment for null.
    /// </summary>
    public class GalleryFragmentData
    {
        public int PostId { get; set; }
        public string LocalFileName { get; set; }
        public bool IsActive { get; set; }
		public DateTime PostedAt { get; set; }
		public string PostedBy { get; set; }
		public string PostedByUser { get; set; }
		public GalleryViewerFragment Fragment { get; set; }
    }

    [Activity(Label = "", Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class GalleryViewer : PxtDroidCore.Activity, MediaScannerConnection.IOnScanCompletedListener
    {
		private MainState AppState;
        private AppServiceBroadcastReceiver bcReceiver;
        private TextView tvTitle;
        private ProgressBar pbTitle;
        private GalleryPagerAdapter pageAdapter;
		public GalleryViewPager PhotoPager;

        private IMenuItem shareMenuItem;
        private IMenuItem rotateRightMenuItem;
        private IMenuItem rotateLeftMenuItem;
        private IMenuItem openMenuItem;

        private StrictProgressIndicator spi;
        /// <summary>
        /// postId and localFileName identify the photo on screen; OnSaveInstanceState stores them
        /// so a recreated activity reopens on it.
        /// </summary>
        private int postId;
        private string localFileName;

        /// <summary>
        /// Index into Fragments of the visible page; OnEventReceived adjusts it after deletions.
        /// </summary>
        public int CurrentPhotoIndex;
        public string ImageRootPath;
        public float ScreenWidth;
        public float ScreenHeight;
        /// <summary>
        /// Stays false until the full post list is applied, and SetMenuState hides every photo
        /// action while it is false.
        /// </summary>
        public bool IsZoomEnabled;
        public List<GalleryFragmentData> Fragments = new List<GalleryFragmentData>(); 

        /// <summary>
        /// Set in OnStop and read by the background load in OnCreate, which skips applying results
        /// once the activity has stopped.
        /// </summary>
        public bool IsActivityStopped;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            ((MainApp)Application).ActivityGalleryViewer = this;

            AppState = ((MainApp)Application).AppState;
            SetContentView(Resource.Layout.GalleryViewer);

            var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.ActionBar);
            SetSupportActionBar(toolbar);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowTitleEnabled(true);

            SupportActionBar.SetDisplayShowCustomEnabled(true);
            SupportActionBar.SetCustomView(Resource.Layout.ActionBar);

            tvTitle = FindViewById<TextView>(Resource.Id.TitleText);
            tvTitle.Visibility = ViewStates.Gone;

            pbTitle = FindViewById<ProgressBar>(Resource.Id.TitleProgress);
            pbTitle.Visibility = ViewStates.Visible;

			// When the postId extra is missing, postId is -1. Saved state overrides both extras,
			// so recreation returns to the last photo viewed.
			postId = Intent.GetIntExtra("postId", -1);
			localFileName = Intent.GetStringExtra("localFileName");

			if(savedInstanceState != null)
			{
				postId = savedInstanceState.GetInt("postId");
				localFileName = savedInstanceState.GetString("localFileName");
			}

			ImageRootPath = AppState.MessageFilesPath;
            pageAdapter = new GalleryPagerAdapter(SupportFragmentManager) { Viewer = this};

            // A single entry for the requested post lets the pager show that photo at once, before
            // the full list loads.
            GalleryFragmentData gfd = new GalleryFragmentData();
            gfd.PostId = postId;
            gfd.LocalFileName = localFileName;
            Fragments.Add(gfd);

			PhotoPager = FindViewById<GalleryViewPager>(Resource.Id.PhotoPager);
            PhotoPager.Adapter = pageAdapter;
            // A limit of 1 keeps at most one page on each side of the current one alive.
            PhotoPager.OffscreenPageLimit = 1;
            PhotoPager.AddOnPageChangeListener(new GalleryViewerOnPageChangeListener(this));

			// The database query runs off the UI thread; only the finished list is swapped into
			// Fragments inside RunOnUiThread.
			Task.Run(() =>
			{
				// Selects non-deleted posts of type 2 in the SEND_SUCCESS state, in ascending ID
				// order.
				var posts = AppState.Dal.QueryRecords<PostGalleryDetail>("select ID, LocalImageFileName, PostedAt, PostedBy, PostedByUser from Post where Type = 2 and State = ? and IsDeleted = 0 order by ID ASC", Global.PostState.SEND_SUCCESS);

				var allFragments = new List<GalleryFragmentData>();
				var newIndex = 0;
                for (var i= 0; i < posts.Count; i++)
                {
					var d = new GalleryFragmentData();
					d.PostId = posts[i].ID;
					d.LocalFileName = posts[i].LocalImageFileName;
					d.PostedAt = posts[i].PostedAt;
					d.PostedBy = posts[i].PostedBy;
					d.PostedByUser = posts[i].PostedByUser;
					allFragments.Add(d);

                    // Example: posts with IDs 5, 8 and 12 and a postId of 8 give newIndex 1. If
                    // postId is absent, newIndex stays 0 and the first photo is shown.
                    if (posts[i].ID == postId)
                        newIndex = i;
                }
                
				if (!IsActivityStopped)
				{
					RunOnUiThread(() =>
					{
						Fragments = allFragments;
						CurrentPhotoIndex = newIndex;
						pageAdapter.NotifyDataSetChanged();

						IsZoomEnabled = true;

						// Index 0 is already current after the swap, so a jump is only needed for
						// other positions; false skips the scroll animation.
						if (CurrentPhotoIndex != 0)
							PhotoPager.SetCurrentItem(CurrentPhotoIndex, false);

						//reset zoom state on visible images
						for (var i = 0; i < Fragments.Count; i++)
						{
							// Zoom is switched on only for pages that already have a fragment
							// attached.
							if (Fragments[i].Fragment != null)
							{
								Fragments[i].Fragment.SetZoomable(true);
							}
						}

						// The page listener does not fire for index 0, so the title, post identity
						// and menu are refreshed here directly.
						OnPhotoChanged(CurrentPhotoIndex);
						pbTitle.Visibility = ViewStates.Gone;
						tvTitle.Visibility = ViewStates.Visible;

						PhotoPager.SetPageTransformer(true, new DepthPageTransformer());
					});
				}
		    });
        }

        /// <summary>
        /// Only the current post identity is saved; the rest of the pager state is rebuilt from the
        /// database in OnCreate.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState)
        {
			outState.PutInt("postId", postId);
			outState.PutString("localFileName", localFileName);
        }

		public override void OnLowMemory()
		{
			base.OnLowMemory();

			// Both memory callbacks force a managed garbage collection on top of the base
			// handling.
			System.GC.Collect();
		}

		public override void OnTrimMemory(TrimMemory level)
		{
			base.OnTrimMemory(level);

			System.GC.Collect();
		}

        protected override void OnStart()
        {
            base.OnStart();

            IsActivityStopped = false;

            // A new receiver is registered each time the activity starts; OnStop unregisters it
            // and drops the reference.
            bcReceiver = new AppServiceBroadcastReceiver(OnEventReceived, this);

            try
            {
                var iFilter = new IntentFilter();
                iFilter.Priority = (int)IntentFilterPriority.HighPriority;

                iFilter.AddAction("NewPostReceived");
                iFilter.AddAction("PostDeleted");

                LocalBroadcastManager.GetInstance(this).RegisterReceiver(bcReceiver, iFilter);
            }
            catch (IntentFilter.MalformedMimeTypeException) { }
        }

        protected override void OnStop()
        {
            base.OnStop();

            // Set before unregistering so a still-running load from OnCreate stops applying its
            // results.
            IsActivityStopped = true;

            LocalBroadcastManager.GetInstance(this).UnregisterReceiver(bcReceiver);
            bcReceiver = null;

            Task.Run(() =>
            {
                System.GC.Collect();
            });
        }

        protected override void OnResume()
        {
            base.OnResume();

            ScreenWidth = WindowManager.DefaultDisplay.Width;
            ScreenHeight = WindowManager.DefaultDisplay.Height;
        }
        
        /// <summary>
        /// Acts only on PostDeleted; other events are just acknowledged with true. The post ID
        /// arrives as the string extra key, and an empty key leaves it at 0, which changes nothing.
        /// </summary>
        private bool OnEventReceived(string api, int code, Intent intent = null)
        {
            if (api == "PostDeleted")
            {
                var postId = 0;
                if (!string.IsNullOrEmpty(intent.GetStringExtra("key")))
                {
                    postId = int.Parse(intent.GetStringExtra("key"));
                }
                if (postId > 0)
                {
                    var index = -1;
                    // The current page is checked first. Otherwise a linear search finds the first
                    // entry with that ID, and -1 means the post is not in the list.
                    if (Fragments[CurrentPhotoIndex].PostId == postId)
                    {
                        index = CurrentPhotoIndex;
                    }
                    else
                    {
                        for (var i = 0; i < Fragments.Count; i++)
                        {
                            if (Fragments[i].PostId == postId)
                            {
                                index = i;
                                break;
                            }
                        }
                    }
                    
                    if (index >= 0)
                    {
                        // Live fragments after the removed entry shift their Position down by one
                        // so they still match their entries once RemoveAt closes the gap. Example:
                        // removing index 2 of 5 turns positions 3 and 4 into 2 and 3.
                        for (var i = index + 1; i < Fragments.Count; i++)
                        {
                            if (Fragments[i].Fragment != null)
                            {
                                Fragments[i].Fragment.Position = i - 1;
                            }
                        }

                        if (Fragments[index].Fragment != null)
                            Fragments[index].Fragment.Deleted = true;
                        Fragments.RemoveAt(index);
                        pageAdapter.NotifyDataSetChanged();

                        // With no photos left, the viewer clears the application's reference to
                        // itself and closes.
                        if (Fragments.Count == 0)
                        {
                            ((MainApp)Application).ActivityGalleryViewer = null;
                            Finish();
                        }
                        else
                        {
                            // Keeps the same photo on screen when an earlier one is removed, and
                            // clamps to the last page otherwise. Example: viewing index 3 of 4 and
                            // deleting index 3 leaves 3 entries, so the index becomes 2.
                            if (index < CurrentPhotoIndex)
                                CurrentPhotoIndex--;
                            if (CurrentPhotoIndex >= Fragments.Count)
                                CurrentPhotoIndex = Fragments.Count - 1;

                            PhotoPager.SetCurrentItem(CurrentPhotoIndex, false);
                            OnPhotoChanged(CurrentPhotoIndex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Like the home action and the empty-list case, going back clears the application's
        /// reference to this viewer.
        /// </summary>
        public override void OnBackPressed()
        {
            ((MainApp)Application).ActivityGalleryViewer = null;
            base.OnBackPressed();
        }

        /// <summary>
        /// Rotation runs off the UI thread and may replace the entry's LocalFileName with a new
        /// file; a failure shows a toast on the UI thread. After the await, the current fragment
        /// reloads its image and the progress indicator closes, whether or not the rotation
        /// succeeded.
        /// </summary>
        private async void RotateImage(int degree)
        {
            spi = new StrictProgressIndicator(this);
            spi.Show("Rotating photo...");
            
            await Task.Run(() =>
            {
                try
                {
                    var NewFileName = string.Empty;
                    // NewFileName stays empty when no new file name is returned, leaving the
                    // stored name unchanged.
                    Imaging.RotatePostImage(AppState.MessageFilesPath, AppState.ThumbnailImagesPath, Fragments[CurrentPhotoIndex].LocalFileName, Fragments[CurrentPhotoIndex].PostId, degree, ref NewFileName, AppState.Dal);

					if (!string.IsNullOrEmpty(NewFileName))
                    {
                        Fragments[CurrentPhotoIndex].LocalFileName = NewFileName;
                    }
                }
                catch (Exception)
                {
                    RunOnUiThread(() => Toast.MakeText(this, "Failed to rotate photo.", ToastLength.Short).Show());
                }
            });

            if (Fragments[CurrentPhotoIndex].Fragment != null)
            {
                await Fragments[CurrentPhotoIndex].Fragment.ResetImage(false);
            }

            if (spi != null)
            {
                spi.Cancel();
                spi = null;
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    ((MainApp) Application).ActivityGalleryViewer = null;
                    Finish();
                    break;

                case Resource.Id.ActionOpen:
                    var filePath = Path.Combine(ImageRootPath, Fragments[CurrentPhotoIndex].LocalFileName);
                    // From Honeycomb up, the file is shared through the app's FileProvider with a
                    // read grant. Older versions scan the file first and open it in
                    // OnScanCompleted.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
                    {
                        using (var file = new Java.IO.File(filePath))
                        {
                            var intent = new Intent(Intent.ActionView);

                            // The authority is the package name plus .provider, which must match
                            // the provider declared for the app.
                            var fileUri = FileProvider.GetUriForFile(this, ApplicationContext.PackageName + ".provider", file);

                            intent.SetDataAndType(fileUri, "image/*");
                            intent.AddFlags(ActivityFlags.NewDocument);

                            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
                            StartActivity(intent);
                        }
                    }
                    else
                    {
                        MediaScannerConnection.ScanFile(this, new string[] { filePath }, null, this);
                    }
                    break;

                case Resource.Id.ActionRotateCW:
                    RotateImage(90);
                    break;

                case Resource.Id.ActionRotateAntiCW:
                    // A counter-clockwise quarter turn is passed as 270 degrees clockwise.
                    RotateImage(270);
                    break;

                case Resource.Id.ActionShare:
                    using (var file = new Java.IO.File(Path.Combine(ImageRootPath, Fragments[CurrentPhotoIndex].LocalFileName)))
                    {
                        var shareIntent = new Intent(Intent.ActionSend);
                        shareIntent.SetType("image/*");

                        var fileUri = FileProvider.GetUriForFile(this, ApplicationContext.PackageName + ".provider", file);

                        shareIntent.PutExtra(Intent.ExtraStream, fileUri);
                        shareIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                        StartActivity(shareIntent);
                    }
                    break;
            }

            return true;
        }

        /// <summary>
        /// Records the index and post identity so a saved state restores this photo, updates the
        /// title and sets menu visibility from the entry's IsActive. It then runs a garbage
        /// collection on a worker thread one second later.
        /// </summary>
        public void OnPhotoChanged(int imgIdx)
        {
            CurrentPhotoIndex = imgIdx;
            postId = Fragments[imgIdx].PostId;
			localFileName = Fragments[imgIdx].LocalFileName;
			
			// Example: zero-based index 2 in a list of 10 shows "3 of 10".
			tvTitle.Text = (imgIdx+1).ToString() + " of " + Fragments.Count.ToString(); 
			SetMenuState(Fragments[imgIdx].IsActive);

			Task.Run(() =>
			{
				System.Threading.Thread.Sleep(1000);

				GC.Collect();
			});
		}
        
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.MediaActivityOptions, menu);

            shareMenuItem = menu.FindItem(Resource.Id.ActionShare);
            rotateRightMenuItem = menu.FindItem(Resource.Id.ActionRotateCW);
            rotateLeftMenuItem = menu.FindItem(Resource.Id.ActionRotateAntiCW);
            openMenuItem = menu.FindItem(Resource.Id.ActionOpen);

            // An empty list hides all photo actions instead of indexing into Fragments.
            if (Fragments.Count > 0)
                SetMenuState(Fragments[CurrentPhotoIndex].IsActive);
            else
                SetMenuState(false);

            return true;
        }

        /// <summary>
        /// Scan callback used on pre-Honeycomb devices; it opens the scanned file's media URI in an
        /// image viewer.
        /// </summary>
        public void OnScanCompleted(string path, Android.Net.Uri uri)
        {
            var intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(uri, "image/*");
            intent.AddFlags(ActivityFlags.NewDocument);
            StartActivity(intent);
        }

        /// <summary>
        /// All four photo actions share one visibility: shown only when the entry is active and the
        /// full list has loaded.
        /// </summary>
        public void SetMenuState(bool flag)
        {
            if (shareMenuItem != null)
                shareMenuItem.SetVisible(flag && IsZoomEnabled);

            if (rotateRightMenuItem != null)
                rotateRightMenuItem.SetVisible(flag && IsZoomEnabled);

            if (rotateLeftMenuItem != null)
                rotateLeftMenuItem.SetVisible(flag && IsZoomEnabled);
            
            if (openMenuItem != null)
                openMenuItem.SetVisible(flag && IsZoomEnabled);
        }

		/// <summary>
		/// Hands deletion to InstAppMsgService as a DeleteLocalPosts command, passing the postIds
		/// string through unchanged.
		/// </summary>
		public void DeletePosts(Context context, string postIds)
		{
			var intent = new Intent(context, typeof(InstAppMsgService));
			intent.PutExtra("cmd", "DeleteLocalPosts");
			intent.PutExtra("postIds", postIds);
			StartService(intent);
		}
    }

	/// <summary>
	/// ViewPager that can block swiping: when IsSwipeEnabled is false, touch and intercept calls
	/// report the event as unhandled. Exceptions from the base handling are swallowed and also
	/// reported as unhandled.
	/// </summary>
	public class GalleryViewPager : ViewPager
	{
		public bool IsSwipeEnabled { get; set; }

		public GalleryViewPager(Context context) : base(context)
		{
			IsSwipeEnabled = true;
		}

		public GalleryViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
		{
			IsSwipeEnabled = true;
		}

		/// <summary>
		/// Constructor the runtime uses when wrapping an existing Java instance; swiping starts
		/// enabled here too.
		/// </summary>
		public GalleryViewPager(IntPtr javaReference, JniHandleOwnership ownership) : base(javaReference, ownership)
		{
			IsSwipeEnabled = true;
		}

		public override bool OnTouchEvent(MotionEvent e)
		{
			try
			{
				if (IsSwipeEnabled)
				{
					return base.OnTouchEvent(e);
				}
			}
			catch (Exception)
			{
			}
			return false;
		}
		
		public override bool OnInterceptTouchEvent(MotionEvent ev)
		{
			try
			{
				if (IsSwipeEnabled)
				{
					return base.OnInterceptTouchEvent(ev);
				}
			}
			catch (Exception)
			{
			}
			return false;
		}
	}

	/// <summary>
	/// Forwards page selections to the viewer so swipes update the index, title and menu.
	/// </summary>
	public class GalleryViewerOnPageChangeListener : ViewPager.SimpleOnPageChangeListener
	{
		private readonly GalleryViewer viewer;

		public GalleryViewerOnPageChangeListener(GalleryViewer v)
		{
			viewer = v;
		}

		public override void OnPageSelected(int position)
		{
			viewer.OnPhotoChanged(position);
		}
	}

    /// <summary>
    /// Pages moving out to the left stay unchanged. An incoming page at position (0,1] fades in and
    /// grows from 75% scale, and its translation cancels the normal slide so it appears to rise
    /// from behind.
    /// </summary>
    public class DepthPageTransformer : Java.Lang.Object, ViewPager.IPageTransformer
    {
        private const float MIN_SCALE = 0.75f;

        public void TransformPage(View page, float position)
        {
            var pageWidth = page.Width;

            if (position < -1)
            { // [-Infinity, -1)
                page.Alpha = 0;
            }
            else if (position <= 0)
            { // [-1, 0]
                page.Alpha = 1;
                page.TranslationX = 0;
                page.ScaleX = 1;
                page.ScaleY = 1;
            }
            else if (position <= 1)
            { // (0, 1]
                page.Alpha = 1 - position;

                // Shifting by minus position times the width counters the pager's own slide,
                // holding the page in place.
                page.TranslationX = pageWidth * -(position);

                // Example: position 0.5 gives a scale of 0.75 + 0.25 * 0.5 = 0.875 and an alpha of
                // 0.5.
                var scaleFactor = MIN_SCALE + (1 - MIN_SCALE) * (1 - Math.Abs(position));
                page.ScaleX = scaleFactor;
                page.ScaleY = scaleFactor;
            }
            else
            { // (1,+Infinity]
                page.Alpha = 0;
            }
        }
    }
}
