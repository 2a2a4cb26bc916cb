/*
 * Hosts a browser-based render panel inside a Rhino window: a WebView2 page posts JSON messages
 * carrying an "action", the message handler routes each one to a handler, and every reply goes
 * back through SendPayload as an {action, payload} envelope. A "capture" request grabs the active
 * Rhino view, crops and scales it to the chosen aspect and width, and returns it as base64 JPEG,
 * with the last result cached for half a second. A "render" request sends the base image, an
 * optional reference image, the prompt and any region marks to either a Gemini-style
 * generateContent endpoint or a generic JSON image endpoint, then returns the first image found in
 * the response. Settings are kept in a JSON file with the API keys passed through
 * ProtectedDataHelper, and a second WebView2 window offers prompt templates whose chosen text is
 * forwarded to the main page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Display;

namespace MyAiRenderPlugin
{
    /// <summary>
    /// WinForms window that owns the main WebView2 and, on demand, one template window; all
    /// page-to-host traffic for both views passes through the two WebMessageReceived handlers.
    /// </summary>
    public class AiRenderWebForm : Form
    {
        /// <summary>
        /// Inserted into the request path only when the Gemini endpoint does not already name a
        /// generateContent path; see BuildGeminiRequestUrl.
        /// </summary>
        private const string ModelName = "gemini-3-pro-image-preview";

        /// <summary>
        /// Path that SaveConfig writes to; reads go through GetConfigPathForRead, which is resolved
        /// on its own and may point to a different file.
        /// </summary>
        private readonly string _configPath;
        private readonly WebView2 _webView;
        /// <summary>
        /// Single-entry capture cache filled by CacheCapture and read by TryGetCachedCapture; a hit
        /// needs the same resolution index, the same aspect string and an age of at most 500 ms.
        /// </summary>
        private DateTime _lastCaptureTimeUtc;
        /// <summary>
        /// Empty means nothing is cached yet, so TryGetCachedCapture misses before the first
        /// capture.
        /// </summary>
        private string _lastCaptureBase64 = "";
        /// <summary>
        /// Starts at -1 so that no real request, which defaults to index 1, can match before
        /// anything has been cached.
        /// </summary>
        private int _lastCaptureResolutionIndex = -1;
        private string _lastCaptureAspect = "";
        private int _lastCaptureWidth;
        private int _lastCaptureHeight;
        /// <summary>
        /// Both are set together when the template window opens and cleared by its FormClosed
        /// handler; a non-null, undisposed form means the window is open and gets reused.
        /// </summary>
        private Form? _templateForm;
        private WebView2? _templateWebView;

        /// <summary>
        /// Answers a "capture" message: reads the options, runs CaptureView and posts either the
        /// image payload or an error. Failures from CaptureView are thrown exceptions, so the catch
        /// is the usual path for errors such as "no active view".
        /// </summary>
        private async Task HandleCapture(JObject json)
        {
            try
            {
                // A missing index falls back to 1 (2560 px wide) and a missing aspect to "16:9",
                // so an empty request still yields a 2560×1440 image.
                int resolutionIndex = json.Value<int?>("resolutionIndex") ?? 1;
                string aspectRatio = json.Value<string>("aspectRatio") ?? "16:9";
                // CaptureView never returns null and throws instead, so in practice errors reach
                // the page through the catch below.
                var payload = CaptureView(resolutionIndex, aspectRatio);
                if (payload == null)
                {
                    await SendError("capture", "当前没有可用视窗。");
                    return;
                }
                await SendPayload("capture", payload);
            }
            catch (Exception ex)
            {
                await SendError("capture", ex.Message);
            }
        }

        /// <summary>
        /// Produces a cropped, resized JPEG of the active view. It serves a cached result if one is
        /// fresh enough, otherwise does all Rhino and GDI+ work inside a UI-thread delegate that
        /// fills local variables, and turns a failure into an InvalidOperationException.
        /// </summary>
        private CapturePayload CaptureView(int resolutionIndex, string aspectRatio)
        {
            // Repeated capture requests within 500 ms with the same options skip the redraw and
            // encode entirely.
            if (TryGetCachedCapture(resolutionIndex, aspectRatio, out var cached))
            {
                return cached;
            }
            var payload = new CapturePayload();
            var hasPayload = false;
            var errorMessage = "";
            // Rhino views must be touched on the UI thread; the results are read from the captured
            // locals right after this call returns, so the delegate is expected to have run by
            // then.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                var view = RhinoDoc.ActiveDoc?.Views?.ActiveView;
                if (view == null)
                {
                    errorMessage = "当前没有可用视窗。";
                    return;
                }

                // Exact string matches only; any other value, including "16:10" or different
                // spacing, keeps the 16:9 default.
                double targetAspect = 16.0 / 9.0;
                if (aspectRatio == "4:3") targetAspect = 4.0 / 3.0;
                if (aspectRatio == "1:1") targetAspect = 1.0;
                if (aspectRatio == "3:4") targetAspect = 3.0 / 4.0;
                if (aspectRatio == "9:16") targetAspect = 9.0 / 16.0;

                int targetBaseWidth = 1920;
                // Index 0 or any unknown index gives 1920, 1 gives 2560, 2 gives 3840; only the
                // width is chosen here and the height follows from the aspect.
                switch (resolutionIndex)
                {
                    case 1:
                        targetBaseWidth = 2560;
                        break;
                    case 2:
                        targetBaseWidth = 3840;
                        break;
                    default:
                        targetBaseWidth = 1920;
                        break;
                }
                int targetW = targetBaseWidth;
                // Truncating division: 1920 at 16:9 gives 1080, 1920 at 3:4 gives 2560, and 3840
                // at 9:16 gives 6826 because 6826.67 is cut down.
                int targetH = (int)(targetBaseWidth / targetAspect);

                // Redraw first so the capture reflects the current scene state.
                view.Redraw();
                // Prefers the active viewport's pixel size and falls back to the whole view size
                // when there is no active viewport.
                Size captureSize = view.ActiveViewport?.Size ?? view.Size;
                // The source bitmap is disposed at the end of the delegate, after SmartCrop has
                // copied what it needs into a new bitmap.
                using var originalBmp = CaptureViewBitmap(view, captureSize, out var captureError);
                if (originalBmp == null)
                {
                    // Uses the capture helper's detail when it has one, otherwise a generic
                    // capture-failed message.
                    errorMessage = string.IsNullOrWhiteSpace(captureError) ? "视窗截图失败。" : captureError;
                    return;
                }
                // The output is always exactly targetW×targetH, whatever the viewport size.
                using var finalBmp = SmartCrop(originalBmp, targetW, targetH, targetAspect);

                // Width and Height are taken from the final bitmap, so they match the encoded
                // image.
                payload.Base64 = BitmapToBase64(finalBmp);
                payload.Width = finalBmp.Width;
                payload.Height = finalBmp.Height;
                hasPayload = true;
            }));

            // Covers both failure paths in the delegate; an empty message falls back to the
            // no-view text.
            if (!hasPayload)
            {
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(errorMessage) ? "当前没有可用视窗。" : errorMessage);
            }
            // Only successful captures are cached; failures always retry on the next request.
            CacheCapture(payload, resolutionIndex, aspectRatio);
            return payload;
        }

        /// <summary>
        /// Returns a copy of the cached capture when its options match and it is at most 500 ms
        /// old. The out payload is always assigned, as an empty object on a miss, so callers must
        /// check the return value.
        /// </summary>
        private bool TryGetCachedCapture(int resolutionIndex, string aspectRatio, out CapturePayload payload)
        {
            payload = new CapturePayload();
            if (string.IsNullOrWhiteSpace(_lastCaptureBase64))
            {
                return false;
            }
            if (resolutionIndex != _lastCaptureResolutionIndex)
            {
                return false;
            }
            // Aspect strings are compared case-insensitively with null treated as empty, while
            // CaptureView itself maps aspects only on exact matches.
            if (!string.Equals(aspectRatio ?? "", _lastCaptureAspect ?? "", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Age is measured in UTC so clock-zone changes do not affect it; a request 501 ms
            // after the last capture misses.
            if ((DateTime.UtcNow - _lastCaptureTimeUtc).TotalMilliseconds > 500)
            {
                return false;
            }
            payload = new CapturePayload
            {
                Base64 = _lastCaptureBase64,
                Width = _lastCaptureWidth,
                Height = _lastCaptureHeight
            };
            return true;
        }

        /// <summary>
        /// Stores the payload and its request options; a null payload or empty Base64 leaves the
        /// previous cache entry untouched.
        /// </summary>
        private void CacheCapture(CapturePayload payload, int resolutionIndex, string aspectRatio)
        {
            if (payload == null || string.IsNullOrWhiteSpace(payload.Base64))
            {
                return;
            }
            _lastCaptureBase64 = payload.Base64;
            _lastCaptureWidth = payload.Width;
            _lastCaptureHeight = payload.Height;
            _lastCaptureResolutionIndex = resolutionIndex;
            _lastCaptureAspect = aspectRatio ?? "";
            _lastCaptureTimeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Centre-crops the source to targetAspect and scales the crop into a new targetW×targetH
        /// bitmap. The caller owns and must dispose the returned bitmap; the source is only read.
        /// </summary>
        private static Bitmap SmartCrop(Bitmap original, int targetW, int targetH, double targetAspect)
        {
            int oriW = original.Width;
            int oriH = original.Height;
            double oriAspect = (double)oriW / oriH;

            int cropW, cropH;
            int startX = 0, startY = 0;

            // Source wider than the target: keep full height and trim the sides. For 1600×900 to
            // 4:3, cropW is (int)(900×1.333) = 1200 and startX is (1600−1200)/2 = 200.
            if (oriAspect > targetAspect)
            {
                cropH = oriH;
                cropW = (int)(oriH * targetAspect);
                startX = (oriW - cropW) / 2;
            }
            else
            {
                // Source taller or equal: keep full width and trim top and bottom. For 900×1600 to
                // 16:9, cropH is (int)(900/1.778) = 506 and startY is 547.
                cropW = oriW;
                cropH = (int)(oriW / targetAspect);
                startY = (oriH - cropH) / 2;
            }

            // The crop rectangle is resampled into the target size, so a 1200×900 crop becomes
            // 1920×1440 for index 0 at 4:3, scaling up when the viewport is smaller than the
            // target.
            var cropped = new Bitmap(targetW, targetH);
            using (var g = Graphics.FromImage(cropped))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.DrawImage(original, new Rectangle(0, 0, targetW, targetH), new Rectangle(startX, startY, cropW, cropH), GraphicsUnit.Pixel);
            }
            return cropped;
        }

        /// <summary>
        /// Tries two capture methods and prefers any result that is not almost entirely black. A
        /// black image is kept as a last resort rather than discarded, and null is returned only
        /// when both methods fail outright, with errorMessage set.
        /// </summary>
        private static Bitmap? CaptureViewBitmap(RhinoView view, Size size, out string errorMessage)
        {
            errorMessage = "";
            Bitmap? primary = null;
            Bitmap? black = null;
            try
            {
                // Size is clamped to at least 1×1 so a collapsed viewport does not produce a
                // zero-sized capture request.
                var capture = new ViewCapture
                {
                    Width = Math.Max(1, size.Width),
                    Height = Math.Max(1, size.Height),
                    ScaleScreenItems = false,
                    TransparentBackground = false
                };
                primary = capture.CaptureToBitmap(view);
            }
            catch (Exception ex)
            {
                // Only the first 400 characters of the message are kept; a later failure
                // overwrites it.
                errorMessage = TrimErrorDetail(ex.Message);
            }

            // A black first result is held in black rather than returned, so the second method
            // gets a chance to produce real content.
            if (primary != null)
            {
                if (!IsLikelyBlack(primary))
                {
                    return primary;
                }
                black = primary;
                primary = null;
            }

            try
            {
                // Second method: the view's own bitmap capture at the same size.
                primary = view.CaptureToBitmap(size);
                if (primary != null)
                {
                    if (!IsLikelyBlack(primary))
                    {
                        return primary;
                    }
                    // When both captures look black, the first one is returned and the second
                    // disposed, so exactly one bitmap leaves this method.
                    if (black != null)
                    {
                        primary.Dispose();
                        return black;
                    }
                    return primary;
                }
            }
            catch (Exception ex)
            {
                errorMessage = TrimErrorDetail(ex.Message);
            }

            // The second method threw or returned null; fall back to the black first capture if
            // there was one.
            if (black != null)
            {
                return black;
            }

            // Nothing usable was captured; ensure a non-empty error so the caller always has a
            // message.
            primary?.Dispose();
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                errorMessage = "视窗截图失败。";
            }
            return null;
        }

        /// <summary>
        /// Samples an evenly spaced grid of at most 5×5 pixels and reports black when none has any
        /// channel above 16. Using GetPixel on only 25 points keeps this cheap, but an image dark
        /// everywhere except between sample points still counts as black.
        /// </summary>
        private static bool IsLikelyBlack(Bitmap bitmap)
        {
            int w = bitmap.Width;
            int h = bitmap.Height;
            // An empty bitmap is treated as black so the caller moves on to the other capture
            // method.
            if (w <= 0 || h <= 0)
            {
                return true;
            }
            int sampleCols = Math.Min(5, w);
            int sampleRows = Math.Min(5, h);
            int bright = 0;
            for (int row = 0; row < sampleRows; row++)
            {
                // Samples sit at cell centres: for a height of 100, rows land at y = 10, 30, 50,
                // 70, 90; the clamp keeps tiny images inside bounds.
                int y = (int)((row + 0.5) * h / sampleRows);
                y = Math.Max(0, Math.Min(h - 1, y));
                for (int col = 0; col < sampleCols; col++)
                {
                    int x = (int)((col + 0.5) * w / sampleCols);
                    x = Math.Max(0, Math.Min(w - 1, x));
                    Color c = bitmap.GetPixel(x, y);
                    // A pixel counts as bright if any single channel exceeds 16, so dark grey or
                    // deep-coloured pixels still count.
                    if (c.R > 16 || c.G > 16 || c.B > 16)
                    {
                        bright++;
                    }
                }
            }
            return bright == 0;
        }

        /// <summary>
        /// Always encodes as JPEG with default quality; the returned string has no data-URL prefix.
        /// </summary>
        private static string BitmapToBase64(Bitmap bmp)
        {
            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Jpeg);
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Body of a successful "capture" reply; the lower-case JSON names are what the page reads.
        /// </summary>
        private class CapturePayload
        {
            [JsonProperty("width")] public int Width { get; set; }
            [JsonProperty("height")] public int Height { get; set; }
            [JsonProperty("base64")] public string Base64 { get; set; } = string.Empty;
        }

        /// <summary>
        /// Builds the window and an empty WebView2; the browser engine is not created until the
        /// Load event fires.
        /// </summary>
        public AiRenderWebForm()
        {
            Text = "RenmeTor AI Render";
            MinimumSize = new Size(1200, 720);
            Size = new Size(1500, 860);
            StartPosition = FormStartPosition.CenterScreen;

            _configPath = GetConfigPath();
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);

            // WebView2 setup is deferred to Load because the control needs a live window before
            // EnsureCoreWebView2Async can complete.
            Load += AiRenderWebForm_Load;
        }

        /// <summary>
        /// Creates the browser engine, applies settings, wires the message handler and loads the
        /// inline page. As an async void event handler, every failure must be caught here and is
        /// reported with a message box.
        /// </summary>
        private async void AiRenderWebForm_Load(object? sender, EventArgs e)
        {
            try
            {
                // Per-user profile folder under local application data; created up front so
                // WebView2 can write its profile there.
                var userDataRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenmeTor",
                    "WebView2");
                Directory.CreateDirectory(userDataRoot);
                // CreationProperties must be set before EnsureCoreWebView2Async, because the
                // engine reads them only when it is created.
                _webView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = userDataRoot
                };
                // CoreWebView2 is null until this completes, so the handler and settings below
                // depend on this await.
                await _webView.EnsureCoreWebView2Async();
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                LogHelper.Debug("[Debug] AiRender: WebView2 初始化完成");

                // The page is one self-contained string with CSS and JS inlined, so it needs no
                // files on disk or a local server.
                var html = BuildWebUiHtml();
                _webView.NavigateToString(html);

                LogHelper.Debug("[Debug] AiRender: WebView2 页面加载完成");
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Assembles the main page from three embedded resources by replacing the CSS and JS marker
        /// comments, then fills in the system language code, defaulting to "en".
        /// </summary>
        private string BuildWebUiHtml()
        {
            string pageHtml = ReadResourceText("RenmeTor.WebUI.AiRender.index.html");
            string style = ReadResourceText("RenmeTor.WebUI.styles.css");
            string script = ReadResourceText("RenmeTor.WebUI.AiRender.app.js");

            string page = pageHtml
                .Replace("/*__INLINE_CSS__*/", style)
                .Replace("/*__INLINE_JS__*/", script);

            var lang = SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            return page.Replace("__SYS_LANG__", lang);
        }

        /// <summary>
        /// Same assembly as BuildWebUiHtml for the template page, plus the saved theme name
        /// substituted for __USER_THEME__.
        /// </summary>
        private string BuildTemplateHtml()
        {
            string pageHtml = ReadResourceText("RenmeTor.WebUI.AiRender.templates.html");
            string style = ReadResourceText("RenmeTor.WebUI.styles.css");
            string script = ReadResourceText("RenmeTor.WebUI.AiRender.templates.js");

            string page = pageHtml
                .Replace("/*__INLINE_CSS__*/", style)
                .Replace("/*__INLINE_JS__*/", script);

            var lang = SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            var inline = page.Replace("__SYS_LANG__", lang);
            var userTheme = GetSavedTheme();
            return inline.Replace("__USER_THEME__", userTheme);
        }

        /// <summary>
        /// Resolves the theme in order: GlobalConfig's value, then the Theme field of the config
        /// file, then "System" when the file is missing, the field is blank, or reading or parsing
        /// fails.
        /// </summary>
        private string GetSavedTheme()
        {
            if (GlobalConfig.TryGetTheme(out var theme))
            {
                return theme;
            }
            try
            {
                var path = GetConfigPathForRead();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return "System";
                }
                var data = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(path));
                if (string.IsNullOrWhiteSpace(data?.Theme))
                {
                    return "System";
                }
                return data.Theme;
            }
            catch
            {
                return "System";
            }
        }

        /// <summary>
        /// Shape of the JSON config file. Key fields hold strings produced by ProtectedDataHelper,
        /// not plain keys; ApiKey is the single-key field that SendConfig copies into the slot
        /// chosen by EndpointType when the three per-endpoint keys are all empty.
        /// </summary>
        private class ConfigData
        {
            [JsonProperty("ApiKey")] public string ApiKey { get; set; } = "";
            [JsonProperty("ApiKeyYoro")] public string ApiKeyYoro { get; set; } = "";
            [JsonProperty("ApiKeyOfficial")] public string ApiKeyOfficial { get; set; } = "";
            [JsonProperty("ApiKeyCustom")] public string ApiKeyCustom { get; set; } = "";
            [JsonProperty("LastPrompt")] public string LastPrompt { get; set; } = "";
            [JsonProperty("Theme")] public string Theme { get; set; } = "System";
            [JsonProperty("SaveKey")] public bool SaveKey { get; set; } = true;
            [JsonProperty("EndpointType")] public string EndpointType { get; set; } = "yoro";
            [JsonProperty("CustomEndpoint")] public string CustomEndpoint { get; set; } = "";
            [JsonProperty("CustomProtocol")] public string CustomProtocol { get; set; } = "auto";
            [JsonProperty("RenderMode")] public string RenderMode { get; set; } = "base";
        }

        /// <summary>
        /// One region mark from the page: a type label, a user note, and either a bounding box or a
        /// list of points.
        /// </summary>
        private sealed class MarkInfo
        {
            public string Type { get; set; } = "";
            public string Text { get; set; } = "";
            public MarkBounds? Bounds { get; set; }
            public List<MarkPoint> Points { get; set; } = new List<MarkPoint>();
        }

        /// <summary>
        /// Box numbers are passed through as sent; the instruction text calls them normalized 0–1,
        /// but nothing here checks the range.
        /// </summary>
        private sealed class MarkBounds
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double W { get; set; }
            public double H { get; set; }
        }

        private sealed class MarkPoint
        {
            public double X { get; set; }
            public double Y { get; set; }
        }

        /// <summary>
        /// Reads an embedded resource of this assembly by its full manifest name; the names used
        /// here must match the project's embedded resource names.
        /// </summary>
        private string ReadResourceText(string name)
        {
            return EmbeddedResourceReader.ReadText(typeof(AiRenderWebForm).Assembly, name);
        }

        /// <summary>
        /// The write path, read path and legacy path are all resolved by AppConfigPaths for the
        /// same file name.
        /// </summary>
        private static string GetConfigPath()
        {
            return AppConfigPaths.GetConfigPath("RhinoAiRender_Config.json");
        }

        private static string GetLegacyConfigPath()
        {
            return AppConfigPaths.GetLegacyConfigPath("RhinoAiRender_Config.json");
        }

        private static string GetConfigPathForRead()
        {
            return AppConfigPaths.GetConfigPathForRead("RhinoAiRender_Config.json");
        }

        /// <summary>
        /// Message router for the main page. Every message is parsed into a JObject and dispatched
        /// on "action"; as an async void handler it catches all exceptions and reports them to the
        /// page under the generic "error" action.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Unparseable messages become an empty object, which ends up in the "Invalid
                // message" reply below.
                var json = ParseWebMessage(e);
                string action = json.Value<string>("action") ?? "";
                if (string.IsNullOrEmpty(action))
                {
                    await SendError("error", "Invalid message");
                    return;
                }
                LogHelper.Debug("[Debug] AiRender: 收到消息 " + action);

                // Actions not listed get no reply at all.
                switch (action)
                {
                    case "configLoad":
                        await SendConfig();
                        break;
                    // SaveConfig swallows its own failures and may skip writing, so the page
                    // receives ok=true whether or not anything was written.
                    case "configSave":
                        SaveConfig(json);
                        await SendOk("configSave");
                        break;
                    case "capture":
                        await HandleCapture(json);
                        break;
                    case "render":
                        await HandleRender(json);
                        break;
                    case "save":
                        await HandleSave(json);
                        break;
                    // The ok reply is sent even when the URL was rejected or failed to open.
                    case "openExternal":
                        HandleOpenExternal(json);
                        await SendOk("openExternal");
                        break;
                    case "clipboardRead":
                        await HandleClipboardRead();
                        break;
                    case "openTemplateWindow":
                        await OpenTemplateWindow();
                        break;
                }
            }
            catch (Exception ex)
            {
                await SendError("error", ex.Message);
            }
        }

        /// <summary>
        /// Reads clipboard text on the UI thread, since WinForms clipboard calls need the STA UI
        /// thread, and replies with {text}, which is an empty string when the clipboard holds no
        /// text.
        /// </summary>
        private async Task HandleClipboardRead()
        {
            try
            {
                var text = "";
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (Clipboard.ContainsText())
                    {
                        text = Clipboard.GetText();
                    }
                }));
                await SendPayload("clipboardRead", new { text });
            }
            catch (Exception ex)
            {
                await SendError("clipboardRead", ex.Message);
            }
        }

        /// <summary>
        /// Shows the template window, or brings the existing one forward. The work runs in an async
        /// UI-thread delegate, and the TaskCompletionSource lets the caller await its real
        /// completion or failure, which the fire-and-forget delegate could not report otherwise.
        /// </summary>
        private async Task OpenTemplateWindow()
        {
            var tcs = new TaskCompletionSource<bool>();
            // This async lambda becomes an async void Action, so errors are passed through tcs
            // rather than thrown to InvokeOnUiThread.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(async () =>
            {
                try
                {
                    // Only one template window exists at a time: if it is still open, restore it
                    // from minimized and focus it instead of building another.
                    if (_templateForm != null && !_templateForm.IsDisposed)
                    {
                        if (_templateForm.WindowState == FormWindowState.Minimized)
                        {
                            _templateForm.WindowState = FormWindowState.Normal;
                        }
                        _templateForm.BringToFront();
                        _templateForm.Focus();
                        tcs.TrySetResult(true);
                        return;
                    }

                    var form = new Form
                    {
                        Text = "RenmeTor Prompt Templates",
                        StartPosition = FormStartPosition.CenterParent,
                        Size = new Size(1000, 720),
                        MinimumSize = new Size(900, 640)
                    };

                    var webView = new WebView2
                    {
                        Dock = DockStyle.Fill
                    };

                    form.Controls.Add(webView);

                    // Uses its own profile folder, separate from the main window's WebView2
                    // folder.
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "RenmeTor",
                        "WebView2Templates");
                    Directory.CreateDirectory(userDataFolder);
                    webView.CreationProperties = new CoreWebView2CreationProperties
                    {
                        UserDataFolder = userDataFolder
                    };

                    // As in the main window, the message handler and settings can only be attached
                    // after the engine exists.
                    await webView.EnsureCoreWebView2Async();
                    webView.CoreWebView2.WebMessageReceived += TemplateWebView_WebMessageReceived;
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                    webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                    LogHelper.Debug("[Debug] AiRender: 模板WebView2 初始化完成");

                    var html = BuildTemplateHtml();
                    webView.NavigateToString(html);
                    LogHelper.Debug("[Debug] AiRender: 模板页面加载完成");

                    // On close, detach the handler, dispose the WebView2 and clear both fields so
                    // the next open builds a fresh window; the unsubscribe is wrapped because the
                    // engine may already be torn down.
                    form.FormClosed += (s, args) =>
                    {
                        try
                        {
                            if (_templateWebView?.CoreWebView2 != null)
                            {
                                _templateWebView.CoreWebView2.WebMessageReceived -= TemplateWebView_WebMessageReceived;
                            }
                        }
                        catch { }
                        if (_templateWebView != null)
                        {
                            _templateWebView.Dispose();
                            _templateWebView = null;
                        }
                        _templateForm = null;
                    };
                    // The fields are set only after the window has been fully built, so a failed
                    // build leaves no half-made window registered.
                    _templateForm = form;
                    _templateWebView = webView;
                    // Owned by this window, so it stays above it and is not treated as a separate
                    // top-level app window.
                    form.Show(this);
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));
            await tcs.Task;
        }

        /// <summary>
        /// Handles messages from the template page. "templateSelect" forwards a non-blank prompt to
        /// the main page as "templateApply" and closes the window; "templateClose" just closes it;
        /// anything else, and every exception, is ignored.
        /// </summary>
        private async void TemplateWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var json = ParseWebMessage(e);
                string action = json.Value<string>("action") ?? "";
                if (string.IsNullOrEmpty(action))
                {
                    return;
                }
                LogHelper.Debug("[Debug] AiRender: 模板消息 " + action);
                if (action == "templateSelect")
                {
                    string content = json.Value<string>("prompt") ?? "";
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        // SendPayload always posts to the main web view, so the chosen prompt
                        // reaches the main page, not the template page.
                        await SendPayload("templateApply", new { prompt = content });
                    }
                    if (_templateForm != null && !_templateForm.IsDisposed)
                    {
                        _templateForm.Close();
                    }
                    return;
                }
                if (action == "templateClose")
                {
                    if (_templateForm != null && !_templateForm.IsDisposed)
                    {
                        _templateForm.Close();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a page-supplied URL in the default browser. Only absolute http or https URIs are
        /// launched; a blank or non-web URL is ignored, and a malformed one throws in the Uri
        /// constructor and is only logged.
        /// </summary>
        private void HandleOpenExternal(JObject json)
        {
            string url = json.Value<string>("url") ?? "";
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            try
            {
                var uri = new Uri(url);
                if (!IsHttpOrHttps(uri))
                {
                    return;
                }
                // UseShellExecute hands the URL to the shell, which opens it with the registered
                // browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = uri.ToString(),
                    UseShellExecute = true
                });
            }
            catch
            {
                LogHelper.Info("外部链接打开失败。");
            }
        }

        /// <summary>
        /// One shared client for every render call, so connections are reused; its 3-minute timeout
        /// surfaces as TaskCanceledException, which the API methods turn into a timeout message.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(3)
            };
        }
        
        /// <summary>
        /// Writes the page's settings to the config file, but only when "saveKey" or "forceSave" is
        /// true. Any failure is logged and swallowed, so callers cannot tell whether the write
        /// happened.
        /// </summary>
        private void SaveConfig(JObject json)
        {
            bool saveKey = json.Value<bool?>("saveKey") ?? false;
            bool forceSave = json.Value<bool?>("forceSave") ?? false;
            if (!saveKey && !forceSave)
            {
                return;
            }
            try
            {
                string yoroKey = json.Value<string>("apiKeyYoro") ?? "";
                string officialKey = json.Value<string>("apiKeyOfficial") ?? "";
                string customKey = json.Value<string>("apiKeyCustom") ?? "";
                // With only forceSave set, keys are still protected and written and SaveKey is
                // stored as false. ApiKey gets the first non-blank of the yoro, official and
                // custom keys, in that order.
                var config = new ConfigData
                {
                    ApiKey = ProtectedDataHelper.ProtectString(FirstNonEmpty(yoroKey, officialKey, customKey)),
                    ApiKeyYoro = ProtectedDataHelper.ProtectString(yoroKey),
                    ApiKeyOfficial = ProtectedDataHelper.ProtectString(officialKey),
                    ApiKeyCustom = ProtectedDataHelper.ProtectString(customKey),
                    LastPrompt = json.Value<string>("lastPrompt") ?? "",
                    Theme = GlobalConfig.NormalizeTheme(json.Value<string>("theme") ?? "System"),
                    SaveKey = saveKey,
                    EndpointType = json.Value<string>("endpointType") ?? "yoro",
                    CustomEndpoint = json.Value<string>("customEndpoint") ?? "",
                    CustomProtocol = json.Value<string>("customProtocol") ?? "auto",
                    RenderMode = json.Value<string>("renderMode") ?? "base"
                };
                // The theme goes to GlobalConfig before the file write, so it takes effect even if
                // the write then fails.
                GlobalConfig.SetTheme(config.Theme);
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
            catch
            {
                LogHelper.Info("AI Render 配置写入失败。");
            }
        }

        /// <summary>
        /// Sends the stored settings to the page as a "configLoad" payload, always including a
        /// language code. A missing file sends only the language; a read or parse failure sends a
        /// minimal default set.
        /// </summary>
        private async Task SendConfig()
        {
            var language = "en";
            try
            {
                // Fallback chain for the language: the helper's value, then the installed, current
                // UI and current culture names, then "en"; a blank result also becomes "en".
                var ui = SystemLanguageHelper.GetSystemLanguageName();
                ui ??= CultureInfo.InstalledUICulture?.Name;
                ui ??= CultureInfo.CurrentUICulture?.Name;
                ui ??= CultureInfo.CurrentCulture?.Name;
                language = ui ?? "en";
                if (string.IsNullOrWhiteSpace(language))
                {
                    language = "en";
                }

                var path = GetConfigPathForRead();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    await SendPayload("configLoad", new { language });
                    return;
                }
                string json = File.ReadAllText(path);
                var data = JsonConvert.DeserializeObject<ConfigData>(json);
                // Every stored key is decoded back to plain text here, and the page receives the
                // decoded keys.
                string legacyKey = ProtectedDataHelper.UnprotectString(data?.ApiKey ?? "");
                string yoroKey = ProtectedDataHelper.UnprotectString(data?.ApiKeyYoro ?? "");
                string officialKey = ProtectedDataHelper.UnprotectString(data?.ApiKeyOfficial ?? "");
                string customKey = ProtectedDataHelper.UnprotectString(data?.ApiKeyCustom ?? "");
                // A file with only the single ApiKey is migrated in memory: the key goes to the
                // slot named by EndpointType, so "official" fills apiKeyOfficial, "custom" fills
                // apiKeyCustom, and any other value fills apiKeyYoro.
                if (string.IsNullOrEmpty(yoroKey) && string.IsNullOrEmpty(officialKey) && string.IsNullOrEmpty(customKey))
                {
                    string endpointType = data?.EndpointType ?? "yoro";
                    if (endpointType == "official")
                    {
                        officialKey = legacyKey;
                    }
                    else if (endpointType == "custom")
                    {
                        customKey = legacyKey;
                    }
                    else
                    {
                        yoroKey = legacyKey;
                    }
                }
                // GlobalConfig's theme wins over the file's Theme, as in GetSavedTheme.
                string theme;
                if (!GlobalConfig.TryGetTheme(out theme))
                {
                    theme = data?.Theme ?? "System";
                }
                await SendPayload("configLoad", new
                {
                    apiKeyYoro = yoroKey,
                    apiKeyOfficial = officialKey,
                    apiKeyCustom = customKey,
                    lastPrompt = data?.LastPrompt ?? "",
                    theme,
                    saveKey = data?.SaveKey ?? true,
                    endpointType = data?.EndpointType ?? "yoro",
                    customEndpoint = data?.CustomEndpoint ?? "",
                    customProtocol = string.IsNullOrWhiteSpace(data?.CustomProtocol) ? "auto" : data.CustomProtocol,
                    renderMode = string.IsNullOrWhiteSpace(data?.RenderMode) ? "base" : data.RenderMode,
                    language
                });
            }
            catch
            {
                // The error reply carries no keys, so the page starts with empty key fields.
                await SendPayload("configLoad", new
                {
                    language,
                    theme = GlobalConfig.GetTheme(),
                    customProtocol = "auto",
                    renderMode = "base"
                });
            }
        }

        /// <summary>
        /// Turns an incoming message into a JObject. WebMessageAsJson is the JSON encoding of
        /// whatever the page posted, so a page that posts JSON.stringify(obj) arrives as a JSON
        /// string and is parsed a second time; any other shape or parse error yields an empty
        /// JObject.
        /// </summary>
        private static JObject ParseWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            string raw = e.WebMessageAsJson;
            try
            {
                var token = JToken.Parse(raw);
                if (token.Type == JTokenType.String)
                {
                    return JObject.Parse(token.ToString());
                }
                if (token.Type == JTokenType.Object)
                {
                    return (JObject)token;
                }
            }
            catch { }
            return new JObject();
        }

        /// <summary>
        /// Success reply with payload {ok: true}.
        /// </summary>
        private async Task SendOk(string action)
        {
            await SendPayload(action, new { ok = true });
        }

        /// <summary>
        /// Error reply: the payload is {message}, posted under the same action the page sent, or
        /// "error" from the router.
        /// </summary>
        private async Task SendError(string action, string message)
        {
            await SendPayload(action, new { message });
        }

        /// <summary>
        /// Wraps a payload in {action, payload} and posts it to the main page only. Before the
        /// engine exists the message is dropped silently; the method does no real async work but
        /// stays a Task so callers can await it uniformly.
        /// </summary>
        private async Task SendPayload(string action, object payload)
        {
            if (_webView?.CoreWebView2 == null)
            {
                return;
            }
            var envelope = new { action, payload };
            var json = JsonConvert.SerializeObject(envelope);
            // Posted as a string, so the page must JSON.parse the event data itself.
            _webView.CoreWebView2.PostWebMessageAsString(json);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Scheme names from Uri are lower-case, so this exact comparison accepts any casing
        /// written in the original URL.
        /// </summary>
        private static bool IsHttpOrHttps(Uri? uri)
        {
            return uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Answers a "render" request: reads every option with a default, checks that a key and
        /// base image are present and that inpaint has marks, calls the image API and replies with
        /// the image and its decoded size. Only errors from the API call are caught here; the
        /// router catches the rest.
        /// </summary>
        private async Task HandleRender(JObject json)
        {
            string apiKey = json.Value<string>("apiKey") ?? "";
            string base64 = json.Value<string>("base64") ?? "";
            string baseMime = json.Value<string>("baseMime") ?? "image/png";
            string prompt = json.Value<string>("prompt") ?? "";
            string sizeParam = json.Value<string>("sizeParam") ?? "1K";
            string endpointBase = json.Value<string>("endpointBase") ?? "";
            string referenceBase64 = json.Value<string>("referenceBase64") ?? "";
            string referenceMime = json.Value<string>("referenceMime") ?? "image/png";
            bool inpaint = json.Value<bool?>("inpaint") ?? false;
            string endpointProtocol = json.Value<string>("endpointProtocol") ?? "auto";
            // A missing or non-array "marks" gives an empty list, never null.
            var marksToken = json["marks"] as JArray;
            var marks = ParseMarks(marksToken);

            if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(base64))
            {
                await SendError("render", "Missing API key or image");
                return;
            }
            // An empty endpoint becomes the public Gemini API base, so automatic protocol
            // selection picks the Gemini format.
            if (string.IsNullOrEmpty(endpointBase))
            {
                endpointBase = "https://generativelanguage.googleapis.com/";
            }
            // Inpaint mode requires at least one mark.
            if (inpaint)
            {
                if (marks == null || marks.Count == 0)
                {
                    await SendError("render", "Missing marks");
                    return;
                }
            }

            try
            {
                string outputBase64 = await CallImageApi(apiKey, base64, baseMime, prompt, sizeParam, endpointBase, referenceBase64, referenceMime, marks, inpaint, endpointProtocol);
                int outputWidth = 0;
                int outputHeight = 0;
                // Size is reported as 0×0 when the returned data cannot be decoded as an image;
                // the base64 is still sent.
                if (!TryGetImageSize(outputBase64, out outputWidth, out outputHeight))
                {
                    outputWidth = 0;
                    outputHeight = 0;
                }
                await SendPayload("render", new { base64 = outputBase64, width = outputWidth, height = outputHeight });
            }
            catch (Exception ex)
            {
                await SendError("render", ex.Message);
            }
        }

        /// <summary>
        /// Answers a "save" request with a file dialog. A non-empty error string decides the reply;
        /// otherwise {ok} is true when a file was written and false when the dialog was cancelled.
        /// </summary>
        private async Task HandleSave(JObject json)
        {
            string base64 = json.Value<string>("base64") ?? "";
            string suggestedName = json.Value<string>("suggestedName") ?? "AI_Render";
            if (string.IsNullOrEmpty(base64))
            {
                await SendError("save", "Missing image");
                return;
            }
            string error;
            bool ok = SaveImageWithDialog(base64, suggestedName, out error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                await SendError("save", error);
                return;
            }
            await SendPayload("save", new { ok });
        }

        /// <summary>
        /// Chooses the wire format: "gemini" or "generic" as endpointProtocol, case- and
        /// space-insensitive, force a format, and any other value, including "auto", decides from
        /// the endpoint URL.
        /// </summary>
        private async Task<string> CallImageApi(string apiKey, string base64, string baseMime, string prompt, string sizeParam, string endpointBase, string referenceBase64, string referenceMime, IList<MarkInfo>? marks, bool inpaint, string endpointProtocol)
        {
            string protocol = (endpointProtocol ?? "").Trim().ToLowerInvariant();
            if (protocol == "gemini")
            {
                return await CallGeminiApi(apiKey, base64, baseMime, prompt, sizeParam, endpointBase, referenceBase64, referenceMime, marks, inpaint);
            }
            if (protocol == "generic")
            {
                return await CallGenericImageApi(apiKey, base64, baseMime, prompt, sizeParam, endpointBase, referenceBase64, referenceMime, marks, inpaint);
            }
            if (LooksLikeGeminiEndpoint(endpointBase))
            {
                return await CallGeminiApi(apiKey, base64, baseMime, prompt, sizeParam, endpointBase, referenceBase64, referenceMime, marks, inpaint);
            }
            return await CallGenericImageApi(apiKey, base64, baseMime, prompt, sizeParam, endpointBase, referenceBase64, referenceMime, marks, inpaint);
        }

        /// <summary>
        /// URL heuristic for automatic mode, checked in order: blank gives Gemini, any "openai.com"
        /// gives generic even if other markers are present, the public Gemini host or a second
        /// hard-coded host gives Gemini, and "generatecontent" anywhere gives Gemini.
        /// </summary>
        private static bool LooksLikeGeminiEndpoint(string endpointBase)
        {
            if (string.IsNullOrWhiteSpace(endpointBase)) return true;
            string lower = endpointBase.ToLowerInvariant();
            if (lower.Contains("openai.com")) return false;
            if (lower.Contains("generativelanguage.googleapis.com") || lower.Contains("api.yoro.ren")) return true;
            if (lower.Contains("generatecontent")) return true;
            return false;
        }

        /// <summary>
        /// Builds a generateContent request: instruction text first, then the base image, then the
        /// optional reference image, asking for an image-only response. The first inline image in
        /// the first candidate is returned as bare base64; HTTP errors become exceptions with
        /// messages chosen by status code.
        /// </summary>
        private async Task<string> CallGeminiApi(string apiKey, string base64, string baseMime, string prompt, string sizeParam, string endpointBase, string referenceBase64, string referenceMime, IList<MarkInfo>? marks, bool inpaint)
        {
            var parts = new List<object>();
            var instructionParts = new List<string>();
            // Without inpainting, a reference image is a style guide; the text calls it the second
            // image because it is added after the base image below.
            if (!string.IsNullOrWhiteSpace(referenceBase64) && !inpaint)
            {
                instructionParts.Add("Respect the base image content and composition. The second image is the reference image; use it only for overall style, lighting, material tone, and color palette, without copying objects or layout.");
            }
            if (inpaint)
            {
                instructionParts.Add("High quality, high detail, photorealistic.");
                // With inpainting and a reference, the reference is treated as the marked-up copy,
                // so box instructions replace the mark list; without a reference the marks are
                // described as text.
                if (!string.IsNullOrWhiteSpace(referenceBase64))
                {
                    instructionParts.Add("Only modify the content inside the red marked regions in the second image. Keep all other regions unchanged.");
                    instructionParts.Add("Do NOT include any red boxes, outlines, or annotation text in the output image.");
                }
                else
                {
                    string markInstruction = BuildMarkInstruction(marks);
                    if (!string.IsNullOrWhiteSpace(markInstruction))
                    {
                        instructionParts.Add(markInstruction);
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(prompt))
            {
                instructionParts.Add(prompt.Trim());
            }
            // Parts are joined by newlines; if everything is blank, no text part is sent and the
            // request holds only images.
            string finalPrompt = string.Join("\n", instructionParts).Trim();
            if (!string.IsNullOrWhiteSpace(finalPrompt))
            {
                parts.Add(new { text = finalPrompt });
            }
            // MIME types not starting with "image/" are replaced by image/png, so the declared
            // type can differ from the real bytes.
            parts.Add(new { inlineData = new { mimeType = NormalizeMime(baseMime, "image/png"), data = base64 } });
            if (!string.IsNullOrWhiteSpace(referenceBase64))
            {
                parts.Add(new { inlineData = new { mimeType = NormalizeMime(referenceMime, "image/png"), data = referenceBase64 } });
            }

            // imageSize passes sizeParam through unchanged, for example the default "1K".
            var payload = new
            {
                contents = new[] { new { parts = parts.ToArray() } },
                generationConfig = new
                {
                    responseModalities = new[] { "IMAGE" },
                    imageConfig = new { imageSize = sizeParam }
                },
                safetySettings = new[]
                {
                    new { category = "HARM_CATEGORY_HARASSMENT", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_HATE_SPEECH", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_SEXUALLY_EXPLICIT", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_DANGEROUS_CONTENT", threshold = "BLOCK_NONE" },
                    new { category = "HARM_CATEGORY_CIVIC_INTEGRITY", threshold = "BLOCK_NONE" }
                }
            };

            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            // The API key goes in the query string as key=, unless the URL already contains one.
            string url = BuildGeminiRequestUrl(endpointBase, apiKey);
            HttpResponseMessage response;
            // The shared client's 3-minute timeout shows up as TaskCanceledException, which
            // becomes a message suggesting a lower resolution or a smaller reference image.
            try
            {
                response = await HttpClient.PostAsync(url, content);
            }
            catch (TaskCanceledException)
            {
                throw new Exception("请求超时，请尝试降低分辨率或减少参考图大小后重试。");
            }
            // Disposing the response releases the connection even when an error is thrown inside.
            using (response)
            {
                string result = await response.Content.ReadAsStringAsync();
                // 401/403 get an invalid-key message, 429 a rate-limit message, 408/504 a timeout
                // message, and others a generic one; the body is appended, cut to 400 characters.
                if (!response.IsSuccessStatusCode)
                {
                    int status = (int)response.StatusCode;
                    string detail = string.IsNullOrWhiteSpace(result) ? "" : " 详情: " + TrimErrorDetail(result);
                    if (status == 401 || status == 403)
                    {
                        throw new Exception($"API Key 无效或无权限 (HTTP {status})。{detail}");
                    }
                    if (status == 429)
                    {
                        throw new Exception($"请求过于频繁 (HTTP {status})，请稍后重试。{detail}");
                    }
                    if (status == 408 || status == 504)
                    {
                        throw new Exception($"请求超时 (HTTP {status})，请稍后重试。{detail}");
                    }
                    throw new Exception($"请求失败 (HTTP {status})。{detail}");
                }
                JObject jsonResponse = JObject.Parse(result);
                // Only the first candidate is read; a missing path anywhere yields null, which
                // ends in "No image returned".
                var responseParts = jsonResponse["candidates"]?[0]?["content"]?["parts"];
                if (responseParts != null)
                {
                    foreach (var p in responseParts)
                    {
                        // Accepts both camelCase and snake_case part names, and skips text parts
                        // and empty data to return the first non-blank image.
                        var data = p["inlineData"] ?? p["inline_data"];
                        if (data != null)
                        {
                            string? b64 = data["data"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(b64))
                            {
                                return b64;
                            }
                        }
                    }
                }
            }
            throw new Exception("No image returned");
        }

        /// <summary>
        /// Sends one JSON object {prompt, image, reference, size} with images as data URLs to the
        /// endpoint exactly as given, using Bearer auth when a key exists. Whatever image
        /// TryExtractBase64FromGenericResponse finds in the body is returned.
        /// </summary>
        private async Task<string> CallGenericImageApi(string apiKey, string base64, string baseMime, string prompt, string sizeParam, string endpointBase, string referenceBase64, string referenceMime, IList<MarkInfo>? marks, bool inpaint)
        {
            if (string.IsNullOrWhiteSpace(endpointBase))
            {
                throw new Exception("Invalid endpoint URL.");
            }
            // The fixed instruction always comes first and the user prompt after it. For inpaint
            // with marks and no reference, "add a tree" becomes the quality prefix, then the mark
            // list, then "add a tree".
            string combinedPrompt = prompt ?? "";
            string markInstruction = BuildMarkInstruction(marks);
            if (inpaint)
            {
                string repairPrefix = "High quality, high detail, photorealistic.";
                if (!string.IsNullOrWhiteSpace(referenceBase64))
                {
                    string repair = "Only modify the content inside the red marked regions in the reference image. Keep all other regions unchanged. Do NOT include any red boxes, outlines, or annotation text in the output image.";
                    repair = repairPrefix + " " + repair;
                    combinedPrompt = string.IsNullOrWhiteSpace(combinedPrompt) ? repair : repair + " " + combinedPrompt.Trim();
                }
                else if (!string.IsNullOrWhiteSpace(markInstruction))
                {
                    string repair = repairPrefix + " " + markInstruction;
                    combinedPrompt = string.IsNullOrWhiteSpace(combinedPrompt) ? repair : repair + " " + combinedPrompt.Trim();
                }
                else
                {
                    combinedPrompt = string.IsNullOrWhiteSpace(combinedPrompt) ? repairPrefix : repairPrefix + " " + combinedPrompt.Trim();
                }
            }
            else if (!string.IsNullOrWhiteSpace(markInstruction))
            {
                // Outside inpaint mode, marks still prefix the prompt whenever there are any.
                combinedPrompt = string.IsNullOrWhiteSpace(combinedPrompt) ? markInstruction : markInstruction + " " + combinedPrompt.Trim();
            }
            var payload = new
            {
                prompt = combinedPrompt,
                image = "data:" + NormalizeMime(baseMime, "image/png") + ";base64," + base64,
                reference = string.IsNullOrWhiteSpace(referenceBase64)
                    ? null
                    : "data:" + NormalizeMime(referenceMime, "image/png") + ";base64," + referenceBase64,
                size = sizeParam
            };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            // Unlike the Gemini path, no path is appended; the endpoint must be the full request
            // URL.
            string url = NormalizeFullUrl(endpointBase);
            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = content;
                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                }
                HttpResponseMessage response;
                try
                {
                    response = await HttpClient.SendAsync(request);
                }
                catch (TaskCanceledException)
                {
                    throw new Exception("请求超时，请尝试降低分辨率或减少参考图大小后重试。");
                }
                using (response)
                {
                    string result = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        int status = (int)response.StatusCode;
                        string detail = string.IsNullOrWhiteSpace(result) ? "" : " 详情: " + TrimErrorDetail(result);
                        throw new Exception($"请求失败 (HTTP {status})。{detail}");
                    }
                    // A success status with no recognizable image falls through to "No image
                    // returned".
                    string extracted = TryExtractBase64FromGenericResponse(result);
                    if (!string.IsNullOrWhiteSpace(extracted))
                    {
                        return extracted;
                    }
                }
            }
            throw new Exception("No image returned");
        }

        private static string BuildGeminiRequestUrl(string endpointBase, string apiKey)
        {
            string normalized = (endpointBase ?? "").Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                normalized = "https://generativelanguage.googleapis.com/";
            }
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
            {
                if (!(normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    normalized = "https://" + normalized;
                }
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out uri))
                {
                    throw new Exception("Invalid endpoint URL.");
                }
            }
            // A full generateContent URL keeps its original query string, and the key is appended
            // only if no key= is present.
            if (LooksLikeGenerateContentPath(uri.AbsolutePath))
            {
                return AppendApiKeyIfMissing(normalized, apiKey);
            }
            string basePath = NormalizeEndpointBase(normalized);
            string full = basePath + "v1beta/models/" + ModelName + ":generateContent";
            return AppendApiKeyIfMissing(full, apiKey);
        }

        /// <summary>
        /// Same scheme repair as BuildGeminiRequestUrl, but returns the whole URI, query included;
        /// a blank endpoint throws.
        /// </summary>
        private static string NormalizeFullUrl(string endpoint)
        {
            string normalized = (endpoint ?? "").Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                throw new Exception("Invalid endpoint URL.");
            }
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
            {
                if (!(normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    normalized = "https://" + normalized;
                }
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out uri))
                {
                    throw new Exception("Invalid endpoint URL.");
                }
            }
            return uri.ToString();
        }

        /// <summary>
        /// Case-insensitive test on the path only: ":generateContent" anywhere, a trailing
        /// "/generateContent", or "/models/" together with "generatecontent".
        /// </summary>
        private static bool LooksLikeGenerateContentPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            string lower = path.ToLowerInvariant();
            return lower.Contains(":generatecontent") || lower.EndsWith("/generatecontent") || (lower.Contains("/models/") && lower.Contains("generatecontent"));
        }

        /// <summary>
        /// Adds key=&lt;escaped key&gt; with ? or &amp; depending on whether a query exists. A
        /// blank key leaves the URL unchanged.
        /// </summary>
        private static string AppendApiKeyIfMissing(string url, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return url;
            }
            // Any "key=" substring counts, so a URL containing "apikey=" or "key=" inside the path
            // also gets no key added.
            if (url.IndexOf("key=", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return url;
            }
            string encoded = Uri.EscapeDataString(apiKey);
            if (url.Contains("?"))
            {
                return url + "&key=" + encoded;
            }
            return url + "?key=" + encoded;
        }

        private static string NormalizeEndpointBase(string endpointBase)
        {
            string normalized = (endpointBase ?? "").Trim();
            if (string.IsNullOrEmpty(normalized))
            {
                return "https://generativelanguage.googleapis.com/";
            }
            if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
            {
                if (!(normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    || normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                {
                    normalized = "https://" + normalized;
                }
                if (!Uri.TryCreate(normalized, UriKind.Absolute, out uri))
                {
                    throw new Exception("Invalid endpoint URL.");
                }
            }
            // A port of -1 tells UriBuilder to omit the port, so default ports do not appear in
            // the text.
            var builder = new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port)
            {
                Path = uri.AbsolutePath
            };
            string result = builder.Uri.ToString();
            if (!result.EndsWith("/"))
            {
                result += "/";
            }
            return result;
        }

        /// <summary>
        /// Shows a save dialog on the UI thread and writes the decoded image. The format follows
        /// the chosen name: ".jpg" saves JPEG and anything else PNG, so a ".jpeg" name is written
        /// as PNG data. Cancelling gives false with no error; decode or write failures give false
        /// plus the exception message.
        /// </summary>
        private static bool SaveImageWithDialog(string base64, string suggestedName, out string error)
        {
            bool saved = false;
            string localError = "";
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    using (var sfd = new SaveFileDialog())
                    {
                        sfd.Filter = "PNG|*.png|JPG|*.jpg";
                        sfd.FileName = suggestedName;
                        // ShowDialog blocks until the user closes the dialog; the results are read
                        // from saved and localError right after InvokeOnUiThread returns.
                        if (sfd.ShowDialog() == DialogResult.OK)
                        {
                            using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
                            using (var bitmap = new Bitmap(ms))
                            {
                                ImageFormat fmt = sfd.FileName.ToLower().EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png;
                                bitmap.Save(sfd.FileName, fmt);
                            }
                            saved = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    localError = ex.Message;
                }
            }));
            error = localError;
            return saved;
        }

        /// <summary>
        /// Converts the page's mark array into MarkInfo objects, skipping non-object entries and
        /// non-object points; missing numbers become 0 and missing text becomes empty. Always
        /// returns a list, empty when the input is null.
        /// </summary>
        private static List<MarkInfo> ParseMarks(JArray? marks)
        {
            var result = new List<MarkInfo>();
            if (marks == null)
            {
                return result;
            }
            foreach (var token in marks)
            {
                if (token is not JObject obj)
                {
                    continue;
                }
                var mark = new MarkInfo
                {
                    Type = obj.Value<string>("type") ?? "",
                    Text = obj.Value<string>("text") ?? ""
                };
                var boundsToken = obj["bounds"] as JObject;
                if (boundsToken != null)
                {
                    mark.Bounds = new MarkBounds
                    {
                        X = boundsToken.Value<double?>("x") ?? 0,
                        Y = boundsToken.Value<double?>("y") ?? 0,
                        W = boundsToken.Value<double?>("w") ?? 0,
                        H = boundsToken.Value<double?>("h") ?? 0
                    };
                }
                var pointsToken = obj["points"] as JArray;
                if (pointsToken != null)
                {
                    foreach (var pt in pointsToken)
                    {
                        if (pt is JObject pObj)
                        {
                            mark.Points.Add(new MarkPoint
                            {
                                X = pObj.Value<double?>("x") ?? 0,
                                Y = pObj.Value<double?>("y") ?? 0
                            });
                        }
                    }
                }
                result.Add(mark);
            }
            return result;
        }

        /// <summary>
        /// Formats marks as a numbered text list for the model, starting with a header. A mark with
        /// a box becomes "- 1. rect [0.123,0.5,0.25,0.333] : note", with up to three decimals and a
        /// dot separator thanks to the invariant culture; one without a box is listed as freehand
        /// and its points are not sent. Empty input gives "".
        /// </summary>
        private static string BuildMarkInstruction(IList<MarkInfo>? marks)
        {
            if (marks == null || marks.Count == 0)
            {
                return "";
            }
            var sb = new StringBuilder();
            sb.AppendLine("Marked regions (coordinates are normalized 0-1 relative to the image):");
            for (int i = 0; i < marks.Count; i++)
            {
                var mark = marks[i];
                // A blank note becomes "No note" so every line has text after the colon.
                string text = string.IsNullOrWhiteSpace(mark.Text) ? "No note" : mark.Text.Trim();
                if (mark.Bounds != null)
                {
                    sb.AppendLine(FormattableString.Invariant($"- {i + 1}. {mark.Type} [{mark.Bounds.X:0.###},{mark.Bounds.Y:0.###},{mark.Bounds.W:0.###},{mark.Bounds.H:0.###}] : {text}"));
                }
                else
                {
                    sb.AppendLine($"- {i + 1}. {mark.Type} (freehand) : {text}");
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, unchanged and untrimmed;
        /// "" if none qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return "";
        }

        /// <summary>
        /// Keeps a trimmed MIME type only if it starts with "image/", in any case; so " image/jpeg
        /// " becomes "image/jpeg" and "application/pdf" becomes the fallback.
        /// </summary>
        private static string NormalizeMime(string mime, string fallback)
        {
            if (string.IsNullOrWhiteSpace(mime))
            {
                return fallback;
            }
            string trimmed = mime.Trim();
            if (trimmed.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
            return fallback;
        }

        /// <summary>
        /// Decodes the base64 with GDI+ just to read its pixel size; any decode or format failure
        /// returns false with both sizes 0.
        /// </summary>
        private static bool TryGetImageSize(string base64, out int width, out int height)
        {
            width = 0;
            height = 0;
            if (string.IsNullOrWhiteSpace(base64))
            {
                return false;
            }
            try
            {
                using (var ms = new MemoryStream(Convert.FromBase64String(base64)))
                using (var bitmap = new Bitmap(ms))
                {
                    width = bitmap.Width;
                    height = bitmap.Height;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for an image in a generic response, in this order: a top-level "image", then
        /// data[0] as b64_json, base64 or data, then "result", each with any data-URL prefix
        /// removed. If the body is not JSON or has none of these, the raw body is returned only
        /// when it looks like base64.
        /// </summary>
        private static string TryExtractBase64FromGenericResponse(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return "";
            }
            try
            {
                var root = JToken.Parse(content);
                string? image = root["image"]?.ToString();
                if (!string.IsNullOrWhiteSpace(image))
                {
                    return StripDataUrlPrefix(image);
                }
                // Only the first element of "data" is inspected.
                var data = root["data"] as JArray;
                if (data != null && data.Count > 0)
                {
                    var item = data[0];
                    string? b64 = item?["b64_json"]?.ToString()
                        ?? item?["base64"]?.ToString()
                        ?? item?["data"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(b64))
                    {
                        return StripDataUrlPrefix(b64);
                    }
                }
                string? result = root["result"]?.ToString();
                if (!string.IsNullOrWhiteSpace(result))
                {
                    return StripDataUrlPrefix(result);
                }
            }
            catch
            {
            }
            if (!LooksLikeBase64(content))
            {
                return "";
            }
            return content.Trim();
        }

        /// <summary>
        /// Rough base64 test: at least 64 characters after trimming, using only letters, digits,
        /// '+', '/', '=', CR and LF. Spaces and the URL-safe '-' and '_' make it fail, and letters
        /// are checked with char.IsLetterOrDigit, which also accepts non-ASCII letters.
        /// </summary>
        private static bool LooksLikeBase64(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }
            string trimmed = input.Trim();
            if (trimmed.Length < 64)
            {
                return false;
            }
            foreach (char c in trimmed)
            {
                if (!char.IsLetterOrDigit(c) && c != '+' && c != '/' && c != '=' && c != '\n' && c != '\r')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Drops everything up to and including the first comma, so "data:image/png;base64,AAAA"
        /// becomes "AAAA"; plain base64 has no comma and is returned as is.
        /// </summary>
        private static string StripDataUrlPrefix(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            int comma = value.IndexOf(',');
            if (comma >= 0)
            {
                return value.Substring(comma + 1);
            }
            return value;
        }

        /// <summary>
        /// Caps error text at 400 characters plus "..." so long HTML or JSON error bodies stay
        /// readable in the page's error display.
        /// </summary>
        private static string TrimErrorDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail)) return "";
            return detail.Length <= 400 ? detail : detail.Substring(0, 400) + "...";
        }
    }
}
