/*
 * Hosts a WebView2 page that browses folders of Rhino .3dm files and imports a chosen model into
 * Rhino. The page sends JSON messages of the form {action, payload}.
 * CoreWebView2_WebMessageReceived routes each action to a handler, and every reply goes back
 * through SendPayload with the same action name. Disk scans and thumbnail rendering run on pool
 * threads, but replies are posted from the UI thread because the WebView2 core belongs to it. A
 * newer folder scan makes an older one stop through the shared _buildVersion counter. Imports hand
 * the file to the InsertAsset command through its static Pending fields and restore this window
 * when that command raises ImportFinished.
 */
using Microsoft.Web.WebView2.Core;
using MyAiRenderPlugin;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.FileIO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WinForms = System.Windows.Forms;

namespace RenmeTor.ModelLibrary
{
    /// <summary>
    /// Resizable host window whose whole client area is the web view. Its state is the config path,
    /// the thumbnail cache, and the scan counter that a new scan request advances.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public class ModelLibraryWebForm : Form
    {
        /// <summary>
        /// Created in the constructor, but its CoreWebView2 stays null until the Load handler has
        /// awaited initialization. Senders check for that and drop messages until then.
        /// </summary>
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        /// <summary>
        /// JSON file holding the browser settings; SendConfig reads it and SaveConfig rewrites it
        /// as a whole.
        /// </summary>
        private readonly string _configPath;
        /// <summary>
        /// On-disk PNG thumbnail cache under LocalApplicationData, created eagerly in the
        /// constructor so later writes can assume the folder exists.
        /// </summary>
        private readonly string _thumbCacheRoot;
        /// <summary>
        /// Incremented for each listFilesByFolder request; a running scan compares its captured
        /// value against this to know it has been superseded.
        /// </summary>
        private int _buildVersion = 0;
        /// <summary>
        /// In-memory base64 thumbnails keyed case-insensitively by path alone, kept for the form's
        /// lifetime; only the disk cache keys on write time.
        /// </summary>
        private readonly Dictionary<string, string> _thumbnailCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shape of the persisted config file; its defaults are the same fallbacks SendConfig and
        /// SaveConfig use when a field is missing.
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class ConfigData
        {
            [JsonProperty("LastRoot")]
            public string LastRoot { get; set; } = "";
            [JsonProperty("ViewMode")]
            public string ViewMode { get; set; } = "grid";
            [JsonProperty("SortMode")]
            public string SortMode { get; set; } = "name";
            [JsonProperty("RecentRoots")]
            public List<string> RecentRoots { get; set; } = new List<string>();
        }

        /// <summary>
        /// One folder that contains at least one .3dm file in a listFilesByFolder result; Name is
        /// the display label and Path the absolute folder.
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class GroupEntry
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public FileEntry[] Files { get; set; } = new FileEntry[0];
        }

