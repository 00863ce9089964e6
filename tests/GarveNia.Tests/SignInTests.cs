/*
 * Drives the sign-in flows end to end. One path runs a launcher window process that exchanges JSON
 * lines over its standard streams; the other uses the account client directly with a browser
 * callback. The window test posts commands on standard input, collects the state messages it
 * prints with States, and waits for particular states with Next. Meanwhile the website object
 * approves the device code and later records the disconnect. A state is only the payload of a
 * printed line whose type is state; every other line is ignored.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    public class SignInTests
    {
        [Fact]
        public void DeviceCodeApprovedOnTheWebsiteSignsTheWindowInAndDisconnectSignsItOut()
        {
            string home = Launcher.NewHome();
            using (var website = new Website())
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    BlockingCollection<JObject> states = States(window);
                    Post(window, "1", "ready");
                    Post(window, "2", "connect");
                    // The first state carrying a device object holds the user code the website
                    // must approve.
                    JObject state = Next(states, s => s["device"]?.Type == JTokenType.Object);
                    string code = (string)state["device"]["userCode"];
                    website.Send("approve " + code);
                    state = Next(states, s => (bool)s["signedIn"]);
                    Assert.Equal("PLAYER", (string)state["accounts"][0]["username"]);
                    Assert.Equal("Tester", (string)state["accounts"][0]["characters"][0]["name"]);
                    // The approval page the window opened is the website's, carrying the code.
                    Assert.Contains(website.Address.AbsoluteUri + "#account-launcher=" + code.Replace("-", ""),
                        File.ReadAllText(Path.Combine(home, "opened.txt")));

                    Post(window, "3", "disconnect");
                    // Disconnecting must both clear the window's state and reach the website,
                    // which the next line confirms by waiting for a disconnect answered with 200.
                    Next(states, s => !(bool)s["signedIn"] && (string)s["connectionStatus"] == "Website not connected");
                    website.WaitFor(line => (string)line["action"] == "disconnect" && (int)line["status"] == 200);
                    // No saved sign-in file of that name is left anywhere under home.
                    Assert.Empty(Directory.GetFiles(home, "website-account.dpapi", SearchOption.AllDirectories));

                    Post(window, "4", "window", new JObject { ["action"] = "close" });
                    // Closing through a command must end the process within 60 seconds.
                    Assert.True(window.WaitForExit(60000));
                }
            }
            // Home is deleted only after the process has exited and the website is disposed.
            Directory.Delete(home, true);
        }

        [Fact]
        public async Task BrowserSignInRedeemsTheCodeTheWebsiteSendsBack()
        {
            string data = Launcher.NewHome();
            using (var website = new Website(Website.OneAccount, "--browser"))
            using (var accounts = new HubAccounts(data, HubWebsiteEnvironment.Development(website.Address)))
            {
                HubBrowserAuthorization started = await accounts.StartBrowserAsync(CancellationToken.None);
                // The website approves the browser request by its state value and then prints the
                // callback address. The state and code are parsed from that address and redeemed.
                website.Send("approve-browser " + started.State);
                HubAuthorizationCallback callback;
                Assert.True(HubWebsiteProtocol.TryParseAuthorizationCallback(
                    (string)website.WaitFor(line => line["callback"] != null)["callback"], out callback));
                await accounts.CompleteBrowserAsync(callback.State, callback.Code, CancellationToken.None);
                Assert.True(accounts.CanManageWebsite);
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public void AGarveniaLinkThatIsNeitherConnectNorACallbackEndsWithOne()
        {
            string home = Launcher.NewHome();
            string output;
            // A link asking for the login view is neither a connect link nor a callback, so the
            // launcher exits with 1.
            Assert.Equal(1, Launcher.Run(home, out output, "garvenia://account/?view=login"));
            Directory.Delete(home, true);
        }

        /// <summary>The states the window sends to its page, in order.</summary>
        internal static BlockingCollection<JObject> States(Process window)
        {
            var states = new BlockingCollection<JObject>();
            window.OutputDataReceived += (s, e) =>
            {
                // A null line means the output stream closed. Completing the collection makes a
                // waiting Next stop at once instead of running out its timeout.
                if (e.Data == null) { states.CompleteAdding(); return; }
                // Lines that are not JSON objects are skipped, and only messages of type state are
                // queued.
                if (!e.Data.StartsWith("{")) return;
                JObject message = JObject.Parse(e.Data);
                if ((string)message["type"] == "state") states.Add((JObject)message["state"]);
            };
            // The error stream is read and discarded so the process never blocks on a full error
            // pipe.
            window.ErrorDataReceived += (s, e) => { };
            window.BeginOutputReadLine();
            window.BeginErrorReadLine();
            return states;
        }

        internal static JObject Next(BlockingCollection<JObject> states, Func<JObject, bool> match, int seconds = 90)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            JObject state;
            // The wait shrinks each round to the time left. Clamping at zero matters because
            // TryTake rejects negative timeouts other than -1. With 90 seconds allowed and 95
            // already spent, the timeout is 0, so only a state already queued can still be taken.
            while (states.TryTake(out state, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (match(state)) return state;
            }
            // Reached when time runs out, or when the output has ended, with no matching state.
            throw new TimeoutException("The window sent no such state.");
        }

        internal static void Post(Process window, string id, string command, JObject args = null)
        {
            // Each command is one unindented JSON line with an id, a command name and an args
            // object that is empty when none is given. Flushing sends it right away.
            window.StandardInput.WriteLine(new JObject { ["id"] = id, ["command"] = command, ["args"] = args ?? new JObject() }
                .ToString(Newtonsoft.Json.Formatting.None));
            window.StandardInput.Flush();
        }
    }
}
