/*
 * Encrypts and decrypts strings for the current Windows user through DPAPI, carrying the
 * ciphertext as Base64 text. Null or empty input returns an empty string in both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MyAiRenderPlugin
{
    internal static class ProtectedDataHelper
    {
        internal static string ProtectString(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            try
            {
                var bytes = Encoding.UTF8.GetBytes(plain);
                var cipher = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(cipher);
            }
            catch
            {
                // A failed encryption returns the same empty string as empty input.
                return "";
            }
        }

        internal static string UnprotectString(string cipher)
        {
            if (string.IsNullOrEmpty(cipher)) return "";
            try
            {
                var bytes = Convert.FromBase64String(cipher);
                var plain = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(plain);
            }
            catch
            {
                // Input that is not valid Base64, or cannot be decrypted, is returned unchanged,
                // so a plain value passes straight through.
                return cipher;
            }
        }
    }
}
