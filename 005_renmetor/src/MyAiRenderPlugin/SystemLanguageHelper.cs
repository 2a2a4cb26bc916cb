/*
 * Returns the current UI language as a culture name by trying three sources in order. First it
 * uses the user's default UI language id from kernel32. Next it reads the LocaleName value under
 * the user's International registry key. Last it uses the system default UI language. Errors at
 * each step are swallowed and the next source is tried, and an empty string comes back if all
 * three fail.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MyAiRenderPlugin
{
    /// <summary>读取当前 Windows 用户区域语言（BCP 47 名称，如 zh-CN）。</summary>
    internal static class SystemLanguageHelper
    {
        [DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();

        [DllImport("kernel32.dll")]
        private static extern ushort GetSystemDefaultUILanguage();

        internal static string GetSystemLanguageName()
        {
            try
            {
                // Zero means no id; an id that CultureInfo does not know throws, and the catch
                // moves on to the next source.
                var id = GetUserDefaultUILanguage();
                if (id != 0)
                    return CultureInfo.GetCultureInfo(id).Name;
            }
            catch { }

            try
            {
                if (Registry.GetValue(
                        @"HKEY_CURRENT_USER\Control Panel\International",
                        "LocaleName",
                        null) is string locale && !string.IsNullOrWhiteSpace(locale))
                    return locale;
            }
            catch { }

            try
            {
                var id = GetSystemDefaultUILanguage();
                if (id != 0)
                    return CultureInfo.GetCultureInfo(id).Name;
            }
            catch { }

            return string.Empty;
        }
    }
}
