/*
 * Covers problem reports, automatic crash capture and daily reliability totals. The first test
 * drives the window end to end with its own reader of {"type" lines and fixed command ids. The
 * others use HubReports, HubReliability, HubAccounts and StartupSupport directly, with a fresh
 * folder and the Website object. Sign-in always goes through a device code approved on the
 * website. Sent reports are found in the website's request log by their submit action, and queued
 * ones are read back from Reports/queue.json.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Norrimex;
using Xunit;

namespace GarveNia.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ProblemSentFromTheWindowArrivesScrubbedWithTheQueuedCrashReportShowsReceivedAndThePublisherReadsItBack()
        {
            string home = Launcher.NewHome();
            using (var website = new Website(Website.OneAccount.Replace("\"publisher\":false", "\"publisher\":true")))
            {
                website.PointAt(home);
                using (Process window = Launcher.Start(home))
                {
                    // The reader must be attached before the first command, so no reply or state
                    // is missed.
                    BlockingCollection<JObject> messages = Messages(window);
                    SignInTests.Post(window, "1", "ready");
                    SignInTests.Post(window, "2", "connect");
                    string code = (string)Next(messages, m => m["state"]?["device"]?.Type == JTokenType.Object)["state"]["device"]["userCode"];
                    website.Send("approve " + code);
                    Next(messages, m => m["state"]?["signedIn"]?.Value<bool>() == true);

                    // Consent is switched on first; without it the fault that follows would not be
                    // queued.
                    SignInTests.Post(window, "3", "preferences", new JObject { ["name"] = "sendCrashReports", ["value"] = true });
                    Reply(messages, "3");
                    // A page fault while signed in is queued as an automatic report.
                    SignInTests.Post(window, "4", "uiFault");
                    Reply(messages, "4");
                    SignInTests.Post(window, "5", "sendProblem", new JObject
                    {
                        ["summary"] = "Login fails",
                        ["description"] = "The realm list is empty.\nMail me at player@mail.example, password=hunter2"
                    });
                    // The window shows the outcome in its state, then replies with it.
                    JObject reports = (JObject)Next(messages, m => ((string)m["state"]?["reports"]?["result"] ?? "") != "")["state"]["reports"];
                    JObject result = (JObject)Reply(messages, "5")["result"];
                    string id = (string)result["id"];
                    Assert.True((bool)result["received"]);
                    // The reference is the first 8 characters of the report id.
                    Assert.Equal("Report received. Reference: " + id.Substring(0, 8) + ".", (string)result["message"]);
                    Assert.Equal((string)result["message"], (string)reports["result"]);
                    // Nothing is left pending, so the queued fault went out with the manual
                    // report.
                    Assert.Equal(0, (int)reports["pending"]);

                    JObject bug = Submitted(website, r => (string)r["id"] == id);
                    Assert.Equal("bug", (string)bug["kind"]);
                    Assert.Equal("Login fails", (string)bug["summary"]);
                    // The email address and the password pair are replaced by markers, while the
                    // newline stays.
                    Assert.Equal("The realm list is empty.\nMail me at [email removed], [private value removed]", (string)bug["description"]);
                    // The owner is sent as 64 lowercase hex characters rather than an account
                    // name.
                    Assert.Matches("^[a-f0-9]{64}$", (string)bug["owner"]);
                    Assert.StartsWith("GarveNia diagnostics", (string)bug["diagnostics"]);
                    JObject fault = Submitted(website, r => (string)r["kind"] == "launcher-error");
                    Assert.Equal("Operation.startup.javascript", (string)fault["error"]["type"]);
                    Assert.Equal("", (string)fault["summary"]);

                    // The publisher finds the report by the reference the player was given.
                    SignInTests.Post(window, "6", "reportReference", new JObject { ["reference"] = id.Substring(0, 8) });
                    JObject found = (JObject)Reply(messages, "6")["result"];
                    Assert.Equal("found", (string)found["state"]);
                    // Looking up the 8-character reference returns exactly the JSON the website
                    // received.
                    Assert.Equal(bug.ToString(), found["report"].ToString());
                    SignInTests.Post(window, "7", "sharedReports");
                    Assert.Equal("Operation.startup.javascript", (string)Reply(messages, "7")["result"]["issues"][0]["type"]);

                    // Signed in, a close hides the window to the tray unless the player turned that off.
                    SignInTests.Post(window, "8", "preferences", new JObject { ["name"] = "closeToTray", ["value"] = false });
                    SignInTests.Post(window, "9", "window", new JObject { ["action"] = "close" });
                    Assert.True(window.WaitForExit(60000));
                }
            }
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Each case gives the input followed by the expected text. A limit of 3000 is far above
        /// every input, so nothing is cut.
        /// </summary>
        [Theory]
        [InlineData("token=abc123 in the log", "[private value removed]")]
        [InlineData("Bearer abc.def failed", "[token removed] failed")]
        [InlineData("It is in C:\\Games\\WoW\nnext", "It is in [address or path removed]\nnext")]
        [InlineData("see https://site.example/x?y=1", "see [address or path removed]")]
        [InlineData("write to a.b@mail.example", "write to [email removed]")]
        [InlineData("server 10.1.2.3 down", "server [address removed] down")]
        [InlineData("  bell\u0007 and tab\tkept  ", "bell and tab\tkept")]
        public void CleanScrubsPrivateValuesAndControlCharacters(string text, string cleaned)
        {
            Assert.Equal(cleaned, HubReports.Clean(text, 3000));
        }

        [Fact]
        public void CleanTrimsBeforeItCutsToTheLimit()
        {
            // Trimming first turns "   abcdef" into "abcdef" and then cuts it to "abc". Cutting
            // first would leave three spaces, which trim to an empty string.
            Assert.Equal("abc", HubReports.Clean("   abcdef", 3));
        }

        [Fact]
        public void AFailedSendKeepsTheReportForRetryAndAConflictingIdDropsItAsRejected()
        {
            string folder = Launcher.NewHome();
            using (var website = new Website())
            {
                HubAccounts accounts = SignIn(website, folder);
                string connection = accounts.ReportConnectionKey;
                string owner = accounts.ReportOwnerAsync(CancellationToken.None).Result;
                var reports = new HubReports(folder, false);
                reports.SetOwner(owner, connection);
                // Every send carries the same connection key that the reports were given with
                // SetOwner.
                Func<HubReport, CancellationToken, Task> send = (report, cancel) => accounts.SendReportAsync(report, cancel, connection);

                // The website cannot be reached: the report stays queued and says it will retry.
                string id = reports.Manual("Crash", "It crashed.", "vanilla", null, "", connection);
                // Flush unwraps the AggregateException from Wait, so ThrowsAny sees the
                // HttpRequestException itself.
                Assert.ThrowsAny<HttpRequestException>(() => Flush(reports, owner, (r, c) => throw new HttpRequestException("offline")));
                bool received;
                Assert.Equal("Report saved locally. It will retry when the website is available.", reports.ManualResult(connection, out received, id));
                Assert.True(reports.IsPending(id));
                // The real sender succeeds on retry, and the stored result changes to the received
                // message with its reference.
                Flush(reports, owner, send);
                Assert.Equal("Report received. Reference: " + id.Substring(0, 8) + ".", reports.ManualResult(connection, out received, id));
                Assert.True(received);

                // The website already holds another report under this id: 409, and the report is
                // dropped rather than left to block the queue.
                id = reports.Manual("Freeze", "It froze.", "vanilla", null, "", connection);
                // The queued copy is read back and its description changed. Sending it directly
                // puts a different report on the website under the same id.
                HubReport other = Queued(folder).Single(r => r.Id == id);
                other.Description = "Something else.";
                other.HistoryWire = other.InstallWire = other.DetailsWire = other.TimelineWire = false;
                accounts.SendReportAsync(other, CancellationToken.None, connection).Wait();
                // The original then meets a 409 conflict. It leaves the queue, pending drops to 0,
                // and it counts as not received.
                Flush(reports, owner, send);
                Assert.Equal("Delivery could not be confirmed.", reports.ManualResult(connection, out received, id));
                Assert.False(received);
                Assert.Equal(0, reports.Pending);
                Assert.Contains(website.Received, line => (int?)line["status"] == 409);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WithoutConsentNoAutomaticReportIsKeptAndAConsentChangeRefusesOlderOnes()
        {
            string folder = Launcher.NewHome();
            var reports = new HubReports(folder, false);
            // Without consent, Capture returns false and keeps nothing.
            Assert.False(reports.Capture(new IOException("disk"), false, "vanilla", null, "launch", ""));
            reports.SetEnabled(true);
            // This report is created under the first consent, then held back so it can be offered
            // again after consent changes.
            HubReport before = reports.Create("launcher-error", "vanilla", null, "launch", "");
            Assert.True(reports.Capture(new IOException("disk"), false, "vanilla", null, "launch", ""));
            // A locale whose time separator is a dot still gives the report its fixed time form.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture is swapped only for this call and put back in finally, so later code on
            // this thread keeps the original culture.
            CultureInfo.CurrentCulture = new CultureInfo("fi-FI");
            try { reports.Manual("Crash", "It crashed.", "vanilla", null, ""); }
            finally { CultureInfo.CurrentCulture = culture; }
            // The two pending reports are the captured fault and the manual report; the created
            // report was never enqueued.
            Assert.Equal(2, reports.Pending);
            // Turning reporting off drops the automatic report and keeps the player's own.
            reports.SetEnabled(false);
            Assert.Equal(1, reports.Pending);
            reports.SetEnabled(true);
            // Turning consent off and on again is a consent change, so the report made before it
            // is refused.
            Assert.False(reports.Enqueue(before));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DailyTotalsGoOutOnlyWithConsentAndOnlyOnceTheDayIsOver()
        {
            string folder = Launcher.NewHome();
            // The clock starts a day back, so moving it one day forward ends the day the attempt
            // was counted in.
            DateTimeOffset now = DateTimeOffset.UtcNow.AddDays(-1);
            var reliability = new HubReliability(folder, "1.0.0.0", () => now);
            // Begin returns null while reliability is off, and nothing is counted.
            Assert.Null(reliability.Begin("update", "vanilla"));
            reliability.SetEnabled(true);
            reliability.Finish(reliability.Begin("update", "vanilla"), "failed");
            // The day is still current, so no bucket is due yet.
            Assert.Empty(reliability.Due());
            now = now.AddDays(1);
            using (var website = new Website())
            {
                HubAccounts accounts = SignIn(website, folder);
                HubReliability.Bucket bucket = reliability.Due().Single();
                accounts.SendReliabilityAsync(bucket, CancellationToken.None, accounts.ReportConnectionKey).Wait();
                // Acknowledging after the send removes the bucket, so Due is empty afterwards.
                reliability.Acknowledge(bucket);
                JObject sent = (JObject)website.WaitFor(line => (string)line["body"]?["action"] == "reliability")["body"]["bucket"];
                // The single Begin and Finish with "failed" gives 1 attempt and 1 failure.
                Assert.Equal(1, (int)sent["attempts"]);
                Assert.Equal(1, (int)sent["failed"]);
                Assert.Empty(reliability.Due());
            }
            // Withdrawing consent forgets the counts.
            reliability.SetEnabled(false);
            Assert.Null(reliability.Begin("update", "vanilla"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AGameCrashLogIsQueuedOnceItHasSettledAndOnlyOnceWithoutItsPrivateLines()
        {
            string folder = Launcher.NewHome();
            // This test creates the reports with true, unlike the earlier ones that pass false.
            var reports = new HubReports(folder, true);
            string client = Path.Combine(folder, "client");
            Directory.CreateDirectory(Path.Combine(client, "Errors"));
            string log = Path.Combine(client, "Errors", "2026-12-15_crash.txt");
            File.WriteAllText(log, "World of WarCraft (build 5875)\r\nExe: C:\\Games\\WoW\\WoW.exe\r\nUser: PLAYER\r\n"
                + "ERROR #132 (0x85100084) Fatal Exception\r\nException: 0xc0000005 (ACCESS_VIOLATION) at 001B:0064a1b2\r\n");
            File.SetLastWriteTimeUtc(log, DateTime.UtcNow.AddSeconds(5));
            // The first look only notes the log; it is read once unchanged at the next.
            for (int pass = 0; pass < 3; pass++)
            {
                reports.WowScanner.CollectAsync(reports, client, "vanilla", null, "", CancellationToken.None).Wait();
                // Pass 0 only notes the log, pass 1 queues it, and pass 2 finds it unchanged and
                // queues nothing more, so the count stays at 1.
                Assert.Equal(pass == 0 ? 0 : 1, reports.Pending);
            }
            HubReport crash = Queued(folder).Single();
            Assert.Equal("wow-crash", crash.Kind);
            Assert.Equal("Game.error-132", crash.Error.Type);
            // The exception code is uppercased, and the frame joins the exe's file name with the
            // segment and offset in upper case.
            Assert.Equal("0xC0000005", crash.Error.Code);
            Assert.Equal("5875", crash.Error.Build);
            Assert.Equal(new[] { "WoW.exe:001B:0064A1B2" }, crash.Error.Frames);
            // The user line's name never reaches the queue file on disk.
            Assert.DoesNotContain("PLAYER", File.ReadAllText(Path.Combine(folder, "Reports", "queue.json")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void AnApprovedStartupReportGoesOutWithoutSignInAndGivesItsReference()
        {
            string folder = Launcher.NewHome();
            using (var website = new Website())
            {
                website.PointAt(folder);
                string settings = Path.Combine(folder, ".config", "Norrimex", "Launcher", "settings");
                var support = new StartupSupport(settings, Path.Combine(folder, "legacy"));
                // The frozen JSON carries its own id; the reference returned by Flush is its first
                // 8 characters.
                string raw = StartupSupport.Freeze("runtime-failed");
                Assert.True(support.Queue(raw, true, false));
                string reference = support.Flush(CancellationToken.None).Result;
                Assert.Equal(((string)JObject.Parse(raw)["id"]).Substring(0, 8), reference);
                JObject submitted = (JObject)website.WaitFor(line => (string)line["body"]?["action"] == "submit")["body"];
                // The website receives the frozen text verbatim as the payload.
                Assert.Equal(raw, (string)submitted["payload"]);
                Assert.Equal(reference, support.LastReference);
            }
            Directory.Delete(folder, true);
        }

        /// <summary>Signs a launcher account in to the stand-in through the device code, as the window does.</summary>
        private static HubAccounts SignIn(Website website, string folder)
        {
            var accounts = new HubAccounts(folder, HubWebsiteEnvironment.Development(website.Address));
            // Each .Result blocks until the call completes.
            HubDeviceAuthorization device = accounts.StartAsync(CancellationToken.None).Result;
            website.Send("approve " + device.UserCode);
            // This polls with no delay until the website reports the code approved.
            while (accounts.PollAsync(CancellationToken.None).Result != HubAuthorizationStatus.Authorized) { }
            return accounts;
        }

        private static void Flush(HubReports reports, string owner, Func<HubReport, CancellationToken, Task> send)
        {
            // Wait wraps failures in AggregateException; rethrowing the inner exception gives
            // callers the original exception type.
            try { reports.FlushAsync(owner, send, CancellationToken.None, false, false, false, true, false).Wait(); }
            catch (AggregateException error) { throw error.InnerException; }
        }

        /// <summary>The reports as they wait in the queue file.</summary>
        private static List<HubReport> Queued(string folder)
        {
            // The anonymous template tells Json.NET to read the file's top-level Queue array as
            // HubReport objects.
            return JsonConvert.DeserializeAnonymousType(File.ReadAllText(Path.Combine(folder, "Reports", "queue.json")),
                new { Queue = new List<HubReport>() }).Queue;
        }

        private static JObject Submitted(Website website, Func<JObject, bool> match)
        {
            // This waits for a submit request whose report satisfies the match and returns that
            // report.
            return (JObject)website.WaitFor(line => (string)line["body"]?["action"] == "submit" && match((JObject)line["body"]["report"]))["body"]["report"];
        }

        /// <summary>Every reply and state the window sends to its page, in order.</summary>
        private static BlockingCollection<JObject> Messages(Process window)
        {
            var messages = new BlockingCollection<JObject>();
            window.OutputDataReceived += (s, e) =>
            {
                // Null data means the output stream has ended, so the collection is marked
                // complete and nothing more is added.
                if (e.Data == null) { messages.CompleteAdding(); return; }
                // Only lines beginning with {"type" count as messages; every other output line is
                // ignored.
                if (e.Data.StartsWith("{\"type\"")) messages.Add(JObject.Parse(e.Data));
            };
            window.ErrorDataReceived += (s, e) => { };
            window.BeginOutputReadLine();
            window.BeginErrorReadLine();
            return messages;
        }

        private static JObject Next(BlockingCollection<JObject> messages, Func<JObject, bool> match)
        {
            return SignInTests.Next(messages, match);
        }

        private static JObject Reply(BlockingCollection<JObject> messages, string id)
        {
            JObject reply = Next(messages, m => (string)m["type"] == "reply" && (string)m["id"] == id);
            // Every reply taken through this helper must carry no error.
            Assert.Null((string)reply["error"]);
            return reply;
        }
    }
}
