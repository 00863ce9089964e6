/*
 * Drives the launcher window as a separate process, signs in through the test Website, and adds a
 * fake client through the window's add command. Commands go in through SignInTests.Post, and
 * replies and state messages come back as JSON lines on standard output, where they are gathered
 * into a queue that Send and Next read. After the window is killed, the saved list is read
 * straight from disk to confirm the client was stored once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    public class ClientWindowTests
    {
        [Fact]
        public void AddFromTheWindowRegistersTheFolderOnceAndRefusesOneThatIsNotTheGame()
        {
            string home = Launcher.NewHome();
            string vanilla = FakeClient.Create(Path.Combine(home, "games"), "vanilla");
            using (var website = new Website())
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    var messages = new BlockingCollection<JObject>();
                    // Only lines that start with a brace are JSON messages; other output is
                    // skipped.
                    window.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("{")) messages.Add(JObject.Parse(e.Data)); };
                    // The error stream is read and dropped, so the child process never stalls on a
                    // full pipe.
                    window.ErrorDataReceived += (s, e) => { };
                    window.BeginOutputReadLine();
                    window.BeginErrorReadLine();
                    SignInTests.Post(window, "1", "ready");
                    SignInTests.Post(window, "2", "connect");
                    // Waits for the website to see the device request, then approves its user code
                    // as a player would.
                    website.Send("approve " + (string)website.WaitFor(line => (string)line["event"] == "device")["user_code"]);
                    Next(messages, m => (string)m["type"] == "state" && (bool)m["state"]["signedIn"]);

                    // This is the parent of the game folder, which has neither the executable nor
                    // a Data folder.
                    JObject refused = Send(window, messages, "3", "add",
                        new JObject { ["expansion"] = "vanilla", ["folder"] = Path.Combine(home, "games"), ["name"] = "Not the game" });
                    Assert.Equal("This folder is not a usable Vanilla 1.12.1 client: no WoW.exe here; no Data folder here.", (string)refused["error"]);

                    JObject added = Send(window, messages, "4", "add", new JObject { ["expansion"] = "vanilla", ["folder"] = vanilla, ["name"] = "Main" });
                    Assert.Null((string)added["error"]);
                    // The follow-up check of the new client runs first; the window is idle again after it.
                    JToken state = Next(messages, m => (string)m["type"] == "state" && ((JArray)m["state"]["clients"]).Count == 1
                        && !(bool)m["state"]["busy"] && (string)m["state"]["status"] != "Client added. Checking its required files next…")["state"];
                    // The add reply's result is the new client's id.
                    Assert.Equal((string)added["result"], (string)state["clients"][0]["id"]);
                    Assert.Equal(vanilla, (string)state["clients"][0]["folder"]);

                    JObject again = Send(window, messages, "5", "add", new JObject { ["expansion"] = "vanilla", ["folder"] = vanilla, ["name"] = "Again" });
                    Assert.Equal("This folder overlaps Main, which is already registered. Choose a separate client folder.", (string)again["error"]);

                    // A client whose folder is still on disk is checked again, not moved to another folder.
                    JObject moved = Send(window, messages, "6", "prepareReconnect", new JObject { ["expansion"] = "vanilla", ["id"] = added["result"],
                        ["oldFolder"] = vanilla, ["folder"] = FakeClient.Create(Path.Combine(home, "other"), "vanilla"), ["accountGeneration"] = state["accountGeneration"] });
                    Assert.Equal("This client's folder is available. Choose Check again instead.", (string)moved["error"]);

                    // Signed in, closing keeps the launcher running, so the run is ended here.
                    window.Kill();
                    // Reads the list from the settings folder under the test home, which is where
                    // the window wrote it.
                    var library = new HubLibrary(Path.Combine(home, ".config", "Norrimex", "Launcher", "settings"));
                    Assert.Equal((string)added["result"], library.Clients.Single().Id);
                }
            }
            // Removes the home together with the fake clients and the saved list.
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Posts a command and waits for the reply that carries the same id, so state messages
        /// arriving first do not match.
        /// </summary>
        private static JObject Send(Process window, BlockingCollection<JObject> messages, string id, string command, JObject args)
        {
            SignInTests.Post(window, id, command, args);
            return Next(messages, m => (string)m["type"] == "reply" && (string)m["id"] == id);
        }

        /// <summary>
        /// Delegates waiting on the queue to the sign-in tests' helper.
        /// </summary>
        private static JObject Next(BlockingCollection<JObject> messages, Func<JObject, bool> match)
        {
            return SignInTests.Next(messages, match);
        }
    }
}
