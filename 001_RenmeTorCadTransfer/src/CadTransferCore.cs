/*
 * Hands DWG payloads between sender and receiver processes through one directory per transfer
 * under a shared root folder. A sender calls Begin, writes the DWG to the staging path, then calls
 * Publish, which renames the file to payload.dwg, writes manifest.json and creates a request
 * marker last. A receiver polls TryClaim, which takes the oldest eligible request by creating an
 * exclusive claimed file and renaming request to a processing lease, then calls Validate and
 * Finish. Receivers also write heartbeat files that publishers read to pick a target, and
 * GetReceipts and CleanupExpired read the done and failed markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace RenmeTor.CadTransfer
{
    /// <summary>
    /// Describes one transfer; Id must equal the directory name, and FileSize and Sha256 let
    /// Validate detect a truncated or altered payload.
    /// </summary>
    [DataContract]
    internal sealed class CadTransferManifest
    {
        [DataMember(Name = "Version")] public Int32 Version { get; set; }
        [DataMember(Name = "Id")] public String Id { get; set; } = "";
        [DataMember(Name = "Source")] public String Source { get; set; } = "";
        [DataMember(Name = "TargetInstance")] public String TargetInstance { get; set; } = "";
        [DataMember(Name = "TargetDocument")] public String TargetDocument { get; set; } = "";
        [DataMember(Name = "SourceUnit")] public String SourceUnit { get; set; } = "";
        [DataMember(Name = "ObjectCount")] public Int32 ObjectCount { get; set; }
        [DataMember(Name = "FileSize")] public Int64 FileSize { get; set; }
        [DataMember(Name = "Sha256")] public String Sha256 { get; set; } = "";
        [DataMember(Name = "CreatedUtc")] public DateTime CreatedUtc { get; set; }
    }

    /// <summary>
    /// One receiver's liveness record: SeenUtc must be recent for the receiver to count, and
    /// ActiveUtc ranks live receivers against each other.
    /// </summary>
    [DataContract]
    internal sealed class CadReceiverHeartbeat
    {
        [DataMember(Name = "Instance")] public String Instance { get; set; } = "";
        [DataMember(Name = "ProcessId")] public Int32 ProcessId { get; set; }
        [DataMember(Name = "Document")] public String Document { get; set; } = "";
        [DataMember(Name = "SeenUtc")] public DateTime SeenUtc { get; set; }
        [DataMember(Name = "ActiveUtc")] public DateTime ActiveUtc { get; set; }
    }

    internal static class CadTransferProtocol
    {
        internal static String? RootOverride { get; set; }
        /// <summary>
        /// Every path is derived from Root on each access, so setting RootOverride redirects all
        /// later calls.
        /// </summary>
        internal static String Root => RootOverride ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenmeTor", "RhinoCadTransfer");
        /// <summary>
        /// Floor for ActiveUtc, so a default DateTime.MinValue is stored as the 1970 epoch.
        /// </summary>
        internal static readonly DateTime InactiveUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A heartbeat whose SeenUtc is more than 4 seconds old is treated as a dead receiver.
        /// </summary>
        internal static readonly TimeSpan HeartbeatAge = TimeSpan.FromSeconds(4);
        /// <summary>
        /// Bounds the manifest age accepted by Validate and sets the cleanup threshold.
        /// </summary>
        internal static readonly TimeSpan TransferAge = TimeSpan.FromHours(24);

        /// <summary>
        /// Creates a fresh directory named by a 32-hex-digit GUID and returns it; the caller must
        /// write the DWG to stagingPath before calling Publish.
        /// </summary>
        internal static String Begin(String source, out String id, out String stagingPath)
        {
            if (!IsSource(source)) throw new ArgumentException("无效的发送端。");
            id = Guid.NewGuid().ToString("N");
            String directory = Path.Combine(Root, id);
            Directory.CreateDirectory(directory);
            stagingPath = Path.Combine(directory, "payload.staging.dwg");
            return directory;
        }

        internal static CadTransferManifest Publish(String directory, String id, String source, String stagingPath, String sourceUnit, Int32 count)
        {
            // A process id of 0 means no process filter, so any live receiver of the matching app
            // can become the target.
            return PublishToProcess(directory, id, source, stagingPath, sourceUnit, count, 0);
        }

        internal static CadTransferManifest PublishToProcess(String directory, String id, String source, String stagingPath, String sourceUnit, Int32 count, Int32 targetProcessId)
        {
            // Accepts only the directory directly under Root named by id and its exact staging
            // file, comparing full paths without regard to case.
            if (!IsSource(source) || !Guid.TryParseExact(id, "N", out _) || !String.Equals(Path.GetFullPath(directory), Path.GetFullPath(Path.Combine(Root, id)), StringComparison.OrdinalIgnoreCase) || !String.Equals(Path.GetFullPath(stagingPath), Path.Combine(Path.GetFullPath(directory), "payload.staging.dwg"), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("传输路径无效。");
            FileInfo staging = new FileInfo(stagingPath);
            if (!staging.Exists || staging.Length == 0) throw new InvalidOperationException("DWG 导出为空。");
            String payloadPath = Path.Combine(directory, "payload.dwg");
            // Renaming means payload.dwg only ever appears once the export is complete.
            File.Move(stagingPath, payloadPath);
            // The receiving app is derived from the source: rhino targets cad, rhino-zwcad targets
            // zwcad, and cad or zwcad target rhino.
            CadReceiverHeartbeat? target = FindReceiverForProcess(source == "rhino" ? "cad" : source == "rhino-zwcad" ? "zwcad" : "rhino", targetProcessId);
            // With no live receiver but a process id such as 42, TargetInstance becomes
            // awaiting-restart-42, so only a manual claim or an instance with that exact name
            // picks it up; an empty value lets any receiver claim it.
            var manifest = new CadTransferManifest { Version = 1, Id = id, Source = source, SourceUnit = sourceUnit, ObjectCount = count, FileSize = new FileInfo(payloadPath).Length, Sha256 = Hash(payloadPath), CreatedUtc = DateTime.UtcNow, TargetInstance = target?.Instance ?? (targetProcessId > 0 ? "awaiting-restart-" + targetProcessId : ""), TargetDocument = target?.Document ?? "" };
            String manifestTemp = Path.Combine(directory, "manifest.tmp");
            // The manifest is written to a temporary file and renamed, and the request marker is
            // created only afterwards, so a visible request always has a complete manifest beside
            // it.
            Write(manifestTemp, manifest);
            File.Move(manifestTemp, Path.Combine(directory, "manifest.json"));
            File.WriteAllText(Path.Combine(directory, "request.tmp"), "1");
            File.Move(Path.Combine(directory, "request.tmp"), Path.Combine(directory, "request"));
            return manifest;
        }

        /// <summary>
        /// Scans transfer directories oldest first and claims the first one that matches; returns
        /// false with empty outputs when nothing can be claimed.
        /// </summary>
        internal static Boolean TryClaim(String instance, String source, String document, out String directory, out CadTransferManifest? manifest, Boolean manual = false)
        {
            directory = "";
            manifest = null;
            if (!Directory.Exists(Root)) return false;
            foreach (String candidate in Directory.GetDirectories(Root).OrderBy(Directory.GetCreationTimeUtc))
            {
                if (!Guid.TryParseExact(Path.GetFileName(candidate), "N", out _) || !File.Exists(Path.Combine(candidate, "request"))) continue;
                try
                {
                    CadTransferManifest? candidateManifest = Read<CadTransferManifest>(Path.Combine(candidate, "manifest.json"));
                    // A source of cad-any accepts manifests from cad or zwcad; unless manual is
                    // set, a non-empty target instance or document must equal the caller's.
                    if (candidateManifest == null || candidateManifest.Version != 1 || candidateManifest.Source != source && (source != "cad-any" || candidateManifest.Source != "cad" && candidateManifest.Source != "zwcad") || candidateManifest.Id != Path.GetFileName(candidate) || !manual && !String.IsNullOrEmpty(candidateManifest.TargetInstance) && candidateManifest.TargetInstance != instance || !manual && !String.IsNullOrEmpty(candidateManifest.TargetDocument) && candidateManifest.TargetDocument != document) continue;
                    String claimPath = Path.Combine(candidate, "claimed");
                    // CreateNew throws IOException when claimed already exists, so of two racing
                    // receivers only one wins and the other moves on to the next candidate.
                    using (FileStream claim = new FileStream(claimPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        Byte[] owner = System.Text.Encoding.ASCII.GetBytes(instance);
                        claim.Write(owner, 0, owner.Length);
                        claim.Flush(true);
                    }
                    String lease = Path.Combine(candidate, "processing." + instance);
                    // If the rename fails, the claimed file is removed so the transfer can be
                    // claimed again; the rethrown error is swallowed below only if it is one of
                    // the three caught types, and any other type escapes TryClaim.
                    try { File.Move(Path.Combine(candidate, "request"), lease); }
                    catch { try { File.Delete(claimPath); } catch { } throw; }
                    directory = candidate; manifest = candidateManifest; return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (System.Runtime.Serialization.SerializationException) { }
            }
            return false;
        }

        internal static String Validate(String directory, CadTransferManifest manifest)
        {
            // Rejects manifests older than 24 hours, or more than 5 minutes in the future, or
            // whose Id does not name this directory under Root.
            if (manifest == null || manifest.Version != 1 || !Guid.TryParseExact(manifest.Id, "N", out _) || !String.Equals(Path.GetFullPath(directory), Path.GetFullPath(Path.Combine(Root, manifest.Id)), StringComparison.OrdinalIgnoreCase) || !IsSource(manifest.Source) || manifest.CreatedUtc < DateTime.UtcNow.Subtract(TransferAge) || manifest.CreatedUtc > DateTime.UtcNow.AddMinutes(5)) throw new InvalidOperationException("传输清单无效或已过期。");
            String path = Path.Combine(directory, "payload.dwg");
            FileInfo payload = new FileInfo(path);
            // Size is compared before hashing, so a wrong length fails without reading the file.
            if (!payload.Exists || payload.Length != manifest.FileSize || !String.Equals(Hash(path), manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("DWG 文件不完整或校验失败。");
            return path;
        }

        /// <summary>
        /// Records the outcome through a temporary file and a rename, replacing any earlier marker
        /// of the same kind, and removes the lease only after the marker exists.
        /// </summary>
        internal static void Finish(String directory, String instance, String message, Boolean success)
        {
            String lease = Path.Combine(directory, "processing." + instance);
            String terminal = Path.Combine(directory, success ? "done" : "failed");
            File.WriteAllText(terminal + ".tmp", message ?? "");
            if (File.Exists(terminal)) File.Delete(terminal);
            File.Move(terminal + ".tmp", terminal);
            if (File.Exists(lease)) File.Delete(lease);
        }

        /// <summary>
        /// Keeps one file per app and instance, replacing it through a temporary file so readers
        /// never see a half-written heartbeat.
        /// </summary>
        internal static void Heartbeat(String app, CadReceiverHeartbeat heartbeat)
        {
            Directory.CreateDirectory(Root);
            if (heartbeat.ActiveUtc < InactiveUtc) heartbeat.ActiveUtc = InactiveUtc;
            String path = Path.Combine(Root, "receiver." + app + "." + heartbeat.Instance + ".json");
            String temp = path + ".tmp";
            Write(temp, heartbeat);
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }

        internal static CadReceiverHeartbeat? FindReceiver(String app)
        {
            return FindReceiverForProcess(app, 0);
        }

        /// <summary>
        /// Keeps heartbeats with a GUID instance, SeenUtc within the last 4 seconds and at most 1
        /// minute ahead, a positive process id, and the requested process id when one is given; it
        /// returns the one with the latest ActiveUtc, and on a tie the first one found.
        /// </summary>
        internal static CadReceiverHeartbeat? FindReceiverForProcess(String app, Int32 processId)
        {
            if (!Directory.Exists(Root)) return null;
            CadReceiverHeartbeat? selected = null;
            foreach (String path in Directory.GetFiles(Root, "receiver." + app + ".*.json"))
            {
                try
                {
                    CadReceiverHeartbeat? item = Read<CadReceiverHeartbeat>(path);
                    if (item == null || !Guid.TryParseExact(item.Instance, "N", out _) || item.SeenUtc < DateTime.UtcNow.Subtract(HeartbeatAge) || item.SeenUtc > DateTime.UtcNow.AddMinutes(1) || item.ProcessId <= 0 || processId > 0 && item.ProcessId != processId) continue;
                    if (selected == null || item.ActiveUtc > selected.ActiveUtc) selected = item;
                }
                catch { }
            }
            return selected;
        }

        internal static void RemoveHeartbeat(String app, String instance)
        {
            try { File.Delete(Path.Combine(Root, "receiver." + app + "." + instance + ".json")); } catch { }
        }

        /// <summary>
        /// Lazily yields (id, success, message) for finished transfers from source; rhino also
        /// covers rhino-zwcad, and done wins when both markers exist.
        /// </summary>
        internal static IEnumerable<Tuple<String, Boolean, String>> GetReceipts(String source)
        {
            if (!Directory.Exists(Root)) yield break;
            foreach (String directory in Directory.GetDirectories(Root))
            {
                String id = Path.GetFileName(directory);
                if (!Guid.TryParseExact(id, "N", out _)) continue;
                String terminal = File.Exists(Path.Combine(directory, "done")) ? "done" : File.Exists(Path.Combine(directory, "failed")) ? "failed" : "";
                if (terminal.Length == 0) continue;
                CadTransferManifest? manifest;
                try { manifest = Read<CadTransferManifest>(Path.Combine(directory, "manifest.json")); } catch { continue; }
                if (manifest == null || manifest.Id != id || manifest.Source != source && !(source == "rhino" && manifest.Source == "rhino-zwcad")) continue;
                String message;
                try { message = File.ReadAllText(Path.Combine(directory, terminal)); } catch { continue; }
                yield return Tuple.Create(id, terminal == "done", message);
            }
        }

        /// <summary>
        /// Only directories created more than 24 hours ago are handled. An unfinished one is left
        /// alone while any processing lease was written in the last 30 minutes; otherwise it is
        /// marked failed and its request and payload are deleted. A finished directory is deleted
        /// once its marker is itself over 24 hours old. For example, a transfer created 25 hours
        /// ago with only a 2-hour-old lease is marked failed now and removed on a run about 24
        /// hours later.
        /// </summary>
        internal static void CleanupExpired()
        {
            if (!Directory.Exists(Root)) return;
            DateTime threshold = DateTime.UtcNow.Subtract(TransferAge);
            foreach (String directory in Directory.GetDirectories(Root))
            {
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)) continue;
                try
                {
                    if (Directory.GetCreationTimeUtc(directory) >= threshold) continue;
                    String done = Path.Combine(directory, "done"), failed = Path.Combine(directory, "failed");
                    if (!File.Exists(done) && !File.Exists(failed))
                    {
                        if (Directory.GetFiles(directory, "processing.*").Any(path => File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddMinutes(-30))) continue;
                        File.WriteAllText(failed, "传输超过 24 小时，未被接收。");
                        File.Delete(Path.Combine(directory, "request"));
                        File.Delete(Path.Combine(directory, "payload.dwg"));
                        continue;
                    }
                    if (File.GetLastWriteTimeUtc(File.Exists(done) ? done : failed) < threshold) Directory.Delete(directory, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex digits; Validate compares them without regard to case.
        /// </summary>
        private static String Hash(String path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// cad-any is not a source here; it exists only as a claim filter in TryClaim.
        /// </summary>
        private static Boolean IsSource(String source) => source == "rhino" || source == "cad" || source == "rhino-zwcad" || source == "zwcad";
        private static void Write<T>(String path, T value)
        {
            using (FileStream stream = File.Create(path)) new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        }
        /// <summary>
        /// Returns null when the JSON does not deserialize to T; IO and serialization errors
        /// propagate to the caller.
        /// </summary>
        private static T? Read<T>(String path) where T : class
        {
            using (FileStream stream = File.OpenRead(path)) return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
        }
    }
}
