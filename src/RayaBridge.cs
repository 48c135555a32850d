/*
 * Connects an embedded WebView2 panel to the host app through a two-way message bridge.
 * AttachAsync injects a script that defines window.sketchup, whose methods post {type, payload}
 * messages. OnWebMessage checks the sender's origin, parses each message and routes it by type to
 * handlers. Handlers answer by running global JS functions through Exec, with arguments encoded by
 * JsEnc. API results are cached so later preview and open-video messages can reuse them. Dispose
 * cancels the shared lifetime token, which quietly ends any in-flight requests.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalmeNex.Raya.Core;
using TalmeNex.Raya.Core.Api;
using TalmeNex.Raya.Core.Auth;
using Microsoft.Web.WebView2.Core;

namespace TalmeNex.Raya.Max
{
    /// <summary>
    /// JS ↔ C# bridge between the embedded WebView2 panel and this app.
    /// The panel switches on `type`; payload is a JsonElement.
    /// </summary>
    internal sealed class RayaBridge : IDisposable
    {
        // Covers fire-and-forget bridge tasks that have outlived their dialog.
        // Cancelled in Dispose; the cancel is swallowed where requests are made.
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly CoreWebView2 _core;
        /// <summary>
        /// Resolved language code. Both the panel's own toggle and SetLanguage change it, and it is
        /// sent to the panel again on every panelReady.
        /// </summary>
        private string _language;
        private readonly string _hostVersion;

        // Last generation result, cached for preview and for opening the video externally.
        private string _lastImageBase64;
        /// <summary>
        /// Stays "image/png" until an image response supplies a mimeType. Read together with
        /// _lastImageBase64 when a preview is requested.
        /// </summary>
        private string _lastImageMime = "image/png";
        private string _lastVideoUrl;
        /// <summary>
        /// Set only from /api/video responses. HandleOpenVideoExternal uses it in preference to
        /// _lastVideoUrl when it passes the hex-id pattern check.
        /// </summary>
        private string _lastVideoGenId;

        // Host callbacks
        public Action OnLogoutRequested { get; set; }
        public Action OnPanelReady { get; set; }
        public Action OnReloadRequested { get; set; }
        /// <summary>
        /// Receives the cached base64 image and its MIME type. It is invoked only when an image has
        /// been cached.
        /// </summary>
        public Action<string /*base64*/, string /*mime*/> OnPreviewRequested { get; set; }

        public RayaBridge(CoreWebView2 core, string language, string hostVersion)
        {
            _core = core;
            _language = language;
            _hostVersion = hostVersion;
        }

        /// <summary>
        /// Must be awaited before navigation so the injected script runs at the creation of every
        /// later document, ahead of the page's own scripts. The subscription is added only after
        /// the script is registered.
        /// </summary>
        public async Task AttachAsync()
        {
            // Inject the JS bridge window.sketchup.method(...) before the page runs.
            await _core.AddScriptToExecuteOnDocumentCreatedAsync(@"(function(){
  function post(type, payload){
    try { window.chrome.webview.postMessage({ type: type, payload: payload || {} }); } catch (e) {}
  }
  window.sketchup = {
    panelReady: function(){ post('panelReady'); },
    captureView: function(){ post('captureView'); },
    apiRequest: function(endpoint, body, reqId, method){ post('apiRequest', { endpoint: endpoint, body: body, reqId: reqId, method: method }); },
    changeLanguage: function(lang){ post('changeLanguage', { lang: lang }); },
    logout: function(){ post('logout'); },
    openUrl: function(url){ post('openUrl', { url: url }); },
    openVideoExternal: function(){ post('openVideoExternal'); },
    previewResult: function(){ post('previewResult'); },
    retryPanel: function(){ post('retryPanel'); }
    // NOTE: no downloadResult — WebView2 (Chromium) handles <a download> natively,
    // unlike SketchUp's CEF. The panel falls back to the native download when the
    // bridge method is absent (bridgeHas('downloadResult') === false).
  };

  // Diagnostics: forward panel-side JS failures to the host log. NOT part of window.sketchup,
  // so bridgeHas() never sees it and the panel can't feature-detect (or depend on) it.
  function report(msg){
    try { post('_clientError', { message: String(msg).slice(0, 500) }); } catch (e) {}
  }
  window.addEventListener('error', function(ev){
    var where = ((ev && ev.filename) || '') + ':' + ((ev && ev.lineno) || 0);
    report(((ev && ev.message) || 'error') + ' @' + where);
  });
  var _consoleError = console.error;
  console.error = function(){
    report(Array.prototype.map.call(arguments, String).join(' '));
    try { _consoleError.apply(console, arguments); } catch (e) {}
  };
})();".Replace("\r\n", "\n"));

            _core.WebMessageReceived += OnWebMessage;
        }

        /// <summary>
        /// This is an async void event handler. While one apiRequest is awaiting, later messages
        /// are still handled, so several requests can be outstanding at once. The panel tells their
        /// replies apart by reqId.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Host guard: only messages from our own panel origin are actionable.
            if (!RayaConfig.IsTrustedMessageSource(e.Source)) { return; }

            string type;
            JsonElement payload;
            try
            {
                // Any malformed message is dropped without a reply. This covers invalid JSON, a
                // missing "type" and a non-string "type", all of which throw into the catch below.
                using (var doc = JsonDocument.Parse(e.WebMessageAsJson))
                {
                    type = doc.RootElement.GetProperty("type").GetString() ?? string.Empty;
                    // The payload is cloned because the JsonDocument is disposed when the using
                    // block ends. Without a payload it is a default JsonElement (Undefined), and
                    // every Str lookup on it returns null.
                    payload = doc.RootElement.TryGetProperty("payload", out var p)
                        ? p.Clone()
                        : default(JsonElement);
                }
            }
            catch { return; }

            // Unknown types fall through the switch and are ignored.
            switch (type)
            {
                case "panelReady":
                    // The typeof guard turns the call into a no-op if the panel has not defined
                    // setLanguage.
                    Exec($"if(typeof setLanguage==='function')setLanguage({JsEnc(_language)})");
                    // Lets the panel identify the host version.
                    Exec($"if(typeof setBridgeInfo==='function')setBridgeInfo({JsEnc(_hostVersion)})");
                    OnPanelReady?.Invoke();
                    break;

                case "changeLanguage":
                    HandleChangeLanguage(payload);
                    break;

                case "captureView":
                    // The capture runs synchronously on the message thread. An empty result is
                    // sent to the panel as receiveCapture(null, null).
                    var (imgData, mime) = MaxCapture.Capture();
                    SendCapture(imgData, mime);
                    break;

                case "apiRequest":
                    await HandleApiRequestAsync(payload);
                    break;

                case "logout":
                    // The stored credentials are cleared before the host is told, so a reload
                    // after logout sees no token.
                    await DeviceCodeAuth.LogoutAsync();
                    OnLogoutRequested?.Invoke();
                    break;

                case "openUrl":
                    HandleOpenUrl(payload);
                    break;

                case "previewResult":
                    // Nothing happens until an image response from generate, edit or upscale has
                    // been cached.
                    if (!string.IsNullOrEmpty(_lastImageBase64))
                    {
                        OnPreviewRequested?.Invoke(_lastImageBase64, _lastImageMime);
                    }
                    break;

                case "openVideoExternal":
                    HandleOpenVideoExternal();
                    break;

                case "retryPanel":
                    OnReloadRequested?.Invoke();
                    break;

                case "_clientError":
                    LogClientError(payload);
                    break;
            }
        }

        private static void LogClientError(JsonElement payload)
        {
            // The JS side already cuts messages to 500 characters. This cuts them again to 300
            // before logging, and empty or non-string messages are skipped.
            var msg = Str(payload, "message");
            if (string.IsNullOrEmpty(msg)) { return; }
            RayaLog.Write("panel JS: " + (msg.Length > 300 ? msg.Substring(0, 300) : msg));
        }

        /// <summary>
        /// Replies to the panel exactly once per reqId, through either receiveApiResponse or
        /// receiveApiError. The one exception is a cancellation caused by Dispose, which sends
        /// nothing.
        /// </summary>
        private async Task HandleApiRequestAsync(JsonElement payload)
        {
            var endpoint = Str(payload, "endpoint");
            // A missing or non-string body becomes "{}", and a missing method becomes "POST".
            var body = Str(payload, "body") ?? "{}";
            var reqId = Str(payload, "reqId");
            var method = Str(payload, "method") ?? "POST";

            // Without a reqId the panel cannot match a reply, so the request is dropped silently.
            if (string.IsNullOrEmpty(reqId)) { return; }

            // Endpoints not on the configured allowlist are refused before any token is read or
            // any network call is made.
            if (!RayaConfig.IsAllowedEndpoint(endpoint))
            {
                SendError(reqId, "Invalid endpoint");
                return;
            }

            // The token is loaded fresh on every request, so a token cleared after a 401 or a
            // logout takes effect on the next call.
            var token = TokenStore.Load();
            if (string.IsNullOrEmpty(token))
            {
                RayaLog.Write("apiRequest " + endpoint + " -> NOT AUTHENTICATED (no token)");
                SendError(reqId, "Not authenticated");
                return;
            }

            // Only the body length and two marker flags are logged, never the body content.
            RayaLog.Write($"apiRequest {endpoint} ({method}) start, bodyLen={body?.Length ?? 0}"
                + (body != null && body.IndexOf("\"imageUrl\"", StringComparison.Ordinal) >= 0 ? " [has imageUrl]" : "")
                + (body != null && body.IndexOf("_imageData", StringComparison.Ordinal) >= 0 ? " [has _imageData]" : ""));

            // Video and generate/upscale calls can run long on the server, so they get longer
            // bounds (430s and 300s); all other endpoints are limited to 120s.
            int timeoutSec = endpoint.StartsWith("/api/video", StringComparison.Ordinal) ? 430
                : (endpoint.StartsWith("/api/generate", StringComparison.Ordinal) || endpoint.StartsWith("/api/upscale", StringComparison.Ordinal) ? 300 : 120);
            // For example, "/api/video/status" gets 430s, "/api/upscale" gets 300s and
            // "/api/history" falls through to 120s.
            try
            {
                // Linking the tokens cancels the call on whichever comes first: the timeout or
                // Dispose.
                using (var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token, timeoutCts.Token))
                {
                    var respJson = await ApiProxy.ExecuteAsync(endpoint, body, method, token, cts.Token);
                    // The result is cached before the panel is notified, so a previewResult sent
                    // right after the response finds the new image.
                    CacheResult(endpoint, respJson);
                    RayaLog.Write($"apiRequest {endpoint} -> OK ({(respJson?.Length ?? 0)} bytes)");
                    SendResponse(reqId, respJson);
                }
            }
            catch (ApiException ex)
            {
                RayaLog.Write($"apiRequest {endpoint} -> ApiException {ex.StatusCode}: {ex.Message}");
                // A 401 removes the stored token. Later requests then fail locally with "Not
                // authenticated" instead of reaching the server.
                if (ex.StatusCode == 401)
                {
                    TokenStore.Clear();
                }
                SendError(reqId, ex.Message);
            }
            catch (OperationCanceledException)
            {
                // Dispose fired _lifetime (dialog closed mid-request) or the local timeout expired.
                // Never surface a bridge error into a panel that is already gone.
                if (_lifetime.IsCancellationRequested) { return; }
                // This branch is reached only for the timeout, because a Dispose-driven cancel
                // returned above.
                RayaLog.Write($"apiRequest {endpoint} -> timeout");
                SendError(reqId, "Request timed out. Please try again.");
            }
            catch (Exception ex)
            {
                // The inner exception's type and message are appended because wrapped network
                // errors often carry the useful detail there.
                RayaLog.Write($"apiRequest {endpoint} -> {ex.GetType().Name}: {ex.Message}"
                    + (ex.InnerException != null ? $" | inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}" : ""));
                SendError(reqId, ex.Message);
            }
        }

        /// <summary>Persist the panel's new language (panel notifies us its toggle changed).</summary>
        private void HandleChangeLanguage(JsonElement payload)
        {
            // The value is resolved before it is stored, so whatever Resolve returns for an
            // unknown or missing lang is what gets persisted and reused.
            var lang = RayaLanguage.Resolve(Str(payload, "lang"));
            _language = lang;
            LanguageStore.Save(lang);
        }

        /// <summary>External entry point to change the panel's language (called from the wrapper).</summary>
        public void SetLanguage(string lang)
        {
            // Unlike the panel-initiated change, this path pushes the language to the page but
            // does not save it to LanguageStore.
            _language = RayaLanguage.Resolve(lang);
            Exec($"if(typeof setLanguage==='function')setLanguage({JsEnc(_language)})");
        }

        private static void HandleOpenUrl(JsonElement payload)
        {
            var url = Str(payload, "url");
            // Str also returns null for a non-string url, so only string URLs reach the prefix
            // check.
            if (url == null) { return; }
            // Only the product's own site may be opened in the shell.
            if (url.StartsWith("https://www.panel-site.example/", StringComparison.Ordinal) ||
                url.StartsWith("https://panel-site.example/", StringComparison.Ordinal))
            {
                // Shell execution hands the URL to the system's default handler. Launch failures
                // are ignored.
                try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { }
            }
        }

        private void HandleOpenVideoExternal()
        {
            // Prefer the account video page over the raw video URL.
            string url = null;
            // The id must be 8 to 64 characters drawn only from hex digits and hyphens before it
            // is inserted into an account URL. Otherwise the raw video URL is used if config
            // allows it.
            if (!string.IsNullOrEmpty(_lastVideoGenId) && Regex.IsMatch(_lastVideoGenId, @"^[0-9a-fA-F-]{8,64}$"))
            {
                url = RayaConfig.AccountVideoUrl(_language, _lastVideoGenId);
            }
            else if (RayaConfig.IsAllowedExternalVideoUrl(_lastVideoUrl))
            {
                url = _lastVideoUrl;
            }
            // If neither cached value qualifies, the message does nothing.
            if (url != null)
            {
                try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
                catch { }
            }
        }

        private void CacheResult(string endpoint, string respJson)
        {
            try
            {
                using (var doc = JsonDocument.Parse(respJson))
                {
                    // Non-object responses, such as arrays, leave the cache untouched.
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) { return; }
                    if ((endpoint.StartsWith("/api/generate", StringComparison.Ordinal)
                        || endpoint.StartsWith("/api/edit", StringComparison.Ordinal)
                        || endpoint.StartsWith("/api/upscale", StringComparison.Ordinal))
                        && doc.RootElement.TryGetProperty("image", out var image)
                        && image.ValueKind == JsonValueKind.Object)
                    {
                        if (image.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.String)
                        {
                            _lastImageBase64 = d.GetString();
                        }
                        // The MIME type is reset whenever an image object is present, even if
                        // "data" is absent and the old base64 is kept.
                        _lastImageMime = image.TryGetProperty("mimeType", out var m) && m.ValueKind == JsonValueKind.String
                            ? m.GetString() : "image/png";
                    }
                    // The two video fields are updated independently, so a response carrying only
                    // generationId leaves the previous videoUrl in place.
                    if (endpoint.StartsWith("/api/video", StringComparison.Ordinal))
                    {
                        if (doc.RootElement.TryGetProperty("videoUrl", out var v) && v.ValueKind == JsonValueKind.String)
                        {
                            _lastVideoUrl = v.GetString();
                        }
                        if (doc.RootElement.TryGetProperty("generationId", out var g) && g.ValueKind == JsonValueKind.String)
                        {
                            _lastVideoGenId = g.GetString();
                        }
                    }
                }
            }
            catch { /* best-effort cache; never break the response path */ }
        }

        private void SendResponse(string reqId, string dataJson)
        {
            // The response JSON is passed as a JS string literal, so the panel receives text to
            // parse rather than an object.
            Exec($"if(typeof receiveApiResponse==='function')receiveApiResponse({JsEnc(reqId)},{JsEnc(dataJson)})");
        }

        private void SendError(string reqId, string msg)
        {
            Exec($"if(typeof receiveApiError==='function')receiveApiError({JsEnc(reqId)},{JsEnc(msg)})");
        }

        private void SendCapture(string base64, string mime)
        {
            // A null or empty capture is reported as explicit nulls instead of encoded empty
            // strings.
            if (string.IsNullOrEmpty(base64))
            {
                Exec("if(typeof receiveCapture==='function')receiveCapture(null,null)");
                return;
            }
            Exec($"if(typeof receiveCapture==='function')receiveCapture({JsEnc(base64)},{JsEnc(mime)})");
        }

        /// <summary>
        /// Serializing the string produces a quoted, escaped JS literal; for example, a"b becomes
        /// "a\"b". A null input becomes "".
        /// </summary>
        private static string JsEnc(string s) => JsonSerializer.Serialize(s ?? string.Empty);

        /// <summary>
        /// Returns null when the element is not an object, when the key is missing, or when its
        /// value is not a JSON string.
        /// </summary>
        private static string Str(JsonElement o, string key)
        {
            if (o.ValueKind != JsonValueKind.Object) { return null; }
            if (!o.TryGetProperty(key, out var v) || v.ValueKind != JsonValueKind.String) { return null; }
            return v.GetString();
        }

        // ExecuteScriptAsync is async but we fire-and-forget, so errors are swallowed here.
        private async void Exec(string js)
        {
            // Scripts are started without being awaited by callers. A failure, for example during
            // navigation or after disposal, is swallowed.
            try { await _core.ExecuteScriptAsync(js); }
            catch { /* page not yet ready or disposed */ }
        }

        // Called by the host when the dialog closes.
        public void Dispose()
        {
            // Cancelling first lets every awaiting request observe _lifetime as cancelled and
            // return without replying. Unsubscribing afterwards stops new messages from starting
            // work.
            try { _lifetime.Cancel(); } catch { }
            try { _core.WebMessageReceived -= OnWebMessage; } catch { }
            // Each step is wrapped on its own, so a failure to unsubscribe still lets the token
            // source be disposed.
            _lifetime.Dispose();
        }
    }
}
