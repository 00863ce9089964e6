/*
 * Checks how the account client treats the website's answers. The cases are a saved sign-in across
 * restarts and revocation, device codes that expire on either side, an account list with one
 * inconsistent entry, and the development website setting. Accounts builds a client with a
 * test-controlled clock and a wait that returns at once. SignIn uses it to run a whole device
 * approval before handing the signed-in client back. Each test works in its own home folder and
 * deletes it at the end.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>The rules the launcher checks the website's answers by, against the website stand-in.</summary>
    public class WebsiteAnswerTests
    {
        [Fact]
        public async Task SavedSignInSurvivesARestartAndEndsWhenTheWebsiteRevokesIt()
        {
            string data = Launcher.NewHome();
            using (var website = new Website())
            {
                HubWebsiteEnvironment environment = HubWebsiteEnvironment.Development(website.Address);
                // The first client is disposed before the restart, so the second one can only be
                // connected through what was saved in the data folder.
                using (HubAccounts accounts = await SignIn(website, data, () => DateTimeOffset.UtcNow))
                    Assert.True(accounts.CanManageWebsite);
                using (var restarted = new HubAccounts(data, environment))
                {
                    Assert.True(restarted.IsConnected);
                    Assert.Equal("PLAYER", (await restarted.LoadAccountsAsync(CancellationToken.None)).Accounts[0].Username);
                    website.Send("revoke");
                    // Waiting for the revoked event ensures the revocation has happened before the
                    // next load asks for accounts.
                    website.WaitFor(line => (string)line["event"] == "revoked");
                    var refused = await Assert.ThrowsAsync<HubAccountsException>(() => restarted.LoadAccountsAsync(CancellationToken.None));
                    Assert.Equal("Website connection expired or was revoked. Connect again.", refused.Message);
                    Assert.False(restarted.IsConnected);
                }
                // A fresh client over the same folder is not connected either, so the revoked
                // sign-in was dropped from storage and not only from memory.
                using (var again = new HubAccounts(data, environment))
                    Assert.False(again.IsConnected);
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public async Task ACodePastItsTimeEndsTheApprovalOnEitherSide()
        {
            string data = Launcher.NewHome();
            // Codes on this website live for one second.
            using (var website = new Website(Website.OneAccount, "--code-seconds", "1"))
            {
                // The clock lambda reads this local, so moving it moves the launcher's time
                // without any real wait.
                DateTimeOffset clock = DateTimeOffset.UtcNow;
                using (HubAccounts accounts = Accounts(website, data, () => clock))
                {
                    // The launcher's own clock past the code's life: no poll is sent.
                    await accounts.StartAsync(CancellationToken.None);
                    // Two seconds past the start exceeds the one-second code life, so the launcher
                    // refuses on its own, with its own message.
                    clock = clock.AddSeconds(2);
                    var expired = await Assert.ThrowsAsync<HubAccountsException>(() => accounts.PollAsync(CancellationToken.None));
                    Assert.Equal("Website approval expired. Connect again.", expired.Message);

                    // The website's clock past it: the poll is refused.
                    await accounts.StartAsync(CancellationToken.None);
                    await Task.Delay(1500);
                    var refused = await Assert.ThrowsAsync<HubAccountsException>(() => accounts.PollAsync(CancellationToken.None));
                    Assert.Equal("Website approval expired or was revoked. Connect again.", refused.Message);
                    Assert.Equal(422, refused.StatusCode);
                }
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public async Task OneBadEntryRefusesTheWholeAccountList()
        {
            string data = Launcher.NewHome();
            // The character names account 2 but is listed under account 1.
            using (var website = new Website(Website.OneAccount.Replace("\"account\":1", "\"account\":2")))
            using (HubAccounts accounts = await SignIn(website, data, () => DateTimeOffset.UtcNow))
            {
                // One mismatched character makes the whole load fail rather than dropping only
                // that entry.
                var refused = await Assert.ThrowsAsync<HubAccountsException>(() => accounts.LoadAccountsAsync(CancellationToken.None));
                Assert.Equal("Website account services returned an invalid response.", refused.Message);
            }
            Directory.Delete(data, true);
        }

        [Fact]
        public async Task TheDevelopmentWebsiteMustBeLoopbackAndAnswering()
        {
            string settings = Launcher.NewHome();
            File.WriteAllText(Path.Combine(settings, HubWebsiteEnvironment.FileName),
                "{\"environment\":\"development\",\"website_url\":\"http://launcher.example/\"}");
            // A development setting that points at a host other than loopback makes Load reject
            // the file.
            var invalid = Assert.Throws<InvalidDataException>(() => HubWebsiteEnvironment.Load(settings));
            Assert.StartsWith("Launcher environment.json is invalid.", invalid.Message);

            Uri address;
            // Disposing the website right away leaves an address where nothing listens.
            using (var website = new Website()) address = website.Address;
            // The stand-in has stopped, so nothing answers at its address.
            File.WriteAllText(Path.Combine(settings, HubWebsiteEnvironment.FileName),
                "{\"environment\":\"development\",\"website_url\":\"" + address.AbsoluteUri + "\"}");
            HubWebsiteEnvironment environment = HubWebsiteEnvironment.Load(settings);
            // Load accepts the loopback address; only the verify call finds the site down.
            var down = await Assert.ThrowsAsync<InvalidOperationException>(() => environment.VerifyDevelopmentWebsiteAsync(CancellationToken.None));
            Assert.Equal("Cannot connect to the local Norrimex website at " + address.AbsoluteUri
                + " Start the local website and try again. The launcher stays in development mode.", down.Message);
            Directory.Delete(settings, true);
        }

        /// <summary>Launcher accounts on the stand-in, with the given clock and polls that do not wait.</summary>
        private static HubAccounts Accounts(Website website, string data, Func<DateTimeOffset> now)
        {
            // Proxy use and automatic redirects are turned off, so requests go straight to the
            // local website and its answers are seen as sent. The wait delegate returns a
            // completed task so polling never pauses.
            return new HubAccounts(data, new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }),
                now, (wait, cancel) => Task.CompletedTask, HubWebsiteEnvironment.Development(website.Address));
        }

        private static async Task<HubAccounts> SignIn(Website website, string data, Func<DateTimeOffset> now)
        {
            HubAccounts accounts = Accounts(website, data, now);
            HubDeviceAuthorization device = await accounts.StartAsync(CancellationToken.None);
            website.Send("approve " + device.UserCode);
            // Waiting for the approval event makes the single poll that follows find the code
            // already approved, so it must report Authorized.
            website.WaitFor(line => (string)line["event"] == "approved");
            Assert.Equal(HubAuthorizationStatus.Authorized, await accounts.PollAsync(CancellationToken.None));
            return accounts;
        }
    }
}
