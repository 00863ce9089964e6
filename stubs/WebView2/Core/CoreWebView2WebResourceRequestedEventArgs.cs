// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebResourceRequestedEventArgs : System.EventArgs
    {
        internal CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) { Request = request; }

        // Changes made to the request headers here are what gets sent.
        public CoreWebView2WebResourceRequest Request { get; private set; }
    }
}
