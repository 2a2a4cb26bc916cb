/*
 * Stores the UI theme choice in a small JSON file and maps every input to "System", "Light" or
 * "Dark". Reads and writes are serialized on one lock. Reads find the file through
 * AppConfigPaths.GetConfigPathForRead, and writes through GetConfigPath. Nothing throws: reads
 * fall back to "System", and a failed write is ignored.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace MyAiRenderPlugin
{
    internal static class GlobalConfig
    {
        private const string ConfigFileName = "RenmeTor_GlobalConfig.json";
        private static readonly object _lock = new object();

        internal static string GetTheme()
        {
            // The caller cannot tell a missing file from a stored "System" value.
            return TryGetTheme(out var theme) ? theme : "System";
        }

        internal static bool TryGetTheme(out string theme)
        {
            theme = "System";
            lock (_lock)
            {
                try
                {
                    var path = AppConfigPaths.GetConfigPathForRead(ConfigFileName);
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                        return false;
                    var content = File.ReadAllText(path);
                    var data = JsonConvert.DeserializeObject<GlobalConfigData>(content);
                    // A file that deserializes to null, or that lacks Theme, still returns true
                    // with "System"; false comes only from a missing file or an exception.
                    theme = NormalizeTheme(data?.Theme);
                    return true;
                }
                catch
                {
                    theme = "System";
                    return false;
                }
            }
        }

        internal static void SetTheme(string theme)
        {
            lock (_lock)
            {
                try
                {
                    var normalized = NormalizeTheme(theme);
                    var path = AppConfigPaths.GetConfigPath(ConfigFileName);
                    var data = new GlobalConfigData { Theme = normalized };
                    var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                    // The whole file is rewritten with only Theme, so any other properties it held
                    // are dropped.
                    File.WriteAllText(path, json);
                }
                catch
                {
                    // ignore config write failures
                }
            }
        }

        internal static string NormalizeTheme(string theme)
        {
            if (string.IsNullOrWhiteSpace(theme))
                return "System";
            // For example, " DARK " becomes "dark" and then "Dark"; an unknown value such as
            // "blue" becomes "System".
            var t = theme.Trim().ToLowerInvariant();
            if (t == "system") return "System";
            if (t == "light") return "Light";
            if (t == "dark") return "Dark";
            return "System";
        }

        private sealed class GlobalConfigData
        {
            [JsonProperty("Theme")]
            public string Theme { get; set; } = "System";
        }
    }
}
