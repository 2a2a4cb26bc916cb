/*
 * Hosts a WebView2 page inside a Rhino form and serves as its native side: the page posts JSON
 * messages naming an action, the form dispatches them, and each handler replies with a message
 * carrying the same action plus a result payload, an ok flag or an error text. Generation sends
 * the prompt to a chat completions endpoint and returns a cleaned Python script. Running, saving
 * and clipboard work go through RhinoApp.InvokeOnUiThread. Settings live in a JSON file whose API
 * keys pass through ProtectedDataHelper. Chat history is held in memory by the form instance and
 * is sent only when continuous chat is on.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MyAiRenderPlugin
{
    /// <summary>
    /// Owns one WebView2 control and one conversation history; both live as long as the form.
    /// </summary>
    public class AIModelerWebForm : Form
    {
        /// <summary>
        /// Used when the page sends a blank model, when a saved preset is blank, and as the preset
        /// in every fallback config reply.
        /// </summary>
        private const string DefaultModel = "gpt-5.2";
        /// <summary>
        /// One client shared by all form instances in the process; the one-minute timeout bounds
        /// each chat request, after which SendAsync throws and HandleGenerate reports the text as a
        /// generate error.
        /// </summary>
        private static readonly HttpClient HttpClient = CreateHttpClient();
        /// <summary>
        /// Write target for SaveConfig; reads resolve separately through GetConfigPathForRead, so
        /// the two can point at different files.
        /// </summary>
        private readonly string _configPath;
        private readonly WebView2 _webView;
        /// <summary>
        /// Holds user/assistant pairs in request order, appended only after a non-empty reply with
        /// continuous chat on, and cleared by any generate request that arrives with it off.
        /// </summary>
        private readonly List<ChatMessage> _conversationMessages = new List<ChatMessage>();

        public AIModelerWebForm()
        {
            Text = "RenmeTor AI Modeler";
            MinimumSize = new Size(1200, 720);
            Size = new Size(1500, 860);
            StartPosition = FormStartPosition.CenterScreen;
            _configPath = GetConfigPath();

            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);

            // Setup is deferred to Load because creating the browser core is asynchronous and
            // needs the window to exist.
            Load += AIModelerWebForm_Load;
        }

        private async void AIModelerWebForm_Load(object sender, EventArgs e)
        {
            try
            {
                // A fixed profile folder under local application data; it is created first so the
                // browser core has a writable place for its data.
                var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeTor", "WebView2");
                Directory.CreateDirectory(userDataFolder);
                _webView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = userDataFolder };
                // CoreWebView2 is null until this await finishes, so the message handler and
                // settings are applied only afterwards.
                await _webView.EnsureCoreWebView2Async(null);
                _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
                LogHelper.Debug("[Debug] AiModeler: WebView2 初始化完成");

                var html = BuildWebUiHtml();
                // Navigation follows handler attachment, so the first messages the page posts on
                // startup are already caught.
                _webView.NavigateToString(html);
                LogHelper.Debug("[Debug] AiModeler: WebView2 页面加载完成");
            }
            catch (Exception ex)
            {
                // Any setup failure leaves the form open with an empty browser; no message handler
                // is attached in that case.
                MessageBox.Show("WebView2 初始化失败: " + ex.Message);
            }
        }

        private string BuildWebUiHtml()
        {
            // The page is one self-contained document: stylesheet and script are read from
            // embedded resources and pasted over comment markers in the HTML, so NavigateToString
            // needs no files or server.
            var assembly = typeof(AIModelerWebForm).Assembly;
            var html = EmbeddedResourceReader.ReadText(assembly, "RenmeTor.WebUI.AiModeler.index.html");
            var css = EmbeddedResourceReader.ReadText(assembly, "RenmeTor.WebUI.styles.css");
            var js = EmbeddedResourceReader.ReadText(assembly, "RenmeTor.WebUI.AiModeler.app.js");
            html = html.Replace("/*__INLINE_CSS__*/", css);
            html = html.Replace("/*__INLINE_JS__*/", js);
            // Inject system language early to avoid language switch (zh-CN <-> en) when native result arrives
            var sysLang = SystemLanguageHelper.GetSystemLanguageName() ?? "en";
            // Replaces every occurrence of the token; a null from the helper becomes "en".
            html = html.Replace("__SYS_LANG__", sysLang);
            return html;
        }

        private static string GetConfigPath()
        {
            return AppConfigPaths.GetConfigPath("RhinoAIModeler_Config.json");
        }

        private static string GetLegacyConfigPath()
        {
            return AppConfigPaths.GetLegacyConfigPath("RhinoAIModeler_Config.json");
        }

        private static string GetConfigPathForRead()
        {
            return AppConfigPaths.GetConfigPathForRead("RhinoAIModeler_Config.json");
        }

        /// <summary>
        /// Async void because it is an event handler; any exception, including one thrown inside a
        /// case, is caught here and posted back under the action "error". Unknown action names fall
        /// through the switch and get no reply.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Never throws for bad input: an unparsable message becomes an empty object, which
                // lands in the invalid-message branch.
                var json = ParseWebMessage(e);
                var action = (json.Value<string>("action") ?? "").Trim();
                if (string.IsNullOrEmpty(action))
                {
                    await SendError("error", "Invalid message");
                    return;
                }

                LogHelper.Debug($"[Debug] AiModeler: 收到消息 {action}");
                switch (action)
                {
                    case "configLoad":
                        await SendConfig();
                        break;
                    case "configSave":
                        SaveConfig(json);
                        // Reported ok even when SaveConfig wrote nothing or failed, since it logs
                        // instead of throwing.
                        await SendOk("configSave");
                        break;
                    case "generate":
                        await HandleGenerate(json);
                        break;
                    case "execute":
                        await HandleExecute(json);
                        break;
                    case "save":
                        await HandleSave(json);
                        break;
                    case "clipboardCopy":
                        await HandleClipboardCopy(json);
                        break;
                    case "openExternal":
                        HandleOpenExternal(json);
                        // Acknowledged whether or not a browser was actually launched.
                        await SendOk("openExternal");
                        break;
                    case "clipboardRead":
                        await HandleClipboardRead();
                        break;
                }
            }
            catch (Exception ex)
            {
                await SendError("error", ex.Message);
            }
        }

        private async Task HandleClipboardRead()
        {
            try
            {
                // Stays empty when the clipboard holds no text, so the page then receives an empty
                // string rather than an error.
                var text = "";
                // Clipboard access happens inside the UI-thread callback; the captured text
                // variable is read only after the call returns.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    if (Clipboard.ContainsText()) text = Clipboard.GetText();
                }));
                await SendPayload("clipboardRead", new { value = text });
            }
            catch (Exception ex) { await SendError("clipboardRead", ex.Message); }
        }

        private async Task HandleClipboardCopy(JObject json)
        {
            try
            {
                var script = json.Value<string>("script") ?? "";
                // Whitespace-only scripts count as missing and are not copied.
                if (string.IsNullOrWhiteSpace(script))
                {
                    await SendError("clipboardCopy", "Missing script");
                    return;
                }
                RhinoApp.InvokeOnUiThread(new Action(() => Clipboard.SetText(script)));
                await SendOk("clipboardCopy");
            }
            catch (Exception ex)
            {
                await SendError("clipboardCopy", ex.Message);
            }
        }

        /// <summary>
        /// Only absolute http or https links reach the shell. Blank input and other schemes are
        /// dropped silently; relative or malformed text makes the Uri constructor throw, which is
        /// only logged.
        /// </summary>
        private void HandleOpenExternal(JObject json)
        {
            var url = json.Value<string>("url") ?? "";
            if (string.IsNullOrWhiteSpace(url))
                return;

            try
            {
                var uri = new Uri(url);
                if (!IsHttpOrHttps(uri))
                    return;

                Process.Start(new ProcessStartInfo { FileName = uri.ToString(), UseShellExecute = true });
            }
            catch
            {
                LogHelper.Info("外部链接打开失败。");
            }
        }

        /// <summary>
        /// Checks run in order API key, prompt, endpoint; the first blank one is reported and no
        /// request is sent. A blank model falls back to DefaultModel.
        /// </summary>
        private async Task HandleGenerate(JObject json)
        {
            var apiKey = json.Value<string>("apiKey") ?? "";
            var prompt = json.Value<string>("prompt") ?? "";
            var endpointBase = json.Value<string>("endpointBase") ?? "";
            var model = json.Value<string>("model") ?? "";
            var continuousChat = json.Value<bool?>("continuousChat") ?? false;

            if (string.IsNullOrWhiteSpace(apiKey))
            {
                await SendError("generate", "Missing API key");
                return;
            }
            if (string.IsNullOrWhiteSpace(prompt))
            {
                await SendError("generate", "Missing prompt");
                return;
            }
            if (string.IsNullOrWhiteSpace(endpointBase))
            {
                await SendError("generate", "Missing API endpoint");
                return;
            }
            if (string.IsNullOrWhiteSpace(model))
            {
                model = DefaultModel;
            }

            try
            {
                // With continuous chat off, history is discarded before the call, so a later
                // request with it back on starts from this point rather than from older turns.
                if (!continuousChat)
                    _conversationMessages.Clear();

                var script = await CallChatApi(apiKey, prompt, model, endpointBase, continuousChat);
                // Strips surrounding code fences the model may add despite the system instruction;
                // an empty reply never gets here because CallChatApi throws first.
                script = NormalizeScript(script);
                await SendPayload("generate", new { script });
            }
            catch (Exception ex)
            {
                await SendError("generate", ex.Message);
            }
        }

        private async Task HandleExecute(JObject json)
        {
            var script = json.Value<string>("script") ?? "";
            if (string.IsNullOrWhiteSpace(script))
            {
                await SendError("execute", "Missing script");
                return;
            }

            // Declared outside the try so the finally block can delete whatever file the callback
            // created.
            var tempPath = "";
            try
            {
                var success = false;
                var message = "";
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    try
                    {
                        // Named with the local time to the second and given a .py extension so the
                        // Python runner accepts it.
                        tempPath = Path.Combine(Path.GetTempPath(), $"RenmeTor_AIModeler_{DateTime.Now:yyyyMMdd_HHmmss}.py");
                        File.WriteAllText(tempPath, script, Encoding.UTF8);
                        // The path is quoted so spaces in the temp folder survive; the leading
                        // dash runs the command without dialogs and the underscore selects the
                        // English command name.
                        var cmd = $"-_RunPythonScript \"{tempPath}\"";
                        // A false result becomes a fixed failure text; exceptions inside the
                        // callback are captured into message instead of escaping it.
                        success = RhinoApp.RunScript(cmd, true);
                        if (!success)
                        {
                            message = "Rhino 执行脚本失败";
                        }
                    }
                    catch (Exception ex)
                    {
                        message = ex.Message;
                    }
                }));

                // If success was never set, the captured message is sent, or a generic text when
                // none was captured.
                if (!success)
                {
                    await SendError("execute", string.IsNullOrWhiteSpace(message) ? "Execute failed" : message);
                    return;
                }

                await SendOk("execute");
            }
            catch (Exception ex)
            {
                await SendError("execute", ex.Message);
            }
            finally
            {
                // Runs on every exit path after the script check; an empty path is ignored.
                TryDeleteTempScript(tempPath);
            }
        }

        private async Task HandleSave(JObject json)
        {
            var script = json.Value<string>("script") ?? "";
            var suggestedName = json.Value<string>("suggestedName") ?? "AI_Modeler";
            if (string.IsNullOrWhiteSpace(script))
            {
                await SendError("save", "Missing script");
                return;
            }

            // An error text takes precedence; a cancelled dialog is not an error and yields saved
            // = false in the payload.
            var saved = SaveScriptWithDialog(script, suggestedName, out var error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                await SendError("save", error);
                return;
            }

            await SendPayload("save", new { saved });
        }

        /// <summary>
        /// The message list is the system instruction, then stored history in order, then the new
        /// prompt. With two earlier turns stored the server receives system, user1, assistant1,
        /// user2, assistant2, user(prompt). The new pair joins history only after a non-empty
        /// reply, so failed calls leave it unchanged.
        /// </summary>
        private async Task<string> CallChatApi(string apiKey, string prompt, string model, string endpointBase, bool continuousChat)
        {
            var url = BuildChatCompletionsUrl(endpointBase);
            var messages = new List<object>
            {
                new { role = "system", content = "You are an expert RhinoScriptSyntax generator. Return ONLY valid Rhino Python script using RhinoScriptSyntax. Do not include markdown, explanations, or code fences." }
            };
            if (continuousChat && _conversationMessages.Count > 0)
            {
                foreach (var msg in _conversationMessages)
                {
                    messages.Add(new { role = msg.Role, content = msg.Content });
                }
            }
            messages.Add(new { role = "user", content = prompt });
            // Temperature 0.2 and max_tokens 1200 are fixed here; the page cannot change them.
            var payload = new
            {
                model = model,
                messages = messages.ToArray(),
                temperature = 0.2,
                max_tokens = 1200
            };

            var body = JsonConvert.SerializeObject(payload);
            var requestContent = new StringContent(body, Encoding.UTF8, "application/json");

            using (var request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                request.Content = requestContent;
                // The key travels only in the Authorization header as a bearer token, never in the
                // body.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                using (var response = await HttpClient.SendAsync(request))
                {
                    // The body is read before the status check so error replies can include the
                    // server's text, cut to 400 characters.
                    var responseText = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        var statusCode = (int)response.StatusCode;
                        var detail = string.IsNullOrWhiteSpace(responseText) ? "" : " 详情: " + TrimErrorDetail(responseText);
                        // Authorization failures, rate limiting and timeouts get their own texts;
                        // every other non-success status gets the generic one.
                        if (statusCode == 401 || statusCode == 403)
                        {
                            throw new Exception($"API Key 无效或无权限 (HTTP {statusCode})。{detail}");
                        }
                        if (statusCode == 429)
                        {
                            throw new Exception($"请求过于频繁 (HTTP {statusCode})，请稍后重试。{detail}");
                        }
                        if (statusCode == 408 || statusCode == 504)
                        {
                            throw new Exception($"请求超时 (HTTP {statusCode})，请稍后重试。{detail}");
                        }
                        throw new Exception($"请求失败 (HTTP {statusCode})。{detail}");
                    }

                    var json = JObject.Parse(responseText);
                    // Reads choices[0].message.content; absent keys yield null through the
                    // null-conditional chain, which falls through to the no-script exception.
                    var content = json["choices"]?[0]?["message"]?[ "content" ]?.ToString();
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        if (continuousChat)
                        {
                            _conversationMessages.Add(new ChatMessage("user", prompt));
                            _conversationMessages.Add(new ChatMessage("assistant", content));
                        }
                        return content;
                    }
                }
            }

            // Reached for a successful response whose content is blank, so such replies surface as
            // a generate error.
            throw new Exception("No script returned");
        }

        private static HttpClient CreateHttpClient()
        {
            return new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(1)
            };
        }

        /// <summary>
        /// Writes only when saveKey or forceSave is true; a forced save with saveKey false still
        /// stores the keys and records SaveKey as false. The whole file is replaced with indented
        /// JSON, and any failure is logged rather than thrown.
        /// </summary>
        private void SaveConfig(JObject json)
        {
            var saveKey = json.Value<bool?>("saveKey") ?? false;
            var force = json.Value<bool?>("forceSave") ?? false;
            if (!saveKey && !force)
            {
                return;
            }

            try
            {
                var apiKeyYoro = json.Value<string>("apiKeyYoro") ?? "";
                var apiKeyOfficial = json.Value<string>("apiKeyOfficial") ?? "";
                var apiKeyCustom = json.Value<string>("apiKeyCustom") ?? "";
                // Fields missing from the message fall back to the same defaults ConfigData uses,
                // except SaveKey, which takes the resolved flag.
                var config = new ConfigData
                {
                    ApiKeyYoro = ProtectedDataHelper.ProtectString(apiKeyYoro),
                    ApiKeyOfficial = ProtectedDataHelper.ProtectString(apiKeyOfficial),
                    ApiKeyCustom = ProtectedDataHelper.ProtectString(apiKeyCustom),
                    LastPrompt = json.Value<string>("lastPrompt") ?? "",
                    Theme = json.Value<string>("theme") ?? "System",
                    SaveKey = saveKey,
                    EndpointType = json.Value<string>("endpointType") ?? "yoro",
                    CustomEndpoint = json.Value<string>("customEndpoint") ?? "",
                    ModelPreset = json.Value<string>("modelPreset") ?? DefaultModel,
                    ModelCustom = json.Value<string>("modelCustom") ?? "",
                    ContinuousChat = json.Value<bool?>("continuousChat") ?? false
                };

                var payload = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(_configPath, payload);
            }
            catch
            {
                LogHelper.Info("AI Modeler 配置写入失败。");
            }
        }

        private async Task SendConfig()
        {
            var language = "en";
            try
            {
                var installed = CultureInfo.InstalledUICulture;
                var uiCulture = CultureInfo.CurrentUICulture;
                var culture = CultureInfo.CurrentCulture;
                // Prefers the helper's answer, then installed, current UI and current culture
                // names, ending at "en"; a blank result is also forced to "en".
                language = SystemLanguageHelper.GetSystemLanguageName() ?? installed?.Name ?? uiCulture?.Name ?? culture?.Name ?? "en";
                if (string.IsNullOrWhiteSpace(language)) language = "en";
                var configPath = GetConfigPathForRead();
                // With no stored file, the page receives only language and default model, leaving
                // every other field to the page's own defaults.
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                {
                    await SendPayload("configLoad", new
                    {
                        language = language,
                        modelPreset = DefaultModel
                    });
                    return;
                }

                // A file holding JSON null deserializes to null; the null-conditional reads then
                // fall back field by field, with saveKey defaulting to true.
                var config = JsonConvert.DeserializeObject<ConfigData>(File.ReadAllText(configPath));
                await SendPayload("configLoad", new
                {
                    apiKeyYoro = ProtectedDataHelper.UnprotectString(config?.ApiKeyYoro ?? ""),
                    apiKeyOfficial = ProtectedDataHelper.UnprotectString(config?.ApiKeyOfficial ?? ""),
                    apiKeyCustom = ProtectedDataHelper.UnprotectString(config?.ApiKeyCustom ?? ""),
                    lastPrompt = config?.LastPrompt ?? "",
                    theme = config?.Theme ?? "System",
                    saveKey = config?.SaveKey ?? true,
                    endpointType = config?.EndpointType ?? "yoro",
                    customEndpoint = config?.CustomEndpoint ?? "",
                    modelPreset = !string.IsNullOrWhiteSpace(config?.ModelPreset) ? config.ModelPreset : DefaultModel,
                    modelCustom = config?.ModelCustom ?? "",
                    continuousChat = config?.ContinuousChat ?? false,
                    language = language
                });
            }
            catch
            {
                // Unreadable JSON or a failed unprotect ends here with the same minimal reply;
                // language keeps whatever value it reached before the failure.
                await SendPayload("configLoad", new
                {
                    language = language,
                    modelPreset = DefaultModel
                });
            }
        }

        /// <summary>
        /// WebMessageAsJson gives the posted value as JSON, so a page posting a string arrives as a
        /// quoted literal that is parsed a second time. Posting the text {"action":"configLoad"}
        /// yields a String token first, then the object. Arrays, numbers and parse errors all give
        /// an empty object.
        /// </summary>
        private static JObject ParseWebMessage(CoreWebView2WebMessageReceivedEventArgs e)
        {
            var json = e.WebMessageAsJson;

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

        private async Task SendOk(string action)
        {
            await SendPayload(action, new { ok = true });
        }

        private async Task SendError(string action, string message)
        {
            await SendPayload(action, new { error = message });
        }

        /// <summary>
        /// Wraps every reply as {action, payload} and posts it as a string, so the page must parse
        /// it. Before the browser core exists the call silently does nothing.
        /// </summary>
        private async Task SendPayload(string action, object payload)
        {
            if (_webView?.CoreWebView2 == null)
            {
                return;
            }

            var message = JsonConvert.SerializeObject(new { action = action, payload = payload });
            _webView.CoreWebView2.PostWebMessageAsString(message);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Shows the dialog through the UI-thread callback and hands results back through captured
        /// locals. error is empty on success and on cancel; it carries the exception text when
        /// writing fails.
        /// </summary>
        private static bool SaveScriptWithDialog(string script, string suggestedName, out string error)
        {
            var saved = false;
            var localError = "";
            RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                try
                {
                    using (var dialog = new SaveFileDialog())
                    {
                        dialog.Filter = "Python|*.py|Text|*.txt";
                        dialog.FileName = suggestedName;
                        if (dialog.ShowDialog() == DialogResult.OK)
                        {
                            File.WriteAllText(dialog.FileName, script, Encoding.UTF8);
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

        private static string NormalizeEndpointBase(string endpointBase)
        {
            var trimmed = (endpointBase ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return "https://api.openai.com/";
            }

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            {
                if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    trimmed = "https://" + trimmed;
                }

                if (!Uri.TryCreate(trimmed, UriKind.Absolute, out uri))
                {
                    throw new Exception("Invalid endpoint URL.");
                }
            }

            // Only scheme, host, port and path are carried over, so query, fragment and user info
            // are dropped; a default port is passed as -1 and left out of the result.
            var cleaned = new UriBuilder(uri.Scheme, uri.Host, uri.IsDefaultPort ? -1 : uri.Port)
            {
                Path = uri.AbsolutePath
            }.Uri.ToString();

            if (!cleaned.EndsWith("/"))
            {
                cleaned += "/";
            }

            return cleaned;
        }

        private static string BuildChatCompletionsUrl(string endpointBase)
        {
            var trimmed = (endpointBase ?? "").Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return "https://api.openai.com/v1/chat/completions";
            }

            if (trimmed.IndexOf("chat/completions", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return trimmed;
            }

            var normalized = NormalizeEndpointBase(trimmed);
            if (normalized.EndsWith("/v1/", StringComparison.OrdinalIgnoreCase))
            {
                return normalized + "chat/completions";
            }

            if (normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            {
                return normalized + "/chat/completions";
            }

            return normalized + "v1/chat/completions";
        }

        /// <summary>
        /// Fences are stripped only when the trimmed reply begins with them; a reply with prose
        /// before a fence passes through unchanged.
        /// </summary>
        private static string NormalizeScript(string script)
        {
            if (string.IsNullOrWhiteSpace(script))
            {
                return "";
            }

            var trimmed = script.Trim();
            if (trimmed.StartsWith("```"))
            {
                trimmed = StripCodeFences(trimmed);
            }
            return trimmed.Trim();
        }

        private static string StripCodeFences(string content)
        {
            // Example: "```python\nx = 1\n```" splits into three lines; the first and last start
            // with the fence, so only "x = 1" is kept. A one-line reply is returned unchanged.
            var lines = content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            if (lines.Length <= 1)
            {
                return content;
            }

            var startIndex = 0;
            var endIndex = lines.Length;
            if (lines[0].StartsWith("```"))
            {
                startIndex = 1;
            }
            if (lines[lines.Length - 1].StartsWith("```"))
            {
                endIndex = lines.Length - 1;
            }

            var sb = new StringBuilder();
            for (var i = startIndex; i < endIndex; i++)
            {
                // AppendLine adds Environment.NewLine after every kept line, including the last;
                // NormalizeScript trims that trailing break.
                sb.AppendLine(lines[i]);
            }
            return sb.ToString();
        }

        private static string TrimErrorDetail(string detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return "";
            }

            // Caps appended server text at 400 characters; a 500-character body becomes its first
            // 400 characters plus "...".
            return detail.Length <= 400 ? detail : detail.Substring(0, 400) + "...";
        }

        /// <summary>
        /// Serialized shape of the settings file; the property initializers supply values for any
        /// field an older or partial file lacks.
        /// </summary>
        private class ConfigData
        {
            [JsonProperty("ApiKeyYoro")]
            public string ApiKeyYoro { get; set; } = "";
            [JsonProperty("ApiKeyOfficial")]
            public string ApiKeyOfficial { get; set; } = "";
            [JsonProperty("ApiKeyCustom")]
            public string ApiKeyCustom { get; set; } = "";
            [JsonProperty("LastPrompt")]
            public string LastPrompt { get; set; } = "";
            [JsonProperty("Theme")]
            public string Theme { get; set; } = "System";
            [JsonProperty("SaveKey")]
            public bool SaveKey { get; set; } = true;
            [JsonProperty("EndpointType")]
            public string EndpointType { get; set; } = "yoro";
            [JsonProperty("CustomEndpoint")]
            public string CustomEndpoint { get; set; } = "";
            [JsonProperty("ModelPreset")]
            public string ModelPreset { get; set; } = DefaultModel;
            [JsonProperty("ModelCustom")]
            public string ModelCustom { get; set; } = "";
            [JsonProperty("ContinuousChat")]
            public bool ContinuousChat { get; set; }
        }

        /// <summary>
        /// Immutable history entry; a null content is stored as an empty string so the serialized
        /// message never carries null.
        /// </summary>
        private sealed class ChatMessage
        {
            public string Role { get; }
            public string Content { get; }

            public ChatMessage(string role, string content)
            {
                Role = role;
                Content = content ?? "";
            }
        }

        /// <summary>
        /// Any deletion failure is swallowed, leaving the file in the temp folder without
        /// disturbing the reply already sent.
        /// </summary>
        private static void TryDeleteTempScript(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static bool IsHttpOrHttps(Uri uri)
        {
            // A null Uri counts as not allowed; the scheme is compared exactly against the two
            // framework constants.
            return uri != null && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
