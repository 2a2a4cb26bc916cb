/*
 * Writes one PNG per named view into a folder the user picks. RunCommand checks that named views
 * exist, asks for the folder and then requires an active view. For each named view, taken by table
 * index, it restores that camera into the active viewport, redraws, and runs a capture script on
 * that same viewport. The restore must come before the capture in every pass. OnHelp opens the
 * command's documentation page through OpenUrl, which reports shell failures on the command line.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using System.Diagnostics;

namespace RenmeTor.View
{
    /// <summary>
    /// ScriptRunner style allows the capture command to be run through RhinoApp.RunScript from
    /// inside this command.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class rsBatchViewCapture : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.help-docs.example/detail/69";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsBatchViewCapture()
        {
            Instance = this;
        }

        public static rsBatchViewCapture Instance { get; private set; }

        public override string EnglishName => "rsBatchViewCapture";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only a culture whose two-letter code is zh gets the Chinese messages.
            bool isChinese = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            string sNoDataFail = isChinese ? "当前文档中没有已命名视图 (Named Views)。" : "No Named Views found in the current document.";
            string sFolderDialog = isChinese ? "请选择图片导出文件夹" : "Select folder to save images";
            string sViewFail = isChinese ? "没有激活的视图窗口。" : "No active viewport found.";
            string sProcessStart = isChinese ? "开始导出 {0} 个视图..." : "Exporting {0} views...";
            string sProcessStep = isChinese ? "已导出 ({0}/{1}): {2}" : "Exported ({0}/{1}): {2}";
            string sProcessComplete = isChinese ? "批量导出完成！" : "Batch export completed!";
            
            // 1. 获取当前模型中所有的命名视图
            NamedViewTable namedViews = doc.NamedViews;
            // An empty named-view table returns Result.Nothing before the folder dialog is shown.
            if (namedViews.Count == 0)
            {
                RhinoApp.WriteLine(sNoDataFail);
                return Result.Nothing;
            }

            // 2. 弹窗让用户选择保存图片的文件夹
            string saveFolder = "";
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = sFolderDialog;
                if (dialog.ShowDialog() != DialogResult.OK) return Result.Cancel;
                saveFolder = dialog.SelectedPath;
            }

            RhinoApp.WriteLine(string.Format(sProcessStart, namedViews.Count));

            // 获取当前操作的视口（通常是 Perspective 或 Top）
            RhinoView activeView = doc.Views.ActiveView;
            // The active view is checked only after the folder has been chosen. A missing viewport
            // therefore still shows the dialog first and then returns Failure.
            if (activeView == null)
            {
                RhinoApp.WriteLine(sViewFail);
                return Result.Failure;
            }

            // 3. 遍历所有命名视图
            for (int i = 0; i < namedViews.Count; i++)
            {
                ViewInfo viewInfo = namedViews[i];

                // 将相机恢复到该命名视图
                doc.NamedViews.Restore(i, activeView.ActiveViewport);
                
                // 强制重绘和等待视图更新
                doc.Views.Redraw();
                // A single Wait lets the redraw be processed once before the capture script runs.
                // Unlike the snapshot export, there is no timed delay.
                RhinoApp.Wait();

                // 清理视图名称。严格匹配 Windows 底层的封杀字符。
                string safeName = string.Join("_", viewInfo.Name.Split(Path.GetInvalidFileNameChars()));
                // Invalid file-name characters become underscores, e.g. Front/Left is saved as
                // Front_Left.png.
                string fullPath = Path.Combine(saveFolder, safeName + ".png");

                // 调用 Rhino 命令行导出当前视图 
                // 注意：加上双引号 " " 确保路径中带空格时不会报错
                string cmd = $"_-ViewCaptureToFile \"{fullPath}\" _Enter";
                // Passing false as the echo flag keeps the capture command's own prompts off the
                // command line.
                RhinoApp.RunScript(cmd, false);
                
                RhinoApp.WriteLine(string.Format(sProcessStep, i + 1, namedViews.Count, viewInfo.Name));
            }

            RhinoApp.WriteLine(sProcessComplete);
            return Result.Success;
        }
    }
}
