// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
namespace Microsoft.Web.WebView2.Core
{
    // Only IsWebMessageEnabled changes what the stand-in does; the others are kept as set.
    public class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsNonClientRegionSupportEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }
}
