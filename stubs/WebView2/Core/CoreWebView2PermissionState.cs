// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionState
    {
        Default,
        Allow,
        Deny
    }
}
