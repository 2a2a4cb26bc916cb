using Rhino;
using Rhino.Commands;
using System;
using WinForms = System.Windows.Forms;

namespace RenmeTor.AiRenderOld
{
    public class rsAiRenderOld : Command
    {
        // We keep a static reference to the form so it doesn't get garbage collected
        // while the user is working, allowing the "Reopen" feature.
        
        private static AiRenderForm _form;

        public rsAiRenderOld()
        {
            // Each construction overwrites Instance, so it refers to the most recently created
            // command.
            Instance = this;
        }

        public static rsAiRenderOld Instance { get; private set; }

        public override string EnglishName => "rsAiRenderOld";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // IsDisposed is checked because closing the window disposes it while the static field
            // still refers to it; reusing it would throw.
            if (_form == null || _form.IsDisposed)
            {
                _form = new AiRenderForm();
                // Show non-modally, setting the parent to the Rhino main window on Windows
                WinForms.IWin32Window owner = null;
                // Elsewhere no owner is set, so the window opens without a parent.
                if (Rhino.Runtime.HostUtils.RunningOnWindows)
                    owner = new WindowWrapper(Rhino.RhinoApp.MainWindowHandle());
                _form.Show(owner);
            }
            else
            {
                // Restoring a minimized window first is needed because bringing it to the front
                // alone leaves it minimized.
                if (_form.WindowState == WinForms.FormWindowState.Minimized)
                    _form.WindowState = WinForms.FormWindowState.Normal;
                _form.BringToFront();
                _form.Focus(); // Explicitly focus the form
            }

            return Result.Success;
        }
    }

    // Helper class to wrap the Rhino Mainwindow Handle for WinForms parent
    public class WindowWrapper : WinForms.IWin32Window
    {
        private readonly IntPtr _hwnd;
        public WindowWrapper(IntPtr handle) { _hwnd = handle; }
        public IntPtr Handle => _hwnd;
    }
}
