// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2HttpRequestHeaders
    {
        private readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        // Takes the "Name: value" lines of CreateWebResourceRequest.
        internal CoreWebView2HttpRequestHeaders(string text)
        {
            foreach (string line in (text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) { headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim())); }
            }
        }

        internal IEnumerable<KeyValuePair<string, string>> All { get { return headers; } }

        public bool Contains(string name)
        {
            return headers.Exists(header => Same(header.Key, name));
        }

        // Header names are case-insensitive; an absent header reads as null.
        public string GetHeader(string name)
        {
            foreach (var header in headers)
            {
                if (Same(header.Key, name)) { return header.Value; }
            }
            return null;
        }

        public void RemoveHeader(string name)
        {
            headers.RemoveAll(header => Same(header.Key, name));
        }

        public void SetHeader(string name, string value)
        {
            RemoveHeader(name);
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
