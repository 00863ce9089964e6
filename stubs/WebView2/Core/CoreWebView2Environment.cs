// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();

        // The stand-in is its own engine, so its version is this assembly's.
        public string BrowserVersionString
        {
            get { return typeof(CoreWebView2Environment).Assembly.GetName().Version.ToString(); }
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                // A named browser folder must exist, as the engine would be loaded from it.
                if (browserExecutableFolder != null && !Directory.Exists(browserExecutableFolder))
                {
                    throw new WebView2RuntimeNotFoundException("No browser engine in " + browserExecutableFolder + ".");
                }
                if (userDataFolder != null) { Directory.CreateDirectory(userDataFolder); }
                return new CoreWebView2Environment();
            });
        }

        public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string method, Stream postData, string headers)
        {
            byte[] content = null;
            if (postData != null)
            {
                using (var copy = new MemoryStream())
                {
                    postData.CopyTo(copy);
                    content = copy.ToArray();
                }
            }
            return new CoreWebView2WebResourceRequest(uri, method, content, headers);
        }
    }
}
