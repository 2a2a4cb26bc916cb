/*
 * Opens a single modeless AI modeler window from Rhino, or restores and focuses it when the
 * command runs again while that window is still open.
 */
using Rhino.Commands;
using Rhino;

namespace MyAiRenderPlugin
{
    public class rsAIModelerCommand : Command
    {
        /// <summary>
        /// Static, so one window is shared across every run of the command; a closed (disposed)
        /// window is replaced on the next run.
        /// </summary>
        private static AIModelerWebForm _form;

        public rsAIModelerCommand()
        {
            Instance = this;
        }

        public static rsAIModelerCommand Instance { get; private set; }

        public override string EnglishName => "rsAIModeler";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Usage is reported on every run, whether or not a new window is created.
            VersionControlCommandUsageReporter.TrackCommandRun(EnglishName);
            if (_form == null || _form.IsDisposed)
            {
                // Create new form if it doesn’t exist or was closed
                _form = new AIModelerWebForm();
                // Stays null off Windows, so the window is shown without an owner there.
                System.Windows.Forms.IWin32Window owner = null;
                if (Rhino.Runtime.HostUtils.RunningOnWindows)
                    owner = new WindowWrapper(Rhino.RhinoApp.MainWindowHandle());
                _form.Show(owner);
            }
            else
            {
                // Form already open - restore it and bring it to the front
                if (_form.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                {
                    _form.WindowState = System.Windows.Forms.FormWindowState.Normal;
                }
                _form.BringToFront();
                _form.Focus();
            }

            // Both branches report success.
            return Result.Success;
        }
    }
}
