// Stand-in host part: the user on a page of the WebView2 stand-in. The page's script does not run here, so what the user does on
// the page is typed as the JSON message its script would post; the host hands each typed line that is one to the page in front.
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    public static class TypedPageInput
    {
        // Controls that were given a page, the last one in front.
        static readonly List<WebView2> s_pages = new List<WebView2>();

        internal static void Navigated(WebView2 view)
        {
            s_pages.Remove(view);
            s_pages.Add(view);
        }

        /// <summary>
        /// Stand-in host hook: a typed line that is a JSON object, while a window with a page is open, is posted by the page opened
        /// last (see CoreWebView2.PostTypedWebMessage) and the window's work on it is awaited (its messages pumped) before this
        /// returns; dialogs and prompts it opens take the next typed answers. False for other lines (command lines).
        /// </summary>
        public static bool Type(string line)
        {
            s_pages.RemoveAll(p => p.IsDisposed);
            var page = s_pages.LastOrDefault(p => p.FindForm()?.Visible == true);
            if (page == null || line == null || !line.TrimStart().StartsWith("{")) return false;
            var old = SynchronizationContext.Current;
            var context = new PageWorkContext(old as WindowsFormsSynchronizationContext ?? new WindowsFormsSynchronizationContext());
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                page.CoreWebView2.PostTypedWebMessage(line.Trim());
                while (context.Working)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                Application.DoEvents();
            }
            finally { SynchronizationContext.SetSynchronizationContext(old); }
            return true;
        }

        // The window's thread while it handles a typed message: counts the async handlers started under it (async void methods
        // tell their context when they start and end) and runs their continuations on the window's thread under it again.
        sealed class PageWorkContext : SynchronizationContext
        {
            readonly SynchronizationContext _window;
            int _working;

            public PageWorkContext(SynchronizationContext window) { _window = window; }

            public bool Working => Volatile.Read(ref _working) > 0;

            public override void OperationStarted() { Interlocked.Increment(ref _working); }
            public override void OperationCompleted() { Interlocked.Decrement(ref _working); }
            public override SynchronizationContext CreateCopy() { return this; }

            public override void Post(SendOrPostCallback d, object state)
            {
                _window.Post(s =>
                {
                    var old = Current;
                    SetSynchronizationContext(this);
                    try { d(s); } finally { SetSynchronizationContext(old); }
                }, state);
            }
        }
    }
}
