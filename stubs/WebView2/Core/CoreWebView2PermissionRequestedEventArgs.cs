// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // Never raised here: no page script runs, so nothing asks for a permission.
    public class CoreWebView2PermissionRequestedEventArgs : System.EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }
}
