/*
 * Supplies pages for a photo viewer pager. The adapter counts pages from the viewer's Fragments
 * list and creates a fresh fragment for each position. PhotoFragmentData holds each page's
 * resource file, titles, share title and active flag. Viewer must be set before the pager queries
 * Count.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Widget;
using AppLib;
using PxtDroidCore;
using System;

namespace institute
{
    public class PhotoPagerAdapter : FragmentStatePagerAdapter
    {
        public PhotoPagerAdapter(Android.Support.V4.App.FragmentManager fm) : base(fm) { }

        public PhotoViewer Viewer { get; set; }

        public override int Count
        {
            get { return Viewer.Fragments.Count; }
        }

        public override Android.Support.V4.App.Fragment GetItem(int position)
        {
            return new PhotoViewerFragment(Resource.Animation.abc_fade_in) { Position = position };
        }

        /// <summary>
        /// Returning PositionNone makes the pager drop and recreate every page on
        /// NotifyDataSetChanged, so changes to the list show up.
        /// </summary>
        public override int GetItemPosition(Java.Lang.Object objectValue)
        {
            //refreshing all the fragments in adapter
            return PositionNone;
        }
    }

    public class PhotoFragmentData
    {
		public string Container { get; set; }
		public string ResFileName { get; set; }
        public string ResExtension { get; set; }
        public string ShareTitle { get; set; }
        public string Title1 { get; set; }
        public string Title2 { get; set; }
        public string Title3 { get; set; }
        public string Title4 { get; set; }
        public string Title5 { get; set; }
        public bool IsActive { get; set; }
        public PhotoViewerFragment Fragment { get; set; }
    }
}
