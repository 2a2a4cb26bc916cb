/*
 * Hides the layer of each object the user picks, skipping layers that are locked. Each hidden
 * layer is written back to the layer table, and the views are redrawn once at the end.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Rhino.UI.Controls;
using System;
using System.Diagnostics;
using System.Globalization;
using ApplicationSettings = Rhino.ApplicationSettings;

namespace RenmeTor.Layer
{
    public class rsCloseObjLayer : Command
    {
        protected override void OnHelp()
        {
            string url = "https://help.example/detail/73";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.Exception ex) { RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message); }
        }
        public rsCloseObjLayer() => Instance = this;
        public static rsCloseObjLayer Instance { get; private set; }

        public override string EnglishName => "rsCloseObjLayer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string img_instruction;
            int language = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;

            var culture = new System.Globalization.CultureInfo(language);
            bool isChinese = culture.TwoLetterISOLanguageName == "zh";

            // 根据当前语言设置窗口文本
            if (isChinese)
            {
                img_instruction = "请选择所有要关闭图层的物体";
            }
            else
            {
                img_instruction = "Select objects to close their layers";
            }

            var go = new GetObject();
            go.SetCommandPrompt(img_instruction); // Select all the layers you want to close
            // Whole objects are picked rather than faces or edges. GroupSelect lets one click on a
            // grouped object select every member of the group.
            go.SubObjectSelect = false;
            go.GroupSelect = true;
            // Asks for at least one object, with no upper limit.
            go.GetMultiple(1, 0);

            foreach (ObjRef objectRef in go.Objects())
            {
                var rhinoObject = objectRef.Object();
                if (rhinoObject != null)
                {
                    // Get the layer index of the selected object
                    int layerIndex = rhinoObject.Attributes.LayerIndex;
                    // Close the associated layer
                    Rhino.DocObjects.Layer layer = RhinoDoc.ActiveDoc.Layers[layerIndex];
                    // A locked layer stays visible even when one of its objects was picked.
                    if (!layer.IsLocked) // Consider only unlocked layers
                    {
                        layer.IsVisible = false;
                        // The visibility change goes into the table for that index. The last
                        // argument is false, which means the update is not quiet.
                        RhinoDoc.ActiveDoc.Layers.Modify(layer, layerIndex, false);
                    }
                }
            }
            RhinoDoc.ActiveDoc.Views.Redraw();
            return Result.Success;
        }
    }
}
