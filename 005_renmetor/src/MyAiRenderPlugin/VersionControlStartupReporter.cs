/*
 * Runs a one-time background report when the plugin starts. TryStart launches ReportOnceAsync on
 * the thread pool with a six-second cancellation budget. That budget is shared by both requests.
 * ReportOnceAsync collects the plugin, Rhino and OS version strings and reads a key from
 * CdkProvider. It then sends a version check, followed by a startup usage event, through one
 * shared client. When the server names a different latest version, a dialog is shown on the Rhino
 * UI thread and can open the Rhino PackageManager with a search. Two interlocked flags limit the
 * startup and the dialog to once per process, and failures are logged rather than thrown.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Display;
using RenmeTor.VersionControlApi;

namespace MyAiRenderPlugin
{
    /// <summary>
    /// RenmeTor version-control startup reporter:
    /// - Read CDK from license (%APPDATA%\RenmeTor\license.json)
    /// - POST /api/v1/client/check (version report)
    /// - Show Rhino PackageManager prompt when a new version is available
    /// - POST /api/v1/client/feature-usage: action=plugin.start
    /// </summary>
    internal static class VersionControlStartupReporter
    {
        private const string PluginName = "renmetor";
        private const string StartupFeatureKey = "plugin.start";
        private const string DefaultAction = "use";

        /// <summary>
        /// Holds 0 until the first TryStart call. Interlocked.Exchange returns the previous value,
        /// so only the first caller sees 0 and goes on, even when calls race from several threads.
        /// </summary>
        private static int _started;
        /// <summary>
        /// Works the same way as _started, but for the update dialog, so at most one dialog appears
        /// per process.
        /// </summary>
        private static int _updatePromptShown;

        internal static void TryStart()
        {
            if (Interlocked.Exchange(ref _started, 1) != 0)
                return;

            // The task is discarded so the caller is not blocked. The token source is disposed
            // only after ReportOnceAsync finishes, and its six seconds cover both requests
            // together, so a slow version check leaves less time for the usage report.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                await ReportOnceAsync(cts.Token).ConfigureAwait(false);
            });
        }

        private static async Task ReportOnceAsync(CancellationToken cancellationToken)
        {
            try
            {
                // One client serves both requests and is disposed when this method exits.
                using var client = VcApiClientFactory.CreateDevClient();

                var pluginVersion = GetPluginVersion();
                var rhinoVersion = GetRhinoVersion();
                var osVersion = GetOsVersion();

                // Without a non-blank key, neither request is sent.
                if (!CdkProvider.TryGetCdk(out var cdk) || string.IsNullOrWhiteSpace(cdk))
                {
                    LogHelper.Info("[RenmeTor VC] 未能从 %APPDATA%\\RenmeTor\\license.json 读取 SecretKey，已跳过版本检查与使用上报。");
                    return;
                }

                // The check must not stop the usage report. TryCheckUpdateAsync catches its own
                // errors, so the report below is still attempted after a failed or timed-out
                // check.
                await TryCheckUpdateAsync(client, cdk, pluginVersion, rhinoVersion, osVersion, cancellationToken)
                    .ConfigureAwait(false);

                await TryReportStartupUsageAsync(client, cdk, pluginVersion, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Catches anything the steps above let escape, such as failures in client creation
                // or key reading, so the fire-and-forget task ends quietly.
                LogHelper.Info("[RenmeTor VC] 启动上报异常： " + ex.Message);
            }
        }

        private static async Task TryCheckUpdateAsync(
            RenmetorVcApiClient client,
            string cdk,
            string pluginVersion,
            string rhinoVersion,
            string osVersion,
            CancellationToken cancellationToken)
        {
            try
            {
                var req = new ClientCheckRequest
                {
                    Cdk = cdk,
                    PluginName = PluginName,
                    PluginVersion = pluginVersion,
                    RhinoVersion = rhinoVersion,
                    OsVersion = osVersion
                };

                var raw = await client.SendRawResultAsync(
                    RenmetorVcApiEndpoints.ClientCheck,
                    req,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // A failed result is logged, with the body cut to 400 characters at debug level,
                // and no prompt follows.
                if (!raw.Ok)
                {
                    LogHelper.Info("[RenmeTor VC] 版本检查失败（服务端未启动或网络异常）： " + raw.ErrorMessage);
                    if (!string.IsNullOrWhiteSpace(raw.BodyText))
                        LogHelper.Debug("[Debug] [RenmeTor VC] 版本检查响应: " + TrimForConsole(raw.BodyText!, 400));
                    return;
                }

                ClientCheckResponse check;
                try
                {
                    // Json.NET yields null for an empty body. That null is replaced by an empty
                    // response, whose missing LatestVersion then ends the method at the length
                    // check below.
                    check = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientCheckResponse>(raw.BodyText ?? "")
                            ?? new ClientCheckResponse();
                }
                catch (Exception ex)
                {
                    LogHelper.Info("[RenmeTor VC] 版本检查响应解析失败： " + ex.Message);
                    // If BodyText is null, TrimForConsole logs it as an empty string.
                    LogHelper.Debug("[Debug] [RenmeTor VC] 版本检查响应: " + TrimForConsole(raw.BodyText!, 400));
                    return;
                }

                var latest = (check.LatestVersion ?? "").Trim();
                if (latest.Length == 0)
                    return;

                // Only case-insensitive string equality is tested after trimming, so any
                // difference counts as new. A server answering "1.2.0" to a client on "1.3.0", or
                // to "1.2.0+abc" from the informational version, still triggers the prompt.
                if (string.Equals(latest, (pluginVersion ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    return;

                LogHelper.Info("[RenmeTor VC] 发现新版本：" + latest + "（当前 " + pluginVersion + "）" + (check.ForceUpdate ? "，需要强制更新。" : "。"));
                ShowUpdatePromptOnce(
                    latest: latest,
                    current: pluginVersion ?? "",
                    changelog: check.Changelog,
                    forceUpdate: check.ForceUpdate);
            }
            catch (OperationCanceledException)
            {
                // This catch sits before the general one because the six-second timeout from
                // TryStart surfaces as OperationCanceledException, and it is logged as a timeout.
                LogHelper.Info("[RenmeTor VC] 版本检查超时或被取消。");
            }
            catch (Exception ex)
            {
                // VC 服务端未启动等
                LogHelper.Info("[RenmeTor VC] 版本检查失败（服务端未启动或网络异常）： " + ex.Message);
            }
        }

        private static async Task TryReportStartupUsageAsync(
            RenmetorVcApiClient client,
            string cdk,
            string pluginVersion,
            CancellationToken cancellationToken)
        {
            try
            {
                // Each startup sends a single event with a count of 1.
                var usageReq = new ClientFeatureUsageRequest
                {
                    Cdk = cdk,
                    PluginName = PluginName,
                    PluginVersion = pluginVersion,
                    Events =
                    {
                        new ClientFeatureUsageEvent
                        {
                            FeatureKey = StartupFeatureKey,
                            Action = DefaultAction,
                            Count = 1
                        }
                    }
                };

                var raw = await client.SendRawResultAsync(
                        RenmetorVcApiEndpoints.ClientFeatureUsage,
                        usageReq,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);

                // A failed report is logged the same way as a failed check, and nothing is
                // retried.
                if (!raw.Ok)
                {
                    LogHelper.Info("[RenmeTor VC] 使用上报失败（服务端未启动或网络异常）： " + raw.ErrorMessage);
                    if (!string.IsNullOrWhiteSpace(raw.BodyText))
                        LogHelper.Debug("[Debug] [RenmeTor VC] 使用上报响应: " + TrimForConsole(raw.BodyText!, 400));
                    return;
                }

                LogHelper.Debug("[Debug] [RenmeTor VC] feature usage 上报完成。");
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("[RenmeTor VC] 使用上报超时或被取消。");
            }
            catch (Exception ex)
            {
                LogHelper.Info("[RenmeTor VC] 使用上报失败（服务端未启动或网络异常）： " + ex.Message);
            }
        }

        private static string GetPluginVersion()
        {
            try
            {
                var asm = typeof(VersionControlStartupReporter).Assembly;

                // 1) 优先取 AssemblyInformationalVersion（可包含预发布标签）
                var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                    return info.InformationalVersion.Trim();

                // 2) 回退到程序集版本
                var v = asm.GetName().Version;
                return v?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Tries RhinoApp.Version first, then RhinoApp.ExeVersion if that throws, then "".
        /// </summary>
        private static string GetRhinoVersion()
        {
            try
            {
                return Rhino.RhinoApp.Version.ToString();
            }
            catch
            {
                try
                {
                    return Rhino.RhinoApp.ExeVersion.ToString();
                }
                catch
                {
                    return "";
                }
            }
        }

        private static string GetOsVersion()
        {
            try
            {
                return Environment.OSVersion.VersionString;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Example: a 500-character body becomes its first 400 characters plus "...", 403
        /// characters in all. A null or whitespace-only text gives "".
        /// </summary>
        private static string TrimForConsole(string text, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            var t = text.Trim();
            return t.Length <= maxLen ? t : (t.Substring(0, maxLen) + "...");
        }

        private static void ShowUpdatePromptOnce(string latest, string current, string? changelog, bool forceUpdate)
        {
            // The flag is set before the dialog is attempted, so a later call returns even if the
            // first dialog failed to show.
            if (Interlocked.Exchange(ref _updatePromptShown, 1) != 0)
                return;

            try
            {
                // The dialog is built inside a delegate so it runs on the Rhino UI thread instead
                // of the background task that found the update.
                var handler = new Action(() =>
                {
                    try
                    {
                        var title = "RenmeTor 更新提示";
                        var msg =
                            $"检测到新版本可用。{Environment.NewLine}" +
                            $"当前版本: {current}{Environment.NewLine}" +
                            $"最新版本: {latest}{Environment.NewLine}" +
                            $"{Environment.NewLine}" +
                            $"更新日志:{Environment.NewLine}" +
                            (string.IsNullOrWhiteSpace(changelog) ? "(无)" : changelog!.Trim());

                        if (forceUpdate)
                        {
                            msg += $"{Environment.NewLine}{Environment.NewLine}此更新为强制更新，建议立即更新。";
                        }
                        // Forced updates use OK/Cancel and other updates use Yes/No. The check
                        // below opens the package manager only for OK or Yes respectively, so
                        // closing the dialog does nothing.
                        System.Windows.Forms.MessageBoxButtons buttons =
                            forceUpdate
                                ? System.Windows.Forms.MessageBoxButtons.OKCancel
                                : System.Windows.Forms.MessageBoxButtons.YesNo;

                        if (!forceUpdate)
                            msg += $"{Environment.NewLine}{Environment.NewLine}是否打开 Rhino PackageManager 并搜索 RenmeTor？";
                        else
                            msg += $"{Environment.NewLine}{Environment.NewLine}点击“确定”将打开 Rhino PackageManager 并搜索 RenmeTor。";

                        var res = System.Windows.Forms.MessageBox.Show(
                            msg,
                            title,
                            buttons,
                            System.Windows.Forms.MessageBoxIcon.Information);

                        var shouldOpenPackageManager =
                            forceUpdate
                                ? res == System.Windows.Forms.DialogResult.OK
                                : res == System.Windows.Forms.DialogResult.Yes;

                        if (!shouldOpenPackageManager)
                            return;

                        TryOpenPackageManagerAndSearch("Renmetor");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Info("[RenmeTor VC] 更新弹窗显示失败：" + ex.Message);
                    }
                });

                RhinoApp.InvokeOnUiThread(handler);
            }
            catch (Exception ex)
            {
                LogHelper.Info("[RenmeTor VC] 更新提示触发失败：" + ex.Message);
            }
        }

        private static void TryOpenPackageManagerAndSearch(string query)
        {
            // A blank query falls back to a fixed search term.
            if (string.IsNullOrWhiteSpace(query))
                query = "RenmeTor";

            // Prefer opening PackageManager and triggering its search box.
            try
            {
                // Example: query "Renmetor" gives "_-PackageManager _Search Renmetor _Enter". If
                // RunScript returns false or throws, the fallback below opens the package manager
                // without a search.
                var script = $"_-PackageManager _Search {query.Trim()} _Enter";
                if (RhinoApp.RunScript(script, true))
                    return;
            }
            catch
            {
                // ignore
            }

            try
            {
                RhinoApp.RunScript("_-PackageManager", true);
            }
            catch
            {
                // ignore
            }
        }
    }
}
