// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // Never raised here: the stand-in runs in the caller's own process.
    public class CoreWebView2ProcessFailedEventArgs : System.EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
        public CoreWebView2ProcessFailedReason Reason { get; internal set; }
    }
}
