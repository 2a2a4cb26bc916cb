/*
 * Lists the hatch pattern names used by visible, unlocked hatch objects, lets the user pick one,
 * and selects every hatch drawn with that pattern. RunCommand enumerates the hatches once, keeping
 * the objects in validObjects and their pattern names in a set. The sorted names fill a list
 * dialog. A second pass over validObjects then compares each hatch's pattern name with the choice.
 * GetText provides the messages in Chinese or English.
 */
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.UI;

namespace RenmeTor.Select
{
    public class rsSelectHathByName: Command
    {
        protected override void OnHelp()
        {
            // 2. 指向 Command Info 里的网页
            string url = "https://www.help-center.example/detail/78";
            OpenUrl(url);
        }

        /// <summary>
        /// 辅助方法：安全地打开 URL
        /// </summary>
        private void OpenUrl(string url)
        {
            // Exceptions from launching the help address are printed to the command line instead
            // of leaving OnHelp.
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
        // 构造函数
        public rsSelectHathByName()
        {
            // Instance refers to the most recently constructed object of this command.
            Instance = this;
        }

        public static rsSelectHathByName Instance { get; private set; }

        public override string EnglishName => "rsSelectHathByName";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // 仅获取可见的 Normal 物体，且类型必须是 Hatch
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = false,
                HiddenObjects = false,
                ObjectTypeFilter = Rhino.DocObjects.ObjectType.Hatch 
            };

            // The type filter means only hatch objects come back, and locked or hidden ones are
            // left out.
            var objects = doc.Objects.GetObjectList(settings);

            // The set keeps each pattern name once even when many hatches share it, so the dialog
            // lists no duplicates.
            var patternNames = new HashSet<string>();
            var validObjects = new List<RhinoObject>();

            foreach (var obj in objects)
            {
                // Every enumerated object is kept for the second pass even if its pattern index is
                // invalid, because that pass checks the index again.
                validObjects.Add(obj);

                // 核心：尝试将几何体转为 Hatch 并获取图案名称
                if (obj.Geometry is Rhino.Geometry.Hatch hatch)
                {
                    int idx = hatch.PatternIndex;
                    // 确保索引有效
                    if (idx >= 0 && idx < doc.HatchPatterns.Count)
                    {
                        // Only in-range pattern indices are looked up; an object with an invalid
                        // index contributes no name and is never selected.
                        string name = doc.HatchPatterns[idx].Name;
                        patternNames.Add(name);
                    }
                }
            }

            // An empty set means no visible hatch had a valid pattern, which ends the command with
            // Result.Nothing.
            if (patternNames.Count == 0)
            {
                RhinoApp.WriteLine(GetText("NoHatchFound"));
                return Result.Nothing;
            }

            // 排序
            var options = patternNames.OrderBy(n => n).ToList();

            // 弹出列表选择框
            var choice = Rhino.UI.Dialogs.ShowListBox(
                GetText("DialogTitle"), 
                GetText("DialogMsg"), 
                options);

            // ShowListBox returns the chosen name as an object; null means the dialog was
            // cancelled.
            if (choice == null) return Result.Cancel;

            string selectedPattern = (string)choice;

            // Clearing the selection first means only hatches of the chosen pattern stay selected.
            doc.Objects.UnselectAll();

            int count = 0;
            foreach (var obj in validObjects)
            {
                if (obj.Geometry is Rhino.Geometry.Hatch hatch)
                {
                    int idx = hatch.PatternIndex;
                    if (idx >= 0 && idx < doc.HatchPatterns.Count)
                    {
                        // Matching is by pattern name, so every pattern table entry carrying that
                        // name counts as a match.
                        if (doc.HatchPatterns[idx].Name == selectedPattern)
                        {
                            obj.Select(true); // 选中
                            count++;
                        }
                    }
                }
            }

            doc.Views.Redraw();
            // The ResultMsg format fills {0} with the number of selected hatches and {1} with the
            // chosen name.
            RhinoApp.WriteLine(string.Format(GetText("ResultMsg"), count, selectedPattern));
            return Result.Success;
        }

        // 简单的多语言辅助 (保持一致)
        private string GetText(string key)
        {
            int lan = Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier;
            bool isZh = (lan == 2052 || lan == 1028); // zh-CN or zh-TW

            if (isZh)
            {
                // A key missing from either table is returned unchanged as the displayed text.
                switch (key)
                {
                    case "NoHatchFound": return "未在文档中发现可见的填充 (Hatch) 对象。";
                    case "DialogTitle": return "选择填充图案";
                    case "DialogMsg": return "请选择要选中的填充类型:";
                    case "ResultMsg": return "已选中 {0} 个图案为 [{1}] 的填充对象。";
                    default: return key;
                }
            }
            else
            {
                switch (key)
                {
                    case "NoHatchFound": return "No visible Hatch objects found in the document.";
                    case "DialogTitle": return "Select Hatch Pattern";
                    case "DialogMsg": return "Please select the pattern to select:";
                    case "ResultMsg": return "Selected {0} objects with pattern [{1}].";
                    default: return key;
                }
            }
        }
    }
}
