/*
 * Wraps a raw native window handle as an IWin32Window so a WinForms form can use it as its owner.
 */
using System;
using System.Windows.Forms;

namespace MyAiRenderPlugin
{
    public class WindowWrapper : IWin32Window
    {
        private readonly IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle => _hwnd;
    }
}
