/*
 * Reads a key string from a JSON license file in the user's roaming application-data folder and
 * returns it trimmed. TryGetCdk gets the path from GetLicensePath, parses the file, looks up the
 * "SecretKey" property and passes its text through Normalize. It returns false rather than
 * throwing when the path, file, property or value is missing, or when parsing fails.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace MyAiRenderPlugin
{
    internal static class CdkProvider
    {
        internal static bool TryGetCdk(out string cdk)
        {
            // The out value is set up front so every early return hands back an empty string.
            cdk = "";
            try
            {
                var path = GetLicensePath();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;

                var jsonText = File.ReadAllText(path) ?? "";
                if (string.IsNullOrWhiteSpace(jsonText)) return false;

                var json = JObject.Parse(jsonText);
                // The lookup is case-sensitive, so a property with any other casing counts as
                // absent.
                var token = json.GetValue("SecretKey", StringComparison.Ordinal);
                if (token == null) return false;

                string raw;
                // A non-string token is still accepted through its JSON text; for example, the
                // number 12345 becomes "12345".
                if (token.Type == JTokenType.String)
                    raw = token.Value<string>() ?? "";
                else
                    raw = token.ToString() ?? "";

                if (string.IsNullOrWhiteSpace(raw)) return false;

                var normalized = Normalize(raw);
                if (string.IsNullOrWhiteSpace(normalized)) return false;

                cdk = normalized;
                return true;
            }
            catch
            {
                // Malformed JSON or an I/O error ends here with an empty result.
                cdk = "";
                return false;
            }
        }

        private static string Normalize(string cdk)
        {
            var s = cdk ?? "";
            s = s.Trim();
            return s;
        }

        private static string GetLicensePath()
        {
            try
            {
                var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // If the folder lookup throws, the empty string returned here makes TryGetCdk
                // treat the file as missing.
                return Path.Combine(appData, "RenmeTor", "license.json");
            }
            catch
            {
                return "";
            }
        }
    }
}
