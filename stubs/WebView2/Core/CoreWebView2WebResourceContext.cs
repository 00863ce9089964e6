// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // Every request the stand-in makes is a page load, so both contexts match it.
    public enum CoreWebView2WebResourceContext
    {
        All,
        Document
    }
}
