// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // Never raised here: the stand-in saves no downloads.
    public class CoreWebView2DownloadStartingEventArgs : System.EventArgs
    {
        public bool Cancel { get; set; }
    }
}
