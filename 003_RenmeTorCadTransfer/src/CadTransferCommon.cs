/*
 * Moves DWG files between sender and receiver processes through a shared folder, using marker
 * files that are written under a temporary name and then renamed, or created exclusively. A sender
 * calls Begin to get a fresh GUID-named folder and a staging path, writes the DWG there, then
 * calls Publish or PublishToProcess. Those rename the DWG to payload.dwg, choose a live receiver
 * from the heartbeat files, and write manifest.json and finally a request marker. Receivers keep
 * their heartbeat fresh, claim a folder with TryClaim, check it with Validate and record the
 * outcome with Finish. Senders read outcomes through GetReceipts, and CleanupExpired fails or
 * deletes old folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace RenmeTor.CadTransfer
{
    /// <summary>
    /// Serialized as manifest.json; TryClaim and Validate accept only Version 1, Id must equal the
    /// folder name, and FileSize and Sha256 describe payload.dwg as Hash reports it.
    /// </summary>
    [DataContract]
    internal sealed class CadTransferManifest
    {
        [DataMember(Name = "Version")] public int Version { get; set; }
        [DataMember(Name = "Id")] public string Id { get; set; } = "";
        [DataMember(Name = "Source")] public string Source { get; set; } = "";
        [DataMember(Name = "TargetInstance")] public string TargetInstance { get; set; } = "";
        [DataMember(Name = "TargetDocument")] public string TargetDocument { get; set; } = "";
        [DataMember(Name = "SourceUnit")] public string SourceUnit { get; set; } = "";
        [DataMember(Name = "ObjectCount")] public int ObjectCount { get; set; }
        [DataMember(Name = "FileSize")] public long FileSize { get; set; }
        [DataMember(Name = "Sha256")] public string Sha256 { get; set; } = "";
        [DataMember(Name = "CreatedUtc")] public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// Stored as receiver.&lt;app&gt;.&lt;Instance&gt;.json; FindReceiverForProcess ignores it once
    /// SeenUtc is more than HeartbeatAge old and ranks live receivers by ActiveUtc.
    /// </summary>
    [DataContract]
    internal sealed class CadReceiverHeartbeat
    {
        [DataMember(Name = "Instance")] public string Instance { get; set; } = "";
        [DataMember(Name = "ProcessId")] public int ProcessId { get; set; }
        [DataMember(Name = "Document")] public string Document { get; set; } = "";
        [DataMember(Name = "SeenUtc")] public DateTime SeenUtc { get; set; }
        [DataMember(Name = "ActiveUtc")] public DateTime ActiveUtc { get; set; }
    }

    internal static class CadTransferProtocol
    {
        /// <summary>
        /// Floor for ActiveUtc, so a receiver that was never active ranks below any that was.
        /// </summary>
        internal static readonly DateTime InactiveUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Receivers must rewrite their heartbeat more often than this to stay selectable.
        /// </summary>
        internal static readonly TimeSpan HeartbeatAge = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Validate rejects manifests older than this, and CleanupExpired uses it as its cutoff.
        /// </summary>
        internal static readonly TimeSpan TransferAge = TimeSpan.FromHours(24);
        /// <summary>
        /// When set, every method uses this folder instead of the default; Root is re-evaluated on
        /// each call.
        /// </summary>
        internal static string RootOverride { get; set; }
        internal static string Root => RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeTor", "RhinoCadTransfer");

        /// <summary>
        /// The caller writes the DWG to stagingPath and then passes the same directory, id and path
        /// to Publish.
        /// </summary>
        internal static string Begin(string source, out string id, out string stagingPath)
        {
            if (!IsSource(source)) throw new ArgumentException("无效的发送端。");
            id = Guid.NewGuid().ToString("N");
            var directory = Path.Combine(Root, id);
            Directory.CreateDirectory(directory);
            stagingPath = Path.Combine(directory, "payload.staging.dwg");
            return directory;
        }

        /// <summary>
        /// A process id of 0 means any live receiver may be targeted.
        /// </summary>
        internal static CadTransferManifest Publish(string directory, string id, string source, string stagingPath, string sourceUnit, int count)
        {
            return PublishToProcess(directory, id, source, stagingPath, sourceUnit, count, 0);
        }

        internal static CadTransferManifest PublishToProcess(string directory, string id, string source, string stagingPath, string sourceUnit, int count, int targetProcessId)
        {
            // The directory must resolve exactly to Root\id and the staging file to its fixed name
            // inside it, compared case-insensitively.
            if (!IsSource(source) || !Guid.TryParseExact(id, "N", out _) ||
                !string.Equals(Path.GetFullPath(directory), Path.GetFullPath(Path.Combine(Root, id)), StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetFullPath(stagingPath), Path.Combine(Path.GetFullPath(directory), "payload.staging.dwg"), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("传输路径无效。");
            var input = new FileInfo(stagingPath);
            if (!input.Exists || input.Length == 0) throw new InvalidOperationException("DWG 导出为空。");
            var payload = Path.Combine(directory, "payload.dwg");
            // The payload only appears as payload.dwg once the export is complete.
            File.Move(stagingPath, payload);
            // Picks the opposite side: "rhino" targets "cad", "rhino-zwcad" targets "zwcad", and
            // "cad" or "zwcad" target "rhino".
            var target = FindReceiverForProcess(source == "rhino" ? "cad" : source == "rhino-zwcad" ? "zwcad" : "rhino", targetProcessId);
            var manifest = new CadTransferManifest
            {
                Version = 1,
                Id = id,
                Source = source,
                SourceUnit = sourceUnit,
                TargetInstance = target?.Instance ?? (targetProcessId > 0 ? "awaiting-restart-" + targetProcessId : ""),
                TargetDocument = target?.Document ?? "",
                ObjectCount = count,
                FileSize = new FileInfo(payload).Length,
                Sha256 = Hash(payload),
                CreatedUtc = DateTime.UtcNow
            };
            var metadata = Path.Combine(directory, "manifest.tmp");
            // Written under a temporary name and renamed, so readers never parse half-written
            // JSON.
            Write(metadata, manifest);
            File.Move(metadata, Path.Combine(directory, "manifest.json"));
            // The request marker comes last because TryClaim ignores folders without it, so the
            // manifest and payload are already in place.
            File.WriteAllText(Path.Combine(directory, "request.tmp"), "1");
            File.Move(Path.Combine(directory, "request.tmp"), Path.Combine(directory, "request"));
            return manifest;
        }

        /// <summary>
        /// Scans GUID folders oldest first. source "cad-any" accepts manifests from "cad" or
        /// "zwcad", and manual skips the target instance and document checks. On success it returns
        /// the folder with its request renamed to processing.&lt;instance&gt;.
        /// </summary>
        internal static bool TryClaim(string instance, string source, string document, out string directory, out CadTransferManifest manifest, bool manual = false)
        {
            directory = "";
            manifest = null;
            if (!Directory.Exists(Root)) return false;
            foreach (var candidate in Directory.GetDirectories(Root).OrderBy(Directory.GetCreationTimeUtc))
            {
                if (!Guid.TryParseExact(Path.GetFileName(candidate), "N", out _) || !File.Exists(Path.Combine(candidate, "request"))) continue;
                try
                {
                    var value = Read<CadTransferManifest>(Path.Combine(candidate, "manifest.json"));
                    // && binds tighter than ||, so each line is one rejection rule; for example,
                    // with source "cad-any" and manifest source "zwcad", the second line passes.
                    if (value == null || value.Version != 1 || value.Source != source &&
                        (source != "cad-any" || value.Source != "cad" && value.Source != "zwcad") ||
                        value.Id != Path.GetFileName(candidate) ||
                        !manual && !string.IsNullOrEmpty(value.TargetInstance) && value.TargetInstance != instance ||
                        !manual && !string.IsNullOrEmpty(value.TargetDocument) && value.TargetDocument != document) continue;
                    var claim = Path.Combine(candidate, "claimed");
                    // CreateNew throws IOException if claimed already exists, so only one receiver
                    // wins a folder and the others move on to the next candidate.
                    using (var stream = new FileStream(claim, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var bytes = Encoding.ASCII.GetBytes(instance);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush(true);
                    }
                    var processing = Path.Combine(candidate, "processing." + instance);
                    try { File.Move(Path.Combine(candidate, "request"), processing); }
                    catch { try { File.Delete(claim); } catch { } throw; }
                    directory = candidate; manifest = value; return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (SerializationException) { }
            }
            return false;
        }

        /// <summary>
        /// Rechecks the manifest after the claim. The creation time must lie between 24 hours ago
        /// and 5 minutes ahead, which tolerates small clock differences. Size is compared before
        /// the costlier hash, and it returns the payload path or throws.
        /// </summary>
        internal static string Validate(string directory, CadTransferManifest manifest)
        {
            if (manifest == null || manifest.Version != 1 || !Guid.TryParseExact(manifest.Id, "N", out _) ||
                !string.Equals(Path.GetFullPath(directory), Path.GetFullPath(Path.Combine(Root, manifest.Id)), StringComparison.OrdinalIgnoreCase) ||
                !IsSource(manifest.Source) || manifest.CreatedUtc < DateTime.UtcNow.Subtract(TransferAge) || manifest.CreatedUtc > DateTime.UtcNow.AddMinutes(5))
                throw new InvalidOperationException("传输清单无效或已过期。");
            var path = Path.Combine(directory, "payload.dwg");
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != manifest.FileSize || !string.Equals(Hash(path), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("DWG 文件不完整或校验失败。");
            return path;
        }

        /// <summary>
        /// instance must match the one used in TryClaim so the right processing marker is removed;
        /// a null message writes an empty file.
        /// </summary>
        internal static void Finish(string directory, string instance, string message, bool success)
        {
            var processing = Path.Combine(directory, "processing." + instance);
            var result = Path.Combine(directory, success ? "done" : "failed");
            File.WriteAllText(result + ".tmp", message ?? "");
            // File.Move throws if the destination exists, so any earlier result is deleted first.
            if (File.Exists(result)) File.Delete(result);
            File.Move(result + ".tmp", result);
            if (File.Exists(processing)) File.Delete(processing);
        }

        /// <summary>
        /// The caller sets SeenUtc; the file is replaced through a temporary copy so readers never
        /// see partial JSON.
        /// </summary>
        internal static void Heartbeat(string app, CadReceiverHeartbeat heartbeat)
        {
            Directory.CreateDirectory(Root);
            if (heartbeat.ActiveUtc < InactiveUtc) heartbeat.ActiveUtc = InactiveUtc;
            var path = Path.Combine(Root, "receiver." + app + "." + heartbeat.Instance + ".json");
            var temp = path + ".tmp";
            Write(temp, heartbeat);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        internal static CadReceiverHeartbeat FindReceiver(string app)
        {
            return FindReceiverForProcess(app, 0);
        }

        /// <summary>
        /// A heartbeat is accepted only with a GUID instance, SeenUtc within the last 4 seconds and
        /// at most 1 minute ahead, a positive process id, and that process id when one is given.
        /// The latest ActiveUtc wins, ties keep the first file found, unreadable files are skipped,
        /// and null means none qualified.
        /// </summary>
        internal static CadReceiverHeartbeat FindReceiverForProcess(string app, int processId)
        {
            if (!Directory.Exists(Root)) return null;
            CadReceiverHeartbeat selected = null;
            foreach (var file in Directory.GetFiles(Root, "receiver." + app + ".*.json"))
            {
                try
                {
                    var value = Read<CadReceiverHeartbeat>(file);
                    if (value == null || !Guid.TryParseExact(value.Instance, "N", out _) ||
                        value.SeenUtc < DateTime.UtcNow.Subtract(HeartbeatAge) || value.SeenUtc > DateTime.UtcNow.AddMinutes(1) || value.ProcessId <= 0 ||
                        processId > 0 && value.ProcessId != processId) continue;
                    if (selected == null || value.ActiveUtc > selected.ActiveUtc) selected = value;
                }
                catch { }
            }
            return selected;
        }

        internal static void RemoveHeartbeat(string app, string instance)
        {
            try { File.Delete(Path.Combine(Root, "receiver." + app + "." + instance + ".json")); } catch { }
        }

        /// <summary>
        /// Yields (id, success, message) lazily for folders holding done or failed, with done
        /// taking precedence; a "rhino" sender also sees "rhino-zwcad" transfers. Nothing is
        /// removed, so a receipt repeats on every call until cleanup deletes the folder.
        /// </summary>
        internal static IEnumerable<Tuple<string, bool, string>> GetReceipts(string source)
        {
            if (!Directory.Exists(Root)) yield break;
            foreach (var directory in Directory.GetDirectories(Root))
            {
                var id = Path.GetFileName(directory);
                if (!Guid.TryParseExact(id, "N", out _)) continue;
                var state = File.Exists(Path.Combine(directory, "done")) ? "done" : File.Exists(Path.Combine(directory, "failed")) ? "failed" : "";
                if (state.Length == 0) continue;
                CadTransferManifest manifest;
                try { manifest = Read<CadTransferManifest>(Path.Combine(directory, "manifest.json")); }
                catch { continue; }
                if (manifest == null || manifest.Id != id || manifest.Source != source && !(source == "rhino" && manifest.Source == "rhino-zwcad")) continue;
                string message;
                try { message = File.ReadAllText(Path.Combine(directory, state)); }
                catch { continue; }
                yield return Tuple.Create(id, state == "done", message);
            }
        }

        /// <summary>
        /// Folders created over 24 hours ago without a result are marked failed and lose their
        /// request and payload, unless a processing marker was written in the last 30 minutes.
        /// Finished folders are deleted once their result file is over 24 hours old, so a folder
        /// created 25 hours ago whose done file is 2 hours old survives about 22 more hours.
        /// </summary>
        internal static void CleanupExpired()
        {
            if (!Directory.Exists(Root)) return;
            var cutoff = DateTime.UtcNow.Subtract(TransferAge);
            foreach (var directory in Directory.GetDirectories(Root))
            {
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
                try
                {
                    if (Directory.GetCreationTimeUtc(directory) >= cutoff) continue;
                    var done = Path.Combine(directory, "done");
                    var failed = Path.Combine(directory, "failed");
                    if (!File.Exists(done) && !File.Exists(failed))
                    {
                        if (Directory.GetFiles(directory, "processing.*").Any(path => File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddMinutes(-30))) continue;
                        File.WriteAllText(failed, "传输超过 24 小时，未被接收。");
                        File.Delete(Path.Combine(directory, "request"));
                        File.Delete(Path.Combine(directory, "payload.dwg"));
                        continue;
                    }
                    if (File.GetLastWriteTimeUtc(File.Exists(done) ? done : failed) < cutoff)
                        Directory.Delete(directory, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Lowercase hex without separators, 64 characters, in the same form Publish stores and
        /// Validate compares.
        /// </summary>
        private static string Hash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static bool IsSource(string source) { return source == "rhino" || source == "cad" || source == "rhino-zwcad" || source == "zwcad"; }
        /// <summary>
        /// File.Create truncates any existing file before the JSON is written.
        /// </summary>
        private static void Write<T>(string path, T value) { using (var stream = File.Create(path)) new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value); }
        private static T Read<T>(string path) { using (var stream = File.OpenRead(path)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
    }
}
