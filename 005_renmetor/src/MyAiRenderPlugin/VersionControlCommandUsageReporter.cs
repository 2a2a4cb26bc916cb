/*
 * Counts command runs per feature key and uploads the counts in batches to a usage endpoint in the
 * background. TrackCommandRun adds to Pending under Gate and calls ScheduleFlush, which keeps at
 * most one delayed background task alive. That task calls FlushOnceAsync, which moves Pending into
 * a snapshot and sends it with the key cached from CdkProvider. Counts go back into Pending on
 * every failure except a rejected request. After each attempt the task reschedules itself while
 * counts remain: with no limit when a key is cached, and otherwise at most six times per 60-second
 * window.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MyAiRenderPlugin
{
    /// <summary>在 RenmeTor 命令执行时，上报 <c>client-feature-usage</c>（与 POST feature-usage 同业务）。</summary>
    internal static class VersionControlCommandUsageReporter
    {
        private const string PluginName = "renmetor";
        private const string DefaultAction = "use";

        private static readonly object Gate = new object();
        /// <summary>
        /// Keys compare case-insensitively, although BuildCommandFeatureKey already lower-cases
        /// them.
        /// </summary>
        private static readonly Dictionary<string, int> Pending = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both ints are 0/1 flags changed through Interlocked: _flushScheduled means a delayed
        /// task exists, and _isFlushing blocks overlapping sends.
        /// </summary>
        private static int _flushScheduled;
        private static int _isFlushing;
        private static string _cachedCdk = "";
        /// <summary>
        /// MinValue forces a read of the key file on first use.
        /// </summary>
        private static DateTime _cdkNextRefreshUtc = DateTime.MinValue;
        /// <summary>
        /// Counts reschedules without a key inside the 60-second window that starts at
        /// _missingCdkRetryWindowStartUtc.
        /// </summary>
        private static int _missingCdkRetryCount;
        private static DateTime _missingCdkRetryWindowStartUtc = DateTime.MinValue;

        /// <summary>命令执行时调用，累计本命令的使用次数并安排上报。</summary>
        internal static void TrackCommandRun(string englishCommandName)
        {
            if (string.IsNullOrWhiteSpace(englishCommandName))
                return;
            // The key is normalized before counting, so "rsAiRender" and "RSAIRENDER" share the
            // counter "cmd.rsairender".
            var key = BuildCommandFeatureKey(englishCommandName);
            lock (Gate)
            {
                if (Pending.TryGetValue(key, out var n))
                    Pending[key] = n + 1;
                else
                    Pending[key] = 1;
            }

            ScheduleFlush();
        }

        private static void ScheduleFlush()
        {
            // Only the caller that flips the flag from 0 to 1 starts a task; later callers rely on
            // that task to pick up their counts.
            if (Interlocked.Exchange(ref _flushScheduled, 1) != 0)
                return;

            _ = Task.Run(async () =>
            {
                var reschedule = false;
                try
                {
                    // The delay is 500 ms with a cached key and 3000 ms without one, so runs
                    // inside that window go out in one request.
                    await Task.Delay(GetNextDelayMs()).ConfigureAwait(false);
                    await FlushOnceAsync().ConfigureAwait(false);
                }
                catch { }
                finally
                {
                    // The flag is cleared before Pending is checked, so a run tracked now can
                    // start its own task; the reschedule below then returns at once.
                    Interlocked.Exchange(ref _flushScheduled, 0);
                    bool hasPending;
                    lock (Gate)
                    {
                        hasPending = Pending.Count > 0;
                    }

                    if (hasPending)
                    {
                        if (HasCdkCached())
                            reschedule = true;
                        else
                            reschedule = ShouldRetryMissingCdk();
                    }
                }

                if (reschedule)
                    ScheduleFlush();
            });
        }

        private static int GetNextDelayMs()
        {
            try
            {
                if (HasCdkCached())
                    return 500;
                return 3000;
            }
            catch
            {
                return 1500;
            }
        }

        private static async Task FlushOnceAsync()
        {
            // A concurrent flush returns at once and leaves the counts in Pending for the next
            // round.
            if (Interlocked.CompareExchange(ref _isFlushing, 1, 0) != 0)
                return;

            Dictionary<string, int> snapshot = null;
            try
            {
                lock (Gate)
                {
                    if (Pending.Count == 0)
                        return;
                    // Pending is copied and cleared under Gate, so runs tracked during the HTTP
                    // call land in a fresh map and are neither lost nor sent twice.
                    snapshot = new Dictionary<string, int>(Pending, StringComparer.OrdinalIgnoreCase);
                    Pending.Clear();
                }

                var cdk = GetCdkCached();
                // Without a key the counts go back to Pending; ScheduleFlush then asks
                // ShouldRetryMissingCdk whether to try again.
                if (string.IsNullOrWhiteSpace(cdk))
                {
                    LogHelper.Debug("[Debug] [RenmeTor VC] 命令使用上报跳过：未读取到 CDK。");
                    if (snapshot != null)
                        Requeue(snapshot);
                    return;
                }

                using (var client = VcApiClientFactory.CreateDevClient())
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4)))
                {
                    var pluginVersion = VersionControlStartupReporterReflection.GetPluginVersionSafe();
                    var req = new RenmeTor.VersionControlApi.ClientFeatureUsageRequest
                    {
                        Cdk = cdk,
                        PluginName = PluginName,
                        PluginVersion = pluginVersion
                    };

                    foreach (var kv in snapshot)
                    {
                        var featureKey = kv.Key;
                        var n = kv.Value;
                        // Entries with a non-positive count or a blank key are dropped without
                        // being sent.
                        if (n <= 0 || string.IsNullOrWhiteSpace(featureKey))
                            continue;
                        req.Events.Add(new RenmeTor.VersionControlApi.ClientFeatureUsageEvent
                        {
                            FeatureKey = featureKey,
                            Action = DefaultAction,
                            Count = n
                        });
                    }

                    // A return inside the try still runs the finally block, which clears
                    // _isFlushing.
                    if (req.Events.Count == 0)
                        return;

                    LogHelper.Debug("[Debug] [RenmeTor VC] 准备上报命令使用，events=" + req.Events.Count);

                    var raw = await client.SendRawResultAsync(
                            RenmeTor.VersionControlApi.RenmetorVcApiEndpoints.ClientFeatureUsage,
                            req,
                            (IDictionary<string, string>)null,
                            (IDictionary<string, string>)null,
                            cts.Token)
                        .ConfigureAwait(false);

                    if (!raw.Ok)
                    {
                        LogHelper.Info("[RenmeTor VC] 使用上报失败: " + raw.ErrorMessage);
                        if (!string.IsNullOrWhiteSpace(raw.BodyText))
                            LogHelper.Debug("[Debug] [RenmeTor VC] 使用上报响应: " + TrimForConsole(raw.BodyText, 400));

                        // A body containing INVALID_ARGUMENT anywhere discards the batch for good;
                        // any other failure requeues the whole snapshot.
                        if (IsInvalidArgumentResponse(raw.BodyText))
                        {
                            LogHelper.Info("[RenmeTor VC] 使用上报被服务端拒绝（参数非法），已丢弃本次事件。");
                            return;
                        }

                        if (snapshot != null)
                            Requeue(snapshot);
                        return;
                    }

                    LogHelper.Debug("[Debug] [RenmeTor VC] 命令使用上报完成，events=" + req.Events.Count);
                }
            }
            catch (OperationCanceledException)
            {
                if (snapshot != null)
                    Requeue(snapshot);
            }
            catch
            {
                if (snapshot != null)
                    Requeue(snapshot);
            }
            finally
            {
                Interlocked.Exchange(ref _isFlushing, 0);
            }
        }

        private static void Requeue(Dictionary<string, int> snapshot)
        {
            if (snapshot == null || snapshot.Count == 0)
                return;
            lock (Gate)
            {
                foreach (var kv in snapshot)
                {
                    var title = kv.Key;
                    var count = kv.Value;
                    if (string.IsNullOrWhiteSpace(title) || count <= 0)
                        continue;
                    // Requeued counts add to runs tracked in the meantime; for example, a snapshot
                    // of {cmd.a: 3} plus one new run gives 4.
                    if (Pending.TryGetValue(title, out var old))
                        Pending[title] = old + count;
                    else
                        Pending[title] = count;
                }
            }
        }

        private static string GetCdkCached()
        {
            try
            {
                var now = DateTime.UtcNow;
                // The key file is read at most once every 5 minutes; the next-refresh time moves
                // forward before the read, so a failed read also waits the full 5 minutes.
                if (now < _cdkNextRefreshUtc)
                    return _cachedCdk;

                _cdkNextRefreshUtc = now.AddMinutes(5);
                // A failed or empty read keeps the earlier key instead of clearing it.
                if (CdkProvider.TryGetCdk(out var cdk) && !string.IsNullOrWhiteSpace(cdk))
                    _cachedCdk = cdk;

                return _cachedCdk;
            }
            catch
            {
                return _cachedCdk;
            }
        }

        private static bool HasCdkCached()
        {
            try
            {
                return !string.IsNullOrWhiteSpace(GetCdkCached());
            }
            catch
            {
                return false;
            }
        }

        private static bool ShouldRetryMissingCdk()
        {
            try
            {
                var now = DateTime.UtcNow;
                // A new window starts on first use, or once the current window is more than 60
                // seconds old, and it resets the counter.
                if (_missingCdkRetryWindowStartUtc == DateTime.MinValue ||
                    (now - _missingCdkRetryWindowStartUtc) > TimeSpan.FromSeconds(60))
                {
                    _missingCdkRetryWindowStartUtc = now;
                    _missingCdkRetryCount = 0;
                }

                _missingCdkRetryCount += 1;
                // For example, the seventh call inside one window returns false, and the pending
                // counts then wait for the next TrackCommandRun.
                return _missingCdkRetryCount <= 6;
            }
            catch
            {
                return false;
            }
        }

        private static string TrimForConsole(string text, int maxLen)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            var t = text.Trim();
            if (t.Length <= maxLen)
                return t;
            // The result is at most maxLen characters plus "...", so 403 for the 400 used above.
            return t.Substring(0, maxLen) + "...";
        }

        private static bool IsInvalidArgumentResponse(string bodyText)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(bodyText)) return false;
                return bodyText.IndexOf("INVALID_ARGUMENT", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        private static string BuildCommandFeatureKey(string englishCommandName)
        {
            // For example, "My Cmd!!" is lower-cased, and runs of disallowed characters collapse
            // to one underscore, giving "my_cmd_"; trimming gives "my_cmd", and the key is
            // "cmd.my_cmd".
            var raw = (englishCommandName ?? "").Trim();
            if (raw.Length == 0)
                return "cmd.unknown";

            var lower = raw.ToLowerInvariant();
            var sb = new StringBuilder(lower.Length + 8);
            char prevUnderscore = '\0';
            for (var i = 0; i < lower.Length; i++)
            {
                var c = lower[i];
                var isAllowed = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-';
                var mapped = isAllowed ? c : '_';

                if (mapped == '_' && prevUnderscore == '_')
                    continue;
                sb.Append(mapped);
                prevUnderscore = mapped;
            }

            var normalized = sb.ToString().Trim('.', '_', '-');
            if (normalized.Length == 0)
                normalized = "unknown";

            // For example, "3d" becomes "c_3d"; "!!" collapses to "_", trims to empty, becomes
            // "unknown", and the key is "cmd.unknown".
            if (!(normalized[0] >= 'a' && normalized[0] <= 'z'))
                normalized = "c_" + normalized;

            // The cut happens after any "c_" prefix, so the full key is at most 68 characters
            // including "cmd."; the cut can leave a trailing '_', '.' or '-'.
            if (normalized.Length > 64)
                normalized = normalized.Substring(0, 64);

            return "cmd." + normalized;
        }

        /// <summary>程序集版本：优先取 InformationalVersion，否则取程序集版本号。</summary>
        private static class VersionControlStartupReporterReflection
        {
            internal static string GetPluginVersionSafe()
            {
                try
                {
                    var asm = typeof(VersionControlCommandUsageReporter).Assembly;
                    var info = System.Reflection.CustomAttributeExtensions.GetCustomAttribute(
                        asm,
                        typeof(System.Reflection.AssemblyInformationalVersionAttribute)) as System.Reflection.AssemblyInformationalVersionAttribute;
                    if (info != null && !string.IsNullOrWhiteSpace(info.InformationalVersion))
                        return info.InformationalVersion.Trim();
                    var v = asm.GetName().Version;
                    return v != null ? v.ToString() : "";
                }
                catch
                {
                    return "";
                }
            }
        }
    }
}
