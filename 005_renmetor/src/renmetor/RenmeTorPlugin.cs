/*
 * Loads the RenmeTor plug-in into Rhino. OnLoad accepts a license that already validates, or else
 * asks for a key through LicenseInputDialog and activates it. After either path it registers a
 * resolver for WebView2 assemblies, checks that the WebView2 DLLs, native loader and runtime are
 * present, and starts the version-control startup reporter. A failed license or dependency check
 * ends the load with errorMessage and LoadReturnCode.ErrorShowDialog, while resolver and reporter
 * errors are only logged. CreateCommands then opens the language-specific toolbar file beside the
 * plug-in, and the static Instance set in the constructor is how every step finds the plug-in
 * path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Reflection;
using System.IO;
using Newtonsoft.Json;
using Rhino.UI;
using Rhino;
using Rhino.PlugIns;
using RenmeTor;
using System.Windows.Forms;
using MyAiRenderPlugin;
using System.Runtime.InteropServices;

namespace RenmeTor
{
    /// <summary>
    /// RenmeTor 插件主类
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class RenmeTorPlugin : PlugIn
    {
        /// <summary>
        /// Shape of the JSON notice file read and written with Newtonsoft.Json; only the one flag
        /// is stored.
        /// </summary>
        private sealed class NoticeConfig
        {
            /// <summary>
            /// Becomes true once the user answers Yes to the version mismatch prompt; an absent or
            /// false value lets the prompt appear again.
            /// </summary>
            public bool SuppressWebView2MismatchNotice { get; set; }
        }

        /// <summary>
        /// Result of InitializeAndCheckDependencies; OnLoad passes Message to Rhino as errorMessage
        /// only when Success is false.
        /// </summary>
        private readonly struct DependencyCheckResult
        {
            public bool Success { get; }
            public string Message { get; }

            private DependencyCheckResult(bool success, string message)
            {
                Success = success;
                Message = message;
            }

            /// <summary>
            /// Ok carries an empty message because Message is read only after a failure.
            /// </summary>
            public static DependencyCheckResult Ok() => new DependencyCheckResult(true, string.Empty);
            public static DependencyCheckResult Fail(string message) => new DependencyCheckResult(false, message);
        }

        /// <summary>
        /// Process-wide guard for RegisterWebView2AssemblyResolve; being static, it stays set
        /// across both OnLoad branches, so the AssemblyResolve handler and the mismatch check are
        /// added at most once.
        /// </summary>
        private static bool _webView2ResolverRegistered;

        /// <summary>
        /// 初始化插件的新实例
        /// </summary>
        public RenmeTorPlugin()
        {
            // 保存插件实例的静态引用
            Instance = this;
        }

        /// <summary>
        /// 获取 RenmeTorPlugin 的唯一实例
        /// </summary>
        public static RenmeTorPlugin Instance { get; private set; }
        /// <summary>
        /// There are two ways to a successful load: a license that already validates, or a key
        /// entered in LicenseInputDialog that activates. Every refusal returns ErrorShowDialog with
        /// errorMessage set, so Rhino can report why the plug-in did not load.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // LanguageIdentifier is a Windows locale id, and any Chinese variant, for example
            // zh-CN or zh-TW, yields "zh" and selects the Chinese strings below.
            var isChinese = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier)
                .TwoLetterISOLanguageName == "zh";
            string instanceNullMessage = isChinese ? "插件初始化失败：实例为空。" : "Plugin initialization failed: instance is null.";
            string showDialogFailedPrefix = isChinese ? "显示激活窗口失败" : "Failed to show activation dialog";
            string licenseSuccessTitle = isChinese ? "激活成功" : "Activation Successful";
            string licenseErrorTitle = isChinese ? "许可证错误" : "License Error";
            string activationFailedPrefix = isChinese ? "激活失败" : "Activation failed";
            string licenseRequiredText = isChinese ? "插件需要有效许可证才能使用。" : "A valid license is required to use this plugin.";
            string licenseNotActivatedTitle = isChinese ? "许可证未激活" : "License Not Activated";
            string createDialogFailedPrefix = isChinese ? "无法创建激活窗口" : "Unable to create activation dialog";
            string permanentValidityText = isChinese ? "长期有效" : "Permanent";
            string dayUnitText = isChinese ? " 天" : " days";
            string activationSuccessTemplate = isChinese ? "激活成功，密钥有效期：" : "Activation successful. Key validity: ";

            // Later steps read Instance.Id to locate the plug-in, so loading stops here when
            // Instance is unset.
            if (Instance == null)
            {
                errorMessage = instanceNullMessage;
                return LoadReturnCode.ErrorShowDialog;
            }

            string message;
            // The message from ValidateLicense is not used, and a failed check falls through to
            // the activation dialog further down.
            if (LicenseManager.ValidateLicense(out message))
            {
                // The panel is registered only on this already-licensed branch, and it is
                // registered before the dependency check runs.
                Panels.RegisterPanel(this, typeof(RhinoBrowserPanel), "RsBrowser", (System.Drawing.Icon)null);
                try
                {
                    MyAiRenderPlugin.DebugSettings.RotateLogOnStart();
                    MyAiRenderPlugin.LogHelper.Debug("[Debug] RenmeTor: OnLoad 开始");
                    try
                    {
                        // This diagnostic block logs the assembly name, its file location, the
                        // number of embedded resources, and how many resource names contain
                        // ".WebUI.". Each lookup falls back to an empty value, and any failure is
                        // logged and ignored, so diagnostics never stop the load.
                        var asm = typeof(RenmeTorPlugin).Assembly;
                        string location = string.Empty;
                        // Location is empty for an assembly loaded from a byte array; the try
                        // keeps any exception from it out of the load.
                        try { location = asm.Location ?? string.Empty; } catch { location = string.Empty; }

                        string[] resNames = Array.Empty<string>();
                        try { resNames = asm.GetManifestResourceNames() ?? Array.Empty<string>(); } catch { resNames = Array.Empty<string>(); }

                        int webuiCount = 0;
                        for (int i = 0; i < resNames.Length; i++)
                        {
                            var rn = resNames[i] ?? string.Empty;
                            // The match ignores case, so a resource named "X.webui.page.html" is
                            // counted as well.
                            if (rn.IndexOf(".WebUI.", StringComparison.OrdinalIgnoreCase) >= 0) webuiCount++;
                        }

                        MyAiRenderPlugin.LogHelper.Debug($"[Debug] RenmeTor: Assembly={asm.FullName ?? string.Empty}");
                        MyAiRenderPlugin.LogHelper.Debug($"[Debug] RenmeTor: Location={location}");
                        MyAiRenderPlugin.LogHelper.Debug($"[Debug] RenmeTor: Resources={resNames.Length}, WebUI={webuiCount}");
                    }
                    catch
                    {
                        MyAiRenderPlugin.LogHelper.Debug("[Debug] RenmeTor: 资源诊断输出失败（已忽略）");
                    }

                    // The plug-in file's directory is where the resolver looks for WebView2 DLLs;
                    // an empty path or directory skips registration without an error.
                    string pluginPath = PlugIn.PathFromId(Instance.Id);
                    if (!string.IsNullOrWhiteSpace(pluginPath))
                    {
                        string pluginDir = Path.GetDirectoryName(pluginPath);
                        if (!string.IsNullOrWhiteSpace(pluginDir))
                        {
                            RegisterWebView2AssemblyResolve(pluginDir);
                        }
                    }
                }
                catch
                {
                    // Registration problems are only logged, and the dependency check that follows
                    // still reports any missing files.
                    MyAiRenderPlugin.LogHelper.Info("WebView2 依赖解析注册失败。");
                }

                // This check runs after the resolver is registered; a failure ends the load with
                // the check's message, which lists every missing item.
                var checkResult = InitializeAndCheckDependencies();
                if (!checkResult.Success)
                {
                    errorMessage = checkResult.Message;
                    return LoadReturnCode.ErrorShowDialog;
                }

                try
                {
                    // Starting the reporter is best effort: any exception is logged and the load
                    // still succeeds.
                    MyAiRenderPlugin.VersionControlStartupReporter.TryStart();
                }
                catch
                {
                    MyAiRenderPlugin.LogHelper.Info("[RenmeTor VC] 启动上报初始化失败，已忽略。");
                }
                MyAiRenderPlugin.LogHelper.Debug("[Debug] RenmeTor: OnLoad 完成");
                return LoadReturnCode.Success;
            }

            try
            {
                // The using block disposes the dialog on every return path inside it.
                using (var form = new LicenseInputDialog())
                {
                    DialogResult result;
                    try
                    {
                        // ShowDialog blocks until the dialog closes; an exception here becomes the
                        // load error with the localized prefix.
                        result = form.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        errorMessage = $"{showDialogFailedPrefix}: {ex.Message}";
                        return LoadReturnCode.ErrorShowDialog;
                    }

                    if (result == DialogResult.OK)
                    {
                        string errorMsg;
                        int validityDays;
                        // SecretKey is read after the dialog has closed but before it is disposed.
                        if (LicenseManager.ActivateLicense(form.SecretKey, out errorMsg, out validityDays))
                        {
                            // A validity of 9999 days or more is shown as permanent; otherwise the
                            // count is shown with its unit, so 30 becomes "30 days" or "30 天".
                            string validity = validityDays >= 9999 ? permanentValidityText : $"{validityDays}{dayUnitText}";
                            MessageBox.Show($"{activationSuccessTemplate}{validity}", licenseSuccessTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            if (Instance == null)
                            {
                                errorMessage = instanceNullMessage;
                                return LoadReturnCode.ErrorShowDialog;
                            }

                            // This repeats the licensed branch's start-up in the same order: log
                            // rotation, resolver registration (skipped if the static flag is
                            // already set), dependency check, and reporter start.
                            try
                            {
                                MyAiRenderPlugin.DebugSettings.RotateLogOnStart();
                                MyAiRenderPlugin.LogHelper.Debug("[Debug] RenmeTor: OnLoad 开始");
                                string pluginPath = PlugIn.PathFromId(Instance.Id);
                                if (!string.IsNullOrWhiteSpace(pluginPath))
                                {
                                    string pluginDir = Path.GetDirectoryName(pluginPath);
                                    if (!string.IsNullOrWhiteSpace(pluginDir))
                                    {
                                        RegisterWebView2AssemblyResolve(pluginDir);
                                    }
                                }
                            }
                            catch
                            {
                                MyAiRenderPlugin.LogHelper.Info("WebView2 依赖解析注册失败。");
                            }

                            var checkResult = InitializeAndCheckDependencies();
                            if (!checkResult.Success)
                            {
                                errorMessage = checkResult.Message;
                                return LoadReturnCode.ErrorShowDialog;
                            }

                            try
                            {
                                MyAiRenderPlugin.VersionControlStartupReporter.TryStart();
                            }
                            catch
                            {
                                MyAiRenderPlugin.LogHelper.Info("[RenmeTor VC] 启动上报初始化失败，已忽略。");
                            }
                            MyAiRenderPlugin.LogHelper.Debug("[Debug] RenmeTor: OnLoad 完成");
                            return LoadReturnCode.Success;
                        }
                        // On activation failure, the same text goes to the message box and to
                        // Rhino's load error.
                        errorMessage = $"{activationFailedPrefix}: {errorMsg}";
                        MessageBox.Show(errorMessage, licenseErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return LoadReturnCode.ErrorShowDialog;
                    }
                    else
                    {
                        // Any result other than OK, such as cancelling or closing the dialog,
                        // refuses the load.
                        errorMessage = licenseRequiredText;
                        MessageBox.Show(errorMessage, licenseNotActivatedTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return LoadReturnCode.ErrorShowDialog;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions not handled inside the block, for instance from creating
                // the dialog, and reports them with the localized prefix.
                errorMessage = $"{createDialogFailedPrefix}: {ex.Message}";
                return LoadReturnCode.ErrorShowDialog;
            }
        }


        /// <summary>
        /// Called by Rhino when it is time for this plug-in to create commands to be added to Rhino.

        /// </summary>
        protected override void CreateCommands()
        {
            // 调用基类方法以确保默认命令能被创建
            base.CreateCommands();

            // 确保插件实例存在
            if (Instance == null)
            {
                // Without Instance the plug-in path cannot be found, so no toolbar is loaded.
                return;
            }

            // 确定工具栏文件路径
            try
            {
                MyAiRenderPlugin.LogHelper.Debug("[Debug] RenmeTor: CreateCommands");
                string pluginPath = PlugIn.PathFromId(Instance.Id);  // 使用 Instance.Id 获取插件路径
                if (string.IsNullOrEmpty(pluginPath))
                {
                    return;
                }

                // 加载工具栏文件
                string toolbarPath;
                // This uses the same language test as OnLoad: a Chinese UI picks RenmeTor_CN.rui,
                // any other language picks RenmeTor_EN.rui, and both are expected beside the
                // plug-in file.
                CultureInfo language = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
                string pluginDirectory = Path.GetDirectoryName(pluginPath);
                if (string.IsNullOrEmpty(pluginDirectory))
                {
                    return;
                }

                // 中文使用 CN.rui，非中文使用 EN.rui
                if (language.TwoLetterISOLanguageName == "zh")
                {
                    toolbarPath = Path.Combine(pluginDirectory, "RenmeTor_CN.rui");
                }
                else
                {
                    toolbarPath = Path.Combine(pluginDirectory, "RenmeTor_EN.rui");
                }

                // 检查工具栏文件是否存在并加载
                if (File.Exists(toolbarPath))
                {
                    // 如果工具栏尚未打开，则通过路径加载工具栏
                    if (RhinoApp.ToolbarFiles.FindByPath(toolbarPath) == null)
                    {
                        // The file is opened only when Rhino does not already have it loaded. The
                        // ShowToolbar script that follows runs whenever the file exists, and it is
                        // echoed to the command line because its second argument is true.
                        RhinoApp.ToolbarFiles.Open(toolbarPath);
                    }

                    // 显示工具栏（强制顶层显示）
                    RhinoApp.RunScript("_-ShowToolbar RenmeTor", true);
                }
            }
            catch
            {
                // Toolbar problems are logged and ignored; the commands stay registered.
                MyAiRenderPlugin.LogHelper.Info("工具栏加载失败，已忽略。");
            }
        }

        /// <summary>
        /// Collects every missing WebView2 piece into one list instead of stopping at the first, so
        /// a single message names them all. It returns Fail when Instance is null, when the plug-in
        /// path or directory is empty, when any item is missing, or when an exception occurs;
        /// otherwise it returns Ok.
        /// </summary>
        private DependencyCheckResult InitializeAndCheckDependencies()
        {
            try
            {
                if (Instance == null)
                {
                    // These messages are fixed Chinese text and do not follow the language switch
                    // in OnLoad.
                    return DependencyCheckResult.Fail("插件初始化失败：实例为空。");
                }

                string pluginPath = PlugIn.PathFromId(Instance.Id);
                if (string.IsNullOrWhiteSpace(pluginPath))
                {
                    return DependencyCheckResult.Fail("插件路径为空，无法进行依赖项检查。");
                }

                string pluginDir = Path.GetDirectoryName(pluginPath);
                if (string.IsNullOrWhiteSpace(pluginDir))
                {
                    return DependencyCheckResult.Fail("插件目录无效，无法进行依赖项检查。");
                }

                var missingItems = new List<string>();
                // Both managed WebView2 assemblies must sit directly in the plug-in directory,
                // which is also where the AssemblyResolve handler loads them from.
                string winFormsDll = Path.Combine(pluginDir, "Microsoft.Web.WebView2.WinForms.dll");
                string coreDll = Path.Combine(pluginDir, "Microsoft.Web.WebView2.Core.dll");

                if (!File.Exists(winFormsDll))
                {
                    missingItems.Add("Microsoft.Web.WebView2.WinForms.dll");
                }

                if (!File.Exists(coreDll))
                {
                    missingItems.Add("Microsoft.Web.WebView2.Core.dll");
                }

                // GetRuntimeRid always returns one of three non-empty names, so this check always
                // runs; for an x64 process it looks for
                // runtimes\win-x64\native\WebView2Loader.dll.
                string rid = GetRuntimeRid();
                if (!string.IsNullOrEmpty(rid))
                {
                    string loaderPath = Path.Combine(pluginDir, "runtimes", rid, "native", "WebView2Loader.dll");
                    if (!File.Exists(loaderPath))
                    {
                        missingItems.Add($"WebView2Loader.dll ({rid})");
                    }
                }

                string runtimeVersion;
                // The runtime is checked through the WebView2 API rather than by file, and
                // runtimeVersion is reused in the success line.
                if (!IsWebView2RuntimeAvailable(out runtimeVersion))
                {
                    missingItems.Add("WebView2 Runtime（Edge WebView2 运行时）");
                }

                if (missingItems.Count > 0)
                {
                    // For example, with only the runtime missing, the message is the header, one
                    // line "- WebView2 Runtime（Edge WebView2 运行时）", a blank line, and the closing
                    // advice.
                    string message =
                        "依赖项检查失败，缺少以下组件：" + Environment.NewLine +
                        string.Join(Environment.NewLine, missingItems.Select(item => "- " + item)) + Environment.NewLine +
                        Environment.NewLine +
                        "请确认插件目录包含上述文件，并确保已安装 WebView2 Runtime。";
                    // The message is written to the command line and also returned for OnLoad to
                    // show.
                    RhinoApp.WriteLine(message);
                    return DependencyCheckResult.Fail(message);
                }

                RhinoApp.WriteLine("RenmeTor 初始化完成，WebView2 Runtime: " + runtimeVersion);
                return DependencyCheckResult.Ok();
            }
            catch (Exception ex)
            {
                // Any exception during the checks becomes a failed result instead of leaving
                // OnLoad as an exception.
                return DependencyCheckResult.Fail("依赖项检查异常：" + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the installed WebView2 runtime reports a non-blank version;
        /// otherwise version stays empty.
        /// </summary>
        private static bool IsWebView2RuntimeAvailable(out string version)
        {
            version = string.Empty;
            try
            {
                // GetAvailableBrowserVersionString throws when no runtime is installed, and the
                // catch turns that into false. Using CoreWebView2Environment needs
                // Microsoft.Web.WebView2.Core, which the resolver registered earlier in OnLoad can
                // supply from the plug-in directory.
                version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                return !string.IsNullOrWhiteSpace(version);
            }
            catch
            {
                MyAiRenderPlugin.LogHelper.Info("WebView2 版本提示状态读取失败。");
                return false;
            }
        }

        /// <summary>
        /// Adds one AppDomain-wide AssemblyResolve handler that supplies Microsoft.Web.WebView2.*
        /// assemblies from pluginDir. The lambda captures pluginDir, so the directory from the
        /// first call is used for the life of the process.
        /// </summary>
        private static void RegisterWebView2AssemblyResolve(string pluginDir)
        {
            if (_webView2ResolverRegistered)
            {
                return;
            }

            // The flag is set before any other work, so even if the mismatch check throws, the
            // handler is still added once and never again.
            _webView2ResolverRegistered = true;

            try
            {
                // The mismatch check runs before the handler is attached, so it only sees a Core
                // assembly that something else has already loaded.
                WarnIfWebView2AssemblyMismatch();
            }
            catch
            {
                MyAiRenderPlugin.LogHelper.Info("WebView2 版本检查失败。");
            }

            // The runtime raises this event only after its normal probing fails; returning null
            // leaves the request unresolved by this handler.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                try
                {
                    // AssemblyName drops the version, culture and key, so
                    // "Microsoft.Web.WebView2.Core, Version=..., Culture=neutral" becomes
                    // "Microsoft.Web.WebView2.Core", and the file looked for is
                    // pluginDir\Microsoft.Web.WebView2.Core.dll.
                    string assemblyName = new AssemblyName(args.Name).Name;
                    if (string.IsNullOrWhiteSpace(assemblyName))
                    {
                        return null;
                    }

                    // The prefix test ignores case, and requests for any other assembly are left
                    // to other handlers.
                    if (!assemblyName.StartsWith("Microsoft.Web.WebView2", StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }

                    string candidate = Path.Combine(pluginDir, assemblyName + ".dll");
                    if (!File.Exists(candidate))
                    {
                        return null;
                    }

                    // The requested version is not compared: whatever DLL of that name is in the
                    // directory is loaded.
                    return Assembly.LoadFrom(candidate);
                }
                catch
                {
                    // Errors during resolution return null rather than propagating into the
                    // runtime's assembly load.
                    return null;
                }
            };
        }

        /// <summary>
        /// Compares an already loaded Microsoft.Web.WebView2.Core with the version the plug-in
        /// expects. On a mismatch it warns on the command line and in a Yes/No box, and Yes stores
        /// a flag so later loads skip the check entirely.
        /// </summary>
        private static void WarnIfWebView2AssemblyMismatch()
        {
            try
            {
                if (IsWebView2MismatchNoticeSuppressed())
                {
                    return;
                }

                // Only assemblies already in the AppDomain are inspected and nothing is loaded
                // here, so when no Core assembly is present yet there is nothing to compare.
                var loadedCore = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "Microsoft.Web.WebView2.Core", StringComparison.OrdinalIgnoreCase));

                if (loadedCore == null)
                {
                    return;
                }

                var loadedVersion = loadedCore.GetName().Version;
                if (loadedVersion == null)
                {
                    return;
                }

                // The revision is left out of the comparison below, so 1.0.1938.0 counts as a
                // match while 1.0.2000.49 does not.
                var expected = new Version(1, 0, 1938, 49);

                if (loadedVersion.Major == expected.Major &&
                    loadedVersion.Minor == expected.Minor &&
                    loadedVersion.Build == expected.Build)
                {
                    return;
                }

                string warning =
                    "检测到 WebView2 组件版本不一致：" +
                    $" 当前已加载版本 {loadedVersion}，插件期望版本 {expected}。" +
                    " 可能导致 WebView2 初始化失败（Method not found）。" +
                    " 请优先确保插件目录内 WebView2 DLL 与编译版本一致，或升级/清理宿主环境中的旧版 WebView2 组件。";
                // The warning reaches the command line even if the message box then fails to show.
                RhinoApp.WriteLine(warning);

                try
                {
                    var result = MessageBox.Show(
                        warning + Environment.NewLine + Environment.NewLine + "是否不再提醒？",
                        "RenmeTor WebView2 版本不一致",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    // Only an explicit Yes stores the suppression; No leaves the file untouched,
                    // so the warning returns on the next load.
                    if (result == DialogResult.Yes)
                    {
                        SuppressWebView2MismatchNotice();
                    }
                }
                catch
                {
                    MyAiRenderPlugin.LogHelper.Info("WebView2 版本提示框显示失败。");
                }
            }
            catch
            {
                // Every failure here is logged and swallowed, so resolver registration in the
                // caller continues.
                MyAiRenderPlugin.LogHelper.Info("WebView2 版本检查异常。");
            }
        }

        /// <summary>
        /// SpecialFolder.Personal is the user's Documents folder on Windows; the file name is
        /// fixed, so all Rhino sessions of that user share the setting.
        /// </summary>
        private static string GetNoticeConfigPath()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(folder, "RenmeTor_WebView2Notice.json");
        }

        /// <summary>
        /// A missing file, a read error, malformed JSON or a null result all count as not
        /// suppressed, so in doubt the warning is shown.
        /// </summary>
        private static bool IsWebView2MismatchNoticeSuppressed()
        {
            try
            {
                string path = GetNoticeConfigPath();
                if (!File.Exists(path))
                {
                    return false;
                }

                string json = File.ReadAllText(path);
                var config = JsonConvert.DeserializeObject<NoticeConfig>(json);
                // JSON text "null" deserializes to a null config, which the null test treats as
                // not suppressed.
                return config != null && config.SuppressWebView2MismatchNotice;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites the whole file with the flag set to true; if the write fails it is logged,
        /// and the warning will appear again next time.
        /// </summary>
        private static void SuppressWebView2MismatchNotice()
        {
            try
            {
                string path = GetNoticeConfigPath();
                var config = new NoticeConfig { SuppressWebView2MismatchNotice = true };
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch
            {
                MyAiRenderPlugin.LogHelper.Info("WebView2 版本提示状态写入失败。");
            }
        }

        /// <summary>
        /// Maps the process architecture to the runtimes subfolder name: Arm64 gives win-arm64, X86
        /// gives win-x86, and any other value, including X64 and 32-bit Arm, gives win-x64.
        /// </summary>
        private static string GetRuntimeRid()
        {
            try
            {
                var arch = RuntimeInformation.ProcessArchitecture;
                if (arch == Architecture.Arm64)
                {
                    return "win-arm64";
                }

                if (arch == Architecture.X86)
                {
                    return "win-x86";
                }

                return "win-x64";
            }
            catch
            {
                // If RuntimeInformation cannot be queried, only bitness decides, so a 64-bit Arm
                // process would map to win-x64.
                return Environment.Is64BitProcess ? "win-x64" : "win-x86";
            }
        }
    }
}
