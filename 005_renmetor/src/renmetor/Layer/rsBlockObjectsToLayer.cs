/*
 * Moves every member of each editable block definition, and every instance reference in the
 * document, onto one layer chosen by the user. Before each move, BakeMaterialToUser copies the
 * material the object was getting from its old layer onto the object itself. This keeps the look
 * it had after it leaves that layer. Objects already on the target layer are skipped. A summary of
 * definitions and instances processed is printed at the end.
 */
using System;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.UI;
using System.Diagnostics;
using System.Globalization;
using Rhino.DocObjects;

namespace RenmeTor.Layer
{
    public class rsBlockObjectsToLayer : Command
    {
        public rsBlockObjectsToLayer() => Instance = this;
        public static rsBlockObjectsToLayer Instance { get; private set; }
        public override string EnglishName => "rsBlockObjectsToLayer";
        protected override void OnHelp()
        {
            string url = "https://help.example/";
            OpenUrl(url);
        }
        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.Exception ex) { RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message); }
        }
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 检查当前语言设置
            string img_instruction;
            string img_instruction_three;
            int language = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;

            var culture = new System.Globalization.CultureInfo(language);
            bool isChinese = culture.TwoLetterISOLanguageName == "zh";

            // 根据当前语言设置窗口文本
            if (isChinese)
            {
                img_instruction = "选择目标图层 (将保留原材质外观)";
                img_instruction_three = "正在处理材质固化与图层合并...";
            }
            else
            {
                img_instruction = "Select Target Layer (Material appearance will be preserved)";
                img_instruction_three = "Processing material baking and layer merging...";
            }

            // 1. 选择目标图层
            int targetLayerIndex = doc.Layers.CurrentLayerIndex;
            bool setCurrent = false;
            // The dialog starts on the current layer; the chosen layer is written back into
            // targetLayerIndex.
            var result = Dialogs.ShowSelectLayerDialog(ref targetLayerIndex, img_instruction, true, true, ref setCurrent);

            // Closing the layer dialog without a choice ends the command with nothing changed.
            if (!result) return Result.Cancel;

            RhinoApp.WriteLine(img_instruction_three);

            // 2. 处理图块定义 (Block Definitions)
            var instDefTable = doc.InstanceDefinitions;
            int processedDefCount = 0;
            foreach (InstanceDefinition def in instDefTable)
            {
                // Deleted definitions and reference-type definitions are skipped, and their
                // members keep their layers.
                if (def.IsDeleted || def.IsReference) continue;

                var objs = def.GetObjects();
                bool defModified = false;
                // Only members on some other layer are handled, so running the command twice
                // changes nothing the second time.
                foreach (var obj in objs)
                {
                    // 只有当物体图层不是目标图层时才进行处理
                    if (obj.Attributes.LayerIndex != targetLayerIndex)
                    {
                        // 【核心逻辑】：先固化材质
                        BakeMaterialToUser(doc, obj);

                        // 修改图层
                        obj.Attributes.LayerIndex = targetLayerIndex;
                        // The bake has to run before LayerIndex is reassigned, because it reads
                        // the old layer from that index. CommitChanges then stores the material
                        // and the new layer together.
                        obj.CommitChanges();
                        defModified = true;
                    }
                }
                // Counts definitions with at least one moved member, not the members themselves.
                if (defModified) processedDefCount++;
            }

            // 3. 处理所有图块引入物 (Instance References)
            var enumSettings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ObjectTypeFilter = ObjectType.InstanceReference
            };

            // The settings include locked and hidden instances, so those are moved too and not
            // just visible, selectable ones.
            var instanceObjects = doc.Objects.GetObjectList(enumSettings);

            int processedInstCount = 0;
            foreach (var instObj in instanceObjects)
            {
                // Instances already on the target layer keep their current material source.
                if (instObj.Attributes.LayerIndex != targetLayerIndex)
                {
                    // 【核心逻辑】：先固化材质
                    BakeMaterialToUser(doc, instObj);

                    // 修改图层
                    instObj.Attributes.LayerIndex = targetLayerIndex;
                    instObj.CommitChanges();
                    processedInstCount++;
                }
            }

            // 刷新视图
            doc.Views.Redraw();
            RhinoApp.WriteLine($"完成。已处理 {processedDefCount} 个图块定义，{processedInstCount} 个图块引例。");

            return Result.Success;
        }
        /// <summary>
        /// Turns a from-layer material into an object-owned one and returns whether anything
        /// changed. It prefers the layer's RenderMaterial, then its material table index, and
        /// otherwise sets -1. Objects that already own their material return false untouched.
        /// </summary>
        private bool BakeMaterialToUser(RhinoDoc doc, RhinoObject obj)
        {
            // 如果物体材质不是来自图层，不需要处理
            if (obj.Attributes.MaterialSource != ObjectMaterialSource.MaterialFromLayer)
            {
                return false;
            }

            int oldLayerIndex = obj.Attributes.LayerIndex;
            // Guards the indexer below against layer indices outside the table.
            if (oldLayerIndex < 0 || oldLayerIndex >= doc.Layers.Count)
                return false;

            Rhino.DocObjects.Layer oldLayer = doc.Layers[oldLayerIndex];

            // 从旧图层提取材质并强制赋给物体
            if (oldLayer.RenderMaterial != null)
            {
                // Assigning the render material object carries the render-content material across,
                // and not just a table slot.
                obj.RenderMaterial = oldLayer.RenderMaterial;
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                return true;
            }
            else if (oldLayer.RenderMaterialIndex >= 0)
            {
                // A layer with a table material but no render material passes its index straight
                // to the object.
                obj.Attributes.MaterialIndex = oldLayer.RenderMaterialIndex;
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                return true;
            }
            else
            {
                // A layer with no material gives -1 with the object as source. The object keeps a
                // default appearance rather than following the target layer's material.
                obj.Attributes.MaterialIndex = -1;
                obj.Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                return true;
            }
        }
    }
}
