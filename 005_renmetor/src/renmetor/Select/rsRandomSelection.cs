/*
 * Randomly selects a share of the objects the user picks. After the pick, the user enters a
 * percentage from 0 to 100, which is remembered as the next default. Each object is then kept
 * independently when a uniform random draw falls below the percentage divided by 100. The kept
 * objects replace the current selection, so the count varies from run to run instead of matching
 * the percentage exactly.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace RenmeTor.Select
{
    public class rsRandomSelection : Command
    {
        // 类级别变量，用于保存最近一次输入的比例（用于GetNumber的DefaultNumber）
        public static double lastPerNum = 50.0;

        protected override void OnHelp()
        {
            string url = "https://docs.example/detail/75";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                // If the help page cannot be opened, the exception message is written to the
                // command line instead of being thrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }

        public rsRandomSelection()
        {
            Instance = this;
        }

        ///<summary>The only instance of the rsRandomSelection command.</summary>
        public static rsRandomSelection Instance { get; private set; }

        public override string EnglishName => "rsRandomSelection";

        /// <summary>
        /// Prompts are chosen from Rhino's interface language, so the same steps run in Chinese or
        /// English.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 判定系统语言
            bool isChinese = new CultureInfo(
                Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier
            ).TwoLetterISOLanguageName == "zh";
            string commandMessage;
            string objectSelectMsg;
            string percentageMsg;
            string logMsg;
            if (isChinese)
            {
                commandMessage = "本命令将会根据指定百分比随机选取物件";
                objectSelectMsg = "选择物件以进行随机选择：";
                percentageMsg = "设置随机选择百分比：";
                logMsg = "你成功随机选择了指定数量的物体物体";
            }
            else
            {
                commandMessage =
                    "This command will randomly select objects based on a specified percentage";
                objectSelectMsg = "Select objects for random selection：";
                percentageMsg = "Set the random selection percentage:";
                logMsg = "You have successfully randomly selected objects.";
            }

            RhinoApp.WriteLine(commandMessage, EnglishName);

            // 第一步：选择要随机选取的物体
            List<Rhino.DocObjects.ObjRef> selectedObjRefs =
                new List<Rhino.DocObjects.ObjRef>();

            using (GetObject goObjects = new GetObject())
            {
                goObjects.SetCommandPrompt(objectSelectMsg);
                // A minimum of 1 and a maximum of 0 require at least one object with no upper
                // limit; any non-object result returns Failure below.
                goObjects.GetMultiple(1, 0); // 允许选择多个物体

                // 检查用户是否按了回车确认（而不是ESC取消）
                if (goObjects.Result() != GetResult.Object)
                    return Rhino.Commands.Result.Failure; // 用户取消了选择

                for (int i = 0; i < goObjects.ObjectCount; i++)
                {
                    Rhino.DocObjects.ObjRef objRef = goObjects.Object(i);
                    selectedObjRefs.Add(objRef);
                }
            }

            // 第二步：输入随机选择的百分比
            double percentage;

            using (GetNumber getPercentage = new GetNumber())
            {
                getPercentage.SetCommandPrompt(percentageMsg);
                getPercentage.SetDefaultNumber(lastPerNum);
                // Passing false makes both limits inclusive, so 0 and 100 are valid entries.
                getPercentage.SetLowerLimit(0.0, false);
                getPercentage.SetUpperLimit(100.0, false);

                getPercentage.Get();

                // 检查用户是否输入了数字，而不是取消或按回车
                if (getPercentage.Result() != GetResult.Number)
                    return Rhino.Commands.Result.Failure; // 用户取消了输入，或者直接按了回车，视为取消

                // 如果用户输入了数字，更新百分比
                percentage = getPercentage.Number();
            }

            // 更新类级别的 lastPerNum 以供下次使用
            lastPerNum = percentage;

            // 第三步：随机选择物体
            Random random = new Random();

            List<Guid> selection = new List<Guid>();

            for (int i = 0; i < selectedObjRefs.Count; i++)
            {
                Guid objId = selectedObjRefs[i].ObjectId;
                // NextDouble returns values in [0, 1), so 0 selects nothing and 100 selects
                // everything. At 30 with ten objects, each object has a 0.3 chance, which gives
                // about three on average but can give none or all ten.
                if (random.NextDouble() < percentage / 100)
                {
                    selection.Add(objId);
                }
            }

            // 第六步：选中随机选取的物体
            doc.Objects.UnselectAll();
            // Because the selection was cleared first, only the drawn objects stay selected.
            doc.Objects.Select(selection, true);

            RhinoApp.WriteLine(logMsg, selection.Count.ToString());

            return Rhino.Commands.Result.Success;
        }
    }
}
