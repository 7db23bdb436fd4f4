/*
 * Sends one HTTP request to the server and keeps the reply. Each subclass sets its URL suffix and
 * method in its constructor, gives a JSON body through GetBody and can take over reading the
 * response through ReadResult. Execute sends the request through one shared static HttpClient and
 * blocks until it finishes. It stores the body text and status, turns any exception into
 * ResultCode 0, and then reports the concrete class name and code to the callback.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Org.Json;
using PxtDroidCore;

namespace AppLib
{
  /// <summary>One call to the school's server: JSON in, JSON out, the HTTP status in ResultCode (0 when unreachable).</summary>
  public class ApiCall
  {
    /// <summary>
    /// One client for every call, so all instances share its connection pool; per-request settings
    /// go on the HttpRequestMessage, never on this object.
    /// </summary>
    protected static readonly HttpClient Client = new HttpClient();

    protected string Url;
    protected HttpMethod Method = HttpMethod.Get;
    public int ResultCode { get; protected set; }
    public string Result { get; protected set; }
    /// <summary>
    /// Linked into the timeout source in Execute, so cancelling this token from outside aborts both
    /// the send and the body read.
    /// </summary>
    public CancellationToken Token;

    public ApiCall(string url)
    {
      Url = url;
    }

    /// <summary>
    /// A null body means the request carries no content, as in the base class's plain GET.
    /// </summary>
    protected virtual JSONObject GetBody()
    {
      return null;
    }

    /// <summary>
    /// Reads the whole body as text, blocking on the task; DownloadFile replaces this to stream to
    /// disk instead.
    /// </summary>
    protected virtual string ReadResult(HttpResponseMessage response, CancellationToken token)
    {
      return response.Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// Result keeps its earlier value when an exception occurs, because only ResultCode is reset.
    /// For example, a 404 gives ResultCode 404 with the error body in Result, and a timeout gives
    /// 0.
    /// </summary>
    public void Execute(ApiCallback callback, bool synchronous, int timeoutSeconds)
    {
      try
      {
        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(Token))
        using (var request = new HttpRequestMessage(Method, Url))
        {
          // The timeout covers the body read as well, since ReadResult gets cts.Token;
          // DownloadFile callers pass 600 seconds for exactly that reason.
          cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
          var body = GetBody();
          if (body != null)
            request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
          // ResponseHeadersRead returns as soon as the headers arrive, which lets ReadResult
          // stream a large body instead of buffering it.
          using (var response = Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).Result)
          {
            // Result is set before ResultCode, so if ReadResult throws, the code ends as 0 even
            // though a status had arrived.
            Result = ReadResult(response, cts.Token);
            ResultCode = (int)response.StatusCode;
          }
        }
      }
      catch (Exception)
      {
        // Any exception gives 0, whether from a timeout, a cancellation, no network, or a failure
        // inside GetBody or ReadResult.
        ResultCode = 0;
      }
      if (callback != null)
        callback(GetType().Name, ResultCode);
    }
  }

  public class RegisterGcmToken : ApiCall
  {
    public class Input
    {
      public string mobileNo { get; set; }
      public string key { get; set; }
      public string deviceId { get; set; }
    }

    public Input In { get; private set; }
    string instCode;
    int version;

    /// <summary>
    /// apiUrl is joined without a separator, so it must end in '/', as in ".../api/" +
    /// "RegisterGcmToken". The caller fills In before calling Execute.
    /// </summary>
    public RegisterGcmToken(string apiUrl, int version, string instCode) : base(apiUrl + "RegisterGcmToken")
    {
      Method = HttpMethod.Post;
      In = new Input();
      this.version = version;
      this.instCode = instCode;
    }

    protected override JSONObject GetBody()
    {
      return new JSONObject().Put("mobileNo", In.mobileNo).Put("key", In.key).Put("deviceId", In.deviceId)
        .Put("instCode", instCode).Put("version", version);
    }
  }

  public class DownloadFile : ApiCall
  {
    string file;
    Action<int> progress;

    public DownloadFile(string apiUrl, string key, string file, Action<int> progress) : base(apiUrl + "Files/" + key)
    {
      this.file = file;
      this.progress = progress;
    }

    /// <summary>
    /// A non-success status returns null and creates no file; otherwise the file path comes back as
    /// Result.
    /// </summary>
    protected override string ReadResult(HttpResponseMessage response, CancellationToken token)
    {
      if (!response.IsSuccessStatusCode)
        return null;
      // Without a Content-Length, length stays 0 and progress is never reported.
      long length = 0, done = 0;
      if (response.Content.Headers.ContentLength != null)
        length = response.Content.Headers.ContentLength.Value;
      // percent starts at -1 so the first chunk always reports.
      int n, percent = -1;
      var buffer = new byte[65536];
      using (var input = response.Content.ReadAsStream(token))
      using (var output = File.Create(file))
        while ((n = input.ReadAsync(buffer, 0, buffer.Length, token).Result) > 0)
        {
          output.Write(buffer, 0, n);
          done += n;
          // Reports only when the whole percent changes. With length 200000, the first 65536-byte
          // chunk gives 32, so progress(32) is called.
          if (length > 0 && done * 100 / length != percent)
            progress(percent = (int)(done * 100 / length));
        }
      // On cancellation or a read error the exception leaves before this line, and the partly
      // written file stays on disk for the caller to delete.
      return file;
    }
  }

  public class SendPost : ApiCall
  {
    Post post;
    string file;

    public SendPost(string apiUrl, Post post, string file) : base(apiUrl + "Posts")
    {
      Method = HttpMethod.Post;
      this.post = post;
      this.file = file;
    }

    protected override JSONObject GetBody()
    {
      // The whole file is read into memory and Base64-encoded, which grows it by about a third.
      // The read runs inside Execute's try, so a missing file yields ResultCode 0. Without a file,
      // "file" is sent as an empty string.
      return new JSONObject().Put("type", post.Type).Put("txt", post.Txt).Put("resName", post.ResName)
        .Put("file", file == null ? "" : Convert.ToBase64String(File.ReadAllBytes(file)));
    }
  }
}
