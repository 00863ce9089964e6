/*
 * Two end-to-end tests drive the launcher window process by posting commands and reading the JSON
 * lines it writes to standard output: one covers a publisher account's whole flow, the other a
 * refused ordinary account. Talk turns that output into a queue, pairs each command with its reply
 * by a rising id, and keeps the last state it passed. The first test lays out a workspace and a
 * tools script that runs PublisherConsole.exe. It then checks setup, inspect, a two-step publish,
 * status and log opening through the reply errors and the state's publisher fields. Both tests
 * sign in by device code approved on the Website object, then disconnect, close the window and
 * delete the home folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    public class PublisherTests
    {
        [Fact]
        public void APublisherSetsUpInspectsPublishesAndChecksThroughTheConsoleStandIn()
        {
            string home = Launcher.NewHome();
            // A workspace where the Publisher looks from the folder the window runs in.
            string workspace = Path.Combine(home, "Vanilla", "Code", "nexus-launcher");
            // Only the layout matters here: the solution file is empty. The assertion after
            // sign-in expects the window to report exactly this path as its workspace.
            Directory.CreateDirectory(Path.Combine(workspace, "tools"));
            Directory.CreateDirectory(Path.Combine(workspace, "release", "exe"));
            File.WriteAllText(Path.Combine(workspace, "Norrimex.sln"), "");
            // Any bytes would do: inspect is checked only by recomputing their SHA-256 and
            // comparing it with the hash the window reports.
            byte[] exe = { 0x4d, 0x5a, 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(workspace, "release", "exe", "WoW.exe"), exe);
            string tool = Path.Combine(workspace, "tools", "publisher-console.ps1");
            // The shebang runs the script with sh, and exec replaces the shell with mono running
            // PublisherConsole.exe from the test output folder. Quoting the path keeps spaces
            // intact, and "$@" forwards every argument unchanged.
            File.WriteAllText(tool, "#!/bin/sh\nexec mono \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "publisher", "PublisherConsole.exe") + "\" \"$@\"\n");
            // Waiting for chmod ensures the script is executable before the window starts and
            // tries to run it.
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            // Replace works on the account JSON text, so the flag must appear spelled exactly as
            // "publisher":false. If it does not, the account stays an ordinary one and SignIn
            // waits for a canPublish that never comes.
            using (var website = new Website(Website.OneAccount.Replace("\"publisher\":false", "\"publisher\":true")))
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    var talk = new Talk(window);
                    // Setup is only meaningful once the state says the account may publish and the
                    // publisher is configured, so sign-in waits for both.
                    JObject state = talk.SignIn(website, s => (bool)s["canPublish"] && (bool)s["publisher"]["configured"]);
                    Assert.Equal(workspace, (string)state["publisher"]["settings"]["workspace"]);

                    Assert.Null((string)talk.Ask("publisherSetup", new JObject { ["folder"] = "workspace" })["error"]);
                    // Ask reads every message up to its reply, so State now holds the last state
                    // sent before that reply, and that state carries the new phase text.
                    Assert.Equal("Folders saved. Select Publish when your changes are ready.", (string)talk.State["publisherPhase"]);

                    // Inspect shows each file the stand-in hashed in the folders the request named.
                    Assert.Null((string)talk.Ask("publisherInspect")["error"]);
                    // The path is reported relative to the folder that holds the component, so
                    // release/exe/WoW.exe shows as just WoW.exe.
                    JObject file = (JObject)talk.State["publisher"]["view"]["components"]["exe"]["files"][0];
                    Assert.Equal("WoW.exe", (string)file["path"]);
                    // The bytes are formatted as lowercase two-digit hex, giving a 64-character
                    // string to compare with the "after" value.
                    using (SHA256 sha = SHA256.Create())
                        Assert.Equal(string.Concat(sha.ComputeHash(exe).Select(b => b.ToString("x2"))), (string)file["after"]);

                    // Publish asks for confirmation of the reviewed list; confirmed, the stand-in
                    // stages it, signs nothing and leaves it pending.
                    JObject review = (JObject)talk.Ask("publisherPublish", new JObject { ["part"] = "exe" })["result"];
                    // The first publish call carries no confirm. It only returns the reviewed list
                    // with confirm set and a candidateHash.
                    Assert.True((bool)review["confirm"]);
                    // Sending that candidateHash back as confirm performs the publish. The outcome
                    // arrives as an error text, even though the staged file is then expected to
                    // exist on disk.
                    string error = (string)talk.Ask("publisherPublish", new JObject { ["part"] = "exe", ["confirm"] = review["candidateHash"] })["error"];
                    Assert.Contains("signs nothing", error);
                    Assert.True(File.Exists((string)talk.State["publisher"]["view"]["client"]["built"]));

                    Assert.Null((string)talk.Ask("publisherStatus", new JObject { ["part"] = "exe" })["error"]);
                    Assert.StartsWith("No server holds this publication", (string)talk.State["publisherPhase"]);
                    Assert.Null((string)talk.Ask("publisherLog", new JObject { ["which"] = "last" })["error"]);
                    // The opener records the log it was given once it has run.
                    string opened = Path.Combine(home, "opened.txt");
                    // This polls up to 100 times at 100 ms intervals, about ten seconds, because
                    // the opener runs after the reply and appends to opened.txt in the home
                    // folder.
                    for (int wait = 0; wait < 100 && !File.ReadAllText(opened).Contains("operation.log"); wait++) System.Threading.Thread.Sleep(100);
                    Assert.EndsWith("operation.log", File.ReadAllLines(opened).Last());

                    talk.Ask("disconnect");
                    // The close action only ends the process after disconnect; the test then
                    // allows a minute for the exit.
                    SignInTests.Post(window, "close", "window", new JObject { ["action"] = "close" });
                    Assert.True(window.WaitForExit(60000));
                }
            }
            Directory.Delete(home, true);
        }

        [Fact]
        public void AnAccountThatIsNoPublisherIsRefusedBeforeTheWebsiteIsAsked()
        {
            string home = Launcher.NewHome();
            using (var website = new Website())
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    var talk = new Talk(window);
                    Assert.False((bool)talk.SignIn(website, s => true)["canPublish"]);
                    // An account without the publisher flag is stopped at the page request itself.
                    Assert.Equal("Publisher requires an administrator website account.", (string)talk.Ask("page", new JObject { ["page"] = "publisher" })["error"]);
                    Assert.Equal("Publisher access must be verified first.", (string)talk.Ask("publisherInspect")["error"]);
                    // The website log proves that the inspect refusal happened locally, with no
                    // authorize request ever sent.
                    Assert.DoesNotContain(website.Received, line => (string)line["action"] == "publisher-authorize");

                    talk.Ask("disconnect");
                    SignInTests.Post(window, "close", "window", new JObject { ["action"] = "close" });
                    Assert.True(window.WaitForExit(60000));
                }
            }
            Directory.Delete(home, true);
        }

        /// <summary>
        /// The window's messages in order: each command waits for its reply, and the last state
        /// sent before it is kept.
        /// </summary>
        private sealed class Talk
        {
            private readonly Process window;
            /// <summary>
            /// The output handler fills this queue on a thread-pool thread while test code takes
            /// from it in order. Lines that do not begin with "{" are dropped.
            /// </summary>
            private readonly BlockingCollection<JObject> messages = new BlockingCollection<JObject>();
            /// <summary>
            /// The id is pre-incremented, so the first command is "1" and every reply id is unique
            /// within one Talk.
            /// </summary>
            private int id;

            internal JObject State { get; private set; }

            internal Talk(Process window)
            {
                this.window = window;
                window.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("{")) messages.Add(JObject.Parse(e.Data)); };
                // Standard error is drained and ignored so the window never stalls on a full pipe.
                window.ErrorDataReceived += (s, e) => { };
                window.BeginOutputReadLine();
                window.BeginErrorReadLine();
            }

            internal JObject SignIn(Website website, Func<JObject, bool> then)
            {
                SignInTests.Post(window, "ready", "ready");
                SignInTests.Post(window, "connect", "connect");
                // This waits for the first state that carries a device object and approves its
                // user code on the website.
                website.Send("approve " + (string)Next(m => (string)m["type"] == "state" && m["state"]["device"]?.Type == JTokenType.Object)["state"]["device"]["userCode"]);
                // The caller's predicate lets sign-in wait past the first signed-in state until
                // the fields a test needs have also arrived.
                return (JObject)Next(m => (string)m["type"] == "state" && (bool)m["state"]["signedIn"] && then((JObject)m["state"]))["state"];
            }

            internal JObject Ask(string command, JObject args = null)
            {
                string asked = (++id).ToString();
                SignInTests.Post(window, asked, command, args);
                // Messages ahead of the reply are consumed and discarded; any state among them
                // still updates State on the way.
                return Next(m => (string)m["type"] == "reply" && (string)m["id"] == asked);
            }

            private JObject Next(Func<JObject, bool> match)
            {
                return SignInTests.Next(messages, m =>
                {
                    // Every state seen while searching is recorded, matched or not. State is
                    // therefore always the most recent state read from the queue.
                    if ((string)m["type"] == "state") State = (JObject)m["state"];
                    return match(m);
                });
            }
        }
    }
}
