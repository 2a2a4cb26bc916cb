/*
 * Decides whether debug logging is on, and manages where the debug log lives and how it is
 * archived on each run. IsEnabled reads a small flag file found through AppConfigPaths and caches
 * the answer in _enabled. It reads the contents again only when the file's last-write time
 * changes. GetLogPath points at a fixed file in the local application-data folder.
 * RotateLogOnStart moves the previous run's log into a logs subfolder once per process, so that
 * later appends start a fresh file, and then prunes older archives.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace MyAiRenderPlugin
{
    internal static class DebugSettings
    {
        private const string ConfigFileName = "RenmeTor_Debug.json";
        private static bool _enabled;
        /// <summary>
        /// -1 means no file has been seen, so the first call, and the first call after the file is
        /// deleted, always reads the contents.
        /// </summary>
        private static long _lastWriteTicks = -1;

        private static readonly object LogLock = new object();
        private static bool _logRotated = false; // 本进程只做一次轮转

        internal static string GetLogPath()
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeTor");
                Directory.CreateDirectory(dir);
                return Path.Combine(dir, "RenmeTor_Debug.log");
            }
            catch
            {
                // This fallback is a relative name, so it resolves against the process's current
                // directory.
                return "RenmeTor_Debug.log";
            }
        }

        // 仅启动时：把上一次的 log 文件改名保留
        internal static void RotateLogOnStart()
        {
            lock (LogLock)
            {
                // The flag is set before the work is tried, so a failed rotation is not attempted
                // again in this process.
                if (_logRotated) return;
                _logRotated = true;

                try
                {
                    var current = GetLogPath();        // RenmeTor_Debug.log
                    if (!File.Exists(current)) return;

                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeTor", "logs");
                    Directory.CreateDirectory(dir);

                    var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                    string archive;

                    // 避免同秒重复
                    int i = 1;
                    // The suffix counts up until a free name is found; for example, if
                    // stamp-001.log exists, the next try is stamp-002.log.
                    do
                    {
                        archive = Path.Combine(dir, $"{stamp}-{i:000}.log");
                        i++;
                    } while (File.Exists(archive));

                    // 关键：改名（只在启动时），让新的 WriteLine 自动创建新日志
                    File.Move(current, archive);

                    // 只保留最近 5 份，避免越积越多
                    CleanupOldLogs(dir, keepCount: 5);
                }
                catch { }
            }
        }

        private static void CleanupOldLogs(string folder, int keepCount)
        {
            try
            {
                // Archives are sorted newest first by creation time; with keepCount 5, entries at
                // index 5 and beyond are deleted, and each failed delete is ignored.
                var files = new DirectoryInfo(folder)
                    .GetFiles("*.log")
                    .OrderByDescending(f => f.CreationTimeUtc)
                    .ToList();

                for (int i = keepCount; i < files.Count; i++)
                {
                    try { files[i].Delete(); } catch { }
                }
            }
            catch { }
        }

        internal static bool IsEnabled()
        {
            try
            {
                var path = AppConfigPaths.GetConfigPath(ConfigFileName);
                if (!File.Exists(path))
                {
                    _enabled = false;
                    _lastWriteTicks = -1L;
                    return false;
                }

                var writeTime = File.GetLastWriteTimeUtc(path);
                var ticks = writeTime.Ticks;
                // An unchanged timestamp returns the cached flag without opening the file.
                if (ticks == _lastWriteTicks)
                    return _enabled;

                _lastWriteTicks = ticks;

                // The content is trimmed and lower-cased, so "DEBUG=1" matches; the checks are
                // exact substrings with the spaces included.
                var content = (File.ReadAllText(path) ?? "").Trim().ToLowerInvariant();
                if (content.Contains("debug=1") || content.Contains("\"debug\":1") || content.Contains("\"debug\":true"))
                {
                    _enabled = true;
                    return true;
                }

                // A file that holds only "1" or "true" also turns debugging on.
                if (content == "1" || content == "true")
                {
                    _enabled = true;
                    return true;
                }

                _enabled = false;
                return false;
            }
            catch
            {
                // _lastWriteTicks was already updated before the read, so after a read error the
                // file is not read again until its write time changes.
                _enabled = false;
                return false;
            }
        }
    }
}
