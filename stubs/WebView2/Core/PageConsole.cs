// Stand-in for the WebView2 browser engine: it renders nothing; the page's messages are read
// from standard input and what is sent to the page is written to standard output.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace Microsoft.Web.WebView2.Core
{
    // The one standard input and output of the process, shared by every browser in it.
    internal static class PageConsole
    {
        private static readonly object gate = new object();
        private static readonly List<CoreWebView2> pages = new List<CoreWebView2>();
        private static Thread reader;

        // The first browser that becomes ready starts the reader.
        internal static void Attach(CoreWebView2 page)
        {
            lock (gate)
            {
                pages.Add(page);
                if (reader != null) { return; }
                reader = new Thread(Read) { IsBackground = true, Name = "WebView2 stand-in stdin" };
                reader.Start();
            }
        }

        internal static void Detach(CoreWebView2 page)
        {
            lock (gate) { pages.Remove(page); }
        }

        // Each line is one message the page posts; every browser that takes messages gets it.
        // At the end of input reading just stops.
        private static void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim().Length == 0) { continue; }
                CoreWebView2[] targets;
                lock (gate) { targets = pages.ToArray(); }
                foreach (CoreWebView2 page in targets) { page.PostFromPage(line); }
            }
        }

        internal static void WriteMessage(string webMessageAsJson)
        {
            // The message is written as it is, one line; whitespace outside strings is all a JSON
            // text may break lines with. A script goes inside {"script": ...}, so the two differ.
            Write(webMessageAsJson.Replace("\r", " ").Replace("\n", " "));
        }

        internal static void WriteScript(string javaScript)
        {
            Write("{\"script\":" + Quote(javaScript) + "}");
        }

        private static void Write(string line)
        {
            lock (gate)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }

        private static string Quote(string text)
        {
            var quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') { quoted.Append('\\').Append(c); }
                else if (c < ' ') { quoted.Append("\\u").Append(((int)c).ToString("x4")); }
                else { quoted.Append(c); }
            }
            return quoted.Append('"').ToString();
        }
    }
}
