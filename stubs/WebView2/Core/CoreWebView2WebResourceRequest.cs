// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, byte[] content, string headers)
        {
            Uri = uri;
            Method = method;
            Content = content;
            Headers = new CoreWebView2HttpRequestHeaders(headers);
        }

        public string Uri { get; private set; }
        public string Method { get; private set; }
        public CoreWebView2HttpRequestHeaders Headers { get; private set; }

        // The body is copied when the request is made, so the caller's stream may close early.
        internal byte[] Content { get; private set; }
    }
}
