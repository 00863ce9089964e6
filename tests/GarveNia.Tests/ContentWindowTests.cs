/*
 * Runs the launcher window as a child process, sending one-line JSON commands on its standard
 * input and reading replies and state messages from its output. Open starts the window, signs in
 * through the test Website and, the first time, adds the fake client. Close signs out and closes
 * the window so the process exits, and because the home is shared, a second Open sees what the
 * first run saved. Post numbers each command, Reply and Until wait for matching messages, and Take
 * keeps the latest state in the state field.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>
    /// A client's content page through the window, signed in on the website stand-in, for a fake
    /// Vanilla client whose game is the stand-in WoW.exe and whose release hosts cannot be reached.
    /// </summary>
    public class ContentWindowTests : IDisposable
    {
        private readonly string home = Launcher.NewHome();
        /// <summary>
        /// Created with the fixture and pointed at home in the constructor, so every window started
        /// in a test signs in against it.
        /// </summary>
        private readonly Website website = new Website();
        private readonly string client;
        private Process window;
        private BlockingCollection<JObject> messages;
        private JObject state;
        /// <summary>
        /// The last command number used. Post increments it, so ids stay unique across both windows
        /// of a test.
        /// </summary>
        private int next;

        public ContentWindowTests()
        {
            website.PointAt(home);
            client = FakeClient.Create(home, "vanilla");
        }

        public void Dispose()
        {
            // Kills a window that a failing test left running, so home can be deleted.
            if (window != null && !window.HasExited) window.Kill();
            website.Dispose();
            Directory.Delete(home, true);
        }

        [Fact]
        public void AddonRemovalAndSavedChoicesSurviveARestart()
        {
            // An add-on the launcher installed from a package of the test's own.
            byte[] zip = ContentTests.AddonZip("QuietBags", "## Interface: 11200");
            var entry = new CatalogueEntry { Folder = "QuietBags", Name = "Quiet Bags", Version = "1.0", Url = ContentTests.AddonUrl,
                Sha256 = Hashing.Sha256Bytes(zip), Size = zip.Length, ArchiveSubdirectory = "", RuntimeFilesOnly = true };
            // Installed straight through the library before any window opens.
            Assert.Equal(AddonOutcome.Installed, AddonInstaller.Install(client, entry, new ContentTests.Fetcher(zip), null, CancellationToken.None).Outcome);

            string id = Open(true);
            // clientContent returns a row for each add-on, and the installed one offers Remove.
            JObject content = (JObject)Send("clientContent", new JObject { ["id"] = id });
            JToken row = content["addons"].Single(addon => (string)addon["folder"] == "QuietBags");
            Assert.Equal("Remove", (string)row["action"]);
            Assert.Null(Error("addonRemove", new JObject { ["id"] = id, ["folder"] = "QuietBags" }));
            Assert.False(Directory.Exists(AddonLibrary.FolderFor(client, "QuietBags")));
            // A removal whose delete stopped partway leaves its folder aside under a marked name.
            string aside = AddonLibrary.FolderFor(client, "QuietBags") + ".removing-0123abcd";
            // The aside folder holds a toc, so clearing it later means deleting real files.
            Directory.CreateDirectory(aside);
            File.WriteAllText(Path.Combine(aside, "QuietBags.toc"), "## Interface: 11200");

            Assert.Null(Error("graphicsConfiguration", new JObject { ["id"] = id, ["profile"] = "scenery" }));
            Assert.Null(Error("clientAutoLogin", new JObject { ["id"] = id, ["enabled"] = false }));
            // Both choices are only saved, and the status shows they wait for an Update.
            Assert.Equal("Choices saved. Select Update to apply them.", (string)state["status"]);
            Close();

            // No add here: the client must come from the list the first run saved.
            Open(false);
            // The next look at the content clears it away, and the add-on stays removed.
            Send("clientContent", new JObject { ["id"] = id });
            Assert.False(Directory.Exists(aside));
            Assert.False(Directory.Exists(AddonLibrary.FolderFor(client, "QuietBags")));
            // Both choices made before the restart appear in the new window's state.
            JToken saved = state["clients"].Single();
            Assert.Equal("scenery", (string)saved["graphicsProfile"]);
            Assert.False((bool)saved["autoLogin"]);
            Close();
        }

        [Fact]
        public void WhatNeedsTheReleaseHostOrTheReviewedGameIsRefusedWithItsReason()
        {
            string id = Open(true);
            JObject content = (JObject)Send("clientContent", new JObject { ["id"] = id });
            // The renderer shows as installable even though its release host cannot be reached.
            Assert.True((bool)content["renderer"]["canInstall"]);
            Assert.StartsWith("Character resolution requires the reviewed", (string)content["skin"]["message"]);
            JObject only = new JObject { ["id"] = id };

            // With the release hosts unreachable, both add-on commands are refused and the
            // player's files are kept.
            Assert.Equal("That addon could not be downloaded.", Error("addonInstall", new JObject { ["id"] = id, ["folder"] = "MarwensLazyTrix" }));
            Assert.Equal("This add-on's files could not be verified. Your files were kept.",
                Error("addonRemove", new JObject { ["id"] = id, ["folder"] = "MarwensLazyTrix" }));
            // A download that could not start leaves the renderer's intent for recovery.
            Assert.NotNull(Error("rendererInstall", only));
            // Order matters here: the failed install just above leaves the renderer's intent, so
            // remove is refused until rendererRecovery clears it.
            Assert.Equal("A renderer change needs recovery. Your files were kept.", Error("rendererRemove", only));
            Assert.Null(Error("rendererRecovery", only));
            // Recovery left no d3d9.dll behind.
            Assert.False(File.Exists(Path.Combine(client, "d3d9.dll")));
            Assert.StartsWith("Optional Vulkan renderer.", Error("rendererUpdate", only));

            Assert.StartsWith("Character resolution requires the reviewed", Error("skinSetting", new JObject { ["id"] = id, ["factor"] = 4 }));
            // A factor of 2 draws a different message from a factor of 4.
            Assert.Equal("Choose standard or higher resolution textures.", Error("skinSetting", new JObject { ["id"] = id, ["factor"] = 2 }));
            Assert.StartsWith("Character resolution requires the reviewed", Error("skinRollback", only));
            Assert.StartsWith("Character resolution requires the reviewed", Error("skinRecovery", only));
            // None of the skin commands wrote the settings file.
            Assert.False(File.Exists(Path.Combine(client, CharacterSkinSettings.RelativePath)));

            // The remaining commands need checks this client never had, and each reply's text
            // gives the reason.
            Assert.Equal("Check the executable to see its supported options.", Error("clientConfiguration", new JObject { ["id"] = id, ["tweaks"] = new JArray("vt-fov") }));
            Assert.Equal("Update and check this client's required files before changing these options.", Error("externalGraphicsRetire", only));
            Assert.Equal("External visual archives require a verified signed Vanilla client.", Error("externalGraphicsRecover", only));
            Assert.Equal("Check this client's visual options first.", Error("graphicsEstimate", new JObject { ["id"] = id, ["profile"] = "scenery", ["ticket"] = 1 }));
            // Cancelling an estimate ticket succeeds even though the estimate itself was refused.
            Assert.Null(Error("cancelGraphicsEstimate", new JObject { ["ticket"] = 1 }));
            Assert.Equal("This visual change is no longer pending. Review the client again.", Error("cancelPendingVisual", new JObject { ["id"] = id, ["option"] = "original" }));
            Assert.Equal("Choose a graphics option from this client's signed release.", Error("graphicsPreview", new JObject { ["id"] = id, ["profile"] = "scenery" }));
            Assert.Equal("Check this client's visual options first.", Error("contentOption",
                new JObject { ["id"] = id, ["kind"] = "graphics", ["option"] = "scenery", ["install"] = true }));
            Assert.Equal("The client or its visual options changed. Review your choices again.", Error("applyVisualSelection",
                new JObject { ["id"] = id, ["release"] = new string('a', 64), ["startingProfile"] = "original", ["target"] = "scenery" }));
            Close();
        }

        /// <summary>
        /// Starts the window on the test's home and signs in; the first time the fake client is
        /// added, and its id is returned.
        /// </summary>
        private string Open(bool addClient)
        {
            // Each Open starts a new process and a new queue, so messages from an earlier window
            // are never read.
            window = Launcher.Start(home);
            messages = new BlockingCollection<JObject>();
            window.OutputDataReceived += (s, e) =>
            {
                // A null line means the output has ended. Completing the queue makes a waiting
                // TryTake return at once instead of running out its timeout.
                if (e.Data == null) messages.CompleteAdding();
                else if (e.Data.StartsWith("{")) messages.Add(JObject.Parse(e.Data));
            };
            window.ErrorDataReceived += (s, e) => { };
            window.BeginOutputReadLine();
            window.BeginErrorReadLine();
            // ready waits for its reply. connect is only posted, because what follows is read from
            // the state, which gains a device object holding the user code.
            Send("ready", null);
            Post("connect", null);
            string code = (string)Until(s => s["device"]?.Type == JTokenType.Object)["device"]["userCode"];
            website.Send("approve " + code);
            // Once the website approves the code, signing in shows in a later state.
            Until(s => (bool)s["signedIn"]);
            if (!addClient) return null;
            // The add reply's result is the new client's id.
            string id = (string)Send("add", new JObject { ["expansion"] = "vanilla", ["folder"] = client, ["name"] = "Vanilla" });
            // The check that follows an add keeps the window busy until it ends.
            Until(s => (bool)s["busy"]);
            // Without waiting for busy first, an idle state sent before the check began would end
            // this wait too soon.
            Until(s => !(bool)s["busy"]);
            return id;
        }

        // Signed in, closing only hides the window, so the test signs out first.
        private void Close()
        {
            Post("disconnect", null);
            Until(s => !(bool)s["signedIn"]);
            Post("window", new JObject { ["action"] = "close" });
            // The process must end within 60 seconds of the close.
            Assert.True(window.WaitForExit(60000));
        }

        private string Post(string command, JObject args)
        {
            // Ids count up from 1 in each test and are sent as strings, which is what Reply
            // compares.
            string id = (++next).ToString();
            // One command per line, unformatted so it holds no line breaks, and null args become
            // an empty object.
            window.StandardInput.WriteLine(new JObject { ["id"] = id, ["command"] = command, ["args"] = args ?? new JObject() }
                .ToString(Newtonsoft.Json.Formatting.None));
            // Flushed so the window reads the command now rather than when the buffer fills.
            window.StandardInput.Flush();
            return id;
        }

        /// <summary>The reply's error, null when the command was carried out.</summary>
        private string Error(string command, JObject args)
        {
            return (string)Reply(Post(command, args))["error"];
        }

        private JToken Send(string command, JObject args)
        {
            JObject reply = Reply(Post(command, args));
            Assert.Null((string)reply["error"]);
            // Fails the test on any error, then hands back the result.
            return reply["result"];
        }

        private JObject Reply(string id)
        {
            // Matches the reply by id; other messages on the way are dropped, except that Take
            // keeps the latest state.
            return Take(message => (string)message["type"] == "reply" && (string)message["id"] == id);
        }

        private JObject Until(Func<JObject, bool> match)
        {
            return (JObject)Take(message => (string)message["type"] == "state" && match((JObject)message["state"]))["state"];
        }

        // Every state passes by on the way, so the latest one is always at hand.
        private JObject Take(Func<JObject, bool> match)
        {
            // One 120-second deadline for the whole wait, not for each message.
            DateTime until = DateTime.UtcNow.AddSeconds(120);
            JObject message;
            // The remaining time shrinks on each pass. Math.Max keeps it from going negative,
            // which TryTake would reject, and zero makes it return at once.
            while (messages.TryTake(out message, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                if ((string)message["type"] == "state") state = (JObject)message["state"];
                if (match(message)) return message;
            }
            // Reached when the deadline passes, or when the output ends without a match.
            throw new TimeoutException("The window sent no such message.");
        }
    }
}
