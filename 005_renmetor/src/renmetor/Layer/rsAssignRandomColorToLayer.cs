/*
 * Gives every layer whose color is pure black a random color and keeps all other layer colors.
 * Afterward it redraws the views and prints a bilingual message.
 */
using System;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using System.Diagnostics;
using System.Globalization;

namespace RenmeTor.Layer
{
    public class rsAssignRandomColorToLayer : Command
    {
        protected override void OnHelp()
        {
            string url = "https://help.example/detail/70";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
            catch (System.Exception ex) { RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message); }
        }

        public rsAssignRandomColorToLayer() => Instance = this;
        public static rsAssignRandomColorToLayer Instance { get; private set; }

        public override string EnglishName => "rsAssignRandomColorToLayer";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // 检查当前语言设置
            string img_instruction;
            // This is the UI language identifier. CultureInfo maps it to a two-letter code so that
            // any Chinese variant selects the Chinese text.
            int language = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;

            var culture = new System.Globalization.CultureInfo(language);
            bool isChinese = culture.TwoLetterISOLanguageName == "zh";

            // 根据当前语言设置窗口文本
            if (isChinese)
            {
                img_instruction = "已为默认黑色图层分配随机颜色 (保留了已有颜色的图层)";
            }
            else
            {
                img_instruction = "Random colors assigned to default black layers (Existing colors preserved)";
            }

            // 为没有自定义颜色的图层（RGB 为 0,0,0）分配随机颜色
            // 注意：Rhino 默认图层颜色通常是 Black (0,0,0)
            LayerTable layers = doc.Layers;
            // Unseeded, so each run produces a different set of colors.
            Random rnd = new Random();

            foreach (Rhino.DocObjects.Layer layer in layers)
            {
                // 只有当颜色为默认黑色时才更改，保留用户已经修改过的颜色
                if (layer.Color.R == 0 && layer.Color.G == 0 && layer.Color.B == 0)
                {
                    // Next(256) returns 0 to 255, which covers each full channel. Alpha is neither
                    // tested above nor set here, so FromArgb gives an opaque color.
                    System.Drawing.Color randomColor = System.Drawing.Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256));
                    layer.Color = randomColor;
                }
            }

            // Redraws so that objects shown by layer color pick up their new colors at once.
            doc.Views.Redraw();
            RhinoApp.WriteLine(img_instruction);
            return Result.Success;
        }
    }
}
