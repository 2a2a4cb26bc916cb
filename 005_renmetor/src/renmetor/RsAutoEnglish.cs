/*
 * Keeps Rhino's keyboard input language on English while the user works in Rhino. It brings back
 * the previous non-English language when a text box gains focus or when another application comes
 * to the foreground. Running the command opens a two-level option menu that flips three static
 * switches, and enabling subscribes to command begin/end and to the idle event. The idle handler
 * runs at most every 500 ms: it compares the foreground window's process with Rhino's to detect
 * activation changes, and inside Rhino it classifies the focused control through Win32 class names
 * plus UI Automation. Static fields carry the last non-English culture and keyboard layout handle
 * between these handlers.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;
using MyAiRenderPlugin;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Windows.Forms;

namespace RenmeTor
{
    public class RsAutoEnglish : Command
    {
        #region 核心状态变量
        /// <summary>
        /// Master switch; the event handlers are attached only while it is true, see
        /// UpdateEventHandlers.
        /// </summary>
        private static bool _isEnabled = false;
        /// <summary>
        /// Starts true so the first idle tick with Rhino in front is not treated as a reactivation.
        /// </summary>
        private static bool _wasRhinoActive = true;
        private static bool _restoreOnDeactivateEnabled = true;
        private static bool _restoreForTextInputsEnabled = true;
        /// <summary>
        /// Culture name of the last non-English language seen, updated by SwitchToEnglish and by
        /// the fallback in RestorePreferredNonEnglish; empty until one of them sets it.
        /// </summary>
        private static string _preferredNonEnglishCultureName = string.Empty;
        /// <summary>
        /// Keyboard layout handle that was current right before the most recent switch to English,
        /// or zero if none was captured; tried first when restoring for another application.
        /// </summary>
        private static IntPtr _lastHklBeforeSwitchToEnglish = IntPtr.Zero;
        /// <summary>
        /// Set when Rhino loses the foreground, and cleared once a restore message is posted, on
        /// reactivation, or when the 2000 ms retry window has passed.
        /// </summary>
        private static bool _pendingRestoreOnDeactivate = false;
        private static DateTime _pendingRestoreStart = DateTime.MinValue;

        // 输入模式状态变量
        private static bool _isInTextInputMode = false;  // 追踪是否在文本输入模式

        /// <summary>
        /// Last logged focus window, class name and UIA signature; debug logging writes only when
        /// these change, so a focus that stays put is not logged on every idle tick.
        /// </summary>
        private static IntPtr _lastDebugFocusHwnd = IntPtr.Zero;
        private static string _lastDebugFocusClassName = string.Empty;
        private static string _lastDebugUiaSignature = string.Empty;
        #endregion

        #region Win32 API
        /// <summary>
        /// Managed mirror of the Win32 GUITHREADINFO structure. Field order and types must match
        /// the native layout because GetGUIThreadInfo fills it by reference, and cbSize must be set
        /// before the call.
        /// </summary>
        private struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// Posted to a window to ask it to switch to the keyboard layout whose handle is passed in
        /// lParam.
        /// </summary>
        private const uint WM_INPUTLANGCHANGEREQUEST = 0x0050;

        /// <summary>
        /// Snapshot of the UI Automation focused element; Signature joins all the fields so two
        /// snapshots can be compared for change with one string test.
        /// </summary>
        private struct UiaFocusInfo
        {
            public string Signature;
            public string ControlType;
            public string Name;
            public string AutomationId;
            public string ClassName;
            public string FrameworkId;
            public bool IsEditLike;
            public bool IsCommandLineLike;
        }
        #endregion

        public RsAutoEnglish()
        {
        }

        public override string EnglishName => "RsAutoEnglish";

        /// <summary>
        /// Loops the top-level menu until Exit, no option or a cancelled prompt. Each pass prints
        /// the state of all three switches, and each chosen entry opens a second-level on/off menu
        /// before returning here.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            VersionControlCommandUsageReporter.TrackCommandRun(EnglishName);
            bool isZh = IsChineseUi();
            while (true)
            {
                RhinoApp.WriteLine(T(isZh, $"当前状态: {(_isEnabled ? "已开启" : "已关闭")}", $"Status: {(_isEnabled ? "On" : "Off")}"));
                RhinoApp.WriteLine(T(isZh, $"- 切出 Rhino 自动恢复原输入法: {(_restoreOnDeactivateEnabled ? "开启" : "关闭")}", $"- Restore on deactivate: {(_restoreOnDeactivateEnabled ? "On" : "Off")}"));
                RhinoApp.WriteLine(T(isZh, $"- 输入框获得焦点自动恢复原输入法: {(_restoreForTextInputsEnabled ? "开启" : "关闭")}", $"- Restore on text input focus: {(_restoreForTextInputsEnabled ? "On" : "Off")}"));
                RhinoApp.WriteLine(T(isZh, "说明：命令行输入保持英文；只有输入框/重命名等文本输入控件获得焦点时才恢复原输入法。", "Note: Command line stays English; only text input controls (rename/edit boxes) restore the previous IME."));

                GetOption go = new GetOption();
                go.SetCommandPrompt(T(isZh, "RsAutoEnglish 设置（二级选项）", "RsAutoEnglish Settings (2-level options)"));
                int optEnable = go.AddOption(T(isZh, "启用", "Enable"));
                int optRestoreOnDeactivate = go.AddOption(T(isZh, "切出恢复", "RestoreOnDeactivate"));
                int optTextFocus = go.AddOption(T(isZh, "输入框切换", "TextInputFocus"));
                int optExit = go.AddOption(T(isZh, "退出", "Exit"));
                go.Get();

                // A cancel or any other non-success result from the prompt ends the command with
                // that result.
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                // A null option leaves the menu the same way Exit does.
                CommandLineOption? selected = go.Option();
                if (selected == null || selected.Index == optExit)
                    return Result.Success;

                if (selected.Index == optEnable)
                {
                    ShowToggleMenu(isZh, T(isZh, "启用 RsAutoEnglish", "Enable RsAutoEnglish"),
                        () => _isEnabled,
                        v =>
                        {
                            // Handlers are re-subscribed first so they match the new state.
                            // Enabling switches to English at once; disabling clears text mode so
                            // a later enable starts from the canvas state.
                            _isEnabled = v;
                            UpdateEventHandlers();
                            if (_isEnabled)
                            {
                                RhinoApp.WriteLine(T(isZh, "智能英文锁定已开启。", "Auto English enabled."));
                                SwitchToEnglish();
                            }
                            else
                            {
                                RhinoApp.WriteLine(T(isZh, "智能英文锁定已关闭。", "Auto English disabled."));
                                // 关闭时重置输入模式状态
                                _isInTextInputMode = false;
                            }
                        });
                }
                else if (selected.Index == optRestoreOnDeactivate)
                {
                    ShowToggleMenu(isZh, T(isZh, "切出 Rhino 自动恢复原输入法", "Restore previous IME when Rhino deactivates"),
                        () => _restoreOnDeactivateEnabled,
                        v => { _restoreOnDeactivateEnabled = v; });
                }
                else if (selected.Index == optTextFocus)
                {
                    ShowToggleMenu(isZh, T(isZh, "输入框获得焦点自动恢复原输入法", "Restore previous IME on text input focus"),
                        () => _restoreForTextInputsEnabled,
                        v =>
                        {
                            // Turning text-box restore off drops text mode and, when the feature
                            // is on, forces English, so a text box that had restored the other
                            // language does not keep it.
                            _restoreForTextInputsEnabled = v;
                            if (!_restoreForTextInputsEnabled)
                            {
                                _isInTextInputMode = false;
                                if (_isEnabled)
                                    SwitchToEnglish();
                            }
                        });
                }
            }
        }

        /// <summary>
        /// Second-level menu shared by all three switches. On and Off set the value and Toggle
        /// inverts getState(); Back, no option or a cancelled prompt leaves it unchanged. The value
        /// is read again after setState, so the echoed state is what the setter stored.
        /// </summary>
        private static void ShowToggleMenu(bool isZh, string title, Func<bool> getState, Action<bool> setState)
        {
            GetOption go = new GetOption();
            go.SetCommandPrompt(title);
            int optOn = go.AddOption(T(isZh, "开", "On"));
            int optOff = go.AddOption(T(isZh, "关", "Off"));
            int optToggle = go.AddOption(T(isZh, "切换", "Toggle"));
            int optBack = go.AddOption(T(isZh, "返回", "Back"));
            RhinoApp.WriteLine(T(isZh, $"当前: {(getState() ? "开" : "关")}", $"Current: {(getState() ? "On" : "Off")}"));
            go.Get();

            if (go.CommandResult() != Result.Success)
                return;

            CommandLineOption? selected = go.Option();
            if (selected == null || selected.Index == optBack)
                return;

            if (selected.Index == optToggle)
                setState(!getState());
            else if (selected.Index == optOn)
                setState(true);
            else if (selected.Index == optOff)
                setState(false);

            RhinoApp.WriteLine(T(isZh, $"已设置: {(getState() ? "开" : "关")}", $"Set: {(getState() ? "On" : "Off")}"));
        }

        /// <summary>
        /// Uses Rhino's UI language when its identifier forms a valid culture, else the current UI
        /// culture, else English text.
        /// </summary>
        private static bool IsChineseUi()
        {
            try
            {
                return new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            }
            catch
            {
                try { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh"; } catch { return false; }
            }
        }

        private static string T(bool isZh, string zh, string en)
        {
            return isZh ? zh : en;
        }

        /// <summary>
        /// Removing before adding keeps each handler subscribed at most once however often Enable
        /// is chosen; when disabled, only the removals take effect.
        /// </summary>
        private void UpdateEventHandlers()
        {
            // 先移除旧的
            Command.BeginCommand -= OnBeginCommand;
            Command.EndCommand -= OnEndCommand;
            RhinoApp.Idle -= OnIdleCheckFocus;

            if (_isEnabled)
            {
                // 添加新的
                Command.BeginCommand += OnBeginCommand;
                Command.EndCommand += OnEndCommand;
                RhinoApp.Idle += OnIdleCheckFocus;
            }
        }

        /// <summary>
        /// The settings command itself is skipped, so opening its menu does not change the input
        /// language.
        /// </summary>
        private void OnBeginCommand(object? sender, CommandEventArgs e)
        {
            // 忽略插件自身命令
            if (e.CommandEnglishName == EnglishName) return;
            SwitchToEnglish();
        }

        /// <summary>
        /// Same rule as OnBeginCommand, applied when any other command finishes.
        /// </summary>
        private void OnEndCommand(object? sender, CommandEventArgs e)
        {
            if (e.CommandEnglishName == EnglishName) return;
            SwitchToEnglish();
        }

        private static DateTime _lastCheckTime = DateTime.MinValue;

        /// <summary>
        /// Handles four cases of foreground change. Entering Rhino forces English and cancels a
        /// pending restore, and leaving Rhino starts a restore and its 2000 ms retry window.
        /// Staying in Rhino runs text-box detection, and staying outside retries the restore until
        /// the window expires. _wasRhinoActive is updated last, so the next tick compares against
        /// this one.
        /// </summary>
        private void OnIdleCheckFocus(object? sender, EventArgs e)
        {
            // 每500ms检查一次，避免卡顿
            var now = DateTime.Now;
            // With ticks at 0, 200 and 600 ms, only 0 and 600 do work (200 < 500). The MinValue
            // start lets the first tick always run.
            if ((now - _lastCheckTime).TotalMilliseconds < 500)
                return;
            _lastCheckTime = now;

            var foreground = GetForegroundWindow();
            bool nowRhinoActive = IsRhinoProcessWindow(foreground);

            if (nowRhinoActive && !_wasRhinoActive)
            {
                _pendingRestoreOnDeactivate = false;
                _isInTextInputMode = false;
                // Entering Rhino drops text mode, so the next focus check starts from English.
                SwitchToEnglish();
            }
            else if (!nowRhinoActive && _wasRhinoActive)
            {
                // 离开 Rhino 时恢复之前使用的语言（默认开启）
                if (_restoreOnDeactivateEnabled)
                {
                    _pendingRestoreOnDeactivate = true;
                    _pendingRestoreStart = DateTime.Now;
                    // Tried right away; if the post fails, the last branch below keeps retrying on
                    // later ticks.
                    TryRestorePreferredForForegroundWindow();
                }
            }
            else if (nowRhinoActive)
            {
                // 在 Rhino 内部时，检测输入框/重命名文本框；命令行保持英文（不转换）
                HandleTextInputFocusMode();
            }
            else
            {
                // 回到桌面等场景：如果还存在短时间的“待恢复”，继续尝试把目标窗口输入法切回去
                if (_restoreOnDeactivateEnabled && _pendingRestoreOnDeactivate)
                {
                    // Example: leaving at t=0 and idling at t=1500 retries; at t=2100 the pending
                    // flag is dropped and retries stop.
                    if ((DateTime.Now - _pendingRestoreStart).TotalMilliseconds <= 2000)
                    {
                        TryRestorePreferredForForegroundWindow();
                    }
                    else
                    {
                        _pendingRestoreOnDeactivate = false;
                    }
                }
            }

            _wasRhinoActive = nowRhinoActive;
        }

        /// <summary>
        /// Enters text mode once when focus moves to a text control that is not the command line,
        /// and leaves it once when focus moves elsewhere. The flag makes each transition change the
        /// language a single time rather than every 500 ms.
        /// </summary>
        private void HandleTextInputFocusMode()
        {
            // 检测键盘焦点所在的控件
            IntPtr focusHwnd;
            // A failed lookup and a zero focus handle both count as no focused control.
            if (!TryGetFocusedWindow(out focusHwnd) || focusHwnd == IntPtr.Zero)
            {
                DebugLogFocusIfNeeded(IntPtr.Zero);
                // 没有焦点（可能在画布上）
                if (_isInTextInputMode)
                {
                    _isInTextInputMode = false;
                    SwitchToEnglish();
                }
                return;
            }

            DebugLogFocusIfNeeded(focusHwnd);

            // 默认命令行保持英文；若用户关闭了文本输入框切换，则所有文本框都保持英文
            if (!_restoreForTextInputsEnabled)
                return;

            // The Win32 and UIA results are OR-ed, so either source can mark the control as text
            // input or as command line.
            bool isTextInput = IsTextInputWindow(focusHwnd);
            bool isCommandLine = IsCommandLineWindow(focusHwnd);

            // 某些场景（例如 ACTSELECT 的动态输入框）在经典 TextBox 类名判定不稳定，改用 UIA 做补强判定。
            if (TryGetTextInputStateByUIA(out var uiaIsTextInput, out var uiaIsCommandLine))
            {
                isTextInput = isTextInput || uiaIsTextInput;
                isCommandLine = isCommandLine || uiaIsCommandLine;
            }

            // A command-line hit wins over a text-input hit: RICHEDIT50W matches both class
            // checks, and this test keeps it in English.
            if (isTextInput && !isCommandLine)
            {
                // 进入输入模式
                if (!_isInTextInputMode)
                {
                    _isInTextInputMode = true;
                    RestorePreferredNonEnglish();  // 进入时切换到之前的非英语输入法
                }
            }
            else
            {
                // 退出输入模式（回到画布）
                if (_isInTextInputMode)
                {
                    _isInTextInputMode = false;
                    SwitchToEnglish();
                }
            }
        }

        /// <summary>
        /// Logs the focused window's handle and class only when either differs from the last logged
        /// pair, then gives the UIA logger a chance. It returns early unless both the debug setting
        /// and the focus-class switch are on, and it swallows any error so logging cannot affect
        /// switching.
        /// </summary>
        private static void DebugLogFocusIfNeeded(IntPtr focusHwnd)
        {
            try
            {
                if (!DebugSettings.IsEnabled())
                    return;
                if (!MyAiRenderPlugin.DevSwitches.FocusClassLoggingEnabled)
                    return;

                string cls = focusHwnd == IntPtr.Zero ? "<null>" : GetWindowClassName(focusHwnd);
                if (focusHwnd == _lastDebugFocusHwnd && string.Equals(cls, _lastDebugFocusClassName, StringComparison.Ordinal))
                {
                    DebugLogUiaFocusIfNeeded();
                    return;
                }

                _lastDebugFocusHwnd = focusHwnd;
                _lastDebugFocusClassName = cls ?? string.Empty;

                string hwText = focusHwnd == IntPtr.Zero ? "0x00000000" : $"0x{focusHwnd.ToInt64():X}";
                LogHelper.Debug($"[RsAutoEnglish] hwndFocus={hwText}, className={cls}");
                DebugLogUiaFocusIfNeeded();
            }
            catch
            {
                // Ignore debug logging failures.
            }
        }

        /// <summary>
        /// Writes UIA details only when the focus signature differs from the last one logged.
        /// </summary>
        private static void DebugLogUiaFocusIfNeeded()
        {
            try
            {
                if (!DebugSettings.IsEnabled())
                    return;

                if (!TryGetUiaFocusInfo(out var info))
                    return;

                if (string.Equals(info.Signature, _lastDebugUiaSignature, StringComparison.Ordinal))
                    return;

                _lastDebugUiaSignature = info.Signature;
                LogHelper.Debug($"[RsAutoEnglish] UIA focus: type={info.ControlType}, name={info.Name}, id={info.AutomationId}, class={info.ClassName}, framework={info.FrameworkId}, isEdit={info.IsEditLike}, isCmd={info.IsCommandLineLike}");
            }
            catch
            {
                // Ignore debug logging failures.
            }
        }

        /// <summary>
        /// Records the current language as preferred when it is non-English, then returns if it is
        /// already English. Otherwise it saves the current handle for later restoring and selects
        /// en-US, or failing that the first installed culture whose name starts with "en". Nothing
        /// changes when no English layout is installed.
        /// </summary>
        private void SwitchToEnglish()
        {
            try
            {
                var currentLang = InputLanguage.CurrentInputLanguage;
                UpdatePreferredNonEnglishIfNeeded(currentLang);

                if (IsEnglishLanguage(currentLang))
                    return;

                try
                {
                    // Captured only here, on a real switch away from a non-English language, so it
                    // holds the layout in use just before English.
                    _lastHklBeforeSwitchToEnglish = currentLang?.Handle ?? IntPtr.Zero;
                }
                catch
                {
                    _lastHklBeforeSwitchToEnglish = IntPtr.Zero;
                }

                var usLang = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                .FirstOrDefault(l => l.Culture.Name.Equals("en-US", StringComparison.OrdinalIgnoreCase)) ??
                InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                .FirstOrDefault(l => l.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase));

                if (usLang != null)
                    InputLanguage.CurrentInputLanguage = usLang;
            }
            catch
            {
                // Ignore input-language failures.
            }
        }

        /// <summary>
        /// Restores inside Rhino when a text box gains focus. It first tries the recorded preferred
        /// culture, if installed and non-English, and else the first non-English installed
        /// language, which then becomes the preferred one. It does nothing when no non-English
        /// language is installed.
        /// </summary>
        private void RestorePreferredNonEnglish()
        {
            try
            {
                IntPtr currentHkl = IntPtr.Zero;
                try { currentHkl = InputLanguage.CurrentInputLanguage?.Handle ?? IntPtr.Zero; } catch { currentHkl = IntPtr.Zero; }

                // 1) 先尝试恢复记录的偏好输入法
                if (!string.IsNullOrWhiteSpace(_preferredNonEnglishCultureName))
                {
                    var preferred = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                        .FirstOrDefault(l => l.Culture.Name.Equals(_preferredNonEnglishCultureName, StringComparison.OrdinalIgnoreCase));
                    // A preferred culture that is no longer installed or counts as English is
                    // passed over, and the fallback below runs.
                    if (preferred != null && !IsEnglishLanguage(preferred))
                    {
                        // 若当前已经是该输入语言，则不强制重置，避免文本框重建导致光标跳位置
                        if (currentHkl != IntPtr.Zero && currentHkl == preferred.Handle)
                            return;
                        InputLanguage.CurrentInputLanguage = preferred;
                        return;
                    }
                }

                // 2) 兜底：选第一个非英文输入法
                var nonEnglish = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                    .FirstOrDefault(l => !IsEnglishLanguage(l));

                if (nonEnglish != null)
                {
                    _preferredNonEnglishCultureName = nonEnglish.Culture.Name;
                    if (currentHkl != IntPtr.Zero && currentHkl == nonEnglish.Handle)
                        return;
                    InputLanguage.CurrentInputLanguage = nonEnglish;
                }
            }
            catch
            {
                // Ignore input-language failures.
            }
        }

        /// <summary>
        /// Restores the language for another application's foreground window by posting a change
        /// request rather than setting Rhino's own input language. Candidates in order are the
        /// layout handle saved before switching to English, then the preferred culture, then the
        /// first non-English installed language.
        /// </summary>
        private void TryRestorePreferredForForegroundWindow()
        {
            try
            {
                var fg = GetForegroundWindow();
                if (fg == IntPtr.Zero)
                    return;

                // 兜底：如果回到 Rhino，也不应该恢复到非英文（Rhino 里一般输入用不到）
                if (IsRhinoProcessWindow(fg))
                    return;

                // 优先恢复切出 Rhino 之前的真实输入语言
                InputLanguage? lang = null;
                if (_lastHklBeforeSwitchToEnglish != IntPtr.Zero)
                {
                    try
                    {
                        lang = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                            .FirstOrDefault(l => l != null && l.Handle == _lastHklBeforeSwitchToEnglish);
                    }
                    catch
                    {
                        lang = null;
                    }
                }

                // 如果拿不到 handle（极少数情况），退化到偏好输入法/第一个非英语输入法
                if (lang == null && !string.IsNullOrWhiteSpace(_preferredNonEnglishCultureName))
                {
                    try
                    {
                        lang = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                            .FirstOrDefault(l => l.Culture.Name.Equals(_preferredNonEnglishCultureName, StringComparison.OrdinalIgnoreCase));
                    }
                    catch
                    {
                        lang = null;
                    }
                }

                if (lang == null)
                {
                    try
                    {
                        lang = InputLanguage.InstalledInputLanguages.Cast<InputLanguage>()
                            .FirstOrDefault(l => l != null && !IsEnglishLanguage(l));
                    }
                    catch
                    {
                        lang = null;
                    }
                }

                if (lang == null)
                    return;

                // The pending flag is cleared only when the post succeeds, so a failed post is
                // retried by later idle ticks inside the 2000 ms window.
                if (ApplyInputLanguageToWindow(fg, lang))
                    _pendingRestoreOnDeactivate = false;
            }
            catch
            {
                // Ignore input-language failures.
            }
        }

        /// <summary>
        /// Either test is enough: "en-GB" passes by name, and "zh-CN" fails both. A null language,
        /// a null culture or a failed lookup counts as not English.
        /// </summary>
        private static bool IsEnglishLanguage(InputLanguage? lang)
        {
            try
            {
                if (lang == null)
                    return false;
                if (lang.Culture == null)
                    return false;
                if (lang.Culture.EnglishName.StartsWith("English", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (lang.Culture.Name.StartsWith("en", StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null cultures and English languages leave the preference untouched, so this path stores
        /// only non-English culture names.
        /// </summary>
        private static void UpdatePreferredNonEnglishIfNeeded(InputLanguage? currentLang)
        {
            try
            {
                if (currentLang == null)
                    return;
                if (currentLang.Culture == null)
                    return;
                if (IsEnglishLanguage(currentLang))
                    return;
                _preferredNonEnglishCultureName = currentLang.Culture.Name;
            }
            catch
            {
                // Ignore input-language failures.
            }
        }

        /// <summary>
        /// Returns the focus window of the foreground window's GUI thread, which may belong to
        /// another process. True with a zero handle means that thread reported no focused window.
        /// </summary>
        private static bool TryGetFocusedWindow(out IntPtr focusHwnd)
        {
            focusHwnd = IntPtr.Zero;
            try
            {
                var foreground = GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                    return false;

                uint threadId = GetWindowThreadProcessId(foreground, out _);
                if (threadId == 0)
                    return false;

                GUITHREADINFO info = new GUITHREADINFO();
                info.cbSize = Marshal.SizeOf(typeof(GUITHREADINFO));
                if (!GetGUIThreadInfo(threadId, ref info))
                    return false;

                focusHwnd = info.hwndFocus;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Case-insensitive class-name substring test: "WindowsForms10.EDIT..." and "RICHEDIT50W"
        /// match EDIT, and combo boxes match ComboBox. An empty class name is not text input.
        /// </summary>
        private static bool IsTextInputWindow(IntPtr hwnd)
        {
            try
            {
                string cls = GetWindowClassName(hwnd);
                if (string.IsNullOrWhiteSpace(cls))
                    return false;
                    
                // 识别各种文本输入控件
                if (cls.IndexOf("EDIT", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;  // WindowsForms10.EDIT, RICHEDIT50W 等
                    
                if (cls.IndexOf("RICHEDIT", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;  // RICHEDIT50W 编辑框
                    
                if (cls.IndexOf("ComboBox", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;  // 下拉框
                
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True for an exact RICHEDIT50W class. It is also true when the window or one of up to
        /// five ancestors (six windows in all) has a class containing "CommandLine", or "Command"
        /// without "WindowsForms10.EDIT". Errors give false.
        /// </summary>
        private static bool IsCommandLineWindow(IntPtr focusHwnd)
        {
            try
            {
                // 命令行通常是 RICHEDIT50W 控件
                string cls = GetWindowClassName(focusHwnd);
                if (string.Equals(cls, "RICHEDIT50W", StringComparison.OrdinalIgnoreCase))
                    return true;

                // 沿窗口链向上查找类名是否包含"Command"，判断是否属于 Rhino 命令行
                IntPtr cur = focusHwnd;
                for (int i = 0; i < 6 && cur != IntPtr.Zero; i++)
                {
                    cls = GetWindowClassName(cur);
                    if (!string.IsNullOrWhiteSpace(cls))
                    {
                        if (cls.IndexOf("CommandLine", StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                        if (cls.IndexOf("Command", StringComparison.OrdinalIgnoreCase) >= 0 && cls.IndexOf("WindowsForms10.EDIT", StringComparison.OrdinalIgnoreCase) < 0)
                            return true;
                    }
                    cur = GetParent(cur);
                }
            }
            catch
            {
                // 忽略错误
            }
            return false;  // 不是命令行
        }

        /// <summary>
        /// Reads into a 256-character buffer; a failed call returns an empty string rather than
        /// null.
        /// </summary>
        private static string GetWindowClassName(IntPtr hwnd)
        {
            var sb = new StringBuilder(256);
            int n = GetClassName(hwnd, sb, sb.Capacity);
            if (n <= 0)
                return string.Empty;
            return sb.ToString();
        }

        /// <summary>
        /// Returns false when UIA yields no usable focused element, so the caller keeps the Win32
        /// result alone.
        /// </summary>
        private static bool TryGetTextInputStateByUIA(out bool isTextInput, out bool isCommandLine)
        {
            isTextInput = false;
            isCommandLine = false;

            try
            {
                if (!TryGetUiaFocusInfo(out var info))
                    return false;

                isTextInput = info.IsEditLike;
                isCommandLine = info.IsCommandLineLike;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fails when focus is in another process. An element counts as edit-like if its control
        /// type is Edit or it supports the Value or Text pattern. The command-line test lowercases
        /// the joined properties: "command line", "commandline" or "cmdline" anywhere match, and
        /// otherwise "command" matches unless "layer" or "text" also appears. For example, name
        /// "Command" with type "ControlType.Edit" matches.
        /// </summary>
        private static bool TryGetUiaFocusInfo(out UiaFocusInfo info)
        {
            info = default;
            try
            {
                var focusedElement = System.Windows.Automation.AutomationElement.FocusedElement;
                if (focusedElement == null)
                    return false;

                int pid = focusedElement.Current.ProcessId;
                if (pid != Process.GetCurrentProcess().Id)
                    return false;

                string controlType = focusedElement.Current.ControlType?.ProgrammaticName ?? string.Empty;
                string name = focusedElement.Current.Name ?? string.Empty;
                string automationId = focusedElement.Current.AutomationId ?? string.Empty;
                string cls = focusedElement.Current.ClassName ?? string.Empty;
                string frameworkId = focusedElement.Current.FrameworkId ?? string.Empty;

                bool isEditLike = false;
                if (focusedElement.Current.ControlType == System.Windows.Automation.ControlType.Edit)
                {
                    isEditLike = true;
                }
                else
                {
                    object valuePattern;
                    if (focusedElement.TryGetCurrentPattern(System.Windows.Automation.ValuePattern.Pattern, out valuePattern))
                        isEditLike = true;
                    else
                    {
                        object textPattern;
                        if (focusedElement.TryGetCurrentPattern(System.Windows.Automation.TextPattern.Pattern, out textPattern))
                            isEditLike = true;
                    }
                }

                bool isCommandLineLike = false;
                string uiaSignature = ($"{controlType}|{name}|{automationId}|{cls}|{frameworkId}").ToLowerInvariant();

                if (uiaSignature.Contains("command line") || uiaSignature.Contains("commandline") || uiaSignature.Contains("cmdline"))
                    isCommandLineLike = true;
                else if (uiaSignature.Contains("command") && !uiaSignature.Contains("layer") && !uiaSignature.Contains("text"))
                    isCommandLineLike = true;

                string signature = $"{pid}|{controlType}|{name}|{automationId}|{cls}|{frameworkId}|{isEditLike}|{isCommandLineLike}";
                info = new UiaFocusInfo
                {
                    Signature = signature,
                    ControlType = controlType,
                    Name = name,
                    AutomationId = automationId,
                    ClassName = cls,
                    FrameworkId = frameworkId,
                    IsEditLike = isEditLike,
                    IsCommandLineLike = isCommandLineLike
                };

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the window's owning process id with the current process, which is Rhino since
        /// the plugin runs inside it; a zero handle or a failure gives false.
        /// </summary>
        private static bool IsRhinoProcessWindow(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
                return false;

            try
            {
                GetWindowThreadProcessId(hwnd, out uint processId);
                int mainPid = Process.GetCurrentProcess().Id;
                return (int)processId == mainPid;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// PostMessage returns without waiting, so true means only that the message was queued for
        /// the window.
        /// </summary>
        private static bool ApplyInputLanguageToWindow(IntPtr hwnd, InputLanguage lang)
        {
            try
            {
                if (hwnd == IntPtr.Zero || lang == null)
                    return false;

                return PostMessage(hwnd, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, lang.Handle);
            }
            catch
            {
                return false;
            }
        }
    }
}
