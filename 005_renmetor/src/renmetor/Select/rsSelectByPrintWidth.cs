/*
 * Groups visible, unlocked, normal objects by the plot weight they actually print with, lets the
 * user pick one group from a list, and selects that group. RunCommand calls GetEffectivePlotWeight
 * for each object and turns the width into a display label. It collects the objects under that
 * label in a dictionary. The sorted labels fill a list dialog, and the chosen label is looked up
 * again to find the objects to select. GetText supplies every user-facing string in Chinese or
 * English, based on the current Rhino language setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;

namespace RenmeTor.Select
{
    public class rsSelectByPrintWidth : Command
    {
        // 内部默认计划线宽的标记
        // 0.0 是一个特殊的哨兵值，当 Layer.PlotWeight 为此值时，代表系统默认设置；负值代表不打印
        private const double DefaultPlotWeightValue = 0.0;
        /// <summary>
        /// Opens this command's help page through OpenUrl; if the page cannot be opened, only a
        /// message is printed.
        /// </summary>
        protected override void OnHelp()
        {
            // 2. 指向 Command Info 里的网页
            string url = "https://www.help-center.example/detail/79";
            OpenUrl(url);
        }

        /// <summary>
        /// 辅助方法：安全地打开 URL
        /// </summary>
        private void OpenUrl(string url)
        {
            // With UseShellExecute set, the operating system opens the address with its default
            // handler; any exception is caught and printed to the command line, so it does not
            // leave OnHelp.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // 建议加上这行报错，方便调试
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsSelectByPrintWidth()
        {
            // Instance refers to the most recently constructed object of this command.
            Instance = this;
        }

        public static rsSelectByPrintWidth Instance { get; private set; }

        public override string EnglishName => "rsSelectByPrintWidth";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false
            };

            // Only normal objects that are neither locked nor hidden are enumerated, so locked or
            // hidden objects never appear under any label.
            var objects = doc.Objects.GetObjectList(settings);
            
            // 使用 Key = "0.50 mm"(显示字符串), Value = List<RhinoObject> (实际物体)
            var widthMap = new Dictionary<string, List<RhinoObject>>();

            foreach (var obj in objects)
            {
                double w = GetEffectivePlotWeight(doc, obj);
                
                string label = "";

                // 准确识别 0 为默认值
                if (Math.Abs(w - DefaultPlotWeightValue) < 0.001)
                {
                    label = GetText("Default"); // "<默认>"
                }
                else if (w < 0) // 负值代表不打印
                {
                    label = GetText("Hairline"); // "0.00 mm (极细...)"
                }
                else
                {
                    // Widths within 0.001 of zero count as default and negative widths get the
                    // hairline label; any other width is rounded to two decimals, so 0.349 and
                    // 0.351 both become "0.35 mm" and share one entry.
                    label = $"{w:0.00} mm";
                }

                // Keying by label rather than by the raw double merges widths that print the same
                // text into one choice.
                if (!widthMap.ContainsKey(label))
                    widthMap[label] = new List<RhinoObject>();

                widthMap[label].Add(obj);
            }

            if (widthMap.Count == 0)
            {
                RhinoApp.WriteLine(GetText("NoObjectsFound"));
                return Result.Nothing;
            }

            // 排序 Key
            var options = widthMap.Keys.OrderBy(k => k).ToList();

            // Labels are sorted as plain strings, so "10.00 mm" comes before "2.00 mm";
            // ShowListBox returns the chosen string, or null when the dialog is cancelled.
            var choice = Rhino.UI.Dialogs.ShowListBox(
                GetText("DialogTitle"),
                GetText("DialogMsg"), 
                options);

            if (choice == null) return Result.Cancel;

            string selected = (string)choice;

            // The existing selection is cleared first, so only the chosen width group ends up
            // selected.
            doc.Objects.UnselectAll();

          // The dialog only offers the dictionary's own keys, so this lookup normally succeeds; if
          // it does not, the command returns Failure with nothing selected.
          if (widthMap.TryGetValue(selected, out var targetObjs))
            {
                foreach (var obj in targetObjs)
                {
                    obj.Select(true);
                }
                    
                doc.Views.Redraw();
                // The ResultMsg format fills {0} with the object count and {1} with the chosen
                // label.
                RhinoApp.WriteLine(string.Format(GetText("ResultMsg"), targetObjs.Count, selected));
                return Result.Success;
            }

            return Result.Failure;
        }

        /// <summary>
        /// 核心逻辑：获取物体的“最终计划线宽”
        /// 逻辑：如果物体设置为 ByLayer，则读取图层；否则读取物体本身
        /// </summary>
        private double GetEffectivePlotWeight(RhinoDoc doc, RhinoObject obj)
        {
            // 1. 获取物体级设置
            var srcType = obj.Attributes.PlotWeightSource;
            // The object's own weight is the starting value, and it is returned unchanged for any
            // source other than ByLayer.
            double w = obj.Attributes.PlotWeight;

            // 2. 如果是 ByLayer，则读取图层值
            if (srcType == ObjectPlotWeightSource.PlotWeightFromLayer)
            {
                int layerIndex = obj.Attributes.LayerIndex;
                // An out-of-range layer index leaves the object's own weight in place instead of
                // reading past the layer table.
                if (layerIndex >= 0 && layerIndex < doc.Layers.Count)
                {
                    w = doc.Layers[layerIndex].PlotWeight;
                }
            }

            // 3. 返回最终值
            // 0.0 代表默认(Default)
            // 负值代表不打印(No Plot)
            return w;
        }

        /// <summary>
        /// Chinese strings are used when the language identifier is one of the two listed values,
        /// and English otherwise; an unknown key comes back as the key itself.
        /// </summary>
        private string GetText(string key)
        {   int lan = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            if(lan == 2052 || lan == 1028){
                switch (key)
                {
                    case "Default": return "<默认 Default>";
                    case "Hairline": return "0.00 mm (极细/不打印)";
                    case "NoObjectsFound": return "未发现可供选择的物体。";
                    case "DialogTitle": return "选择实际线宽";
                    case "DialogMsg": return "请选择要选中的线宽 (已合并随图层设置):";
                    case "ResultMsg": return "已选中 {0} 个线宽为 [{1}] 的物体。";
                    default: return key;
                }
            }else{
                     switch (key)
                {
                    case "Default": return "<Default>";
                    case "Hairline": return "0.00 mm (Hairline/No Plot)";
                    case "NoObjectsFound": return "No objects found.";
                    case "DialogTitle": return "Select Effective Print Width";
                    case "DialogMsg": return "Select print width (ByLayer resolved):";
                    case "ResultMsg": return "Selected {0} objects with effective width [{1}].";
                    default: return key;
                }
            }
            
        }
    }
}
