/*
 * Copies the managed ZWCAD 2026 plugin DLL into a per-user folder and registers it for loading
 * under every language key found in the registry. EnsureInstalled first requires at least one
 * language, then runs the file step, and writes registry entries only if that step was not
 * deferred. The file step compares SHA-256 hashes and defers when the installed copy is held open.
 * Registry writes happen on every non-deferred run, and any value that differed from the target
 * beforehand turns the result into Updated.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace RenmeTor.CadTransfer
{
    internal static class CadZwCadInstaller
    {
        internal const string DllName = "RenmeTor.CadTransfer.ZWCAD.dll";

        /// <summary>
        /// Both the copy target and the LOADER registry value come from this path, so they always
        /// agree.
        /// </summary>
        internal static string CurrentUserDirectory => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RenmeTor", "CadTransfer", "ZWCAD2026");

        internal static CadInstallStatus EnsureInstalled(string sourceDirectory)
        {
            var languages = InstalledLanguages().ToArray();
            if (languages.Length == 0) throw new InvalidOperationException("未找到中望 CAD 2026 的安装注册信息。");

            var fileStatus = EnsureFilesInstalled(sourceDirectory, CurrentUserDirectory);
            // A deferred update returns before any registry write, leaving existing keys
            // unchanged.
            if (fileStatus == CadInstallStatus.UpdateDeferred) return fileStatus;
            var installedDll = Path.Combine(CurrentUserDirectory, DllName);
            foreach (var language in languages)
            {
                var keyPath = $@"Software\ZWSOFT\ZWCAD\2026\{language}\Applications\RenmeTorCadTransfer";
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    // The comparison runs before the overwrite below, so an UpToDate file still
                    // yields Updated when any value was missing or different. A LOADER path that
                    // differs only in letter case still counts as matching.
                    if (!string.Equals(key.GetValue("LOADER") as string, installedDll, StringComparison.OrdinalIgnoreCase) ||
                        !Object.Equals(key.GetValue("MANAGED"), 1) ||
                        !Object.Equals(key.GetValue("LOADCTRLS"), 2)) fileStatus = CadInstallStatus.Updated;
                    key.SetValue("DESCRIPTION", "RenmeTor Rhino CAD Transfer", RegistryValueKind.String);
                    key.SetValue("LOADER", installedDll, RegistryValueKind.String);
                    key.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    key.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                    using (var commands = key.CreateSubKey("Commands"))
                    {
                        commands.SetValue("rsSendToRhino", "rsSendToRhino");
                        commands.SetValue("rsCadReceivePending", "rsCadReceivePending");
                    }
                }
            }
            return fileStatus;
        }

        internal static CadInstallStatus EnsureFilesInstalled(string sourceDirectory, string destinationDirectory)
        {
            var source = Path.Combine(sourceDirectory, DllName);
            var destination = Path.Combine(destinationDirectory, DllName);
            if (!File.Exists(source) || new FileInfo(source).Length == 0)
                throw new InvalidOperationException("Rhino 插件旁缺少中望 CAD 安装包：" + source);
            // Equal hashes skip the write entirely, so a locked but identical DLL still reports
            // UpToDate.
            if (File.Exists(destination) && Hash(source) == Hash(destination)) return CadInstallStatus.UpToDate;
            if (File.Exists(destination))
            {
                // An exclusive open probes for a lock: the low 16 bits equal to 32 or 33 (sharing
                // or lock violation) mean another process holds the file. Other IOExceptions
                // propagate.
                try { using (File.Open(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch (IOException ex) when ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33)
                { return CadInstallStatus.UpdateDeferred; }
            }
            Directory.CreateDirectory(destinationDirectory);
            // The file can become locked between the probe and the copy, so the same codes are
            // caught again here.
            try { File.Copy(source, destination, true); }
            catch (IOException ex) when (File.Exists(destination) && ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33))
            { return CadInstallStatus.UpdateDeferred; }
            // Re-hashing catches a copy that finished without matching the source.
            if (Hash(source) != Hash(destination)) throw new IOException("中望 CAD 插件复制后校验失败。");
            return CadInstallStatus.Updated;
        }

        /// <summary>
        /// Collects subkey names under the 2026 key in both hives that have an Applications child.
        /// The set merges the same language found in both hives, ignoring case.
        /// </summary>
        private static IEnumerable<string> InstalledLanguages()
        {
            var languages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
                using (var key = root.OpenSubKey(@"Software\ZWSOFT\ZWCAD\2026"))
                {
                    if (key == null) continue;
                    foreach (var name in key.GetSubKeyNames())
                        using (var apps = key.OpenSubKey(name + @"\Applications"))
                            if (apps != null) languages.Add(name);
                }
            return languages;
        }

        private static string Hash(string path)
        {
            // Produces an uppercase, dash-separated hex string, so callers compare hashes as
            // ordinary strings.
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream));
        }
    }

    internal enum CadInstallStatus
    {
        UpToDate,
        Updated,
        /// <summary>
        /// Program maps this value to exit code 2.
        /// </summary>
        UpdateDeferred
    }
}
