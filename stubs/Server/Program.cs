// Replaces the school's message server: a stand-in for the real one, which cannot be had here.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Server
{
    public static class Program
    {
        private static readonly object Gate = new object();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    Task.Run(() => Handle(context, folder));
                }
            });
            return listener;
        }

        private static void Handle(HttpListenerContext context, string folder)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string route = request.HttpMethod + " " + request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                if (route == "GET /api/posts")
                {
                    int after = Int(request.QueryString["after"]);
                    var posts = ReadArray(Path.Combine(folder, "posts.json"))
                        .OfType<JsonObject>()
                        .Where(p => Int(p["key"]) > after)
                        .OrderBy(p => Int(p["key"]))
                        .Select(p => p.DeepClone())
                        .ToArray();
                    Send(response, 200, new JsonArray(posts));
                }
                else if (route.StartsWith("GET /api/files/"))
                {
                    string file = Path.Combine(folder, Int(route.Substring("GET /api/files/".Length)).ToString());
                    if (!File.Exists(file))
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    byte[] bytes = File.ReadAllBytes(file);
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = bytes.Length;
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else if (route == "POST /api/registergcmtoken")
                {
                    var body = ReadBody(request);
                    if (body == null || new[] { "mobileNo", "key", "deviceId" }.Any(n => string.IsNullOrEmpty(Str(body[n]))))
                    {
                        response.StatusCode = 400;
                        return;
                    }
                    lock (Gate)
                    {
                        string file = Path.Combine(folder, "tokens.json");
                        var tokens = ReadArray(file);
                        tokens.Add(body);
                        File.WriteAllText(file, tokens.ToJsonString());
                    }
                    Send(response, 200, new JsonObject());
                }
                else if (route == "POST /api/posts")
                {
                    var body = ReadBody(request);
                    if (body == null)
                    {
                        response.StatusCode = 400;
                        return;
                    }
                    byte[] bytes = Convert.FromBase64String(Str(body["file"]) ?? "");
                    string postedAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                    int key;
                    lock (Gate)
                    {
                        string file = Path.Combine(folder, "posts.json");
                        var posts = ReadArray(file);
                        key = posts.Select(p => Int(p?["key"])).DefaultIfEmpty(0).Max() + 1;
                        if (bytes.Length > 0)
                        {
                            File.WriteAllBytes(Path.Combine(folder, key.ToString()), bytes);
                        }
                        posts.Add(new JsonObject
                        {
                            ["key"] = key,
                            ["type"] = Int(body["type"]),
                            ["txt"] = Str(body["txt"]),
                            ["postedAt"] = postedAt,
                            ["postedBy"] = Str(body["postedBy"]),
                            ["postedByUser"] = Str(body["postedByUser"]),
                            ["resName"] = Str(body["resName"]),
                            ["fileSize"] = bytes.Length,
                            ["audioDurationInMs"] = Int(body["audioDurationInMs"])
                        });
                        File.WriteAllText(file, posts.ToJsonString());
                    }
                    Send(response, 200, new JsonObject { ["key"] = key, ["postedAt"] = postedAt });
                }
                else
                {
                    response.StatusCode = 404;
                }
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private static string Str(JsonNode node)
        {
            return node?.ToString();
        }

        private static int Int(object value)
        {
            int.TryParse(value?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result);
            return result;
        }

        private static JsonArray ReadArray(string file)
        {
            lock (Gate)
            {
                return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsArray() : new JsonArray();
            }
        }

        private static JsonObject ReadBody(HttpListenerRequest request)
        {
            try
            {
                return JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static void Send(HttpListenerResponse response, int status, JsonNode json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
