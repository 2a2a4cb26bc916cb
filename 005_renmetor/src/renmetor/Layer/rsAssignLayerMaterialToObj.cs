/*
 * Looks at the selected objects and, through nested block definitions, finds every layer they
 * touch. Objects on those layers that take their material from the layer are switched to hold the
 * layer's render material index themselves. ExtractLayers walks the selection and fills two shared
 * sets. RunCommand first rewrites loose model-space objects on the collected layers. It then
 * rebuilds every block definition that holds a member on one of those layers.
 */
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Diagnostics;

namespace RenmeTor.Layer
{
    /// <summary>
    /// 指定图层材质给物体和图块
    /// </summary>
    public class rsAssignLayerMaterialToObj : Command
    {
        /// <summary>
        /// Rhino reports its UI language as a numeric culture identifier, and CultureInfo turns it
        /// into a two-letter code, so every Chinese variant counts as Chinese.
        /// </summary>
        private bool IsChinese =>
            new CultureInfo(AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";

        protected override void OnHelp()
        {
            string url = "https://help.example/detail/74";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute passes the URL to the system's default handler. A failure is only
            // printed and never stops the command.
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.Exception ex) { RhinoApp.WriteLine(IsChinese ? "无法打开帮助文档: " + ex.Message : "Failed to open help document: " + ex.Message); }
        }

        /// <summary>
        /// Each construction overwrites the static Instance, so it points at the most recently
        /// created command object.
        /// </summary>
        public rsAssignLayerMaterialToObj() => Instance = this;
        public static rsAssignLayerMaterialToObj Instance { get; private set; }
        public override string EnglishName => "rsAssignLayerMaterialToObj";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            bool isZh = IsChinese;

            // 1. 获取物件/图块
            var gs = RhinoGet.GetMultipleObjects(
                isZh ? "请选择物件以指定需要更新的图层（支持选中图块）" : "Select objects to specify the layers to update (supports block instances)",
                false,
                ObjectType.AnyObject,
                out var objRefs);

            // A cancelled or failed pick returns that same result, so the user's cancel is passed
            // up unchanged.
            if (gs != Result.Success || objRefs == null) return gs;

            // --- 第一步：数据采集 ---
            var targetLayerIndices = new HashSet<int>();
            // Records block definitions already walked. A definition inserted many times, or
            // nested inside several blocks, is expanded only once, and a definition that refers
            // back to itself cannot recurse forever.
            var visitedDefIndices = new HashSet<int>();

            foreach (var objRef in objRefs)
            {
                // Both sets are shared across all picks, so layers found through different objects
                // merge without duplicates.
                ExtractLayers(objRef.Object(), targetLayerIndices, visitedDefIndices);
            }

            // ExtractLayers adds a layer for every non-null object, so the set is empty only when
            // no picked reference yields an object.
            if (targetLayerIndices.Count == 0)
            {
                RhinoApp.WriteLine(isZh ? "未找到任何有效图层。" : "No valid layers found.");
                return Result.Failure;
            }

            RhinoApp.WriteLine(isZh ? $"已提取到 {targetLayerIndices.Count} 个相关图层，开始处理..." : $"Extracted {targetLayerIndices.Count} related layers, start processing...");

            // --- 第二步：处理图层上的物体 ---
            bool foundEmptyLayer = false;
            foreach (int index in targetLayerIndices)
            {
                Rhino.DocObjects.Layer layer = doc.Layers[index];
                if (layer == null || layer.IsDeleted) continue;

                // This is the index stored on the objects. A layer with no material yields -1, and
                // that value is copied unchanged.
                int matIndex = layer.RenderMaterialIndex;
                var objsInLayer = doc.Objects.FindByLayer(layer);

                if (objsInLayer == null || objsInLayer.Length == 0)
                {
                    foundEmptyLayer = true;
                    continue;
                }

                foreach (var obj in objsInLayer)
                {
                    // Objects that already carry their own material are left alone. Converted
                    // objects keep the look they had, but later layer material changes no longer
                    // reach them.
                    if (obj.Attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer)
                    {
                        obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                        obj.Attributes.MaterialIndex = matIndex;
                        obj.CommitChanges();
                    }
                }
            }

            if (foundEmptyLayer)
            {
                RhinoApp.WriteLine(isZh ? "警告：在部分指定的图层中未找到模型空间独立物件。" : "Warning: No independent objects found in model space on some specified layers.");
            }

            // --- 第三步：统一处理所有图块定义 ---
            int defUpdatedCount = 0;
            foreach (var def in doc.InstanceDefinitions)
            {
                // Every definition in the document is scanned, not only those reached from the
                // selection. Only members on a collected layer are changed.
                if (def.IsDeleted || def.IsReference) continue;

                var defObjs = def.GetObjects();
                if (defObjs == null || defObjs.Length == 0) continue;

                bool defChanged = false;
                var oldGeometry = new List<GeometryBase>();
                var oldAttributes = new List<ObjectAttributes>();

                for (int i = 0; i < defObjs.Length; i++)
                {
                    var obj = defObjs[i];
                    // Changes go onto a copy of the attributes. The document object is replaced
                    // only through ModifyGeometry below.
                    var att = obj.Attributes.Duplicate();
                    var geo = obj.Geometry;

                    if (att.MaterialSource == ObjectMaterialSource.MaterialFromLayer &&
                        targetLayerIndices.Contains(att.LayerIndex))
                    {
                        var lyr = doc.Layers[att.LayerIndex];
                        if (lyr != null)
                        {
                            att.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                            att.MaterialIndex = lyr.RenderMaterialIndex;
                            defChanged = true;
                        }
                    }
                    // Every member is queued, changed or not. ModifyGeometry replaces the
                    // definition's whole contents, so leaving an unchanged member out would drop
                    // it from the block.
                    oldGeometry.Add(geo);
                    oldAttributes.Add(att);
                }

                if (defChanged)
                {
                    // Runs only when at least one member changed, so untouched definitions are not
                    // rebuilt.
                    doc.InstanceDefinitions.ModifyGeometry(def.Index, oldGeometry, oldAttributes);
                    defUpdatedCount++;
                }
            }

            if (defUpdatedCount > 0)
            {
                RhinoApp.WriteLine(isZh ? $"已更新 {defUpdatedCount} 个图块定义中的材质源。" : $"Updated material source in {defUpdatedCount} block definitions.");
            }

            RhinoApp.WriteLine(isZh ? "材质指定完成。" : "Material assignment completed.");
            return Result.Success;
        }

        /// <summary>
        /// Adds the object's own layer, then recurses into the members of an instance's definition.
        /// For example, a block on layer A holding a curve on layer B yields both A and B.
        /// </summary>
        private void ExtractLayers(RhinoObject obj, HashSet<int> layerIndices, HashSet<int> visitedDefs)
        {
            if (obj == null) return;

            // 1. 记录物体自身的图层
            layerIndices.Add(obj.Attributes.LayerIndex);

            // 2. 如果是图块引用，递归检查引用的定义
            if (obj is InstanceObject instRef)
            {
                var def = instRef.InstanceDefinition;

                if (def != null && !def.IsDeleted && !visitedDefs.Contains(def.Index))
                {
                    visitedDefs.Add(def.Index);
                    var defObjs = def.GetObjects();

                    if (defObjs != null)
                    {
                        foreach (var insideObj in defObjs)
                        {
                            ExtractLayers(insideObj, layerIndices, visitedDefs);
                        }
                    }
                }
            }
        }
    }
}
