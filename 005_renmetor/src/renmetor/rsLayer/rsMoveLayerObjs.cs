/*
 * Moves objects from a set of source layers onto one chosen layer, reaching both model-space
 * objects and the objects stored inside block definitions. RunCommand finds the source layers by
 * walking the picked objects with CollectLayers, which descends into each block instance's
 * definition once per definition. It then asks for the target layer. Next it passes over every
 * editable block definition and every normal, locked or hidden model object. For each object on a
 * source layer but not already on the target, it calls BakeMaterialToUser first and only then
 * reassigns the layer, because the baking step reads the object's current layer to find the
 * material it was inheriting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.UI;

namespace RenmeTor.rsLayer
{
    public class rsMoveLayerObjs : Command
    {
        public rsMoveLayerObjs()
        {
            // Stores the command object in the static Instance so other code can reach it; a later
            // construction replaces it.
            Instance = this;
        }

        public static rsMoveLayerObjs Instance { get; private set; }

        public override string EnglishName => "rsMoveLayerObjs";
        protected override void OnHelp()
        {
            string url = "https://www.terrain-tools.example/";
            OpenUrl(url);
        }
        /// <summary>
        /// Opens the help address through the shell so the system's default handler picks the
        /// program; any exception is caught and its message printed to the command line instead of
        /// ending the command.
        /// </summary>
        private void OpenUrl(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + e.Message);
            }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string msgPick, msgLayer, msgStart, msgDone, msgNoLayers, msgDetected;
            // LanguageIdentifier is used as a culture identifier; only a two-letter code of "zh"
            // selects the Chinese strings, and every other language falls back to English.
            CultureInfo Language = new CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier);
            if (Language.TwoLetterISOLanguageName == "zh")
            {
                msgPick = "选择参考物体 (将自动识别物体及内部图块涉及的所有源图层)";
                msgLayer = "第二步：选择目标图层 (所有涉及对象的归宿)";
                msgStart = "正在搜索并移动所有涉及图层内的图块及物体...";
                // {0} receives the count of block definitions that had at least one child moved,
                // {1} the count of moved model-space objects.
                msgDone = "完成。已处理 {0} 个图块定义中的物体，{1} 个模型空间物体。";
                msgNoLayers = "未检测到有效图层。";
                msgDetected = "已识别出 {0} 个源图层。";
            }
            else
            {
                msgPick = "Select reference objects (Detects all layers from objects and blocks)";
                msgLayer = "Step 2: Select Target Layer (Destination)";
                msgStart = "Processing objects in detected layers...";
                msgDone = "Done. Processed objects in {0} block definitions and {1} model space objects.";
                msgNoLayers = "No valid layers detected.";
                msgDetected = "{0} source layers identified.";
            }
            // 1. 选择物体 (支持 Point 这种无材质对象，包括块参考 Block References)
            if (RhinoGet.GetMultipleObjects(msgPick, false, ObjectType.AnyObject, out ObjRef[] objRefs) != Result.Success || objRefs == null || objRefs.Length == 0)
                return Result.Cancel;

            // 2. 递归遍历块定义，获取所有可能的源图层
            HashSet<int> sourceLayers = new HashSet<int>();
            // Ids of block definitions already walked, so a definition placed many times, or
            // reached again through nested blocks, is scanned only once.
            HashSet<Guid> visitedDefs = new HashSet<Guid>();

            foreach (var objRef in objRefs)
            {
                var rhObj = objRef.Object();
                if (rhObj == null) continue;

                // Each picked object contributes its own layer, and a block instance also
                // contributes the layers of everything inside its definition, recursively.
                CollectLayers(rhObj, sourceLayers, visitedDefs);
            }

            // 排除根级图层 (-1 代表 Root Layer/True Parent)，因为我们不应该强制移动根级物体
            sourceLayers.Remove(-1);

            if (sourceLayers.Count == 0)
            {
                RhinoApp.WriteLine(msgNoLayers);
                return Result.Cancel;
            }

            RhinoApp.WriteLine(string.Format(msgDetected, sourceLayers.Count));

            // 3. 选择目标图层
            doc.Objects.UnselectAll();
            int pickedIndex = doc.Layers.CurrentLayerIndex;
            bool setCurrent = false;
            // A false return means the dialog was dismissed, so nothing in the document has been
            // changed yet when the command cancels here.
            if (!Dialogs.ShowSelectLayerDialog(ref pickedIndex, msgLayer, true, true, ref setCurrent))
                return Result.Cancel;

            RhinoApp.WriteLine(msgStart);

            // 4. 执行移动
            // A. 处理块定义 (Block Definitions)
            var idefs = doc.InstanceDefinitions;
            int modifiedDefinitions = 0;

            // Every non-deleted, non-linked definition in the document is scanned, not only those
            // reached from the picked objects, so children on a source layer are moved in blocks
            // the user never picked as well.
            foreach (var idef in idefs)
            {
                if (idef.IsDeleted || idef.IsReference) continue;

                // 获取块定义中的所有原始物体
                var childObjs = idef.GetObjects();
                bool defModified = false;

                foreach (var child in childObjs)
                {
                    // Children already on the target layer are left alone, so a source layer equal
                    // to the target moves nothing there and does not mark the definition as
                    // modified.
                    if (sourceLayers.Contains(child.Attributes.LayerIndex) && child.Attributes.LayerIndex != pickedIndex)
                    {
                        // 烘焙材质 (确保移动图层后材质不变)
                        BakeMaterialToUser(doc, child);

                        child.Attributes.LayerIndex = pickedIndex;
                        child.CommitChanges();
                        defModified = true;
                    }
                }
                // A definition counts once here no matter how many of its children moved.
                if (defModified) modifiedDefinitions++;
            }

            // B. 处理模型空间直接包含的物体
            var rhinoObjEnumSettings = new ObjectEnumeratorSettings();
            // Locked and hidden objects are included so they are moved too, and deleted ones are
            // excluded; this lists top-level document objects, while block children were handled
            // in the loop above.
            rhinoObjEnumSettings.NormalObjects = true;
            rhinoObjEnumSettings.LockedObjects = true;
            rhinoObjEnumSettings.HiddenObjects = true;
            rhinoObjEnumSettings.DeletedObjects = false;
            var worldObjs = doc.Objects.GetObjectList(rhinoObjEnumSettings);

            int worldObjCount = 0;
            foreach (var obj in worldObjs)
            {
                if (sourceLayers.Contains(obj.Attributes.LayerIndex) && obj.Attributes.LayerIndex != pickedIndex)
                {
                    // 烘焙材质
                    BakeMaterialToUser(doc, obj);

                    obj.Attributes.LayerIndex = pickedIndex;
                    obj.CommitChanges();
                    // Counts objects, not definitions, so a block instance whose own layer is a
                    // source layer adds one here even though its definition's children were
                    // counted separately above.
                    worldObjCount++;
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine(string.Format(msgDone, modifiedDefinitions, worldObjCount));
            return Result.Success;
        }

        // 递归收集函数
        private void CollectLayers(RhinoObject obj, HashSet<int> layers, HashSet<Guid> visitedDefs)
        {
            // Null children are skipped quietly; layer -1 may be added here and is removed by the
            // caller.
            if (obj == null) return;

            // 记录物体当前所在的图层 (这是最关键的源图层数据)
            layers.Add(obj.Attributes.LayerIndex);
            if (obj is InstanceObject instanceObj)
            {
                var idef = instanceObj.InstanceDefinition;
                if (idef != null && !visitedDefs.Contains(idef.Id))
                {
                    visitedDefs.Add(idef.Id);
                    foreach (var child in idef.GetObjects())
                    {
                        CollectLayers(child, layers, visitedDefs);
                    }
                }
            }
        }

        /// <summary>
        /// Turns an inherited layer material into an explicit per-object one. It returns false and
        /// changes nothing when the object does not take its material from its layer or when the
        /// layer index is out of range. Otherwise it copies the layer's render material, else its
        /// material index, else sets index -1, and in each of these three cases switches the source
        /// to the object and returns true.
        /// </summary>
        private bool BakeMaterialToUser(RhinoDoc doc, RhinoObject obj)
        {
            if (obj.Attributes.MaterialSource != ObjectMaterialSource.MaterialFromLayer)
                return false; // 如果物体本身已有特定材质，通常保持不变

            int oldLayer = obj.Attributes.LayerIndex;
            // 防御性检查：确保图层索引有效
            if (oldLayer < 0 || oldLayer >= doc.Layers.Count)
                return false;

            var oldLayerRef = doc.Layers[oldLayer];

            // 优先获取图层的渲染材质
            if (oldLayerRef.RenderMaterial != null)
            {
                // A render material takes priority over a material index; the index is not set in
                // this branch.
                obj.RenderMaterial = oldLayerRef.RenderMaterial;
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                return true;
            }
            // 备选：如果层级设置的是索引
            else if (oldLayerRef.RenderMaterialIndex >= 0)
            {
                obj.Attributes.MaterialIndex = oldLayerRef.RenderMaterialIndex;
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                return true;
            }
            else // 图层无材质 (默认灰白)，则物体设为无材质
            {
                // Index -1 leaves the object with no assigned material but still marks the source
                // as the object, so it stops following the layer's material.
                obj.Attributes.MaterialIndex = -1;
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                return true;
            }
        }
    }
}
