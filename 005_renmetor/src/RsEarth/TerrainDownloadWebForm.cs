/*
 * Hosts a WebView2 page inside a Rhino window where the user picks a map area and downloads
 * terrain into the document, with JSON messages passing between the page and this host. On load
 * the form checks for the runtime, reads settings from a JSON file (or from older text files),
 * applies proxy settings, starts WebView2 in its own user-data folder and navigates to HTML built
 * from embedded resources with the last map position filled in. Each message from the page carries
 * an "action" that the handler dispatches: load or save settings, store the map position, start or
 * cancel generation, export a log, or test the proxy. Replies go back through SendPayload as an
 * {action, payload} string. A generation run works on a background task and reports to the page by
 * marshalling onto the form's thread, and the shared cancellation source is replaced for each run
 * and cancelled when the form closes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;

namespace RsEarth
{
    /// <summary>
    /// Form that owns the WebView2 control and the cancellation source for the latest generation
    /// run. The constructor only builds the window, and all WebView2 work waits for the Load event.
    /// </summary>
    public class TerrainDownloadWebForm : Form
    {
        /// <summary>
        /// Docked to fill the form. Its CoreWebView2 stays null until EnsureCoreWebView2Async
        /// completes, which SendPayload checks before posting.
        /// </summary>
        private readonly WebView2 _webView;
        /// <summary>
        /// Path of the JSON settings file, resolved once in the constructor. LoadConfig and
        /// SaveConfig read and overwrite the whole file on every call.
        /// </summary>
        private readonly string _configPath;
        private readonly RhinoDoc _doc;
        /// <summary>
        /// Source for the current generation run. HandleGenerate replaces it, HandleCancel cancels
        /// it, and closing the form cancels and disposes it.
        /// </summary>
        private CancellationTokenSource _cts;

        /// <summary>
        /// Answers a "configLoad" request with the stored settings. The token and proxy URL are
        /// kept protected on disk and are unprotected here, so the page receives plain text. If
        /// reading or unprotecting throws, the page still gets language, theme and the debug flag
        /// so it can render.
        /// </summary>
        private async Task SendConfig()
        {
            // Computed before the try so the fallback reply can use it too. A null language name
            // becomes "en".
            string langName = MyAiRenderPlugin.SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            try
            {
                var config = LoadConfig();
                await SendPayload("configLoad", new
                {
                    token = MyAiRenderPlugin.ProtectedDataHelper.UnprotectString(config.Token),
                    precisionIndex = config.PrecisionIndex,
                    maxTilesIndex = config.MaxTilesIndex,
                    generateBuildings = config.GenerateBuildings,
                    lat = config.LastLat,
                    lon = config.LastLon,
                    zoom = config.LastZoom,
                    proxyEnabled = config.ProxyEnabled,
                    proxyUrl = MyAiRenderPlugin.ProtectedDataHelper.UnprotectString(config.ProxyUrl),
                    theme = MyAiRenderPlugin.GlobalConfig.GetTheme(),
                    isDebug = IsDebugEnabled(),
                    language = langName
                });
            }
            catch
            {
                await SendPayload("configLoad", new { language = langName, theme = MyAiRenderPlugin.GlobalConfig.GetTheme(), isDebug = IsDebugEnabled() });
            }
        }

        /// <summary>
        /// Merges a "configSave" payload into the stored settings. Only keys present in the payload
        /// are changed, so a partial save keeps the other values. Theme goes to the plugin's global
        /// configuration instead of this file and does not set changed.
        /// </summary>
        private void SaveConfig(JObject json)
        {
            try
            {
                // A missing or non-object payload leaves the config untouched, but the proxy
                // settings are still reapplied below.
                var payload = json["payload"] as JObject;
                var config = LoadConfig();
                bool changed = false;
                if (payload != null)
                {
                    if (payload.TryGetValue("theme", out var themeToken))
                    {
                        MyAiRenderPlugin.GlobalConfig.SetTheme(themeToken?.ToString() ?? "");
                    }
                    if (payload.TryGetValue("token", out var tokenToken))
                    {
                        config.Token = MyAiRenderPlugin.ProtectedDataHelper.ProtectString(tokenToken?.ToString() ?? "");
                        changed = true;
                    }
                    if (payload.TryGetValue("precisionIndex", out var precisionToken))
                    {
                        // A value that cannot convert to int throws, and the outer catch then
                        // drops the whole save, because the file is written only after every key
                        // has been read.
                        config.PrecisionIndex = precisionToken.Value<int>();
                        changed = true;
                    }
                    if (payload.TryGetValue("maxTilesIndex", out var maxTilesToken))
                    {
                        config.MaxTilesIndex = maxTilesToken.Value<int>();
                        changed = true;
                    }
                    if (payload.TryGetValue("generateBuildings", out var genBuildingsToken))
                    {
                        config.GenerateBuildings = genBuildingsToken.Value<bool>();
                        changed = true;
                    }
                    if (payload.TryGetValue("proxyEnabled", out var proxyEnabledToken))
                    {
                        config.ProxyEnabled = proxyEnabledToken.Value<bool>();
                        changed = true;
                    }
                    if (payload.TryGetValue("proxyUrl", out var proxyUrlToken))
                    {
                        config.ProxyUrl = MyAiRenderPlugin.ProtectedDataHelper.ProtectString(proxyUrlToken?.ToString() ?? "");
                        changed = true;
                    }
                }

                // The file is rewritten only when a stored field changed. Proxy settings are
                // applied every time, even after a theme-only save.
                if (changed) SaveConfig(config);
                ApplyProxySettings(config);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the map position sent with "mapLocation". Each of lat, lon and zoom falls back to
        /// the stored value when it is absent or null, so a payload with only zoom keeps the old
        /// coordinates. No reply is sent.
        /// </summary>
        private void SaveLocation(JObject json)
        {
            try
            {
                var payload = json["payload"] as JObject;
                if (payload == null) return;
                var config = LoadConfig();
                config.LastLat = payload.Value<double?>("lat") ?? config.LastLat;
                config.LastLon = payload.Value<double?>("lon") ?? config.LastLon;
                config.LastZoom = payload.Value<int?>("zoom") ?? config.LastZoom;
                SaveConfig(config);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the JSON settings file when it exists and otherwise builds settings from the older
        /// text files. A file that deserializes to null, or any read or parse error, yields
        /// defaults, so callers never receive null.
        /// </summary>
        private TerrainConfig LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    return JsonConvert.DeserializeObject<TerrainConfig>(File.ReadAllText(_configPath)) ?? new TerrainConfig();
                }
                return LoadLegacyConfig();
            }
            catch
            {
                return new TerrainConfig();
            }
        }

        /// <summary>
        /// Builds settings from plain-text files in a per-user local data folder: a token file
        /// whose trimmed text is protected before it is stored, and a location file of three
        /// comma-separated values. Nothing is written back here, so the JSON file appears only when
        /// a later save happens.
        /// </summary>
        private TerrainConfig LoadLegacyConfig()
        {
            try
            {
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "rsEarth_Data");
                var config = new TerrainConfig();

                string tokenPath = Path.Combine(dataDir, "token.txt");
                if (File.Exists(tokenPath))
                {
                    string legacyToken = File.ReadAllText(tokenPath).Trim();
                    if (!string.IsNullOrEmpty(legacyToken))
                    {
                        config.Token = MyAiRenderPlugin.ProtectedDataHelper.ProtectString(legacyToken);
                    }
                }

                string locationPath = Path.Combine(dataDir, "location.txt");
                if (File.Exists(locationPath))
                {
                    // A text such as "40.1,116.3,12" splits into three parts and sets lat, lon and
                    // zoom. Any other count of parts ignores the file, and each part that fails to
                    // parse in the current culture keeps its default.
                    string[] parts = File.ReadAllText(locationPath).Split(',');
                    if (parts.Length == 3)
                    {
                        if (double.TryParse(parts[0], out double lat)) config.LastLat = lat;
                        if (double.TryParse(parts[1], out double lon)) config.LastLon = lon;
                        if (int.TryParse(parts[2], out int zoom)) config.LastZoom = zoom;
                    }
                }

                return config;
            }
            catch
            {
                return new TerrainConfig();
            }
        }

        /// <summary>
        /// Serializes the whole settings object as indented JSON over the file. Write errors are
        /// swallowed, so the caller is never told that a save failed.
        /// </summary>
        private void SaveConfig(TerrainConfig config)
        {
            try
            {
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passes the unprotected proxy URL, the enabled flag and the debug flag to TerrainNetwork,
        /// whose client the proxy test also uses.
        /// </summary>
        private static void ApplyProxySettings(TerrainConfig config)
        {
            TerrainNetwork.UpdateProxySettings(MyAiRenderPlugin.ProtectedDataHelper.UnprotectString(config.ProxyUrl), config.ProxyEnabled, IsDebugEnabled());
        }

        private static string GetWebView2ProxyArgs(TerrainConfig config)
        {
            if (config == null) return string.Empty;
            if (!IsDebugEnabled()) return string.Empty;
            if (!config.ProxyEnabled) return string.Empty;
            string url = MyAiRenderPlugin.ProtectedDataHelper.UnprotectString(config.ProxyUrl);
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var _)) return string.Empty;
            return $"--proxy-server={url.Trim()}";
        }

        /// <summary>
        /// Only sets the window size, the settings path and the docked WebView2. Loading settings
        /// and starting WebView2 are left to the Load handler.
        /// </summary>
        public TerrainDownloadWebForm(RhinoDoc doc)
        {
            _doc = doc;
            Text = "RenmeTor Terrain Download";
            MinimumSize = new Size(1200, 760);
            Size = new Size(1500, 900);
            StartPosition = FormStartPosition.CenterScreen;
            _configPath = MyAiRenderPlugin.AppConfigPaths.GetConfigPath("RhinoTerrainDownload_Config.json");
            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);
            Load += TerrainDownloadWebForm_Load;
            FormClosed += TerrainDownloadWebForm_FormClosed;
        }

        /// <summary>
        /// Treats WebView2 as usable when a runtime version string can be read. A missing runtime
        /// or an exception sets a user-facing message and returns false.
        /// </summary>
        internal static bool IsAvailable(out string message)
        {
            message = string.Empty;
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                if (string.IsNullOrWhiteSpace(version))
                {
                    message = "TerrainDownload 不可用：未检测到 WebView2 Runtime。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                message = "TerrainDownload 不可用：" + ex.Message;
                return false;
            }
        }

        private static bool IsDebugEnabled()
        {
            return MyAiRenderPlugin.DebugSettings.IsEnabled();
        }

        /// <summary>
        /// An async void event handler, so every failure has to be caught here; errors show a
        /// message box instead of reaching the WinForms loop. The order matters: creation
        /// properties, including the proxy argument, have to be set before EnsureCoreWebView2Async,
        /// because WebView2 reads them only when the core is created.
        /// </summary>
        private async void TerrainDownloadWebForm_Load(object sender, EventArgs e)
        {
            try
            {
                if (!IsAvailable(out var reason))
                {
                    MessageBox.Show(reason);
                    Close();
                    return;
                }

                // Defaults are used if loading settings or applying the proxy throws, so the
                // window still opens.
                var config = new TerrainConfig();
                try
                {
                    config = LoadConfig();
                    ApplyProxySettings(config);
                }
                catch
                {
                }

                // A dedicated user-data folder under local app data keeps this page's browser
                // profile apart from other WebView2 hosts. It is created up front.
                string userDataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenmeTor",
                    "WebView2Terrain");
                Directory.CreateDirectory(userDataDir);
                string proxyArgs = GetWebView2ProxyArgs(config);
                _webView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = userDataDir,
                    AdditionalBrowserArguments = proxyArgs
                };
                await _webView.EnsureCoreWebView2Async();
                // The message handler is attached before navigation, so the page's first requests
                // reach it.
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                MyAiRenderPlugin.LogHelper.Debug("[Debug] TerrainDownload: WebView2 初始化完成");

                // The page is loaded from an assembled string rather than a file, which is why its
                // CSS and script are inlined into it.
                string html = BuildWebUiHtml();
                _webView.NavigateToString(html);
                MyAiRenderPlugin.LogHelper.Debug("[Debug] TerrainDownload: WebView2 页面加载完成");
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels any running generation on close. The background task holds its own token, which
        /// is already cancelled, so disposing and clearing the source here does not affect that
        /// token. Exceptions thrown by cancellation callbacks are swallowed.
        /// </summary>
        private void TerrainDownloadWebForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Assembles one self-contained page from three embedded resources by plain replacement of
        /// marker text. Replace leaves the text unchanged when a marker is missing, so each marker
        /// must appear in the HTML resource for its value to be inserted. Numbers use the invariant
        /// culture, so a latitude such as 39.9042 is written with a dot on any system culture.
        /// </summary>
        private string BuildWebUiHtml()
        {
            string html = ReadResourceText("RenmeTor.WebUI.TerrainDownload.index.html");
            string css = ReadResourceText("RenmeTor.WebUI.styles.css");
            string js = ReadResourceText("RenmeTor.WebUI.TerrainDownload.app.js");

            html = html.Replace("/*__INLINE_CSS__*/", css);
            html = html.Replace("/*__INLINE_JS__*/", js);

            string sysLang = MyAiRenderPlugin.SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            html = html.Replace("__SYS_LANG__", sysLang);

            var config = LoadConfig();
            html = html.Replace("__INIT_LAT_VAL__", config.LastLat.ToString(CultureInfo.InvariantCulture));
            html = html.Replace("__INIT_LON_VAL__", config.LastLon.ToString(CultureInfo.InvariantCulture));
            html = html.Replace("__INIT_ZOOM_VAL__", config.LastZoom.ToString(CultureInfo.InvariantCulture));
            return html;
        }

        /// <summary>
        /// Resolves names against this class's assembly, so each name must match a resource
        /// embedded there.
        /// </summary>
        private string ReadResourceText(string name)
        {
            return MyAiRenderPlugin.EmbeddedResourceReader.ReadText(typeof(TerrainDownloadWebForm).Assembly, name);
        }

        /// <summary>
        /// The single entry point for page messages, dispatched on the "action" field. A message
        /// that cannot be parsed becomes an empty object and so ends in the "Invalid message"
        /// error. Unknown actions get no reply, and neither does "mapLocation". An exception thrown
        /// by a handler goes back as an "error" action carrying its message. The "generate" case
        /// waits only until the run has started.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var json = ParseWebMessage(e);
                string action = json.Value<string>("action") ?? "";
                if (string.IsNullOrEmpty(action))
                {
                    await SendError("error", "Invalid message");
                    return;
                }
                MyAiRenderPlugin.LogHelper.Debug("[Debug] TerrainDownload: 收到消息 " + action);
                switch (action)
                {
                    case "configLoad":
                        await SendConfig();
                        break;
                    case "configSave":
                        SaveConfig(json);
                        await SendOk("configSave");
                        break;
                    case "mapLocation":
                        SaveLocation(json);
                        break;
                    case "generate":
                        await HandleGenerate(json);
                        break;
                    case "cancel":
                        HandleCancel();
                        await SendOk("cancel");
                        break;
                    case "exportLog":
                        await HandleExportLog(json);
                        break;
                    case "proxyTest":
                        await HandleProxyTest(json);
                        break;
                }
            }
            catch (Exception ex)
            {
                await SendError("error", ex.Message);
            }
        }

        /// <summary>
        /// Tests the proxy values sent in the payload rather than the saved ones. They are passed
        /// to TerrainNetwork first; then the method checks debug mode, the enabled flag and that a
        /// proxy can be built, in that order, and finally sends a GET to a public status endpoint
        /// through the network client. Each outcome replies on "proxyTest" with ok and a message,
        /// and an HTTP failure such as 503 puts the status code in that message.
        /// </summary>
        private async Task HandleProxyTest(JObject json)
        {
            var payload = json["payload"] as JObject;
            string url = payload?.Value<string>("proxyUrl") ?? "";
            bool enabled = payload?.Value<bool?>("proxyEnabled") ?? false;
            bool isDebug = IsDebugEnabled();
            TerrainNetwork.UpdateProxySettings(url, enabled, isDebug);
            try
            {
                if (!isDebug)
                {
                    await SendPayload("proxyTest", new { ok = false, message = "仅在 Debug 模式下启用代理。" });
                    return;
                }
                if (!enabled)
                {
                    await SendPayload("proxyTest", new { ok = false, message = "代理未启用。" });
                    return;
                }
                if (!TerrainNetwork.TryCreateProxy(out var proxy, out var error))
                {
                    await SendPayload("proxyTest", new { ok = false, message = string.IsNullOrWhiteSpace(error) ? "代理配置无效。" : error });
                    return;
                }
                var response = await TerrainNetwork.GetOverpassClient().GetAsync("https://overpass-api.de/api/status");
                if (!response.IsSuccessStatusCode)
                {
                    await SendPayload("proxyTest", new { ok = false, message = $"测试失败: HTTP {(int)response.StatusCode}" });
                    return;
                }
                await SendPayload("proxyTest", new { ok = true, message = "代理连接正常。" });
            }
            catch (Exception ex)
            {
                await SendPayload("proxyTest", new { ok = false, message = "测试失败: " + ex.Message });
            }
        }

        /// <summary>
        /// Validates the payload, then starts terrain generation on a thread-pool task and returns
        /// at once; the page learns the result only through status, progress and error messages.
        /// North must exceed south and east must exceed west: north 40.0 with south 39.8 passes,
        /// while equal values, or both keys missing and read as 0, are rejected.
        /// </summary>
        private async Task HandleGenerate(JObject json)
        {
            var payload = json["payload"] as JObject;
            if (payload == null)
            {
                await SendError("generate", "Missing payload");
                return;
            }
            string token = payload.Value<string>("token") ?? "";
            var bounds = payload["bounds"] as JObject;
            if (string.IsNullOrWhiteSpace(token) || bounds == null)
            {
                await SendError("generate", "Invalid parameters");
                return;
            }

            var data = new EarthData
            {
                North = bounds.Value<double?>("north") ?? 0,
                South = bounds.Value<double?>("south") ?? 0,
                East = bounds.Value<double?>("east") ?? 0,
                West = bounds.Value<double?>("west") ?? 0,
                IsValid = true
            };
            if (data.North <= data.South || data.East <= data.West)
            {
                await SendError("generate", "Invalid bounds");
                return;
            }

            // Defaults apply when the page leaves a field out: step 2, at most 20 tiles, buildings
            // on. The values go to the generator as given.
            int step = payload.Value<int?>("step") ?? 2;
            int maxTiles = payload.Value<int?>("maxTiles") ?? 20;
            bool generateBuildings = payload.Value<bool?>("generateBuildings") ?? true;

            // Cancels and replaces any earlier run's source before starting, so a second
            // "generate" stops the first one. Each run keeps the token taken here, so a later
            // replacement does not change which source it listens to.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var cancelToken = _cts.Token;

            // The task is discarded, so every exception has to be caught inside it. Cancellation
            // turns into a status message and other errors into a "generate" error. The
            // generator's callbacks may run off the UI thread, which is why they go through the
            // Safe senders.
            _ = Task.Run(async () =>
            {
                try
                {
                    SendStatusSafe("正在生成地形...");
                    await TerrainGenerator.GenerateTerrain(
                        _doc,
                        data,
                        token,
                        step,
                        maxTiles,
                        generateBuildings,
                        (current, total, stage) => SendProgressSafe(current, total, stage),
                        message => SendStatusSafe(message),
                        cancelToken);
                    SendStatusSafe("完成");
                }
                catch (OperationCanceledException)
                {
                    SendStatusSafe("已取消");
                }
                catch (Exception ex)
                {
                    SendErrorSafe("generate", ex.Message);
                }
            });
        }

        /// <summary>
        /// Only requests cancellation. The source stays in place until the next run or the form's
        /// closing disposes it, and the "cancel" reply is sent whether or not a run was active.
        /// </summary>
        private void HandleCancel()
        {
            try
            {
                _cts?.Cancel();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves log text sent by the page to a file the user picks. The dialog runs on Rhino's UI
        /// thread through InvokeOnUiThread, and the TaskCompletionSource carries its outcome back
        /// to the await below. A cancelled dialog completes with false and sends no reply, and a
        /// write failure is reported as an "exportLog" error.
        /// </summary>
        private async Task HandleExportLog(JObject json)
        {
            var payload = json["payload"] as JObject;
            string content = payload?.Value<string>("content") ?? "";
            var tcs = new TaskCompletionSource<bool>();
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                try
                {
                    using (var dlg = new SaveFileDialog
                    {
                        Filter = "Text|*.txt",
                        FileName = "TerrainLog.txt"
                    })
                    {
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            File.WriteAllText(dlg.FileName, content ?? "");
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            tcs.TrySetResult(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));
            try
            {
                bool ok = await tcs.Task;
                if (ok) await SendOk("exportLog");
            }
            catch (Exception ex)
            {
                await SendError("exportLog", ex.Message);
            }
        }

        /// <summary>
        /// WebMessageAsJson gives the message as JSON text. A string posted by the page arrives as
        /// a JSON string literal whose content is parsed again as an object, while a posted object
        /// is used as it is. Any other type, or invalid JSON at either step, yields an empty
        /// JObject instead of throwing.
        /// </summary>
        private static JObject ParseWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            string json = e.WebMessageAsJson;
            try
            {
                var token = JToken.Parse(json);
                if (token.Type == JTokenType.String)
                {
                    return JObject.Parse(token.ToString());
                }
                if (token.Type == JTokenType.Object)
                {
                    return (JObject)token;
                }
            }
            catch
            {
            }
            return new JObject();
        }

        /// <summary>
        /// The reply reuses the request's action name with a payload of {ok: true}.
        /// </summary>
        private async Task SendOk(string action)
        {
            await SendPayload(action, new { ok = true });
        }

        /// <summary>
        /// Error replies carry only a message field and no ok flag.
        /// </summary>
        private async Task SendError(string action, string message)
        {
            await SendPayload(action, new { message });
        }

        private async Task SendStatus(string message)
        {
            await SendPayload("status", new { message });
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it queues the send with BeginInvoke and
        /// returns without waiting, because CoreWebView2 has to be used on the thread that created
        /// it.
        /// </summary>
        private void SendErrorSafe(string action, string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => { _ = SendError(action, message); }));
                return;
            }
            _ = SendError(action, message);
        }

        /// <summary>
        /// Marshals status text the same way, so generator callbacks on worker threads can report
        /// safely.
        /// </summary>
        private void SendStatusSafe(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => { _ = SendStatus(message); }));
                return;
            }
            _ = SendStatus(message);
        }

        /// <summary>
        /// Sends progress as current, total and stage, marshalled to the UI thread the same way as
        /// status.
        /// </summary>
        private void SendProgressSafe(int current, int total, string stage)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => { _ = SendPayload("progress", new { current, total, stage }); }));
                return;
            }
            _ = SendPayload("progress", new { current, total, stage });
        }

        /// <summary>
        /// Persisted settings. The JsonProperty names fix the keys written to the file, so renaming
        /// a property does not change the format. Token and ProxyUrl hold values produced by
        /// ProtectString. Keys missing from the file keep the defaults shown here, and
        /// MaxTilesIndex defaults to 0.
        /// </summary>
        private class TerrainConfig
        {
            [JsonProperty("Token")] public string Token { get; set; } = "";
            [JsonProperty("PrecisionIndex")] public int PrecisionIndex { get; set; } = 1;
            [JsonProperty("MaxTilesIndex")] public int MaxTilesIndex { get; set; }
            [JsonProperty("GenerateBuildings")] public bool GenerateBuildings { get; set; } = true;
            [JsonProperty("LastLat")] public double LastLat { get; set; } = 39.9042;
            [JsonProperty("LastLon")] public double LastLon { get; set; } = 116.4074;
            [JsonProperty("LastZoom")] public int LastZoom { get; set; } = 11;
            [JsonProperty("ProxyEnabled")] public bool ProxyEnabled { get; set; } = false;
            [JsonProperty("ProxyUrl")] public string ProxyUrl { get; set; } = "";
        }

        /// <summary>
        /// Serializes {action, payload} and posts it as a string, so the page gets JSON text that
        /// it parses itself. Messages sent before WebView2 is ready are dropped without notice, and
        /// the method finishes synchronously.
        /// </summary>
        private async Task SendPayload(string action, object payload)
        {
            if (_webView?.CoreWebView2 == null) return;
            string json = JsonConvert.SerializeObject(new { action, payload });
            _webView.CoreWebView2.PostWebMessageAsString(json);
            await Task.CompletedTask;
        }
    }
}
