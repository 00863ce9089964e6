// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // Never raised here: no page script runs, so nothing opens a window.
    public class CoreWebView2NewWindowRequestedEventArgs : System.EventArgs
    {
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool Handled { get; set; }
    }
}
