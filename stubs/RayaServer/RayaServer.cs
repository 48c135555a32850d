// Stand-in for the product's site API (https://www.panel-site.example), which can't be had here.
// Serves, on 127.0.0.1, what the plug-in calls: the update check, the device-code sign-in (approved
// on the second poll, standing in for the user approving it on the site), logout, and the panel's
// /api/ calls, which hand back the request's own image in place of a model's result.
// Start: dotnet run --project stubs/RayaServer -- [port, default 5080] [latest version, default 1.0.7]
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace TalmeNex.Raya.Stubs
{
    /// <summary>
    /// The stand-in site: an HttpListener on 127.0.0.1 answering the plug-in's calls.
    /// </summary>
    public sealed class RayaServer : IDisposable
    {
        private sealed class DeviceCode
        {
            public DateTime ExpiresAt;
            public int Polls;
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _latestVersion;
        private readonly ConcurrentDictionary<string, DeviceCode> _codes = new ConcurrentDictionary<string, DeviceCode>();
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();

        public string BaseUrl { get; }

        public RayaServer(int port, string latestVersion)
        {
            _latestVersion = latestVersion;
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _ = Task.Run(AcceptAsync);
        }

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using (var server = new RayaServer(port, args.Length > 1 ? args[1] : "1.0.7"))
            {
                Console.WriteLine("Raya stand-in site on " + server.BaseUrl + " (set RAYA_BASE_URL to it); Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Answer(ctx));
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            int status;
            object body;
            try
            {
                string text;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
                (status, body) = Route(ctx.Request.Url.AbsolutePath, ctx.Request.Headers["Authorization"], string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text));
            }
            catch (Exception ex)
            {
                (status, body) = (400, Error(ex.Message));
            }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private (int, object) Route(string path, string authorization, JsonNode request)
        {
            switch (path)
            {
                case "/api/plugin/latest":
                    return (200, new
                    {
                        version = _latestVersion,
                        downloadUrl = BaseUrl + "/download/raya-3ds-max-" + _latestVersion + ".zip",
                        releaseNotes = "Raya " + _latestVersion
                    });

                case "/api/auth/device/code":
                    var deviceCode = Guid.NewGuid().ToString("N");
                    _codes[deviceCode] = new DeviceCode { ExpiresAt = DateTime.UtcNow.AddMinutes(10) };
                    return (200, new
                    {
                        deviceCode,
                        userCode = deviceCode.Substring(0, 8).ToUpperInvariant(),
                        verificationUrl = BaseUrl + "/device?code=" + deviceCode.Substring(0, 8).ToUpperInvariant(),
                        interval = 1,
                        expiresIn = 600
                    });

                case "/api/auth/device/token":
                    var asked = (string)request?["deviceCode"];
                    if (asked == null || !_codes.TryGetValue(asked, out var code)) { return (400, Error("invalid_grant")); }
                    if (DateTime.UtcNow > code.ExpiresAt) { _codes.TryRemove(asked, out _); return (400, Error("expired_token")); }
                    if (Interlocked.Increment(ref code.Polls) == 1) { return (400, Error("authorization_pending")); }
                    _codes.TryRemove(asked, out _);
                    var token = Guid.NewGuid().ToString("N");
                    _tokens[token] = true;
                    return (200, new { token });
            }

            var bearer = authorization != null && authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7) : null;
            if (bearer == null || !_tokens.ContainsKey(bearer)) { return (401, Error("Unauthorized")); }
            switch (path)
            {
                case "/api/auth/logout":
                    _tokens.TryRemove(bearer, out _);
                    return (200, new { });

                case "/api/generate":
                case "/api/edit":
                case "/api/upscale":
                    var image = (string)request?["_imageData"];
                    if (string.IsNullOrEmpty(image)) { return (400, Error("The request has no image (_imageData).")); }
                    return (200, new { image = new { data = image, mimeType = "image/png" } });

                case "/api/video":
                    var generationId = Guid.NewGuid().ToString();
                    return (200, new { videoUrl = BaseUrl + "/videos/" + generationId + ".mp4", generationId });

                default:
                    return (404, Error("Not found: " + path));
            }
        }

        private static object Error(string message)
        {
            return new { error = message };
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
