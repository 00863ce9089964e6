// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    // A plain control: it draws only its background.
    public class WebView2 : Control
    {
        private Task initialization;
        private CoreWebView2 core;
        private Uri source;

        // Null until EnsureCoreWebView2Async completes, and again once the control is disposed.
        public CoreWebView2 CoreWebView2 { get { return core; } }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        // Setting it navigates, or navigates once the browser is ready.
        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                if (core != null) { core.Navigate(value.AbsoluteUri); }
            }
        }

        // Every later call gets the task of the first.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (initialization == null) { initialization = Create(environment); }
            return initialization;
        }

        private async Task Create(CoreWebView2Environment environment)
        {
            // Messages are marshalled with BeginInvoke, which needs the window handle.
            if (!IsHandleCreated) { CreateHandle(); }
            await Task.Yield();
            if (IsDisposed) { throw new ObjectDisposedException(GetType().Name); }
            core = new CoreWebView2(this, environment);
            PageConsole.Attach(core);
            if (source != null) { core.Navigate(source.AbsoluteUri); }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && core != null)
            {
                core.Close();
                core = null;
            }
            base.Dispose(disposing);
        }
    }
}
