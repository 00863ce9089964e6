using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GarveNia.Tests
{
    /// <summary>
    /// Runs the accounts website stand-in (stubs/website) on a free loopback port with an accounts
    /// file, and points a test home at it. Every line it prints (its events and one per request it
    /// received) is kept, so a test can wait for what should arrive.
    /// </summary>
    internal sealed class Website : IDisposable
    {
        internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "website", "Website.exe");

        /// <summary>One game account with one character, in the shape the launcher reads.</summary>
        internal const string OneAccount = "{\"publisher\":false,\"accounts\":[{\"id\":1,\"username\":\"PLAYER\",\"label\":\"Main\","
            + "\"expansions\":{\"vanilla\":\"Vanilla\"},\"characters\":[{\"key\":\"1-7\",\"guid\":7,\"account\":1,\"name\":\"Tester\","
            + "\"level\":60,\"expansion\":\"vanilla\",\"realm\":1,\"realm_name\":\"Realm\"}]}],\"realms\":{\"1\":\"Realm\"}}";

        private readonly Process process;
        private readonly string accountsFile;
        private readonly List<JObject> lines = new List<JObject>();

        internal Uri Address { get; private set; }

        internal Website(string accounts = OneAccount, params string[] options)
        {
            accountsFile = Path.GetTempFileName();
            File.WriteAllText(accountsFile, accounts);
            Address = new Uri("http://127.0.0.1:" + FreePort() + "/");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + Exe + "\" " + Address.Port + " \"" + accountsFile + "\" " + string.Join(" ", options))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null || !e.Data.StartsWith("{")) return;
                lock (lines) { lines.Add(JObject.Parse(e.Data)); Monitor.PulseAll(lines); }
            };
            process.BeginOutputReadLine();
            WaitFor(line => (string)line["event"] == "listening", 30);
        }

        /// <summary>Everything the stand-in printed so far.</summary>
        internal List<JObject> Received
        {
            get { lock (lines) return new List<JObject>(lines); }
        }

        /// <summary>
        /// Writes the launcher's development setting into the home's settings folder, and an opener
        /// that records each address the window opens in home/opened.txt instead of a browser.
        /// </summary>
        internal void PointAt(string home)
        {
            string settings = Path.Combine(home, ".config", "Norrimex", "Launcher", "settings");
            Directory.CreateDirectory(settings);
            File.WriteAllText(Path.Combine(settings, "environment.json"),
                "{\"environment\":\"development\",\"website_url\":\"" + Address.AbsoluteUri + "\"}");
            string bin = Path.Combine(home, "bin");
            Directory.CreateDirectory(bin);
            string opener = Path.Combine(bin, "xdg-open");
            File.WriteAllText(opener, "#!/bin/sh\necho \"$1\" >> \"" + Path.Combine(home, "opened.txt") + "\"\n");
            Process.Start("chmod", "+x \"" + opener + "\"").WaitForExit();
        }

        /// <summary>A tester's action on the website, e.g. "approve AB12C-3D4E5" or "revoke".</summary>
        internal void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        /// <summary>The first printed line, earlier or coming, that matches.</summary>
        internal JObject WaitFor(Func<JObject, bool> match, int seconds = 60)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            lock (lines)
            {
                for (int seen = 0; ; )
                {
                    for (; seen < lines.Count; seen++) if (match(lines[seen])) return lines[seen];
                    TimeSpan left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || process.HasExited) throw new TimeoutException("The website stand-in printed no such line.");
                    Monitor.Wait(lines, left);
                }
            }
        }

        public void Dispose()
        {
            try { Send("quit"); } catch (IOException) { }
            if (!process.WaitForExit(10000)) process.Kill();
            process.Dispose();
            File.Delete(accountsFile);
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; }
            finally { probe.Stop(); }
        }
    }
}
