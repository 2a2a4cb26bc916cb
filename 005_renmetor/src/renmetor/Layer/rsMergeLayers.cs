/*
 * Merges several layers into one. A multi-select dialog picks the source layers and a single-layer
 * dialog picks the destination, which also becomes the current layer. Objects on each source
 * layer, and block definition members on those layers, move to the destination. After that the
 * source layers are deleted. The destination is removed from the source list before anything
 * moves, so its own objects stay and the layer survives.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.UI;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System;

namespace RenmeTor.Layer
{
    public class rsMergeLayers : Command
    {
        protected override void OnHelp()
        {
            string url = "https://help.example/detail/72";
            OpenUrl(url);
        }
        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.Exception ex) { RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message); }
        }
        public rsMergeLayers() => Instance = this;

        public static rsMergeLayers Instance { get; private set; }

        public override string EnglishName => "rsMergeLayers";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string img_instruction;
            string img_instruction_two;

            int language = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;

            var culture = new System.Globalization.CultureInfo(language);
            bool isChinese = culture.TwoLetterISOLanguageName == "zh";

            // 根据当前语言设置窗口文本
            if (isChinese)
            {
                img_instruction = "选择要合并的图层";
                img_instruction_two = "选择目标图层";
            }
            else
            {
                img_instruction = "Select as many Source layers to merge";
                img_instruction_two = "Select Single layer Destnation";
            }

            LayerTable layers = RhinoDoc.ActiveDoc.Layers;

            // 选择要合并的多个图层
            Dialogs.ShowSelectMultipleLayersDialog(new[] { 0 }, img_instruction, false, out int[] sourceIndices);

            // 将整数数组转换成列表
            List<int> layerIndices = (sourceIndices ?? new int[0]).ToList();

            // A cancelled dialog leaves no indices, so an empty selection and a cancel both end
            // here as a failure.
            if (layerIndices.Count == 0)
            {
                return Result.Failure;
            }

            // 选择目标图层
            int destinationLayerIndex = 0;

            bool setCurrent = false;
            // The picked index replaces 0 in destinationLayerIndex. setCurrent is the dialog's
            // set-current flag, not a cancel result.
            if (!Dialogs.ShowSelectLayerDialog(ref destinationLayerIndex, img_instruction_two, true, true, ref setCurrent))
            {
                return Result.Cancel;
            }

            // 设置当前图层为选定的目标图层
            RhinoDoc.ActiveDoc.Layers.SetCurrentLayerIndex(destinationLayerIndex, false);

            // 移除目标图层（如果它在列表中）
            if (layerIndices.Contains(destinationLayerIndex))
            {
                // Without this step, the destination's own objects would be reassigned to
                // themselves and the layer would then be deleted. Picking only the destination
                // leaves an empty list, and nothing moves.
                layerIndices.Remove(destinationLayerIndex); // 从要合并的列表中去除目标图层
            }

            foreach (int layerIndex in layerIndices)
            {
                Rhino.DocObjects.Layer sourceLayer = RhinoDoc.ActiveDoc.Layers[layerIndex];
                RhinoObject[] objsInSourceLayer = RhinoDoc.ActiveDoc.Objects.FindByLayer(sourceLayer);

                // A source layer with no model-space objects is still deleted below.
                if (objsInSourceLayer.Length > 0)
                {
                    foreach (var obj in objsInSourceLayer)
                    {
                        // Move object to destination layer
                        obj.Attributes.LayerIndex = destinationLayerIndex;
                        obj.CommitChanges(); // 提交更改
                    }
                }
            }

            // 查找并处理所有图块定义中的对象
            InstanceDefinitionTable instanceDefinitions = RhinoDoc.ActiveDoc.InstanceDefinitions;
            // Block members are matched against the trimmed list, so members already on the
            // destination are left as they are.
            if (instanceDefinitions != null)
            {
                foreach (var definition in instanceDefinitions)
                {
                    var objs = definition.GetObjects(); // 获取图块定义中的所有对象
                    foreach (var obj in objs)
                    {
                        ObjectAttributes attributes = obj.Attributes;
                        int currentLayerIndex = attributes.LayerIndex;

                        // 如果图层需要合并，则更改对象的图层
                        if (layerIndices.Contains(currentLayerIndex))
                        {
                            attributes.LayerIndex = destinationLayerIndex;
                            obj.CommitChanges(); // 提交更改
                        }
                    }
                }
            }

            // 删除原始图层
            foreach (int layerIndex in layerIndices)
            {
                // Runs after all objects and block members have moved, so they already sit on the
                // destination when their old layers go. The true argument makes each deletion
                // quiet.
                RhinoDoc.ActiveDoc.Layers.Delete(layerIndex, true);
            }

            RhinoDoc.ActiveDoc.Views.Redraw();
            return Result.Success;
        }
    }
}
