// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2WebMessageReceivedEventArgs : System.EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
        {
            Source = source;
            WebMessageAsJson = webMessageAsJson;
        }

        // The address of the page that posted, and the standard input line as it was read.
        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }
    }
}
