/*
 * Gives every layer without a render material its own new material with a random diffuse color and
 * assigns it to the layer. Layers that already have a material are skipped. The views are then
 * redrawn, and two bilingual messages are printed.
 */
using System;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.DocObjects;
using System.Diagnostics;
using System.Globalization;

namespace RenmeTor.Layer
{
    public class rsAssignRandomMaterialToLayers : Command
    {
        protected override void OnHelp()
        {
            string url = "https://help.example/detail/71";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.Exception ex) { RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message); }
        }
        public rsAssignRandomMaterialToLayers() => Instance = this;
        public static rsAssignRandomMaterialToLayers Instance { get; private set; }
        public override string EnglishName => "rsAssignRandomMaterialToLayers";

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
                img_instruction = "随机材质已经分配给所有未设置材质的图层";
                img_instruction_two = "如果D5不识别材质，请随便复制粘贴一个物体即可";
            }
            else
            {
                img_instruction = "Random material has been assigned to all layers with no material set";
                img_instruction_two = "If D5 doesn't recognize the material, just choose any object copy and paste it";
            }

            LayerTable layers = doc.Layers;
            // One generator serves all layers, so each new material gets its own color.
            Random rnd = new Random();

            // 遍历所有图层
            foreach (Rhino.DocObjects.Layer layer in layers)
            {
                // 检查图层是否有默认材质（通常没有设置材质的图层，其材质索引为 -1）
                if (layer.RenderMaterialIndex == -1)
                {
                    // 生成随机 RGB 颜色用于材质的漫射颜色 (Diffuse)
                    System.Drawing.Color randomColor = System.Drawing.Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256));

                    // 创建一个新材质
                    int matIndex = doc.Materials.Add();
                    // Add returns the index of the new material, and this reads it back so its
                    // properties can be set.
                    Rhino.DocObjects.Material newMaterial = doc.Materials[matIndex];

                    // 设置材质属性
                    newMaterial.DiffuseColor = randomColor;  // 设置显示颜色
                    // FullPath includes parent layers joined by "::". A child layer Glass under
                    // Walls therefore gives the name "RM-Walls::Glass".
                    newMaterial.Name = "RM-" + layer.FullPath;           // 给材质起个名字方便识别
                    // Stores the color and name in the material table before the layer is pointed
                    // at this index.
                    newMaterial.CommitChanges();             // 提交更改

                    // 将新材质赋予该图层
                    layer.RenderMaterialIndex = matIndex;
                }
            }

            // Redraws so that rendered or shaded views show the new materials.
            doc.Views.Redraw();
            RhinoApp.WriteLine(img_instruction);
            RhinoApp.WriteLine(img_instruction_two);
            return Result.Success;
        }
    }
}
