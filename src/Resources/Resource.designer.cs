[assembly: global::Android.Runtime.ResourceDesignerAttribute("institute.Resource", IsApplication=true)]
namespace institute
{
  public partial class Resource
  {
    public partial class Animation
    {
      public const int abc_fade_in = 0x7f010000;
    }
    public partial class Color
    {
      public const int msgRefreshColor_1 = 0x7f020000;
      public const int msgRefreshColor_2 = 0x7f020001;
      public const int msgRefreshColor_3 = 0x7f020002;
      public const int msgRefreshColor_4 = 0x7f020003;
    }
    public partial class Drawable
    {
      public const int back_state = 0x7f030000;
      public const int download_icon = 0x7f030001;
      public const int edit_box_photo = 0x7f030002;
      public const int music_file = 0x7f030003;
      public const int notification_template_icon_bg = 0x7f030004;
      public const int pause3 = 0x7f030005;
      public const int picture_not_found = 0x7f030006;
      public const int play_pause_btn_back_state = 0x7f030007;
      public const int post_border = 0x7f030008;
      public const int post_border_grey = 0x7f030009;
      public const int selection_back_state = 0x7f03000a;
      public const int selection_back_state2 = 0x7f03000b;
      public const int voice_play = 0x7f03000c;
      public const int voice_stop = 0x7f03000d;
    }
    public partial class Id
    {
      public const int ActionBar = 0x7f040000;
      public const int ActionOpen = 0x7f040001;
      public const int ActionRotateAntiCW = 0x7f040002;
      public const int ActionRotateCW = 0x7f040003;
      public const int ActionShare = 0x7f040004;
      public const int AudioDownloadBtn = 0x7f040005;
      public const int AudioDownloadLayout = 0x7f040006;
      public const int AudioDownloadProgressBar = 0x7f040007;
      public const int AudioDurationdTextView = 0x7f040008;
      public const int AudioFileBtn = 0x7f040009;
      public const int AudioFileExtTextView = 0x7f04000a;
      public const int AudioFileLayout = 0x7f04000b;
      public const int AudioFileNameTextView = 0x7f04000c;
      public const int AudioFileSizeTextView = 0x7f04000d;
      public const int AudioPlayPauseBtn = 0x7f04000e;
      public const int AudioPlayPauseBtnLayout = 0x7f04000f;
      public const int ImgDownloadBtn = 0x7f040010;
      public const int ImgDownloadIcon = 0x7f040011;
      public const int ImgDownloadLayout = 0x7f040012;
      public const int ImgDownloadProgressBar = 0x7f040013;
      public const int ImgFileSizeTextView = 0x7f040014;
      public const int ImgIV = 0x7f040015;
      public const int ImgTextView = 0x7f040016;
      public const int PhotoPager = 0x7f040017;
      public const int SeekBar = 0x7f040018;
      public const int TimeStampTextView = 0x7f040019;
      public const int TitleProgress = 0x7f04001a;
      public const int TitleText = 0x7f04001b;
      public const int TxtSurveyBtn = 0x7f04001c;
      public const int TxtTextView = 0x7f04001d;
      public const int UploadCompleteDummy = 0x7f04001e;
      public const int ViewDirTextView = 0x7f04001f;
      public const int ViewDirTextViewTxt = 0x7f040020;
      public const int WebView = 0x7f040021;
      public const int action_share = 0x7f040022;
      public const int appbarlayout_home = 0x7f040023;
      public const int bottom_navigation = 0x7f040024;
      public const int btnCancel = 0x7f040025;
      public const int btnSend = 0x7f040026;
      public const int content_area = 0x7f040027;
      public const int content_area1 = 0x7f040028;
      public const int content_container = 0x7f040029;
      public const int copy_text_message = 0x7f04002a;
      public const int delete_message = 0x7f04002b;
      public const int etMessage = 0x7f04002c;
      public const int imgView = 0x7f04002d;
      public const int img_layout = 0x7f04002e;
      public const int ivAudioBtn = 0x7f04002f;
      public const int ivPhoto = 0x7f040030;
      public const int listView = 0x7f040031;
      public const int llMain = 0x7f040032;
      public const int llStartup = 0x7f040033;
      public const int menu_file_message = 0x7f040034;
      public const int menu_message_delete = 0x7f040035;
      public const int menu_message_refresh = 0x7f040036;
      public const int menu_messages = 0x7f040037;
      public const int menu_new_message = 0x7f040038;
      public const int menu_photo_message = 0x7f040039;
      public const int menu_studentzone = 0x7f04003a;
      public const int menu_theschool = 0x7f04003b;
      public const int messagenotificationbadge = 0x7f04003c;
      public const int miOpen = 0x7f04003d;
      public const int miRotateLeft = 0x7f04003e;
      public const int miRotateRight = 0x7f04003f;
      public const int miShare = 0x7f040040;
      public const int pbPost = 0x7f040041;
      public const int progBarImgView = 0x7f040042;
      public const int rlItem = 0x7f040043;
      public const int show_older_posts = 0x7f040044;
      public const int srLayout = 0x7f040045;
      public const int toolbar = 0x7f040046;
      public const int tvContent = 0x7f040047;
      public const int tvFileName = 0x7f040048;
      public const int tvNoPost = 0x7f040049;
      public const int tvSubject = 0x7f04004a;
      public const int tvTitle = 0x7f04004b;
      public const int view_divider_layout = 0x7f04004c;
      public const int vpPager = 0x7f04004d;
    }
    public partial class Layout
    {
      public const int ActionBar = 0x7f050000;
      public const int DocViewer = 0x7f050001;
      public const int GalleryViewer = 0x7f050002;
      public const int MainHome = 0x7f050003;
      public const int MessageFragment = 0x7f050004;
      public const int NotitificationLayout = 0x7f050005;
      public const int audio_file_message_row = 0x7f050006;
      public const int audio_message_row = 0x7f050007;
      public const int image_message_row = 0x7f050008;
      public const int message_compose = 0x7f050009;
      public const int photoviewer = 0x7f05000a;
      public const int photoviewerfragment = 0x7f05000b;
      public const int show_more_row = 0x7f05000c;
      public const int text_message_row = 0x7f05000d;
    }
    public partial class Menu
    {
      public const int MediaActivityOptions = 0x7f060000;
      public const int bottom_navigation_menu = 0x7f060001;
      public const int main_menu = 0x7f060002;
      public const int menu_in_action_mode = 0x7f060003;
      public const int photoviewermenu = 0x7f060004;
    }
    public partial class String
    {
      public const int app_name = 0x7f070000;
      public const int cancel = 0x7f070001;
      public const int gallery_photo_message_hint = 0x7f070002;
      public const int message_hint = 0x7f070003;
      public const int no_messages = 0x7f070004;
      public const int send = 0x7f070005;
      public const int show_older_messages = 0x7f070006;
    }
    public partial class Style
    {
      public const int AlertDialogTheme = 0x7f080000;
      public const int AppTheme = 0x7f080001;
      public const int AppTheme_NoActionBar = 0x7f080002;
      public const int Theme_CustomDialog = 0x7f080003;
    }
    public partial class Xml
    {
      public const int file_paths = 0x7f090000;
    }
  }
}
