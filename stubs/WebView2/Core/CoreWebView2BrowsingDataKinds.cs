// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // The stand-in keeps only cookies, and AllProfile covers them.
    [System.Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        Cookies = 1,
        AllProfile = Cookies
    }
}
