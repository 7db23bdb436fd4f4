/*
 * Feeds a ListView with posts read from a database, builds or recycles one row view per post, and
 * tracks a multi-selection of post IDs. UpdatePostList loads a window of the newest non-deleted
 * posts in ascending ID order, optionally preceded by a placeholder row with ID -1 that renders as
 * a "show more" row. GetView picks or reuses a layout by post kind, then calls ResetContent and
 * ResetProgressState to fill in the text, timestamp, image, audio controls and transfer state from
 * the post's State. SelectedItemIds is shared by GetView, which shades the selected rows, and by
 * the selection helpers, which report the combined text, key, type or post. Every click,
 * long-click and seek listener goes to the owning fragment, and each view's Tag holds the row
 * position as a string; posts stays empty until UpdatePostList has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.Views;
using Android.Widget;
using Android.OS;
using PxtDroidCore;
using Android.Graphics;
using AppLib;

namespace institute
{
	public class MessageListAdapter : BaseAdapter<Post>
	{
		/// <summary>
		/// Supplies the thumbnail folder and the live state of the post being downloaded, and
		/// receives the total post count after each reload.
		/// </summary>
		private ApplicationState appState;
        private readonly Activity context;
		/// <summary>
		/// Listener target for every clickable view, long-clickable view and seek bar bound in this
		/// adapter.
		/// </summary>
		private readonly MessageFragment fragment;
		/// <summary>
		/// Rows in display order. UpdatePostList replaces the whole list, and the list may start
		/// with the ID -1 placeholder.
		/// </summary>
		List<Post> posts;
		/// <summary>
		/// Holds post IDs, not row positions, in the order they were selected. The single-item
		/// getters below use the first entry.
		/// </summary>
		public List<int> SelectedItemIds;
		private string tnImageFolderPath;
		/// <summary>
		/// How many real posts the window holds. It grows by displayRowIncrementCount for each
		/// "show more" request and is cut down to the total when fewer posts exist.
		/// </summary>
		private int displayRowCount;
		private const int displayRowIncrementCount = 10; 
		/// <summary>
		/// GetItemViewType returns Type - 1, so the placeholder row, whose Type is TypeMoreButton,
		/// reports exactly this view type.
		/// </summary>
		public const int TYPE_MORE_POSTS = PostType.TypeMoreButton - 1;

		/// <summary>
		/// Toggles a post ID in the selection. Returns true when the ID was added and false when it
		/// was removed.
		/// </summary>
		public bool AddRemovePostSelection(int postId)
		{
			int pos = SelectedItemIds.IndexOf (postId);
			if (pos == -1) {
				SelectedItemIds.Add (postId);
				return true;
			} else {
				SelectedItemIds.RemoveAt (pos);
				return false;
			}
		}

		public void DeselectAllItems()
		{
			SelectedItemIds.Clear();
		}

		/// <summary>
		/// Walks the posts in list order, not selection order. type takes the Type of the first
		/// selected post, and selectedFilePath is set only if that type is image or audio;
		/// otherwise the ref is left as passed. The method returns false at the first selected post
		/// whose type differs. For example, selected types 2, 2, 3 leave type = 2 and return false.
		/// With nothing selected it returns true and type = 0.
		/// </summary>
		public bool AreAllSelectedItemsSameType(ref int type, ref string selectedFilePath)
		{
			bool b = true;
			type = 0;
			for (int i = 0; i < posts.Count; i++) {
				if (SelectedItemIds.IndexOf (posts [i].ID) != -1) {
					if (0 == type) {
						type = posts [i].Type;
						if (type == PostType.TypeImage || type == PostType.TypeAudio) {
							selectedFilePath = posts [i].LocalImageFileName;
						}
					} else if (type != posts [i].Type) {
						b = false;
						break;
					}
				}
			}
			return b;
		}

		/// <summary>
		/// Joins the Txt of the selected posts in list order, with a blank CRLF line between them.
		/// The separator is skipped while the accumulated text is still empty. So texts "", "b"
		/// give "b", while "a", "", "b" give "a", then two separators, then "b".
		/// </summary>
		public string GetSelectedItemTextMessages()
		{
			string sTexts = "";
			for (int i = 0; i < posts.Count; i++) {
				if (SelectedItemIds.IndexOf (posts [i].ID) != -1) {
					if(string.IsNullOrEmpty(sTexts)) {
						sTexts = sTexts + posts [i].Txt;
					} else {
						sTexts = sTexts + "\r\n\r\n" + posts [i].Txt;
					}
				}
			}
			return sTexts;
		}

		/// <summary>
		/// Looks up the first selected ID among the loaded posts and returns its Key appended to an
		/// empty string. Returns empty when nothing is selected or the ID is not in the current
		/// window.
		/// </summary>
		public string GetSelectedItemPostId()
		{
			string sPostId = string.Empty;
			if (SelectedItemIds.Count > 0) {
				int postId = SelectedItemIds [0];
				for (int i = 0; i < posts.Count; i++) {
					if (posts [i].ID == postId) {
						sPostId = sPostId + posts [i].Key;
						break;
					}
				}
			}
			return sPostId;
		}

		/// <summary>
		/// Same lookup as GetSelectedItemPostId, but returns the Post itself, or null.
		/// </summary>
		public Post GetSelectedItemPost()
		{
			Post postSelected = null;
			if (SelectedItemIds.Count > 0) {
				int postId = SelectedItemIds [0];
				for (int i = 0; i < posts.Count; i++) {
					if (posts [i].ID == postId) {
						postSelected = posts [i];
						break;
					}
				}
			}
			return postSelected;
		}

		/// <summary>
		/// The window starts at displayRowIncrementCount rows, and the adapter shows nothing until
		/// UpdatePostList fills posts.
		/// </summary>
		public MessageListAdapter(Activity context, ApplicationState appState, MessageFragment frag) : base() 
        {
            this.context = context;
			this.appState = appState;
			fragment = frag;
			displayRowCount = displayRowIncrementCount;
			posts = new List<Post>();
			SelectedItemIds = new List<int>();
			// Path.Combine with a single argument returns that argument unchanged.
			tnImageFolderPath = System.IO.Path.Combine(appState.ThumbnailImagesPath);
		}

		/// <summary>
		/// Finalizer that empties the selection and the row list.
		/// </summary>
		~MessageListAdapter()
		{
			DeselectAllItems();
			posts.Clear();
		}

		/// <summary>
		/// Sizes the window, then reloads posts from the database and notifies the ListView. Trace:
		/// window 10, unreadCont 14 gives 15, and showMoreRows raises it to 25. With 40 posts in
		/// total, the query takes 25 rows at offset 15, which are the 25 highest IDs, and the
		/// placeholder is prepended, so Count = 26. With 8 posts in total, the window drops to 8,
		/// the offset is 0 and no placeholder is added.
		/// </summary>
		public void UpdatePostList (InstituteDal dal, int unreadCont, bool showMoreRows = false)
		{
			// Makes every unread post fit, plus one more row.
			if (displayRowCount < unreadCont) {
				displayRowCount = unreadCont + 1;
			}
			// Also restores the minimum after an earlier call shrank the window to a small total,
			// such as 0.
			if (displayRowCount < displayRowIncrementCount) {
				displayRowCount = displayRowIncrementCount;
			}
			if (showMoreRows) {
				displayRowCount += displayRowIncrementCount;
			}
			bool showMore = false;
			//Get the total post count
			int fullPostCount = dal.ExecuteScalerValue<int> ("select count(*) from Post where IsDeleted = 0");
			if (fullPostCount > displayRowCount) {
				showMore = true;
			} else {
				// Shrinking the window to the total keeps the query offset below at zero rather
				// than negative.
				displayRowCount = fullPostCount;
			}

			posts.Clear();
			// The offset (total minus window) skips the oldest rows, so the window ends at the
			// newest post while staying in ascending ID order.
			posts = dal.QueryRecords<Post> ("select * from Post where IsDeleted = 0 order by ID ASC limit ? offset ?", displayRowCount, fullPostCount - displayRowCount);
			if (showMore) {
				Post morePost = new Post ();
				// GetView recognises the placeholder by this ID, not by its Type.
				morePost.ID = -1;
				morePost.Type = PostType.TypeMoreButton;
				posts.Insert (0, morePost);
			}
			appState.LastOpenedPostCount = fullPostCount;
			// Now the data has changed, tell the BaseAdapter so it can send this info to the ListView
			NotifyDataSetChanged();
		}

		/// <summary>
		/// Uses the row position as the ID, so an ID changes whenever the list reloads or the
		/// placeholder is inserted.
		/// </summary>
		public override long GetItemId(int position)
		{
			return position;
		}

		public override Post this[int index]
		{
			get { return posts[index]; }
		}

		public override int Count
		{
			get { return posts.Count; }
		}

		/// <summary>
		/// View types must lie in 0 to 4. GetItemViewType maps each post to Type - 1, or to 4 for
		/// timed audio.
		/// </summary>
		public override int ViewTypeCount
		{
			get
			{
				return 5;
			}
		}

		/// <summary>
		/// Timed audio and untimed audio share a Type but use different layouts in GetView. Giving
		/// timed audio its own view type 4 keeps a recycled row of one layout from being handed to
		/// the other.
		/// </summary>
		public override int GetItemViewType(int position)
		{
			if ((posts [position].Type == PostType.TypeAudio) && (posts[position].AudioDurationInMs != 0)) {
				return 4;		//for audio file which has a time duration
			} else {
				return posts [position].Type - 1;
			}
		}

		// Return the view for a specific row
		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			// Reuses convertView when given, relying on GetItemViewType so that the recycled view
			// has the same layout. The placeholder row is returned without any binding, selection
			// shading or click wiring.
			View v = null; 
			Post post = posts [position];
			if (post.ID == -1) {
				v = convertView ?? context.LayoutInflater.Inflate(Resource.Layout.show_more_row, null);
			} else {
				switch (post.Type) {
					case PostType.TypeText:
						v = convertView ?? context.LayoutInflater.Inflate (Resource.Layout.text_message_row, null);
						break;

					case PostType.TypeImage:
						// Disposes the drawable left in the recycled row before ResetProgressState
						// assigns a new bitmap or resource to the same ImageView.
						if (convertView != null) {
							v = convertView;
							var imgImage = v.FindViewById<ImageView> (Resource.Id.ImgIV);
							var drawable = imgImage.Drawable;
							if (drawable != null)
								drawable.Dispose ();
						} else {
							v = context.LayoutInflater.Inflate (Resource.Layout.image_message_row, null);
						}
						break;

					case PostType.TypeAudio:
						// AudioDurationInMs decides between the seek-bar layout and the plain file
						// layout. ResetProgressState branches on the same test, so the two must
						// stay in step.
						if (post.AudioDurationInMs != 0) {
							if (convertView != null) {
								v = convertView;
								var imgPlayBtn = v.FindViewById<ImageView> (Resource.Id.AudioPlayPauseBtn);
								var drawable = imgPlayBtn.Drawable;
								if (drawable != null)
									drawable.Dispose ();
							} else {
								v = context.LayoutInflater.Inflate (Resource.Layout.audio_message_row, null);
							}
						} else {
							if (convertView != null) {
								v = convertView;
								var imgFileBtn = v.FindViewById<ImageView> (Resource.Id.AudioFileBtn);
								var drawable = imgFileBtn.Drawable;
								if (drawable != null)
									drawable.Dispose ();
							} else {
								v = context.LayoutInflater.Inflate (Resource.Layout.audio_file_message_row, null);
							}
						}
						break;

					default:
						break;
				}
				
				// ResetContent runs first, setting the timestamp and hiding the direction label
				// and divider. ResetProgressState then binds the content specific to the type and
				// the transfer state.
				ResetContent (v, position);
				ResetProgressState (v, position); 
				
				if (null != v) {
					// Shading is decided by post ID, so it follows the post rather than the row
					// position after a reload.
					if (SelectedItemIds.IndexOf (post.ID) > -1) {
						v.FindViewById<LinearLayout> (Resource.Id.content_area1).SetBackgroundResource (Resource.Drawable.selection_back_state);
					} else {
						v.FindViewById<LinearLayout> (Resource.Id.content_area1).SetBackgroundResource (Resource.Drawable.back_state);
					}
				}

				//Bind the content area click event
				View layout = v.FindViewById<LinearLayout> (Resource.Id.content_area);
				// Stores the position as a string in Tag, the same convention used for every
				// clickable view in ResetProgressState.
				layout.Tag = position.ToString ();
				layout.SetOnClickListener (fragment);
			}
			return v;
		}

		/// <summary>
		/// Refreshes the timestamp and resets the shared row chrome. ViewDirTextView is made
		/// Invisible, so it keeps its space, and the divider is made Gone, so it takes none.
		/// </summary>
		public void ResetContent (View view, int adapterDataPosition)
		{
			if (null != view) {
				Post post = posts [adapterDataPosition];

				ResetDateTimeStamp (view, adapterDataPosition);

				var viewDirTextView = view.FindViewById<TextView> (Resource.Id.ViewDirTextView);
				var viewDividerLayout = view.FindViewById<LinearLayout> (Resource.Id.view_divider_layout);
				viewDirTextView.Visibility = ViewStates.Invisible;
				viewDividerLayout.Visibility = ViewStates.Gone;
			}
		}

		/// <summary>
		/// A PostedAt earlier than the cutoff year, such as a default DateTime of year 1, hides the
		/// timestamp but keeps its space. Otherwise the label shows local 24-hour time such as
		/// 14:05 when the post is from today, and day, month abbreviation and time when it is from
		/// another day.
		/// </summary>
		public void ResetDateTimeStamp (View view, int adapterDataPosition)
		{
			if (null != view) {
				var post = posts [adapterDataPosition];

				DateTime dateTime = post.PostedAt;
				if (dateTime.Year < 2014) {
					var timeStampTextView = view.FindViewById<TextView> (Resource.Id.TimeStampTextView);
					timeStampTextView.Visibility = ViewStates.Invisible;
				} else {
					//if on the same day then show time only
					//else show dd-mmm hh:mm
					string date;
					// ToLocalTime treats a value of Unspecified kind as UTC before the comparison
					// with today's local date.
					if (DateTime.Now.Date == post.PostedAt.ToLocalTime ().Date) {
						date = post.PostedAt.ToLocalTime ().ToString ("HH:mm");
					} else {
						date = post.PostedAt.ToLocalTime ().ToString ("dd-MMM HH:mm");
					}
					var timeStampTextView = view.FindViewById<TextView> (Resource.Id.TimeStampTextView);
					timeStampTextView.Text = date;
					timeStampTextView.Visibility = ViewStates.Visible;
				}
			}
		}

		/// <summary>
		/// Sets text, images, progress bars, buttons and listeners from post.Type and post.State.
		/// Every view it touches is set on each path it handles, because rows are recycled across
		/// posts. Any exception thrown while binding is caught and discarded.
		/// </summary>
		public void ResetProgressState (View view, int adapterDataPosition)
		{
			try {
				if (null != view) {
					Post post = posts [adapterDataPosition];
					// A queued post that is the one currently downloading takes the live state
					// from appState, so the branches below show its progress instead of the queued
					// look. The Post object in posts is changed too, so later rebinds see that
					// state.
					if ((post.State == Global.PostState.DOWNLOAD_QUEUED) && (post.Key == appState.BeingDownloadedPostId)) {
						post.State = appState.BeingDownloadedState;
					}
					switch (post.Type) {
						case PostType.TypeText:
							var txtTextView = view.FindViewById<TextView> (Resource.Id.TxtTextView);
							txtTextView.Text = post.Txt;
							txtTextView.Tag = adapterDataPosition.ToString ();

							// A null TransformationMethod makes the button show its label exactly
							// as set, without any transformation such as all caps.
							var btnSurvey = view.FindViewById<Button> (Resource.Id.TxtSurveyBtn);
							btnSurvey.TransformationMethod = null;
							// For text posts, only DOWNLOAD_RETRY shows the survey button.
							// SEND_SUCCESS hides both the button and the waiting spinner, and any
							// other state shows the spinner.
							if (post.State == Global.PostState.DOWNLOAD_RETRY) {
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
								btnSurvey.Visibility = ViewStates.Visible;
								btnSurvey.Tag = adapterDataPosition.ToString ();
								btnSurvey.SetOnClickListener (fragment);
							} else if (post.State == Global.PostState.SEND_SUCCESS) {
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
								btnSurvey.Visibility = ViewStates.Gone;
							} else {
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Visible;
								btnSurvey.Visibility = ViewStates.Gone;
							}
							break;

						case PostType.TypeImage:
							var imgIV = view.FindViewById<ImageView> (Resource.Id.ImgIV);
							var imgLayout = view.FindViewById<FrameLayout> (Resource.Id.img_layout);
							// The first block sets the picture and the tap targets. SEND_FAIL
							// shows the pause3 image with both the image and its frame clickable.
							// SEND_SUCCESS loads the thumbnail from the thumbnail folder, but only
							// when a local file name is set. Any other state hides the image and
							// removes its listeners.
							if (post.State == Global.PostState.SEND_FAIL) {
								imgIV.SetImageResource (Resource.Drawable.pause3);
								imgIV.Visibility = ViewStates.Visible;
								imgIV.Tag = adapterDataPosition.ToString ();
								imgIV.SetOnClickListener (fragment);
								imgIV.SetOnLongClickListener (fragment);
								imgLayout.SetBackgroundResource (Resource.Drawable.selection_back_state2);
								imgLayout.Tag = adapterDataPosition.ToString ();
								imgLayout.SetOnClickListener (fragment);
								imgLayout.SetOnLongClickListener (fragment);
							} else if (post.State == Global.PostState.SEND_SUCCESS) {
								if (!string.IsNullOrEmpty (post.LocalImageFileName)) {
									Bitmap bitmap = BitmapFactory.DecodeFile (System.IO.Path.Combine (tnImageFolderPath, post.LocalImageFileName));
									// DecodeFile returns null for a missing or unreadable file,
									// and the row then shows the picture_not_found image instead.
									if (bitmap != null) {
										imgIV.SetImageBitmap (bitmap);
									} else {
										imgIV.SetImageResource (Resource.Drawable.picture_not_found);
									}
									imgIV.Visibility = ViewStates.Visible;
									imgIV.Tag = adapterDataPosition.ToString ();
									imgIV.SetOnClickListener (fragment);
									imgIV.SetOnLongClickListener (fragment);

									imgLayout.SetBackgroundColor (Color.White);
									imgLayout.SetOnClickListener (null);
									imgLayout.SetOnLongClickListener (null);
								}
							} else {
								imgIV.Visibility = ViewStates.Gone;
								imgIV.SetOnClickListener (null);
								imgIV.SetOnLongClickListener (null);
								imgLayout.SetBackgroundResource (Resource.Drawable.selection_back_state2);
								imgLayout.SetOnClickListener (null);
								imgLayout.SetOnLongClickListener (null);
							}

							var imgDownloadLayout = view.FindViewById<LinearLayout> (Resource.Id.ImgDownloadLayout);
							var imgProgressBar = view.FindViewById<ProgressBar> (Resource.Id.ImgDownloadProgressBar);
							var imgFileSizeTextView = view.FindViewById<TextView> (Resource.Id.ImgFileSizeTextView);
							var imgDownloadBtn = view.FindViewById<ImageButton> (Resource.Id.ImgDownloadBtn);

							imgFileSizeTextView.Text = post.FileSizeText;
							// The second block sets the transfer controls. The queued test comes
							// first, so it wins over the State >= 0 test, and every branch after
							// `State >= 0` is reached only when State is negative.
							if (post.State == -5 || post.State == Global.PostState.DOWNLOAD_QUEUED || post.State == Global.PostState.SEND_QUEUED) {
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Visible;
								imgProgressBar.Visibility = ViewStates.Gone;
								imgDownloadLayout.Visibility = ViewStates.Gone;
								imgDownloadLayout.SetOnClickListener (null);
								imgFileSizeTextView.Visibility = ViewStates.Visible;
								imgDownloadBtn.Visibility = ViewStates.Visible;
								imgDownloadBtn.Tag = adapterDataPosition.ToString ();
								imgDownloadBtn.SetOnClickListener (fragment);
							} else if (post.State >= 0) {		//when a file upload or download is in progress
								imgProgressBar.Visibility = ViewStates.Visible;
								imgProgressBar.Progress = post.State;
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
								imgDownloadLayout.Visibility = ViewStates.Gone;
								imgDownloadLayout.SetOnClickListener (null);
								imgFileSizeTextView.Visibility = ViewStates.Visible;
								imgDownloadBtn.Visibility = ViewStates.Visible;
								imgDownloadBtn.Tag = adapterDataPosition.ToString ();
								imgDownloadBtn.SetOnClickListener (fragment);
							} else if (post.State == Global.PostState.SEND_SUCCESS) {		//when a file upload or download is complete
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
								imgProgressBar.Visibility = ViewStates.Gone;
								imgDownloadLayout.Visibility = ViewStates.Gone;
								imgDownloadLayout.SetOnClickListener (null);
								imgFileSizeTextView.Visibility = ViewStates.Gone;
								imgDownloadBtn.Visibility = ViewStates.Gone;
								imgDownloadBtn.SetOnClickListener (null);
							} else if (post.State == Global.PostState.DOWNLOAD_RETRY) {
								imgDownloadLayout.Visibility = ViewStates.Visible;
								imgDownloadLayout.Tag = adapterDataPosition.ToString ();
								view.FindViewById<ImageView> (Resource.Id.ImgDownloadIcon).SetImageResource (Resource.Drawable.download_icon);
								imgDownloadLayout.SetOnClickListener (fragment);
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
								imgProgressBar.Visibility = ViewStates.Gone;
								imgFileSizeTextView.Visibility = ViewStates.Visible;
								imgDownloadBtn.Visibility = ViewStates.Gone;
								imgDownloadBtn.SetOnClickListener (null);
							} else if (post.State == Global.PostState.SEND_FAIL) {
								imgDownloadLayout.Visibility = ViewStates.Gone;
								imgDownloadLayout.SetOnClickListener (null);
								imgProgressBar.Visibility = ViewStates.Gone;
								imgFileSizeTextView.Visibility = ViewStates.Visible;
								imgDownloadBtn.Visibility = ViewStates.Gone;
								view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
                            }

							// The caption is hidden when Txt is null or empty.
							var imgTextView = view.FindViewById<TextView> (Resource.Id.ImgTextView);
							if (string.IsNullOrEmpty (post.Txt)) {
								imgTextView.Visibility = ViewStates.Gone;
							} else {
								imgTextView.Text = post.Txt;
								imgTextView.Visibility = ViewStates.Visible;
							}
							break;

						case PostType.TypeAudio:
							if (post.AudioDurationInMs != 0) {
								var playPauseBtn = view.FindViewById<ImageView> (Resource.Id.AudioPlayPauseBtn);
								var playPauseBtnLayout = view.FindViewById<FrameLayout> (Resource.Id.AudioPlayPauseBtnLayout);
								var downloadLayout = view.FindViewById<LinearLayout> (Resource.Id.AudioDownloadLayout);
								// SEND_FAIL shows pause3 on the play button and keeps it
								// clickable. SEND_SUCCESS or a sent post with a ResName gets the
								// full player, and any other state hides the player.
								if (post.State == Global.PostState.SEND_FAIL) {
									playPauseBtn.SetImageResource (Resource.Drawable.pause3);
									playPauseBtn.Visibility = ViewStates.Visible;
									playPauseBtnLayout.Tag = adapterDataPosition.ToString ();
									playPauseBtnLayout.SetOnClickListener (fragment);
									playPauseBtnLayout.SetOnLongClickListener (fragment);
									downloadLayout.Visibility = ViewStates.Gone;
								} else if (post.State == Global.PostState.SEND_SUCCESS || post.Direction == PostDirection.Sent) {
									if (!string.IsNullOrEmpty (post.ResName)) {
										playPauseBtn.SetImageResource (Resource.Drawable.play_pause_btn_back_state);
										playPauseBtn.Visibility = ViewStates.Visible;
										SeekBar seekBar = view.FindViewById<SeekBar> (Resource.Id.SeekBar);
										seekBar.Progress = 0;
										// The seek bar counts in milliseconds. Its range equals
										// the duration, and it restarts at 0 on every bind.
										seekBar.Max = post.AudioDurationInMs;
										seekBar.Tag = adapterDataPosition.ToString ();
										seekBar.SetOnSeekBarChangeListener (fragment);
										var durationTextView = view.FindViewById<TextView> (Resource.Id.AudioDurationdTextView);
										// The label is "00:00 / mm:ss". For 95000 ms it shows
										// "00:00 / 01:35". The format has no hours part, so
										// 3700000 ms (1:01:40) shows as "01:40".
										durationTextView.Text = "00:00" + " / " + new System.TimeSpan (0, 0, 0, 0, post.AudioDurationInMs).ToString (@"mm\:ss");
										// A sent post that has not yet reached SEND_SUCCESS shows
										// the player with the seek bar disabled.
										seekBar.Enabled = (post.State == Global.PostState.SEND_SUCCESS);
										playPauseBtnLayout.Tag = adapterDataPosition.ToString ();
										playPauseBtnLayout.SetOnClickListener (fragment);
										playPauseBtnLayout.SetOnLongClickListener (fragment);
										downloadLayout.Visibility = ViewStates.Visible;
									}
								} else {
									playPauseBtn.Visibility = ViewStates.Gone;
									downloadLayout.Visibility = ViewStates.Gone;
									playPauseBtnLayout.SetOnClickListener (null);
									playPauseBtnLayout.SetOnLongClickListener (null);
								}

								var fileSizeTextView = view.FindViewById<TextView> (Resource.Id.ImgFileSizeTextView);
								var fileFileSizeTextView = view.FindViewById<TextView> (Resource.Id.AudioFileSizeTextView);
								fileSizeTextView.Text = post.FileSizeText;
								fileFileSizeTextView.Text = post.FileSizeText;
								// The size label for the audio file is hidden for sent posts and
								// for completed transfers, and shown for incoming posts that are
								// still pending.
								if (post.Direction == PostDirection.Sent || (post.State == Global.PostState.SEND_SUCCESS)) {
									fileFileSizeTextView.Visibility = ViewStates.Gone;
								} else {
									fileFileSizeTextView.Visibility = ViewStates.Visible;
								}
								var audioDownloadLayout = view.FindViewById<LinearLayout> (Resource.Id.ImgDownloadLayout);
								var audioProgressBar = view.FindViewById<ProgressBar> (Resource.Id.AudioDownloadProgressBar);
								var audioDownloadBtn = view.FindViewById<ImageButton> (Resource.Id.AudioDownloadBtn);

								// Same state ladder as for images, including the ordering rules,
								// applied to the audio progress bar and download button.
								if (post.State == -5 || post.State == Global.PostState.DOWNLOAD_QUEUED || post.State == Global.PostState.SEND_QUEUED) {
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Visible;
									audioProgressBar.Visibility = ViewStates.Gone;
									audioDownloadLayout.Visibility = ViewStates.Gone;
									audioDownloadLayout.SetOnClickListener (null);
									audioDownloadBtn.Visibility = ViewStates.Visible;
									audioDownloadBtn.Tag = adapterDataPosition.ToString ();
									audioDownloadBtn.SetOnClickListener (fragment);
								} else if (post.State >= 0) {		//when a file upload or download is in progress
									audioProgressBar.Visibility = ViewStates.Visible;
									audioProgressBar.Progress = post.State;
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
									audioDownloadLayout.Visibility = ViewStates.Gone;
									audioDownloadLayout.SetOnClickListener (null);
									audioDownloadBtn.Visibility = ViewStates.Visible;
									audioDownloadBtn.Tag = adapterDataPosition.ToString ();
									audioDownloadBtn.SetOnClickListener (fragment);
								} else if (post.State == Global.PostState.SEND_SUCCESS) {		//when a file upload or download is complete
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
									audioProgressBar.Visibility = ViewStates.Gone;
									audioDownloadLayout.Visibility = ViewStates.Gone;
									audioDownloadLayout.SetOnClickListener (null);
									audioDownloadBtn.Visibility = ViewStates.Gone;
									audioDownloadBtn.SetOnClickListener (null);
								} else if (post.State == Global.PostState.DOWNLOAD_RETRY) {
									audioDownloadLayout.Visibility = ViewStates.Visible;
									audioDownloadLayout.Tag = adapterDataPosition.ToString ();
									view.FindViewById<ImageView> (Resource.Id.ImgDownloadIcon).SetImageResource (Resource.Drawable.download_icon);
									audioDownloadLayout.SetOnClickListener (fragment);
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
									audioProgressBar.Visibility = ViewStates.Gone;
									audioDownloadBtn.Visibility = ViewStates.Gone;
									audioDownloadBtn.SetOnClickListener (null);
								} else if (post.State == Global.PostState.SEND_FAIL) {
									audioDownloadLayout.Visibility = ViewStates.Gone;
									audioDownloadLayout.SetOnClickListener (null);
									audioProgressBar.Visibility = ViewStates.Gone;
									audioDownloadBtn.Visibility = ViewStates.Gone;
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
								}
							} else {		//when audio file message
								// Untimed audio is shown as a file entry. Its name comes from
								// ResName and its extension from FileExtension.
								if (!string.IsNullOrEmpty (post.ResName)) {
									var fileNameTextView = view.FindViewById<TextView> (Resource.Id.AudioFileNameTextView);
									fileNameTextView.Text = post.ResName;
								}
								var audioFileBtn = view.FindViewById<ImageView> (Resource.Id.AudioFileBtn);
								var audioLayout = view.FindViewById<LinearLayout> (Resource.Id.AudioFileLayout);
								// SEND_FAIL shows pause3, and SEND_SUCCESS or a sent post with a
								// ResName shows the music_file icon. Both make the whole file
								// layout clickable. Any other state hides the icon and removes the
								// listeners.
								if (post.State == Global.PostState.SEND_FAIL) {
									audioFileBtn.SetImageResource (Resource.Drawable.pause3);
									audioFileBtn.Visibility = ViewStates.Visible;
									audioLayout.Tag = adapterDataPosition.ToString ();
									audioLayout.SetOnClickListener (fragment);
									audioLayout.SetOnLongClickListener (fragment);
								} else if (post.State == Global.PostState.SEND_SUCCESS || post.Direction == PostDirection.Sent) {
									if (!string.IsNullOrEmpty (post.ResName)) {
										audioFileBtn.SetImageResource (Resource.Drawable.music_file);
										audioFileBtn.Visibility = ViewStates.Visible;
										audioLayout.Tag = adapterDataPosition.ToString ();
										audioLayout.SetOnClickListener (fragment);
										audioLayout.SetOnLongClickListener (fragment);
									}
								} else {
									audioFileBtn.Visibility = ViewStates.Gone;
									audioLayout.SetOnClickListener (null);
									audioLayout.SetOnLongClickListener (null);
								}
								var fileExtTextView = view.FindViewById<TextView> (Resource.Id.AudioFileExtTextView);
								fileExtTextView.Text = post.FileExtension;
								var fileDownloadLayout = view.FindViewById<LinearLayout> (Resource.Id.ImgDownloadLayout);
								var fileProgressBar = view.FindViewById<ProgressBar> (Resource.Id.ImgDownloadProgressBar);
								var fileFileSizeTextView = view.FindViewById<TextView> (Resource.Id.ImgFileSizeTextView);
								var fileDownloadBtn = view.FindViewById<ImageButton> (Resource.Id.AudioDownloadBtn);

								fileFileSizeTextView.Text = post.FileSizeText;
								// Same state ladder again, this time driving
								// ImgDownloadProgressBar and the file-size label for the
								// file-style row.
								if (post.State == -5 || post.State == Global.PostState.DOWNLOAD_QUEUED || post.State == Global.PostState.SEND_QUEUED) {
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Visible;
									fileProgressBar.Visibility = ViewStates.Gone;
									fileDownloadLayout.Visibility = ViewStates.Gone;
									fileDownloadLayout.SetOnClickListener (null);
									fileFileSizeTextView.Visibility = ViewStates.Visible;
									fileDownloadBtn.Visibility = ViewStates.Visible;
									fileDownloadBtn.Tag = adapterDataPosition.ToString ();
									fileDownloadBtn.SetOnClickListener (fragment);
								} else if (post.State >= 0) {		//when a file upload or download is in progress
									fileProgressBar.Visibility = ViewStates.Visible;
									fileProgressBar.Progress = post.State;
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
									fileDownloadLayout.Visibility = ViewStates.Gone;
									fileDownloadLayout.SetOnClickListener (null);
									fileFileSizeTextView.Visibility = ViewStates.Visible;
									fileDownloadBtn.Visibility = ViewStates.Visible;
									fileDownloadBtn.Tag = adapterDataPosition.ToString ();
									fileDownloadBtn.SetOnClickListener (fragment);
								} else if (post.State == Global.PostState.SEND_SUCCESS) {		//when a file upload or download is complete
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
									fileProgressBar.Visibility = ViewStates.Gone;
									fileDownloadLayout.Visibility = ViewStates.Gone;
									fileDownloadLayout.SetOnClickListener (null);
									fileFileSizeTextView.Visibility = ViewStates.Gone;
									fileDownloadBtn.Visibility = ViewStates.Gone;
									fileDownloadBtn.SetOnClickListener (null);
								} else if (post.State == Global.PostState.DOWNLOAD_RETRY) {
									fileDownloadLayout.Visibility = ViewStates.Visible;
									fileDownloadLayout.Tag = adapterDataPosition.ToString ();
									view.FindViewById<ImageView> (Resource.Id.ImgDownloadIcon).SetImageResource (Resource.Drawable.download_icon);
									fileDownloadLayout.SetOnClickListener (fragment);
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
									fileProgressBar.Visibility = ViewStates.Gone;
									fileFileSizeTextView.Visibility = ViewStates.Visible;
									fileDownloadBtn.Visibility = ViewStates.Gone;
									fileDownloadBtn.SetOnClickListener (null);
								} else if (post.State == Global.PostState.SEND_FAIL) {
									fileDownloadLayout.Visibility = ViewStates.Gone;
									fileDownloadLayout.SetOnClickListener (null);
									fileProgressBar.Visibility = ViewStates.Gone;
									fileFileSizeTextView.Visibility = ViewStates.Visible;
									fileDownloadBtn.Visibility = ViewStates.Gone;
									view.FindViewById<ProgressBar> (Resource.Id.UploadCompleteDummy).Visibility = ViewStates.Gone;
                                }
							}
							// The caption is shared by both audio layouts and is hidden when Txt
							// is empty.
							var audioTextView = view.FindViewById<TextView> (Resource.Id.ImgTextView);
							if (string.IsNullOrEmpty (post.Txt)) {
								audioTextView.Visibility = ViewStates.Gone;
							} else {
								audioTextView.Text = post.Txt;
								audioTextView.Visibility = ViewStates.Visible;
							}
							break;
					}
					// A post at SEND_SUCCESS gets its timestamp refreshed here as well, so calling
					// this public method alone after a send completes also updates the time.
					if (post.State == Global.PostState.SEND_SUCCESS) {
						ResetDateTimeStamp (view, adapterDataPosition);
					}
					// ViewDirTextViewTxt is a different view from the ViewDirTextView that
					// ResetContent hides, and it is shown only for posts whose Visibility is
					// Visible.
					if (post.Visibility == Visibility.Visible) {
						var viewDirTextView = view.FindViewById<TextView> (Resource.Id.ViewDirTextViewTxt);
						viewDirTextView.Visibility = ViewStates.Visible;
					} else {
						var viewDirTextView = view.FindViewById<TextView> (Resource.Id.ViewDirTextViewTxt);
						viewDirTextView.Visibility = ViewStates.Gone;
					}
				}
			} catch (Exception ex) {
			}
		}
	}
}