        /// <summary>
        /// Serialized with Json.NET's default naming, so these files reach the page under the keys
        /// Name, Path and Modified, unlike the lowercase keys built in HandleListFiles.
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class FileEntry
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public string Modified { get; set; } = "";
        }

        /// <summary>
        /// Recursive node of the listFolderTree reply; Children is sorted by name
        /// case-insensitively when BuildFolderNode fills it.
        /// </summary>
        [Obfuscation(Exclude = true, ApplyToMembers = true)]
        private class FolderNode
        {
            public string Name { get; set; } = "";
            public string Path { get; set; } = "";
            public List<FolderNode> Children { get; set; } = new List<FolderNode>();
        }

        /// <summary>
        /// Win32 calls FocusRhinoWindow uses to bring Rhino's main window forward after an import
        /// is started.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// Answers configLoad with the saved settings plus the current theme and system language,
        /// which the page needs before it can render.
        /// </summary>
        private async System.Threading.Tasks.Task SendConfig()
        {
            string language = SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            try
            {
                var theme = MyAiRenderPlugin.GlobalConfig.GetTheme();
                // With no config file yet, the root path kept in the plugin settings seeds
                // lastRoot and becomes the only recent root, or the list is empty when that value
                // is blank.
                if (!File.Exists(_configPath))
                {
                    var legacy = LoadLegacyRoot();
                    await SendPayload("configLoad", new
                    {
                        lastRoot = legacy,
                        viewMode = "grid",
                        sortMode = "name",
                        recentRoots = string.IsNullOrWhiteSpace(legacy) ? new List<string>() : new List<string> { legacy },
                        theme,
                        language
                    });
                    return;
                }

                var json = File.ReadAllText(_configPath);
                // A file holding "null" deserializes to null, so every field falls back through
                // the null-conditional chain rather than throwing.
                var cfg = JsonConvert.DeserializeObject<ConfigData>(json);
                await SendPayload("configLoad", new
                {
                    lastRoot = cfg?.LastRoot ?? "",
                    viewMode = cfg?.ViewMode ?? "grid",
                    sortMode = cfg?.SortMode ?? "name",
                    recentRoots = cfg?.RecentRoots ?? new List<string>(),
                    theme,
                    language
                });
            }
            catch
            {
                // A read or parse failure still answers, but with language and theme only, so the
                // page must tolerate missing lastRoot, viewMode, sortMode and recentRoots.
                await SendPayload("configLoad", new { language, theme = MyAiRenderPlugin.GlobalConfig.GetTheme() });
            }
        }

        /// <summary>
        /// Reads the root folder stored in the plugin settings under MyModelLibPath; returns an
        /// empty string when the plugin instance is absent or the read throws.
        /// </summary>
        private string LoadLegacyRoot()
        {
            try
            {
                if (rsModel.Instance != null)
                {
                    return rsModel.Instance.Settings.GetString("MyModelLibPath", "") ?? "";
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Rewrites the whole config file from the configSave payload, so any field the page omits
        /// resets to its default rather than keeping the old value.
        /// </summary>
        private void SaveConfig(JObject json)
        {
            try
            {
                var payload = json["payload"] as JObject;
                var theme = payload?.Value<string>("theme") ?? string.Empty;
                // A blank theme leaves the global theme unchanged rather than clearing it.
                if (!string.IsNullOrWhiteSpace(theme))
                {
                    MyAiRenderPlugin.GlobalConfig.SetTheme(theme);
                }
                var cfg = new ConfigData
                {
                    LastRoot = payload?.Value<string>("lastRoot") ?? "",
                    ViewMode = payload?.Value<string>("viewMode") ?? "grid",
                    SortMode = payload?.Value<string>("sortMode") ?? "name",
                    RecentRoots = payload?["recentRoots"]?.ToObject<List<string>>() ?? new List<string>()
                };

                // Errors here are swallowed by the catch below; the message handler replies ok to
                // configSave either way.
                File.WriteAllText(_configPath, JsonConvert.SerializeObject(cfg, Formatting.Indented));

                // Mirrors the last root into the plugin settings so LoadLegacyRoot returns the
                // same folder if the config file is later missing.
                if (rsModel.Instance != null && !string.IsNullOrWhiteSpace(cfg.LastRoot))
                {
                    rsModel.Instance.Settings.SetString("MyModelLibPath", cfg.LastRoot);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a web message into a JObject. A message the page posted as a JSON string arrives
        /// as a quoted string literal and is parsed a second time; an object is used as is.
        /// Anything else, or bad JSON, yields an empty object, which the router rejects as having
        /// no action.
        /// </summary>
        private static JObject ParseWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            var raw = e.WebMessageAsJson;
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
            catch
            {
            }
            return new JObject();
        }

        private async System.Threading.Tasks.Task SendOk(string action)
        {
            await SendPayload(action, new { ok = true });
        }

        private async System.Threading.Tasks.Task SendError(string action, string message)
        {
            await SendPayload(action, new { message });
        }

        /// <summary>
        /// Serializes {action, payload} and posts it as a string message. Nothing is awaited
        /// inside, so this finishes synchronously and only returns a Task so handlers can await it
        /// uniformly.
        /// </summary>
        private async System.Threading.Tasks.Task SendPayload(string action, object payload)
        {
            // Before the Load handler finishes WebView2 initialization the core is null and the
            // reply is dropped without error.
            if (_webView?.CoreWebView2 == null)
            {
                return;
            }
            var json = JsonConvert.SerializeObject(new { action, payload });
            _webView.CoreWebView2.PostWebMessageAsString(json);
            await System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Reports scan progress as a listFilesByFolderProgress message. It is called from the pool
        /// thread running the scan, so it marshals onto the UI thread before touching the web view.
        /// </summary>
        private void SendBuildProgress(string root, int current, int total, string currentPath)
        {
            try
            {
                if (_webView == null || IsDisposed)
                {
                    return;
                }
                var payload = new { root, current, total, currentPath = currentPath ?? "" };
                // BeginInvoke queues rather than blocks, so the scan is not held up waiting for
                // the UI; messages arrive in the order they were queued.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() => SendPayloadSync("listFilesByFolderProgress", payload)));
                    return;
                }
                SendPayloadSync("listFilesByFolderProgress", payload);
            }
            catch (Exception ex)
            {
                LogHelper.Info("[Error] ModelLibrary: SendBuildProgress 异常 " + ex.Message);
            }
        }

        /// <summary>
        /// Synchronous form of SendPayload for marshalled callbacks; unlike it, serialization or
        /// posting failures are swallowed here.
        /// </summary>
        private void SendPayloadSync(string action, object payload)
        {
            try
            {
                if (_webView?.CoreWebView2 == null)
                {
                    return;
                }
                var json = JsonConvert.SerializeObject(new { action, payload });
                _webView.CoreWebView2.PostWebMessageAsString(json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets window size limits, prepares the thumbnail cache folder and hooks lifetime events.
        /// The web view is only created as a control here; its core starts in the Load handler.
        /// </summary>
        public ModelLibraryWebForm()
        {
            Text = "RenmeTor Model Library";
            MinimumSize = new Size(1100, 720);
            Size = new Size(1400, 860);
            StartPosition = FormStartPosition.CenterScreen;

            _configPath = AppConfigPaths.GetConfigPath("RhinoModelLibrary_Config.json");
            _thumbCacheRoot = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RenmeTor", "ModelLibraryThumbs");
            System.IO.Directory.CreateDirectory(_thumbCacheRoot);

            _webView = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Dock = DockStyle.Fill
            };
            Controls.Add(_webView);

            Load += ModelLibraryWebForm_Load;
            FormClosed += ModelLibraryWebForm_FormClosed;
            // ImportFinished is a static event, so the subscription keeps this form reachable
            // until FormClosed removes it.
            InsertAssetCommand.ImportFinished += HandleImportFinished;
        }

        /// <summary>
        /// Starts WebView2 with its own user data folder, wires the message handler and loads the
        /// inlined UI. Failures show a message box and leave the window with an empty web view.
        /// </summary>
        private async void ModelLibraryWebForm_Load(object sender, EventArgs e)
        {
            try
            {
                var dataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenmeTor",
                    "WebView2ModelLibrary");
                Directory.CreateDirectory(dataFolder);
                LogHelper.Debug("[Debug] ModelLibrary: WebView2 初始化");
                // Creation properties must be set before EnsureCoreWebView2Async, because they
                // apply only when the core is created.
                _webView.CreationProperties = new Microsoft.Web.WebView2.WinForms.CoreWebView2CreationProperties
                {
                    UserDataFolder = dataFolder
                };
                await _webView.EnsureCoreWebView2Async();
                // Hooked before navigation so the page's first messages, such as configLoad, are
                // not missed.
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                // The page is loaded from a string, so its CSS and script are inlined into it by
                // BuildWebUiHtml.
                var html = BuildWebUiHtml();
                _webView.NavigateToString(html);
                LogHelper.Debug("[Debug] ModelLibrary: WebView2 页面加载完成");
            }
            catch (Exception ex)
            {
                MessageBox.Show("WebView2 初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the static event subscription so a closed form no longer receives import
        /// notifications.
        /// </summary>
        private void ModelLibraryWebForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            InsertAssetCommand.ImportFinished -= HandleImportFinished;
        }

        /// <summary>
        /// Runs when the InsertAsset command reports it has finished. It may be raised off the UI
        /// thread, so it re-posts itself to the form's thread and then restores the minimized
        /// window.
        /// </summary>
        private void HandleImportFinished()
        {
            try
            {
                if (IsDisposed)
                {
                    return;
                }
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(HandleImportFinished));
                    return;
                }
                RestoreWindow();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Assembles one self-contained HTML document from three embedded resources by replacing
        /// the CSS and JS placeholder comments in index.html.
        /// </summary>
        private string BuildWebUiHtml()
        {
            var html = ReadResourceText("RenmeTor.WebUI.ModelLibrary.index.html");
            var css = ReadResourceText("RenmeTor.WebUI.styles.css");
            var js = ReadResourceText("RenmeTor.WebUI.ModelLibrary.app.js");
            var result = html.Replace("/*__INLINE_CSS__*/", css).Replace("/*__INLINE_JS__*/", js);
            var sysLang = SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            // The language token is replaced after the script is inlined, so __SYS_LANG__ inside
            // app.js is substituted as well.
            return result.Replace("__SYS_LANG__", sysLang);
        }

        private string ReadResourceText(string name)
        {
            var assembly = Assembly.GetExecutingAssembly();
            return MyAiRenderPlugin.EmbeddedResourceReader.ReadText(assembly, name);
        }

        /// <summary>
        /// Entry point for every message from the page. Each action answers with a message of the
        /// same name, except that an invalid message or any handler exception is answered with
        /// action "error" and the exception text.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var json = ParseWebMessage(e);
                string action = json.Value<string>("action") ?? "";
                // A message with no action, including one ParseWebMessage could not parse, gets an
                // error reply rather than being ignored.
                if (string.IsNullOrEmpty(action))
                {
                    await SendError("error", "Invalid message");
                    return;
                }
                LogHelper.Debug("[Debug] ModelLibrary: 收到消息 " + action);
                // An action not listed below falls through with no reply, so the page gets no
                // answer for it.
                switch (action)
                {
                    case "configLoad":
                        await SendConfig();
                        break;
                    case "configSave":
                        SaveConfig(json);
                        await SendOk("configSave");
                        break;
                    case "selectFolder":
                        await HandleSelectFolder();
                        break;
                    case "listFolders":
                        await HandleListFolders(json);
                        break;
                    case "listFiles":
                        await HandleListFiles(json);
                        break;
                    case "listFilesByFolder":
                        await HandleListFilesByFolder(json);
                        break;
                    case "listFolderTree":
                        await HandleListFolderTree(json);
                        break;
                    case "thumbnail":
                        await HandleThumbnail(json);
                        break;
                    case "import":
                        await HandleImport(json);
                        break;
                    case "importMultiple":
                        await HandleImportMultiple(json);
                        break;
                    case "openFolder":
                        if (TryOpenFolder(json, out var error))
                        {
                            await SendOk("openFolder");
                        }
                        else
                        {
                            await SendError("openFolder", error);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                await SendError("error", ex.Message);
            }
        }

        /// <summary>
        /// Validates the requested file, stores it in the InsertAsset command's static Pending
        /// fields for single placement, minimizes this window and queues the command on Rhino's UI
        /// thread. The ok reply is sent once the command is queued, not when placement finishes;
        /// HandleImportFinished later restores the window.
        /// </summary>
        private async System.Threading.Tasks.Task HandleImport(JObject json)
        {
            var payload = json["payload"] as JObject;
            string path = payload?.Value<string>("path") ?? "";
            string root = payload?.Value<string>("root") ?? "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                await SendError("import", "Invalid file path");
                return;
            }

            // These statics are how the path reaches the command, so they must be set before
            // RunScript executes it.
            InsertAssetCommand.PendingFilePath = path;
            InsertAssetCommand.PendingLibraryRoot = root;
            InsertAssetCommand.PendingMultiPlacement = false;

            // Minimizing first takes this window out of the way of the Rhino viewport while the
            // user places the model.
            await MinimizeWindowAsync();

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                // In Rhino, the leading ! cancels any running command first and the _ selects the
                // English command name; echo is off.
                RhinoApp.RunScript("!_InsertAsset", false);
                FocusRhinoWindow();
            }));
            await SendOk("import");
        }

        /// <summary>
        /// Same flow as HandleImport except PendingMultiPlacement is true. The payload still
        /// carries a single path, checked exactly as in HandleImport.
        /// </summary>
        private async System.Threading.Tasks.Task HandleImportMultiple(JObject json)
        {
            var payload = json["payload"] as JObject;
            string path = payload?.Value<string>("path") ?? "";
            string root = payload?.Value<string>("root") ?? "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                await SendError("importMultiple", "Invalid file paths");
                return;
            }

            InsertAssetCommand.PendingFilePath = path;
            InsertAssetCommand.PendingLibraryRoot = root;
            InsertAssetCommand.PendingMultiPlacement = true;

            await MinimizeWindowAsync();

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                RhinoApp.RunScript("!_InsertAsset", false);
                FocusRhinoWindow();
            }));
            await SendOk("importMultiple");
        }

        /// <summary>
        /// Minimizes the window on its own thread and returns a task that ends true when minimized
        /// and false when the form is disposed or an error occurs. It never faults. On the UI
        /// thread it completes at once; otherwise it completes when the queued callback runs.
        /// </summary>
        private System.Threading.Tasks.Task MinimizeWindowAsync()
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (IsDisposed)
                            {
                                tcs.TrySetResult(false);
                                return;
                            }
                            WindowState = FormWindowState.Minimized;
                            tcs.TrySetResult(true);
                        }
                        catch
                        {
                            tcs.TrySetResult(false);
                        }
                    }));
                    return tcs.Task;
                }
                if (IsDisposed)
                {
                    tcs.TrySetResult(false);
                    return tcs.Task;
                }
                WindowState = FormWindowState.Minimized;
                tcs.TrySetResult(true);
                return tcs.Task;
            }
            catch
            {
                tcs.TrySetResult(false);
                return tcs.Task;
            }
        }

        /// <summary>
        /// Brings the form back from minimized and activates it, first re-posting itself when
        /// called off the UI thread. A disposed form is left alone.
        /// </summary>
        private void RestoreWindow()
        {
            try
            {
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(RestoreWindow));
                    return;
                }
                if (IsDisposed)
                {
                    return;
                }
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                Activate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts Rhino's main window in front so placement input goes to Rhino rather than to this
        /// form. It returns quietly when Rhino reports no window handle.
        /// </summary>
        private static void FocusRhinoWindow()
        {
            try
            {
                var hwnd = RhinoApp.MainWindowHandle();
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }
                // -1 allows any process to set the foreground window, which makes it more likely
                // that SetForegroundWindow below is honoured.
                AllowSetForegroundWindow(-1);
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens a folder in the shell for the payload path. A file path opens its containing
        /// folder, and the reason for a false result comes back in error. Example: a path to a .3dm
        /// file that no longer exists still opens its folder if that folder exists.
        /// </summary>
        private bool TryOpenFolder(JObject json, out string error)
        {
            var payload = json["payload"] as JObject;
            string path = payload?.Value<string>("path") ?? "";
            if (string.IsNullOrWhiteSpace(path))
            {
                error = "Invalid path";
                return false;
            }
            try
            {
                string folder;
                if (Directory.Exists(path))
                {
                    folder = path;
                }
                else
                {
                    folder = Path.GetDirectoryName(path) ?? "";
                }

                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    error = "Folder not found";
                    return false;
                }
                // With UseShellExecute a folder path is opened by the shell's default handler for
                // folders.
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
            }
            catch
            {
                error = "Open folder failed";
                return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Shows a folder picker on Rhino's UI thread and answers selectFolder with the chosen
        /// path. The TaskCompletionSource carries the result back to this awaiting handler.
        /// </summary>
        private async System.Threading.Tasks.Task HandleSelectFolder()
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<string>();

            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    using (var dialog = new FolderBrowserDialog())
                    {
                        var result = dialog.ShowDialog(this);
                        if (result == DialogResult.OK)
                        {
                            tcs.TrySetResult(dialog.SelectedPath);
                            return;
                        }
                    }
                    // Cancelling the dialog answers with an empty path rather than no reply.
                    tcs.TrySetResult("");
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            }));

            // A dialog exception is rethrown here and reaches the router's catch, which replies
            // with action "error" instead of selectFolder.
            string path = await tcs.Task;
            LogHelper.Debug("[Debug] ModelLibrary: 选择根目录 " + path);
            await SendPayload("selectFolder", new { path });
        }

        /// <summary>
        /// Lists only the immediate subfolders of the payload path, sorted case-insensitively by
        /// name. An invalid path or an access failure yields an empty folders array with the
        /// original path echoed.
        /// </summary>
        private async System.Threading.Tasks.Task HandleListFolders(JObject json)
        {
            var payload = json["payload"] as JObject;
            string path = payload?.Value<string>("path") ?? "";
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                await SendPayload("listFolders", new { path, folders = new object[] { } });
                return;
            }

            var folders = await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return Directory.GetDirectories(path)
                        .Select(p => new { name = Path.GetFileName(p), path = p })
                        .OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                catch
                {
                    return new object[] { };
                }
            });
            await SendPayload("listFolders", new { path, folders });
        }

        /// <summary>
        /// Lists the .3dm files directly in one folder with name, full path and local last-write
        /// time formatted yyyy-MM-dd HH:mm, sorted by name. An invalid folder or an access error
        /// yields an empty list.
        /// </summary>
        private async System.Threading.Tasks.Task HandleListFiles(JObject json)
        {
            var payload = json["payload"] as JObject;
            string path = payload?.Value<string>("path") ?? "";
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            {
                await SendPayload("listFiles", new { path, files = new object[] { } });
                return;
            }

            var files = await System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    return Directory.GetFiles(path, "*.3dm")
                        .Select(p => new
                        {
                            name = Path.GetFileName(p),
                            path = p,
                            modified = File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm")
                        })
                        .OrderBy(x => x.name, StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                }
                catch
                {
                    return new object[] { };
                }
            });

            await SendPayload("listFiles", new { path, files });
        }

        /// <summary>
        /// Scans a root folder tree on a pool thread and answers with one group per folder holding
        /// .3dm files: the root's group first, then the rest sorted by relative path. A newer
        /// listFilesByFolder request stops this scan, and then no listFilesByFolder reply is sent
        /// for it.
        /// </summary>
        private async System.Threading.Tasks.Task HandleListFilesByFolder(JObject json)
        {
            var payload = json["payload"] as JObject;
            string root = payload?.Value<string>("root") ?? "";
            LogHelper.Debug("[Debug] ModelLibrary: HandleListFilesByFolder 进入, root=" + root);
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                await SendPayload("listFilesByFolder", new { root, groups = new object[] { } });
                LogHelper.Debug("[Debug] ModelLibrary: root 无效或不存在");
                return;
            }

            // Each request takes a fresh number; once another request increments the field again,
            // this scan's number no longer matches.
            int buildVersion = Interlocked.Increment(ref _buildVersion);
            string rootInput = root;
            try
            {
                SendBuildProgress(rootInput, 0, 0, rootInput);
                LogHelper.Debug("[Debug] ModelLibrary: 开始建库 " + rootInput);
            }
            catch (Exception ex)
            {
                LogHelper.Info("[Error] ModelLibrary: 发送进度失败 " + ex.Message);
            }
            var groups = await System.Threading.Tasks.Task.Run(() =>
            {
                var list = new List<GroupEntry>();
                string rootPath = SafeGetFullPath(rootInput);
                int processed = 0;
                var progressTimer = System.Diagnostics.Stopwatch.StartNew();
                // Despite its name this is a stack, so folders are visited depth-first; output
                // order does not depend on it, since groups are sorted afterwards.
                var queue = new Stack<string>();
                queue.Push(rootPath);
                GroupEntry rootEntry = null;

                while (queue.Count > 0)
                {
                    // Checked once per folder, so a superseded scan stops at the next folder
                    // boundary rather than immediately.
                    if (buildVersion != _buildVersion)
                    {
                        LogHelper.Debug("[Debug] ModelLibrary: 建库被新的请求取消");
                        break;
                    }
                    var dir = queue.Pop();
                    // _TextureCache folders are filtered both when pushed and here, so the root
                    // itself is skipped when it is one and the scan then yields no groups.
                    if (string.IsNullOrWhiteSpace(dir) || IsTextureCacheFolder(dir))
                    {
                        continue;
                    }

                    bool isRoot = string.Equals(dir, rootPath, StringComparison.OrdinalIgnoreCase);
                    // The root is scanned even when it is a link; links below it are skipped,
                    // which also keeps a link pointing back up the tree from looping.
                    if (!isRoot && IsReparsePoint(dir))
                    {
                        continue;
                    }

                    // Progress is sent for the first folder and then at most about every 120 ms
                    // before listing, plus at most about every 250 ms after it.
                    if (processed == 0 || progressTimer.ElapsedMilliseconds >= 120)
                    {
                        // The folder just popped is neither in processed nor in the stack, hence
                        // the +1. Example: first folder, processed 0 and an empty stack give a
                        // total of 1, and the total grows as subfolders are discovered.
                        int total = processed + queue.Count + 1;
                        SendBuildProgress(rootInput, processed, total, dir);
                        progressTimer.Restart();
                    }

                    try
                    {
                        foreach (var sub in Directory.EnumerateDirectories(dir))
                        {
                            if (!string.IsNullOrWhiteSpace(sub) && !IsTextureCacheFolder(sub))
                            {
                                queue.Push(sub);
                            }
                        }
                    }
                    catch
                    {
                    }

                    // A folder the scan cannot read gives no files and no group, yet it is still
                    // counted as processed.
                    var files = SafeGetFiles(dir);
                    if (files.Length > 0)
                    {
                        // The root group gets a fixed display name and keeps the full root path;
                        // other groups are named by their path relative to the root.
                        if (isRoot)
                        {
                            rootEntry = new GroupEntry
                            {
                                Name = "根目录",
                                Path = rootPath,
                                Files = files
                            };
                            list.Add(rootEntry);
                        }
                        else
                        {
                            var relPath = ToRelativePath(rootPath, dir);
                            list.Add(new GroupEntry
                            {
                                Name = relPath,
                                Path = dir,
                                Files = files
                            });
                        }
                    }

                    processed++;
                    // The current folder is already counted in processed, so no +1 here; when the
                    // stack is empty this equals processed, which forces a final update.
                    int totalNow = processed + queue.Count;
                    if (progressTimer.ElapsedMilliseconds >= 250 || queue.Count == 0)
                    {
                        SendBuildProgress(rootInput, processed, totalNow, dir);
                        progressTimer.Restart();
                    }
                }

                // Pulls the root group out so the sort cannot move it, then puts it back at the
                // front.
                var others = list.Where(x => x != rootEntry)
                    .OrderBy(x => x.Name ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (rootEntry != null)
                {
                    others.Insert(0, rootEntry);
                }

                // Final progress reports current equal to total, which tells the page the scan is
                // done; a superseded scan also sends this line.
                SendBuildProgress(rootInput, processed, processed, rootPath);
                LogHelper.Debug("[Debug] ModelLibrary: 建库完成, 目录数 " + list.Count);
                return others
                    .Select(x => new
                    {
                        name = x.Name,
                        path = x.Path,
                        files = x.Files
                    })
                    .ToArray();
            });

            // Checked again after the await because a newer request may have begun while the scan
            // finished; only the latest request's result is posted.
            if (buildVersion != _buildVersion)
            {
                return;
            }
            await SendPayload("listFilesByFolder", new { root, groups });
        }

        /// <summary>
        /// Builds the full subfolder tree of the root on a pool thread and sends it as a
        /// one-element array, or an empty array when the root is invalid or cannot be read.
        /// </summary>
        private async System.Threading.Tasks.Task HandleListFolderTree(JObject json)
        {
            var payload = json["payload"] as JObject;
            string root = payload?.Value<string>("root") ?? "";
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                await SendPayload("listFolderTree", new { root, tree = new object[] { } });
                return;
            }
            string rootPath = SafeGetFullPath(root);
            var tree = await System.Threading.Tasks.Task.Run(() =>
            {
                var node = BuildFolderNode(rootPath);
                if (node == null)
                {
                    return new object[] { };
                }
                return new object[] { node };
            });
            await SendPayload("listFolderTree", new { root, tree });
        }

        /// <summary>
        /// Gives path relative to root, using backslash separators on Windows. Example: root C:\Lib
        /// and path C:\Lib\Chairs\Wood give Chairs\Wood. A path outside the root falls back to its
        /// last segment, and a blank argument returns path as given.
        /// </summary>
        private static string ToRelativePath(string root, string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path))
                {
                    return path ?? "";
                }
                var rootFull = root;
                // Appending the separator stops a sibling like C:\Library from matching the root
                // C:\Lib as a prefix.
                if (!rootFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    && !rootFull.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                {
                    rootFull += Path.DirectorySeparatorChar;
                }
                if (path.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    return path.Substring(rootFull.Length).Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                }
                return Path.GetFileName(path) ?? path ?? "";
            }
            catch
            {
                return Path.GetFileName(path) ?? path ?? "";
            }
        }

        /// <summary>
        /// Normalizes a path to absolute form; if normalization throws, the input is returned
        /// unchanged so scans can still proceed with it.
        /// </summary>
        private static string SafeGetFullPath(string path)
        {
            try
            {
                return Path.GetFullPath(path);
            }
            catch
            {
                return path;
            }
        }

        /// <summary>
        /// Lists one folder's .3dm files, sorted by name case-insensitively, or an empty array when
        /// the folder cannot be read. On Windows a three-letter extension pattern also matches
        /// longer extensions that begin with .3dm.
        /// </summary>
        private static FileEntry[] SafeGetFiles(string dir)
        {
            try
            {
                var list = new List<FileEntry>();
                foreach (var file in Directory.EnumerateFiles(dir, "*.3dm"))
                {
                    list.Add(new FileEntry
                    {
                        Name = Path.GetFileName(file),
                        Path = file,
                        Modified = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm")
                    });
                }
                return list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch
            {
                return new FileEntry[] { };
            }
        }

        private static IEnumerable<string> EnumerateDirectoriesSafe(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                string[] subDirs;
                try
                {
                    subDirs = Directory.GetDirectories(current);
                }
                catch
                {
                    continue;
                }

                foreach (var dir in subDirs)
                {
                    if (string.IsNullOrWhiteSpace(dir) || IsReparsePoint(dir))
                    {
                        continue;
                    }
                    yield return dir;
                    stack.Push(dir);
                }
            }
        }

        /// <summary>
        /// Reports whether the path carries the reparse point attribute, as junctions and symbolic
        /// links do. If attributes cannot be read it answers false, so the folder is treated as
        /// ordinary.
        /// </summary>
        private static bool IsReparsePoint(string path)
        {
            try
            {
                var attr = File.GetAttributes(path);
                return (attr & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matches a folder named _TextureCache in any letter case. The trailing separator is
        /// trimmed first, so X\_TextureCache\ also matches, since GetFileName would otherwise
        /// return an empty name.
        /// </summary>
        private static bool IsTextureCacheFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }
            var name = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            name = System.IO.Path.GetFileName(name);
            return string.Equals(name, "_TextureCache", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Recursively builds the folder tree under path, skipping _TextureCache folders and links
        /// below this level. Returns null for a missing folder or any error, which drops that
        /// subtree from its parent.
        /// </summary>
        private static FolderNode BuildFolderNode(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    return null;
                }
                var node = new FolderNode
                {
                    Name = Path.GetFileName(path),
                    Path = path
                };
                // A drive root such as C:\ has no file name part, so the full path becomes the
                // display name.
                if (string.IsNullOrWhiteSpace(node.Name))
                {
                    node.Name = path;
                }

                var children = new List<FolderNode>();
                string[] dirs;
                // An unreadable folder still appears, just with no children.
                try
                {
                    dirs = Directory.GetDirectories(path);
                }
                catch
                {
                    dirs = new string[0];
                }
                foreach (var dir in dirs)
                {
                    // Reparse points are skipped below the root only, so a linked root still lists.
                    if (IsTextureCacheFolder(dir) || IsReparsePoint(dir))
                    {
                        continue;
                    }
                    var child = BuildFolderNode(dir);
                    if (child != null)
                    {
                        children.Add(child);
                    }
                }
                node.Children = children
                    .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return node;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Answers a thumbnail request with base64 PNG data, or an empty string when the file is
        /// missing or the image cannot be made. The memory cache is checked first, then the disk
        /// cache and rendering on a pool thread.
        /// </summary>
        private async System.Threading.Tasks.Task HandleThumbnail(JObject json)
        {
            var payload = json["payload"] as JObject;
            string path = payload?.Value<string>("path") ?? "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                await SendPayload("thumbnail", new { path, data = "" });
                return;
            }

            // A hit here skips the disk check, so a file changed on disk during the form's
            // lifetime keeps its earlier thumbnail.
            if (_thumbnailCache.TryGetValue(path, out string cached))
            {
                await SendPayload("thumbnail", new { path, data = cached });
                return;
            }

            var data = await System.Threading.Tasks.Task.Run(() =>
            {
                return GetThumbnailBase64(path);
            });
            // Empty results are not remembered, so a failed file is retried on its next request.
            if (!string.IsNullOrEmpty(data))
            {
                _thumbnailCache[path] = data;
            }
            await SendPayload("thumbnail", new { path, data });
        }

        /// <summary>
        /// Returns the disk-cached thumbnail when one matches the file's current write time,
        /// otherwise renders and stores a new one; any failure yields an empty string.
        /// </summary>
        private string GetThumbnailBase64(string filePath)
        {
            try
            {
                var cached = TryReadCachedThumbnail(filePath);
                if (!string.IsNullOrEmpty(cached))
                {
                    return cached;
                }

                return CreateAndCacheThumbnail(filePath);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Looks up the cache file named from the path's hash and the file's UTC write time. A file
        /// written later gets a different name and misses, so stale images are never returned from
        /// disk.
        /// </summary>
        private string TryReadCachedThumbnail(string filePath)
        {
            try
            {
                long lastWriteTicks = File.GetLastWriteTimeUtc(filePath).Ticks;
                string pathHash = ComputeHash(filePath);
                // Example of the name: the 40-hex-digit SHA-1 of the path, an underscore, the
                // write time in ticks, then .png.
                string cacheFile = System.IO.Path.Combine(
                    _thumbCacheRoot,
                    string.Format("{0}_{1}.png", pathHash, lastWriteTicks));
                if (!File.Exists(cacheFile))
                {
                    return "";
                }
                var bytes = File.ReadAllBytes(cacheFile);
                return Convert.ToBase64String(bytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Renders the file's embedded preview into a 220x180 PNG, stores it in the disk cache and
        /// returns it as base64. A file with no preview gets a blank image scaled into the frame,
        /// so it still produces and caches a plain thumbnail.
        /// </summary>
        private string CreateAndCacheThumbnail(string filePath)
        {
            Bitmap preview = null;
            try
            {
                preview = File3dm.ReadPreviewImage(filePath);
                // The using disposes whichever bitmap is in use; the finally block below also
                // covers a preview read when an exception occurs before the using takes it.
                using (var original = preview ?? new Bitmap(220, 180))
                using (var thumb = MakeThumbnail(original, 220, 180))
                using (var ms = new MemoryStream())
                {
                    thumb.Save(ms, ImageFormat.Png);
                    var bytes = ms.ToArray();
                    SaveCachedThumbnail(filePath, bytes);
                    return Convert.ToBase64String(bytes);
                }
            }
            finally
            {
                if (preview != null)
                {
                    preview.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes the new cache file, then deletes other cache files with the same path hash, so
        /// each source file keeps only its latest thumbnail on disk. Failures are ignored, as the
        /// thumbnail was already returned.
        /// </summary>
        private void SaveCachedThumbnail(string filePath, byte[] bytes)
        {
            try
            {
                long lastWriteTicks = File.GetLastWriteTimeUtc(filePath).Ticks;
                string pathHash = ComputeHash(filePath);
                string cacheFile = System.IO.Path.Combine(
                    _thumbCacheRoot,
                    string.Format("{0}_{1}.png", pathHash, lastWriteTicks));
                File.WriteAllBytes(cacheFile, bytes);

                // The underscore in the pattern stops another path's hash that merely starts with
                // this one from matching.
                var oldFiles = Directory.GetFiles(_thumbCacheRoot, pathHash + "_*.png");
                foreach (var f in oldFiles)
                {
                    if (!f.Equals(cacheFile, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns a path into a lowercase hex SHA-1 string for cache file names. If that fails it
        /// falls back to the string's hash code as 8 hex digits.
        /// </summary>
        private static string ComputeHash(string input)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    byte[] data = Encoding.UTF8.GetBytes(input ?? "");
                    byte[] hashBytes = sha1.ComputeHash(data);
                    var sb = new StringBuilder(hashBytes.Length * 2);
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        sb.Append(hashBytes[i].ToString("x2"));
                    }
                    return sb.ToString();
                }
            }
            catch
            {
                return (input ?? "").GetHashCode().ToString("x8");
            }
        }

        /// <summary>
        /// Returns a new w by h bitmap with the image scaled to fit inside it, keeping its aspect
        /// ratio, centred on a dark fill. The caller owns and disposes the result.
        /// </summary>
        private static Bitmap MakeThumbnail(Image original, int w, int h)
        {
            var bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                Color bg = Color.FromArgb(35, 35, 38);
                g.Clear(bg);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                // The smaller ratio makes the whole image fit. Example: 800x400 into 220x180 gives
                // ratios 0.275 and 0.45, so scale 0.275, drawn at 220x110 with offsets 0 and 35.
                float scale = Math.Min((float)w / original.Width, (float)h / original.Height);
                int drawW = (int)(original.Width * scale);
                int drawH = (int)(original.Height * scale);
                int drawX = (w - drawW) / 2;
                int drawY = (h - drawH) / 2;
                g.DrawImage(original, drawX, drawY, drawW, drawH);
            }
            return bmp;
        }
    }
}
