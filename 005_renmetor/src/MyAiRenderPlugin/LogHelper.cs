/*
 * Writes messages to the Rhino command line. Debug messages go there only when DebugSettings
 * reports debugging on, and are then also appended to the debug log file with a timestamp. Each
 * output step swallows its own exceptions.
 */
using System;
using System.IO;
using System.Text;
using Rhino;

namespace MyAiRenderPlugin
{
    internal static class LogHelper
    {
        internal static void Info(string message)
        {
            try
            {
                RhinoApp.WriteLine(message);
            }
            catch { }
        }

        internal static void Debug(string message)
        {
            // This check runs on every call, and it stats the flag file each time.
            if (!DebugSettings.IsEnabled())
                return;
            try
            {
                RhinoApp.WriteLine(message);
            }
            catch { }

            try
            {
                var logPath = DebugSettings.GetLogPath();
                // Each line looks like "[yyyy-MM-dd HH:mm:ss.fff] message" in local time.
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
                File.AppendAllText(logPath, line, Encoding.UTF8);
            }
            catch { }
        }
    }
}
