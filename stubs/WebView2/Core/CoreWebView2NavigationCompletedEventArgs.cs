// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2NavigationCompletedEventArgs : System.EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode, ulong navigationId)
        {
            IsSuccess = isSuccess;
            HttpStatusCode = httpStatusCode;
            NavigationId = navigationId;
        }

        // True when the page loaded: a mapped file that exists, about:blank, or any HTTP answer
        // (HttpStatusCode then tells what the server said).
        public bool IsSuccess { get; private set; }
        public int HttpStatusCode { get; private set; }
        public ulong NavigationId { get; private set; }
    }
}
