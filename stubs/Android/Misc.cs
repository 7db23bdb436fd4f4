// Stand-in for the Android host (Mono.Android, Play Services, org.json): bitmaps on SkiaSharp,
// a media player that is a clock without sound, audio volume, network state, clipboard and JSON.
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        /// <summary>
        /// White holds no colour value in this stub; in Android it is opaque white.
        /// </summary>
        public static Color White { get { return new Color(); } }
    }

    public class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public float Left, Top, Right, Bottom;
        public float Width() { return Right - Left; }
        public float Height() { return Bottom - Top; }
    }

    public class Matrix : Java.Lang.Object
    {
        public float Degrees;
        public bool PostRotate(float degrees) { Degrees += degrees; return true; }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum CompressFormat { Jpeg, Png }
        internal SKBitmap Sk;
        internal Bitmap(SKBitmap sk) { Sk = sk; }
        public int Width { get { return Sk.Width; } }
        public int Height { get { return Sk.Height; } }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            return Sk.Encode(stream, format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            // The filter argument is ignored and sampling is always linear; Android filters only
            // when filter is true.
            return new Bitmap(src.Sk.Resize(new SKImageInfo(dstWidth, dstHeight), new SKSamplingOptions(SKFilterMode.Linear)));
        }

        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            // The rotation is rounded to a quarter turn, so 100 degrees draws as 90; Android's
            // matrix applies any angle.
            var quarter = ((int)Math.Round(m.Degrees / 90) % 4 + 4) % 4;
            var result = quarter % 2 == 1 ? new SKBitmap(height, width) : new SKBitmap(width, height);
            using (var canvas = new SKCanvas(result))
            {
                canvas.Translate(result.Width / 2f, result.Height / 2f);
                canvas.RotateDegrees(quarter * 90);
                using (var image = SKImage.FromBitmap(source.Sk))
                    canvas.DrawImage(image, -x - width / 2f, -y - height / 2f, new SKSamplingOptions(SKFilterMode.Linear));
            }
            return new Bitmap(result);
        }

        public override void Dispose() { Sk.Dispose(); }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeFile(string pathName)
        {
            var sk = File.Exists(pathName) ? SKBitmap.Decode(pathName) : null;
            return sk == null ? null : new Bitmap(sk);
        }

        public static Task<Bitmap> DecodeFileAsync(string pathName) { return Task.Run(() => DecodeFile(pathName)); }

        public static Bitmap DecodeStream(Stream stream)
        {
            var sk = SKBitmap.Decode(stream);
            return sk == null ? null : new Bitmap(sk);
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object { }
}

namespace Android.Media
{
    public enum Stream { Music = 3 }

    /// <summary>A player that keeps time while it plays; it makes no sound.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        int position;
        DateTime started;
        public bool Looping { get; set; }
        public bool IsPlaying { get; private set; }
        /// <summary>
        /// Completion is never raised here and Looping has no effect, so the position keeps growing
        /// past the file's length; Android raises completion at the end of a non-looping source.
        /// </summary>
        public event EventHandler Completion;

        public int CurrentPosition { get { return IsPlaying ? position + (int)(DateTime.Now - started).TotalMilliseconds : position; } }
        public void SetDataSource(string path) { if (!File.Exists(path)) throw new IOException(path); }
        public void Prepare() { }
        public void SetVolume(float left, float right) { }
        public void SeekTo(int msec) { position = msec; started = DateTime.Now; }
        public void Start() { started = DateTime.Now; IsPlaying = true; }
        public void Stop() { position = CurrentPosition; IsPlaying = false; }
        public void Release() { IsPlaying = false; }
    }

    public class AudioManager : Java.Lang.Object
    {
        /// <summary>
        /// The stream type is ignored and one shared volume comes back; Android keeps a volume per
        /// stream.
        /// </summary>
        public int GetStreamVolume(Stream streamType) { return Host.Volume; }
    }

    public static class MediaScannerConnection
    {
        public static void ScanFile(Context context, string[] paths, string[] mimeTypes, IOnScanCompletedListener callback)
        {
            // Each path is reported at once, on the calling thread, with a file URI; Android scans
            // asynchronously and reports a content URI.
            foreach (var p in paths) callback?.OnScanCompleted(p, Android.Net.Uri.Parse("file://" + p));
        }

        public interface IOnScanCompletedListener { void OnScanCompleted(string path, Android.Net.Uri uri); }
    }
}

