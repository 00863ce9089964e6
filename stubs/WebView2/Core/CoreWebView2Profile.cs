// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
using System.Net;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Profile
    {
        // The profile's cookies live in memory for as long as the environment does.
        internal CookieContainer Cookies { get; private set; } = new CookieContainer();

        // Cookies are all the stand-in keeps, so every kind clears them.
        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            Cookies = new CookieContainer();
            return Task.CompletedTask;
        }
    }
}
