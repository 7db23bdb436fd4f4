/*
 * Shows photos in a swipeable pager and lets the user open, rotate or share the photo on the
 * current page. The activity's Fragments list is the shared state: OnCreate seeds entry 0 from the
 * intent extras (or from saved state), and each PhotoViewerFragment looks up its entry by Position
 * to load the image from ImageRootPath/Container/ResFileName. Page changes arrive through
 * HwPhotoViewerOnPageChangeListener and move CurrentPhotoIndex, which the menu actions then use.
 * Fragments report load success through IsActive and SetMenuState, and HwMatrixChangeListener
 * switches pager swiping off while a photo is zoomed beyond the screen.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Java.IO;
using AppLib;
using PxtDroidCore;
using Path = System.IO.Path;

namespace institute
{
	[Activity (Label = "", Theme = "@style/AppTheme", ScreenOrientation = ScreenOrientation.Portrait)]
	public class PhotoViewer : PxtDroidCore.Activity, MediaScannerConnection.IOnScanCompletedListener
	{
    /// <summary>
    /// Each entry holds one page's file location, titles and IsActive flag, plus the fragment
    /// showing it; fragments index this list by their Position, so an entry must exist before its
    /// fragment creates its view.
    /// </summary>
    public List<PhotoFragmentData> Fragments = new List<PhotoFragmentData>();

    private MainState AppState;
    private PhotoPagerAdapter pageAdapter;
    public HwPhotoViewPager PhotoPager;

    //menu items for action bar
    private IMenuItem shareMenuItem;
    private IMenuItem rotateRightMenuItem;
    private IMenuItem rotateLeftMenuItem;
    private IMenuItem openMenuItem;

    //progress indicator shown while rotating a photo
    private PxtDroidCore.StrictProgressIndicator spi;

    /// <summary>
    /// SetMenuState combines this with a page's active flag, and ResetImage uses it to decide
    /// whether a loaded photo can be zoomed.
    /// </summary>
    public bool IsZoomEnabled = true;
    private string container;
    private string resFileName;
    private string resExtension;
    private string shareTitle;
    private string title1;
    private string title2;
    private string title3;
    private string title4;
    private string title5;
    /// <summary>
    /// Index into Fragments of the page on screen; it starts at 0, matching the single entry
    /// OnCreate adds.
    /// </summary>
    public int CurrentPhotoIndex;
    public string ImageRootPath;
    /// <summary>
    /// Refreshed in OnResume and compared with the photo's displayed bounds by
    /// HwMatrixChangeListener.
    /// </summary>
    public float ScreenWidth;
    public float ScreenHeight;
    public bool IsActivityStopped;

    protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);

      ((MainApp)Application).ActivityPhotoViewer = this;
      AppState = ((MainApp)Application).AppState;
			
			//get the image to display
      container = Intent.GetStringExtra ("container");
			resFileName = Intent.GetStringExtra ("resFileName");
      resExtension = Intent.GetStringExtra("resExtension");
			//get the file name + description
			shareTitle = Intent.GetStringExtra ("shareTitle");
			title1 = Intent.GetStringExtra ("title1");
			title2 = Intent.GetStringExtra ("title2");
			title3 = Intent.GetStringExtra ("title3");
			title4 = Intent.GetStringExtra ("title4");
			title5 = Intent.GetStringExtra ("title5");

			// Saved values replace the intent extras, so a recreated activity shows what
			// OnSaveInstanceState last stored.
			if (savedInstanceState != null) {
        container = savedInstanceState.GetString("container");
				resFileName = savedInstanceState.GetString("resFileName");
        resExtension = savedInstanceState.GetString("resExtension");
				shareTitle = savedInstanceState.GetString("shareTitle");
				title1 = savedInstanceState.GetString("title1");
				title2 = savedInstanceState.GetString("title2");
				title3 = savedInstanceState.GetString("title3");
				title4 = savedInstanceState.GetString("title4");
				title5 = savedInstanceState.GetString("title5");
			}

      SetContentView(Resource.Layout.photoviewer);

      // sets the initial title on the action bar.
      var toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
      SetSupportActionBar(toolbar);
      SupportActionBar.SetDisplayHomeAsUpEnabled(true);
      SupportActionBar.SetDisplayShowTitleEnabled(true);
      SupportActionBar.SetDisplayShowCustomEnabled(true);
      SupportActionBar.Title = title1;
      SupportActionBar.Subtitle = title2;

      // Photos are read from here; a page's full path is this root joined with its Container and
      // ResFileName.
      ImageRootPath = Path.Combine(FileUtils.GetAppDataDirectoryPath(),"LocalData");

      pageAdapter = new PhotoPagerAdapter(SupportFragmentManager);
      pageAdapter.Viewer = this;

      // The photo named by the intent becomes entry 0 and starts active; ResetImage later marks it
      // inactive if it has no file name or the file cannot be decoded.
      Fragments.Add(new PhotoFragmentData()
      {
        Container = container,
        ResFileName = resFileName,
        ResExtension = resExtension,
        ShareTitle = shareTitle,
        Title1 = title1,
        Title2 = title2,
        Title3 = title3,
        Title4 = title4,
        Title5 = title5,
        IsActive = true
      });

      PhotoPager = FindViewById<HwPhotoViewPager>(Resource.Id.vpPager);
      PhotoPager.Adapter = pageAdapter;
      // Keeps one page on each side of the current one loaded.
      PhotoPager.OffscreenPageLimit = 1;
      PhotoPager.AddOnPageChangeListener(new HwPhotoViewerOnPageChangeListener(this));
    }

    /// <summary>
    /// container and resFileName follow the current page after OnPhotoChanged, but the titles keep
    /// the values from creation.
    /// </summary>
    protected override void OnSaveInstanceState(Bundle outState)
    {
      outState.PutString("container", container);
      outState.PutString("resFileName", resFileName);
      outState.PutString("resExtension", resExtension);
      outState.PutString("shareTitle", shareTitle);
      outState.PutString("title1", title1);
      outState.PutString("title2", title2);
      outState.PutString("title3", title3);
      outState.PutString("title4", title4);
      outState.PutString("title5", title5);
    }

    public override void OnLowMemory()
    {
      base.OnLowMemory();
      System.GC.Collect();
    }

    public override void OnTrimMemory(TrimMemory level)
    {
      base.OnTrimMemory(level);
      System.GC.Collect();
    }

    protected override void OnStop()
    {
      base.OnStop();
      IsActivityStopped = true;
      // The collection runs on a thread-pool thread so stopping the activity is not held up.
      Task.Run(() => {
        System.GC.Collect();
      });
    }

    protected override void OnResume()
    {
      base.OnResume();
      // Read on every resume so the zoom check uses the current display size in pixels.
      ScreenWidth = WindowManager.DefaultDisplay.Width;
      ScreenHeight = WindowManager.DefaultDisplay.Height;
      SupportActionBar.Title = title1;
      SupportActionBar.Subtitle = title2;
    }

    public override void OnBackPressed()
    {
      ((MainApp)Application).ActivityPhotoViewer = null;
      base.OnBackPressed();
    }

    /// <summary>
    /// Shows a progress indicator, rotates the file on a background thread (a failure shows a toast
    /// on the UI thread), then reloads the page's image and dismisses the indicator.
    /// CurrentPhotoIndex is read at each use, so it reflects whichever page is current at that
    /// moment.
    /// </summary>
    private async void RotateImage(int degree)
    {
      spi = new PxtDroidCore.StrictProgressIndicator(this);
      spi.Show("Rotating photo...");
      await Task.Run(() => {
        try {
          // Rotates the stored file on disk, so the change persists; the menu passes 90 for right
          // and 270 for left.
          AppLib.Imaging.RotateImage(Path.Combine(ImageRootPath, Fragments[CurrentPhotoIndex].Container), Fragments[CurrentPhotoIndex].ResFileName, degree);
        }
        catch (Exception) {
          RunOnUiThread(() => Toast.MakeText(this, "Failed to rotate photo.", ToastLength.Short).Show());
        }
      });

      // If the page's fragment has been destroyed, the file is still rotated but no view is
      // reloaded; it shows the new file when recreated.
      if (Fragments[CurrentPhotoIndex].Fragment != null) { 
        await Fragments[CurrentPhotoIndex].Fragment.ResetImage(false);
      }

      if (spi != null) {
        spi.Cancel();
        spi = null;
      }
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
			// Every item, handled or not, is reported as consumed by the final return.
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
          ((MainApp)Application).ActivityPhotoViewer = null;
          Finish();
					break;

				case Resource.Id.miOpen:
					string filePath = Path.Combine(ImageRootPath, Fragments[CurrentPhotoIndex].Container, Fragments[CurrentPhotoIndex].ResFileName);

					// Honeycomb and later get a content URI from FileProvider under the authority
					// package name plus ".provider", with read permission granted; older versions
					// scan the file into the media store and open it from OnScanCompleted.
					if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Honeycomb)
					{
						using (Java.IO.File file = new Java.IO.File(filePath))
						{
							Intent intent = new Intent(Intent.ActionView);
							Android.Net.Uri fileUri = Android.Support.V4.Content.FileProvider.GetUriForFile(this, this.ApplicationContext.PackageName + ".provider", file);
							intent.SetDataAndType(fileUri, "image/*");
							intent.AddFlags(ActivityFlags.NewDocument);
							intent.AddFlags(ActivityFlags.GrantReadUriPermission);
							StartActivity(intent);
						}
					}
					else
						MediaScannerConnection.ScanFile(this, new string[] { filePath }, null, this);

					break;

				case Resource.Id.miRotateRight:
					this.RotateImage(90);
					break;

				case Resource.Id.miRotateLeft:
					this.RotateImage(270);
					break;

				case Resource.Id.miShare:

          var fnp = Path.Combine(ImageRootPath, Fragments[CurrentPhotoIndex].Container, Fragments[CurrentPhotoIndex].ResFileName);
					// A copy is shared rather than the stored photo; it is named from the current
					// time to the second plus the photo's extension, so two shares within one
					// second produce the same name.
					var fn = Path.Combine(((MainApp)Application).AppState.TempStoragePath,
						DateTime.Now.ToString("yyyyMMddHHmmss") + "." + Fragments[CurrentPhotoIndex].ResExtension);

					PxtDroidCore.FileUtils.CopyFile(fnp, fn, true, false, true);

					using (Java.IO.File f = new Java.IO.File(fn))
					{
						Intent intent = new Intent(Intent.ActionSend);
						intent.SetType("image/*");
						Android.Net.Uri fileUri = Android.Support.V4.Content.FileProvider.GetUriForFile(this, this.ApplicationContext.PackageName + ".provider", f);
						intent.PutExtra(Intent.ExtraStream, fileUri);
            intent.PutExtra(Intent.ExtraText, Fragments[CurrentPhotoIndex].ShareTitle);
            intent.PutExtra(Intent.ExtraSubject, Fragments[CurrentPhotoIndex].ShareTitle);
            intent.AddFlags(ActivityFlags.GrantReadUriPermission);
						StartActivity(intent);
					}
					break;

			}
			return true;
		}

    /// <summary>
    /// Called for every page selection; keeps the fields written to saved state in step with the
    /// page, refreshes the menu, and schedules a collection one second later on a background
    /// thread.
    /// </summary>
    public void OnPhotoChanged(int imgIdx)
    {
      CurrentPhotoIndex = imgIdx;
      container = Fragments[imgIdx].Container;
      resFileName = Fragments[imgIdx].ResFileName;
      SetMenuState(Fragments[imgIdx].IsActive);

      Task.Run(() =>
      {
        System.Threading.Thread.Sleep(1000);
        System.GC.Collect();
      });
		}

    /// <summary>
    /// The items are kept so SetMenuState can change them later; before any page has loaded, entry
    /// 0's initial IsActive of true decides their visibility.
    /// </summary>
    public override bool OnCreateOptionsMenu(IMenu menu)
    {
      MenuInflater.Inflate(Resource.Menu.photoviewermenu, menu);
      shareMenuItem = menu.FindItem(Resource.Id.miShare);
      rotateRightMenuItem = menu.FindItem(Resource.Id.miRotateRight);
      rotateLeftMenuItem = menu.FindItem(Resource.Id.miRotateLeft);
      openMenuItem = menu.FindItem(Resource.Id.miOpen);
      if (Fragments.Count > 0)
      {
        SetMenuState(Fragments[CurrentPhotoIndex].IsActive);
      } else {
        SetMenuState(false);
      }

      return true;
    }

		/// <summary>
		/// Completion of the media scan started for older Android versions; the scanned file's URI
		/// is opened in a viewer.
		/// </summary>
		public void OnScanCompleted(string path, Android.Net.Uri uri)
		{
			Intent intent = new Intent(Intent.ActionView);
			intent.SetDataAndType(uri, "image/*");
			intent.AddFlags(ActivityFlags.NewDocument);
			StartActivity(intent);
		}

		/// <summary>
		/// Each of the four items is visible only when both flag and IsZoomEnabled are true; the
		/// null checks cover calls, for example from ResetImage, made before the menu exists.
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
	}

  /// <summary>
  /// A ViewPager whose swiping can be switched off: with IsSwipeEnabled false, both touch handlers
  /// return false, so the pager neither moves nor takes touches from the photo beneath it.
  /// </summary>
  public class HwPhotoViewPager : ViewPager
  {
    public bool IsSwipeEnabled
    {
      get;
      set;
    }

    public HwPhotoViewPager(Context context) : base(context)
    {
      IsSwipeEnabled = true;
    }

    public HwPhotoViewPager(Context context, IAttributeSet attrs) : base(context, attrs)
    {
      IsSwipeEnabled = true;
    }

    public HwPhotoViewPager(IntPtr javaReference, Android.Runtime.JniHandleOwnership ownership) : base(javaReference, ownership)
    {
      IsSwipeEnabled = true;
    }

    /// <summary>
    /// Any exception from the base handler is swallowed and the event reported as not handled.
    /// </summary>
    public override bool OnTouchEvent(MotionEvent e)
    {
      try
      {
        return IsSwipeEnabled ? base.OnTouchEvent(e) : false;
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
        return IsSwipeEnabled ? base.OnInterceptTouchEvent(ev) : false;
      }
      catch (Exception)
      {
      }
      return false;
    }
  }

  /// <summary>
  /// Forwards each selected page position to the viewer.
  /// </summary>
  public class HwPhotoViewerOnPageChangeListener : ViewPager.SimpleOnPageChangeListener
  {
    private readonly PhotoViewer viewer;

    public HwPhotoViewerOnPageChangeListener(PhotoViewer v)
    {
      viewer = v;
    }

    public override void OnPageSelected(int position)
    {
      viewer.OnPhotoChanged(position);
    }
  }

  /// <summary>
  /// Shows the Fragments entry at Position, which must be set before the view is created; a
  /// progress bar stays visible until ResetImage finishes.
  /// </summary>
  public class PhotoViewerFragment : Android.Support.V4.App.Fragment
	{
    public int Position
    {
      get;
      set;
    }

    private View view;
    public PhotoView imgView;
    private ProgressBar pbImgView;

    public int PlaceholderPhotoResId;

    public bool Deleted
    {
      get;
      set;
    }


    /// <summary>
    /// The placeholder resource is shown when an entry has no file name or its file cannot be
    /// decoded.
    /// </summary>
    public PhotoViewerFragment(int placeholderPhotoResId) : base()
    {
      this.PlaceholderPhotoResId = placeholderPhotoResId;
		}

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
      ((PhotoViewer)Activity).Fragments[Position].Fragment = this;
      Deleted = false;
      base.OnCreateView(inflater, container, savedInstanceState);
      
      view = inflater.Inflate(Resource.Layout.photoviewerfragment, container, false);

			imgView = view.FindViewById<PhotoView>(Resource.Id.imgView);
			imgView.Visibility = ViewStates.Invisible;

			pbImgView = view.FindViewById<ProgressBar>(Resource.Id.progBarImgView);
			pbImgView.Visibility = ViewStates.Visible;

      imgView.SetOnMatrixChangeListener(new HwMatrixChangeListener(this));

      // Not awaited: the method returns at the decode, so the view is returned with the spinner
      // visible and the photo appears when decoding ends.
      ResetImage(true);
      SetDetails();

      return view;
    }

    public override void OnDestroy()
    {
      // When Deleted is set, the entry's reference to this fragment is left in place.
      if (!Deleted)
      {
        ((PhotoViewer)Activity).Fragments[Position].Fragment = null;
      }
			base.OnDestroy();
			if (imgView != null)
			{
				if (imgView.Drawable != null)
					imgView.Drawable.Dispose();
				imgView.Dispose();
				imgView = null;
			}
			if (view!=null)
      {
        view.Dispose();
        view = null;
      }
    }

    /// <summary>
    /// Zooming is allowed only when the entry is active and the caller's flag is true.
    /// </summary>
    public void SetZoomable(bool flag)
    {
      if (imgView != null)
      {
        imgView.Enabled = ((PhotoViewer)Activity).Fragments[Position].IsActive && flag;
      }
    }

    /// <summary>
    /// Title3, Title4 and Title5 go to three text views, each hidden entirely when its value is
    /// null or empty.
    /// </summary>
    private void SetDetails()
    {
      var fragData = ((PhotoViewer)Activity).Fragments[Position];

      TextView tvTitle = view.FindViewById<TextView>(Resource.Id.tvTitle);
      if (string.IsNullOrEmpty(fragData.Title3))
      {
        tvTitle.Visibility = ViewStates.Gone;
      } else {
        tvTitle.Text = fragData.Title3;
        tvTitle.Visibility = ViewStates.Visible;
      }
      
      TextView tvContent = view.FindViewById<TextView>(Resource.Id.tvContent);
      if (string.IsNullOrEmpty(fragData.Title4))
      {
        tvContent.Visibility = ViewStates.Gone;
      } else {
        tvContent.Text = fragData.Title4;
        tvContent.Visibility = ViewStates.Visible;
      }
      
      TextView tvSubject = view.FindViewById<TextView>(Resource.Id.tvSubject);
      if (string.IsNullOrEmpty(fragData.Title5))
      {
        tvSubject.Visibility = ViewStates.Gone;
      } else {
        tvSubject.Text = fragData.Title5;
        tvSubject.Visibility = ViewStates.Visible;
      }
    }

    /// <summary>
    /// Cases: no file name gives the placeholder and marks the entry inactive; an existing file is
    /// decoded and shown, or the placeholder is used if decoding yields null; a named file that
    /// does not exist leaves the image and IsActive unchanged. Returns false only if the view was
    /// released while decoding.
    /// </summary>
    public async Task<bool> ResetImage(bool fromCreate = false)
    {
      var fragData = ((PhotoViewer)Activity).Fragments[Position];
			if (imgView != null)
			{
				
				// On a reload the old drawable is disposed before a new image replaces it; on
				// first load there is none.
				if (!fromCreate && imgView.Drawable != null)
				imgView.Drawable.Dispose();

        if (string.IsNullOrEmpty(fragData.ResFileName)) {
          fragData.IsActive = false;
          imgView.SetImageResource(PlaceholderPhotoResId);
          imgView.Enabled = false;
        } else {
          var filePath = Path.Combine(
              ((PhotoViewer)Activity).ImageRootPath,
              fragData.Container, fragData.ResFileName);

          if (!string.IsNullOrEmpty(filePath))
          {
            if (System.IO.File.Exists(filePath))
            {
              // Decoding is awaited, so imgView is checked again because OnDestroy may have
              // released it in the meantime.
              using (Bitmap bm = await BitmapFactory.DecodeFileAsync(filePath))
              {
                if (imgView != null)
                  if (bm != null)
                  {
                    fragData.IsActive = true;
                    imgView.SetImageBitmap(bm);
                    imgView.Enabled = ((PhotoViewer)Activity).IsZoomEnabled;
                  } else {
                    fragData.IsActive = false;
                    imgView.SetImageResource(PlaceholderPhotoResId);
                    imgView.Enabled = false;
                  }
              }
            }
          }
        }

        if (imgView == null)
          return false;

				imgView.Visibility = ViewStates.Visible;
			
        pbImgView.Visibility = ViewStates.Gone;

        // Only the page on screen updates the menu, so neighbours loading in the background don't
        // change it.
        if (((PhotoViewer)Activity).CurrentPhotoIndex == Position) { 
          ((PhotoViewer)Activity).SetMenuState(fragData.IsActive);
        }
      }
			return true;
		}
	}


	/// <summary>
	/// Turns swiping on when the photo's displayed rectangle fits the screen plus 5 pixels in both
	/// directions and off otherwise: on a 1080 by 1920 screen, a 1084 by 800 rectangle keeps
	/// swiping, while a 1200-wide one disables it so panning a zoomed photo does not turn the page.
	/// </summary>
	class HwMatrixChangeListener : AppLib.PhotoViewAttacher.IOnMatrixChangedListener
	{
		PhotoViewerFragment fragment;

		public HwMatrixChangeListener(PhotoViewerFragment frag)
		{
			fragment = frag;
		}

		public void OnMatrixChanged(RectF rect)
		{
			var act = (PhotoViewer)fragment.Activity;
			if (rect.Width() <= (act.ScreenWidth + 5)
					&& rect.Height() <= (act.ScreenHeight + 5))
			{
				act.PhotoPager.IsSwipeEnabled = true;
				return;
			}

			act.PhotoPager.IsSwipeEnabled = false;
		}

	}


}
