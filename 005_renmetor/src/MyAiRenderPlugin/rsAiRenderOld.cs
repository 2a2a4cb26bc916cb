/*
 * A Rhino command that opens one shared web-render form, owned by Rhino's main window on Windows.
 * On later runs it restores and refocuses that form instead of creating another. Every run is
 * first counted by the usage reporter.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace MyAiRenderPlugin
{
    public class rsAiRenderOld : Command
    {
        /// <summary>
        /// The field is static, so all command instances share one form; a closed form reports
        /// IsDisposed and is replaced on the next run.
        /// </summary>
        private static AiRenderWebForm _form;
        // 单例访问
        public static rsAiRenderOld Instance { get; private set; }
        public rsAiRenderOld()
        {
            // Instance points at the most recently constructed command object.
            Instance = this;
        }

        // 命令名称（黑色命令行显示的名称）
        public override string EnglishName => "rsAiRender";

        // 命令执行入口
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The run is counted before any UI work, so runs that only refocus the form are
            // counted too.
            VersionControlCommandUsageReporter.TrackCommandRun(EnglishName);
            if (_form == null || _form.IsDisposed)
            {
                // 第一次打开，或窗口已被关闭
                _form = new AiRenderWebForm();
                // Rhino 主窗口句柄（包装成 IWin32Window）
                IWin32Window owner = null;
                // On other platforms owner stays null and the form is shown without an owner.
                if (Rhino.Runtime.HostUtils.RunningOnWindows)
                {
                    owner = new WindowWrapper(Rhino.RhinoApp.MainWindowHandle());
                }
                _form.Show(owner);
            }
            else
            {
                // 已经打开了 → 只是找回来，不再新建
                if (_form.WindowState == FormWindowState.Minimized)
                {
                    _form.WindowState = FormWindowState.Normal;
                }
                _form.BringToFront();
                _form.Focus();
            }
            return Result.Success;
        }

    }

}
