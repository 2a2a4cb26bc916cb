/*
 * Reads an encrypted JSON license cache from the local application data folder, checks it against
 * hashes of this machine's hardware identifiers and against the clock, and prints one
 * pipe-separated line of status, message and lease expiry. Main calls Validate, which tries the
 * primary cache file and then the backup, decrypts through TryUnprotectCache and TryUnprotect,
 * reads typed fields with the case-insensitive TryGet helpers, and compares the stored machine id
 * with the hashes built by GetMachineSerialCandidates. Each failed check returns a
 * ValidationResult from Fail with its own exit code, so a caller can act on either the exit code
 * or the printed status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RenmeTor.MaxLicenseCheck {
    internal static class Program {
        /// <summary>
        /// Upper bound on how far LeaseExpiresAtUtc may lie past ValidatedAtUtc. Together with the
        /// tolerance, a cache validated at 10:00 may claim an expiry no later than 14:05.
        /// </summary>
        private static readonly TimeSpan LeaseDuration = TimeSpan.FromHours(4);
        /// <summary>
        /// Shared slack for both the clock-rollback check and the lease-length bound.
        /// </summary>
        private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Extra entropy passed to DPAPI for the cache files, so the cache decrypts only when it
        /// was protected with these same bytes. The device token is read with null entropy instead.
        /// </summary>
        private static readonly byte[] CacheEntropy = Encoding.UTF8.GetBytes("RenmeTor.LicenseCache.v2");
        /// <summary>
        /// Caches with a lower CacheVersion are rejected as CacheInvalid with exit code 11.
        /// </summary>
        private const int CurrentCacheVersion = 3;

        /// <summary>
        /// Returns 0 when valid and otherwise the code chosen by Fail. Any exception escaping
        /// Validate is mapped to exit code 20 with status Error.
        /// </summary>
        private static int Main() {
            ValidationResult result;
            try {
                result = Validate();
            } catch (Exception ex) {
                result = Fail(20, "Error", "授权验证程序异常：" + ex.Message);
            }

            // UTF-8 output keeps the non-ASCII message text intact for whatever process reads
            // stdout.
            Console.OutputEncoding = Encoding.UTF8;
            // The line is Status|Message|Expiry. Clean swaps pipes and line breaks so the fields
            // stay separable on one line. Expiry is written in round-trip "O" format, or left
            // empty when it was never set, as on CacheMissing.
            Console.WriteLine(
                Clean(result.Status) + "|" +
                Clean(result.Message) + "|" +
                (result.LeaseExpiresAtUtc == default(DateTimeOffset)
                    ? string.Empty
                    : result.LeaseExpiresAtUtc.ToString("O", CultureInfo.InvariantCulture)));
            return result.IsValid ? 0 : result.ExitCode;
        }

        /// <summary>
        /// The checks run in a fixed order (cache found, fields present, version, machine, clock
        /// rollback, lease), so the first failing check decides the reported exit code.
        /// </summary>
        private static ValidationResult Validate() {
            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string licenseDir = Path.Combine(roaming, "RenmeTor");
            string[] candidates = new string[] {
                Path.Combine(licenseDir, "license.json"),
                Path.Combine(licenseDir, "license.backup.json")
            };

            Dictionary<string, object> cache = null;
            bool hasCacheFile = false;
            // The primary file is tried before the backup, and the loop stops at the first one
            // that decrypts and parses. hasCacheFile records that some file existed, so an
            // unreadable cache reports 11 rather than 10.
            foreach (string path in candidates) {
                if (!File.Exists(path)) {
                    continue;
                }
                hasCacheFile = true;
                if (TryReadProtectedCache(path, out cache)) {
                    break;
                }
            }

            if (cache == null) {
                return hasCacheFile
                    ? Fail(11, "CacheInvalid", "RenmeTor 授权缓存无法解密或内容损坏，请在 Rhino 中重新验证授权。")
                    : Fail(10, "CacheMissing", "未找到 RenmeTor 授权缓存，请先在 Rhino 中激活并验证 RenmeTor。");
            }

            int version;
            string machineId;
            string secretKey;
            DateTimeOffset validatedAt;
            DateTimeOffset leaseExpiresAt;
            DateTimeOffset lastObservedUtc;
            // All five fields are required, and a missing or unparsable one fails the whole cache.
            if (!TryGetInt(cache, "CacheVersion", out version)
                || !TryGetString(cache, "MachineId", out machineId)
                || !TryGetString(cache, "SecretKey", out secretKey)
                || !TryGetDate(cache, "ValidatedAtUtc", out validatedAt)
                || !TryGetDate(cache, "LeaseExpiresAtUtc", out leaseExpiresAt)) {
                return Fail(11, "CacheInvalid", "RenmeTor 授权缓存字段不完整，请在 Rhino 中重新验证授权。");
            }
            // LastObservedUtc is optional. When it is absent it stays default, which turns the
            // rollback check off.
            TryGetDate(cache, "LastObservedUtc", out lastObservedUtc);

            if (version < CurrentCacheVersion || string.IsNullOrWhiteSpace(secretKey)) {
                return Fail(11, "CacheInvalid", "RenmeTor 授权缓存版本过旧，请启动 Rhino 完成一次授权验证。");
            }

            // The stored id must equal a candidate exactly after trimming. The comparison is
            // ordinal, and ComputeSha256 yields lowercase hex, so an uppercase stored id never
            // matches. If no hardware source yields a candidate, the result is MachineMismatch.
            List<string> expectedMachineIds = GetMachineSerialCandidates();
            bool machineMatches = expectedMachineIds.Any(candidate =>
                string.Equals(machineId.Trim(), candidate.Trim(), StringComparison.Ordinal));
            if (!machineMatches) {
                return Fail(12, "MachineMismatch", "RenmeTor 授权与当前设备不匹配，请在 Rhino 中重新激活。");
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Fails only when now is more than the tolerance before the last observed time. With
            // 12:00 observed, 11:56 passes and 11:54 fails.
            if (lastObservedUtc != default(DateTimeOffset) && now.Add(ClockRollbackTolerance) < lastObservedUtc) {
                return Fail(14, "ClockRollback", "检测到系统时间回退，RenmeTor 授权暂不可用。");
            }

            // Rejects a missing validation time, a lease already past, or a lease longer than
            // allowed. With validation at 08:00, an expiry of 12:05 is accepted and 12:06 is
            // rejected.
            if (validatedAt == default(DateTimeOffset) || leaseExpiresAt <= now || leaseExpiresAt > validatedAt.Add(LeaseDuration).Add(ClockRollbackTolerance)) {
                ValidationResult expired = Fail(13, "LeaseExpired", "RenmeTor 授权验证已超过四小时，请启动 Rhino 重新验证授权。");
                // Keeps the stale expiry so the printed line still shows when the lease ended.
                expired.LeaseExpiresAtUtc = leaseExpiresAt;
                return expired;
            }

            return new ValidationResult {
                IsValid = true,
                ExitCode = 0,
                Status = "Valid",
                Message = "RenmeTor 授权有效。",
                LeaseExpiresAtUtc = leaseExpiresAt,
            };
        }

        private static ValidationResult Fail(int exitCode, string status, string message) {
            return new ValidationResult {
                IsValid = false,
                ExitCode = exitCode,
                Status = status,
                Message = message,
            };
        }

        /// <summary>
        /// Any failure to read, decrypt or parse yields false, because every exception is caught.
        /// This lets the caller fall through to the backup file.
        /// </summary>
        private static bool TryReadProtectedCache(string path, out Dictionary<string, object> cache) {
            cache = null;
            try {
                string encrypted = File.ReadAllText(path).Trim();
                string json;
                if (!TryUnprotectCache(encrypted, out json)) {
                    return false;
                }
                object parsed = new JavaScriptSerializer().DeserializeObject(json);
                // DeserializeObject gives a Dictionary<string, object> only for a JSON object. An
                // array or a scalar casts to null and is treated as unreadable.
                cache = parsed as Dictionary<string, object>;
                return cache != null;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// An "lm:" or "cu:" prefix, in any case, picks the DPAPI scope. Unprefixed data is tried
        /// as CurrentUser first, then LocalMachine.
        /// </summary>
        private static bool TryUnprotectCache(string persisted, out string json) {
            json = string.Empty;
            if (string.IsNullOrWhiteSpace(persisted)) {
                return false;
            }
            if (persisted.StartsWith("lm:", StringComparison.OrdinalIgnoreCase)) {
                return TryUnprotect(persisted.Substring(3), CacheEntropy, DataProtectionScope.LocalMachine, out json);
            }
            if (persisted.StartsWith("cu:", StringComparison.OrdinalIgnoreCase)) {
                return TryUnprotect(persisted.Substring(3), CacheEntropy, DataProtectionScope.CurrentUser, out json);
            }
            return TryUnprotect(persisted, CacheEntropy, DataProtectionScope.CurrentUser, out json)
                || TryUnprotect(persisted, CacheEntropy, DataProtectionScope.LocalMachine, out json);
        }

        /// <summary>
        /// Decodes Base64 and then calls DPAPI. Bad Base64, the wrong user or machine, or
        /// mismatched entropy throws and returns false. Whitespace-only plaintext also counts as
        /// failure.
        /// </summary>
        private static bool TryUnprotect(string payload, byte[] entropy, DataProtectionScope scope, out string plainText) {
            plainText = string.Empty;
            try {
                byte[] encrypted = Convert.FromBase64String(payload);
                byte[] plain = ProtectedData.Unprotect(encrypted, entropy, scope);
                plainText = Encoding.UTF8.GetString(plain);
                return !string.IsNullOrWhiteSpace(plainText);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A linear, case-insensitive scan. If the JSON holds keys differing only in case, the
        /// first one enumerated wins.
        /// </summary>
        private static bool TryGetValue(Dictionary<string, object> values, string name, out object value) {
            foreach (KeyValuePair<string, object> pair in values) {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) {
                    value = pair.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        private static bool TryGetString(Dictionary<string, object> values, string name, out string value) {
            value = string.Empty;
            object raw;
            if (!TryGetValue(values, name, out raw) || raw == null) {
                return false;
            }
            // Non-string values are converted with the invariant culture. A blank result counts as
            // missing.
            value = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
            return !string.IsNullOrWhiteSpace(value);
        }

        private static bool TryGetInt(Dictionary<string, object> values, string name, out int value) {
            value = 0;
            object raw;
            // Accepts a JSON number or a numeric string, so 3 and "3" both succeed, while "3.5" or
            // "v3" fail.
            return TryGetValue(values, name, out raw)
                && raw != null
                && int.TryParse(
                    Convert.ToString(raw, CultureInfo.InvariantCulture),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out value);
        }

        private static bool TryGetDate(Dictionary<string, object> values, string name, out DateTimeOffset value) {
            value = default(DateTimeOffset);
            object raw;
            // RoundtripKind keeps the offset written in strings such as the "O" format, so UTC
            // timestamps compare correctly against UtcNow.
            return TryGetValue(values, name, out raw)
                && raw != null
                && DateTimeOffset.TryParse(
                    Convert.ToString(raw, CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out value);
        }

        /// <summary>
        /// Builds up to four lowercase hex SHA-256 hashes in this order: BIOS serial, product UUID,
        /// registry MachineGuid, and the device-token GUID. The "MachineGuid:" and "LOCAL:"
        /// prefixes make the same string from different sources hash differently. A source that is
        /// unavailable or rejected is simply skipped.
        /// </summary>
        private static List<string> GetMachineSerialCandidates() {
            List<string> candidates = new List<string>();
            string biosSerial = QueryWmiValue("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");
            if (IsValidHardwareId(biosSerial)) {
                AddCandidate(candidates, ComputeSha256(biosSerial));
            }

            string productUuid = QueryWmiValue("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
            // Only the 36-character hyphenated UUID form is hashed.
            if (IsValidHardwareId(productUuid) && productUuid.Length == 36) {
                AddCandidate(candidates, ComputeSha256(productUuid));
            }

            string machineGuid = TryGetMachineGuid();
            if (IsValidHardwareId(machineGuid)) {
                AddCandidate(candidates, ComputeSha256("MachineGuid:" + machineGuid));
            }

            string localGuid = TryReadLocalGuid();
            // The token GUID skips IsValidHardwareId. It has already been filtered by Guid
            // parsing.
            if (!string.IsNullOrWhiteSpace(localGuid)) {
                AddCandidate(candidates, ComputeSha256("LOCAL:" + localGuid));
            }

            return candidates;
        }

        private static void AddCandidate(List<string> candidates, string value) {
            // Prevents duplicate entries when two sources produce the same hash.
            if (!string.IsNullOrWhiteSpace(value) && !candidates.Contains(value, StringComparer.Ordinal)) {
                candidates.Add(value);
            }
        }

        private static string QueryWmiValue(string query, string propertyName) {
            try {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query)) {
                    // Returns the first instance with a non-blank property. A WMI error yields an
                    // empty string, which callers treat as "no value".
                    foreach (ManagementObject item in searcher.Get()) {
                        object raw = item[propertyName];
                        string value = raw == null ? string.Empty : raw.ToString().Trim();
                        if (!string.IsNullOrWhiteSpace(value)) {
                            return value;
                        }
                    }
                }
            } catch {
            }
            return string.Empty;
        }

        private static string TryGetMachineGuid() {
            try {
                // A missing key, a missing value or an access error each yield an empty string.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                    object value = key == null ? null : key.GetValue("MachineGuid");
                    return value == null ? string.Empty : value.ToString().Trim();
                }
            } catch {
                return string.Empty;
            }
        }

        private static string TryReadLocalGuid() {
            try {
                string tokenFile = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenmeTor",
                    "device_token.dat");
                if (!File.Exists(tokenFile)) {
                    return string.Empty;
                }
                string encrypted = File.ReadAllText(tokenFile).Trim();
                string value;
                // Uses the same prefix scheme as the cache but with null entropy. Unprefixed
                // content that neither scope can decrypt is taken as plain text.
                if (encrypted.StartsWith("lm:", StringComparison.OrdinalIgnoreCase)) {
                    if (!TryUnprotect(encrypted.Substring(3), null, DataProtectionScope.LocalMachine, out value)) {
                        return string.Empty;
                    }
                } else if (encrypted.StartsWith("cu:", StringComparison.OrdinalIgnoreCase)) {
                    if (!TryUnprotect(encrypted.Substring(3), null, DataProtectionScope.CurrentUser, out value)) {
                        return string.Empty;
                    }
                } else if (!TryUnprotect(encrypted, null, DataProtectionScope.CurrentUser, out value)
                    && !TryUnprotect(encrypted, null, DataProtectionScope.LocalMachine, out value)) {
                    value = encrypted;
                }
                Guid guid;
                // Normalises the GUID to lowercase hyphenated "D" form, so braces or letter case
                // in the token do not change the hash.
                return Guid.TryParse(value, out guid) ? guid.ToString("D") : string.Empty;
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Rejects blank input, ids of four characters or fewer, any id containing a placeholder
        /// marker (case-insensitive), and ids made of one repeated character. For example,
        /// "AAAAAAA" is rejected because it has a single distinct character.
        /// </summary>
        private static bool IsValidHardwareId(string id) {
            if (string.IsNullOrWhiteSpace(id) || id.Length <= 4) {
                return false;
            }
            string lower = id.ToLowerInvariant();
            string[] invalidMarkers = new string[] {
                "to be filled by o.e.m.",
                "system serial number",
                "default string",
                "default",
                "none",
                "00000000",
                "12345678",
                "fuck",
                "na",
            };
            return !invalidMarkers.Any(lower.Contains) && lower.Distinct().Count() > 1;
        }

        private static string ComputeSha256(string input) {
            using (SHA256 sha = SHA256.Create()) {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                // BitConverter gives uppercase hyphen-separated pairs. Stripping the hyphens and
                // lowercasing produces 64 hex characters.
                return BitConverter.ToString(hash).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Null becomes an empty field instead of throwing.
        /// </summary>
        private static string Clean(string value) {
            return (value ?? string.Empty)
                .Replace("|", "/")
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();
        }
    }

    /// <summary>
    /// The defaults describe a generic failure. A default LeaseExpiresAtUtc makes Main print an
    /// empty expiry field.
    /// </summary>
    internal sealed class ValidationResult {
        internal bool IsValid;
        internal int ExitCode;
        internal string Status = "Error";
        internal string Message = "授权验证失败。";
        internal DateTimeOffset LeaseExpiresAtUtc;
    }
}
