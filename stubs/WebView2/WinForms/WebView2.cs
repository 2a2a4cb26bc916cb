// Stand-in of the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms): there is no browser to host, so the control paints
// nothing of its own; its core (../Core/CoreWebView2.cs) keeps the page, and the page takes typed messages (TypedPageInput.cs).
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }

        /// <summary>Null until EnsureCoreWebView2Async.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Creates the core at once (no browser process is started here), so the returned task has completed.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized: call EnsureCoreWebView2Async first.");
            CoreWebView2.NavigateToString(htmlContent);
            TypedPageInput.Navigated(this);
        }
    }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
        public string AdditionalBrowserArguments { get; set; }
    }
}
