using System;
using System.IO;

namespace MyAiRenderPlugin
{
    /// <summary>
    /// Where the plug-in's JSON settings live: now in %LOCALAPPDATA%\RenmeTor, beside the debug log;
    /// earlier builds kept them in the Documents folder (as AiRenderOld and the WebView2 notice still do).
    /// </summary>
    internal static class AppConfigPaths
    {
        /// <summary>The file to write; its folder exists, the file is not created.</summary>
        internal static string GetConfigPath(string fileName)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeTor");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        internal static string GetLegacyConfigPath(string fileName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
        }

        /// <summary>The current file if it exists, else the legacy one if that exists, else null.</summary>
        internal static string GetConfigPathForRead(string fileName)
        {
            var path = GetConfigPath(fileName);
            if (File.Exists(path)) return path;
            var legacy = GetLegacyConfigPath(fileName);
            return File.Exists(legacy) ? legacy : null;
        }
    }
}
