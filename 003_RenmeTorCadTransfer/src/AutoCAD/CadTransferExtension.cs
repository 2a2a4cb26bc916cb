/*
 * Links this ZWCAD session to Rhino through a transfer protocol with two directions. The send
 * command copies the selection into a staging drawing, sets its units, explodes non-standard
 * entities, saves it and publishes it. An Idle handler polls about twice a second. On each poll it
 * writes a heartbeat, prints new Rhino receipts, runs an hourly cleanup and, when no command is
 * running, claims and imports one pending batch. Imports are merged into model space and scaled to
 * the drawing's units. Clashing layer and block names are then resolved, and a per-drawing
 * dictionary records each transfer id so a batch is never imported twice into the same drawing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using ZwSoft.ZwCAD.DatabaseServices;
using ZwSoft.ZwCAD.EditorInput;
using ZwSoft.ZwCAD.Geometry;
using ZwSoft.ZwCAD.Runtime;
using ZwSoft.ZwCAD.Colors;
using CadApplication = ZwSoft.ZwCAD.ApplicationServices.Core.Application;
using CadDocument = ZwSoft.ZwCAD.ApplicationServices.Document;

namespace RenmeTor.CadTransfer.AutoCAD
{
    public sealed partial class CadTransferExtension : IExtensionApplication
    {
        /// <summary>
        /// Host name passed to the protocol for heartbeats, receipts, cleanup of this side and
        /// outgoing batches.
        /// </summary>
        private const string HostApp = "zwcad";
        /// <summary>
        /// Source tag matched by TryClaim, so only batches sent from the Rhino side are picked up
        /// here.
        /// </summary>
        private const string IncomingSource = "rhino-zwcad";
        /// <summary>
        /// Random per-load id that identifies this receiver in heartbeats, claims and Finish calls;
        /// it changes on every start.
        /// </summary>
        private static readonly string Instance = Guid.NewGuid().ToString("N");
        private static readonly int Pid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Time this process last owned the foreground window, sent as ActiveUtc in each heartbeat;
        /// it starts at the protocol's inactive marker until the first poll that sees the window in
        /// front.
        /// </summary>
        private static DateTime lastActiveUtc = CadTransferProtocol.InactiveUtc;
        /// <summary>
        /// Both default to DateTime.MinValue, so the first Idle poll runs at once and also triggers
        /// the first cleanup.
        /// </summary>
        private static DateTime nextPollUtc, nextCleanupUtc;
        /// <summary>
        /// Re-entry guard for OnIdle, set for the whole body of one poll.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Receipt ids already shown or already present at load; HashSet.Add returning true is what
        /// marks a receipt as new.
        /// </summary>
        private static readonly HashSet<string> ReportedReceipts = new HashSet<string>();
        /// <summary>
        /// DXF class names left as they are when preparing a send; any entity whose class is not
        /// listed, ignoring case, is exploded by ConvertCustomEntities.
        /// </summary>
        private static readonly HashSet<string> StandardDxfEntities = new HashSet<string>(new[]
        {
            "3DSOLID", "ARC", "ATTDEF", "ATTRIB", "BODY", "CIRCLE", "DIMENSION",
            "ELLIPSE", "HATCH", "HELIX", "IMAGE", "INSERT", "LEADER", "LIGHT", "LINE",
            "LWPOLYLINE", "MESH", "MLINE", "MLEADER", "MTEXT", "OLE2FRAME", "POINT",
            "POLYLINE", "RAY", "REGION", "SECTION", "SHAPE", "SOLID", "SPLINE", "SURFACE",
            "TABLE", "TEXT", "TOLERANCE", "TRACE", "VERTEX", "WIPEOUT", "XLINE",
            "PDFUNDERLAY", "DGNUNDERLAY", "DWFUNDERLAY"
        }, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Used with GetWindowThreadProcessId to tell whether the front window belongs to this
        /// process.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        /// <summary>
        /// Seeds ReportedReceipts with every receipt already on disk so old results are not printed
        /// again after start-up. If reading fails with an IO or access error, the set stays empty
        /// and those receipts will be printed on a later poll.
        /// </summary>
        public void Initialize()
        {
            try
            {
                foreach (var receipt in CadTransferProtocol.GetReceipts(HostApp))
                    ReportedReceipts.Add(receipt.Item1);
            }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
            CadApplication.Idle += OnIdle;
        }

        /// <summary>
        /// Stops polling and withdraws this instance's heartbeat so the other side no longer treats
        /// it as a live receiver.
        /// </summary>
        public void Terminate()
        {
            CadApplication.Idle -= OnIdle;
            CadTransferProtocol.RemoveHeartbeat(HostApp, Instance);
        }

        /// <summary>
        /// UsePickSet lets the command take the objects already selected before it was started.
        /// </summary>
        [CommandMethod("rsSendToRhino", CommandFlags.UsePickSet)]
        public void SendToRhino()
        {
            var document = CadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            var editor = document.Editor;
            // Uses the pre-selection first and prompts only when it is missing or empty;
            // cancelling or selecting nothing ends the command silently.
            var selection = editor.SelectImplied();
            if (selection.Status != PromptStatus.OK || selection.Value.Count == 0)
                selection = editor.GetSelection();
            if (selection.Status != PromptStatus.OK || selection.Value.Count == 0) return;
            var unit = document.Database.Insunits;
            var inherited = false;
            // With undefined INSUNITS, the unit is borrowed from other open drawings. A value
            // counts only if MetresPerUnit accepts it, and it is used only when exactly one
            // distinct value remains. Example: two other drawings both in millimetres give one
            // value, so millimetres is inherited. One in millimetres and one in metres give two
            // values, so the user is prompted.
            if (unit == UnitsValue.Undefined)
            {
                var inheritedUnits = new HashSet<UnitsValue>();
                foreach (CadDocument other in CadApplication.DocumentManager)
                {
                    if (other == document || other.Database.Insunits == UnitsValue.Undefined)
                        continue;
                    try
                    {
                        CadTransferUnits.MetresPerUnit(other.Database.Insunits.ToString());
                        inheritedUnits.Add(other.Database.Insunits);
                    }
                    catch (InvalidOperationException) { }
                }
                if (inheritedUnits.Count == 1)
                {
                    unit = inheritedUnits.First();
                    inherited = true;
                }
                else
                {
                    // Zero and negative codes are refused by the prompt; any positive integer is
                    // cast straight to UnitsValue and checked at the next step.
                    var prompt = new PromptIntegerOptions("\n图纸 INSUNITS 未定义，且无法从其他打开的图纸确定单位。请输入源单位代码（4=毫米，5=厘米，6=米，1=英寸，2=英尺）：") { AllowNegative = false, AllowZero = false };
                    var result = editor.GetInteger(prompt);
                    if (result.Status != PromptStatus.OK) return;
                    unit = (UnitsValue)result.Value;
                }
            }
            // MetresPerUnit throws InvalidOperationException for a unit it cannot convert, so the
            // send stops here before any staging folder is created.
            try { CadTransferUnits.MetresPerUnit(unit.ToString()); }
            catch (InvalidOperationException error) { editor.WriteMessage("\n" + error.Message + "\n"); return; }
            // Writes the chosen unit back to the drawing, so later sends from it neither prompt
            // nor inherit. A failure to set it aborts the send.
            if (document.Database.Insunits == UnitsValue.Undefined)
            {
                try { document.Database.Insunits = unit; }
                catch (System.Exception error)
                {
                    editor.WriteMessage("\n无法设置当前图纸 INSUNITS：" + error.Message + "\n"); return;
                }
                editor.WriteMessage(inherited
                    ? string.Format("\n当前图纸 INSUNITS 未定义，已从其他打开的图纸自动设置为 {0}。请确认两张图纸使用相同单位。\n", unit)
                    : string.Format("\n当前图纸 INSUNITS 已设置为 {0}；下次发送无需重复输入。\n", unit));
            }
            var ids = new ObjectIdCollection(selection.Value.GetObjectIds());
            // Begin returns the batch directory and supplies the transfer id and the path where
            // the staging DWG must be written.
            string transferId, stagingPath, directory = CadTransferProtocol.Begin(HostApp, out transferId, out stagingPath);
            CadTransferManifest manifest;
            try
            {
                // Wblock copies only the selected objects into a new database, so conversion and
                // unit changes never touch the open drawing.
                using (var stagingDb = document.Database.Wblock(ids, Point3d.Origin))
                {
                    // The staging copy carries the resolved unit even when the source drawing's
                    // INSUNITS was inherited or typed in.
                    stagingDb.Insunits = unit;
                    int converted = ConvertCustomEntities(stagingDb);
                    if (converted > 0)
                    {
                        editor.WriteMessage(string.Format("\n已将 {0} 个天正/自定义实体在传输副本中分解为标准 CAD 几何，原图未修改。\n", converted));
                    }
                    // The using block must end, disposing the staging database, before Publish
                    // announces the file to the receiver.
                    stagingDb.SaveAs(stagingPath, DwgVersion.AC1024);
                }
                // Publish runs only after a successful save; the manifest carries the unit name
                // and the selected object count, which the receiver compares with what it
                // imported.
                manifest = CadTransferProtocol.Publish(directory, transferId, HostApp, stagingPath, unit.ToString(), ids.Count);
                editor.WriteMessage(string.Format("\n已发送 {0} 个对象到 Rhino。传输编号：{1}", ids.Count, transferId)
                    + (string.IsNullOrEmpty(manifest.TargetInstance) ? "；等待 Rhino 接收。\n" : "；等待目标 Rhino 文档接收。\n"));
            }
            catch (System.Exception error)
            {
                // Any failure removes the whole batch directory so no half-written batch is left
                // behind; errors while deleting are ignored.
                try { System.IO.Directory.Delete(directory, true); } catch { }
                editor.WriteMessage("\n发送到 Rhino 失败：" + error.Message + "\n");
            }
        }

        /// <summary>
        /// Explodes every entity whose DXF class is not standard, in all block records except
        /// external references, and returns how many were replaced. A pass runs in its own
        /// transaction, and pieces that are themselves custom are handled in the next pass. It
        /// returns after the first pass that converts nothing. It throws if the fourth pass still
        /// converted something, and it throws if an explosion fails or yields no usable entities.
        /// </summary>
        private static int ConvertCustomEntities(Database database)
        {
            int converted = 0;
            for (int pass = 0; pass < 4; pass++)
            {
                int convertedThisPass = 0;
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId btrId in (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead))
                    {
                        var btr = (BlockTableRecord)transaction.GetObject(btrId, OpenMode.ForRead);
                        if (btr.IsFromExternalReference)
                            continue;
                        // Snapshot of the ids, because exploded pieces are appended to this same
                        // record while it is being walked.
                        foreach (ObjectId entityId in btr.Cast<ObjectId>().ToArray())
                        {
                            var entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                            // Entities erased earlier in this transaction are still listed in the
                            // record and must be skipped.
                            if (entity == null || entity.IsErased) continue;
                            string dxf = entityId.ObjectClass.DxfName;
                            if (StandardDxfEntities.Contains(dxf)) continue;

                            var exploded = new DBObjectCollection();
                            try { entity.Explode(exploded); }
                            catch (System.Exception error)
                            {
                                throw new InvalidOperationException(CustomEntityConversionMessage(dxf) + " 原因：" + error.Message, error);
                            }
                            // An empty result or a non-entity piece would drop geometry, so the
                            // whole send is refused rather than sending an incomplete copy.
                            if (exploded.Count == 0 || exploded.Cast<DBObject>().Any(piece => !(piece is Entity)))
                                throw new InvalidOperationException(CustomEntityConversionMessage(dxf));

                            // The record is opened for read in the outer loop and upgraded once,
                            // on the first conversion in it.
                            if (!btr.IsWriteEnabled) btr.UpgradeOpen();
                            foreach (Entity created in exploded)
                            {
                                btr.AppendEntity(created);
                                transaction.AddNewlyCreatedDBObject(created, true);
                            }
                            // Only the original is erased after its pieces are added; an exception
                            // before Commit leaves the transaction to abort on dispose.
                            entity.UpgradeOpen();
                            entity.Erase();
                            convertedThisPass++;
                        }
                    }
                    transaction.Commit();
                }
                converted += convertedThisPass;
                if (convertedThisPass == 0) return converted;
            }
            // Reached only when all four passes converted something.
            throw new InvalidOperationException(CustomEntityConversionMessage("分解层级过深"));
        }

        private static string CustomEntityConversionMessage(string dxfName)
        {
            return "天正/自定义对象无法在传输副本中转换为标准 CAD 几何（" + dxfName
                + "），本次未发送，以免 Rhino 收到空图。请在天正使用「图形导出」或「局部导出」保存为 T3 DWG，打开导出的文件后重新执行 rsSendToRhino；原图无需修改。";
        }

        /// <summary>
        /// Manual form of the Idle import; passes manual=true to the claim and tells the user when
        /// nothing was waiting.
        /// </summary>
        [CommandMethod("rsCadReceivePending")]
        public void ReceivePending()
        {
            var document = CadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            if (!ProcessNext(document, true))
                document.Editor.WriteMessage("\n没有待接收的 Rhino 批次。\n");
        }

        /// <summary>
        /// Throttled to one pass per 500 ms and guarded by busy. It records foreground activity,
        /// refreshes the heartbeat, prints only receipts not seen before, and runs cleanup at most
        /// once an hour. Any exception is written to the command line rather than escaping the Idle
        /// event.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            if (busy || DateTime.UtcNow < nextPollUtc) return;
            nextPollUtc = DateTime.UtcNow.AddMilliseconds(500);
            var document = CadApplication.DocumentManager.MdiActiveDocument;
            if (document == null) return;
            busy = true;
            try
            {
                if (IsForeground()) lastActiveUtc = DateTime.UtcNow;
                string documentKey = DocumentKey(document);
                CadTransferProtocol.Heartbeat(HostApp, new CadReceiverHeartbeat
                {
                    Instance = Instance,
                    Document = documentKey,
                    ProcessId = Pid,
                    SeenUtc = DateTime.UtcNow,
                    ActiveUtc = lastActiveUtc
                });
                foreach (var receipt in CadTransferProtocol.GetReceipts(HostApp))
                    if (ReportedReceipts.Add(receipt.Item1))
                        document.Editor.WriteMessage("\nRhino 传输 " + receipt.Item1 + "：" + (receipt.Item2 ? "成功，" : "失败，") + receipt.Item3 + "\n");
                if (DateTime.UtcNow >= nextCleanupUtc)
                {
                    nextCleanupUtc = DateTime.UtcNow.AddHours(1);
                    CadTransferProtocol.CleanupExpired();
                }
                // Automatic imports wait until no command is active, so they never interleave with
                // the user's work; heartbeats and receipts still update meanwhile.
                if (!string.IsNullOrEmpty(document.CommandInProgress)) return;
                ProcessNext(document, false);
            }
            catch (System.Exception error) { document.Editor.WriteMessage("\nCAD 自动接收异常：" + error.Message + "\n"); }
            finally { busy = false; }
        }

        /// <summary>
        /// Returns false only when nothing could be claimed. Once a batch is claimed it always
        /// returns true and always reports to Finish, with success or the exception message, so a
        /// claim is never left without an outcome.
        /// </summary>
        private static bool ProcessNext(CadDocument document, bool manual)
        {
            string token; CadTransferManifest manifest;
            if (!CadTransferProtocol.TryClaim(Instance, IncomingSource, DocumentKey(document), out token, out manifest, manual))
                return false;
            try
            {
                if (manifest == null) throw new InvalidOperationException("传输清单为空。");
                // Validate yields the path of the DWG to import from the claim token and manifest.
                string path = CadTransferProtocol.Validate(token, manifest);
                int inserted = Import(document, path, manifest.SourceUnit, manifest.Id);
                // -1 from Import means the drawing already holds this transfer id. Otherwise a
                // count that differs from the manifest is flagged; for example, ObjectCount 10 and
                // 12 inserted adds a note about the change in number.
                string detail = inserted < 0 ? "该批次已在当前图纸接收，未重复导入。"
                    : string.Format("已接收 {0} 个对象。", inserted) + (inserted == manifest.ObjectCount ? "" :
                        string.Format(" 源对象数为 {0}，数量变化，请检查转换结果。", manifest.ObjectCount));
                CadTransferProtocol.Finish(token, Instance, detail, true);
                document.Editor.WriteMessage("\n已从 Rhino 接收。传输编号：" + manifest.Id + "。" + detail + "\n");
            }
            catch (System.Exception error)
            {
                CadTransferProtocol.Finish(token, Instance, error.Message, false);
                document.Editor.WriteMessage("\n从 Rhino 接收失败：" + error.Message + "\n");
            }
            return true;
        }

        /// <summary>
        /// Reads the batch DWG into a side database and clones its model-space objects into the
        /// active drawing's model space. Layers and blocks are then fixed, and each top-level
        /// entity is scaled by the unit ratio. The transfer is recorded and the new objects are
        /// selected. It returns the number inserted, or -1 if this transfer id was already recorded
        /// in the drawing.
        /// </summary>
        private static int Import(CadDocument document, string path, string sourceUnit, string transferId)
        {
            // A factor of exactly 1 skips scaling below; CadTransferUnits.Ratio decides the ratio
            // from the two unit names.
            double factor = UnitFactor(sourceUnit, document.Database.Insunits);
            using (var source = new Database(false, true))
            {
                // CloseInput(true) loads the whole file into memory and releases it, so the batch
                // file is not held open while the drawing is edited.
                source.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
                source.CloseInput(true);
                var sourceIds = new ObjectIdCollection();
                using (var transaction = source.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)transaction.GetObject(source.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in (BlockTableRecord)transaction.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForRead)) sourceIds.Add(id);
                    transaction.Commit();
                }
                // An empty model space is an error, so Finish reports failure instead of a silent
                // zero-object success.
                if (sourceIds.Count == 0) throw new InvalidOperationException("DWG 中没有模型空间对象。");
                using (document.LockDocument())
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // The duplicate check shares the import transaction, so the check, the clone
                    // and the marker commit together or not at all.
                    if (HasTransferRecord(document.Database, transaction, transferId)) return -1;
                    ObjectId owner = ((BlockTable)transaction.GetObject(document.Database.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace];
                    var mapping = new IdMapping();
                    // MangleName keeps the target's existing layers and blocks and gives clashing
                    // clones altered names; ResolveLayers and ResolveBlocks then decide the final
                    // names.
                    source.WblockCloneObjects(sourceIds, owner, mapping, DuplicateRecordCloning.MangleName, false);
                    ResolveLayers(source, document.Database, mapping, transaction);
                    ResolveBlocks(source, document.Database, mapping, transaction);
                    var inserted = new List<ObjectId>();
                    foreach (IdPair pair in mapping)
                    {
                        // Only entities cloned directly into this drawing's model space are scaled
                        // and counted; entities inside cloned block definitions are skipped here
                        // and change size through their inserts.
                        if (!pair.IsCloned || !pair.Key.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity)))) continue;
                        if (pair.Value.Database != document.Database) continue;
                        var clone = transaction.GetObject(pair.Value, OpenMode.ForWrite, false) as Entity;
                        if (clone == null || clone.OwnerId != owner) continue;
                        if (factor != 1)
                        {
                            // Scaling about the origin keeps positions consistent with the
                            // origin-based Wblock used when sending.
                            clone.TransformBy(Matrix3d.Scaling(factor, Point3d.Origin));
                            var dimension = clone as Dimension;
                            // Dimscale is multiplied as well so dimension text and arrows keep
                            // their relative size; a factor of 1000 turns Dimscale 1 into 1000.
                            if (dimension != null) dimension.Dimscale *= factor;
                        }
                        inserted.Add(pair.Value);
                    }
                    if (inserted.Count == 0) throw new InvalidOperationException("DWG 导入未生成模型空间对象。");
                    // The marker is written only after at least one entity was inserted, so a
                    // failed import can be retried.
                    MarkTransferRecord(document.Database, transaction, transferId);
                    transaction.Commit();
                    // Selecting the new objects after Commit lets the user act on the received
                    // batch at once.
                    document.Editor.SetImpliedSelection(inserted.ToArray());
                    document.Editor.Regen();
                    return inserted.Count;
                }
            }
        }

        /// <summary>
        /// Looks for the id as a key in the named-object dictionary entry written by
        /// MarkTransferRecord; a drawing without that entry has received nothing.
        /// </summary>
        private static bool HasTransferRecord(Database database, Transaction transaction, string id)
        {
            var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            if (!namedObjects.Contains("RenmeTorCadTransfer")) return false;
            var records = (DBDictionary)transaction.GetObject(namedObjects.GetAt("RenmeTorCadTransfer"), OpenMode.ForRead);
            return records.Contains(id);
        }

        /// <summary>
        /// Creates the dictionary entry on first use and stores one Xrecord per transfer id holding
        /// the UTC receive time in round-trip format; SetAt replaces any entry with the same id.
        /// </summary>
        private static void MarkTransferRecord(Database database, Transaction transaction, string id)
        {
            var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
            DBDictionary records;
            if (namedObjects.Contains("RenmeTorCadTransfer"))
                records = (DBDictionary)transaction.GetObject(namedObjects.GetAt("RenmeTorCadTransfer"), OpenMode.ForWrite);
            else
            {
                namedObjects.UpgradeOpen();
                records = new DBDictionary();
                namedObjects.SetAt("RenmeTorCadTransfer", records);
                transaction.AddNewlyCreatedDBObject(records, true);
            }
            var marker = new Xrecord
            {
                Data = new ResultBuffer(new TypedValue((int)DxfCode.Text,
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)))
            };
            records.SetAt(id, marker);
            transaction.AddNewlyCreatedDBObject(marker, true);
        }

        /// <summary>
        /// Decides the final name of each cloned layer. When the target already has a layer with
        /// the source name, that layer is reused if SameLayerSettings accepts it. Otherwise the
        /// clone is renamed with a _Rhino suffix, then _Rhino_2, _Rhino_3 and so on until free.
        /// Example: Walls with other settings becomes Walls_Rhino, or Walls_Rhino_2 if that name is
        /// taken. A clone whose name was changed is given its source name back when that name is
        /// free.
        /// </summary>
        private static void ResolveLayers(Database source, Database target, IdMapping mapping,
            Transaction destinationTransaction)
        {
            using (var sourceTransaction = source.TransactionManager.StartTransaction())
            {
                var targetLayers = (LayerTable)destinationTransaction.GetObject(target.LayerTableId, OpenMode.ForRead);
                var renamedLayers = new Dictionary<ObjectId, ObjectId>();
                var replacementLayers = new List<ObjectId>();
                var layerClass = RXObject.GetClass(typeof(LayerTableRecord));
                var entityClass = RXObject.GetClass(typeof(Entity));
                foreach (IdPair pair in mapping)
                {
                    if (!pair.IsCloned || !pair.Key.ObjectClass.IsDerivedFrom(layerClass)) continue;
                    var sourceLayer = sourceTransaction.GetObject(pair.Key, OpenMode.ForRead) as LayerTableRecord;
                    var clonedLayer = destinationTransaction.GetObject(pair.Value, OpenMode.ForWrite) as LayerTableRecord;
                    if (sourceLayer == null || clonedLayer == null) continue;
                    // The id comparison leaves alone the case where the layer found by that name
                    // is the clone itself.
                    if (targetLayers.Has(sourceLayer.Name) && targetLayers[sourceLayer.Name] != clonedLayer.ObjectId)
                    {
                        var existing = (LayerTableRecord)destinationTransaction.GetObject(targetLayers[sourceLayer.Name], OpenMode.ForRead);
                        if (SameLayerSettings(sourceLayer, existing, sourceTransaction, destinationTransaction))
                        {
                            // Maps the source layer id to the existing target layer, and marks the
                            // redundant clone for removal after its entities are moved.
                            renamedLayers[pair.Key] = existing.ObjectId;
                            replacementLayers.Add(clonedLayer.ObjectId);
                            continue;
                        }
                        string baseName = sourceLayer.Name + "_Rhino", candidate = baseName;
                        for (int serial = 2; targetLayers.Has(candidate); serial++)
                            candidate = baseName + "_" + serial;
                        clonedLayer.Name = candidate;
                    }
                    else if (clonedLayer.Name != sourceLayer.Name && !targetLayers.Has(sourceLayer.Name))
                    {
                        clonedLayer.Name = sourceLayer.Name;
                    }
                }
                // Entities are moved by looking up their source layer id; the source transaction
                // is used because the clones already point at the cloned layers.
                if (renamedLayers.Count > 0)
                {
                    foreach (IdPair pair in mapping)
                    {
                        if (!pair.IsCloned || !pair.Key.ObjectClass.IsDerivedFrom(entityClass)) continue;
                        var sourceEntity = sourceTransaction.GetObject(pair.Key, OpenMode.ForRead) as Entity;
                        ObjectId replacementLayer;
                        if (sourceEntity == null || !renamedLayers.TryGetValue(sourceEntity.LayerId, out replacementLayer))
                            continue;
                        var clonedEntity = destinationTransaction.GetObject(pair.Value, OpenMode.ForWrite, false) as Entity;
                        if (clonedEntity != null) clonedEntity.LayerId = replacementLayer;
                    }
                    // Each redundant clone is erased only after its entities are moved; if Erase
                    // throws, the layer is left in place.
                    foreach (ObjectId layer in replacementLayers)
                    {
                        try { (destinationTransaction.GetObject(layer, OpenMode.ForWrite) as LayerTableRecord)?.Erase(); }
                        catch { }
                    }
                }
                sourceTransaction.Commit();
            }
        }

        /// <summary>
        /// Equal only when both values are of the same kind; alpha values must also match. ByLayer
        /// against an explicit alpha gives false.
        /// </summary>
        private static bool SameTransparency(Transparency source, Transparency target)
        {
            if (source.IsByAlpha && target.IsByAlpha) return source.Alpha == target.Alpha;
            if (source.IsByLayer && target.IsByLayer) return true;
            if (source.IsByBlock && target.IsByBlock) return true;
            return false;
        }

        /// <summary>
        /// Same renaming rule as layers, but a clashing block is always renamed, never merged, so
        /// existing definitions in the target are kept as they are.
        /// </summary>
        private static void ResolveBlocks(Database source, Database target, IdMapping mapping,
            Transaction destinationTransaction)
        {
            using (var sourceTransaction = source.TransactionManager.StartTransaction())
            {
                var targetBlocks = (BlockTable)destinationTransaction.GetObject(target.BlockTableId, OpenMode.ForRead);
                var blockClass = RXObject.GetClass(typeof(BlockTableRecord));
                foreach (IdPair pair in mapping)
                {
                    if (!pair.IsCloned || !pair.Key.ObjectClass.IsDerivedFrom(blockClass)) continue;
                    var sourceBlock = sourceTransaction.GetObject(pair.Key, OpenMode.ForRead)
                        as BlockTableRecord;
                    var clonedBlock = destinationTransaction.GetObject(pair.Value, OpenMode.ForWrite)
                        as BlockTableRecord;
                    if (sourceBlock == null || clonedBlock == null) continue;
                    // Names starting with * are skipped and never renamed.
                    if (sourceBlock.Name.StartsWith("*", StringComparison.Ordinal)) continue;
                    if (targetBlocks.Has(sourceBlock.Name) && targetBlocks[sourceBlock.Name] != clonedBlock.ObjectId)
                    {
                        string baseName = sourceBlock.Name + "_Rhino", candidate = baseName;
                        for (int serial = 2; targetBlocks.Has(candidate); serial++)
                            candidate = baseName + "_" + serial;
                        clonedBlock.Name = candidate;
                    }
                    else if (clonedBlock.Name != sourceBlock.Name && !targetBlocks.Has(sourceBlock.Name))
                        clonedBlock.Name = sourceBlock.Name;
                }
                sourceTransaction.Commit();
            }
        }

        private static double UnitFactor(string source, UnitsValue target)
        {
            return CadTransferUnits.Ratio(source, target.ToString());
        }

        /// <summary>
        /// Combines the database fingerprint with the document name, so the claim is tied to a
        /// particular open drawing, not just a file name.
        /// </summary>
        private static string DocumentKey(CadDocument document)
        {
            return document.Database.FingerprintGuid + "|" + document.Name;
        }

        /// <summary>
        /// True only when the foreground window belongs to this process; no foreground window
        /// counts as inactive.
        /// </summary>
        private static bool IsForeground()
        {
            IntPtr window = GetForegroundWindow();
            if (window == IntPtr.Zero) return false;
            uint processId;
            GetWindowThreadProcessId(window, out processId);
            return processId == Pid;
        }
    }
}
