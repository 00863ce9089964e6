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
    // Tests that start the game share its window title, so they run one at a time.
    [Collection("Game window")]
    public class WindowRehearsalTests
    {
        // Refused commands, told when a wait times out.
        private static readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();
        private static readonly ConcurrentDictionary<string, JObject> replies = new ConcurrentDictionary<string, JObject>();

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
                        window.OutputDataReceived += (o, e) =>
                        {
                            if (e.Data == null || !e.Data.Contains("\"type\":\"reply\"")) return;
                            JObject reply = JObject.Parse(e.Data);
                            replies[(string)reply["id"]] = reply;
                            if (reply["error"].Type != JTokenType.Null) errors.Enqueue(e.Data);
                        };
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
                        Assert.False((bool)Client(states, c => (string)c["state"] == "unchecked", "Clients checked.")["updateAvailable"]);
                        SignInTests.Post(window, "6", "check", new JObject { ["id"] = id });
                        Client(states, c => (bool)c["canLaunch"] && (string)c["state"] == "ready");
                        string operations = Directory.GetFiles(settings, "operations.json", SearchOption.AllDirectories).Single();
                        Assert.Equal("0x00000000", (string)JToken.Parse(File.ReadAllText(operations)).SelectTokens("$..GameExit").First()["exit_code"]);

                        // A profile with a saved login: the game password is typed into the
                        // window's dialog, and the launch writes the sign-in into Config.wtf.
                        var vanilla = new JObject { ["expansion"] = "vanilla" };
                        SignInTests.Post(window, "10", "profilePassword", new JObject(vanilla) { ["accountId"] = 1 });
                        Assert.True(GameWindow.Type("Game sign-in", "secret", TimeSpan.FromSeconds(60)), "the password dialog did not open");
                        Assert.True((bool)Reply("10")["result"]["saved"]);
                        SignInTests.Post(window, "11", "profileSave", new JObject(vanilla)
                        {
                            ["name"] = "Main",
                            ["slots"] = new JArray(new JObject { ["clientId"] = id, ["accountId"] = 1, ["characterGuid"] = 7 })
                        });
                        string profile = (string)Reply("11")["result"];
                        SignInTests.Post(window, "12", "profileSelect", new JObject(vanilla) { ["id"] = profile });
                        SignInTests.Post(window, "13", "profileInspect", new JObject(vanilla) { ["id"] = profile });
                        Assert.True((bool)Reply("13")["result"][0]["ready"], Reply("13").ToString());
                        SignInTests.Post(window, "14", "profileLaunch", new JObject(vanilla) { ["id"] = profile });
                        Client(states, c => (string)c["state"] == "running");
                        Assert.Contains("SET accountName \"PLAYER secret Tester\"", File.ReadAllText(Path.Combine(rehearsal.Client, "WTF", "Config.wtf")));
                        Assert.True(GameWindow.Close("World of Warcraft", TimeSpan.FromSeconds(60)), "the game window did not open");
                        Client(states, c => (string)c["state"] == "unchecked", "Clients checked.");

                        // A file changed by hand is found by a check and put right by the profile's
                        // required update, and again by the update of every required client.
                        string patch = Path.Combine(rehearsal.Client, "Data", "patch-3.MPQ");
                        int next = 15;
                        foreach (JObject update in new[]
                        {
                            new JObject { ["command"] = "profileUpdate", ["args"] = new JObject(vanilla) { ["id"] = profile, ["requiredOnly"] = true } },
                            new JObject { ["command"] = "updateAllRequired", ["args"] = new JObject() }
                        })
                        {
                            File.AppendAllText(patch, "changed by hand");
                            SignInTests.Post(window, (next++).ToString(), "check", new JObject { ["id"] = id });
                            Client(states, c => (bool)c["updateAvailable"] && !(bool)c["canLaunch"]);
                            SignInTests.Post(window, (next++).ToString(), (string)update["command"], (JObject)update["args"]);
                            Client(states, c => (bool)c["canLaunch"] && (string)c["state"] == "ready");
                            Assert.Equal(Rehearsal.Files["Data/patch-3.MPQ"], File.ReadAllBytes(patch));
                        }
                        SignInTests.Post(window, "20", "profileRemove", new JObject(vanilla) { ["id"] = profile });
                        Reply("20");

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

        private static JObject Reply(string id)
        {
            JObject reply;
            var clock = Stopwatch.StartNew();
            while (!replies.TryGetValue(id, out reply))
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(120)) throw new TimeoutException("No reply " + id + ": " + string.Join("\n", errors));
                System.Threading.Thread.Sleep(200);
            }
            Assert.True(reply["error"].Type == JTokenType.Null, reply.ToString());
            return reply;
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