namespace Android.Net
{
    public enum ConnectivityType { Wifi = 1 }

    public class Uri : Java.Lang.Object
    {
        readonly string value;
        Uri(string value) { this.value = value; }
        public static Uri Parse(string uriString) { return new Uri(uriString); }
        public override string ToString() { return value; }
        public string Path { get { return new System.Uri(value).LocalPath; } }
        public string LastPathSegment { get { return System.IO.Path.GetFileName(Path); } }
    }

    public class NetworkInfo : Java.Lang.Object
    {
        /// <summary>
        /// Any network that exists here is connected Wi-Fi.
        /// </summary>
        public bool IsConnected { get { return true; } }
        public ConnectivityType Type { get { return ConnectivityType.Wifi; } }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo { get { return Host.Online ? new NetworkInfo() : null; } }
    }
}

namespace Android.Text
{
    public class ClipboardManager : Java.Lang.Object
    {
        public string Text { get { return Host.Clipboard; } set { lock (Host.Lock) Host.Clipboard = value; } }
    }
}

namespace Android.Gms.Common
{
    public static class ConnectionResult { public const int Success = 0; }

    public class GoogleApiAvailability : Java.Lang.Object
    {
        public static GoogleApiAvailability Instance { get; } = new GoogleApiAvailability();
        public int IsGooglePlayServicesAvailable(Context context) { return ConnectionResult.Success; }
    }
}

namespace Android.Gms.Gcm
{
    public static class GoogleCloudMessaging { public const string InstanceIdScope = "GCM"; }
}

namespace Android.Gms.Iid
{
    /// <summary>The device's token for a sender: the same for one app on one device.</summary>
    public class InstanceID : Java.Lang.Object
    {
        public static InstanceID GetInstance(Context context) { return new InstanceID(); }

        public string GetToken(string authorizedEntity, string scope, Android.OS.Bundle extras)
        {
            // The token is built locally from its arguments; the real call contacts Google's
            // servers and can throw IOException.
            return scope + ":" + authorizedEntity + ":" + Host.PackageName;
        }
    }
}

namespace Org.Json
{
    public class JSONException : Exception { public JSONException(string message) : base(message) { } }

    public class JSONObject : Java.Lang.Object
    {
        internal JsonObject Node;
        public JSONObject() { Node = new JsonObject(); }
        public JSONObject(string json) { Node = JsonNode.Parse(json) as JsonObject ?? throw new JSONException(json); }
        internal JSONObject(JsonObject node) { Node = node; }

        public JSONObject Put(string name, string value) { Node[name] = value; return this; }
        public JSONObject Put(string name, int value) { Node[name] = value; return this; }
        public string GetString(string name) { return Node[name] is JsonValue v ? v.ToString() : throw new JSONException(name); }
        public string OptString(string name, string fallback = "") { return Node[name] is JsonValue v ? v.ToString() : fallback; }
        /// <summary>
        /// A value that is not a number throws FormatException here; org.json throws JSONException.
        /// </summary>
        public int GetInt(string name) { return int.Parse(GetString(name)); }
        public int OptInt(string name) { return int.TryParse(OptString(name), out var i) ? i : 0; }
        public override string ToString() { return Node.ToJsonString(); }
    }

    public class JSONArray : Java.Lang.Object
    {
        readonly JsonArray node;
        public JSONArray(string json) { node = JsonNode.Parse(json) as JsonArray ?? throw new JSONException(json); }
        public int Length() { return node.Count; }
        public JSONObject GetJSONObject(int index) { return new JSONObject((JsonObject)node[index]); }
    }
}
