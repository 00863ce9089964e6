// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationStartingEventArgs : System.EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; private set; }
        public ulong NavigationId { get; private set; }
        public bool Cancel { get; set; }
    }
}
