// Stand-in for the accounts website the launcher signs in to: device and browser sign-in, the
// account list, the account window's pages, the report uploads and the publisher's views of them,
// and the client downloads, served on HttpListener at http://127.0.0.1:PORT/. The launcher reaches
// it through its development setting
// environment.json ({"environment":"development","website_url":"http://127.0.0.1:PORT/"}).
//
//   mono Website.exe PORT ACCOUNTS.json [--browser] [--code-seconds N] [--client EXPANSION=ZIP]... [--sign KEY.xml]
//
// ACCOUNTS.json is the account list the website answers, in the launcher's shape:
// {"publisher":false,"accounts":[{"id":1,"username":"...","expansions":{},"characters":[]}],"realms":{"1":"..."}}
// It is read again on every request, so it can be edited while the stand-in runs.
// --client offers ZIP as the vanilla or tbc client download; its signed package document is made
// from the zip at start and signed with the RSA private key in KEY.xml, or with a key made at start,
// which the launcher's release key never accepts.
// Each line on standard input is a tester's action on the website:
//   approve CODE         the signed-in website user approves launcher code CODE (e.g. AB12C-3D4E5)
//   approve-browser STATE  approves a browser sign-in (only with --browser); prints its callback link
//   revoke               every launcher token and account session is revoked, as from website Devices
//   cut OFFSET           the next client download answer that reaches byte OFFSET of the archive
//                        stops there and drops its connection
//   quit                 stops the stand-in
// Each line on standard output is one JSON object: {"event":...} for the stand-in's own events and
// one {"method","path",...,"status"} per request received, so tests can see what arrived.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace WebsiteStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port < 1 || port > 65535 || !File.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: Website.exe PORT ACCOUNTS.json [--browser] [--code-seconds N] [--client EXPANSION=ZIP]... [--sign KEY.xml]");
                return 2;
            }
            bool browser = false;
            int codeSeconds = 600;
            var clients = new Dictionary<string, string>();
            var key = new RSACryptoServiceProvider(2048);
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--browser") browser = true;
                else if (args[i] == "--code-seconds" && i + 1 < args.Length
                    && int.TryParse(args[++i], NumberStyles.None, CultureInfo.InvariantCulture, out codeSeconds)
                    && codeSeconds >= 1 && codeSeconds <= 600) { }
                else if (args[i] == "--client" && i + 1 < args.Length && args[++i].IndexOf('=') > 0
                    && File.Exists(args[i].Substring(args[i].IndexOf('=') + 1)))
                    clients[args[i].Substring(0, args[i].IndexOf('='))] = Path.GetFullPath(args[i].Substring(args[i].IndexOf('=') + 1));
                else if (args[i] == "--sign" && i + 1 < args.Length && File.Exists(args[++i]))
                    key.FromXmlString(File.ReadAllText(args[i]));
                else
                {
                    Console.Error.WriteLine("unknown or invalid option " + args[i]);
                    return 2;
                }
            }
            var site = new Site(new Uri("http://127.0.0.1:" + port + "/"), Path.GetFullPath(args[1]), browser, codeSeconds);
            foreach (var client in clients) site.Publish(client.Key, client.Value, key);
            var listener = new HttpListener();
            listener.Prefixes.Add(site.Root.AbsoluteUri);
            listener.Start();
            site.Event("listening", "url", site.Root.AbsoluteUri);
            Task serving = Serve(listener, site);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                site.Command(line);
            }
            // Without an input (stdin closed) the website keeps serving until it is stopped.
            if (line == null) Thread.Sleep(Timeout.Infinite);
            listener.Stop();
            return 0;
        }

        private static async Task Serve(HttpListener listener, Site site)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) when (!listener.IsListening) { return; }
                // Each request is answered on its own, so a slow one never holds the others.
                Task answer = Task.Run(() => site.Handle(context));
            }
        }
    }
}
