/*
 * Drives one launcher window through copying a client from start to finish. Before the launcher
 * starts, the test registers two lived-in clients and an unfinished copy in the settings folder.
 * It then starts the launcher against that home and signs in through the website's device
 * approval. From there it posts numbered commands on the window's input and reads state and reply
 * lines from its output. The steps run in order: a refused destination, a canceled copy, a
 * finished copy compared file by file, a resumed copy, and an add-on setup copied onto the second
 * client.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    public class CopyWindowTests
    {
        [Fact]
        public void DuplicateAndSetupCopyFromThePage()
        {
            // Every path below lives under this home, so the launcher started with it sees the
            // same settings and the test can remove everything at the end.
            string home = Launcher.NewHome();
            string games = Path.Combine(home, "games");
            // The settings folder the launcher reads under this home; the clients registered here
            // are what it finds when it starts.
            string settings = Path.Combine(home, ".config", "Norrimex", "Launcher", "settings");
            var library = new HubLibrary(settings);
            // Main holds an add-on named Atlas and Alt one named Old; the setup copy at the end
            // tells them apart.
            HubClient main = library.AddExistingFolder(ClientCopyTests.LivedIn(Path.Combine(games, "one"), "Atlas"), "Main", "vanilla");
            HubClient alt = library.AddExistingFolder(ClientCopyTests.LivedIn(Path.Combine(games, "two"), "Old"), "Alt", "vanilla");
            // Enough bytes that a cancel arrives while they are copied.
            using (var large = File.Create(Path.Combine(main.Folder, "Data", "large.bin"))) large.SetLength(256L << 20);
            // This destination sits in games beside both client folders and inside neither, so
            // unlike the first attempt it is accepted.
            string copy = Path.Combine(games, "Main Copy");
            // An unfinished copy as a launcher stopped mid-copy leaves it: its stage and journal.
            string resumed = Path.Combine(home, "copies", "Resumed");
            // Only the parent folder is created; the recovery is given the Resumed path itself.
            Directory.CreateDirectory(Path.GetDirectoryName(resumed));
            // Disposing right after Start, with nothing completed, is what leaves this attempt for
            // the storage list to offer later.
            using (var attempt = new HubCopyRecovery(Path.Combine(settings, "ClientCopies"), main, main.Folder, resumed) { PlaceName = "Resumed" }) attempt.Start();
            using (var website = new Website())
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    BlockingCollection<JObject> states = SignInTests.States(window);
                    var replies = new BlockingCollection<JObject>();
                    // Replies to numbered commands share the output with state lines, so only
                    // lines typed as replies are collected here, for the storage list answer.
                    window.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("\"type\":\"reply\"")) replies.Add(JObject.Parse(e.Data)); };
                    SignInTests.Post(window, "1", "ready");
                    SignInTests.Post(window, "2", "connect");
                    JObject state = SignInTests.Next(states, s => s["device"]?.Type == JTokenType.Object);
                    // Approving the device code taken from the state completes sign-in.
                    website.Send("approve " + (string)state["device"]["userCode"]);
                    // Signing in checks the registered clients first.
                    SignInTests.Next(states, s => (bool)s["signedIn"] && ((string)s["status"]).StartsWith("Clients checked."));

                    // A destination inside Main's own folder is refused before any copying starts.
                    SignInTests.Post(window, "3", "duplicate", new JObject { ["id"] = main.Id, ["name"] = "Copy", ["destination"] = Path.Combine(main.Folder, "Copy") });
                    SignInTests.Next(states, s => (string)s["status"] == "Client copy failed: The copy must be outside every registered client folder.");

                    SignInTests.Post(window, "4", "duplicate", new JObject { ["id"] = main.Id, ["name"] = "Copy", ["destination"] = copy });
                    // A duplicate object in the state means the copy is running; its operationId
                    // names the copy to cancel.
                    state = SignInTests.Next(states, s => s["duplicate"].Type == JTokenType.Object);
                    // The 256L << 20 = 268,435,456-byte file keeps this copy busy long enough for
                    // the cancel to arrive mid-copy.
                    SignInTests.Post(window, "5", "cancelDuplicate", new JObject { ["operationId"] = state["duplicate"]["operationId"], ["id"] = main.Id, ["expansion"] = "vanilla" });
                    SignInTests.Next(states, s => (string)s["status"] == "Client copy canceled. No new client was registered." && !(bool)s["busy"]);
                    // After a cancel, neither the destination nor any .norrimex-copy-* folder may
                    // remain in games.
                    Assert.False(Directory.Exists(copy));
                    Assert.Empty(Directory.GetDirectories(games, ".norrimex-copy-*"));

                    // With the large file gone the next copy finishes quickly, and the file lists
                    // compared below no longer include it.
                    File.Delete(Path.Combine(main.Folder, "Data", "large.bin"));
                    SignInTests.Post(window, "6", "duplicate", new JObject { ["id"] = main.Id, ["name"] = "Copy", ["destination"] = copy });
                    state = SignInTests.Next(states, s => ((string)s["status"]).StartsWith("Copied Main as Copy."));
                    Assert.Contains(state["clients"], client => (string)client["name"] == "Copy" && (string)client["folder"] == copy);
                    // Cutting off the root's length leaves each relative path with a leading
                    // separator, which is why the screenshot path starts with one; sorting both
                    // sides lets the lists compare in order.
                    string[] files = Directory.GetFiles(main.Folder, "*", SearchOption.AllDirectories)
                        .Select(path => path.Substring(main.Folder.Length)).OrderBy(path => path).ToArray();
                    Assert.Contains("/Screenshots/WoWScrnShot_1.jpg", files);
                    Assert.Equal(files, Directory.GetFiles(copy, "*", SearchOption.AllDirectories)
                        .Select(path => path.Substring(copy.Length)).OrderBy(path => path).ToArray());
                    // Matching names are not enough: every file's bytes must match too.
                    Assert.All(files, file => Assert.Equal(File.ReadAllBytes(main.Folder + file), File.ReadAllBytes(copy + file)));

                    // The storage list is requested only once the launcher reports it is idle
                    // again.
                    SignInTests.Next(states, s => !(bool)s["busy"]);
                    // The storage list offers the unfinished copy; its resume payload, posted as the
                    // command it names, finishes it as a registered client.
                    SignInTests.Post(window, "7", "storageList");
                    // Single throws unless there is exactly one copy entry, the unfinished Resumed
                    // attempt.
                    JObject resume = (JObject)SignInTests.Next(replies, r => (string)r["id"] == "7")["result"].Single(item => (string)item["kind"] == "copy")["resume"];
                    SignInTests.Post(window, "8", (string)resume["command"], resume);
                    state = SignInTests.Next(states, s => ((string)s["status"]).StartsWith("Copied Main as Resumed."));
                    Assert.Contains(state["clients"], client => (string)client["folder"] == resumed);
                    SignInTests.Next(states, s => !(bool)s["busy"]);
                    // Copies only add-ons and saved preferences from Main's PLAYER account to Alt,
                    // with PLAYER/PLAYER as Alt's destination; the executable and patch are left
                    // alone.
                    SignInTests.Post(window, "9", "copySetup", new JObject
                    {
                        ["id"] = main.Id, ["targets"] = new JArray(alt.Id), ["executable"] = false, ["patch"] = false,
                        ["addons"] = true, ["savedPreferences"] = true, ["preferences"] = "PLAYER",
                        ["destinations"] = new JObject { [alt.Id] = "PLAYER/PLAYER" }
                    });
                    SignInTests.Next(states, s => (string)s["status"] == "Setup copied to 1 client.");
                    // Alt gains Atlas and loses its own Old add-on, so add-ons are replaced rather
                    // than merged.
                    Assert.True(File.Exists(Path.Combine(alt.Folder, "Interface/AddOns/Atlas/Atlas.toc")));
                    Assert.False(Directory.Exists(Path.Combine(alt.Folder, "Interface/AddOns/Old")));
                    Assert.True(File.Exists(Path.Combine(alt.Folder, "WTF/Account/PLAYER/SavedVariables/Atlas.lua")));

                    // Closed while signed in, the window only hides, so it is ended here.
                    window.Kill();
                    window.WaitForExit();
                }
            }
            // Reached only when every assertion passed; a failure leaves the home in place.
            Directory.Delete(home, true);
        }
    }
}
