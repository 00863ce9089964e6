using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>
    /// The rehearsal from the window's standard input: signed in through the website stand-in, a
    /// registered desktop preview client is checked, updated, launched and closed.
    /// </summary>
    public class WindowRehearsalTests
    {
        // Refused commands, told when a wait times out.
        private static readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();

        [Fact]
        public void TheWindowUpdatesLaunchesAndRecordsTheGameExit()
        {
            string home = Launcher.NewHome();
            using (var website = new Website())
            {
                website.PointAt(home);
                string settings = Path.Combine(home, ".config", "Norrimex", "Launcher", "settings");
                using (var rehearsal = new Rehearsal(home, settings))
                {
                    // The client list as the launcher writes it, with the client marked as the preview.
                    new HubLibrary(settings).AddExistingFolder(rehearsal.Client, "Rehearsal", "vanilla");
                    string list = Path.Combine(settings, "library.json");
                    JObject saved = JObject.Parse(File.ReadAllText(list));
                    saved["clients"][0]["desktopPreview"] = true;
                    File.WriteAllText(list, saved.ToString());
                    string id = (string)saved["clients"][0]["id"];
                    using (Process window = Launcher.Start(home))
                    {
                        BlockingCollection<JObject> states = SignInTests.States(window);
                        window.OutputDataReceived += (o, e) => { if (e.Data != null && e.Data.Contains("\"type\":\"reply\"") && !e.Data.Contains("\"error\":null")) errors.Enqueue(e.Data); };
                        SignInTests.Post(window, "1", "ready");
                        SignInTests.Post(window, "2", "connect");
                        string code = (string)SignInTests.Next(states, s => s["device"]?.Type == JTokenType.Object)["device"]["userCode"];
                        website.Send("approve " + code);
                        SignInTests.Next(states, s => (bool)s["signedIn"]);

                        SignInTests.Post(window, "3", "check", new JObject { ["id"] = id });
                        Client(states, c => (bool)c["updateAvailable"]);
                        SignInTests.Post(window, "4", "update", new JObject { ["id"] = id, ["requiredOnly"] = false });
                        Client(states, c => (bool)c["canLaunch"] && (string)c["state"] == "ready");
                        Assert.Equal(Rehearsal.Files["Data/patch-3.MPQ"], File.ReadAllBytes(Path.Combine(rehearsal.Client, "Data", "patch-3.MPQ")));

                        SignInTests.Post(window, "5", "launch");
                        Client(states, c => (string)c["state"] == "running");
                        Assert.True(GameWindow.Close("World of Warcraft", TimeSpan.FromSeconds(60)), "the game window did not open");
                        // Once the game is gone its exit is recorded and the client's integrity pass
                        // asks for a check before the next launch, which finds it ready.
                        Client(states, c => (string)c["state"] == "unchecked", "Clients checked.");
                        SignInTests.Post(window, "6", "check", new JObject { ["id"] = id });
                        Client(states, c => (bool)c["canLaunch"] && (string)c["state"] == "ready");
                        string operations = Directory.GetFiles(settings, "operations.json", SearchOption.AllDirectories).Single();
                        Assert.Equal("0x00000000", (string)JToken.Parse(File.ReadAllText(operations)).SelectTokens("$..GameExit").Single()["exit_code"]);

                        // Signed in, closing hides to the tray; signed out, it ends the program.
                        SignInTests.Post(window, "7", "disconnect");
                        SignInTests.Next(states, s => !(bool)s["signedIn"]);
                        SignInTests.Post(window, "8", "window", new JObject { ["action"] = "close" });
                        Assert.True(window.WaitForExit(60000));
                    }
                }
            }
            Directory.Delete(home, true);
        }

        /// <summary>The preview client from the next state where it matches; a timeout tells its last state.</summary>
        private static JObject Client(BlockingCollection<JObject> states, Func<JObject, bool> match, string status = "", int seconds = 120)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            JObject state = null, last = null;
            while (states.TryTake(out state, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                var client = ((JArray)state["clients"]).FirstOrDefault() as JObject;
                if (client == null) continue;
                last = state;
                // Each next command waits for an idle window, as the page does.
                if (match(client) && !(bool)state["busy"] && ((string)state["status"] ?? "").StartsWith(status)) return client;
            }
            throw new TimeoutException("The window sent no such state; last: " + last?["status"] + " " + last?["clients"]?[0]?["state"] + " " + last?["clients"]?[0]?["detail"] + string.Join("\n", errors));
        }
    }
}
