/*
 * Exports each snapshot of the document to its own PNG file in a folder the user picks. RunCommand
 * lists the snapshot names, asks for the folder, and then works through the names one at a time.
 * For each name it restores the snapshot and captures the active view, both through command-line
 * scripts, so each image shows the snapshot restored just before it. OnHelp passes the command's
 * documentation address to OpenUrl.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using System.Diagnostics;

namespace RenmeTor.View
{
    /// <summary>
    /// ScriptRunner style is what lets RunCommand drive other commands through RhinoApp.RunScript.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class rsBatchSnapshotCapture : Rhino.Commands.Command
    {
        protected override void OnHelp()
        {
            string url = "https://www.help-docs.example/detail/68";
            OpenUrl(url);
        }

        private void OpenUrl(string url)
        {
            // UseShellExecute hands the address to the operating system's default handler. Any
            // failure is written to the command line instead of being thrown.
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("无法打开帮助文档: " + ex.Message);
            }
        }
        public rsBatchSnapshotCapture()
        {
            Instance = this;
        }

        public static rsBatchSnapshotCapture Instance { get; private set; }

        public override string EnglishName => "rsBatchSnapshotCapture";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The language identifier is turned into a culture. Only the two-letter code zh
            // selects the Chinese texts; every other language gets English.
            bool isChinese = new System.Globalization.CultureInfo(Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier).TwoLetterISOLanguageName == "zh";
            string sNoDataFail = isChinese ? "没有快照。" : "No Snapshots found.";
            string sProcessStart = isChinese ? "开始导出 {0} 个快照..." : "Exporting {0} snapshots...";
            string sProcessStep = isChinese ? "已导出 ({0}/{1}): {2}" : "Exported ({0}/{1}): {2}";
            string sProcessComplete = isChinese ? "完成！" : "Completed!";
            
            // 获取当前模型所有的快照名称
            string[] names = doc.Snapshots.Names;
            // A document with no snapshots ends with Result.Nothing before any dialog appears.
            if (names.Length == 0)
            {
                RhinoApp.WriteLine(sNoDataFail);
                return Result.Nothing;
            }

            // 选择输出文件夹
            string saveFolder = "";
            using (var dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK) return Result.Cancel;
                saveFolder = dialog.SelectedPath;
            }

            RhinoApp.WriteLine(string.Format(sProcessStart, names.Length));

            // 遍历所有快照
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                // A quote or line break would end the quoted name inside the script string, so
                // such snapshots are skipped. The loop index, and so the progress count, still
                // moves past them.
                if (name.IndexOfAny(new[] { '"', '\r', '\n' }) >= 0) continue;
                
                // 1. 使用 RunScript 模拟命令行操作恢复快照。
                RhinoApp.RunScript($"_-Snapshots _Restore \"{name}\" _Enter _Enter", true);
                
                // 2. 强制重绘视口
                doc.Views.Redraw();
                
                // 3. 等待 500 毫秒，期间持续处理消息。
                DateTime startWait = DateTime.Now;
                // Restore and redraw get about half a second of busy-waiting while RhinoApp.Wait
                // pumps pending messages, so the capture sees the restored state.
                while ((DateTime.Now - startWait).TotalMilliseconds < 500) 
                { 
                    RhinoApp.Wait(); 
                }
                
                // 4. 执行截图
                string safeName = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
                // Invalid file-name characters become underscores, so a name like A:B is saved as
                // A_B.png. Two names that clean to the same text map to one path.
                string fullPath = Path.Combine(saveFolder, safeName + ".png");
                
                RhinoApp.RunScript($"_-ViewCaptureToFile \"{fullPath}\" _Enter", true);
                
                // 5. 反馈进度
                RhinoApp.WriteLine(string.Format(sProcessStep, i + 1, names.Length, name));
            }

            RhinoApp.WriteLine(sProcessComplete);
            return Result.Success;
        }
    }
}
