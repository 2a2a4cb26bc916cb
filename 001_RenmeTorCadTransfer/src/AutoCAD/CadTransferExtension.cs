/*
 * Connects AutoCAD to a peer application, sending selected objects out and importing batches sent
 * back, with DWG files exchanged through the CadTransferProtocol helper. Sending settles on a
 * drawing unit, Wblocks the selection into a copy, explodes non-standard entities in that copy,
 * saves it and publishes it. Receiving runs from the Idle event, throttled to one poll per 500 ms
 * and guarded by the busy flag: each poll writes a heartbeat, prints new receipts, cleans up
 * hourly and, when no command is running, claims and imports one batch. Imports are scaled by a
 * unit ratio, layer and block name clashes are resolved, and the transfer id is stored in the
 * drawing so a batch is imported only once per drawing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ApplicationCore = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;

namespace RenmeTor.CadTransfer.AutoCAD;

public sealed partial class CadTransferExtension : IExtensionApplication
{
    /// <summary>
    /// HostApp names this side in every protocol call, while IncomingSource is the sender whose
    /// batches TryClaim is asked for.
    /// </summary>
    private const string HostApp = "cad";
    private const string IncomingSource = "rhino";
    /// <summary>
    /// Created fresh each time the process loads the class, so heartbeats and claims from two
    /// AutoCAD sessions never share an id.
    /// </summary>
    private static readonly string Instance = Guid.NewGuid().ToString("N");
    private static readonly int Pid = Process.GetCurrentProcess().Id;
    /// <summary>
    /// Both timers start at DateTime.MinValue, so the first idle poll and the first cleanup run at
    /// once.
    /// </summary>
    private static DateTime nextPollUtc;
    private static DateTime nextCleanupUtc;
    /// <summary>
    /// Keeps the protocol's inactive value until a poll finds this process in the foreground.
    /// </summary>
    private static DateTime lastActiveUtc = CadTransferProtocol.InactiveUtc;
    /// <summary>
    /// Seeded in Initialize with receipts that already exist, so only receipts appearing later are
    /// printed, each once per session.
    /// </summary>
    private static readonly HashSet<string> ReportedReceipts = [];
    /// <summary>
    /// Re-entrancy guard: an Idle event raised while OnIdle is still working returns at once.
    /// </summary>
    private static bool busy;
    /// <summary>
    /// Case-insensitive DXF names treated as standard geometry; any entity whose class name is
    /// missing here gets exploded in the outgoing copy.
    /// </summary>
    private static readonly HashSet<string> StandardDxfEntities = new(new[]
    {
        "3DSOLID", "ARC", "ATTDEF", "ATTRIB", "BODY", "CIRCLE", "DIMENSION", "ELLIPSE", "HATCH",
        "HELIX", "IMAGE", "INSERT", "LEADER", "LIGHT", "LINE", "LWPOLYLINE", "MESH", "MLINE",
        "MLEADER", "MTEXT", "OLE2FRAME", "POINT", "POLYLINE", "RAY", "REGION", "SECTION", "SHAPE",
        "SOLID", "SPLINE", "SURFACE", "TABLE", "TEXT", "TOLERANCE", "TRACE", "VERTEX", "WIPEOUT",
        "XLINE", "PDFUNDERLAY", "DGNUNDERLAY", "DWFUNDERLAY"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Used only by IsForeground to find which process owns the active window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    public void Initialize()
    {
        // A receipt folder that cannot be read must not stop the plugin from loading; in that case
        // old receipts are printed on the first poll instead.
        try
        {
            foreach (var receipt in CadTransferProtocol.GetReceipts(HostApp))
                ReportedReceipts.Add(receipt.Item1);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        ApplicationCore.Idle += OnIdle;
    }

    /// <summary>
    /// Unhooks polling first, then removes this instance's heartbeat so the peer stops treating it
    /// as a live receiver.
    /// </summary>
    public void Terminate()
    {
        ApplicationCore.Idle -= OnIdle;
        CadTransferProtocol.RemoveHeartbeat(HostApp, Instance);
    }

    /// <summary>
    /// UsePickSet lets a selection made before the command be used; without one the user is
    /// prompted.
    /// </summary>
    [CommandMethod("rsSendToRhino", CommandFlags.UsePickSet)]
    public void SendToRhino()
    {
        var document = ApplicationCore.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        var editor = document.Editor;
        var selection = editor.SelectImplied();
        if (selection.Status != PromptStatus.OK || selection.Value.Count == 0)
            selection = editor.GetSelection();
        if (selection.Status != PromptStatus.OK || selection.Value.Count == 0) return;
        var unit = document.Database.Insunits;
        bool assumed = false;
        // For an undefined unit, the other open drawings are checked; only a unit that
        // CadTransferUnits accepts counts as a candidate. Example: two other drawings both in
        // Millimeters give one candidate, which is adopted; Millimeters plus Meters give two, so
        // the user is asked.
        if (unit == UnitsValue.Undefined)
        {
            var candidates = new HashSet<UnitsValue>();
            foreach (Document other in ApplicationCore.DocumentManager)
            {
                if (ReferenceEquals(other, document) || other.Database.Insunits == UnitsValue.Undefined) continue;
                UnitsValue value = other.Database.Insunits;
                try { CadTransferUnits.MetresPerUnit(value.ToString()); candidates.Add(value); }
                catch (InvalidOperationException) { }
            }
            if (candidates.Count == 1)
            {
                unit = candidates.First();
                assumed = true;
            }
            else
            {
                var integerOptions = new PromptIntegerOptions("\n图纸 INSUNITS 未定义，且无法从其他打开的图纸确定单位。" +
                    "请输入源单位代码（4=毫米，5=厘米，6=米，1=英寸，2=英尺）：")
                { AllowNegative = false, AllowZero = false };
                var integerResult = editor.GetInteger(integerOptions);
                if (integerResult.Status != PromptStatus.OK) return;
                // The integer is cast without a range check; the MetresPerUnit call just below
                // rejects values the unit helper does not support.
                unit = (UnitsValue)integerResult.Value;
            }
        }
        // Checks the final unit before anything is written to the drawing or the transfer folder.
        try { CadTransferUnits.MetresPerUnit(unit.ToString()); }
        catch (InvalidOperationException ex) { editor.WriteMessage("\n" + ex.Message + "\n"); return; }
        // 天正 T3 等导出的图纸常将 INSUNITS 保留为 0「未单位化」。
        // 这里把确定的单位写回当前图纸，这样重复发送无需再次输入。
        if (document.Database.Insunits == UnitsValue.Undefined)
        {
            try { document.Database.Insunits = unit; }
            catch (Exception ex) { editor.WriteMessage("\n无法设置当前图纸 INSUNITS：" + ex.Message + "\n"); return; }
            editor.WriteMessage(assumed
                ? $"\n当前图纸 INSUNITS 未定义，已从其他打开的图纸自动设置为 {unit}。请确认两张图纸使用相同单位。\n"
                : $"\n当前图纸 INSUNITS 已设置为 {unit}；下次发送无需重复输入。\n");
        }
        // Begin hands back a folder, a transfer id and a temp file path; on any failure below,
        // that folder is deleted so no partial batch remains.
        var ids = new ObjectIdCollection(selection.Value.GetObjectIds()); string directory = CadTransferProtocol.Begin(HostApp, out string id, out string temp);
        try
        {
            // The Wblock copy is a separate database; disposing it before Publish ensures the DWG
            // is saved and closed first.
            using (var copy = document.Database.Wblock(ids, Point3d.Origin))
            {
                // 输出副本显式写入单位，避免 Rhino 侧按错误尺度读取。
                copy.Insunits = unit;
                // Explodes only inside the copy; the open drawing keeps its original entities.
                int converted = ConvertCustomEntities(copy);
                if (converted > 0)
                    editor.WriteMessage($"\n已将 {converted} 个天正/自定义实体在传输副本中分解为标准 CAD 几何，原图未修改。\n");
                copy.SaveAs(temp, DwgVersion.Current);
            }
            // The published object count is the number selected, not the number after exploding,
            // which is why the receiving side may see a different count.
            var manifest = CadTransferProtocol.Publish(directory, id, HostApp, temp, unit.ToString(), ids.Count);
            editor.WriteMessage($"\n已发送 {ids.Count} 个对象到 Rhino。传输编号：{id}" +
                (string.IsNullOrEmpty(manifest.TargetInstance) ? "；等待 Rhino 接收。\n" : "；等待目标 Rhino 文档接收。\n"));
        }
        catch (Exception ex)
        { try { Directory.Delete(directory, true); } catch { } editor.WriteMessage("\n发送到 Rhino 失败：" + ex.Message + "\n"); }
    }

    // DXF 名称不在标准列表中的实体视为天正/自定义对象，在副本中分解为标准几何。
    // 转换只作用于不会写回原图的 Wblock 输出副本。
    private static int ConvertCustomEntities(Database database)
    {
        // Runs up to four passes. Each pass scans every block record that is not an external
        // reference, explodes non-standard entities into the same record and erases the original;
        // the total is returned as soon as a pass converts nothing. Example: an entity that
        // explodes into another custom entity is counted in pass 1 and pass 2, pass 3 finds none
        // and 2 is returned.
        int converted = 0;
        // Explode 的子对象可能仍有扩展实体；递归分析新产生的对象，直到没有待转换对象。
        for (int pass = 0; pass < 4; ++pass)
        {
            int passConverted = 0;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId recordId in blockTable)
                {
                    var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
                    if (record.IsFromExternalReference) continue;
                    // Snapshot of the ids, so pieces appended during the loop are not visited in
                    // this pass; they are checked in the next one.
                    var contentIds = record.Cast<ObjectId>().ToArray();
                    foreach (ObjectId entityId in contentIds)
                    {
                        if (transaction.GetObject(entityId, OpenMode.ForRead) is not Entity entity || entity.IsErased) continue;
                        string dxfName = entityId.ObjectClass.DxfName;
                        if (StandardDxfEntities.Contains(dxfName))
                            continue;
                        var pieces = new DBObjectCollection();
                        try { entity.Explode(pieces); }
                        catch (Exception ex) { throw new InvalidOperationException(CustomEntityConversionMessage(dxfName) + " 原因：" + ex.Message, ex); }
                        // An explode that yields nothing, or yields a non-entity, stops the whole
                        // send instead of leaving the object out.
                        if (pieces.Count == 0 || pieces.Cast<DBObject>().Any(piece => piece is not Entity)) throw new InvalidOperationException(CustomEntityConversionMessage(dxfName));
                        if (!record.IsWriteEnabled) record.UpgradeOpen();
                        foreach (Entity piece in pieces)
                        {
                            record.AppendEntity(piece);
                            transaction.AddNewlyCreatedDBObject(piece, true);
                        }
                        entity.UpgradeOpen();
                        entity.Erase();
                        ++passConverted;
                    }
                }
                // Committed per pass; an exception thrown earlier leaves the transaction
                // uncommitted and reaches the catch in SendToRhino, which deletes the transfer
                // folder.
                transaction.Commit();
            }
            converted += passConverted;
            if (passConverted == 0) return converted;
        }
        throw new InvalidOperationException(CustomEntityConversionMessage("分解层级过深"));
    }

    private static string CustomEntityConversionMessage(string dxfName) =>
        "天正/自定义对象无法在传输副本中转换为标准 CAD 几何（" + dxfName + "），本次未发送，" +
        "以免 Rhino 收到空图。请在天正使用「图形导出」或「局部导出」保存为 T3 DWG，" +
        "打开导出的文件后重新执行 rsSendToRhino；原图无需修改。";

    /// <summary>
    /// Manual version of the idle import; it passes manual=true to TryClaim and reports when
    /// nothing was claimed.
    /// </summary>
    [CommandMethod("rsCadReceivePending")]
    public void ReceivePending()
    {
        var document = ApplicationCore.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        if (!ProcessNext(document, true))
            document.Editor.WriteMessage("\n没有待接收的 Rhino 批次。\n");
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        if (busy || DateTime.UtcNow < nextPollUtc) return;
        nextPollUtc = DateTime.UtcNow.AddMilliseconds(500);
        var document = ApplicationCore.DocumentManager.MdiActiveDocument;
        if (document is null) return;
        busy = true;
        try
        {
            // This idle handler can run while AutoCAD shows a command prompt.
            // Keep outbox receipts fresh and defer import until no command is running.
            if (IsForeground()) lastActiveUtc = DateTime.UtcNow;
            string documentKey = DocumentKey(document);
            CadTransferProtocol.Heartbeat(HostApp, new CadReceiverHeartbeat { Instance = Instance, Document = documentKey, ProcessId = Pid, SeenUtc = DateTime.UtcNow, ActiveUtc = lastActiveUtc });
            foreach (var receipt in CadTransferProtocol.GetReceipts(HostApp))
            {
                // HashSet.Add returns false for a receipt already printed, which skips it.
                if (!ReportedReceipts.Add(receipt.Item1)) continue;
                document.Editor.WriteMessage($"\nRhino 传输 {receipt.Item1}：" +
                    (receipt.Item2 ? "成功，" : "失败，") + receipt.Item3 + "\n");
            }
            // Cleanup of expired transfers runs at most once an hour for this session.
            if (DateTime.UtcNow >= nextCleanupUtc)
            {
                nextCleanupUtc = DateTime.UtcNow.AddHours(1);
                CadTransferProtocol.CleanupExpired();
            }
            // Heartbeats and receipts still run during a command prompt, but an import waits until
            // no command is active.
            if (!string.IsNullOrEmpty(document.CommandInProgress)) return;
            ProcessNext(document, false);
        }
        catch (Exception ex) { document.Editor.WriteMessage("\nCAD 自动接收异常：" + ex.Message + "\n"); }
        finally { busy = false; }
    }

    /// <summary>
    /// Returns false only when nothing was claimed. Once a claim succeeds, Finish is always called,
    /// with true or with the exception message and false, and the method returns true either way.
    /// </summary>
    private static bool ProcessNext(Document doc, bool manual)
    {
        if (!CadTransferProtocol.TryClaim(Instance, IncomingSource, DocumentKey(doc), out string claim, out var manifest, manual)) return false;
        try
        {
            if (manifest is null) throw new InvalidOperationException("传输清单为空。");
            string dwg = CadTransferProtocol.Validate(claim, manifest);
            // Import returns -1 when this drawing already records the transfer id. Otherwise a
            // count different from the manifest is noted; example: 10 objects sent and 12 received
            // adds the warning.
            int imported = Import(doc, dwg, manifest.SourceUnit, manifest.Id); string message = imported < 0 ? "该批次已在当前图纸接收，未重复导入。" : $"已接收 {imported} 个对象。" +
                (imported == manifest.ObjectCount ? "" : $" 源对象数为 {manifest.ObjectCount}，数量变化，请检查转换结果。");
            CadTransferProtocol.Finish(claim, Instance, message, true); doc.Editor.WriteMessage($"\n已从 Rhino 接收。传输编号：{manifest.Id}。{message}\n");
        }
        catch (Exception ex) { CadTransferProtocol.Finish(claim, Instance, ex.Message, false); doc.Editor.WriteMessage("\n从 Rhino 接收失败：" + ex.Message + "\n"); }
        return true;
    }

    private static int Import(Document doc, string path, string sourceUnit, string transferId)
    {
        // The factor comes from CadTransferUnits.Ratio for the sender's unit against this
        // drawing's INSUNITS.
        double factor = UnitFactor(sourceUnit, doc.Database.Insunits);
        using var source = new Database(false, true);
        source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
        // Reads the whole file into memory, so the source database no longer depends on the file
        // being open.
        source.CloseInput(true);
        var ids = new ObjectIdCollection();
        using (var transaction = source.TransactionManager.StartTransaction())
        {
            var table = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in modelSpace) ids.Add(id);
            transaction.Commit();
        }
        // An empty model space fails the batch instead of reporting zero objects received.
        if (ids.Count == 0) throw new InvalidOperationException("DWG 中没有模型空间对象。");
        using var lockDocument = doc.LockDocument();
        using var transaction2 = doc.Database.TransactionManager.StartTransaction();
        // Checked before any cloning; returning here disposes the transaction uncommitted, so
        // nothing is added.
        if (HasTransferRecord(doc.Database, transaction2, transferId)) return -1;
        var owner = ((BlockTable)transaction2.GetObject(doc.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
        var idMap = new IdMapping();
        // MangleName gives clashing layers and blocks temporary unique names; ResolveLayers and
        // ResolveBlocks then pick final names.
        source.WblockCloneObjects(ids, owner, idMap, DuplicateRecordCloning.MangleName, false);
        ResolveLayers(source, doc.Database, idMap, transaction2); ResolveBlocks(source, doc.Database, idMap, transaction2);
        var imported = new List<ObjectId>();
        foreach (IdPair pair in idMap)
            if (pair.IsCloned && pair.Key.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity)))
                && pair.Value.Database == doc.Database
                && transaction2.GetObject(pair.Value, OpenMode.ForWrite, false) is Entity entity && entity.OwnerId == owner)
            {
                // Only top-level model-space entities are scaled, about the origin; a factor of
                // 0.001 moves a line end from (1000,0) to (1,0). Dimscale is multiplied by the
                // same factor for dimensions.
                if (factor != 1.0) { entity.TransformBy(Matrix3d.Scaling(factor, Point3d.Origin)); if (entity is Dimension dimension) dimension.Dimscale *= factor; }
                imported.Add(pair.Value);
            }
        if (imported.Count == 0) throw new InvalidOperationException("DWG 导入未生成模型空间对象。");
        // Written in the same transaction as the imported objects, so the record and the geometry
        // are committed together or not at all.
        MarkTransferRecord(doc.Database, transaction2, transferId);
        // Selects the imported objects so the user sees what arrived, then regenerates the
        // display.
        transaction2.Commit(); doc.Editor.SetImpliedSelection(imported.ToArray()); doc.Editor.Regen();
        return imported.Count;
    }

    /// <summary>
    /// The record is a key equal to the transfer id inside a named dictionary under the drawing's
    /// named objects dictionary.
    /// </summary>
    private static bool HasTransferRecord(Database database, Transaction transaction, string id)
    {
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        if (!named.Contains("RenmeTorCadTransfer")) return false;
        return ((DBDictionary)transaction.GetObject(named.GetAt("RenmeTorCadTransfer"), OpenMode.ForRead)).Contains(id);
    }

    private static void MarkTransferRecord(Database database, Transaction transaction, string id)
    {
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        DBDictionary plugin;
        if (named.Contains("RenmeTorCadTransfer"))
            plugin = (DBDictionary)transaction.GetObject(named.GetAt("RenmeTorCadTransfer"), OpenMode.ForWrite);
        else
        {
            named.UpgradeOpen(); plugin = new DBDictionary(); named.SetAt("RenmeTorCadTransfer", plugin);
            transaction.AddNewlyCreatedDBObject(plugin, true);
        }
        // The stored value is the UTC import time in round-trip "O" format; only the key's
        // presence is checked on later imports.
        var result = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))) };
        plugin.SetAt(id, result); transaction.AddNewlyCreatedDBObject(result, true);
    }

    /// <summary>
    /// For each cloned layer whose name is already taken by another layer: identical settings merge
    /// into the existing layer and the clone is erased later; different settings rename the clone.
    /// A mangled clone gets its source name back when that name is free.
    /// </summary>
    private static void ResolveLayers(Database source, Database target, IdMapping mapping, Transaction destinationTransaction)
    {
        using var sourceTransaction = source.TransactionManager.StartTransaction();
        var layers = (LayerTable)destinationTransaction.GetObject(target.LayerTableId, OpenMode.ForRead);
        var renamed = new Dictionary<ObjectId, ObjectId>();
        var temporary = new List<ObjectId>();
        var layerClass = RXObject.GetClass(typeof(LayerTableRecord));
        var entityClass = RXObject.GetClass(typeof(Entity));
        foreach (IdPair pair in mapping)
        {
            if (!pair.IsCloned || !pair.Key.ObjectClass.IsDerivedFrom(layerClass) ||
                sourceTransaction.GetObject(pair.Key, OpenMode.ForRead) is not LayerTableRecord sourceLayer ||
                destinationTransaction.GetObject(pair.Value, OpenMode.ForWrite) is not LayerTableRecord importedLayer) continue;
            // Example: source "Walls" clashes with different settings and "Walls_Rhino" already
            // exists, so the clone becomes "Walls_Rhino_2".
            if (layers.Has(sourceLayer.Name) && layers[sourceLayer.Name] != importedLayer.ObjectId)
            {
                var existing = (LayerTableRecord)destinationTransaction.GetObject(layers[sourceLayer.Name], OpenMode.ForRead);
                if (SameLayerSettings(sourceLayer, existing, sourceTransaction, destinationTransaction))
                { renamed[pair.Key] = existing.ObjectId; temporary.Add(importedLayer.ObjectId); }
                else { string candidate = sourceLayer.Name + "_Rhino", actual = candidate; int n = 2; while (layers.Has(actual)) actual = $"{candidate}_{n++}"; importedLayer.Name = actual; }
            }
            else if (importedLayer.Name != sourceLayer.Name && !layers.Has(sourceLayer.Name)) importedLayer.Name = sourceLayer.Name;
        }
        if (renamed.Count > 0)
        {
            // Moves imported entities from merged clones onto the existing layer before those
            // clones are erased.
            foreach (IdPair pair in mapping)
                if (pair.IsCloned && pair.Key.ObjectClass.IsDerivedFrom(entityClass) && sourceTransaction.GetObject(pair.Key, OpenMode.ForRead) is Entity sourceEntity &&
                    renamed.TryGetValue(sourceEntity.LayerId, out ObjectId matchingLayer) && destinationTransaction.GetObject(pair.Value, OpenMode.ForWrite, false) is Entity importedEntity)
                    importedEntity.LayerId = matchingLayer;
            // A clone that cannot be erased is left in the drawing rather than failing the import.
            foreach (ObjectId id in temporary)
                try { ((LayerTableRecord?)destinationTransaction.GetObject(id, OpenMode.ForWrite))?.Erase(); } catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
        sourceTransaction.Commit();
    }

    /// <summary>
    /// Transparencies match only when both use the same method: equal alpha, or both ByLayer, or
    /// both ByBlock; ByAlpha against ByLayer is false.
    /// </summary>
    private static bool SameTransparency(Autodesk.AutoCAD.Colors.Transparency source, Autodesk.AutoCAD.Colors.Transparency target)
    {
        if (source.IsByAlpha && target.IsByAlpha) return source.Alpha == target.Alpha;
        if (source.IsByLayer && target.IsByLayer) return true;
        if (source.IsByBlock && target.IsByBlock) return true;
        return false;
    }

    /// <summary>
    /// Like ResolveLayers but with no merging: a named block that clashes is always renamed with
    /// the _Rhino suffix, and anonymous blocks whose names start with "*" are skipped.
    /// </summary>
    private static void ResolveBlocks(Database source, Database target, IdMapping mapping, Transaction destinationTransaction)
    {
        using var sourceTransaction = source.TransactionManager.StartTransaction();
        var blocks = (BlockTable)destinationTransaction.GetObject(target.BlockTableId, OpenMode.ForRead);
        var blockClass = RXObject.GetClass(typeof(BlockTableRecord));
        foreach (IdPair pair in mapping)
        {
            if (!pair.IsCloned || !pair.Key.ObjectClass.IsDerivedFrom(blockClass) ||
                sourceTransaction.GetObject(pair.Key, OpenMode.ForRead) is not BlockTableRecord sourceBlock ||
                destinationTransaction.GetObject(pair.Value, OpenMode.ForWrite) is not BlockTableRecord importedBlock ||
                sourceBlock.Name.StartsWith("*", StringComparison.Ordinal)) continue;
            if (blocks.Has(sourceBlock.Name) && blocks[sourceBlock.Name] != importedBlock.ObjectId)
            {
                string candidate = sourceBlock.Name + "_Rhino", actual = candidate; int n = 2;
                while (blocks.Has(actual)) actual = $"{candidate}_{n++}";
                importedBlock.Name = actual;
            }
            else if (importedBlock.Name != sourceBlock.Name && !blocks.Has(sourceBlock.Name)) importedBlock.Name = sourceBlock.Name;
        }
        sourceTransaction.Commit();
    }
    private static double UnitFactor(string source, UnitsValue target) => CadTransferUnits.Ratio(source, target.ToString());
    /// <summary>
    /// Joins the database fingerprint and the document name, so two drawings with the same name
    /// still get different keys.
    /// </summary>
    private static string DocumentKey(Document document) => document.Database.FingerprintGuid + "|" + document.Name;
    /// <summary>
    /// True only when the foreground window belongs to this process; a zero return from
    /// GetWindowThreadProcessId counts as not in the foreground.
    /// </summary>
    private static bool IsForeground() { nint window = GetForegroundWindow(); return window != nint.Zero && GetWindowThreadProcessId(window, out uint processId) != 0 && processId == Pid; }
}
