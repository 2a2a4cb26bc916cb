using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RenmeTor
{
    /// <summary>The "RsBrowser" panel: a browser (the WebView2 control shipped with the plug-in) filling the panel.</summary>
    [Guid("3c5f0d1a-8e27-4b6b-9f41-2a7d5c9e0b64")]
    public class RhinoBrowserPanel : UserControl
    {
        public RhinoBrowserPanel()
        {
            Controls.Add(new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill });
        }
    }
}
