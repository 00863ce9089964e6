// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebResourceResponseReceivedEventArgs : System.EventArgs
    {
        internal CoreWebView2WebResourceResponseReceivedEventArgs(CoreWebView2WebResourceRequest request, CoreWebView2WebResourceResponseView response)
        {
            Request = request;
            Response = response;
        }

        public CoreWebView2WebResourceRequest Request { get; private set; }
        public CoreWebView2WebResourceResponseView Response { get; private set; }
    }
}
